using ALLELIN.Core.Install;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ALLELIN.Core;

/// <summary>
/// The game's own folder: presence, verification and repair.
/// </summary>
public static class GameFiles
{
    /// <summary>
    /// Only the executable marks the folder as holding the game; a blank directory is rejected
    /// before any path is built.
    /// </summary>
    public static bool HasGame(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "H1Z1.exe"));

    public static string Sha256(string file)
    {
        using FileStream fs = FileHasher.OpenRead(file);
        // Lowercase hex, 64 characters, so the result compares directly against lowercase manifest
        // hashes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// A fresh list on every call: each check mutates its rows' counters and states, so rows must
    /// never be shared between reports.
    /// </summary>
    public static List<CheckItem> EmptyItems() =>
    [
        new() { Key = "itemGame",   FileLabel = "H1Z1.exe · H1Emu", Icon = "game",   Group = "game" },
        new() { Key = "itemAssets", FileLabel = "Resources · CommonData", Icon = "pack", Group = "assets" },
        new() { Key = "itemLang",   FileLabel = "Assets_284 · Locale", Icon = "globe", Group = "lang" },
        new() { Key = "itemFont",   FileLabel = "simhei.ttf · ALLELIN Game Sans", Icon = "type", Group = "font" },
        new() { Key = "itemChat",   FileLabel = "h1z1-chat", Icon = "chat",   Group = "chat" }
    ];

    /// <summary>
    /// The row a grouped file belongs to. Falls back to the pack row so a new
    /// manifest group the app does not know yet still counts somewhere honest.
    /// </summary>
    private static CheckItem RowFor(CheckReport rep, string group) =>
        rep.Items.FirstOrDefault(i => i.Group == group) ?? rep.Items.First(i => i.Group == "assets");

    /// <summary>
    /// Old manifests without groups: guess from the path.
    /// </summary>
    private static string GroupOfPath(string rel)
    {
        // Backslashes are normalized and case folded first, so "UI\Resource\Fonts\x.ttf" and
        // "ui/resource/fonts/x.ttf" land in the same row.
        string n = rel.Replace('\\', '/').ToLowerInvariant();
        if (n.StartsWith("ui/resource/fonts/")) return "font";
        if (n.StartsWith("locale/") || n.StartsWith("resources/assets/assets_284")) return "lang";
        // Anything left in a subfolder counts as pack data; only top-level files belong to the
        // game row.
        return n.Contains('/') ? "assets" : "game";
    }

    /// <summary>
    /// Plan the folder against the manifest (fast or full verify) and sort every
    /// file into its row. Runs off the UI thread; reports progress.
    /// </summary>
    public static Task<CheckReport> CheckAsync(AppSettings s, CheckReport rep,
        IProgress<(double pct, int cur)> progress, CancellationToken ct, bool full = true) =>
        Task.Run(() =>
        {
            // Creating the folder may also pick and store a root in the settings when none is set
            // yet.
            OwnFolder folder = GameSetup.Create(s);
            folder.Progress = new SyncProgress(p =>
            {
                // Capped at 99 so the bar only reaches 100 with the final report, after the chat
                // row is settled.
                if (p.Total > 0)
                    progress?.Report((Math.Min(99, 100.0 * p.Done / p.Total), 0));
            });
            InstallPlan plan = folder.Plan(full ? VerifyMode.Full : VerifyMode.Fast, ct);
            rep.Folder = folder;
            rep.Plan = plan;

            // Every row starts repairable; one missing manifest file below is enough to clear it.
            foreach (CheckItem ri in rep.Items) ri.Repairable = true;
            foreach (PlannedFile f in plan.Files)
            {
                // A missing optional file neither counts toward the total nor marks the row bad.
                if (f.Action == FileAction.Missing && f.Entry.Optional) continue;
                CheckItem it = RowFor(rep, f.Entry.Group ?? GroupOfPath(f.Entry.Path));
                it.Total++;
                if (f.Action == FileAction.Ok) { it.Good++; continue; }

                bool present = File.Exists(folder.Full(f.Entry.Path));
                // Missing is sticky: once any file in the row is absent, later damaged files
                // cannot downgrade the row to Bad.
                it.State = !present || it.State == ItemState.Missing ? ItemState.Missing : ItemState.Bad;
                // A missing file has nothing in place to fix, so the row is no longer repairable;
                // a damaged file counts as fixable.
                if (f.Action == FileAction.Missing) it.Repairable = false;
                else it.Fixable++;   // damaged in place
            }
            // Pack gaps are not per-file entries, so their count is added to the assets row in one
            // step.
            if (plan.PackGapFill.Count > 0)
            {
                CheckItem pk = RowFor(rep, "assets");
                pk.Total += plan.PackGapFill.Count;
                if (pk.State != ItemState.Missing) pk.State = ItemState.Bad;
                pk.Fixable += plan.PackGapFill.Count;
            }
            // Unexpected files are moved aside on repair, so they count as something to fix.
            foreach (string q in plan.Quarantine)
            {
                CheckItem it = RowFor(rep, GroupOfPath(q));
                if (it.State != ItemState.Missing) it.State = ItemState.Bad;
                it.Fixable++;
            }

            // Rows no file touched still wait; with zero files counted they show Missing,
            // otherwise Ok. Chat is settled separately below.
            foreach (CheckItem it in rep.Items.Where(i => i.Group != "chat" && i.State == ItemState.Wait))
                it.State = it.Total == 0 ? ItemState.Missing : ItemState.Ok;

            // The chat program is a built client tree, not a manifest file.
            CheckItem chat = rep.Items.First(i => i.Group == "chat");
            chat.Total = 1;
            // Both the entry script and the Electron host must exist; either one absent marks chat
            // missing.
            bool chatOk = !string.IsNullOrEmpty(s.ChatDir)
                          && File.Exists(Path.Combine(s.ChatDir, "main.js"))
                          && File.Exists(GameLauncher.ChatExe(s.ChatDir));
            chat.State = chatOk ? ItemState.Ok : ItemState.Missing;
            chat.Good = chatOk ? 1 : 0;
            // Repair never rebuilds the chat tree, so this row is never repairable.
            chat.Repairable = false;

            // The second value is the index of the last row, signalling that every row is
            // finished.
            progress?.Report((100, rep.Items.Count - 1));
            return rep;
        }, ct);

    /// <summary>
    /// Apply the plan from the last check: link, copy, download and quarantine
    /// what it found. Returns the number of failures (0 = done, 1 when no check ran).
    /// </summary>
    public static Task<int> RepairAsync(CheckReport rep,
        IProgress<(double pct, int done, int total)> progress,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Without a prior check there is no plan to apply; 1 reads as a single failure to the
            // caller.
            if (rep.Folder == null || rep.Plan == null) return 1;
            // At least 1, so the fraction below never divides by zero when nothing is fixable.
            int total = Math.Max(1, rep.FixCount);
            int done = 0;
            string? last = null;
            progress?.Report((0, 0, total));
            rep.Folder.Progress = new SyncProgress(p =>
            {
                // Only count a file once it starts, so the bar can actually reach 100%.
                if (p.Phase != "write") return;
                // Several write reports for the same file advance the counter once; done never
                // passes total.
                if (p.File != last) { last = p.File; done = Math.Min(total, done + 1); }
                // Byte-level progress is used when the engine reports a total; otherwise the file
                // count drives the bar.
                progress?.Report((p.Total > 0 ? 100.0 * p.Done / p.Total : 100.0 * done / total, done, total));
            });
            ApplyResult res = rep.Folder.Apply(rep.Plan, ct);

            foreach (string n in res.Notes) Log.Info("repair note: " + n);
            Log.Info($"ALLELIN folder {rep.Folder.Root}: linked {res.Linked}, copied {res.Copied}, "
                     + $"downloaded {res.Downloaded}, quarantined {res.Quarantined}, "
                     + $"link fallbacks {res.LinkFallbacks}, failed {res.Failed}");
            // Final report at 100 even when fewer files were written than counted as fixable.
            progress?.Report((100, total, total));
            return res.Failed;
        }, ct);

    /// <summary>
    /// Invokes the callback on the reporting thread instead of posting to a captured context, so
    /// counters update in order inside the worker.
    /// </summary>
    private sealed class SyncProgress : IProgress<InstallProgress>
    {
        private readonly Action<InstallProgress> _a;
        public SyncProgress(Action<InstallProgress> a) => _a = a;
        public void Report(InstallProgress v) => _a(v);
    }
}

