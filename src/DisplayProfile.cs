/*
 * Holds a snapshot of the overlay's layout and display settings so they can be saved per combat
 * situation and put back later. Capture copies the current MeterPreferences values into a new
 * profile, and Restore writes them back. Each property maps to one preference, though some names
 * differ (Players is MaxPlayers, Topmost is AlwaysOnTop). Defaults apply to any field a profile
 * never had set.
 */
namespace Obronex.Meter;

/// <summary>Remembered overlay geometry and presentation choices for one combat situation.</summary>
public sealed class DisplayProfile
{
    public string Mode { get; set; } = "Normal";
    public double Width { get; set; } = 420;
    public double Height { get; set; } = 260;
    public double Opacity { get; set; } = .90;
    /// <summary>
    /// A null position is carried through Capture and Restore unchanged rather than replaced by a
    /// coordinate.
    /// </summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    public int Players { get; set; } = 5;
    public bool AutoShowGroupDps { get; set; } = true;
    public bool Critical { get; set; }
    public bool Share { get; set; } = true;
    public bool PersonalDps { get; set; }
    public bool Locked { get; set; }
    public bool Dps { get; set; } = true;
    public bool Damage { get; set; } = true;
    public bool Topmost { get; set; } = true;
    public string Sort { get; set; } = "DPS";

    public static DisplayProfile Capture(MeterPreferences p) => new()
    {
        Mode = p.OverlayMode, Width = p.Width, Height = p.Height, Left = p.Left, Top = p.Top,
        Opacity = p.Opacity, Players = p.MaxPlayers, AutoShowGroupDps = p.AutoShowGroupDps,
        Critical = p.ShowCritical, Share = p.ShowShare, Locked = p.PositionLocked,
        Dps = p.ShowDps, PersonalDps = p.ShowPersonalDps, Damage = p.ShowDamage, Topmost = p.AlwaysOnTop,
        Sort = p.Sort
    };

    public void Restore(MeterPreferences p)
    {
        p.OverlayMode = Mode; p.Width = Width; p.Height = Height; p.Left = Left; p.Top = Top;
        p.Opacity = Opacity; p.MaxPlayers = Players; p.AutoShowGroupDps = AutoShowGroupDps;
        p.ShowCritical = Critical; p.ShowShare = Share; p.PositionLocked = Locked;
        p.ShowDps = Dps; p.ShowPersonalDps = PersonalDps; p.ShowDamage = Damage; p.AlwaysOnTop = Topmost;
        p.Sort = Sort;
        // Normalize runs after every value has been assigned, so it sees the restored profile as a
        // whole rather than a half-written mix of old and new values.
        p.Normalize();
    }
}
