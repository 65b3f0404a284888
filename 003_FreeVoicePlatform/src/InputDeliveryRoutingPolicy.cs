/*
 * Chooses clipboard paste only for a focused, editable, non-sensitive, native-bound Unicode target
 * whose process, root class and editor class match fixed values, with the process compared
 * ignoring case.
 */
namespace FreeVoice.Platform;

static class InputDeliveryRoutingPolicy
{
    internal static bool UsesClipboardPaste(Metadata m)
        =>m.Editable&&!m.Sensitive&&m.NativeBound&&m.Unicode&&m.Focused&&
          m.Process.Equals("Notepad",System.StringComparison.OrdinalIgnoreCase)&&m.RootClass=="Notepad"&&m.EditorClass=="RichEditD2DPT";
    internal readonly record struct Metadata(
        bool Editable,
        bool Sensitive,
        string Process,
        string RootClass,
        string EditorClass,
        bool NativeBound,
        bool Unicode,
        bool Focused);
}
