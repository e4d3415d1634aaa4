/*
 * Tests the bridge's voice commands through real processes, each on a new data directory.
 * voice-model must download from TOOLBOX_SPEECH_MODEL_URL into the data directory, and voice-draft
 * must shape spoken text into markdown sections per installed module. voice-transcribe and
 * verify-voice must refuse truncated or silent audio and a missing speech model with specific
 * messages.
 */
using System.Text;
using Xunit;
using static Toolbox.Tests.Tools;

namespace Toolbox.Tests;

public class VoiceTests
{
    [Fact]
    public void VoiceModelDownloadsFromTheSetting()
    {
        string data = Install("margin-notes");
        // Any bytes serve here; the test checks only that the command returns true and the saved
        // file equals what was served.
        byte[] model = Encoding.ASCII.GetBytes("ggml stand-in bytes");
        var (url, server) = Serve(model);
        using (server) Assert.True(Bridge(data, new { command = "voice-model", id = "margin-notes" }, environment: new Dictionary<string, string?> { ["TOOLBOX_SPEECH_MODEL_URL"] = url }).GetBoolean());
        // The model is expected under this exact name at the root of the data directory.
        Assert.Equal(model, File.ReadAllBytes(Path.Combine(data, "ggml-base.en.bin")));
    }

    [Fact]
    public void VoiceDraftsJournalAndBugReport()
    {
        string data = Install("margin-notes", "bug-interview");
        string journal = Bridge(data, new { command = "voice-draft", id = "margin-notes", text = "Observation: the bridge answers in JSON. Question: can it keep a history?" }).GetString()!;
        // Sentences starting with Observation: and Question: are expected under their own
        // headings, with the cue word removed.
        Assert.Contains("## Observations\n- the bridge answers in JSON.\n\n## Questions\n- can it keep a history?", journal);
        string report = Bridge(data, new { command = "voice-draft", id = "bug-interview", text = "First open the catalog. Then press install. Instead the window closes. Expected the module to install." }).GetString()!;
        // Sentences starting with First and Then are expected as consecutive numbered steps, cue
        // word removed.
        Assert.Contains("## Reproduction steps\n1. open the catalog.\n2. press install.", report);
        // The draft must end with this follow-up question and a final newline.
        Assert.EndsWith("## Follow-up\nWhich app version and operating system did you use?\n", report);
        // A fresh directory has no modules, so drafting must fail with the install message.
        Assert.Equal("Install this voice module before using it.", Bridge(TempDir(), new { command = "voice-draft", id = "bug-interview", text = "First a." }, false).GetString());
    }

    [Fact]
    public void VoiceTranscribeRefusesCutOrSilentMemoAndAsksForTheModel()
    {
        string data = Install("margin-notes"), files = TempDir(), demo = Path.Combine(Starter, "margin-notes-demo.wav");
        byte[] original = File.ReadAllBytes(demo);
        string cut = Path.Combine(files, "cut.wav"), silent = Path.Combine(files, "silent.wav");
        // cut drops the last 200 bytes, and the error is expected to say incomplete.
        File.WriteAllBytes(cut, original[..^200]);
        // silent keeps the first 44 bytes, the size of a canonical WAV header, and zeroes the rest
        // at the same length.
        File.WriteAllBytes(silent, [.. original[..44], .. new byte[original.Length - 44]]);
        Assert.Contains("incomplete", Bridge(data, new { command = "voice-transcribe", id = "margin-notes", path = cut }, false).GetString());
        Assert.Contains("silent", Bridge(data, new { command = "voice-transcribe", id = "margin-notes", path = silent }, false).GetString());
        string missing = "The speech model is missing. Download the speech model before transcribing.";
        // The demo file is valid but no model was downloaded, so transcribing must fail with
        // exactly the missing-model text.
        Assert.Equal(missing, Bridge(data, new { command = "voice-transcribe", id = "margin-notes", path = demo }, false).GetString());
        // verify-voice on a path where no file exists must give the same missing-model text.
        Assert.Equal(missing, Bridge(TempDir(), new { command = "verify-voice", path = Path.Combine(files, "no-model.bin") }, false).GetString());
    }
}
