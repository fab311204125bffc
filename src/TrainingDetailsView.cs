/*
 * Shows per-skill damage details for one player fighting a training dummy as a heading, a
 * multi-line French summary and a read-only grid. The constructor builds and styles every control
 * and column once, then calls Update with nulls so the waiting text appears. Update picks the
 * selected player's stats, falling back to the user's entry. It skips all work when nothing it
 * tracks has changed. Grid rows wrap each row from SkillDetailsWindow.Rows together with
 * preformatted minimum and maximum strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>
/// Pairs a skill row with display strings for its lowest and highest hit, so the grid can show a
/// dash where no usable number exists.
/// </summary>
internal sealed record TrainingDetailLine(SkillDetailRow Value, string Minimum, string Maximum);

internal sealed class TrainingDetailsView : DockPanel
{
    private readonly TextBlock heading, summary;
    internal readonly DataGrid Table;
    private Guid session;
    private long? actor;
    /// <summary>
    /// Damage starts at -1 and is set back to -1 whenever the waiting text is shown. Update only
    /// reaches the change check with a positive total, so -1 never matches and the next real
    /// snapshot always rebuilds.
    /// </summary>
    private long damage = -1, duration;
    private int hits;
    private string playerName = "";
    private string targetName = "";

    internal TrainingDetailsView()
    {
        heading = new() { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new(0, 0, 0, 6), Foreground = OverlayUi.Color("#DDE6F5") };
        summary = new() { FontSize = 11, LineHeight = 19, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 9), Foreground = OverlayUi.Color("#BACAE0") };
        Table = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = false, EnableRowVirtualization = true, EnableColumnVirtualization = true, RowHeight = 27, ColumnHeaderHeight = 30, FontSize = 10, Height = 280, HeadersVisibility = DataGridHeadersVisibility.Column, Background = OverlayUi.Color("#121C2B"), Foreground = Brushes.AliceBlue, RowBackground = OverlayUi.Color("#192334"), AlternatingRowBackground = OverlayUi.Color("#202C3D"), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = OverlayUi.Color("#2B374A"), BorderThickness = new(0) };
        DockPanel.SetDock(heading, Dock.Top); Children.Add(heading); DockPanel.SetDock(summary, Dock.Top); Children.Add(summary);
        var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        header.Setters.Add(new Setter(Control.BackgroundProperty, OverlayUi.Color("#26334A"))); header.Setters.Add(new Setter(Control.ForegroundProperty, OverlayUi.Color("#C5D9EF"))); header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 3, 7, 3))); header.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        Table.ColumnHeaderStyle = header;
        var cell = new Style(typeof(DataGridCell)); cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2))); cell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0))); Table.CellStyle = cell;
        var template = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        // The icon and name bind through Value because each grid item is a TrainingDetailLine
        // wrapping the skill row, not the row itself.
        var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image)); image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Value.Icon")); image.SetValue(WidthProperty, 22D); image.SetValue(HeightProperty, 22D); image.SetValue(MarginProperty, new Thickness(0, 0, 7, 0)); image.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); panel.AppendChild(image);
        var name = new FrameworkElementFactory(typeof(TextBlock)); name.SetBinding(TextBlock.TextProperty, new Binding("Value.Name")); name.SetBinding(ToolTipProperty, new Binding("Value.Name")); name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis); name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); panel.AppendChild(name);
        template.VisualTree = panel;
        Table.Columns.Add(new DataGridTemplateColumn { Header = "SORT", CellTemplate = template, Width = new(210), MinWidth = 120 });
        // Minimum and Maximum are string properties of TrainingDetailLine and bind directly, so
        // their empty format leaves the dash intact. Every other column binds to the wrapped row
        // through "Value.".
        void Column(string title, string property, string format, double width) => Table.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(property is "Minimum" or "Maximum" ? property : "Value." + property) { StringFormat = format }, Width = new(width), MinWidth = 45 });
        Column("DÉGÂTS", "Damage", "N0", 85);
        Column("DPS", "DpsText", "", 70);
        Column("COUPS", "Hits", "N0", 55);
        Column("PART %", "Share", "0.#", 60);
        Column("CRIT. %", "Critical", "0.#", 65);
        Column("DOS %", "Back", "0.#", 60);
        Column("FACE %", "Front", "0.#", 60);
        Column("PARFAITS %", "Perfect", "0.#", 78);
        Column("DOUBLES %", "Double", "0.#", 78);
        Column("PARADES %", "Parry", "0.#", 78);
        Column("MIN.", "Minimum", "", 75);
        Column("MAX.", "Maximum", "", 75);
        Column("MOYENNE", "Average", "N0", 85);
        var footer = new TextBlock { Text = "Précision : —    Régénération : —    Blocages : —    Dégâts reçus : —", ToolTip = "Ces statistiques ne sont pas disponibles dans ce relevé.", FontSize = 10, Foreground = OverlayUi.Color("#8799B5"), Margin = new(0, 8, 0, 0) };
        // The table is added last so the DockPanel gives it the space left between the top texts
        // and the bottom footer. Update(null, null) fills in the waiting state.
        DockPanel.SetDock(footer, Dock.Bottom); Children.Add(footer); Children.Add(Table); Update(null, null);
    }

    internal void Update(HistorySessionSnapshot snapshot, long? selected)
    {
        // Stats are taken only when the snapshot is a dummy fight, and a null snapshot also yields
        // null. The selected player's entry is used first, and the user's entry when no selection
        // matches.
        var stats = snapshot is not { TargetIsDummy: true }
            ? null
            : snapshot.PlayerStats.FirstOrDefault(p => p.PlayerId == selected)
              ?? snapshot.PlayerStats.FirstOrDefault(p => p.IsUser);
        if (stats is null || stats.TotalDamage <= 0)
        {
            heading.Text = "En attente d’un combat sur mannequin";
            summary.Text = "Les détails apparaissent après tes premiers dégâts.";
            Table.ItemsSource = null;
            damage = -1;
            return;
        }
        // Skipping needs all seven tracked values to match. A change in any one of them, even only
        // a name, rebuilds the summary and replaces the rows.
        if (session == snapshot.SessionId && actor == stats.PlayerId && damage == stats.TotalDamage &&
            duration == snapshot.Duration.Ticks && hits == stats.HitCount && playerName == stats.PlayerName &&
            targetName == snapshot.TargetName)
            return;
        session = snapshot.SessionId; actor = stats.PlayerId; damage = stats.TotalDamage;
        duration = snapshot.Duration.Ticks; hits = stats.HitCount; playerName = stats.PlayerName; targetName = snapshot.TargetName;
        heading.Text = $"{stats.PlayerName} · {FrenchTargetNames.Display(snapshot.TargetName)}";
        var skills = snapshot.SkillStatsByPlayer.GetValueOrDefault(stats.PlayerId) ?? Array.Empty<SkillStats>();
        // When the player's own hit count is zero, hits and crits are summed over the skills
        // instead. For example, a player count of 0 with skills of 10 and 5 hits gives 15.
        var rowHits = stats.HitCount > 0 ? stats.HitCount : skills.Sum(s => s.HitCount);
        var critical = stats.HitCount > 0 ? stats.CriticalHits : skills.Sum(s => s.CriticalHits);
        // The crit rate is guarded against zero hits. For example, 3 crits out of 12 hits shows
        // "25 %".
        summary.Text = $"Dégâts totaux : {stats.TotalDamage:N0}    •    DPS moyen : {MeterMath.DpsLabel(stats.TotalDamage / MeterMath.Seconds(snapshot))}    •    Coups : {rowHits:N0}\nCritiques : {critical:N0} ({(rowHits > 0 ? critical * 100.0 / rowHits : 0):0.#} %)    •    Dos : {stats.BackAttacks:N0}    •    Face : {stats.FrontAttacks:N0}\nParfaits : {stats.PerfectHits:N0}    •    Doubles : {stats.DoubleDamageHits:N0}    •    Parades : {stats.ParryHits:N0}";
        // Grouping by skill id keeps only the first entry per id, so duplicate ids cannot make
        // ToDictionary throw.
        var source = skills.GroupBy(s => s.SkillId).ToDictionary(g => g.Key, g => g.First());
        var lines = SkillDetailsWindow.Rows(snapshot, stats.PlayerId).Select(row =>
        {
            // The minimum shows a dash when the skill is missing from the player's stats or its
            // MinHit is still long.MaxValue. The maximum shows a dash when it is not positive.
            var hasHit = source.TryGetValue(row.Id, out var skill) && skill.MinHit != long.MaxValue;
            return new TrainingDetailLine(row, hasHit ? row.Min.ToString("N0") : "—", row.Max > 0 ? row.Max.ToString("N0") : "—");
        }).ToArray();
        Table.ItemsSource = lines;
    }
}
