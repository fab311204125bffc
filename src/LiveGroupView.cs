using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace Obronex.Meter;

internal sealed class LiveGroupView : StackPanel
{
    private string key = "";

    internal void Update(LiveGroup? group, string source, bool paused)
    {
        // The key folds source, pause state and the serialized group into one string, so an
        // identical snapshot skips rebuilding the children and keeps layout stable.
        var next = source + paused + JsonSerializer.Serialize(group);
        if (next == key) return;
        key = next;
        Children.Clear();
        Children.Add(OverlayUi.Label(paused ? "Capture en pause · dernière composition reçue"
            : source != "LOCAL" ? "Le groupe nécessite la capture locale d’AION 2."
            : group is { Members.Length: > 0 } ? $"{group.Members.Length} membre(s) · composition reçue du jeu"
            : "En attente d’une composition de groupe. Rejoins un groupe ou reconnecte le personnage."));
        if (source != "LOCAL" || group is null) return;
        foreach (var member in group.Members)
        {
            var box = new StackPanel();
            // Member names are protected so the display translator never rewrites a player's name.
            box.Children.Add(LiveLocalization.Keep(new TextBlock { Text = member.Name, FontWeight = FontWeights.SemiBold }));
            box.Children.Add(OverlayUi.Label((member.Class.Length > 0 ? member.Class : "Classe en attente") + (member.Level > 0 ? $" · niv. {member.Level}" : "")));
            box.Children.Add(OverlayUi.Label("Puissance : " + (member.Power?.ToString("N0") ?? "inconnue") + " · Équipement : " + (member.Gear?.ToString("N0") ?? "inconnu")));
            Children.Add(OverlayUi.Card(box));
        }
        // 253402300799999 ms is the last millisecond FromUnixTimeMilliseconds accepts; larger
        // values would throw, so only a positive, in-range stamp is shown.
        if (group.ObservedAt > 0 && group.ObservedAt < 253402300799999)
            Children.Add(OverlayUi.Label("Composition reçue à " + DateTimeOffset.FromUnixTimeMilliseconds(group.ObservedAt).ToLocalTime().ToString("HH:mm:ss") + " · disponibilité et état prêt non décodés."));
    }
}
