/*
 * Gives WPF buttons, toggle buttons and check boxes a flat, rounded look at run time. Install
 * overrides the Template metadata of Button, ToggleButton and CheckBox so coercion swaps in the
 * three parsed templates, and registers a Loaded handler on every ButtonBase. That handler
 * re-asserts the toggle template, flattens backgrounds and effects, builds the visual tree, and
 * then walks it with Normalize. The three templates and the style string share one palette and a
 * 9-pixel corner radius.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class FlatButtons
{
    /// <summary>
    /// Holds the parsed button template; it stays null until Template is first read.
    /// </summary>
    private static ControlTemplate? template;
    /// <summary>
    /// Web-style counterpart of the same look: 9px rounded corners, no shadows or background
    /// images, a 1px outline on keyboard focus, and 40% opacity when disabled.
    /// </summary>
    internal const string Css = "button,[role=button],input[type=button],input[type=submit]{border-radius:9px!important;box-shadow:none!important;background-image:none!important;transition:background-color .12s,color .12s}button:focus-visible,[role=button]:focus-visible{outline:1px solid #aebbff;outline-offset:2px}button:disabled{opacity:.4}";

    /// <summary>
    /// The XAML is parsed on first access and the result is reused afterwards. Later triggers win
    /// over earlier ones on the same property, so pressed (0.14 white overlay) beats hover (0.07).
    /// A disabled button fades its frame to 0.4 and clears the overlay.
    /// </summary>
    internal static ControlTemplate Template => template ??= (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n" +
        "<Grid SnapsToDevicePixels=\"True\" TextOptions.TextRenderingMode=\"Grayscale\" TextOptions.TextFormattingMode=\"Display\"><Border x:Name=\"Frame\" CornerRadius=\"9\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"0\" Padding=\"{TemplateBinding Padding}\">\n" +
        "<ContentPresenter x:Name=\"PART_ContentPresenter\" Content=\"{TemplateBinding Content}\" ContentTemplate=\"{TemplateBinding ContentTemplate}\" ContentTemplateSelector=\"{TemplateBinding ContentTemplateSelector}\" ContentStringFormat=\"{TemplateBinding ContentStringFormat}\" RecognizesAccessKey=\"True\" TextElement.Foreground=\"{TemplateBinding Foreground}\" HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\"/>\n" +
        "</Border><Border x:Name=\"Feedback\" CornerRadius=\"9\" Background=\"White\" Opacity=\"0\" IsHitTestVisible=\"False\"/><Border x:Name=\"Focus\" CornerRadius=\"9\" BorderThickness=\"1\" BorderBrush=\"#AEBBFF\" Opacity=\"0\" IsHitTestVisible=\"False\"/></Grid>\n" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Feedback\" Property=\"Opacity\" Value=\"0.07\"/></Trigger><Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Feedback\" Property=\"Opacity\" Value=\"0.14\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Focus\" Property=\"Opacity\" Value=\"1\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"Frame\" Property=\"Opacity\" Value=\"0.4\"/><Setter TargetName=\"Feedback\" Property=\"Opacity\" Value=\"0\"/></Trigger></ControlTemplate.Triggers>\n" +
        "</ControlTemplate>");

    /// <summary>
    /// Call this once, before the affected controls are created. WPF lets metadata for a given type
    /// and property be overridden only once, so a second call throws.
    /// </summary>
    internal static void Install()
    {
        // Only a plain ToggleButton gets the toggle template, not a subclass and not one built
        // inside another control's template. Any other element keeps the template it was given.
        Control.TemplateProperty.OverrideMetadata(typeof(ToggleButton), new FrameworkPropertyMetadata(null, null, (d, value) => d.GetType() == typeof(ToggleButton) && ((ToggleButton)d).TemplatedParent == null ? ToggleTemplate : value));
        // Coercion returns the check template for every CheckBox, whatever template was assigned.
        Control.TemplateProperty.OverrideMetadata(typeof(CheckBox), new FrameworkPropertyMetadata(null, null, (_, _) => CheckTemplate));
        Control.TemplateProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(null, null, (_, _) => Template));
        // handledEventsToo makes the handler run even after another handler has marked Loaded as
        // handled.
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not ButtonBase b)
                return;
            if (b.GetType() == typeof(ToggleButton) && b.TemplatedParent == null)
            {
                // Background and foreground defaults are applied only when the element sets no
                // local value, so colors set in markup or code are kept.
                b.Template = ToggleTemplate;
                if (b.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                    b.Background = new SolidColorBrush(Color.FromRgb(27, 40, 57));
                if (b.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                    b.Foreground = Brushes.White;
            }
            b.Effect = null;
            // A gradient is replaced by a solid brush of its first stop. For example, a stops list
            // running from red to blue becomes plain red.
            if (b.Background is GradientBrush gradient && gradient.GradientStops.Count > 0)
                b.Background = new SolidColorBrush(gradient.GradientStops[0].Color);
            // Forces the template's visual tree to be built now, so Normalize has children to walk
            // even right after the template was swapped above.
            b.ApplyTemplate();
            // The button is passed both as the starting node and as the owner that template parts
            // are matched against.
            Normalize(b, b);
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Recursive depth-first walk over the visual tree below node.
    /// </summary>
    private static void Normalize(DependencyObject node, ButtonBase owner)
    {
        // Only elements created by the owner's own template are changed. Content elements and the
        // parts of nested controls are walked but left as they are.
        if (node is FrameworkElement element && element.TemplatedParent == owner)
        {
            element.Effect = null;
            if (element is Border border)
            {
                var radius = border.CornerRadius;
                // Raises each corner to at least 8 and leaves larger corners alone. A radius of
                // (2,2,0,0) becomes (8,8,8,8), and (9,9,9,9) is unchanged.
                border.CornerRadius = new CornerRadius(Math.Max(8, radius.TopLeft), Math.Max(8, radius.TopRight), Math.Max(8, radius.BottomRight), Math.Max(8, radius.BottomLeft));
                if (border.Background is GradientBrush gradient && gradient.GradientStops.Count > 0)
                    border.Background = new SolidColorBrush(gradient.GradientStops[0].Color);
            }
        }
        // Recursion continues through every child, including ones that were not modified, so parts
        // nested inside content are still reached.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
            Normalize(VisualTreeHelper.GetChild(node, index), owner);
    }

    /// <summary>
    /// The toggle template's triggers are ordered so hover (0.1) overrides checked (0.16) on the
    /// Selection overlay when both apply. When disabled, the whole control drops to 0.4 opacity.
    /// </summary>
    private static readonly ControlTemplate ToggleTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ToggleButton\"><Grid><Border CornerRadius=\"9\" Background=\"#1B2839\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter Content=\"{TemplateBinding Content}\" ContentTemplate=\"{TemplateBinding ContentTemplate}\" TextElement.Foreground=\"{TemplateBinding Foreground}\" HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></Border><Border x:Name=\"Selection\" CornerRadius=\"9\" Background=\"#9AA8FF\" Opacity=\"0\" IsHitTestVisible=\"False\"/><Border x:Name=\"Focus\" CornerRadius=\"9\" BorderBrush=\"#AEBBFF\" BorderThickness=\"1\" Opacity=\"0\" IsHitTestVisible=\"False\"/></Grid><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Selection\" Property=\"Opacity\" Value=\".16\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Selection\" Property=\"Opacity\" Value=\".1\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Focus\" Property=\"Opacity\" Value=\"1\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\".4\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// The check template draws a 13×13 box in an 18-pixel column. Checked shows the tick and
    /// darkens the box, while IsChecked null shows a horizontal bar for the indeterminate state.
    /// Keyboard focus brightens the box border.
    /// </summary>
    private static readonly ControlTemplate CheckTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\"><Grid Background=\"Transparent\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"18\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><Border x:Name=\"Box\" Width=\"13\" Height=\"13\" CornerRadius=\"3\" Background=\"#172638\" BorderBrush=\"#71849E\" BorderThickness=\"1\" VerticalAlignment=\"Center\"><Grid><Path x:Name=\"Tick\" Data=\"M2,6 L5,9 L10,3\" Stroke=\"#C4CEFF\" StrokeThickness=\"1.6\" Visibility=\"Collapsed\"/><Border x:Name=\"Mixed\" Height=\"2\" Margin=\"3,0\" Background=\"#C4CEFF\" Visibility=\"Collapsed\" VerticalAlignment=\"Center\"/></Grid></Border><ContentPresenter Content=\"{TemplateBinding Content}\" ContentTemplate=\"{TemplateBinding ContentTemplate}\" TextElement.Foreground=\"{TemplateBinding Foreground}\" Grid.Column=\"1\" Margin=\"4,0,0,0\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></Grid><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Tick\" Property=\"Visibility\" Value=\"Visible\"/><Setter TargetName=\"Box\" Property=\"Background\" Value=\"#344264\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"{x:Null}\"><Setter TargetName=\"Mixed\" Property=\"Visibility\" Value=\"Visible\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"#C4CEFF\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\".4\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
}
