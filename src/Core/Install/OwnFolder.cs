using System.Collections.Frozen;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ALLELIN.Core.Install;

/// <summary>
/// The whole H1Z1 install for ALLELIN lives here, and only here: one folder the
/// solution owns from top to bottom. Read-only sources are never opened for writing.
/// Other launchers' installs and other emulators are never touched.
/// </summary>
public sealed class OwnFolder
{
    public const string StateDirName = "_allelin";       // holds state.json; created on Apply()
    public const string QuarantineDirName = "_quarantine";
    public const string MarkerName = "allelin-folder.json";
    public const string NewSuffix = ".allelin-new";

    private VerifyCache? _cache;
    private readonly Dictionary<string, bool> _volumeOk = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Separator between the .zip path and the entry name inside an install-pool zip.</summary>
    public const char ZipSep = '|';

    public string Root { get; }
    public GameManifest Manifest { get; }
    public List<string> Sources { get; } = [];          // priority order, read-only
    public List<string> Pools { get; } = [];            // local pools
    public IFileDownloader? Downloader { get; set; }    // null: missing files aren't fetched
    public bool AllowLinks { get; set; } = true;
    public string Language { get; set; } = "zh-TW";
    public IProgress<InstallProgress>? Progress { get; set; }

    /// <summary>Creates one link: (ok, win32Error). Replaceable for tests.</summary>
    public Func<string, string, (LinkResult, int)> Linker { get; set; } = (n, e) =>
    { var r = NativeFs.TryHardLink(n, e, out var err); return (r, err); };

    public OwnFolder(string root, GameManifest manifest)
    {
        // A root that cannot be normalized fails here rather than at the first write.
        Root = InstallLocator.Norm(root) ?? throw new ArgumentException("root");
        Manifest = manifest;
    }

    /// <summary>Default location: under the user's local application data.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLELIN", "H1Z1");

    /// <summary>
    /// Where ALLELIN keeps its bookkeeping. Deliberately a ALLELIN-*named* subfolder of the
    /// install (not a hidden dot-folder) so a user's cleanup of "non-standard stuff" in
    /// the install folder can't delete the state ALLELIN itself relies on. Anything in it
    /// is throwaway cache and simply rebuilds on the next check.
    /// </summary>
    public string StateDir => Path.Combine(Root, StateDirName);
    public string CacheFile => Path.Combine(StateDir, "state.json");
    public string MarkerFile => Path.Combine(StateDir, MarkerName);

