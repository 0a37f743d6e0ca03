using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ALLELIN.Core.Update
{

/// <summary>
/// Parsing and AUTHENTICATION of the launcher update feed.
///
/// SECURITY SHAPES (do not weaken):
///  * The signature is verified FIRST, over the exact parsed bytes, with a public key
///    that ships inside this build (<see cref="UpdateKeys"/>). Nothing inside the
///    manifest (url, sha256, version) is trusted — or even parsed — before that.
///  * Unknown key id == untrusted, not "try anyway": the id picks WHICH trusted key to
///    verify against, it never overrides verification.
///  * Everything else is re-checked here so an attacker who could somehow get a
///    validly-signed but malicious document still cannot steer a download off
///    allelin.com, downgrade the launcher, or hand us an empty hash.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Set by UpdateManifest.Read to a normalized four-part Version.
    /// </summary>
    public Version            Version        { get; init; } = null!;

    /// <summary>
    /// The OLDEST launcher allowed to go on running. Below this the launcher blocks
    /// itself (VersionGate.Outdated) until it takes the given installer.
    /// This is the thing that retires old builds: bump allelin_version on the site
    /// and set allelin_version_min to it.
    /// </summary>
    public Version?           MinimumVersion { get; init; }
    public Uri                 Url            { get; init; } = null!;

    /// <summary>Lower-case hex of the installer's SHA-256.</summary>
    public string              Sha256         { get; init; } = "";
    public long                Size           { get; init; }
    public IReadOnlyDictionary<string,string> Notes { get; init; }
                                             = new Dictionary<string,string>();
    public DateTimeOffset      Published      { get; init; }
    public string              KeyId          { get; init; } = "";

    /// <summary>
    /// A null current version normalizes to null, and comparing null with a Version gives false, so
    /// this returns false.
    /// </summary>
    public bool IsRequiredFor(Version? current) =>
        MinimumVersion is not null && UpdatePolicy.Normalize(current) < MinimumVersion;

    /// <summary>Notes in the launcher's language, falling back to English.</summary>
    public string NotesFor(string lang)
    {
        // An empty or whitespace note in the requested language falls back to English.
        if (Notes.TryGetValue(lang ?? "", out var s) && !string.IsNullOrWhiteSpace(s)) return s;
        return Notes.TryGetValue("en", out var en) ? en : "";
    }
}

public sealed class ManifestResult
{
    public ManifestStatus Status { get; init; }
    public UpdateInfo?    Info   { get; init; }
    public bool Ok => Status == ManifestStatus.Ok;
    public static ManifestResult Fail(ManifestStatus s) => new() { Status = s };
}

public static class UpdateManifest
{
    /// <summary>Matches the "product" claim inside the signed payload; stops a signed
    /// manifest meant for some other ALLELIN download being replayed at the launcher.</summary>
    public const string Product = "allelin-launcher";

    // A launcher manifest is a few hundred bytes. Anything past this is not ours.
    public const int MaxManifestBytes = 64 * 1024;

    /// <summary>This ceiling exists only so a runaway "size" value in a manifest can
    /// never fill the disk.</summary>
    public const long MaxInstallerBytes = 400L * 1024 * 1024;

    /// <summary>Bound under the signature, so an envelope signed for a DIFFERENT use of
    /// the same key (or by anything else) is never accepted as a launcher manifest.
    /// This is the difference between "ALLELIN signed it" and "some, any, document signed
    /// it"; every artefact ALLELIN signs for the LAUNCHER carries this prefix.</summary>
    public static readonly byte[] Domain = System.Text.Encoding.UTF8.GetBytes(
        "ALLELIN-LAUNCHER-UPDATE-V1\n");

    /// <summary>What the signature is computed over: Domain ++ payload bytes.
    /// A signature made for a document of some OTHER type can never satisfy this, and
    /// the producer (scripts/Export-Site.ps1) must sign exactly this.</summary>
    public static byte[] SignedMessage(byte[] payload) =>
        Domain.Concat(payload).ToArray();

