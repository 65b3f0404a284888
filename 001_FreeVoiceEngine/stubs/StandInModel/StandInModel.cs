// Stand-in for the real SenseVoice model (model.int8.onnx + tokens.txt), which cannot be downloaded
// here. It keeps the real model's contract (inputs x/x_length/language/text_norm, one `logits`
// output with 4 marker frames first, the metadata RecognitionEngine and sherpa-onnx 1.13.8 read)
// but "hears" only where energy rises in one of four band groups: below 600 Hz "hello",
// 600-1500 Hz "serve" (with "server" a close second, so the hotword can win in the beam),
// 1500-4500 Hz "world", above 4500 Hz "你好". Like a real CTC model it emits a word once, at its
// onset, and blank elsewhere, so a tone, a pause and a tone read as two words.
using System.Globalization;
using Google.Protobuf;
using Onnx;

namespace FreeVoice.StandIn;

public static class StandInModel
{
    public static readonly string[] Tokens = ["<unk>", "<|en|>", "<|NEUTRAL|>", "<|Speech|>", "<|withitn|>", "▁hello", "▁serve", "▁server", "▁world", "你好"];
    // Upper band edges in Hz of the four groups and the token each group emits; "server" (7) trails
    // "serve" (6) by 0.4 nats.
    static readonly (double UpTo, int Token)[] Groups = [(600, 5), (1500, 6), (4500, 8), (double.MaxValue, 9)];
    // One mean and scale for every column keeps the per-group maximum of the normalized features the
    // maximum of the log-mel values: log-mel = x / Scale + Mean.
    const float Mean = 10, Scale = 0.2f;
    // A group's word is heard where its loudest mel band rises above e^14 (log-mel of samples*32768):
    // a 300 Hz tone of amplitude 0.05 reaches 19.7, its leakage into other groups stays 10 lower,
    // 16-bit dither is near 7 and digital silence ln(FLT_EPSILON) = -15.9.
    const float Threshold = 14;

