/*
 * Builds an update dialog showing the installed and offered versions plus release notes. The
 * caller moves it through its states by calling Downloading, Progress, Waiting, Ready and Error. A
 * close is blocked while Installing is true; any other close cancels Cancellation.
 * VerifiedGameTermination ties a window handle to a game process by process id, executable name,
 * main window and start time. Stop checks all of these again just before killing the process and
 * returns false on any mismatch.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Obronex.Meter;

internal sealed class UpdateWindow : Window
{
    private readonly TextBlock status = OverlayUi.Label("");
    private readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, Margin = new Thickness(0, 12, 0, 12), Visibility = Visibility.Collapsed };
    private readonly Button update;
    private readonly Button later;
    /// <summary>
    /// Cancelled by every close that Installing does not block, so the caller's download can
    /// observe the dismissal.
    /// </summary>
    internal readonly CancellationTokenSource Cancellation = new();
    /// <summary>
    /// Set by the caller. While it is true, the Closing handler cancels every close attempt,
    /// including the later button's.
    /// </summary>
    internal bool Installing;

    internal UpdateWindow(LiveRelease? release, string? message = null)
    {
        Title = "AionLive · Mise à jour"; Icon = UiAssets.Brand; Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = OverlayUi.Color("#0B1220"); Foreground = Brushes.AliceBlue;
        SourceInitialized += (_, _) => WindowAppearance.Apply(this);
        var content = new StackPanel { Margin = new Thickness(22), Background = Background }; Content = content;
        content.Children.Add(new TextBlock { Text = release is null ? "Mises à jour AionLive" : "Une nouvelle version est disponible", FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        content.Children.Add(OverlayUi.Label($"Ta version : {LiveUpdate.InstalledVersion}{(release is null ? "" : $"  →  {release.Version}")}"));
        if (release is not null)
        {
            // An empty notes array is replaced by a single default line, so the card is never
            // empty.
            var notes = new StackPanel(); foreach (var note in release.Notes.Length > 0 ? release.Notes : ["La dernière version d’AionLive est prête à être téléchargée."]) notes.Children.Add(OverlayUi.Label("• " + note));
            content.Children.Add(OverlayUi.Card(notes));
            content.Children.Add(OverlayUi.Label("Tes réglages et ton historique seront conservés. L’application redémarrera après vérification du téléchargement."));
        }
        status.Text = message ?? "";
        content.Children.Add(status); content.Children.Add(progress);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // Close goes through the Closing handler. After Downloading relabels this button
        // "Annuler", pressing it cancels the token.
        later = OverlayUi.Action(release is null ? "Fermer" : "Plus tard", () => Close(), false); buttons.Children.Add(later);
        // The button is created even without a release so that OnUpdate, Downloading and Error can
        // use it, but it is shown only when a release exists. Its own click does nothing until
        // OnUpdate attaches the real action.
        update = OverlayUi.Action("Mettre à jour", () => { }, true); if (release is not null) buttons.Children.Add(update);
        content.Children.Add(buttons);
        Closing += (_, e) => { if (Installing) e.Cancel = true; else Cancellation.Cancel(); };
    }

    /// <summary>
    /// Each call adds another handler, so registering twice runs the action twice per click.
    /// </summary>
    internal void OnUpdate(Func<Task> action) => update.Click += async (_, _) => await action();
    internal void Downloading() { update.IsEnabled = false; later.Content = "Annuler"; progress.Visibility = Visibility.Visible; status.Text = "Téléchargement de la nouvelle version…"; }
    /// <summary>
    /// Expects a 0 to 100 value. The "0" format rounds, so 42.6 shows "43 %".
    /// </summary>
    internal void Progress(double value) { progress.Value = value; status.Text = $"Téléchargement · {value:0} %"; }
    internal void Waiting() => status.Text = "Téléchargement vérifié. Finis ton combat : la mise à jour attend une pause dans les échanges.";
    internal void Ready() => status.Text = "Redémarrage d’AionLive…";
    /// <summary>
    /// Restores the pre-download buttons and hides the bar, so the user can retry.
    /// </summary>
    internal void Error(string message) { status.Text = message; update.IsEnabled = true; later.Content = "Plus tard"; progress.Visibility = Visibility.Collapsed; }
}

/// <summary>
/// Record equality compares id, start ticks, path and window together.
/// </summary>
internal sealed record VerifiedGameProcess(int Id, long Started, string Path, IntPtr Window);

internal static class VerifiedGameTermination
{
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
    internal static bool AllowedName(string name) => name.Equals("AION2.exe", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("AION2-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("AION2_Win64_Shipping.exe", StringComparison.OrdinalIgnoreCase);

    internal static VerifiedGameProcess? Read(IntPtr window)
    {
        try
        {
            GetWindowThreadProcessId(window, out var pid);
            // A zero pid means the handle gives no process, and the meter's own process is
            // excluded.
            if (pid == 0 || pid == Environment.ProcessId) return null;
            using var process = Process.GetProcessById((int)pid);
            // Reading MainModule can throw for processes whose modules cannot be opened, and that
            // case yields null.
            string path; try { path = process.MainModule?.FileName ?? ""; } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
            // The handle must be the process's main window, not just any window it owns.
            if (!AllowedName(Path.GetFileName(path)) || process.MainWindowHandle != window) return null;
            return new(process.Id, process.StartTime.ToUniversalTime().Ticks, path, window);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) { return null; }
    }

    internal static bool Same(VerifiedGameProcess expected, VerifiedGameProcess? current) => current is not null && expected == current;

    internal static bool Stop(VerifiedGameProcess expected)
    {
        // Starts from a fresh Read of the same window and requires it to equal the stored record.
        if (!Same(expected, Read(expected.Window))) return false;
        using var process = Process.GetProcessById(expected.Id);
        // Opens the process by id again and checks the start time and the path, ignoring case,
        // right before the kill.
        if (process.StartTime.ToUniversalTime().Ticks != expected.Started ||
            !string.Equals(process.MainModule?.FileName, expected.Path, StringComparison.OrdinalIgnoreCase)) return false;
        // Kill(false) ends only this process, not its child processes.
        process.Kill(false);
        return true;
    }
}