    /// <summary>Verifies an Ed25519 signature. Never throws: garbage in, false out.</summary>
    public static bool VerifySignature(byte[] publicKey, byte[] payload, byte[] signature)
    {
        // Ed25519 keys are exactly 32 bytes and signatures 64; other lengths are refused before
        // BouncyCastle sees them.
        if (publicKey == null || publicKey.Length != 32) return false;
        if (signature == null || signature.Length != 64) return false;
        if (payload == null) return false;
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            var m = SignedMessage(payload);
            v.BlockUpdate(m, 0, m.Length);
            return v.VerifySignature(signature);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Full read: format → signature → payload fields → policy → version ordering.
    /// </summary>
    public static ManifestResult Read(byte[]? envelope,
                                      IReadOnlyDictionary<string, byte[]> trustedKeys,
                                      Version? current)
    {
        if (envelope == null || envelope.Length == 0)   return ManifestResult.Fail(ManifestStatus.BadFormat);
        if (envelope.Length > MaxManifestBytes)          return ManifestResult.Fail(ManifestStatus.TooLarge);

        // ---- envelope + signature FIRST. Nothing inside the payload is read before
        // ---- this passes, so a forged document gets no chance to steer anything.
        string? keyId;
        byte[] payload;
        byte[] sig;
        try
        {
            using var doc = JsonDocument.Parse(envelope);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var fmt)
                || fmt.ValueKind != JsonValueKind.Number || fmt.GetInt32() != 1)
                return ManifestResult.Fail(ManifestStatus.BadFormat);

            keyId   = Str(root, "keyId");
            // A missing payload or signature becomes an empty array and fails the length checks in
            // VerifySignature.
            payload = Convert.FromBase64String(Str(root, "payload") ?? "");
            sig     = Convert.FromBase64String(Str(root, "signature") ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        { return ManifestResult.Fail(ManifestStatus.BadFormat); }

        // Unknown key id == untrusted. The id only selects WHICH trusted key to try;
        // it never lets some other key in. This is what makes a later key rotation
        // survivable without a forced manual reinstall.
        if (keyId == null || trustedKeys == null || !trustedKeys.TryGetValue(keyId, out var pub))
            return ManifestResult.Fail(ManifestStatus.UnknownKey);

        // The check is over Domain followed by the decoded payload bytes, not over the envelope
        // JSON.
        if (!VerifySignature(pub, payload, sig))
            return ManifestResult.Fail(ManifestStatus.BadSignature);

        // ---- now, and only now, the content ------------------------------------
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ManifestResult.Fail(ManifestStatus.BadFormat);

            // A correctly signed document for another product stops here, before any of its fields
            // are used.
            if (Str(root, "product") != Product) return ManifestResult.Fail(ManifestStatus.WrongProduct);

            var version = UpdatePolicy.ParseVersion(Str(root, "version"));
            if (version == null)                 return ManifestResult.Fail(ManifestStatus.BadVersion);

            // Optional: absent means "no minimum", present-and-unparsable is refused.
            Version? minVer = null;
            var minRaw = Str(root, "minimumVersion");
            // An empty minimumVersion string counts as absent, like a missing one.
            if (!String.IsNullOrEmpty(minRaw))
            {
                if ((minVer = UpdatePolicy.ParseVersion(minRaw)) == null)
                    return ManifestResult.Fail(ManifestStatus.BadVersion);
            }
            // A minimum above the advertised version would brick everyone the moment
            // it was signed; that is an authoring error, not something to enforce.
            if (minVer != null && minVer > version)
                return ManifestResult.Fail(ManifestStatus.BadVersion);

            // url/sha256/size come from the SIGNED payload, so a feed with the wrong
            // URL is simply not accepted.
            if (!Uri.TryCreate(Str(root, "url"), UriKind.Absolute, out var url)
                || !UpdatePolicy.IsAllowedUrl(url))
                return ManifestResult.Fail(ManifestStatus.BadUrl);

            var sha = Str(root, "sha256")?.ToLowerInvariant();
            // Lowercased first, so the Sha256 stored and compared later is always 64 lowercase hex
            // characters.
            if (sha == null || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                return ManifestResult.Fail(ManifestStatus.BadHash);

            // A size of zero, a negative size, a fraction, or a size over 400 MiB is refused; this
            // bounds every later disk write.
            if (!root.TryGetProperty("size", out var sz) || sz.ValueKind != JsonValueKind.Number
                || !sz.TryGetInt64(out var size) || size <= 0 || size > MaxInstallerBytes)
                return ManifestResult.Fail(ManifestStatus.BadSize);

            // Notes are advisory and bounded; a non-string value anywhere here is refused.
            var notes = new Dictionary<string, string>();
            if (root.TryGetProperty("notes", out var nt))
            {
                if (nt.ValueKind != JsonValueKind.Object) return ManifestResult.Fail(ManifestStatus.BadNotes);
                foreach (var p in nt.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.String)
                        return ManifestResult.Fail(ManifestStatus.BadNotes);
                    var s = p.Value.GetString()!;
                    // Each note is cut to 2000 characters; for a duplicate language key, the later
                    // value wins.
                    notes[p.Name] = s.Length > 2000 ? s.Substring(0, 2000) : s;
                }
            }

            // An unparsable or missing date leaves Published at its default value instead of
            // rejecting the manifest.
            DateTimeOffset.TryParse(Str(root, "published"), out var published);

            var info = new UpdateInfo
            {
                Version        = version,
                MinimumVersion = minVer,
                Url            = url,
                Sha256         = sha,
                Size           = size,
                Notes          = notes,
                Published      = published,
                KeyId          = keyId
            };

            // Signed notices older than the build already installed are pointless and
            // would otherwise let someone re-dispatch "you're out of date" to everyone.
            if (current != null && version <= UpdatePolicy.Normalize(current))
                return new ManifestResult { Status = ManifestStatus.NotNewer, Info = info };

            return new ManifestResult { Status = ManifestStatus.Ok, Info = info };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        { return ManifestResult.Fail(ManifestStatus.BadFormat); }
    }

    private static string? Str(JsonElement e, string name)
    {
        // A non-string value counts as missing, so a number in "version" fails as BadVersion and
        // does not throw.
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }
}

public enum ManifestStatus { Ok, BadFormat, TooLarge, UnknownKey, BadSignature, WrongProduct, BadVersion, BadUrl, BadHash, BadSize, BadNotes, NotNewer }
}
