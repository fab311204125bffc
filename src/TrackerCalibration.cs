using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Obronex.Meter;

/// <summary>
/// Shows a frozen screenshot over the game window so a zone can be framed with the mouse.
/// Selection is the framed zone in fractions of the screenshot; it stays null when the window is
/// closed with Échap or the frame is too small.
/// </summary>
internal sealed class TrackerCalibration : Window
{
    private readonly Image picture = new() { Stretch = Stretch.Fill };
    private readonly Canvas canvas = new() { Background = Brushes.Transparent, Cursor = Cursors.Cross };
    private readonly Rectangle frame = new() { StrokeThickness = 2, Visibility = Visibility.Collapsed };
    private Point? start;

    internal TrackerRegion? Selection { get; private set; }
    /// <summary>The screenshot the zone was framed on.</summary>
    internal byte[]? Snapshot { get; private set; }

    internal TrackerCalibration(GameFrame game, string instruction)
    {
        Title = "AionLive · " + instruction;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; ShowInTaskbar = false;
        Background = Brushes.Black;
        frame.Stroke = OverlayUi.Color("#E4CE98");
        frame.Fill = OverlayUi.Color("#33E4CE98");
        canvas.Children.Add(frame);
        var hint = OverlayUi.Label(instruction + " · Échap pour annuler");
        var grid = new Grid();
        grid.Children.Add(picture);
        grid.Children.Add(canvas);
        grid.Children.Add(new Border
        {
            Child = hint, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 12, 0, 0), CornerRadius = new CornerRadius(6),
            Background = OverlayUi.Color("#E6121D2F"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
        });
        Content = grid;
        // The game frame is in physical pixels and the window in device-independent units, so it is
        // placed once the monitor's DPI is known.
        SourceInitialized += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = game.X / dpi.DpiScaleX; Top = game.Y / dpi.DpiScaleY;
            Width = game.Width / dpi.DpiScaleX; Height = game.Height / dpi.DpiScaleY;
        };
        canvas.MouseLeftButtonDown += (_, e) => { start = e.GetPosition(canvas); canvas.CaptureMouse(); Draw(start.Value, start.Value); };
        canvas.MouseMove += (_, e) => { if (start is { } from) Draw(from, e.GetPosition(canvas)); };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is not { } from) return;
            start = null;
            canvas.ReleaseMouseCapture();
            var to = e.GetPosition(canvas);
            var region = new TrackerRegion(Math.Min(from.X, to.X) / canvas.ActualWidth, Math.Min(from.Y, to.Y) / canvas.ActualHeight,
                Math.Abs(to.X - from.X) / canvas.ActualWidth, Math.Abs(to.Y - from.Y) / canvas.ActualHeight);
            if (!region.Valid) { frame.Visibility = Visibility.Collapsed; return; }
            Selection = region;
            Close();
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private void Draw(Point from, Point to)
    {
        Canvas.SetLeft(frame, Math.Min(from.X, to.X)); Canvas.SetTop(frame, Math.Min(from.Y, to.Y));
        frame.Width = Math.Abs(to.X - from.X); frame.Height = Math.Abs(to.Y - from.Y);
        frame.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the screenshot, decoded off the interface thread.</summary>
    internal async Task Freeze(byte[] png)
    {
        Snapshot = png;
        picture.Source = await Task.Run(() =>
        {
            using var stream = new MemoryStream(png);
            var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            image.Freeze();
            return image;
        });
        Activate();
    }
}
