using System.Security.Cryptography;
using System.Text;

namespace Evnevia.Shared;

/// <summary>
/// Signed licence keys: <c>PRODUCT-PAYLOAD-SIGNATURE</c>, where PRODUCT names the app (or ALL for the
/// All-Access offer), PAYLOAD is the licence's Base32 content and SIGNATURE is the Base32 ECDSA P-256 /
/// SHA-256 signature (IEEE P1363, 64 bytes) over "PRODUCT-PAYLOAD". Base32 survives the upper-casing that
/// key normalisation applies.
/// </summary>
static class LicenseSignature
{
    const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    const int SignatureBytes = 64;

    /// <summary>Whether the key has the signed shape, as opposed to the legacy five-group format.</summary>
    internal static bool LooksSigned(string key) => Parse(key) is not null;

    /// <summary>True only when the key is for <paramref name="productCode"/> (or ALL) and its signature
    /// checks against the SubjectPublicKeyInfo given. A malformed key gives false, never an exception.</summary>
    internal static bool Verify(string key, string productCode, string publicKeyBase64)
    {
        try
        {
            if (Parse(key) is not var (product, content, signature)) return false;
            if (product != productCode && product != "ALL") return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(Encoding.ASCII.GetBytes(content), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }

    /// <summary>The product, the signed content ("PRODUCT-PAYLOAD") and the signature; null when the key
    /// doesn't have the signed shape.</summary>
    static (string Product, string Content, byte[] Signature)? Parse(string key)
    {
        var parts = key.Split('-');
        if (parts.Length != 3 || parts[0].Length == 0 || !IsBase32(parts[1])) return null;
        return FromBase32(parts[2]) is { Length: SignatureBytes } signature ? (parts[0], parts[0] + "-" + parts[1], signature) : null;
    }

    static bool IsBase32(string s) => s.Length > 0 && s.All(c => Base32Alphabet.Contains(c));

    /// <summary>Unpadded RFC 4648 Base32; null when the text isn't Base32.</summary>
    static byte[]? FromBase32(string s)
    {
        if (!IsBase32(s)) return null;
        var bytes = new List<byte>(s.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in s)
        {
            buffer = (buffer << 5) | Base32Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return bytes.ToArray();
    }
}
