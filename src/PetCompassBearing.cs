namespace Obronex.Meter;

/// <summary>
/// The nearest wanted monster as the compass shows it. With DirectionKnown, Angle is relative to
/// the camera (yaw − screen angle − π/2, wrapped); without it, Angle is the screen angle on the
/// minimap (0 = right, clockwise) and no direction is shown. DistanceMeters is native units / 100.
/// </summary>
internal sealed record PetCompassBearing(int EntityId, string Monster, double Angle, double? DistanceMeters, int NpcCode)
{
    internal bool DirectionKnown { get; init; }
}
