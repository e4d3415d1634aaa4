/*
 * Holds three independent visual helpers. Inspect turns caller-supplied label rectangles that
 * share words with a task, or that carry a generic caption, into at most four notes. Stress fits
 * one logo size into three fixed target boxes and rates the contrast of two hex colors through
 * Luminance. Script lays out a 20-second storyboard. Each method validates its input and throws
 * ArgumentException before building any output, and none keeps state between calls.
 */
namespace Toolbox.Core;

/// <summary>User-supplied rectangle in 0..1 page coordinates.</summary>
public sealed record VisualRegion(string Label, double X, double Y, double Width, double Height)
{
    /// <summary>Whether the fractional rectangle is finite and inside the screenshot.</summary>
    public bool Inside => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height)
        && X >= 0 && Y >= 0 && Width > 0 && Height > 0 && X + Width <= 1.000001 && Y + Height <= 1.000001;
}

/// <summary>A location worth inspecting and the visible text responsible for flagging it.</summary>
public sealed record RedlineNote(VisualRegion Region, string Reason);

/// <summary>Visual inspection, asset sizing, and promotional screenshot-script helpers.</summary>
public static class StudioVisual
{
    /// <summary>Registry identity of the screenshot redline tool.</summary>
    public const string Redline = "screenshot-redline";
    /// <summary>Registry identity of the brand stress test.</summary>
    public const string Brand = "brand-stress-test";
    /// <summary>Registry identity of the demo builder.</summary>
    public const string Demo = "demo-builder";

    /// <summary>Sample screenshot names for the demo builder.</summary>
    public static readonly string[] DemoScreens = ["demo-builder-import-demo.png", "demo-builder-edit-demo.png", "demo-builder-export-demo.png"];
    /// <summary>Sample label rectangles for the screenshot redline.</summary>
    public static readonly VisualRegion[] RedlineSample = [new("Delivery date", .091, .615, .155, .029), new("Continue", .658, .77, .16, .06)];
    /// <summary>Sample captions for the demo builder.</summary>
    public static readonly string[] DemoCaptions = ["Import the original clips", "Trim the timeline", "Export the selected cut"];

    /// <summary>Inspect actual visible UI text positions and find small rectangles that match the task vocabulary.</summary>
    public static IReadOnlyList<RedlineNote> Inspect(string task, IReadOnlyList<VisualRegion> labels)
    {
        if (string.IsNullOrWhiteSpace(task) || task.Length > 400) throw new ArgumentException("Describe the task in up to 400 characters.");
        var vocabulary = StudioText.Tokens(task).Where(StudioText.Relevant).ToHashSet();
        var notes = new List<RedlineNote>();
        // Rectangles outside the page or with blank labels are dropped without a note, and only
        // the first 250 that remain are examined.
        VisualRegion[] captured = [.. labels.Where(label => label.Inside && !string.IsNullOrWhiteSpace(label.Label)).Take(250)];
        foreach (var item in captured)
        {
            // A label counts as a task match only when it shares at least one word with the task
            // and is shorter than 5% of the page height; otherwise only a bare generic caption is
            // flagged. With the sample data, "Continue" (height .06) can never pass the first test
            // and is caught by the second.
            if (StudioText.Tokens(item.Label).Distinct().Count(vocabulary.Contains) > 0 && item.Height < .05)
                notes.Add(new(item, "This small label matches part of the task. Check whether users notice it."));
            else if (item.Label.Trim().ToLowerInvariant() is "continue" or "next" or "more" or "details")
                notes.Add(new(item, $"“{item.Label}” gives little indication whether it helps with this task."));
        }
        // Only the first four notes, in label order, are returned even when more were found.
        return [.. notes.Take(4)];
    }

    /// <summary>Estimate whole-number fits, relative luminance contrast, and caveats for each target.</summary>
    public static StudioResult Stress(int width, int height, string foreground, string background)
    {
        if (width < 1 || height < 1) throw new ArgumentException("Choose a readable logo image.");
        double light = Luminance(foreground), dark = Luminance(background);
        // The lighter luminance over the darker one, each offset by .05, so swapping the colors
        // gives the same value. White on black gives 1.05 / .05 = 21, and identical colors give 1.
        double contrast = (Math.Max(light, dark) + .05) / (Math.Min(light, dark) + .05);
        StudioRow[] rows = [.. new (string Name, int Width, int Height)[] { ("Thumbnail", 96, 40), ("Packaging", 160, 48), ("Storefront", 280, 65) }.Select(context =>
        {
            // The smaller ratio fits the whole logo inside the box and keeps its aspect ratio. A
            // 400 × 100 logo gets min(96/400, 40/100) = .24, so it fits the Thumbnail box at 96 ×
            // 24 px.
            double scale = Math.Min(context.Width / (double)width, context.Height / (double)height);
            int renderedHeight = (int)Math.Round(height * scale);
            // A rendered height under 15 px takes precedence over the upscaling note, which
            // applies only when scale exceeds 1.
            string caveat = renderedHeight < 15 ? "Try a compact or stacked version." : scale > 1 ? "A larger source image may look sharper at this size." : "Check the smallest letter at this size.";
            return new StudioRow(context.Name, $"Logo fits at {(int)Math.Round(width * scale)} × {renderedHeight} px. {caveat}");
        })];
        return new($"Selected swatches contrast {contrast:F2}:1. {(contrast < 4.5 ? "Try stronger contrast for small lettering." : "Inspect the smallest preview for legibility.")}", rows);
    }

    /// <summary>Create a 20-second promotional screenshot storyboard from the supplied sequence.</summary>
    public static string Script(string project, IReadOnlyList<string> screens)
    {
        if (string.IsNullOrWhiteSpace(project) || project.Length > 240) throw new ArgumentException("Describe what the project does in one sentence of up to 240 characters.");
        if (screens.Count is < 1 or > 3 || screens.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Add one to three screenshots and give each a short action caption.");
        if (screens.Any(text => text.Length > 160)) throw new ArgumentException("Keep each screenshot caption to 160 characters or less.");
        var lines = new List<string> { "0–3 s · Hook", project.Trim(), "" };
        for (int index = 0; index < screens.Count; index++)
        {
            // Integer division shares seconds 3 to 18 among the screenshots, and the last one
            // always ends at 18. Two screenshots get 3–10 and 10–18; three get 3–8, 8–13 and
            // 13–18.
            int start = 3 + index * 15 / screens.Count, end = 3 + (index + 1) * 15 / screens.Count;
            lines.Add($"{start}–{end} s · Screenshot {index + 1}");
            lines.Add(screens[index].Trim());
            lines.Add("");
        }
        lines.Add("18–20 s · End card");
        lines.Add("Hold the final screenshot and show the project name.");
        return string.Join('\n', lines);
    }

    private static double Luminance(string color)
    {
        static double Linear(int value) { double v = value / 255d; return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); }
        // Surrounding spaces and any leading '#' characters are removed, so "#1a2b3c" and "1a2b3c"
        // both parse.
        string normalized = color.Trim().TrimStart('#');
        if (normalized.Length != 6 || !int.TryParse(normalized, System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out int rgb)) throw new ArgumentException("Use six hexadecimal digits for the foreground and background colors.");
        // Bits 16–23, 8–15 and 0–7 hold red, green and blue, and each is linearized first. The
        // weighted sum gives WCAG relative luminance, from 0 for black to 1 for white.
        return .2126 * Linear(rgb >> 16) + .7152 * Linear((rgb >> 8) & 255) + .0722 * Linear(rgb & 255);
    }
}
