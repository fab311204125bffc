namespace Obronex.Meter;

/// <summary>
/// The Obronex companion site: BaseAddress is its AION 2 section, below which the character and
/// roster pages hang; the site's API sits at the root of the same host.
/// </summary>
internal sealed record CompanionSite(Uri BaseAddress)
{
    /// <summary>"Global" is the only region (any other throws), so it adds nothing to the address.</summary>
    internal string WebUrl(string region)
    {
        Regions.Normalize(region);
        return BaseAddress.ToString();
    }
}

public static partial class Regions
{
    /// <summary>
    /// The companion site of a region, as SiteCharacterView opens it; the "/character" and
    /// "/roster" pages hang below it.
    /// </summary>
    internal static CompanionSite WebUrl(string region)
    {
        Normalize(region);
        return new(new Uri("https://companion.example/aion-2"));
    }
}
