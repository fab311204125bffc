using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Obronex.Meter;

/// <summary>
/// A borderless overlay window, and the helpers every such window uses: tool-window style,
/// click-through, dragging by a handle and moving a shared view to a new host.
/// </summary>
internal class OverlayWidget : Window
{
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);

    // GWL_EXSTYLE and the extended styles WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_APPWINDOW.
    private const int ExtendedStyle = -20, Transparent = 0x20, ToolWindow = 0x80, AppWindow = 0x40000;

    /// <summary>
    /// Needs the window handle, so callers run it from SourceInitialized or after Show.
    /// </summary>
    private static void SetExtendedStyle(Window window, int set, int clear)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        SetWindowLong(handle, ExtendedStyle, GetWindowLong(handle, ExtendedStyle) & ~clear | set);
    }

    /// <summary>Keeps the window off the taskbar and out of Alt+Tab.</summary>
    internal static void Utility(Window window) => SetExtendedStyle(window, ToolWindow, AppWindow);

    /// <summary>With enabled, mouse input passes through the window to what lies beneath.</summary>
    internal static void Through(Window window, bool enabled) =>
        SetExtendedStyle(window, enabled ? Transparent : 0, enabled ? 0 : Transparent);

    /// <summary>
    /// Moves the window while the left button is held on the handle, unless locked; finished runs
    /// once the button is released.
    /// </summary>
    internal static void Drag(Window window, FrameworkElement handle, Func<bool> locked, Action? finished) =>
        handle.MouseLeftButtonDown += (_, e) =>
        {
            if (locked() || e.ButtonState != MouseButtonState.Pressed) return;
            window.DragMove();
            finished?.Invoke();
        };

    /// <summary>
    /// An element has one parent, so a view reused in another host leaves its old one first.
    /// </summary>
    internal static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case Decorator decorator: decorator.Child = null; break;
            case ContentControl control: control.Content = null; break;
        }
    }
}
