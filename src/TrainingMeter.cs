/*
 * Turns cumulative damage totals from a dummy session into a damage-per-second figure over a
 * rolling three-second window for one player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

internal sealed class TrainingMeter
{
    Guid session;
    long actor, total;
    readonly Queue<(DateTime At, long Damage)> samples = new();

    internal bool Active(HistorySessionSnapshot snapshot) => snapshot?.TargetIsDummy == true;

    internal double Observe(HistorySessionSnapshot snapshot, long id, long damage, DateTime now)
    {
        // A new session, another player or a falling total resets the window and returns 0.
        if (session != snapshot.SessionId || actor != id || damage < total)
        {
            session = snapshot.SessionId; actor = id; total = damage; samples.Clear(); return 0;
        }
        if (damage > total) samples.Enqueue((now, damage - total));
        total = damage;
        while (samples.TryPeek(out var sample) && now - sample.At >= TimeSpan.FromSeconds(3)) samples.Dequeue();
        // For example, increments of 600 and 300 within three seconds give 900 / 3 = 300.
        return samples.Sum(s => s.Damage) / 3.0;
    }
}
