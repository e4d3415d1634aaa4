/*
 * Scores a search query against a screenshot's filename and recognized text, and cuts a display
 * snippet around the first hit. Both sides pass through Normalize, so case and punctuation never
 * affect matching. Score tries whole-phrase hits first, then per-token substring hits, then
 * one-edit fuzzy hits.
 */
namespace Toolbox.Core;

public static class ScreenshotSearch
{
    public static int Score(string query, string filename, string recognized)
    {
        string needle = Normalize(query);
        if (needle.Length == 0) return 0;
        string name = Normalize(filename), text = Normalize(recognized);
        if (name.Contains(needle, StringComparison.Ordinal)) return 100;
        if (text.Contains(needle, StringComparison.Ordinal)) return 80;
        // The word list for fuzzy matching is built at most once, on the first token that needs
        // it, and is reused by later tokens.
        int score = 0; string[]? words = null;
        foreach (string token in needle.Split(' '))
        {
            if (token.Length < 2) continue;
            if (name.Contains(token, StringComparison.Ordinal)) score += 4;
            else if (text.Contains(token, StringComparison.Ordinal)) score += 3;
            else if (token.Length >= 5) { words ??= (name + " " + text).Split(' ', StringSplitOptions.RemoveEmptyEntries); if (words.Any(word => SingleEditApart(word, token))) score += 2; }
        }
        // The cap keeps token scores below both phrase scores; e.g. "invoce total" on text
        // "invoice total" earns 3 for "total" plus 2 because "invoice" is one edit from "invoce".
        return Math.Min(score, 75);
    }
    public static string Snippet(string query, string text, int maximum = 280)
    {
        if (text.Length <= maximum) return text;
        int start = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(token => token.Length > 1).Select(token => text.IndexOf(token, StringComparison.OrdinalIgnoreCase)).Where(index => index >= 0).DefaultIfEmpty(0).Min();
        // With maximum 280 and a first hit at 1000, the window covers 930 to 1209, and ellipses
        // mark the cut text on both sides.
        int from = Math.Max(0, start - maximum / 4), length = Math.Min(text.Length - from, maximum);
        return (from > 0 ? "…" : "") + text.Substring(from, length) + (from + length < text.Length ? "…" : "");
    }
    private static string Normalize(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        bool separator = false;
        foreach (char value in text)
        {
            // Each run of other characters becomes one space, and no space is added at either end.
            if (!char.IsLetterOrDigit(value)) { separator = builder.Length > 0; continue; }
            if (separator) { builder.Append(' '); separator = false; }
            builder.Append(char.ToLowerInvariant(value));
        }
        return builder.ToString();
    }
    private static bool SingleEditApart(string first, string second)
    {
        if (first.Length > second.Length) (first, second) = (second, first);
        if (second.Length - first.Length > 1) return false;
        int i = 0, j = 0, edits = 0;
        while (i < first.Length && j < second.Length)
        {
            if (first[i] == second[j]) { i++; j++; continue; }
            if (++edits > 1) return false;
            // Equal lengths mean a substitution, so both indexes advance; otherwise only the
            // longer string skips a character.
            if (first.Length == second.Length) i++;
            j++;
        }
        return edits + (second.Length - j) <= 1;
    }
}
