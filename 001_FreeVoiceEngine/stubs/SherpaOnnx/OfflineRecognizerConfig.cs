// Stand-in for the config types of the sherpa-onnx C# API (NuGet org.k2fsa.sherpa.onnx 1.13.8, not
// served here). The structs are marshalled to the native sherpa-onnx-c-api library, so each mirrors
// the C struct of sherpa-onnx 1.13.8 field by field (x64/arm64: recognizer 608 bytes, model 504).
// Only the members the engine sets carry names; the rest keep the layout and stay zero (NULL).
using System.Runtime.InteropServices;
namespace SherpaOnnx;

[StructLayout(LayoutKind.Sequential)] public struct FeatureConfig { public int SampleRate, FeatureDim; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineSenseVoiceModelConfig
{ [MarshalAs(UnmanagedType.LPStr)] public string Model; [MarshalAs(UnmanagedType.LPStr)] public string Language; public int UseInverseTextNormalization; }

// Layout-only members, named after the C structs; char* fields are plain pointers left NULL.
[StructLayout(LayoutKind.Sequential)] public struct OnePath { nint model; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineTransducerModelConfig { nint encoder, decoder, joiner; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineWhisperModelConfig { nint encoder, decoder, language, task; int tailPaddings, enableTokenTimestamps, enableSegmentTimestamps; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineMoonshineModelConfig { nint preprocessor, encoder, uncachedDecoder, cachedDecoder, mergedDecoder; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineFireRedAsrModelConfig { nint encoder, decoder; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineCanaryModelConfig { nint encoder, decoder, srcLang, tgtLang; int usePnc; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineFunAsrNanoModelConfig
{ nint encoderAdaptor, llm, embedding, tokenizer, systemPrompt, userPrompt; int maxNewTokens; float temperature, topP; int seed; nint language; int itn; nint hotwords; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineQwen3AsrModelConfig
{ nint convFrontend, encoder, decoder, tokenizer; int maxTotalLen, maxNewTokens; float temperature, topP; int seed; nint hotwords; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineCohereTranscribeModelConfig { nint encoder, decoder, language; int usePunct, useItn; }
[StructLayout(LayoutKind.Sequential)] public struct OfflineLMConfig { nint model; float scale; }
[StructLayout(LayoutKind.Sequential)] public struct HomophoneReplacerConfig { nint dictDir, lexicon, ruleFsts; }

[StructLayout(LayoutKind.Sequential)] public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer; public OnePath Paraformer, NeMoCtc; public OfflineWhisperModelConfig Whisper; public OnePath Tdnn;
    [MarshalAs(UnmanagedType.LPStr)] public string Tokens;
    public int NumThreads, Debug;
    [MarshalAs(UnmanagedType.LPStr)] public string Provider;
    nint modelType, modelingUnit, bpeVocab, teleSpeechCtc;
    public OfflineSenseVoiceModelConfig SenseVoice;
    public OfflineMoonshineModelConfig Moonshine; public OfflineFireRedAsrModelConfig FireRedAsr; public OnePath Dolphin, ZipformerCtc;
    public OfflineCanaryModelConfig Canary; public OnePath WenetCtc, Omnilingual, MedAsr; public OfflineFunAsrNanoModelConfig FunAsrNano;
    public OnePath FireRedAsrCtc; public OfflineQwen3AsrModelConfig Qwen3Asr; public OfflineCohereTranscribeModelConfig CohereTranscribe;
}

[StructLayout(LayoutKind.Sequential)] public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig; public OfflineModelConfig ModelConfig; public OfflineLMConfig LmConfig;
    [MarshalAs(UnmanagedType.LPStr)] public string DecodingMethod;
    int maxActivePaths; nint hotwordsFile; float hotwordsScore; nint ruleFsts, ruleFars; float blankPenalty;
    public HomophoneReplacerConfig Hr;
}
