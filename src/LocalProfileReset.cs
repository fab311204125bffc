using System.IO;

namespace Obronex.Meter;

/// <summary>"Réinitialiser AionLive": deletes the local profile folder, once the app has exited.</summary>
internal static class LocalProfileReset
{
    /// <summary>
    /// Only a folder that is allowedRoot itself or lies inside it is deleted, and never a drive
    /// root; a missing folder is already reset. A file still in use throws and stops the reset.
    /// </summary>
    internal static void Delete(string root, string allowedRoot)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var allowed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(allowedRoot));
        if (!folder.Equals(allowed, StringComparison.OrdinalIgnoreCase)
            && !folder.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Dossier de profil inattendu : " + folder);
        if (Path.GetPathRoot(folder) is { } drive && Path.TrimEndingDirectorySeparator(drive).Equals(folder, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Un lecteur entier ne peut pas être réinitialisé.");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
