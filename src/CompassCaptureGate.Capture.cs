using System.IO;
using OpenCvSharp;

namespace Obronex.Meter;

internal static partial class CompassCaptureGate
{
    private static readonly object capturing = new();
    private static ResourceMapCapture? capture;

    /// <summary>
    /// Grabs the whole game client in gray, through the shared window stream when it runs (a clean
    /// capture: no overlay can show in it), else by screen copy. False, with an empty frame, while
    /// that game window is not in front.
    /// </summary>
    internal static bool TryCapture(nint gameWindow, out Mat gray, out bool cleanWindowCapture)
    {
        gray = new Mat();
        cleanWindowCapture = false;
        if (GameTrackerCapture.Find() is not { } game || game.Handle != gameWindow) return false;
        lock (capturing)
        {
            capture ??= new ResourceMapCapture(true);
            Mat? frame;
            try { frame = capture.Read(game, new TrackerRegion(0, 0, 1, 1)); }
            catch (IOException) { return false; }
            if (frame is null) return false;
            gray.Dispose();
            gray = frame;
            cleanWindowCapture = capture.WindowCaptureActive;
            return true;
        }
    }
}
