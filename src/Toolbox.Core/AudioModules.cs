/*
 * Analyses one or two mono or multichannel loops, or synthetic demo audio, and returns a text
 * report with preview clips. Run picks the analysis from the module id and the number of paths.
 * Describe derives attacks, a pulse estimate and arrangement suggestions from block levels.
 * CompareMix uses Align to line up two bounces, matches their levels, and flags half-second
 * windows where level or brightness differ. AudioModulesSmoke installs each packaged module,
 * checks its demo result, then uninstalls both modules one at a time.
 */
namespace Toolbox.Core;

/// <summary>
/// One flagged window, with Start and End in seconds on A's timeline and both changes in dB of B
/// relative to A.
/// </summary>
public sealed record AudioDifference(
    double Start,
    double End,
    double LevelChange,
    double ToneChange
);

public sealed record AudioReport(
    string Summary,
    IReadOnlyList<AudioDifference> Differences,
    byte[] PreviewA,
    byte[]? PreviewB = null
);

public static class AudioModules
{
    /// <summary>
    /// These ids also form the package file names used by AudioModulesSmoke.
    /// </summary>
    public const string Detective = "sample-detective", Compare = "mix-ab";
    /// <summary>
    /// Length in seconds of each comparison window in CompareMix.
    /// </summary>
    private const double Window = 0.5;

    public static AudioReport Run(string id, string[] paths)
    {
        // An empty path array selects the demo. Detective accepts zero or one path and Compare
        // accepts zero or two; any other count or any other id throws.
        bool demo = paths.Length == 0;
        return id switch
        {
            Detective when demo || paths.Length == 1 => Describe(demo ? Demo(false) : LoopAudio.Read(paths[0])),
            Compare when demo || paths.Length == 2 => CompareMix(demo ? Demo(false) : LoopAudio.Read(paths[0]), demo ? Demo(true) : LoopAudio.Read(paths[1])),
            _ => throw new ArgumentException("Choose the required WAV files or load the demo.")
        };
    }

    private static AudioReport Describe(LoopAudio audio)
    {
        (double rms, double brightness, double peak) = audio.Measure(0, audio.Frames);
        // A peak below .002, about -54 dBFS, is rejected before any division by rms.
        if (peak < .002) throw new InvalidDataException("The loop is nearly silent. Choose an audible loop.");
        // Attacks are found in 20 ms blocks, which is 480 frames at 24000 Hz.
        int step = audio.Rate / 50;
        var attacks = new List<int>();
        double previous = 0;
        for (int start = 0; start + step <= audio.Frames; start += step)
        {
            double value = audio.Measure(start, step).Item1;
            // A block counts as an attack when its level clears max(.006, a quarter of the overall
            // RMS), is at least 1.9 times the previous block, and starts at least a fifth of a
            // second after the last attack.
            if (value > Math.Max(.006, rms * .25) && value > previous * 1.9 && (attacks.Count == 0 || start - attacks[^1] >= audio.Rate / 5)) attacks.Add(start);
            previous = value;
        }
        string pulse = "No reliable pulse estimate. Tap the beat in your DAW before arranging.";
        // Five attacks give four gaps, the minimum for a pulse estimate.
        if (attacks.Count >= 5)
        {
            double[] gaps = attacks.Zip(attacks.Skip(1), (a, b) => (b - a) / (double)audio.Rate).Order().ToArray();
            // The median gap sets the tempo, so demo hits every 0.6 s give 60 / 0.6 = 100 BPM. The
            // estimate is kept only between 60 and 190 BPM and when at least 72% of gaps lie
            // within 45 ms of the median.
            double gap = gaps[gaps.Length / 2], bpm = 60 / gap;
            if (bpm is >= 60 and <= 190 && gaps.Count(x => Math.Abs(x - gap) < .045) >= gaps.Length * .72)
                pulse = $"Recurring pulse around {bpm:F0} BPM. Check it against your session grid.";
        }
        // Crest factor is peak over RMS in dB, and 12 dB or more selects the counter-melody
        // suggestion.
        double crest = Db(peak / rms);
        string build = crest >= 12 ? "Use the gaps between its loud hits for a counter-melody. Bring the full loop in at bar 5." : "Low-pass the loop for four bars. Open the filter at bar 5 and use a short fill as the transition.";
        string response = attacks.Count / audio.Seconds > 1.25 ? "Mute every second bar of the loop in the verse. Answer those gaps with a bass or vocal phrase." : "Keep the loop intact through the verse. Add a kick and short hat pattern for the hook.";
        string drop = brightness > .23 ? "Resample a short passage, roll off the top, and use it as a bridge before restoring the original." : "Duplicate a short passage at the octave and automate a high-pass sweep into the last hook.";
        string summary = $"{audio.Seconds:F2} seconds · {audio.Channels} channel(s) · {audio.Rate:N0} Hz\n" +
            $"Peak {Db(peak):F1} dBFS · Crest factor {crest:F1} dB · {attacks.Count} strong attacks\n{pulse}\n\n" +
            $"Build-up\n{build}\n\nCall and response\n{response}\n\nBreakdown and return\n{drop}";
        // The preview covers the first eight seconds, or the whole loop if it is shorter.
        return new(summary, [], audio.Clip(0, Math.Min(audio.Frames, audio.Rate * 8)));
    }

