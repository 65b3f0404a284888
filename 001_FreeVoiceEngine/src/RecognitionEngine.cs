/*
 * Runs speech recognition on 16 kHz mono samples with a SenseVoice CTC model through ONNX Runtime,
 * and switches to a sherpa-onnx recognizer when the model cannot be loaded, validated or run. Each
 * public async call waits on one single-slot semaphore, so these calls run one at a time over the
 * shared session, tokenizer, hotword graph and template cache. Preparation happens on first use
 * and is tried once; if it fails, later recognitions go to the fallback. A recognition computes
 * fbank frames, stacks them, runs the model, decodes greedy and beam CTC passes, and applies
 * hotword merges and user pronunciation templates. A separate static helper reads the ONNX Runtime
 * version through its C API.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SherpaOnnx;

namespace FreeVoice.Engine;

public sealed class RecognitionEngine : IDisposable
{
    /// <summary>
    /// Chooses the CanonicalRuntime loading path; the public constructor sets it only on Windows.
    /// </summary>
    readonly bool canonicalRequired;
    /// <summary>
    /// Serializes preparation, recognition, location and disposal, which all touch the fields below
    /// without other locking.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Linked into every operation token, so cancelling it in Dispose aborts waits and in-flight
    /// work.
    /// </summary>
    readonly CancellationTokenSource shutdown = new();
    readonly object disposalSync = new();
    readonly string modelDirectory;
    readonly PronunciationStore store;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    int disposalRequested;
    CanonicalRuntime? canonicalRuntime;
    InferenceSession? session;
    SherpaFallback? fallback;
    SenseVoiceTokenizer? tokenizer;
    SenseVoiceLfr? lfr;
    /// <summary>
    /// prepared becomes true even after a failed preparation, which stops EnsurePrepared from
    /// retrying the native model.
    /// </summary>
    bool prepared, modelValidated; volatile bool disposed;
    string? preparationFailure;
    /// <summary>
    /// The last normalized word lists, compared on each Run to decide whether the graph and merger
    /// must be rebuilt.
    /// </summary>
    string[] cachedWords = [], cachedPhonetic = [];
    PronunciationMatcher.Prepared[] templates = [];
    CharHotwordGraph? graph;
    PhoneticHotwordMerger? merger;
    (long, DateTime)? profileKey;
    /// <summary>
    /// Reflects the most recent outcome: RunFallback sets it and a successful Run clears it.
    /// </summary>
    volatile bool isFallback;
    volatile string? fallbackReason;
    /// <summary>
    /// Called just before native inference with "ort" or "sherpa" to say which engine is about to
    /// run.
    /// </summary>
    internal Action<string>? InferenceStarting { get; set; }
    public CanonicalRuntimeStatus? CanonicalStatus { get; private set; }
    public bool IsFallback => isFallback;
    public string? FallbackReason => fallbackReason;
    /// <summary>
    /// Calibration needs the ORT session and LFR features, so it is unavailable before preparation,
    /// after disposal and while in fallback.
    /// </summary>
    public bool CanCalibrate => Volatile.Read(ref disposalRequested) == 0 && prepared && session is not null && !isFallback;

    public RecognitionEngine(string modelDirectory, string? profilePath = null) : this(modelDirectory, profilePath, OperatingSystem.IsWindows()) { }
    internal RecognitionEngine(string modelDirectory, string? profilePath, bool canonicalRequired)
    {
        this.canonicalRequired = canonicalRequired;
        // Stored as a full path so later combinations do not depend on the current directory.
        this.modelDirectory = Path.GetFullPath(modelDirectory);
        store = new(profilePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeVoice", "pronunciation-profile.json"));
    }

    void ReleaseSession()
    {
        // When a CanonicalRuntime exists it owns the session, so only that runtime is disposed;
        // the finally clears the fields even if disposal throws.
        try { if (canonicalRuntime is not null) canonicalRuntime.Dispose(); else session?.Dispose(); }
        finally { session = null; canonicalRuntime = null; CanonicalStatus = null; }
    }

    void EnsureAlive() => ObjectDisposedException.ThrowIf(Volatile.Read(ref disposalRequested) != 0 || disposed, this);

    public async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        EnsureAlive();
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token);
        await gate.WaitAsync(operation.Token).ConfigureAwait(false);
        // The token is checked again after EnsurePrepared because preparation is synchronous and
        // ignores cancellation.
        try { operation.Token.ThrowIfCancellationRequested(); EnsurePrepared(); operation.Token.ThrowIfCancellationRequested(); }
        finally { gate.Release(); }
    }

    void EnsurePrepared()
    {
        EnsureAlive();
        if (prepared) return;
        // Missing files throw before the try, so the error reaches the caller instead of
        // triggering the fallback, and prepared stays false for a retry.
        foreach (var required in new[] { "model.int8.onnx", "tokens.txt" })
            if (!File.Exists(Path.Combine(modelDirectory, required))) throw new FileNotFoundException("模型未安装", required);
        try
        {
            if (canonicalRequired)
            {
                canonicalRuntime = CanonicalRuntime.Create(modelDirectory, model =>
                {
                    ValidateModelContract(model);
                });
                session = canonicalRuntime.Session;
                CanonicalStatus = canonicalRuntime.Status;
            }
            else using (var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 4, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR }) session = new(Path.Combine(modelDirectory, "model.int8.onnx"), options);
            // Metadata parse errors here throw and are caught below, moving the engine to the
            // fallback.
            var meta = session.ModelMetadata.CustomMetadataMap;
            float[] List(string name)
            {
                if (!meta.TryGetValue(name, out var s)) throw new InvalidDataException("缺少metadata " + name);
                // Each CMVN vector must be 560 finite floats in invariant culture; a bad number
                // throws FormatException.
                float[] values = [.. s.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture))];
                if (values.Length != 560 || values.Any(v => !float.IsFinite(v))) throw new InvalidDataException("CMVN无效 " + name);
                return values;
            }
            // Absent keys default to 7 and 6; any other window or shift is rejected because
            // calibration depends on that stacking.
            int window = meta.TryGetValue("lfr_window_size", out var w) ? int.Parse(w) : 7;
            int shift = meta.TryGetValue("lfr_window_shift", out var sh) ? int.Parse(sh) : 6;
            if (window != 7 || shift != 6) throw new InvalidDataException("校准需要7/6模型");
            lfr = new(List("neg_mean"), List("inv_stddev"), window, shift);
            tokenizer = ValidateModelContract(session);
            modelValidated = true;
            // Runs fbank once on 400 zero samples so that path is exercised during preparation
            // rather than on the first recording.
            KnfFbank.Compute(new float[400]);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Releases any half-built session before falling back; if EnsureFallback itself
            // throws, the error escapes and prepared stays false.
            ReleaseSession();
            // Only CanonicalRuntimeUnavailable keeps its message; other failures are reduced to
            // the exception type name.
            preparationFailure = e is CanonicalRuntimeUnavailable ? e.Message : e.GetType().Name;
            EnsureFallback(); isFallback = true; fallbackReason = preparationFailure;
        }
        prepared = true;
    }

    SenseVoiceTokenizer ValidateModelContract(InferenceSession model)
    {
        // Checks tensor kind, element type and rank only; individual dimensions are checked by the
        // callers.
        static bool Tensor(NodeMetadata node, Type type, int rank) => node.IsTensor && node.ElementType == type && node.Dimensions.Length == rank;
        // Requires exactly four inputs; the batch checks use > 1, so a dynamic dimension reported
        // as a negative value passes.
        if (model.InputMetadata.Count != 4 || !model.InputMetadata.TryGetValue("x", out var x) || !Tensor(x, typeof(float), 3) || x.Dimensions[2] != 560 || x.Dimensions[0] > 1)
            throw new InvalidDataException("SenseVoice输入契约无效");
        foreach (var auxiliary in new[] { "x_length", "language", "text_norm" })
            if (!model.InputMetadata.TryGetValue(auxiliary, out var meta) || !Tensor(meta, typeof(int), 1) || meta.Dimensions[0] > 1)
                throw new InvalidDataException("SenseVoice辅助输入契约无效");
        var tokenizer = new SenseVoiceTokenizer(Path.Combine(modelDirectory, "tokens.txt"));
        // The logits width must equal the token count, so every output index maps to a token.
        if (model.OutputMetadata.Count != 1 || !model.OutputMetadata.TryGetValue("logits", out var y) || !Tensor(y, typeof(float), 3) || y.Dimensions[0] > 1 || y.Dimensions[2] <= 0 || y.Dimensions[2] != tokenizer.Tokens.Length)
            throw new InvalidDataException("SenseVoice输出与词表契约无效");
        var metadata = model.ModelMetadata.CustomMetadataMap;
        // Every key must be present with exactly this string value; the language and normalization
        // values are what Infer later feeds in.
        var required = new Dictionary<string, string>
        {
            ["model_type"] = "sense_voice_ctc", ["version"] = "2", ["normalize_samples"] = "0",
            ["vocab_size"] = tokenizer.Tokens.Length.ToString(CultureInfo.InvariantCulture), ["lang_auto"] = "0", ["lang_zh"] = "3",
            ["lang_en"] = "4", ["lang_yue"] = "7", ["lang_ja"] = "11", ["lang_ko"] = "12",
            ["lang_nospeech"] = "13", ["with_itn"] = "14", ["without_itn"] = "15"
        };
        foreach (var pair in required)
            if (!metadata.TryGetValue(pair.Key, out var actual) || actual != pair.Value) throw new InvalidDataException("SenseVoice模型类型/控制标记无效");
        return tokenizer;
    }

    void EnsureFallback()
    {
        if (fallback is not null) return;
        // When preparation failed before validation, a temporary session checks the same metadata
        // and contract so the fallback is never built on a model that fails them.
        if (!modelValidated)
        {
            using (var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 4, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR })
            using (var temporary = new InferenceSession(Path.Combine(modelDirectory, "model.int8.onnx"), options))
            {
                var metadata = temporary.ModelMetadata.CustomMetadataMap;
                foreach (var key in new[] { "neg_mean", "inv_stddev" })
                    if (!metadata.TryGetValue(key, out var values) || values.Split(',').Length != 560 || values.Split(',').Any(v => !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) || !float.IsFinite(f))) throw new InvalidDataException("SenseVoice metadata无效");
                // && binds tighter than ||, so each window check applies only when that key is
                // present.
                if (metadata.TryGetValue("lfr_window_size", out var window) && window != "7" || metadata.TryGetValue("lfr_window_shift", out var shift) && shift != "6") throw new InvalidDataException("不支持该SenseVoice特征配置");
                ValidateModelContract(temporary);
                modelValidated = true;
            }
        }
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = 16000;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Tokens = Path.Combine(modelDirectory, "tokens.txt");
        config.ModelConfig.NumThreads = 4;
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.SenseVoice.Model = Path.Combine(modelDirectory, "model.int8.onnx");
        config.ModelConfig.SenseVoice.Language = "auto";
        config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
        config.DecodingMethod = "greedy_search";
        // Built once and reused; the null check at the top keeps later calls from creating another
        // recognizer.
        fallback = new SherpaFallback(config);
    }

    public async Task<RecognitionResult> RecognizeAsync(float[] samples, int sampleRate, IReadOnlyList<string> hotwords, IReadOnlyList<string> phoneticWords, CancellationToken cancellationToken = default)
    {
        EnsureAlive();
        // Empty, non-16 kHz and non-finite inputs are rejected before taking the gate.
        if (samples.Length == 0) throw new ArgumentException("录音为空");
        if (sampleRate != 16000) throw new ArgumentException("需要16kHz单声道采样");
        if (samples.Any(v => !float.IsFinite(v))) throw new ArgumentException("无效采样");
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token);
        var token = operation.Token;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            EnsurePrepared();
            // Inference runs on the thread pool while the gate is held, so no other operation can
            // change the session meanwhile.
            var recognized = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // A null session means preparation fell back, so the stored failure becomes the
                // reason.
                if (session is null) { var unavailable = RunFallback(samples, preparationFailure); token.ThrowIfCancellationRequested(); return unavailable; }
                try { return Run(samples, hotwords, phoneticWords, token); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    token.ThrowIfCancellationRequested();
                    // Any non-cancellation error in the ORT path falls back to sherpa for this
                    // call, with the exception type name as the reason.
                    var result = RunFallback(samples, e.GetType().Name);
                    token.ThrowIfCancellationRequested(); return result;
                }
            }, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return recognized;
        }
        finally { gate.Release(); }
    }

    public async Task<RecognitionResult> RecognizeFallbackAsync(float[] samples, int sampleRate, CancellationToken cancellationToken = default)
    {
        EnsureAlive();
        if (sampleRate != 16000 || samples.Length == 0 || samples.Any(v => !float.IsFinite(v))) throw new ArgumentException("无效16k音频");
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token);
        var token = operation.Token;
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Always uses the sherpa recognizer, though it still prepares first so model validation
        // has happened.
        try { token.ThrowIfCancellationRequested(); EnsurePrepared(); var result = await Task.Run(() => { token.ThrowIfCancellationRequested(); var value = RunFallback(samples, "ExplicitFallback"); token.ThrowIfCancellationRequested(); return value; }, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); return result; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Hotwords and templates are ignored; the result carries empty word lists, zero timings except
    /// total elapsed, and the fallback flag set.
    /// </summary>
    RecognitionResult RunFallback(float[] samples, string reason)
    {
        EnsureFallback(); isFallback = true; fallbackReason = reason;
        var sw = Stopwatch.StartNew();
        InferenceStarting?.Invoke("sherpa");
        var text = fallback!.Recognize(samples);
        sw.Stop();
        return new RecognitionResult(TextPostProcessor.Process(text), text, [], [], 0, sw.Elapsed.TotalMilliseconds, 0, true) { FinalText = text, FallbackReason = reason };
    }

    (float[] Logits, int Frames, int Vocab) Infer(float[] features)
    {
        InferenceStarting?.Invoke("ort");
        // Frames are features.Length / 560; for example 5,600 floats become shape [1, 10, 560].
        // Language 0 and text_norm 14 match the lang_auto and with_itn values checked during
        // validation.
        var output = session!.Run(
        [
            NamedOnnxValue.CreateFromTensor("x", new DenseTensor<float>(features, [1, features.Length / 560, 560])),
            NamedOnnxValue.CreateFromTensor("x_length", new DenseTensor<int>(new[] { features.Length / 560 }, [1])),
            NamedOnnxValue.CreateFromTensor("language", new DenseTensor<int>(new[] { 0 }, [1])),
            NamedOnnxValue.CreateFromTensor("text_norm", new DenseTensor<int>(new[] { 14 }, [1]))
        ]);
        using (output)
        {
            var tensor = output.First().AsTensor<float>();
            if (tensor.Dimensions.Length != 3) throw new InvalidDataException("模型输出维度无效");
            // The logits are copied into a flat array before the output collection is disposed.
            return ([.. tensor], tensor.Dimensions[1], tensor.Dimensions[2]);
        }
    }

    RecognitionResult Run(float[] samples, IReadOnlyList<string> words, IReadOnlyList<string> phonetic, CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        var frames = KnfFbank.Compute(samples);
        if (frames.Length == 0) throw new ArgumentException("录音过短");
        var features = lfr!.Build(frames);
        // Timestamps before and after inference feed the timing fields of the result.
        var beforeInfer = sw.Elapsed.TotalMilliseconds;
        token.ThrowIfCancellationRequested();
        var logits = Infer(features);
        var afterInfer = sw.Elapsed.TotalMilliseconds;
        token.ThrowIfCancellationRequested();
        var normalized = HotwordAcceptance.NormalizeWords(words);
        var normalizedPhonetic = HotwordAcceptance.NormalizeWords(phonetic);
        // Rebuilds only when either normalized list changes, or when words exist but no graph was
        // built; while both lists stay empty, merger stays null, which is safe because it is only
        // used when graph is set.
        if (!normalized.SequenceEqual(cachedWords) || !normalizedPhonetic.SequenceEqual(cachedPhonetic) || graph is null && normalized.Length > 0)
        {
            cachedWords = normalized;
            cachedPhonetic = normalizedPhonetic;
            graph = normalized.Length == 0 ? null : new(normalized, tokenizer!.Tokens, 0.3);
            merger = new(normalized, normalizedPhonetic);
        }
        // The graph may be null, in which case only the plain decode passes are used.
        var decoder = new CTCDecoder(10, 6, 3, graph);
        var decodePasses = decoder.Decode(logits.Logits, logits.Frames, logits.Vocab, 4);
        var text = tokenizer!.Detokenize(decodePasses.Greedy);
        var final = text;
        string[] aligned = [];
        // Beam output is considered only with hotwords; the accepted beam text then goes through
        // the phonetic merger.
        if (graph is not null)
        {
            var beam = tokenizer.Detokenize(decodePasses.Beam);
            var acceptedBeam = HotwordAcceptance.AcceptBeam(text, beam, normalized);
            var merged = merger!.Merge(acceptedBeam.Text);
            final = merged.Text;
            aligned = [.. acceptedBeam.Words, .. merged.Words];
            // Words found by acceptance and by merging are combined, keeping the first of any
            // duplicates.
            aligned = [.. aligned.Distinct()];
        }
        var decodeMs = sw.Elapsed.TotalMilliseconds;
        // User pronunciation templates are calibration evidence, independent of
        // the rescoring graph.
        var calibrationTemplates = ActiveTemplates(normalized);
        var pronunciation = Array.Empty<string>();
        if (calibrationTemplates.Length > 0)
        {
            // Candidates come from the greedy path and per-frame emissions, not from the merged
            // text.
            var candidates = PronunciationMatcher.Candidates(decodePasses.Greedy, decodePasses.Emissions, tokenizer);
            (final, pronunciation) = PronunciationMatcher.Apply(text, final, candidates, frames, calibrationTemplates);
        }
        token.ThrowIfCancellationRequested();
        var calibrationMs = sw.Elapsed.TotalMilliseconds;
        // A successful ORT run clears any earlier fallback state.
        isFallback = false;
        fallbackReason = null;
        // Decode time is reported as time after inference up to the end of calibration;
        // CalibrationMs covers only the template step.
        return new RecognitionResult(TextPostProcessor.Process(final), text, aligned, pronunciation, beforeInfer, afterInfer, calibrationMs - afterInfer, false) { FinalText = final, CalibrationMs = calibrationMs - decodeMs };
    }

    PronunciationMatcher.Prepared[] ActiveTemplates(IReadOnlyList<string> words)
    {
        // The profile is reloaded only when its size or write time changes, or when it appears or
        // disappears.
        var info = new FileInfo(store.ProfilePath);
        var key = info.Exists ? (info.Length, info.LastWriteTimeUtc) : ((long, DateTime)?)null;
        if (key != profileKey)
        {
            templates = PronunciationMatcher.Prepare(store.Load().Examples);
            profileKey = key;
        }
        if (templates.Length == 0) return [];
        // Templates are kept only for words in the current hotword list, matched
        // case-insensitively.
        var visible = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
        return [.. templates.Where(e => visible.Contains(e.Canonical))];
    }

    public async Task<LocatedPronunciation> LocatePronunciationAsync(float[] samples, string heard, CancellationToken cancellationToken = default)
    {
        EnsureAlive();
        if (!PronunciationMatcher.Locatable(heard)) throw new ArgumentException("无法定位该写法");
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token); var token = operation.Token;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested(); EnsurePrepared();
            // Location needs frames and logits from the ORT path, so it refuses in fallback.
            if (session is null) throw new InvalidOperationException("fallback不支持发音定位");
            var result = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var frames = KnfFbank.Compute(samples);
                var logits = Infer(lfr!.Build(frames));
                token.ThrowIfCancellationRequested();
                // Decodes without a hotword graph so the heard spelling is found only if the model
                // produced it.
                var decoding = new CTCDecoder(10, 6, 3, null).Decode(logits.Logits, logits.Frames, logits.Vocab, 4);
                var matches = PronunciationMatcher.Candidates(decoding.Greedy, decoding.Emissions, tokenizer!).Where(c => c.Text.Equals(heard, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero or several matching spans both fail, so the clip is never ambiguous.
                if (matches.Length != 1) throw new InvalidDataException("录音里没有唯一匹配片段");
                var c = matches[0];
                var low = Math.Max(0, c.LowerFrame); var high = Math.Min(frames.Length, c.UpperFrame);
                // Frame bounds map to samples; for frames 10 to 20 the slice is samples 1,600 to
                // 3,440, cut to the recording length.
                var clipped = AcousticDtw.Features(frames, low, high); var start = low * 160; var end = Math.Min(samples.Length, high * 160 + 240);
                token.ThrowIfCancellationRequested();
                // Tags the spelling as all ideographs, all ASCII letters, or anything else.
                return new LocatedPronunciation(clipped, samples[start..end], heard.All(PronunciationMatcher.Ideograph) ? "cjk" : heard.All(char.IsAsciiLetter) ? "latin" : "mixed");
            }, token).ConfigureAwait(false);
            // If cancellation arrives after the work finished, the clip buffer is zeroed before
            // rethrowing.
            try { token.ThrowIfCancellationRequested(); return result; }
            catch { Array.Clear(result.Clip); throw; }
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        lock (disposalSync)
        {
            // Only the first call cancels, so waiting operations stop before the gate is awaited
            // below.
            if (Interlocked.Exchange(ref disposalRequested, 1) == 0) shutdown.Cancel();
            // Waits for any operation holding the gate so native objects are not freed in use.
            gate.Wait();
            try
            {
                // A second Dispose finds disposed set and returns after the gate is taken.
                if (disposed) return;
                disposed = true; prepared = false;
                try { ReleaseSession(); }
                finally
                {
                    fallback?.Dispose(); fallback = null;
                    // The shutdown source is disposed last, after both recognizers are released.
                    shutdown.Dispose();
                }
            }
            finally { gate.Release(); }
        }
    }
}

public static class RuntimeDiagnostics
{
    public static string OnnxRuntimeVersion
    {
        get
        {
            var apiBase = OrtGetApiBase();
            if (apiBase == nint.Zero) throw new InvalidOperationException("ORT API base为空");
            // OrtApiBase holds GetApi then GetVersionString, so the second pointer-sized slot is
            // the version function.
            var versionFunction = System.Runtime.InteropServices.Marshal.ReadIntPtr(apiBase, nint.Size);
            var getVersion = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<VersionDelegate>(versionFunction);
            // A null native string is reported as "unknown".
            return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(getVersion()) ?? "unknown";
        }
    }

    [System.Runtime.InteropServices.DllImport("onnxruntime", EntryPoint = "OrtGetApiBase", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    static extern nint OrtGetApiBase();

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate nint VersionDelegate();
}
