using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FreeVoice.Windows;

/// <summary>
/// A settings picker's design: the frame it replaces and the text inside it that styles the shown
/// choice. Plain data, so a contract can be checked without WPF; Single and First throw when the
/// contract lacks the frame or its text.
/// </summary>
public sealed record SettingsPickerPresentation(DesignNode Frame, DesignNode Label)
{
    public static SettingsPickerPresentation From(DesignContract contract, string id)
    {
        var frame = contract.Nodes.Single(n => n.Id == id);
        return new(frame, contract.Nodes.First(n => n.Parent == frame.Id && n.Type == "TEXT"));
    }
}

/// <summary>
/// The drop-down drawn over a picker frame, in the frame's label font, colour and size.
/// </summary>
public sealed class SettingsPickerControl : ComboBox
{
    public SettingsPickerControl(SettingsPickerPresentation presentation, string[] values, int selected)
    {
        var label = presentation.Label;
        Template = ControlStyles.ComboTemplate(); ItemsSource = values; SelectedIndex = selected;
        FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#" + (label.Font?.Family ?? "Noto Sans SC"));
        FontWeight = DesignSurface.Weight(label); FontSize = label.Size ?? 14;
        Foreground = DesignSurface.Fill(label) ?? Brushes.Black; VerticalContentAlignment = VerticalAlignment.Center;
    }
}
