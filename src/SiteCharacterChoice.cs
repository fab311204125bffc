namespace Obronex.Meter;

/// <summary>
/// A character of the Obronex account as the characters list gives it; Updated is in Unix
/// milliseconds.
/// </summary>
internal sealed record SiteCharacterChoice
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string ClassLabel { get; init; } = "";
    public string Server { get; init; } = "";
    public bool Active { get; init; }
    public long Updated { get; init; }

    /// <summary>
    /// The account's characters that can be the one played: same name, ignoring case, and same
    /// class. A character recorded on the live server wins; without one, characters recorded with
    /// no server still match by name and class. With the live server unknown, the server cannot
    /// tell them apart, so every name and class match is returned.
    /// </summary>
    internal static SiteCharacterChoice[] LiveMatches(IReadOnlyList<SiteCharacterChoice> choices, LiveCharacterIdentity identity, string liveServerName)
    {
        var named = choices.Where(c => PublicCharacterReader.SameName(c.Name ?? "", identity.Character)
            && LiveIdentityResolver.ClassLabel(c.ClassLabel) == identity.ClassId).ToArray();
        if (liveServerName.Length == 0) return named;
        var exact = named.Where(c => string.Equals(c.Server?.Trim(), liveServerName, StringComparison.OrdinalIgnoreCase)).ToArray();
        return exact.Length > 0 ? exact : named.Where(c => string.IsNullOrWhiteSpace(c.Server)).ToArray();
    }
}
