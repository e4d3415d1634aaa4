/*
 * Plans, performs and reverses same-volume file moves, persisting each batch as a JSON receipt in
 * the root directory. Preview turns proposals into Ready or Blocked rows carrying a stamp, Apply
 * queues Ready rows and moves them one by one, Undo walks a receipt backwards, and Recover settles
 * rows left mid-operation. The receipt is rewritten around each state change, so an interrupted
 * process leaves Queued, Moving or Undoing rows for Recover. Stamps of length, write time and
 * SHA-256 detect files that changed between preview and move.
 */
using System.Security.Cryptography;

namespace Toolbox.Core;

public sealed record MoveProposal(string Source, string Destination, string? Issue = null);
public sealed record FileStamp(long Length, long LastWriteUtc, string Sha256);
public sealed record MoveRow(string Source, string Destination, string Temporary, FileStamp Stamp, string State, string? Detail = null);
public sealed record FileReceipt(string Id, DateTimeOffset Created, IReadOnlyList<MoveRow> Rows);

/// <summary>Applies and undoes file category moves with drift checks and a local receipt.</summary>
public sealed class FileJobs
{
    /// <summary>
    /// Case-insensitive on Windows and macOS, ordinal elsewhere; Preview and Recipe build matching
    /// comparers for their own sets.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private readonly string root;
    public FileJobs(string root) { this.root = root; Directory.CreateDirectory(root); }