/// <summary>
/// A started client.
/// </summary>
public sealed class GameRun
{
    public System.Diagnostics.Process? Process;
    public int Pid;
    public DateTime StartedUtc;
    public bool DiedEarly;
    public object? Tag;
}

/// <summary>
/// A launch failure worth showing as text. Carries a RESOURCE KEY and lets the
/// view resolve it, so the message follows the active language.
/// </summary>
public sealed class LaunchException(string key, Exception? inner = null) : Exception(key, inner)
{
    public string Key { get; } = key;
}

public static class GameLauncher
{
    public const string GameProcess = "H1Z1";
    /// <summary>
    /// Win32 error raised when the user declines the UAC prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;
    /// <summary>Attempts per launch, crash retries included.</summary>
    public const int MaxAttempts = 3;

    /// <summary>The chat's Electron host inside its node_modules.</summary>
    public static string ChatExe(string chatDir) =>
        Path.Combine(chatDir ?? "", "node_modules", "electron", "dist", "electron.exe");

    /// <summary>
    /// The OS process for the game. Process.Start's HasExited/Id go stale because
    /// the game re-parents, so we always resolve the real one by image name.
    /// </summary>
    public static System.Diagnostics.Process? FindGame() =>
        System.Diagnostics.Process.GetProcessesByName(GameProcess).FirstOrDefault();

