/*
 * Stages a new build beside an install directory, then swaps the two so the change can be undone.
 * Prepare first checks that the executable has the expected name and lies in the directory
 * recorded in the current user's uninstall registry entry. It refuses drive roots, common user and
 * system folders, and folders that hold the radar data. It then rejects links in the tree, checks
 * that every file can be opened exclusively, and copies the payload and uninstaller files into a
 * staging folder. After Install, call Rollback or Complete; both act only while the moved flag is
 * set.
 */
using Obronex.Meter.Radar;
using System.IO;
namespace Obronex.Meter;

internal sealed class CleanUpdateFolder
{
  /// <summary>
  /// Staging and backup are siblings of target named with the nonce, e.g. target C:\Apps\M with
  /// nonce n gives C:\Apps\M-new-n and C:\Apps\M-previous-n.
  /// </summary>
  private readonly string target;
  private readonly string staging;
  private readonly string backup;
  /// <summary>
  /// True only between a successful swap and Rollback or Complete, so neither acts twice.
  /// </summary>
  private bool moved;
  private CleanUpdateFolder(string target, string nonce)
  {
    this.target = target;
    staging = target + "-new-" + nonce;
    backup = target + "-previous-" + nonce;
  }

  internal static string? RegisteredDirectory()
  {
    using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AionLive_is1");
    return key?.GetValue("InstallLocation") as string;
  }

  /// <summary>
  /// Compares full paths without trailing separators and ignoring case, so "C:\A\" matches "c:\a".
  /// </summary>
  private static bool Same(string a, string b) => Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// Throws IOException on any reparse point, checking every existing ancestor up to the drive and
  /// then every entry below root recursively; a root that does not exist passes after the ancestor
  /// check.
  /// </summary>
  internal static void SafeTree(string root)
  {
    var full = Path.GetFullPath(root);
    for (var info = new DirectoryInfo(full); info != null; info = info.Parent)
    {
      if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Le dossier contient un lien.");
    }
    if (!Directory.Exists(full)) return;
    foreach (var entry in Directory.EnumerateFileSystemEntries(full))
    {
      if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("Le dossier contient un lien.");
      if (Directory.Exists(entry)) SafeTree(entry);
    }
  }

  internal static CleanUpdateFolder? Prepare(string executable, string payload, string nonce, string? registered)
  {
    var root = Path.GetDirectoryName(Path.GetFullPath(executable))!;
    // Returns null, so no update is prepared, when no location is registered, the registered
    // location differs, or the executable name does not match.
    if (string.IsNullOrWhiteSpace(registered) || !Same(root, registered) || !Path.GetFileName(executable).Equals("AionLive.exe", StringComparison.OrdinalIgnoreCase)) return null;
    string[] protectedFolders = [Path.GetPathRoot(root)!, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Regions.Root, Path.GetDirectoryName(Regions.Root)!];
    // Also refuses a root that contains the radar data root, since the swap would move that data
    // away.
    if (protectedFolders.Where(p => p.Length > 0).Any(p => Same(root, p)) || Regions.Root.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Choisis un dossier réservé à AionLive.");
    // The nonce goes into sibling folder names, so it must be exactly 32 lowercase hex characters.
    if (!System.Text.RegularExpressions.Regex.IsMatch(nonce, "^[a-f0-9]{32}$")) throw new IOException("Identifiant de mise à jour invalide.");
    SafeTree(root);
    // Opening with FileShare.None throws if another process holds any file open, stopping the
    // update before anything is created or moved.
    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
    {
      using var lockCheck = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
    }
    var folder = new CleanUpdateFolder(root, nonce);
    // Leftover folders for the same nonce abort, so staging never mixes with an earlier attempt.
    if (Directory.Exists(folder.staging) || Directory.Exists(folder.backup)) throw new IOException("Une préparation de mise à jour existe déjà.");
    Directory.CreateDirectory(folder.staging);
    try
    {
      File.Copy(payload, Path.Combine(folder.staging, Path.GetFileName(executable)));
      // Top-level unins* files with .exe, .dat or .msg extensions are copied so the uninstaller
      // survives the swap.
      foreach (var uninstaller in Directory.EnumerateFiles(root, "unins*", SearchOption.TopDirectoryOnly))
      {
        var extension = Path.GetExtension(uninstaller);
        if (extension is ".exe" or ".dat" or ".msg") File.Copy(uninstaller, Path.Combine(folder.staging, Path.GetFileName(uninstaller)));
      }
      return folder;
    }
    catch
    {
      // Removes the partly filled staging folder and rethrows the original error.
      Directory.Delete(folder.staging, true);
      throw;
    }
  }

  internal void Install()
  {
    SafeTree(target);
    // Target moves aside first; if placing staging fails, the backup is moved back and the flag
    // cleared before rethrowing.
    Directory.Move(target, backup);
    moved = true;
    try { Directory.Move(staging, target); }
    catch { Directory.Move(backup, target); moved = false; throw; }
  }

  internal void Rollback()
  {
    if (!moved) return;
    SafeTree(target);
    SafeTree(backup);
    // Deletes whatever now occupies target so the backup can take its place.
    if (Directory.Exists(target)) Directory.Delete(target, true);
    Directory.Move(backup, target);
    moved = false;
  }

  internal void Complete()
  {
    if (!moved) return;
    SafeTree(backup);
    // Deleting the backup makes the new install permanent.
    Directory.Delete(backup, true);
    moved = false;
  }

  internal void CleanStaging()
  {
    // Nothing to do once Install has moved staging into place.
    if (!Directory.Exists(staging)) return;
    SafeTree(staging);
    Directory.Delete(staging, true);
  }
}
