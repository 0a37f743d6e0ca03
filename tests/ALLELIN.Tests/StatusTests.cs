/*
 * Checks the server-status query and the version gate against a loopback HTTP server whose Answer
 * delegate maps each request to a status code and body. A test sets Answer and points AppSettings
 * or a web base at the server's URL. It then calls VersionGate or ServerStatus and asserts on the
 * result and on the gate's static state. That state is process-wide, so the constructor and
 * Dispose reset it around every test, and the class joins the "Static" collection so xUnit does
 * not run it in parallel with other classes in that collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ALLELIN.Core;
using ALLELIN.Core.Update;

namespace ALLELIN.Tests;

[Collection("Static")]
public class StatusTests : IDisposable
{
    /// <summary>Loopback stand-in for the site and the game's status page; code 0 cuts the answer short.</summary>
    internal sealed class Site : IDisposable
    {
        readonly HttpListener _http = new();
        public Uri Url { get; }
        /// <summary>
        /// Incremented with Interlocked because Serve runs on a thread-pool task while the test
        /// thread reads the count.
        /// </summary>
        public int Hits;
        /// <summary>
        /// Receives the request and its body already read as text; the default answers every
        /// request with 200 and an empty JSON object.
        /// </summary>
        public Func<HttpListenerRequest, string, (int Code, string Body)> Answer = (_, _) => (200, "{}");

        public Site()
        {
            // Binding port 0 makes the OS pick a free loopback port; the TCP listener is stopped
            // at once so HttpListener can register the same port.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/");
            t.Stop();
            _http.Prefixes.Add(Url.ToString());
            _http.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends this
                // loop.
                try { c = await _http.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Hits);
                var (code, body) = Answer(c.Request, new StreamReader(c.Request.InputStream).ReadToEnd());
                var b = Encoding.UTF8.GetBytes(body);
                // Keep-alive is off so each response closes its own connection.
                c.Response.KeepAlive = false;
                // For code 0 a length of one byte is promised and the connection is then aborted
                // with nothing sent, so the client gets a truncated response instead of a status
                // code.
                c.Response.ContentLength64 = code == 0 ? 1 : b.Length;
                if (code == 0) { c.Response.Abort(); continue; }
                c.Response.StatusCode = code;
                c.Response.OutputStream.Write(b);
                c.Response.Close();
            }
        }

        /// <summary>An address on loopback where nothing listens.</summary>
        public static Uri Closed() { using var s = new Site(); return s.Url; }

        public void Dispose() => _http.Close();
    }


    /// <summary>
    /// xUnit builds a new instance per test, so this constructor and Dispose reset the static gate
    /// before and after each test.
    /// </summary>
    public StatusTests() => VersionGate.ResetForTests();

    public void Dispose() => VersionGate.ResetForTests();

    [Fact]
    public async Task StatusRefreshProbesTheGateThenQueriesEveryServer()
    {
        using var site = new Site();
        // The UDP socket occupies a loopback port that becomes the lan entry's address; the test
        // expects that entry to count as up even though its status URL answers 503.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        // The gate endpoint answers 426 with LAUNCHER_OUTDATED and minimum 9.1, /eu reports 12 of
        // 60 players online, and every other path, including /down, answers 503.
        site.Answer = (q, _) => q.Url!.AbsolutePath switch
        {
            "/api/public/status" => (426, """{"error":"LAUNCHER_OUTDATED","minVersion":"9.1"}"""),
            "/eu" => (200, """{"online":true,"players":12,"capacity":60}"""),
            _ => (503, ""),
        };
        var s = new AppSettings { WebBaseUrl = site.Url.ToString() };
        s.Servers.Add(new ServerEntry { Name = "eu", StatusUrl = site.Url + "eu" });
        s.Servers.Add(new ServerEntry { Name = "lan", Address = "localhost:" + port, StatusUrl = site.Url + "down" });

        // The probe runs first so the gate verdict is in place before the status query; five
        // minutes is the throttle window passed to ProbeAsync.
        await VersionGate.ProbeAsync(s.SafeWebBase(), TimeSpan.FromMinutes(5));
        var info = await ServerStatus.QueryAsync(s);

        Assert.True(VersionGate.Outdated);
        // The two-part minimum 9.1 is expected back as 9.1.0.
        Assert.Equal("9.1.0", VersionGate.MinVersion);
        // Players is 12 from eu alone, while capacity stays null because lan, though up, reported
        // none; PingMs is copied from the result since its value varies.
        Assert.Equal(new ServerInfo(true, true, 12, null, info.PingMs, 2, 2), info);
        Assert.True(info.PingMs >= 1);
        // With lan moved to a port where nothing listens, UpCount drops to 1, so that entry's
        // reachability, not its 503 status page, decided it was up.
        s.Servers[1].Address = "localhost:" + Site.Closed().Port;
        Assert.Equal(1, (await ServerStatus.QueryAsync(s)).UpCount);
    }

    [Fact]
    public async Task StatusSumsOnlyServersThatAnsweredOnline()
    {
        using var site = new Site();
        site.Answer = (q, _) => q.Url!.AbsolutePath switch
        {
            "/full" => (200, """{"players":40,"capacity":100}"""),
            "/bare" => (200, "{}"),
            "/more" => (200, """{"online":true,"players":2,"capacity":50}"""),
            "/off" => (200, """{"online":false,"players":5,"capacity":9}"""),
            "/junk" => (200, "<html>"),
            _ => (500, """{"players":7}"""),
        };
        // One server per path, all with the same address, so the entries differ only in their
        // status path.
        AppSettings List(params string[] paths) => new()
        {
            Servers = paths.Select(p => new ServerEntry { Name = p, Address = "game.example:1115", StatusUrl = site.Url + p }).ToList(),
        };

        var mixed = await ServerStatus.QueryAsync(List("full", "bare", "off", "junk", "err"));
        // full (no online field) and bare ({}) count as up, while off, the HTML body and the 500
        // do not; players sum to 40 from full alone, and capacity stays null because bare reported
        // none.
        Assert.Equal((true, 5, 2, 40, (int?)null), (mixed.Online, mixed.Servers, mixed.UpCount, mixed.Players, mixed.Capacity));
        var two = await ServerStatus.QueryAsync(List("full", "more"));
        // When both up servers report them, players 40 + 2 = 42 and capacity 100 + 50 = 150 are
        // summed.
        Assert.Equal((42, 150), (two.Players, two.Capacity));
        // With none up, players, capacity and ping are null and UpCount is 0 of 3, even though off
        // and the 500 carried player counts.
        Assert.Equal(new ServerInfo(true, false, null, null, null, 3, 0), await ServerStatus.QueryAsync(List("off", "junk", "err")));
    }

    [Fact]
    public void ServerListKeepsOnlyUsableAddresses()
    {
        // ServerAddress is the fallback entry used when no listed server passes the address check.
        var s = new AppSettings { ServerAddress = "play.example:1115" };
        s.Servers.Add(new ServerEntry { Address = "[::1]:1115" });
        // Neither the bracketed IPv6 literal nor port 65536, one past the highest TCP port, is
        // expected to pass, so only the fallback remains.
        s.Servers.Add(new ServerEntry { Address = "lan.example:65536" });
        var only = Assert.Single(s.EffectiveServers());
        // A derived status URL keeps the host but uses port 1130 and path /status, not the game
        // port 1115.
        Assert.Equal(("play.example:1115", "http://play.example:1130/status"), (only.Address, only.StatusUrl));

        // Surrounding spaces are trimmed; once listed servers are usable, the fallback no longer
        // appears in the sequence.
        s.Servers.Add(new ServerEntry { Address = " lan-1.example:2000 " });
        // This address has no host, yet the entry stays because it carries its own status URL,
        // which is trimmed too.
        s.Servers.Add(new ServerEntry { Address = ":2000", StatusUrl = " http://127.0.0.1:9/s " });
        Assert.Equal(new[] { "http://lan-1.example:1130/status", "http://127.0.0.1:9/s" },
            s.EffectiveServers().Select(e => e.EffectiveStatusUrl()));

        // An empty port and a host starting with a hyphen both fail parsing.
        Assert.False(AppSettings.TryParseAddress("host:", out _, out _));
        Assert.False(AppSettings.TryParseAddress("-host:1", out _, out _));
        Assert.Equal("http://127.0.0.1:1130/status", new AppSettings { ServerAddress = "nope" }.EffectiveStatusUrl());
        Assert.True(AppSettings.IsLocalHost("LocalHost"));
        Assert.False(AppSettings.IsLocalHost("127.0.0.2"));
    }

    [Fact]
    public void GateFollowsOnlyTheOutdated426AndKeepsTheManifestVerdict()
    {
        // Counts Changed events to show the event fires only when Outdated flips.
        var changed = 0;
        Action count = () => changed++;
        VersionGate.Changed += count;
        try
        {
            // A 426 naming another error leaves the gate closed and Observe returns false.
            Assert.False(VersionGate.Observe(HttpStatusCode.UpgradeRequired, """{"error":"MAINTENANCE"}"""));
            Assert.False(VersionGate.Outdated);
            // A 426 without an error field still counts as outdated, but the malformed minimum v2
            // is not stored.
            Assert.True(VersionGate.Observe(HttpStatusCode.UpgradeRequired, """{"minVersion":"v2"}"""));
            Assert.Null(VersionGate.MinVersion);
            // A 426 whose body is not JSON also counts; Observe keeps returning true while the
            // gate is already set, yet Changed fired only on the first.
            Assert.True(VersionGate.Observe(HttpStatusCode.UpgradeRequired, "<html>"));
            Assert.True(VersionGate.Observe(HttpStatusCode.UpgradeRequired, """{"error":"LAUNCHER_OUTDATED","minVersion":"1.2.3.4"}"""));
            Assert.Equal(("1.2.3.4", 1), (VersionGate.MinVersion, changed));

            // The manifest verdict is a second source: a 200 then clears the server-side flag and
            // Observe returns false, but Outdated and the stored minimum stay while the manifest
            // still requires an update.
            VersionGate.SetManifestRequired(true, null);
            Assert.False(VersionGate.Observe(HttpStatusCode.OK, "{}"));
            Assert.True(VersionGate.Outdated);
            Assert.Equal("1.2.3.4", VersionGate.MinVersion);
            // Clearing the manifest verdict lets Outdated fall to false, which is the second
            // change.
            VersionGate.SetManifestRequired(false, null);
            Assert.Equal((false, 2), (VersionGate.Outdated, changed));
        }
        finally { VersionGate.Changed -= count; }
    }

    [Fact]
    public async Task ProbeIsThrottledStampedAndIgnoresOutages()
    {
        using var site = new Site();
        var code = 426;
        string? header = null;
        // Captures the gate header of each request so the test can check that the probe carries
        // VersionGate.Value.
        site.Answer = (q, _) => { header = q.Headers[VersionGate.Header]; return (code, ""); };
        // The base carries extra path segments; Answer ignores the path, so any request counts as
        // a hit.
        var web = new AppSettings { WebBaseUrl = site.Url + "x/y" }.SafeWebBase();

        await VersionGate.ProbeAsync(web, TimeSpan.FromMinutes(5));
        code = 200;
        // Within the five-minute window the second probe sends nothing: one hit, and the 426
        // verdict survives even though the site now answers 200.
        await VersionGate.ProbeAsync(web, TimeSpan.FromMinutes(5));
        Assert.Equal((1, true, VersionGate.Value), (site.Hits, VersionGate.Outdated, header));

        code = 503;
        // A zero window forces a request; a 503 outage leaves the earlier verdict in place.
        await VersionGate.ProbeAsync(web, TimeSpan.Zero);
        Assert.True(VersionGate.Outdated);
        code = 200;
        // A real 200 clears it.
        await VersionGate.ProbeAsync(web, TimeSpan.Zero);
        Assert.False(VersionGate.Outdated);
        // Probing an address with no listener must finish without throwing.
        await VersionGate.ProbeAsync(Site.Closed(), TimeSpan.Zero);
    }
}
