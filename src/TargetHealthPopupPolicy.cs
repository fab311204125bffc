using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>The target HP counterpart of PvpPopupPolicy: when the boss HP popup opens by itself.</summary>
internal static class TargetHealthPopupPolicy
{
    /// <summary>
    /// Only while the user is fighting a boss (OverlayVisibilityPolicy.Combat), hits that boss, and
    /// its HP can be shown as a percentage.
    /// </summary>
    internal static bool Active(HistorySessionSnapshot? snapshot, DateTime now) =>
        OverlayVisibilityPolicy.Combat(snapshot, now) && MeterPreferences.Kind(snapshot!) == "Boss"
        && TargetHealthDisplay.IsPersonalCombat(snapshot) && TargetHealthDisplay.From(snapshot).Percent is not null;
}
