using System.Text.RegularExpressions;

namespace ALLELIN.Core.Account;

/// <summary>
/// A launcher sign-in. The token is the bearer credential for the whole
/// account API and is stored DPAPI-encrypted at rest.
/// </summary>
public sealed class AccountSession
{
    public string Token { get; set; } = "";
    public string Username { get; set; } = "";
    public DateTime ExpiresAt { get; set; } // UTC
    public string? Avatar { get; set; }
    public string? DiscordId { get; set; }

    /// <summary>
    /// ExpiresAt is converted to UTC first, so a Local-kind value compares correctly. A session
    /// counts as expired at the exact expiry instant.
    /// </summary>
    public bool IsExpired(DateTime utcNow) => ExpiresAt.ToUniversalTime() <= utcNow;

    // Numeric id + 32-hex hash are all Discord serves; the fetch URL is
    // BUILT from identity fields.
    private static readonly Regex IdRx = new(@"^\d{15,25}$");
    /// <summary>
    /// The optional a_ prefix is allowed. The hex must be lower-case, so an upper-case hash gives
    /// no URL.
    /// </summary>
    private static readonly Regex HashRx = new(@"^(a_)?[0-9a-f]{32}$");

    /// <summary>First text element of the user name, upper-cased, or "?".</summary>
    public string Initial
    {
        get
        {
            var s = (Username ?? "").Trim();
            if (s.Length == 0) return "?";
            var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
            // A text element can be more than one char, such as a surrogate pair or a letter with
            // a combining mark, so it is not cut in half.
            return e.MoveNext() ? ((string)e.Current).ToUpperInvariant() : "?";
        }
    }

    /// <summary>Discord avatar URL, or null (initial-letter disc) when the identity fields aren't clean.</summary>
    public string? AvatarUrl(int px = 128)
    {
        // Both identity fields must match their strict patterns, because they are spliced straight
        // into the URL. Anything else falls back to the initial-letter disc.
        if (DiscordId is null || Avatar is null || !IdRx.IsMatch(DiscordId) || !HashRx.IsMatch(Avatar)) return null;
        // The size is snapped to one of two values: 64 or below becomes 64, and anything larger
        // becomes 128.
        return $"https://cdn.discordapp.com/avatars/{DiscordId}/{Avatar}.png?size={(px <= 64 ? 64 : 128)}";
    }

    /// <summary>True for tokens we issue, so the store never saves e.g. an error body.</summary>
    public static bool LooksLikeToken(string? t) => t is not null && TokenRx.IsMatch(t);
    private static readonly Regex TokenRx = new(@"^kzl_[A-Za-z0-9_-]{20,200}$");
}

/// <summary>The PKCE material + poll parameters of one sign-in attempt.</summary>
public sealed class LoginAttempt
{
    public required string Nonce { get; init; }
    public required string Verifier { get; init; }
    public required Uri AuthorizeUrl { get; init; }
    public required string UserCode { get; init; }
    public required TimeSpan Interval { get; init; }
    public required DateTime ExpiresUtc { get; init; }
}
