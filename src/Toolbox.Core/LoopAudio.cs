/*
 * Holds decoded WAV audio as interleaved floats and gives the audio modules measurements and
 * playable excerpts. Integer formats are scaled to the -1..1 range. Read walks the RIFF chunks,
 * takes the format from the fmt chunk and decodes the first data chunk through Decode. Measure and
 * Clip work on frames (one sample per channel) through Mixed, which averages a frame's channels.
 * Clip writes a new 16-bit PCM file whatever the source format was.
 */
using System.Buffers.Binary;
using System.Text;

namespace Toolbox.Core;

/// <summary>Interleaved PCM audio read from a WAV file, measured and clipped for the audio modules.</summary>
public sealed class LoopAudio(int rate, int channels, float[] samples)
{
    public int Rate => rate;
    public int Channels => channels;
    /// <summary>
    /// Integer division drops any trailing partial frame.
    /// </summary>
    public int Frames => samples.Length / channels;
    public double Seconds => (double)Frames / rate;

    /// <summary>Reads a RIFF/WAVE file with 16-, 24- or 32-bit integer or 32-bit float PCM samples.</summary>
    public static LoopAudio Read(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || Encoding.ASCII.GetString(file, 8, 4) != "WAVE")
            throw new InvalidDataException("Choose a WAV file.");
        int format = 0, channels = 0, rate = 0, bits = 0;
        // Chunks are visited in file order; fmt must come before data, and reading stops at the
        // first data chunk.
        for (int offset = 12; offset + 8 <= file.Length;)
        {
            string id = Encoding.ASCII.GetString(file, offset, 4);
            // The size is read unsigned into a long, so a size near 4 GiB stays positive for the
            // bounds check below.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + 4));
            int body = offset + 8;
            if (id == "fmt " && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body + 14));
                // WAVE_FORMAT_EXTENSIBLE (0xFFFE) keeps the real format code at the start of its
                // sub-format GUID, 24 bytes into the chunk; taking it lets the PCM and float
                // checks in Decode apply.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                if (format == 0) throw new InvalidDataException("The WAV file has no format before its audio.");
                // A data chunk that claims more bytes than the file holds, as in a truncated
                // recording, is refused rather than decoded short.
                if (body + size > file.Length) throw new InvalidDataException("The WAV file is incomplete.");
                return new(rate, channels, Decode(file.AsSpan(body, (int)size), format, bits, channels, rate));
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte; clamping
            // to the file length ends the loop on an oversized chunk.
            offset = (int)Math.Min(file.Length, body + size + (size & 1));
        }
        throw new InvalidDataException("The WAV file is incomplete: it has no audio data.");
    }

    private static float[] Decode(ReadOnlySpan<byte> data, int format, int bits, int channels, int rate)
    {
        // Only integer PCM (format 1) at 16, 24 or 32 bits and IEEE float (format 3) at 32 bits
        // pass.
        if (channels < 1 || rate < 1 || !(format == 1 && bits is 16 or 24 or 32 || format == 3 && bits == 32))
            throw new InvalidDataException("Use a WAV file with 16-, 24- or 32-bit PCM samples.");
        int width = bits / 8;
        // Rounds down to whole frames: 10 bytes of 16-bit stereo give 2 frames and 4 samples.
        var samples = new float[data.Length / width / channels * channels];
        for (int i = 0; i < samples.Length; i++)
        {
            var bytes = data.Slice(i * width, width);
            // For 24-bit, the three little-endian bytes are shifted into the top of an int so the
            // sign bit lands in place and the same 2^31 divisor as 32-bit applies.
            samples[i] = format == 3 ? BinaryPrimitives.ReadSingleLittleEndian(bytes) : bits switch
            {
                16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
                24 => (bytes[0] << 8 | bytes[1] << 16 | bytes[2] << 24) / 2147483648f,
                _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f
            };
        }
        return samples;
    }

    /// <summary>Level (RMS), brightness (0..1 share of sample-to-sample change) and peak of the mixed channels.</summary>
    public (double, double, double) Measure(int start, int frames)
    {
        // Start and end are clamped to the audio, so an out-of-range request shrinks and an empty
        // range returns zeros.
        start = Math.Clamp(start, 0, Frames);
        int end = Math.Clamp(start + frames, start, Frames);
        double energy = 0, change = 0, peak = 0, previous = 0;
        for (int frame = start; frame < end; frame++)
        {
            double value = Mixed(frame);
            energy += value * value;
            // Change sums squared differences between neighbouring frames. For a full-scale signal
            // that flips sign every frame, each difference squared is four times that frame's
            // energy, so brightness approaches 1.
            if (frame > start) change += (value - previous) * (value - previous);
            peak = Math.Max(peak, Math.Abs(value));
            previous = value;
        }
        // With no frames the averages would divide by zero, so zeros are returned.
        if (end == start) return (0, 0, 0);
        return (Math.Sqrt(energy / (end - start)), energy > 0 ? change / (4 * energy) : 0, peak);
    }

    /// <summary>A complete 16-bit PCM WAV file of the frames, times gain, clamped.</summary>
    public byte[] Clip(int start, int frames, double gain = 1)
    {
        start = Math.Clamp(start, 0, Frames);
        // Frames are clamped to what remains after start, so the header length always matches the
        // samples written.
        frames = Math.Clamp(frames, 0, Frames - start);
        // The header is the canonical 44 bytes; one second of 16 kHz stereo gives a length of
        // 64,000 and a 64,044-byte file.
        int length = frames * channels * 2;
        var wav = new byte[44 + length];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
        // The RIFF size counts everything after its own 8-byte header: 36 header bytes plus the
        // data.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), 36 + length);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), rate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), length);
        // Each sample is scaled by gain, clamped to -1..1 and rounded to 16 bits, so a gain above
        // 1 clips rather than wraps.
        for (int i = 0; i < frames * channels; i++)
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2),
                (short)Math.Round(Math.Clamp(samples[start * channels + i] * gain, -1, 1) * 32767));
        return wav;
    }

    /// <summary>The frame's channels mixed to one value.</summary>
    internal double Mixed(int frame)
    {
        double sum = 0;
        // Averaging, not summing, keeps a mixed frame in the same range as its channels.
        for (int channel = 0; channel < channels; channel++) sum += samples[frame * channels + channel];
        return sum / channels;
    }
}
