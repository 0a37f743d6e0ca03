using System.IO;
using static ALLELIN.Core.Update.UpdatePolicy;

namespace ALLELIN.Core.Update;

/// <summary>The launcher's whole update brain, dependencies injected so the decisions are testable
/// without a network, a window or a process. Checks are serialized, so a second check never stacks a
/// second download; the installer's hash is checked again right before it is launched.</summary>
public sealed class UpdateService
{
    private readonly UpdateDownloader _dl;
    private readonly IReadOnlyDictionary<string, byte[]> _keys;
    private readonly Func<bool> _gameRunning;
    private readonly Func<bool> _busy;
    private readonly IFailedVersionStore _failed;
    private readonly IInstallerStarter _starter;

    public Version Current { get; }
    public string WorkDir { get; }
    /// <summary>The manifest URL actually used - what <see cref="CheckAndDownloadAsync"/> polls.
    /// Set through the constructor; without one it is <see cref="UpdatePolicy.FeedUrl"/>.</summary>
    public Uri Feed { get; }

    /// <summary>The update whose verified installer is on disk, or null.</summary>
    public UpdateInfo? Ready { get; private set; }
    /// <summary>Where <see cref="Ready"/>'s installer sits on disk.</summary>
    public string? ReadyPath { get; private set; }
    /// <summary>The manifest status of the last check, for diagnostics.</summary>
    public ManifestStatus LastStatus { get; private set; }
    /// <summary>The short reason a check failed (a <see cref="UpdateException"/> reason, else the
    /// exception type), or null after a successful check.</summary>
    public string? LastError { get; private set; }

    public static string DefaultWorkDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLELIN", "updates");

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="failed">The ledger of the version the bootstrap rolled back. Defaults to an in-memory one.</param>
    /// <param name="starter">How the installer is launched (elevation + prompt). Defaults to the real one.</param>
    /// <param name="keys">The trusted manifest-key table; defaults to the built-in one.</param>
    /// <param name="feed">The manifest URL; null = <see cref="UpdatePolicy.FeedUrl"/>.</param>
    public UpdateService(UpdateDownloader dl, Version current, string workDir,
        Func<bool> gameRunning, Func<bool> busy,
        IFailedVersionStore? failed = null, IInstallerStarter? starter = null,
        IReadOnlyDictionary<string, byte[]>? keys = null, Uri? feed = null)
    {
        _dl = dl;
        Current = Normalize(current);
        WorkDir = workDir;
        _gameRunning = gameRunning ?? (() => false);
        _busy = busy ?? (() => false);
        _failed = failed ?? new MemoryFailedVersionStore();
        _starter = starter ?? new ShellInstallerStarter();
        _keys = keys ?? UpdateKeys.Trusted;
        Feed = feed ?? FeedUrl;
    }

    /// <summary>Fetch, parse, trust-check and download if newer. A failed check leaves the launcher
    /// usable, and the next one retries. Returns true when an update is ready to install
    /// (this call or an earlier one).</summary>
    public async Task<bool> CheckAndDownloadAsync(CancellationToken ct)
    {
        // A second check while one runs must not start a second download.
        if (!await _gate.WaitAsync(0, ct)) return Ready is not null;
        try
        {
            LastError = null;
            // Drop the rollback ledger once the installed build has moved past it.
            var bad = _failed.Get();
            // Once the installed build is at or past the rolled-back one, the ledger no longer
            // applies and is cleared.
            if (bad is not null && bad <= Current) _failed.Clear();

            var bytes = await _dl.FetchManifestAsync(Feed, ct);
            if (bytes is null)
            {
                // A null manifest is treated as "nothing newer" so it drops any earlier offer
                // without logging a warning.
                LastStatus = ManifestStatus.NotNewer;   // no manifest published yet: nothing to diagnose
                return Drop();
            }
            var parsed = UpdateManifest.Read(bytes, _keys, Current);
            LastStatus = parsed.Status;
            if (!parsed.Ok)
            {
                // NotNewer is the normal outcome when up to date, so only other statuses are
                // logged.
                if (parsed.Status != ManifestStatus.NotNewer)
                    Log.Warn($"update: manifest rejected ({parsed.Status})");
                return Drop();
            }
            var info = parsed.Info!;

            // Example: with 2.3.0 rolled back, a feed at 2.3.0 is refused but 2.3.1 is downloaded.
            if (bad is not null && info.Version <= bad)
            {
                // A rolled-back build is not offered again.
                Log.Warn($"update: {Short(info.Version)} was rolled back on this PC; waiting for a newer build");
                return Drop();
            }
            // The same version and hash with the file still on disk skips a redundant download.
            if (Ready is not null && Ready.Version == info.Version && Ready.Sha256 == info.Sha256 && File.Exists(ReadyPath))
                return true;

            Log.Info($"update: {Short(info.Version)} available (now {Short(Current)}), downloading");
            var path = await _dl.DownloadAsync(info, WorkDir, ct);
            // Ready and ReadyPath are set together only after DownloadAsync returns, so a failed
            // download leaves the earlier offer intact.
            Ready = info; ReadyPath = path;
            Log.Info($"update: {Short(info.Version)} downloaded and verified");
            return true;
        }
        catch (OperationCanceledException) { return Ready is not null; }
        catch (Exception e)
        {
            LastError = e is UpdateException ue ? ue.Reason : e.GetType().Name;
            Log.Warn("update: check failed: " + LastError + " - " + e.Message);
            return Ready is not null;   // a failed re-check must not un-offer an earlier download
        }
        finally { _gate.Release(); }
    }

    /// <summary>Nothing installable: abandon any earlier offer.</summary>
    private bool Drop() { Ready = null; ReadyPath = null; return false; }

    // ---------- the decisions the UI acts on ----------

    /// <summary>A ready update the user cannot wait out.</summary>
    public bool IsRequired => Ready != null && Ready.IsRequiredFor(Current);

    /// <summary>The installer closes the launcher, so offer it only when it is safe to do so.</summary>
    public bool CanPromptNow => Ready != null && !_gameRunning() && !_busy();

    /// <summary>The user said yes: check the installer's hash again and spawn it elevated.
    /// The caller then closes the launcher.</summary>
    public InstallStart StartInstall(string language)
    {
        if (Ready == null || ReadyPath == null) return InstallStart.NotReady;
        if (_gameRunning() || _busy()) return InstallStart.Deferred;

        // An unknown language code falls back to "en" so the installer always gets a code from
        // Loc.Codes.
        var lang = Array.IndexOf(Loc.Codes, language) >= 0 ? language : "en";
        try
        {
            // Held open with read-only sharing from the hash check until the launch, so the bytes
            // that were checked are the bytes that run.
            using var fs = new FileStream(ReadyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!UpdateDownloader.HashMatches(fs, Ready))
            {
                Log.Warn("update: downloaded installer changed on disk - deleted, will download again");
                // The stream is disposed before deleting because the open handle would block the
                // delete.
                fs.Dispose();
                try { File.Delete(ReadyPath); } catch (Exception) { }
                Drop();
                return InstallStart.FileChanged;
            }
            var started = _starter.Start(ReadyPath, "/S /UPDATE /LANG=" + lang);
            Log.Info(started ? $"update: installer {Short(Ready.Version)} started" : "update: UAC prompt declined");
            return started ? InstallStart.Started : InstallStart.Declined;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Log.Warn("update: installer cannot be opened: " + e.Message);
            // An installer that cannot be opened is dropped so the next check downloads it again.
            Drop();
            return InstallStart.FileChanged;
        }
    }
}

public enum InstallStart { NotReady, Deferred, FileChanged, Started, Declined }
