using System.Text.Json;

namespace ALLELIN.Core.Install;

/// <summary>
/// Cross-run integrity cache: remembers the SHA-256 of files together with
/// a FileIdentity so an unchanged file is recognised cheaply. Keyed by the
/// normalised relative path. A cache miss or mismatch means one fresh
/// full hash.
/// </summary>
public sealed class VerifyCache
{
    /// <summary>
    /// Version starts at 1 and is not checked on Load in this code.
    /// </summary>
    public int Version { get; set; } = 1;
    public Dictionary<string, Rec> Own { get; set; } = new();
    public Dictionary<string, Rec> Sources { get; set; } = new();
    /// <summary>Source files the volume can't give an identity for — never cached.</summary>
    public HashSet<string> NoLink { get; set; } = new();

    public sealed class Rec
    {
        public uint Vol { get; set; }
        public ulong Id { get; set; }
        public long Size { get; set; }
        public long Write { get; set; }
        public long Change { get; set; }
        /// <summary>
        /// This can be null after deserialising a record that lacks the field, because nothing
        /// enforces it.
        /// </summary>
        public string Sha256 { get; set; }

        public static Rec From(in FileIdentity i, string sha) => new()
        { Vol = i.VolumeSerial, Id = i.FileIndex, Size = i.Size,
          Write = i.LastWriteUtcTicks, Change = i.ChangeUtcTicks, Sha256 = sha };

        /// <summary>Same physical file unchanged: no byte can differ, no re-hash needed.</summary>
        public bool Matches(in FileIdentity i) =>
            Vol == i.VolumeSerial && Id == i.FileIndex && Size == i.Size
            && Write == i.LastWriteUtcTicks && Change == i.ChangeUtcTicks;
    }

    /// <summary>
    /// Backslashes are turned into slashes and the path is lower-cased, so paths that differ only
    /// in separator or case share one entry.
    /// </summary>
    public static string Key(string rel) => rel.Replace('\\', '/').ToLowerInvariant();

    public static VerifyCache Load(string file)
    {
        // Deserialize returns null for the JSON literal "null", so that case also falls back to an
        // empty cache.
        try { if (File.Exists(file)) return JsonSerializer.Deserialize<VerifyCache>(File.ReadAllText(file)) ?? new(); }
        catch (Exception ex) { Log.Warn($"verify cache unreadable, starting fresh: {ex.Message}"); }
        return new();
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The .tmp file sits in the same directory and therefore on the same volume, so the Move
        // is a replace rather than a copy, and readers see either the old file or the new one.
        var tmp = file + ".tmp"; // same dir → atomic swap, same volume guaranteed
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, file, overwrite: true);
    }
}
