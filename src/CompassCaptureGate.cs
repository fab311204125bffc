/*
 * Holds a shared static flag, MenuOpen, for other code to set and read.
 */
namespace Obronex.Meter;

internal static partial class CompassCaptureGate
{
    internal static bool MenuOpen;
}
