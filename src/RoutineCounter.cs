/*
 * Immutable record of optional counts and millisecond durations, stamped with At.
 */
namespace Obronex.Meter;

internal sealed record RoutineCounter(long? Left, long? Charged, long? TimeLeftMs, long? ChargedTimeMs, long At);
