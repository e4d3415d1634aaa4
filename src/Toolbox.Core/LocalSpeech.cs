/*
 * Turns a WAV voice memo into English text on the device. ReadMemoAsync decodes the file through
 * LoopAudio and refuses it when its loudest mixed sample is under 0.002. It then resamples the
 * mixed channels to the 16 kHz mono floats that Whisper takes. TranscribeAsync checks that the
 * model file exists and feeds those samples to a Whisper processor, joining the segment texts.
 * DownloadAsync puts the model at the path ModelPath gives, so transcription fails until it has
 * run.
 */
using Whisper.net;

namespace Toolbox.Core;

/// <summary>Local speech-to-text for voice memos with a Whisper model kept in the data folder.</summary>
public static class LocalSpeech
{
    /// <summary>
    /// Whisper's input rate; memos at any other rate are resampled to it.
    /// </summary>
    private const int WhisperRate = 16_000;
    private const string DefaultModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.en.bin";

    public static string ModelPath(string data) => Path.Combine(data, "ggml-base.en.bin");

    /// <summary>Downloads the ggml model from TOOLBOX_SPEECH_MODEL_URL (or the public English base model).</summary>
    public static async Task DownloadAsync(string data, CancellationToken token)
    {
        string url = Environment.GetEnvironmentVariable("TOOLBOX_SPEECH_MODEL_URL") is { Length: > 0 } setting ? setting : DefaultModelUrl;
        // The download goes to a uniquely named temporary file beside the model, so a failed or
        // cancelled transfer never leaves a partial model at the real path; the finally block
        // removes that file, which no longer exists after a successful move.
        string path = ModelPath(data), temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        Directory.CreateDirectory(data);
        try
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using (var file = File.Create(temporary))
                await response.Content.CopyToAsync(file, token);
            // An existing model is replaced only after the whole body has been written.
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Reads a WAV memo as 16 kHz mono samples; refuses a cut-short or silent memo.</summary>
    public static Task<float[]> ReadMemoAsync(string path, CancellationToken token) => Task.Run(() =>
    {
        var audio = LoopAudio.Read(path);
        // Item3 is the peak from Measure, so a memo is refused only when every mixed frame is
        // below 0.002.
        if (audio.Measure(0, audio.Frames).Item3 < .002) throw new InvalidDataException("The voice memo is silent. Record it again.");
        // Length scales frames by 16000 / rate: a 2 s memo at 44,100 Hz has 88,200 frames and
        // gives 32,000 samples. The long cast keeps the product from overflowing int.
        var samples = new float[(int)((long)audio.Frames * WhisperRate / audio.Rate)];
        for (int i = 0; i < samples.Length; i++)
        {
            // Linear interpolation between the two nearest source frames; at the last frame the
            // next value repeats the current one, so the index never runs past the end.
            double position = (double)i * audio.Rate / WhisperRate;
            int frame = (int)position;
            double current = audio.Mixed(frame), next = frame + 1 < audio.Frames ? audio.Mixed(frame + 1) : current;
            samples[i] = (float)(current + (next - current) * (position - frame));
        }
        return samples;
    }, token);

    /// <summary>Transcribes an English memo with the local Whisper model.</summary>
    public static async Task<string> TranscribeAsync(string modelPath, string wavPath)
    {
        var samples = await ReadMemoAsync(wavPath, CancellationToken.None);
        // The memo is read and checked before the model, so a silent or broken memo is reported
        // even when the model is missing.
        if (!File.Exists(modelPath)) throw new FileNotFoundException("The speech model is missing. Download the speech model before transcribing.");
        using var factory = WhisperFactory.FromPath(modelPath);
        using var processor = factory.CreateBuilder().WithLanguage("en").Build();
        var text = new System.Text.StringBuilder();
        await foreach (var segment in processor.ProcessAsync(samples)) text.Append(segment.Text);
        return text.ToString().Trim();
    }
}
