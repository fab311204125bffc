namespace Obronex.Meter;

/// <summary>
/// One quest of the quest data file, read case-insensitively. OrderedSteps gives the indexes of
/// Steps in the order they are done, which is the order of the file.
/// </summary>
public sealed class QuestDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string[] Aliases { get; set; } = [];
    public string[] ObjectiveAliases { get; set; } = [];
    public List<QuestStep> Steps { get; set; } = [];
    public int? RecommendedLevel { get; set; }
    public bool AllowWithoutLevel { get; set; }
    public int? RouteIndex { get; set; }
    public IEnumerable<int> OrderedSteps => Enumerable.Range(0, Steps.Count);
}
