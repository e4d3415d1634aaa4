/*
 * Finds shared vocabulary between two passages that are split by a marker line, and reports the
 * strongest sentence pairings. Run enforces the size limit and has Split break the text into
 * line-numbered, deduplicated sentences for each side. Terms and Stem turn each sentence into a
 * set of stemmed content words, and Run crosses every first-side sentence with every second-side
 * one. Pairs sharing two or more terms become connections, with each sentence used at most once.
 * Pairs sharing exactly one term are reported separately as unsupported.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;
/// <summary>A numbered line and its text.</summary>
public sealed record CollisionQuote(int Line, string Text);
public sealed record IdeaCollision(CollisionQuote First, CollisionQuote Second, IReadOnlyList<string> SharedTerms);
public sealed record CollisionReport(IReadOnlyList<IdeaCollision> Connections, IReadOnlyList<IdeaCollision> Unsupported);
public static partial class IdeaCollisions
{
    public const string ModuleId = "idea-collisions", Marker = "--- SECOND TEXT ---", DemoFile = "idea-collisions-demo.txt";
    public const int InputLimit = 60_000;
    /// <summary>
    /// Each side may hold at most 400 sentences. At most two connections and two unsupported pairs
    /// are kept, and a pair needs two shared terms to count as supported.
    /// </summary>
    const int SentenceLimit = 400, ConnectionLimit = 2, SupportThreshold = 2;
    /// <summary>
    /// Words only matches runs of four or more letters, so shorter function words never reach this
    /// filter.
    /// </summary>
    static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase) { "the", "and", "that", "then", "with", "from", "this", "were", "have", "they", "said", "into", "there", "before", "after", "about", "which", "when", "would", "could", "their", "what", "where", "only", "some", "them", "been", "will", "because", "again", "most", "more", "also", "just", "than", "your", "very" };
    public static CollisionReport Run(string source)
    {
        if (source.Length > InputLimit) throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        var (first, second) = Split(source);
        var firstTerms = first.Select(quote => (quote, Terms: Terms(quote.Text))).ToArray();
        var secondTerms = second.Select(quote => (quote, Terms: Terms(quote.Text))).ToArray();
        // Pairs are ranked by shared-term count, highest first, then by first-side line and then
        // by second-side line, so ties go to earlier text. Shared terms are sorted ordinally, and
        // pairs with nothing in common are dropped.
        var pairs = firstTerms.SelectMany(_ => secondTerms, (a, b) => new { a, b })
            .Select(item => new { item, shared = item.a.Terms.Where(item.b.Terms.Contains).Order(StringComparer.Ordinal).ToArray() })
            .Where(item => item.shared.Length != 0)
            .OrderByDescending(item => item.shared.Length).ThenBy(item => item.item.a.quote.Line).ThenBy(item => item.item.b.quote.Line)
            .Select(item => new IdeaCollision(item.item.a.quote, item.item.b.quote, item.shared))
            .ToArray();
        var connections = new List<IdeaCollision>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        // This greedy pass runs in rank order, so a higher-scoring pair claims both of its
        // sentences. A later pair that reuses either sentence is skipped, even when it scores just
        // as well.
        foreach (var pair in pairs.Where(pair => pair.SharedTerms.Count >= SupportThreshold))
        {
            if (connections.Count == ConnectionLimit) break;
            // The side prefixes keep first-side and second-side texts tracked separately, so the
            // same sentence appearing in both passages does not block itself.
            if (used.Contains($"1:{pair.First.Text}") || used.Contains($"2:{pair.Second.Text}")) continue;
            connections.Add(pair);
            used.Add($"1:{pair.First.Text}");
            used.Add($"2:{pair.Second.Text}");
        }
        // Unsupported pairs are not filtered by sentence reuse. They all share one term, so the
        // first two are simply the earliest by line.
        var unsupported = pairs.Where(pair => pair.SharedTerms.Count < SupportThreshold).Take(ConnectionLimit).ToArray();
        return new(connections, unsupported);
    }
    static (List<CollisionQuote> First, List<CollisionQuote> Second) Split(string source)
    {
        var first = new List<CollisionQuote>();
        var second = new List<CollisionQuote>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var afterMarker = false;
        var line = 0;
        using (var reader = new StringReader(source))
        {
            while (reader.ReadLine() is { } current)
            {
                line++;
                // The marker counts only when it fills the whole trimmed line, and a second marker
                // is rejected. Clearing seen lets the second passage repeat sentences from the
                // first.
                if (current.Trim().Equals(Marker, StringComparison.Ordinal))
                {
                    if (afterMarker) throw new ArgumentException("Keep exactly one second-text marker.");
                    afterMarker = true;
                    seen.Clear();
                    continue;
                }
                // The split falls on whitespace after '.', '!' or '?'. Each piece carries the
                // number of the line it came from, and a sentence that wraps across lines becomes
                // separate entries.
                foreach (var text in SentenceBreak().Split(current))
                {
                    string sentence = text.Trim();
                    if (sentence.Length == 0 || !seen.Add(sentence)) continue;
                    var target = afterMarker ? second : first;
                    // Exceeding the limit throws instead of truncating the passage.
                    if (target.Count == SentenceLimit) throw new ArgumentException($"Keep each passage to {SentenceLimit} sentences or fewer.");
                    target.Add(new(line, sentence));
                }
            }
        }
        if (!afterMarker) throw new ArgumentException($"Add {Marker} on its own line between the two passages.");
        if (first.Count == 0 || second.Count == 0) throw new ArgumentException("Add text on both sides of the second-text marker.");
        return (first, second);
    }
    static HashSet<string> Terms(string text) => Words().Matches(text).Select(match => match.Value.ToLowerInvariant()).Where(word => !Common.Contains(word)).Select(Stem).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Stem strips crude suffixes with length floors. For example, "running" (7 letters) becomes
    /// "runn", "walked" becomes "walk" and "stones" becomes "stone", while "glass" keeps its "ss"
    /// and the four-letter "cats" stays unchanged.
    /// </summary>
    static string Stem(string word) => word.Length > 6 && word.EndsWith("ing", StringComparison.Ordinal) ? word[..^3]
        : word.Length > 5 && word.EndsWith("ed", StringComparison.Ordinal) ? word[..^2]
        : word.Length > 4 && word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal) ? word[..^1] : word;
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
    [GeneratedRegex(@"\p{L}{4,}", RegexOptions.CultureInvariant)] private static partial Regex Words();
}
