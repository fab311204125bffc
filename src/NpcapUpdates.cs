/*
 * Reads the installed Npcap version from the registry and compares it with a fixed recommended
 * version to decide whether an update is offered. It also builds a settings panel that shows this
 * status, with a recheck button and a download link, and the registry is read again on every
 * recheck.
 */
namespace Obronex.Meter;

using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Controls;

internal static class NpcapUpdates
{
    internal const string Recommended = "1.90";

    internal const string DownloadUrl =
        "https://npcap.com/dist/npcap-1.90.exe";

    /// <summary>
    /// The value must start with a dotted number of two to four parts, followed by whitespace, the
    /// end, or a character that is neither digit nor dot. So "1.79 beta" gives 1.79, while "v1.79"
    /// and "1.79.1.2.3" give null.
    /// </summary>
    internal static Version? ParseVersion(string? value)
    {
        Match match = Regex.Match(value ?? "",
            @"^\s*(\d+\.\d+(?:\.\d+){0,2})(?=\s|$|[^\d.])",
            RegexOptions.CultureInvariant);
        return match.Success && Version.TryParse(match.Groups[1].Value, out Version? version)
            ? version : null;
    }

    /// <summary>
    /// An offer needs a parsed version older than Recommended, a mode and source other than the
    /// excluded values, and no earlier offer of this same Recommended version.
    /// </summary>
    internal static bool ShouldOffer(Version? installed, string? mode,
        string? source, string? offered) =>
        installed is not null && installed < new Version(Recommended) &&
        mode != "GeForce NOW" && source != "GFN" && offered != Recommended;

    internal static Version? InstalledVersion()
    {
        // The 64-bit view is tried before the 32-bit one; within a view the three keys are tried
        // in order, and the first parsable version wins.
        foreach (RegistryView view in new[]
            {
                RegistryView.Registry64, RegistryView.Registry32
            })
        {
            try
            {
                using RegistryKey machine = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, view);
                foreach (string name in new[]
                    {
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NpcapInst",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Npcap",
                        @"SOFTWARE\Npcap"
                    })
                {
                    using RegistryKey? key = machine.OpenSubKey(name, writable: false);
                    // DisplayVersion is used when it is a string and Version otherwise; a
                    // non-string value parses to nothing, so the next key is tried.
                    object? raw = key?.GetValue("DisplayVersion") as string
                        ?? key?.GetValue("Version");
                    if (ParseVersion(raw as string) is Version version)
                        return version;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException
                or UnauthorizedAccessException or System.IO.IOException or PlatformNotSupportedException)
            { }
        }
        return null;
    }

    /// <summary>
    /// When no version could be read, the separate present flag chooses between the text for
    /// "detected, version not given" and "not detected".
    /// </summary>
    internal static string Status(Version? version, bool present) => version is not null
        ? version < new Version(Recommended)
            ? $"Npcap {version} installé · mise à jour {Recommended} disponible"
            : $"Npcap {version} installé · à jour"
        : present ? "Npcap détecté · version non renseignée" : "Npcap non détecté";

    internal static StackPanel Settings(Action<string> open)
    {
        StackPanel panel = new();
        TextBlock status = OverlayUi.Label("");
        panel.Children.Add(status);
        // Refresh runs once when the panel is built and again on each click of the check button.
        void Refresh() =>
            status.Text = Status(InstalledVersion(), MainWindow.NpcapInstalled());
        Refresh();
        panel.Children.Add(OverlayUi.Action("Vérifier la version de Npcap", Refresh));
        // The URL is passed to the caller's open delegate rather than opened here.
        panel.Children.Add(OverlayUi.Action("Télécharger Npcap 1.90 ↗",
            () => open(DownloadUrl)));
        panel.Children.Add(OverlayUi.Label(
            "Téléchargement officiel. Ferme AionLive avant de lancer l’installateur Npcap, " +
            "de préférence après ta session de jeu. Un redémarrage de Windows peut être demandé. " +
            "AionLive ne modifie pas le pilote automatiquement."));
        return panel;
    }
}
