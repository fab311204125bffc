using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>
/// The widgets every panel builds: palette colours, flat buttons, labels, headings, cards, folds
/// and dark input fields. Cards and folds are the home surface's own.
/// </summary>
internal static class OverlayUi
{
    private static ControlTemplate? choice;

    internal static Brush Color(string hex) => LivePalette.Brush(hex);

    internal static Button Button(string text, Brush foreground, bool primary, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Template = FlatButtons.Template,
            Foreground = foreground,
            Background = Color(primary ? "#365791" : "#1B2839"),
            Padding = new(12, 6, 12, 6),
            MinHeight = 30,
            Margin = new(0, 4, 6, 4),
            Cursor = Cursors.Hand
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// A primary action stands out in the accent colour; the others use the quiet surface.
    /// </summary>
    internal static Button Action(string text, Action action, bool primary = false) =>
        Button(text, Color("#EDF3FF"), primary, (_, _) => action());

    internal static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Color("#C6D6EC"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 2, 0, 4)
    };

    /// <summary>
    /// Children[0] is the title and Children[1] the subtitle, so a caller may set their text later.
    /// </summary>
    internal static StackPanel Heading(string title, string subtitle)
    {
        var heading = new StackPanel { Margin = new(0, 0, 0, 8) };
        heading.Children.Add(HomeSurface.Title(title));
        heading.Children.Add(HomeSurface.Caption(subtitle).With(c => c.TextWrapping = TextWrapping.Wrap));
        return heading;
    }

    internal static Border Card(UIElement child) => HomeSurface.Card(child);

    internal static Expander Fold(string title, UIElement content) => HomeSurface.Details(title, content);

    /// <summary>
    /// The content is built the first time the fold opens, and kept afterwards.
    /// </summary>
    internal static Expander LazyFold(string title, Func<UIElement> build)
    {
        var body = new Border();
        var fold = Fold(title, body);
        fold.Expanded += (_, _) => body.Child ??= build();
        return fold;
    }

    /// <summary>
    /// Dark field look for a TextBox, PasswordBox or ComboBox; size and margin stay the caller's.
    /// </summary>
    internal static void Input(Control input)
    {
        input.Background = Color("#101C2E");
        input.Foreground = Color("#EDF3FF");
        input.BorderBrush = Color("#304461");
        input.BorderThickness = new(1);
        input.Padding = new(6, 3, 6, 3);
        input.VerticalContentAlignment = VerticalAlignment.Center;
        if (input is TextBoxBase text) text.CaretBrush = Brushes.White;
        if (input is PasswordBox secret) secret.CaretBrush = Brushes.White;
        // The system ComboBox draws its own light face whatever the background, so it gets a flat
        // template that uses the colours above; with nothing selected it shows its Tag as a prompt.
        if (input is ComboBox box) box.Template = choice ??= (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\"><Grid>" +
            "<Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=\"20\"/></Grid.ColumnDefinitions>" +
            "<ToggleButton Grid.ColumnSpan=\"2\" Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\">" +
            "<ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border CornerRadius=\"6\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\">" +
            "<Path Data=\"M0,0 L4,4 L8,0\" Stroke=\"#96A5C0\" StrokeThickness=\"1.4\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,7,0\"/></Border></ControlTemplate></ToggleButton.Template></ToggleButton>" +
            "<ContentPresenter Margin=\"{TemplateBinding Padding}\" IsHitTestVisible=\"False\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\" ContentStringFormat=\"{TemplateBinding SelectionBoxItemStringFormat}\" TextElement.Foreground=\"{TemplateBinding Foreground}\"/>" +
            "<TextBlock x:Name=\"Hint\" Text=\"{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}\" Margin=\"{TemplateBinding Padding}\" IsHitTestVisible=\"False\" VerticalAlignment=\"Center\" Foreground=\"#7F93AE\" Visibility=\"Collapsed\"/>" +
            "<Popup x:Name=\"PART_Popup\" AllowsTransparency=\"True\" Focusable=\"False\" Placement=\"Bottom\" IsOpen=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\">" +
            "<Border Background=\"#172333\" BorderBrush=\"#344760\" BorderThickness=\"1\" CornerRadius=\"6\" Padding=\"2\" MinWidth=\"{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}\" MaxHeight=\"{TemplateBinding MaxDropDownHeight}\">" +
            "<Border.Resources><Style TargetType=\"ComboBoxItem\"><Setter Property=\"Foreground\" Value=\"#EDF3FF\"/></Style></Border.Resources>" +
            "<ScrollViewer><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property=\"SelectedItem\" Value=\"{x:Null}\"><Setter TargetName=\"Hint\" Property=\"Visibility\" Value=\"Visible\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    }

    /// <summary>
    /// Applies a change to an element inside an expression and returns the same element.
    /// </summary>
    internal static T With<T>(this T item, Action<T> change)
    {
        change(item);
        return item;
    }
}
