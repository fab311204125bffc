namespace Obronex.Meter;

/// <summary>One fight of the history lists: its session id and the label shown for it.</summary>
internal sealed record HistoryChoice(Guid Id, string Label);
