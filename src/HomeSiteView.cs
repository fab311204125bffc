/*
 * Base class for home panels that load remote data. It lays out an action bar, a status line and a
 * content row, and runs a cancellable load when loaded or when asked to reload. Subclasses supply
 * Read and must touch the UI only while its current() check holds.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

internal abstract class HomeSiteView : Grid, IDisposable
{
    /// <summary>
    /// pending belongs to the latest load; revision counts cancellations, so a load can tell it was
    /// superseded.
    /// </summary>
    private CancellationTokenSource? pending;
    private int revision;
    protected readonly WrapPanel Actions = new() { Orientation = Orientation.Horizontal };
    protected readonly TextBlock Status = new()
    {
        Foreground = OverlayUi.Color("#E6EEFF"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 8, 0, 4)
    };

    protected HomeSiteView()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Children.Add(Actions);
        Grid.SetRow(Status, 1);
        Children.Add(Status);
        Loaded += (_, _) => _ = Reload();
        Unloaded += (_, _) => Cancel();
    }

    protected async Task Reload()
    {
        Cancel();
        if (!IsLoaded) return;
        pending = new();
        var source = pending;
        var generation = revision;
        Status.Text = "Chargement depuis Obronex…";
        try { await Read(source.Token, () => !source.IsCancellationRequested && generation == revision && IsLoaded); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Errors from stale loads are dropped so they cannot overwrite a newer load's status.
            if (!source.IsCancellationRequested && generation == revision && IsLoaded) Status.Text = "Données indisponibles : " + exception.Message;
        }
    }

    protected abstract Task Read(CancellationToken token, Func<bool> current);

    private void Cancel()
    {
        revision++;
        pending?.Cancel();
        pending?.Dispose();
        pending = null;
    }

    public virtual void Dispose() => Cancel();

    protected static string Text(JsonElement item, string key)
    {
        // A missing or null key gives the dash; other values use JsonElement.ToString, so strings
        // come back unquoted.
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return "—";
        return value.ToString();
    }

    protected static string Number(JsonElement item, string key)
    {
        // Only JSON numbers are formatted, rounded with current-culture grouping (1234.6 gives
        // 1,235 under an English culture); anything else gives the dash.
        return item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number.ToString("N0")
            : "—";
    }
}
