/*
 * Holds the small helper objects that MainWindow's views bind to. Each one keeps a reference back
 * to the window and reads or writes the window's shared fields (companion token, Discord name and
 * avatar, chosen character id, preferences) rather than keeping its own copy. Views add their
 * Update delegate to the window's characterViews or discordViews list when loaded and remove it
 * when unloaded, so the window can repaint every live view after a change. Discord sharing and
 * destination loading run asynchronously against the companion service and recheck the closed flag
 * after their awaits. Menu and verification checks capture a grayscale game frame and pass it to
 * detectors that are created lazily and kept on the window.
 */
using System.Buffers;
using AionDpsMeter.Core;
using AionDpsMeter.Services.Services.Combat;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Packet;
using AionDpsMeter.Services.Services.Snapshot;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
namespace Obronex.Meter;

public partial class MainWindow
{
    private sealed partial class ShareDialogScope
    {
        /// <summary>
        /// Sends the summary either to the guild's combat reports (toGuild) or to the picked
        /// Discord channel, with a rendered image for the channel case. The sending flag blocks
        /// overlapping sends and is reset in finally, so the views re-enable even when the send
        /// fails.
        /// </summary>
        internal async Task ShareAsync(bool toGuild)
        {
            // A second click while a send is in flight, or any call after the dialog closed,
            // returns at once; views are refreshed right after sending is set so they can show it.
            if (sending || closed) return;
            sending = true;
            owner.UpdateDiscordViews();
            try
            {
                var channel = destinationPicker.Channel;
                // A channel is required only for a direct share; a guild report goes out with
                // channelId null.
                if (!toGuild && channel is null) throw new InvalidOperationException("Choisis un salon Discord.");

                var summary = BuildPayload();
                var serverId = destinationPicker.ServerId;
                // The token is captured before the image render awaits, so an account switch or
                // sign-out during rendering can be detected below.
                var token = owner.companionToken;
                string? image = null;
                if (!toGuild)
                {
                    note.Text = "Préparation du bilan en image…";
                    // Only the channel path renders an image, and it is sent base64-encoded; the
                    // guild path leaves image null.
                    image = Convert.ToBase64String(await DiscordReportImage.Create(summary, owner.discordAvatar, lifetime.Token));
                }

                // Checked after rendering: a cancelled lifetime stops before any request is made.
                lifetime.Token.ThrowIfCancellationRequested();
                // A different token means the payload was built for another account, so the send
                // is aborted and the message is shown in the note.
                if (owner.companionToken != token) throw new InvalidOperationException("Le compte a changé. Relance le partage depuis ton compte connecté.");

                // The endpoint is "reports" for the guild and "share" for a channel, and the body
                // carries requestId. The id is replaced with a new GUID only after a success, so a
                // retry after a failure sends the same id again.
                using var reply = await owner.CompanionRequest(toGuild ? "reports" : "share", new
                {
                    id = requestId,
                    summary,
                    image,
                    write = false,
                    serverId,
                    channelId = channel?.Id
                }, lifetime.Token);
                if (!closed)
                {
                    note.Text = toGuild ? "Bilan publié dans les rapports de combat de ta guilde." : "Bilan envoyé sur Discord.";
                    requestId = Guid.NewGuid().ToString();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Failures show their message in the note while the dialog is open; cancellation
                // is swallowed without any message.
                if (!closed) note.Text = exception.Message;
            }
            finally
            {
                sending = false;
                if (!closed) owner.UpdateDiscordViews();
            }
        }
        /// <summary>
        /// Loads the destinations once per companion token. It returns early when connection
        /// loading is off, the dialog is closed, nobody is signed in, or the picker was already
        /// filled for the current token.
        /// </summary>
        internal async Task LoadDestinationsAsync()
        {
            if (!loadConnection || closed || owner.companionToken is null || initializedConnection && synchronizedToken == owner.companionToken) return;
            // Both flags are set before the awaits, so a second call made while loading is in
            // progress returns instead of starting another load.
            initializedConnection = true;
            synchronizedToken = owner.companionToken;
            // Only cancellation is caught here; other exceptions reach the caller after the
            // finally block has refreshed the views.
            try
            {
                // The account is refreshed before the picker loads its servers and channels.
                // closed is rechecked after each await because the dialog may have been shut in
                // the meantime.
                await owner.RefreshDiscordAccount();
                if (closed) return;
                await destinationPicker.Load();
                // The note is cleared only if the user is still signed in after loading.
                if (!closed && owner.companionToken is not null) note.Text = "";
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (!closed) owner.UpdateDiscordViews();
            }
        }
    }
    /// <summary>
    /// Backs the site-character section: a picker of the account's characters, refresh and unlink
    /// buttons, a note, a one-line summary, and a fold that holds the detail rows.
    /// </summary>
    private sealed class SiteCharacterView
    {
        public MainWindow window;
        public StackPanel details;
        public bool loading;
        public IReadOnlyList<SiteCharacterChoice>? shownChoices;
        public ComboBox picker;
        public Button refresh;
        public Button unlink;
        public TextBlock note;
        public TextBlock summary;
        public Expander fold;
        public string? shownRevision;
        internal void RefreshCharacter()
        {
            window.RefreshSiteCharacter();
        }
        internal void OpenCharacterPage()
        {
            // The escaped character id is appended as a query only when a character is chosen;
            // otherwise the bare page opens.
            window.Open("https://companion.example/aion-2/character" + (window.characterId.Length > 0 ? "?id=" + Uri.EscapeDataString(window.characterId) : ""));
        }
        internal void UnlinkCharacter()
        {
            // Unlinking needs a linked account. It bumps characterGeneration, clears the id and
            // character, stores an empty id under the account, saves preferences at once and
            // repaints all character views.
            if (window.characterAccount.Length == 0) return;
            window.characterGeneration++;
            window.characterId = "";
            window.siteCharacter = null;
            window.preferences.SiteCharacters[window.characterAccount] = "";
            window.preferences.Save(window.root);
            window.characterNote = "Choisis ton personnage pour le synchroniser.";
            window.UpdateCharacterViews();
        }
        /// <summary>
        /// Appends one detail row: an optional 22px icon docked left, then the name plus suffix
        /// (trimmed, with the full text in the tooltip) above a small label.
        /// </summary>
        internal void AddRow(string label, string name, string icon, string suffix = "")
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // The icon is added only when SiteCharacter.ImageAllowed accepts the address. Any
            // error while building the image is swallowed, so the row still shows its text.
            if (SiteCharacter.ImageAllowed(icon)) try
            {
                var badge = new Image { Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0), Source = new BitmapImage(new Uri(icon)) };
                DockPanel.SetDock(badge, Dock.Left);
                row.Children.Add(badge);
            }
            catch { }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = name + suffix, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = OverlayUi.Color("#EDF3FF"), ToolTip = name + suffix });
            text.Children.Add(new TextBlock { Text = label, FontSize = 9, Foreground = OverlayUi.Color("#94ADCE") });
            row.Children.Add(text);
            details.Children.Add(row);
        }
        internal void Update()
        {
            // loading stays true while the picker is repopulated and reselected, so
            // OnPickerSelectionChanged ignores the events this raises; finally clears it even if
            // building the details throws.
            loading = true;
            try
            {
                // ItemsSource is reassigned only when the window holds a different list instance,
                // so repaints with the same list do not reset the picker.
                if (!ReferenceEquals(shownChoices, window.siteCharacters))
                {
                    picker.ItemsSource = window.siteCharacters;
                    shownChoices = window.siteCharacters;
                }
                picker.SelectedValue = window.characterId;
                // The picker and refresh need a linked account, refresh also waits for any running
                // refresh to end, and unlink needs a chosen character.
                picker.IsEnabled = window.characterAccount.Length > 0;
                refresh.IsEnabled = window.characterAccount.Length > 0 && !window.characterRefreshing;
                unlink.IsEnabled = window.characterId.Length > 0;
                note.Text = window.characterNote;
                var character = window.siteCharacter;
                // For example, Level null and GearScore 1234.5 give "niv. ? · GS 1,234.5", with
                // separators taken from the current culture; a null GearScore shows
                // "indisponible".
                summary.Text = character is null ? "" : $"{character.Name} · {character.ClassLabel} · niv. {character.Level?.ToString() ?? "?"} · GS {(character.GearScore is null ? "indisponible" : character.GearScore.Value.ToString("#,0.###"))}";
                fold.Visibility = character is null ? Visibility.Collapsed : Visibility.Visible;
                // The details are rebuilt only when the Revision differs from the last painted
                // one. Null to null also returns, so an already empty panel is left as it is.
                if (shownRevision == character?.Revision) return;
                shownRevision = character?.Revision;
                details.Children.Clear();
                if (character is null) return;
                details.Children.Add(OverlayUi.Label($"{character.Mode} · {character.Role} · Daevanion {character.DaevanionPoints} points"));
                if (character.Equipment.Length == 0) details.Children.Add(OverlayUi.Label("Aucun équipement enregistré."));
                // Suffix example: Enchant 15, Exceed 2 and Surpass 0 give " +15 · dépassement 2";
                // zero values add nothing.
                foreach (var item in character.Equipment) AddRow(item.Label, item.Name, item.Icon, (item.Enchant > 0 ? " +" + item.Enchant : "") + (item.Exceed > 0 ? " · dépassement " + item.Exceed : "") + (item.Surpass > 0 ? " · transcendance " + item.Surpass : ""));
                if (character.Pet is not null) AddRow("Familier · niv. " + character.Pet.Level, character.Pet.Name, character.Pet.Icon);
                if (character.Wings is not null)
                    AddRow("Ailes", character.Wings.Name, character.Wings.Icon, character.Wings.Enchant > 0 ? " +" + character.Wings.Enchant : "");
                foreach (var title in character.Titles)
                    AddRow("Titre équipé", title.Name, title.Icon);
                if (character.Skills.Length > 0)
                {
                    // The skills heading appears only when there is at least one skill, and each
                    // rank label mentions specializations only when there are more than zero.
                    details.Children.Add(OverlayUi.Heading("Compétences du build", "Rangs enregistrés sur le site."));
                    foreach (var skill in character.Skills) AddRow("Rang " + skill.Rank + (skill.Specializations > 0 ? " · " + skill.Specializations + " spécialisation(s)" : ""), skill.Name, skill.Icon);
                }
            }
            finally
            {
                loading = false;
            }
        }
        /// <summary>
        /// Events raised during Update, and deselections, are ignored. A user pick stores the id
        /// under the account, saves preferences, drops the old character data, repaints every
        /// character view and starts a refresh.
        /// </summary>
        internal void OnPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loading || picker.SelectedItem is not SiteCharacterChoice choice) return;
            window.characterGeneration++;
            window.characterId = choice.Id;
            window.siteCharacter = null;
            window.preferences.SiteCharacters[window.characterAccount] = window.characterId;
            window.preferences.Save(window.root);
            window.characterNote = "Synchronisation de " + choice.Name + "…";
            window.UpdateCharacterViews();
            window.RefreshSiteCharacter();
        }
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Registration uses delegate equality on this instance's Update, so repeated Loaded
            // events add no duplicate and Unloaded removes exactly this view's entry.
            if (!window.characterViews.Contains(Update)) window.characterViews.Add(Update);
            Update();
        }
        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            window.characterViews.Remove(Update);
        }
    }
    private sealed class RowSelection
    {
        public long? selected;
        internal bool IsSelected(MeterRow row)
        {
            return row.Id == selected;
        }
    }
    private sealed class HistoryKindFilter
    {
        public string? filter;
        internal bool Matches(HistorySessionSnapshot session)
        {
            // "Tous" matches every session; any other value must equal the kind that
            // MeterPreferences.Kind reports for the session.
            return filter == "Tous" || MeterPreferences.Kind(session) == filter;
        }
    }
    private sealed class MenuCheck
    {
        public GameFrame game;
        public MainWindow window;
        public bool readVerification;
        /// <summary>
        /// Converts the menu window's screen bounds to coordinates relative to the game frame
        /// origin, clamping width and height at zero. Example: bounds 110,220 to 410,520 with the
        /// game at 100,200 give Rect(10, 20, 300, 300). If the bounds cannot be read, the result is
        /// a default Rect.
        /// </summary>
        internal OpenCvSharp.Rect MenuRectangle(nint handle)
        {
            if (!ReadMenuWindowBounds(handle, out var bounds)) return default;
            return new OpenCvSharp.Rect(bounds.Left - game.X, bounds.Top - game.Y, Math.Max(0, bounds.Right - bounds.Left), Math.Max(0, bounds.Bottom - bounds.Top));
        }
    }
    private sealed class MenuFrameRead
    {
        public OpenCvSharp.Rect[] overlays;
        public MenuCheck check;
        /// <summary>
        /// Returns (menu shown?, gray image copy). The first item is null when no frame was
        /// captured and false when menu hiding is off. The image is cloned only when a verification
        /// read is wanted, because the gray frame is disposed on return.
        /// </summary>
        internal (bool?, OpenCvSharp.Mat?) Read()
        {
            var window = check.window;
            // The capture object and the detector are created once on the window and reused. The
            // detector is created only when menu hiding is on, and the && in the return keeps it
            // from being read otherwise.
            window.menuCapture ??= new ResourceMapCapture(true);
            if (window.preferences.HideInGameMenus && window.menuDetector is null) window.menuDetector = new GameMenuDetector(null);
            using var frame = window.menuCapture.Read(check.game, new TrackerRegion(0, 0, 1, 1), false);
            if (frame is null) return (null, null);
            using var gray = new MenuGrayFrame(frame);
            var image = gray.Image;
            return (window.preferences.HideInGameMenus && window.menuDetector.Read(image, overlays, window.menuCapture.WindowCaptureActive), check.readVerification ? image.Clone() : null);
        }
    }
    private sealed class VerificationCheck
    {
        public MainWindow window;
        public OpenCvSharp.Mat image;
        internal bool Read()
        {
            // The detector is created on first use and kept on the window for later reads.
            window.verificationDetector ??= new DaevaVerificationDetector();
            return window.verificationDetector.Read(image);
        }
    }
    private sealed class RosterDialog
    {
        public StackPanel stack;
        public MainWindow window;
        public Window dialog;
        internal Button AddButton(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 4, 0, 4), MinHeight = 34 };
            // Each button runs its action on Click and is appended to the dialog's stack in call
            // order.
            button.Click += (_, _) => action();
            stack.Children.Add(button);
            return button;
        }
        internal void OpenCompanionPage()
        {
            window.Open("https://companion.example/aion-2/live#companion");
        }
        internal void ImportRoster()
        {
            var picker = new OpenFileDialog { Filter = "Roster Obronex (*.json)|*.json" };
            if (picker.ShowDialog(dialog) != true) return;
            try
            {
                // Files over 500000 bytes are refused before they are read.
                if (new FileInfo(picker.FileName).Length > 500000) throw new InvalidDataException("Fichier trop volumineux.");
                var text = File.ReadAllText(picker.FileName);
                // The text is parsed before anything is written, so invalid content never replaces
                // the stored roster. After that it is copied verbatim to RosterPath, made current,
                // shown, and the dialog closes.
                var roster = RosterCopy.Parse(text);
                Directory.CreateDirectory(Path.GetDirectoryName(window.RosterPath)!);
                File.WriteAllText(window.RosterPath, text);
                window.rosterCopy = roster;
                window.ShowRoster();
                dialog.Close();
            }
            catch (Exception exception)
            {
                // Any failure, whether size, I/O or parsing, is shown in a message box and leaves
                // the dialog open.
                LiveMessageBox.Show(dialog, exception.Message, "Import impossible", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
            }
        }
        internal void LoadRoster()
        {
            try
            {
                // Every failure, including a missing file or unparsable content, produces the same
                // "import first" message.
                window.rosterCopy = RosterCopy.Parse(File.ReadAllText(window.RosterPath));
                window.ShowRoster();
                dialog.Close();
            }
            catch (Exception)
            {
                LiveMessageBox.Show(dialog, "Importe d’abord un fichier de roster Obronex.", "Roster manquant", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
            }
        }
    }
    private sealed class DiscordAccountView
    {
        public MainWindow window;
        public Window owner;
        public TextBlock name;
        public TextBlock destination;
        public bool compact;
        public Button connect, refresh, unlink, choose;
        public Image avatar;
        internal void Connect()
        {
            window.ConnectOverlay(owner);
        }
        internal void RefreshAccount()
        {
            _ = window.RefreshDiscordAccount();
        }
        internal void ChooseDestination()
        {
            window.ChooseDiscordDestination(owner);
        }
        internal void Disconnect()
        {
            // Clears the token, the linked site character, the saved credentials and the cached
            // Discord name, avatar and destination, then marks the overlay disconnected and
            // repaints all Discord views.
            window.companionToken = null;
            window.ClearSiteCharacter();
            CompanionCredentials.Clear(window.root);
            window.discordName = window.discordAvatar = window.discordDestination = "";
            window.overlay?.SetConnectionState(false);
            window.UpdateDiscordViews();
        }
        internal void Update()
        {
            // connected depends only on the token. While the name or destination is still empty,
            // placeholder text is shown, and compact hides the destination line and the chooser.
            var connected = window.companionToken is not null;
            name.Text = connected ? window.discordName.Length > 0 ? window.discordName : "Synchronisation du compte Discord…" : "Discord · compte non connecté";
            destination.Text = connected ? window.discordDestination.Length > 0 ? window.discordDestination : "Choisis ton serveur et ton salon de partage." : "Retrouve le Discord déjà associé à ton compte Obronex.";
            destination.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            connect.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            refresh.Visibility = unlink.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            choose.Visibility = connected && !compact ? Visibility.Visible : Visibility.Collapsed;
            // The avatar is reset first and shown only for an absolute https address on the
            // Discord CDN host; any other value leaves it hidden.
            avatar.Source = null;
            avatar.Visibility = Visibility.Collapsed;
            if (connected && Uri.TryCreate(window.discordAvatar, UriKind.Absolute, out var address) && address.Scheme == "https" && address.Host == "cdn.discordapp.com")
            {
                avatar.Source = new BitmapImage(address);
                avatar.Visibility = Visibility.Visible;
            }
        }
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Registration works the same way as in SiteCharacterView: delegate equality keeps
            // repeated loads from adding duplicates.
            if (!window.discordViews.Contains(Update)) window.discordViews.Add(Update);
            Update();
        }
        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            window.discordViews.Remove(Update);
        }
    }
    private sealed partial class HomeCharacterPanel
    {
        public Button characterRefresh;
        public AccountCharacterBrowser browser;
        public MainWindow window;
        public TextBlock characterStatus;
        public Button connectButton;
        public Button otherCharactersButton;
        public HomeCharacterSheet sheet;
        public GuildWorkspaceView guild;
        public string? paintedCharacter;
        public string? guildAccount;
        /// <summary>
        /// Builds the section from top to bottom: a row with the refresh and other-characters
        /// buttons, a status label, the connect button, the hidden account browser and the
        /// character sheet. The browser and sheet exist before any click can reach the handlers
        /// that use them.
        /// </summary>
        internal FrameworkElement Build()
        {
            var stack = new StackPanel();
            characterRefresh = OverlayUi.Action("Actualiser", () =>
            {
                // Refresh acts on whichever view is visible: the browser's selected character, or
                // the home character otherwise.
                if (browser?.Visibility == Visibility.Visible) browser.RefreshSelected();
                else window.RefreshHomeCharacter(true);
            });
            characterRefresh.Content = new TextBlock
            {
                Text = "↻ Actualiser",
                FontSize = 11,
                Foreground = OverlayUi.Color("#F1F5FF")
            };
            characterRefresh.MinWidth = 104;
            var characterRow = new WrapPanel();
            characterRow.Children.Add(characterRefresh);
            stack.Children.Add(characterRow);
            characterStatus = OverlayUi.Label(window.PublicHomeNote);
            characterStatus.FontSize = 10;
            characterStatus.ToolTip = "Les informations et l’équipement proviennent du profil public NCsoft, qui peut avoir du retard sur le jeu. Le build enregistré sur Obronex est conservé.";
            characterStatus.Margin = new Thickness(3, 1, 3, 7);
            stack.Children.Add(characterStatus);
            connectButton = OverlayUi.Action("Connecter mon compte Obronex", () => window.ConnectOverlay(window.overlay?.SettingsOwner));
            stack.Children.Add(connectButton);
            // The browser reads the character list and the token through delegates, so it always
            // sees the window's current values; a missing token is passed as an empty string.
            browser = new AccountCharacterBrowser(() => window.siteCharacters, () => window.companionToken ?? "", (id, cancel) => PublicCharacterJson.Read(id, cancel)) { Visibility = Visibility.Collapsed };
            otherCharactersButton = OverlayUi.Action("Consulter mes autres personnages", () =>
            {
                // Each click swaps the browser and the sheet, so exactly one of them is visible,
                // and the label changes to match.
                var displayed = browser.Visibility == Visibility.Visible;
                bool showBrowser = !displayed;
                sheet.Visibility = showBrowser ? Visibility.Collapsed : Visibility.Visible;
                browser.Visibility = showBrowser ? Visibility.Visible : Visibility.Collapsed;
                otherCharactersButton.Content = new TextBlock
                {
                    Text = showBrowser ? "↩ Mon personnage" : "Mes autres personnages",
                    Foreground = OverlayUi.Color("#F1F5FF"),
                    FontSize = 11
                };
                // The browser is initialized when it opens only if its character count differs
                // from the window's list; the task is not awaited.
                if (showBrowser && browser.Characters.Count != window.siteCharacters.Count) _ = browser.Initialize();
            }, false);
            otherCharactersButton.Content = new TextBlock
            {
                Text = "Mes autres personnages",
                Foreground = OverlayUi.Color("#F1F5FF"),
                FontSize = 11
            };
            characterRow.Children.Add(otherCharactersButton);
            stack.Children.Add(browser);
            sheet = new HomeCharacterSheet();
            stack.Children.Add(sheet);
            // The sheet is filled at once, and on Loaded it animates in, passing true when no
            // character has been painted yet.
            sheet.Update(window.HomeCharacterForDisplay, true);
            sheet.Loaded += (_, _) => sheet.AnimateIn(paintedCharacter == null);
            return stack;
        }
    }
}
