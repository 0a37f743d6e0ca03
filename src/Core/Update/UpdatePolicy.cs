namespace ALLELIN.Core.Update
{

/// <summary>
/// URL policy for downloaded updates: public HTTPS only, on the default port,
/// without user info, and only on the hosts ALLELIN owns.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>The one feed the launcher asks about on its own.</summary>
    public static readonly Uri FeedUrl = new("https://allelin.com/updates/launcher/latest.json");

    public const int MaxRedirects = 3;

    /// <summary>Explicit allow-list of update hosts.</summary>
    public static readonly string[] AllowedHosts =
        { "allelin.com", "www.allelin.com", "dl.allelin.com" };

    public static readonly TimeSpan CheckEvery    = TimeSpan.FromHours(6);
    public static readonly TimeSpan FirstCheckAfter = TimeSpan.FromSeconds(20);

    public static bool IsAllowedUrl(Uri u)
    {
        if (u == null || !u.IsAbsoluteUri)                  return false;
        if (u.Scheme != Uri.UriSchemeHttps)                 return false;  // no http, file, data, ftp
        if (!u.IsDefaultPort)                               return false;  // no odd-port smuggling
        if (!string.IsNullOrEmpty(u.UserInfo))              return false;  // no host@spoofing
        // Comparing IdnHost with a trailing dot removed and in lower case means "ALLELIN.com."
        // matches, and a Unicode form of a host is compared by its punycode.
        return AllowedHosts.Contains(u.IdnHost.TrimEnd('.').ToLowerInvariant());
    }

    /// <summary>
    /// Version as stamped in the manifest ("0.2", "0.2.3", "0.2.0.0").
    /// Returns null for anything that is not a plain dotted-numeric version —
    /// callers must treat null as "unreadable", never as "older".
    /// </summary>
    public static Version? ParseVersion(string s)
    {
        if (String.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Version.TryParse tolerates signs and whitespace inside the parts,
        // so gate the character set first.
        if (s.Any(c => !Char.IsAsciiDigit(c) && c != '.')) return null;
        // Version.TryParse needs at least two parts, so "2" becomes "2.0".
        if (!Version.TryParse(s.Contains('.') ? s : s + ".0", out var v)) return null;

        return Normalize(v);
    }

    public static Version? Normalize(Version? v) =>
        v == null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Human version for messages and caption: "0.2.3" here means patch three,
    /// where Version.ToString() would print "0.2.3.0". A fourth part is shown only
    /// when it is set.
    /// </summary>
    public static string Short(Version? v) =>
        v == null ? "" : v.Revision > 0 ? v.ToString(4) : v.ToString(3);
}
}
