/*
 * Checks update manifests and downloaded files. Open accepts a manifest only if Signing.Open
 * returns one and its version, URL and hash are all non-blank. FileMatches compares a file's size
 * and SHA-256 with the manifest, and IsNewer compares version strings.
 */
using ClanPatch.Shared;
using System.IO;
using System.Security.Cryptography;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Client-side auto-update verification.
/// </summary>
public static class ManifestVerifier
{
    public static UpdateManifest? Open(string publicKeyPem, SignedEnvelope envelope)
    {
        var m = Signing.Open<UpdateManifest>(publicKeyPem, envelope);
        if (m is null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url) || string.IsNullOrWhiteSpace(m.Sha256))
            return null;
        return m;
    }

    public static bool FileMatches(string path, UpdateManifest manifest)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // A size of 0 or less skips the length test; a wrong length rejects the file before it
            // is hashed.
            if (manifest.Size > 0 && fs.Length != manifest.Size) return false;
            var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Hex case and surrounding whitespace in the manifest hash do not affect the match.
            return string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// If either side fails to parse the result is false, so a bad version is never treated as
    /// newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => TryParse(candidate, out var a) && TryParse(current, out var b) && a > b;

    public static bool TryParse(string s, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        // For example, "v1.4.2-beta" becomes "1.4.2" and parses as 1.4.2.0. Missing parts stay 0,
        // so "1.4" and "1.4.0" compare equal. More than four parts, an empty part or a negative
        // number fails.
        s = s.Trim().TrimStart('v', 'V');
        var cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) s = s[..cut];
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        Span<int> nums = stackalloc int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out nums[i]) || nums[i] < 0) return false;
        version = new Version(nums[0], nums[1], nums[2], nums[3]);
        return true;
    }
}
