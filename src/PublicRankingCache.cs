using System.Collections.Concurrent;

namespace Obronex.Meter;

/// <summary>
/// Public ranking replies by URL, shared between views: one fetch per URL while it runs, and the
/// text is served again for a minute unless the URL is removed first.
/// </summary>
internal sealed class PublicRankingCache
{
    static readonly TimeSpan lifetime = TimeSpan.FromMinutes(1);
    readonly Func<string, Task<string>> fetch;
    readonly ConcurrentDictionary<string, (DateTimeOffset At, Task<string> Text)> entries = new();

    internal PublicRankingCache(Func<string, Task<string>> fetch) => this.fetch = fetch;

    /// <summary>
    /// Every user-supplied part is escaped. A page below 1 is clamped to 1, and an empty class or
    /// search is still sent as an empty parameter. Example: page 0, "power", "eu", "", "Ka Li"
    /// gives "...metric=power&amp;area=eu&amp;page=1&amp;class=&amp;q=Ka%20Li".
    /// </summary>
    internal static string PathFor(int page, string metric, string area, string classKey, string search) =>
        "https://obronex.fr/api/games/aion2/rankings?source=characters&edition=global&metric=" +
        Uri.EscapeDataString(metric) + "&area=" + Uri.EscapeDataString(area) +
        "&page=" + Math.Max(1, page) + "&class=" + Uri.EscapeDataString(classKey) + "&q=" + Uri.EscapeDataString(search);

    /// <summary>
    /// A failed fetch is dropped at once so the next call tries again; cancelling only stops the
    /// wait, the shared fetch goes on for the other callers.
    /// </summary>
    internal async Task<string> Get(string url, CancellationToken cancellation)
    {
        var now = DateTimeOffset.UtcNow;
        var entry = entries.AddOrUpdate(url, _ => (now, fetch(url)), (_, kept) => now - kept.At < lifetime && !kept.Text.IsFaulted && !kept.Text.IsCanceled ? kept : (now, fetch(url)));
        // Old replies are dropped so browsing many pages does not keep them all.
        foreach (var stale in entries.Where(e => now - e.Value.At >= lifetime && e.Value.Text.IsCompleted)) entries.TryRemove(stale);
        try { return await entry.Text.WaitAsync(cancellation); }
        catch (Exception) when (!cancellation.IsCancellationRequested) { entries.TryRemove(new(url, entry)); throw; }
    }

    internal void Remove(string url) => entries.TryRemove(url, out _);
}
