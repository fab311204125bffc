/*
 * Builds the read-only, dark-styled data grids used by the home views. Create takes one (header,
 * property path, width) tuple per column. It sets the header and cell styles, then adds a text
 * column bound to each path on the row objects.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class HomeSiteTable
{
    /// <summary>
    /// Centres the text vertically in each 42 px row and indents it 7 px; each call builds a new
    /// Style, one per column.
    /// </summary>
    private static Style CellText()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(7, 0, 0, 0)));
        return style;
    }

    /// <summary>
    /// Columns appear in argument order. A width of zero or less becomes one star, so that column
    /// takes what the fixed ones leave: with widths 0, 100 and 65 in a 400 px grid, the first
    /// column gets roughly 235 px.
    /// </summary>
    internal static DataGrid Create(params (string Header, string Binding, double Width)[] columns)
    {
        var table = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserResizeRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 42,
            GridLinesVisibility = DataGridGridLinesVisibility.Vertical,
            BorderThickness = new(0),
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            RowBackground = OverlayUi.Color("#182334"),
            AlternatingRowBackground = OverlayUi.Color("#1D2A3E"),
            SelectionMode = DataGridSelectionMode.Extended,
            Margin = new(0, 8, 0, 0)
        };
        var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        header.Setters.Add(new Setter(Control.BackgroundProperty, OverlayUi.Color("#101A2A")));
        header.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
        header.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        table.ColumnHeaderStyle = header;
        var cell = new Style(typeof(DataGridCell));
        cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 3, 7, 3)));
        cell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cell.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        table.CellStyle = cell;
        // Each Binding path is resolved against the item in ItemsSource, so it must name a
        // property on the row type.
        foreach (var (title, binding, width) in columns)
            table.Columns.Add(new DataGridTextColumn
            {
                Header = title,
                Binding = new System.Windows.Data.Binding(binding),
                ElementStyle = CellText(),
                Width = width <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width)
            });
        return table;
    }
}