    private static AudioReport CompareMix(LoopAudio a, LoopAudio b)
    {
        if (a.Rate != b.Rate) throw new ArgumentException("Export both bounces at the same sample rate to compare them.");
        if (Math.Min(a.Seconds, b.Seconds) < 2) throw new ArgumentException("Choose two WAV files at least two seconds long.");
        // Alignment works on 50 ms blocks.
        int step = a.Rate / 20;
        int offsetSamples = Align(a, b, step);
        // A positive offset means B's material comes later, so B is read from the offset and A
        // from zero. For example, the demo's B is delayed 4800 samples, which is shift 4 of
        // 1200-sample steps, giving bStart 4800.
        int aStart = Math.Max(0, -offsetSamples), bStart = Math.Max(0, offsetSamples);
        int frames = Math.Min(a.Frames - aStart, b.Frames - bStart);
        (double aLevel, _, _) = a.Measure(aStart, frames);
        (double bLevel, _, _) = b.Measure(bStart, frames);
        if (Math.Max(aLevel, bLevel) < .001) throw new InvalidDataException("Both bounces are nearly silent.");
        // Each gain only lowers the louder bounce to the quieter one's overall RMS and never
        // boosts. If either bounce is near silent, both gains stay at 1.
        double aGain = aLevel > .001 && bLevel > .001 ? Math.Min(1, bLevel / aLevel) : 1;
        double bGain = aLevel > .001 && bLevel > .001 ? Math.Min(1, aLevel / bLevel) : 1;
        int windowFrames = (int)(a.Rate * Window);
        var regions = new List<AudioDifference>();
        // A final partial window is analysed only if more than half a window of overlap remains.
        for (int offset = 0; offset + windowFrames / 2 < frames; offset += windowFrames)
        {
            int n = Math.Min(windowFrames, frames - offset);
            (double al, double ab, _) = a.Measure(aStart + offset, n);
            (double bl, double bb, _) = b.Measure(bStart + offset, n);
            if (Math.Max(al, bl) < .004) continue;
            // Level is compared after gain matching, with .0001 floors that prevent division by
            // zero. Tone compares brightness without gain.
            double level = Db(Math.Max(bl * bGain, .0001) / Math.Max(al * aGain, .0001));
            double tone = Db(Math.Max(bb, .0001) / Math.Max(ab, .0001));
            if (Math.Abs(level) >= 2 || Math.Abs(tone) >= 1.8)
                regions.Add(new AudioDifference((aStart + offset) / (double)a.Rate, (aStart + offset + n) / (double)a.Rate, level, tone));
        }
        // The five largest regions by combined absolute level and tone change are kept.
        var worst = regions.OrderByDescending(x => Math.Abs(x.LevelChange) + Math.Abs(x.ToneChange)).Take(5).ToArray();
        int first = worst.Length == 0 ? aStart : (int)Math.Round(worst[0].Start * a.Rate);
        // The preview starts 0.25 s before the worst region. It is pulled earlier where possible
        // so that two seconds fit in the overlap, and it never starts before aStart.
        int previewStart = Math.Max(aStart, Math.Min(first - a.Rate / 4, aStart + frames - 2 * a.Rate));
        int previewFrames = Math.Min(2 * a.Rate, aStart + frames - previewStart);
        string summary = $"B offset {offsetSamples * 1000d / a.Rate:+0;-0;0} ms · " +
            $"B RMS {Db(Math.Max(bLevel, .0001) / Math.Max(aLevel, .0001)):+0.0;-0.0;0.0} dB relative to A\n" +
            $"Overlap {(double)frames / a.Rate:F2} s · A {a.Seconds:F2} s / B {b.Seconds:F2} s\n" +
            (worst.Length == 0 ? "No strong level or brightness changes in the overlap.\n" : "") +
            $"Level-matched clips start at A {(double)previewStart / a.Rate:F2} s. Changes are estimates from level and brightness.";
        // B's clip is read at the same musical position by adding the alignment offset.
        return new(summary, worst, a.Clip(previewStart, previewFrames, aGain), b.Clip(previewStart + offsetSamples, previewFrames, bGain));
    }

