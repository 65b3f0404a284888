// The host's part of the engine on the command line: recognise a 16 kHz WAV file, and calibrate a
// word from a file or from three takes. --data names the folder of pronunciation-profile.json and
// glossary.json, as the app keeps them; without it the engine's default folder is used.
using FreeVoice.Engine;

var rest = args.ToList();
bool fallback = rest.Remove("--fallback");
int at = rest.IndexOf("--data");
string data = at >= 0 && at + 1 < rest.Count ? rest[at + 1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeVoice");
if (at >= 0) rest.RemoveRange(at, Math.Min(2, rest.Count - at));
string profile = Path.Combine(data, "pronunciation-profile.json"), glossary = Path.Combine(data, "glossary.json");
float[] Read(string file)
{
    var (samples, rate) = AudioData.ReadWav(file);
    return rate == 16000 ? samples : throw new InvalidDataException($"{file}: {rate} Hz, the engine needs 16000 Hz mono");
}
try
{
    switch (rest)
    {
        case ["recognize", var model, var wav, .. var typed]:
        {
            // As the app does: the enabled glossary entries are the hotwords (with any typed here),
            // the personal ones are also matched by sound, and the glossary corrects the text.
            var entries = new GlossaryStore(glossary).EntriesWithBuiltIns().Where(e => e.Enabled).ToArray();
            using var engine = new RecognitionEngine(model, profile);
            var samples = Read(wav);
            var r = fallback ? await engine.RecognizeFallbackAsync(samples, 16000)
                : await engine.RecognizeAsync(samples, 16000, [.. entries.Select(e => e.Canonical), .. typed], [.. entries.Where(e => e.Category == "personal").Select(e => e.Canonical)]);
            Console.WriteLine($"text: {LocalTextCorrection.Apply(r.Text, entries)}\ngreedy: {r.GreedyText}\ngained: {string.Join(", ", r.GainedHotwords)}\ncalibrated: {string.Join(", ", r.CalibratedWords)}");
            Console.WriteLine(r.UsedFallback ? $"fallback: {r.FallbackReason}" : "fallback: no");
            return 0;
        }
        case ["learn", var model, var wav, var heard, var word]:
        {
            using var engine = new RecognitionEngine(model, profile);
            var calibration = new CalibrationService(engine, new PronunciationStore(profile), new GlossaryStore(glossary));
            var prepared = await calibration.PrepareFileAsync(Read(wav), heard, word);
            calibration.Commit(prepared);
            Console.WriteLine($"learned {word} from \"{heard}\" ({prepared.Example.HeardForm}, {prepared.Example.Duration:0.00} s)");
            return Saved(word);
        }
        case ["calibrate", var model, var word, var wav1, var wav2, var wav3]:
        {
            using var engine = new RecognitionEngine(model, profile);
            var calibration = new CalibrationService(engine, new PronunciationStore(profile), new GlossaryStore(glossary));
            foreach (var wav in new[] { wav1, wav2, wav3 }) calibration.AddRecording(Read(wav), word);
            calibration.CommitThreeRecordings();
            Console.WriteLine($"calibrated {word} from 3 takes");
            return Saved(word);
        }
    }
    Console.Error.WriteLine("usage: recognize <model-dir> <wav> [hotwords...] [--fallback] | learn <model-dir> <wav> <heard> <word> | calibrate <model-dir> <word> <wav1> <wav2> <wav3>   [--data <dir>]");
    return 2;
}
catch (Exception e)
{
    Console.Error.WriteLine($"error: {e.Message}");
    return 1;
}

int Saved(string word)
{
    int templates = new PronunciationStore(profile).Load().Examples.Count(e => e.Canonical.Equals(word, StringComparison.OrdinalIgnoreCase));
    Console.WriteLine($"{profile}: {templates} template(s) of {word}; personal words: {string.Join(", ", new GlossaryStore(glossary).PersonalWords())}");
    return 0;
}
