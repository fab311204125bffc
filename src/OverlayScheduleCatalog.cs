/*
 * Builds per-region timetables of recurring overlay events and finds, for a given instant, the
 * running or next occurrence of each one. Entries supplies the list for a region and group. Window
 * turns each entry's local hours into absolute instants in the region's time zone, or in UTC for
 * reset entries. Remaining formats a time span as a short countdown label.
 */
namespace Obronex.Meter;

/// <summary>
/// Minute is the minute past each hour listed in Hours, and Duration is in minutes. Days null means
/// every day. ResetUtc makes Window use UTC instead of the region's zone.
/// </summary>
internal sealed record OverlaySchedule(string Id, string Name, string Icon, int Minute, int Duration, int[] Hours, DayOfWeek[]? Days = null, bool ResetUtc = false);
internal sealed record ScheduledWindow(OverlaySchedule Entry, DateTimeOffset Start, DateTimeOffset End, bool Active);

internal static class OverlaySchedules
{
    internal static readonly string[] Regions = ["Europe", "Amérique Est", "Amérique Ouest", "Asie", "Corée", "Taïwan"];

    /// <summary>
    /// Any region not matched by an arm, including "Europe", falls through to the last one.
    /// </summary>
    internal static TimeZoneInfo Zone(string region) => TimeZoneInfo.FindSystemTimeZoneById(region switch
    {
        "Amérique Est" => "Eastern Standard Time",
        "Amérique Ouest" => "Pacific Standard Time",
        "Asie" or "Corée" => "Korea Standard Time",
        "Taïwan" => "Taipei Standard Time",
        _ => "Romance Standard Time"
    });

    internal static OverlaySchedule[] Entries(string region, int group)
    {
        var korean = region is "Corée" or "Taïwan";
        // Out-of-range groups are clamped, so 0 behaves as 1 and 7 behaves as 3.
        group = Math.Clamp(group, 1, 3);
        var siegeDays = korean ? new[] { DayOfWeek.Wednesday, DayOfWeek.Saturday } : new[] { DayOfWeek.Monday, DayOfWeek.Thursday, DayOfWeek.Saturday };
        // The offsets are minutes after 21:00, and the entries split each into hour and minute.
        // For Corée group 2, siege is at 21:50 (offset 50), bosses at 22:15 (75) and Nahma at
        // 22:30 (30).
        var offset = region == "Corée" ? 20 + 30 * (group - 1) : region == "Taïwan" ? 30 : 0;
        var bossOffset = region == "Corée" ? 45 + 30 * (group - 1) : region == "Taïwan" ? 45 : 30;
        var nahmaOffset = region == "Corée" ? 30 * (group - 1) : 0;
        return
        [
            new("rift", "Faille spatio-temporelle", "✧", 0, 60, [2, 5, 8, 11, 14, 17, 20, 23], null),
            new("invasion", "Invasion dimensionnelle", "ϟ", 30, 15, Enumerable.Range(0, 24).ToArray(), null),
            new("festival", "Festival Shugo", "✦", 0, 10, Enumerable.Range(0, 24).ToArray(), null),
            new("kaira", "Kaira le Guetteur", "◇", 0, 30, korean ? [0, 4, 8, 12, 16, 20] : [1, 4, 7, 10, 13, 16, 19, 22], null),
            new("siege", "Siège d’artefacts", "♜", offset % 60, 30, [21 + offset / 60], siegeDays, false),
            new("bosses", "Boss de siège", "♟", bossOffset % 60, 30, [21 + bossOffset / 60], siegeDays, false),
            new("nahma", "Seigneur gardien Nahma", "♧", nahmaOffset % 60, 30, [(korean ? 22 : 21) + nahmaOffset / 60], [DayOfWeek.Friday, DayOfWeek.Sunday], false),
            new("daily", "Réinitialisation quotidienne", "↻", 0, 0, [korean ? 5 : 7], null, !korean),
            new("weekly", "Réinitialisation hebdomadaire", "▦", 0, 0, [korean ? 5 : 7], [DayOfWeek.Wednesday], !korean)
        ];
    }

    internal static ScheduledWindow Window(OverlaySchedule entry, string region, DateTimeOffset now)
    {
        var zone = entry.ResetUtc ? TimeZoneInfo.Utc : Zone(region);
        var date = TimeZoneInfo.ConvertTime(now, zone).Date;
        var times = new List<DateTimeOffset>();
        // Starting a day back catches an occurrence that began before local midnight and is still
        // running. The ten-day span covers every weekday, so entries filtered by Days still get
        // candidates.
        for (var dayOffset = -1; dayOffset <= 8; dayOffset++)
        {
            var day = date.AddDays(dayOffset);
            if (entry.Days is not null && !entry.Days.Contains(day.DayOfWeek)) continue;
            foreach (var hour in entry.Hours)
            {
                var local = DateTime.SpecifyKind(day.AddHours(hour).AddMinutes(entry.Minute), DateTimeKind.Unspecified);
                // Local times skipped by a daylight-saving jump are dropped. Repeated local times
                // get one start per possible offset.
                if (zone.IsInvalidTime(local)) continue;
                foreach (var offset in zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local) : [zone.GetUtcOffset(local)])
                    times.Add(new DateTimeOffset(local, offset));
            }
        }

        // Starts are sorted so the earliest running occurrence wins. With Duration 0, no start can
        // satisfy both bounds, so the reset entries always report their next time.
        foreach (var start in times.Order())
            if (start <= now && now < start.AddMinutes(entry.Duration))
                return new ScheduledWindow(entry, start, start.AddMinutes(entry.Duration), true);
        var next = times.Where(s => s >= now).Min();
        return new ScheduledWindow(entry, next, next.AddMinutes(entry.Duration), false);
    }

    internal static string Remaining(TimeSpan span)
    {
        // Negative spans clamp to zero and show as "0:00". For example, 90061 s gives "1 j 1 h",
        // 3725 s gives "1 h 02 min" and 125 s gives "2:05".
        long seconds = Math.Max(0, (long)span.TotalSeconds);
        if (seconds >= 86400) return $"{seconds / 86400} j {seconds % 86400 / 3600} h";
        return seconds < 3600 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds / 3600} h {seconds % 3600 / 60:00} min";
    }
}
