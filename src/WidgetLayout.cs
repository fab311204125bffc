namespace Obronex.Meter;

/// <summary>
/// Saved place of one module window, keyed by module name in MeterPreferences.WidgetLayouts.
/// Dock is the toolbar edge the window sticks to ("Libre" when free) and AnchorOffset its shift
/// along that edge; Left and Top stay null until the window is first placed.
/// </summary>
public sealed class WidgetLayout
{
    public string Dock { get; set; } = "Libre";
    public string Anchor { get; set; } = "Jeu";
    public double DockOffset { get; set; }
    public double AnchorOffset { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
}
