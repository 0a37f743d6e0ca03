/*
 * Tests UpdateManifest.Read against envelopes signed with BouncyCastle's Ed25519. NewKey makes a
 * fresh key pair and maps its public key under the id test-key. Envelope signs
 * UpdateManifest.SignedMessage of the payload bytes and wraps the base64 payload and signature in
 * a format-1 JSON object under that id. The policy test edits one field of the baseline payload at
 * a time and re-signs it, so each refusal comes from a rule rather than from the signature;
 * UpdateTests reuses both helpers.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALLELIN.Core.Update;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ALLELIN.Tests;

public class UpdateManifestTests
{
    /// <summary>
    /// A new SecureRandom seeds each pair, so every test works with its own key.
    /// </summary>
    internal static (Dictionary<string, byte[]> keys, Ed25519PrivateKeyParameters priv) NewKey()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var pub = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        return (new() { ["test-key"] = pub }, (Ed25519PrivateKeyParameters)pair.Private);
    }

    internal static byte[] Envelope(Ed25519PrivateKeyParameters priv, string payloadJson, bool breakSignature = false)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var signer = new Ed25519Signer();
        signer.Init(true, priv);
        // The signature covers SignedMessage(payload) rather than the raw payload bytes, which is
        // what Read must verify for the Ok case to pass.
        var msg = UpdateManifest.SignedMessage(payload);
        signer.BlockUpdate(msg, 0, msg.Length);
        var sig = signer.GenerateSignature();
        // Flipping one bit of the signature leaves the payload intact, so only verification can
        // fail.
        if (breakSignature) sig[5] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, keyId = "test-key",
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(sig)
        });
    }

    /// <summary>
    /// Baseline payload: version 0.3.0, an upper-case 64-digit hex hash and size 1234, each valid
    /// under the policy.
    /// </summary>
    const string Payload = """
        {"product":"allelin-launcher","version":"0.3.0","url":"https://dl.allelin.com/ALLELIN-Setup.exe",
         "sha256":"AB00000000000000000000000000000000000000000000000000000000000001","size":1234}
        """;

    [Fact]
    public void SignedManifestIsReadAndABrokenSignatureIsRefused()
    {
        var (keys, priv) = NewKey();
        // The current version 0.2 is older than 0.3.0, so the manifest is offered.
        var ok = UpdateManifest.Read(Envelope(priv, Payload), keys, new Version(0, 2));
        Assert.Equal(ManifestStatus.Ok, ok.Status);
        // 0.3.0 is expected back with four components, 0.3.0.0.
        Assert.Equal(new Version(0, 3, 0, 0), ok.Info!.Version);
        // The hash is stored in lower case.
        Assert.Equal("ab" + new string('0', 61) + "1", ok.Info.Sha256);

        var bad = UpdateManifest.Read(Envelope(priv, Payload, breakSignature: true), keys, new Version(0, 2));
        Assert.Equal(ManifestStatus.BadSignature, bad.Status);
        Assert.Null(bad.Info);
    }

    [Fact]
    public void PolicyRefusesSignedManifestsThatBreakARule()
    {
        var (keys, priv) = NewKey();
        // Sets one key of the baseline payload, re-signs it with the valid key and reads it
        // against the given current version.
        ManifestResult Read(string key, JsonNode? value, string cur = "0.2")
        {
            var n = JsonNode.Parse(Payload)!;
            n[key] = value;
            return UpdateManifest.Read(Envelope(priv, n.ToJsonString()), keys, Version.Parse(cur));
        }

        // The same public key under another id gives UnknownKey, since lookup is by the envelope's
        // keyId; a null current version is accepted.
        Assert.Equal(ManifestStatus.UnknownKey, UpdateManifest.Read(Envelope(priv, Payload), new Dictionary<string, byte[]> { ["other"] = keys["test-key"] }, null).Status);
        // An input one byte over MaxManifestBytes is refused as TooLarge even though its bytes are
        // not JSON.
        Assert.Equal(ManifestStatus.TooLarge, UpdateManifest.Read(new byte[UpdateManifest.MaxManifestBytes + 1], keys, null).Status);
        Assert.Equal(ManifestStatus.WrongProduct, Read("product", "allelin-game").Status);
        Assert.Equal(ManifestStatus.BadVersion, Read("version", "0.3-beta").Status);
        // A minimum above the offered version 0.3.0 is refused, as is one that does not parse.
        Assert.Equal(ManifestStatus.BadVersion, Read("minimumVersion", "0.3.1").Status);
        Assert.Equal(ManifestStatus.BadVersion, Read("minimumVersion", "x").Status);
        var min = Read("minimumVersion", "0.3").Info!;
        // With minimum 0.3, 0.2.9 must update and 0.3 need not.
        Assert.True(min.IsRequiredFor(new Version(0, 2, 9)));
        Assert.False(min.IsRequiredFor(new Version(0, 3)));
        // A non-default port and a relative URL are both refused.
        Assert.Equal(ManifestStatus.BadUrl, Read("url", "https://dl.allelin.com:8443/a.exe").Status);
        Assert.Equal(ManifestStatus.BadUrl, Read("url", "/a.exe").Status);
        // 63 digits is one short, and g is not a hex digit.
        Assert.Equal(ManifestStatus.BadHash, Read("sha256", new string('a', 63)).Status);
        Assert.Equal(ManifestStatus.BadHash, Read("sha256", new string('g', 64)).Status);
        // Size must be a positive number no larger than MaxInstallerBytes; the string 1234 is
        // refused though its value is fine.
        Assert.Equal(ManifestStatus.BadSize, Read("size", 0).Status);
        Assert.Equal(ManifestStatus.BadSize, Read("size", UpdateManifest.MaxInstallerBytes + 1).Status);
        Assert.Equal(ManifestStatus.BadSize, Read("size", "1234").Status);
        // Each notes value must be a string.
        Assert.Equal(ManifestStatus.BadNotes, Read("notes", new JsonObject { ["en"] = 1 }).Status);
        Assert.Equal(ManifestStatus.NotNewer, Read("version", "0.3", "0.3.0.0").Status);
        Assert.Equal(ManifestStatus.Ok, Read("version", "0.3.0.1", "0.3").Status);
    }
}
