using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace ALLELIN.Core.Install;

/// <summary>Pulls install/distribution files (pool blobs the local source could not supply) over HTTP
/// into a newly created destination, hashing them as they stream in.</summary>
public sealed class HttpFileDownloader : IFileDownloader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly string _base;

    /// <summary>
    /// A null base URL becomes empty, which makes pool-name URLs unavailable rather than malformed.
    /// </summary>
    public HttpFileDownloader(string baseUrl) => _base = (baseUrl ?? "").Trim().TrimEnd('/');

    public string? UrlFor(ManifestFile f)
    {
        // Original game files are never downloaded: a missing local original is a player-install
        // prompt, not network work.
        if (f is null || f.PlayerInstallOnly) return null;
        // An explicit Url wins; otherwise the escaped pool name is appended to the base.
        var raw = !string.IsNullOrWhiteSpace(f.Url) ? f.Url!.Trim()
            : _base.Length > 0 ? _base + "/" + Uri.EscapeDataString(f.PoolName) : null;
        // Only absolute http or https URLs are returned; anything else yields null.
        return raw is not null && Uri.TryCreate(raw, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u.AbsoluteUri : null;
    }

    public string Download(ManifestFile f, string dstNew, Action<long>? bytes, CancellationToken ct)
    {
        if (f.PlayerInstallOnly)
            throw new InvalidOperationException("original game files are never downloaded: " + f.Path);
        var url = UrlFor(f) ?? throw new InvalidOperationException("no download url for " + f.Path);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Headers first: an error status never becomes a file. Only a confirmed response is
        // streamed, and FileHasher.WriteNew hashes everything it writes.
        using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        using var input = resp.Content.ReadAsStream(ct);
        return FileHasher.WriteNew(input, dstNew, f.Size, bytes, ct);
    }
}

public interface IFileDownloader
{
    string? UrlFor(ManifestFile f);
    string Download(ManifestFile f, string dstNew, Action<long>? bytes, CancellationToken ct);
}
