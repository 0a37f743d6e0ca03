using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace ALLELIN.Core.Update
{

/// <summary>
/// Downloads an installer, resumes a broken transfer, and refuses to hand
/// the caller anything whose bytes do not hash to the signed value.
///
/// SECURITY shape:
///  * the client OWNS redirects: they are re-checked against
///    UpdatePolicy.IsAllowedUrl itself, never trusted from HttpClient;
///  * bytes are written to a separate partial file, so there is never a
///    window where unverified bytes sit at the final path;
///  * the final file is only moved into place after the size and then the
///    SHA-256 match, and a mismatch deletes everything.
/// </summary>
public sealed class UpdateDownloader : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="handler">
    /// Test seam: the updater is exercised against an in-process server, which a
    /// non-https, loopback address is NEVER allowed to do in production. Production
    /// always goes through <see cref="UpdatePolicy.IsAllowedUrl"/>.
    /// </param>
    public UpdateDownloader(HttpMessageHandler? handler = null)
    {
        // Redirects are followed by OUR code, each re-checked against IsAllowedUrl. The
        // handler must therefore never follow one on its own: every handler exposes the
        // switch, so the default is set for all of them, not just HttpClientHandler.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect      = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        // The fallback handler already has redirects off; these lines also switch them off on a
        // handler passed in, since SendAsync must see every 3xx itself to re-check its target.
        if (handler is HttpClientHandler ch)    ch.AllowAutoRedirect = false;
        if (handler is SocketsHttpHandler sh)   sh.AllowAutoRedirect = false;

        // Twenty minutes bounds the whole transfer of an installer of up to MaxInstallerBytes, not
        // each read.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ALLELIN-Launcher-Updater/1");
        VersionGate.Stamp(_http);
    }

    public void Dispose() => _http.Dispose();

    // ----------------------------------------------------------- fetching

    private async Task<HttpResponseMessage> SendAsync(Uri url, long rangeFrom, CancellationToken ct)
    {
        // Counts redirects for this request only; with MaxRedirects at 3, the fourth redirect
        // throws.
        var hop = 0;
        while (true)
        {
            // Runs on every hop, so a redirect to any URL outside the policy fails before a
            // request is sent to it.
            if (!UpdatePolicy.IsAllowedUrl(url))
                throw new UpdateException("host", "not an allowed update address: " + url.Host);

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Resuming from byte 1000 sends "Range: bytes=1000-"; zero means a plain full request.
            if (rangeFrom > 0) req.Headers.Range = new RangeHeaderValue(rangeFrom, null);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            // Only the headers are read here, so the body is streamed and size-checked by the
            // caller rather than buffered whole.
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                  .ConfigureAwait(false);

            if (resp.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found
                                or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
                                or HttpStatusCode.PermanentRedirect)
            {
                var loc = resp.Headers.Location;
                resp.Dispose();
                // The post-increment compares the old count: hops 0, 1 and 2 are followed, the
                // fourth redirect is refused.
                if (loc == null || hop++ >= UpdatePolicy.MaxRedirects)
                    throw new UpdateException("redirect", "too many or empty redirects");
                // A relative Location such as "/x" is resolved against the URL that issued it.
                url = loc.IsAbsoluteUri ? loc : new Uri(url, loc);
                continue;
            }
            return resp;
        }
    }

    /// <summary>Downloads the signed manifest bytes. Null means "no such manifest"
    /// (404) so the caller can say "you are up to date" rather than "feed broken".</summary>
    public async Task<byte[]?> FetchManifestAsync(Uri url, CancellationToken ct)
    {
        using var resp = await SendAsync(url, 0, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode)
            throw new UpdateException("http", "manifest HTTP " + (int)resp.StatusCode);
        // A declared length over the cap fails early; the loop below still counts bytes, because
        // the header may be absent or wrong.
        if (resp.Content.Headers.ContentLength is > UpdateManifest.MaxManifestBytes)
            throw new UpdateException("size", "manifest too large");

        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, n);
            if (ms.Length > UpdateManifest.MaxManifestBytes)
                throw new UpdateException("size", "manifest too large");
        }
        return ms.ToArray();
    }

    /// <summary>Where the verified installer ends up. Derived from the version, never
    /// from the URL, which is only an address.</summary>
    public static string FinalName(UpdateInfo info) =>
        "ALLELIN-Launcher-Setup-" + UpdatePolicy.Short(info.Version) + ".exe";

    /// <summary>
    /// Downloads (or resumes) the installer, verifies size and SHA-256, and returns
    /// the path of the verified file. Throws UpdateException (code surfaced as the
    /// user-visible message key suffix) on any failure; the partial file is kept
    /// for resume unless the hash proves it wrong.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, string dir,
                                            CancellationToken ct,
                                            IProgress<long>? progress = null)
    {
        Directory.CreateDirectory(dir);
        var finalPath = Path.Combine(dir, FinalName(info));
        var partPath  = finalPath + ".partial";

        // Our own staged files only; never a user file, and only this product's names.
        foreach (var f in Directory.GetFiles(dir, "ALLELIN-Launcher-Setup-*"))
        {
            // Keeps this version's final and partial files so the download can resume or be
            // reused, and deletes staged installers of other versions.
            if (!string.Equals(f, finalPath, StringComparison.OrdinalIgnoreCase)
             && !string.Equals(f, partPath,  StringComparison.OrdinalIgnoreCase))
                TryDelete(f);
        }

        if (File.Exists(finalPath))
        {
            // A file at the final path is returned only if its size and hash still match;
            // otherwise it is deleted and downloaded again.
            if (HashMatches(finalPath, info)) return finalPath;
            TryDelete(finalPath);
        }

        var have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A partial file longer than the signed size cannot be a prefix of the installer, so it is
        // discarded.
        if (have > info.Size) { TryDelete(partPath); have = 0; }

        if (have < info.Size)
        {
            using var resp = await SendAsync(info.Url, have, ct).ConfigureAwait(false);

            FileMode mode;
            // Appending is allowed only when the server answers 206 to a resume request.
            if (resp.StatusCode == HttpStatusCode.PartialContent && have > 0)
            {
                // The response must start exactly at our offset; appending from any other point
                // would corrupt the file silently.
                if (resp.Content.Headers.ContentRange?.From != have)
                    throw new UpdateException("range", "server resumed at the wrong offset");
                mode = FileMode.Append;
            }
            else if (resp.StatusCode == HttpStatusCode.OK)
            {
                // A 200 means the server sent the whole file, so the partial file is overwritten
                // from byte zero.
                have = 0; mode = FileMode.Create;
            }
            else
                throw new UpdateException("http", "installer HTTP " + (int)resp.StatusCode);

            // Never stream more than the manifest promises.
            var remaining = info.Size - have;
            // With 1000 of 5000 bytes held, the server must declare exactly 4000 if it declares a
            // length at all.
            if (resp.Content.Headers.ContentLength is long len && len != remaining)
                throw new UpdateException("size", "server size does not match the manifest");

            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var fs  = new FileStream(partPath, mode, FileAccess.Write,
                                                 FileShare.None, 64 * 1024, useAsync: true);

            var buf  = new byte[64 * 1024];
            int read;
            while ((read = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                // This check runs before the write, so the partial file never grows past the
                // signed size.
                if (have + read > info.Size)
                    throw new UpdateException("size", "more data than the manifest says");
                await fs.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                have += read;
                progress?.Report(have);
            }

            // A short transfer is not a finished download.
            if (have != info.Size)
                throw new UpdateException("incomplete", $"transfer ended at {have} of {info.Size} bytes");
        }

        // The hash is checked even when no bytes were fetched, because a partial file already at
        // full size may come from an earlier run.
        if (!HashMatches(partPath, info))
        {
            TryDelete(partPath);
            throw new UpdateException("hash", "installer does not match the signed SHA-256");
        }

        // Only now does it wear its final name.
        File.Move(partPath, finalPath, overwrite: true);
        return finalPath;
    }

    // ----------------------------------------------------------- hashing

    public static bool HashMatches(string path, UpdateInfo info)
    {
        try
        {
            // Any I/O or access failure counts as a mismatch, so the callers delete the file or
            // download it again.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return HashMatches(fs, info);
        }
        catch (IOException)              { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static bool HashMatches(FileStream fs, UpdateInfo info)
    {
        // A length check is cheap and rejects wrong files before hashing the whole stream.
        if (fs.Length != info.Size) return false;
        fs.Position = 0;
        var h = SHA256.HashData(fs);
        // The manifest reader lowercases the signed hash, so lowercasing this one lets the
        // comparison ignore case on both sides.
        var hex = Convert.ToHexString(h).ToLowerInvariant();
        // Constant-time compare: the value is already public via the manifest, but
        // this is also the "tampered?" check, so it uses the right idiom anyway.
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(hex),
            System.Text.Encoding.ASCII.GetBytes(info.Sha256 ?? ""));
    }

    private static void TryDelete(string f)
    {
        try { File.Delete(f); }
        catch (Exception ex) { Log.Warn("update: cannot delete " + Path.GetFileName(f) + ": " + ex.Message); }
    }
}
}
