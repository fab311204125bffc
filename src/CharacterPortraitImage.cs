using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>
/// The round portrait of an account character in the character picker, found like the home
/// portrait from the public rankings.
/// </summary>
public sealed class CharacterPortraitImage : Image
{
    private int revision;

    public CharacterPortraitImage()
    {
        Stretch = Stretch.UniformToFill;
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
        if (DataContext is not SiteCharacterChoice choice) return;
        var url = await GameArtwork.Portrait(new SiteCharacter(choice.Id, choice.Name, choice.ClassLabel, null, null, "", "", 0, "", false, [], [], null!, null!, [], choice.Server ?? ""));
        if (version != revision || url is null) return;
        var image = await GameArtwork.Load(url, 48);
        if (version == revision && IsLoaded && DataContext == choice) Source = image;
    }
}
