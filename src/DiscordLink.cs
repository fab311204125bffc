using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// Links the program to the Obronex account of the site: the browser authorises a pairing code,
/// the token it gives is stored, and the account's Discord identity and sharing channel, as
/// RefreshDiscordAccount reads them, are kept for the account card.
/// </summary>
internal static class DiscordLink
{
    internal sealed record Start(string Url, string Code);
    internal sealed record View(string Avatar, string Label, string Destination);

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 3_000_000 };
    static readonly ConcurrentDictionary<string, string> verifiers = new();
    static readonly ConcurrentDictionary<string, View> views = new();

    /// <summary>
    /// The secret stays here; the page only receives its SHA-256 challenge.
    /// </summary>
    internal static Task<Start> Begin(CompanionSite site)
    {
        var (code, secret, challenge) = CompanionCredentials.Pair();
        verifiers[code] = secret;
        return Task.FromResult(new Start(Base(site) + "/aion-2/live?meter_connect=" + code + "&meter_challenge=" + challenge + "#companion", code));
    }

    /// <summary>
    /// Asks every 2 seconds for five minutes: 202 means the browser has not authorised yet. The
    /// token received is checked and stored for this Windows user.
    /// </summary>
    internal static async Task WaitForConnection(CompanionSite site, string code)
    {
        if (!verifiers.TryRemove(code, out var verifier)) throw new InvalidOperationException("Connexion non démarrée.");
        for (var expires = DateTime.UtcNow.AddMinutes(5); DateTime.UtcNow < expires;)
        {
            await Task.Delay(2000);
            using var response = await http.PostAsync(Base(site) + "/api/games/aion2/meter/pair-token",
                new StringContent(JsonSerializer.Serialize(new { code, verifier }), Encoding.UTF8, "application/json"));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (response.StatusCode == HttpStatusCode.Accepted) continue;
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "Connexion indisponible.");
            var token = document.RootElement.GetProperty("token").GetString();
            if (!CompanionCredentials.Valid(token)) throw new InvalidOperationException("Connexion invalide.");
            CompanionCredentials.Save(null, token!);
            return;
        }
        throw new TimeoutException("L’autorisation a expiré. Relance la connexion.");
    }

    /// <summary>
    /// Forgets what was read for this account; the stored token is cleared by the caller.
    /// </summary>
    internal static Task Disconnect(CompanionSite site, string token)
    {
        views.TryRemove(Key(site, token), out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The account as RefreshDiscordAccount last read it for this token, null before that or
    /// without a token.
    /// </summary>
    internal static View? FreshView(CompanionSite site, string? token)
        => !string.IsNullOrEmpty(token) && views.TryGetValue(Key(site, token), out var kept) ? kept : null;

    internal static void Keep(CompanionSite site, string token, View value) => views[Key(site, token)] = value;

    static string Base(CompanionSite site) => site.BaseAddress.GetLeftPart(UriPartial.Authority);

    static string Key(CompanionSite site, string? token) => Base(site) + "\n" + token;
}
