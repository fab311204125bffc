/*
 * Holds an affine matrix with match counts and projects world coordinates into image pixels.
 */
using OpenCvSharp;

namespace Obronex.Meter;

internal sealed record ResourceMapTransform(double[] Matrix, int Inliers, int Matches)
{
    internal Point2f[] TrackingPoints { get; init; } = [];

    internal (double X, double Y) Project(double x, double y, double extent)
    {
        // Scales x from [-extent, extent] to [0, MapSize], so x = extent gives MapSize.
        var imageX = (0.5 + x / (2.0 * extent)) * ResourceMapAlignment.MapSize;
        // Flips y, so y = extent gives row 0.
        var imageY = (0.5 - y / (2.0 * extent)) * ResourceMapAlignment.MapSize;
        // Reads the first six Matrix entries row by row.
        return (
            Matrix[0] * imageX + Matrix[1] * imageY + Matrix[2],
            Matrix[3] * imageX + Matrix[4] * imageY + Matrix[5]);
    }
}
