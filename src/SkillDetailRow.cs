/*
 * Immutable per-skill damage statistics row carrying an optional icon, an init-only Id and a
 * formatted DPS label.
 */
using System.Windows.Media;
using AionDpsMeter.Services;

namespace Obronex.Meter;

public sealed record SkillDetailRow(string Name,
    ImageSource? Icon,
    long Damage,
    int Hits,
    double Share,
    double Dps,
    double Critical,
    double Back,
    double Front,
    double Perfect,
    double Double,
    double Parry,
    long Min,
    long Max,
    double Average)
{
    public long Id { get; init; }

    /// <summary>
    /// Recomputed from Dps on every read and not stored.
    /// </summary>
    public string DpsText => MeterMath.DpsLabel(Dps);
}
