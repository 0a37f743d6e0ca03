using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ALLELIN.Core.Install;

/// <summary>
/// Finds an existing H1Z1 install that we may clone - Steam or any other library folder.
///
/// Nothing may be hardcoded: the game lives in however many Steam libraries the player
/// has, behind however many drives. Sources, in order:
///   1. Steam itself - registry + libraryfolders.vdf + each library's appmanifest,
///   2. H1EMU Launcher's own saved active folder (user.config),
///   3. a shallow drive scan for the usual folder names (and Steam libraries without an
///      appmanifest).
/// Every candidate must contain H1Z1.exe AND Resources\Assets, must not be our own
/// folder, and is deduplicated by full path.
/// </summary>
public static class InstallLocator
{
    /// <summary>
    /// This id names the appmanifest_295110.acf file looked up in each library.
    /// </summary>
    public const string SteamAppId = "295110";

    // Candidate folder names when there is no appmanifest to point at.
    static readonly string[] SteamDirNames =
        ["H1Z1", "H1Z1 Just Survive", "Just Survive", "H1Z1_2016", "H1Z1 King of the Kill"];

    /// <summary>
    /// Both markers are required, so a folder holding only the exe or only the assets is ignored.
    /// </summary>
    public static bool LooksLikeInstall(string dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && File.Exists(Path.Combine(dir, "H1Z1.exe"))
        && Directory.Exists(Path.Combine(dir, "Resources", "Assets"));

    /// <summary>All usable candidates, best guess first; empty = nothing found anywhere.</summary>
    public static List<string> Detect(string ownRoot, IEnumerable<string>? extra = null)
    {
        // Order here is the order of the result, because Filter keeps the first occurrence.
        // Caller-supplied folders rank first, then Steam, then the launcher config, then the drive
        // scan.
        var raw = new List<string>();
        if (extra != null) raw.AddRange(extra);
        // SteamCandidates is lazy, so its errors only surface while AddRange enumerates it. That
        // is why the call is wrapped here, and a failed Steam scan leaves the other sources
        // intact.
        try { raw.AddRange(SteamCandidates()); }
        catch (Exception ex) { Log.Warn("steam scan: " + ex.Message); }
        try { if (H1EmuLauncherFolder() is { } f) raw.Add(f); }
        catch (Exception ex) { Log.Warn("h1emu config: " + ex.Message); }
        raw.AddRange(CommonCandidates());
        return Filter(raw, ownRoot);
    }

    /// <summary>Dedup + validate a candidate list (exposed for tests).</summary>
    public static List<string> Filter(IEnumerable<string> candidates, string ownRoot)
    {
        // Norm returns null for a blank ownRoot, which turns off the own-folder check below.
        string own = Norm(ownRoot);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ok = new List<string>();
        foreach (var raw in candidates)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string full;
            // GetFullPath throws on malformed input; such a candidate is skipped, not fatal.
            try { full = Norm(raw); } catch { continue; }
            // Never the launcher folder itself, nor anything nested inside it.
            if (own != null && (IsSameOrInside(full, own) || IsSameOrInside(own, full))) continue;
            // Validation comes before dedup, so a folder that fails is never recorded as seen.
            if (!LooksLikeInstall(full) || OwnFolder.IsOwnFolder(full)) continue;
            if (!seen.Add(full)) continue;
            ok.Add(full);
        }
        return ok;
    }

    public static string? Norm(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        // Trailing separators are trimmed so "C:\Games\H1Z1\" and "C:\Games\H1Z1" dedupe as one
        // path.
        return Path.GetFullPath(p).TrimEnd('\\', '/');
    }

