using ALLELIN.Core.Install;

namespace ALLELIN.Core;

/// <summary>
/// Glue between on-disk settings and the install engine: the game manifest from
/// the app folder, extra source/pool paths, prepare, apply. Nothing here spawns
/// or shell-executes anything.
/// </summary>
public static class GameSetup
{
    public static string ManifestFile =>
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "game-manifest.json");

    /// <summary>Game files shipped next to the app.</summary>
    public static string BundledFiles =>
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "GameFiles");

    private static GameManifest? _manifest;
    private static DateTime _manifestTime;

    /// <summary>
    /// Cached behind the file timestamp, so repeated checks do not re-read and
    /// re-parse the manifest on every probe.
    /// </summary>
    public static GameManifest Manifest
    {
        get
        {
            // A missing manifest file yields a fixed sentinel time, so the cache still works
            // without re-reading.
            DateTime stamp = System.IO.File.GetLastWriteTimeUtc(ManifestFile);
            // Any change of write time, forwards or backwards, forces a reload.
            if (_manifest == null || stamp != _manifestTime)
            {
                _manifest = GameManifest.Load(ManifestFile);
                _manifestTime = stamp;
            }
            return _manifest;
        }
    }

    /// <summary>Known sources: the optional original link first, then auto-detected copies.</summary>
    public static List<string> Sources(AppSettings s)
    {
        var seeds = new List<string>();
        // The configured game folder goes first, so it wins when the detector keeps order.
        if (!string.IsNullOrWhiteSpace(s.GameDir)) seeds.Add(s.GameDir);
        seeds.AddRange(s.ExtraSources ?? new());
        return InstallLocator.Detect(s.AllelinDir, seeds);
    }

    /// <summary>Pool folders: the chat pack first, then the bundled files, then any extras.</summary>
    public static List<string> Pools(AppSettings s)
    {
        var pools = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.ChatDir))
            pools.Add(System.IO.Path.Combine(s.ChatDir, "game-packs"));
        pools.Add(BundledFiles);
        pools.AddRange((s.ExtraPools ?? new()).Where(x => !string.IsNullOrWhiteSpace(x)));
        // A pool inside the target folder would copy files onto themselves, so it is dropped;
        // duplicates differing only by case go too.
        return pools.Where(x => !InstallLocator.IsSameOrInside(x, s.AllelinDir))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static OwnFolder Create(AppSettings s, IEnumerable<string>? sources = null)
    {
        // The root must be chosen before the folder object captures it.
        EnsureRoot(s, sources);
        GameManifest m = Manifest;
        var folder = new OwnFolder(s.AllelinDir, m) { Language = s.Language, AllowLinks = s.AllowHardLinks };
        // An explicit (even empty) list means the caller already walked Sources(s).
        folder.Sources.AddRange(sources ?? Sources(s));
        folder.Pools.AddRange(Pools(s));
        // A downloader is attached only when the manifest names any remote source.
        if (!string.IsNullOrWhiteSpace(m.DownloadBaseUrl)
            || m.Files.Any(f => !string.IsNullOrWhiteSpace(f.Url)))
            folder.Downloader = new HttpFileDownloader(m.DownloadBaseUrl);
        return folder;
    }

    public static void EnsureRoot(AppSettings s, IEnumerable<string>? sources = null)
    {
        // An existing choice is kept, even when the folder does not exist yet.
        if (!string.IsNullOrWhiteSpace(s.AllelinDir)) return;
        s.AllelinDir = ChooseRoot((sources ?? Sources(s)).FirstOrDefault());
    }

    /// <summary>New generated folders stay off the system drive when possible.</summary>
    public static string ChooseRoot(string? firstSource)
    {
        string system = OwnFolder.DefaultRoot;
        try
        {
            // An already-set-up system folder keeps precedence, and a source on the same volume
            // has no reason to move off it.
            if (firstSource == null || OwnFolder.IsOwnFolder(system)
                || NativeFs.SameVolume(firstSource, system)) return system;
            // Only a named NTFS volume qualifies.
            (_, string fs, bool named) = NativeFs.VolumeInfo(firstSource);
            if (!named || !string.Equals(fs, "NTFS", StringComparison.OrdinalIgnoreCase))
                return system;
            var drive = new DriveInfo(NativeFs.VolumeRoot(firstSource));
            // Removable or not-ready drives would leave the game unreachable later.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) return system;
            string candidate = System.IO.Path.Combine(drive.RootDirectory.FullName, "ALLELIN", "H1Z1");
            return OwnFolder.CanUse(candidate) ? candidate : system;
        }
        catch (Exception ex)
        {
            Log.Warn("choose ALLELIN folder: " + ex.Message);
            return system;
        }
    }

    /// <summary>
    /// Make the ALLELIN folder ready to start. Files still missing or failed after
    /// the pre-launch pass are reported so the UI can tell the player what to
    /// re-link instead of launching a broken game.
    /// </summary>
    public static PrepareResult Prepare(AppSettings s, out List<string> missing,
        CancellationToken ct = default)
    {
        missing = new List<string>();
        OwnFolder folder = Create(s);
        if (!OwnFolder.IsOwnFolder(folder.Root)) return PrepareResult.NeedSetup;
        OwnFolder.PreLaunchResult pre;
        try { pre = folder.PreLaunch(VerifyMode.Fast, ct); }
        catch (System.IO.IOException ex) { Log.Warn("prepare: " + ex.Message); return PrepareResult.Busy; }
        missing.AddRange(pre.Missing);
        if (pre.Applied != null)
            missing.AddRange(pre.Applied.FailedPaths.Except(missing));
        if (pre.Ready) return PrepareResult.Ok;
        if (pre.PackGapUnfixable) return PrepareResult.PackGap;
        // A running game can block writes, so busy is preferred over broken.
        if (GameLauncher.IsGameRunning()) return PrepareResult.Busy;
        return PrepareResult.Broken;
    }
}

public enum PrepareResult
{
    Ok,
    /// <summary>The folder is not a ALLELIN folder yet.</summary>
    NeedSetup,
    /// <summary>The game is running or the folder is in use; quit it and retry.</summary>
    Busy,
    /// <summary>Files that no source or download could fix.</summary>
    Broken,
    /// <summary>Part of the pack is missing and there is no way to refill it from here.</summary>
    PackGap
}
