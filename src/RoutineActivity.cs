/*
 * Holds one routine activity's labels, period, gain, optional limit, counters and display flags.
 */
namespace Obronex.Meter;

sealed record RoutineActivity(
	string Key,
	string Label,
	string Period,
	string Glyph,
	string Gain,
	long? Limit,
	uint[] Counters,
	bool Timed = false,
	bool NativeReady = false,
	string Hint = "",
	bool Remaining = false);
