/*
 * Tests the launch path. It covers preparing an ALLELIN folder against the game manifest, writing
 * language and display keys into the game's ini files, building the command line, and restarting
 * when the game dies during start. Runner replays a scripted list of deaths through IGameRunner,
 * so attempt counts and retry callbacks can be checked without a real process. Ev builds single
 * event-log records, so StartupCrash.Classify can be fed exact process ids, apps, modules and
 * faulting offsets.
 */
using ALLELIN.Core;
using static ALLELIN.Tests.StartTests;

namespace ALLELIN.Tests;

/// <summary>
/// The class is in the "Static" collection with the other test classes, so xUnit runs them one
/// after another; they all touch the same settings file and the manifest beside the assembly.
/// </summary>
[Collection("Static")]
public class PlayTests
{
    // Dies during start with the given kinds in turn, then survives.
    sealed class Runner(params CrashKind[] deaths) : IGameRunner
    {
        /// <summary>
        /// Starts counts the starts and doubles as the pid, so start n gets Pid n. With
        /// Runner(KnownStartupCrash), start 1 has Pid 1 and DiedEarly true (1 &lt;= 1), and start 2
        /// has Pid 2 and DiedEarly false.
        /// </summary>
        public int Starts;
        public Task<GameRun> StartAndWatchAsync() =>
            Task.FromResult(new GameRun { Pid = ++Starts, DiedEarly = Starts <= deaths.Length });
        /// <summary>
        /// Looks up the reason by Pid - 1, so the run with Pid 1 reports the first scripted kind.
        /// </summary>
        public Task<CrashKind> WhyDidItDieAsync(GameRun run) => Task.FromResult(deaths[run.Pid - 1]);
    }

    /// <summary>
    /// Builds one record in the Windows event XML namespace with AppName, ModuleName,
    /// FaultingOffset and ProcessId fields. App and module default to the game executable name and
    /// "unknown", so a test only spells out the field it varies.
    /// </summary>
    static string Ev(string pid, string offset, string app = "H1Z1.exe", string module = "unknown") =>
        "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><EventData>"
        + $"<Data Name='AppName'>{app}</Data><Data Name='ModuleName'>{module}</Data>"
        + $"<Data Name='FaultingOffset'>{offset}</Data><Data Name='ProcessId'>{pid}</Data></EventData></Event>";

    /// <summary>
    /// The faulting offset these tests treat as the known startup crash.
    /// </summary>
    const string Known = "0x000000028043a387";

    [Fact]
    public async Task PlayPreparesTheFolderWritesSettingsAndRestartsAfterTheKnownCrash()
    {
        using var box = new Sandbox();
        // ClientConfig.ini starts with Locale=zh_tw while the settings ask for "en". Prepare and
        // WriteIni get a clone, and ApplyDisplayMode gets the original settings.
        var s = new AppSettings { AllelinDir = box.Game(), Language = "en" };
        var cfg = Path.Combine(s.AllelinDir, "ClientConfig.ini");
        File.WriteAllText(cfg, "[Internationalization]\r\nLocale=zh_tw\r\n");
        var snap = s.Clone();

        Assert.Equal(PrepareResult.Ok, GameSetup.Prepare(snap, out var missing));
        Assert.Empty(missing);
        Assert.True(LanguageSync.WriteIni(snap));
        GameLauncher.ApplyDisplayMode(s);
        var retries = new List<(int, int)>();
        // One scripted KnownStartupCrash: start 1 dies, the callback reports (2, 3), read as
        // attempt 2 of at most 3, and start 2 survives with Pid 2.
        var run = await GameLauncher.RunWithRetryAsync(new Runner(CrashKind.KnownStartupCrash), (n, max) => retries.Add((n, max)));

        // The locale line is rewritten in place with its CRLF ending kept.
        Assert.Equal("[Internationalization]\r\nLocale=en_us\r\n", File.ReadAllText(cfg));
        var opt = File.ReadAllText(Path.Combine(s.AllelinDir, "UserOptions.ini"));
        Assert.Contains("TbsChatLanguage=en\r\n", opt);
        // With DisplayMode left at its default, the expected display keys are
        // FullscreenMode=Windowed and Mode=WindowedFullscreen.
        Assert.Contains("[Display]\r\nFullscreenMode=Windowed\r\nMode=WindowedFullscreen\r\n", opt);
        Assert.Equal([(2, 3)], retries);
        Assert.Equal(2, run.Pid);
    }

