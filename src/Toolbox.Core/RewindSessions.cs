/*
 * Keeps named Rewind sources as JSON files under root/rewind-sessions, with one file per name. The
 * file name is the SHA-256 hex of the upper-cased name, so names that differ only in case share a
 * file. List reports only files whose stored name hashes back to their own path. Save validates
 * the name and the source before writing, and it refuses to overwrite unless replace is set and
 * the existing session opens cleanly. Delete opens the session first, so only a readable session
 * is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Toolbox.Core;

public sealed record RewindSession(string Name, string Source);

/// <summary>Owns Rewind's named local sessions; callers never construct file paths.</summary>
public sealed class RewindSessions(string root)
{
    private readonly string directory = Path.Combine(root, "rewind-sessions");

    public IReadOnlyList<string> List()
    {
        // A directory that has never been created means no sessions, rather than an error.
        if (!Directory.Exists(directory)) return [];
        var names = new List<string>();
        foreach (string file in Directory.EnumerateFiles(directory, "*.json"))
        {
            // Files that are not valid JSON, or that vanish between enumeration and reading, are
            // skipped, while other exceptions propagate. Files whose stored name does not hash to
            // their own path, such as a renamed copy, are ignored.
            try
            {
                var session = LocalJson.Read<RewindSession>(file);
                if (session is not null && session.Source is not null &&
                    !string.IsNullOrWhiteSpace(session.Name) && file == SessionPath(session.Name))
                    names.Add(session.Name);
            }
            catch (Exception exception) when (exception is JsonException or FileNotFoundException) { }
        }
        // Names are ordered ignoring case.
        return names.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public RewindSession Open(string name)
    {
        name = ValidateName(name);
        string path = SessionPath(name);
        if (!File.Exists(path)) throw new FileNotFoundException("That saved session is missing.");
        var session = LocalJson.Read<RewindSession>(path);
        // The stored name is compared ignoring case, in line with the case-folded path hashing.
        if (session is null || !name.Equals(session.Name, StringComparison.OrdinalIgnoreCase) || session.Source is null)
            throw new InvalidDataException("That saved session is unreadable.");
        return session;
    }

    public string Save(string name, string source, bool replace)
    {
        name = ValidateName(name);
        // The result is discarded, and this call runs only so that an invalid source throws before
        // anything is written.
        Rewind.Prepare(source);
        string path = SessionPath(name);
        // With replace set, Open throws if the session is missing or unreadable. Without it, an
        // existing file blocks the write.
        if (replace) Open(name);
        else if (File.Exists(path)) throw new InvalidOperationException("Open the existing session before updating it, or enter a different name.");
        // The directory is created with owner-only read, write and execute permissions.
        if (!OperatingSystem.IsWindows())
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        LocalJson.Write(path, new RewindSession(name, source), replace);
        return name;
    }

    public bool Delete(string name)
    {
        // Open validates the name and throws for a missing or unreadable session, so when this
        // method returns it always returns true.
        Open(name);
        File.Delete(SessionPath(ValidateName(name)));
        return true;
    }

    private string SessionPath(string name)
    {
        // Upper-casing before hashing makes "Notes" and "NOTES" produce the same path.
        byte[] bytes = Encoding.UTF8.GetBytes(name.ToUpperInvariant());
        return Path.Combine(directory, Convert.ToHexString(SHA256.HashData(bytes)) + ".json");
    }

    private static string ValidateName(string name)
    {
        // The name is normalized to NFC after trimming, so composed and decomposed spellings of a
        // name match. The 1–80 limit is counted after both steps, and any control character,
        // including a line break, is rejected.
        name = name.Trim().Normalize();
        if (name.Length is > 80 or 0 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a session name with 1–80 characters on one line.");
        return name;
    }
}
