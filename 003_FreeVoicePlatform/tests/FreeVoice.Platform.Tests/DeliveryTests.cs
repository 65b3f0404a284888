/*
 * Tests ClipboardPasteTransaction against a scripted fake API, checking each result and the exact
 * order of side-effect calls. Also tests that InputDeliveryRoutingPolicy chooses clipboard paste
 * only when every metadata field matches one Notepad editor profile. Finally it checks that an
 * InputTarget can be consumed only once under parallel calls.
 */
using FreeVoice.Platform;

namespace FreeVoice.Platform.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Scripted Win32 side: guards and released answer per call in order (the last answer repeats),
    /// Publish returns publish, Sequence returns it plus drift, Down and Up report how many keys went.
    /// </summary>
    public sealed class FakeApi(string?[] guards, bool[] released, uint? publish, uint drift = 0, uint down = 2, uint up = 2) : ClipboardPasteTransaction.IApi
    {
        /// <summary>
        /// Per-method call counters index the scripted arrays; Math.Min clamps them so the last
        /// answer repeats for every later call.
        /// </summary>
        int guard, release;
        /// <summary>
        /// Only Publish, Down, Up and Hold are logged, so the expected strings leave out Guard,
        /// Released and Sequence checks.
        /// </summary>
        public readonly List<string> Calls = [];
        public string? Guard() => guards[Math.Min(guard++, guards.Length - 1)];
        public bool Released() => released[Math.Min(release++, released.Length - 1)];
        public Task<uint?> Publish(string text, CancellationToken ct) { Calls.Add("publish:" + text); return Task.FromResult(publish); }
        /// <summary>
        /// A nonzero drift makes the sequence differ from the published value, simulating another
        /// writer changing the clipboard.
        /// </summary>
        public uint Sequence() => (publish ?? 0) + drift;
        public uint Down() { Calls.Add("down"); return down; }
        public uint Up(int acceptedDown) { Calls.Add("up:" + acceptedDown); return up; }
        public Task Hold() { Calls.Add("hold"); return Task.CompletedTask; }
    }

    /// <summary>
    /// One-element arrays answer the same on every call: no guard refusal, modifiers always
    /// released.
    /// </summary>
    static readonly string?[] Open = [null];
    static readonly bool[] Free = [true];

    /// <summary>
    /// Tuple order is api, accepted, published, reason, then the expected space-joined call log.
    /// </summary>
    public static TheoryData<FakeApi, bool, bool, string, string> Cases => new()
    {
        { new(Open, Free, 7), true, true, "clipboard-paste", "publish:hi down hold up:2" },
        { new(["target-changed"], Free, 7), false, false, "target-changed", "" },
        { new(Open, [false], 7), false, false, "paste-modifiers-held", "" },
        { new(Open, Free, null), false, false, "clipboard-busy", "publish:hi" },
        // After publishing, every refusal reports the clipboard as already overwritten.
        { new([null, "target-closed"], Free, 7), false, true, "target-closed", "publish:hi" },
        { new(Open, [true, false], 7), false, true, "paste-modifiers-held", "publish:hi" },
        { new(Open, Free, 7, drift: 1), false, true, "clipboard-changed-before-paste", "publish:hi" },
        // Only what went down is released, and a partial shortcut is never retried.
        { new(Open, Free, 7, down: 1, up: 1), false, true, "partial-paste-no-retry", "publish:hi down up:1" },
        { new(Open, Free, 7, down: 0), false, true, "partial-paste-no-retry", "publish:hi down" },
        { new(Open, Free, 7, up: 1), false, true, "partial-paste-no-retry", "publish:hi down hold up:2" },
        { new([null, null, "target-changed"], Free, 7), false, true, "target-changed", "publish:hi down hold up:2" },
        // Cancelled before publishing: it throws and writes nothing.
        { new(Open, Free, 7), false, false, "cancelled", "" },
    };

    [Theory, MemberData(nameof(Cases))]
    public async Task PasteTransaction(FakeApi api, bool accepted, bool published, string reason, string calls)
    {
        // The token is already cancelled only for the "cancelled" case, before Run starts.
        var run = () => ClipboardPasteTransaction.Run(api, "hi", new CancellationToken(reason == "cancelled"));
        // For cancellation no result is checked; the empty call log below proves nothing was
        // published or pressed.
        if (reason == "cancelled") await Assert.ThrowsAnyAsync<OperationCanceledException>(run);
        else
        {
            var result = await run();
            Assert.Equal((accepted, published, reason), (result.Accepted, result.Published, result.Reason));
        }
        Assert.Equal(calls, string.Join(" ", api.Calls));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("Editable", false)]
    [InlineData("Sensitive", false)]
    [InlineData("Process", false)]
    [InlineData("RootClass", false)]
    [InlineData("EditorClass", false)]
    [InlineData("NativeBound", false)]
    [InlineData("Unicode", false)]
    [InlineData("Focused", false)]
    public void PastesOnlyIntoNotepadEditor(string spoil, bool paste)
    {
        // Each spoil value breaks exactly one positional argument. The empty string keeps them all
        // valid: editable, not sensitive, notepad, Notepad root class, RichEditD2DPT editor, and
        // the last three flags true.
        var m = new InputDeliveryRoutingPolicy.Metadata(spoil != "Editable", spoil == "Sensitive", spoil == "Process" ? "wordpad" : "notepad", spoil == "RootClass" ? "WordPadClass" : "Notepad",
            spoil == "EditorClass" ? "Edit" : "RichEditD2DPT", spoil != "NativeBound", spoil != "Unicode", spoil != "Focused");
        Assert.Equal(paste, InputDeliveryRoutingPolicy.UsesClipboardPaste(m));
    }

    [Fact]
    public void TargetIsConsumedOnce()
    {
        var target = new InputTarget(Guid.NewGuid(), 1, 2, [], true, false, "test");
        // Eight parallel TryConsume calls race on the same target.
        var results = Enumerable.Range(0, 8).AsParallel().Select(_ => target.TryConsume()).ToArray();
        // Exactly one call may win.
        Assert.Single(results, true);
    }
}
