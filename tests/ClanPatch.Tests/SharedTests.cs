/*
 * The shared library's rules: canonical HMAC signing, ECDSA envelopes and the pass's access rule.
 */
using System.Security.Cryptography;
using ClanPatch.Shared;

namespace ClanPatch.Tests;

public class SharedTests
{
    [Fact]
    public void SigSignsCanonicalJsonWhateverThePropertyOrder()
    {
        // The properties are declared in b, a order here and in a, b order on the next line, so
        // matching hex shows that Sign sorts keys before hashing.
        var hex = Sig.Sign(new { b = 1, a = "x" }, "secret");
        Assert.Equal(hex, Sig.Sign(new Dictionary<string, object> { ["a"] = "x", ["b"] = 1 }, "secret"));
        // The expected value is the HMAC-SHA256 of the sorted, whitespace-free UTF-8 JSON under
        // key "secret", in lowercase hex. This pins Sign to that exact byte form.
        var expected = Convert.ToHexString(HMACSHA256.HashData("secret"u8, """{"a":"x","b":1}"""u8)).ToLowerInvariant();
        Assert.Equal(expected, hex);
    }

    [Fact]
    public void OpenGivesTheSealedValueBackAndNullForAChangedPayloadAnotherKeyOrBadBase64()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var manifest = new UpdateManifest("1.2.0", "/u.zip", "ab", 3, false, "", 5);
        var env = Signing.Seal(key, manifest);

        Assert.Equal(manifest, Signing.Open<UpdateManifest>(pem, env));
        // Editing the version inside the payload text leaves the old signature in place, so
        // verification fails and Open returns null instead of throwing.
        Assert.Null(Signing.Open<UpdateManifest>(pem, env with { Payload = env.Payload.Replace("1.2.0", "1.3.0") }));
        Assert.Null(Signing.Open<UpdateManifest>(other.ExportSubjectPublicKeyInfoPem(), env));
        // A signature that is not valid base64 also makes Open return null rather than throw.
        Assert.Null(Signing.Open<UpdateManifest>(pem, env with { Signature = "not base64!" }));
    }

    [Fact]
    public void PassIsAllowedOnlyForAllowedAccessBeforeItsExpiry()
    {
        // Expiry 1000 is exclusive: time 999 passes and 1000 fails.
        var pass = new Pass("a", "d", Pass.Allowed, "", "", 0, 1000, []);
        Assert.True(pass.IsAllowed(999));
        Assert.False(pass.IsAllowed(1000));
        // Access is compared with the Pass.Allowed constant, and the plain word "Allowed" does not
        // match it.
        Assert.False((pass with { Access = "Allowed" }).IsAllowed(999));
        Assert.False((pass with { Access = Pass.Blocked }).IsAllowed(999));
    }
}
