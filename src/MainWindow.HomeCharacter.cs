/*
 * Runs the main window's home-character panel, filters the fight history list, checks for updates,
 * reacts to a Daeva verification and reloads the linked Discord profile. The panel either shows
 * the current character sheet or a browser of other characters. It repaints the sheet only when
 * the displayed character really changes, and it resets the guild and browser views whenever the
 * companion account token changes. Each companion request copies companionToken before its await
 * and compares it afterwards, so a reply meant for another account is dropped. The checkingUpdate
 * and discordRefreshing flags make a second call return at once while one is still running.
 */
using AionDpsMeter.Core.Services;
using AionDpsMeter.Services.Services.Session;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obronex.Meter;

public partial class MainWindow : Window
{
  private sealed partial class HomeCharacterPanel
  {
    internal void ToggleOtherCharacters()
    {
      // The browser and the sheet are shown in turn. The button label names the view the click
      // will switch to, and the status text follows the sheet.
      this.browser.Visibility = this.browser.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
      this.otherCharactersButton.Content = new TextBlock()
      {
        Text = this.browser.Visibility == Visibility.Visible ? "Personnage en jeu" : "Mes autres personnages",
        Foreground = OverlayUi.Color("#F1F5FF"),
        FontSize = 11
      };
      if (this.sheet != null)
        this.sheet.Visibility = this.browser.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
      if (this.characterStatus == null)
        return;
      // Without a sheet, the status line stays visible.
      this.characterStatus.Visibility = this.sheet?.Visibility ?? Visibility.Visible;
    }

    internal void SheetLoaded(object sender, RoutedEventArgs e)
    {
      // The summary is attached only when the host window is an OverlayWidget, but the home
      // refresh runs in every case.
      if (Window.GetWindow(this.sheet) is OverlayWidget window)
        this.sheet.AttachSummary(window);
      this.window.RefreshHomeCharacter(false);
    }

    internal FrameworkElement BuildDailyPage() => this.window.BuildDaily(false);

    internal FrameworkElement BuildGuildPage()
    {
      // Each call makes a new workspace and replaces window.activeGuildWorkspace, then shows any
      // pending guild event straight away.
      this.guild = new GuildWorkspaceView(this.RequestBrowserSession, this.ConnectAccount);
      this.window.activeGuildWorkspace = this.guild;
      this.guild.ShowEvent(this.window.pendingGuildEvent);
      return this.guild;
    }

    internal async Task<JsonDocument> RequestBrowserSession(CancellationToken cancellation)
    {
      // A null token fails before any request. A token that changes during the await disposes the
      // reply and throws a cancellation, so the caller never gets a session for another account.
      string account = this.window.companionToken;
      if (account == null)
        throw new InvalidOperationException("Connecte ton compte Obronex dans les paramètres.");
      JsonDocument document = await this.window.CompanionRequest("browser-session", new EmptyBody(), cancellation);
      if (account != this.window.companionToken)
      {
        document.Dispose();
        throw new OperationCanceledException();
      }
      return document;
    }

    internal void ConnectAccount() => this.window.ConnectOverlay(this.window.overlay?.SettingsOwner);

    internal void RefreshCharacterView()
    {
      if (this.connectButton != null)
        this.connectButton.Visibility = this.window.companionToken == null ? Visibility.Visible : Visibility.Collapsed;
      if (this.otherCharactersButton != null)
        this.otherCharactersButton.Visibility = this.window.companionToken == null ? Visibility.Collapsed : Visibility.Visible;
      SiteCharacter homeCharacterForDisplay = this.window.HomeCharacterForDisplay;
      // ObservedAt is cleared before serializing, so a character that differs only in when it was
      // seen gives the same string and skips the repaint. With no character the string is empty.
      string painted = homeCharacterForDisplay != null ? JsonSerializer.Serialize(homeCharacterForDisplay with {
        ObservedAt = null
      }) : "";
      if (this.sheet != null && this.paintedCharacter != painted)
      {
        this.sheet.Update(homeCharacterForDisplay, true);
        this.paintedCharacter = painted;
      }
      if (this.characterStatus != null)
        this.characterStatus.Text = this.window.PublicHomeNote;
      if (this.characterRefresh != null)
        this.characterRefresh.IsEnabled = !this.window.publicHomeBusy && !this.window.characterRefreshing;
      // Everything below runs only when the account token differs from the last one this panel
      // saw. It drops the guild and browser state and restores the sheet view with its default
      // button label.
      if (this.guildAccount == this.window.companionToken)
        return;
      this.guildAccount = this.window.companionToken;
      this.guild?.ResetAccount();
      if (this.browser != null)
        this.browser.Visibility = Visibility.Collapsed;
      this.browser?.Reset();
      if (this.characterRefresh != null)
        this.characterRefresh.Visibility = Visibility.Visible;
      if (this.characterStatus != null)
        this.characterStatus.Visibility = Visibility.Visible;
      if (this.sheet != null)
        this.sheet.Visibility = Visibility.Visible;
      if (this.otherCharactersButton == null)
        return;
      this.otherCharactersButton.Content = new TextBlock()
      {
        Text = "Mes autres personnages",
        Foreground = OverlayUi.Color("#F1F5FF"),
        FontSize = 11
      };
    }

