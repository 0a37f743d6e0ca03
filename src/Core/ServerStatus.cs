using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using ALLELIN.Core.Update;

namespace ALLELIN.Core;

/// <summary>
/// Polls the current server.
/// 1. HTTP status URL → exact players/capacity/ms (us-east/eu-central style)
/// 2. localhost UDP probe → online yes/no only
/// Anything else → offline, never a guess.
/// </summary>
public sealed record ServerInfo(
    bool Known,
    bool Online,
    int? Players,      // null = not reported
    int? Capacity,
    int? PingMs,
    int Servers = 1,   // entries in the list this result was taken from
    int? Up = null     // entries that answered; null = not aggregate (old callers)
)
{
    public static readonly ServerInfo Unknown = new(false, false, null, null, null);

    /// <summary>Entries that answered. Back-compat: for pre-aggregate results this equals Online.</summary>
    public int UpCount => Up ?? (Online ? 1 : 0);
}

public static class ServerStatus
{
    // Stamp the outbound client ourselves rather than relying on the caller having used Http.
    private static readonly HttpClient Http = Stamped(new() { Timeout = TimeSpan.FromSeconds(3) });

    private static HttpClient Stamped(HttpClient h)
    {
        VersionGate.Stamp(h);
        return h;
    }

    /// <summary>Sums every listed server that answered as online; offline when none did.</summary>
    public static async Task<ServerInfo> QueryAsync(AppSettings s, CancellationToken ct = default)
    {
        var all = s.EffectiveServers();
        var results = (await Task.WhenAll(all.Select(e => QueryOneAsync(e, ct))))
            .Where(r => r.Online)
            .ToList();

        // Players sums only results that reported a count, so two servers with 40 and unreported
        // give 40; null only when none reported.
        int? players = results.Any(r => r.Players != null) ? results.Sum(r => r.Players.GetValueOrDefault()) : null;
        // Capacity needs every online result to report it, otherwise a partial sum would
        // understate the total; no online results also gives null.
        int? cap = results.Count > 0 && results.All(r => r.Capacity != null)
            ? results.Sum(r => r.Capacity!.Value) : null;
        // Best ping is the lowest among those that reported one; Min over an empty sequence of
        // int? yields null rather than throwing.
        int? ping = results.Where(r => r.PingMs != null).Select(r => r.PingMs).Min();

        // Known is always true here; Servers counts every listed entry and Up only the online
        // ones, e.g. 3 listed with 2 answering gives Servers 3, Up 2.
        return new ServerInfo(true, results.Count > 0, players, cap, ping, all.Count, results.Count);
    }

    private static async Task<ServerInfo> QueryOneAsync(ServerEntry e, CancellationToken ct)
    {
        // The parse result is ignored; host and port are only used by the localhost UDP fallback
        // below.
        AppSettings.TryParseAddress(e.Address, out var host, out var port);

        var url = e.EffectiveStatusUrl();
        if (!string.IsNullOrEmpty(url))
        {
            try
            {
                var sw = Stopwatch.StartNew();
                using var resp = await Http.GetAsync(url, ct);
                sw.Stop();
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                    var root = doc.RootElement;
                    // A missing "online" field counts as online; only an explicit JSON false marks
                    // the server down.
                    bool online = !root.TryGetProperty("online", out var on) || on.ValueKind != JsonValueKind.False;
                    int? players = root.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Number
                        ? pl.GetInt32() : null;
                    int? cap = root.TryGetProperty("capacity", out var cap_) && cap_.ValueKind == JsonValueKind.Number
                        ? cap_.GetInt32() : null;
                    // Elapsed time is clamped to at least 1 ms, so a reported ping is never zero.
                    return new ServerInfo(true, online, players, cap, (int)Math.Max(1, sw.ElapsedMilliseconds));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log.Warn($"status query {e.Name}: {ex.Message}"); }
        }

        // Fallback: probe our own UDP port if server is local
        if (AppSettings.IsLocalHost(host))
        {
            try
            {
                // This only sees UDP listeners on this machine, so it can say whether the port is
                // bound but gives no players or ping.
                bool online = IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveUdpListeners().Any(ep => ep.Port == port);
                return new ServerInfo(true, online, null, null, null);
            }
            catch (Exception ex)
            {
                Log.Warn($"udp probe: {ex.Message}");
            }
        }
        // Any path that neither got an HTTP answer nor a local listener ends as known-but-offline.
        return new ServerInfo(true, false, null, null, null);
    }
}
