using ALLELIN.Core;
using ALLELIN.Core.Install;

namespace ALLELIN.Tests;

[Collection("Static")]
public class GameFilesTests
{
    static async Task<CheckReport> Check(AppSettings s)
    {
        var rep = new CheckReport { Items = GameFiles.EmptyItems() };
        await GameFiles.CheckAsync(s, rep, new Sink<(double, int)>(_ => { }), CancellationToken.None);
        return rep;
    }

    static ItemState[] States(CheckReport r) => r.Items.Select(i => i.State).ToArray();

    [Fact]
    public async Task FilesPageRowsThenRepairFixesWhatHasASource()
    {
        using var box = new GameBox();
        var chat = box.Sub("chat");
        GameBox.Put(chat, "main.js", [1]);
        GameBox.Put(GameLauncher.ChatExe(chat), "", [1]);
        byte[] pack = "pack"u8.ToArray();
        box.Publish(new GameManifest
        {
            Files =
            [
                box.Ship("H1Z1.exe", "exe"u8.ToArray()),
                box.Ship("Resources/Assets/Assets_000.pack", pack),
                GameBox.Entry("Locale/en_us.dat", "lost"u8.ToArray()),
                box.Ship("UI/Resource/Fonts/sans.ttf", "font"u8.ToArray()),
            ],
        });
        new OwnFolder(box.Own, new()).Init();
        GameBox.Put(box.Own, "H1Z1.exe", "exe"u8.ToArray());
        GameBox.Put(box.Own, "Resources/Assets/Assets_000.pack", "PACK"u8.ToArray());
        GameBox.Put(box.Own, "UI/Resource/Fonts/sans.ttf", "font"u8.ToArray());
        var s = box.Settings;
        s.ChatDir = chat;

        var rep = await Check(s);

        Assert.Equal([ItemState.Ok, ItemState.Bad, ItemState.Missing, ItemState.Ok, ItemState.Ok], States(rep));
        Assert.Equal((1, 1, 0), (rep.FixCount, rep.Items[1].Total, rep.Items[1].Good));
        Assert.True(rep.AnyUnrepairable);
        Assert.Null(GameReadiness.RepairBlock(rep, false));

        int failed = await GameFiles.RepairAsync(rep, new Sink<(double, int, int)>(_ => { }));

        Assert.Equal(1, failed);
        Assert.Equal("pack", File.ReadAllText(Path.Combine(box.Own, "Resources", "Assets", "Assets_000.pack")));
        Assert.Equal([ItemState.Ok, ItemState.Ok, ItemState.Missing, ItemState.Ok, ItemState.Ok], States(await Check(s)));
    }

    [Fact]
    public async Task RowsCountOptionalForeignGapsAndUnknownGroups()
    {
        using var box = new GameBox();
        byte[] a = "a"u8.ToArray(), b = "b"u8.ToArray();
        var optional = GameBox.Entry("UI/Resource/Fonts/extra.ttf", a);
        optional.Optional = true;
        var odd = box.Ship("Mods/odd.bin", b);
        odd.Group = "newgroup";
        box.Publish(new GameManifest
        {
            Files =
            [
                box.Ship("H1Z1.exe", a),
                GameBox.Entry("Locale/gone.dat", a),
                box.Ship("Locale/bad.dat", b),
                optional, odd,
                box.Ship("Resources/Assets/Assets_000.pack", a),
            ],
            Quarantine = { RootExtensions = [".dll"] },
            PackLoader = new() { MaxPack = 3 },
        });
        foreach (var rel in new[] { "H1Z1.exe", "Locale/bad.dat", "Mods/odd.bin", "Resources/Assets/Assets_000.pack" })
            GameBox.Put(box.Own, rel, rel == "Locale/bad.dat" ? a : File.ReadAllBytes(Path.Combine(box.Src, rel)));
        GameBox.Put(box.Own, "evil.dll", a);

        var rep = await Check(box.Settings);

        var (game, assets, lang, font, chat) = (rep.Items[0], rep.Items[1], rep.Items[2], rep.Items[3], rep.Items[4]);
        // A foreign root file makes the game row fixable; a missing file keeps its row Missing.
        Assert.Equal((ItemState.Bad, 1), (game.State, game.Fixable));
        Assert.Equal((ItemState.Missing, 2, 1, false), (lang.State, lang.Total, lang.Fixable, lang.Repairable));
        // The unknown group lands in the assets row, and the pack gap at 003 is added there.
        Assert.Equal((ItemState.Bad, 3, 2, 1), (assets.State, assets.Total, assets.Good, assets.Fixable));
        Assert.Equal([3], rep.Plan!.PackGapFill);
        // The optional missing font is not counted: the row has no files at all.
        Assert.Equal((ItemState.Missing, 0), (font.State, font.Total));
        Assert.Equal((ItemState.Missing, false), (chat.State, chat.Repairable));
        Assert.Equal(1, await GameFiles.RepairAsync(new CheckReport(), null!));
    }
}
