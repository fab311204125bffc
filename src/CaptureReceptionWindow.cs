using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>
/// Decides when to remind the player that the local capture receives nothing from the game:
/// after a while of listening without any game data, until data arrives or the reminder is
/// dismissed.
/// </summary>
internal sealed class CaptureReceptionReminder
{
    internal static readonly TimeSpan Delay = TimeSpan.FromSeconds(30);
    private DateTimeOffset? listeningSince;
    private bool dismissed;
    internal bool Received { get; private set; }

    /// <summary>
    /// True while the reminder should show. Any game data ends it for good; a pause in listening
    /// starts the wait again.
    /// </summary>
    internal bool Observe(bool listening, LiveGameData? data, DateTimeOffset now)
    {
        if (data is not null) Received = true;
        if (!listening) listeningSince = null;
        else listeningSince ??= now;
        return !Received && !dismissed && listeningSince is { } since && now - since >= Delay;
    }

    internal void Dismiss() => dismissed = true;
}

/// <summary>The reminder popup shown while the local capture waits for the game's data.</summary>
internal sealed class CaptureReceptionWindow : Window
{
    private readonly TextBlock state = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.AliceBlue, Margin = new Thickness(0, 6, 0, 0) };

    internal CaptureReceptionWindow(MeterPreferences preferences)
    {
        Title = "AionLive · Réception";
        Icon = UiAssets.Brand;
        Width = 340; SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var heading = new TextBlock { Text = "Aucune donnée reçue du jeu", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        var body = new StackPanel();
        body.Children.Add(heading);
        body.Children.Add(state);
        body.Children.Add(OverlayUi.Label("Vérifie que AION 2 tourne sur ce PC et que Npcap est installé (Paramètres → Capture), puis reconnecte ton personnage."));
        var close = OverlayUi.Action("Fermer", Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(close);
        OverlayWidget.Drag(this, heading, () => false, null);
        Content = new Border { Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), Background = LiveGlass.Surface() };
        LiveGlass.Configure(this, true);
        Apply(preferences);
    }

    /// <summary>Follows the overlay's appearance (AppearanceChanged).</summary>
    internal void Apply(MeterPreferences preferences)
    {
        Topmost = preferences.AlwaysOnTop;
        LiveGlass.SetOpacity(this, preferences.Opacity);
    }

    internal void Update(LiveGameData? data) => state.Text = data is null
        ? $"La capture locale écoute depuis plus de {CaptureReceptionReminder.Delay.TotalSeconds:0} s sans recevoir les données du personnage."
        : "Les données du jeu arrivent.";
}
