using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDpsMeter.Core;

namespace Obronex.Meter;

internal sealed class HomeCharacterSheet : StackPanel
{
    private bool progressExpanded;

    internal readonly WrapPanel Summary;

    internal static readonly string[] LeftSlots = ["weapon", "offhand", "head", "shoulders", "chest", "hands", "belt", "legs", "feet", "cape"];

    public HomeCharacterSheet()
    {
        Summary = new WrapPanel
        {
            Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
        };
    }

    /// <summary>
    /// Slots not in LeftSlots, including unknown ones, go to the accessories column.
    /// </summary>
    internal static bool IsLeft(string slot)
    {
        Span<string> leftSlots = LeftSlots;
        return leftSlots.Contains(slot);
    }

    /// <summary>
    /// The first painted sheet fades and slides in; a sheet already painted appears as it is.
    /// </summary>
    internal void AnimateIn(bool firstPaint)
    {
        if (!firstPaint) return;
        var duration = TimeSpan.FromMilliseconds(280);
        var slide = new TranslateTransform(0, 10);
        RenderTransform = slide;
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration));
        slide.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(10, 0, duration) { EasingFunction = new System.Windows.Media.Animation.CubicEase() });
    }

    internal void AttachSummary(OverlayWidget widget)
    {
    }

    internal void Update(SiteCharacter? character, bool loadArtwork = true)
    {
        // Summary is kept across calls and re-parented each time. It must be detached from its old
        // panel first, or adding it again would throw because it already has a parent.
        if (Summary.Parent is Panel panel)
        {
            panel.Children.Remove(Summary);
        }
        Children.Clear();
        Summary.Children.Clear();
        Background = OverlayUi.Color("#101824");
        SiteCharacter siteCharacter = character;
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(62.0)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        Grid grid2 = new Grid
        {
            Width = 48.0,
            Height = 48.0,
            VerticalAlignment = VerticalAlignment.Top,
            Clip = new EllipseGeometry(new Point(24.0, 24.0), 24.0, 24.0),
            Background = OverlayUi.Color("#304E77")
        };
        grid2.Children.Add(new TextBlock
        {
            Text = ((string.IsNullOrWhiteSpace(siteCharacter?.Name) ? "?" : StringInfo.GetNextTextElement(siteCharacter.Name)) ?? null),
            Foreground = Brushes.White,
            FontSize = 21.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The portrait image is layered over the initial, so the letter stays visible until the
        // artwork loads or if it never does.
        if (siteCharacter != null && loadArtwork && SiteCharacter.PortraitAllowed((siteCharacter != null) ? siteCharacter.Portrait : null))
        {
            Image image = new() { Width = 48.0, Height = 48.0, Stretch = Stretch.UniformToFill };
            GameArtwork.Bind(image, siteCharacter.Portrait);
            grid2.Children.Add(image);
        }
        grid.Children.Add(grid2);
        StackPanel stackPanel = new();
        Grid.SetColumn(stackPanel, 1);
        stackPanel.Children.Add(HomeSurface.Caption("MON PERSONNAGE"));
        stackPanel.Children.Add(HomeSurface.Title(siteCharacter?.Name ?? "Ton aventure commence ici"));
        string text;
        if (siteCharacter == null)
        {
            text = "Connecte ton compte Obronex pour retrouver ton personnage.";
        }
        else
        {
            string[] obj = new string[5] { siteCharacter.ClassLabel, " · niveau ", "—", " · ", null };
            int? num = siteCharacter.Level;
            // A missing level shows "—".
            obj[2] = ((!num.HasValue) ? null : num.GetValueOrDefault().ToString()) ?? "—";
            // NCsoft data is labelled "Profil public" instead of showing the character's mode.
            obj[4] = ((siteCharacter.DataSource == "NCsoft") ? "Profil public" : siteCharacter.Mode);
            text = string.Concat(obj);
        }
        stackPanel.Children.Add(OverlayUi.Label(text));
        if (siteCharacter != null)
        {
            (string Label, string Value)[] source = [("GS", siteCharacter.GearScore?.ToString("#,0.###") ?? "—"), ("Serveur", string.IsNullOrWhiteSpace(siteCharacter.Server) ? "—" : siteCharacter.Server), ("Rôle", string.IsNullOrWhiteSpace(siteCharacter.Role) ? "—" : siteCharacter.Role), ("Daevanion", siteCharacter.DaevanionSummary ?? siteCharacter.DaevanionPoints.ToString())];
            // The combat power tile is added only when a value exists, so no "—" placeholder
            // appears for it.
            int? num = siteCharacter.CombatPower;
            (string Label, string Value)[] array = num.HasValue
                ? [("Puissance", (num ?? 0).ToString("N0"))]
                : [];
            (string, string)[] array2 = source.Concat(array).ToArray();
            for (int i = 0; i < array2.Length; i++)
            {
                (string Label, string Value) = array2[i];
                StackPanel stackPanel2 = new() { MinWidth = 92.0 };
                stackPanel2.Children.Add(HomeSurface.Caption(Label.ToUpperInvariant()));
                stackPanel2.Children.Add(new TextBlock
                {
                    Text = Value,
                    Foreground = OverlayUi.Color((Label == "GS") ? "#E9CE8B" : "#E3EDFA"),
                    FontSize = 13.0,
                    FontWeight = FontWeights.SemiBold
                });
                Summary.Children.Add(new Border
                {
                    Child = stackPanel2,
                    Padding = new Thickness(10.0, 7.0, 10.0, 7.0),
                    Margin = new Thickness(0.0, 0.0, 6.0, 6.0),
                    Background = OverlayUi.Color("#1F2D40"),
                    CornerRadius = new CornerRadius(5.0)
                });
            }
            stackPanel.Children.Add(Summary);
        }
        grid.Children.Add(stackPanel);
        Children.Add(HomeSurface.Card(grid));
        if (siteCharacter != null)
        {
            Expander child = OverlayUi.LazyFold("Évolution · GS, puissance et niveau", () => ProgressCharts.Character(siteCharacter.History));
            // The expanded state lives on the sheet, not on the Expander, so the fold keeps its
            // open or closed state when Update rebuilds it.
            child.IsExpanded = progressExpanded;
            child.Expanded += delegate
            {
                progressExpanded = true;
            };
            child.Collapsed += delegate
            {
                progressExpanded = false;
            };
            Children.Add(child);
        }
        Grid grid3 = new()
        {
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        };
        grid3.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        grid3.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(12.0)
        });
        grid3.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        StackPanel stackPanel3 = new();
        StackPanel stackPanel4 = new();
        Grid.SetColumn(stackPanel4, 2);
        grid3.Children.Add(stackPanel3);
        grid3.Children.Add(stackPanel4);
        stackPanel3.Children.Add(HomeSurface.Caption("ARMES ET ARMURE"));
        stackPanel4.Children.Add(HomeSurface.Caption("ACCESSOIRES"));
        foreach (SiteCharacterItem item in (siteCharacter?.Equipment ?? Array.Empty<SiteCharacterItem>()).OrderBy(delegate (SiteCharacterItem i)
        {
            bool flag = IsLeft(i.Slot);
            bool flag2 = flag;
            // Left slots sort by their LeftSlots index. Accessories sort at 100 plus their index
            // in this list. A slot in neither list gives IndexOf -1, so it sorts at 99, ahead of
            // the known accessories. For example, "ring" becomes 103 and "cape" becomes 9.
            int result = ((!flag2) ? (100 + Array.IndexOf(new string[10] { "necklace", "earrings", "earrings2", "ring", "ring2", "bracelet", "bracelet2", "amulet", "rune1", "rune2" }, i.Slot)) : Array.IndexOf(LeftSlots, i.Slot));
            return result;
        }))
        {
            bool flag = IsLeft(item.Slot);
            bool flag2 = flag;
            (flag2 ? stackPanel3 : stackPanel4).Children.Add(EquipmentTile(item, loadArtwork, siteCharacter?.DataSource == "NCsoft"));
        }
        // A count of 1 means the column holds only its caption, so the placeholder is shown
        // instead.
        if (stackPanel3.Children.Count == 1)
        {
            stackPanel3.Children.Add(HomeSurface.Card(OverlayUi.Label("Aucun équipement synchronisé.")));
        }
        if (stackPanel4.Children.Count == 1)
        {
            stackPanel4.Children.Add(HomeSurface.Card(OverlayUi.Label("Aucun accessoire synchronisé.")));
        }
        Children.Add(grid3);
        if (siteCharacter != null && siteCharacter.Incomplete)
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
        StackPanel obj = new()
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(obj, 1);
        obj.Children.Add(HomeSurface.Caption(item.Label));
        obj.Children.Add(new TextBlock
        {
            Text = item.Name + ((item.Enchant > 0) ? (" +" + item.Enchant) : ""),
            Foreground = OverlayUi.Color("#E3EDFA"),
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(obj);
        Border border = HomeSurface.Card(grid);
        border.Padding = new Thickness(9.0, 7.0, 9.0, 7.0);
        border.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
        // Public NCsoft profiles show no transcendance value; the tooltip says the source instead.
        border.ToolTip = item.Name + " · dépassement " + item.Exceed + (publicData ? " · profil public NCsoft" : " · transcendance " + item.Surpass);
        return border;
    }
}
