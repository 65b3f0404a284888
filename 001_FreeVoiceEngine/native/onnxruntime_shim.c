/* Linux only. The npm build of sherpa-onnx 1.13.8 links OrtGetApiBase@VERS_1.28.2 from
   libonnxruntime.so beside it ($ORIGIN), a version node only ONNX Runtime 1.28.2 defines. This
   file stands in as that libonnxruntime.so and forwards to the ONNX Runtime the process already
   holds (NuGet Microsoft.ML.OnnxRuntime, soname libonnxruntime.so.1, loaded by .NET before any
   sherpa call), so the primary path and the fallback share one runtime; its C API serves the
   older API version sherpa asks for. */
#include <dlfcn.h>
#include <stddef.h>

__attribute__((visibility("default"))) const void *OrtGetApiBase(void)
{
    void *ort = dlopen("libonnxruntime.so.1", RTLD_NOW | RTLD_NOLOAD);
    const void *(*get)(void) = ort ? (const void *(*)(void))dlsym(ort, "OrtGetApiBase") : NULL;
    return get ? get() : NULL;
}