    public static bool IsSameOrInside(string path, string folder)
    {
        path = Norm(path); folder = Norm(folder);
        if (path == null || folder == null) return false;
        // Appending the separator stops "C:\Games\H1Z1_2016" from counting as inside
        // "C:\Games\H1Z1".
        return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------- Steam ----------------

    public static IEnumerable<string> SteamCandidates()
    {
        var roots = new List<string>();
        // Each registry source that fails or is empty is skipped silently. Duplicates across hives
        // are tolerated and removed later.
        Reg(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        Reg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        Reg(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");

        // The Steam roots are libraries themselves, even when their libraryfolders.vdf is missing.
        var libraries = new List<string>(roots);
        foreach (var r in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var vdf = Path.Combine(r, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf)) libraries.AddRange(ParseLibraryFolders(File.ReadAllText(vdf)));
        }

        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var g in GamesInLibrary(lib)) yield return g;

        void Reg(RegistryKey hive, string key, string name)
        {
            try
            {
                using var k = hive.OpenSubKey(key);
                // The HKCU value can use forward slashes; converting them lets case-insensitive
                // Distinct match it against the HKLM form.
                if (k?.GetValue(name) is string v && v.Length > 0) roots.Add(v.Replace('/', '\\'));
            }
            catch { }
        }
    }

    /// <summary>Library paths from a libraryfolders.vdf body. (New "path" format only; the
    /// ancient numbered-key format is treated as absent - hand us extra folders instead.)</summary>
    public static List<string> ParseLibraryFolders(string vdf) =>
        Regex.Matches(vdf ?? "", "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value.Replace("\\\\", "\\"))
            .ToList();

    /// <summary>installdir out of an appmanifest_*.acf body.</summary>
    public static string? ParseInstallDir(string acf)
    {
        // VDF strings escape backslashes, so "C:\\Games" becomes C:\Games after the Replace.
        var m = Regex.Match(acf ?? "", "\"installdir\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : null;
    }

    public static IEnumerable<string> GamesInLibrary(string library)
    {
        string common = Path.Combine(library, "steamapps", "common");
        string acf = Path.Combine(library, "steamapps", "appmanifest_" + SteamAppId + ".acf");
        if (File.Exists(acf))
        {
            string? dir = null;
            try { dir = ParseInstallDir(File.ReadAllText(acf)); } catch { }
            // The appmanifest's installdir is tried first; the fixed names below follow as
            // fallbacks whether or not it exists.
            if (!string.IsNullOrEmpty(dir)) yield return Path.Combine(common, dir);
        }
        foreach (var n in SteamDirNames) yield return Path.Combine(common, n);
    }

    // ---------------- H1EMU Launcher's own setting ----------------

    /// <summary>The active folder H1EMU Launcher last used (activeDirectory in its user.config).</summary>
    public static string? H1EmuLauncherFolder()
    {
        string config = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "H1Emu Launcher", "user.config");
        return File.Exists(config) ? ParseH1EmuConfig(File.ReadAllText(config)) : null;
    }

    public static string? ParseH1EmuConfig(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            // Matching on LocalName ignores any XML namespace on the element.
            var setting = doc.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "setting"
                                     && (string?)x.Attribute("name") == "activeDirectory");
            var v = setting?.Value?.Trim();
            // A blank or whitespace value counts as not configured.
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch { return null; }
    }

    // ---------------- common-folder scan ----------------

    public static IEnumerable<string> CommonCandidates()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Path.Combine(home, "h1emu", "H1Z1_2016");
        yield return Path.Combine(home, "Desktop", "H1Z1_2016");
        yield return Path.Combine(home, "Games", "H1Z1_2016");

        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); } catch { yield break; }
        foreach (var d in drives)
        {
            // IsReady and DriveType can throw on odd devices; such a drive is skipped instead of
            // ending the scan.
            bool ready; try { ready = d.DriveType == DriveType.Fixed && d.IsReady; } catch { ready = false; }
            if (!ready) continue;
            string root = d.RootDirectory.FullName;
            // Each fixed drive yields 12 guesses: 3 names × 4 parent layouts.
            foreach (var n in new[] { "H1Z1_2016", "H1Z1", "Just Survive" })
            {
                yield return Path.Combine(root, n);
                yield return Path.Combine(root, "Games", n);
                yield return Path.Combine(root, "SteamLibrary", "steamapps", "common", n);
                yield return Path.Combine(root, "Program Files (x86)", "Steam", "steamapps", "common", n);
            }
        }
    }
}
