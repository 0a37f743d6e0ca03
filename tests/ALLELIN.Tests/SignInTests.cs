/*
 * Exercises LauncherAuth against a scripted Site whose Answer delegate picks each status code and
 * body. It covers the PKCE sign-in (start, poll, session), the account check, play tickets and
 * sign-out, plus AccountStore files and the rules for site and invite addresses. Other tests pin
 * the bounds put on numbers from the server, how polling rides out short outages, and that the
 * bearer token is only sent after sign-in. VersionGate is static, so it is reset before and after
 * each test.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ALLELIN.Core;
using ALLELIN.Core.Account;
using ALLELIN.Core.Update;
using Site = ALLELIN.Tests.StatusTests.Site;

namespace ALLELIN.Tests;

[Collection("Static")]
public class SignInTests : IDisposable
{

    /// <summary>
    /// A well-formed token. A shorter "kzl_short" is refused below without any request.
    /// </summary>
    const string Token = "kzl_abcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// 64 lowercase hex characters; the uppercase form is refused below.
    /// </summary>
    static readonly string Ticket = string.Concat(Enumerable.Repeat("0a1b2c3d", 8));
    static (int, string) Status(string s) => (200, $$"""{"status":"{{s}}"}""");
    /// <summary>
    /// Code 0 with no body acts as a cut connection; the tests expect Network results from it.
    /// </summary>
    static readonly (int, string) Cut = (0, "");

    readonly string _dir = Directory.CreateTempSubdirectory("allelin-signin-").FullName;

    public SignInTests() => VersionGate.ResetForTests();

    public void Dispose() { VersionGate.ResetForTests(); Directory.Delete(_dir, true); }

    [Fact]
    public async Task SignInThenCheckTicketAndSignOutAgainstTheSite()
    {
        using var site = new Site();
        string? challenge = null;
        var polls = 0;
        var calls = new List<string>();
        site.Answer = (q, body) =>
        {
            // An empty body is read as an empty object, so requests without a body parse too.
            var j = JsonNode.Parse(body == "" ? "{}" : body)!;
            lock (calls) calls.Add(q.Url!.AbsolutePath + " " + q.Headers["Authorization"]);
            switch (q.Url.AbsolutePath)
            {
                case "/api/launcher/discord/start":
                    // The challenge sent at start is kept for the poll to compare against.
                    challenge = (string?)j["challenge"];
                    return (201, $$"""{"authorizeUrl":"{{site.Url}}authorize?n=1","userCode":"ABCD-1234","interval":2,"expiresIn":600}""");
                case "/api/launcher/discord/poll":
                    // PKCE S256: base64url of SHA-256 over the verifier with padding removed. The
                    // first poll answers PENDING, and later polls approve only when this matches
                    // the challenge.
                    var pkce = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes((string)j["verifier"]!)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return Status(++polls < 2 ? "PENDING" : pkce == challenge ? "APPROVED" : "DENIED");
                case "/api/launcher/session":
                    return (201, $$"""{"token":"{{Token}}","expiresAt":"2031-01-02T03:04:05Z","user":{"username":"zed","discordId":"123456789012345678"} }""");
                case "/api/launcher/account-status": return (200, """{"username":"zed2"}""");
                case "/api/launcher/play-ticket": return (201, $$"""{"ticket":"{{Ticket}}"}""");
                default: return (204, "");
            }
        };
        var s = new AppSettings { WebBaseUrl = site.Url.ToString() };
        // The delay delegate returns at once, so polling does not really wait.
        var auth = new LauncherAuth(s.SafeWebBase(), null, (_, _) => Task.CompletedTask, null);

        var attempt = await auth.StartAsync(CancellationToken.None);
        Assert.Equal(("ABCD-1234", site.Url + "authorize?n=1"), (attempt.UserCode, attempt.AuthorizeUrl.ToString()));
        var (result, acct) = await auth.WaitAsync(attempt, CancellationToken.None);
        Assert.Equal(AuthResult.Ok, result);
        // Two polls were made: PENDING, then APPROVED.
        Assert.Equal((2, "zed", new DateTime(2031, 1, 2, 3, 4, 5, DateTimeKind.Utc)), (polls, acct!.Username, acct.ExpiresAt));

        var store = new AccountStore(Path.Combine(_dir, "account.dat"));
        store.Save(acct);
        // Save refuses a token that is not of the token form.
        Assert.Throws<ArgumentException>(() => store.Save(new AccountSession { Token = "{\"error\":1}" }));
        // Load takes the current time: one second before expiry the session comes back, at expiry
        // it is null and the file is deleted.
        Assert.Equal(Token, store.Load(acct.ExpiresAt.AddSeconds(-1))?.Token);
        Assert.Null(store.Load(acct.ExpiresAt));
        Assert.False(File.Exists(store.FilePath));

        // The check also refreshes Username from account-status.
        Assert.Equal(SessionCheck.Valid, await auth.CheckAsync(acct, CancellationToken.None));
        Assert.Equal("zed2", acct.Username);
        Assert.Equal((TicketStatus.Ok, Ticket), await auth.GetPlayTicketAsync(acct, CancellationToken.None));
        await auth.LogoutAsync(acct, CancellationToken.None);
        Assert.Equal("/api/launcher/logout Bearer " + Token, calls[^1]);
        // The start, both polls and the session request carried no Bearer header.
        Assert.DoesNotContain(calls.Take(4), c => c.Contains("Bearer"));
    }

    [Fact]
    public async Task StartSendsOnlyToTheSiteAndBoundsItsNumbers()
    {
        using var site = new Site();
        var reply = "";
        // An empty reply is served as a 500.
        site.Answer = (_, _) => (reply == "" ? 500 : 201, reply);
        var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var auth = new LauncherAuth(site.Url, null, null, () => now);
        Task<LoginAttempt> Start(string json) { reply = json; return auth.StartAsync(CancellationToken.None); }
        var go = site.Url + "go";

        // Interval 0 is raised to 2, expiresIn 5 to 30 seconds, and the user code is cut to 16
        // characters.
        var fast = await Start($$"""{"authorizeUrl":"{{go}}","interval":0,"expiresIn":5,"userCode":"ABCDEFGHIJKLMNOPQRST"}""");
        Assert.Equal((2, now.AddSeconds(30), "ABCDEFGHIJKLMNOP"), (fast.Interval.Seconds, fast.ExpiresUtc, fast.UserCode));
        // Interval 99 is capped at 30, expiresIn 7200 at 1800 seconds, and a missing code becomes
        // "".
        var slow = await Start($$"""{"authorizeUrl":"{{go}}","interval":99,"expiresIn":7200}""");
        Assert.Equal((30, now.AddSeconds(1800), ""), (slow.Interval.Seconds, slow.ExpiresUtc, slow.UserCode));
        // A string interval is not used, so the defaults give 3 seconds and 600 seconds.
        var plain = await Start($$"""{"authorizeUrl":"{{go}}","interval":"5"}""");
        Assert.Equal((3, now.AddSeconds(600)), (plain.Interval.Seconds, plain.ExpiresUtc));

        // A 500, a foreign host, https on the site's port and another port all fail: authorizeUrl
        // must match the site's own scheme, host and port.
        foreach (var bad in new[] { "", """{"authorizeUrl":"http://evil.example/go"}""",
                     $$"""{"authorizeUrl":"https://127.0.0.1:{{site.Url.Port}}/go"}""",
                     $$"""{"authorizeUrl":"http://127.0.0.1:{{site.Url.Port + 1}}/go"}""" })
            Assert.Equal(AuthResult.Failed, (await Assert.ThrowsAsync<AuthException>(() => Start(bad))).Result);
        var down = new LauncherAuth(Site.Closed());
        Assert.Equal(AuthResult.Network, (await Assert.ThrowsAsync<AuthException>(() => down.StartAsync(CancellationToken.None))).Result);
    }

    [Fact]
    public async Task PollEndsOnTheSitesVerdictAndRidesOutShortOutages()
    {
        using var site = new Site();
        var script = new Queue<(int, string)>();
        // Once the script runs out, every answer is a 500.
        site.Answer = (_, _) => script.TryDequeue(out var a) ? a : (500, "");
        var waits = new List<int>();
        var now = DateTime.UtcNow;
        var auth = new LauncherAuth(site.Url, null, (t, _) => { waits.Add((int)t.TotalSeconds); return Task.CompletedTask; }, () => now);
        var attempt = new LoginAttempt
        {
            Nonce = "n", Verifier = "v", AuthorizeUrl = site.Url, UserCode = "",
            Interval = TimeSpan.FromSeconds(3), ExpiresUtc = now.AddMinutes(10),
        };
        async Task<AuthResult> Run(params (int, string)[] answers)
        {
            script = new Queue<(int, string)>(answers);
            return (await auth.WaitAsync(attempt, CancellationToken.None)).Result;
        }

        // CONSUMED means Expired; an unknown status or a 404 means Failed. So does an approval
        // whose session request fails or returns a foreign token.
        Assert.Equal(AuthResult.Denied, await Run(Status("PENDING"), Status("DENIED")));
        Assert.Equal(AuthResult.Expired, await Run(Status("CONSUMED")));
        Assert.Equal(AuthResult.Failed, await Run(Status("LATER")));
        Assert.Equal(AuthResult.Failed, await Run((404, "")));
        Assert.Equal(AuthResult.Failed, await Run(Status("APPROVED"), (500, "")));
        Assert.Equal(AuthResult.Failed, await Run(Status("APPROVED"), (201, """{"token":"not-ours"}""")));
        waits.Clear();
        // A 429 asking for 99 seconds waits 30, between two waits of the 3-second interval.
        Assert.Equal(AuthResult.Denied, await Run((429, """{"retryAfter":99}"""), Status("DENIED")));
        Assert.Equal(new[] { 3, 30, 3 }, waits);
        // Four cuts in a row are ridden out and the count restarts after a good answer; five in a
        // row end in Network.
        Assert.Equal(AuthResult.Denied, await Run(Cut, Cut, Cut, Cut, Status("PENDING"), Cut, Cut, Cut, Cut, Status("DENIED")));
        Assert.Equal(AuthResult.Network, await Run(Cut, Cut, Cut, Cut, Cut, Status("DENIED")));
        Assert.Equal(AuthResult.Cancelled, (await auth.WaitAsync(attempt, new CancellationToken(true))).Result);

        // With the clock at expiry, WaitAsync answers Expired without contacting the site.
        now = attempt.ExpiresUtc;
        var hits = site.Hits;
        Assert.Equal(AuthResult.Expired, await Run(Status("DENIED")));
        Assert.Equal(hits, site.Hits);
    }

    [Fact]
    public async Task AccountCheckSignsOutOnlyOnA401()
    {
        using var site = new Site();
        var reply = (200, "");
        string? bearer = null;
        site.Answer = (q, _) => { bearer = q.Headers["Authorization"]; return reply; };
        var acct = new AccountSession { Token = Token, Username = "zed", Avatar = "a" };
        var auth = new LauncherAuth(site.Url);
        Task<SessionCheck> Check(int code, string body = "") { reply = (code, body); return auth.CheckAsync(acct, CancellationToken.None); }

        // A blank username is ignored and zed is kept, Avatar is untouched and DiscordId is
        // updated; the request carries the bearer token.
        Assert.Equal(SessionCheck.Valid, await Check(200, """{"username":" ","discordId":"42"}"""));
        Assert.Equal(("zed", "a", "42", "Bearer " + Token), (acct.Username, acct.Avatar, acct.DiscordId, bearer));
        // Only 401 revokes. 403, a non-JSON body and 426 stay Unknown, and 426 also marks the
        // launcher outdated.
        Assert.Equal(SessionCheck.Revoked, await Check(401));
        Assert.Equal(SessionCheck.Unknown, await Check(403));
        Assert.Equal(SessionCheck.Unknown, await Check(200, "<html>"));
        Assert.Equal(SessionCheck.Unknown, await Check(426));
        Assert.True(VersionGate.Outdated);
        // An unreachable site gives Unknown, and signing out against it throws nothing.
        Assert.Equal(SessionCheck.Unknown, await new LauncherAuth(Site.Closed()).CheckAsync(acct, CancellationToken.None));
        await new LauncherAuth(Site.Closed()).LogoutAsync(acct, CancellationToken.None);
    }

    [Fact]
    public async Task TicketStatusFollowsTheSitesAnswer()
    {
        using var site = new Site();
        var reply = (200, "");
        site.Answer = (_, _) => reply;
        var auth = new LauncherAuth(site.Url);
        async Task<TicketStatus> Ask(int code, string body = "", string token = Token)
        {
            reply = (code, body);
            return (await auth.GetPlayTicketAsync(new AccountSession { Token = token }, CancellationToken.None)).Status;
        }

        // A ticket in uppercase hex is refused as Failed.
        Assert.Equal(TicketStatus.Failed, await Ask(200, $$"""{"ticket":"{{Ticket.ToUpperInvariant()}}"}"""));
        Assert.Equal(TicketStatus.SignedOut, await Ask(401));
        // A 403 maps by its error code; an unrecognised body stays Failed.
        Assert.Equal(TicketStatus.Banned, await Ask(403, """{"error":"BANNED"}"""));
        Assert.Equal(TicketStatus.SteamRequired, await Ask(403, """{"error":"STEAM_REQUIRED"}"""));
        Assert.Equal(TicketStatus.NotMember, await Ask(403, """{"error":"NOT_MEMBER"}"""));
        Assert.Equal(TicketStatus.Failed, await Ask(403, "denied"));
        Assert.Equal(TicketStatus.Busy, await Ask(429));
        Assert.Equal(TicketStatus.ServerError, await Ask(503));
        Assert.Equal(TicketStatus.Failed, await Ask(404));
        Assert.Equal(TicketStatus.Outdated, await Ask(426, """{"error":"LAUNCHER_OUTDATED"}"""));
        // A cut connection gives Network.
        Assert.Equal(TicketStatus.Network, await Ask(Cut.Item1));
        var hits = site.Hits;
        // A malformed token gives SignedOut without any request.
        Assert.Equal(TicketStatus.SignedOut, await Ask(200, $$"""{"ticket":"{{Ticket}}"}""", "kzl_short"));
        Assert.Equal(hits, site.Hits);
    }

    [Fact]
    public void SiteAddressAndInviteRules()
    {
        // SafeWebBase keeps only scheme, host and port. Plain http passes for localhost only,
        // while user info or a missing scheme falls back to the default.
        string Web(string url) => new AppSettings { WebBaseUrl = url }.SafeWebBase().ToString();
        var fallback = AppSettings.DefaultWebBaseUrl + "/";
        Assert.Equal("https://site.example/", Web(" https://site.example/a/b?c "));
        Assert.Equal("http://localhost:8080/", Web("http://localhost:8080/x"));
        Assert.Equal(fallback, Web("http://site.example"));
        Assert.Equal(fallback, Web("https://u:p@site.example"));
        Assert.Equal(fallback, Web("site.example"));

        // Invites must be https on the default port, on the short invite host or the /invite/ path
        // of the main host with or without www, and the code must be longer than one character.
        Assert.True(AppSettings.IsDiscordInvite(" https://discord.gg/ab-12 "));
        Assert.True(AppSettings.IsDiscordInvite("https://www.discord.com/invite/abc"));
        Assert.False(AppSettings.IsDiscordInvite("http://discord.gg/abc"));
        Assert.False(AppSettings.IsDiscordInvite("https://discord.gg:8443/abc"));
        Assert.False(AppSettings.IsDiscordInvite("https://discord.gg/a"));
        Assert.False(AppSettings.IsDiscordInvite("https://discord.com/abc"));
        // A non-invite address falls back to DefaultDiscordInvite.
        Assert.Equal(AppSettings.DefaultDiscordInvite, new AppSettings { DiscordInvite = "https://evil.example/invite/abc" }.SafeDiscordInvite());
    }
}
