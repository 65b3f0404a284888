/*
 * Each test gets a fresh temporary folder holding the generated model under "model" with the
 * profile and glossary files beside it, so templates and personal words saved in one test never
 * reach another. Audio is built from sine tones and silent gaps at 16 kHz, whose pitch decides the
 * word the model emits. Tests feed these samples to RecognitionEngine or through
 * CalibrationService, then open new stores on the same files to check what was saved, reverted or
 * refused.
 */
using FreeVoice.StandIn;

namespace FreeVoice.Engine.Tests;

/// <summary>
/// The engine's jobs end to end, as a host joins them: RecognitionEngine on the stand-in model
/// (stubs/StandInModel), CalibrationService and the stores on files in a temporary folder. The
/// stand-in hears "hello" below 600 Hz, "serve" (with "server" close behind) at 600-1500 Hz,
/// "world" at 1500-4500 Hz.
/// </summary>
public sealed class EndToEndTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("fv-e2e-").FullName;
    readonly string Model;
    public EndToEndTests() => StandInModel.Write(Model = Path.Combine(dir, "model"));
    string Profile => Path.Combine(dir, "pronunciation-profile.json");
    /// <summary>
    /// Each access makes a new store over the same file, rather than reusing the one the
    /// calibration service was given.
    /// </summary>
    GlossaryStore Glossary => new(Path.Combine(dir, "glossary.json"));
    public void Dispose() => Directory.Delete(dir, true);

    static float[] Tone(double hz, double seconds = 0.5, float amplitude = 0.3f) =>
        [.. Enumerable.Range(0, (int)(seconds * 16000)).Select(i => amplitude * MathF.Sin((float)(2 * Math.PI * hz * i / 16000)))];
    /// <summary>
    /// Silence between tones gives each word a quiet frame before it, so each tone is heard at its
    /// own onset; 0.3 s is 4800 samples.
    /// </summary>
    static float[] Gap(double seconds = 0.3) => new float[(int)(seconds * 16000)];
    static float[] Join(params float[][] parts) => [.. parts.SelectMany(p => p)];
    /// <summary>
    /// 300 Hz falls below 600 Hz and 3000 Hz between 1500 and 4500 Hz, so the model emits hello
    /// then world; three gaps and two 8000-sample tones make 30400 samples, 1.9 s.
    /// </summary>
    static readonly float[] HelloWorld = Join(Gap(), Tone(300), Gap(), Tone(3000), Gap());

    (RecognitionEngine Engine, CalibrationService Calibration) Open(RecentUtteranceStore? recent = null)
    {
        var engine = new RecognitionEngine(Model, Profile);
        // Engine and calibration service share the Profile path; the caller owns the engine and
        // disposes it.
        return (engine, new CalibrationService(engine, new PronunciationStore(Profile), Glossary, recent));
    }

    [Fact]
    public async Task PrimaryPathReturnsTheWordsTheAudioCarries()
    {
        // The host's way in: a 16-bit WAV file written and read by the engine's own AudioData.
        var wav = Path.Combine(dir, "input.wav");
        File.WriteAllBytes(wav, AudioData.Wav(HelloWorld));
        var (samples, rate) = AudioData.ReadWav(wav);
        using var engine = new RecognitionEngine(Model, Profile);
        // The rate read back from the file is passed on unchanged, and empty hotword lists leave
        // beam and greedy text alike.
        var result = await engine.RecognizeAsync(samples, rate, [], []);
        Assert.Equal(("hello world", "hello world", false), (result.FinalText, result.GreedyText, result.UsedFallback));
        Assert.True(engine.CanCalibrate);
        Assert.Null(engine.FallbackReason);
    }

    [Fact]
    public async Task FallbackRunsSherpaOnnxOnTheSameModelUntilThePrimaryPathSucceedsAgain()
    {
        using var engine = new RecognitionEngine(Model, Profile);
        var fallback = await engine.RecognizeFallbackAsync(HelloWorld, 16000);
        Assert.Equal(("hello world", true, "ExplicitFallback"), (fallback.Text, fallback.UsedFallback, fallback.FallbackReason));
        Assert.True(engine.IsFallback);
        Assert.False(engine.CanCalibrate);
        // Called after the fallback on the same engine, the primary path must clear IsFallback and
        // allow calibration again, so the order of the two calls is what is tested.
        var primary = await engine.RecognizeAsync(HelloWorld, 16000, [], []);
        Assert.Equal(("hello world", false), (primary.Text, primary.UsedFallback));
        Assert.False(engine.IsFallback);
        Assert.True(engine.CanCalibrate);
    }

    [Fact]
    public async Task AModelBreakingTheMetadataContractIsRefusedBeforeSherpaCanLoadIt()
    {
        // sherpa-onnx ends the process on metadata it cannot use, so a model that fails the
        // contract is refused on both paths instead of being handed to the fallback.
        var broken = Path.Combine(dir, "broken");
        // Only with_itn is overridden, from 14 to 9, so this model differs from the working one in
        // that single metadata value.
        StandInModel.Write(broken, new Dictionary<string, string> { ["with_itn"] = "9" });
        using var engine = new RecognitionEngine(broken, Profile);
        // The exact message is compared, and the refusal must leave the engine neither in fallback
        // nor able to calibrate.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => engine.RecognizeAsync(HelloWorld, 16000, [], []));
        Assert.Equal("SenseVoice模型类型/控制标记无效", error.Message);
        Assert.False(engine.CanCalibrate);
        Assert.False(engine.IsFallback);
    }

    [Fact]
    public async Task CanonicalPathWithAModelThatIsNotThePinnedOneFallsBackWithTheReason()
    {
        // With canonicalRequired the generated model is expected to fail a hash check: recognition
        // still returns text through the fallback, the reason is kept on the engine, and locating
        // a pronunciation is refused.
        using var engine = new RecognitionEngine(Model, Profile, canonicalRequired: true);
        var result = await engine.RecognizeAsync(HelloWorld, 16000, ["world"], []);
        Assert.Equal(("hello world", true), (result.Text, result.UsedFallback));
        Assert.StartsWith("canonical runtime unavailable (model hash)", result.FallbackReason);
        Assert.Equal(result.FallbackReason, engine.FallbackReason);
        Assert.Null(engine.CanonicalStatus);
        Assert.False(engine.CanCalibrate);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.LocatePronunciationAsync(HelloWorld, "hello"));
    }

    [Theory]
    [InlineData(1000, "server", "serve", "server", "server")]  // close second in the beam, accepted
    [InlineData(300, "server", "hello", "hello", "")]          // far from what was heard
    public async Task HotwordsChangeTheResultOnlyThroughTheBeamAndItsAcceptance(double hz, string hotword, string greedy, string text, string gained)
    {
        using var engine = new RecognitionEngine(Model, Profile);
        // At 1000 Hz greedy reads serve with server 0.4 nats behind, close enough for the hotword
        // to win the beam; at 300 Hz greedy reads hello, which is not traded for server.
        var result = await engine.RecognizeAsync(Join(Gap(), Tone(hz), Gap()), 16000, [hotword], []);
        Assert.Equal((greedy, text), (result.GreedyText, result.FinalText));
        Assert.Equal(gained.Length == 0 ? [] : [gained], result.GainedHotwords);
    }

    [Fact]
    public void ThreeTakesAddTemplatesAndAPersonalEntryAndRevertRemovesThem()
    {
        var (engine, calibration) = Open();
        using var _ = engine;
        // Three takes of one word, each its own pitch so the store does not drop one as a duplicate.
        foreach (var hz in new[] { 250, 300, 350 }) calibration.AddRecording(Join(Gap(), Tone(hz), Gap()), "Kubernetes");
        Assert.Throws<InvalidOperationException>(() => calibration.AddRecording(Tone(300), "Kubernetes"));
        // The returned transaction is what Revert is given later; committing also empties the
        // pending takes, as RecordingCount 0 shows.
        var transaction = calibration.CommitThreeRecordings();
        var store = new PronunciationStore(Profile);
        var examples = store.Load().Examples;
        Assert.Equal(3, examples.Count(e => e.Canonical == "Kubernetes" && e.Source == "manual"));
        Assert.All(examples, e => Assert.True(File.Exists(store.AudioPath(e))));
        Assert.Equal(["Kubernetes"], Glossary.PersonalWords());
        Assert.Equal(0, calibration.RecordingCount);
        // Revert must remove the templates, the personal glossary entry and the audio files
        // together.
        calibration.Revert(transaction);
        Assert.Empty(store.Load().Examples);
        Assert.Empty(Glossary.PersonalWords());
        Assert.Empty(Directory.GetFiles(store.AudioDirectory));
    }

    [Fact]
    public async Task PrepareRecentLocatesTheWordInTheRecordedUtteranceAndRefusesAnAmbiguousOne()
    {
        using var recent = new RecentUtteranceStore();
        var (engine, calibration) = Open(recent);
        using var _ = engine;
        var heard = await engine.RecognizeAsync(HelloWorld, 16000, [], []);
        var id = recent.Record(HelloWorld, "Hello world.", heard.FinalText);
        var prepared = await calibration.PrepareRecentAsync("hello", "Kubernetes", id);
        // The example takes the new spelling as Canonical, with heard form latin and source
        // correction.
        Assert.Equal((id, "Kubernetes", "latin", "correction"), (prepared.UtteranceId, prepared.Example.Canonical, prepared.Example.HeardForm, prepared.Example.Source));
        calibration.Commit(prepared);
        Assert.Single(new PronunciationStore(Profile).Load().Examples);
        // "hello" twice cannot be tied to one position in the recording.
        var twice = Join(Gap(), Tone(300), Gap(), Tone(300), Gap());
        var text = (await engine.RecognizeAsync(twice, 16000, [], [])).FinalText;
        Assert.Equal("hello hello", text);
        recent.Record(twice, text);
        // This call passes no id, and the test expects it to fail on the hello hello recording
        // just made.
        await Assert.ThrowsAsync<InvalidDataException>(() => calibration.PrepareRecentAsync("hello", "Kubernetes"));
    }

    [Fact]
    public async Task PrepareFileLocatesTheHeardWordInTheRecording()
    {
        var (engine, calibration) = Open();
        using var _ = engine;
        var prepared = await calibration.PrepareFileAsync(HelloWorld, "world", "Wordle");
        Assert.Equal(("Wordle", "cli", "latin"), (prepared.Example.Canonical, prepared.Example.Source, prepared.Example.HeardForm));
        // The clip is the 3000 Hz word, not the 300 Hz one before it: count its zero crossings.
        var voiced = prepared.Clip.Where(v => v != 0).ToArray();
        // Each period crosses zero twice, so crossings times 16000 over twice the voiced length
        // estimates the pitch: a 3000 Hz clip gives about 3000, far from the 300 Hz word.
        double hz = voiced.Zip(voiced.Skip(1)).Count(p => p.First < 0 != p.Second < 0) * 16000.0 / 2 / voiced.Length;
        Assert.InRange(hz, 2500, 3500);
        // The clip must be at least 3200 samples, 0.2 s, and at most half the input, 15200
        // samples.
        Assert.InRange(prepared.Clip.Length, 3200, HelloWorld.Length / 2);
        // serve is not among the words HelloWorld carries, so no position can be found for it.
        await Assert.ThrowsAsync<InvalidDataException>(() => calibration.PrepareFileAsync(HelloWorld, "serve", "Wordle"));
    }

    [Fact]
    public async Task ASavedTemplateIsAppliedOnlyWhenItsWordIsAmongTheHotwords()
    {
        var (engine, calibration) = Open();
        using var _ = engine;
        calibration.Commit(await calibration.PrepareFileAsync(HelloWorld, "hello", "Kubernetes"));
        var plain = await engine.RecognizeAsync(HelloWorld, 16000, ["world"], []);
        Assert.Equal(("hello world", 0), (plain.FinalText, plain.CalibratedWords.Count));
        // Naming Kubernetes as a hotword applies the saved hello template: the final text changes
        // while greedy text keeps what was heard.
        var calibrated = await engine.RecognizeAsync(HelloWorld, 16000, ["Kubernetes"], []);
        Assert.Equal(("Kubernetes world", "hello world"), (calibrated.FinalText, calibrated.GreedyText));
        Assert.Equal(["Kubernetes"], calibrated.CalibratedWords);
    }
}
