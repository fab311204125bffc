/*
 * Keeps the meter's user settings and saves them as indented JSON in overlay.json, under
 * Regions.Root or a given root. Load reads and deserializes the file, sets a one-time training
 * default when the file lacks its marker property, then runs Normalize. Save runs Normalize, then
 * writes a temporary file and moves it over the target. Normalize clamps numbers, resets unknown
 * string choices and runs one-shot layout migrations that are gated by the *Version counters. The
 * JsonIgnore properties hold pet-capture state for the current session only, which is why Copy
 * carries them across by hand.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AionDpsMeter.Core.Models;
using System.IO;

namespace Obronex.Meter;

/// <summary>
/// Plain settings holder with no locking, so callers must avoid changing one instance from several
/// threads at once.
/// </summary>
public sealed class MeterPreferences
{
    public int RoutineCompactVersion { get; set; } = 0;
    public int RadarSetupVersion { get; set; } = 0;
    /// <summary>
    /// Migration counter: the first Normalize call sets it to 1 and turns RadarAutoSize back on,
    /// and later calls leave RadarAutoSize alone.
    /// </summary>
    public int RadarAutoHeightVersion { get; set; } = 0;
    /// <summary>
    /// Normalize clamps this to 60–900 and resets a non-finite value to 416.
    /// </summary>
    public double RadarMaxHeight { get; set; } = 416;
    public bool RadarCompassEnabled { get; set; } = true;
    public bool RadarAutoSize { get; set; } = true;
    public bool RadarAutoOpenIncomplete { get; set; } = true;
    public bool HideCompletedPets { get; set; } = true;
    public bool RadarShowCompletedPets { get; set; } = false;
    public bool HideOutsideGame { get; set; } = true;
    public bool HideInGameMenus { get; set; } = true;
    public bool AutoPvpInCombat { get; set; } = true;
    public int CompactTimersVersion { get; set; } = 0;
    public bool DaevaAlerts { get; set; } = true;
    public bool OpenDpsOnStart { get; set; } = false;
    public bool StreamCompatibility { get; set; } = false;
    /// <summary>
    /// Normalize sets this to false every time, so a stored true never survives Load or Save.
    /// </summary>
    public bool WorldFarmPings { get; set; } = false;
    public bool DaevaDiscord { get; set; } = false;
    public bool DaevaStopGame { get; set; } = false;
    public bool DaevaDiagnostics { get; set; } = false;

    /// <summary>
    /// Normalize forces this flag, BossObservedThresholds and BossCastReading to false.
    /// </summary>
    public bool BossPhaseAlerts { get; set; } = false;
    public bool BossObservedThresholds { get; set; } = false;
    public string BossDifficulty { get; set; } = "Non renseignée";
    /// <summary>
    /// Normalize keeps at most 8 distinct finite values strictly between 0 and 100, in descending
    /// order.
    /// </summary>
    public double[] BossCustomThresholds { get; set; } = Array.Empty<double>();
    public bool BossCastReading { get; set; } = false;
    /// <summary>
    /// Set back to null unless its Valid is true.
    /// </summary>
    public TrackerRegion? BossCastRegion { get; set; }


    public double ToolbarDockOffset { get; set; } = 0;
    public bool ToolbarLocked { get; set; } = false;
    public bool ToolbarCollapsed { get; set; } = false;
    /// <summary>
    /// Puts the toolbar and every widget into free-floating mode, anchored to "Jeu" with zero
    /// offsets; sizes and positions stay as they are.
    /// </summary>
    public void DetachWindows()
    {
        ToolbarDock = "Libre";
        ToolbarDockOffset = 0;
        foreach (var l in WidgetLayouts.Values)
        {
            l.Dock = "Libre";
            l.Anchor = "Jeu";
            l.DockOffset = l.AnchorOffset = 0;
        }
    }
    [JsonIgnore] public bool GamePetPartial { get; set; }
    [JsonIgnore] public bool GamePetCaptureActive { get; set; }
    [JsonIgnore] public bool GamePetWaiting { get; set; }
    /// <summary>
    /// During a partial, active capture this returns the session collection. Otherwise it returns
    /// the current profile's dictionary, creating and storing an empty one if there is none, so
    /// even a read can add an entry to PetProfiles.
    /// </summary>
    [JsonIgnore] public Dictionary<string, PetProgress> PetCollection => GamePetCaptureActive && GamePetPartial
        ? SessionPetCollection
        : (PetProfiles.TryGetValue(PetProfile, out var p)
            ? p
            : PetProfiles[PetProfile] = new Dictionary<string, PetProgress>());

    /// <summary>
    /// Repairs widget, timer, toolbar and pet data after loading; Normalize calls it partway
    /// through.
    /// </summary>
    private void NormalizeWidgets()
    {
        if (BossCastRegion?.Valid != true) BossCastRegion = null;
        TimerTab = TimerTab == "World Boss" ? "World Boss" : "Événements";
        ToolbarDock = ToolbarDock is "Libre" or "Haut" or "Bas" or "Gauche" or "Droite"
            ? ToolbarDock : "Libre";
        // Dock offsets are fractions of an edge, so they are kept between 0 and 1.
        ToolbarDockOffset = double.IsFinite(ToolbarDockOffset)
            ? Math.Clamp(ToolbarDockOffset, 0, 1) : 0;
        if (!OverlaySchedules.Regions.Contains(TimerRegion)) TimerRegion = "Europe";
        TimerMatchGroup = Math.Clamp(TimerMatchGroup, 1, 3);
        ToolbarScale = double.IsFinite(ToolbarScale) ? Math.Clamp(ToolbarScale, .7, 1.5) : 1;
        WidgetLayouts ??= new();
        // The loop runs over a snapshot of the keys because it removes entries, and removing from
        // the dictionary while enumerating its live Keys would throw.
        foreach (var id in WidgetLayouts.Keys.ToArray())
        {
            var layout = WidgetLayouts[id];
            // A null layout skips this repair and is then removed by the check below, because the
            // property pattern does not match null.
            if (layout != null){layout.Anchor=string.IsNullOrWhiteSpace(layout.Anchor)?"Jeu":layout.Anchor;layout.AnchorOffset=double.IsFinite(layout.AnchorOffset)?Math.Clamp(layout.AnchorOffset,-10000,10000):0;layout.Dock=layout.Dock is "Libre" or "Haut" or "Bas" or "Gauche" or "Droite"?layout.Dock:"Libre";layout.DockOffset=double.IsFinite(layout.DockOffset)?Math.Clamp(layout.DockOffset,0,1):0;}
            // Drops a layout that is null, has a non-finite or non-positive width or height, or
            // has a non-finite Left or Top; a missing position is allowed. Example: Width 0
            // removes the entry.
            if (layout is not { Width: var w, Height: var h } ||
                !double.IsFinite(w) || !double.IsFinite(h) || w <= 0 || h <= 0 ||
                (layout.Left is { } x && !double.IsFinite(x)) || (layout.Top is { } y && !double.IsFinite(y)))
                WidgetLayouts.Remove(id);
        }
        // Taille par défaut resserrée — une fois, pour les postes déjà en ligne.
        if (CompactTimersVersion < 1)
        {
            // The version is bumped before the lookup, so the shrink runs at most once even when
            // no "Minuteurs" layout exists. Example: 400×300 becomes 320×212.
            CompactTimersVersion = 1;
            if (WidgetLayouts.TryGetValue("Minuteurs", out var t))
            {
                t.Width = Math.Min(320, t.Width);
                t.Height = 212;
            }
        }
        PetEstimates ??= new();
        GamePetCollections ??= new();
        PetProfiles ??= new();
        // Blank names become "Mon personnage"; others are trimmed and cut to 60 characters, so a
        // 70-character name keeps its first 60.
        PetProfile = string.IsNullOrWhiteSpace(PetProfile) ? "Mon personnage" : PetProfile.Trim()[..Math.Min(60, PetProfile.Trim().Length)];
        foreach (var profile in PetProfiles.Keys.ToArray())
        {
            // Null profile collections are removed entirely.
            var collection = PetProfiles[profile]; if (collection == null) { PetProfiles.Remove(profile); continue; }
            foreach (var type in collection.Keys.ToArray())
            {
                var progress = collection[type]; if (progress == null) { collection.Remove(type); continue; }
                // Borné sur 1-5 ; un pet non possédé revient à 1.
                progress.Level = Math.Clamp(progress.Level, 1, 5);
                if (!progress.Owned) progress.Level = 1;
                // Souls stays null when unset; otherwise it is clamped to 0–999999.
                if (progress.Souls is int souls) progress.Souls = Math.Clamp(souls, 0, 999999);
            }
        }
    }
    /// <summary>
    /// Normalize resets a non-finite value to null, and so does it for AlertTop.
    /// </summary>
    public double? AlertLeft { get; set; }
    public double? AlertTop { get; set; }
    public bool ShugoShopResetAlert { get; set; }
    public double DpsGoal { get; set; }
    public bool TrainingMode { get; set; }

    // Chaque touche active doit être distincte.
    public string? ShortcutError() {
        var keys = new[] { ClickThroughKey, PauseKey, ResetKey, HideKey, TabKey }.Where(k => k != "Désactivé").ToArray();
        return keys.Distinct().Count() == keys.Length ? null : "Choisis une touche différente pour chaque raccourci.";
    }
    public bool GfnDebug { get; set; }
    public bool PositionLocked { get; set; }
    public bool GroupOnly { get; set; }
    public int CompactDpsVersion { get; set; }
    public bool ShowPersonalDps { get; set; }
    public bool ShowCritical { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>
    /// Load and Save both call this, so every stored value passes these checks before use or write.
    /// </summary>
    public void Normalize()
    {
        WorldFarmPings = false;
        if (RadarAutoHeightVersion < 1)
        {
            RadarAutoHeightVersion = 1;
            RadarAutoSize = true;
        }
        RadarMaxHeight = double.IsFinite(RadarMaxHeight) ? Math.Clamp(RadarMaxHeight, 60, 900) : 416;
        BossCastReading = false;
        BossPhaseAlerts = false;
        BossObservedThresholds = false;
        BossDifficulty = BossDifficulty == "Exploration" || BossDifficulty == "Conquête" ? BossDifficulty : "Non renseignée";
        // Example: [50, 150, 50, NaN, 20] becomes [50, 20].
        BossCustomThresholds = (BossCustomThresholds ?? Array.Empty<double>())
            .Where(v => double.IsFinite(v) && v > 0 && v < 100).Distinct().OrderByDescending(v => v).Take(8).ToArray();
        NormalizeWidgets();
        if (AlertLeft is { } alertLeft && !double.IsFinite(alertLeft)) AlertLeft = null;
        if (AlertTop is { } alertTop && !double.IsFinite(alertTop)) AlertTop = null;
        Language = Language == "en" ? "en" : "fr";
        ColorPalette = LivePalette.Normalize(ColorPalette);
        SiteCharacters ??= new();
        EventVolume = Math.Clamp(EventVolume, 0, 100);
        GuildEventVolume = Math.Clamp(GuildEventVolume, 0, 100);
        DaevaVolume = Math.Clamp(DaevaVolume, 0, 100);
        EventLeadMinutes = Math.Clamp(EventLeadMinutes, 0, 30);
        DpsGoal = double.IsFinite(DpsGoal) ? Math.Clamp(DpsGoal, 0, 999999999) : 0;
        HiddenBarEvents ??= new();
        // Removes hidden labels that no longer match any event in LiveEvents.All.
        HiddenBarEvents.RemoveWhere(label => !LiveEvents.All.Any(e => e.Label == label));
        // Accepts only F1–F12 or "Désactivé". ClickThroughKey does not go through this; it has its
        // own narrower F6–F10 check further down.
        string Hotkey(string key)=>new[]{1,2,3,4,5,6,7,8,9,10,11,12}.Select(n=>"F"+n).Append("Désactivé").Contains(key)?key:"Désactivé";
        DisabledEvents ??= new();FavoriteCombats ??= new();DisplayProfiles ??= new();
        PauseKey=Hotkey(PauseKey);ResetKey=Hotkey(ResetKey);HideKey=Hotkey(HideKey);TabKey=Hotkey(TabKey);
        // These steps run in order, so an old file takes every pending step in one call. Example:
        // Normal mode, 600×500, version 0: v2 keeps 600×500 (and MaxPlayers at most 5), v3 gives
        // 420×260, v4 gives 380×180, and v5 gives 360×150.
        if (CompactDpsVersion < 2)
        {
            CompactDpsVersion = 2;
            MaxPlayers = Math.Min(MaxPlayers, 5);
            if (OverlayMode == "Normal") { Height = Math.Max(420, Height); Width = Math.Max(560, Width); }
        }
        if (CompactDpsVersion < 3)
        {
            CompactDpsVersion = 3;
            if (OverlayMode == "Normal") { Width = Math.Min(420, Width); Height = 260; }
        }
        if (CompactDpsVersion < 4)
        {
            CompactDpsVersion = 4;
            if (OverlayMode == "Normal") { Width = Math.Min(380, Width); Height = 180; }
        }
        if (CompactDpsVersion < 5)
        {
            CompactDpsVersion = 5;
            if (OverlayMode == "Normal") { Width = Math.Min(360, Width); Height = 150; }
        }
        // Always overwrites the stored value and the "Auto" default.
        CaptureMode = "Local";
        GfnDebug = false;
        AnalysisMode = AnalysisMode is "Éco" or "Normal" or "Précision" ? AnalysisMode : "Normal";
        ClickThroughKey = ClickThroughKey is "F6" or "F7" or "F8" or "F9" or "F10" ? ClickThroughKey : "F8";
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, .25, 1) : .9;
        // Same 1–6 range that Visible applies again at read time.
        MaxPlayers = Math.Clamp(MaxPlayers, 1, 6);
        // Applied after the migrations, so their results are clamped too; a non-finite width falls
        // back to 360 and a non-finite height to 180.
        Width = double.IsFinite(Width) ? Math.Clamp(Width, 320, 1200) : 360;
        Height = double.IsFinite(Height) ? Math.Clamp(Height, 100, 1200) : 180;
        if (Left is { } left && !double.IsFinite(left)) Left = null;
        if (Top is { } top && !double.IsFinite(top)) Top = null;
        Sort = Sort is "DPS" or "DPS personnel" or "Dégâts" ? Sort : "DPS";
        CombatType = CombatType is "Tous" or "Boss" or "Mannequin" ? CombatType : "Tous";
        // Au moins un onglet d'affichage du dernier style doit rester actif.
        if (!ShowDps && !ShowPersonalDps && !ShowDamage && !ShowShare && !ShowCritical)
            ShowDps = true;
    }

    /// <summary>
    /// A JSON round trip copies every serialized property. The JsonIgnore state is then copied by
    /// hand, and SessionPetCollection gets new PetProgress objects, so editing the clone leaves
    /// this instance's entries unchanged.
    /// </summary>
    public MeterPreferences Copy()
    {
        var clone = JsonSerializer.Deserialize<MeterPreferences>(JsonSerializer.Serialize(this))!;
        clone.GamePetCaptureActive = GamePetCaptureActive;
        clone.GamePetWaiting = GamePetWaiting;
        clone.GamePetPartial = GamePetPartial;
        clone.GamePetCharacter = GamePetCharacter;
        clone.GamePetEstimateProfile = GamePetEstimateProfile;
        clone.SessionPetCollection = SessionPetCollection.ToDictionary(p => p.Key,
            p => new PetProgress { Owned = p.Value.Owned, Level = p.Value.Level, Favorite = p.Value.Favorite,
                Souls = p.Value.Souls, Estimated = p.Value.Estimated, SessionSouls = p.Value.SessionSouls });
        return clone;
    }
    /// <summary>
    /// With no root, the path is built from Regions.Root.
    /// </summary>
    public static string FilePath(string? root = null) => Path.Combine(root ?? Regions.Root, "overlay.json");
    /// <summary>
    /// A missing file or other IOException, or invalid JSON, returns unnormalized defaults. Other
    /// exceptions, such as UnauthorizedAccessException, reach the caller.
    /// </summary>
    public static MeterPreferences Load(string? root = null)
    {
        try
        {
            var json = File.ReadAllText(FilePath(root));
            // A JSON literal null deserializes to null and is replaced with defaults.
            var loaded = JsonSerializer.Deserialize<MeterPreferences>(json) ?? new();
            using var raw = JsonDocument.Parse(json);
            // Files without the TrainingMinuteDefaultVersion property get TrainingDurationSeconds
            // forced to 60 once; files that have it keep their stored duration.
            if (raw.RootElement.ValueKind != JsonValueKind.Object || !raw.RootElement.TryGetProperty("TrainingMinuteDefaultVersion", out _))
                { loaded.TrainingDurationSeconds = 60; loaded.TrainingMinuteDefaultVersion = 1; }
            loaded.Normalize();
            return loaded;
        }
        catch (IOException) { return new(); }
        catch (JsonException) { return new(); }
    }
    /// <summary>
    /// Normalizes this instance in place before writing, so the caller's object changes too.
    /// </summary>
    public void Save(string? root = null)
    {
        Normalize();
        var path = FilePath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The full content goes to the temporary file first, so a failed write leaves the previous
        // overlay.json intact until the overwrite move.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
    /// <summary>
    /// Sorts in descending order by the chosen metric and breaks ties by Id, ascending. MaxPlayers
    /// is clamped again in case this instance was never normalized. Example: MaxPlayers 0 gives one
    /// row.
    /// </summary>
    public List<MeterRow> Visible(IEnumerable<MeterRow> rows)
    {
        var ordered = Sort switch
        {
            "DPS personnel" => rows.OrderByDescending(r=>r.PersonalDps),
            "Dégâts" => rows.OrderByDescending(r=>r.Damage),
            _ => rows.OrderByDescending(r=>r.Dps)
        };
        return ordered.ThenBy(r=>r.Id).ToList().Take(Math.Clamp(MaxPlayers,1,6)).ToList();
    }
    /// <summary>
    /// Disabled parts become null and are filtered out, so no stray separators appear; with every
    /// flag off the result is an empty string.
    /// </summary>
    public string Summary(MeterRow row)=>string.Join("   ·   ",
        new[]{ShowDps?row.DpsText+" DPS":null,ShowPersonalDps?row.PersonalDpsText+" DPS perso.":null,
            ShowDamage?row.DamageText+" dégâts":null,ShowShare?row.ShareText:null,ShowCritical?row.CriticalText+" crit.":null}
        .Where(x=>x!=null));
    /// <summary>
    /// Flags on the snapshot win. Otherwise the target of the first hit found across all players
    /// decides, and the dummy check comes before the boss check.
    /// </summary>
    public static string Kind(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot snapshot)
    {
        var target = snapshot.HitsByPlayer.Values.SelectMany(static v=>v).FirstOrDefault()?.TargetEntity;
        if((snapshot.TargetIsDummy ?? target?.IsDummy)==true) return "Mannequin";
        if((snapshot.TargetIsBoss ?? target?.IsBoss)==true) return "Boss";
        return "Autre / inconnu";
    }

    public bool AutoSaveTraining { get; set; } = true;
    public bool AutoTraining { get; set; } = true;
    /// <summary>
    /// Load sets this to 60 for files written without the marker property.
    /// </summary>
    public int TrainingDurationSeconds { get; set; } = 60;
    public int TrainingMinuteDefaultVersion { get; set; } = 1;
    public string ToolbarDock { get; set; } = "Libre";
    public string TimerRegion { get; set; } = "Europe";
    public int TimerMatchGroup { get; set; } = 1;
    public double ToolbarScale { get; set; } = 1;
    public bool WindowAnchoring { get; set; } = true;
    public string TimerTab { get; set; } = "Événements";
    public Dictionary<string, WidgetLayout> WidgetLayouts { get; set; } = new();
    public Dictionary<string, Dictionary<string, PetProgress>> PetSyncBases { get; set; } = new();
    public string LastGamePetProfile { get; set; } = "";
    [JsonIgnore] public string GamePetEstimateProfile { get; set; } = "";
    public Dictionary<string, PetSoulEstimate> PetEstimates { get; set; } = new();
    public Dictionary<string, GamePetCollectionStamp> GamePetCollections { get; set; } = new();
    [JsonIgnore] public Dictionary<string, PetProgress> SessionPetCollection { get; set; } = new();
    [JsonIgnore] public string GamePetCharacter { get; set; } = "";
    public string PetProfile { get; set; } = "Mon personnage";
    public Dictionary<string, Dictionary<string, PetProgress>> PetProfiles { get; set; } = new();
    public string ColorPalette { get; set; } = "obronex";
    public string Language { get; set; } = "fr";
    public bool EventAlerts { get; set; } = true;
    public bool EventSound { get; set; } = true;
    public int EventVolume { get; set; } = 25;
    public bool GuildEventAlerts { get; set; } = true;
    public bool GuildEventSound { get; set; } = true;
    public int GuildEventVolume { get; set; } = 25;
    public int DaevaVolume { get; set; } = 50;
    public int EventLeadMinutes { get; set; } = 5;
    public HashSet<string> HiddenBarEvents { get; set; } = new();
    public HashSet<string> DisabledEvents { get; set; } = new();
    public bool CombatSummaryPopup { get; set; } = true;
    public HashSet<Guid> FavoriteCombats { get; set; } = new();
    public Dictionary<string, DisplayProfile> DisplayProfiles { get; set; } = new();
    public string PauseKey { get; set; } = "F1";
    public string ResetKey { get; set; } = "F2";
    public string HideKey { get; set; } = "F3";
    public string TabKey { get; set; } = "F4";
    public Dictionary<string, string> SiteCharacters { get; set; } = new();
    public string DiscordServerId { get; set; } = "";
    public string DiscordChannelId { get; set; } = "";
    /// <summary>
    /// Normalize always replaces this with "Local".
    /// </summary>
    public string CaptureMode { get; set; } = "Auto";
    public string NpcapUpdateOfferedVersion { get; set; } = "";
    public string AnalysisMode { get; set; } = "Normal";
    public bool ReadLocalName { get; set; } = true;
    /// <summary>
    /// Normalize keeps only F6–F10 here and falls back to F8.
    /// </summary>
    public string ClickThroughKey { get; set; } = "F8";
    public string OverlayMode { get; set; } = "Normal";
    public double Opacity { get; set; } = .9;
    public int MaxPlayers { get; set; } = 5;
    public bool AutoShowGroupDps { get; set; } = true;
    public bool AlwaysOnTop { get; set; } = true;
    public bool LaunchWithGame { get; set; } = true;
    public bool CloseWithGame { get; set; } = true;
    public bool OpenOverlayOnStart { get; set; } = true;
    public bool ShowDps { get; set; } = true;
    public bool ShowDamage { get; set; } = true;
    public bool ShowShare { get; set; } = true;
    public bool ShowHps { get; set; } = true;
    public bool ShowAdjustedDps { get; set; } = true;
    public string Sort { get; set; } = "DPS";
    public string CombatType { get; set; } = "Tous";
    public double Width { get; set; } = 360;
    public double Height { get; set; } = 180;
}
public static partial class Regions
{
    /// <summary>
    /// When set, Root uses this path instead of the local application data folder.
    /// </summary>
    internal static string? TestRoot;
    /// <summary>
    /// Accepts only "Global"; any other value throws ArgumentException.
    /// </summary>
    public static string Normalize(string value)=>value=="Global"?value:throw new ArgumentException("Région inconnue");
    public static string Root => TestRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Obronex","Meter");
    /// <summary>
    /// Passes region through Normalize first, so an unknown region throws before any path is built.
    /// </summary>
    public static string Folder(string region,string? root=null)=>Path.Combine(root??Root,Normalize(region));
}
