using System.Net.Http;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// Reads the public Obronex sheet of a character by its id, as the site shows it on its character
/// page.
/// </summary>
internal static class PublicCharacterJson
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 3_000_000 };

    /// <summary>
    /// The reply must describe the requested id.
    /// </summary>
    internal static async Task<SiteCharacter> Read(string id, CancellationToken cancellation)
    {
        using var document = JsonDocument.Parse(await http.GetStringAsync("https://obronex.fr/api/games/aion2/character?id=" + Uri.EscapeDataString(id), cancellation));
        var character = SiteCharacter.Read(document.RootElement);
        if (character.Id != id) throw new InvalidOperationException("Le personnage reçu ne correspond pas à ta sélection.");
        return character;
    }
}
