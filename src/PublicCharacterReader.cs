using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// Reads the public NCsoft profile of a saved character through the public Obronex rankings: the
/// character is found by name, class and server, then its public sheet is read. A reading is kept
/// a minute unless a refresh is forced.
/// </summary>
internal sealed class PublicCharacterReader
{
    readonly HttpClient http;
    readonly ConcurrentDictionary<string, (DateTimeOffset At, PublicCharacterSnapshot Value)> cache = new();

    /// <param name="handler">The HTTP handler; null uses the default one.</param>
    internal PublicCharacterReader(HttpMessageHandler? handler = null) =>
        http = new(handler ?? new HttpClientHandler(), true) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 2_000_000 };

    /// <summary>
    /// Names match when equal ignoring case and surrounding spaces.
    /// </summary>
    internal static bool SameName(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The id of a live server from its name, ignoring case, or from its number; 0 when unknown.
    /// </summary>
    internal static int Server(string serverName)
    {
        var name = serverName?.Trim() ?? "";
        if (int.TryParse(name, out var number) && LiveServerCatalog.Names.ContainsKey(number)) return number;
        return LiveServerCatalog.Names.FirstOrDefault(pair => pair.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Key;
    }

    internal async Task<PublicCharacterSnapshot> Get(SiteCharacter saved, bool force, CancellationToken cancellation)
    {
        var classId = LiveIdentityResolver.ClassLabel(saved.ClassLabel);
        var server = Server(saved.Server);
        var key = saved.Name.Trim().ToUpperInvariant() + "|" + classId + "|" + server;
        if (!force && cache.TryGetValue(key, out var kept) && DateTimeOffset.UtcNow - kept.At < TimeSpan.FromMinutes(1)) return kept.Value;
        if (server == 0 || classId.Length == 0) throw new InvalidDataException("serveur ou classe du personnage inconnus.");
        using var search = JsonDocument.Parse(await http.GetStringAsync(PublicRankingCache.PathFor(1, "power", "all", "", saved.Name.Trim()), cancellation));
        var entries = search.RootElement.TryGetProperty("entries", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToArray() : [];
        // Only one ranking row may match, as for the portraits.
        var matches = entries.Where(e => SameName(Text(e, "name"), saved.Name) && LiveIdentityResolver.ClassLabel(Text(e, "classKey")) == classId
            && Server(Text(e, "serverName")) == server).ToArray();
        if (matches.Length != 1) throw new InvalidDataException(matches.Length == 0 ? "personnage absent du classement public." : "plusieurs personnages correspondent.");
        var entry = matches[0];
        var body = await http.GetStringAsync("https://obronex.fr/api/games/aion2/rankings/character?shard=" + Uri.EscapeDataString(Text(entry, "shard"))
            + "&serverId=" + Uri.EscapeDataString(Text(entry, "serverId")) + "&characterId=" + Uri.EscapeDataString(Text(entry, "characterId")), cancellation);
        using var sheet = JsonDocument.Parse(body);
        var snapshot = Read(entry, sheet.RootElement, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16], DateTimeOffset.UtcNow);
        cache[key] = (DateTimeOffset.UtcNow, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Name, class, level, server, gear score, power and portrait come from the ranking row; the
    /// equipment, skills, pet, wings, titles and Daevanion summary from the public sheet, under the
    /// keys of a saved character. Sheets over the saved character's limits are refused.
    /// </summary>
    static PublicCharacterSnapshot Read(JsonElement entry, JsonElement sheet, string revision, DateTimeOffset readAt)
    {
        T? Part<T>(string key) where T : class => sheet.ValueKind == JsonValueKind.Object && sheet.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? value.Deserialize<T>(SiteCharacter.JsonOptions) : null;
        var equipment = Part<SiteCharacterItem[]>("equipment") ?? [];
        var skills = Part<SiteCharacterSkill[]>("skills") ?? [];
        if (equipment.Length > 60 || skills.Length > 80) throw new InvalidDataException("profil public invalide.");
        double? Number(string key) => entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
        var portrait = Text(entry, "profileImage");
        var daevanion = sheet.ValueKind == JsonValueKind.Object && sheet.TryGetProperty("daevanion", out var summary) && summary.ValueKind == JsonValueKind.String ? summary.GetString() : null;
        return new(Text(entry, "name"), LiveIdentityResolver.ClassLabel(Text(entry, "classKey")), (int)(Number("level") ?? (int.TryParse(Text(entry, "level"), out var level) ? level : 0)),
            Server(Text(entry, "serverName")), Number("itemLevel"), Number("combatPower") is double power ? (int)power : null,
            equipment, skills, Part<SiteCharacterExtra>("pet"), Part<SiteCharacterExtra>("wings"), Part<SiteCharacterExtra[]>("titles") ?? [],
            SiteCharacter.PortraitAllowed(portrait) ? portrait : null, daevanion, revision, readAt);
    }

    static string Text(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
}
