/*
 * Stores one companion connection token per root folder in companion.dat, encrypted with Windows
 * DPAPI for the current user, and creates fresh pairing values. Tokens are checked against a fixed
 * format both before saving and after loading, so Load never returns a malformed token.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obronex.Meter;

internal static class CompanionCredentials
{
    internal static bool Valid(string? token) => token != null && System.Text.RegularExpressions.Regex.IsMatch(token, "^olm_[a-f0-9-]{73}$");
    private static string PathFor(string? root) => Path.Combine(root ?? Regions.Root, "companion.dat");

    internal static string? Load(string? root)
    {
        try
        {
            // A missing file, failed decryption such as another user's data, or denied access each
            // yield null.
            var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathFor(root)), null, DataProtectionScope.CurrentUser));
            return Valid(token) ? token : null;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { return null; }
    }

    internal static void Save(string? root, string token)
    {
        if (!Valid(token)) throw new InvalidDataException("Code de connexion invalide.");
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    internal static void Clear(string? root)
    {
        try { File.Delete(PathFor(root)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static (string Code, string Secret, string Challenge) Pair()
    {
        // Code and secret are each 64 lowercase hex characters from 32 random bytes. The challenge
        // is the SHA-256 hex of the secret's text, so the secret can be checked against it later.
        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        return (code, secret, challenge);
    }
}
