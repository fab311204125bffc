/*
 * Describes a tracker rectangle as fractions of a frame, plus a record of a handle with integer
 * position and size.
 */
using System;
using System.Windows;

namespace Obronex.Meter;

public sealed record TrackerRegion(
    double X = 0.68, double Y = 0.13,
    double Width = 0.31, double Height = 0.6)
{
    /// <summary>
    /// The region must stay inside the unit square, with 0.001 allowed for rounding; the defaults
    /// give 0.68 + 0.31 = 0.99.
    /// </summary>
    public bool Valid => double.IsFinite(X) && double.IsFinite(Y)
        && double.IsFinite(Width) && double.IsFinite(Height)
        && X >= 0 && Y >= 0 && Width >= 0.003 && Height >= 0.003
        && X + Width <= 1.001 && Y + Height <= 1.001;
}

public sealed record GameFrame(nint Handle, int X, int Y, int Width, int Height);
