using System.Windows;
using System.Windows.Controls;

namespace Obronex.Meter;

/// <summary>
/// The Discord server and channel a report is shared to, as chosen on the Obronex site for the
/// connected account.
/// </summary>
internal sealed class DiscordDestinationPicker
{
    internal sealed record ChannelChoice(string Id, string Name);
    sealed record ServerChoice(string Id, string Name, ChannelChoice[] Channels);

    readonly MainWindow owner;
    readonly ComboBox servers = new() { DisplayMemberPath = "Name", MinWidth = 220, Margin = new(0, 3, 0, 6) };
    readonly ComboBox channels = new() { DisplayMemberPath = "Name", MinWidth = 220, Margin = new(0, 3, 0, 6) };
    readonly TextBlock note = OverlayUi.Label("Connecte ton compte Obronex pour choisir un salon.");
    readonly StackPanel view = new();

    internal DiscordDestinationPicker(MainWindow owner)
    {
        this.owner = owner;
        OverlayUi.Input(servers);
        OverlayUi.Input(channels);
        view.Children.Add(OverlayUi.Label("Serveur Discord"));
        view.Children.Add(servers);
        view.Children.Add(OverlayUi.Label("Salon"));
        view.Children.Add(channels);
        view.Children.Add(note);
        servers.SelectionChanged += (_, _) =>
        {
            channels.ItemsSource = (servers.SelectedItem as ServerChoice)?.Channels;
            channels.SelectedIndex = channels.Items.Count > 0 ? 0 : -1;
        };
    }

    internal FrameworkElement View => view;
    internal ChannelChoice? Channel => channels.SelectedItem as ChannelChoice;
    internal string? ServerId => (servers.SelectedItem as ServerChoice)?.Id;

    /// <summary>
    /// Reads the account's destination again; a failure leaves the list empty with the reason.
    /// </summary>
    internal async Task Load()
    {
        note.Text = "Lecture du salon Discord…";
        try
        {
            using var reply = await owner.CompanionRequest("destination");
            var root = reply.RootElement;
            ServerChoice[] found = root.TryGetProperty("serverId", out var server) && root.TryGetProperty("channelId", out var channel)
                ? [new(server.GetString() ?? "", root.TryGetProperty("serverName", out var name) ? name.GetString() ?? "" : "",
                    [new(channel.GetString() ?? "", "#" + (root.TryGetProperty("channelName", out var label) ? label.GetString() : ""))])]
                : [];
            servers.ItemsSource = found;
            servers.SelectedIndex = found.Length > 0 ? 0 : -1;
            note.Text = found.Length > 0 ? "Le salon se change sur le site Obronex." : "Aucun salon choisi · choisis-le sur le site Obronex.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            servers.ItemsSource = null;
            note.Text = ex.Message;
        }
    }
}
