/*
 * Fetches, checks, shrinks and caches images for the UI. Load accepts only URLs that pass the
 * allow-lists, shares one task per width and URL, and forgets failed results so they can be
 * retried. Download limits concurrency and size, follows redirects by hand through ImageResponse,
 * and passes the bytes to Decode. Decode resizes with OpenCV and returns a frozen WPF bitmap.
 * ClassBody decodes bundled class artwork from disk, and Portrait resolves a character's portrait
 * URL, querying a rankings endpoint when the character has no accepted one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace Obronex.Meter;

internal static class GameArtwork
{
    /// <summary>
    /// Automatic redirects are off so ImageResponse can check every hop itself; each request times
    /// out after 12 seconds.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// At most four downloads run at once; Download waits here before any network call.
    /// </summary>
    private static readonly SemaphoreSlim requests = new(4);
    /// <summary>
    /// Keyed by "width:url" and holding tasks rather than results, so concurrent callers for the
    /// same key share one download.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> images = new();
    private static readonly ConcurrentDictionary<string, Task<string?>> portraits = new();
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> bodies = new();

    /// <summary>
    /// Throws InvalidDataException on an empty decode or a side over 4096. The ratio never exceeds
    /// 1, so images only shrink: the requested width is clamped to 16–512 and the height is capped
    /// at 512. Example: a 1000×800 source at width 64 gives ratio min(1, 0.064, 0.64) = 0.064, so
    /// the output is 64×51.
    /// </summary>
    internal static BitmapSource? Decode(byte[] bytes, int width)
    {
        using var source = Cv2.ImDecode(bytes, ImreadModes.Unchanged);
        if (source.Empty() || source.Width > 4096 || source.Height > 4096) throw new InvalidDataException("Image invalide.");
        using var scaled = new Mat();
        var ratio = Math.Min(1, Math.Min(Math.Clamp(width, 16, 512) / (double)source.Width, 512d / source.Height));
        Cv2.Resize(source, scaled, new Size(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio))),
            0d, 0d, InterpolationFlags.Area);
        using var stream = new MemoryStream(scaled.ToBytes(".png"));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterward
        // leaves the image usable; Freeze lets a bitmap built on a pool thread be used on the UI
        // thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Requires https on the default port, no user info, fewer than 400 characters, and an avatar
    /// path. That path is either a 17–20 digit id with a 32-hex name (optionally prefixed "a_") or
    /// a default avatar 0–5. The query must be empty or a size of 32, 64 or 128.
    /// </summary>
    internal static bool GuildAvatarAllowed(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && uri.Scheme == "https" && uri.Host == "cdn.discordapp.com" && uri.IsDefaultPort && uri.UserInfo.Length == 0
           && value!.Length < 400
           && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,
               "^/(?:avatars/[0-9]{17,20}/(?:a_)?[a-f0-9]{32}\\.png|embed/avatars/[0-5]\\.png)$")
           && System.Text.RegularExpressions.Regex.IsMatch(uri.Query, @"^(?:\?size=(?:32|64|128))?$");

    internal static async Task<BitmapSource?> Load(string? url, int width)
    {
        if (url is null || !SiteCharacter.ImageAllowed(url) && !SiteCharacter.PortraitAllowed(url) && !GuildAvatarAllowed(url)) return null;
        var key = width + ":" + url;
        // Once 128 entries exist, up to 32 completed ones are evicted; in-flight entries are never
        // removed, so the count can stay above 128 while many are pending.
        if (images.Count >= 128)
            foreach (var stale in images.Where(e => e.Value.IsCompleted).Take(32)) images.TryRemove(stale.Key, out _);
        var task = images.GetOrAdd(key, _ => Download(url, width));
        var image = await task;
        // A null result is removed so the next call tries again; Download turns its own failures
        // into null, so this await does not throw for them.
        if (image is null) images.TryRemove(key, out _);
        return image;
    }

    private static async Task<BitmapSource?> Download(string url, int width)
    {
        await requests.WaitAsync();
        try
        {
            using var response = await ImageResponse(url);
            // The declared length rejects bodies over 4 MiB early; the read loop enforces the same
            // limit when the header is absent or understates the size.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 4 * 1024 * 1024) return null;
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var data = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int count;
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                if (data.Length + count > 4 * 1024 * 1024) return null;
                data.Write(buffer, 0, count);
            }
            // Decoding runs on the thread pool; Decode's InvalidDataException is caught below and
            // becomes null.
            return await Task.Run(() => Decode(data.ToArray(), width));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Makes up to three requests, so at most two redirects are followed; a third acceptable
    /// redirect throws, which Download turns into null. A redirect with no Location, a non-https or
    /// non-default-port target, user info, or a host outside the allowed lists is returned as is,
    /// and its non-2xx status makes Download return null.
    /// </summary>
    private static async Task<HttpResponseMessage> ImageResponse(string url)
    {
        for (var hop = 0; hop < 3; hop++)
        {
            var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode is not (System.Net.HttpStatusCode.MovedPermanently
                or System.Net.HttpStatusCode.Redirect or System.Net.HttpStatusCode.RedirectMethod
                or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect)) return response;
            var location = response.Headers.Location;
            // A relative Location is resolved against the URL just requested.
            var target = location is null ? null : new Uri(new Uri(url), location);
            if (target is null || target.Scheme != "https" || !target.IsDefaultPort || target.UserInfo.Length > 0
                || (!SiteCharacter.ImageAllowed(target.AbsoluteUri) && !SiteCharacter.PortraitAllowed(target.AbsoluteUri)
                    && target.Host != "fizz-download.playnccdn.com"))
                return response;
            response.Dispose();
            url = target.AbsoluteUri;
        }
        throw new HttpRequestException("Redirection image invalide.");
    }

    /// <summary>
    /// Only the eight listed class keys map to bundled .webp files, decoded at width 360. Each
    /// key's task is cached for the process lifetime, including a null produced by an IOException
    /// while reading.
    /// </summary>
    internal static Task<BitmapSource?> ClassBody(string name)
    {
        var key = LiveIdentityResolver.ClassLabel(name);
        if (!new[] { "gladiator", "templar", "assassin", "ranger", "sorcerer", "elementalist", "cleric", "chanter" }
            .Contains(key, StringComparer.Ordinal)) return Task.FromResult<BitmapSource?>(null);
        return bodies.GetOrAdd(key, _ => Task.Run(() =>
        {
            try { return Decode(File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory,
                "CombatData", "ClassArtwork", key + ".webp")), 360); }
            catch (IOException) { return null; }
        }));
    }

    /// <summary>
    /// Falls back to UiAssets.Unknown whenever Load yields null; the assignment resumes on the
    /// caller's context.
    /// </summary>
    internal static async void Bind(Image target, string? url)
        => target.Source = await Load(url, 64) ?? UiAssets.Unknown;

    /// <summary>
    /// Returns the character's own portrait when it passes PortraitAllowed; otherwise a server is
    /// required. One lookup task is cached per name, server and class, with the same eviction rule
    /// as images; unlike images, null results stay cached.
    /// </summary>
    internal static async Task<string?> Portrait(SiteCharacter character)
    {
        if (SiteCharacter.PortraitAllowed(character.Portrait)) return character.Portrait;
        if (string.IsNullOrWhiteSpace(character.Server)) return null;
        var key = $"{character.Name}\n{character.Server}\n{character.ClassLabel}";
        if (portraits.Count >= 128)
            foreach (var stale in portraits.Where(e => e.Value.IsCompleted).Take(32)) portraits.TryRemove(stale.Key, out _);
        return await portraits.GetOrAdd(key, _ => FindPortrait(character));
    }

    /// <summary>
    /// Accepts a portrait only when exactly one entry matches the name and server
    /// (case-insensitive) and the normalized class label. Zero or several matches, an empty
    /// expected class, a body over 1 MiB, a disallowed image URL, or any network or parse failure
    /// all give null.
    /// </summary>
    private static async Task<string?> FindPortrait(SiteCharacter character)
    {
        try
        {
            using var response = await http.GetAsync("https://obronex.fr/api/games/aion2/rankings"
                + "?source=characters&edition=global&area=eu&q=" + Uri.EscapeDataString(character.Name));
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 1024 * 1024) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length > 1024 * 1024) return null;
            using var json = JsonDocument.Parse(bytes);
            if (!json.RootElement.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) return null;
            var expected = LiveIdentityResolver.ClassLabel(character.ClassLabel);
            var matches = entries.EnumerateArray().Where(row =>
                Text(row, "name").Equals(character.Name, StringComparison.OrdinalIgnoreCase) &&
                Text(row, "serverName").Equals(character.Server, StringComparison.OrdinalIgnoreCase) &&
                expected.Length > 0 && LiveIdentityResolver.ClassLabel(Text(row, "classKey")) == expected).ToArray();
            var value = matches.Length == 1 ? Text(matches[0], "profileImage") : null;
            return SiteCharacter.PortraitAllowed(value) ? value : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Returns the string value of the property, or "" when the key is missing or not a string.
    /// </summary>
    internal static string Text(JsonElement row, string key)
        => row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
