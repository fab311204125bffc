/*
 * Immutable records hold a nullable value and limit, or win and loss counts.
 */
namespace Obronex.Meter;

internal sealed record RoutineGain(
    long? Value,
    long? Limit,
    long At,
    bool Estimated = false,
    long? ProgressAt = null);

internal sealed record RoutineArena(int Wins, int Losses, long At);
