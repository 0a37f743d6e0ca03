using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ALLELIN.Core;
using ALLELIN.Core.Update;

namespace ALLELIN.Tests;

[Collection("Static")]
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Feed is the manifest path and Setup the installer path; the Site answers both through Routes
    /// keyed by path.
    /// </summary>
    const string Feed = "/updates/launcher/latest.json", Setup = "/setup.exe";
    readonly string _dir = Directory.CreateTempSubdirectory("allelin-upd-").FullName;
    readonly Site _site = new();
    /// <summary>
    /// Each test serves its own 100,000 random bytes.
    /// </summary>
    readonly byte[] _data = RandomNumberGenerator.GetBytes(100_000);
    readonly (Dictionary<string, byte[]> keys, Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters priv) _k = UpdateManifestTests.NewKey();

    public void Dispose() { _site.Dispose(); Directory.Delete(_dir, true); }

    string Work => Path.Combine(_dir, "updates");

    /// <summary>
    /// Builds a signed manifest for the given version that points at Setup on the download host and
    /// records the hash of _data in upper-case hex together with its size.
    /// </summary>
    byte[] Manifest(string version) => UpdateManifestTests.Envelope(_k.priv, JsonSerializer.Serialize(new
    {
        product = "allelin-launcher", version, url = "https://dl.allelin.com" + Setup,
        sha256 = Convert.ToHexString(SHA256.HashData(_data)), size = _data.Length
    }));

    /// <summary>
    /// Builds an UpdateInfo directly for the downloader tests, skipping the manifest.
    /// </summary>
    UpdateInfo Info() => new()
    {
        Version = new Version(0, 3, 0, 0), Url = new Uri("https://dl.allelin.com" + Setup),
        Sha256 = GameBox.Sha(_data), Size = _data.Length
    };

    /// <summary>
    /// The service runs as installed version 0.2 with this site's downloader, the work folder, the
    /// starter and the key map; the game-running callback defaults to false and the failed-version
    /// store to an in-memory one.
    /// </summary>
    UpdateService Service(Starter st, Func<bool>? game = null, IFailedVersionStore? failed = null) =>
        new(new UpdateDownloader(_site.Handler), new Version(0, 2), Work, game ?? (() => false), () => false,
            failed ?? new MemoryFailedVersionStore(), st, _k.keys);

    [Fact]
    public async Task ServiceChecksDownloadsVerifiesAndStartsTheInstaller()
    {
        _site.Routes[Feed] = Body(Manifest("0.3.0"));
        _site.Routes[Setup] = Body(_data);
        var st = new Starter { Answer = true };
        var svc = Service(st);

        // True means an installer was downloaded, verified and is ready.
        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));
        Assert.Equal((ManifestStatus.Ok, new Version(0, 3, 0, 0)), (svc.LastStatus, svc.Ready!.Version));
        Assert.Equal(_data, File.ReadAllBytes(svc.ReadyPath!));
        // The manifest has no minimumVersion, so the update is optional.
        Assert.False(svc.IsRequired);
        Assert.Equal(InstallStart.Started, svc.StartInstall("de"));
        // The installer is started from ReadyPath with /S, /UPDATE and the requested language.
        Assert.Equal((svc.ReadyPath, "/S /UPDATE /LANG=de"), st.Last);
    }

    [Fact]
    public async Task CheckHonoursLedgerDropsOnEmptyFeedAndKeepsOfferOnFailure()
    {
        // A version rolled back before is not offered again; a newer one is.
        var failed = new MemoryFailedVersionStore { Value = new Version(0, 3, 0, 0) };
        var svc = Service(new Starter(), failed: failed);
        _site.Routes[Feed] = Body(Manifest("0.3.0"));
        _site.Routes[Setup] = Body(_data);
        // 0.3.0 is the version in the failed ledger, so it is not offered, the installer is never
        // requested and the ledger keeps its value.
        Assert.False(await svc.CheckAndDownloadAsync(CancellationToken.None));
        Assert.DoesNotContain(_site.Hits, h => h.StartsWith(Setup));
        Assert.NotNull(failed.Value);
        _site.Routes[Feed] = Body(Manifest("0.3.1"));
        // 0.3.1 is newer than the ledger entry and is downloaded.
        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));

        // Same build again with the verified file on disk: not downloaded again.
        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));
        // Still one installer request after two successful checks.
        Assert.Single(_site.Hits, h => h.StartsWith(Setup));

        // A failed re-check keeps the earlier offer; an absent or rejected manifest drops it.
        _site.Routes[Feed] = (_, s) => s.StatusCode = 500;
        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));
        Assert.Equal("http", svc.LastError);
        _site.Routes.Remove(Feed);
        // With the feed route gone the site answers 404, which is treated as no newer manifest:
        // NotNewer, and the offer is dropped.
        Assert.False(await svc.CheckAndDownloadAsync(CancellationToken.None));
        Assert.Equal(ManifestStatus.NotNewer, svc.LastStatus);
        Assert.Null(svc.Ready);
        _site.Routes[Feed] = Body(Manifest("0.3.1"));
        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));
        // A manifest signed by another key under the same id test-key fails as BadSignature and
        // drops the offer.
        _site.Routes[Feed] = Body(UpdateManifestTests.Envelope(UpdateManifestTests.NewKey().priv, "{}"));
        Assert.False(await svc.CheckAndDownloadAsync(CancellationToken.None));
        Assert.Equal(ManifestStatus.BadSignature, svc.LastStatus);
        Assert.Null(svc.Ready);

        // The ledger is cleared once the installed build is at or past it.
        var old = new MemoryFailedVersionStore { Value = new Version(0, 2, 0, 0) };
        // A ledger entry of 0.2 is not above the installed 0.2, so a check clears it.
        await Service(new Starter(), failed: old).CheckAndDownloadAsync(CancellationToken.None);
        Assert.Null(old.Value);
    }

    [Fact]
    public async Task StartInstallDefersDeclinesAndRefusesAChangedFile()
    {
        var running = false;
        var st = new Starter();
        var svc = Service(st, () => running);
        // Nothing has been downloaded yet, so NotReady.
        Assert.Equal(InstallStart.NotReady, svc.StartInstall("en"));

        _site.Routes[Feed] = Body(Manifest("0.3.0"));
        _site.Routes[Setup] = Body(_data);
        await svc.CheckAndDownloadAsync(CancellationToken.None);
        running = true;
        // While the game is running the start is Deferred and the starter is not called.
        Assert.Equal(InstallStart.Deferred, svc.StartInstall("en"));
        running = false;
        // The starter returns false, so Declined; the unknown language xx is passed on as en, and
        // the offer stays.
        Assert.Equal(InstallStart.Declined, svc.StartInstall("xx"));
        Assert.Equal("/S /UPDATE /LANG=en", st.Last.args);
        Assert.NotNull(svc.Ready);

        var path = svc.ReadyPath!;
        // Flip one bit of the ready file: the check before starting refuses it, deletes it and
        // drops the offer.
        var b = File.ReadAllBytes(path); b[7] ^= 1; File.WriteAllBytes(path, b);
        Assert.Equal(InstallStart.FileChanged, svc.StartInstall("en"));
        Assert.False(File.Exists(path));
        Assert.Equal(InstallStart.NotReady, svc.StartInstall("en"));

        Assert.True(await svc.CheckAndDownloadAsync(CancellationToken.None));
        // A ready file that has vanished is reported the same way and clears Ready.
        File.Delete(svc.ReadyPath!);
        Assert.Equal(InstallStart.FileChanged, svc.StartInstall("en"));
        Assert.Null(svc.Ready);
        // Only the declined start reached the starter; the deferred and changed-file cases stopped
        // before it.
        Assert.Equal(1, st.Calls);
    }

    [Fact]
    public async Task RedirectsAreFollowedThreeTimesAndEachTargetIsRechecked()
    {
        using var dl = new UpdateDownloader(_site.Handler);
        _site.Routes["/m"] = Body([42]);
        // r0 redirects to /m and each later ri to the www host's r(i-1), so r2 takes three
        // redirects and r3 takes four.
        for (var i = 0; i < 4; i++) { var to = i == 0 ? "/m" : "https://www.allelin.com/r" + (i - 1); _site.Routes["/r" + i] = (_, s) => s.Redirect(to); }
        Assert.Equal([42], await dl.FetchManifestAsync(new Uri("https://allelin.com/r2"), default));
        // Four redirects exceed the limit and fail with reason redirect.
        Assert.Equal("redirect", (await Assert.ThrowsAsync<UpdateException>(() => dl.FetchManifestAsync(new Uri("https://allelin.com/r3"), default))).Reason);

        // A relative Location on a 307 is resolved and followed.
        _site.Routes["/rel"] = (_, s) => { s.StatusCode = 307; s.AddHeader("Location", "/m"); };
        Assert.Equal([42], await dl.FetchManifestAsync(new Uri("https://allelin.com/rel"), default));
        // A host that only begins with the product host name is refused with reason host.
        _site.Routes["/away"] = (_, s) => s.Redirect("https://allelin.com.example.net/m");
        Assert.Equal("host", (await Assert.ThrowsAsync<UpdateException>(() => dl.FetchManifestAsync(new Uri("https://allelin.com/away"), default))).Reason);
        // A 404 yields null rather than an exception.
        Assert.Null(await dl.FetchManifestAsync(new Uri("https://allelin.com/none"), default));
        // Chunked, with no Content-Length to check up front, so the size limit has to hold while
        // reading.
        _site.Routes["/big"] = (_, s) => { s.SendChunked = true; s.OutputStream.Write(new byte[UpdateManifest.MaxManifestBytes + 1]); };
        Assert.Equal("size", (await Assert.ThrowsAsync<UpdateException>(() => dl.FetchManifestAsync(new Uri("https://allelin.com/big"), default))).Reason);

        // Host matching ignores case and a trailing dot.
        Assert.True(UpdatePolicy.IsAllowedUrl(new Uri("https://DL.Allelin.com./x")));
        // Refused: plain http, a non-default port, user info, and a host that merely ends with the
        // product name.
        foreach (var bad in new[] { "http://allelin.com/x", "https://allelin.com:8443/x", "https://a@allelin.com/x", "https://evilallelin.com/x" })
            Assert.False(UpdatePolicy.IsAllowedUrl(new Uri(bad)), bad);
    }

    [Fact]
    public async Task DownloadResumesAPartialFileAndDiscardsWrongBytes()
    {
        using var dl = new UpdateDownloader(_site.Handler);
        var info = Info();
        // The final installer name comes from FinalName(info); a .partial file beside it holds an
        // interrupted download.
        var final = Path.Combine(Work, UpdateDownloader.FinalName(info));
        Directory.CreateDirectory(Work);
        File.WriteAllBytes(final + ".partial", _data[..40_000]);
        // An older installer file should be cleared from Work, while an unrelated file must be
        // kept.
        File.WriteAllText(Path.Combine(Work, "ALLELIN-Launcher-Setup-0.1.0.exe"), "old");
        File.WriteAllText(Path.Combine(Work, "keep.txt"), "mine");
        _site.Routes[Setup] = Body(_data);

        Assert.Equal(final, await dl.DownloadAsync(info, Work, default));
        Assert.Equal(_data, File.ReadAllBytes(final));
        // The resume asked for bytes 40000 onward.
        Assert.Contains(Setup + " bytes=40000-", _site.Hits);
        // The partial and the older installer are gone; only the final file and keep.txt remain.
        Assert.Equal([Path.GetFileName(final), "keep.txt"], Directory.GetFiles(Work).Select(Path.GetFileName).Order());

        // A verified file already in place is reused without a request.
        await dl.DownloadAsync(info, Work, default);
        // Still the single request from the first download.
        Assert.Single(_site.Hits);

        // A server that ignores the range sends the whole file again; one that resumes elsewhere is refused.
        File.Delete(final);
        File.WriteAllBytes(final + ".partial", _data[..40_000]);
        // The server ignores Range and sends all 100,000 bytes with 200; the download still
        // completes.
        _site.Routes[Setup] = Body(_data, range: false);
        Assert.Equal(_data, File.ReadAllBytes(await dl.DownloadAsync(info, Work, default)));
        File.Delete(final);
        File.WriteAllBytes(final + ".partial", _data[..40_000]);
        // Asked from byte 40000, this server answers 206 from byte 0, which is refused with reason
        // range.
        _site.Routes[Setup] = (_, s) => { s.StatusCode = 206; s.AddHeader("Content-Range", $"bytes 0-59999/{_data.Length}"); s.OutputStream.Write(_data, 0, 60_000); };
        Assert.Equal("range", (await Assert.ThrowsAsync<UpdateException>(() => dl.DownloadAsync(info, Work, default))).Reason);

        // Bytes of the right size but the wrong hash are thrown away.
        File.Delete(final + ".partial");
        // Same length with the last byte flipped: the hash check fails and nothing but keep.txt is
        // left.
        var wrong = (byte[])_data.Clone(); wrong[^1] ^= 1;
        _site.Routes[Setup] = Body(wrong);
        Assert.Equal("hash", (await Assert.ThrowsAsync<UpdateException>(() => dl.DownloadAsync(info, Work, default))).Reason);
        Assert.Equal(["keep.txt"], Directory.GetFiles(Work).Select(Path.GetFileName));
    }

    /// <summary>
    /// Serves data and honours only an open-ended Range of the form bytes=N-: h[6..^1] drops the
    /// bytes= prefix and the trailing hyphen, so bytes=40000- gives 40000, and the reply is 206
    /// with a Content-Range ending at the last byte. With range false the header is ignored and all
    /// bytes go out with 200.
    /// </summary>
    static Action<HttpListenerRequest, HttpListenerResponse> Body(byte[] data, bool range = true) => (q, s) =>
    {
        var from = 0;
        if (range && q.Headers["Range"] is { } h)
        {
            from = int.Parse(h[6..^1]);
            s.StatusCode = 206;
            s.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
        }
        s.ContentLength64 = data.Length - from;
        s.OutputStream.Write(data, from, data.Length - from);
    };

    /// <summary>
    /// Records every start request instead of launching a process; Answer is the result it reports.
    /// </summary>
    sealed class Starter : IInstallerStarter
    {
        public bool Answer;
        public int Calls;
        public (string? path, string? args) Last;
        public bool Start(string path, string arguments) { Calls++; Last = (path, arguments); return Answer; }
    }

    /// <summary>Loopback stand-in for the update site: every https request on a product host is
    /// sent over plain http to 127.0.0.1 through the downloader's handler parameter.</summary>
    sealed class Site : IDisposable
    {
        readonly HttpListener _l = new();
        readonly int _port;
        public readonly Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>> Routes = [];
        /// <summary>
        /// Each entry is the path plus any Range header, trimmed so a request without one is just
        /// its path.
        /// </summary>
        public readonly List<string> Hits = [];

        public Site()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            // Same free-port step: bind port 0, read the port, release it for HttpListener.
            t.Start(); _port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            _l.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _l.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await _l.GetContextAsync(); } catch { return; }
                    var p = c.Request.Url!.AbsolutePath;
                    // Locked because this loop runs on a thread-pool task.
                    lock (Hits) Hits.Add((p + " " + c.Request.Headers["Range"]).Trim());
                    // A missing route gives 404; exceptions from a route are swallowed so the loop
                    // keeps serving, and the response is closed either way.
                    try { if (Routes.TryGetValue(p, out var r)) r(c.Request, c.Response); else c.Response.StatusCode = 404; }
                    catch { }
                    try { c.Response.Close(); } catch { }
                }
            });
        }

        /// <summary>
        /// A new Loop is built on every access, each bound to this site's port.
        /// </summary>
        public HttpMessageHandler Handler => new Loop(_port);
        public void Dispose() => _l.Close();
    }

    /// <summary>
    /// Auto-redirect is off so every 3xx reaches the downloader, which follows and checks redirects
    /// itself.
    /// </summary>
    sealed class Loop(int port) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Only scheme, host and port are rewritten; the path, query and Range header pass
            // unchanged, which is what Routes and Body rely on.
            r.RequestUri = new UriBuilder(r.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(r, ct);
        }
    }
}
