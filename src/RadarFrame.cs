/*
 * Immutable records carry one radar snapshot: a capture time, a paused flag and an int-to-int mob
 * map, plus extra data set through init-only properties. Records compare by value, but their
 * dictionary and array members compare by reference.
 */
using System;
using System.Collections.Generic;

namespace Obronex.Meter;

internal sealed record RadarProbeSample(long Sequence, int Id, string Kind, long At, string Raw, int? World, int? NpcCode);

internal sealed record RadarFrame(
	DateTime ObservedAt,
	bool Paused,
	IReadOnlyDictionary<int, int> Mobs)
{
	/// <summary>
	/// The collection properties default to empty instances, so a frame built without them can be
	/// read without null checks.
	/// </summary>
	internal IReadOnlyDictionary<int, long> LastEvidence { get; init; } = new Dictionary<int, long>();
	/// <summary>
	/// This and ClientPosition default to null despite non-nullable types, so they stay null unless
	/// the creator sets them.
	/// </summary>
	internal ClientReaderDiagnostics ClientDiagnostics { get; init; } = null!;
	internal string ClientStatus { get; init; } = "";
	internal ClientPosition ClientPosition { get; init; } = null!;
	internal int? World { get; init; }
	internal int LocalId { get; init; }
	internal Guid Session { get; init; }
	internal IReadOnlyDictionary<int, RadarCandidate> Candidates { get; init; } = new Dictionary<int, RadarCandidate>();
	internal RadarProbeSample[] Probe { get; init; } = Array.Empty<RadarProbeSample>();
	internal IReadOnlyDictionary<int, RadarVital> Vitals { get; init; } = new Dictionary<int, RadarVital>();
}

/// <summary>
/// NpcCode is 0 when the caller omits it.
/// </summary>
internal sealed record RadarPet(CollectionPet Pet, string Monster, int Count, int NpcCode = 0);
