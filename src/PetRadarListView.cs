/*
 * Builds a WPF list with one clickable button row per nearby monster match, showing an icon, the
 * monster name with its family label, and soul progress toward the next pet tier. Each row raises
 * FollowRequested with the match's NPC code. Its context menu can also toggle a favorite, which
 * raises Changed. Icons start as a drawn vector symbol, cached per symbol and family. An unawaited
 * fill then swaps in a portrait from a bundled file, a disk cache, or a download converted to PNG.
 * Portrait loads are shared per pet id through a static task dictionary, so rows for the same pet
 * reuse one load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace Obronex.Meter;

sealed class PetRadarListView : StackPanel
{
    /// <summary>
    /// Only "special" changes with language. Unknown keys give null, which makes the constructor
    /// leave out the family line.
    /// </summary>
    internal static string Family(string value, bool english = false) => value switch
    {
        "intellect" => "Intellia",
        "feral" => "Bestia",
        "nature" => "Natura",
        "trans" => "Varius",
        "special" => english ? "Specials" : "Spéciaux",
        _ => null
    };
    /// <summary>
    /// Counts the rows added, one per match.
    /// </summary>
    internal int RowCount { get; private set; }
    /// <summary>
    /// If completed, there is no next tier. If not owned, the first tier is RequiredSouls. An owned
    /// pet needing 5 souls outside the special family moves to 25 at level 1 and 75 at any other
    /// level; other owned pets get null. Example: owned, level 2, feral, 5 required gives 75.
    /// </summary>
    internal static int? NextTier(CollectionPet pet, PetProgress state) => state.Completed ? null : state.Owned
        ? pet.RequiredSouls == 5 && pet.Family != "special" ? state.Level == 1 ? 25 : 75 : null : pet.RequiredSouls;
    /// <summary>
    /// Exact states show the session gain first, then "Terminé", else "souls / next". Souls show
    /// only when observed, and any missing value becomes "?". Estimated states use the ≈ forms.
    /// Example: exact, no session gain, observed, owned level 1, 12 souls gives "12 / 25".
    /// </summary>
    internal static string Progress(CollectionPet pet, PetProgress state, bool observed)
        => !state.Estimated ? state.SessionSouls is { } gained ? $"+{gained} captées" : state.Completed ? "Terminé" : $"{(observed ? state.Souls?.ToString() : "?") ?? "?"} / {NextTier(pet, state)?.ToString() ?? "?"}"
        : state.Completed ? "≈ terminé" : NextTier(pet, state) is { } next && state.Souls is { } souls ? $"≈ {souls} / {next}" : state.Souls is { } only ? $"≈ {only} / ?" : "≈ ? / ?";
    /// <summary>
    /// Needs a positive NPC code. A non-empty multi-selection takes precedence, then a positive
    /// single selectedCode, then the compass target. With no target, the comparison is against null
    /// and fails.
    /// </summary>
    internal static bool IsTracked(RadarPet match, PetCompassBearing following, int selectedCode = 0, IReadOnlySet<int> selectedCodes = null)
        => match.NpcCode > 0 && (selectedCodes is { Count: > 0 } ? selectedCodes.Contains(match.NpcCode)
            : match.NpcCode == (selectedCode > 0 ? selectedCode : following?.NpcCode));
    internal PetRadarListView(NearbyMonster[] matches, int code = 0) : this(matches.Select(m => new RadarPet(
        PetCollection.Catalog.Items.FirstOrDefault(p => PetRadar.Catalog.Items.Any(l => l.PetId == p.Id && l.NpcCode == m.Code))
            ?? new("", m.Name, "feral", 5, []), m.Name, m.Count, m.Code)).ToArray(), new(), selectedCode: code) { }
    internal PetRadarListView(RadarPet[] matches, MeterPreferences settings, PetCompassBearing following = null, int selectedCode = 0, IReadOnlySet<int> selectedCodes = null)
    {
        foreach (var match in matches)
        {
            var pet = match.Pet;
            var state = PetCollection.State(settings, pet.Id);
            // True only when the active profile has game-read collection data. It is passed as
            // observed, so otherwise exact soul counts show as "?".
            var game = settings.GamePetCollections.ContainsKey(settings.PetProfile);
            var grid = new Grid { Height = 32, Margin = new(0, 1, 0, 1) };
            // Columns are a fixed icon column, a star-width text column, and an auto-width
            // progress column.
            grid.ColumnDefinitions.Add(new() { Width = new(30) }); grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // The symbol shows at once; Fill may later replace it with a portrait.
            var image = new Image { Width = 24, Height = 24, Source = PetRadarPortraits.Symbol(pet, match.Monster), Stretch = Stretch.Uniform };
            grid.Children.Add(new Border { Child = image, Width = 26, Height = 26, CornerRadius = new(6), Background = OverlayUi.Color("#202C42") });
            // Not awaited, so building rows never waits on disk or network; Fill swallows its own
            // errors.
            _ = PetRadarPortraits.Fill(image, pet.Id);
            var monster = new TextBlock { Text = match.Monster, FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(4, 0, 8, 0) };
            // Setting Text already created one run, so Inlines are cleared before adding the gold
            // star and the name.
            if (IsTracked(match, following, selectedCode, selectedCodes)) { monster.Inlines.Clear(); monster.Inlines.Add(new Run("★ ") { Foreground = Brushes.Gold }); monster.Inlines.Add(new Run(match.Monster)); monster.ToolTip = settings.Language == "en" ? "Selected monster type · compass follows the nearest selected type" : "Type sélectionné · la boussole suit le plus proche de la sélection"; }
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(monster);
            if (Family(pet.Family, settings.Language == "en") is var family && family is not null)
                content.Children.Add(new TextBlock { Text = family, FontSize = 9, Margin = new(4, 0, 8, 0), Foreground = OverlayUi.Color("#C0CDDF"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);
            var progress = new TextBlock { Text = Progress(pet, state, game), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = OverlayUi.Color("#E4CE98"), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(progress, 2); grid.Children.Add(progress);
            // Unowned pets report level 0.
            var tip = $"{pet.Name} · niveau {(state.Owned ? state.Level : 0)}/3 · {match.Count} monstre(s) détecté(s)\n{PetCollection.Observation(settings)}\nÂmes possédées / prochain palier · clic droit : suivi";
            grid.ToolTip = tip + "\n" + PetCollection.ProgressText(pet, state, settings);
            var menu = new ContextMenu(); var favorite = new MenuItem { Header = state.Favorite ? "Retirer des favoris" : "Ajouter aux favoris" };
            // Stores the toggled state back into the collection under the pet id before raising
            // Changed.
            favorite.Click += (_, _) => { state.Favorite = !state.Favorite; settings.PetCollection[pet.Id] = state; Changed?.Invoke(); }; menu.Items.Add(favorite);
            grid.ContextMenu = menu;
            // Disabled without an NPC code, since there is nothing for the compass to follow.
            var follow = new MenuItem { Header = settings.Language == "en" ? "Follow with compass" : "Suivre avec la boussole", IsEnabled = match.NpcCode > 0 };
            follow.Click += (_, _) => FollowRequested?.Invoke(match.NpcCode);
            // Inserted at index 0 so following appears above the favorite entry.
            menu.Items.Insert(0, follow);
            // A left click raises the same event as the menu item. The button is disabled without
            // a code, so both paths are blocked together.
            var button = OverlayUi.Action("", () => FollowRequested?.Invoke(match.NpcCode));
            button.Content = grid; button.Padding = new(0); button.Margin = new(0); button.Height = 36; button.MinHeight = 0; button.HorizontalAlignment = HorizontalAlignment.Stretch; button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Background = Brushes.Transparent; button.BorderBrush = Brushes.Transparent; button.Cursor = System.Windows.Input.Cursors.Hand; button.IsEnabled = match.NpcCode > 0; button.ContextMenu = menu; button.ToolTip = (settings.Language == "en" ? "Follow this monster with the compass; click again for automatic nearest selection" : "Suivre ce monstre avec la boussole ; recliquer pour le plus proche") + "\n" + grid.ToolTip;
            System.Windows.Automation.AutomationProperties.SetName(button, match.Monster + (settings.Language == "en" ? " · follow with compass" : " · suivre avec la boussole"));
            Children.Add(button); RowCount++;
        }
    }
    internal event Action<int> FollowRequested;
    internal event Action Changed;
}
static class PetRadarPortraits
{
    /// <summary>
    /// Redirects are not followed, so responses come only from the URI that passed Load's checks.
    /// Requests time out after 12 s, and bodies are capped at 2 MiB.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
    /// <summary>
    /// Holds one task per pet id for the process lifetime. Null results stay stored, so a failed
    /// load is not retried.
    /// </summary>
    static readonly Dictionary<string, Task<ImageSource>> pending = [];
    /// <summary>
    /// Read lazily from the bundled JSON "icons" object on the first lookup, mapping icon id to
    /// source URL. Null values become "".
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> sources = new(() =>
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "pet-icons-sources.json")));
        return document.RootElement.GetProperty("icons").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
    });
    /// <summary>
    /// A frozen paw-like drawing of one large ellipse and four small ones.
    /// </summary>
    internal static ImageSource Placeholder { get; } = MakePlaceholder();
    /// <summary>
    /// Keyed by symbol name plus family, because the stroke color depends on family.
    /// </summary>
    static readonly Dictionary<string, ImageSource> symbols = [];
    /// <summary>
    /// Matches keywords in the lowercased monster and pet names, and the first hit in the fixed
    /// order wins. Example: "araignée géante" gives "spider". With no hit, the nature family falls
    /// back to "leaf" and everything else to "paw".
    /// </summary>
    internal static ImageSource Symbol(CollectionPet pet, string monster)
    {
        var text = (monster + " " + pet.Name).ToLowerInvariant();
        var symbol = text.Contains("araign") ? "spider" : text.Contains("crab") || text.Contains("cancér") ? "crab" : text.Contains("golem") || text.Contains("kalgo") ? "golem" : text.Contains("spectre") || text.Contains("fantôme") ? "ghost" : text.Contains("oiseau") || text.Contains("aigle") || text.Contains("hibou") ? "bird" : text.Contains("insect") || text.Contains("scarab") || text.Contains("mante") ? "insect" : text.Contains("serpent") || text.Contains("lézard") || text.Contains("drak") ? "reptile" : pet.Family == "nature" ? "leaf" : "paw";
        var key = symbol + pet.Family; if (symbols.TryGetValue(key, out var cached)) return cached;
        // Path mini-language outlines with coordinates inside a 24-unit box.
        var path = symbol switch { "spider" => "M10 8L7 5 5 2M8 10L4 8 2 5M8 14L4 16 2 20M10 17L7 20 7 23M14 8L17 5 19 2M16 10L20 8 22 5M16 14L20 16 22 20M14 17L17 20 17 23M12 7C6 7 6 19 12 20 18 19 18 7 12 7Z", "crab" => "M7 12L4 8 2 8 1 4M4 8L6 4M17 12L20 8 22 8 23 4M20 8L18 4M7 15L3 17 2 21M17 15L21 17 22 21M8 17L7 22M16 17L17 22M6 12C6 7 18 7 18 12V16C16 21 8 21 6 16Z", "golem" => "M8 2H16L18 7 15 10H9L6 7ZM7 11H17L19 19 15 22H9L5 19ZM5 11L2 13V19H5M19 11L22 13V19H19M10 6H10.5M14 6H14.5", "ghost" => "M5 21V10C5 0 19 0 19 10V21L15 18 12 21 9 18ZM9 10V12M15 10V12", "bird" => "M12 8L8 4 2 3 4 11 9 14 10 21 12 18 14 21 15 14 20 11 22 3 16 4ZM12 8V16M10 6L12 3 14 6", "insect" => "M9 8L7 3M15 8L17 3M8 10L3 8M8 14H2M8 18L4 22M16 10L21 8M16 14H22M16 18L20 22M12 7C6 7 6 22 12 22 18 22 18 7 12 7ZM12 8V21", "reptile" => "M4 21C22 22 22 12 13 12 4 12 6 4 13 4L18 7 13 10M13 4V7M8 16L4 13M17 17L21 21", "leaf" => "M4 21C4 10 8 2 22 2 22 15 16 22 5 19ZM5 19L17 7M9 15V9M12 12H18", _ => "M12 11C8 11 4 18 7 21 9 23 11 20 12 20 13 20 15 23 17 21 20 18 16 11 12 11ZM3 8C0 3 6 0 7 6 8 10 5 12 3 8ZM9 5C8 0 14 0 14 5 14 10 9 10 9 5ZM17 7C17 1 23 2 22 7 21 12 17 12 17 7Z" };
        var color = pet.Family switch { "nature" => "#88C9A1", "intellect" => "#C1ADEB", "special" => "#E4CE98", _ => "#A1C3DF" };
        // Stroked only, with no fill brush. Freezing lets one cached image be shared by every row
        // using that key.
        var image = new DrawingImage(new GeometryDrawing(null, new(OverlayUi.Color(color), 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse(path))); image.Freeze(); symbols[key] = image; return image;
    }
    static ImageSource MakePlaceholder()
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            var color = OverlayUi.Color("#A7B4CC");
            dc.DrawEllipse(color, null, new(12, 15), 5, 4);
            foreach (var p in new System.Windows.Point[] { new(5, 9), new(10, 5), new(16, 6), new(20, 11) }) dc.DrawEllipse(color, null, p, 2, 2.5);
        }
        var image = new DrawingImage(group); image.Freeze(); return image;
    }
    internal static async Task Fill(Image image, string id)
    {
        // A later call for the same id awaits the existing task instead of starting another load.
        if (!pending.TryGetValue(id, out var task)) pending[id] = task = Load(id);
        // A null source keeps the symbol. Any exception is swallowed, so a row never fails because
        // of its portrait.
        try { var source = await task; if (source is not null) { image.Source = source; image.ToolTip = "Portrait du familier associé à cette source d’âmes"; } } catch { }
    }
    static async Task<ImageSource> Load(string id)
    {
        try
        {
            // Only numeric ids from 1000 to 99999 are loaded; an empty or other id returns null
            // without touching disk.
            if (!int.TryParse(id, out var icon) || icon is < 1000 or > 99999) return null;
            var bundled = Path.Combine(AppContext.BaseDirectory, "CombatData", "PetIcons", id + ".png");
            var cached = Path.Combine(Regions.Root, "pet-icons", id + ".png");
            // A bundled file takes precedence over a previously downloaded copy.
            var path = File.Exists(bundled) ? bundled : cached;
            byte[] bytes;
            if (File.Exists(path))
            {
                bytes = await File.ReadAllBytesAsync(path);
            }
            else
            {
                // Downloads only when the id has a source that is an absolute HTTPS URI on the
                // expected host, under the expected path prefix. Otherwise it returns null.
                if (!sources.Value.TryGetValue(id, out var source) || !Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "cdn.questlog.gg" || !uri.AbsolutePath.StartsWith("/aion-2/assets/Game/UI/Resource/Texture/Portrait/Portrait_Vehicle/", StringComparison.Ordinal)) return null;
                var webp = await http.GetByteArrayAsync(uri);
                // Decoding runs off the calling thread. The image is decoded unchanged so alpha
                // survives the PNG conversion.
                bytes = await Task.Run(() =>
                {
                    using var mat = Cv2.ImDecode(webp, ImreadModes.Unchanged);
                    // Empty or oversized images throw; the outer catch turns that into null.
                    if (mat.Empty() || mat.Width > 2048 || mat.Height > 2048) throw new InvalidDataException();
                    return mat.ToBytes(".png");
                });
                Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                // Written to disk so later runs take the cached file branch instead of
                // downloading.
                await File.WriteAllBytesAsync(cached, bytes);
            }
            using var memory = new MemoryStream(bytes);
            // OnLoad reads the stream during EndInit, so disposing the MemoryStream afterwards is
            // fine. Decoding at 48 pixels wide limits memory, and freezing allows cross-thread
            // use.
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 48; bitmap.StreamSource = memory; bitmap.EndInit(); bitmap.Freeze(); return bitmap;
        }
        catch { return null; }
    }
}
