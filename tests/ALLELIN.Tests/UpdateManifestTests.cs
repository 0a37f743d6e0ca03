using System.Text;
using System.Text.Json;
using ALLELIN.Core.Update;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ALLELIN.Tests;

public class UpdateManifestTests
{
    static (Dictionary<string, byte[]> keys, Ed25519PrivateKeyParameters priv) NewKey()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var pub = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        return (new() { ["test-key"] = pub }, (Ed25519PrivateKeyParameters)pair.Private);
    }

    static byte[] Envelope(Ed25519PrivateKeyParameters priv, string payloadJson, bool breakSignature = false)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var signer = new Ed25519Signer();
        signer.Init(true, priv);
        var msg = UpdateManifest.SignedMessage(payload);
        signer.BlockUpdate(msg, 0, msg.Length);
        var sig = signer.GenerateSignature();
        if (breakSignature) sig[5] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, keyId = "test-key",
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(sig)
        });
    }

    const string Payload = """
        {"product":"allelin-launcher","version":"0.3.0","url":"https://dl.allelin.com/ALLELIN-Setup.exe",
         "sha256":"AB00000000000000000000000000000000000000000000000000000000000001","size":1234}
        """;

    [Fact]
    public void SignedManifestIsReadAndABrokenSignatureIsRefused()
    {
        var (keys, priv) = NewKey();
        var ok = UpdateManifest.Read(Envelope(priv, Payload), keys, new Version(0, 2));
        Assert.Equal(ManifestStatus.Ok, ok.Status);
        Assert.Equal(new Version(0, 3, 0, 0), ok.Info!.Version);
        Assert.Equal("ab" + new string('0', 61) + "1", ok.Info.Sha256);

        var bad = UpdateManifest.Read(Envelope(priv, Payload, breakSignature: true), keys, new Version(0, 2));
        Assert.Equal(ManifestStatus.BadSignature, bad.Status);
        Assert.Null(bad.Info);
    }
}