    internal void CharacterViewLoaded(object sender, RoutedEventArgs e)
    {
      // Delegates built from the same method and target compare equal. That lets Contains and
      // Remove find the entry with a fresh Action, and it keeps the panel from being registered
      // twice.
      if (!this.window.characterViews.Contains(new Action(this.RefreshCharacterView)))
        this.window.characterViews.Add(new Action(this.RefreshCharacterView));
      this.RefreshCharacterView();
    }

    internal void CharacterViewUnloaded(object sender, RoutedEventArgs e)
    {
      this.window.characterViews.Remove(new Action(this.RefreshCharacterView));
    }

    internal void TabChanged(string name)
    {
      // Only the "Personnage" tab triggers a refresh and shows the sheet summary. Every other tab
      // name hides the summary.
      if (name == "Personnage")
        this.window.RefreshHomeCharacter(false);
      if (this.sheet == null)
        return;
      this.sheet.Summary.Visibility = name == "Personnage" ? Visibility.Visible : Visibility.Collapsed;
    }

    internal async Task<SiteCharacter> RefreshCharacter(string id, CancellationToken cancel)
    {
      string account = this.window.companionToken;
      // The id is escaped and refresh=1 is added to the query. The using disposes the document
      // even when the token check throws.
      using (JsonDocument document = await this.window.CompanionRequest("character?id=" + Uri.EscapeDataString(id) + "&refresh=1", null, cancel))
      {
        if (account != this.window.companionToken)
          throw new OperationCanceledException();
        return SiteCharacter.Read(document.RootElement);
      }
    }
  }

  private sealed class HistorySearchFilter
  {
    public MainWindow window;

    public Guid? selected;

    /// <summary>
    /// Reads the search text, duration choice and favorites box on each call, so the filter always
    /// uses the current control values.
    /// </summary>
    internal bool Matches(LabelledFight<HistorySessionSnapshot, string> x)
    {
      string label = x.Label;
      double totalSeconds = x.Snapshot.Duration.TotalSeconds;
      string text = this.window.historySearch?.Text ?? "";
      // When nothing is selected, the duration falls back to "Toutes les durées".
      string selectedItem = this.window.historyDuration?.SelectedItem as string ?? "Toutes les durées";
      bool favoritesOnly = this.window.historyFavorites?.IsChecked == true;
      bool favorite = this.window.preferences.FavoriteCombats.Contains(x.Snapshot.SessionId);
      return LiveHistorySearch.Matches(label, totalSeconds, text, selectedItem, favoritesOnly, favorite);
    }

    /// <summary>
    /// Favorite fights get a star prefix in the shown label.
    /// </summary>
    internal HistoryChoice ToChoice(LabelledFight<HistorySessionSnapshot, string> x) => new HistoryChoice(x.Snapshot.SessionId, (this.window.preferences.FavoriteCombats.Contains(x.Snapshot.SessionId) ? "★ " : "") + x.Label);

    /// <summary>
    /// The HasValue check stops a null selection from matching a choice whose Id is Guid.Empty,
    /// which is what GetValueOrDefault returns.
    /// </summary>
    internal bool IsSelected(HistoryChoice c) => c.Id == this.selected.GetValueOrDefault() && this.selected.HasValue;
  }

  private async Task CheckForUpdate(bool manual)
  {
    // Reentrancy guard: a second check started while one is running does nothing.
    if (this.checkingUpdate)
      return;
    this.checkingUpdate = true;
    try
    {
      try
      {
        LiveRelease result = await LiveUpdate.CheckAsync(this.updateShutdown.Token);
        // When the window isn't ready, the result is dropped without being stored or shown.
        if (!this.ready)
          return;
        this.pendingRelease = result;
        if (manual)
        {
          // A manual check clears postponedVersion before the found release is handled.
          this.postponedVersion = null;
          if (result == null)
            this.ShowUpdate(null, "Tu disposes déjà de la dernière version.");
          else if (this.UpdateCombatBusy())
            this.overlay?.SetStatus("Nouvelle version disponible · le popup s’ouvrira après les échanges de combat.");
          else
            this.OfferPendingUpdate();
        }
        else
          this.OfferPendingUpdate();
      }
      catch (OperationCanceledException)
      {
        // A cancellation caused by shutdown stays silent. Any other cancellation is reported as a
        // timeout, and only for manual checks.
        if (manual && this.ready && !this.updateShutdown.IsCancellationRequested)
          this.ShowUpdate(null, "La vérification a pris trop de temps. Réessaie plus tard.");
      }
      catch (Exception)
      {
        // Automatic checks swallow errors quietly. Manual ones show a connectivity message.
        if (manual && this.ready)
          this.ShowUpdate(null, "Vérification indisponible. Vérifie ta connexion et réessaie plus tard.");
      }
    }
    finally
    {
      // Runs on every exit path, including the early return when the window isn't ready, so later
      // checks can start.
      this.checkingUpdate = false;
    }
  }

