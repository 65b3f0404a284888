/*
 * Pastes text through the clipboard in checked steps: guard and modifier checks, publish the text,
 * the same checks again plus a clipboard sequence match, then a key down, hold and up, and a final
 * guard. Result reports whether the paste was accepted, whether publishing happened, and a reason.
 */
namespace FreeVoice.Platform;

static class ClipboardPasteTransaction
{
    internal static async Task<Result> Run(IApi api,string text,CancellationToken ct)
    {
        var rejected=api.Guard();if(rejected!=null)return new(false,false,rejected);
        if(!api.Released())return new(false,false,"paste-modifiers-held");
        ct.ThrowIfCancellationRequested();
        var sequence=await api.Publish(text,ct).ConfigureAwait(false);
        if(sequence is not >0)return new(false,false,"clipboard-busy");
        rejected=api.Guard();if(rejected!=null)return new(false,true,rejected);
        if(!api.Released())return new(false,true,"paste-modifiers-held");
        // A sequence number different from the one Publish returned means the clipboard was
        // replaced, so pasting now would insert other content.
        if(api.Sequence()!=sequence)return new(false,true,"clipboard-changed-before-paste");
        ct.ThrowIfCancellationRequested();
        var down=0;var up=0;
        try
        {
            down=(int)api.Down();
            if(down==2)await api.Hold().ConfigureAwait(false);
        }
        finally{if(down>0)up=(int)api.Up(down);}
        // Anything but 2 down and 2 up may have delivered part of the keystroke, so no retry is
        // offered.
        if(down!=2||up!=2)return new(false,true,"partial-paste-no-retry");
        rejected=api.Guard();if(rejected!=null)return new(false,true,rejected);
        return new(true,true,"clipboard-paste");
    }
    internal sealed record Result(bool Accepted,bool Published,string Reason);
    internal interface IApi
    {
        string? Guard();
        bool Released();
        Task<uint?> Publish(string text,CancellationToken ct);
        uint Sequence();
        uint Down();
        uint Up(int acceptedDown);
        Task Hold();
    }
}
