using System.IO;
using System.Text.Json;
using Obronex.Meter;

namespace AionPetRadar;

/// <summary>Réglages de la boussole, enregistrés dans pet-compass.json du profil.</summary>
internal sealed class CompassPreferences
{
    private string? root;
    public bool CompassCompact { get; set; }
    public double CompassWidth { get; set; } = 358;
    public double CompassScale { get; set; } = 1;
    public bool CompassLocked { get; set; }
    public double? CompassLeft { get; set; }
    public double? CompassTop { get; set; }
    /// <summary>0 follows the nearest wanted monster of any kind.</summary>
    public int CompassNpcCode { get; set; }
    /// <summary>Monster codes picked in the radar list; the compass follows the nearest of them.</summary>
    public HashSet<int> FollowedCodes { get; set; } = [];

    private static string PathFor(string? root) => Path.Combine(root ?? Regions.Root, "pet-compass.json");

    internal void SelectOnly(int code)
    {
        CompassNpcCode = Math.Max(0, code);
        FollowedCodes = code > 0 ? [code] : [];
    }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    internal static CompassPreferences Load(string? root = null)
    {
        CompassPreferences preferences;
        try { preferences = JsonSerializer.Deserialize<CompassPreferences>(File.ReadAllText(PathFor(root))) ?? new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { preferences = new(); }
        preferences.FollowedCodes ??= [];
        preferences.root = root;
        return preferences;
    }

    internal void Save()
    {
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target and moved over it, so a failed write keeps the previous file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}

internal sealed record PetCompassChoice(int Code, string Name);