    /// <summary>
    /// Align correlates the first differences of the two block-level envelopes, so a constant
    /// loudness difference does not affect the match. It reads at most 1200 blocks and tries shifts
    /// of up to 30 blocks or a fifth of the block count.
    /// </summary>
    private static int Align(LoopAudio a, LoopAudio b, int step)
    {
        int n = Math.Min(Math.Min(a.Frames, b.Frames) / step, 1200), lag = Math.Min(30, n / 5);
        double[] x = Enumerable.Range(0, n).Select(i => a.Measure(i * step, step).Item1).ToArray();
        double[] y = Enumerable.Range(0, n).Select(i => b.Measure(i * step, step).Item1).ToArray();
        double best = double.NegativeInfinity; int offset = 0;
        for (int shift = -lag; shift <= lag; shift++)
        {
            double dot = 0, xx = 0, yy = 0;
            // Starting at lag + 1 and stopping before n - lag keeps i + shift - 1 and i + shift
            // inside the arrays for every shift.
            for (int i = lag + 1; i < n - lag; i++)
            {
                double dx = x[i] - x[i - 1], dy = y[i + shift] - y[i + shift - 1];
                dot += dx * dy; xx += dx * dx; yy += dy * dy;
            }
            // The score is normalised correlation minus .002 per block of shift, which favours
            // small offsets. The 1e-12 floor guards against flat envelopes.
            double score = dot / Math.Sqrt(Math.Max(xx * yy, 1e-12)) - Math.Abs(shift) * .002;
            if (score > best) (best, offset) = (score, shift);
        }
        // A best score under .2 is treated as no reliable alignment and returns zero.
        return best < .2 ? 0 : offset * step;
    }

    /// <summary>
    /// Clamping at 1e-6 keeps the result at or above -120 dB.
    /// </summary>
    private static double Db(double value) => 20 * Math.Log10(Math.Max(value, 1e-6));
    /// <summary>
    /// The demo is 19.2 s of mono audio at 24 kHz, built from 0.6 s bars with a decaying swept body
    /// and a bass note that changes pitch every four bars. The alternate version adds 0.2 s of
    /// leading silence, and in bars 16 to 23 it adds a 1900 Hz tone and a 1.28 gain.
    /// </summary>
    private static LoopAudio Demo(bool alternate)
    {
        const int rate = 24000, frames = 460800;
        int shift = alternate ? 4800 : 0;
        float[] samples = new float[frames + shift];
        for (int i = shift; i < samples.Length; i++)
        {
            // Time is measured from the shifted start, so apart from its middle section the
            // alternate signal repeats the base signal after the delay.
            double t = (i - shift) / (double)rate;
            int bar = (int)(t / .6);
            double t0 = t % .6;
            double pitch = bar % 8 < 4 ? 130.81 : 110;
            double body = .37 * Math.Sin(2 * Math.PI * (49 * t0 + 3 * (1 - Math.Exp(-20 * t0)))) * Math.Exp(-24 * t0);
            double bass = .11 * Math.Sin(2 * Math.PI * pitch * t0) * Math.Exp(-8 * t0);
            double drop = alternate && bar >= 16 && bar < 24 ? .17 * Math.Sin(2 * Math.PI * 1900 * t0) * Math.Exp(-9 * t0) : 0;
            samples[i] = (float)((body + bass + drop) * (alternate && bar >= 16 && bar < 24 ? 1.28 : 1));
        }
        return new(rate, 1, samples);
    }
}

public static class AudioModulesSmoke
{
    /// <summary>
    /// Each module package is read, verified and installed with all of its manifest capabilities,
    /// then run on the demo. Compare is expected to flag a region between 8 and 15 s, which covers
    /// the alternate's changed bars at 9.6 to 14.4 s.
    /// </summary>
    public static void Verify(ModuleCatalog catalog, string root)
    {
        foreach (string id in new[] { AudioModules.Detective, AudioModules.Compare })
        {
            SignedPackage package = ModuleCatalog.ReadPackage(Path.Combine(root, id + ".toolboxmodule"));
            var manifest = catalog.Verify(package);
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
            AudioReport report = AudioModules.Run(id, []);
            bool result = id switch
            {
                AudioModules.Detective => report.Summary.Contains("100 BPM", StringComparison.Ordinal) && report.Summary.Contains("Breakdown and return", StringComparison.Ordinal),
                AudioModules.Compare => report.Differences.Any(region => region.Start is >= 8 and <= 15) && report.PreviewB is { Length: > 44 },
                _ => false
            };
            if (!result || catalog.Installed(id) is null || report.PreviewA is not { Length: > 44 })
                throw new InvalidDataException("The installed audio module did not produce its demo result.");
        }
        // Detective is uninstalled first, to check that removing one module leaves the other
        // installed.
        catalog.Uninstall(AudioModules.Detective);
        if (catalog.Installed(AudioModules.Detective) is not null || catalog.Installed(AudioModules.Compare) is null)
            throw new InvalidDataException("Removing Sample Detective affected Mix A/B.");
        catalog.Uninstall(AudioModules.Compare);
        if (catalog.Installed(AudioModules.Compare) is not null) throw new InvalidDataException("Mix A/B is still installed.");
    }
}
