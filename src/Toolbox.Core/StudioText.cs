/*
 * Finds requirement lines that contradict each other and checks written claims against a source
 * text. Both Conflicts and MatchClaims split their input through Lines, which enforces size limits
 * and keeps the original line numbers, and both compare words through Tokens. Conflicts tests
 * every pair of lines with ConflictKind. Decision turns one chosen conflict into keep, replace and
 * acceptance-check text.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record StudioRow(string Title, string Detail, string? Evidence = null);
public sealed record StudioResult(string Summary, IReadOnlyList<StudioRow> Rows);
public sealed record SpecConflict(int FirstLine, int SecondLine, string First, string Second, string Kind);

public static partial class StudioText
{
    public const string Spec = "spec-shredder", Ledger = "source-ledger";
    /// <summary>
    /// Noise words are ignored when MatchClaims counts the words a claim shares with a source line.
    /// </summary>
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal) { "the", "this", "that", "with", "from", "when", "only", "must", "will", "should", "their", "each", "both", "they", "have", "after", "always", "never", "before", "explicitly", "manually", "automatically" };

    public static IReadOnlyList<SpecConflict> Conflicts(string requirements)
    {
        var lines = Lines(requirements);
        var result = new List<SpecConflict>();
        for (int i = 0; i < lines.Length; i++)
            for (int j = i + 1; j < lines.Length; j++)
            {
                string? kind = ConflictKind(lines[i].Text, lines[j].Text);
                if (kind is not null) result.Add(new SpecConflict(lines[i].Number, lines[j].Number, lines[i].Text, lines[j].Text, kind));
            }
        // Pairs are found in order of the earlier line, then the later one, and only the first 12
        // are kept; 160 lines give up to 12,720 pair checks.
        return result.Take(12).ToArray();
    }

    public static string Decision(SpecConflict conflict, bool useFirst)
    {
        string keep = useFirst ? conflict.First : conflict.Second, replaced = useFirst ? conflict.Second : conflict.First;
        // For a save conflict, the acceptance check depends on whether the kept line describes
        // automatic saving; other kinds get a generic check.
        string acceptance = conflict.Kind == "Automatic vs manual-only save"
            ? AutoSave(keep) ? "Change a field and wait for the specified save trigger without pressing Save. Reopen the record and verify the change persisted." : "Change a field and leave without pressing Save. Verify the stored record is unchanged. Repeat, press Save, reopen, and verify the change persisted."
            : "Exercise the shared action under the conditions described in the retained requirement. Observe and record whether its required outcome occurs. Repeat using the conditions from the removed requirement, and confirm that the retained rule still holds.";
        return $"Keep line {(useFirst ? conflict.FirstLine : conflict.SecondLine)}\n{keep}\n\nReplace or revise\n{replaced}\n\nAcceptance check\n{acceptance}";
    }

    public static StudioResult MatchClaims(string claims, string source)
    {
        var sourceLines = Lines(source).Select(line => (line, Tokens(line.Text))).ToArray();
        var rows = new List<StudioRow>();
        foreach (var claim in Lines(claims))
        {
            var query = Tokens(claim.Text);
            if (query.Length == 0) continue;
            // A default tuple comes back when no source line holds the claim's tokens as one
            // contiguous run, and the null Text check below detects this.
            var exact = sourceLines.FirstOrDefault(item => ContainsPhrase(item.Item2, query));
            if (exact.line.Text is not null) { rows.Add(new StudioRow("Exact wording", claim.Text, $"Line {exact.line.Number} · “{exact.line.Text}”")); continue; }
            var meaningful = query.Where(Relevant).ToHashSet(StringComparer.Ordinal);
            // Each source line scores the number of distinct meaningful claim words it contains.
            // The sort is stable, so ties go to the earliest line, and First cannot fail because
            // Lines requires at least one line.
            var (best, overlap) = sourceLines.Select(item => (item.line, Count: item.Item2.Distinct().Count(meaningful.Contains))).OrderByDescending(item => item.Count).First();
            // A related passage needs at least two shared words and at least 40% of the meaningful
            // ones: with 5 meaningful words, 2 shared qualifies; with 6, 2 falls short of 2.4.
            bool related = overlap >= 2 && overlap >= meaningful.Count * 0.4;
            rows.Add(related ? new StudioRow("Review related passage", claim.Text, $"Line {best.Number} · “{best.Text}”") : new StudioRow("Source gap", claim.Text));
        }
        return new StudioResult($"{rows.Count} claim(s) reviewed. Check related passages before relying on them.", rows);
    }

    /// <summary>
    /// Text is Unicode-normalized (form C) before it is split into lowercased runs of letters and
    /// digits.
    /// </summary>
    internal static string[] Tokens(string text) => Word().Matches(text.Normalize()).Select(match => match.Value.ToLowerInvariant()).ToArray();
    internal static bool Relevant(string word) => word.Length >= 3 && !Noise.Contains(word);
    private static bool ContainsPhrase(string[] source, string[] query)
    {
        for (int i = 0; i + query.Length <= source.Length; i++)
            if (source.AsSpan(i, query.Length).SequenceEqual(query)) return true;
        return false;
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant)] private static partial Regex Word();
    private static (int Number, string Text)[] Lines(string value)
    {
        if (value.Length > 30_000) throw new ArgumentException("Use up to 30,000 characters for each input.");
        var lines = new List<(int Number, string Text)>();
        int number = 0;
        using var reader = new StringReader(value);
        // Blank lines are dropped but still counted, so the line numbers match the caller's input.
        while (reader.ReadLine() is { } raw) { number++; string line = raw.Trim(); if (line.Length > 0) lines.Add((number, line)); }
        if (lines.Count is < 1 or > 160) throw new ArgumentException("Enter between 1 and 160 nonempty lines.");
        return lines.ToArray();
    }

    private static string? ConflictKind(string first, string second)
    {
        // Padding the joined tokens with spaces lets the " always " and " never " checks match
        // whole words only.
        first = " " + string.Join(' ', Tokens(first)) + " "; second = " " + string.Join(' ', Tokens(second)) + " ";
        if (AutoSave(first) && ManualSave(second) || AutoSave(second) && ManualSave(first)) return "Automatic vs manual-only save";
        string? positive = first.Contains(" always ", StringComparison.Ordinal) ? first : second.Contains(" always ", StringComparison.Ordinal) ? second : null;
        string? negative = first.Contains(" never ", StringComparison.Ordinal) ? first : second.Contains(" never ", StringComparison.Ordinal) ? second : null;
        // The rule holds when the words after the first "always" equal those after the first
        // "never"; e.g. "users always export reports" and "admins never export reports" both leave
        // "export reports".
        return positive is not null && negative is not null && positive.Split(" always ", 2)[1] == negative.Split(" never ", 2)[1] ? "Opposite rules for the same action" : null;
    }

    private static bool AutoSave(string text)
    {
        string[] words = Tokens(text.ToLowerInvariant());
        // Any negating word rules out automatic saving, even when "autosave" also appears.
        if (words.Any(word => word is "never" or "not" or "no" or "disable" or "disabled" or "without")) return false;
        return words.Contains("autosave") || words.Any(word => word is "save" or "saving" or "saves") && words.Any(word => word.StartsWith("automat", StringComparison.Ordinal));
    }
    /// <summary>
    /// These are substring tests, so "presses" or "saved" also count; e.g. "changes save only when
    /// the user presses save" is manual-only.
    /// </summary>
    private static bool ManualSave(string text) => text.Contains("save", StringComparison.Ordinal) && text.Contains("only", StringComparison.Ordinal) && (text.Contains("manual", StringComparison.Ordinal) || text.Contains("press", StringComparison.Ordinal) || text.Contains("click", StringComparison.Ordinal) || text.Contains("explicit", StringComparison.Ordinal));
}
