/*
 * Round avatar that loads a ranking entry's portrait asynchronously and drops results that arrive
 * after the entry or the loaded state has changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

public sealed class RankingAvatarImage : Image
{
    private int revision;

    public RankingAvatarImage()
    {
        Stretch = Stretch.UniformToFill;
        // The clip is an ellipse centred on the control; a 48×48 control gives radius 24 at
        // (24,24).
        SizeChanged += (_, _) => Clip = new EllipseGeometry(new Point(ActualWidth / 2, ActualHeight / 2), ActualWidth / 2, ActualHeight / 2);
        Loaded += (_, _) => Refresh();
        DataContextChanged += (_, _) =>
        {
            revision++;
            Source = null;
            if (IsLoaded) Refresh();
        };
        Unloaded += (_, _) =>
        {
            revision++;
            Source = null;
        };
    }

    private async void Refresh()
    {
        var version = ++revision;
        if (DataContext is not HomeRankingsView.Entry entry || !SiteCharacter.PortraitAllowed(entry.Portrait)) return;
        var image = await GameArtwork.Load(entry.Portrait, 48);
        // Each DataContext change or unload bumps revision, so a late image is discarded.
        if (version == revision && IsLoaded && DataContext == entry) Source = image;
    }
}
