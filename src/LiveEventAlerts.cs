/*
 * Decides which recurring event windows should be announced at a given moment and remembers what
 * has already been announced. The shop reset is checked along with the other events.
 */
namespace Obronex.Meter;

internal sealed record EventNotice(LiveEvent Entry, DateTime Opening, bool Started);

/// <summary>Emits each recurring event window once while keeping already announced ones suppressed.</summary>
internal sealed class EventAlertGate
{
    readonly HashSet<string> sent = [];

    internal IReadOnlyList<EventNotice> Poll(DateTime now, MeterPreferences settings)
    {
        List<EventNotice> found = [];
        foreach (var entry in LiveEvents.All.Append(LiveEvents.ShopReset))
        {
            // The shop reset has its own switch, and the global EventAlerts switch and the
            // per-label disable list also apply to it.
            if (entry == LiveEvents.ShopReset && !settings.ShugoShopResetAlert) continue;
            if (!settings.EventAlerts || settings.DisabledEvents.Contains(entry.Label)) continue;
            var (active, delay) = LiveEvents.Window(entry, now, settings.TimerRegion);
            // While an event is active, the opening is worked back from the delay and the event's
            // Duration. For example, a 30 minute delay on a 60 minute event puts the opening 30
            // minutes ago.
            DateTime opening = active ? now + delay - TimeSpan.FromMinutes(entry.Duration) : now + delay;
            // An active window counts only within 60 seconds of its opening. An upcoming one
            // counts once it is within EventLeadMinutes.
            bool current = active ? (now - opening).TotalSeconds <= 60 : delay.TotalMinutes <= settings.EventLeadMinutes;
            // The key pairs the label with the opening ticks, so each occurrence of an event is
            // announced once, even across repeated polls.
            string key = entry.Label + "|" + opening.Ticks;
            if (!current || !sent.Add(key)) continue;
            found.Add(new(entry, opening, active));
        }
        if (sent.Count > 500)
        {
            long cutoff = now.AddDays(-2).Ticks;
            // After 500 keys, keys older than two days are dropped. The ticks are read from the
            // last '|' segment, so a label containing '|' still parses.
            sent.RemoveWhere(key => long.TryParse(key.Split('|')[^1], out long ticks) && ticks < cutoff);
        }
        return found;
    }
}
