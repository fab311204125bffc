/*
 * Shows the account's guild in a home panel: a title, a member table and an event list, with
 * buttons to reload or open the site. The base view calls Read on load and on every reload. Read
 * awaits the injected fetch, stops if the load was superseded, then fills the three controls from
 * the JSON. ResetAccount clears them and starts a fresh load.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

internal sealed class HomeGuildView : HomeSiteView
{
    /// <summary>
    /// One table row of preformatted text; the grid columns bind to these property names.
    /// </summary>
    internal record Member(string Name, string Class, string Level, string Role, string Dkp);

    private readonly Func<CancellationToken, Task<JsonDocument>> fetch;
    private readonly DataGrid members;
    private readonly TextBlock title;
    private readonly ListBox events;

    internal HomeGuildView(Func<CancellationToken, Task<JsonDocument>> fetch, Action open)
    {
        // A width of 0 makes the member column fill whatever the four fixed columns (320 px)
        // leave.
        members = HomeSiteTable.Create(
            ("Membre", "Name", 0), ("Classe", "Class", 100), ("Niveau", "Level", 65), ("Rôle", "Role", 90), ("DKP", "Dkp", 65));
        title = new()
        {
            Foreground = OverlayUi.Color("#FFFFFF"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        events = new()
        {
            Background = OverlayUi.Color("#1B2334"),
            Foreground = OverlayUi.Color("#F3F7FF"),
            BorderThickness = new(0)
        };
        this.fetch = fetch;
        Actions.Children.Add(OverlayUi.Action("↻ Actualiser", () => _ = Reload(), false));
        Actions.Children.Add(OverlayUi.Action("Gérer sur le site ↗", open, false));
        // This grid sits in the base view's star row; members get two thirds of its height and
        // events one third.
        var layout = new Grid();
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = new GridLength(2, GridUnitType.Star) });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(title);
        Grid.SetRow(members, 1);
        layout.Children.Add(members);
        var label = OverlayUi.Label("ÉVÉNEMENTS DE LA GUILDE");
        Grid.SetRow(label, 2);
        layout.Children.Add(label);
        Grid.SetRow(events, 3);
        layout.Children.Add(events);
        Grid.SetRow(layout, 2);
        Children.Add(layout);
    }

    internal void ResetAccount()
    {
        // Bumps the base revision, so an in-flight Read sees current() as false and leaves the
        // cleared controls alone.
        Dispose();
        members.ItemsSource = null;
        events.ItemsSource = null;
        title.Text = "";
        Status.Text = "Compte modifié · rechargement de la guilde.";
        _ = Reload();
    }

    protected override async Task Read(CancellationToken token, Func<bool> current)
    {
        using var document = await fetch(token);
        // Nothing below awaits, so this single check keeps a superseded response off the controls.
        if (!current()) return;
        var root = document.RootElement;
        // GetProperty throws if guild is absent; Reload catches that and shows the message in
        // Status.
        var guild = root.GetProperty("guild");
        if (guild.ValueKind == JsonValueKind.Null)
        {
            title.Text = "Aucune guilde liée à ton compte Obronex";
            members.ItemsSource = null;
            events.ItemsSource = null;
            Status.Text = "Rejoins ou crée ta guilde sur le site pour la retrouver ici.";
            return;
        }
        title.Text = Text(guild, "name") + " · " + Text(guild, "server");
        // ToArray reads the elements before the using disposes the document. isMe matches only the
        // number 1 or the string "1".
        members.ItemsSource = root.GetProperty("members").EnumerateArray().Select(m => new Member(
            Text(m, "name") + (Text(m, "isMe") == "1" ? " · vous" : ""), Text(m, "class"), Text(m, "level"),
            Text(m, "role"), Number(m, "dkp"))).ToArray();
        var items = root.GetProperty("events").EnumerateArray().Select(e => {
            var raw = Text(e, "date");
            // Parsing uses the current culture and the result is shown in local time; anything
            // unparsable, including the dash for a missing date, is shown unchanged.
            var date = DateTimeOffset.TryParse(raw, out var value) ? value.ToLocalTime().ToString("dd/MM HH:mm") : raw;
            return date + " · " + Text(e, "name") + " · " + Text(e, "status");
        }).ToArray();
        events.ItemsSource = items.Length == 0 ? ["Aucun événement enregistré sur Obronex."] : items;
        Status.Text = Text(guild, "description");
    }
}
