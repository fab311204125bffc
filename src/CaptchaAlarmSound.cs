using System.IO;
using System.Media;

namespace Obronex.Meter;

/// <summary>
/// The captcha alarm: the alert tone in a loop, at the captcha volume, until Stop. 0 % keeps the
/// alarm on but silent.
/// </summary>
internal static class CaptchaAlarmSound
{
    private static readonly object sync = new();
    private static SoundPlayer? player;
    private static bool ringing;

    internal static void Play(int volume)
    {
        lock (sync)
        {
            ringing = true;
            Loop(volume);
        }
    }

    /// <summary>Applies a new volume to the alarm while it rings; otherwise nothing plays.</summary>
    internal static void SetVolume(int volume)
    {
        lock (sync) if (ringing) Loop(volume);
    }

    internal static void Stop()
    {
        lock (sync)
        {
            ringing = false;
            Release();
        }
    }

    private static void Loop(int volume)
    {
        Release();
        if (Math.Clamp(volume, 0, 100) == 0) return;
        player = new SoundPlayer(new MemoryStream(EventAlertSound.Wave(volume)));
        player.PlayLooping();
    }

    private static void Release()
    {
        player?.Stop();
        player?.Dispose();
        player = null;
    }
}
