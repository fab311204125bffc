/*
 * Shows a picker of the account's characters and, for the chosen one, a sheet built from its
 * stored record plus a public profile snapshot. Start fills the picker from the choices delegate
 * and records the scope. Load then runs on a selection change, on the refresh button and once a
 * minute from the timer. Stop ends all of this when the panel hides or unloads. Each Load takes a
 * new revision number and a linked cancellation source that replaces the pending one. After every
 * await it checks that it is still current, so a slow earlier read cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
namespace Obronex.Meter;
/// <summary>Browses public sheets of the account's other characters without changing the Home target or Session reset.</summary>
sealed class AccountCharacterBrowser : StackPanel
{
  readonly Func<IReadOnlyList<SiteCharacterChoice>> choices;
  readonly Func<string> scope;
  readonly Func<string, CancellationToken, Task<SiteCharacter>> read;
  readonly PublicCharacterReader publicReader = new();
  readonly ListBox picker;
  readonly TextBlock note;
  readonly HomeCharacterSheet sheet;
  readonly Button refresh;
  readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(1) };
  /// <summary>
  /// lifetime covers one Start-to-Stop span; pending belongs to the Load in flight, is linked to
  /// lifetime, and is cancelled when a newer Load replaces it.
  /// </summary>
  CancellationTokenSource? lifetime, pending;
  /// <summary>
  /// Raised by every Load and every Stop; a Load whose captured number no longer matches is stale
  /// and must not touch the UI.
  /// </summary>
  int revision;
  /// <summary>
  /// True while code, rather than the user, replaces ItemsSource or the selection, so
  /// SelectionChanged does not start a load for those changes.
  /// </summary>
  bool updating;
  /// <summary>
  /// Scope captured at Start; Load compares it with the live scope to notice an account change
  /// since the list was filled.
  /// </summary>
  string currentScope = "";

  internal AccountCharacterBrowser(Func<IReadOnlyList<SiteCharacterChoice>> choices, Func<string> scope,
    Func<string, CancellationToken, Task<SiteCharacter>> read)
  {
    this.choices = choices; this.scope = scope; this.read = read;
    Children.Add(OverlayUi.Heading("Mes autres personnages", "Consultation uniquement · le personnage du DPS et de la Session reste celui détecté en jeu."));
    picker = new(){ SelectedValuePath = "Id", MinWidth = 240, MaxHeight = 200, Background = Brushes.Transparent, BorderThickness = new(0) };
    picker.ItemsPanel = (ItemsPanelTemplate)XamlReader.Parse("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><WrapPanel/></ItemsPanelTemplate>");
    picker.ItemContainerStyle = (Style)XamlReader.Parse("<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ListBoxItem\"><Setter Property=\"Padding\" Value=\"0\"/><Setter Property=\"Margin\" Value=\"0,0,6,6\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListBoxItem\"><Border x:Name=\"Frame\" CornerRadius=\"11\" BorderThickness=\"1\" BorderBrush=\"Transparent\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Frame\" Property=\"BorderBrush\" Value=\"#86AEE8\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Frame\" Property=\"BorderBrush\" Value=\"#607B9E\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
    picker.ItemTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:local=\"clr-namespace:Obronex.Meter;assembly=Obronex.Meter\"><Border Background=\"#192638\" CornerRadius=\"10\" Padding=\"12\" Width=\"225\"><StackPanel Orientation=\"Horizontal\"><Grid Width=\"46\" Height=\"46\"><TextBlock Text=\"◇\" Foreground=\"#8AB7ED\" FontSize=\"32\" HorizontalAlignment=\"Center\"/><local:CharacterPortraitImage Width=\"46\" Height=\"46\"/></Grid><StackPanel Margin=\"10,0,0,0\" VerticalAlignment=\"Center\"><TextBlock Text=\"{Binding Name}\" Foreground=\"#F1F5FF\" FontWeight=\"SemiBold\" FontSize=\"13\"/><TextBlock Text=\"{Binding ClassLabel}\" Foreground=\"#A9BEDD\" FontSize=\"10\"/><TextBlock Text=\"{Binding Server}\" Foreground=\"#A9BEDD\" FontSize=\"10\"/></StackPanel></StackPanel></Border></DataTemplate>");
    Children.Add(picker);
    refresh = OverlayUi.Action("↻ Actualiser ce personnage", () => _ = Load(true), true);
    refresh.Content = new TextBlock { Text = "↻ Actualiser ce personnage", Foreground = Brushes.White, FontSize = 11 };
    Children.Add(refresh);
    note = OverlayUi.Label("Choisis un personnage de ton compte."); Children.Add(note);
    sheet = new(); Children.Add(sheet);
    // A user selection forces a fresh public read, while timer ticks pass force as false to the
    // public reader.
    picker.SelectionChanged += (_, _) => { if (!updating) _ = Load(true); };
    timer.Tick += (_, _) => _ = Load(false);
    // Becoming visible restarts the list and timer; hiding stops the timer and cancels any read.
    IsVisibleChanged += (_, _) => { if (IsVisible) Start(); else Stop(); };
    Unloaded += (_, _) => Stop();
  }
  internal void RefreshSelected() => _ = Load(true);
  /// <summary>The characters the picker offers.</summary>
  internal IReadOnlyList<SiteCharacterChoice> Characters => picker.ItemsSource as IReadOnlyList<SiteCharacterChoice> ?? [];
  /// <summary>Takes the account's current characters again, keeping the selection when it still exists.</summary>
  internal Task Initialize()
  {
    Start();
    return Task.CompletedTask;
  }
  internal void Reset()
  {
    Stop();
    sheet.Update(null, false);
    updating = true;
    picker.ItemsSource = null;
    updating = false;
    currentScope = "";
    // Clearing ItemsSource drops the selection, so a restart while visible picks the first
    // character of the new list.
    if (IsVisible) Start();
  }
  void Start()
  {
    Stop();
    lifetime = new();
    currentScope = scope();
    updating = true;
    // The previous id is restored by value; if it is missing from the new list, SelectedIndex is
    // -1 and the first entry is taken, e.g. old "b" with new list [a, c] selects a.
    var id = picker.SelectedValue as string;
    picker.ItemsSource = choices();
    picker.SelectedValue = id;
    if (picker.SelectedIndex < 0 && picker.Items.Count > 0) picker.SelectedIndex = 0;
    updating = false;
    timer.Start();
    // Needed because the selection event was suppressed while updating was true.
    _ = Load(false);
  }
  void Stop()
  {
    // Bumping revision makes an in-flight Load fail its Current check and keeps its finally from
    // re-enabling the refresh button.
    revision++;
    timer.Stop();
    pending?.Cancel(); pending = null;
    lifetime?.Cancel(); lifetime?.Dispose(); lifetime = null;
  }
  async Task Load(bool force)
  {
    var cancellation = lifetime;
    // Returns silently when hidden, stopped (no lifetime) or when nothing is selected.
    if (!IsVisible || cancellation is null || picker.SelectedItem is not SiteCharacterChoice selected) return;
    var version = ++revision; var account = scope();
    var current = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
    // The new source is installed before the old one is cancelled, so at most one Load remains
    // uncancelled.
    var previous = pending; pending = current; previous?.Cancel();
    var token = current.Token;
    // Current requires an uncancelled token, the newest revision, an unchanged scope matching the
    // one captured at Start, and the same character still selected.
    bool Current() => !token.IsCancellationRequested && version == revision && scope() == account && currentScope == account
      && (picker.SelectedItem as SiteCharacterChoice)?.Id == selected.Id;
    // The button stays disabled until the newest Load finishes; an older Load's finally leaves it
    // alone.
    refresh.IsEnabled = false;
    note.Text = $"Actualisation de {selected.Name}…";
    try
    {
      var character = await read(selected.Id, token);
      if (!Current()) return;
      var displayed = character; var status = "Données enregistrées sur Obronex";
      // A failed public read falls back to the stored record and appends the error to the status,
      // while cancellation is rethrown to the outer catch, which ignores it.
      try
      {
        var snapshot = await publicReader.Get(character, force, token);
        displayed = snapshot.Apply(character);
        status = "Profil public actualisé à " + snapshot.ReadAt.ToLocalTime().ToString("HH:mm:ss");
      }
      catch (OperationCanceledException) { throw; }
      catch (Exception ex) { status += " · profil public indisponible : " + ex.Message; }
      if (!Current()) return;
      sheet.Update(displayed, true);
      note.Text = status + " · actualisation automatique chaque minute";
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      if (Current()) note.Text = ex.Message;
    }
    finally
    {
      // pending is cleared only if no newer Load has replaced it.
      if (ReferenceEquals(pending, current)) pending = null;
      current.Dispose();
      if (version == revision) refresh.IsEnabled = true;
    }
  }
}