    [Fact]
    public void PrepareReportsAFolderNotOursAndFilesNoSourceCanFix()
    {
        using var box = new Sandbox();
        // box.Dir was never initialised as an ALLELIN folder, so Prepare answers NeedSetup before
        // looking at files.
        Assert.Equal(PrepareResult.NeedSetup, GameSetup.Prepare(new AppSettings { AllelinDir = box.Dir }, out _));
        // The manifest file is shared by every test, so its bytes are put back in finally even
        // when an assertion throws.
        var kept = File.ReadAllBytes(GameSetup.ManifestFile);
        try
        {
            // Lists one 4-byte data.bin whose hash is 64 'a' characters and that no source holds.
            // Prepare then reports Broken and names the file in missing.
            File.WriteAllText(GameSetup.ManifestFile,
                $$"""{"version":2,"files":[{"path":"data.bin","size":4,"sha256":"{{new string('a', 64)}}"}]}""");
            Assert.Equal(PrepareResult.Broken, GameSetup.Prepare(new AppSettings { AllelinDir = box.Game() }, out var missing));
            Assert.Equal(["data.bin"], missing);
        }
        finally { File.WriteAllBytes(GameSetup.ManifestFile, kept); }
    }

    [Fact]
    public async Task StartGameRefusesWithoutAGameOrWithABadAddress()
    {
        using var box = new Sandbox();
        var s = new AppSettings { AllelinDir = box.Dir };
        // LaunchException carries a message key. A folder without a game gives errSetupFirst; an
        // address without a port gives errAddr.
        Assert.Equal("errSetupFirst", (await Assert.ThrowsAsync<LaunchException>(() => GameLauncher.StartGameAsync(s))).Key);
        s.AllelinDir = box.Game();
        s.ServerAddress = "127.0.0.1";
        Assert.Equal("errAddr", (await Assert.ThrowsAsync<LaunchException>(() => GameLauncher.StartGameAsync(s))).Key);
    }

    [Fact]
    public async Task RetryEndsAtTheAttemptLimitAndNeverFollowsAnotherDeath()
    {
        using var box = new Sandbox();
        // Four crashes are scripted but the limit is three starts. Starts 1 to 3 die, the callback
        // fires before starts 2 and 3 (retries = 2), and then errGameCrashLoop is thrown. The
        // fourth kind is never read.
        var loop = new Runner(CrashKind.KnownStartupCrash, CrashKind.KnownStartupCrash, CrashKind.KnownStartupCrash, CrashKind.KnownStartupCrash);
        int retries = 0;
        var ex = await Assert.ThrowsAsync<LaunchException>(() => GameLauncher.RunWithRetryAsync(loop, (_, _) => retries++));
        Assert.Equal(("errGameCrashLoop", 3, 2), (ex.Key, loop.Starts, retries));

        // retries carries over at 2. Each other kind fails after one start with errGameQuit and no
        // retry callback, so the count stays at 2.
        foreach (var kind in new[] { CrashKind.OtherCrash, CrashKind.NoReport })
        {
            var once = new Runner(kind);
            ex = await Assert.ThrowsAsync<LaunchException>(() => GameLauncher.RunWithRetryAsync(once, (_, _) => retries++));
            Assert.Equal(("errGameQuit", 1, 2), (ex.Key, once.Starts, retries));
        }
    }

