/*
 * Runs a menu-detection regression: it reads cases.json from the folder that holds the report
 * path, passes each case's grayscale image and optional overlay rectangles to one shared
 * GameMenuDetector, and compares each answer with the expected value. Every outcome, with the
 * detector's last score and match, goes into an indented JSON report, which is written before Run
 * throws on any mismatch.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using OpenCvSharp;
using static OpenCvSharp.ImreadModes;

namespace Obronex.Meter;

internal static class GameMenuRegressionSelfTest
{
    /// <summary>
    /// Each Overlays entry is read as x, y, width, height, so it needs at least four numbers.
    /// </summary>
    internal sealed record Case(string File, bool Expected, int[][]? Overlays,
        bool CleanWindowCapture = false);

    internal static void Run(string report)
    {
        Case[] cases = JsonSerializer.Deserialize<Case[]>(File.ReadAllText(
            Path.Combine(Path.GetDirectoryName(report)!, "cases.json")))!;
        using var detector = new GameMenuDetector(null);
        var items = new List<object>();
        bool passed = true;
        foreach (Case item in cases)
        {
            using Mat image = Cv2.ImRead(item.File, Grayscale);
            if (image.Empty())
            {
                // A missing or unreadable image stops the whole run and names the file, before any
                // report is written.
                throw new IOException(item.File);
            }
            Rect[]? overlays = item.Overlays?
                .Select(overlay => new Rect(overlay[0], overlay[1], overlay[2], overlay[3]))
                .ToArray();
            bool actual = detector.Read(image, overlays, item.CleanWindowCapture);
            passed &= actual == item.Expected;
            items.Add(new
            {
                item.File,
                item.Expected,
                item.CleanWindowCapture,
                Actual = actual,
                detector.LastScore,
                Match = detector.LastMatch,
            });
        }
        File.WriteAllText(report, JsonSerializer.Serialize(new { Passed = passed, Cases = items },
            new JsonSerializerOptions { WriteIndented = true }));
        if (!passed)
        {
            throw new InvalidOperationException("Menu detection regression failed.");
        }
    }
}
