using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ALLELIN.Core;

/// <summary>Outcome of replaying the active language onto the game folder: no game there,
/// the folder busy, or the preparation or a write failed.</summary>
public enum SyncResult { Ok, NoGame, Busy, Failed }

/// <summary>
/// Writes the launcher's language into the game's own settings files.
/// </summary>
public static class LanguageSync
{
    static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    /// <summary>Writes the chat language and the game locale; false when either write failed.</summary>
    public static bool WriteIni(AppSettings s)
    {
        var ok = true;
        try
        {
            // Each write has its own try, so a failed chat write does not stop the locale write.
            WriteChatLanguage(s.AllelinDir, Loc.ChatKey(s.Language));
        }
        catch (Exception ex)
        {
            Log.Error("UserOptions.ini write", ex);
            ok = false;
        }
        try
        {
            WriteLocale(s.AllelinDir, s.Language);
        }
        catch (Exception ex)
        {
            Log.Error("ClientConfig.ini write", ex);
            ok = false;
        }
        return ok;
    }

    /// <summary>Prepares the game folder, then writes the language into it. The writes run
    /// even when the preparation did not succeed; a failed write only turns Ok into Failed.</summary>
    public static SyncResult Apply(AppSettings s)
    {
        // No game means no prepare and no write, so no files are created in an empty folder.
        if (!GameFiles.HasGame(s.AllelinDir)) return SyncResult.NoGame;
        SyncResult result;
        try
        {
            result = GameSetup.Prepare(s, out var problems, default) switch
            {
                PrepareResult.Ok => SyncResult.Ok,
                PrepareResult.Busy => SyncResult.Busy,
                PrepareResult.NeedSetup => SyncResult.NoGame,
                _ => SyncResult.Failed,
            };
            // Logs at most ten problems, to keep a badly broken folder from flooding the log.
            if (result != SyncResult.Ok)
                Log.Warn("prepare before language sync: " + result + " " + string.Join(", ", problems.Take(10)));
        }
        catch (Exception ex)
        {
            Log.Error("prepare before language sync", ex);
            result = SyncResult.Failed;
        }
        try
        {
            WriteChatLanguage(s.AllelinDir, Loc.ChatKey(s.Language));
        }
        catch (Exception ex)
        {
            Log.Error("UserOptions.ini write", ex);
            // Only an Ok result is downgraded; a Busy or NoGame from prepare is kept as the more
            // specific reason.
            if (result == SyncResult.Ok) result = SyncResult.Failed;
        }
        try
        {
            WriteLocale(s.AllelinDir, s.Language);
        }
        catch (Exception ex)
        {
            Log.Error("ClientConfig.ini write", ex);
            if (result == SyncResult.Ok) result = SyncResult.Failed;
        }
        return result;
    }

    /// <summary>
    /// Rewrite <c>TbsChatLanguage</c> inside UserOptions.ini's <c>[UI]</c> section without touching
    /// any other line. Line by line, and the file's own line ending is kept.
    /// </summary>
    public static void WriteChatLanguage(string gameDir, string chatKey)
    {
        var path = Path.Combine(gameDir, "UserOptions.ini");
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        // A file with no newline at all gets CRLF.
        var nl = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";

        string next;
        // [ \t] and a lookahead for an optional \r, not \s: with RegexOptions.Multiline `$` matches
        // only before \n, and \s would run across the line break.
        var chatLine = new Regex(@"^([ \t]*TbsChatLanguage[ \t]*=[ \t]*)[A-Za-z-]*[ \t]*(?=\r?$)",
            RegexOptions.Multiline);
        // Only the first matching line is rewritten; a later duplicate stays untouched.
        if (chatLine.IsMatch(text))
            next = chatLine.Replace(text, m => m.Groups[1].Value + chatKey, 1);
        else
        {
            // No such line: put it right under [UI], or append a [UI] section when there is none.
            var ui = new Regex(@"^\[UI\][ \t]*(?=\r?$)", RegexOptions.Multiline);
            var m = ui.Match(text);
            if (m.Success)
                next = text.Insert(m.Index + m.Length, nl + "TbsChatLanguage=" + chatKey);
            else
                next = text.TrimEnd() + nl + nl + "[UI]" + nl + "TbsChatLanguage=" + chatKey + nl;
        }

        // Unchanged text is not rewritten, so the file's timestamp stays as it was.
        if (next != text) ReplaceText(path, next);
    }

    /// <summary>ClientConfig.ini's locale for our language, falling back to English when that
    /// language's data file is not there: a locale the game cannot load leaves it with no text.</summary>
    public static string GameLocale(string gameDir, string lang)
    {
        // Only zh-TW has its own locale; every other language, zh-CN included, maps to English.
        var locale = lang == "zh-TW" ? "zh_tw" : "en_us";
        if (locale != "en_us" && !File.Exists(Path.Combine(gameDir, "Locale", locale + "_data.dat")))
            locale = "en_us";
        return locale;
    }

    /// <summary>
    /// Sets the game's own interface language in ClientConfig.ini's
    /// <c>[Internationalization]</c> section, replacing that section or appending it.
    /// </summary>
    /// <param name="lang">Our language code ("zh-TW" or "en").</param>
    public static void WriteLocale(string gameDir, string lang)
    {
        var path = Path.Combine(gameDir, "ClientConfig.ini");
        // A missing ClientConfig.ini is left missing rather than created with only this section.
        if (!File.Exists(path)) return;
        var text = File.ReadAllText(path);
        var locale = GameLocale(gameDir, lang);
        var section = "[Internationalization]\r\nLocale=" + locale + "\r\n";
        // The section runs to the next '[', so all of its old lines, Locale included, are replaced
        // by the two-line block.
        var rx = new Regex(@"\[Internationalization\][^\[]*");
        var next = rx.IsMatch(text)
            ? rx.Replace(text, section, 1)   // First only: never let a second section grow from this
            : text.TrimEnd() + "\r\n\r\n" + section;
        if (next != text) ReplaceText(path, next);
    }

    /// <summary>
    /// Write text to a sibling file first, then move it over the original in one step, so an
    /// interrupted write never leaves the game's config truncated. UTF-8 without a BOM.
    /// </summary>
    static void ReplaceText(string path, string text)
    {
        var tmp = path + Install.OwnFolder.NewSuffix;
        File.WriteAllText(tmp, text, Utf8NoBom);
        // Same-volume move over the original; a failure before it leaves only the .allelin-new file
        // behind.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The chat language currently written in UserOptions.ini, or null.</summary>
    public static string? ReadChatLanguage(string gameDir)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(gameDir, "UserOptions.ini"));
            // [ \t], as in the writer, so an empty value never reads the next line. The section is
            // not checked, so it reads the first such key anywhere.
            var m = Regex.Match(text, @"^[ \t]*TbsChatLanguage[ \t]*=[ \t]*([A-Za-z-]+)", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }
}
