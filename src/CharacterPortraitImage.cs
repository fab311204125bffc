using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>
/// The portrait of an account character in the character picker, found like the home
/// portrait from the public rankings. A new character or an unload drops the picture and any
/// reading still running.
/// </summary>
public sealed class CharacterPortraitImage : Image
{
    private int revision;

    public CharacterPortraitImage()
    {
        Stretch = Stretch.UniformToFill;
        Loaded += (_, _) => Show();
        DataContextChanged += (_, _) => Show();
        Unloaded += (_, _) => Show();
    }

    private async void Show()
    {
        var version = ++revision;
        Source = null;
        if (!IsLoaded || DataContext is not SiteCharacterChoice choice) return;
        var url = await GameArtwork.Portrait(new SiteCharacter(choice.Id, choice.Name, choice.ClassLabel, null, null, "", "", 0, "", false, [], [], null!, null!, [], choice.Server ?? ""));
        var image = url is null || version != revision ? null : await GameArtwork.Load(url, 48);
        if (version == revision && image is not null) Source = image;
    }
}
