/*
 * Turns a recognition preview into editable import rows and a review panel. Read deserializes the
 * JSON preview and bounds-checks it. Each EquipmentMatch becomes an EquipmentDraft whose
 * constructor preselects item, slot, enchant and modifier choices, and MergeModifiers folds later
 * readings for the same item into choices not yet checked. EquipmentModifierReview.Create builds
 * controls that write straight back into a draft's EquipmentModifierChoice objects, and Validate
 * checks the checked rows before import. Lines separately splits raw text into EquipmentLine
 * entries, each with an optional +N value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Obronex.Meter;

internal sealed class EquipmentDraft
{
    /// <summary>
    /// Keys are the slot ids that Valid accepts; values are the labels shown for them.
    /// </summary>
    internal static readonly Dictionary<string, string> Slots = new()
    {
        ["weapon"] = "Arme", ["offhand"] = "Main secondaire", ["head"] = "Tête", ["shoulders"] = "Épaules",
        ["chest"] = "Torse", ["hands"] = "Mains", ["belt"] = "Ceinture", ["legs"] = "Jambes",
        ["feet"] = "Pieds", ["cape"] = "Cape", ["amulet"] = "Amulette", ["necklace"] = "Collier",
        ["earrings"] = "Boucle d’oreille 1", ["earrings2"] = "Boucle d’oreille 2",
        ["ring"] = "Anneau 1", ["ring2"] = "Anneau 2", ["bracelet"] = "Bracelet 1", ["bracelet2"] = "Bracelet 2",
        ["rune1"] = "Rune 1", ["rune2"] = "Rune 2"
    };

    internal EquipmentMatch Observation { get; }
    internal EquipmentCandidate Item { get; set; }
    internal string Slot { get; set; } = "";
    internal int? Enchant { get; set; }
    internal bool Included { get; set; }
    internal List<EquipmentModifierChoice> Modifiers { get; } = [];

    /// <summary>
    /// Preselects only when the match has a single candidate that is exact or scores at least 0.8.
    /// A candidate listing two slots leaves Slot empty, and an observed enchant missing from the
    /// candidate's Levels is dropped, so such rows start unchecked. With no preselected item,
    /// SelectModifiers receives null and the list stays empty.
    /// </summary>
    internal EquipmentDraft(EquipmentMatch observation)
    {
        Observation = observation;
        if (observation.Items.Length == 1 && (observation.Items[0].Exact || observation.Items[0].Score >= .8))
        {
            Item = observation.Items[0];
            Slot = Item.Slots.Length == 1 ? Item.Slots[0] : "";
            Enchant = observation.Enchant is { } v && Item.Levels.Contains(v) ? v : null;
            Included = Slot.Length > 0 && Enchant is not null;
        }
        SelectModifiers(Item);
    }

    /// <summary>
    /// Rebuilds one choice per possible position, so a section with MaxCount 2 yields Index 0 and
    /// 1. A choice is prefilled from the reading with the same Field and Index, and it starts
    /// checked only if that reading passes Valid for this item; unread positions keep an empty
    /// OptionId.
    /// </summary>
    internal void SelectModifiers(EquipmentCandidate item)
    {
        Modifiers.Clear();
        foreach (var section in item?.ModifierOptions ?? [])
            for (var index = 0; index < section.MaxCount; index++)
            {
                var read = item?.ModifierReadings?.FirstOrDefault(r => r.Field == section.Field && r.Index == index);
                var choice = new EquipmentModifierChoice
                {
                    Field = section.Field, Index = index, OptionId = read?.OptionId ?? "", Value = read?.Value
                };
                choice.Included = read is not null && choice.Valid(item);
                Modifiers.Add(choice);
            }
    }

    /// <summary>
    /// Applies readings from a new capture of the same item id and ignores readings for any other
    /// item. Checked choices are left untouched, and a reading with no choice at the same Field and
    /// Index is dropped.
    /// </summary>
    internal void MergeModifiers(EquipmentCandidate item)
    {
        if (Item?.Id != item.Id) return;
        foreach (var reading in item.ModifierReadings ?? [])
        {
            var existing = Modifiers.FirstOrDefault(c => c.Field == reading.Field && c.Index == reading.Index);
            if (existing is { Included: false })
            {
                existing.OptionId = reading.OptionId;
                existing.Value = reading.Value;
                existing.Included = existing.Valid(item);
            }
        }
    }

    /// <summary>
    /// Only included modifiers are tested, so a half-filled unchecked choice does not block import.
    /// </summary>
    internal bool Valid => Item is not null && Item.Levels.Length > 0 && Item.Slots.Contains(Slot) && Slots.ContainsKey(Slot)
                       && Enchant is not null && Item.Levels.Contains(Enchant.Value)
                       && Modifiers.Where(m => m.Included).All(m => m.Valid(Item));

    /// <summary>
    /// Works on at most the first 120 trimmed non-empty lines and returns at most 80 entries.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<EquipmentLine> Lines(string text)
    {
        var lines = text.Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).Take(120).ToArray();
        int? fallback = null;
        // Looks for an item-level header whose next line reads like "210 (+7)"; the number in
        // parentheses becomes the fallback, and a later header overrides an earlier one. The loop
        // stops one line early so lines[i + 1] always exists.
        for (var i = 0; i < lines.Length - 1; i++)
            if (System.Text.RegularExpressions.Regex.IsMatch(lines[i], "(?i)niv[.\\s].*(?:objet|item)|item.*level"))
            {
                var m = System.Text.RegularExpressions.Regex.Match(lines[i + 1], "^\\d+\\s*\\(\\s*\\+\\s*(\\d{1,2})\\s*\\)$");
                if (m.Success) fallback = int.Parse(m.Groups[1].Value);
            }
        var result = new System.Collections.Generic.List<EquipmentLine>();
        for (var i = 0; i < lines.Length && result.Count < 80; i++)
        {
            var line = lines[i];
            // Skips lines under 4 or over 200 characters and lines without letters, such as a bare
            // "+7".
            if (line.Length < 4 || line.Length > 200 || !line.Any(char.IsLetter)) continue;
            var matches = System.Text.RegularExpressions.Regex.Matches(line, "\\+\\s*(\\d{1,2})\\b");
            // A value is taken only when exactly one +N appears and N is at most 40: "Anneau +7"
            // gives 7, while "+3 +4" or "+55" gives null.
            int? value = matches.Count == 1 && int.TryParse(matches[0].Groups[1].Value, out var v) && v <= 40 ? v : null;
            // A "+12" standing alone on the preceding line supplies the value for this line.
            if (value is null && i > 0)
            {
                var previous = System.Text.RegularExpressions.Regex.Match(lines[i - 1], "^\\+\\s*(\\d{1,2})$");
                if (previous.Success && int.TryParse(previous.Groups[1].Value, out var e) && e <= 40) value = e;
            }
            // The header fallback is used only when the very first line passes the filter above.
            if (i == 0) value ??= fallback;
            result.Add(new(line, value));
        }
        // Distinct drops entries that EquipmentLine's equality treats as the same.
        return result.Distinct().ToArray();
    }

    /// <summary>
    /// Returns null when the checked rows can be imported, otherwise the first message that
    /// applies: no row checked, then any invalid row, then two rows sharing a slot.
    /// </summary>
    internal static string Validate(IReadOnlyList<EquipmentDraft> rows)
    {
        var included = rows.Where(r => r.Included).ToArray();
        if (included.Length == 0) return "Sélectionne au moins une pièce à importer.";
        if (included.Any(r => !r.Valid)) return "Choisis un objet, son emplacement et son amélioration pour chaque pièce cochée.";
        return included.Select(r => r.Slot).Distinct().Count() == included.Length
            ? null
            : "Deux pièces ciblent le même emplacement. Décoche celle que tu ne veux pas importer.";
    }

    /// <summary>
    /// Throws on a null result, more than 40 matches, more than 6 candidates in a match, or a
    /// candidate without Slots or Levels, so later code can use those arrays without null checks.
    /// </summary>
    internal static EquipmentRecognition Read(System.Text.Json.JsonElement data)
    {
        var recognition = System.Text.Json.JsonSerializer.Deserialize<EquipmentRecognition>(data, SiteCharacter.JsonOptions) ?? throw new System.InvalidOperationException("Aperçu invalide.");
        if (recognition.Matches is null || recognition.Matches.Length > 40 || recognition.Matches.Any(m => m.Items is null || m.Items.Length > 6 || m.Items.Any(i => i.Slots is null || i.Levels is null)))
            throw new System.InvalidOperationException("Aperçu invalide.");
        return recognition;
    }
}

/// <summary>
/// Every control writes directly into the draft's EquipmentModifierChoice objects, so there is no
/// separate save step.
/// </summary>
internal static class EquipmentModifierReview
{
    internal static System.Windows.FrameworkElement Create(EquipmentDraft row)
    {
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(OverlayUi.Label("Les bonus reconnus sont sélectionnés automatiquement. Vérifie l’aperçu ; tu peux corriger une lecture. Un bonus non coché reste inchangé sur la même pièce ; il n’est pas inventé sur une nouvelle pièce."));
        foreach (var warning in row.Item?.ModifierWarnings ?? [])
            panel.Children.Add(OverlayUi.Label(warning));
        foreach (var section in row.Item?.ModifierOptions ?? [])
        {
            panel.Children.Add(OverlayUi.Heading(section.Label, ""));
            foreach (var choice in row.Modifiers.Where(c => c.Field == section.Field))
            {
                var card = new System.Windows.Controls.StackPanel { Margin = new(0, 0, 0, 8) };
                var check = new System.Windows.Controls.CheckBox {
                    Content = "Appliquer · " + section.Label + (section.MaxCount > 1 ? " " + (choice.Index + 1) : ""),
                    IsChecked = choice.Included, Foreground = OverlayUi.Color("#EDF3FF") };
                // Checking does not re-run Valid; Validate later rejects a checked row whose
                // checked modifiers fail.
                check.Checked += (_, _) => choice.Included = true;
                check.Unchecked += (_, _) => choice.Included = false;
                card.Children.Add(check);
                // When no option carries the choice's OptionId, nothing is selected and pick shows
                // the unread hint.
                var options = new System.Windows.Controls.ComboBox { ItemsSource = section.Options, DisplayMemberPath = "Label",
                    SelectedValuePath = "Id", SelectedValue = choice.OptionId, ToolTip = "Choisir le bonus du catalogue · vide = non lu" };
                OverlayUi.Input(options);
                card.Children.Add(options);
                var value = new System.Windows.Controls.TextBox { Text = choice.Value?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "", ToolTip = "Valeur visible dans le jeu", Margin = new(0, 3, 0, 0) };
                OverlayUi.Input(value);
                card.Children.Add(value);
                var hint = OverlayUi.Label(""); hint.FontSize = 10; card.Children.Add(hint);
                // Hides the value box for options without a Min and sets the hint to the option's
                // range.
                void pick()
                {
                    var option = options.SelectedItem as EquipmentModifierOption;
                    value.Visibility = option?.Min is null ? Visibility.Collapsed : Visibility.Visible;
                    hint.Text = option is null ? "Non lu · conservé si la pièce est identique" :
                        option.Min is double low ? $"Valeur détectée / modifiable : {low} à {option.Max} {option.Unit}" : "Détecté automatiquement · modifiable";
                }
                // Attached after the initial selection so the read value is not wiped during
                // setup; a user change clears the value, since a number from the previous option
                // no longer applies.
                options.SelectionChanged += (_, _) => {
                    choice.OptionId = (options.SelectedItem as EquipmentModifierOption)?.Id ?? "";
                    choice.Value = null; value.Text = ""; pick();
                };
                // Parses with the current culture, so "1,5" is 1.5 under a French culture; text
                // that fails to parse, or parses to infinity or NaN, stores null.
                value.TextChanged += (_, _) => choice.Value = double.TryParse(value.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out var number) && double.IsFinite(number) ? number : null;
                pick(); panel.Children.Add(card);
            }
        }
        return OverlayUi.Fold("Pierres, empreintes et autres bonus · vérifier", panel);
    }
}
