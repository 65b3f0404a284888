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
    private SessionOptions? options; private nint pin;
    internal CanonicalRuntimeStatus? Status { get; private set; }
    internal static Action<string>? LifetimeObserved;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int IntegerExport();
    /// <summary>
    /// Calls a native export that takes no arguments and returns an int, using the cdecl
    /// convention.
    /// </summary>
    private static int Export(nint library, string name) => Marshal.GetDelegateForFunctionPointer<IntegerExport>(
        NativeLibrary.GetExport(library, name))();
    internal static string LibraryFile => OperatingSystem.IsWindows() ? "freevoice_ort_kernels.dll"
        : OperatingSystem.IsMacOS() ? "libfreevoice_ort_kernels.dylib" : "libfreevoice_ort_kernels.so";
    /// <summary>
    /// Releases in a fixed order: session, then options, then the library handle. Each step runs
    /// even if an earlier one throws, and each field is cleared so a repeated Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        try { if (Session is not null) { Session.Dispose(); LifetimeObserved?.Invoke("session-released"); } }
        finally
        {
            Session = null;
            try { if (options is not null) { options.Dispose(); LifetimeObserved?.Invoke("options-released"); } }
            finally { options = null; if (pin != nint.Zero) { NativeLibrary.Free(pin); pin = nint.Zero; LifetimeObserved?.Invoke("pin-released"); } }
        }
    }
}
