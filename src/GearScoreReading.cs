using System.Text.RegularExpressions;

namespace Obronex.Meter;

/// <summary>Valide une lecture OCR du score d'équipement avant cache ou affichage.</summary>
public static class GearScoreReading
{
    /// <summary>Retourne le score uniquement pour un entier plausible et sans ambiguïté utile à l'OCR.</summary>
    public static uint? Parse(string? raw)
    {
        // Ignore les unités, les valeurs fractionnaires et les nombres non groupés afin d'éviter les lectures partielles.
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        string value = raw.Trim();
        // Tolère l'espace fine utilisée nativement dans « 3 116 » seulement quand elle forme exactement trois chiffres.
        if (!Regex.IsMatch(value, @"^(?:[0-9]{1,6}|[0-9]{1,3}[ ,.\u00a0\u202f][0-9]{3})$"))
            return null;
        string compact = Regex.Replace(value, @"[\s,.]", string.Empty);

        // The result must be 1 to 999999, so "0" returns null.
        return Regex.IsMatch(compact, @"^[0-9]{1,6}$")
            && uint.TryParse(compact, out uint parsed)
            && parsed > 0 && parsed < 1_000_000
            ? parsed
            : null;
    }
}