    [Fact]
    public void ArgumentsPreferAValidTicketAndPassOnlyCleanValues()
    {
        // 64 lowercase hex characters form a ticket that is taken. The later call swaps the first
        // character for an uppercase "A", which is refused, so the session id is used instead.
        var ticket = new string('a', 63) + "0";
        // The session id loses braces, quotes and spaces and becomes "abc-_1"; the crash URL is
        // trimmed.
        var s = new AppSettings { SessionId = "ab{c}\" -_1", GameCrashUrl = " https://crash.example/r?a=b " };
        // Expected order: the JSON sessionid argument, then gamecrashurl, then server with the
        // default address.
        Assert.Equal("sessionid={\"sessionId\":\"" + ticket + "\",\"gameVersion\":2} gamecrashurl=https://crash.example/r?a=b server=127.0.0.1:1115",
            GameLauncher.BuildArguments(s, ticket));
        Assert.StartsWith("sessionid={\"sessionId\":\"abc-_1\"", GameLauncher.BuildArguments(s, "A" + ticket[1..]));
        // With forLog the ticket is masked as <ticket>; without a ticket the session id is masked
        // as <hidden>.
        Assert.Contains("\"<ticket>\"", GameLauncher.BuildArguments(s, ticket, forLog: true));
        Assert.Contains("\"<hidden>\"", GameLauncher.BuildArguments(s, null, forLog: true));

        // "{}" cleans down to nothing and is sent as "0", and a file: URL is dropped, so no
        // gamecrashurl argument appears.
        s.SessionId = "{}";
        s.GameCrashUrl = "file:///tmp/crash";
        s.ServerAddress = "play.example:2000";
        Assert.Equal("sessionid={\"sessionId\":\"0\",\"gameVersion\":2} server=play.example:2000", GameLauncher.BuildArguments(s));
    }

    [Fact]
    public void OnlyTheKnownFaultOfThisProcessCountsAsTheStartupCrash()
    {
        // A null record list counts as no report.
        Assert.Equal(CrashKind.NoReport, StartupCrash.Classify(null, 42));
        // Only the last record matches: pid 0x2a read as hex is 42, the app name compares
        // case-insensitively, and the offset is Known. The non-XML entry, the other pid and the
        // other app are skipped.
        Assert.Equal(CrashKind.KnownStartupCrash, StartupCrash.Classify(
            ["not xml", Ev("7", "0x1234"), Ev("42", "0x1234", app: "Other.exe"), Ev("0x2a", Known, app: "h1z1.EXE")], 42));
        // The known offset for a different process is ignored, leaving no report.
        Assert.Equal(CrashKind.NoReport, StartupCrash.Classify([Ev("43", Known)], 42));
        // Any other fault of the same process makes it OtherCrash, even next to the known one.
        Assert.Equal(CrashKind.OtherCrash, StartupCrash.Classify([Ev("42", Known), Ev("42", "0x1234")], 42));
        // The known offset with the module set to the executable itself is not the known crash.
        Assert.Equal(CrashKind.OtherCrash, StartupCrash.Classify([Ev("42", Known, module: "H1Z1.exe")], 42));
    }

    [Fact]
    public void DisplayModeRewritesOnlyItsKeysAndOnlyInOurFolder()
    {
        using var box = new Sandbox();
        // Apply refuses a folder that was not initialised as an ALLELIN folder.
        Assert.Throws<InvalidOperationException>(() => DisplayMode.Apply(box.Dir, DisplayMode.Windowed));
        var dir = box.Game();
        var ini = Path.Combine(dir, "UserOptions.ini");
        // Section and key names differ in case and spacing here; [Sound] also has a Mode key that
        // must stay untouched.
        File.WriteAllText(ini, "[Sound]\nMode=3\n[display]\n  mode = Fullscreen\nFullscreenMode=Fullscreen\n[UI]\nMaximized=1\n");

        // The value " WINDOWED" is trimmed and matched case-insensitively. Inside [display],
        // Maximized=0 is inserted at the section top, and the mode value is replaced while the
        // original "  mode =" key text is kept. FullscreenMode stays Fullscreen, and [UI]
        // Maximized is untouched. True means the file changed.
        Assert.True(DisplayMode.Apply(dir, " WINDOWED"));
        Assert.Equal("[Sound]\nMode=3\n[display]\nMaximized=0\n  mode =Windowed\nFullscreenMode=Fullscreen\n[UI]\nMaximized=1\n", File.ReadAllText(ini));
        // Applying the same mode again changes nothing and returns false.
        Assert.False(DisplayMode.Apply(dir, DisplayMode.Windowed));
        // A missing [Display] section is appended after a blank line with both keys.
        Assert.Equal("[A]\n\n[Display]\nFullscreenMode=Fullscreen\nMode=Fullscreen\n", DisplayMode.Rewrite("[A]\n", DisplayMode.Fullscreen));
        // Next steps Windowed to Borderless and maps an unknown value to Fullscreen.
        Assert.Equal((DisplayMode.Borderless, DisplayMode.Fullscreen), (DisplayMode.Next(DisplayMode.Windowed), DisplayMode.Next("junk")));
    }
}
