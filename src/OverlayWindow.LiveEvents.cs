/*
 * Holds a fixed timetable of recurring in-game events and works out, on the clock of a chosen
 * region, whether each event is open now and how long until it closes or next opens. A rotating
 * bar shows only the events the player has not hidden, moving to the next one every five seconds,
 * and remaining time is shown as hh:mm:ss. The window part declares structs for the monitor's size
 * and work area.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDpsMeter.Services.Services.Updates;
using AionDpsMeter.Core;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using WindowState = System.Windows.WindowState;

namespace Obronex.Meter;

/// <summary>
/// Minute is the offset past each start hour and Duration the open time in minutes; a null Hours
/// means the event starts every hour of the day.
/// </summary>
sealed record LiveEvent(string Label, string Icon, string Color, int Minute, int Duration, int[]? Hours = null);

static class LiveEvents
{
    public static readonly LiveEvent[] All =
    [
        new("Faille", "✧", "#73DCC1", 0, 60, [2,5,8,11,14,17,20,23]),
        new("Shugo", "✦", "#EBCB80", 0, 10),
        new("Beritra", "♜", "#C399EC", 30, 15),
    ];

    public static readonly LiveEvent ShopReset = new("Reset boutique shugo", "✦", "#EBCB80", 0, 1);

    // Start times from the previous day to two days ahead, so an opening in
    // progress across midnight is still found.
    internal static (bool Active, TimeSpan Remaining) Window(LiveEvent entry, DateTime now, string region)
    {
        // The hours are those of the region's timer catalogue (OverlaySchedules), so they are
        // counted on the region's clock, whatever the PC's time zone.
        now = TimeZoneInfo.ConvertTime(now, OverlaySchedules.Zone(region));
        // For Beritra at 10:40 region time, the 10:30 start is open until 10:45, so the result is
        // active with 5 minutes left.
        var starts = Enumerable.Range(-1, 4)
            .SelectMany(day => (entry.Hours ?? Enumerable.Range(0, 24).ToArray()).Select(hour =>
                now.Date.AddDays(day).AddHours(hour).AddMinutes(entry.Minute)))
            .OrderBy(start => start).ToArray();
        foreach (var start in starts)
        {
            if (start <= now && now < start.AddMinutes(entry.Duration))
                return (true, start.AddMinutes(entry.Duration) - now);
        }
        // When nothing is open, the remaining time counts to the earliest later start instead.
        return (false, starts.First(start => start > now) - now);
    }

    // Indexes of the events the player has not hidden from the bar.
    internal static int[] BarIndexes(MeterPreferences settings)
        => Enumerable.Range(0, All.Length).Where(i => !settings.HiddenBarEvents.Contains(All[i].Label)).ToArray();

    internal static int BarIndex(MeterPreferences settings, double elapsed)
    {
        var indexes = BarIndexes(settings);
        // With three visible events and 12 seconds elapsed, 12 / 5 = 2 and 2 % 3 = 2, so the third
        // is shown; -1 means all are hidden.
        return indexes.Length == 0 ? -1 : indexes[(int)(Math.Max(0, elapsed) / 5) % indexes.Length];
    }

    internal static string Countdown(TimeSpan remaining)
    {
        var seconds = Math.Max(0, (int)Math.Floor(remaining.TotalSeconds));
        // Hours do not wrap at 24, so 3725 seconds gives 01:02:05 and negative times show
        // 00:00:00.
        return $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    }
}

public sealed partial class OverlayWindow : Window
{
        private struct PopupPoint { public int X, Y; }
        private struct PopupRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Field order and types follow the Win32 MONITORINFO layout: size, whole-monitor
        /// rectangle, work-area rectangle, flags.
        /// </summary>
        private struct PopupMonitor
        {
            public int Size;
            public PopupRect Monitor;
            public PopupRect Work;
            public uint Flags;
        }
}