    public static void Write(string directory, IReadOnlyDictionary<string, string>? metadata = null)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllLines(Path.Combine(directory, "tokens.txt"), Tokens.Select((t, i) => $"{t} {i}"));
        int v = Tokens.Length;
        var graph = new GraphProto { Name = "stand_in_sense_voice" };
        graph.Input.Add(Value("x", TensorProto.Types.DataType.Float, "N", "T", 560));
        foreach (var name in new[] { "x_length", "language", "text_norm" }) graph.Input.Add(Value(name, TensorProto.Types.DataType.Int32, "N"));
        graph.Output.Add(Value("logits", TensorProto.Types.DataType.Float, "N", "T4", v));
        // [N,T,560] -> [N,T,7,80]: the 7 stacked fbank frames of each LFR frame, then per group the
        // loudest band of each frame -> [N,T,7,G].
        Node(graph, "Reshape", ["x", Ints(graph, "frames7", 0, 0, 7, 80)], "stacked");
        var bands = Enumerable.Range(0, 80).Select(CentreHz).ToArray();
        var maxima = new List<string>();
        for (int g = 0, lo = 0; g < Groups.Length; g++)
        {
            int hi = lo; while (hi < 80 && bands[hi] < Groups[g].UpTo) hi++;
            Node(graph, "Slice", ["stacked", Ints(graph, $"g{g}lo", lo), Ints(graph, $"g{g}hi", hi), Ints(graph, $"g{g}axis", 3)], $"g{g}");
            Node(graph, "ReduceMax", [$"g{g}"], $"max{g}", Attr("axes", 3), Attr("keepdims", 1));
            maxima.Add($"max{g}"); lo = hi;
        }
        Node(graph, "Concat", [.. maxima], "loudest", Attr("axis", 3));
        // A group is loud in a frame when its loudest band passes e^14 and comes within 5 (22 dB) of
        // the loudest group, so a tone's leakage into the next group stays quiet; it is loud in an
        // LFR frame when loud in both the centre and the newest frame, which lie too far apart for
        // one click (such as a tone cut off mid-window) to reach both. "Before" is the previous LFR
        // frame (quiet before the first), so a word is heard at its onset only, even at the very
        // start of a recording.
        graph.Initializer.Add(Floats("level", [(Threshold - Mean) * Scale]));
        graph.Initializer.Add(Floats("margin", [5 * Scale]));
        Node(graph, "Gather", ["loudest", Ints(graph, "late", 3, 6)], "now", Attr("axis", 2));
        Node(graph, "ReduceMax", ["now"], "peak", Attr("axes", 3), Attr("keepdims", 1));
        Node(graph, "Sub", ["peak", "margin"], "near");
        Node(graph, "Max", ["near", "level"], "floor");
        Node(graph, "Sub", ["now", "floor"], "over");
        Node(graph, "ReduceMin", ["over"], "above", Attr("axes", 2), Attr("keepdims", 0));
        graph.Initializer.Add(Floats("quiet", [(-16 - Mean) * Scale]));
        Node(graph, "Pad", ["above", Ints(graph, "shift", 0, 1, 0, 0, 0, 0), "quiet"], "padded");
        Node(graph, "Slice", ["padded", Ints(graph, "first", 0), Ints(graph, "last", -1), Ints(graph, "time", 1)], "previous");
        Node(graph, "Neg", ["previous"], "below");
        Node(graph, "Min", ["above", "below"], "rise");
        // Audio logits: blank 0, a group's word 4 * its rise in log-mel units (positive only at an
        // onset), markers never.
        var weight = new float[Groups.Length * v]; var bias = new float[v];
        for (int t = 1; t <= 4; t++) bias[t] = -30;
        for (int g = 0; g < Groups.Length; g++)
            foreach (var (token, offset) in Groups[g].Token == 6 ? new[] { (6, 0f), (7, -0.4f) } : [(Groups[g].Token, 0f)])
            { weight[g * v + token] = 4 / Scale; bias[token] = offset; }
        graph.Initializer.Add(Floats("weight", weight, Groups.Length, v));
        graph.Initializer.Add(Floats("bias", bias, v));
        Node(graph, "MatMul", ["rise", "weight"], "scores");
        Node(graph, "Add", ["scores", "bias"], "audio");
        // The real model's 4 query frames: language, emotion, event and ITN markers, one each.
        var markers = new float[4 * v];
        for (int f = 0; f < 4; f++) for (int t = 0; t < v; t++) markers[f * v + t] = t == f + 1 ? 0 : -30;
        graph.Initializer.Add(Floats("markers", markers, 1, 4, v));
        Node(graph, "Concat", ["markers", "audio"], "frames", Attr("axis", 1));
        Node(graph, "LogSoftmax", ["frames"], "logits", Attr("axis", -1));
        var model = new ModelProto { IrVersion = 7, ProducerName = "FreeVoice stand-in", Graph = graph };
        model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 13 });
        var meta = new Dictionary<string, string>
        {
            ["model_type"] = "sense_voice_ctc", ["version"] = "2", ["normalize_samples"] = "0", ["vocab_size"] = $"{v}",
            ["lang_auto"] = "0", ["lang_zh"] = "3", ["lang_en"] = "4", ["lang_yue"] = "7", ["lang_ja"] = "11", ["lang_ko"] = "12",
            ["lang_nospeech"] = "13", ["with_itn"] = "14", ["without_itn"] = "15", ["lfr_window_size"] = "7", ["lfr_window_shift"] = "6",
            ["neg_mean"] = string.Join(',', Enumerable.Repeat((-Mean).ToString(CultureInfo.InvariantCulture), 560)),
            ["inv_stddev"] = string.Join(',', Enumerable.Repeat(Scale.ToString(CultureInfo.InvariantCulture), 560)),
            ["comment"] = "FreeVoice stand-in for SenseVoice; not a speech model",
        };
        foreach (var (key, value) in metadata ?? new Dictionary<string, string>()) meta[key] = value;
        foreach (var (key, value) in meta) model.MetadataProps.Add(new StringStringEntryProto { Key = key, Value = value });
        File.WriteAllBytes(Path.Combine(directory, "model.int8.onnx"), model.ToByteArray());
    }

    // Centre of mel band j as freevoice_fbank80 lays them out: 80 triangles evenly spaced in
    // mel(f) = 1127 ln(1 + f/700) between 20 Hz and 8000 Hz.
    static double CentreHz(int j)
    {
        static double Mel(double f) => 1127 * Math.Log(1 + f / 700);
        double low = Mel(20), delta = (Mel(8000) - low) / 81;
        return 700 * (Math.Exp((low + (j + 1) * delta) / 1127) - 1);
    }

    static ValueInfoProto Value(string name, TensorProto.Types.DataType type, params object[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims) shape.Dim.Add(d is int n ? new TensorShapeProto.Types.Dimension { DimValue = n } : new TensorShapeProto.Types.Dimension { DimParam = (string)d });
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)type, Shape = shape } } };
    }

    static void Node(GraphProto graph, string op, string[] inputs, string output, params AttributeProto[] attributes)
    {
        var node = new NodeProto { OpType = op, Name = output };
        node.Input.AddRange(inputs); node.Output.Add(output); node.Attribute.AddRange(attributes);
        graph.Node.Add(node);
    }

    static AttributeProto Attr(string name, int value) => name == "axes"
        ? new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { value } }
        : new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    static string Ints(GraphProto graph, string name, params long[] values)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64, Dims = { values.Length } };
        tensor.Int64Data.AddRange(values); graph.Initializer.Add(tensor);
        return name;
    }

    static TensorProto Floats(string name, float[] values, params long[] dims)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        tensor.Dims.AddRange(dims); tensor.FloatData.AddRange(values);
        return tensor;
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: StandInModel <model-dir>"); return 2; }
        Write(args[0]);
        Console.WriteLine($"wrote {Path.Combine(args[0], "model.int8.onnx")} and tokens.txt ({Tokens.Length} tokens)");
        return 0;
    }
}
