/*
 * Drives GameSetupFlow through its check, repair and recheck sequence. GameBox builds a throwaway
 * source install and ALLELIN folder and publishes test manifests over the shared manifest file,
 * restoring the original on dispose. Sink forwards progress reports straight to a lambda. One test
 * runs the real flow on files end to end; the other injects check, repair, game-running and
 * folder-ownership delegates to map each combination of report rows to a SetupOutcome.
 */
using System.Security.Cryptography;
using ALLELIN.Core;
using ALLELIN.Core.Install;

namespace ALLELIN.Tests;

/// <summary>Temporary game install (Src) and ALLELIN folder (Own); the log and the
/// game-manifest.json beside the assembly are redirected and restored.</summary>
internal sealed class GameBox : IDisposable
{
    /// <summary>
    /// Dir is the temp root; Src holds the install used as the repair source; Own is the ALLELIN
    /// folder being set up.
    /// </summary>
    public readonly string Dir, Src, Own;
    /// <summary>
    /// The manifest text captured on the first Publish; null together with _published means no
    /// manifest existed, so Dispose deletes it.
    /// </summary>
    string? _manifest;
    bool _published;
    /// <summary>
    /// Static so every box in the run gets a fresh stamp.
    /// </summary>
    static int _stamp;

    public GameBox()
    {
        Dir = Directory.CreateTempSubdirectory("allelin-game-").FullName;
        Src = Sub("src");
        Own = Sub("own");
    }

    public string Sub(string name) => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;

