using System.Diagnostics;

namespace Obronex.Meter;

/// <summary>Opens a web page in the user's default browser.</summary>
internal static class BrowserLauncher
{
    /// <summary>
    /// Only http and https addresses are handed to the shell, so a link can never start a local
    /// program; callers show the exception's message.
    /// </summary>
    internal static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new ArgumentException("Adresse web invalide : " + url);
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
