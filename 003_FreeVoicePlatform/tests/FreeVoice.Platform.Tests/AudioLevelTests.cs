/*
 * Tests that AudioLevelWindow groups pushed samples into frames of about rate/30 samples, and that
 * a change of rate or generation drops the partial frame. Also tests that InputSignalWatchdog
 * judges elapsed time, sample count, peak and rate, and holds its verdict until Rearm.
 */
using FreeVoice.Platform;

namespace FreeVoice.Platform.Tests;

public class AudioLevelTests
{
    [Fact]
    public void LevelWindowEmitsOneFramePerWindow()
    {
        // About 1/30 s per frame; the RMS of alternating 0.5 and -0.5 is 0.5, their mean 0.
        const int rate = 16000, expected = 533;
        // Generation 3 here matches the generation passed to every Push, so no push restarts the
        // window.
        var window = new AudioLevelWindow(); window.Reset(0, 3);
        // 1076 pushes: enough for two full 533-sample frames, plus 10 leftover samples that must
        // not make a third.
        var frames = Enumerable.Range(0, expected * 2 + 10).Select(i => window.Push(i % 2 == 0 ? 0.5f : -0.5f, rate, 3)).ToArray();
        // Frames appear at the 533rd and 1066th push (indices 532 and 1065), and every other push
        // returns null.
        Assert.Equal([expected - 1, expected * 2 - 1], frames.Select((f, i) => (f, i)).Where(x => x.f is not null).Select(x => x.i));
        var frame = frames[expected - 1]!;
        Assert.Equal((expected, rate, 3L), (frame.SampleCount, frame.SampleRate, frame.BindingGeneration));
        Assert.Equal(0.5, frame.Rms, 5);
        // 533 / 16000 = 0.0333125 s, checked to 9 places.
        Assert.Equal((double)expected / rate, frame.DurationSeconds, 9);
    }

    [Theory]
    [InlineData(16000, 4L)]
    [InlineData(48000, 3L)]
    public void NewRateOrGenerationStartsANewWindow(int rate, long generation)
    {
        var window = new AudioLevelWindow(); window.Reset(0, 3);
        // A loud partial window from the old binding must not leak into the next frame.
        for (var i = 0; i < 500; i++) Assert.Null(window.Push(1f, 16000, 3));
        // At 16000 Hz, 1600 pushes make three 533-sample frames. At 48000 Hz they make exactly one
        // 1600-sample frame.
        var frames = Enumerable.Range(0, 1600).Select(_ => window.Push(0.5f, rate, generation)).Where(f => f is not null).ToArray();
        // An Rms of exactly 0.5 shows that the 500 earlier samples at 1.0 were discarded.
        Assert.Equal((0.5f, generation), (frames[0]!.Rms, frames[0]!.BindingGeneration));
        // 16000/30 rounds to 533 and 48000/30 is 1600.
        Assert.Equal((int)Math.Round(rate / 30.0), frames[0]!.SampleCount);
    }

    [Theory]
    [InlineData(0.1, 1600L, 0.01f, 16000, InputSignalWatchdog.Decision.Healthy)]
    [InlineData(1.9, 0L, 0f, 16000, InputSignalWatchdog.Decision.Waiting)]
    [InlineData(2.0, 0L, 0f, 16000, InputSignalWatchdog.Decision.Fault)]
    [InlineData(1.5, 19200L, 0f, 16000, InputSignalWatchdog.Decision.Fault)]
    [InlineData(1.4, 19200L, 0f, 16000, InputSignalWatchdog.Decision.Waiting)]
    [InlineData(1.6, 19199L, 0f, 16000, InputSignalWatchdog.Decision.Waiting)]
    [InlineData(1.6, 57599L, 0f, 48000, InputSignalWatchdog.Decision.Waiting)]
    public void WatchdogVerdicts(double elapsed, long samples, float peak, int rate, InputSignalWatchdog.Decision expected)
    {
        var watchdog = new InputSignalWatchdog();
        Assert.Equal(expected, watchdog.Observe(elapsed, samples, peak, rate));
        // A verdict holds until Rearm: a loud frame after a fault changes nothing until then.
        Assert.Equal(expected == InputSignalWatchdog.Decision.Waiting ? InputSignalWatchdog.Decision.Healthy : expected, watchdog.Observe(0.1, 100, 0.5f));
        watchdog.Rearm();
        Assert.Equal(InputSignalWatchdog.Decision.Healthy, watchdog.Observe(0.1, 100, 0.5f));
    }
}
