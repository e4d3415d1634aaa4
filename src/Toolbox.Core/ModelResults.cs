/*
 * Turns a model's JSON reply into checked values. Each public parser deserializes through Read
 * with the shared LocalJson options, then rejects the entire reply with InvalidDataException on
 * any bad entry. Actions survive only when TextTools confirms their evidence against the source;
 * after that, an unsupported owner or deadline is cleared to null instead of failing the reply.
 * Category and ranking indices are positions in the caller's list of count items.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>Typed actions agreed with a model.</summary>
public sealed record ActionResponse(ActionItem[] Actions);
/// <summary>A model's index and category.</summary>
public sealed record CategoryChoice(int Index, string Category);

/// <summary>Category choices returned by the model.</summary>
public sealed record CategoryResponse(CategoryChoice[] Categories);

/// <summary>Ranked comparison indices returned by the model.</summary>
public sealed record RankingResponse(int[] Ranked);

/// <summary>Parses and constrains schema-produced local AI results before use.</summary>
public static class ModelResults
{
    /// <summary>Accepts grounded actions and removes owners or dates without exact source text.</summary>
    public static IReadOnlyList<ActionItem> ParseActions(string response, string source)
    {
        var parsed = Read<ActionResponse>(response);
        // A null array or more than 100 actions fails the reply. An empty array is accepted and
        // yields an empty list.
        if (parsed.Actions == null || parsed.Actions.Length > 100) throw new InvalidDataException("AI returned an invalid action count.");
        var result = new List<ActionItem>();
        foreach (var action in parsed.Actions)
        {
            if (action is null || string.IsNullOrWhiteSpace(action.Text) || action.Text.Length > 500 || !TextTools.HasSupportedEvidence(source, action)) throw new InvalidDataException("AI returned an action without verified source text.");
            // An owner that MatchesOwner cannot confirm is dropped while the action itself is
            // kept.
            var owner = MatchesOwner(action.Evidence, action.Owner) ? action.Owner : null;
            // The deadline must parse as an exact yyyy-MM-dd date, so a month of 13 fails. It must
            // also appear verbatim in the evidence, or it becomes null.
            var deadline = action.Deadline is string value && DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) && action.Evidence.Contains(value, StringComparison.Ordinal) ? value : null;
            result.Add(action with { Owner = owner, Deadline = deadline });
        }
        return result;
    }
    /// <summary>Accepts category labels only for unique in-range references.</summary>
    public static IReadOnlyDictionary<int, string> ParseCategories(string response, int count)
    {
        var parsed = Read<CategoryResponse>(response);
        if (parsed.Categories == null || parsed.Categories.Length > count) throw new InvalidDataException("AI returned too many categories.");
        var result = new Dictionary<int, string>();
        foreach (var choice in parsed.Categories)
        {
            // TryAdd returns false for a repeated index, so two labels for one item fail the reply
            // just as an unknown category does.
            if (choice is null || choice.Index < 0 || choice.Index >= count || !FileSuggestions.Categories.Contains(choice.Category) || !result.TryAdd(choice.Index, choice.Category)) throw new InvalidDataException("AI returned an invalid or duplicate category.");
        }
        return result;
    }
    /// <summary>Accepts distinct in-range comparison indices, at most one per item.</summary>
    public static IReadOnlyList<int> ParseRanking(string response, int count)
    {
        var parsed = Read<RankingResponse>(response);
        // With count 3, [2, 0] passes, [0, 0] fails the distinct check and [3] is out of range.
        // Returning fewer than count indices is allowed.
        if (parsed.Ranked == null || parsed.Ranked.Length > count || parsed.Ranked.Any(index => index < 0 || index >= count) || parsed.Ranked.Distinct().Count() != parsed.Ranked.Length) throw new InvalidDataException("AI returned invalid result indices.");
        return parsed.Ranked;
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is reported as no result.
    /// </summary>
    private static T Read<T>(string data) => JsonSerializer.Deserialize<T>(data, LocalJson.Options) ?? throw new InvalidDataException("AI returned no result.");
    private static bool MatchesOwner(string evidence, string? owner)
    {
        // Letter and digit lookarounds replace \b so that owners starting or ending with
        // punctuation still match. They also stop "Al" from matching inside "Alice". The owner
        // must be 1 to 70 characters long.
        if (owner is not { Length: > 0 and <= 70 } || !Regex.IsMatch(evidence, @"(?<![\p{L}\p{N}])" + Regex.Escape(owner) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return false;
        // A hedge word anywhere in the evidence voids the owner, even when the name itself was
        // found.
        return !Regex.IsMatch(evidence, @"\b(?:or|maybe|possibly|unknown|tbd|someone|unassigned)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
