using FreeVoice.Engine;
using FreeVoice.Platform;
using FreeVoice.StandIn;

namespace FreeVoice.Windows.Tests;

/// <summary>
/// The session through a scripted microphone and the engine on the stand-in model. Input
/// dictation needs the foreground window (Win32), so only captures that need none run here.
/// </summary>
public sealed class SessionCoordinatorTests : IDisposable
{
    sealed class Microphone : IAudioCaptureGateway
    {
        public float[] Samples = [0.25f, -0.5f, 0.75f];
        public AudioFailure? StartFailure;
        public bool Recording, Cleared;
        public string? SelectedDeviceId { get; set; }
        public IReadOnlyList<AudioDevice> Devices => [];
        public event Action<AudioFailure>? Failure;
        public void Fail(AudioFailure failure) => Failure?.Invoke(failure);
        // Like the real service, a failed start reports its failure before it throws.
        public Task StartAsync(CancellationToken ct = default)
        {
            if (StartFailure is { } failure) { Failure?.Invoke(failure); throw new InvalidOperationException(failure.Message); }
            Recording = true; Cleared = false; return Task.CompletedTask;
        }
        public Task<float[]> StopAsync(CancellationToken ct = default) { Recording = false; return Task.FromResult((float[])Samples.Clone()); }
        public Task ClearCapturedAudioAsync(CancellationToken ct = default) { Cleared = true; return Task.CompletedTask; }
        public void Dispose() { }
    }

    readonly string folder = Directory.CreateTempSubdirectory("fv-session-").FullName;
    readonly Microphone microphone = new();
    readonly List<string> transitions = [];
    readonly List<float[]> captured = [];
    readonly SessionCoordinator session;

    public SessionCoordinatorTests()
    {
        session = new(microphone, new TextInsertionService(), new RecentUtteranceStore(), () => SettingsRules.Settings(), () => [], action => action());
        session.Transition += transitions.Add;
        session.Captured += captured.Add;
    }
    public void Dispose() { session.ShutdownAsync().Wait(); Directory.Delete(folder, true); }

    async Task PrepareStandInAsync()
    {
        StandInModel.Write(Path.Combine(folder, "model"));
        await session.PrepareAsync(Path.Combine(folder, "model"), Path.Combine(folder, "profile.json"));
        Assert.Equal(InputPhase.Ready, session.Phase);
        Assert.NotNull(session.Engine);
    }

    [Theory]
    [InlineData("none", "model-missing")]
    [InlineData("empty", "model-missing")]
    [InlineData("garbage", "model-invalid")]
    public async Task ModelThatCannotLoadLeavesRecoveryWithItsCode(string model, string code)
    {
        var directory = Path.Combine(folder, "model");
        if (model != "none") Directory.CreateDirectory(directory);
        if (model == "garbage") { File.WriteAllText(Path.Combine(directory, "model.int8.onnx"), "not a model"); File.WriteAllText(Path.Combine(directory, "tokens.txt"), "<unk> 0"); }
        if (model == "none") session.ModelMissing(); else await session.PrepareAsync(directory, Path.Combine(folder, "profile.json"));
        Assert.Equal((InputPhase.Recovery, code), (session.Phase, session.FailureCode));
        Assert.NotNull(session.Error);
        Assert.Null(session.Engine);
        // Dictation is refused in Recovery; a microphone test still runs so the device can be checked.
        await session.StartAsync(CapturePurpose.Input);
        Assert.Equal(InputPhase.Recovery, session.Phase);
        await session.StartAsync(CapturePurpose.MicrophoneTest);
        Assert.Equal(InputPhase.Recording, session.Phase);
        await session.StopAsync();
        Assert.Equal((InputPhase.Recovery, code), (session.Phase, session.FailureCode));
        Assert.Single(captured);
    }

    [Fact]
    public async Task TestAndCalibrationTakesAreHandedBackUnrecognized()
    {
        await PrepareStandInAsync();
        transitions.Clear();
        await session.StartAsync(CapturePurpose.Calibration);
        Assert.True(session.Busy);
        // A second start while busy changes nothing.
        await session.StartAsync(CapturePurpose.Calibration);
        await session.StopAsync();
        Assert.Equal(["Ready->Starting", "Starting->Recording", "Recording->Ready"], transitions);
        Assert.Equal(microphone.Samples, Assert.Single(captured));
        Assert.Null(session.Error);
        Assert.False(session.RecognitionInFlight);
    }

    [Fact]
    public async Task CancelDropsTheCaptureAndShowsItsMessage()
    {
        await PrepareStandInAsync();
        await session.StartAsync(CapturePurpose.Calibration);
        transitions.Clear();
        session.Cancel("已取消");
        await session.StopAsync();
        Assert.Equal(["Recording->Canceling", "Canceling->Ready"], transitions);
        Assert.Equal(("已取消", false, true), (session.Error, microphone.Recording, microphone.Cleared));
        Assert.Empty(captured);
        // The next capture starts clean.
        await session.StartAsync(CapturePurpose.Calibration);
        Assert.Equal((InputPhase.Recording, (string?)null), (session.Phase, session.Error));
    }

    [Theory]
    [InlineData(true, "permission-denied")]
    [InlineData(false, "no-signal")]
    public async Task AudioFailureEndsTheCaptureWithItsCode(bool atStart, string code)
    {
        await PrepareStandInAsync();
        var failure = new AudioFailure(code, "detail");
        if (atStart) microphone.StartFailure = failure;
        await session.StartAsync(CapturePurpose.MicrophoneTest);
        if (!atStart) microphone.Fail(failure);
        await session.StopAsync();
        Assert.Equal((InputPhase.Ready, code), (session.Phase, session.FailureCode));
        Assert.Equal(AudioErrors.Message(failure), session.AudioFailureMessage);
        Assert.Equal(session.AudioFailureMessage, session.Error);
        Assert.Empty(captured);
    }

    [Fact]
    public async Task LostDeviceKeepsRecordingWhileTheGatewayReopensOne()
    {
        await PrepareStandInAsync();
        await session.StartAsync(CapturePurpose.MicrophoneTest);
        microphone.Fail(new AudioFailure("device-lost", "gone"));
        Assert.Equal(InputPhase.Recording, session.Phase);
        await session.StopAsync();
        Assert.Single(captured);
    }
}
