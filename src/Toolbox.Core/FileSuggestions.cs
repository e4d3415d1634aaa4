/*
 * Builds MoveProposal lists for FileJobs.Preview from paths, touching the disk only for existence
 * checks and write times. Rename changes names in place, Sort moves files into extension-based
 * category subfolders, and Recipe chains both in a chosen order. Invalid rename settings throw
 * ArgumentException, while recipe collisions become an Issue that Preview reports as a Blocked
 * row.
 */
namespace Toolbox.Core;

/// <summary>User-chosen recipe: step order and rename settings.</summary>
public sealed record SavedRecipe(bool RenameFirst, string Pattern, string Value, string Replacement);

/// <summary>Deterministic, reviewable suggestions; users choose every move.</summary>
public static class FileSuggestions
{
    /// <summary>
    /// Sort accepts a suggestion only from this set.
    /// </summary>
    public static IReadOnlySet<string> Categories { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "Images", "Documents", "Archives", "Video", "Audio", "Installers", "Other" };

    /// <summary>
    /// Evaluated lazily, so rename errors surface while the result is enumerated; index drives
    /// Sequence numbering.
    /// </summary>
    public static IEnumerable<MoveProposal> Rename(IEnumerable<string> paths, string pattern,
        string value, string replacement)
        => paths.Select((path, index) =>
        {
            return new MoveProposal(path, RenamePath(path, path, index, pattern, value, replacement));
        });

    /// <summary>
    /// Produces an ordered recipe preview.
    /// No destination is guessed on the user's behalf; ambiguous rows report an Issue.
    /// </summary>
    public static IReadOnlyList<MoveProposal> Recipe(IReadOnlyList<string> paths, SavedRecipe recipe)
    {
        // Intermediate is only a computed path. Example with RenameFirst and Prefix x_: /d/a.png
        // becomes /d/x_a.png, then /d/Images/x_a.png; otherwise /d/Images/a.png, then
        // /d/Images/x_a.png.
        var staged = paths.Select((source, index) =>
        {
            var intermediate = recipe.RenameFirst
                ? RenamePath(source, source, index, recipe.Pattern, recipe.Value, recipe.Replacement)
                : CategoryPath(source);
            var final = recipe.RenameFirst
                ? CategoryPath(intermediate)
                : RenamePath(intermediate, source, index, recipe.Pattern, recipe.Value, recipe.Replacement);
            return (source, intermediate, final);
        }).ToArray();
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var duplicates = staged.GroupBy(item => item.intermediate, comparer)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(comparer);
        return staged.Select(item =>
        {
            // An intermediate conflicts if several rows share it or an entry other than the source
            // already exists there; duplicate finals are left to Preview.
            bool conflict = duplicates.Contains(item.intermediate) ||
                !comparer.Equals(item.intermediate, item.source) &&
                (File.Exists(item.intermediate) || Directory.Exists(item.intermediate));
            return new MoveProposal(item.source, item.final, conflict
                ? "An intermediate recipe step conflicts at " + item.intermediate + "."
                : null);
        }).ToArray();
    }

    private static string CategoryPath(string source) =>
        Path.Combine(Path.GetDirectoryName(source)!, Category(source), Path.GetFileName(source));

    /// <summary>
    /// Current supplies directory, stem and extension; source supplies the write time for Date.
    /// Example: Sequence with value img at index 0 gives img001 plus the old extension. Replace
    /// with an empty value falls to the throwing default.
    /// </summary>
    private static string RenamePath(string current, string source, int index, string pattern, string value, string replacement)
    {
        string stem = Path.GetFileNameWithoutExtension(current);
        string renamed = pattern switch
        {
            "Sequence" => value + (index + 1).ToString("000"),
            "Replace" when value.Length > 0 => stem.Replace(value, replacement, StringComparison.Ordinal),
            "Prefix" => value + stem,
            "Suffix" => stem + value,
            "Date" => File.GetLastWriteTime(source).ToString("yyyy-MM-dd") + " " + stem,
            _ => throw new ArgumentException("Choose a valid rename operation and provide its required value.")
        };
        MatchSimpleName(renamed);
        return Path.Combine(Path.GetDirectoryName(current)!, renamed + Path.GetExtension(current));
    }

    /// <summary>
    /// Suggestions are keyed by position; unknown categories fall back to the extension. The prefix
    /// is validated once before any path is built.
    /// </summary>
    public static IEnumerable<MoveProposal> Sort(IEnumerable<string> paths, string prefix = "",
        IReadOnlyDictionary<int, string>? suggestions = null)
    {
        if (prefix.Length > 0) MatchSimpleName(prefix);
        return paths.Select((file, index) =>
        {
            string category = suggestions?.TryGetValue(index, out string? suggested) == true && Categories.Contains(suggested)
                ? suggested : Category(file);
            return new MoveProposal(file, Path.Combine(Path.GetDirectoryName(file)!, category, prefix + Path.GetFileName(file)));
        });
    }

    /// <summary>
    /// Extensions compare case-insensitively; a missing or unlisted extension gives Other.
    /// </summary>
    private static string Category(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".webp" => "Images",
        ".pdf" or ".txt" or ".rtf" or ".docx" or ".md" => "Documents",
        ".zip" or ".rar" or ".7z" => "Archives",
        ".mp4" or ".mov" or ".mkv" or ".webm" => "Video",
        ".mp3" or ".wav" or ".m4a" or ".flac" => "Audio",
        ".exe" or ".msi" => "Installers",
        _ => "Other"
    };
    private static void MatchSimpleName(string name)
    {
        // Applies Windows filename rules on every platform, so a name valid on one system is valid
        // on all.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(['<', '>', ':', '"', '/', '\\', '|', '?', '*']) >= 0 ||
            name.Any(char.IsControl))
            throw new ArgumentException("The new name must be a valid single filename.");
    }
}