    /// <summary>True when the folder carries our marker.</summary>
    public static bool IsOwnFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, StateDirName, MarkerName));

    /// <summary>
    /// The folder may be used by ALLELIN if it is empty (or does not exist yet) or already
    /// one of ours. Anything else — e.g. a JSEmu install — is someone else's. No prompt,
    /// no detection logic worth testing: refuse, and let the caller run with the default
    /// launcher instead (same as when *no* compatible install was found).
    /// </summary>
    public static bool CanUse(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        // A missing path can be used unless a file sits at that name.
        if (!Directory.Exists(dir)) return !File.Exists(dir);   // a file in the way: no
        return IsOwnFolder(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();
    }

    // ----- Creating the folder -------------------------------------------

    /// <summary>
    /// Writes our marker (and rejects a non-empty folder that is someone else's,
    /// or a folder that overlaps a source or pool).
    /// </summary>
    public void Init()
    {
        if (!CanUse(Root)) throw new NotOurFolderException(Root);
        // Overlap is refused in both directions, so no write can land in a source or pool and no
        // source can lie inside this folder.
        foreach (var src in Sources.Concat(Pools))
            if (InstallLocator.IsSameOrInside(Root, src) || InstallLocator.IsSameOrInside(src, Root))
                throw new InvalidOperationException($"ALLELIN folder and source overlap: {src}");
        Directory.CreateDirectory(StateDir);
        if (!File.Exists(MarkerFile))
            File.WriteAllText(MarkerFile, JsonSerializer.Serialize(new
            {
                owner = "ALLELIN",
                created = DateTime.UtcNow,
                purpose = "ALLELIN-only H1Z1 folder. Other installs are never modified.",
            }));
    }

    public string Full(string rel)
    {
        // Manifest paths use '/'. GetFullPath collapses "..", so the Guard below sees the real
        // target.
        var full = Path.GetFullPath(Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)));
        Guard(full);
        return full;
    }

    /// <summary>Every write is checked against the fence.</summary>
    public void Guard(string fullPath)
    {
        // Only paths strictly inside Root pass. Root itself is refused too.
        if (!InstallLocator.IsSameOrInside(fullPath, Root) ||
            InstallLocator.Norm(fullPath)!.Equals(Root, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"refusing to change a path outside the ALLELIN folder: {fullPath}");
    }

    /// <summary>
    /// Loaded on first use and reused for the rest of the instance.
    /// </summary>
    private VerifyCache Cache => _cache ??= VerifyCache.Load(CacheFile);
    public void SaveCache() { if (Directory.Exists(StateDir)) Cache.Save(CacheFile); }

    // ----- Plan ----------------------------------------------------------

    /// <summary>No write happens until Apply(). Progress reports "verify" work while hashing.</summary>
    public InstallPlan Plan(VerifyMode mode, CancellationToken ct = default)
    {
        var plan = new InstallPlan();
        var index = BuildPoolIndex();
        // Pending entries need their size and hash before the size and hash checks below can use
        // them.
        var sel = ResolvePending(Manifest.Select(Language), index, ct); // pending hashes come from the pools
        long total = 0, done = 0;
        var loose = new List<(PlannedFile pf, string full, FileIdentity id)>();
        var backups = new List<string>();   // Replace()-rule files that are moving away

        foreach (var f in sel)
        {
            ct.ThrowIfCancellationRequested();
            var pf = new PlannedFile { Entry = f, Action = FileAction.Ok };
            plan.Files.Add(pf);
            var full = Full(f.Path);

            // Leftover temp files are listed here and deleted at the start of Apply.
            if (File.Exists(full + NewSuffix)) plan.StaleTemp.Add(f.Path + NewSuffix);

            if (!NativeFs.TryGetIdentity(full, out var id)) { pf.Action = FileAction.Missing; continue; }

            // A seed that is present is accepted whatever its content.
            if (f.Seed) continue;   // launcher makes it at first run; never written downstream
            // A pending file without a reference copy is left in place unchecked.
            if (f.HashPending && f.Sha256.Length == 0)
            { pf.Note = "unverified: no reference copy in any pool"; continue; }

            var cached = Cache.Own.GetValueOrDefault(VerifyCache.Key(f.Path));

            // A wrong size settles the file without hashing.
            if (id.Size != f.Size)   // cannot be ours (or: a backup-first file was replaced)
            {
                pf.Action = FileAction.Missing; pf.SharedWasChanged = id.IsShared;
                pf.Note = "size"; if (f.BackupOld) backups.Add(BackupNote(f, full));
                continue;
            }
            // Links off: a shared file has to become a copy of its own.
            if (!AllowLinks && id.IsShared && mode == VerifyMode.Full)
            { pf.Action = FileAction.Missing; pf.Note = "unlink"; continue; }
            // Fast mode skips hashing only when the cached record has the manifest's current hash
            // and the file's identity still matches. Any other case falls through to a full hash.
            if (mode == VerifyMode.Fast && cached != null && cached.Sha256 == f.Sha256 && cached.Matches(id))
                continue;   // verified earlier and unchanged since

            loose.Add((pf, full, id));   // needs a hash
        }

        // The total covers the bytes hashed here plus the sizes of missing files, because Resolve
        // below may hash candidates of about that size. Both loops add to the same counter.
        total = loose.Sum(x => x.id.Size) + plan.Files.Where(x => x.Action == FileAction.Missing && !x.Entry.Seed).Sum(x => x.Entry.Size);
        foreach (var (pf, full, id) in loose)
        {
            ct.ThrowIfCancellationRequested();
            var sha = FileHasher.Sha256(full, n => { done += n; Progress?.Report(new InstallProgress("verify", done, total, pf.Entry.Path)); }, ct);
            // The identity is read again after hashing and the record is cached only if the
            // content stamp did not change. A file edited during hashing is then not recorded as
            // verified.
            if (sha == pf.Entry.Sha256 && NativeFs.TryGetIdentity(full, out var id2) && id2.SameContentStamp(id))
            { Cache.Own[VerifyCache.Key(pf.Entry.Path)] = VerifyCache.Rec.From(id2, sha); continue; }

            pf.Action = FileAction.Missing; pf.SharedWasChanged = id.IsShared;
            pf.Note = "hash"; Cache.Own.Remove(VerifyCache.Key(pf.Entry.Path));
            if (pf.Entry.BackupOld) backups.Add(BackupNote(pf.Entry, full));
        }

        // Where can each missing file come from?
        foreach (var pf in plan.Files.Where(x => x.Action == FileAction.Missing))
        {
            ct.ThrowIfCancellationRequested();
            Resolve(pf, index, n => { done += n; Progress?.Report(new InstallProgress("verify", done, total, pf.Entry.Path)); }, ct);
        }

        // Files ALLELIN now doesn't need: quarantine.
        plan.Quarantine.AddRange(ScanQuarantine(sel));
        // Replaced files that need a backup are quarantined too.
        foreach (var b in backups)
            if (!plan.Quarantine.Any(q => VerifyCache.Key(q) == VerifyCache.Key(b))) plan.Quarantine.Add(b);

        plan.PackGapFill = PlanPackGaps(plan);
        plan.FreeBytes = NativeFs.FreeBytes(Root);
        SaveCacheIfPossible();
        return plan;
    }

    // ----- Pending-file pass ---------------------------------------------
    // Files whose hash the manifest does not know take size and hash from the
    // first pool candidate that can be read.

    private List<ManifestFile> ResolvePending(List<ManifestFile> sel, Dictionary<string, List<string>> pool, CancellationToken ct)
    {
        var result = new List<ManifestFile>(sel.Count);
        foreach (var f in sel)
        {
            if (!f.HashPending || f.Seed) { result.Add(f); continue; }
            var resolved = f.Clone();
            // Size and hash start empty, so when no pool copy can be read the entry reaches Plan
            // with an empty hash and is marked unverified.
            resolved.Sha256 = "";
            resolved.Size = 0;
            foreach (var cand in pool.GetValueOrDefault(f.PoolName.ToLowerInvariant()) ?? [])
                if (TryCandidateFacts(cand, out var size, out var sha, null, ct))
                { resolved.Sha256 = sha!; resolved.Size = size; break; }
            if (resolved.Sha256.Length == 0)
                Log.Warn($"no reference copy for pending-hash file {f.Path} ({f.PoolName})");
            result.Add(resolved);
        }
        return result;
    }

    private bool TryCandidateFacts(string cand, out long size, out string? sha, Action<long>? bytes, CancellationToken ct)
    {
        size = 0;
        sha = null;
        if (TrySplitZip(cand, out var zipPath, out var entryName))
        {
            if (!NativeFs.TryGetIdentity(zipPath!, out var zipId)) return false;
            try
            {
                using var fs = FileHasher.OpenRead(zipPath!);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
                var entry = zip.GetEntry(entryName!);
                if (entry == null) return false;
                size = entry.Length;
                // The key is the whole "zip|entry" candidate. The record is checked against the
                // zip's identity, so any change to the zip drops the cached hashes of all its
                // entries.
                var key = cand.ToLowerInvariant();
                var cached = Cache.Sources.GetValueOrDefault(key);
                if (cached != null && cached.Matches(zipId)) { sha = cached.Sha256; return true; }
                using (var s = entry.Open()) sha = FileHasher.Sha256(s, bytes, ct);
                if (NativeFs.TryGetIdentity(zipPath!, out var after) && after.SameContentStamp(zipId))
                    Cache.Sources[key] = VerifyCache.Rec.From(after, sha);
                return true;
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
        }
        if (!NativeFs.TryGetIdentity(cand, out var id)) return false;
        size = id.Size;
        sha = SourceSha(cand, id, bytes ?? (_ => { }), ct);
        return true;
    }

    public static bool TrySplitZip(string cand, out string? zip, out string? entry)
    {
        var i = cand.IndexOf(ZipSep);
        // A separator at index 0, or none at all, means a plain file path.
        zip = i > 0 ? cand[..i] : null;
        entry = i > 0 ? cand[(i + 1)..] : null;
        return i > 0;
    }

    private static string CopyFromSource(string source, string dstNew, long size, Action<long> bytes, CancellationToken ct)
    {
        if (!TrySplitZip(source, out var zipPath, out var entryName))
            return FileHasher.CopyNew(source, dstNew, bytes, ct);
        using var fs = FileHasher.OpenRead(zipPath!);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        using var s = (zip.GetEntry(entryName!) ?? throw new FileNotFoundException(source)).Open();
        return FileHasher.WriteNew(s, dstNew, size, bytes, ct);
    }

    private void SaveCacheIfPossible()
    {
        // Only warns on failure; the cache is throwaway and rebuilds on the next check.
        try { SaveCache(); }
        catch (Exception ex) { Log.Warn($"save verify cache: {ex.Message}"); }
    }

    // ----- Sources for a missing file ------------------------------------

    private void Resolve(PlannedFile p, Dictionary<string, List<string>> pool, Action<long> bytes, CancellationToken ct)
    {
        var f = p.Entry;
        var key = VerifyCache.Key(f.Path);

        bool TryUse(string path, bool fromInstall)
        {
            if (TrySplitZip(path, out _, out _))
            {
                if (!TryCandidateFacts(path, out var zipSize, out var zipSha, bytes, ct) || zipSize != f.Size || zipSha != f.Sha256)
                    return false;
                p.Source = path; p.SourceSha = zipSha; p.HasSourceId = false; p.Action = FileAction.Copy;
                return true;
            }
            if (!NativeFs.TryGetIdentity(path, out var id) || id.Size != f.Size) return false;
            var sha = SourceSha(path, id, bytes, ct);
            if (sha != f.Sha256) return false;
            p.Source = path; p.SourceSha = sha; p.SourceId = id; p.HasSourceId = true;
            // Linking needs all of these: an install source rather than a pool, a manifest entry
            // that allows links, links switched on, a file that was not a changed shared file, no
            // earlier NoLink mark, and a volume that passes the link check.
            var link = fromInstall && f.Link && AllowLinks && !p.SharedWasChanged && !Cache.NoLink.Contains(key) && VolumeAllowsLink(path);
            p.Action = link ? FileAction.Link : FileAction.Copy;
            return true;
        }

        if (f.Seed)
        {
            var seedPool = pool.GetValueOrDefault(f.PoolName.ToLowerInvariant()) ?? [];
            foreach (var cand in seedPool.Concat(Sources.Select(s => Path.Combine(s, f.NativePath))))
            {
                if (!TrySplitZip(cand, out _, out _) && !File.Exists(cand)) continue;
                // A seed with no known hash takes the first candidate that exists. Zip candidates
                // skip the existence check and are only tested when a hash is given.
                if (string.IsNullOrEmpty(f.Sha256) || (TryCandidateFacts(cand, out _, out var sha, null, ct) && sha == f.Sha256))
                { p.Action = FileAction.Copy; p.Source = cand; return; }
            }
            // A seed with no usable candidate stays Missing.
            return;
        }

        var fromSources = Sources.Select(s => Path.Combine(s, f.NativePath)).ToList();
        var fromPool = pool.GetValueOrDefault(f.PoolName.ToLowerInvariant()) ?? [];
        // Files from "daybreak" try the read-only installs before the pools. All other files try
        // the pools first.
        var order = f.Origin == "daybreak"
            ? fromSources.Select(x => (path: x, fromInstall: true)).Concat(fromPool.Select(x => (path: x, fromInstall: false)))
            : fromPool.Select(x => (path: x, fromInstall: false)).Concat(fromSources.Select(x => (path: x, fromInstall: true)));
        foreach (var (path, fromInstall) in order)
            if (TryUse(path, fromInstall)) return;

        if (f.Build != null && f.Build.Count > 0 && TryPlanBuild(p, bytes, ct)) return;
        // Player-install-only files are never given a download action. Without a downloader, or
        // without a URL for the file, it stays Missing.
        if (!f.PlayerInstallOnly && Downloader?.UrlFor(f) != null) { p.Action = FileAction.Download; return; }
        p.Action = FileAction.Missing;
    }

    private string SourceSha(string path, in FileIdentity id, Action<long>? bytes, CancellationToken ct)
    {
        var key = path.ToLowerInvariant();
        var cached = Cache.Sources.GetValueOrDefault(key);
        if (cached != null && cached.Matches(id)) return cached.Sha256;
        var sha = FileHasher.Sha256(path, bytes, ct);
        if (NativeFs.TryGetIdentity(path, out var after) && after.SameContentStamp(id))
            Cache.Sources[key] = VerifyCache.Rec.From(after, sha);
        return sha;
    }

    // ----- Zip pools / sources -------------------------------------------

    /// <summary>
    /// Candidate file-name index over every install pool.
    /// Candidates are either a plain file path or "zip|entryname".
    /// </summary>
    private Dictionary<string, List<string>> BuildPoolIndex()
    {
        var idx = new Dictionary<string, List<string>>();
        void Add(string name, string cand)
        {
            var key = name.ToLowerInvariant();
            if (!idx.TryGetValue(key, out var list)) idx[key] = list = [];
            list.Add(cand);
        }
        foreach (var pool in Pools.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(pool, "*", SearchOption.AllDirectories))
            {
                // Unfinished temp files inside pools are never offered as candidates.
                if (file.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                Add(Path.GetFileName(file), file);
                if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // The stream has its own using: a constructor that throws on a damaged zip
                    // would otherwise leave it open.
                    using var fs = FileHasher.OpenRead(file);
                    using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
                    foreach (var e in zip.Entries)
                        if (e.Length > 0 && !e.FullName.Contains('/') && !e.FullName.Contains('\\') && !e.FullName.Contains(ZipSep))
                            Add(e.FullName, file + ZipSep + e.FullName);
                }
                catch (Exception ex) { Log.Warn($"pool zip {file}: {ex.Message}"); }
            }
        return idx;
    }

    // ----- Quarantine ----------------------------------------------------

    public List<string> ScanQuarantine(List<ManifestFile> selected)
    {
        var selectedKeys = new HashSet<string>(selected.Select(f => VerifyCache.Key(f.Path)));
        string Rel(string full) => Path.GetRelativePath(Root, full).Replace('\\', '/');
        var keep = new HashSet<string>((Manifest.Quarantine.Keep ?? []).Select(VerifyCache.Key));
        var found = new List<string>();
        if (!Directory.Exists(Root)) return found;

        foreach (var dirRel in Manifest.Quarantine.StrictDirs ?? [])
        {
            var dir = Full(dirRel);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var rel = Rel(file);
                if (file.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                if (selectedKeys.Contains(VerifyCache.Key(rel))) continue;
                if (keep.Contains(VerifyCache.Key(rel))) continue;
                // Filler packs are kept only while a pack loader is configured; otherwise they are
                // quarantined like any other stray file.
                if (Manifest.PackLoader != null && PackGaps.IsFillerFile(file)) continue; // ours (gap filler)
                found.Add(rel);
            }
        }

        var extensions = new HashSet<string>((Manifest.Quarantine.RootExtensions ?? []).Select(e => e.ToLowerInvariant()));
        foreach (var file in Directory.EnumerateFiles(Root))
        {
            var rel = Rel(file);
            if (extensions.Contains(Path.GetExtension(file).ToLowerInvariant())
                && !selectedKeys.Contains(VerifyCache.Key(rel)) && !keep.Contains(VerifyCache.Key(rel)))
                found.Add(rel);
        }

        foreach (var rel in Manifest.Quarantine.Always ?? [])
        {
            if (!File.Exists(Full(rel)) || selectedKeys.Contains(VerifyCache.Key(rel))) continue;
            // Slashes are normalized, and duplicates are dropped by key, so a file is never listed
            // twice.
            if (!found.Any(r => VerifyCache.Key(r) == VerifyCache.Key(rel))) found.Add(rel.Replace('\\', '/'));
        }
        return found;
    }

    // ----- Apply ---------------------------------------------------------

    public ApplyResult Apply(InstallPlan plan, CancellationToken ct = default)
    {
        Init();
        var res = new ApplyResult();

        foreach (var stale in plan.StaleTemp)
            try { NativeFs.DeleteName(Full(stale)); } catch (Exception ex) { Log.Warn($"stale temp {stale}: {ex.Message}"); }

        if (plan.Quarantine.Count > 0)
        {
            var folder = Path.Combine(Root, QuarantineDirName, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Guard(folder);
            res.QuarantineFolder = folder;
            foreach (var rel in plan.Quarantine)
                try
                {
                    var src = Full(rel);
                    var dst = Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
                    Guard(dst);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    // move: removes our (own) hard link, leaves the other install's file alone
                    File.Move(src, dst);
                    // The file is no longer ours at this path, so its verified record is dropped.
                    Cache.Own.Remove(VerifyCache.Key(rel));
                    res.Quarantined++;
                    Log.Info($"quarantined {rel}");
                }
                catch (Exception ex) { res.Failed++; res.FailedPaths.Add(rel); Log.Error($"quarantine {rel}", ex); }
        }

        var work = plan.Files.Where(f => f.Action is FileAction.Copy or FileAction.Link or FileAction.Download or FileAction.Build).ToList();
        // Links copy no bytes, so they are left out of the progress total.
        var total = work.Where(w => w.Action != FileAction.Link).Sum(w => w.Entry.Size);
        long done = 0;
        foreach (var pf in work)
        {
            ct.ThrowIfCancellationRequested();
            try { Place(pf, res, n => { done += n; Progress?.Report(new InstallProgress("write", done, total, pf.Entry.Path)); }, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { res.Failed++; res.FailedPaths.Add(pf.Entry.Path); Log.Error($"place {pf.Entry.Path}", ex); }
            // Reported even when the file failed, so the UI moves on to the next path.
            Progress?.Report(new InstallProgress("write", done, total, pf.Entry.Path));
        }

        FillPackGaps(res, ct);   // after place/move-aside: a loader gap is never shipped to the game

        // Blocking files with no source count as failures even though no write was tried.
        foreach (var pf in plan.Blocking) { res.Failed++; res.FailedPaths.Add(pf.Entry.Path); }
        foreach (var pf in plan.Of(FileAction.Missing).Where(f => f.Entry.Optional))
            res.Notes.Add($"{pf.Entry.Path}: optional, no source");

        SaveCacheIfPossible();
        return res;
    }

    // ----- One file ------------------------------------------------------

    private void Place(PlannedFile p, ApplyResult res, Action<long> bytes, CancellationToken ct)
    {
        var f = p.Entry;
        var key = VerifyCache.Key(f.Path);
        var target = Full(f.Path);
        var tmp = target + NewSuffix;
        Guard(tmp);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A leftover temp file is removed so linking or copying starts from nothing.
        if (File.Exists(tmp)) NativeFs.DeleteName(tmp);

        string? sha = null;
        var action = p.Action;
        if (action == FileAction.Link)
        {
            var (ok, error) = Linker(tmp, p.Source!);
            if (ok == LinkResult.Linked)
            {
                // The link IS the shared file: identity is already known, no rehash needed.
                var after = NativeFs.GetIdentity(tmp);
                // Reuses the hash from planning only when the new link has exactly the source
                // identity seen then (index, volume, size, write time). If the source changed in
                // between, the link is rehashed so the check below still catches a wrong file.
                sha = p.HasSourceId && after.FileIndex == p.SourceId.FileIndex && after.VolumeSerial == p.SourceId.VolumeSerial
                      && after.Size == p.SourceId.Size && after.LastWriteUtcTicks == p.SourceId.LastWriteUtcTicks
                    ? p.SourceSha : FileHasher.Sha256(tmp, null, ct);
                res.Linked++;
            }
            else
            {
                res.LinkFallbacks++;
                res.Notes.Add($"{f.Path}: link {ok} (error {error}), copied instead");
                Log.Info($"hard link {ok} ({error}) for {f.Path}, copying instead");
                action = FileAction.Copy;
            }
        }
        if (action == FileAction.Copy)
        {
            sha = CopyFromSource(p.Source!, tmp, f.Size, bytes, ct);
            res.Copied++;
        }
        else if (action == FileAction.Build)
        {
            var data = BuildBytes(p);
            using var ms = new MemoryStream(data, writable: false);
            sha = FileHasher.WriteNew(ms, tmp, data.Length, bytes, ct);
            res.Copied++;
        }
        else if (action == FileAction.Download)
        {
            // Checked again at write time, in case the plan was changed after Resolve.
            if (f.PlayerInstallOnly) throw new InvalidOperationException($"original game files are never downloaded: {f.Path}");
            sha = Downloader!.Download(f, tmp, bytes, ct);
            res.Downloaded++;
        }

        // Every non-seed file must hash to the manifest value before it gets its real name. On a
        // mismatch only the temp file is removed, so an existing target stays as it was.
        if (!f.Seed && sha != f.Sha256)
        {
            NativeFs.DeleteName(tmp);
            throw new InvalidDataException($"{f.Path}: sha256 {sha} != {f.Sha256}");
        }

        // The file is always written under the temp name and moved into place last, so a failed or
        // cancelled write never leaves a half file under the real name.
        if (File.Exists(target)) NativeFs.DeleteName(target); // our name only; the other install keeps its file
        File.Move(tmp, target);

        if (f.Seed) return;
        var id = NativeFs.GetIdentity(target);
        Cache.Own[key] = VerifyCache.Rec.From(id, f.Sha256);
        if (p.SharedWasChanged) Cache.NoLink.Add(key);
    }

    // ----- Pack loader gaps ----------------------------------------------
    // The loader stops at its declared maximum AND at the first gap before it,
    // so a gap silently disables higher packs. We own the whole folder: plan the
    // missing ids and write tiny filler packs.

    private string PackDir => Full(Manifest.PackLoader?.Dir ?? "Resources/Assets");

    private HashSet<int> PacksOnDisk()
    {
        var have = new HashSet<int>();
        if (!Directory.Exists(PackDir)) return have;
        foreach (var f in Directory.EnumerateFiles(PackDir, "Assets_*.pack"))
        {
            var id = PackGaps.NumberOf(Path.GetFileName(f));
            if (id >= 0) have.Add(id);
        }
        return have;
    }

    /// <summary>
    /// Pack ids the selected, non-optional files in the pack folder need.
    /// </summary>
    private HashSet<int> RequiredPacks(IEnumerable<ManifestFile> files)
    {
        // The trailing '/' makes the prefix match only files inside the pack folder, not a sibling
        // folder whose name starts the same.
        var dirKey = VerifyCache.Key(Manifest.PackLoader!.Dir.TrimEnd('/') + "/");
        return files
            .Where(f => !f.Optional && VerifyCache.Key(f.Path).StartsWith(dirKey, StringComparison.Ordinal))
            .Select(f => PackGaps.NumberOf(Path.GetFileName(f.Path)))
            .Where(n => n >= 0)
            .ToHashSet();
    }

    /// <summary>
    /// Plans filler packs for the gaps that would stop the pack loader before its
    /// declared maximum once the plan has been applied.
    /// </summary>
    private List<int> PlanPackGaps(InstallPlan plan)
    {
        var loader = Manifest.PackLoader;
        if (loader == null || loader.MaxPack <= 0) return [];
        var dirKey = VerifyCache.Key(loader.Dir.TrimEnd('/') + "/");
        var have = PacksOnDisk();
        var gone = new HashSet<string>(plan.Quarantine.Select(VerifyCache.Key));
        // Pack numbers of quarantined files are removed, since those files leave the folder before
        // any gap is filled.
        foreach (var key in gone)          // quarantined packs are going away
            if (key.StartsWith(dirKey, StringComparison.Ordinal))
                have.Remove(PackGaps.NumberOf(Path.GetFileName(key)));
        foreach (var pf in plan.Files)
        {
            var key = VerifyCache.Key(pf.Entry.Path);
            if (!key.StartsWith(dirKey, StringComparison.Ordinal)) continue;
            var n = PackGaps.NumberOf(Path.GetFileName(pf.Entry.Path));
            if (n < 0) continue;
            if (pf.Action != FileAction.Missing || (File.Exists(Full(pf.Entry.Path)) && !gone.Contains(key)))
                have.Add(n);                                   // ok, or copy/download/build wins over quarantine
            else
                have.Remove(n);                                // still missing
        }
        var fill = PackGaps.PlanFill(have, loader.MaxPack, RequiredPacks(plan.Files.Select(x => x.Entry)));
        if (fill.Count > 0)
            Log.Warn($"pack loader would stop at {PackGaps.FindStop(have, loader.MaxPack):000} (before {loader.MaxPack:000}); fillers planned: {string.Join(",", fill.Select(x => x.ToString("000")))}");
        return fill;
    }

    private void FillPackGaps(ApplyResult res, CancellationToken ct)
    {
        var loader = Manifest.PackLoader;
        if (loader == null || loader.MaxPack <= 0) return;
        // Gaps are worked out again from the disk after all writes, so fillers go only into gaps
        // that are still open, whatever the plan predicted.
        foreach (var id in PackGaps.PlanFill(PacksOnDisk(), loader.MaxPack, RequiredPacks(Manifest.Select(Language))))
        {
            ct.ThrowIfCancellationRequested();
            // For example, id 7 gives "Assets_007.pack" inside the loader folder.
            var rel = $"{loader.Dir.TrimEnd('/')}/Assets_{id:000}.pack";
            var full = Full(rel);
            var tmp = full + NewSuffix;
            try
            {
                Guard(tmp);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                if (File.Exists(tmp)) NativeFs.DeleteName(tmp);
                var data = PackGaps.FillerBytes(id);
                using (var mem = new MemoryStream(data, false))
                    FileHasher.WriteNew(mem, tmp, data.Length, null, ct);
                File.Move(tmp, full);
                res.GapFilled.Add(id);
                Log.Info($"pack gap: wrote ALLELIN filler {rel} so the game keeps loading packs up to {loader.MaxPack:000}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Cleanup is best effort; a leftover temp file is picked up as stale on the next
                // plan.
                try { if (File.Exists(tmp)) NativeFs.DeleteName(tmp); } catch (IOException) { }
                res.Failed++;
                res.FailedPaths.Add(rel + " (pack gap filler)");
                // This flag makes PreLaunch refuse to start the game.
                res.PackGapUnfixable = true;
                Log.Error($"pack gap: cannot write filler {rel}", ex);
            }
        }
    }

    private string BackupNote(ManifestFile f, string target)
    {
        if (f.KnownForeign != null && f.KnownForeign.Count > 0)
        {
            try
            {
                // 64L << 20 is 64 MiB, so only files below that size are hashed. The match only
                // adds a log line; the path is returned either way.
                if (new FileInfo(target).Length < 64L << 20
                    && f.KnownForeign.Contains(FileHasher.Sha256(target, null, default)))
                    Log.Info($"{f.Path}: known foreign version (JSEmu) found, moving it to _quarantine");
            }
            catch (IOException) { }
        }
        return f.Path;
    }

    private bool VolumeAllowsLink(string sourcePath)
    {
        var volume = NativeFs.VolumeRoot(sourcePath);
        if (!_volumeOk.TryGetValue(volume, out var ok))
        {
            var (_, fsName, linkable) = NativeFs.VolumeInfo(sourcePath);
            // The answer is cached per volume root. A volume qualifies only if its file system
            // supports links and it is the same volume as Root.
            ok = linkable && NativeFs.SameVolume(sourcePath, Root);
            _volumeOk[volume] = ok;
            Log.Info($"link check {volume} fs={fsName} sameVolume={ok}");
        }
        return ok;
    }

    /// <summary>Plans building the file from parts read out of verified original files in the sources.</summary>
    private bool TryPlanBuild(PlannedFile p, Action<long>? bytes, CancellationToken ct)
    {
        var parts = new List<(string file, string src)>();
        foreach (var part in p.Entry.Build)
        {
            string? src = null;
            foreach (var root in Sources)
            {
                var cand = Path.Combine(root, part.From.Replace('/', Path.DirectorySeparatorChar));
                if (!NativeFs.TryGetIdentity(cand, out var id) || id.Size != part.FromSize) continue;
                if (SourceSha(cand, id, bytes, ct) != part.FromSha256) continue;
                // A part is accepted only if the container's size and hash match and the extracted
                // body matches the part's own size and hash.
                if (!PackFile.TryRead(cand, part.File, out var body) || body.Length != part.Size || Sha(body) != part.Sha256) continue;
                src = cand; break;
            }
            if (src == null) { p.Note = $"build: no original {part.File} in {part.From}"; return false; }
            parts.Add((part.File, src));
        }
        p.Action = FileAction.Build; p.BuildFrom = parts;
        return true;
    }

    private static byte[] BuildBytes(PlannedFile p)
    {
        var parts = new List<(string, byte[])>();
        for (int i = 0; i < p.BuildFrom!.Count; i++)
        {
            var (file, src) = p.BuildFrom[i];
            var part = p.Entry.Build[i];
            // Parts are read again at apply time because the source may have changed since
            // planning.
            if (!PackFile.TryRead(src, file, out var body) || Sha(body) != part.Sha256)
                throw new InvalidDataException($"{p.Entry.Path}: source {file} in {src} changed");
            parts.Add((file, body));
        }
        return PackFile.Write(parts);
    }

    private static string Sha(byte[] d) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d)).ToLowerInvariant();

    // ----- One-call flow for the "Play" field -----------------------------

    /// <summary>Outcome of a pre-launch run; <see cref="Ready"/> says whether to start the game.</summary>
    public sealed class PreLaunchResult
    {
        public InstallPlan? Plan;
        public ApplyResult? Applied;
        public List<string> Missing = [];
        public bool Ready;          // true: start H1Z1.exe
        public bool PackGapUnfixable;  // a needed pack file could not be written (folder in use / permissions)
    }

    /// <summary>
    /// Checks our folder and repairs it before a launch.
    /// </summary>
    /// <param name="mode">
    /// <see cref="VerifyMode.Fast"/> for the Play button (no whole-file re-hash) and
    /// <see cref="VerifyMode.Full"/> for the explicit "check folder" that must hash every file.
    /// </param>
    public PreLaunchResult PreLaunch(VerifyMode mode = VerifyMode.Fast, CancellationToken ct = default)
    {
        var r = new PreLaunchResult();
        // Without the marker nothing is planned or written, and the result is not ready.
        if (!IsOwnFolder(Root)) { r.Missing.Add("(ALLELIN folder not created)"); return r; }
        r.Plan = Plan(mode, ct);
        r.Missing.AddRange(r.Plan.Blocking.Select(f => f.Entry.Path));
        // Apply, and with it Init, runs only when the plan has work to do.
        if (!r.Plan.NothingToDo) r.Applied = Apply(r.Plan, ct);
        r.PackGapUnfixable = r.Applied?.PackGapUnfixable == true;   // gap not filled: do not launch into missing packs
        if (r.PackGapUnfixable) r.Missing.AddRange(r.Applied!.FailedPaths.Where(p => p.Contains("pack gap")));
        // Ready needs no blocking files, no unfillable gap, and either no Apply or an Apply that
        // reports Ok.
        r.Ready = r.Missing.Count == 0 && (r.Applied == null || r.Applied.Ok);
        return r;
    }
}

public enum VerifyMode { Fast, Full }
