/* FreeVoice's own features: the 80-bin log-mel filterbank SenseVoice was trained on (kaldi-style,
   as sherpa-onnx computes it through kaldi-native-fbank, so the primary path and the sherpa
   fallback see the same input) and the top-k selection the CTC beam search expands. */
#include <float.h>
#include <math.h>
#include <stdint.h>
#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define FRAME 400
#define SHIFT 160
#define FFT 512
#define BINS 80
#define PI 3.14159265358979323846

/* Names this recipe: 80 bins, 400-sample frames, 160-sample shift. */
EXPORT int freevoice_feature_contract(void) { return 80400160; }

static double mel(double hz) { return 1127.0 * log(1.0 + hz / 700.0); }

/* In-place radix-2 complex FFT of FFT points. */
static void fft(double *re, double *im)
{
    for (int i = 1, j = 0; i < FFT; i++) {
        int bit = FFT >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j |= bit;
        if (i < j) { double t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
    }
    for (int len = 2; len <= FFT; len <<= 1) {
        double a = -2 * PI / len;
        for (int i = 0; i < FFT; i += len)
            for (int k = 0; k < len / 2; k++) {
                double wr = cos(a * k), wi = sin(a * k);
                double *ur = re + i + k, *ui = im + i + k, *vr = re + i + k + len / 2, *vi = im + i + k + len / 2;
                double xr = *vr * wr - *vi * wi, xi = *vr * wi + *vi * wr;
                *vr = *ur - xr; *vi = *ui - xi; *ur += xr; *ui += xi;
            }
    }
}

/* Samples in [-1,1] are scaled to 16-bit range first, as the model's normalize_samples=0 asks.
   Frames follow snip_edges: 1 + (count-400)/160 of them, none below 400 samples. */
EXPORT int64_t freevoice_fbank80(const float *samples, int64_t count, float *out, int64_t capacity)
{
    if (!samples || !out || count < 0 || capacity < 0) return -1;
    int64_t frames = count < FRAME ? 0 : 1 + (count - FRAME) / SHIFT;
    if (frames > capacity) frames = capacity;
    double window[FRAME], melOf[FFT / 2], low = mel(20), delta = (mel(8000) - low) / (BINS + 1);
    for (int i = 0; i < FRAME; i++) window[i] = 0.54 - 0.46 * cos(2 * PI * i / (FRAME - 1));
    for (int i = 0; i < FFT / 2; i++) melOf[i] = mel(16000.0 / FFT * i);
    for (int64_t f = 0; f < frames; f++) {
        double re[FFT] = {0}, im[FFT] = {0}, mean = 0;
        for (int i = 0; i < FRAME; i++) mean += re[i] = samples[f * SHIFT + i] * 32768.0;
        mean /= FRAME;
        for (int i = 0; i < FRAME; i++) re[i] -= mean;
        for (int i = FRAME - 1; i > 0; i--) re[i] -= 0.97 * re[i - 1];
        re[0] -= 0.97 * re[0];
        for (int i = 0; i < FRAME; i++) re[i] *= window[i];
        fft(re, im);
        double power[FFT / 2];
        for (int i = 0; i < FFT / 2; i++) power[i] = re[i] * re[i] + im[i] * im[i];
        for (int b = 0; b < BINS; b++) {
            /* Triangles evenly spaced in mel between 20 and 8000 Hz, as kaldi's MelBanks. */
            double left = low + b * delta, center = left + delta, right = center + delta, e = 0;
            for (int i = 0; i < FFT / 2; i++)
                if (melOf[i] > left && melOf[i] < right) e += power[i] * (melOf[i] <= center ? (melOf[i] - left) / delta : (right - melOf[i]) / delta);
            out[f * BINS + b] = logf(fmaxf((float)e, FLT_EPSILON));
        }
    }
    return frames;
}

/* Best first; a value must beat, not tie, those ahead of it, so equal values keep the lower id
   first as CTCDecoder.Argmax does. */
EXPORT int freevoice_topk(const float *row, int count, int k, int *ids)
{
    if (!row || !ids || count < 0 || k < 0) return -1;
    int n = 0;
    if (k > count) k = count;
    for (int i = 0; i < count; i++) {
        if (n == k && (k == 0 || !(row[i] > row[ids[n - 1]]))) continue;
        int p = n < k ? n++ : n - 1;
        for (; p > 0 && row[i] > row[ids[p - 1]]; p--) ids[p] = ids[p - 1];
        ids[p] = i;
    }
    return n;
}