    public static bool IsGameRunning() =>
        System.Diagnostics.Process.GetProcessesByName(GameProcess).Length > 0;

    /// <remarks>
    /// A valid ticket wins over the configured session id. Only letters, digits,
    /// '-' and '_' survive; an empty result collapses to 0, which is "guest".
    /// </remarks>
    public static string BuildArguments(AppSettings s, string? ticket = null, bool forLog = false)
    {
        // A malformed ticket is ignored and the configured session id used instead; a null id
        // becomes "0".
        string raw = IsTicket(ticket) ? ticket! : (s.SessionId ?? "0");
        string sid = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // Filtering can leave nothing, for example "{}" → "", which then becomes "0".
        if (sid.Length == 0) sid = "0";
        // Real values never reach the diagnostic log.
        if (forLog && sid != "0") sid = IsTicket(ticket) ? "<ticket>" : "<hidden>";
        // The result is not checked here; StartGameAsync rejects a bad address before arguments
        // are built.
        AppSettings.TryParseAddress(s.ServerAddress, out string host, out int port);
        string args = "sessionid={\"sessionId\":\"" + sid + "\",\"gameVersion\":2}";
        // Only an absolute http or https address is passed on; anything else omits the argument
        // entirely.
        if (Uri.TryCreate((s.GameCrashUrl ?? "").Trim(), UriKind.Absolute, out Uri? crash)
            && crash.Scheme is "http" or "https")
            args += " gamecrashurl=" + crash.AbsoluteUri;
        args += " server=" + host + ":" + port;
        return args;
    }

