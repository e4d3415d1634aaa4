/*
 * Splits one text at a marker line into recall sentences above and source-note sentences below,
 * then judges each recall sentence against the note sentence sharing the most key terms. Terms are
 * stemmed lowercase words plus numbers keyed with '#', so digits and number words up to twelve
 * compare equal. A best match with too few shared terms is uncertain. Otherwise, differing numbers
 * on both sides or a negation mismatch contradicts, high coverage grounds, and anything else is
 * uncertain. Note sentences never picked as a best match are reported as missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MemoryQuote = Toolbox.Core.CollisionQuote;

namespace Toolbox.Core;

/// <summary>A line-by-line paraphrase checked against its proximate source.</summary>
public sealed record MemoryJudgment(
    string Verdict,
    MemoryQuote Recall,
    MemoryQuote? Evidence,
    IReadOnlyList<string> Unmatched,
    string Reason);

/// <summary>Every recall judgment plus every source sentence the recall omitted.</summary>
public sealed record MemoryReport(
    IReadOnlyList<MemoryJudgment> Judgments,
    IReadOnlyList<MemoryQuote> Missing);

/// <summary>Compares what you wrote with the passage you were reading.</summary>
public static partial class MemoryCheck
{
    public const string ModuleId = "memory-check";
    public const string Marker = "--- SOURCE NOTE ---";
    public const string DemoFile = "memory-check-demo.txt";
    public const string Grounded = "grounded";
    public const string Contradicted = "contradicted";
    public const string Uncertain = "uncertain";
    /// <summary>
    /// Run rejects longer input before splitting; the count covers the whole text, marker included.
    /// </summary>
    public const int InputLimit = 60_000;
    private const int SentenceLimit = 400;
    /// <summary>
    /// A recall sentence must share at least two term keys with its best note sentence to be judged
    /// at all.
    /// </summary>
    private const int MatchThreshold = 2;
    /// <summary>
    /// Fraction of the recall sentence's own terms that must appear in the note sentence; 3 of 4
    /// terms gives 0.75 and grounds, 2 of 3 does not.
    /// </summary>
    private const double GroundedCoverage = 0.75;
    /// <summary>
    /// Filler and hedging words that Terms skips even when they are four letters or longer; shorter
    /// words are already dropped by length.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "that", "then", "with", "from", "this", "were", "have", "they", "said",
        "into", "there", "before", "after", "about", "which", "when", "would", "could", "their",
        "what", "where", "only", "some", "them", "been", "will", "because", "again", "most",
        "more", "also", "just", "than", "your", "very", "think", "maybe", "probably", "remember",
        "believe", "guess", "pretty", "sure", "unsure", "perhaps",
    };
    /// <summary>
    /// Maps spelled numbers to digits so 'three' and '3' produce the same '#3' key.
    /// </summary>
    private static readonly Dictionary<string, string> NumberWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5", ["six"] = "6",
        ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["ten"] = "10", ["eleven"] = "11",
        ["twelve"] = "12",
    };

    public static MemoryReport Run(string source)
    {
        if (source.Length > InputLimit)
        {
            throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        }
        var (recall, note) = Split(source);
        // Term dictionaries for the note sentences, built once and indexed in step with note.
        var index = note.Select(quote => Terms(quote.Text)).ToArray();
        var matched = new HashSet<int>();
        var judgments = new List<MemoryJudgment>();
        foreach (var quote in recall)
        {
            var terms = Terms(quote.Text);
            var best = -1;
            var overlap = 0;
            for (var candidate = 0; candidate < note.Count; candidate++)
            {
                // Counts recall term keys present in this candidate; the strict greater-than keeps
                // the earliest candidate on ties.
                var found = terms.Keys.Count(index[candidate].ContainsKey);
                if (found > overlap)
                {
                    overlap = found;
                    best = candidate;
                }
            }
            // best stays -1 when no candidate shares any term; Unmatched then lists every recall
            // term as written.
            if (best < 0 || overlap < MatchThreshold)
            {
                judgments.Add(new(
                    Uncertain,
                    quote,
                    null,
                    [.. terms.Values],
                    "The source note has no sentence that shares enough wording to judge this detail."));
                continue;
            }
            // A note sentence counts as covered once chosen, whatever verdict follows.
            matched.Add(best);
            var evidence = note[best];
            var proper = index[best];
            var unmatched = terms.Where(term => !proper.ContainsKey(term.Key)).Select(term => term.Value).ToArray();
            var numbers = Numbers(terms);
            var sourceNumbers = Numbers(proper);
            // Contradiction needs a number unique to each side, so a recall that only adds or
            // omits a number is not contradicted here; recall '3' against source 'four' gives keys
            // '#3' and '#4' and a reason quoting 'four' and '3'.
            if (numbers.Except(sourceNumbers).Any() && sourceNumbers.Except(numbers).Any())
            {
                judgments.Add(new(
                    Contradicted,
                    quote,
                    evidence,
                    unmatched,
                    $"The source gives {string.Join(", ", sourceNumbers.Except(numbers).Select(n => proper[n]))} " +
                    $"where the recall says {string.Join(", ", numbers.Except(sourceNumbers).Select(n => terms[n]))}."));
            }
            else if (Negated(quote.Text) != Negated(evidence.Text))
            {
                // Reached when exactly one of the two sentences contains a negation word or n't
                // ending anywhere in its text.
                judgments.Add(new(Contradicted, quote, evidence, unmatched, "One sentence negates what the other states."));
            }
            else if ((double)overlap / terms.Count >= GroundedCoverage)
            {
                // Coverage divides the overlap by the recall's distinct term count, which is at
                // least two here.
                judgments.Add(new(Grounded, quote, evidence, unmatched, "The source sentence contains this detail."));
            }
            else
            {
                judgments.Add(new(Uncertain, quote, evidence, unmatched, "The closest source sentence supports only part of this detail."));
            }
        }
        var missing = note.Where((_, index) => !matched.Contains(index)).ToArray();
        return new(judgments, missing);
    }

    /// <summary>
    /// Tags each sentence with its 1-based line number and sends it to recall before the marker and
    /// to note after it. seen drops exact repeats within one side and is cleared at the marker, so
    /// a sentence may appear on both sides.
    /// </summary>
    private static (List<MemoryQuote> Recall, List<MemoryQuote> Note) Split(string source)
    {
        var recall = new List<MemoryQuote>();
        var note = new List<MemoryQuote>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var marker = false;
        var line = 0;
        using var reader = new StringReader(source);
        while (reader.ReadLine() is { } current)
        {
            line++;
            if (current.Trim().Equals(Marker, StringComparison.Ordinal))
            {
                if (marker)
                {
                    throw new ArgumentException("Keep exactly one source-note marker.");
                }
                marker = true;
                seen.Clear();
                continue;
            }
            foreach (var part in SentenceBreak().Split(current))
            {
                var text = part.Trim();
                if (text.Length == 0 || !seen.Add(text))
                {
                    continue;
                }
                var target = marker ? note : recall;
                if (target.Count == SentenceLimit)
                {
                    throw new ArgumentException($"Keep each side to {SentenceLimit} sentences or fewer.");
                }
                target.Add(new(line, text));
            }
        }
        if (!marker)
        {
            throw new ArgumentException($"Add {Marker} on its own line between your recall and the source note.");
        }
        if (recall.Count == 0 || note.Count == 0)
        {
            throw new ArgumentException("Add your recall above the marker and the source note below it.");
        }
        return (recall, note);
    }

    /// <summary>
    /// Maps each comparison key to the first original spelling seen. Digits lose thousands commas,
    /// so '1,000' and '1000' share '#1000'. Number words are keyed at any length; other words need
    /// four or more letters and are lowercased and stemmed.
    /// </summary>
    private static Dictionary<string, string> Terms(string text)
    {
        var terms = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in Words().Matches(text))
        {
            var value = match.Value;
            string key;
            if (char.IsAsciiDigit(value[0]))
            {
                key = "#" + value.Replace(",", "", StringComparison.Ordinal);
            }
            else if (NumberWords.TryGetValue(value, out var number))
            {
                key = "#" + number;
            }
            else if (value.Length >= 4 && !Common.Contains(value))
            {
                key = Stem(value.ToLowerInvariant());
            }
            else
            {
                continue;
            }
            terms.TryAdd(key, value);
        }
        return terms;
    }

    private static HashSet<string> Numbers(Dictionary<string, string> terms) =>
        terms.Keys.Where(key => key.StartsWith('#')).ToHashSet(StringComparer.Ordinal);

    private static bool Negated(string text) =>
        Negation().IsMatch(text);

    /// <summary>
    /// Strips one of -ing, -ed or -es, or else -s followed by a trailing e, with length guards
    /// keeping short words intact; 'houses' becomes 'house' then 'hous', the same stem as 'house'.
    /// </summary>
    private static string Stem(string word)
    {
        if (word.Length > 6 && word.EndsWith("ing", StringComparison.Ordinal))
        {
            return word[..^3];
        }
        if (word.Length > 5 && word.EndsWith("ed", StringComparison.Ordinal))
        {
            return word[..^2];
        }
        if (word.Length > 5 && word.EndsWith("es", StringComparison.Ordinal) && !word.EndsWith("ses", StringComparison.Ordinal))
        {
            return word[..^2];
        }
        if (word.Length > 4 && word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal))
        {
            word = word[..^1];
        }
        return word.Length > 4 && word.EndsWith('e') ? word[..^1] : word;
    }

    /// <summary>
    /// Splits after sentence punctuation followed by whitespace, leaving the punctuation on the
    /// preceding sentence.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceBreak();

    /// <summary>
    /// Matches a digit run with optional commas and one decimal part, or a run of letters, so
    /// apostrophes and hyphens split words.
    /// </summary>
    [GeneratedRegex(@"\d[\d,]*(?:\.\d+)?|\p{L}+", RegexOptions.CultureInvariant)]
    private static partial Regex Words();

    /// <summary>
    /// Flags whole negation words and n't endings with straight or curly apostrophe, ignoring case.
    /// </summary>
    [GeneratedRegex(@"\b(?:not|never|no|none|without)\b|n't\b|n’t\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Negation();
}
