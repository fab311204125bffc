namespace Obronex.Meter;

public static partial class GameTrackerCapture
{
    /// <summary>
    /// True while the game window is in front and a window stream of it runs, so a fresh clean
    /// frame can be read.
    /// </summary>
    internal static bool TryGetWindowsCaptureInFront(nint gameWindow) => GetForegroundWindow() == gameWindow && SharedGamePixels.Streaming(gameWindow);
}
