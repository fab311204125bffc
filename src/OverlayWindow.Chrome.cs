/*
 * Collapses the overlay, builds its dark options menu and formats PvP cooldown text. ToggleGameBar
 * either hides the window in favour of the separate toolbar or, when there is none, stores the
 * current content, size limits and resize mode in the expanded fields and puts a cached compact
 * bar in their place; RestoreFromBackground leads back. Menu choices change fields and saved
 * preferences, then refresh the layout. SetPvpSnapshot keeps the latest snapshot, always passes it
 * to the toolbar, and redraws only when the PvP tab is open and the data changed.
 */
using AionDpsMeter.Services.Services.Data;
using AionDpsMeter.Services.Services.Display;
using AionDpsMeter.Services.Services.Memory;
using AionDpsMeter.Services.Services.Session;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using AionDpsMeter.Services.Services.Updates;

namespace Obronex.Meter;

public sealed partial class OverlayWindow
{
    internal void ToggleGameBar()
    {
        // With a toolbar, ReducedOnGame is never set on this path, so UpdateGameBar leaves
        // barTimer alone while the toolbar is shown.
        if (toolbar is not null)
        {
            // Native borderless toolbar: hide overlay body, show toolbar.
            Hide();
            toolbar.Show();
            return;
        }
        // Legacy fallback (toolbar disabled)
        if (ReducedOnGame)
        {
            RestoreFromBackground();
            return;
        }
        // The position is saved first, while the window still has its expanded size.
        SavePosition();

        // Content must be a Border, or this cast throws; the fields below hold everything
        // RestoreFromBackground needs to undo the swap.
        Border border = (Border)Content;
        expandedContent = (FrameworkElement)border.Child;
        expandedWidth = Width;
        expandedHeight = Height;
        expandedMinWidth = MinWidth;
        expandedMinHeight = MinHeight;
        expandedResize = ResizeMode;
        // Clearing Child detaches the expanded content from the border, leaving it held only by
        // expandedContent so it can be put back later.
        border.Child = null;
        ReducedOnGame = true;
        // The timer text is copied at once so the bar does not show old text until the next
        // UpdateGameBar.
        barTimer.Text = combatTimer.Text;
        border.Child = GameBar();
        // The minimums are lowered before Width and Height so the 260 by 44 size is not held up by
        // the larger expanded minimums.
        MinWidth = 240;
        MinHeight = 44;
        ResizeMode = ResizeMode.NoResize;
        Width = 260;
        Height = 44;
    }

    /// <summary>
    /// The panel is built once and cached in gameBar, so the shared barTimer block is only ever
    /// added to one parent.
    /// </summary>
    private DockPanel GameBar()
    {
        if (gameBar is not null) return gameBar;
        var panel = new DockPanel { Margin = new Thickness(8, 4, 8, 4), LastChildFill = true };
        Button max = SmallButton("□", "Développer AionLive", RestoreFromBackground);
        // Right-docked children stack inward from the right edge in the order they are added: the
        // button sits outermost, the timer to its left, and the title, added last, fills the rest
        // because LastChildFill is true.
        DockPanel.SetDock(max, Dock.Right); panel.Children.Add(max);
        barTimer.Margin = new Thickness(8, 0, 8, 0);
        DockPanel.SetDock(barTimer, Dock.Right); panel.Children.Add(barTimer);
        var title = new TextBlock
        {
            Text = "AionLive",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#EAF1FF"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Ouvrir obronex.fr"
        };
        // Failures from opening the browser become a status notification instead of escaping the
        // click handler.
        title.MouseLeftButtonUp += (_, _) =>
        {
            try { BrowserLauncher.Open("https://obronex.fr"); }
            catch (Exception error) { SetStatusNotification(error.Message); }
        };
        panel.Children.Add(title);
        return gameBar = panel;
    }

    internal void UpdateGameBar()
    {
        if (ReducedOnGame) barTimer.Text = combatTimer.Text;
    }

