// Stands in for the missing AionDpsMeter library's game data and server map, holding only what the program asks of them.
using System.Globalization;
using System.Text.Json;
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Core.GameData.Services
{
    public sealed class GameDataProvider
    {
        public static GameDataProvider Instance { get; } = new();
        public ClassData Classes { get; } = new();
        public SkillData Skills { get; } = new();
        public MobData Mobs { get; } = new();

        /// <summary>This copy ships no table of healing skills, so it knows none; the engine flags healing hits itself (pvp.hits[].heal).</summary>
        public bool IsHealingSkill(int code) => false;
    }

    public sealed class ClassData
    {
        /// <summary>The game's class ids 10–19 (10 and 16 are both Elementalist); any other id is unknown.</summary>
        public CharacterClass? GetById(int id) => id switch
        {
            11 => "Gladiator", 12 => "Templar", 13 => "Assassin", 14 => "Ranger", 15 => "Sorcerer",
            10 or 16 => "Elementalist", 17 => "Cleric", 18 => "Chanter", 19 => "Fighter", _ => null
        } is { } name ? new CharacterClass(id, name) : null;
    }

    public sealed class SkillData
    {
        /// <summary>The skill ids listed in CombatData/skills.json beside the program, sorted; none when it can't be read.</summary>
        private readonly Lazy<int[]> listed = new(() =>
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "skills.json")));
                return document.RootElement.EnumerateArray()
                    .Select(x => x.TryGetProperty("id", out var id) && int.TryParse(id.ToString(), out var code) ? code : 0)
                    .Where(code => code > 0).Distinct().Order().ToArray();
            }
            catch (Exception e) when (e is IOException or JsonException) { return []; }
        });

        /// <summary>
        /// A variant code maps to the nearest listed skill at or below it in the same family of 10 000 codes
        /// (11020017 gives 11020010 when that is listed, else 11020000 when that is); a listed or unmatched code stays.
        /// </summary>
        public int NormalizeSkillCode(int code)
        {
            var codes = listed.Value;
            var index = Array.BinarySearch(codes, code);
            if (index >= 0) return code;
            index = ~index - 1;
            return index >= 0 && codes[index] / 10_000 == code / 10_000 ? codes[index] : code;
        }
    }

    public sealed class MobData
    {
        /// <summary>The program ships no table of monster names by code, so a monster is named by its code.</summary>
        public string GetName(int npcCode) => npcCode.ToString(CultureInfo.InvariantCulture);
    }
}

namespace AionDpsMeter.Core.Data
{
    public static class ServerMap
    {
        /// <summary>
        /// This copy knows no server (the program's LiveServerCatalog lists the live ones), so every id
        /// gives an empty name, which callers read as unknown.
        /// </summary>
        public static string GetName(int serverId) => "";
    }
}
