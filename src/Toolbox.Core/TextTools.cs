using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static partial class TextTools
{
    public static IReadOnlyList<ActionItem> ExtractActions(string text)
    {
        var items = new List<ActionItem>();
        // TrimEntries also strips a trailing '\r', so CRLF input needs no separate handling here.
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var explicitAction = ExplicitAction().Match(raw);
            if (!explicitAction.Success) continue;
            var normalized = explicitAction.Groups["action"].Value.Trim();
            if (normalized.Length == 0) continue;
            var ownerMatch = ExplicitOwner().Match(normalized);
            // The owner ends before " due=", ';', ',' or line end, and may hold at most two words.
            var owner = ownerMatch?.Success == true ? ownerMatch.Groups["owner"].Value : null;
            var dueMatch = ExplicitDate().Match(normalized);
            // A value that fits the pattern but is not a real calendar day, such as month 13,
            // fails TryParseExact and leaves due null.
            var due = dueMatch?.Success == true
                && DateOnly.TryParseExact(dueMatch.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            items.Add(new(normalized, raw, owner, due));
        }
        return items;
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test, and a blank Evidence never counts as supported.
    /// </summary>
    public static bool HasSupportedEvidence(string source, ActionItem item)
        => !string.IsNullOrWhiteSpace(item.Evidence) && source.Contains(item.Evidence, StringComparison.Ordinal);

    /// <summary>
    /// Blank lines survive as empty strings, so the line count is kept.
    /// </summary>
    public static string Clean(string text)
        => string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Split('\n').Select(line => HorizontalWhitespace().Replace(line.Trim(), " ")));

    [GeneratedRegex(@"^(?:(?:[-*]\s*)?\[\s\]|(?:[-*]\s*)?(?:todo|action(?: item)?)\s*:)\s*(?<action>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitAction();

    [GeneratedRegex(@"(?:^|\s)owner\s*=\s*(?<owner>\p{L}[\p{L}\p{M}'-]*(?: \p{L}[\p{L}\p{M}'-]*)?)(?=\s+due=|\s*[;,]|\s*$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitOwner();

    [GeneratedRegex(@"(?:^|\s)due\s*=\s*(?<date>\d{4}-\d{2}-\d{2})(?=\s|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitDate();

    [GeneratedRegex(@"[^\S\r\n]+")] private static partial Regex HorizontalWhitespace();
}
