/*
 * Builds RIFF/WAVE files byte by byte with Chunk, Fmt and Riff, writes them into a temporary
 * folder owned by the test instance, and checks that AudioData.ReadWav decodes, clamps and refuses
 * as expected. The VoicedRange tests use tones in 160-sample frames (10 ms at 16 kHz) and expect
 * 1920 samples of margin before and 2400 after the voiced frames, clamped to the recording.
 */
using System.Text;

namespace FreeVoice.Engine.Tests;

public sealed class AudioTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with everything written into it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fv-audio-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string Write(byte[] bytes)
    {
        string file = Path.Combine(dir, Guid.NewGuid() + ".wav");
        File.WriteAllBytes(file, bytes);
        return file;
    }

    /// <summary>
    /// A chunk is its four-byte id, the body length, the body and, for an odd length, one zero pad
    /// byte that the length leaves out: the LIST body [1, 2, 3] gives size 3 and 12 bytes in all.
    /// </summary>
    static byte[] Chunk(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];

    /// <summary>
    /// The rate is always 16000; byte rate and block align follow from channels and bits, so 16-bit
    /// stereo gives 64000 and 4.
    /// </summary>
    static byte[] Fmt(int format, int channels, int bits) =>
        [.. BitConverter.GetBytes((short)format), .. BitConverter.GetBytes((short)channels), .. BitConverter.GetBytes(16000),
         .. BitConverter.GetBytes(16000 * channels * bits / 8), .. BitConverter.GetBytes((short)(channels * bits / 8)), .. BitConverter.GetBytes((short)bits)];

    static byte[] Riff(params byte[][] chunks)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes("WAVE"), .. chunks.SelectMany(c => c)];
        return [.. Encoding.ASCII.GetBytes("RIFF"), .. BitConverter.GetBytes(body.Length), .. body];
    }

    [Fact]
    public void WrittenWavReadsBackClampedWithItsRate()
    {
        string file = Write(AudioData.Wav([0.5f, -1f, 1.5f, float.PositiveInfinity], 22050));
        var (samples, rate) = AudioData.ReadWav(file);
        Assert.Equal(22050, rate);
        // Expected values are 16-bit over 32768: 0.5 comes back as 16383, -1 as -32767, 1.5 is
        // clamped to 32767 and infinity reads as 0.
        Assert.Equal(new[] { 16383 / 32768f, -32767 / 32768f, 32767 / 32768f, 0f }, samples);
    }

    // Every file carries an odd-sized chunk first, so its pad byte must be skipped.
    [Theory]
    [InlineData(1, 24, new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x40 }, new[] { -1 / 8388608f, 0.5f })]
    [InlineData(1, 32, new byte[] { 0x00, 0x00, 0x00, 0xC0 }, new[] { -0.5f })]
    [InlineData(3, 32, new byte[] { 0x00, 0x00, 0x80, 0x3E }, new[] { 0.25f })]
    [InlineData(1, 16, new byte[] { 0x00, 0x80, 0x01 }, new[] { -1f })]
    public void ReadWavDecodesEachSampleFormat(int format, int bits, byte[] data, float[] expected)
    {
        // Traced: 24-bit FF FF FF is -1 and 00 00 40 is 2^22, so over 2^23 they give -1/8388608
        // and 0.5; 32-bit 0xC0000000 over 2^31 is -0.5; the float bytes read 0.25; 16-bit 0x8000
        // gives -1, and the lone trailing byte, less than a sample, yields nothing.
        string file = Write(Riff(Chunk("LIST", [1, 2, 3]), Chunk("fmt ", Fmt(format, 1, bits)), Chunk("data", data)));
        Assert.Equal(expected, AudioData.ReadWav(file).Samples);
    }

    [Theory]
    [InlineData("stereo")]
    [InlineData("8-bit")]
    [InlineData("no data")]
    [InlineData("truncated")]
    [InlineData("not riff")]
    public void ReadWavRefusesUnsupportedFiles(string kind)
    {
        byte[] data = Chunk("data", new byte[8]);
        // Each file breaks one rule: two channels, 8 bits, no data chunk, a data chunk declaring 8
        // bytes but holding 5, or RIFX in place of RIFF.
        byte[] bytes = kind switch
        {
            "stereo" => Riff(Chunk("fmt ", Fmt(1, 2, 16)), data),
            "8-bit" => Riff(Chunk("fmt ", Fmt(1, 1, 8)), data),
            "no data" => Riff(Chunk("fmt ", Fmt(1, 1, 16))),
            "truncated" => Riff(Chunk("fmt ", Fmt(1, 1, 16)), data[..^3]),
            _ => [.. Encoding.ASCII.GetBytes("RIFX"), .. Riff(Chunk("fmt ", Fmt(1, 1, 16)), data)[4..]],
        };
        Assert.Throws<InvalidDataException>(() => AudioData.ReadWav(Write(bytes)));
    }

    /// <summary>A 400 Hz tone (four whole periods a frame, so every frame has the same RMS) over frames [from, to).</summary>
    static float[] Tone(int frames, int from, int to, float amplitude = 0.1f) =>
        Enumerable.Range(0, frames * 160).Select(i => i / 160 >= from && i / 160 < to ? amplitude * MathF.Sin(2 * MathF.PI * 400 * i / 16000) : 0f).ToArray();

    // 15 and 240 voiced frames are the shortest and longest spans kept; the margins clamp at both ends.
    [Theory]
    [InlineData(300, 50, 65, 50 * 160 - 1920, 65 * 160 + 2400)]
    [InlineData(300, 30, 270, 30 * 160 - 1920, 270 * 160 + 2400)]
    [InlineData(40, 5, 35, 0, 40 * 160)]
    public void VoicedRangeKeepsMarginsAroundTheVoicedFrames(int frames, int from, int to, int start, int end) =>
        Assert.Equal((start, end), AudioData.VoicedRange(Tone(frames, from, to)));

    /// <summary>
    /// With the theory above, 15 voiced frames is the shortest span kept and 240 the longest, so 14
    /// and 241 frames are refused.
    /// </summary>
    [Theory]
    [InlineData(300, 0, 300, 0f, "没有录到声音")]      // digital silence
    [InlineData(100, 0, 100, 0.1f, "没有录到声音")]    // steady sound: the floor times four is above every frame
    [InlineData(300, 50, 64, 0.1f, "录音太短")]
    [InlineData(300, 20, 261, 0.1f, "录音太长")]
    public void VoicedRangeRefusesSilenceAndBadLengths(int frames, int from, int to, float amplitude, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => AudioData.VoicedRange(Tone(frames, from, to, amplitude))).Message);
}
