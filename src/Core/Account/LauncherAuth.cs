using System; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text; using System.Text.Json.Nodes;
using System.Threading; using System.Threading.Tasks;
using ALLELIN.Core.Update; using ALLELIN.Views;
namespace ALLELIN.Core.Account;

/// Client for the site's launcher sign-in API and for its play/account endpoints. Sends a User-Agent and
/// uses a short bounded timeout. Network or server failures of an account check come back UNKNOWN;
/// only a confirmed 401 reports the session as revoked.
/// A credential never appears in a log line or an exception message here.
public sealed class LauncherAuth
{
    /// <summary>
    /// Injected for tests: _delay and _utcNow stand in for Task.Delay and the clock, so the poll
    /// loop and expiry can run without real waiting.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _utcNow;

    public LauncherAuth(Uri baseUrl, HttpMessageHandler? handler = null,
                        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTime>? utcNow = null)
    {
        _base = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        // Redirects are not followed. A 3xx comes back as its own status code, so it never resends
        // a request or its bearer header to another location.
        var h = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        // The client disposes the handler only when it created the handler. A handler passed in
        // still belongs to the caller.
        _http = new HttpClient(h, disposeHandler: handler == null) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ALLELIN-Launcher/" + VersionGate.Value);
        VersionGate.Stamp(_http);
        _delay = delay ?? Task.Delay;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    // ---------------------------------------------------------------- crypto / ids

    public static string NewSecret()
        => B64Url(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// The challenge is the SHA-256 of the verifier's ASCII bytes, base64url-encoded without
    /// padding. The site can check it against the verifier sent later on poll and session.
    /// </summary>
    public static string Challenge(string verifier)
        => B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    /// <summary>
    /// Base64url: 32 random bytes come out as 43 characters, with no '=', '+' or '/', so the value
    /// is safe in JSON and URLs.
    /// </summary>
    private static string B64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private Uri U(string path) => new(_base, path);

    // ---------------------------------------------------------------- sign-in

    /// POST /api/launcher/discord/start. REQUIRES Discord. Validates the reply and returns only
    /// the pieces we send the player to the browser for; never logs the code.
    public async Task<LoginAttempt> StartAsync(CancellationToken ct)
    {
        // The nonce identifies the attempt. The verifier is never sent here, only its challenge.
        // It is revealed later, on poll and exchange.
        var nonce = NewSecret(); var verifier = NewSecret();
        var (code, j) = await PostAsync("api/launcher/discord/start",
            new JsonObject { ["nonce"] = nonce, ["challenge"] = Challenge(verifier) }, null, ct);
        if (code != HttpStatusCode.Created && code != HttpStatusCode.OK)
            throw new AuthException(AuthResult.Failed, "start " + (int)code);

        var url = Str(j, "authorizeUrl");
        // The browser is only sent to a URL with the same scheme, host and port as the site.
        // Anything else in the reply is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var authorize)
            || authorize.Scheme != _base.Scheme || !string.Equals(authorize.Host, _base.Host, StringComparison.OrdinalIgnoreCase)
            || authorize.Port != _base.Port)
            throw new AuthException(AuthResult.Failed, "start: authorize url not on the site");

        // Bound whatever the site suggests: never poll every millisecond, never for hours. The poll loop
        // gives up at ExpiresUtc regardless; these just keep a misbehaving site from hanging the screen.
        var interval = Math.Clamp(Int(j, "interval") ?? 3, 2, 30);
        // Example: a reply with expiresIn 5 is raised to 30 seconds, and one with 7200 is capped
        // at 1800. A missing or non-integer value gives 600.
        var expiresIn = Math.Clamp(Int(j, "expiresIn") ?? 600, 30, 1800);

        // The user code is only displayed. A missing code becomes empty, and a longer one is cut
        // to 16 characters.
        var userCode = Str(j, "userCode") ?? "";
        return new LoginAttempt
        { Nonce = nonce, Verifier = verifier, AuthorizeUrl = authorize,
            UserCode = userCode.Length > 16 ? userCode[..16] : userCode,
            Interval = TimeSpan.FromSeconds(interval), ExpiresUtc = _utcNow().AddSeconds(expiresIn) };
    }

    /// Polls status until the player finishes Discord, the attempt's code expires, or ct is cancelled.
    public async Task<(AuthResult Result, AccountSession? Session)> WaitAsync(LoginAttempt a, CancellationToken ct)
    {
        var netErrors = 0;
        try
        {
            while (true)
            {
                // The wait comes before each poll, so the first poll happens one Interval after
                // start. The expiry check follows the wait, so no poll is sent after ExpiresUtc.
                await _delay(a.Interval, ct);
                if (_utcNow() >= a.ExpiresUtc) return (AuthResult.Expired, null);

                HttpStatusCode code; JsonNode? j;
                try { (code, j) = await PostAsync("api/launcher/discord/poll", new JsonObject { ["nonce"] = a.Nonce, ["verifier"] = a.Verifier }, null, ct); }
                catch (AuthException e) when (e.Result == AuthResult.Network)
                {
                    // A couple of slow polls are normal; keep waiting rather than giving up on the first hiccup.
                    if (++netErrors >= 5) return (AuthResult.Network, null);
                    continue;
                }
                // Only five network failures in a row end the wait. Any reply, of any status,
                // resets the count.
                netErrors = 0;

                if (code == HttpStatusCode.TooManyRequests)
                {
                    // This pause is added on top of the normal Interval, clamped to 1–30 s. It
                    // defaults to 2 s when retryAfter is missing.
                    var retry = Int(j, "retryAfter") ?? 2;
                    await _delay(TimeSpan.FromSeconds(Math.Clamp(retry, 1, 30)), ct);
                    continue;
                }
                if (code != HttpStatusCode.OK) { Log.Warn("sign-in poll: HTTP " + (int)code); return (AuthResult.Failed, null); }

                // A missing or unrecognised status ends the attempt as Failed instead of polling
                // until expiry.
                switch (Str(j, "status"))
                {
                    case "PENDING": continue;
                    case "DENIED": return (AuthResult.Denied, null);
                    case "EXPIRED": case "CONSUMED": return (AuthResult.Expired, null);
                    case "APPROVED":
                        // The nonce and verifier are exchanged once, after APPROVED. An
                        // AuthException thrown there is caught below and becomes its Result.
                        return await ExchangeAsync(a, ct);
                }
                return (AuthResult.Failed, null);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (AuthResult.Cancelled, null); }
        catch (AuthException e) { return (e.Result, null); }
    }

    private async Task<(AuthResult, AccountSession?)> ExchangeAsync(LoginAttempt a, CancellationToken ct)
    {
        var (code, j) = await PostAsync("api/launcher/session",
            new JsonObject { ["nonce"] = a.Nonce, ["verifier"] = a.Verifier }, null, ct);
        if (code != HttpStatusCode.Created && code != HttpStatusCode.OK)
        { Log.Warn("sign-in exchange: HTTP " + (int)code); return (AuthResult.Failed, null); }

        var token = Str(j, "token");
        // Anything that fails LooksLikeToken is rejected before a session object exists. The token
        // itself is never logged.
        if (!AccountSession.LooksLikeToken(token)) { Log.Warn("sign-in exchange: unexpected token format"); return (AuthResult.Failed, null); }

        var user = (j as JsonObject)?["user"];
        DateTime expires;
        // A missing or unparseable expiresAt falls back to 30 days from now. A parsed time without
        // a zone is read as UTC.
        var s = new AccountSession
        {
            Token = token!,
            ExpiresAt = DateTime.TryParse(Str(j, "expiresAt"), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out expires) ? expires : _utcNow().AddDays(30),
            Username = Trim(Str(user, "username"), 64),
            Avatar = Str(user, "avatar"), DiscordId = Str(user, "discordId"),
        };
        Log.Info("sign-in: ok (" + (s.DiscordId != null ? "with" : "without") + " Discord id)");
        return (AuthResult.Ok, s);
    }

    // ---------------------------------------------------------------- account hub

    /// GET /api/launcher/account-status. Only a CONFIRMED end (401/Unauthorized) reports the session
    /// as revoked; network or server failures stay UNKNOWN.
    public async Task<SessionCheck> CheckAsync(AccountSession s, CancellationToken ct)
    {
        // Bounded like every other poke: a stalled TCP connection must not freeze the loop forever.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, U("api/launcher/account-status"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            // When VersionGate.Observe reports the reply, the check says Unknown. It never reports
            // Revoked or Valid in that case.
            if (VersionGate.Observe(res.StatusCode, body)) return SessionCheck.Unknown;
            if (res.StatusCode == HttpStatusCode.Unauthorized) return SessionCheck.Revoked;
            // Any other failure status, for example 500 or 403, keeps the session. Only 401 above
            // revokes it.
            if (!res.IsSuccessStatusCode) return SessionCheck.Unknown;
            // A malformed body makes Parse throw. The catch below turns that into Unknown, not
            // Revoked.
            var j = JsonNode.Parse(body);
            // Refresh the identity so a renamed account updates everywhere, not only on the status card.
            var name = Str(j, "username");
            // Blank names are ignored, so the shown name is never wiped. Avatar and id are only
            // overwritten when present.
            if (!string.IsNullOrWhiteSpace(name)) s.Username = Trim(name, 64);
            var avatar = Str(j, "avatar"); var discordId = Str(j, "discordId");
            if (avatar != null) s.Avatar = avatar;
            if (discordId != null) s.DiscordId = discordId;
            return SessionCheck.Valid;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Warn("account check: " + e.GetType().Name); return SessionCheck.Unknown; }
    }

    /// POST /api/launcher/play-ticket — a single-use credential the game redeems server-side, instead of
    /// the account token going into the game's command line.
    public async Task<(TicketStatus Status, string? Ticket)> GetPlayTicketAsync(AccountSession s, CancellationToken ct)
    {
        // A session without a plausible token needs no request at all. It reports SignedOut
        // directly.
        if (s == null || !AccountSession.LooksLikeToken(s.Token)) return (TicketStatus.SignedOut, null);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, U("api/launcher/play-ticket"));
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            // This check runs before the status switch, so a reply VersionGate handles maps to
            // Outdated whatever its code.
            if (VersionGate.Observe(res.StatusCode, body)) return (TicketStatus.Outdated, null);
            JsonNode? j = null;
            // A non-JSON body leaves j null. The status code alone then decides, and a 200 without
            // JSON becomes Failed.
            try { j = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { }
            switch ((int)res.StatusCode)
            {
                case 200: case 201:
                    var t = Str(j, "ticket");
                    // Only 64 lowercase hex characters are accepted as a ticket.
                    if (t != null && TicketRx.IsMatch(t)) return (TicketStatus.Ok, t);
                    Log.Warn("play ticket: unexpected reply format");
                    return (TicketStatus.Failed, null);
                case 401:
                    return (TicketStatus.SignedOut, null);
                case 403:
                    return Str(j, "error") switch
                    {
                        "BANNED" => (TicketStatus.Banned, null),
                        "STEAM_REQUIRED" => (TicketStatus.SteamRequired, null),
                        "NOT_MEMBER" => (TicketStatus.NotMember, null),
                        _ => (TicketStatus.Failed, null),
                    };
                case 429:
                    return (TicketStatus.Busy, null);
                default:
                    Log.Warn("play ticket: HTTP " + (int)res.StatusCode);
                    // 5xx replies map to ServerError. Every other unexpected code maps to Failed.
                    return ((int)res.StatusCode >= 500 ? TicketStatus.ServerError : TicketStatus.Failed, null);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.IO.IOException)
        { Log.Warn("play ticket: " + e.GetType().Name); return (TicketStatus.Network, null); }
    }

    private static readonly System.Text.RegularExpressions.Regex TicketRx = new("^[0-9a-f]{64}$");

    // ---------------------------------------------------------------- sign-out

    /// POST /api/launcher/logout — revokes the session at the site. Best effort: a failed call is only logged.
    public async Task LogoutAsync(AccountSession s, CancellationToken ct)
    {
        // Every exception is swallowed here, including cancellation, so local sign-out can
        // continue whatever the site does.
        try { await PostAsync("api/launcher/logout", new JsonObject(), s.Token, ct); }
        catch (Exception e) { Log.Warn("sign-out on site: " + e.GetType().Name); }
    }

    // ---------------------------------------------------------------- one place every call goes through

    private async Task<(HttpStatusCode, JsonNode?)> PostAsync(string path, JsonObject json, string? bearer, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, U(path))
            { Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json") };
            if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            JsonNode? parsed = null;
            // An empty or non-JSON body yields a null node. Callers then see missing fields, not
            // an exception.
            try { parsed = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body); }
            catch (System.Text.Json.JsonException) { /* tolerate a server that doesn't send JSON */ }
            return (res.StatusCode, parsed);
        }
        // Cancellation propagates as-is instead of becoming a network error, which WaitAsync would retry.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.IO.IOException)
        { Log.Warn("sign-in request " + path + ": " + e.GetType().Name); throw new AuthException(AuthResult.Network, e.GetType().Name); }
    }

    /// <summary>
    /// A missing key, a non-string value or a blank string all come back as null.
    /// </summary>
    private static string? Str(JsonNode? n, string key)
    { try { return n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null; } catch { return null; } }

    /// <summary>
    /// Only values that read as int count. Fractions, strings or out-of-range numbers give null, so
    /// the caller's default applies.
    /// </summary>
    private static int? Int(JsonNode? n, string key)
    { try { return n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null; } catch { return null; } }

    /// <summary>
    /// Null becomes an empty string, and longer strings are cut to max characters.
    /// </summary>
    private static string Trim(string? s, int max) => s == null ? "" : s.Length > max ? s[..max] : s;
}

/// Carries the sign-in result together with the message.
public sealed class AuthException : Exception
{
    public AuthResult Result { get; }
    public AuthException(AuthResult r, string msg) : base(msg) => Result = r;
}

public enum AuthResult { Ok, Cancelled, Denied, Expired, Failed, Network }

public enum SessionCheck { Unknown, Valid, Revoked }

public enum TicketStatus { Ok, SignedOut, Outdated, Banned, SteamRequired, NotMember, Busy, Network, ServerError, Failed }
