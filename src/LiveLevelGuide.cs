/*
 * Tracks level guide progress for each class, and confirms levels and character identities from
 * repeated text readings before accepting them. It also converts language codes into display names
 * and builds the bars, metrics and row buttons used for encounter lines. The current class's
 * progress lives in LevelGuideState's top-level properties, and other classes are kept as
 * snapshots in ClassProgress.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>Persisted level guide progress scoped to each class.</summary>
public sealed class LevelGuideState
{
    /// <summary>
    /// Holds saved progress only for classes that are not current. It is refreshed each time
    /// SwitchClass leaves a class.
    /// </summary>
    public Dictionary<string, ClassGuideProgress> ClassProgress { get; set; } = [];

    /// <summary>Stores the selected class scope before making another class current.</summary>
    public void SwitchClass(string next, string version)
    {
        if (next == Class) return;
        (ClassProgress ??= [])[Class] = new(Version, Level, [.. Completed], new(Points));
        Class = next;
        if (ClassProgress.TryGetValue(next, out var progress))
        {
            Version = progress.Version;
            // A stored level outside 1 to 45 is clamped into that range on load.
            Level = Math.Clamp(progress.Level, 1, 45);
            Completed = [.. progress.Completed];
            Points = new(progress.Points);
        }
        else
        {
            Version = version;
            Level = 1;
            Completed = [];
            // A class never seen before starts with unknown points on both tracks. Unknown (null)
            // points are neither checked nor spent by Complete.
            Points = new() { ["skills"] = null, ["daevanion"] = null };
        }
        // Calibrated is cleared on every real class change. Passing the same class returns early
        // and leaves it as it was.
        Calibrated = false;
    }

    public string Class { get; set; } = "Assassin";
    public string Version { get; set; } = "";
    public int Level { get; set; } = 1;
    public List<string> Completed { get; set; } = [];
    public Dictionary<string, int?> Points { get; set; } = new() { ["skills"] = null, ["daevanion"] = null };
    public string Track { get; set; } = "skills";
    public TrackerRegion Region { get; set; }
    public bool Auto { get; set; }
    public bool Calibrated { get; set; }

    /// <summary>
    /// Returns the first uncompleted step of the track in data order, or null when every step of
    /// that track is done.
    /// </summary>
    public LevelGuideStep Next(LevelGuideData data, string track) =>
        data.Steps.FirstOrDefault(s => s.Track == track && !Completed.Contains(s.Id));

    public bool Complete(LevelGuideData data, string track)
    {
        var step = Next(data, track);
        // Refuses when the data belongs to another class or version, when no step is left, or when
        // the step needs a higher Level. It also refuses when known points fall short: with 3
        // points and a cost of 5 it returns false.
        if (data.Class != Class || data.Version != Version || step == null || step.Level > Level ||
            Points.GetValueOrDefault(track) is { } available && available < step.Cost) return false;
        Completed.Add(step.Id);
        if (Points.GetValueOrDefault(track) is { } remaining) Points[track] = remaining - step.Cost;
        return true;
    }

    public bool Undo(LevelGuideData data, string track)
    {
        // Completed is in the order steps were added, so the last id that belongs to this track is
        // that track's most recent completion.
        var id = Completed.LastOrDefault(id => data.Steps.Any(s => s.Id == id && s.Track == track));
        if (id == null) return false; var step = data.Steps.First(s => s.Id == id);
        Completed.Remove(id);
        // Refunds the cost only when the track's points are known, mirroring the deduction in
        // Complete.
        if (Points.GetValueOrDefault(track) is { } available) Points[track] = available + step.Cost;
        return true;
    }
}

/// <summary>Confirms a selected level after repeated readings.</summary>
public sealed class LevelObservation(TimeProvider? clock = null)
{
    /// <summary>
    /// Holds the level being confirmed, how many readings in a row agreed, the consecutive misses,
    /// and the timestamp of the last valid reading.
    /// </summary>
    int candidate, count, misses; long lastReading;
    internal int Repetitions => count;
    readonly TimeProvider clock = clock ?? TimeProvider.System;
    public void Reset() { candidate = count = misses = 0; lastReading = 0; }

    /// <summary>Requires a numeric label, rejecting percentages and unrelated bonus level lines.</summary>
    public static int? Parse(string text)
    {
        // Accepts labels such as "Lv. 12", "lvl:7" or "niveau 30". The lookahead rejects "Lv 45%"
        // and a three-digit number such as "level 123". Duplicates collapse, so "Lv 12 … level 12"
        // yields 12, while two different levels yield null.
        int[] values = [.. Regex.Matches(text ?? "", @"(?i)\b(?:lv\.?|lvl\.?|niv\.?|niveau|level)\s*[:.\-]?\s*(\d{1,2})(?![\d%])")
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct()];
        return values.Length == 1 && values[0] is >= 1 and <= 45 ? values[0] : null;
    }

    /// <summary>Accepts a lone two-digit modal entry after rejecting explicit level labels and progress numbers.</summary>
    public static int? ParseSelection(string text)
    {
        // A labeled level wins. Otherwise the whole trimmed text must be one or two digits, so
        // "07" gives 7 and "7 / 10" gives null.
        if (Parse(text) is { } parsed) return parsed;
        string value = (text ?? "").Trim();
        return Regex.IsMatch(value, @"^\d{1,2}$") && int.TryParse(value, out int level) && level is >= 1 and <= 45 ? level : null;
    }

    public int? Observe(string text, bool isolatedSelection = false, int requiredReadings = 3, int toleratedMisses = 0)
    {
        // When misses are tolerated, a gap of more than 6 seconds since the last valid reading
        // discards the partial confirmation.
        if (count > 0 && toleratedMisses > 0 && clock.GetElapsedTime(lastReading) > TimeSpan.FromSeconds(6)) Reset();
        var value = isolatedSelection ? ParseSelection(text) : Parse(text);
        if (value == null)
        {
            // With toleratedMisses 1, one unreadable sample keeps the count and a second one in a
            // row resets it.
            if (count == 0 || ++misses > toleratedMisses) Reset();
            return null;
        }
        misses = 0; lastReading = clock.GetTimestamp();
        // A changed value restarts at 1. Repeats are capped at the larger of requiredReadings and
        // 6, so with the default 3 the sequence 12, 12, 12 confirms 12 on the third call.
        if (candidate != value) { candidate = value.Value; count = 1; } else count = Math.Min(count + 1, Math.Max(requiredReadings, 6));
        return count >= requiredReadings ? candidate : null;
    }
}

/// <summary>Requires one character identity for more than one sample before using it.</summary>
internal sealed class LiveCharacterObservation
{
    LiveCharacterIdentity? candidate;
    int confirmations;
    internal LiveCharacterIdentity? Current { get; private set; }

    /// <summary>
    /// An identity that is null, has a blank name or has an empty class id clears all state. An
    /// identity whose key differs from the candidate becomes the new candidate with no Current. A
    /// second consecutive match sets Current and returns it.
    /// </summary>
    internal LiveCharacterIdentity? Observe(LiveCharacterIdentity? identity)
    {
        if (identity == null || string.IsNullOrWhiteSpace(identity.Character) || identity.ClassId.Length == 0)
        {
            candidate = null; confirmations = 0; Current = null; return null;
        }
        if (candidate == null || LiveIdentityResolver.Key(candidate) != LiveIdentityResolver.Key(identity))
        {
            candidate = identity; confirmations = 1; Current = null; return null;
        }
        confirmations = Math.Min(2, confirmations + 1);
        return Current = identity;
    }
}

internal sealed class LiveChoiceConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// "fr" and "en" get fixed names, other codes go through LiveLanguage.Ui, and values that are
    /// not strings pass through unchanged. ConvertBack throws, so the converter suits one-way
    /// bindings only.
    /// </summary>
    public object Convert(object? value, Type type, object? parameter,
        System.Globalization.CultureInfo culture) => value is string code
            ? code switch { "fr" => LiveLanguage.Text("Français", "French"), "en" => "English", _ => LiveLanguage.Ui(code) }
            : value!;

    public object ConvertBack(object? value, Type type, object? parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Shared visual system for encounter rows, metrics, and death indicators.</summary>
internal static class LiveCombatVisuals
{
    internal static readonly CornerRadius RowRadius = new(11);

    /// <summary>Creates a bounded share bar whose value remains readable from its own dark track.</summary>
    internal static Grid Surface(double fraction, string accent, double height = 36,
        bool classBackground = false, double radius = 11)
    {
        var color = (Color)ColorConverter.ConvertFromString(accent);
        var surface = new Grid
        {
            MinHeight = height,
            Background = classBackground
                ? new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B))
                : LivePalette.Brush("#1C2A3D"),
            ClipToBounds = true
        };
        var fill = new Grid { IsHitTestVisible = false };
        // Clamping keeps both star weights non-negative. A fraction of 0.25 gives weights 0.25 and
        // 0.75, so the tinted fill covers a quarter of the width.
        fraction = Math.Clamp(fraction, 0, 1);
        fill.ColumnDefinitions.Add(new() { Width = new GridLength(fraction, GridUnitType.Star) });
        fill.ColumnDefinitions.Add(new() { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        fill.Children.Add(new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(95, color.R, color.G, color.B),
                Color.FromArgb(45, color.R, color.G, color.B), 90)
        });
        surface.Children.Add(fill);
        // The rounded clip is rebuilt on every resize because ClipToBounds alone clips to square
        // corners and ignores radius.
        surface.SizeChanged += (_, _) => surface.Clip = new RectangleGeometry(
            new(0, 0, surface.ActualWidth, surface.ActualHeight), radius, radius);
        return surface;
    }

    /// <summary>Right-aligned metric text with a small left inset.</summary>
    internal static TextBlock Metric(string value, string label, bool primary = false) => new()
    {
        Text = value, ToolTip = label, FontSize = primary ? 14 : 11,
        FontWeight = primary ? FontWeights.Bold : FontWeights.Normal,
        Foreground = LivePalette.Brush(label == "Dégâts totaux" ? "#FF8794" :
            label == "Part des dégâts" ? "#80D9B2" : primary ? "#EDF3FF" : "#A7BDD9"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new(5, 0, 0, 0)
    };

    internal static void AddMetric(Grid line, string value, string label,
        bool primary = false, string? color = null)
    {
        // Each call appends an Auto column at the current count, so metrics appear left to right
        // in call order.
        int column = line.ColumnDefinitions.Count;
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var metric = Metric(value, label, primary);
        if (color != null) metric.Foreground = LivePalette.Brush(color);
        Grid.SetColumn(metric, column); line.Children.Add(metric);
    }

    /// <summary>Flattens default content padding so the visible Grid owns its full shape.</summary>
    internal static Button Row(Grid surface, string label, Action action, bool selected = false)
    {
        var button = OverlayUi.Action(label, action);
        button.Content = surface;
        button.Padding = new(0);
        button.MinHeight = 0;
        button.Margin = new(0, 0, 0, 5);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The unselected border colour has alpha 00, so only a selected row shows a visible
        // outline.
        button.BorderBrush = LivePalette.Brush(selected ? "#789CDE" : "#0030415A");
        button.ToolTip = label; AutomationProperties.SetName(button, label);
        return button;
    }
}
