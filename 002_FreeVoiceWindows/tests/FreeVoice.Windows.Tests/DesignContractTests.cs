using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace FreeVoice.Windows.Tests;

/// <summary>
/// No page can be opened here, so each shipped contract is checked through the lookups its page
/// code makes: a node it draws into, binds or hides must exist, and the throwing Single/First
/// lookups must find exactly what they expect.
/// </summary>
public sealed class DesignContractTests
{
    // Ids the page code passes to Text, RuntimeText, Action, Edit and HideTree (MainWindow.Render*).
    static readonly Dictionary<string, string[]> Ids = new()
    {
        ["home"] = ["142:404", "142:483", "I142:406;85:86", "142:484", "142:402", "142:494", "142:406", "142:488", "142:497", "142:394", "142:395"],
        ["welcome"] = ["142:979", "142:985", "142:991", "142:980", "142:986", "142:992", "142:973", "142:975", "142:981", "142:987"],
        ["dictionary"] = ["148:474"],
        ["word-added"] = ["142:1196", "142:1197"],
        ["add-word"] = ["142:1081", "142:1085", "142:1087", "142:1088"],
        ["settings"] = ["142:843", "I142:843;85:88", "142:848", "142:855", "142:863", "142:864", "142:865"],
        ["recording"] = ["142:527", "142:533", "142:619", "142:620", "142:621", "142:622"],
        ["result"] = [],
        ["copied"] = [],
        ["mic-test"] = ["142:1362", "142:1364", "142:1449", "142:1450"],
        ["calibration"] = ["148:366", "148:368", "148:453", "I148:454;85:86", "148:454"],
        ["calibration-review"] = ["156:803", "156:804", "156:713", "156:805", "156:806", "156:808", "156:810", "156:811", "156:813", "156:815", "156:816", "156:818", "I156:820;85:86", "156:820", "156:823"],
        ["correct-recent"] = ["156:575", "156:578", "156:580", "156:583", "156:586"],
        ["recovery"] = ["144:403", "144:390", "144:377", "144:383"],
    };
    // Each recovery card is drawn alone, so its ids must sit inside its own subtree.
    static readonly Dictionary<string, string[]> Cards = new()
    {
        ["144:403"] = ["144:405", "144:406", "144:408", "144:407"], ["144:390"] = ["144:392", "144:393", "144:395", "144:394"],
        ["144:377"] = ["144:381"], ["144:383"] = ["144:386", "144:387"],
    };
    // Ids handed to Text and RuntimeText, which draw into a text node and cannot write elsewhere.
    static readonly HashSet<string> Texts = ["142:404", "142:483", "I142:406;85:86", "142:484", "142:402", "142:494", "142:979", "142:985", "142:991",
        "142:1196", "I142:843;85:88", "142:863", "142:527", "142:533", "142:619", "142:620", "142:1362", "142:1364", "142:1449", "148:366", "148:368",
        "148:453", "I148:454;85:86", "156:803", "156:804", "156:713", "156:805", "156:810", "156:815", "I156:820;85:86", "156:575",
        "144:405", "144:406", "144:408", "144:392", "144:393", "144:395", "144:386"];
    public static TheoryData<string> Pages => new(Ids.Keys);

    static HashSet<string> Subtree(DesignContract contract, string id)
    {
        var ids = new HashSet<string> { id };
        foreach (var node in contract.Nodes) if (node.Parent is not null && ids.Contains(node.Parent)) ids.Add(node.Id);
        return ids;
    }

