/*
 * Builds WPF control templates from inline XAML strings: rounded text boxes, checkboxes drawn as
 * sliding switches, and rounded combo boxes. Each method parses its markup again on every call, so
 * each caller gets a new template instance. A XAML error surfaces as an exception from that call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace FreeVoice.Windows;

public static class ControlStyles
{
    /// <summary>
    /// The ScrollViewer must keep the name PART_ContentHost, because TextBox hosts its editable
    /// text in that named part. The Border takes its colors and thickness from the TextBox through
    /// template bindings.
    /// </summary>
    public static ControlTemplate TextBoxTemplate() => (ControlTemplate) XamlReader.Parse("""
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="TextBox">
         <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="12"><ScrollViewer x:Name="PART_ContentHost" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" VerticalAlignment="Stretch"/></Border>
        </ControlTemplate>
        """);

    /// <summary>
    /// The thumb starts at the left of the track. The IsChecked trigger moves it right with a
    /// 3-pixel margin and recolors the track. A false or null IsChecked keeps the unchecked look.
    /// </summary>
    public static ControlTemplate SwitchTemplate() => (ControlTemplate) XamlReader.Parse("""
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="CheckBox">
         <Grid Width="36" Height="22"><Border x:Name="Track" Background="#DFE4EF" CornerRadius="11"/><Ellipse x:Name="Thumb" Width="16" Height="16" Fill="White" HorizontalAlignment="Left" Margin="3,0,0,0"/></Grid>
         <ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Track" Property="Background" Value="#3659F5"/><Setter TargetName="Thumb" Property="HorizontalAlignment" Value="Right"/><Setter TargetName="Thumb" Property="Margin" Value="0,0,3,0"/></Trigger></ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>
    /// A transparent ToggleButton covers the box and binds two-way to IsDropDownOpen, so a click
    /// anywhere opens or closes the PART_Popup list. The selected item is shown by a
    /// ContentPresenter that ignores hit testing, so it does not swallow those clicks.
    /// </summary>
    public static ControlTemplate ComboTemplate() => (ControlTemplate) XamlReader.Parse("""
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
         <Grid><Border Background="White" BorderBrush="#DFE4EF" BorderThickness="1" CornerRadius="12"/>
         <ContentPresenter Margin="12,0,30,0" VerticalAlignment="Center" Content="{TemplateBinding SelectionBoxItem}" IsHitTestVisible="False"/>
         <ToggleButton Background="Transparent" BorderThickness="0" IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}" Focusable="False"><ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border Background="Transparent"><Path HorizontalAlignment="Right" Margin="0,0,10,0" VerticalAlignment="Center" Data="M7.5 4.16667L13.3333 10L7.5 15.8333" Stroke="#677187" StrokeThickness="1.33333" StrokeStartLineCap="Round" StrokeEndLineCap="Round" StrokeLineJoin="Round"/></Border></ControlTemplate></ToggleButton.Template></ToggleButton>
         <Popup x:Name="PART_Popup" IsOpen="{TemplateBinding IsDropDownOpen}" Placement="Bottom" AllowsTransparency="True" Focusable="False"><Border Background="White" BorderBrush="#DFE4EF" BorderThickness="1" CornerRadius="8" Padding="4"><ScrollViewer CanContentScroll="True"><ItemsPresenter/></ScrollViewer></Border></Popup>
         </Grid>
        </ControlTemplate>
        """);
}