  private async Task ApplyLaunchWithGame()
  {
    try
    {
      await GameAutoLaunch.ConfigureAsync(this.preferences.LaunchWithGame, false);
    }
    catch (Exception ex)
    {
      // A failure to configure the launch is shown in the overlay status and never thrown.
      this.overlay?.SetStatus("Démarrage avec AION 2 indisponible : " + ex.Message);
    }
  }

  private async Task HandleDaevaVerification(VerifiedGameProcess game)
  {
    // The alarm and status come first. The Discord notice is started before the game is closed and
    // awaited last, so closing the game doesn't wait on the network.
    CaptchaAlarmSound.Play(this.preferences.DaevaVolume);
    this.overlay?.SetStatus("Vérification de Daeva détectée · retourne dans le jeu.");
    Task task = this.preferences.DaevaDiscord ? this.NotifyDaevaVerification() : Task.CompletedTask;
    if (this.preferences.DaevaStopGame && game != null)
    {
      try
      {
        // Stop returning false leads to the "le jeu a changé" message, and nothing is closed.
        bool stopped = VerifiedGameTermination.Stop(game);
        this.overlay?.SetStatus(stopped ? "Vérification détectée · AION a été fermé selon ton réglage." : "Vérification détectée · le jeu a changé, fermeture annulée.");
      }
      catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is ArgumentException)
      {
        // Only Win32, invalid-operation and argument exceptions are handled here. Any other
        // exception leaves the method.
        this.overlay?.SetStatus("Vérification détectée · Windows n’a pas permis de fermer AION.");
      }
    }
    await task;
  }

  private async Task NotifyDaevaVerification()
  {
    // Without an account, only a status hint is shown and no request is made.
    if (this.companionToken == null)
    {
      this.overlay?.SetStatus("Alerte captcha · connecte ton compte Obronex pour recevoir le message privé Discord.");
      return;
    }
    try
    {
      // Each alert carries a new GUID. The reply isn't read and is disposed right away.
      using (JsonDocument result = await this.CompanionRequest("verification-alert", new VerificationAlertBody<string, string>(Guid.NewGuid().ToString(), "daeva-verification"), default(CancellationToken)))
      {
      }
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Every failure except OutOfMemoryException becomes a status message.
      this.overlay?.SetStatus("Alerte captcha · notification Discord indisponible : " + ex.Message);
    }
  }

  private async Task RefreshDiscordAccount()
  {
    // Skips the reload while one is running, when no account is linked, or once the companion
    // lifetime is cancelled.
    if (this.discordRefreshing || this.companionToken == null || this.companionLifetime.IsCancellationRequested)
      return;
    this.discordRefreshing = true;
    // The token is compared after each await. On a mismatch the method returns quietly, and
    // finally still clears the flag and updates the views.
    string account = this.companionToken;
    try
    {
      using JsonDocument profile = await this.CompanionRequest("profile", null, default(CancellationToken));
      if (account != this.companionToken)
        return;
      // GetProperty throws when id, username or avatarUrl is missing. That lands in the catch and
      // shows as a status message.
      this.CharacterAccount(profile.RootElement.GetProperty("id").GetString() ?? "");
      this.discordName = profile.RootElement.GetProperty("username").GetString() ?? "Discord";
      this.discordAvatar = profile.RootElement.GetProperty("avatarUrl").GetString() ?? "";
      using JsonDocument destination = await this.CompanionRequest("destination", null, default(CancellationToken));
      if (account != this.companionToken)
        return;
      JsonElement rootElement = destination.RootElement;
      // Without serverName the destination is an empty string. When serverName is present,
      // channelName must be present too.
      this.discordDestination = rootElement.TryGetProperty("serverName", out JsonElement serverName)
        ? serverName.GetString() + " · #" + rootElement.GetProperty("channelName").GetString()
        : "";
      // The saved server and channel ids change only when the reply includes serverId.
      if (rootElement.TryGetProperty("serverId", out JsonElement serverId))
      {
        this.preferences.DiscordServerId = serverId.GetString() ?? "";
        this.preferences.DiscordChannelId = rootElement.GetProperty("channelId").GetString() ?? "";
      }
      DiscordLink.Keep(this.Site, account, new DiscordLink.View(this.discordAvatar, this.discordName, this.discordDestination));
      this.overlay?.SetConnectionState(true);
    }
    catch (Exception ex)
    {
      this.overlay?.SetStatus("Connexion Discord : " + ex.Message);
    }
    finally
    {
      this.discordRefreshing = false;
      // The Discord views are updated after success and failure alike.
      this.UpdateDiscordViews();
    }
  }
}
