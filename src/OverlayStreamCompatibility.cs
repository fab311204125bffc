using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Obronex.Meter.OverlayStream;

namespace Obronex.Meter;

internal static class OverlayStreamCompatibility
{
    internal static bool Enabled;

    internal static void Configure(Window window, bool nativeGlass = false)
    {
        // Transparency stays off because the glass comes from DWM and window chrome, not from WPF
        // layered windows.
        window.AllowsTransparency = false;
        // Without native glass support an opaque dark colour is used, so the window is never
        // see-through with nothing behind it.
        window.Background = nativeGlass && LiveGlass.NativeSupported ? Brushes.Transparent : OverlayUi.Color("#101824");
        window.Opacity = 1;

        // Preserve the native DWM resize frame. Windows requires a valid
        // resize border for system edge cursors and drag resize.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(4),
            GlassFrameThickness = nativeGlass && LiveGlass.NativeSupported ? WindowChrome.GlassFrameCompleteThickness : new Thickness(0),
            CornerRadius = new CornerRadius(14),
            UseAeroCaptionButtons = false
        });
        // The native handle only exists once the source is initialized, so all HWND calls wait for
        // this event.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Clears any display affinity so the overlay remains visible to screen capture.
            GameTrackerCapture.SetWindowDisplayAffinity(hwnd, 0); // WDA_NONE

            WindowAppearance.RoundOverlay(hwnd);
            if (nativeGlass && LiveGlass.NativeSupported)
            {
                // Compose the DWM mist over the desktop backdrop, never the
                // WebView's opaque page — it cancels the Acrylic entirely.
                if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
                    target.BackgroundColor = Colors.Transparent;
                // Blur and glass extension are applied after the composition background is
                // cleared, so the backdrop shows through.
                WindowAppearance.ApplyOverlayBlur(window);
                WindowAppearance.ExtendGlass(window);
            }
        };
    }
}