    /// <summary>
    /// Lowercase hex SHA-256, the form manifest entries carry.
    /// </summary>
    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    public static string Put(string root, string rel, byte[] b)
    {
        var p = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, b);
        return p;
    }

    /// <summary>
    /// Size and hash are taken from the bytes themselves, so the entry matches any copy of them.
    /// </summary>
    public static ManifestFile Entry(string rel, byte[] b, string origin = "daybreak", bool link = false)
        => new() { Path = rel, Size = b.Length, Sha256 = Sha(b), Origin = origin, Link = link };

    /// <summary>The entry, with its bytes placed in the fake install.</summary>
    public ManifestFile Ship(string rel, byte[] b, bool link = false)
    {
        Put(Src, rel, b);
        return Entry(rel, b, link: link);
    }

    public void Publish(GameManifest m)
    {
        // Only the first publish captures the original, so a later one never mistakes an earlier
        // test manifest for the original.
        if (!_published) _manifest = File.Exists(GameSetup.ManifestFile) ? File.ReadAllText(GameSetup.ManifestFile) : null;
        _published = true;
        m.Save(GameSetup.ManifestFile);
        // GameSetup caches the manifest behind its write time: give every version its own.
        File.SetLastWriteTimeUtc(GameSetup.ManifestFile, new DateTime(2001, 1, 1).AddSeconds(++_stamp));
    }

    /// <summary>
    /// GameDir points at Src, so the flow repairs from the fake install into Own.
    /// </summary>
    public AppSettings Settings => new() { GameDir = Src, AllelinDir = Own, Language = "en" };

    public void Dispose()
    {
        if (_published)
        {
            if (_manifest != null) File.WriteAllText(GameSetup.ManifestFile, _manifest);
            else File.Delete(GameSetup.ManifestFile);
        }
        // Removes the whole temp tree, source and own folder alike.
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// Reports synchronously, unlike Progress&lt;T&gt;, which posts to the captured context, so pct is
/// already set when RunAsync returns.
/// </summary>
internal sealed class Sink<T>(Action<T> a) : IProgress<T>
{
    public void Report(T v) => a(v);
}

[Collection("Static")]
public class SetupFlowTests
{
    [Fact]
    public async Task MainButtonLinksCopiesQuarantinesFillsAndEndsDone()
    {
        using var box = new GameBox();
        // The exe is marked to be linked. The packs are slots 0 and 4 with a gap between them,
        // MaxPack is 4, and Resources/Assets is a strict quarantine folder.
        box.Publish(new GameManifest
        {
            Files =
            [
                box.Ship("H1Z1.exe", "game exe"u8.ToArray(), link: true),
                box.Ship("Resources/Assets/Assets_000.pack", "pack zero"u8.ToArray()),
                box.Ship("Resources/Assets/Assets_004.pack", "pack four"u8.ToArray()),
                box.Ship("Locale/en_us.dat", "locale"u8.ToArray()),
                box.Ship("UI/Resource/Fonts/sans.ttf", "font"u8.ToArray()),
            ],
            Quarantine = { StrictDirs = ["Resources/Assets"] },
            PackLoader = new() { MaxPack = 4 },
        });
        // Own is initialised, then given a damaged exe, a correct font and a foreign pack in the
        // strict folder.
        new OwnFolder(box.Own, new()).Init();
        GameBox.Put(box.Own, "H1Z1.exe", "damaged!"u8.ToArray());
        GameBox.Put(box.Own, "UI/Resource/Fonts/sans.ttf", "font"u8.ToArray());
        GameBox.Put(box.Own, "Resources/Assets/jsemu.pack", "foreign"u8.ToArray());
        double pct = 0;

        var flow = GameSetupFlow.For(box.Settings);
        var outcome = await flow.RunAsync(new Sink<SetupProgress>(p => pct = p.Percent), CancellationToken.None);

        Assert.Equal(SetupOutcome.Done, outcome);
        Assert.True(flow.Repaired);
        Assert.Equal(100, pct);
        // Every row outside the "chat" group ends Ok.
        Assert.All(flow.Report!.Items.Where(i => i.Group != "chat"), i => Assert.Equal(ItemState.Ok, i.State));
        string Own(string rel) => Path.Combine(box.Own, rel);
        // Equal file indexes show the damaged exe was replaced by a hard link to the source file.
        Assert.Equal(NativeFs.GetIdentity(Path.Combine(box.Src, "H1Z1.exe")).FileIndex, NativeFs.GetIdentity(Own("H1Z1.exe")).FileIndex);
        Assert.Equal("pack zero", File.ReadAllText(Own("Resources/Assets/Assets_000.pack")));
        // Gap slot 3 holds a filler file, and slot 1 gets none.
        Assert.True(PackGaps.IsFillerFile(Own("Resources/Assets/Assets_003.pack")));
        Assert.False(File.Exists(Own("Resources/Assets/Assets_001.pack")));
        Assert.False(File.Exists(Own("Resources/Assets/jsemu.pack")));
        // The foreign pack is moved under _quarantine, not deleted.
        Assert.Single(Directory.GetFiles(Own("_quarantine"), "jsemu.pack", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task FlowOutcomesFollowCheckRepairAndRecheck()
    {
        using var box = new GameBox();
        var folder = new OwnFolder(box.Own, new());
        // One row of the report: 0 = fine, 1 = damaged and fixable, 2 = missing with no source.
        void Row(CheckReport r, int kind)
        {
            // Only Items[1] is set, and Folder is attached so the flow sees which folder the
            // report is about.
            var it = r.Items[1];
            it.State = kind == 0 ? ItemState.Ok : kind == 1 ? ItemState.Bad : ItemState.Missing;
            it.Fixable = kind == 1 ? 1 : 0;
            it.Repairable = kind != 2;
            r.Folder = folder;
        }
        bool checkedAtAll = false;
        // Builds a flow whose check applies `first` on the full check and `after` on the recheck.
        // Repair returns what `repair` gives (0 by default) and can cancel through cts. `running`
        // and `canUse` answer the game-running and ownership questions, and `free` becomes
        // Plan.FreeBytes.
        async Task<(SetupOutcome, GameSetupFlow)> Run(int first, int after, Func<CancellationTokenSource, int>? repair = null,
            bool running = false, bool canUse = true, long free = -1, bool throwFirst = false, bool throwAfter = false)
        {
            using var cts = new CancellationTokenSource();
            var flow = new GameSetupFlow(
                (r, _, ct, full) =>
                {
                    checkedAtAll = true;
                    // The full flag picks which throw setting applies to this check.
                    if (full ? throwFirst : throwAfter) throw new IOException("disk");
                    Row(r, full ? first : after);
                    r.Plan = new InstallPlan { FreeBytes = free };
                    return Task.CompletedTask;
                },
                (_, _, _) => Task.FromResult(repair?.Invoke(cts) ?? 0),
                () => running, _ => canUse);
            // The flow gets cts.Token, so a repair callback that cancels is seen by the flow.
            return (await flow.RunAsync(null, cts.Token), flow);
        }

        // A running game stops the flow before any check.
        Assert.Equal(SetupOutcome.GameRunning, (await Run(1, 0, running: true)).Item1);
        Assert.False(checkedAtAll);
        Assert.Equal(SetupOutcome.CheckFailed, (await Run(1, 0, throwFirst: true)).Item1);
        // A clean first check must not reach repair, whose delegate would throw.
        var (clean, cleanFlow) = await Run(0, 0, _ => throw new Exception("no repair expected"));
        Assert.Equal(SetupOutcome.Done, clean);
        Assert.False(cleanFlow.Repaired);
        // A missing file with no source gives NoSource; a folder not in use by ALLELIN gives
        // NotOwn; zero free bytes gives NoSpace.
        Assert.Equal(SetupOutcome.NoSource, (await Run(2, 0)).Item1);
        Assert.Equal(SetupOutcome.NotOwn, (await Run(1, 0, canUse: false)).Item1);
        Assert.Equal(SetupOutcome.NoSpace, (await Run(1, 0, free: 0)).Item1);
        var (done, doneFlow) = await Run(1, 0);
        Assert.Equal(SetupOutcome.Done, done);
        Assert.True(doneFlow.Repaired);
        // A non-zero repair result and a repair that throws both end Failed.
        Assert.Equal(SetupOutcome.Failed, (await Run(1, 0, _ => 2)).Item1);
        Assert.Equal(SetupOutcome.Failed, (await Run(1, 0, _ => throw new IOException("locked"))).Item1);
        // A recheck still showing a bad row gives Failed; a recheck showing a missing one gives
        // NoSource.
        Assert.Equal(SetupOutcome.Failed, (await Run(1, 1)).Item1);
        Assert.Equal(SetupOutcome.NoSource, (await Run(1, 2)).Item1);
        // A recheck that throws gives CheckFailed, and the report keeps the first check's Bad row.
        var (lost, lostFlow) = await Run(1, 0, throwAfter: true);
        Assert.Equal(SetupOutcome.CheckFailed, lost);
        Assert.Equal(ItemState.Bad, lostFlow.Report!.Items[1].State);
        // Cancelling during repair gives Cancelled, yet Repaired is still true.
        var (cancelled, cancelledFlow) = await Run(1, 0, cts => { cts.Cancel(); return 0; });
        Assert.Equal(SetupOutcome.Cancelled, cancelled);
        Assert.True(cancelledFlow.Repaired);
    }
}
