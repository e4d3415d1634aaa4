/*
 * Run reads both drafts within the size limits and fills a longest-common-subsequence table over
 * their lines. It then walks both line arrays, skipping equal lines and gathering each run of
 * differing lines into one TextChange with 1-based start lines. TextComparison keeps the summary
 * and the ordered blocks, and Report prints them with those line numbers.
 */
namespace Toolbox.Core;

/// <summary>One cohesive changed block with file line-ranges on both sides.</summary>
public sealed record TextChange(string Kind, int BeforeStart, int AfterStart, string[] Before, string[] After);

/// <summary>Summary and in-memory details of a bounded local comparison.</summary>
public sealed record TextComparison(string Summary, IReadOnlyList<TextChange> Changes)
{
    /// <summary>Serialize the same summary and ordered changes shown in the UI without writing a file.</summary>
    public string Report()
    {
        var report = new System.Text.StringBuilder("Text Compare\n").AppendLine(Summary);
        void AppendSide(string side, int start, string[] lines)
        {
            for (int line = 0; line < lines.Length; line++) report.Append(side).Append(' ').Append(start + line).Append(": ").AppendLine(lines[line]);
        }
        foreach (TextChange change in Changes)
        {
            report.AppendLine().AppendLine(change.Kind);
            AppendSide("Before", change.BeforeStart, change.Before);
            AppendSide("After", change.AfterStart, change.After);
        }
        // AppendLine writes the platform newline, so endings are normalized to \n.
        return report.ToString().ReplaceLineEndings("\n");
    }
}

/// <summary>Whole-line comparison with 120,000-character and 1,500-line limits.</summary>
public static class TextCompare
{
    /// <summary>Registry identity.</summary>
    public const string Id = "text-compare";
    /// <summary>Resource name of the earlier demo draft.</summary>
    public const string BeforeDemo = "text-compare-before-demo.txt";
    /// <summary>Resource name of the current demo draft.</summary>
    public const string AfterDemo = "text-compare-after-demo.txt";
    private const int MaxCharacters = 120_000, MaxLines = 1_500;

    /// <summary>Compare cohesive line edits locally after enforcing the input limits.</summary>
    public static TextComparison Run(string before, string after)
    {
        string[] oldLines = ReadLines(before), newLines = ReadLines(after);
        // length[i, j] is the longest common subsequence of the old lines from i and the new lines
        // from j. The extra row and column stay 0 for the empty tails.
        int[,] length = new int[oldLines.Length + 1, newLines.Length + 1];
        for (int old = oldLines.Length - 1; old >= 0; old--)
            for (int current = newLines.Length - 1; current >= 0; current--)
                length[old, current] = oldLines[old] == newLines[current] ? length[old + 1, current + 1] + 1 : Math.Max(length[old + 1, current], length[old, current + 1]);

        var changes = new List<TextChange>();
        int oldLine = 0, newLine = 0;
        bool EqualLine() => oldLine < oldLines.Length && newLine < newLines.Length && oldLines[oldLine] == newLines[newLine];
        while (oldLine < oldLines.Length || newLine < newLines.Length)
        {
            if (EqualLine()) { oldLine++; newLine++; continue; }
            int oldStart = oldLine, newStart = newLine;
            do
            {
                // The old line is dropped when that keeps at least as long a common subsequence,
                // so on ties removals come before additions. For old a,b,c and new a,x,c, both
                // choices at b/x keep 1, so b is removed. At c/x the choice is 0 versus 1, so x is
                // added, and then c matches.
                if (oldLine < oldLines.Length && (newLine == newLines.Length || length[oldLine + 1, newLine] >= length[oldLine, newLine + 1])) oldLine++;
                else newLine++;
            }
            while ((oldLine < oldLines.Length || newLine < newLines.Length) && !EqualLine());
            string[] removed = oldLines[oldStart..oldLine], added = newLines[newStart..newLine];
            // An Added block still gives its position in the old text as BeforeStart, even though
            // Before is empty.
            string kind = removed.Length == 0 ? "Added" : added.Length == 0 ? "Removed" : "Changed";
            changes.Add(new(kind, oldStart + 1, newStart + 1, removed, added));
        }
        // The counts are of blocks, not lines, so replacing two lines with three counts as 1
        // changed.
        int insertions = changes.Count(change => change.Kind == "Added"), deletions = changes.Count(change => change.Kind == "Removed"), edits = changes.Count(change => change.Kind == "Changed");
        return new(changes.Count == 0 ? "No line changes." : $"{insertions} added · {deletions} removed · {edits} changed", changes);
    }

    private static string[] ReadLines(string text)
    {
        if (text.Length > MaxCharacters) throw new ArgumentException("Keep each draft under 120,000 characters.");
        using var reader = new StringReader(text); var lines = new List<string>();
        // StringReader splits on \n, \r\n and \r and adds no empty line for a trailing newline.
        // The check runs before each add, so the 1,501st line throws.
        while (reader.ReadLine() is { } line) { if (lines.Count == MaxLines) throw new ArgumentException("Use up to 1,500 lines per draft."); lines.Add(line); }
        return [.. lines];
    }
}
