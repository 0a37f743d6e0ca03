using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using static ALLELIN.Core.Update.UpdatePolicy;

namespace ALLELIN.Core.Update;

/// <summary>Tracks whether this launcher is outdated - from the site's 426 answer or from the signed
/// manifest - and stamps API clients with the <c>X-ALLELIN-Launcher</c> header carrying the real build,
/// so the site can decide against its minimum.
/// <para>The UI announcement (<see cref="Changed"/>) only says the state changed; the UI re-reads the
/// authoritative <see cref="Outdated"/>.</para></summary>
public static class VersionGate
{
    public const string Header = "X-ALLELIN-Launcher";

    public static readonly Version Current = Normalize(typeof(VersionGate).Assembly.GetName().Version);

    /// <summary>Current version in its short form, as sent in the header.</summary>
    public static string Value => Short(Current);

    // Guarded because an answer can arrive on a non-UI thread while the UI reads the pair.
    private static readonly object Gate = new();
    private static bool _byServer;      // the site's 426
    private static bool _byManifest;    // a newer signed build sits in the feed
    private static string? _min;

    private static DateTime _lastProbeUtc = DateTime.MinValue;

    private static readonly HttpClient Probe;

    static VersionGate()
    {
        // Redirects are not followed so a 426 from the status endpoint is seen as is, not replaced
        // by the redirect target.
        Probe = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        Stamp(Probe);
    }

    /// <summary>Raised when <see cref="Outdated"/> flips, from whatever thread learned the answer,
    /// so the subscriber marshals to its dispatcher.</summary>
    public static event Action? Changed;

    /// <summary>Raised by <see cref="RequestUpdate"/>: the user asked to apply the available build.</summary>
    public static event Action? UpdateRequested;

    /// <summary>True when the site or the signed manifest says this launcher is outdated.</summary>
    public static bool Outdated { get { lock (Gate) return _byServer || _byManifest; } }

    public static string? MinVersion { get { lock (Gate) return _min; } }

    public static void Stamp(HttpClient http)
    {
        if (!http.DefaultRequestHeaders.Contains(Header))
            http.DefaultRequestHeaders.TryAddWithoutValidation(Header, Value);
    }

    public static void Stamp(HttpRequestMessage req)
    {
        if (!req.Headers.Contains(Header)) req.Headers.TryAddWithoutValidation(Header, Value);
    }

    /// <summary>Feed every API answer in. Only the lifecycle gate's 426 flips this; any other answer
    /// clears the site's verdict and must NOT announce an update that does not exist.</summary>
    public static bool Observe(HttpStatusCode code, string? body)
    {
        // Any non-426 answer clears only the site flag; a manifest-required state stays in force.
        if (code != HttpStatusCode.UpgradeRequired) { SetServer(false, null); return false; }
        string? min = null;
        try
        {
            // An empty body parses as "{}" so a bare 426 still marks the launcher outdated.
            using var j = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = j.RootElement;
            // A 426 with a different string error is some other condition and leaves the state
            // unchanged.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.String
                && err.GetString() != "LAUNCHER_OUTDATED")
                return false;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("minVersion", out var mn) && mn.ValueKind == JsonValueKind.String)
            {
                var parsed = ParseVersion(mn.GetString());
                if (parsed is not null) min = Short(parsed);     // parse validates; the UI gets the normalized form
            }
        }
        catch (JsonException) { }                     // still outdated: the service said so

        SetServer(true, min);
        return true;
    }

    /// <summary>Feed the signed manifest in. Min comes from the feed, not the header, so the gate
    /// does not wait for a 426 that may never come.</summary>
    public static void SetManifestRequired(bool required, Version? min)
    {
        bool changed;
        lock (Gate)
        {
            var was = _byServer || _byManifest;
            _byManifest = required;
            // A null min keeps the last known minimum instead of erasing it.
            if (required && min is not null) _min = Short(min);
            // Changed fires only when the combined Outdated value flips, not on every update of
            // either source.
            changed = was != (_byServer || _byManifest);
        }
        if (changed)
        {
            Log.Info("version gate (manifest): " + (required ? "update required" : "ok"));
            // Events are raised outside the lock so a subscriber cannot deadlock against Gate.
            Changed?.Invoke();
        }
    }

    private static void SetServer(bool outdated, string? min)
    {
        bool changed;
        lock (Gate)
        {
            var was = _byServer || _byManifest;
            _byServer = outdated;
            if (outdated && min != null) _min = min;
            changed = was != (_byServer || _byManifest);
        }
        if (changed)
        {
            Log.Info("version gate (site): " + (outdated ? "this launcher " + Value + " is below the minimum " + (min ?? "?") : "ok"));
            Changed?.Invoke();
        }
    }

    /// <summary>Asks the <see cref="UpdateRequested"/> sink to apply the available build.</summary>
    public static void RequestUpdate() => UpdateRequested?.Invoke();

    /// <param name="every">Throttle: at most one probe per this interval, so callers can hang it off a
    /// hot per-second loop (play-poll, client heartbeat) without a request per tick.</param>
    public static async Task ProbeAsync(Uri webBase, TimeSpan every, CancellationToken ct = default)
    {
        // The timestamp is taken before the request, so a slow or failed probe still counts
        // against the interval.
        lock (Gate) { if (DateTime.UtcNow - _lastProbeUtc < every) return; _lastProbeUtc = DateTime.UtcNow; }
        try
        {
            using var resp = await Probe.GetAsync(new Uri(webBase, "api/public/status"), ct).ConfigureAwait(false);
            // Other error statuses are ignored rather than fed to Observe, so an outage does not
            // clear the site's verdict.
            if (resp.StatusCode == HttpStatusCode.UpgradeRequired || resp.IsSuccessStatusCode)
                Observe(resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Warn("version gate probe: " + e.GetType().Name); }
    }

    public static void ResetForTests()
    {
        lock (Gate) { _byServer = _byManifest = false; _min = null; _lastProbeUtc = DateTime.MinValue; }
    }
}
