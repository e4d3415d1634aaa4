/*
 * Exercises the audio modules through the bridge using synthetic pulse trains. It covers tempo
 * from a demo and from a hand-built float stereo file, the louder stretch between two mixes, and
 * refusals for a wrong file count, a truncated file and a missing module.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;
using static Toolbox.Tests.Tools;

namespace Toolbox.Tests;

public class AudioTests
{
    private const int Rate = 16_000;

    /// <summary>Short 200 Hz hits every interval seconds, louder by gain between from and to seconds.</summary>
    private static float[] Pulses(double seconds, double interval, double from = 0, double to = 0, double gain = 1)
    {
        var samples = new float[(int)(seconds * Rate)];
        for (int i = 0; i < samples.Length; i++)
        {
            // Each hit restarts the 200 Hz sine at the interval and decays with e^(-30t), so an
            // interval of .5 gives two hits a second, or 120 BPM; samples in [from, to) are
            // multiplied by gain.
            double t = (double)i / Rate, local = t % interval;
            samples[i] = (float)(.5 * Math.Sin(2 * Math.PI * 200 * local) * Math.Exp(-30 * local) * (t >= from && t < to ? gain : 1));
        }
        return samples;
    }

    /// <summary>A two-channel 32-bit float WAV, written by hand.</summary>
    private static string FloatStereo(string directory, float[] mono)
    {
        var wav = new byte[44 + mono.Length * 8];
        // The RIFF size is left as dots and the byte rate and block align stay zero;
        // LoopAudio.Read reads only format, channels, rate and bits, so the file still decodes.
        Encoding.ASCII.GetBytes("RIFF....WAVEfmt ").CopyTo(wav, 0);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 3);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 2);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), Rate);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 32);
        Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), mono.Length * 8);
        // Index i / 2 writes each mono sample to both the left and the right channel.
        for (int i = 0; i < mono.Length * 2; i++) BinaryPrimitives.WriteSingleLittleEndian(wav.AsSpan(44 + i * 4), mono[i / 2]);
        string path = Path.Combine(directory, "pulse.wav");
        File.WriteAllBytes(path, wav);
        return path;
    }

    [Fact]
    public void SampleDetectiveFindsTempoOfDemoAndOfAFile()
    {
        string data = Install("sample-detective");
        var demo = Bridge(data, new { command = "audio-report", id = "sample-detective" });
        Assert.Contains("100 BPM", demo.GetProperty("summary").GetString());
        string pulse = FloatStereo(TempDir(), Pulses(8, .5));
        var report = Bridge(data, new { command = "audio-report", id = "sample-detective", paths = new[] { pulse } });
        Assert.StartsWith("8.00 seconds · 2 channel(s) · 16,000 Hz", report.GetProperty("summary").GetString());
        Assert.Contains("Recurring pulse around 120 BPM", report.GetProperty("summary").GetString());
        // The preview is the whole 8 s file as 16-bit stereo: 8 × 16,000 frames × 2 channels × 2
        // bytes = 512,000 bytes plus the 44-byte header.
        Assert.Equal(44 + 8 * Rate * 2 * 2, report.GetProperty("previewA").GetBytesFromBase64().Length);
    }

    [Fact]
    public void MixAbFindsTheLouderPart()
    {
        string files = TempDir();
        string a = Wav(files, "a.wav", Rate, Pulses(10, .4)), b = Wav(files, "b.wav", Rate, Pulses(10, .4, 4, 6, 1.6));
        var report = Bridge(Install("mix-ab"), new { command = "audio-report", id = "mix-ab", paths = new[] { a, b } });
        var differences = report.GetProperty("differences").EnumerateArray().ToArray();
        Assert.NotEmpty(differences);
        // Only the stretch from 4 to 6 s is 1.6 times louder in b, so every reported difference
        // must lie inside it.
        Assert.All(differences, item => Assert.True(item.GetProperty("start").GetDouble() >= 4 && item.GetProperty("end").GetDouble() <= 6 && item.GetProperty("levelChange").GetDouble() > 2));
        Assert.True(report.GetProperty("previewB").GetBytesFromBase64().Length > 44);
    }

    [Fact]
    public void AudioRefusesWrongCountTruncatedFileAndMissingModule()
    {
        string data = Install("sample-detective", "mix-ab"), files = TempDir();
        string a = Wav(files, "a.wav", Rate, Pulses(3, .5));
        Assert.Equal("Choose the required WAV files or load the demo.", Bridge(data, new { command = "audio-report", id = "mix-ab", paths = new[] { a } }, false).GetString());
        string cut = Path.Combine(files, "cut.wav");
        // Dropping the last 100 bytes leaves the data chunk declaring more bytes than remain,
        // which Read rejects as incomplete.
        File.WriteAllBytes(cut, File.ReadAllBytes(a)[..^100]);
        Assert.Contains("incomplete", Bridge(data, new { command = "audio-report", id = "sample-detective", paths = new[] { cut } }, false).GetString());
        // A fresh data folder has no modules installed.
        Assert.Equal("Install the audio module before opening audio.", Bridge(TempDir(), new { command = "audio-report", id = "mix-ab" }, false).GetString());
    }
}
