namespace Obronex.Meter;

/// <summary>The level guide of one class and game version: its steps, in the order they are taken.</summary>
public sealed class LevelGuideData
{
    public string Class { get; set; } = "";
    public string Version { get; set; } = "";
    public List<LevelGuideStep> Steps { get; set; } = [];
}

/// <summary>One point spent on the "skills" or "daevanion" track, open from Level on.</summary>
public sealed class LevelGuideStep
{
    public string Id { get; set; } = "";
    public string Track { get; set; } = "skills";
    public int Level { get; set; }
    public int Cost { get; set; }
}

/// <summary>A class's saved level guide progress, kept while another class is current.</summary>
public sealed record ClassGuideProgress(string Version, int Level, List<string> Completed, Dictionary<string, int?> Points);
