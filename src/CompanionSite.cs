namespace Obronex.Meter;

/// <summary>The Obronex companion site pages that the meter opens in the browser.</summary>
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
