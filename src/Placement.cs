/*
 * Computes where toolbar and popup windows sit against a screen area or a peer window, decides
 * whether combat overlays should show, and hides or restores overlay windows. The two docking
 * classes pair a Snap, which turns a dragged rectangle into an edge name and offset, with a Place,
 * which turns those back into a position. Edge names are the strings "Gauche", "Droite", "Haut"
 * and "Bas"; any other string falls back to the top-left corner.
 */
using WpfRect = System.Windows.Rect;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfWindow = System.Windows.Window;
using WpfVisibility = System.Windows.Visibility;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

internal static class ToolbarDocking
{
    /// <summary>
    /// Measures the bar's distance to each of the area's four sides and keeps the nearest. On a
    /// tie, MinBy keeps the earliest entry in the array order. If even the nearest side is farther
    /// than the given distance, the result is "Libre".
    /// </summary>
    internal static string Snap(WpfRect bar, WpfRect area, double distance = 26)
    {
        var edge = new[] { ("Gauche", Math.Abs(bar.Left - area.Left)), ("Droite", Math.Abs(bar.Right - area.Right)), ("Haut", Math.Abs(bar.Top - area.Top)), ("Bas", Math.Abs(bar.Bottom - area.Bottom)) }
            .MinBy(static x => x.Item2);
        return edge.Item2 <= distance ? edge.Item1 : "Libre";
    }

    internal static WpfPoint Place(string edge, WpfRect area, WpfSize size, double offset)
    {
        // Offset is a fraction of the free space along the edge. For example, an area 1000 high
        // with a bar 200 high and offset 0.5 gives Top + 400. A window larger than the area gets
        // zero free space and sits at Top or Left.
        offset = Math.Clamp(offset, 0, 1);
        return edge switch
        {
            "Gauche" => new(area.Left, area.Top + Math.Max(0, area.Height - size.Height) * offset),
            "Droite" => new(Math.Max(area.Left, area.Right - size.Width), area.Top + Math.Max(0, area.Height - size.Height) * offset),
            "Haut" => new(area.Left + Math.Max(0, area.Width - size.Width) * offset, area.Top),
            "Bas" => new(area.Left + Math.Max(0, area.Width - size.Width) * offset, Math.Max(area.Top, area.Bottom - size.Height)),
            _ => new(area.Left, area.Top)
        };
    }
}

internal static class PopupDocking
{
    /// <summary>
    /// Offset here is an absolute shift from the peer's top or left side, not a fraction, and gap
    /// keeps the popup 4 units clear of the peer.
    /// </summary>
    internal static WpfPoint Place(string edge, WpfRect peer, WpfSize size, double offset, double gap = 4) => edge switch
    {
        "Droite" => new(peer.Right + gap, peer.Top + offset),
        "Gauche" => new(peer.Left - size.Width - gap, peer.Top + offset),
        "Bas" => new(peer.Left + offset, peer.Bottom + gap),
        "Haut" => new(peer.Left + offset, peer.Top - size.Height - gap),
        _ => new(peer.Left, peer.Top)
    };

    internal static (string Edge, double Offset)? Snap(WpfRect own, WpfRect peer, double threshold = 20)
    {
        // An edge only counts if the two rectangles overlap by more than 28 along that edge, so
        // diagonal corner contact never snaps.
        var sideOverlap = Math.Min(own.Bottom, peer.Bottom) - Math.Max(own.Top, peer.Top) > 28;
        var verticalOverlap = Math.Min(own.Right, peer.Right) - Math.Max(own.Left, peer.Left) > 28;
        // Distances are measured from where Place would put the popup, gap included. For example,
        // with peer.Right 100 and own.Left 110, the distance is |110 - 100 - 4| = 6, which is
        // within 20, so the edge is "Droite".
        var edges = new[]
        {
            ("Droite", Math.Abs(own.Left - peer.Right - 4), sideOverlap),
            ("Gauche", Math.Abs(own.Right - peer.Left + 4), sideOverlap),
            ("Bas", Math.Abs(own.Top - peer.Bottom - 4), verticalOverlap),
            ("Haut", Math.Abs(own.Bottom - peer.Top + 4), verticalOverlap)
        }.Where(e => e.Item3 && e.Item2 <= threshold).OrderBy(static e => e.Item2).ToArray();
        // The offset is the shift along the edge that Place takes back, not the gap.
        return edges.Length == 0 ? null : (edges[0].Item1, edges[0].Item1 is "Droite" or "Gauche" ? own.Top - peer.Top : own.Left - peer.Left);
    }
}

internal static class OverlayVisibilityPolicy
{
    internal static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(30);

    // Combat widgets are a continuous read model: stale or inactive snapshots
    // never keep an overlay on screen.
    internal static bool Combat(HistorySessionSnapshot? snapshot, DateTime now)
    {
        if (snapshot is null || !snapshot.PlayerStats.Any(static p => p.IsUser && p.TotalDamage > 0)) return false;
        // The Max is safe because the check above guarantees at least one user entry.
        var last = snapshot.LastPersonalHit ?? snapshot.PlayerStats.Where(static p => p.IsUser).Max(static p => p.LastHit);
        var age = now.ToUniversalTime() - last.ToUniversalTime();
        // Hits stamped up to 2 seconds ahead of now still count, and the overlay shows for 30
        // seconds after the last hit.
        return age >= TimeSpan.FromSeconds(-2) && age < IdleDelay;
    }
}

internal sealed class OverlayFocusCycle
{
    private bool reading;
    internal int Generation { get; private set; }

    /// <summary>
    /// Each real change of the reading bumps Generation. A generation captured earlier then fails
    /// Accept, as it also does after Invalidate.
    /// </summary>
    internal bool Observe(bool value)
    {
        if (value == reading) return false;
        reading = value;
        Generation++;
        return true;
    }

    internal void Invalidate() => Generation++;
    internal bool Accept(int generation, bool foreground) => reading && foreground && generation == Generation;
}

internal sealed class OverlayVisibilityMask : IDisposable
{
    private readonly HashSet<WpfWindow> masked = [];

    internal void Apply(IEnumerable<WpfWindow> windows, Func<WpfWindow, bool> hide)
    {
        foreach (var window in windows.ToArray())
        {
            if (new WindowInteropHelper(window).Handle is 0) continue;
            var target = window.Visibility is WpfVisibility.Visible && hide(window);
            // A window is only recorded as masked or unmasked after Mask reports success, so a
            // failed call is retried on the next Apply.
            if (target != masked.Contains(window) && WindowPresentation.Mask(window, target))
            {
                if (target) masked.Add(window); else masked.Remove(window);
            }
        }
        // Drops windows whose handle is gone so the set does not hold closed windows.
        masked.RemoveWhere(static w => new WindowInteropHelper(w).Handle is 0);
    }

    public void Dispose()
    {
        foreach (var window in masked.ToArray()) WindowPresentation.Mask(window, false);
        masked.Clear();
    }
}
