/*
 * Maps the launcher's three display-mode names onto keys in the [Display] section of
 * UserOptions.ini in the game folder. Normalize folds any input to a known mode, and IniValues
 * turns a mode into the values for Mode, FullscreenMode and Maximized. Rewrite applies those
 * values through SetKey, which edits the INI text with regexes and leaves other lines as they are.
 * Apply reads the file, rewrites it, and replaces it only when the text actually changed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ALLELIN.Core
{
    public static class DisplayMode
    {
        public const string Borderless = "borderless";
        public const string Fullscreen = "fullscreen";
        public const string Windowed = "windowed";

        public static readonly string[] All = { Borderless, Fullscreen, Windowed };

        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public static string Normalize(string mode)
        {
            string m = (mode ?? "").Trim().ToLowerInvariant();
            // Matching is case-insensitive after trimming. Null, empty or unknown input becomes
            // Borderless.
            return Array.IndexOf(All, m) >= 0 ? m : Borderless;
        }

        public static string Next(string mode)
        {
            // Cycles in the order of All: borderless to fullscreen to windowed and back to
            // borderless. An unknown mode counts as borderless, so the next mode is fullscreen.
            return All[(Array.IndexOf(All, Normalize(mode)) + 1) % All.Length];
        }

        public static string LabelKey(string mode)
        {
            switch (Normalize(mode))
            {
                case Fullscreen: return "dispFullscreen";
                case Windowed: return "dispWindowed";
                default: return "dispBorderless";
            }
        }

        /// <summary>
        /// A null element means the key is left untouched, neither written nor removed. For
        /// example, Windowed keeps any existing FullscreenMode line.
        /// </summary>
        public static (string mode, string fullscreenMode, string maximized) IniValues(string mode)
        {
            switch (Normalize(mode))
            {
                case Fullscreen: return ("Fullscreen", "Fullscreen", null);
                case Windowed: return ("Windowed", null, "0");
                default: return ("WindowedFullscreen", "Windowed", null);
            }
        }

        public static bool Apply(string gameDir, string mode)
        {
            if (!Install.OwnFolder.IsOwnFolder(gameDir))
                throw new InvalidOperationException("not a ALLELIN folder: " + gameDir);
            if (string.IsNullOrWhiteSpace(gameDir)) throw new ArgumentException("gameDir");
            string path = Path.Combine(gameDir, "UserOptions.ini");
            string current = File.Exists(path) ? File.ReadAllText(path) : "";
            string updated = Rewrite(current, mode);
            // Returns false without touching the disk when nothing changes. True means the file
            // was rewritten.
            if (updated == current) return false;
            // The text is written to a sibling file first, so a failed write leaves the existing
            // UserOptions.ini in place.
            string tmp = path + Install.OwnFolder.NewSuffix;
            File.WriteAllText(tmp, updated, Utf8NoBom);
            File.Move(tmp, path, true);
            return true;
        }

        public static string Rewrite(string text, string mode)
        {
            if (text == null) text = "";
            var (m, fs, max) = IniValues(mode);
            // Keeps the file's line-ending style: any CRLF, or an empty file, means CRLF;
            // otherwise LF.
            string nl = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
            text = SetKey(text, "Display", "Mode", m, nl);
            if (fs != null) text = SetKey(text, "Display", "FullscreenMode", fs, nl);
            if (max != null) text = SetKey(text, "Display", "Maximized", max, nl);
            return text;
        }

        internal static string SetKey(string text, string section, string key,
                                      string value, string nl)
        {
            // The header must fill its whole line, apart from spaces or tabs. The lookahead allows
            // a trailing \r, because in Multiline mode $ matches only before \n.
            var secRx = new Regex(@"^[ \t]*\[" + Regex.Escape(section) + @"\][ \t]*(?=\r?$)",
                                  RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = secRx.Match(text);
            if (!m.Success)
            {
                // When the section is absent, it is appended after a blank line. For example,
                // "A=1\n" with LF becomes "A=1\n\n[Display]\nMode=Windowed\n".
                string t = text.TrimEnd('\r', '\n');
                return (t.Length > 0 ? t + nl + nl : "")
                       + "[" + section + "]" + nl + key + "=" + value + nl;
            }
            // The body starts right after the header's closing bracket, before its line break, and
            // runs to the next section header or the end of the text.
            int bodyStart = m.Index + m.Length;
            var nextRx = new Regex(@"^[ \t]*\[[^\]\r\n]*\][ \t]*\r?$", RegexOptions.Multiline);
            Match nx = nextRx.Match(text, bodyStart);
            int bodyEnd = nx.Success ? nx.Index : text.Length;
            string body = text.Substring(bodyStart, bodyEnd - bodyStart);

            // Only the first matching key line in this section has its value replaced. The part up
            // to and including '=' is kept, and later duplicates stay unchanged.
            var keyRx = new Regex(@"^([ \t]*" + Regex.Escape(key) + @"[ \t]*=)[^\r\n]*",
                                  RegexOptions.IgnoreCase | RegexOptions.Multiline);
            string newBody = keyRx.IsMatch(body)
                ? keyRx.Replace(body, mm => mm.Groups[1].Value + value, 1)
                : nl + key + "=" + value + body;
            return text.Substring(0, bodyStart) + newBody + text.Substring(bodyEnd);
        }
    }
}
