/*
 * A WPF panel that captures two cropped minimap images of the same spot for a diagnostic bundle.
 * The user takes one before and one after changing the game's HUD size or zoom. `Capture` waits 3
 * s, finds the game window and grabs a screenshot off the UI thread. It then opens
 * `TrackerCalibration`, and `Store` crops the chosen region when that window closes with a valid
 * selection. `Bundle` later zips a diagnostic file together with the kept crops and their
 * metadata.
 */
using System.Windows.Controls;
using OpenCvSharp;
using System.IO;
using System.IO.Compression;

namespace Obronex.Meter;

/// <summary>Collects before/after states of the identical minimap ROI at different HUD size/zoom settings.</summary>
internal sealed class MiniMapDiagnosticCapture : StackPanel
{
    private readonly Button first, second; private readonly TextBlock status = OverlayUi.Label("Même endroit : prends une capture, change la taille ou le zoom dans AION 2, puis prends la deuxième.");
    /// <summary>
    /// Keyed by slot 1 or 2, so recapturing a slot replaces the earlier image.
    /// </summary>
    private readonly Dictionary<int, Sample> samples = new();
    /// <summary>
    /// Stays true after `Capture` returns, until the calibration window's `Closed` handler or the
    /// catch block resets it.
    /// </summary>
    private bool busy;
    internal MiniMapDiagnosticCapture()
    {
        status.FontSize = 10; Children.Add(status);
        var row = new WrapPanel();
        first = OverlayUi.Action("Mini-carte · état 1", () => Capture(1), false);
        second = OverlayUi.Action("Mini-carte · état 2", () => Capture(2), false);
        row.Children.Add(first); row.Children.Add(second); Children.Add(row);
    }
    private async Task Capture(int slot)
    {
        if (busy) return; busy = true; first.IsEnabled = second.IsEnabled = false;
        try
        {
            // The delay leaves time to switch back to the game before the screenshot.
            status.Text = "Retourne dans le jeu : capture dans 3 secondes. La sélection de la mini-carte s’ouvrira ensuite."; await Task.Delay(3000);
            var game = GameTrackerCapture.FindQuest() ?? throw new IOException("AION 2 doit être ouvert sur ce PC.");
            // `Task.Run` keeps the screenshot work off the UI thread.
            var png = await Task.Run(() => GameTrackerCapture.CaptureCalibration(game));
            var selection = new TrackerCalibration(game, "Encadre seulement la mini-carte · état " + slot);
            // The window's own `Snapshot` is preferred, with the original screenshot as the
            // fallback. Any `Store` error is shown, and the `finally` block always re-enables both
            // buttons.
            selection.Closed += (_, _) => { try { if (selection.Selection is { Valid: true } r) { Store(slot, selection.Snapshot ?? png, r); status.Text = $"État {slot} : {samples[slot].Width} × {samples[slot].Height} px · {samples.Count}/2 captures. Utilise ensuite Enregistrer le diagnostic local."; } else status.Text = "Capture annulée · les précédentes sont conservées."; } catch (Exception ex) { status.Text = "Capture non conservée : " + ex.Message; } finally { busy = false; first.IsEnabled = second.IsEnabled = true; } };
            selection.Show(); await selection.Freeze(png);
        }
        catch (Exception ex) { status.Text = ex.Message; busy = false; first.IsEnabled = second.IsEnabled = true; }
    }
    internal void Store(int slot, byte[] png, TrackerRegion region)
    {
        // Only slots 1 and 2 are accepted.
        if (slot is < 1 or > 2 || !region.Valid) throw new InvalidDataException("Cadrage invalide.");
        using var full = Cv2.ImDecode(png, ImreadModes.Color); if (full.Empty()) throw new InvalidDataException("Capture illisible.");
        // Region values are fractions of the image size, so an X of 0.8 on a width of 1920 gives a
        // left edge of 1536.
        int x = Math.Clamp((int)Math.Floor(region.X*full.Width),0,full.Width-1), y=Math.Clamp((int)Math.Floor(region.Y*full.Height),0,full.Height-1);
        // The right and bottom edges are rounded up and kept at least one pixel past the left and
        // top. X 0.8 with width 0.1 on 1920 gives a right edge of 1728, a 192 px crop.
        int right = Math.Clamp((int)Math.Ceiling((region.X+region.Width)*full.Width),x+1,full.Width), bottom=Math.Clamp((int)Math.Ceiling((region.Y+region.Height)*full.Height),y+1,full.Height);
        // Each side must be between 16 and 2048 pixels.
        if (right-x<16 || bottom-y<16 || right-x>2048 || bottom-y>2048) throw new InvalidDataException("Encadre la mini-carte uniquement, entre 16 et 2048 pixels.");
        // The crop views `full`'s pixels, so it is encoded to PNG before both are disposed.
        using var crop = new Mat(full,new Rect(x,y,right-x,bottom-y));
        samples[slot]=new(slot,crop.Width,crop.Height,full.Width,full.Height,region,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),crop.ToBytes(".png"));
    }
    /// <summary>
    /// Returns the diagnostic path unchanged when nothing was captured. Otherwise it writes a zip
    /// beside it and returns the zip's path. `Create` mode fails if that zip already exists.
    /// </summary>
    internal string? Bundle(string diagnostic)
    {
        if (samples.Count==0) return diagnostic; var path=Path.ChangeExtension(diagnostic,"zip");
        using var zip=System.IO.Compression.ZipFile.Open(path,System.IO.Compression.ZipArchiveMode.Create);
        // The diagnostic file is stored inside the zip as radar.json.
        zip.CreateEntryFromFile(diagnostic,"radar.json");
        foreach(var s in samples.Values.OrderBy(s=>s.Slot))
        {
            var e=zip.CreateEntry($"mini-carte-{s.Slot}.png");
            using var stream=e.Open();
            stream.Write(s.Png);
        }
        // The metadata lists the sizes, regions and Unix-millisecond times in slot order, but no
        // image bytes.
        using(var stream=zip.CreateEntry("mini-carte.json").Open())
            System.Text.Json.JsonSerializer.Serialize(stream,new { schema="obronex-minimap-resize/1", includesNames=false, purpose="Same location; different game HUD size or map zoom. Reacquire rectangle and terrain transform after either change.", states=samples.Values.OrderBy(s=>s.Slot).Select(s=>new{s.Slot,s.Width,s.Height,s.SourceWidth,s.SourceHeight,s.Region,s.At})});
        return path;
    }
    internal sealed record Sample(int Slot,int Width,int Height,int SourceWidth,int SourceHeight,TrackerRegion Region,long At,byte[] Png);
}
