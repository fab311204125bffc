/*
 * Decides whether a history snapshot reflects the user's own fight, and turns the target's HP
 * fields into an overlay label with an optional percentage.
 */
using Obronex.Meter.OverlayStream;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

internal sealed record TargetHealthDisplay(string Text, double? Percent)
{
    /// <summary>
    /// True for a non-reset session where a user player with damage either has no recorded hits or
    /// hit the current target.
    /// </summary>
    internal static bool IsPersonalCombat(HistorySessionSnapshot? value) =>
        value is not null && value.State != SessionState.Reset &&
        value.PlayerStats.Any(p => p.IsUser && p.TotalDamage > 0 &&
            (!value.HitsByPlayer.TryGetValue(p.PlayerId, out var hits) ||
            hits.Any(h => h.TargetEntity.Id == value.TargetId)));

    internal static TargetHealthDisplay From(HistorySessionSnapshot? value)
    {
        if (value is null) return new("PV de la cible · en attente du combat", null);
        if (value.TargetHpCurrent is not { } current || current < 0)
            return new("PV de la cible · indisponibles", null);
        // A percentage needs a positive known or estimated maximum no lower than current. For
        // example, 2500 of 10000 gives 25 %.
        if ((value.TargetHpMaximumKnown || value.TargetHpMaximumEstimated) &&
            value.TargetHpTotal > 0 && current <= value.TargetHpTotal)
        {
            var percent = current * 100d / value.TargetHpTotal;
            return new($"PV · {current:N0} / {value.TargetHpTotal:N0} · {percent:0.#} %{(value.TargetHpMaximumEstimated ? " · maximum observé A2Tools" : "")}", percent);
        }
        return new($"PV · {current:N0} · maximum inconnu", null);
    }
}
