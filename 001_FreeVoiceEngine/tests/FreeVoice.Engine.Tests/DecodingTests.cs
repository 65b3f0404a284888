namespace FreeVoice.Engine.Tests;

public sealed class DecodingTests
{
    static readonly string[] Tokens = ["<blank>", "k", "a", "c", "f"];

    /// <summary>
    /// Log-probability rows, one per frame: "x" gives x 0.5, "x/y" gives x 0.5 and y 0.4, "-" is blank; the rest share
    /// what is left. Four leading "f" frames stand for the model's marker frames, which decoding skips.
    /// </summary>
    static float[] Logits(string frames) =>
        [.. Enumerable.Repeat("f", 4).Concat(frames.Split(' ')).SelectMany(frame =>
        {
            int[] picks = [.. frame.Split('/').Select(t => t == "-" ? 0 : Array.IndexOf(Tokens, t))];
            double[] p = [.. Enumerable.Repeat((picks.Length == 1 ? .5 : .1) / (Tokens.Length - picks.Length), Tokens.Length)];
            p[picks[0]] = .5;
            if (picks.Length > 1) p[picks[1]] = .4;
            return p.Select(v => (float)Math.Log(v));
        })];

    [Theory]
    [InlineData("k a c/f k a", "kafka", "kafka", "kacka", new[] { 0, 1, 2, 3, 4 })]  // a close runner-up completing the hotword wins the beam
    [InlineData("k a c/f", "kafka", "kac", "kac", new[] { 0, 1, 2 })]                // an unfinished match loses its partial credit at the end
    [InlineData("k a a - a", "kaaa", "kaa", "kaa", new[] { 0, 1, 4 })]              // a repeated token needs a blank between, even for a hotword
    public void BeamSearchFollowsTheHotwordGraph(string frames, string hotword, string beam, string greedy, int[] emissions)
    {
        var graph = new CharHotwordGraph(HotwordAcceptance.NormalizeWords([hotword]), Tokens, 0.3);
        float[] logits = Logits(frames);
        CTCDecoder.Decoding decoding = new CTCDecoder(10, 6, 3, graph).Decode(logits, logits.Length / Tokens.Length, Tokens.Length, 4);
        var tokenizer = new SenseVoiceTokenizer(Tokens);
        Assert.Equal((beam, greedy), (tokenizer.Detokenize(decoding.Beam), tokenizer.Detokenize(decoding.Greedy)));
        Assert.Equal(emissions, decoding.Emissions);
    }

    [Theory]
    [InlineData("我用 cough car 写", "我用 kafka 写", "Kafka", "我用 Kafka 写", "Kafka")]       // a newly supplied hotword is taken in its own spelling
    [InlineData("今天天气好 cough car", "今天天汽好 kafka", "Kafka", "今天天气好 Kafka", "Kafka")]  // other beam changes are not
    [InlineData("use cough car", "use kaf ka", "Kafka", "use Kafka", "Kafka")]                 // spaced letters match tolerantly
    [InlineData("打开飞鼠", "打开飞书", "飞书", "打开飞书", "飞书")]                              // non-Latin words match as substrings
    [InlineData("飞书 好 cough car", "飞书好 kafka", "Kafka,飞书", "飞书 好 Kafka", "Kafka")]     // a hotword greedy already holds protects nothing
    [InlineData("bold a", "gold ago", "go", "bold a", "")]                                      // Latin words never match inside a longer word
    public void AcceptanceTakesOnlySpansThatSupplyAHotword(string greedy, string beam, string words, string text, string used)
    {
        var accepted = HotwordAcceptance.AcceptBeam(greedy, beam, HotwordAcceptance.NormalizeWords(words.Split(',')));
        Assert.Equal((text, used), (accepted.Text, string.Join(",", accepted.Words)));
    }

    [Theory]
    [InlineData("用 pie torch 训练", "", "PyTorch", "用 PyTorch 训练", "PyTorch")]  // two heard words can form one term
    [InlineData("servr 挂了", "", "Server", "Server 挂了", "Server")]
    [InlineData("plumer 来了", "", "Plumber", "Plumber 来了", "Plumber")]  // the B of UMB before ER is silent
    [InlineData("kafca streams", "Kafka,KafkaStreams", "Kafka", "KafkaStreams", "KafkaStreams")]  // a following word completing a known spelling is absorbed
    [InlineData("docker", "", "Docker", "docker", "")]           // an exactly heard word is never replaced
    [InlineData("doker", "", "Docker,Dokker", "doker", "")]      // a code shared by two spellings is ambiguous
    [InlineData("cafka", "", "Kafka", "cafka", "")]              // first letters must agree
    [InlineData("kubrnts", "", "Kubernetes", "kubrnts", "")]     // lengths must be within 75%
    [InlineData("kefke", "", "Kafka", "kefke", "")]              // edit distance must be at most a third
    public void PhoneticMergerReplacesOnlyCloseUniqueMatches(string text, string words, string phonetic, string expected, string used)
    {
        static string[] List(string csv) => HotwordAcceptance.NormalizeWords(csv.Split(',', StringSplitOptions.RemoveEmptyEntries));
        var merged = new PhoneticHotwordMerger(List(words), List(phonetic)).Merge(text);
        Assert.Equal((expected, used), (merged.Text, string.Join(",", merged.Words)));
    }

    [Fact]
    public void PhoneticKeySkipsCharactersThatAreNotLetters() =>
        Assert.Equal("JNSM0", DoubleMetaphone.Primary("John Smith"));
}
