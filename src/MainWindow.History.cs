using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

// The history side of MainWindow: the history lists, their search tools and favourites, the
// personal insights, export and the way back to the live fight.
public partial class MainWindow
{
    /// <summary>Reloads the 100 latest fights off the UI thread; every history view follows.</summary>
    async void RefreshHistory()
    {
        try { await RefreshHistoryAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status.Text = "Historique indisponible : " + ex.Message;
            overlay?.SetStatus(Status.Text);
        }
    }

    void UpdateHistoryViews()
    {
        ShowHistoryChoices(HistoryList);
        RefreshSessionHistory();
        UpdateFavoriteButton();
        RefreshPerformance();
    }

    void RefreshSessionHistory()
    {
        if (sessionHistories is not null) ShowHistoryChoices(sessionHistories);
    }

    /// <summary>
    /// Fills a list with the fights that pass the kind filter and the search tools, favourites
    /// marked, and keeps the fight that was selected. The refill itself selects nothing.
    /// </summary>
    void ShowHistoryChoices(Selector list)
    {
        var kind = new HistoryKindFilter { filter = (HistoryFilter.SelectedItem as ComboBoxItem)?.Content as string ?? "Tous" };
        var search = new HistorySearchFilter { window = this, selected = (list.SelectedItem as HistoryChoice)?.Id };
        var choices = performanceHistory.Where(kind.Matches)
            .Select(h => new LabelledFight<HistorySessionSnapshot, string>(h, ToHistoryChoice(h).Label))
            .Where(search.Matches).Select(search.ToChoice).ToList();
        sessionHistoryRefreshing = true;
        try
        {
            list.ItemsSource = choices;
            list.SelectedItem = choices.FirstOrDefault(search.IsSelected);
        }
        finally { sessionHistoryRefreshing = false; }
    }

    HistoryChoice? SelectedHistory() => sessionHistories?.SelectedItem as HistoryChoice ?? HistoryList.SelectedItem as HistoryChoice;

    void InstallInsights(StackPanel panel)
    {
        var combat = new StackPanel();
        combat.Children.Add(HomeSurface.Caption("TON DERNIER COMBAT"));
        combat.Children.Add(combatInsight);
        var training = new StackPanel();
        training.Children.Add(HomeSurface.Caption("ENTRAÎNEMENT SUR MANNEQUIN"));
        training.Children.Add(trainingInsight);
        training.Children.Add(trainingAutosaveStatus);
        foreach (var content in new[] { combat, training })
        {
            var card = OverlayUi.Card(content);
            card.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(card);
        }
    }

    /// <summary>
    /// The kind filter, moved here from the hidden window, then search text, duration and
    /// favourites, read by HistorySearchFilter.
    /// </summary>
    void InstallHistoryTools(StackPanel panel)
    {
        OverlayWidget.Detach(HistoryFilter);
        HistoryFilter.Margin = new Thickness(0, 8, 0, 0);
        OverlayUi.Input(HistoryFilter);
        HistoryFilter.SelectionChanged += (_, _) => UpdateHistoryViews();
        panel.Children.Add(HistoryFilter);
        historySearch = new TextBox { Tag = "Rechercher un combat", Margin = new Thickness(0, 8, 0, 0) };
        OverlayUi.Input(historySearch);
        historyDuration = new ComboBox
        {
            ItemsSource = new[] { "Toutes les durées", "Moins de 1 min", "1 à 5 min", "5 min et plus" }, SelectedIndex = 0, Margin = new Thickness(0, 6, 0, 0)
        };
        OverlayUi.Input(historyDuration);
        historyFavorites = new CheckBox { Content = "Favoris uniquement", Margin = new Thickness(0, 6, 0, 0) };
        historySearch.TextChanged += (_, _) => UpdateHistoryViews();
        historyDuration.SelectionChanged += (_, _) => UpdateHistoryViews();
        historyFavorites.Click += (_, _) => UpdateHistoryViews();
        panel.Children.Add(historySearch);
        panel.Children.Add(historyDuration);
        panel.Children.Add(historyFavorites);
    }

    void InstallFavoriteButton(WrapPanel panel)
    {
        favoriteButton = OverlayUi.Action("☆ Favori", ToggleFavorite, false);
        favoriteButton.ToolTip = "Marquer ce combat comme favori";
        panel.Children.Add(favoriteButton);
        UpdateFavoriteButton();
    }

    void ToggleFavorite()
    {
        if (SelectedHistory() is not { } choice) return;
        if (!preferences.FavoriteCombats.Remove(choice.Id)) preferences.FavoriteCombats.Add(choice.Id);
        preferences.Save(root);
        UpdateHistoryViews();
    }

    void UpdateFavoriteButton()
    {
        if (favoriteButton is null) return;
        var choice = SelectedHistory();
        favoriteButton.IsEnabled = choice is not null;
        favoriteButton.Content = choice is not null && preferences.FavoriteCombats.Contains(choice.Id) ? "★ Favori" : "☆ Favori";
    }

    /// <summary>The export of a history fight, or null when the item is none or its fight is gone.</summary>
    string? ExportedJson(object? selectedItem) =>
        selectedItem is HistoryChoice choice && runtime?.History.GetSession(choice.Id) is { } session ? MeterMath.Json(session, Region, false) : null;

    /// <summary>The selected history fight, else the fight on screen, to a .json file the user picks.</summary>
    void Export()
    {
        var json = ExportedJson(SelectedHistory()) ?? (current is null ? null : MeterMath.Json(current, Region, demo));
        var message = json is null ? "Aucun combat à exporter."
            : CombatExport.Save(json, $"combat-{DateTime.Now:yyyyMMdd-HHmmss}.json", VisiblePopupOwner()).Message;
        Status.Text = message;
        overlay?.SetStatus(message);
    }

    void ExportClicked(object sender, RoutedEventArgs e) => Export();

    /// <summary>Leaves the history fight or the demo and shows the live capture again.</summary>
    void LiveClicked(object sender, RoutedEventArgs e)
    {
        browsing = demo = false;
        sessionHistoryRefreshing = true;
        try
        {
            HistoryList.SelectedItem = null;
            sessionHistories?.ClearValue(Selector.SelectedItemProperty);
        }
        finally { sessionHistoryRefreshing = false; }
        UpdateFavoriteButton();
        var running = runtime?.Running == true;
        Render(running ? runtime!.DpsDisplay(runtime.Snapshot()) : null);
        Status.Text = running ? runtime!.CaptureStatus : "Retour aux captures en direct.";
        overlay?.SetStatus(Status.Text);
    }
}
