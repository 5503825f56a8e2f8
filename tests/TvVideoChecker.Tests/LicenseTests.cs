/*
 * These tests cover the Pro gate: unsigned, legacy-format and forged keys are refused, and a
 * stored legacy key does not unlock Pro. A key pair the test creates itself checks the signature
 * rules: the key must name the product, the signature must match its content, and it must be
 * checked with the signer's public key. Base32 encodes each signature in the same alphabet the key
 * text uses.
 */
using System.Security.Cryptography;
using System.Text;
using TvVideoCheckerWPF;
using Evnevia.Shared;

namespace TvVideoChecker.Tests;

/// <summary>The Pro gate. No key of the product is made here: the signature rules are checked with a
/// key pair that the test makes for itself.</summary>
public class LicenseTests : ClipTests
{
    [Theory]
    [InlineData("")]
    [InlineData("TVCK-AB12-CD34-0123ABCD-4567EF89")] // the legacy format, which this build doesn't take
    [InlineData("TVCK-GARBAGE-AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")] // signed shape, forged signature
    public void VerifyKeyRejectsKeysTheMakerDidNotSign(string key) => Assert.False(LicenseValidator.VerifyKey(key));

    [Fact]
    public void ProStaysLockedWithoutAValidStoredKey()
    {
        var path = Path.Combine(Dir, "license.dat");
        // The cache is cleared before each check so that each call reads what is in license.dat at
        // that moment.
        LicenseValidator.InvalidateCache();
        Assert.False(LicenseValidator.IsProUnlocked(path));

        // Storing a key in the legacy format still leaves Pro locked.
        SharedLicense.Store(path, "TVCK-AB12-CD34-0123ABCD-4567EF89");
        LicenseValidator.InvalidateCache();
        Assert.False(LicenseValidator.IsProUnlocked(path));
    }

    [Fact]
    public void SignatureAcceptsOnlyTheSignedKeyForItsProduct()
    {
        // Both keys are P-256. The signature is made with "maker", while "stranger" supplies a
        // public key that must not verify it.
        using var maker = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(maker.ExportSubjectPublicKeyInfo());
        // A key reads as its content, a dash, then the Base32 of a 64-byte P1363 signature (r and
        // s, 32 bytes each) over the content's ASCII bytes.
        string Sign(string content) => content + "-" + Base32(maker.SignData(Encoding.ASCII.GetBytes(content),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // Ten random bytes are 80 bits, which makes exactly 16 Base32 characters, with no partial
        // group left over.
        var key = Sign("TEST-" + Base32(RandomNumberGenerator.GetBytes(10)));

        Assert.True(LicenseSignature.LooksSigned(key));
        Assert.True(LicenseSignature.Verify(key, "TEST", publicKey));
        Assert.True(LicenseSignature.Verify(Sign("ALL-GEZDGNBV"), "TEST", publicKey)); // All-Access opens every app
        // Changing the first character after "TEST-" alters the signed content, so the original
        // signature no longer matches.
        Assert.False(LicenseSignature.Verify("TEST-" + (key[5] == 'A' ? 'B' : 'A') + key[6..], "TEST", publicKey));
        Assert.False(LicenseSignature.Verify(key, "OTHR", publicKey));
        Assert.False(LicenseSignature.Verify(key, "TEST", Convert.ToBase64String(stranger.ExportSubjectPublicKeyInfo())));
    }

    /// <summary>
    /// This Base32 packs bits into 5-bit symbols from the RFC 4648 alphabet and adds no padding.
    /// For example, the single byte 0xFF yields '7' from its top five bits (31). Its remaining
    /// three bits, shifted left by two, give 28, which is '4'.
    /// </summary>
    static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            // The & 31 mask reads only the low bits, so earlier bytes shifted past the top of the
            // int do not change the output.
            for (bits += 8; bits >= 5; bits -= 5) sb.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }
        // A final partial group is padded on the right with zero bits. A 64-byte signature, for
        // example, is 512 bits: 102 full symbols, plus a last one from the 2 leftover bits.
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