    internal ContextMenu CreateOptionsMenu()
    {
        // Top placement opens the menu above the element it is shown for.
        var menu = new ContextMenu { MinWidth = 220, FontSize = 11,
            Foreground = Brush("#EAF1FF"), Background = Brush("#192129"),
            BorderBrush = Brush("#34424C"), BorderThickness = new Thickness(1),
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
        };
        // Dark surface instead of WPF's light menu popup.
        menu.Template = (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""ContextMenu"">
 <Border Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""9"" Padding=""4""><ScrollViewer VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"" CanContentScroll=""True""><ItemsPresenter/></ScrollViewer></Border>
</ControlTemplate>");
        var itemStyle = new Style(typeof(MenuItem));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#EAF1FF")));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#192129")));
        itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        // The item template has a check-mark column, the header and a submenu arrow. The
        // PART_Popup name is the part MenuItem looks for to show its submenu, and the triggers
        // handle highlight, checked, has-items and disabled states.
        itemStyle.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""MenuItem"">
 <Grid>
  <Border x:Name=""Row"" CornerRadius=""7"" Background=""Transparent"" Padding=""9,7"" Margin=""0,1"">
   <Grid><Grid.ColumnDefinitions><ColumnDefinition Width=""18""/><ColumnDefinition Width=""*""/><ColumnDefinition Width=""18""/></Grid.ColumnDefinitions>
    <TextBlock x:Name=""Check"" Text=""✓"" Foreground=""#81CCBD"" Visibility=""Collapsed"" VerticalAlignment=""Center""/>
    <ContentPresenter Grid.Column=""1"" ContentSource=""Header"" RecognizesAccessKey=""True"" VerticalAlignment=""Center""/>
    <TextBlock x:Name=""Arrow"" Grid.Column=""2"" Text=""›"" Foreground=""#9AABB5"" Visibility=""Collapsed"" HorizontalAlignment=""Right""/>
   </Grid>
  </Border>
  <Popup x:Name=""PART_Popup"" IsOpen=""{TemplateBinding IsSubmenuOpen}"" AllowsTransparency=""True"" Focusable=""False"" Placement=""Right"" HorizontalOffset=""4"" PopupAnimation=""Fade"">
   <Border Background=""#192129"" BorderBrush=""#34424C"" BorderThickness=""1"" CornerRadius=""10"" Padding=""5"" MinWidth=""160""><StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Cycle""/></Border>
  </Popup>
 </Grid>
 <ControlTemplate.Triggers>
  <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""Row"" Property=""Background"" Value=""#315249""/></Trigger>
  <Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""Check"" Property=""Visibility"" Value=""Visible""/></Trigger>
  <Trigger Property=""HasItems"" Value=""True""><Setter TargetName=""Arrow"" Property=""Visibility"" Value=""Visible""/></Trigger>
  <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""Row"" Property=""Opacity"" Value=""0.45""/></Trigger>
 </ControlTemplate.Triggers>
</ControlTemplate>")));
        // A resource keyed by the MenuItem type acts as an implicit style, so every item in this
        // menu and its nested submenus picks it up.
        menu.Resources[typeof(MenuItem)] = itemStyle;
        MenuItem sizes = new() { Header = "Changer de format" };
        foreach (string mode in new[] { "Mini", "Normal", "Détaillé" })
        {
            // Each loop pass captures its own mode, so each item sets its own value; the check
            // mark reflects sizeMode only at the time the menu is built.
            MenuItem size = new() { Header = mode, IsCheckable = true, IsChecked = sizeMode == mode };
            size.Click += (_, _) =>
            {
                // The field is updated and the preferences saved before the toolbar refresh and
                // resize, which then read the new mode.
                sizeMode = mode;
                preferences.OverlayMode = mode;
                preferences.Save(preferencesFile);
                RefreshToolbar();
                ApplyConfiguredSize();
            };
            sizes.Items.Add(size);
        }
        menu.Items.Add(sizes);
        MenuItem profiles = new() { Header = "Profils d’affichage" };
        foreach (string name in new[] { "Solo", "Groupe", "PvP" })
        {
            MenuItem profile = new() { Header = name };
            MenuItem load = new() { Header = "Charger" };
            load.Click += (_, _) => LoadDisplayProfile(name);
            MenuItem save = new() { Header = "Enregistrer l’affichage actuel" };
            save.Click += (_, _) => { SaveDisplayProfile(name); SetStatusNotification($"Profil « {name} » enregistré."); };
            profile.Items.Add(load); profile.Items.Add(save); profiles.Items.Add(profile);
        }
        menu.Items.Add(profiles);
        AddMenuItem(menu, "Paramètres", ToolbarSettings);
        // These labels are fixed when the menu is built, so they only follow pause and lock
        // changes when the menu is built again.
        AddMenuItem(menu, capturePaused ? "Reprendre la capture" : "Mettre la capture en pause", RequestPause);
        AddMenuItem(menu, positionLocked ? "Déverrouiller la fenêtre" : "Verrouiller la fenêtre", ToggleLock);
        AddMenuItem(menu, "Souris traversante · Ctrl + Alt + " + preferences.ClickThroughKey, ToggleClickThrough);
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Partager le combat", ShareFight);
        AddMenuItem(menu, "Réinitialiser le combat", RequestReset);
        foreach (string tab in new[] { "Critiques", "Timeline", "Groupe", "Analyse" })
            AddMenuItem(menu, tab, () => SelectTab(tab));
        AddMenuItem(menu, "Historique / session", ShowHistory);
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Réduire sur le jeu", ToggleGameBar);
        AddMenuItem(menu, "Quitter AionLive", ToolbarQuit, true);
        return menu;
    }

    /// <summary>
    /// The arms are tried in order, so 0 wins even if an end time exists. Null gives "CD —". With
    /// an end 2.3 s away, the ceiling gives "≈ 3 s". A past end is held at 0 by Math.Max. With no
    /// end, 12.5 gives "Base 12.5 s".
    /// </summary>
    internal static string PvpCooldownText(PvpSkillSnapshot ability, DateTime now) => ability.CooldownSeconds switch
    {
        0 => "Sans CD",
        null => "CD —",
        _ when ability.CooldownEndsAt is { } end => $"≈ {Math.Max(0, Math.Ceiling((end - now).TotalSeconds)):0} s",
        _ => $"Base {ability.CooldownSeconds:0.#} s"
    };

    internal void RefreshPvpCooldowns(DateTime now)
    {
        // Labels are only ticked while the PvP tab is the one shown.
        if (activeTab != "PvP") return;
        foreach (var (_, item) in pvpCooldownLabels)
            item.Label.Text = PvpCooldownText(item.Skill, now);
    }

    /// <summary>
    /// Each read builds a new dictionary of the current label texts, keyed the same way as
    /// pvpCooldownLabels.
    /// </summary>
    internal IReadOnlyDictionary<int, string> DisplayedPvpCooldowns =>
        pvpCooldownLabels.ToDictionary(p => p.Key, p => p.Value.Label.Text);

    public void SetPvpSnapshot(PvpSessionSnapshot value)
    {
        PvpSessionSnapshot? previous = pvpSnapshot;
        pvpSnapshot = value;
        // The toolbar gets every snapshot, even when the PvP tab is not open.
        toolbar?.RefreshPvp(value);
        if (activeTab != "PvP") return;
        // A redraw happens when the revision differs or the player sequence differs by element
        // equality; a null snapshot on either side compares as an empty player list.
        if (previous?.Revision != value?.Revision ||
            !(previous?.Players ?? Array.Empty<PvpPlayerSnapshot>()).SequenceEqual(value?.Players ?? Array.Empty<PvpPlayerSnapshot>()))
        {
            // renderKey is emptied before Redraw so the stored key from the last render is not
            // kept for the new data.
            renderKey = "";
            Redraw();
        }
    }
}
