using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALLELIN.Core.Install;

/// <summary>
/// The shipped file list (game-manifest.json). Every file should carry a sha256,
/// except the rare unpacked assets a forced re-fetch must be able to repair on a file
/// whose resident hash already used to match: they ship an EMPTY sha256 and HashPending,
/// which the verify pass fills locally (OwnFolder.ResolvePending) the first time.
/// Seeds may deliberately carry no sha256 on file - their hash is fixed BY CODE, because
/// a file that may legitimately differ per machine cannot be a verification model (see
/// Updater.SeedPath).
/// </summary>
public sealed class GameManifest
{
    /// <summary>
    /// Load rejects anything below 2, so a manifest built in code starts at the lowest version Load
    /// accepts.
    /// </summary>
    public int Version { get; set; } = 2;
    public string DownloadBaseUrl { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = new();
    public QuarantineRules Quarantine { get; set; } = new();
    public string? Note { get; set; }

    /// <summary>
    /// How pack1 is force-loaded.
    /// </summary>
    public PackLoaderRule? PackLoader { get; set; }

    /// <summary>
    /// One options instance serves Load and Save, so JSON keys round-trip as camelCase and null
    /// members are left out on write.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static GameManifest Load(string file)
    {
        var m = JsonSerializer.Deserialize<GameManifest>(File.ReadAllText(file), Json)
                ?? throw new InvalidDataException("empty manifest");
        // A missing "version" key keeps the initializer's 2; only an explicit lower number is
        // refused.
        if (m.Version < 2)
            throw new InvalidDataException($"game-manifest.json version {m.Version} has no file list (need 2)");
        foreach (var f in m.Files)
        {
            // Paths are relative to the game folder. "..", a drive colon and the launcher's own
            // _allelin/ and _quarantine/ trees are refused so no entry can write outside its slot.
            if (string.IsNullOrWhiteSpace(f.Path) || f.Path.Contains("..") || f.Path.Contains(':')
                || Path.IsPathRooted(f.NativePath)
                || f.Path.StartsWith("_allelin/", StringComparison.OrdinalIgnoreCase)
                || f.Path.StartsWith("_quarantine/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("bad path in manifest: " + f.Path);
            // Only original game content may be a hard link. Seeds and downloads are
            // always real bytes of their own,
            // and anything linked back into the folder root must not be able to walk into
            // the data below it (the _quarantine/... rule above covers that side).
            if (f.Link && !string.Equals(f.Origin, "daybreak", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("only original game files may be hard links: " + f.Path);
            // A seed's sha256 is never read; its bytes are fixed by SeedModels in code.
            if (!f.Seed && !f.HashPending && (f.Sha256 == null || f.Sha256.Length != 64))
                throw new InvalidDataException("missing sha256: " + f.Path);
            // A player-install-only file ships no sha256 (so a copy too old to
            // know the rule fails verification instead of silently downloading the 1.7 GB
            // game) and no url - the player's install is its only source.
            if (f.PlayerInstallOnly && !string.IsNullOrWhiteSpace(f.Url))
                throw new InvalidDataException("original game files come only from the player's install, "
                                               + "never from a url: " + f.Path);
            // A locally built file must still verify against sha256 exactly like a linked one,
            // so it can only ever be an original game file with a fixed hash and no link.
            if (f.Build is { Count: > 0 })
            {
                // A built file is checked by its fixed sha256, so it cannot also be a link, a seed
                // or pending.
                if (!f.PlayerInstallOnly || f.Link || f.HashPending || f.Seed)
                    throw new InvalidDataException("a locally built file must be an original (daybreak) entry "
                                                   + "with a fixed sha256, never a link: " + f.Path);
                foreach (var b in f.Build)
                    if (string.IsNullOrWhiteSpace(b.File)
                        || string.IsNullOrWhiteSpace(b.From) || b.From.Contains("..") || b.From.Contains(':')
                        || Path.IsPathRooted(b.From)
                        || b.Sha256 == null || b.Sha256.Length != 64
                        || b.FromSize <= 0 || b.FromSha256 == null || b.FromSha256.Length != 64)
                        throw new InvalidDataException("bad build part in manifest: " + f.Path);
            }
            // Build parts are lowercased here only after the block above has proved both hashes
            // non-null; an empty list skips the loop.
            if (f.Build != null)
                foreach (var part in f.Build)
                {
                    part.Sha256 = part.Sha256.ToLowerInvariant();
                    part.FromSha256 = part.FromSha256.ToLowerInvariant();
                }
            // A hard link must match a known hash at link time, which a pending entry does not
            // have yet.
            if (f.Link && f.HashPending)
                throw new InvalidDataException("a pending-hash file can never be a hard link: " + f.Path);
            // HashPending entries ship without a hash on purpose; OwnFolder.ResolvePending
            // completes them locally. An absent hash is "" - not null - so the file hashing to
            // all-zeros cannot pass as legitimately unfilled.
            f.Sha256 = string.IsNullOrEmpty(f.Sha256) ? "" : f.Sha256.ToLowerInvariant();
        }
        return m;
    }

    public void Save(string file) => File.WriteAllText(file, JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Which of the manifest files apply to this player: plain files always, and for every
    /// logical path exactly one localized variant - theirs, or 'default' when theirs is
    /// missing. A localized path with NO usable variant is skipped (kept next run) rather
    /// than installed wrong.
    /// </summary>
    public List<ManifestFile> Select(string lang)
    {
        var picked = new List<ManifestFile>();
        // Entries are grouped case-insensitively, so "Data/A.txt" and "data/a.txt" count as one
        // logical path.
        foreach (var g in Files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            var variants = g.ToList();
            // A path with no localized variant keeps only its first entry; later duplicates are
            // dropped.
            if (variants.All(f => string.IsNullOrEmpty(f.Lang))) { picked.Add(variants[0]); continue; }
            // With lang "de" and variants {de, default} the de entry wins. With {fr, default} the
            // default entry wins. With {fr} alone nothing is picked, and an entry with an empty
            // Lang is never chosen here.
            var f = variants.FirstOrDefault(v => string.Equals(v.Lang, lang, StringComparison.OrdinalIgnoreCase))
                    ?? variants.FirstOrDefault(v => string.Equals(v.Lang, "default", StringComparison.OrdinalIgnoreCase));
            if (f != null) picked.Add(f);
        }
        return picked;
    }
}
