namespace Obronex.Meter;

/// <summary>
/// 2×3 affine matrices stored as [a, b, c, d, e, f], mapping (x, y) to (a·x + b·y + c, d·x + e·y + f).
/// </summary>
internal static class CompassGeometry
{
    /// <summary>
    /// The same rule as a position calibration: six finite numbers and an invertible 2×2 part.
    /// </summary>
    internal static bool Valid(double[]? m) => m is not null && NearbyCompassAxes.Valid(m);

    /// <summary>
    /// outer ∘ inner: the result applies inner first, then outer, so Compose(cropToSquare,
    /// mapToCrop) maps the map onto the square.
    /// </summary>
    internal static double[] Compose(double[] outer, double[] inner) =>
    [
        outer[0] * inner[0] + outer[1] * inner[3], outer[0] * inner[1] + outer[1] * inner[4], outer[0] * inner[2] + outer[1] * inner[5] + outer[2],
        outer[3] * inner[0] + outer[4] * inner[3], outer[3] * inner[1] + outer[4] * inner[4], outer[3] * inner[2] + outer[4] * inner[5] + outer[5],
    ];

    internal static (double, double) Apply(double[] m, double x, double y) => (m[0] * x + m[1] * y + m[2], m[3] * x + m[4] * y + m[5]);

    /// <summary>
    /// The point that m maps onto (x, y), or null when m cannot be inverted.
    /// </summary>
    internal static (double x, double y)? Inverse(double[] m, double x, double y)
    {
        if (!Valid(m)) return null;
        var determinant = m[0] * m[4] - m[1] * m[3];
        double dx = x - m[2], dy = y - m[5];
        return ((m[4] * dx - m[1] * dy) / determinant, (m[0] * dy - m[3] * dx) / determinant);
    }
}
