namespace ALLELIN.Core.Update
{

/// <summary>
/// Public keys a launcher will accept as signing its updates, by key id.
///
/// This is the whole point of the signature: whatever sits on allelin.com/updates/
/// (a compromised host, a poisoned mirror, DNS pointed at us) cannot manufacture
/// an installer this launcher will run, because it does not hold a private key we
/// shipped to.
///
/// HOW TO CHANGE THE KEY — read this before touching it, a bad rotation locks every
/// installed launcher out of its own updates and the only fix is a manual download.
///
/// The launcher already on people's machines only trusts the keys in ITS build. So
/// to rotate: first publish a build that accepts BOTH the old and the new key id;
/// let it propagate; only then start signing with the new key; then retire the old
/// build's key in a later release. Never swap the only key and re-sign in one step.
/// </summary>
public static class UpdateKeys
{
    /// <summary>
    /// Key id -> raw 32-byte Ed25519 public key.
    ///
    /// Generated once with openssl; the private half lives OUTSIDE every repository
    /// and is used only by scripts/Export-Site.ps1. Rotation: generate a new pair,
    /// add the new public key here WITH A NEW ID, keep the old one until every
    /// installed launcher has taken an update that knows about it, then remove it.
    /// Reusing an id with different bytes is forbidden: it makes a replaced build's
    /// signatures look valid.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, byte[]> Trusted =
        new Dictionary<string, byte[]>
        {
            ["allelin-update-2026-12"] = Convert.FromBase64String(
                "+iuUFxoYy26cM2v7zxvqSyjEgtXMCt69f4LArWsc0i4=")
        };
}
}
