/*
 * Holds the launcher's settings, persisted as indented JSON under the user's roaming application
 * data, plus the server entries used for status checks. Load reads settings.json, falls back to
 * allelin.json beside the executable, then to defaults. It then repairs each field: unknown
 * language, bad address, JSON nulls, display mode, blank URLs, and game and chat folders that are
 * missing or overlap the launcher's folders. Save writes through a temporary file and a move.
 * Static helpers validate host:port text, restrict the Discord invite and web base URL to accepted
 * forms, and derive status URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ALLELIN.Core
{
    public sealed class ServerEntry
    {
        public string Name { get; set; } = "";
        public string Region { get; set; } = "";
        public string Address { get; set; } = "";
        public string StatusUrl { get; set; } = "";

        public string EffectiveStatusUrl()
        {
            if (!string.IsNullOrWhiteSpace(StatusUrl)) return StatusUrl.Trim();
            string host; int port;
            return AppSettings.TryParseAddress(Address, out host, out port)
                ? "http://" + host + ":1130/status" : "";
        }
    }

    public sealed class AppSettings
    {
        /// <summary>
        /// Case-insensitive property matching lets hand-edited JSON keys load regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };

        public static string UserFile { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALLELIN", "settings.json");

        public static string AppDir { get; } = AppContext.BaseDirectory;

        public const string DefaultWebBaseUrl = "https://launcher.example";
        public const string DefaultDiscordInvite = "https://discord.gg/example";

        public DateTime? LastCheck { get; set; }
        public int LastCheckProblems { get; set; }

        public string GameDir { get; set; } = "";
        public string AllelinDir { get; set; } = "";
        public List<string> ExtraSources { get; set; } = new List<string>();
        public List<string> ExtraPools { get; set; } = new List<string>();
        public bool AllowHardLinks { get; set; } = true;
        public string Language { get; set; } = "zh-TW";
        public string ServerAddress { get; set; } = "127.0.0.1:1115";
        public string StatusUrl { get; set; } = "";
        public string ChatDir { get; set; } = "";
        public string ChatStartMode { get; set; } = "direct";
        public bool ChatElevated { get; set; } = true;
        public string ChatTaskName { get; set; } = "";
        public string ChatFlagFile { get; set; } = "";
        public string SessionId { get; set; } = "0";
        public string GameCrashUrl { get; set; } = "";
        public bool Sound { get; set; } = true;
        public string DisplayMode { get; set; } = ALLELIN.Core.DisplayMode.Borderless;
        public List<ServerEntry> Servers { get; set; } = new List<ServerEntry>();

        public string WebBaseUrl { get; set; } = DefaultWebBaseUrl;

        public string DiscordInvite { get; set; } = DefaultDiscordInvite;

        public string SafeDiscordInvite()
        {
            // An invite that fails validation is replaced by the default; a valid one is returned
            // trimmed.
            return IsDiscordInvite(DiscordInvite) ? DiscordInvite.Trim() : DefaultDiscordInvite;
        }

        public static bool IsDiscordInvite(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            // Only https on its default port, with no user-info part, is accepted.
            if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            string host = uri.Host.ToLowerInvariant();
            string path = uri.AbsolutePath;
            if (host == "discord.gg")
                return Regex.IsMatch(path, "^/[A-Za-z0-9-]{2,32}$");
            return (host == "discord.com" || host == "www.discord.com")
                   && Regex.IsMatch(path, "^/invite/[A-Za-z0-9-]{2,32}$");
        }

        public Uri SafeWebBase()
        {
            Uri uri;
            if (Uri.TryCreate((WebBaseUrl ?? "").Trim(), UriKind.Absolute, out uri)
                && string.IsNullOrEmpty(uri.UserInfo)
                && (uri.Scheme == Uri.UriSchemeHttps
                    || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
            return new Uri(DefaultWebBaseUrl + "/");
        }

        public List<ServerEntry> EffectiveServers()
        {
            // Keeps only non-null entries that yield a status URL. If none remain, one entry is
            // built from ServerAddress and the top-level status URL, which is never empty, so the
            // list always has at least one entry.
            var list = (Servers ?? new List<ServerEntry>())
                .FindAll(e => e != null && !string.IsNullOrEmpty(e.EffectiveStatusUrl()));
            if (list.Count == 0)
                list.Add(new ServerEntry { Name = "ALLELIN", Address = ServerAddress,
                                           StatusUrl = EffectiveStatusUrl() });
            return list;
        }

        public static AppSettings Load()
        {
            AppSettings loaded = null;
            try
            {
                // An unreadable or corrupt file is logged and treated as absent, so the legacy
                // file and then defaults are tried.
                if (File.Exists(UserFile))
                    loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(UserFile), Json);
            }
            catch (Exception ex) { Log.Error("settings.json unreadable, using defaults", ex); }

            if (loaded == null)
            {
                try
                {
                    string legacy = Path.Combine(AppDir, "allelin.json");
                    if (File.Exists(legacy))
                        loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(legacy), Json);
                }
                catch (Exception ex) { Log.Error("allelin.json unreadable", ex); }
            }
            if (loaded == null) loaded = new AppSettings();

            // A language not listed in Loc.Codes resets to zh-TW, and an invalid server address
            // resets to the local default.
            if (!Loc.Codes.Contains(loaded.Language)) loaded.Language = "zh-TW";
            if (!TryParseAddress(loaded.ServerAddress, out _, out _))
                loaded.ServerAddress = "127.0.0.1:1115";
            // An explicit JSON null overwrites the property initializers, so lists and AllelinDir
            // are restored here.
            loaded.ExtraSources = loaded.ExtraSources ?? new List<string>();
            loaded.ExtraPools = loaded.ExtraPools ?? new List<string>();
            loaded.AllelinDir = loaded.AllelinDir ?? "";
            loaded.DisplayMode = ALLELIN.Core.DisplayMode.Normalize(loaded.DisplayMode);
            if (string.IsNullOrWhiteSpace(loaded.WebBaseUrl))
                loaded.WebBaseUrl = DefaultWebBaseUrl;
            if (string.IsNullOrWhiteSpace(loaded.DiscordInvite))
                loaded.DiscordInvite = DefaultDiscordInvite;

            // A game folder that is this launcher's own folder, or that contains or sits inside
            // the ALLELIN folder, is cleared so it gets detected again.
            if (!string.IsNullOrWhiteSpace(loaded.GameDir))
            {
                // This runs before the detection below, so a cleared folder is searched for again.
                // The overlap test runs in both directions.
                if (Install.OwnFolder.IsOwnFolder(loaded.GameDir)
                    || Install.InstallLocator.IsSameOrInside(loaded.GameDir, loaded.AllelinDir)
                    || Install.InstallLocator.IsSameOrInside(loaded.AllelinDir, loaded.GameDir))
                    loaded.GameDir = "";
            }
            // Re-detects when the folder is blank or lacks the game executable. If detection finds
            // nothing, the current value is kept, which may be "".
            if (string.IsNullOrWhiteSpace(loaded.GameDir)
                || !File.Exists(Path.Combine(loaded.GameDir, "H1Z1.exe")))
                loaded.GameDir = DetectGameDir() ?? loaded.GameDir ?? "";
            // A saved chat folder only needs to exist, while detection also requires main.js.
            if (string.IsNullOrWhiteSpace(loaded.ChatDir) || !Directory.Exists(loaded.ChatDir))
                loaded.ChatDir = DetectChatDir() ?? loaded.ChatDir ?? "";
            return loaded;
        }

        public void Save()
        {
            // The JSON is produced before anything is written, and the temporary file is then
            // moved over the old one. A failed save therefore leaves the previous settings.json in
            // place.
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            string tmp = UserFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, UserFile, true);
        }

        public AppSettings Clone()
        {
            // The JSON round trip gives a copy with its own lists and entries. It does not apply
            // Load's repairs.
            return JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json);
        }

        /// <summary>
        /// Dot-separated labels of 1 to 63 letters, digits or hyphens, neither starting nor ending
        /// with a hyphen. Dotted IPv4 text passes, but anything with colons, such as IPv6, does
        /// not.
        /// </summary>
        static readonly Regex HostRx = new Regex(
            "^(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(?:\\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$");

        public static bool TryParseAddress(string text, out string host, out int port)
        {
            host = null; port = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            int i = text.LastIndexOf(':');
            if (i <= 0 || i == text.Length - 1) return false;
            int p;
            if (!int.TryParse(text.Substring(i + 1), out p) || p < 1 || p > 65535) return false;
            string h = text.Substring(0, i);
            if (h.Length > 253 || !HostRx.IsMatch(h)) return false;
            host = h; port = p;
            return true;
        }

        public static bool IsLocalHost(string host)
        {
            return host != null && (host == "127.0.0.1"
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        }

        public string EffectiveStatusUrl()
        {
            // Unlike ServerEntry's version, an unparsable address falls back to the local status
            // URL, so the result is never empty.
            if (!string.IsNullOrWhiteSpace(StatusUrl)) return StatusUrl.Trim();
            string host; int port;
            return TryParseAddress(ServerAddress, out host, out port)
                ? "http://" + host + ":1130/status" : "http://127.0.0.1:1130/status";
        }

        static string Home
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        public static string DetectGameDir()
        {
            // Candidates are tried in this order after GetFullPath collapses "..". The first
            // folder with the game executable that is not the launcher's own folder wins.
            foreach (string c in new[] { AppDir,
                Path.Combine(AppDir, "H1Z1_2016"), Path.Combine(AppDir, "..", "H1Z1_2016"),
                Path.Combine(AppDir, "..", "..", "H1Z1_2016"),
                Path.Combine(Home, "h1emu", "H1Z1_2016") }
                .Select(Path.GetFullPath))
                if (File.Exists(Path.Combine(c, "H1Z1.exe"))
                    && !Install.OwnFolder.IsOwnFolder(c)) return c;
            return null;
        }

        public static string DetectChatDir()
        {
            // The first candidate containing main.js wins; null means none matched.
            foreach (string c in new[] {
                Path.Combine(AppDir, "chat"),
                Path.Combine(AppDir, "..", "h1z1-chat", "app"),
                Path.Combine(AppDir, "..", "..", "h1z1-chat", "app"),
                Path.Combine(Home, "h1emu", "h1z1-chat", "app") }
                .Select(Path.GetFullPath))
                if (File.Exists(Path.Combine(c, "main.js"))) return c;
            return null;
        }
    }
}
