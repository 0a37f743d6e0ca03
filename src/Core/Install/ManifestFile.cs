namespace ALLELIN.Core.Install;

/// <summary>One entry of install/manifest.json.files[]. The persisted JSON is camelCase.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";                    // POSIX-relative, exactly as published
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string? Crc32 { get; set; }
    /// <summary>
    /// Default "daybreak" means an entry with no origin is treated as player-install-only and never
    /// downloaded.
    /// </summary>
    public string Origin { get; set; } = "daybreak";          // publish-time origin label; download eligibility is PlayerInstallOnly
    public bool Link { get; set; }
    public string? Pool { get; set; }
    public string? Lang { get; set; }
    public bool Seed { get; set; }
    public string? Url { get; set; }
    public string? Group { get; set; }
    public bool HashPending { get; set; }
    public bool Optional { get; set; }
    public string? Note { get; set; }
    public bool BackupOld { get; set; }
    public List<string>? KnownForeign { get; set; }
    public List<BuildPart>? Build { get; set; }

    /// <summary>Shallow copy: the lists are shared with the original.</summary>
    public ManifestFile Clone() => (ManifestFile)MemberwiseClone();

    /// <summary>Original game content that is never downloaded. This flag belongs to the file itself
    /// (its origin), not to its path.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool PlayerInstallOnly => string.Equals(Origin, "daybreak", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pool blob name: `pool`, else the file name of the path.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string PoolName => !string.IsNullOrEmpty(Pool) ? Pool! : System.IO.Path.GetFileName(Path);

    /// <summary>The path with native separators (`/` → `\`).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string NativePath => Path.Replace('/', System.IO.Path.DirectorySeparatorChar);
}

/// <summary>One BuildPart of a manifest entry: either a full standalone `file`, or a
/// delta `from` → `file`(result).</summary>
public sealed class BuildPart
{
    public string File { get; set; } = "";                    // pool name of the part object on disk
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string From { get; set; } = "";                    // delta source pool name ('' = full part)
    public long FromSize { get; set; }
    public string FromSha256 { get; set; } = "";
    public string? FromSha1 { get; set; }                     // 40 hex
}

/// <summary>One rule of pack-loader.json's packs[] list.</summary>
public sealed class PackLoaderRule
{
    public string Dir { get; set; } = "Resources/Assets"; // exact parent directory
    public int MaxPack { get; set; }                      // 0 = fallback rule (maxPack missing)
}

/// <summary>Root-relative rules for foreign content in a game install; matched paths are quarantined.</summary>
public sealed class QuarantineRules
{
    public List<string> StrictDirs { get; set; } = new(); // any file under these dirs is foreign
    public List<string> RootExtensions { get; set; } = new(); // root-level files with one of these extensions are foreign
    public List<string> Always { get; set; } = new();     // specific relative paths always quarantined
    public List<string> Keep { get; set; } = new();       // exceptions to Always
}
