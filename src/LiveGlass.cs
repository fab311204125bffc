using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Obronex.Meter;

internal static class LiveGlass
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr handle,
        IntPtr after,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// Per-window styling state is keyed weakly by the window, so an entry lives only as long as
    /// its window does and no explicit removal is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Appearance> Windows = new();
    private sealed class Appearance
    {
        internal bool Transparent;
        internal bool Native;
        internal bool Layered;
        internal bool ClickThrough;
        internal bool Compatible;
        internal int LayoutDepth;
        internal bool LayeredBackdrop = true;
        internal readonly List<Window> Backdrops = [];
        internal double Opacity = 0.9;
        internal readonly List<Border> Surfaces = [];
    }
    /// <summary>
    /// Scope returned by Layout. Disposing it only refreshes once the outermost nested scope ends,
    /// so nested Layout calls cost one refresh in total.
    /// </summary>
    private sealed class LayoutChange(Window window, Appearance appearance) : IDisposable
    {
        public void Dispose()
        {
            if (--appearance.LayoutDepth != 0) return;
            // Each dynamic control completes its own measurement before its
            // matching translucent frame is resized around the final bounds.
            window.UpdateLayout();
            Refresh(window);
        }
    }


    /// <summary>
    /// Native backdrops need Windows 11 22H2 (build 22621) or later and are off under high
    /// contrast.
    /// </summary>
    internal static bool NativeSupported =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621) &&
        !SystemParameters.HighContrast;

    internal static bool IsNative(Window window) =>
        Windows.TryGetValue(window, out var state) && state.Native;

    // Dynamic surfaces are instrumented at DPS, skill, and bookkeeping rates,
    // not once per animation frame. A native backdrop is a topmost HWND; AERO
    // traffic must never start merely because a surface was remounted or
    // remeasured. Only ordinary moves/resizes, visibility, and opacity changes
    // refresh it immediately.
    internal static IDisposable Layout(Window window)
    {
        // Raising the depth first makes every Refresh during the scope return early until the
        // matching Dispose brings it back to zero.
        var state = Windows.GetOrCreateValue(window);
        ++state.LayoutDepth;
        // The host and every mounted backdrop can remeasure before hidden
        // backdrops anchored at a stale size are refreshed at the end.
        WindowPresentation.Hold(window);
        foreach (var backdrop in state.Backdrops)
            WindowPresentation.Hold(backdrop);
        return new LayoutChange(window, state);
    }
    internal static void Configure(Window window, bool preserveLayered = false, bool layeredBackdrop = true, bool streamGlass = false)
    {
        var state = Windows.GetOrCreateValue(window);
        state.Compatible = OverlayStreamCompatibility.Enabled;
        if (state.Compatible)
            OverlayStreamCompatibility.Configure(window, true);
        // Overlay windows must never enter a translucent WPF HWND when stream
        // compatibility is enabled.
        state.Native = NativeSupported && !state.Compatible;
        // Layered mode and per-surface backdrops are both forced off when stream compatibility is
        // on, whatever the caller asked for.
        state.Layered = preserveLayered && !state.Compatible;
        state.LayeredBackdrop = layeredBackdrop && !state.Compatible;

        WindowPresentation.Install(window);
        // A preserved layered window keeps WPF transparency, so only a non-layered native window
        // switches to the DWM chrome path.
        if (state.Native && !preserveLayered)
        {
            // Per-pixel WPF drawings are transparent. The native backdrop owns
            // every frosted or opaque surface.
            window.AllowsTransparency = false;
            // A 4 px resize border with a full glass frame and 14 px corners lets DWM draw the
            // backdrop across the whole client area.
            Chrome(window, 4);
        }

        window.SourceInitialized += (_,_) =>
        {
            // Overlays are tool windows and never occupy taskbar space.
            if (!window.ShowInTaskbar && !state.Compatible) OverlayWidget.Utility(window);
            if (state.Native && !preserveLayered)
            {
                PrepareComposition(window);
                // ApplyBackdrop can fail after the handle exists, in which case Native drops to
                // false and later refreshes stop creating backdrops.
                state.Native = WindowAppearance.ApplyBackdrop(window);
            }
            SetOpacity(window, state.Opacity);
        };
        if (state.Layered)
        {
            window.IsVisibleChanged += (_, _) => Refresh(window);
            window.LocationChanged += (_, _) => Refresh(window);
            window.SizeChanged += (_, _) => Refresh(window);
            window.StateChanged += (_, _) => Refresh(window);
            window.Loaded += (_, _) => Refresh(window);
            // Backdrop windows are not owned by the overlay, so they would outlive it unless
            // closed here. The list is copied first because closing may touch it.
            window.Closed += (_, _) =>
            {
                foreach (var backdrop in state.Backdrops.ToArray()) backdrop.Close();
                state.Backdrops.Clear();
            };
        }
    }

    internal static void RegisterSurface(Window window, Border surface)
    {
        surface.BorderThickness = new Thickness(0);
        surface.BorderBrush = Brushes.Transparent;
        Windows.GetOrCreateValue(window).Surfaces.Add(surface);
    }

    internal static void Reapply(Window window)
    {
        if (Windows.TryGetValue(window, out var state)) SetOpacity(window, state.Opacity);
    }

    private static void Chrome(Window window, int resize) =>
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(resize),
            GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
            CornerRadius = new CornerRadius(14),
            UseAeroCaptionButtons = false
        });

    private static void ClearComposition(Window window)
    {
        // WPF already owns the HWND's live Acrylic/Mica backdrop. Its initial
        // tiny composition surface can otherwise remain a fully transparent top
        // strip, leaving a recognisably old white squircle over the DWM
        // rounded/shadowed surface.
        if (HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.CompositionTarget is { } target)
            target.BackgroundColor = Colors.Transparent;
    }
    private static void PrepareComposition(Window window, bool inputTransparent = false)
    {
        ClearComposition(window);
        var hwnd = new WindowInteropHelper(window).Handle;
        WindowAppearance.DisableTransitions(hwnd);
        // Message numbers are WM_NCHITTEST (0x0084), WM_MOUSEACTIVATE (0x0021) and WM_ERASEBKGND
        // (0x0014). Claiming the erase stops GDI from painting over the composed surface.
        HwndSource.FromHwnd(hwnd)?.AddHook((IntPtr handle, int message, IntPtr w, IntPtr l, ref bool handled) =>
        {
            // Input-transparent backdrops let hits pass through and never
            // take activation from the overlay.
            if (inputTransparent && message == 0x0084) { handled = true; return -1; } // HTTRANSPARENT
            if (inputTransparent && message == 0x0021) { handled = true; return 3; } // MA_NOACTIVATE
            if (message == 0x0014) { handled = true; return 1; } // Transparent surfaces stay composition clients.
            return 0;
        });
    }

    internal static void SetClickThrough(Window window, bool enabled)
    {
        if (!Windows.TryGetValue(window, out var state)) return;
        state.ClickThrough = enabled;
        Refresh(window);
    }

    /// <summary>
    /// Returns zero when the window has no backdrops or is unknown.
    /// </summary>
    internal static IntPtr BackdropHandle(Window window) => BackdropHandles(window).FirstOrDefault();

    internal static IntPtr[] BackdropHandles(Window window)
    {
        if (!Windows.TryGetValue(window, out var state)) return [];
        return state.Backdrops.Select(glass => new WindowInteropHelper(glass).Handle).ToArray();
    }

    private static void HideBackdrops(Appearance appearance)
    {
        foreach (var backdrop in appearance.Backdrops) backdrop.Hide();
    }

    // Shared frost is tied to the surface it actually shades, never to the
    // whole owner window. Each visible surface gets its own non-owned backdrop
    // window ordered directly beneath the overlay.
    internal static void Refresh(Window window)
    {
        // Nothing happens while a layout scope is open, or for windows that are not both layered
        // and native.
        if (!Windows.TryGetValue(window, out var appearance) ||
            appearance.LayoutDepth > 0 ||
            !appearance.Layered || !appearance.Native) return;
        if (!appearance.LayeredBackdrop || !window.IsVisible ||
            window.WindowState == WindowState.Minimized || appearance.ClickThrough ||
            appearance.Transparent)
        {
            HideBackdrops(appearance);
            return;
        }
        // If no surfaces were registered, the window's root Border is used as the single shaded
        // surface. With neither, all backdrops are hidden by the trailing loop.
        List<Border> surfaces = appearance.Surfaces.Count > 0
            ? appearance.Surfaces
            : window.Content is Border fallback ? [fallback] : [];
        int used = 0;
        IntPtr after = new WindowInteropHelper(window).Handle;
        // SWP_NOACTIVATE and SWP_NOOWNERZORDER.
        const uint noactivate = 0x0010, noownerzorder = 0x0200;
        foreach (var border in surfaces)
        {
            // Collapsed or zero-size surfaces are skipped without consuming a backdrop, so
            // backdrops are reused in order only for visible surfaces.
            if (!border.IsVisible || border.ActualWidth < 1 || border.ActualHeight < 1) continue;
            var origin = border.PointToScreen(new Point(0, 0));
            var extent = border.PointToScreen(new Point(border.ActualWidth, border.ActualHeight));
            // Sizes are in physical pixels taken from screen points and are never below 1. For
            // example, a 200.4 by 99.6 px surface gives a 200 by 100 window.
            int pixelW = Math.Max(1, (int)Math.Round(extent.X - origin.X));
            int pixelH = Math.Max(1, (int)Math.Round(extent.Y - origin.Y));
            // Backdrop windows are created lazily and kept for reuse. The pool only grows, and
            // surplus windows are hidden below.
            if (used == appearance.Backdrops.Count)
        {
            var backdrop = new Window
            {
                Icon = UiAssets.Brand,
                WindowStyle = WindowStyle.None,
                Background = Brushes.Transparent,
                Content = new Border { Background = Brushes.Transparent },
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                IsHitTestVisible = false,
                ResizeMode = ResizeMode.CanResize,
                Width = 1,
                Height = 1,
                Left = window.Left,
                Top = window.Top
            };
            WindowChrome.SetWindowChrome(backdrop, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
                CornerRadius = default,
                UseAeroCaptionButtons = false
            });
            WindowPresentation.Install(backdrop);
            backdrop.SourceInitialized += (_,_) =>
            {
                PrepareComposition(backdrop, inputTransparent: true);
                OverlayWidget.Utility(backdrop);
                OverlayWidget.Through(backdrop, true);
                // A failed blur on any backdrop clears Native for the whole overlay, which the
                // checks below turn into hiding every backdrop.
                appearance.Native = WindowAppearance.ApplyOverlayBlur(backdrop);
                WindowAppearance.ExtendGlass(backdrop);
            };
            appearance.Backdrops.Add(backdrop);
        }
            var glass = appearance.Backdrops[used++];
            glass.Topmost = window.Topmost;
            glass.Opacity = 1;
            var dpi = VisualTreeHelper.GetDpi(window);
            // WPF window geometry is in DIPs, so physical pixels are divided by the owner's DPI
            // scale. At 150%, 300 px becomes 200 DIP.
            glass.Width = pixelW / dpi.DpiScaleX;
            glass.Height = pixelH / dpi.DpiScaleY;
            glass.Left = origin.X / dpi.DpiScaleX;
            glass.Top = origin.Y / dpi.DpiScaleY;
            var helper = new WindowInteropHelper(glass);
            helper.EnsureHandle();
            // EnsureHandle runs SourceInitialized, which may just have set Native to false.
            if (!appearance.Native) { HideBackdrops(appearance); return; }
            ClearComposition(glass);
            WindowAppearance.ExtendGlass(glass);
            WindowAppearance.RoundOverlay(helper.Handle);
            // Position before the first Show so the backdrop cannot flash at
            // its initial 1x1 placement.
            SetWindowPos(helper.Handle, after,
                (int)Math.Round(origin.X), (int)Math.Round(origin.Y), pixelW, pixelH, noactivate | noownerzorder);
            if (glass.Visibility != Visibility.Visible) glass.Show();
            // Keep the owning overlay window foreground; each backdrop is
            // ordered beneath the previous one.
            if (!appearance.Native) { HideBackdrops(appearance); return; }
            var backdropHandle = new WindowInteropHelper(glass).Handle;
            // The position is set again after Show because showing can reorder the window. Each
            // backdrop is inserted after the previous one, keeping the chain beneath the overlay.
            SetWindowPos(backdropHandle, after,
                (int)Math.Round(origin.X), (int)Math.Round(origin.Y), pixelW, pixelH, noactivate | noownerzorder);
            after = backdropHandle;
            WindowAppearance.RoundOverlay(backdropHandle);
        }
        for (int index = used; index < appearance.Backdrops.Count; index++)
            appearance.Backdrops[index].Hide();
    }

    /// <summary>
    /// The top stop is 20 alpha more opaque than the bottom, capped at 255. The default 190 gives
    /// 210 at the top.
    /// </summary>
    internal static Brush Surface(string hex = "#182639", byte alpha = 190)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        if (SystemParameters.HighContrast) return new SolidColorBrush(color);
        return LivePalette.Theme(new LinearGradientBrush(new GradientStopCollection
        {
            // The interior surface provides most of the readable contrast;
            // the backdrop supplies frost and refraction rather than making
            // the whole window visibly opaque.
            new(Color.FromArgb((byte)Math.Min(255, alpha + 20), color.R, color.G, color.B), 0),
            new(Color.FromArgb(alpha, color.R, color.G, color.B), 1)
        }, 90));
    }
    internal static void TransparentSurface(Window window)
    {
        Windows.GetOrCreateValue(window).Transparent = true;
        SetOpacity(window, 1);
    }

    internal static void SetOpacity(Window window, double opacity)
    {
        if (!Windows.TryGetValue(window, out var state))
        {
            window.Opacity = opacity;
            return;
        }
        // Stored opacity is clamped to 0.25–1. The window itself stays at 1 and the surface
        // brushes carry the translucency.
        state.Opacity = Math.Clamp(opacity, 0.25, 1);
        window.Opacity = 1;
        // Stream-compatible windows without native support have no backdrop to fade, so
        // whole-window opacity is used instead.
        if (state.Compatible &&
            !NativeSupported && !SystemParameters.HighContrast) window.Opacity = state.Opacity;
        if (state.Transparent)
        {
            // A fully transparent surface stays clear instead of becoming an
            // opaque rounded card.
            if (window.Content is Border clearSurface) clearSurface.Background = Brushes.Transparent;
            HideBackdrops(state);
            return;
        }
        else if (window.Content is Border surface)
        {
            surface.BorderThickness = new Thickness(0);
            surface.BorderBrush = Brushes.Transparent;
            // Editable is applied before Opacity is set on the result.
            var brush = LivePalette.Editable(surface.Background ?? Surface());
            brush.Opacity = SystemParameters.HighContrast ||
                (state.Compatible && !NativeSupported) ? 1 : state.Opacity;
            surface.Background = brush;
        }
        foreach (var surface in state.Surfaces)
        {
            var brush = LivePalette.Editable(surface.Background ?? Surface());
            brush.Opacity = SystemParameters.HighContrast ||
                (state.Compatible && !NativeSupported) ? 1 : state.Opacity;
            surface.Background = brush;
        }
        Refresh(window);
    }
}
