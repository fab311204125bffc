/*
 * Maps map category keys to an asset file name and a French label, and builds WPF image sources
 * for those assets on demand. Image resolves a category to its file and caches the result by file
 * name, so categories sharing an asset share one frozen image. SVG assets are turned into vector
 * drawings from their path elements, and other files load as bitmaps from the application's pack
 * resources. Label and Group give display text and one of four group names, with fallbacks for
 * keys they do not list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Obronex.Meter;

/// <summary>Icônes et labels français des catégories de la carte.</summary>
internal static class MapCategoryIcons
{
    /// <summary>
    /// Several keys share a file (alchemy, cook and tailor all use crafting.svg), which is why the
    /// cache below is keyed by file rather than by category.
    /// </summary>
    private static readonly Dictionary<string, (string File, string Label)> categories = new()
    {
        ["monolith"] = ("monolithMaterial.png", "Traces empyréennes"),
        ["hidden_cube"] = ("hiddenCube.png", "Cubes cachés"),
        ["teleport"] = ("teleport.png", "Téléporteurs"),
        ["event"] = ("battlefield.png", "Événements"),
        ["berry"] = ("gatheringMela.png", "Baies"),
        ["jewelry"] = ("gatheringDiamondGemstone.png", "Gemmes"),
        ["herb"] = ("gatheringAria.png", "Herbes"),
        ["metal"] = ("gatheringOrichalcumOre.png", "Minerais"),
        ["tree"] = ("gatheringYggdrasilLog.png", "Arbres"),
        ["vegetable"] = ("gatheringKukuru.png", "Légumes"),
        ["monster"] = ("creatureFeral.png", "Monstres"),
        ["named"] = ("creatureSpecial.png", "Monstres nommés"),
        ["elite"] = ("creatureSpecial.png", "Élites"),
        ["world-boss"] = ("creatureSpecial.png", "Boss de monde"),
        ["citizen"] = ("village.png", "Habitants"),
        ["crafting"] = ("crafting.svg", "Artisanat"),
        ["merchant"] = ("merchant.svg", "Marchands"),
        ["storage"] = ("storage.svg", "Entrepôts"),
        ["instance"] = ("instance.svg", "Donjons"),
        ["od"] = ("od.svg", "Od"),
        ["shellfish"] = ("shellfish.svg", "Coquillages"),
        ["alchemy"] = ("crafting.svg", "Alchimie"),
        ["blacksmith"] = ("crafting.svg", "Forge"),
        ["cook"] = ("crafting.svg", "Cuisine"),
        ["jewelcraft"] = ("crafting.svg", "Joaillerie"),
        ["tailor"] = ("crafting.svg", "Couture"),
        ["trans"] = ("crafting.svg", "Transformation"),
        ["companion"] = ("creatureFeral.png", "Compagnons"),
        ["feral"] = ("creatureFeral.png", "Bêtes"),
        ["intellect"] = ("creatureFeral.png", "Humanoïdes"),
        ["nature"] = ("creatureFeral.png", "Créatures naturelles"),
        ["special"] = ("creatureSpecial.png", "Créatures spéciales"),
        ["district-quest"] = ("battlefield.png", "Quêtes de région"),
        ["hero-quest"] = ("battlefield.png", "Quêtes héroïques"),
        ["dungeon-entrance"] = ("instance.svg", "Entrées de donjon"),
        ["sealed-dungeon"] = ("instance.svg", "Donjons scellés"),
        ["flight-circle"] = ("teleport.png", "Anneaux de vol"),
        ["portal"] = ("teleport.png", "Portails"),
        ["rift"] = ("teleport.png", "Failles"),
        ["teleport-artifact"] = ("teleport.png", "Artefacts de téléportation"),
        ["lord-monolith"] = ("monolithMaterial.png", "Monolithes"),
        ["stronghold"] = ("village.png", "Forteresses"),
        ["shop"] = ("merchant.svg", "Boutiques"),
        ["shop-conversion"] = ("merchant.svg", "Échanges"),
        ["shop-craft"] = ("crafting.svg", "Artisans"),
    };
    /// <summary>
    /// Filled lazily by Image and keyed by asset file name; nothing removes entries, so each file
    /// is built once.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> cache = [];

    internal static IEnumerable<string> Categories => categories.Keys;
    /// <summary>
    /// An unknown category gets "Autres lieux" instead of throwing.
    /// </summary>
    internal static string Label(string category) => categories.TryGetValue(category, out var value) ? value.Label : "Autres lieux";
    /// <summary>
    /// Lists are checked in order: resources, then creatures, then exploration, and anything else,
    /// unknown keys included, becomes "Services"; for example "teleport" matches none of them and
    /// lands in "Services".
    /// </summary>
    internal static string Group(string category) => category is "berry" or "metal" or "jewelry" or "herb" or "tree" or "vegetable" or "shellfish" or "od"
        ? "Ressources" : category is "named" or "elite" or "feral" or "monster" or "special" or "companion" or "intellect" or "world-boss" or "nature"
            ? "Créatures" : category is "event" or "hero-quest" or "stronghold" or "monolith" or "hidden_cube" or "lord-monolith" or "district-quest"
                ? "Exploration" : "Services";

    /// <summary>Icône d'une catégorie de la carte, chargée une seule fois puis mise en cache.</summary>
    internal static ImageSource Image(string category)
    {
        // The fallback argument categories["od"] is evaluated on every call, so removing the "od"
        // entry would make each call throw KeyNotFoundException; unknown categories therefore draw
        // od.svg.
        var file = categories.GetValueOrDefault(category, categories["od"]).File;
        if (cache.TryGetValue(file, out var cached)) return cached;
        // Resolves to the Assets/MapIcons folder among the application's embedded resources.
        var uri = new Uri($"pack://application:,,,/Assets/MapIcons/{file}");
        ImageSource image;
        if (file.EndsWith(".svg"))
        {
            using var stream = Application.GetResourceStream(uri).Stream;
            var svg = XDocument.Load(stream);
            var group = new DrawingGroup();
            // A transparent 24×24 rectangle with no pen sets the drawing's bounds to the full icon
            // box, so the image keeps its margins instead of shrinking to the paths' extent.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(0, 0, 24, 24))));
            // Matching on LocalName ignores the SVG namespace; only path elements are drawn, and
            // other shapes are skipped.
            foreach (var path in svg.Descendants().Where(x => x.Name.LocalName == "path"))
            {
                // Missing attributes fall back to a dark fill, a gold stroke and a width of 1.7;
                // the width is parsed with the invariant culture, so "1.5" reads the same under
                // any system locale.
                var fill = (Brush)new BrushConverter().ConvertFromString(path.Attribute("fill")?.Value ?? "#172639")!;
                var stroke = new Pen((Brush)new BrushConverter().ConvertFromString(path.Attribute("stroke")?.Value ?? "#e3c88c")!,
                    double.Parse(path.Attribute("stroke-width")?.Value ?? "1.7", CultureInfo.InvariantCulture)) { LineJoin = PenLineJoin.Round };
                // A path without a "d" attribute makes Attribute return null, and reading Value
                // then throws.
                group.Children.Add(new GeometryDrawing(fill, stroke, Geometry.Parse(path.Attribute("d")!.Value)));
            }
            image = new DrawingImage(group);
        }
        else image = new BitmapImage(uri);
        // Freezing makes the shared cached instance immutable and usable from any thread.
        image.Freeze();
        return cache[file] = image;
    }
}
