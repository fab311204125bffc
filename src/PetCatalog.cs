namespace Obronex.Meter;

/// <summary>CombatData/pet-catalog.json: the pets of the collection.</summary>
internal sealed class PetCatalog
{
    public CollectionPet[] Items { get; set; } = [];
}

/// <summary>
/// Id is the game's pet id (1000 to 99999); Family is feral, nature, intellect, special or trans;
/// RequiredSouls is the soul count of the first level; Sources names where its souls drop.
/// </summary>
internal sealed record CollectionPet(string Id, string Name, string Family, int? RequiredSouls, string[] Sources);

/// <summary>Progress of one pet, saved in the preferences.</summary>
public sealed class PetProgress
{
    public bool Owned { get; set; }
    public int Level { get; set; }
    public int? Souls { get; set; }
    public bool Favorite { get; set; }
    public bool Estimated { get; set; }
    public int? SessionSouls { get; set; }
    /// <summary>A pet is done once owned at level 3, the last one ("Niveau 3/3 · terminé").</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Completed => Owned && Level >= 3;
}
