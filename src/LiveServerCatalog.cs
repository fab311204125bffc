/*
 * Maps numeric server ids to display names and three-letter codes, using the fixed table first and
 * ServerMap otherwise. It also describes a downloadable release by version, size, hash and notes.
 */
using System;
using System.Collections.Generic;
using AionDpsMeter.Core.Data;

namespace Obronex.Meter;

/// <summary>Server id → name/code.</summary>
internal static class LiveServerCatalog
{
    /// <summary>All 46 live servers, by id.</summary>
    internal static readonly IReadOnlyDictionary<int, string> Names = new Dictionary<int, string>
    {
        [1301] = "Siel", [1302] = "Nezekan", [1303] = "Vaizel", [1304] = "Kaisinel", [1305] = "Yustiel",
        [1306] = "Ariel", [1307] = "Fregion", [1308] = "Meslamtaeda", [1309] = "Hithanya", [1310] = "Nania",
        [1311] = "Tahabata", [1312] = "Luteros", [1313] = "Phernos", [1314] = "Daminu", [1315] = "Kasika",
        [1316] = "Bakarma", [1317] = "Tsenka", [1318] = "Kochi", [1319] = "Ishtar", [1320] = "Tiamat",
        [1321] = "Gauss", [1322] = "Lamuatan", [1323] = "Nathara",
        [2301] = "Israphel", [2302] = "Zikel", [2303] = "Triniel", [2304] = "Lumiel", [2305] = "Marchutan",
        [2306] = "Azphel", [2307] = "Ereshkigal", [2308] = "Beritra", [2309] = "Nemon", [2310] = "Hadala",
        [2311] = "Eldra", [2312] = "Ulgorn", [2313] = "Munin", [2314] = "Odar", [2315] = "Zemurru",
        [2316] = "Kromede", [2317] = "Nai", [2318] = "Baba", [2319] = "Fafnir", [2320] = "Indnath",
        [2321] = "Agnita", [2322] = "Atiel", [2323] = "Tasin"
    };

    /// <summary>
    /// Ids missing from the table fall through to ServerMap.GetName.
    /// </summary>
    internal static string Name(int id) => Names.GetValueOrDefault(id) ?? ServerMap.GetName(id);

    /// <summary>Server code: ZEN is displayed as ZEM.</summary>
    internal static string Canonical(string code) => code == "ZEN" ? "ZEM" : code;

    /// <summary>
    /// Table names give their first three letters uppercased: 1301 Siel gives SIE and 2315 Zemurru
    /// gives ZEM. Every listed name has at least three letters, and only the fallback name goes
    /// through Canonical.
    /// </summary>
    internal static string Code(int id) =>
        Names.TryGetValue(id, out var name) ? name[..3].ToUpperInvariant() : Canonical(ServerMap.GetName(id));

}

/// <summary>
/// Size and Sha256 are carried as given; the record itself does not check them against a file.
/// </summary>
internal sealed record LiveRelease(string Version, long Size, string Sha256, string[] Notes)
{
    /// <summary>
    /// Version "1.2" gives "Obronex-Live-1.2.exe".
    /// </summary>
    public string Name => "Obronex-Live-" + Version + ".exe";
    /// <summary>
    /// The download address is the fixed downloads base joined with Name, so it changes whenever
    /// Version does.
    /// </summary>
    public Uri Download => new("https://obronex.example/downloads/" + Name);
}
