/*
 * Keeps one JSON draft for each guild and user pair in a file under Regions.Root, reads it back as
 * a detached JsonElement, and deletes it on request. All three operations derive the path the same
 * way and do nothing when either name is empty. I/O failures are reported through return values
 * instead of being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obronex.Meter;

internal static class GuildRosterDrafts
{
    /// <summary>
    /// The name is the hex SHA-256 of guild, newline, user, so names with any characters give a
    /// valid file name, and the separator keeps pairs such as ab/c and a/bc apart.
    /// </summary>
    private static string? FileName(string guild, string user) => guild.Length == 0 || user.Length == 0 ? null :
        Path.Combine(Regions.Root, "GuildRosterDrafts", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guild + "\n" + user))) + ".json");
    internal static bool Save(string guild, string user, object data)
    {
        string? path = FileName(guild, user); if (path is null) return false;
        // Drafts over 100,000 UTF-8 bytes are refused without touching the stored file.
        try { string json = JsonSerializer.Serialize(data); if (Encoding.UTF8.GetByteCount(json) > 100_000) return false;
            // Writing a temp file and then moving it over the target means a failed write leaves
            // the previous draft intact.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); string tmp = path + ".tmp"; File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// The stored draft, or an undefined element when there is none or it cannot be read.
    /// </summary>
    internal static JsonElement Load(string guild, string user)
    {
        string? path = FileName(guild, user); if (path is null) return default;
        // Clone is needed because disposing the document would invalidate its RootElement.
        try { using var document = JsonDocument.Parse(File.ReadAllText(path)); return document.RootElement.Clone(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return default; }
    }
    internal static void Clear(string guild, string user) { string? path = FileName(guild, user); if (path is null) return;
        // Failures are ignored; File.Delete doesn't throw for a missing file.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
}
