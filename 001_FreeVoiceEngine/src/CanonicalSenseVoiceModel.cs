/*
 * Checks a serialized ONNX model against fixed SHA-256 digests and rebuilds it byte for byte. A
 * small protobuf reader (Varint, Fields) splits a byte range into top-level fields and records
 * each field's tag, payload and end offsets. Writers then emit each field again, either by copying
 * its raw bytes or by writing a new length-delimited header. NormalizeOptimizerEnvelope renames
 * aliased initializers and puts initializers, node attributes, opset imports and metadata into the
 * order given by an embedded, hash-checked JSON recipe. Rewrite accepts only that normalized
 * model; it moves three operator types to a custom domain and appends an opset import and
 * provenance metadata.
 */
namespace FreeVoice.Engine;

using System.Security.Cryptography;
using System.Text;

internal static class CanonicalSenseVoiceModel
{
    /// <summary>
    /// Uppercase hex SHA-256 values compared with plain ordinal string equality against Digest and
    /// Initializers output; they must stay uppercase because Convert.ToHexString emits uppercase.
    /// </summary>
    internal const string SourceHash = "C71F0CE00BEC95B07744E116345E33D8CBBE08CEF896382CF907BF4B51A2CD51";
    internal const string TokensHash = "F449EB28DC567533D7FA59BE34E2ABCA8784F771850C78A47FB731A31429A1DC";
    internal const string OptimizedHash = "A6FCB04C1740C7814DF13A987E754F20ACCCF2AA193999D673316EF847D3CB92";
    internal const string InitializerHash = "7444BFD2EC86A4C66A68A9BA74F745E9225FE6D06565C1B37E7D2CB5C3A98A3A";
    internal const string CanonicalHash = "81E965A62F949B1ED2ACCAF26F291A0C03BB7BDB0060086EE52F923D3729815D";
    internal const string RecipeHash = "9F99F56E7481814E7FBCC5722192E6BB67BDDAB1AA5F54BFAC05784C8A302DBD";
    /// <summary>
    /// Streams the file through SHA-256 so the whole file is not read into memory first.
    /// </summary>
    internal static string Digest(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    internal static string Digest(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// Start is the tag's offset, so Raw copies the whole field with its tag. Content is where the
    /// payload begins: after the length prefix for wire type 2, right after the tag otherwise. End
    /// is one past the last byte.
    /// </summary>
    private readonly record struct Field(int Number, int Wire, int Start, int Content, int End);
    /// <summary>
    /// Reads a base-128 little-endian varint and advances position past it. For example, 0xAC 0x02
    /// gives 0x2C | (0x02 &lt;&lt; 7) = 300. The tenth byte (shift 63) has one usable bit, so it
    /// may only be 0 or 1; running out of bytes or needing more than ten throws.
    /// </summary>
    private static ulong Varint(byte[] data, ref int position, int end)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64 && position < end; shift += 7)
        {
            byte current = data[position++];
            if (shift == 63 && current > 1) throw new InvalidDataException("ONNX varint overflow");
            value |= (ulong)(current & 0x7F) << shift;
            if (current < 0x80) return value;
        }
        throw new InvalidDataException("ONNX varint invalid");
    }
    /// <summary>
    /// Parses one nesting level only; a nested message is read by calling again with a field's
    /// Content and End. Wire types 1 and 5 are skipped as 8 and 4 bytes. A tag byte 0x3A decodes as
    /// field 7, wire 2. The checked casts make lengths above int.MaxValue throw instead of going
    /// negative.
    /// </summary>
    private static List<Field> Fields(byte[] data, int start, int end)
    {
        var fields = new List<Field>();
        int p = start;
        while (p < end)
        {
            int begin = p;
            ulong tag = Varint(data, ref p, end);
            // The low three bits of the tag are the wire type and the rest is the field number.
            // Only wire types 0, 1, 2 and 5 are accepted, so group encodings throw.
            int number = checked((int)(tag >> 3)), wire = (int)(tag & 7);
            int contentPosition = p;
            switch (wire)
            {
                case 0:
                    Varint(data, ref p, end);
                    break;
                case 1:
                    p = checked(p + 8);
                    break;
                case 5:
                    p = checked(p + 4);
                    break;
                case 2:
                    int length = checked((int)Varint(data, ref p, end));
                    contentPosition = p;
                    p = checked(p + length);
                    break;
                default:
                    throw new InvalidDataException("ONNX wire invalid");
            }
            // Field number 0 is not valid in protobuf, and p past end means a field runs over its
            // enclosing range.
            if (number == 0 || p > end) throw new InvalidDataException("ONNX field out of bounds");
            fields.Add(new(number, wire, begin, contentPosition, p));
        }
        return fields;
    }
    /// <summary>
    /// Inverse of Varint: seven bits per byte, low bits first, with 0x80 set on every byte except
    /// the last. For example, 300 is written as 0xAC 0x02.
    /// </summary>
    private static void WriteVarint(Stream output, ulong value)
    {
        while (value >= 0x80)
        {
            output.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        output.WriteByte((byte)value);
    }
    /// <summary>
    /// Writes a wire-type-2 tag and a length; the caller must write exactly that many bytes next.
    /// For example, field 7 gets tag byte 0x3A.
    /// </summary>
    private static void Header(Stream output, int number, int length)
    {
        WriteVarint(output, (ulong)((number << 3) | 2));
        WriteVarint(output, (ulong)length);
    }
    private static void Text(Stream output, int number, string value)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(value);
        Header(output, number, utf8.Length);
        output.Write(utf8);
    }
    /// <summary>
    /// Copies tag, any length prefix and payload, so an untouched field is reproduced exactly.
    /// </summary>
    private static void Raw(Stream output, byte[] data, Field field) => output.Write(data, field.Start, field.End - field.Start);
    /// <summary>
    /// Field 7 at the root is the graph and field 5 inside it is an initializer tensor. Each
    /// initializer's raw bytes, tags included, go into one running hash, so both the contents and
    /// the order of the initializers change the digest. The model must have exactly one graph field
    /// and exactly 1500 initializers.
    /// </summary>
    internal static string Initializers(byte[] data)
    {
        var graph = Fields(data, 0, data.Length).Where(f => f.Number == 7 && f.Wire == 2).ToArray();
        if (graph.Length != 1) throw new InvalidDataException("ONNX graph count");
        int count = 0;
        using var aggregate = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var tensor in Fields(data, graph[0].Content, graph[0].End).Where(f => f.Number == 5))
        {
            aggregate.AppendData(data.AsSpan(tensor.Start, tensor.End - tensor.Start));
            count++;
        }
        if (count != 1500) throw new InvalidDataException("SenseVoice initializer count");
        return Convert.ToHexString(aggregate.GetHashAndReset());
    }
    /// <summary>
    /// Only length-delimited fields can hold strings, so any other wire type is rejected.
    /// </summary>
    private static string TextValue(byte[] source, Field field)
    {
        if (field.Wire != 2) throw new InvalidDataException("optimizer string wire");
        return Encoding.UTF8.GetString(source, field.Content, field.End - field.Content);
    }
    /// <summary>
    /// Returns the one string subfield with the given number. Duplicates throw. Absence also
    /// throws, unless optional is set, in which case it returns an empty string.
    /// </summary>
    private static string Name(byte[] source, Field field, int number, bool optional = false)
    {
        var values = Fields(source, field.Content, field.End).Where(p => p.Number == number).ToArray();
        if (optional && values.Length == 0) return "";
        if (values.Length != 1) throw new InvalidDataException("optimizer name count");
        return TextValue(source, values[0]);
    }
    /// <summary>
    /// Input that already has the optimized digest is returned as the same array without parsing.
    /// </summary>
    internal static byte[] NormalizeOptimizerEnvelope(byte[] source)
    {
        if (Digest(source) == OptimizedHash) return source;
        var recipe = Recipe.Value;
        var roots = Fields(source, 0, source.Length);
        var graph = roots.Single(f => f.Number == 7 && f.Wire == 2);
        var graphFields = Fields(source, graph.Content, graph.End);
        // Initializers are keyed by their name subfield (8). ToDictionary throws on duplicate
        // names, and the count must equal the recipe's.
        var incoming = graphFields.Where(p => p.Number == 5).ToDictionary(p => Name(source, p, 8));
        if (incoming.Count != recipe.Initializers.Length) throw new InvalidDataException("optimizer initializer count");
        var expectedByName = recipe.Initializers.ToDictionary(p => p.Name);
        // Recipe entries whose names the input lacks can only be matched by value digest. Two such
        // entries with the same digest make ToDictionary throw.
        var byValue = recipe.Initializers.Where(p => !incoming.ContainsKey(p.Name)).ToDictionary(p => p.ValueSha256, StringComparer.OrdinalIgnoreCase);
        var aliases = new Dictionary<string, string>();
        var rewrittenInitializers = new Dictionary<string, byte[]>();
        foreach (var (originalName, field) in incoming)
        {
            var fields = Fields(source, field.Content, field.End);
            using var valueHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The name field is left out of the digest, so a tensor under a different name can
            // still be matched by content. The remaining fields are hashed in their stored order.
            foreach (var value in fields.Where(p => p.Number != 8)) valueHash.AppendData(source.AsSpan(value.Start, value.End - value.Start));
            string digest = Convert.ToHexString(valueHash.GetHashAndReset());
            if (expectedByName.TryGetValue(originalName, out var expected))
            {
                if (!digest.Equals(expected.ValueSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("optimizer initializer value mismatch");
                continue;
            }
            // The ContainsValue check keeps aliasing one-to-one: two input tensors with the same
            // content cannot both claim the same recipe name.
            if (!byValue.TryGetValue(digest, out var alias) || aliases.ContainsValue(alias.Name)) throw new InvalidDataException("optimizer constant alias mismatch");
            aliases.Add(originalName, alias.Name);
            using var rewritten = new MemoryStream();
            foreach (var value in fields)
            {
                // Only the name is replaced, and at its original position among the fields; all
                // other fields are copied unchanged.
                if (value.Number == 8) Text(rewritten, 8, alias.Name);
                else Raw(rewritten, source, value);
            }
            using var payload = new MemoryStream();
            // The tensor is wrapped in its own field-5 header here so the graph loop can splice
            // the bytes in directly.
            Header(payload, 5, checked((int)rewritten.Length));
            rewritten.Position = 0;
            rewritten.CopyTo(payload);
            rewrittenInitializers.Add(alias.Name, payload.ToArray());
        }
        // Together with the earlier count check, this means every input initializer is either
        // matched by name or aliased, and every recipe name ends up present.
        if (aliases.Count != byValue.Count) throw new InvalidDataException("optimizer alias count");
        using var graphStream = new MemoryStream(graph.End - graph.Content + 4096);
        int currentInitializer = 0;
        foreach (var value in graphFields)
        {
            if (value.Number == 5)
            {
                // The k-th initializer slot receives the k-th recipe name, not the tensor that was
                // stored there. If the input held B then A and the recipe lists A, B, the output
                // writes A then B.
                string orderName = recipe.Initializers[currentInitializer++].Name;
                if (rewrittenInitializers.TryGetValue(orderName, out var replacement)) graphStream.Write(replacement);
                else Raw(graphStream, source, incoming[orderName]);
            }
            else if (value.Number != 1) Raw(graphStream, source, value);
            else
            {
                // Field 1 of the graph is a node. It is always rebuilt because its inputs or
                // attribute order may change.
                var fields = Fields(source, value.Content, value.End);
                string op = Name(source, value, 4);
                Field[]? attributes = null;
                int nextAttribute = 0;
                // Attributes (field 5, keyed by name subfield 1) are reordered only for op types
                // listed in the recipe. The count must match exactly, and a listed name that is
                // missing throws KeyNotFoundException.
                if (recipe.Attributes.TryGetValue(op, out var order))
                {
                    var byName = fields.Where(p => p.Number == 5).ToDictionary(p => Name(source, p, 1));
                    if (byName.Count != order.Length) throw new InvalidDataException("optimizer attribute count");
                    attributes = order.Select(name => byName[name]).ToArray();
                }
                using var rewritten = new MemoryStream();
                foreach (var item in fields)
                    if (item.Number == 1 && aliases.TryGetValue(TextValue(source, item), out var renamed)) Text(rewritten, 1, renamed);
                    else if (item.Number == 5 && attributes != null) Raw(rewritten, source, attributes[nextAttribute++]);
                    else Raw(rewritten, source, item);
                // The node gets a fresh header because renaming can change its length.
                Header(graphStream, 1, checked((int)rewritten.Length));
                rewritten.Position = 0;
                rewritten.CopyTo(graphStream);
            }
        }
        // Opset imports are keyed by domain, and a missing domain maps to an empty string.
        // Duplicate domains throw.
        var opsetImports = roots.Where(p => p.Number == 8).ToDictionary(p => Name(source, p, 1, true));
        // A freevoice.diag import may appear only as domain plus version 1000 in a single varint.
        // It is left out of the output below.
        if (opsetImports.Remove("freevoice.diag", out var diagImport))
        {
            var diagFields = Fields(source, diagImport.Content, diagImport.End);
            if (diagFields.Count != 2 || diagFields[1].Number != 2 || diagFields[1].Wire != 0)
                throw new InvalidDataException("optimizer redundant import");
            int versionPosition = diagFields[1].Content;
            if (Varint(source, ref versionPosition, diagFields[1].End) != 1000UL || versionPosition != diagFields[1].End)
                throw new InvalidDataException("optimizer redundant import version");
        }
        // Metadata entries are keyed by their key subfield (1) and must match the recipe's count.
        var metadata = roots.Where(p => p.Number == 14).ToDictionary(p => Name(source, p, 1));
        if (opsetImports.Count != recipe.Opsets.Length || metadata.Count != recipe.Metadata.Length) throw new InvalidDataException("optimizer envelope field count");
        using var output = new MemoryStream(source.Length + 4096);
        int nextOpset = 0, nextMetadata = 0;
        // Root fields keep their positions: the graph is replaced by the rebuilt one, and opset
        // and metadata slots are refilled in recipe order.
        foreach (var value in roots)
        {
            if (value.Number == 7)
            {
                Header(output, 7, checked((int)graphStream.Length));
                graphStream.Position = 0;
                graphStream.CopyTo(output);
            }
            else if (value.Number == 8)
            {
                // The diag import's slot is skipped without advancing nextOpset, so the remaining
                // slots line up with recipe.Opsets.
                if (Name(source, value, 1, true) != "freevoice.diag") Raw(output, source, opsetImports[recipe.Opsets[nextOpset++]]);
            }
            else if (value.Number == 14) Raw(output, source, metadata[recipe.Metadata[nextMetadata++]]);
            else Raw(output, source, value);
        }
        byte[] normalized = output.ToArray();
        // The buffer is cleared before throwing so a mismatched result is not left in memory.
        if (Digest(normalized) != OptimizedHash || Initializers(normalized) != InitializerHash)
        {
            Array.Clear(normalized);
            throw new InvalidDataException("SenseVoice optimizer envelope mismatch");
        }
        return normalized;
    }
    /// <summary>
    /// Accepts only the normalized model, so NormalizeOptimizerEnvelope must run first on optimizer
    /// output.
    /// </summary>
    internal static byte[] Rewrite(byte[] source)
    {
        if (Digest(source) != OptimizedHash || Initializers(source) != InitializerHash) throw new InvalidDataException("SenseVoice optimized graph mismatch");
        var roots = Fields(source, 0, source.Length);
        var graph = roots.Single(f => f.Number == 7);
        var graphFields = Fields(source, graph.Content, graph.End);
        var replacements = new Dictionary<int, byte[]>();
        var counts = new Dictionary<string, int>();
        int extra = 0;
        foreach (var node in graphFields.Where(f => f.Number == 1))
        {
            var nodeFields = Fields(source, node.Content, node.End);
            // Single throws if a node has no op_type or has more than one.
            var op = nodeFields.Single(f => f.Number == 4);
            string name = Encoding.UTF8.GetString(source, op.Content, op.End - op.Content);
            // Only these three op types change; every other node is copied raw through the default
            // path.
            string? renamed = name switch { "LayerNormalization" => "FreeVoiceNorm", "Conv" => "FreeVoiceConv", "Softmax" => "FreeVoiceSoftmax", _ => null };
            if (renamed is null) continue;
            using var modified = new MemoryStream();
            foreach (var value in nodeFields)
                if (value.Number == 4) Text(modified, 4, renamed);
                else if (value.Number != 7) Raw(modified, source, value);
            // The node's existing domain field (7) is dropped and freevoice.diag is appended as
            // the last field.
            Text(modified, 7, "freevoice.diag");
            using var payload = new MemoryStream();
            Header(payload, 1, checked((int)modified.Length));
            modified.Position = 0;
            modified.CopyTo(payload);
            var bytes = payload.ToArray();
            // Keyed by the node's start offset, which is unique per field within the graph.
            replacements[node.Start] = bytes;
            // `extra` is the net size change of the graph payload. The graph header below uses it
            // to write its new length without buffering the graph first. For example, a node
            // growing from 40 to 62 bytes adds 22.
            extra = checked(extra + bytes.Length - (node.End - node.Start));
            counts[name] = counts.GetValueOrDefault(name) + 1;
        }
        // The exact counts are 142, 70 and 70, so a model with any other mix of these operators is
        // rejected.
        if (counts.GetValueOrDefault("LayerNormalization") != 142 || counts.GetValueOrDefault("Conv") != 70 || counts.GetValueOrDefault("Softmax") != 70) throw new InvalidDataException("SenseVoice canonical operator count");
        using var rewritten = new MemoryStream(checked(source.Length + extra + 1024));
        foreach (var value in roots)
        {
            if (value.Number != 7) Raw(rewritten, source, value);
            else
            {
                // New graph length is the original payload plus the net size change summed over
                // all replaced nodes.
                Header(rewritten, 7, checked(graph.End - graph.Content + extra));
                foreach (var field in graphFields)
                    if (replacements.TryGetValue(field.Start, out var replacement)) rewritten.Write(replacement);
                    else Raw(rewritten, source, field);
            }
        }
        // Appended after all original root fields: an opset import with domain freevoice.diag and
        // version 1, written as field 2 with a varint tag (2 << 3) | 0 = 16.
        using (var opsetImport = new MemoryStream()) { Text(opsetImport, 1, "freevoice.diag"); WriteVarint(opsetImport, (2 << 3) | 0); WriteVarint(opsetImport, 1); Header(rewritten, 8, checked((int)opsetImport.Length)); opsetImport.Position = 0; opsetImport.CopyTo(rewritten); }
        // Two metadata entries are appended in this order, each with key as field 1 and value as
        // field 2. Their bytes count toward the canonical digest.
        var provenanceFields = new (string Key, string Value)[] { ("freevoice_control_source_sha256", "2323662bf2a990ca3ad5207497c9351f4c41cd8155abbe3575d67b815939cf45"), ("freevoice_control_mode", "all") };
        foreach (var provenance in provenanceFields)
        {
            using var metadata = new MemoryStream();
            Text(metadata, 1, provenance.Key);
            Text(metadata, 2, provenance.Value);
            Header(rewritten, 14, checked((int)metadata.Length));
            metadata.Position = 0; metadata.CopyTo(rewritten);
        }
        byte[] result = rewritten.ToArray();
        // Both the whole-file digest and the initializer digest must match, so this rewrite cannot
        // alter any initializer bytes.
        if (Digest(result) != CanonicalHash || Initializers(result) != InitializerHash) throw new InvalidDataException("SenseVoice canonical graph byte contract");
        return result;
    }
    private sealed record InitializerRecipe(string Name, string ValueSha256);
    private sealed record OptimizerRecipe(InitializerRecipe[] Initializers, Dictionary<string, string[]> Attributes, string[] Opsets, string[] Metadata);
    /// <summary>
    /// The recipe is built once, on first use by NormalizeOptimizerEnvelope. The embedded
    /// resource's bytes are hash-checked before the JSON is parsed, so a changed recipe fails
    /// before it can affect any ordering.
    /// </summary>
    private static readonly Lazy<OptimizerRecipe> Recipe = new(() =>
    {
        using Stream resource = typeof(CanonicalSenseVoiceModel).Assembly.GetManifestResourceStream(typeof(CanonicalSenseVoiceModel), "canonical-optimizer-recipe.json") ?? throw new InvalidDataException("optimizer recipe missing");
        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        if (Digest(bytes) != RecipeHash) throw new InvalidDataException("optimizer recipe hash mismatch");
        using var json = System.Text.Json.JsonDocument.Parse(bytes);
        var root = json.RootElement;
        return new OptimizerRecipe(
            root.GetProperty("initializers").EnumerateArray().Select(v => new InitializerRecipe(v.GetProperty("name").GetString()!, v.GetProperty("valueSha256").GetString()!)).ToArray(),
            root.GetProperty("attributeOrders").EnumerateObject().ToDictionary(v => v.Name, v => Strings(v.Value)),
            Strings(root.GetProperty("opsets")), Strings(root.GetProperty("metadata")));
    });
    /// <summary>
    /// Converts a JSON array of strings into a string array, keeping the array's order.
    /// </summary>
    internal static string[] Strings(System.Text.Json.JsonElement value) => value.EnumerateArray().Select(v => v.GetString()!).ToArray();
}
