/*
 * Maps a settings section name to an icon path string and a French description. Names are compared
 * exactly, so any other name, null included, gets the final fallback in both methods.
 */
namespace Obronex.Meter;

internal static class SettingsSections
{
    /// <summary>
    /// Returns path markup as plain text rather than a Geometry, so the caller is left to parse it.
    /// </summary>
    internal static string Icon(string name) => name switch
    {
        "Apparence" => "M2,3 L22,3 L22,17 L2,17 Z M8,22 L16,22 M12,17 L12,22",
        "Fenêtres" => "M2,3 L18,3 L18,17 L2,17 Z M6,7 L22,7 L22,21 L6,21 M2,7 L18,7",
        "Combat" => "M3,21 L21,3 L21,9 M21,3 L15,3 M3,15 L9,21 M3,3 L9,9 M15,15 L21,21",
        "Alertes" => "M4,17 L6,14 L6,9 A6,6 0 0 1 18,9 L18,14 L20,17 Z M9,21 L15,21 M12,1 L12,3",
        "Capture" => "M2,8 L2,2 L8,2 M16,2 L22,2 L22,8 M22,16 L22,22 L16,22 M8,22 L2,22 L2,16 M6,12 L18,12 M12,6 L12,18",
        "Connexion" => "M12,2 A4,4 0 1 1 12,10 A4,4 0 1 1 12,2 M4,22 L4,19 A8,7 0 0 1 20,19 L20,22",
        _ => "M14,3 A6,6 0 0 0 7,10 L2,15 A4,4 0 0 0 8,21 L14,15 A6,6 0 0 0 21,8 L17,12 L12,7 L16,3 Z"
    };

    /// <summary>
    /// For a section to get both its own icon and its own description, its name must match the
    /// names in Icon exactly, accents included.
    /// </summary>
    internal static string Description(string name) => name switch
    {
        "Apparence" => "Une interface à ton image : couleurs, transparence et taille.",
        "Fenêtres" => "Choisis les panneaux et leur comportement en jeu.",
        "Combat" => "Personnalise les mesures de dégâts et tes entraînements.",
        "Alertes" => "Garde les événements et vérifications importants sous les yeux.",
        "Capture" => "Configure la détection du jeu et la source de données.",
        "Connexion" => "Retrouve ton compte Obronex et ton Discord.",
        _ => "Vérification, réparation et mises à jour du logiciel."
    };
}
