/*
 * Plays the embedded alert sound at an adjustable loudness. Wave rescales the resource's 16-bit
 * samples, and Play builds a SoundPlayer from the result on a background task, reusing it until
 * the volume changes. The lock keeps overlapping calls from replacing the shared player while it
 * is in use.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Media;
using System.Threading.Tasks;

namespace Obronex.Meter;

internal static class EventAlertSound
{
    private static readonly object sync = new();
    private static int loadedVolume = -1;
    private static SoundPlayer player;

    internal static Stream Open() => typeof(EventAlertSound).Assembly
        .GetManifestResourceStream("Obronex.Meter.Assets.event-alert.wav")
        ?? throw new IOException("Bruitage Obronex introuvable.");

    /// <summary>
    /// Treats the first 44 bytes as header and scales each later 16-bit little-endian sample by
    /// volume/25: 25 leaves the file unchanged, and at 100 a sample of 10000 becomes 40000, clamped
    /// to 32767.
    /// </summary>
    internal static byte[] Wave(int volume)
    {
        using var source = Open();
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        var bytes = memory.ToArray();
        var scale = Math.Clamp(volume, 0, 100) / 25d;
        for (var i = 44; i + 1 < bytes.Length; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i, 2));
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i, 2),
                (short)Math.Clamp(Math.Round(sample * scale), short.MinValue, short.MaxValue));
        }
        return bytes;
    }

    /// <summary>
    /// Volume 0 plays nothing; the shared fields are touched only under sync, and the cached player
    /// is rebuilt only when the clamped volume differs from loadedVolume.
    /// </summary>
    internal static void Play(int volume = 25)
    {
        volume = Math.Clamp(volume, 0, 100);
        if (volume == 0) return;
        _ = Task.Run(() =>
        {
            lock (sync)
            {
                if (loadedVolume != volume)
                {
                    player?.Dispose();
                    player = new SoundPlayer(new MemoryStream(Wave(volume)));
                    player.Load();
                    loadedVolume = volume;
                }
                player.Play();
            }
        });
    }
}
