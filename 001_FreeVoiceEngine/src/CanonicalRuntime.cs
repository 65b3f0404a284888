/*
 * Builds an ONNX Runtime session for the SenseVoice model from a rewritten graph whose custom ops
 * come from a native kernel library, and records a hash for each artifact. Create checks the model
 * and token hashes, then loads the library and registers its ops. It lets ONNX Runtime write an
 * optimised model to a temp file, normalises and rewrites that file, opens the session, and runs
 * the caller's validation before setting Status. Dispose releases the session, the options and the
 * library handle in that order; each release is guarded so the later ones still run if an earlier
 * one throws.
 */
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
namespace FreeVoice.Engine;
public sealed record CanonicalRuntimeStatus(
    string ModelSha256, string TokensSha256, string OptimizedGraphSha256,
    string InitializerSha256, string CanonicalGraphSha256, string KernelSha256,
    int VectorMode, int FeatureContract)
{ public string OptimizerEnvelopeSha256 { get; init; } = OptimizedGraphSha256; }
internal sealed class CanonicalRuntimeUnavailable(string reason, Exception? inner = null) : Exception(reason, inner);
internal sealed class CanonicalRuntime : IDisposable
{
    internal InferenceSession? Session { get; private set; }
    /// <summary>
    /// pin is the handle from NativeLibrary.Load; it stays loaded for the session's lifetime and is
    /// freed last in Dispose.
    /// </summary>
    private SessionOptions? options; private nint pin;
    internal CanonicalRuntimeStatus? Status { get; private set; }
    /// <summary>
    /// Optional hook that receives "session-released", "options-released" and "pin-released" as
    /// Dispose frees each resource.
    /// </summary>
    internal static Action<string>? LifetimeObserved;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int IntegerExport();
    /// <summary>
    /// Looks up a named export in the loaded library and calls it as a parameterless cdecl function
    /// returning an int.
    /// </summary>
    private static int Export(nint library, string name) => Marshal.GetDelegateForFunctionPointer<IntegerExport>(
        NativeLibrary.GetExport(library, name))();
    /// <summary>
    /// Opens model.int8.onnx through the hash-pinned canonical graph: ONNX Runtime's optimizer
    /// output is normalised and rewritten to the FreeVoice ops, which the kernel library beside the
    /// app serves. Any failure releases what was acquired and leaves as CanonicalRuntimeUnavailable.
    /// </summary>
    internal static CanonicalRuntime Create(string modelDirectory, Action<InferenceSession> validate)
    {
        var runtime = new CanonicalRuntime();
        // step names the stage reported if Create fails; a GUID makes the temp path unique per
        // call, and the finally block deletes it whether Create succeeds or fails.
        string step = "model hash", optimized = Path.Combine(Path.GetTempPath(), $"freevoice-optimized-{Guid.NewGuid():N}.onnx");
        try
        {
            string model = Path.Combine(modelDirectory, "model.int8.onnx");
            string modelHash = CanonicalSenseVoiceModel.Digest(model), tokensHash = CanonicalSenseVoiceModel.Digest(Path.Combine(modelDirectory, "tokens.txt"));
            if (modelHash != CanonicalSenseVoiceModel.SourceHash || tokensHash != CanonicalSenseVoiceModel.TokensHash) throw new InvalidDataException("SenseVoice model or tokens hash mismatch");
            step = "kernel library";
            string library = Path.Combine(AppContext.BaseDirectory, LibraryFile);
            // The library is loaded explicitly as well as registered, because Export reads the
            // vector mode through this handle.
            runtime.pin = NativeLibrary.Load(library);
            runtime.options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 4, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
            runtime.options.RegisterCustomOpLibrary(library);
            step = "optimizer";
            // The throwaway session exists only to make the optimiser write
            // OptimizedModelFilePath; it opens the model without the custom-op options.
            using (var optimizer = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_EXTENDED, OptimizedModelFilePath = optimized, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR })
            using (new InferenceSession(model, optimizer)) { }
            byte[] envelope = File.ReadAllBytes(optimized);
            step = "normalisation";
            byte[] normalized = CanonicalSenseVoiceModel.NormalizeOptimizerEnvelope(envelope);
            byte[] canonical = CanonicalSenseVoiceModel.Rewrite(normalized);
            step = "session";
            runtime.Session = new InferenceSession(canonical, runtime.options);
            // Validation runs before Status is set; if it throws, the catch disposes the runtime
            // and wraps the error.
            validate(runtime.Session);
            runtime.Status = new(modelHash, tokensHash, CanonicalSenseVoiceModel.Digest(normalized), CanonicalSenseVoiceModel.Initializers(canonical),
                CanonicalSenseVoiceModel.Digest(canonical), CanonicalSenseVoiceModel.Digest(library), Export(runtime.pin, "freevoice_vector_mode"), KnfFbank.FeatureContract)
            { OptimizerEnvelopeSha256 = CanonicalSenseVoiceModel.Digest(envelope) };
            return runtime;
        }
        catch (Exception e)
        {
            // Dispose copes with a partly built runtime, since each resource is released only if
            // it is set.
            runtime.Dispose();
            throw new CanonicalRuntimeUnavailable($"canonical runtime unavailable ({step}): {e.Message}", e);
        }
        finally { File.Delete(optimized); }
    }
    /// <summary>
    /// Picks the kernel library's file name for the current OS.
    /// </summary>
    internal static string LibraryFile => OperatingSystem.IsWindows() ? "freevoice_ort_kernels.dll"
        : OperatingSystem.IsMacOS() ? "libfreevoice_ort_kernels.dylib" : "libfreevoice_ort_kernels.so";
    public void Dispose()
    {
        try { if (Session is not null) { Session.Dispose(); LifetimeObserved?.Invoke("session-released"); } }
        finally
        {
            // The session reference is cleared even if its Dispose threw, so a second Dispose does
            // not release it again.
            Session = null;
            try { if (options is not null) { options.Dispose(); LifetimeObserved?.Invoke("options-released"); } }
            finally { options = null; if (pin != nint.Zero) { NativeLibrary.Free(pin); pin = nint.Zero; LifetimeObserved?.Invoke("pin-released"); } }
        }
    }
}
