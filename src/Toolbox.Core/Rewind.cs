/*
 * Turns pasted text containing one marker line into a short recap of what came just before the
 * listening position. Prepare reads every line, and only the lines above the marker are split into
 * sentence quotes, each tagged with its 1-based source line. The last quote becomes Latest and up
 * to twelve quotes before it become candidates, so nothing after the marker can reach a recap.
 * Build then picks at most three candidates, either from a caller's ranking or by counting
 * keywords shared with Latest, and returns them in source order. Run chains the two steps with
 * automatic ranking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>
/// Intentionally excludes chapter, page, and track identity: locked text can
/// reveal only candidates from the listened-in sample.
/// </summary>
public sealed record RewindQuote(int Line, string Text);
public sealed record RewindDraft(RewindQuote Latest, IReadOnlyList<RewindQuote> Candidates);
public sealed record RewindRecap(RewindQuote Latest, IReadOnlyList<RewindQuote> Context);

public static partial class Rewind
{
    public const string ModuleId = "rewind", Marker = "--- STOP HERE ---", DemoFile = "rewind-demo.txt",
        SessionDemoFile = "rewind-sessions-demo.txt";
    /// <summary>Input field capacity.</summary>
    public const int InputLimit = 120_000;
    /// <summary>
    /// QuoteLimit caps the characters kept per quote, and ContextLimit caps how many candidates a
    /// recap carries.
    /// </summary>
    private const int QuoteLimit = 280, ContextLimit = 3;
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "that", "then", "with", "from", "this", "were", "have", "they", "said",
        "into", "there", "before", "after", "about", "which", "when", "would", "could", "their",
        "what", "where", "only", "some", "them", "been", "will", "because"
    };

    public static RewindDraft Prepare(string source)
    {
        // The length is measured in UTF-16 characters and checked before any parsing.
        if (source.Length > InputLimit)
            throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        using var reader = new StringReader(source);
        var quotes = new List<RewindQuote>();
        bool reachedMarker = false;
        int lineNumber = 0;
        while (true)
        {
            string? line = reader.ReadLine();
            if (line is null) break;
            lineNumber++;
            // The line is trimmed before comparison, so an indented marker counts, but the case
            // must match exactly.
            if (line.Trim().Equals(Marker, StringComparison.Ordinal))
            {
                if (reachedMarker) throw new ArgumentException("Keep exactly one listening marker.");
                reachedMarker = true;
                continue;
            }
            // Reading continues past the marker so that a second marker still triggers the error
            // above, but those later lines never become quotes.
            if (reachedMarker || string.IsNullOrWhiteSpace(line)) continue;
            // The split happens at whitespace that follows ., ! or ?. For example, "Wait. Go!"
            // yields "Wait." and "Go!", while a line without such punctuation stays as one quote.
            foreach (string piece in SentenceBreak().Split(line))
            {
                string quote = piece.Trim();
                if (quote.Length == 0) continue;
                // Only the tail of an overlong quote is kept. For a 300-character quote, start is
                // 20, or 21 if index 20 is the low half of a surrogate pair. If a space sits at
                // index 25, which is within 32 characters, the quote starts at 26 and keeps 274
                // characters. If there is no space, or the space is the final character, the cut
                // stays mid-word.
                if (quote.Length > QuoteLimit)
                {
                    // Preserve the sentence's local ending when pasted text is
                    // longer than Toolbox's intentionally compact candidate.
                    int start = quote.Length - QuoteLimit;
                    if (char.IsLowSurrogate(quote[start])) start++;
                    int boundary = quote.IndexOf(' ', start);
                    if (boundary >= start && boundary - start < 32 && boundary + 1 < quote.Length)
                        start = boundary + 1;
                    quote = quote[start..];
                }
                // Every sentence split from one line shares that line's number.
                quotes.Add(new(lineNumber, quote));
            }
        }
        if (!reachedMarker) throw new ArgumentException($"Add {Marker} on its own line at your listening position.");
        if (quotes.Count == 0) throw new ArgumentException("Add some source text before the listening marker.");
        // Latest is the final quote before the marker, and the candidates are the up to twelve
        // quotes immediately before it, in their original order. A single quote gives an empty
        // candidate list.
        return new(quotes[^1], quotes.Take(quotes.Count - 1).TakeLast(12).ToArray());
    }

    public static RewindRecap Build(RewindDraft draft, IReadOnlyList<int>? rank = null)
    {
        IEnumerable<int> indexes;
        if (rank is not null)
        {
            // A ranking may be shorter than the candidate list, including empty, which yields no
            // context. It must not repeat an index or point outside the candidate list.
            if (rank.Count > draft.Candidates.Count || rank.Distinct().Count() != rank.Count ||
                rank.Any(index => index < 0 || index >= draft.Candidates.Count))
                throw new ArgumentException("The quote ranking contains an invalid selection.");
            indexes = rank;
        }
        else
        {
            // Each candidate scores the number of its distinct keywords, compared
            // case-insensitively, that also occur in Latest. On a tie, the higher index wins,
            // which means the candidate nearer to Latest.
            var latestKeywords = Keywords(draft.Latest.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
            indexes = Enumerable.Range(0, draft.Candidates.Count)
                .OrderByDescending(index => Keywords(draft.Candidates[index].Text).Distinct(StringComparer.OrdinalIgnoreCase).Count(latestKeywords.Contains))
                .ThenByDescending(index => index);
        }
        // The top three indexes are re-sorted ascending, so the context reads in source order
        // whatever the ranking order was. For example, rank [5, 1, 9, 2] takes [5, 1, 9] and
        // returns candidates 1, 5 and 9.
        return new(draft.Latest, indexes.Take(ContextLimit).Order()
            .Select(index => draft.Candidates[index]).ToArray());
    }

    public static RewindRecap Run(string source) => Build(Prepare(source));

    private static IEnumerable<string> Keywords(string text) =>
        Words().Matches(text).Select(match => match.Value)
            .Where(word => !Common.Contains(word));

    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
    /// <summary>
    /// A word is a run of four or more Unicode letters, so digits, apostrophes and hyphens end a
    /// word.
    /// </summary>
    [GeneratedRegex(@"\p{L}{4,}", RegexOptions.CultureInvariant)] private static partial Regex Words();
}
