/*
 * Reads an actor's party healing from JSON. The result is null unless the actor is an object whose
 * "partyHeal" is a non-negative whole number.
 */
using System.Text.Json;

namespace Obronex.Meter;

internal static class HealingMetrics
{
    internal const string Color = "#F4A3C4";

    internal static long? ReadActor(JsonElement actor)
    {
        if (actor.ValueKind != JsonValueKind.Object ||
            !actor.TryGetProperty("partyHeal", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long healing) || healing < 0)
        {
            return null;
        }
        return healing;
    }
}