    [Theory, MemberData(nameof(Pages))]
    public void PageCodeFindsEveryNodeItLooksUp(string page)
    {
        var contract = DesignContract.Load(page + ".json");
        var nodes = contract.Nodes;
        Assert.Equal((1120d, 792d), (contract.Viewport.W, contract.Viewport.H));
        Assert.All(nodes, n => Assert.NotNull(n.Name));
        // Parents come before children, as the surface draws and hides subtrees in one pass.
        var seen = new HashSet<string>();
        Assert.All(nodes, n => Assert.True((n.Parent is null || seen.Contains(n.Parent)) & seen.Add(n.Id), n.Id));
        foreach (var glyph in new[] { "—", "□", "×" })
            Assert.Single(nodes, n => n.Type == "TEXT" && n.Y < 32 && n.Text == glyph && n.X >= 960);
        Assert.Equal(new[] { "dictionary", "home", "settings" }, nodes.Where(n => n.Name.StartsWith("导航 →"))
            .Select(n => n.Name.EndsWith("词典") ? "dictionary" : n.Name.EndsWith("偏好") ? "settings" : "home").Order());
        foreach (var id in Ids[page]) Assert.Single(nodes, n => n.Id == id);
        Assert.All(nodes.Where(n => Texts.Contains(n.Id)), n => Assert.Equal("TEXT", n.Type));

        switch (page)
        {
            case "home":
                Assert.NotNull(nodes.Single(n => n.Id == "142:404").Text);
                // Recovery hides home content from 130 down and lays its card over it, so nothing drawn
                // higher may reach below.
                Assert.All(nodes.Where(n => n.Parent is not null && n.Y < 130), n => Assert.True(n.Y + n.H <= 130, n.Id));
                break;
            case "welcome":
                // The check marks are hidden as trees and then shown one element each.
                Assert.All(new[] { "142:980", "142:986", "142:992" }, id => Assert.DoesNotContain(nodes, n => n.Parent == id));
                break;
            case "dictionary" or "word-added":
                nodes.First(n => n.Text?.StartsWith("个人词典  ") == true);
                var layout = DictionaryPresentation.From(contract);
                Assert.NotEmpty(layout.Divider.Fills);
                // The design rows sit in the band that is hidden under the live list.
                Assert.All(layout.WordRows, n => Assert.InRange(n.Y, 429, 716));
                Assert.True(layout.Source.X < layout.Enabled.X && layout.Enabled.X < layout.More.X && layout.X + layout.Width <= 1120);
                var add = nodes.First(n => n.Name.Contains("添加词语 →"));
                Assert.Contains(nodes, n => n.Parent == add.Id && n.Type == "TEXT");
                nodes.First(n => n.Name == "声场/开关" && n.Y == 747);
                Assert.DoesNotContain(nodes, n => (n.Id == "148:474" || n.Id == "142:1196" || n.Id == "142:1197") && n.Y >= 429 && n.Y < 717);
                break;
            case "add-word":
                Assert.Contains(nodes, n => n.Type == "TEXT" && n.Text == "个人词典  6");
                Assert.Subset(Subtree(contract, "142:1081"), new HashSet<string> { "142:1085", "142:1087", "142:1088" });
                break;
            case "settings":
                foreach (var id in new[] { "142:848", "142:855" }) Assert.Equal(id, SettingsPickerPresentation.From(contract, id).Frame.Id);
                break;
            case "recording" or "mic-test" or "calibration":
                Assert.Contains(nodes, n => n.Type == "RECTANGLE" && n.W < 15 && n.Y is >= 300 and < 650);
                break;
            case "result" or "copied":
                nodes.Single(n => n.Text?.StartsWith("这周的会议") == true);
                foreach (var text in new[] { "本地识别", "在这里试说的内容已复制，切回需要的输入框，直接粘贴。", "系统默认麦克风" }) Assert.Contains(nodes, n => n.Text == text);
                Assert.Contains(nodes, n => n.Type == "INSTANCE" && n.Name.Contains("复制"));
                foreach (var name in new[] { "纠正刚才", "再说一段", "结果 → 词典" }) Assert.Contains(nodes, n => n.Name.Contains(name));
                break;
            case "calibration-review":
                var rows = SavedTemplatePresentation.From(contract);
                Assert.True(rows.RowHeight > 0 && rows.X + rows.Width + 24 <= 1120);
                break;
            case "recovery":
                foreach (var (card, ids) in Cards)
                {
                    var node = nodes.Single(n => n.Id == card);
                    Assert.Subset(Subtree(contract, card), ids.ToHashSet());
                    // Shown on home at (64, 308), with the model card's folder button at (24, 270, 220, 42).
                    Assert.True(64 + node.W <= 1120 && 308 + node.H <= 792 && node.H >= 312 && node.W >= 244, card);
                }
                break;
        }
    }

    [Fact]
    public void EveryFontWeightAndSvgAContractUsesIsShipped()
    {
        // WPF lower-cases its resource keys; the fonts are embedded, the SVGs copied beside the app.
        var assembly = typeof(DesignContract).Assembly;
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")!;
        var keys = new List<string>();
        var entries = new ResourceReader(stream).GetEnumerator();
        while (entries.MoveNext()) keys.Add((string)entries.Key);
        var nodes = Ids.Keys.SelectMany(page => DesignContract.Load(page + ".json").Nodes).ToArray();
        foreach (var style in nodes.Where(n => n.Type == "TEXT").Select(n => n.Font.Style).Distinct())
            Assert.Contains(keys, key => Regex.IsMatch(key, $@"^assets/fonts/notosanssc_\d00{style.ToLowerInvariant()}\.ttf$"));
        Assert.All(nodes.Where(n => n.Type == "TEXT"), n => Assert.Equal("Noto Sans SC", n.Font.Family));
        var svgs = nodes.Where(n => n.Name.EndsWith(".svg")).Select(n => n.Name).Append("dictionary-imgDots.svg").Distinct();
        Assert.All(svgs, svg => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", svg)), svg));
    }
}
