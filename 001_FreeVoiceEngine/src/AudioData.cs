/*
 * Loads mono WAV audio into floats scaled to about -1..1, writes floats back out as 16-bit mono
 * WAV bytes, and finds the span of a clip that holds speech. ReadWav walks the RIFF chunks, keeps
 * the format fields and data bytes, then decodes each sample by its format. VoicedRange works on
 * 160-sample frames that it counts as 10 ms each, so it assumes 16 kHz input, which matches Wav's
 * default rate.
 */
using System.Buffers.Binary;

namespace FreeVoice.Engine;

public static class AudioData
{
    public static (float[] Samples, int SampleRateHz) ReadWav(string file)
    {
        using var stream = File.OpenRead(file);
        using var reader = new BinaryReader(stream);
        if (new string(reader.ReadChars(4)) != "RIFF")
        {
            throw new InvalidDataException("需要PCM WAV");
        }

        reader.ReadUInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException("需要WAVE");
        }

        int sampleRate = 0;
        int channelCount = 0;
        int bitsPerSample = 0;
        int audioFormat = 0;
        byte[]? data = null;
        // Each chunk has an 8-byte header of id and size, so the loop stops once fewer than 8
        // bytes remain.
        while (stream.Position + 8 <= stream.Length)
        {
            string id = new(reader.ReadChars(4));
            int size = checked((int)reader.ReadUInt32());
            // Chunks are padded to an even length, so a 5-byte chunk moves on 6 bytes; allowing
            // one byte past the end accepts a file whose final pad byte is missing.
            long next = stream.Position + size + (size & 1);
            if (next > stream.Length + 1)
            {
                throw new InvalidDataException("WAV已截断");
            }

            switch (id)
            {
                // Reads only the first 16 bytes of fmt; any extension bytes are skipped when
                // Position jumps to next.
                case "fmt ":
                    audioFormat = reader.ReadUInt16();
                    channelCount = reader.ReadUInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    bitsPerSample = reader.ReadUInt16();
                    break;
                case "data":
                    data = reader.ReadBytes(size);
                    break;
            }

            stream.Position = next;
        }

        // Accepts only mono integer PCM at 16, 24 or 32 bits, or mono 32-bit float; a missing data
        // chunk is also rejected.
        bool unsupported = data == null
            || channelCount != 1
            || !((audioFormat == 1 && bitsPerSample is 16 or 24 or 32)
                || (audioFormat == 3 && bitsPerSample == 32));
        if (unsupported)
        {
            throw new InvalidDataException("需要单声道PCM或Float32 WAV");
        }

        int bytesPerSample = bitsPerSample / 8;
        // Integer division drops a trailing partial sample.
        var samples = new float[data!.Length / bytesPerSample];
        for (int index = 0; index < samples.Length; index++)
        {
            var sample = data.AsSpan(index * bytesPerSample, bytesPerSample);
            // The 24-bit branch builds an unsigned value, then shifts left 8 and arithmetically
            // right 8 to sign-extend, so bytes FF FF FF become -1.
            samples[index] = audioFormat == 3
                ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(sample))
                : bitsPerSample switch
                {
                    32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
                    16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                    _ => ((sample[0] | (sample[1] << 8) | (sample[2] << 16)) << 8 >> 8) / 8388608f,
                };
        }

        return (samples, sampleRate);
    }

    public static byte[] Wav(float[] samples, int rate = 16000)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // RIFF size is the 36 header bytes after this field plus 2 bytes per sample.
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (float value in samples)
        {
            // NaN and infinities become silence; values are clamped, then scaled and truncated
            // toward zero, so 0.5 becomes 16383.
            writer.Write((short)(Math.Clamp(float.IsFinite(value) ? value : 0, -1f, 1f) * 32767));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Returns sample indices with an exclusive End, or throws when no usable speech is found.
    /// </summary>
    public static (int Start, int End) VoicedRange(float[] samples)
    {
        // A trailing partial frame is ignored; fewer than 160 samples gives no frames and throws.
        int frameCount = samples.Length / 160;
        if (frameCount == 0)
        {
            throw new InvalidDataException("没有录到声音");
        }

        var energies = new float[frameCount];
        for (int frame = 0; frame < frameCount; frame++)
        {
            float sum = 0;
            for (int i = frame * 160; i < (frame + 1) * 160; i++)
            {
                float value = float.IsFinite(samples[i]) ? samples[i] : 0;
                sum += value * value;
            }

            // Each frame's energy is its RMS, with non-finite samples counted as zero.
            energies[frame] = MathF.Sqrt(sum / 160);
        }

        float peak = energies.Max();
        if (peak < 0.004)
        {
            throw new InvalidDataException("没有录到声音");
        }

        // The 10th-percentile frame energy stands for the noise floor.
        float quietEdge = energies.Order().ElementAt(frameCount / 10);
        // With peak 0.2 and noise floor 0.005 the threshold is max(0.02, 0.024) = 0.024; when
        // noise is high the floor term wins.
        float threshold = Math.Max(quietEdge * 4, peak * 0.12f);
        int firstFrame = Array.FindIndex(energies, value => value >= threshold);
        int lastFrame = Array.FindLastIndex(energies, value => value >= threshold);
        // A threshold above the peak, as with nearly flat energy, leaves no frame to match.
        if (firstFrame < 0)
        {
            throw new InvalidDataException("没有录到声音");
        }

        // Frames from first to last loud frame are counted at 10 ms each, quiet gaps included.
        double voicedSeconds = (lastFrame - firstFrame + 1) * .01;
        if (voicedSeconds is < .15 or > 2.4)
        {
            throw new InvalidDataException(voicedSeconds < .15 ? "录音太短" : "录音太长");
        }

        // Adds 1920 samples of lead-in and 2400 of tail, clamped to the array bounds.
        return (
            Math.Max(0, firstFrame * 160 - 1920),
            Math.Min(samples.Length, (lastFrame + 1) * 160 + 2400));
    }
}
