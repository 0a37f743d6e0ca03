/*
 * Checks that settings survive a save and load, that edits on a clone leave the original alone,
 * and that the chosen language reaches the game folder. It also pins the address rules for host
 * labels and ports. Other tests fix how LanguageSync edits UserOptions.ini and ClientConfig.ini
 * while keeping other lines and each file's line endings.
 */
using ALLELIN.Core;
using static ALLELIN.Tests.StartTests;

namespace ALLELIN.Tests;

[Collection("Static")]
public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackAndTheLanguageReachesTheGameFolder()
    {
        using var box = new Sandbox();
        // Sandbox removed the user file, so Load starts from defaults.
        var s = AppSettings.Load();
        s.AllelinDir = box.Game();
        s.Save();

        var draft = s.Clone();
        draft.ServerAddress = " 127.0.0.1:1120 ".Trim();
        // AllowHardLinks defaults to true (asserted on s below), so the flip saves false; the
        // display mode steps to Fullscreen.
        draft.AllowHardLinks = !draft.AllowHardLinks;
        draft.DisplayMode = DisplayMode.Next(draft.DisplayMode);
        draft.Language = "pt";
        Assert.True(AppSettings.TryParseAddress(draft.ServerAddress, out _, out _));
        // Saved from a clone of the draft, so s keeps its own values.
        draft.Clone().Save();

        var back = AppSettings.Load();
        Assert.Equal(("127.0.0.1:1120", false, DisplayMode.Fullscreen, "pt"),
            (back.ServerAddress, back.AllowHardLinks, back.DisplayMode, back.Language));
        Assert.True(s.AllowHardLinks);
        // "pt" is written to the game folder as chat language pt-BR.
        Assert.Equal(SyncResult.Ok, LanguageSync.Apply(back.Clone()));
        Assert.Equal("pt-BR", LanguageSync.ReadChatLanguage(back.AllelinDir));
    }

    [Fact]
    public void AddressNeedsAPlainHostAndAPortInRange()
    {
        Assert.True(AppSettings.TryParseAddress(" play.example.com:65535 ", out var host, out var port));
        Assert.Equal(("play.example.com", 65535), (host, port));
        var label = new string('a', 63);
        // 63 + 1 + 63 + 1 + 63 + 1 + 61 = 253 host characters are accepted; with 62 in the last
        // label the host is 254 long and is rejected below.
        Assert.True(AppSettings.TryParseAddress($"{label}.{label}.{label}.{label[..61]}:1", out _, out _));
        // Also rejected: no port, an empty port, ports 0 and 65536, a non-numeric port, a
        // bracketed IPv6 host, an empty label, a leading hyphen and a 64-character label.
        foreach (var bad in new[] { "", "host", "host:", "host:0", "host:65536", "host:x", "[::1]:1115",
                     "a..b:1115", "-a:1115", label + "a:1115", $"{label}.{label}.{label}.{label[..62]}:1" })
            Assert.False(AppSettings.TryParseAddress(bad, out _, out _), bad);
    }

    [Fact]
    public void LanguageWritesKeepOtherLinesAndLineEndings()
    {
        using var box = new Sandbox();
        var d = box.Dir;
        string opt = Path.Combine(d, "UserOptions.ini"), cfg = Path.Combine(d, "ClientConfig.ini");
        // The key is matched despite spaces. Only the TbsChatLanguage in [UI] changes, keeping its
        // " = " spacing; the one in [Chat] is left as is.
        File.WriteAllText(opt, "[UI]\nTbsChatLanguage = en\nScale=1\n[Chat]\nTbsChatLanguage=de\n");
        LanguageSync.WriteChatLanguage(d, "pt-BR");
        Assert.Equal("[UI]\nTbsChatLanguage = pt-BR\nScale=1\n[Chat]\nTbsChatLanguage=de\n", File.ReadAllText(opt));
        // A missing key is inserted at the top of [UI], using the file's CRLF endings.
        File.WriteAllText(opt, "[Sound]\r\nV=1\r\n[UI]\r\nScale=1\r\n");
        LanguageSync.WriteChatLanguage(d, "ja");
        Assert.Equal("[Sound]\r\nV=1\r\n[UI]\r\nTbsChatLanguage=ja\r\nScale=1\r\n", File.ReadAllText(opt));
        // A missing [UI] section is appended after a blank line.
        File.WriteAllText(opt, "[Sound]\nV=1\n");
        LanguageSync.WriteChatLanguage(d, "ko");
        Assert.Equal("[Sound]\nV=1\n\n[UI]\nTbsChatLanguage=ko\n", File.ReadAllText(opt));

        // With no ClientConfig.ini, WriteLocale does not create one.
        LanguageSync.WriteLocale(d, "en");
        Assert.False(File.Exists(cfg));
        File.WriteAllText(cfg, "[A]\r\nX=1\r\n[Internationalization]\r\nLocale=en_us\r\nOld=1\r\n[B]\r\nY=2\r\n");
        // zh-TW has no locale data file yet, so Locale stays en_us, and the extra Old=1 line in
        // that section is dropped.
        LanguageSync.WriteLocale(d, "zh-TW");
        Assert.Equal("[A]\r\nX=1\r\n[Internationalization]\r\nLocale=en_us\r\n[B]\r\nY=2\r\n", File.ReadAllText(cfg));
        Directory.CreateDirectory(Path.Combine(d, "Locale"));
        File.WriteAllText(Path.Combine(d, "Locale", "zh_tw_data.dat"), "");
        // The zh_tw data file does not help zh-CN, which still falls back to en_us.
        Assert.Equal("en_us", LanguageSync.GameLocale(d, "zh-CN"));

        // A failed chat write still lets the locale through, and is reported.
        File.Delete(opt);
        // A directory in place of UserOptions.ini makes the chat write fail. WriteIni returns
        // false but still writes Locale=zh_tw, now that its data file exists.
        Directory.CreateDirectory(opt);
        Assert.False(LanguageSync.WriteIni(new AppSettings { AllelinDir = d, Language = "zh-TW" }));
        Assert.Contains("Locale=zh_tw\r\n[B]", File.ReadAllText(cfg));
        var empty = Directory.CreateDirectory(Path.Combine(d, "empty")).FullName;
        // A folder holding no game gives NoGame, and nothing is created in it.
        Assert.Equal(SyncResult.NoGame, LanguageSync.Apply(new AppSettings { AllelinDir = empty }));
        Assert.Empty(Directory.EnumerateFileSystemEntries(empty));
    }
}
