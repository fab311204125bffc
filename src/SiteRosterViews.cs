using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Obronex.Meter;

/// <summary>
/// The rows of a saved character's equipment and build, for the collection card.
/// </summary>
internal static class SiteRosterViews
{
    internal static IEnumerable<UIElement> Collection(SiteCharacter character)
    {
        yield return OverlayUi.Label($"{character.Mode} · {character.Role} · Daevanion {character.DaevanionPoints} points");
        if (character.Equipment.Length == 0) yield return OverlayUi.Label("Aucun équipement enregistré.");
        foreach (var item in character.Equipment)
            yield return Row(item.Label, item.Name, item.Icon, (item.Enchant > 0 ? " +" + item.Enchant : "") + (item.Exceed > 0 ? " · dépassement " + item.Exceed : "") + (item.Surpass > 0 ? " · transcendance " + item.Surpass : ""));
        if (character.Pet is { } pet) yield return Row("Familier · niv. " + pet.Level, pet.Name, pet.Icon);
        if (character.Wings is { } wings) yield return Row("Ailes", wings.Name, wings.Icon, wings.Enchant > 0 ? " +" + wings.Enchant : "");
        foreach (var title in character.Titles) yield return Row("Titre équipé", title.Name, title.Icon);
        if (character.Skills.Length == 0) yield break;
        yield return OverlayUi.Heading("Compétences du build", "Rangs enregistrés sur le site.");
        foreach (var skill in character.Skills) yield return Row("Rang " + skill.Rank + (skill.Specializations > 0 ? " · " + skill.Specializations + " spécialisation(s)" : ""), skill.Name, skill.Icon);
    }

    /// <summary>
    /// An icon outside the allowed hosts is left out and the row keeps its text.
    /// </summary>
    static DockPanel Row(string label, string name, string icon, string suffix = "")
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        if (SiteCharacter.ImageAllowed(icon))
        {
            var badge = new Image { Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0), Source = new BitmapImage(new Uri(icon)) };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
        }
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = name + suffix, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = OverlayUi.Color("#EDF3FF"), ToolTip = name + suffix });
        text.Children.Add(new TextBlock { Text = label, FontSize = 9, Foreground = OverlayUi.Color("#94ADCE") });
        row.Children.Add(text);
        return row;
    }
}
