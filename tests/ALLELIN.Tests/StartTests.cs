/*
 * Covers startup: taking a language queued by the installer, choosing the default ALLELIN folder
 * on first run, and loading settings from the user file, a legacy file or defaults while mending
 * bad values. Sandbox, imported statically by the other test classes, gives each test a temp
 * folder and clears the settings file around it. MemStore keeps installer-language entries in a
 * dictionary, so InstallerLanguage can be checked without real storage.
 */
using System.Text.Json;
using ALLELIN.Core;
using ALLELIN.Core.Install;

namespace ALLELIN.Tests;

[Collection("Static")]
public class StartTests
{
    /// <summary>A temp folder, with the log and the settings file kept in temp, for one test.</summary>
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Dir;

        public Sandbox()
        {
            // Refuses to run unless the settings file lives under temp, since the sandbox deletes
            // it.
            Assert.StartsWith(Path.GetTempPath(), AppSettings.UserFile);
            Dir = Directory.CreateTempSubdirectory("allelin-t-").FullName;
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.UserFile)!);
            File.Delete(AppSettings.UserFile);
        }

        /// <summary>A ALLELIN folder holding a game.</summary>
        public string Game()
        {
            var g = Path.Combine(Dir, "game");
            // Init with an empty manifest marks the folder as ALLELIN's, and an empty executable
            // makes it hold a game.
            new OwnFolder(g, new GameManifest()).Init();
            File.WriteAllText(Path.Combine(g, "H1Z1.exe"), "");
            return g;
        }

        public void Dispose()
        {
            File.Delete(AppSettings.UserFile);
            Directory.Delete(Dir, true);
        }
    }

    sealed class MemStore : Dictionary<string, string>, InstallerLanguage.IStore
    {
        public string? Read(string name) => TryGetValue(name, out var v) ? v : null;
        public void Write(string name, string value) => this[name] = value;
        public void Delete(string name) => Remove(name);
    }

    [Fact]
    public void StartupTakesInstallerLanguageOnceAndKeepsTheChosenFolder()
    {
        using var box = new Sandbox();
        // The queued value is trimmed to "ja".
        var store = new MemStore { [InstallerLanguage.PendingName] = " ja " };
        var s = AppSettings.Load();
        if (InstallerLanguage.Consume(s, store)) s.Save();
        InstallerLanguage.Remember(s.Language, store);
        // On first run EnsureRoot fills in OwnFolder.DefaultRoot.
        if (string.IsNullOrWhiteSpace(s.AllelinDir)) { GameSetup.EnsureRoot(s, null); s.Save(); }

        var again = AppSettings.Load();
        Assert.Equal(("ja", OwnFolder.DefaultRoot), (again.Language, again.AllelinDir));
        // The pending entry is gone and only the current-language entry remains.
        Assert.Equal(new MemStore { [InstallerLanguage.CurrentName] = "ja" }, store);
        // Clone copies ExtraSources, so adding to the copy leaves the loaded list empty.
        var copy = again.Clone();
        copy.ExtraSources.Add("x");
        Assert.Empty(again.ExtraSources);
    }

    [Fact]
    public void ConsumeTakesOnlyANewShippedLanguageAndAlwaysDropsTheQueue()
    {
        var s = new AppSettings { Language = "en" };
        var store = new MemStore { ["other"] = "de" };
        // Without a pending entry Consume returns false, and unrelated entries are kept.
        Assert.False(InstallerLanguage.Consume(s, store));
        Assert.Single(store);
        // An unknown code and the current language are both refused, but the pending entry is
        // still removed.
        foreach (var code in new[] { "xx", "en" })
        {
            store[InstallerLanguage.PendingName] = code;
            Assert.False(InstallerLanguage.Consume(s, store));
            Assert.False(store.ContainsKey(InstallerLanguage.PendingName));
        }
        store[InstallerLanguage.PendingName] = "pt";
        Assert.True(InstallerLanguage.Consume(s, store));
        Assert.Equal("pt", s.Language);
    }

    [Fact]
    public void LoadFallsBackToTheLegacyFileThenDefaultsAndMendsBadValues()
    {
        using var box = new Sandbox();
        // The legacy file sits beside the app, so its prior bytes are restored or the file is
        // removed afterwards.
        var legacy = Path.Combine(AppSettings.AppDir, "allelin.json");
        var kept = File.Exists(legacy) ? File.ReadAllBytes(legacy) : null;
        try
        {
            // A broken user file makes Load read the legacy file.
            File.WriteAllText(AppSettings.UserFile, "{ not json");
            File.WriteAllText(legacy, """{"language":"de","serverAddress":"play.example:1115"}""");
            var s = AppSettings.Load();
            Assert.Equal(("de", "play.example:1115"), (s.Language, s.ServerAddress));

            var own = Path.Combine(box.Dir, "own");
            // Load mends the values: an unknown language becomes zh-TW, an address without a port
            // the default, a null list empty, the display mode is trimmed, a GameDir inside
            // AllelinDir is cleared and a blank site URL becomes the default.
            File.WriteAllText(AppSettings.UserFile, JsonSerializer.Serialize(new
            {
                Language = "xx", ServerAddress = "nohost", ExtraSources = (string[]?)null, DisplayMode = " Windowed ",
                AllelinDir = own, GameDir = Path.Combine(own, "sub"), WebBaseUrl = " ",
            }));
            s = AppSettings.Load();
            Assert.Equal(("zh-TW", "127.0.0.1:1115", DisplayMode.Windowed, "", AppSettings.DefaultWebBaseUrl),
                (s.Language, s.ServerAddress, s.DisplayMode, s.GameDir, s.WebBaseUrl));
            Assert.Empty(s.ExtraSources);

            File.Delete(AppSettings.UserFile);
            // With no user file and a broken legacy file, Load returns defaults.
            File.WriteAllText(legacy, "[");
            Assert.Equal("zh-TW", AppSettings.Load().Language);
        }
        finally
        {
            if (kept != null) File.WriteAllBytes(legacy, kept); else File.Delete(legacy);
        }
    }
}
