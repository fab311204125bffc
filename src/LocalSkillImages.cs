using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obronex.Meter;

/// <summary>Skill icons shipped beside the program, in CombatData/icons, named by the data files' "localIcon" value or "&lt;id&gt;.png".</summary>
internal static class LocalSkillImages
{
    private static readonly ConcurrentDictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when no such file ships. Each file is decoded once, frozen so any thread may use it.</summary>
    internal static ImageSource? Load(string fileName) => cache.GetOrAdd(Path.GetFileName(fileName), name =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "CombatData", "icons", name);
        if (name.Length == 0 || !File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    });
}