    /// <summary>True when the H1Emu chat process is running (unelevated or RunAsAdmin).</summary>
    public static bool IsChatRunning(AppSettings s)
    {
        string target = Path.GetFullPath(ChatExe(s.ChatDir));
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("electron"))
        {
            // Matching on the full executable path keeps other Electron apps from counting as
            // chat.
            try { if (string.Equals(p.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (System.ComponentModel.Win32Exception) { if (s.ChatElevated) return true; }
            catch (InvalidOperationException) { }
        }
        return false;
    }

    /// <summary>
    /// Start H1Emu chat. "direct" = plain process; "task" = run a prepared Task
    /// Scheduler task; "off" = caller handles it.
    /// </summary>
    public static async Task<bool> StartChatAsync(AppSettings s)
    {
        string mode = (s.ChatStartMode ?? "direct").ToLowerInvariant();
        // "off" reports success so the caller still goes on to launch the game.
        if (mode == "off") return true;
        try
        {
            if (IsChatRunning(s)) return true;
            if (mode == "task")
            {
                if (string.IsNullOrWhiteSpace(s.ChatTaskName)) return false;
                if (!string.IsNullOrWhiteSpace(s.ChatFlagFile))
                    File.WriteAllText(s.ChatFlagFile, "");
                var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe")
                                                            { UseShellExecute = false, CreateNoWindow = true,
                                                              WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                psi.ArgumentList.Add("/run");
                psi.ArgumentList.Add("/tn");
                psi.ArgumentList.Add(s.ChatTaskName);
                var p = System.Diagnostics.Process.Start(psi)!;
                await p.WaitForExitAsync();
                // Only schtasks' own exit code is checked, not whether chat actually came up.
                return p.ExitCode == 0;
            }
            string exe = ChatExe(s.ChatDir);
            if (!File.Exists(exe) || !File.Exists(Path.Combine(s.ChatDir, "main.js"))) return false;
            // The chat folder is quoted so a path with spaces reaches Electron as one argument.
            var si = new System.Diagnostics.ProcessStartInfo(exe, "\"" + s.ChatDir + "\"")
            {
                WorkingDirectory = s.ChatDir,
                UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            // With the runas verb, declining UAC throws and the catch below reports false.
            if (s.ChatElevated) si.Verb = "runas";
            System.Diagnostics.Process.Start(si);
            await Task.Delay(800);  // let it detach before the game boots
            return true;
        }
        catch (Exception ex) { Log.Error("chat start failed", ex); return false; }
    }

    /// <summary>A chat ticket: 64 lowercase hex, never a username.</summary>
    public static bool IsTicket(string? t) =>
        t is { Length: 64 } && t.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Run the client and wait for it to either settle or fail. Throws
    /// <see cref="LaunchException"/> for anything short of success.
    /// </summary>
    public static async Task<System.Diagnostics.Process> StartGameAsync(
        AppSettings s, Action<int, int>? onRetry = null, string? ticket = null)
    {
        if (!GameFiles.HasGame(s.AllelinDir))
            throw new LaunchException("errSetupFirst");
        if (!AppSettings.TryParseAddress(s.ServerAddress, out _, out _))
            throw new LaunchException("errAddr");
        ApplyDisplayMode(s);
        IGameRunner runner = new ProcessGameRunner(s, ticket);
        // A no-op callback stands in for a missing one, so the retry loop never checks for null.
        GameRun run = await RunWithRetryAsync(runner, onRetry ?? ((_, _) => { }), MaxAttempts);
        // A surviving run may still carry no process handle, in which case this returns null.
        return run.Process!;
    }

    public static void ApplyDisplayMode(AppSettings s)
    {
        try
        {
            // Settings are never written while the game runs or into a folder the launcher does
            // not own.
            if (IsGameRunning() || !OwnFolder.IsOwnFolder(s.AllelinDir)) return;
            if (DisplayMode.Apply(s.AllelinDir, s.DisplayMode))
                Log.Info("display mode -> " + DisplayMode.Normalize(s.DisplayMode));
        }
        catch (Exception ex) { Log.Warn("display mode not written: " + ex.Message); }
    }

    /// <summary>
    /// Start until the client survives the watch window. Only the known startup
    /// crash is retried; any other early death ends the launch.
    /// </summary>
    public static async Task<GameRun> RunWithRetryAsync(IGameRunner runner, Action<int, int> onRetry,
        int maxAttempts = MaxAttempts)
    {
        for (int attempt = 1; ; attempt++)
        {
            GameRun run = await runner.StartAndWatchAsync();
            // A run that outlives the watch window is success, whatever happens afterwards.
            if (!run.DiedEarly) return run;

            CrashKind kind = await runner.WhyDidItDieAsync(run);
            Log.Warn($"game pid {run.Pid} ended during start (attempt {attempt}/{maxAttempts}): {kind}");
            if (kind != CrashKind.KnownStartupCrash)
                throw new LaunchException("errGameQuit");
            // With 3 attempts, the third known crash ends the launch instead of starting a fourth.
            if (attempt >= maxAttempts)
                throw new LaunchException("errGameCrashLoop");
            Log.Info($"known startup crash 0x28043a387 -> starting again ({attempt + 1}/{maxAttempts})");
            onRetry(attempt + 1, maxAttempts);
        }
    }

    /// <summary>HasExited, or whether the game is gone when the handle cannot tell.</summary>
    public static bool HasExited(System.Diagnostics.Process p)
    {
        // The handle can throw when it does not track the process; then the by-name lookup
        // decides.
        try { return p.HasExited; }
        catch { return !IsGameRunning(); }
    }

    /// <summary>
    /// Watch window. Only early deaths are actionable: the client stays up for
    /// minutes once it is genuinely running.
    /// </summary>
    public static readonly TimeSpan WatchWindow = TimeSpan.FromSeconds(25);

    private sealed class ProcessGameRunner(AppSettings s, string? ticket) : IGameRunner
    {
        public async Task<GameRun> StartAndWatchAsync()
        {
            // No second copy: a retry waits for the dying one to be gone first.
            for (int wait = 0; wait < 20 && IsGameRunning(); wait++) await Task.Delay(500);
            // A copy that is still running is adopted as this run, without starting another.
            if (IsGameRunning())
                return new GameRun { Process = FindGame(), Pid = FindGame()?.Id ?? 0,
                                     StartedUtc = DateTime.UtcNow };

            DateTime t0 = DateTime.UtcNow;
            System.Diagnostics.Process? p;
            try
            {
                // UseShellExecute=true: the game hands off to a re-parented process
                // and Process.Start's own handle stops tracking it, so we find the OS
                // process by name. Verb=runas goes through a UAC prompt.
                p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(s.AllelinDir, "H1Z1.exe"),
                    GameLauncher.BuildArguments(s, ticket))
                { WorkingDirectory = s.AllelinDir, UseShellExecute = true, Verb = "runas",
                  WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal });
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                throw new LaunchException("errUac", ex);   // declined the UAC prompt
            }
            catch (Exception ex)
            {
                Log.Error("game start", ex);
                throw new LaunchException("errGameStart", ex);
            }

            int pid = 0;
            try { pid = p?.Id ?? 0; } catch (InvalidOperationException) { }
            Log.Info($"game started pid {pid}: " + GameLauncher.BuildArguments(s, ticket, forLog: true));

            var run = new GameRun
            {
                Process = p, Pid = pid, StartedUtc = t0
            };
            // Polled every 500 ms across 25 seconds, so death is detected about half a second late
            // at most.
            while (DateTime.UtcNow - t0 < GameLauncher.WatchWindow)
            {
                await Task.Delay(500);
                // Process.Start usually handed off to a re-parented game. A direct
                // crash leaves no live process after this watch window.
                if (p != null && GameLauncher.HasExited(p) && !GameLauncher.IsGameRunning())
                { run.DiedEarly = true; break; }
            }
            return run;
        }

        public async Task<CrashKind> WhyDidItDieAsync(GameRun run)
        {
            // Without a pid, events cannot be matched to this run.
            if (run.Pid == 0) return CrashKind.NoReport;
            // The crash entry may reach the event log a moment after the process is gone.
            for (int i = 0; i < 10; i++)
            {
                List<string>? events = await Task.Run(() =>
                    StartupCrash.ReadAppErrorEvents(run.StartedUtc.AddSeconds(-2), 50));
                // Null means the log could not be read at all, so waiting longer would not help.
                if (events == null) return CrashKind.NoReport;
                CrashKind kind = StartupCrash.Classify(events, run.Pid);
                // The default kind means no matching event yet; anything else is final.
                if (kind != default) return kind;
                await Task.Delay(500);
            }
            return CrashKind.NoReport;
        }
    }

    /// <summary>
    /// Close the game, including a copy started elevated that we hold no handle
    /// to, without closing the launcher. The image names are fixed here (never
    /// built from user input), so the elevated kill cannot be steered at another
    /// process. Returns true when the game is gone.
    /// </summary>
    public static async Task<bool> ForceCloseAsync(System.Diagnostics.Process? started)
    {
        // The handle is tried first, then image names, because a re-parented or elevated copy has
        // no handle here.
        try { if (started != null && !HasExited(started)) started.Kill(entireProcessTree: true); }
        catch (Exception ex) { Log.Warn("kill handle: " + ex.Message); }
        foreach (string image in new[] { GameProcess, GameProcess + "_FP" })
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(image))
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) { Log.Warn("kill " + image + ": " + ex.Message); }
            }
        // Killing is asynchronous; the pause gives the processes time to vanish before checking.
        await Task.Delay(800);
        if (!IsGameRunning()) return true;

        // Still up: our own token cannot touch it, so ask for an elevated
        // taskkill of just those two image names.
        try
        {
            var killer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "taskkill.exe",
                "/F /IM " + GameProcess + ".exe /IM " + GameProcess + "_FP.exe")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            if (killer != null) await killer.WaitForExitAsync();
        }
        catch (Exception ex) { Log.Warn("elevated taskkill: " + ex.Message); }
        // Waits again so the exit of the elevated taskkill settles before the final check.
        await Task.Delay(800);
        return !IsGameRunning();
    }
}

public interface IGameRunner
{
    Task<GameRun> StartAndWatchAsync();
    Task<CrashKind> WhyDidItDieAsync(GameRun run);
}
