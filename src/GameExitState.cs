namespace Obronex.Meter;

/// <summary>Détection centralisée de la fin officielle de la partie Aion2.</summary>
internal sealed class GameExitState
{
    internal const long GraceMs = 1500;

    private bool observedGame;
    private long missingSince = -1;

    internal bool Observe(bool? running, long now)
    {
        // Aion2.exe peut disparaître brièvement lors d'une alt-tab ou d'une transition plein écran.
        if (running == true) { observedGame = true; missingSince = -1; return false; }
        // An unknown state (null) neither counts as missing nor marks the game as seen. It only
        // restarts the grace period.
        if (running != false) { missingSince = -1; return false; }
        // Nothing fires if the game was never seen running, such as when it was already closed at
        // startup.
        if (!observedGame) return false; // environnement non observé ou jeu déjà fermé au démarrage
        if (missingSince < 0) missingSince = now;
        // The grace period is measured from the first missing sample. Missing from 10000 ms means
        // true from 11500 ms onward.
        return now - missingSince >= GraceMs;
    }

    internal void Reset() { observedGame = false; missingSince = -1; }
}
