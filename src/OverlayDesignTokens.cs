using System.Windows.Media;

namespace Obronex.Meter;

internal static class OverlayDesignTokens
{
    /// <summary>
    /// The colour of the primary actions.
    /// </summary>
    internal static Brush PrimaryForeground => OverlayUi.Color("#86AEE8");
}
