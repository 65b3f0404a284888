/*
 * Wraps the sherpa-onnx offline recognizer through direct native calls. The constructor checks the
 * runtime version, marshals the managed config into unmanaged memory, and swaps three string
 * fields for UTF-8 copies. It then creates the recognizer, whose pointer RecognizerHandle owns
 * from then on. Recognize runs one waveform through a fresh stream on each call and returns its
 * text, and Dispose releases the recognizer through the handle.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SherpaOnnx;
namespace FreeVoice.Engine;
internal sealed class SherpaFallback : IDisposable {
    private readonly RecognizerHandle recognizer;
    const string Library = "sherpa-onnx-c-api";
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern nint SherpaOnnxCreateOfflineRecognizer(nint config);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern void SherpaOnnxDestroyOfflineRecognizer(nint recognizer);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern nint SherpaOnnxCreateOfflineStream(nint recognizer);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern void SherpaOnnxDestroyOfflineStream(nint stream);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern void SherpaOnnxAcceptWaveformOffline(nint stream, int sampleRate, float[] samples, int count);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern void SherpaOnnxDecodeOfflineStream(nint recognizer, nint stream);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern nint SherpaOnnxGetOfflineStreamResult(nint stream);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern void SherpaOnnxDestroyOfflineRecognizerResult(nint result);
    public SherpaFallback(OfflineRecognizerConfig config) {
        // Construction fails unless RuntimeDiagnostics.OnnxRuntimeVersion parses as a version of
        // at least 1.28.
        if(!Version.TryParse(RuntimeDiagnostics.OnnxRuntimeVersion,out var version) || version<new Version(1,28))throw new InvalidOperationException("sherpa 1.13.8需要ORT API28");
        var native=Marshal.AllocHGlobal(Marshal.SizeOf<OfflineRecognizerConfig>());
        // Each patch records the field offset, the pointer StructureToPtr wrote there, and the
        // UTF-8 copy that replaced it.
        var patches=new List<(int offset,IntPtr old,IntPtr value)>();
        // wrote lets the finally block skip DestroyStructure when StructureToPtr threw before
        // filling the buffer.
        var wrote=false;
        try{
            Marshal.StructureToPtr(config,native,false);wrote=true;
            var modelOffset=Marshal.OffsetOf<OfflineRecognizerConfig>(nameof(OfflineRecognizerConfig.ModelConfig)).ToInt32();
            var modelType=config.ModelConfig.GetType();
            // This offset is relative to the outer struct: ModelConfig's offset plus SenseVoice's
            // offset inside the model config type.
            var svOffset=modelOffset+Marshal.OffsetOf(modelType,nameof(OfflineModelConfig.SenseVoice)).ToInt32();
            void Patch(int offset,string value){
                var copied=Marshal.StringToCoTaskMemUTF8(value);
                patches.Add((offset,Marshal.ReadIntPtr(native,offset),copied));
                Marshal.WriteIntPtr(native,offset,copied);
            }
            var svType=config.ModelConfig.SenseVoice.GetType();
            Patch(modelOffset+Marshal.OffsetOf(modelType,nameof(OfflineModelConfig.Tokens)).ToInt32(),config.ModelConfig.Tokens);
            Patch(svOffset+Marshal.OffsetOf(svType,nameof(OfflineSenseVoiceModelConfig.Model)).ToInt32(),config.ModelConfig.SenseVoice.Model);
            Patch(svOffset+Marshal.OffsetOf(svType,nameof(OfflineSenseVoiceModelConfig.Language)).ToInt32(),config.ModelConfig.SenseVoice.Language);
            var handle=SherpaOnnxCreateOfflineRecognizer(native);
            if(handle==IntPtr.Zero)throw new InvalidDataException("sherpa无法加载模型");
            recognizer=new RecognizerHandle(handle);recognizer.Initialize();
        }finally{
            // The original pointers go back in before DestroyStructure, so it frees only what the
            // marshaller allocated, and each UTF-8 copy is freed once here. This also runs when
            // creation fails.
            foreach(var patch in patches){Marshal.WriteIntPtr(native,patch.offset,patch.old);Marshal.FreeCoTaskMem(patch.value);}
            if(wrote)Marshal.DestroyStructure<OfflineRecognizerConfig>(native);Marshal.FreeHGlobal(native);
        }
    }
    public string Recognize(float[] samples){
        var stream=SherpaOnnxCreateOfflineStream(recognizer.DangerousGetHandle());
        if(stream==IntPtr.Zero)throw new InvalidOperationException("sherpa无法创建stream");
        try{
            // The rate is passed as 16000, so the samples must already be at that rate.
            SherpaOnnxAcceptWaveformOffline(stream,16000,samples,samples.Length);
            SherpaOnnxDecodeOfflineStream(recognizer.DangerousGetHandle(),stream);
            var result=SherpaOnnxGetOfflineStreamResult(stream);
            if(result==IntPtr.Zero)throw new InvalidOperationException("sherpa无结果");
            // The text is read from the first pointer-sized field of the result, and a null
            // pointer becomes an empty string. The nested finally blocks destroy the result before
            // the stream.
            try{return Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(result))??"";}
            finally{SherpaOnnxDestroyOfflineRecognizerResult(result);}
        }finally{SherpaOnnxDestroyOfflineStream(stream);}
    }
    public void Dispose()=>recognizer.Dispose();
    sealed class RecognizerHandle:SafeHandleZeroOrMinusOneIsInvalid {
        /// <summary>
        /// The pointer waits in pendingHandle until Initialize adopts it. ReleaseHandle destroys
        /// the native recognizer when the handle is disposed.
        /// </summary>
        private IntPtr pendingHandle;public RecognizerHandle(IntPtr pointer):base(true){pendingHandle=pointer;}public RecognizerHandle():this(IntPtr.Zero){}protected override bool ReleaseHandle(){SherpaOnnxDestroyOfflineRecognizer(handle);return true;}
public void Initialize()=>SetHandle(pendingHandle);}
}
