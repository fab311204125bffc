/*
 * Static factories for the home screen's visual pieces: a bordered rounded card, a small caption,
 * a large title and a collapsible section. Details gives every expander one shared control
 * template, parsed from XAML once when the class is first used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class HomeSurface
{
    /// <summary>
    /// The 8 px bottom margin spaces stacked cards apart.
    /// </summary>
    internal static Border Card(UIElement child) => new()
    {
        Child = child,
        Background = OverlayUi.Color("#172131"),
        BorderBrush = OverlayUi.Color("#2A384B"),
        BorderThickness = new(1),
        CornerRadius = new(8),
        Padding = new(12),
        Margin = new(0, 0, 0, 8)
    };

    internal static TextBlock Caption(string text) => new() { Text = text, FontSize = 10, Foreground = OverlayUi.Color("#97AAC2"), Margin = new(0, 0, 0, 5) };

    internal static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 19,
        FontWeight = FontWeights.SemiBold,
        Foreground = OverlayUi.Color("#F2F6FF"),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Header and Foreground flow into the template's toggle; open sets the initial expanded state.
    /// </summary>
    internal static Expander Details(string title, UIElement content, bool open = false) => new()
    {
        Header = title,
        Content = content,
        IsExpanded = open,
        Template = Disclosure,
        FontSize = 11,
        Foreground = OverlayUi.Color("#C8D9EE"),
        Padding = new(0, 8, 0, 0),
        Margin = new(0, 6, 0, 0),
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Replaces the standard Expander look. A toggle button, two-way bound to IsExpanded, shows the
    /// header after an arrow, and the arrow glyph switches when the toggle is checked. The body
    /// stays collapsed until IsExpanded is true. As a static field it is parsed once and shared,
    /// and a parse error would surface as a type initialization failure of HomeSurface.
    /// </summary>
    private static readonly ControlTemplate Disclosure = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Expander\"><StackPanel>" +
        "<ToggleButton IsChecked=\"{Binding IsExpanded, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}\" " +
        "Content=\"{TemplateBinding Header}\" Foreground=\"{TemplateBinding Foreground}\" Background=\"Transparent\" " +
        "HorizontalContentAlignment=\"Left\" Cursor=\"Hand\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\">" +
        "<Border Background=\"{TemplateBinding Background}\" Padding=\"2,6\"><DockPanel>" +
        "<TextBlock x:Name=\"Arrow\" Text=\"›\" Width=\"18\" FontSize=\"14\" Foreground=\"{TemplateBinding Foreground}\"/>" +
        "<ContentPresenter Content=\"{TemplateBinding Content}\" VerticalAlignment=\"Center\"/></DockPanel></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Arrow\" Property=\"Text\" Value=\"⌄\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter x:Name=\"Body\" Content=\"{TemplateBinding Content}\" Visibility=\"Collapsed\" Margin=\"0,6,0,0\"/></StackPanel>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsExpanded\" Value=\"True\"><Setter TargetName=\"Body\" Property=\"Visibility\" Value=\"Visible\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
}
