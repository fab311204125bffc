/*
 * Renders the overlay's detail workspace: per-player skill, critical-hit and timeline breakdowns
 * built from the current session snapshot. A render key lets it skip rebuilding when nothing shown
 * has changed. The file also builds the resurrection-stone counter in the panel header and
 * provides table row and cell helpers with fixed column widths. Window event handlers clear
 * renderKey before redrawing, so the next render is never skipped as unchanged. Rendering clears
 * and refills the rows panel, and the player chooser keeps its choice in inspectedId across
 * rebuilds.
 */
namespace Obronex.Meter;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using WpfComboBox = System.Windows.Controls.ComboBox;

public sealed partial class OverlayWindow
{
    /// <summary>
    /// Holds the arguments of a Refresh call so OnVisibilityChanged can replay them once the window
    /// is visible again.
    /// </summary>
    internal readonly record struct DeferredFrame(IReadOnlyList<MeterRow> Players, string Target,
        string State, string Region, string Duration, string Identity);

    /// <summary>
    /// Returns true when this method handled the tab, including when nothing needed redrawing. It
    /// returns false so the caller draws Global, DPS, Combat or Groupe itself, unless the size mode
    /// is Mini.
    /// </summary>
    bool RenderWorkspace(IReadOnlyList<MeterRow> players)
    {
        UpdateGameBar();
        // While reduced on the game, it reports the tab as handled without touching rows.
        if (ReducedOnGame) return true;
        if (activeTab == "PvP")
            return RenderPvp();
        if (activeTab is "Global" or "DPS" or "Combat" or "Groupe" && sizeMode != "Mini")
            return false;
        // Routes and Session depend only on tab and size. Other tabs fold in session id, state,
        // total damage, player count and each player's displayed texts. The Skills tab also adds
        // duration ticks, so it refreshes as time passes. For example, a change to one player's
        // DPS text alone changes the key and forces a rebuild.
        var key = activeTab is "Routes" or "Session"
            ? $"{activeTab}|{sizeMode}" : $"{activeTab}|{sizeMode}|{snapshot?.SessionId}|{snapshot?.State}|{players.Sum(p => p.Damage)}|{players.Count}|{(activeTab == "Skills" ? snapshot?.Duration.Ticks : 0)}|{string.Join(",", players.Select(p => $"{p.Id}:{p.DisplayName}:{p.GearScore}:{p.DpsText}:{p.CriticalText}:{p.ShareText}"))}";
        if (key == renderKey) return true;
        renderKey = key;
        // renderKey is already updated here, so a companion-tab render also counts as up to date.
        if (RenderCompanionTab()) return true;
        rows.Children.Clear();
        displayedPlayers = players.Count;
        // Mini size shows only two group summary lines, with no per-player detail.
        if (sizeMode == "Mini")
        {
            Line(MeterMath.DpsLabel(players.Sum(p => p.Dps)) + " DPS groupe", true);
            Line($"{players.Sum(p => p.Damage):N0} dégâts · {players.Count} joueurs", false);
            return true;
        }
        if (snapshot is null)
        {
            Line(LiveLanguage.Text("En attente des données du combat…", "Waiting for combat data…"), false);
            return true;
        }
        // The user's row is the default, else the first row. An empty list leaves the rows panel
        // cleared and empty.
        var selected = players.FirstOrDefault(p => p.IsUser) ?? players.FirstOrDefault();
        if (selected is null) return true;
        var chooser = new WpfComboBox { ItemsSource = players, DisplayMemberPath = nameof(MeterRow.DisplayName), SelectedItem = selected, MinHeight = 28 };
        // A previously inspected player wins if that id is still listed; otherwise the default
        // stays.
        if (inspectedId is { } selectedId)
            chooser.SelectedItem = players.FirstOrDefault(p => p.Id == selectedId) ?? selected;
        // Reads the selection back from the chooser so the details below match what the combo box
        // shows.
        selected = (MeterRow?)chooser.SelectedItem;
        // Clearing renderKey is needed because the player list is unchanged, and the redraw would
        // otherwise be skipped.
        chooser.SelectionChanged += (_, _) =>
        {
            inspectedId = (chooser.SelectedItem as MeterRow)?.Id;
            renderKey = "";
            Redraw();
        };
        rows.Children.Add(chooser);
        // Skills are sorted by damage descending, so Timeline and Analyse treat the first as the
        // best skill. Hits are sorted by time, so hits[0] is the earliest. Either is null when the
        // player has no entry.
        var skills = snapshot.SkillStatsByPlayer.GetValueOrDefault(selected.Id)?
            .OrderByDescending(s => s.TotalDamage).ToList();
        var hits = snapshot.HitsByPlayer.GetValueOrDefault(selected.Id)?.OrderBy(h => h.DateTime).ToList();
        if (activeTab == "Compétences")
        {
            foreach (var skill in skills ?? [])
            {
                Line(FrenchSkillNames.Display(skill.SkillId, skill.SkillName,
                    "Compétence non traduite"), true);
                // The share is skill damage over the player's total damage, and it falls back to 0
                // when the player dealt none. For example, 2,500 of 10,000 gives 25.0 %.
                Line($"{skill.HitCount} impacts · {skill.TotalDamage:N0} dégâts · {skill.AverageDamage:N0} / impact\n{MeterMath.DpsLabel(skill.TotalDamage / MeterMath.Seconds(snapshot))} DPS · {(selected.Damage > 0 ? skill.TotalDamage * 100d / selected.Damage : 0):N1} % · {skill.CriticalHits} critiques ({skill.CriticalRate:N1} %)", false);
            }
            Line("Les impacts ne sont pas nécessairement des utilisations distinctes.", false);
        }
        if (activeTab == "Critiques")
        {
            var crits = hits?.Where(h => h.IsCritical).ToList();
            Line($"Taux de critique : {selected.Critical:N1} %", true);
            if (crits?.Count > 0)
            {
                // The non-null assertion holds because crits has at least one element in this
                // branch.
                var best = crits.MaxBy(h => h.Damage)!;
                Line($"{crits.Count} critiques · {crits.Sum(h => h.Damage):N0} dégâts critiques", false);
                Line($"Plus gros critique : {best.Damage:N0} · {best.Skill.Name}", false);
            }
            else Line("Détail des coups critiques indisponible pour ce combat.", false);
        }
        if (activeTab is "Timeline" or "Analyse")
        {
            Line($"Début : {snapshot.SessionStart.ToLocalTime():HH:mm:ss} · Durée : {snapshot.Duration:mm\\:ss}", true);
            // Deaths come from the PlayerStats entry with the same id; a missing entry counts as
            // 0.
            var deaths = snapshot.PlayerStats.FirstOrDefault(p => p.PlayerId == selected.Id)?.PlayerDeaths ?? 0;
            if (deaths > 0) Line($"Morts enregistrées : {deaths}", false);
            var best = skills?.FirstOrDefault();
            if (best is not null) Line($"Meilleure compétence : {FrenchSkillNames.Display(best.SkillId, best.SkillName, "Compétence non traduite")} · {best.TotalDamage:N0} dégâts", false);
            if (hits?.Count > 0)
            {
                // Buckets hits into 5-second windows measured from the first hit and keeps the
                // bucket with the most damage. Hits at +0s, +3s and +7s fall into buckets 0, 0 and
                // 1, and Start for bucket 1 is 5. Math.Max keeps offsets from going negative.
                var window = hits.Select(h => new { h.DateTime, Item = h }).GroupBy(g => (int)Math.Max(0, (g.DateTime - hits[0].DateTime).TotalSeconds) / 5)
                    .Select(g => new { Start = g.Key * 5, Damage = g.Sum(h => h.Item.Damage) })
                    .OrderByDescending(g => g.Damage).First();
                // DPS always divides by a full 5 s, even for a final window that is only partly
                // filled.
                Line($"Meilleure fenêtre de 5 s : +{window.Start}s · {MeterMath.DpsLabel(window.Damage / 5d)} DPS", false);
                // Pairs each hit with the next one and lists the first 12 gaps of at least 3
                // seconds.
                foreach (var pair in hits.Zip(hits.Skip(1)).Where(p => (p.Second.DateTime - p.First.DateTime).TotalSeconds >= 3).Take(12))
                    Line($"Sans dégâts : {pair.First.DateTime:HH:mm:ss} → {pair.Second.DateTime:HH:mm:ss}", false);
            }
            else Line("Chronologie détaillée indisponible pour ce combat.", false);
            if (activeTab == "Analyse") Line("La sous-utilisation exige une rotation de référence. Aucune recommandation arbitraire n’est calculée.", false);
            Line(snapshot.State == SessionState.Completed ? "Combat terminé" : "Combat en cours", false);
        }
        return true;
    }
    internal FrameworkElement ResurrectionView => resurrectionCounter;
    internal string ResurrectionLabel => resurrectionCount.Text;
    /// <summary>
    /// The icon and count are added only on the first call, while the counter is empty. Every call
    /// docks the counter to the right and adds it to panelHeader.
    /// </summary>
    void AttachResurrectionCounter()
    {
        if (resurrectionCounter.Children.Count == 0)
        {
            var icon = new Grid { Width = 12, Height = 17, Margin = new Thickness(0, 0, 3, 0) };
            icon.Children.Add(new System.Windows.Shapes.Path {
                Data = System.Windows.Media.Geometry.Parse("M5,1 L10,4 L11,10 L7,16 L3,15 L1,9 L2,4 Z"),
                Stroke = OverlayUi.Color("#F7F0C9"), StrokeThickness = .8,
                Fill = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(203, 239, 247),
                    System.Windows.Media.Color.FromRgb(177, 154, 221), 45) });
            icon.Children.Add(new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M5,1 L4,10 L7,16 M2,4 L10,4 M4,10 L11,10"),
                Stroke = OverlayUi.Color("#FFF8E2"), StrokeThickness = .6 });
            resurrectionCounter.Children.Add(icon);
            resurrectionCounter.Children.Add(resurrectionCount);
        }
        DockPanel.SetDock(resurrectionCounter, Dock.Right);
        panelHeader.Children.Add(resurrectionCounter);
    }
    void UpdateResurrectionCounter(LiveGameData? data)
    {
        // Null data or an unknown stone count shows a dash.
        resurrectionCount.Text = data?.ResurrectionStones?.ToString() ?? "—";
        resurrectionCounter.ToolTip = data?.ResurrectionStones is { } count
            ? $"Pierres d’esprit de résurrection liées : {count} · quantité dans l’inventaire"
            : "Pierres d’esprit de résurrection liées · quantité inconnue · inventaire en attente";
        // The accessible name mirrors the tooltip, which is set to a non-null string just above.
        AutomationProperties.SetName(resurrectionCounter, resurrectionCounter.ToolTip!.ToString());
    }
    static readonly Brush normalHealthBrush = HealthBrush("#D3435D", "#F16A7E");
    static readonly Brush lowHealthBrush = HealthBrush("#BD334B", "#F0667D");
    bool IsSelectedPvpPlayer(PvpPlayerSnapshot p) => p.Id == pvpSelected;
    bool IsSelectedPvpSkill(PvpSkillSnapshot s) => s.Id == pvpSkillSelected;
    /// <summary>
    /// The grid has six columns: five fixed widths plus a second column that takes the remaining
    /// space.
    /// </summary>
    internal static Grid CreateTableRow()
    {
        var grid = new Grid { Margin = new Thickness(4, 2, 4, 2) };
        foreach (var width in new GridLength[] { new(23), new(1, GridUnitType.Star), new(55), new(44), new(34), new(45) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        return grid;
    }
    internal static void AddTableCell(Grid grid, int column, string text, string color = "#DCE5F1", bool bold = false)
    {
        TextBlock cell = new()
        {
            Text = text, FontSize = 10, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brush(color), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = column > 1 ? TextAlignment.Right : TextAlignment.Left, ToolTip = text
        };
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }
    void AllowScreenCapture(object sender, EventArgs e)
    {
        // Passes display affinity 0 for this window's native handle.
        GameTrackerCapture.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 0);
    }
    void RequestReset() => ResetRequested?.Invoke();
    void RequestPause() => PauseRequested?.Invoke();
    /// <summary>
    /// Replays the last deferred frame with a cleared key so it is drawn even if it matches the
    /// previous render.
    /// </summary>
    void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { if (IsVisible && deferredFrame is { } d) { renderKey = ""; Refresh(d.Players, d.Target, d.State, d.Region, d.Duration, d.Identity); } }
    /// <summary>
    /// Only the Skills tab is rebuilt on resize. The key is cleared because window size is not part
    /// of it.
    /// </summary>
    void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) { if (activeTab == "Skills") { renderKey = ""; Redraw(); } }
    /// <summary>
    /// Closes either skill window if it is open, then saves the window position.
    /// </summary>
    void OnWindowClosed(object sender, EventArgs e) { skillDetails?.Close(); inlineSkills?.Close(); SavePosition(); }
}
