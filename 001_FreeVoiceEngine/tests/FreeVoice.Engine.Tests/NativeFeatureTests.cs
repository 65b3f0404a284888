/*
 * Tests check the mel filterbank and CTC candidate ranking against hand-derived numbers. A pure
 * tone must peak in its own mel bin, and silence or DC must sit at the log-epsilon floor. Frame
 * counts must follow a 400-sample window with a 160-sample hop, and top candidates must tie-break
 * to the lower id.
 */
using FreeVoice.Engine;

namespace FreeVoice.Engine.Tests;

public class NativeFeatureTests
{
    /// <summary>
    /// Mel scale with a natural log, so the filter centres computed below use Math.Exp as its
    /// inverse.
    /// </summary>
    static double Mel(double hz) => 1127 * Math.Log(1 + hz / 700);
    static readonly float Floor = MathF.Log(1.1920929E-07f); // ln(FLT_EPSILON)

    [Theory]
    [InlineData(20)]
    [InlineData(45)]
    [InlineData(70)]
    public void SineEnergyLandsInTheMelBinOfItsFrequency(int bin)
    {
        // The centre of mel filter `bin`: 80 triangles evenly spaced in mel between 20 and 8000 Hz.
        double delta = (Mel(8000) - Mel(20)) / 81, hz = 700 * (Math.Exp((Mel(20) + (bin + 1) * delta) / 1127) - 1);
        // One second of tone at 16 kHz, amplitude 0.5, so every frame holds the full sine and must
        // peak in the same bin.
        var sine = Enumerable.Range(0, 16000).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * hz * i / 16000)).ToArray();
        foreach (var frame in KnfFbank.Compute(sine))
            Assert.Equal(bin, Array.IndexOf(frame, frame.Max()));
    }

    [Fact]
    public void SilenceAndDcGiveTheLogEpsilonFloor()
    {
        // A constant offset is silence too: each frame's mean is removed before the spectrum.
        foreach (var samples in new[] { new float[800], Enumerable.Repeat(0.25f, 800).ToArray() })
            Assert.All(KnfFbank.Compute(samples).SelectMany(f => f), v => Assert.Equal(Floor, v));
    }

    [Theory]
    [InlineData(399, 0)]
    [InlineData(400, 1)]
    [InlineData(559, 1)]
    [InlineData(560, 2)]
    public void FramesFollowThe400By160Rule(int samples, int frames)
    {
        // Frames are 0 below 400 samples, else 1 + (n - 400) / 160: 559 gives 1 + 159/160 = 1 and
        // 560 gives 1 + 1 = 2.
        var result = KnfFbank.Compute(new float[samples]);
        Assert.Equal(frames, result.Length);
        Assert.All(result, f => Assert.Equal(80, f.Length));
    }

    [Fact]
    public void TopCandidatesComeBestFirstWithTiesToTheLowerId()
    {
        float[] row = [0.1f, 0.9f, 0.3f, 0.9f, -1f, 0.5f];
        // Ids 1 and 3 tie at 0.9, so 1 comes first, then 5 (0.5) and 2 (0.3).
        Assert.Equal([1, 3, 5, 2], CTCDecoder.TopCandidates(row, 4));
        // Asking for more candidates than the row has returns all six, ending with 0 (0.1) and 4
        // (-1).
        Assert.Equal([1, 3, 5, 2, 0, 4], CTCDecoder.TopCandidates(row, 10));
        Assert.Equal(CTCDecoder.Argmax(row), CTCDecoder.TopCandidates(row, 1)[0]);
    }
}