    /// <summary>
    /// Yields exactly one row per proposal in input order; a reportable failure leaves that row
    /// Blocked with the message in Detail instead of aborting the batch.
    /// </summary>
    public IReadOnlyList<MoveRow> Preview(IEnumerable<MoveProposal> proposals)
    {
        var rows = new List<MoveRow>();
        var sources = new HashSet<string>(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var destinations = new HashSet<string>(sources.Comparer);
        foreach (var item in proposals)
        {
            // Starts Blocked so any throw below keeps that state.
            var row = new MoveRow(item.Source, item.Destination, null, null, "Blocked");
            try
            {
                if (item.Issue != null) throw new IOException(item.Issue);
                var source = CheckedPath(item.Source);
                var destination = CheckedPath(item.Destination);
                row = row with { Source = source, Destination = destination };
                // Ordinal comparison, so a case-only rename such as a.txt to A.txt passes here and
                // is handled as changeCase.
                if (source == destination) throw new IOException("The final path equals the current path.");
                if (!string.Equals(VolumeRoot(source), VolumeRoot(destination), PathComparison))
                    throw new IOException("The destination must be on the same volume.");
                // These sets use the platform comparer, so A.txt and a.txt collide on Windows and
                // macOS.
                if (!sources.Add(source)) throw new IOException("Source is already in this batch.");
                if (!destinations.Add(destination)) throw new IOException("Destination is already in this batch.");
                // Example on a case-insensitive volume: source /d/a.txt, destination /d/A.txt;
                // File.Exists(destination) finds the same file, but the listing holds a.txt and
                // not A.txt, so RequireVacant is skipped because it would reject the file itself.
                bool changeCase = string.Equals(source, destination, PathComparison)
                    && File.Exists(destination) && ExistsExact(source) && !ExistsExact(destination);
                if (!changeCase) RequireVacant(destination);
                // The temporary name sits in the source directory so both steps of the move stay
                // on one volume.
                var temporary = changeCase ? Path.Combine(Path.GetDirectoryName(source)!,
                    $".toolbox-{Guid.NewGuid():N}.tmp") : null;
                // Mutate compares against this stamp before moving.
                row = row with { Temporary = temporary, Stamp = Stamp(source), State = "Ready" };
            }
            catch (Exception error) when (CanReport(error)) { row = row with { Detail = error.Message }; }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Rows not Ready are kept unchanged as a record. Saving before the loop means a crash leaves
    /// Queued rows, which Recover marks Skipped. Cancellation is checked only between rows.
    /// </summary>
    public FileReceipt Apply(IReadOnlyList<MoveRow> selected, CancellationToken cancellationToken = default)
    {
        var rows = selected.Select(row => row.State == "Ready" ? row with { State = "Queued" } : row).ToArray();
        // The receipt holds the rows array itself, so later in-place assignments are what each
        // Save writes.
        var receipt = new FileReceipt(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, rows);
        Save(receipt);
        for (int index = 0; index < rows.Length; index++)
        {
            if (rows[index].State != "Queued") continue;
            if (cancellationToken.IsCancellationRequested)
            {
                rows[index] = rows[index] with { State = "Skipped", Detail = "Canceled before file operation." };
                Save(receipt); continue;
            }
            Mutate(receipt, rows, index, false);
        }
        return receipt;
    }

    /// <summary>
    /// Runs in reverse apply order. Undo blocked rows are retried, and rows already Undone are
    /// skipped, so Undo can be called again.
    /// </summary>
    public FileReceipt Undo(string id)
    {
        var receipt = Read(id);
        var rows = receipt.Rows.ToArray();
        // Rebuilds the receipt over a mutable array so Mutate's saves include its updates.
        receipt = receipt with { Rows = rows };
        for (int index = rows.Length - 1; index >= 0; index--)
            if (rows[index].State is "Applied" or "Undo blocked") Mutate(receipt, rows, index, true);
        return receipt;
    }

    /// <summary>
    /// Queued rows never started a file operation, so they become Skipped; Moving and Undoing rows
    /// go to Reconcile. Only changed receipts are saved, and results come back newest first.
    /// </summary>
    public IReadOnlyList<FileReceipt> Recover()
    {
        var receipts = new List<FileReceipt>();
        foreach (var file in Directory.EnumerateFiles(root, "*.json"))
        {
            var receipt = Read(Path.GetFileNameWithoutExtension(file));
            var rows = receipt.Rows.ToArray();
            bool changed = false;
            for (int index = 0; index < rows.Length; index++)
                if (rows[index].State is "Moving" or "Undoing" or "Queued")
                {
                    rows[index] = rows[index].State == "Queued"
                        ? rows[index] with { State = "Skipped", Detail = "Interrupted before file operation." }
                        : Reconcile(rows[index], rows[index].State == "Undoing", "Interrupted file operation.");
                    changed = true;
                }
            receipt = receipt with { Rows = rows };
            if (changed) Save(receipt);
            receipts.Add(receipt);
        }
        return receipts.OrderByDescending(item => item.Created).ToArray();
    }

    /// <summary>
    /// Undo swaps current and final. Failures before the Moving or Undoing state is saved yield
    /// Failed or Undo blocked, since nothing moved; later failures go through Reconcile because the
    /// file may sit at current, temporary or final.
    /// </summary>
    private void Mutate(FileReceipt receipt, MoveRow[] rows, int index, bool undo)
    {
        var item = rows[index];
        string current = undo ? item.Destination : item.Source;
        string final = undo ? item.Source : item.Destination;
        bool started = false;
        try
        {
            current = CheckedPath(current);
            final = CheckedPath(final);
            if (!string.Equals(VolumeRoot(current), VolumeRoot(final), PathComparison))
                throw new IOException("The destination must be on the same volume.");
            // For undo, the file at the destination must still match the stamp taken at preview.
            if (Stamp(current) != item.Stamp) throw new IOException("The file changed after preview.");
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // Rechecks the chain now that every directory exists, since missing parts were skipped
            // by the not-found handling in CheckedPath.
            CheckedPath(final);
            // With a temporary, final names the same file in another case, so only the temporary
            // name must be vacant.
            RequireVacant(item.Temporary ?? final);
            // Saved before moving, so a crash between here and the move leaves a state that
            // Recover reconciles.
            rows[index] = item with { State = undo ? "Undoing" : "Moving", Detail = null };
            Save(receipt); started = true;
            string? temporary = item.Temporary;
            // Passing through the temporary name makes the stored entry take the new case.
            if (temporary != null) { File.Move(current, temporary, false); File.Move(temporary, final, false); }
            else File.Move(current, final, false);
            rows[index] = item with { State = undo ? "Undone" : "Applied", Detail = null };
        }
        catch (Exception error) when (CanReport(error))
        {
            rows[index] = started ? Reconcile(item, undo, error.Message)
                : item with { State = undo ? "Undo blocked" : "Failed", Detail = error.Message };
        }
        Save(receipt);
    }

    /// <summary>
    /// Decides where the file ended up: at final only with a matching stamp means done, at current
    /// only with a matching stamp means not moved, and anything else needs review.
    /// </summary>
    private static MoveRow Reconcile(MoveRow row, bool undo, string detail)
    {
        string current = undo ? row.Destination : row.Source;
        string final = undo ? row.Source : row.Destination;
        try
        {
            CheckedPath(current); CheckedPath(final);
            string? temporary = row.Temporary;
            if (temporary != null)
            {
                CheckedPath(temporary);
                // The file is returned from the temporary name only when neither endpoint exists,
                // whether or not case matches.
                if (ExistsExact(temporary) && Stamp(temporary) == row.Stamp
                    && !ExistsExact(current) && !ExistsExact(final)
                    && !File.Exists(current) && !File.Exists(final))
                    File.Move(temporary, current, false);
            }
            if (ExistsExact(final) && !ExistsExact(current) && Stamp(final) == row.Stamp)
                return row with { State = undo ? "Undone" : "Applied", Detail = detail };
            if (ExistsExact(current) && !ExistsExact(final) && Stamp(current) == row.Stamp)
                return row with { State = undo ? "Undo blocked" : "Failed", Detail = detail };
        }
        catch (Exception error) when (CanReport(error)) { detail += " Recovery check: " + error.Message; }
        return row with { State = "Review required", Detail = detail };
    }

    /// <summary>
    /// Lists the parent and compares only the last name case-sensitively, because File.Exists
    /// follows the volume's case rules.
    /// </summary>
    static bool ExistsExact(string path) =>
        Path.GetDirectoryName(path) is { } dir && Directory.Exists(dir)
        && Directory.EnumerateFileSystemEntries(dir).Any(entry =>
            string.Equals(Path.GetFileName(entry), Path.GetFileName(path), StringComparison.Ordinal));

    static void RequireVacant(string path)
    { if (File.Exists(path) || Directory.Exists(path)) throw new IOException("The destination already exists."); }

    /// <summary>
    /// Returns the normalized full path or throws. On Windows only drive-letter paths on fixed or
    /// removable drives pass; each component up to the root is checked for reserved names and
    /// reparse points.
    /// </summary>
    static string CheckedPath(string value)
    {
        if (!Path.IsPathFullyQualified(value)) throw new IOException("A fully qualified local path is required.");
        string path = Path.GetFullPath(value);
        if (OperatingSystem.IsMacOS()) path = CanonicalMacSystemPath(path);
        // Example: C:\a\b.txt passes; \\server\share\x and C:\a.txt:s are rejected.
        if (OperatingSystem.IsWindows() && (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.Length < 3 || path[1] != ':' || path[2] != '\\' || path.AsSpan(2).Contains(':')))
            throw new IOException("Only local drive paths are supported.");
        if (OperatingSystem.IsWindows())
        {
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) throw new IOException("Only local fixed or removable drives are supported.");
        }
        for (string? item = path; item != null; item = Path.GetDirectoryName(item))
        {
            string name = Path.GetFileName(item);
            if (OperatingSystem.IsWindows() && name.Length > 0 && (name.EndsWith('.') || name.EndsWith(' ') || IsWindowsDevice(name)))
                throw new IOException("Reserved Windows paths are unsupported.");
            // Missing components are ignored so not-yet-created destinations can be checked.
            try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links and reparse points are unsupported."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
        return path;
    }

    /// <summary>Normalizes only macOS firmlink aliases; any replacement is revalidated by the caller.</summary>
    static string CanonicalMacSystemPath(string path)
    {
        // Example: /tmp/x becomes /private/tmp/x only when /tmp links to /private/tmp, so the
        // component walk no longer meets that link.
        foreach (string alias in new[] { "/var", "/tmp", "/etc" })
            if (path.Equals(alias, StringComparison.Ordinal) || path.StartsWith(alias + "/", StringComparison.Ordinal))
            {
                string target = "/private" + alias;
                if (new DirectoryInfo(alias).ResolveLinkTarget(false)?.FullName == target)
                    return "/private" + path;
            }
        return path;
    }

    /// <summary>
    /// Elsewhere the path root, such as C:\, identifies the volume.
    /// </summary>
    static string VolumeRoot(string path)
    {
        if (!OperatingSystem.IsMacOS()) return Path.GetPathRoot(path)!;
        // The longest mount name that equals or prefixes the path wins; "/" always matches, so
        // /Volumes/USB/x picks /Volumes/USB over /.
        var drive = DriveInfo.GetDrives()
            .Where(drive => drive.Name == "/" || path.Equals(Path.TrimEndingDirectorySeparator(drive.Name),
                PathComparison) || path.StartsWith(Path.TrimEndingDirectorySeparator(drive.Name)
                + Path.DirectorySeparatorChar, PathComparison))
            .OrderByDescending(drive => drive.Name.Length).FirstOrDefault()
            ?? throw new IOException("The file volume could not be determined.");
        if (drive.DriveType == DriveType.Network) throw new IOException("Network file volumes are unsupported.");
        return drive.Name;
    }

    static bool IsWindowsDevice(string name)
    {
        // The stem is taken before the first dot and upper-cased, so nul.txt matches NUL; COM1 and
        // LPT² match, COM0 and COM10 do not.
        string stem = name.Split('.')[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
               stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
               && "123456789¹²³".Contains(stem[3]);
    }

    static FileStamp Stamp(string file)
    {
        // FileShare.Read keeps writers out while hashing, so length and hash describe one version
        // of the file.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new FileStamp(stream.Length, File.GetLastWriteTimeUtc(file).Ticks,
            Convert.ToHexString(SHA256.HashData(stream)));
    }

    /// <summary>
    /// These exception types become row details; any other type propagates.
    /// </summary>
    static bool CanReport(Exception error) => error is IOException or UnauthorizedAccessException
        or ArgumentException or NotSupportedException;
    private FileReceipt Read(string id)
    {
        // An N-format GUID has only hex digits, so the combined path names a file directly in
        // root.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid receipt ID.", nameof(id));
        return LocalJson.Read<FileReceipt>(Path.Combine(root, id + ".json")) ?? throw new IOException("Receipt is empty.");
    }
    private void Save(FileReceipt receipt) => LocalJson.Write(Path.Combine(root, receipt.Id + ".json"), receipt, true);
}
