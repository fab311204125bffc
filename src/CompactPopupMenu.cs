/*
 * Builds a styled, scrollable context menu with compact item spacing. Each call returns a new menu
 * with its own freshly parsed template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Obronex.Meter;

internal static class CompactPopupMenu
{
    internal static ContextMenu Create()
    {
        // MaxHeight is the work-area height minus 40, clamped to 180–420: a work area of 1040
        // gives 420 and one of 200 gives 180. The template's ScrollViewer lets longer menus scroll
        // vertically within that cap.
        var menu = new ContextMenu
        {
            MinWidth = 190,
            MaxHeight = Math.Max(180, Math.Min(420, SystemParameters.WorkArea.Height - 40)),
            FontSize = 11,
            Foreground = OverlayUi.Color("#EDF3FF"),
            Background = OverlayUi.Color("#172333"),
            BorderBrush = OverlayUi.Color("#344760"),
            BorderThickness = new(1),
            Padding = new(3),
            Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='4'><ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'><ItemsPresenter/></ScrollViewer></Border></ControlTemplate>"),
        };
        var style = new Style(typeof(MenuItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 4, 7, 4)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 26d));
        // Because it is keyed by the MenuItem type, the style applies implicitly to the items
        // placed in this menu.
        menu.Resources[typeof(MenuItem)] = style;
        return menu;
    }
}
