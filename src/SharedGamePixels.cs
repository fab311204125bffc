using System.IO;
using OpenCvSharp;

namespace Obronex.Meter;

/// <summary>
/// One window stream per game window, shared by all its readers: each read crops the newest frame,
/// so one reader never drains the frames another is waiting for. The stream closes with its last
/// reader. Frames are BGR, as WindowsGfnCapture hands them.
/// </summary>
internal sealed class SharedGamePixels : IDisposable
{
    /// <summary>A frame older than this is not handed out again: the window stopped sending frames.</summary>
    internal const long MaxFrameAgeMs = 1000;

    private sealed class Stream(IGamePixelCapture capture)
    {
        internal readonly IGamePixelCapture Capture = capture;
        internal int Readers;
        internal Mat? Frame;
        internal long At;
    }

    private static readonly Dictionary<nint, Stream> streams = new();
    private readonly nint window;
    private Stream? stream;

    /// <summary>
    /// Joins the window's stream, or opens it: with the given capture, else Windows Graphics
    /// Capture, which throws where it is unavailable.
    /// </summary>
    internal SharedGamePixels(nint window, IGamePixelCapture? capture = null)
    {
        this.window = window;
        lock (streams)
        {
            if (!streams.TryGetValue(window, out var shared)) streams[window] = shared = new Stream(capture ?? Open(window));
            shared.Readers++;
            stream = shared;
        }
    }

    private static IGamePixelCapture Open(nint window) => new WindowsGfnCapture(window);

    /// <summary>Whether a reader holds a stream of this window.</summary>
    internal static bool Streaming(nint window)
    {
        lock (streams) return streams.ContainsKey(window);
    }

    internal Mat? NextColor(Rect crop) => Next(crop, false);
    internal Mat? NextGray(Rect crop) => Next(crop, true);

    private Mat? Next(Rect crop, bool gray)
    {
        lock (streams)
        {
            var shared = stream ?? throw new ObjectDisposedException(nameof(SharedGamePixels));
            var now = Environment.TickCount64;
            if (shared.Capture.NextLatest() is { } latest)
            {
                shared.Frame?.Dispose();
                shared.Frame = latest;
                shared.At = now;
            }
            if (shared.Frame is not { } frame || now - shared.At > MaxFrameAgeMs) return null;
            // A crop outside the frame means the window was resized; the caller retries later.
            if (crop.X < 0 || crop.Y < 0 || crop.Width < 1 || crop.Height < 1 || crop.Right > frame.Width || crop.Bottom > frame.Height)
                throw new IOException("La fenêtre a changé de taille : nouvelle lecture en cours.");
            using var area = new Mat(frame, crop);
            var result = new Mat();
            if (gray) Cv2.CvtColor(area, result, ColorConversionCodes.BGR2GRAY);
            else area.CopyTo(result);
            return result;
        }
    }

    public void Dispose()
    {
        lock (streams)
        {
            if (stream is null) return;
            if (--stream.Readers == 0)
            {
                stream.Capture.Dispose();
                stream.Frame?.Dispose();
                streams.Remove(window);
            }
            stream = null;
        }
    }
}
