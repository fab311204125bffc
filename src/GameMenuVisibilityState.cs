/*
 * Debounces noisy per-frame menu detections into the IsOpen flag. Opening needs two positives
 * spanning at least 40 ms, and closing needs four negatives spanning at least 240 ms. An open flag
 * resets after 3 s without any non-null reading.
 */
using System;

namespace Obronex.Meter;

internal sealed class GameMenuVisibilityState
{
    internal const int MenuScanIntervalMs = 80;
    internal const long OpenDelayMs = 40;
    internal const long CloseDelayMs = 240;
    internal const long MissingFrameTimeoutMs = 3000;
    private int positives;
    private int negatives;
    /// <summary>
    /// -1 marks that no streak or evidence has been recorded.
    /// </summary>
    private long positiveSince = -1;
    private long absentSince = -1;
    private long lastEvidence = -1;

    internal bool IsOpen { get; private set; }

    /// <summary>
    /// Timestamps are in milliseconds. A null reading clears both streaks, but only the expiry can
    /// close the menu. Example: positives at 0 and 30 ms stay closed, and a third positive at 40 ms
    /// opens it.
    /// </summary>
    internal void Observe(bool? menu, long? timestamp = null)
    {
        var time = timestamp ?? Environment.TickCount64;
        if (menu is null)
        {
            positiveSince = absentSince = -1;
            positives = negatives = 0;
            Expire(time);
            return;
        }
        lastEvidence = time;
        if (menu.Value)
        {
            absentSince = -1;
            negatives = 0;
            if (positiveSince < 0) { positiveSince = time; positives = 0; }
            if (++positives >= 2 && time - positiveSince >= OpenDelayMs) IsOpen = true;
        }
        else
        {
            positiveSince = -1;
            positives = 0;
            if (absentSince < 0) { absentSince = time; negatives = 0; }
            if (++negatives >= 4 && time - absentSince >= CloseDelayMs) IsOpen = false;
        }
    }

    internal void Expire(long? timestamp = null)
    {
        var time = timestamp ?? Environment.TickCount64;
        // Only an open menu times out, 3000 ms after the last non-null reading, through a full
        // Reset.
        if (IsOpen && lastEvidence >= 0 && time - lastEvidence >= MissingFrameTimeoutMs) Reset();
    }

    // Une lecture OCR peut durer plus longtemps que la patience du détecteur d'absence.
    // À la fin réelle de la lecture, réarme toutes les preuves antérieures au lancement.
    internal void RestartReadClock(long? timestamp = null)
    {
        positiveSince = absentSince = -1;
        positives = negatives = 0;
        if (IsOpen) lastEvidence = timestamp ?? Environment.TickCount64;
    }

    internal void Reset()
    {
        IsOpen = false;
        positiveSince = absentSince = lastEvidence = -1;
        positives = negatives = 0;
    }
}
