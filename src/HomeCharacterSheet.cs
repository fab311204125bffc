/*
 * Builds a character sheet panel with an identity card (avatar, name, subtitle and stat tiles), an
 * expandable progress section and two columns of equipment tiles. Update clears and rebuilds all
 * content from a SiteCharacter on every call, and shows a placeholder sheet when the character is
 * null. The Summary tile panel and the progress section's open state live on the instance, so they
 * carry over from one rebuild to the next. AnimateIn fades and slides the sheet in, but only on
 * its first paint.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDpsMeter.Core;

namespace Obronex.Meter;

internal sealed class HomeCharacterSheet : StackPanel
{
    /// <summary>
    /// Remembers whether the progress section was open, so the next Update reopens it the same way.
    /// </summary>
    private bool progressExpanded;

    /// <summary>
    /// The stat tile panel is created once and reused: Update empties it and moves it under the new
    /// identity panel.
    /// </summary>
    internal readonly WrapPanel Summary;

    /// <summary>
    /// Slots shown in the left gear column, in display order; every other slot goes to the
    /// accessories column.
    /// </summary>
    internal static readonly string[] LeftSlots = ["weapon", "offhand", "head", "shoulders", "chest", "hands", "belt", "legs", "feet", "cape"];

    public HomeCharacterSheet()
    {
        Summary = new WrapPanel
        {
            Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
        };
    }

    internal static bool IsLeft(string slot)
    {
        return LeftSlots.Contains(slot);
    }

    /// <summary>
    /// The first painted sheet fades and slides in; a sheet already painted appears as it is.
    /// </summary>
    internal void AnimateIn(bool firstPaint)
    {
        // Only the first paint animates; later calls leave opacity and transform as they are.
        if (!firstPaint) return;
        var duration = TimeSpan.FromMilliseconds(280);
        var slide = new TranslateTransform(0, 10);
        RenderTransform = slide;
        // Opacity goes from 0 to 1 while the slide moves up from 10 px to 0, both over 280 ms;
        // only the slide uses cubic easing.
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration));
        slide.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(10, 0, duration) { EasingFunction = new System.Windows.Media.Animation.CubicEase() });
    }

    internal void AttachSummary(OverlayWidget widget)
    {
    }

    internal void Update(SiteCharacter? character, bool loadArtwork = true)
    {
        // Summary is detached from the previous identity panel first, because a WPF element can
        // have only one parent and adding it again would throw.
        if (Summary.Parent is Panel panel)
        {
            panel.Children.Remove(Summary);
        }
        Children.Clear();
        Summary.Children.Clear();
        Background = OverlayUi.Color("#101824");
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(62.0)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        Grid avatar = new Grid
        {
            Width = 48.0,
            Height = 48.0,
            VerticalAlignment = VerticalAlignment.Top,
            Clip = new EllipseGeometry(new Point(24.0, 24.0), 24.0, 24.0),
            Background = OverlayUi.Color("#304E77")
        };
        avatar.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(character?.Name) ? "?" : StringInfo.GetNextTextElement(character.Name),
            Foreground = Brushes.White,
            FontSize = 21.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The portrait image is added on top of the initial, so the letter remains when artwork is
        // off or the portrait is not allowed.
        if (character != null && loadArtwork && SiteCharacter.PortraitAllowed(character.Portrait))
        {
            Image image = new() { Width = 48.0, Height = 48.0, Stretch = Stretch.UniformToFill };
            GameArtwork.Bind(image, character.Portrait);
            avatar.Children.Add(image);
        }
        grid.Children.Add(avatar);
        StackPanel identity = new();
        Grid.SetColumn(identity, 1);
        identity.Children.Add(HomeSurface.Caption("MON PERSONNAGE"));
        identity.Children.Add(HomeSurface.Title(character?.Name ?? "Ton aventure commence ici"));
        string subtitle;
        if (character == null)
        {
            subtitle = "Connecte ton compte Obronex pour retrouver ton personnage.";
        }
        else
        {
            // The parts join into text like "Templar · niveau 45 · mode". A null level stays "—",
            // and NCsoft data shows "Profil public" in place of the mode.
            string[] parts = new string[] { character.ClassLabel, " · niveau ", "—", " · ", null };
            int? level = character.Level;
            parts[2] = level?.ToString() ?? "—";
            parts[4] = ((character.DataSource == "NCsoft") ? "Profil public" : character.Mode);
            subtitle = string.Concat(parts);
        }
        identity.Children.Add(OverlayUi.Label(subtitle));
        if (character != null)
        {
            (string Label, string Value)[] baseTiles = [("GS", character.GearScore?.ToString("#,0.###") ?? "—"), ("Serveur", string.IsNullOrWhiteSpace(character.Server) ? "—" : character.Server), ("Rôle", string.IsNullOrWhiteSpace(character.Role) ? "—" : character.Role), ("Daevanion", character.DaevanionSummary ?? character.DaevanionPoints.ToString())];
            int? power = character.CombatPower;
            (string Label, string Value)[] powerTile = power.HasValue
                ? [("Puissance", (power ?? 0).ToString("N0"))]
                : [];
            (string, string)[] tiles = baseTiles.Concat(powerTile).ToArray();
            for (int i = 0; i < tiles.Length; i++)
            {
                (string label, string value) = tiles[i];
                StackPanel tile = new() { MinWidth = 92.0 };
                tile.Children.Add(HomeSurface.Caption(label.ToUpperInvariant()));
                tile.Children.Add(new TextBlock
                {
                    Text = value,
                    Foreground = OverlayUi.Color((label == "GS") ? "#E9CE8B" : "#E3EDFA"),
                    FontSize = 13.0,
                    FontWeight = FontWeights.SemiBold
                });
                Summary.Children.Add(new Border
                {
                    Child = tile,
                    Padding = new Thickness(10.0, 7.0, 10.0, 7.0),
                    Margin = new Thickness(0.0, 0.0, 6.0, 6.0),
                    Background = OverlayUi.Color("#1F2D40"),
                    CornerRadius = new CornerRadius(5.0)
                });
            }
            identity.Children.Add(Summary);
        }
        grid.Children.Add(identity);
        Children.Add(HomeSurface.Card(grid));
        if (character != null)
        {
            Expander progress = OverlayUi.LazyFold("Évolution · GS, puissance et niveau", () => ProgressCharts.Character(character.History));
            progress.IsExpanded = progressExpanded;
            // These handlers copy the open state into progressExpanded, so the expander built by
            // the next Update starts the same way.
            progress.Expanded += delegate
            {
                progressExpanded = true;
            };
            progress.Collapsed += delegate
            {
                progressExpanded = false;
            };
            Children.Add(progress);
        }
        Grid equipment = new()
        {
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        };
        equipment.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        equipment.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(12.0)
        });
        equipment.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        StackPanel gear = new();
        StackPanel accessories = new();
        Grid.SetColumn(accessories, 2);
        equipment.Children.Add(gear);
        equipment.Children.Add(accessories);
        gear.Children.Add(HomeSurface.Caption("ARMES ET ARMURE"));
        accessories.Children.Add(HomeSurface.Caption("ACCESSOIRES"));
        foreach (SiteCharacterItem item in (character?.Equipment ?? Array.Empty<SiteCharacterItem>()).OrderBy(delegate (SiteCharacterItem i)
        {
            bool left = IsLeft(i.Slot);
            // Left slots sort by their LeftSlots index, from weapon 0 to cape 9. Accessories sort
            // by 100 plus their index in this list, so ring gives 103. An unlisted accessory slot
            // gets IndexOf -1, which is 99, so it sorts ahead of the listed accessories.
            int result = ((!left) ? (100 + Array.IndexOf(new string[] { "necklace", "earrings", "earrings2", "ring", "ring2", "bracelet", "bracelet2", "amulet", "rune1", "rune2" }, i.Slot)) : Array.IndexOf(LeftSlots, i.Slot));
            return result;
        }))
        {
            bool left = IsLeft(item.Slot);
            (left ? gear : accessories).Children.Add(EquipmentTile(item, loadArtwork, character?.DataSource == "NCsoft"));
        }
        // Each column starts with its caption, so a count of 1 means no item landed there, and a
        // placeholder card is shown instead.
        if (gear.Children.Count == 1)
        {
            gear.Children.Add(HomeSurface.Card(OverlayUi.Label("Aucun équipement synchronisé.")));
        }
        if (accessories.Children.Count == 1)
        {
            accessories.Children.Add(HomeSurface.Card(OverlayUi.Label("Aucun accessoire synchronisé.")));
        }
        Children.Add(equipment);
        // Incomplete builds get a note after the equipment, saying the missing data stays unknown.
        if (character != null && character.Incomplete)
        {
            Children.Add(OverlayUi.Label("Build partiel · les données manquantes restent inconnues."));
        }
    }

    private static Border EquipmentTile(SiteCharacterItem item, bool loadArtwork, bool publicData = false)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(40.0)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        // The image starts as the unknown icon, which stays in place when loadArtwork is false.
        Image image = new()
        {
            Width = 30.0,
            Height = 30.0,
            Source = UiAssets.Unknown,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (loadArtwork)
        {
            GameArtwork.Bind(image, item.Icon);
        }
        grid.Children.Add(image);
        StackPanel labels = new()
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(labels, 1);
        labels.Children.Add(HomeSurface.Caption(item.Label));
        labels.Children.Add(new TextBlock
        {
            Text = item.Name + ((item.Enchant > 0) ? (" +" + item.Enchant) : ""),
            Foreground = OverlayUi.Color("#E3EDFA"),
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(labels);
        Border border = HomeSurface.Card(grid);
        border.Padding = new Thickness(9.0, 7.0, 9.0, 7.0);
        border.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
        // For public NCsoft data, the tooltip shows a note about the source in place of the
        // transcendence value.
        border.ToolTip = item.Name + " · dépassement " + item.Exceed + (publicData ? " · profil public NCsoft" : " · transcendance " + item.Surpass);
        return border;
    }
}
