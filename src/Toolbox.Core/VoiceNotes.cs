/*
 * Turns a dictated transcript into a Markdown draft, either a reading journal or a bug report,
 * chosen by module id in Draft. Both drafts split the transcript with Entries, sort each entry by
 * its opening keyword through Starts, strip that keyword with RemoveLead and render lists with
 * Bullets, which fills empty sections with "To add.". VoiceSmoke is an end-to-end check: it
 * installs both module packages, confirms that truncated and silent WAV files are rejected,
 * transcribes demo recordings, checks the drafted Markdown and uninstalls each module in turn.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static partial class VoiceNotes
{
    public const string MarginId = "margin-notes", BugId = "bug-interview";
    public const int MaximumTranscriptLength = 32_000;

    /// <summary>
    /// Journal titles use the machine's local current date; call Journal directly to pin a date.
    /// </summary>
    public static string Draft(string module, string transcript) => module switch
    {
        MarginId => Journal(transcript, DateOnly.FromDateTime(DateTime.Now)),
        BugId => BugReport(transcript),
        _ => throw new ArgumentException("Choose a voice memo module.")
    };

    public static string Journal(string transcript, DateOnly date)
    {
        var parts = Entries(transcript);
        var observations = new List<string>();
        var questions = new List<string>();
        foreach (var part in parts)
        {
            if (Starts(part, "question")) questions.Add(RemoveLead(part, "question"));
            else if (part.EndsWith('?') || Starts(part, "I wonder")) questions.Add(part);
            else observations.Add(RemoveLead(part, "observation", "note", "reflection"));
        }
        return $"# Reading journal · {date:yyyy-MM-dd}\n\n" +
            $"## Observations\n{Bullets(observations)}\n\n## Questions\n{Bullets(questions)}\n";
    }

    public static string BugReport(string transcript)
    {
        var parts = Entries(transcript);
        var steps = new List<string>();
        var observed = new List<string>();
        var expected = new List<string>();
        var notes = new List<string>();
        string? environment = null;
        foreach (var part in parts)
        {
            // Branch order decides ties: an entry such as "Then expected it to save" starts with
            // "then" and lands in steps, never in expected. Only the last environment entry is
            // kept, because each one overwrites the previous.
            if (Starts(part, "first", "then", "next", "finally", "step", "steps"))
                steps.Add(RemoveLead(part, "steps", "step", "first", "then", "next", "finally"));
            else if (Starts(part, "actual", "instead", "observed", "what happened"))
                observed.Add(RemoveLead(part, "actual", "instead", "observed", "what happened"));
            else if (Starts(part, "expected", "expectation", "should"))
                expected.Add(RemoveLead(part, "expected", "expectation", "should"));
            else if (Starts(part, "environment", "version", "app version", "operating system", "OS"))
                environment = RemoveLead(part, "environment", "version", "app version", "operating system", "OS");
            else notes.Add(part);
        }

        // Asks about the first missing section in the order steps, observed, expected,
        // environment, and asks about reproducibility once all four are present. For example,
        // steps, observed and expected with no environment yields the version question.
        var followUp = steps.Count == 0 ? "What exact actions reproduce the problem?"
            : observed.Count == 0 ? "What do you see immediately after the last step?"
            : expected.Count == 0 ? "What should happen after the last step?"
            : environment is null ? "Which app version and operating system did you use?"
            : "Does it happen every time with the same steps?";
        var reproduction = steps.Count > 0
            ? string.Join('\n', steps.Select((step, index) => $"{index + 1}. {step}"))
            : "Add the actions in the order you took them.";
        return $"# Bug report\n\n## Reproduction steps\n{reproduction}\n\n" +
            $"## Expected\n{Bullets(expected)}\n\n## Observed\n{Bullets(observed)}\n\n" +
            $"## Environment\n{environment ?? "To confirm."}\n\n## Additional notes\n{Bullets(notes)}\n\n" +
            $"## Follow-up\n{followUp}\n";
    }

    private static IReadOnlyList<string> Entries(string transcript)
    {
        // Both limits throw ArgumentException, so blank or oversized input never reaches the
        // drafting methods.
        if (string.IsNullOrWhiteSpace(transcript)) throw new ArgumentException("Transcribe a memo or paste text first.");
        if (transcript.Length > MaximumTranscriptLength)
            throw new ArgumentException($"Choose up to {MaximumTranscriptLength:N0} characters.");
        // Splits on line breaks, on whitespace after '.', '!' or '?', and before a "question:",
        // "observation:", "expected:", "actual:" or "environment:" label; the lookbehind keeps the
        // punctuation on its sentence, so Journal can still see a trailing '?'.
        return Separators().Split(transcript.Trim()).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// A label matches case-insensitively only as a whole word: it must end the text or be followed
    /// by whitespace, ',', '.' or ':', so "then" does not match "thence".
    /// </summary>
    private static bool Starts(string text, params string[] choices)
        => choices.Any(label => text.StartsWith(label, StringComparison.OrdinalIgnoreCase)
            && (text.Length == label.Length || char.IsWhiteSpace(text[label.Length]) || text[label.Length] is ',' or '.' or ':'));

    private static string RemoveLead(string text, params string[] labels)
    {
        var label = labels.FirstOrDefault(item => Starts(text, item));
        if (label is null) return text;
        // If stripping the label leaves nothing, as with an entry of just "Expected.", the
        // original text is returned so the bullet is not empty.
        var result = text[label.Length..].TrimStart(' ', ':', ',', '.', '-');
        return result.Length == 0 ? text : result;
    }

    private static string Bullets(IReadOnlyCollection<string> items)
        => items.Count == 0 ? "To add." : string.Join('\n', items.Select(item => "- " + item));

    [GeneratedRegex(@"\r?\n+|(?<=[.!?])\s+|\s+(?=(?:question|observation|expected|actual|environment)\s*:)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Separators();
}

public static class VoiceSmoke
{
    public static async Task VerifyAsync(ModuleCatalog catalog, string starter, string model)
    {
        string[] modules = [VoiceNotes.MarginId, VoiceNotes.BugId];
        foreach (var module in modules)
        {
            // Each package is read, verified and installed with every capability its manifest
            // declares.
            var package = ModuleCatalog.ReadPackage(Path.Combine(starter, module + ".toolboxmodule"));
            var manifest = catalog.Verify(package);
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        }
        var demo = Path.Combine(starter, "margin-notes-demo.wav");
        var invalid = Path.Combine(Path.GetTempPath(), "toolbox-invalid-" + Guid.NewGuid().ToString("N") + ".wav");
        // The finally block deletes the temporary file even when a check throws.
        try
        {
            var original = File.ReadAllBytes(demo);
            // Dropping the last 200 bytes yields a file that ReadMemoAsync must reject with a
            // message containing "incomplete".
            File.WriteAllBytes(invalid, original[..^200]);
            await ExpectUnsupported("incomplete");
            var silence = (byte[])original.Clone();
            // Finds the first "data" tag, then zeroes every byte after the tag and its 4-byte size
            // field, producing a silent recording.
            var dataOffset = silence.AsSpan().IndexOf("data"u8);
            if (dataOffset < 0) throw new InvalidDataException("Voice fixture lacks a data chunk.");
            silence.AsSpan(dataOffset + 8).Clear();
            File.WriteAllBytes(invalid, silence);
            await ExpectUnsupported("silent");
        }
        finally { File.Delete(invalid); }

        async Task ExpectUnsupported(string reason)
        {
            // Succeeds only on an InvalidDataException whose message contains the reason; any
            // other exception propagates, and a read that does not throw fails the check.
            try
            {
                await LocalSpeech.ReadMemoAsync(invalid, CancellationToken.None);
            }
            catch (InvalidDataException exception) when (exception.Message.Contains(reason, StringComparison.Ordinal))
            {
                return;
            }
            throw new InvalidDataException("The " + reason + " voice fixture was unexpectedly accepted.");
        }

        var transcript = await Demo(VoiceNotes.MarginId);
        var journal = VoiceNotes.Draft(VoiceNotes.MarginId, transcript);
        Check(journal.Contains("## Observations", StringComparison.Ordinal)
            && journal.Contains("## Questions\n-", StringComparison.Ordinal)
            && journal.Contains("bridge", StringComparison.OrdinalIgnoreCase), "Margin Notes journal: " + journal);
        // Removing one module must leave the other installed.
        catalog.Uninstall(VoiceNotes.MarginId);
        Check(catalog.Installed(VoiceNotes.MarginId) is null
            && catalog.Installed(VoiceNotes.BugId) is not null, "Margin Notes failed to uninstall independently.");

        var bugTranscript = await Demo(VoiceNotes.BugId);
        var report = VoiceNotes.Draft(VoiceNotes.BugId, bugTranscript);
        // The bug demo must yield at least two steps plus observed and expected entries but no
        // environment entry, which selects this follow-up.
        Check(report.Contains("2. ", StringComparison.Ordinal) && report.Contains("## Observed\n-", StringComparison.Ordinal)
            && report.Contains("## Expected\n-", StringComparison.Ordinal)
            && report.Contains("## Follow-up\nWhich app version and operating system did you use?\n", StringComparison.Ordinal),
            "Bug Interview report: " + report);
        catalog.Uninstall(VoiceNotes.BugId);
        Check(modules.All(id => catalog.Installed(id) is null), "Voice module removal failed.");

        // Transcribes the module's demo recording from the starter folder with the given model.
        Task<string> Demo(string id) =>
            LocalSpeech.TranscribeAsync(model, Path.Combine(starter, id + "-demo.wav"));
    }

    private static void Check(bool passed, string message)
    {
        if (!passed) throw new InvalidDataException(message);
    }
}
