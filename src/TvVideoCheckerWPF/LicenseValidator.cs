/*
 * Decides whether the pro license at a path is unlocked, caching one result until InvalidateCache
 * is called. Keys are normalized, then either verified as signed keys against an embedded public
 * key or, when legacy keys are allowed, checked by HMAC-SHA256 over their first three
 * dash-separated parts.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TvVideoCheckerWPF;

static class LicenseValidator
{
    static readonly byte[] _enc = System.Array.Empty<byte>();

    static string Secret
    {
        get
        {
            var o=new byte[_enc.Length];
            // Each stored byte is XORed with 0x5A and the result is read as UTF-8.
            for(int i=0;i<o.Length;i++)o[i]=(byte)(_enc[i]^0x5A);
            return Encoding.UTF8.GetString(o);
        }
    }

    internal static readonly bool AcceptLegacyHmacKeys=false;
    static readonly bool DevBuild=false;

    static bool _cacheValid;
    static bool _cachedResult;

    internal static void InvalidateCache() => _cacheValid = false;

    internal static bool IsProUnlocked(string licensePath)
    {
        // Once a result is cached, later calls return it even for a different path, until
        // InvalidateCache runs.
        if (_cacheValid) return _cachedResult;
        try
        {
            // The shared checker receives VerifyKey as its key test, and any exception is cached
            // as locked.
            _cachedResult = Evnevia.Shared.SharedLicense.IsUnlocked(licensePath, VerifyKey, null);
        }
        catch { _cachedResult = false; }
        _cacheValid = true;
        return _cachedResult;
    }

    internal static string Normalize(string key)
    {
        // Strips all whitespace and upper-cases, so " tvck-ab cd " becomes "TVCK-ABCD".
        return new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }

    internal static bool VerifyKey(string key)
    {
        try
        {
            key = Normalize(key);
            if (Evnevia.Shared.LicenseSignature.LooksSigned(key))
            {
                return Evnevia.Shared.LicenseSignature.Verify(key, "TVCK",
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyoCNSM1bR15DSeogMUJrJoRQ6JihryJ5zs7jaEdvvNGe6T9+SVtJlKHzhpp5ji7dhcsmt2MN10sfQVrfpCF6FQ==");
            }
            // Unsigned keys are rejected unless legacy HMAC keys or a dev build are enabled.
            if (!AcceptLegacyHmacKeys && !DevBuild) return false;
            if (_enc.Length == 0 && !DevBuild) return false;
            var parts = key.Split('-');
            // The expected shape is prefix-4-4-8-8, for example TVCK-AB12-CD34-0123ABCD-4567EF89.
            if (parts.Length != 5) return false;
            if (parts[0] != "TVCK" && parts[0] != "ALL") return false;
            if (parts[1].Length != 4 || parts[2].Length != 4) return false;
            if (parts[3].Length != 8 || parts[4].Length != 8) return false;
            var payload = $"{parts[0]}-{parts[1]}-{parts[2]}";
            var sigHex = parts[3] + parts[4];

            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
            // The first 8 hash bytes become 16 upper-case hex characters, matching parts 3 and 4
            // joined, which Normalize already upper-cased.
            var sig = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(payload)), 0, 8);
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(sigHex));
        }
        catch { return false; }
    }
}
