using System.Buffers.Binary;
using ALLELIN.Core;
using ALLELIN.Core.Install;

namespace ALLELIN.Tests;

[Collection("Static")]
public class InstallRulesTests
{
    const string H = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    sealed class Downloads(Dictionary<string, byte[]> files) : IFileDownloader
    {
        public string? UrlFor(ManifestFile f) => "http://127.0.0.1/" + f.PoolName;
        public string Download(ManifestFile f, string dst, Action<long>? bytes, CancellationToken ct)
            => FileHasher.WriteNew(new MemoryStream(files[f.Path]), dst, f.Size, bytes, ct);
    }

    static void Install(string dir)
    {
        GameBox.Put(dir, "H1Z1.exe", [1]);
        Directory.CreateDirectory(Path.Combine(dir, "Resources", "Assets"));
    }

    [Fact]
    public void ManifestLoadRefusesUnsafeEntries()
    {
        using var box = new GameBox();
        var file = Path.Combine(box.Dir, "m.json");
        GameManifest Load(string entry, int version = 2)
        {
            File.WriteAllText(file, $$"""{"version":{{version}},"files":[{{entry}}]}""");
            return GameManifest.Load(file);
        }
        void Bad(string entry) => Assert.Throws<InvalidDataException>(() => Load(entry));
        string Part(string from) => $$"""{"file":"x","sha256":"{{H}}","from":"{{from}}","fromSize":9,"fromSha256":"{{H}}"}""";

        Assert.Throws<InvalidDataException>(() => Load("", version: 1));
        foreach (var p in new[] { "../x", "a/../../x", "C:x", "/abs", "_allelin/state.json", "_Quarantine/x", " " })
            Bad($$"""{"path":"{{p}}","sha256":"{{H}}"}""");
        Bad($$"""{"path":"a","sha256":"{{H}}","origin":"allelin","link":true}""");
        Bad("""{"path":"a","origin":"allelin"}""");
        Bad($$"""{"path":"a","sha256":"{{H}}","url":"https://127.0.0.1/a"}""");
        Bad("""{"path":"a","hashPending":true,"link":true}""");
        Bad($$"""{"path":"a","sha256":"{{H}}","origin":"allelin","build":[{{Part("b")}}]}""");
        Bad($$"""{"path":"a","sha256":"{{H}}","link":true,"build":[{{Part("b")}}]}""");
        Bad($$"""{"path":"a","sha256":"{{H}}","build":[{{Part("../b")}}]}""");

        var ok = Load($$"""{"path":"a","sha256":"{{H}}","link":true,"build":null},{"path":"s","seed":true},""" +
                      $$"""{"path":"p","hashPending":true},{"path":"b","sha256":"{{H}}","build":[{{Part("Resources/x.pack")}}]}""");
        Assert.Equal([H.ToLowerInvariant(), "", "", H.ToLowerInvariant()], ok.Files.Select(f => f.Sha256));
        Assert.Equal(H.ToLowerInvariant(), ok.Files[3].Build![0].FromSha256);
    }

    [Fact]
    public void SelectKeepsOneVariantPerPath()
    {
        ManifestFile F(string path, string? lang, long size = 0) => new() { Path = path, Lang = lang, Size = size };
        var m = new GameManifest
        {
            Files =
            [
                F("a.dat", null, 1), F("A.DAT", null, 2),
                F("Locale/t.txt", "de"), F("locale/T.TXT", "default"),
                F("Locale/u.txt", "fr"),
            ],
        };
        string Pick(string lang) => string.Join(",", m.Select(lang).Select(f => f.Size + ":" + f.Lang));

        Assert.Equal("1:,0:de", Pick("DE"));
        Assert.Equal("1:,0:default,0:fr", Pick("fr"));
        Assert.Equal("1:,0:default", Pick("en"));
    }

    [Fact]
    public void PlanChoosesLinkPoolBuildOrDownloadAndApplyKeepsOnlyVerifiedBytes()
    {
        using var box = new GameBox();
        var pool = box.Sub("pool");
        byte[] mod = "mod"u8.ToArray(), net = "net"u8.ToArray(), body = "part"u8.ToArray();
        var pack0 = PackFile.Write([("y.txt", "other"u8.ToArray()), ("x.txt", body)]);
        var built = PackFile.Write([("x.txt", body)]);
        GameBox.Put(box.Src, "Resources/Assets/Assets_000.pack", pack0);
        GameBox.Put(box.Src, "Mods/mod.pak", mod);
        GameBox.Put(pool, "mod.pak", mod);
        var buildE = GameBox.Entry("Data/built.pack", built);
        buildE.Build = [new() { File = "x.txt", Size = body.Length, Sha256 = GameBox.Sha(body),
                                From = "Resources/Assets/Assets_000.pack", FromSize = pack0.Length, FromSha256 = GameBox.Sha(pack0) }];
        var m = new GameManifest
        {
            Files =
            [
                box.Ship("H1Z1.exe", "exe"u8.ToArray(), link: true),
                GameBox.Entry("Mods/mod.pak", mod, "allelin"),
                GameBox.Entry("Mods/net.pak", net, "allelin"),
                GameBox.Entry("Mods/junk.pak", net, "allelin"),
                GameBox.Entry("Data/orig.dat", net),
                buildE,
            ],
        };
        var dl = new Downloads(new() { ["Mods/net.pak"] = net, ["Mods/junk.pak"] = "junk"u8.ToArray() });
        OwnFolder Folder(bool links)
        {
            var f = new OwnFolder(box.Own, m) { AllowLinks = links, Downloader = dl };
            f.Sources.Add(box.Src);
            f.Pools.Add(pool);
            return f;
        }
        var folder = Folder(true);

        var plan = folder.Plan(VerifyMode.Full);

        Assert.Equal([FileAction.Link, FileAction.Copy, FileAction.Download, FileAction.Download, FileAction.Missing, FileAction.Build],
            plan.Files.Select(f => f.Action));
        Assert.StartsWith(pool, plan.Files[1].Source);
        Assert.Equal(FileAction.Copy, Folder(false).Plan(VerifyMode.Full).Files[0].Action);

        folder.Linker = (_, _) => (LinkResult.NotSameVolume, 17);
        var res = folder.Apply(plan);

        Assert.Equal((0, 1, 3), (res.Linked, res.LinkFallbacks, res.Copied));
        Assert.Equal(["Mods/junk.pak", "Data/orig.dat"], res.FailedPaths);
        string Own(string rel) => Path.Combine(box.Own, rel);
        Assert.Equal(net, File.ReadAllBytes(Own("Mods/net.pak")));
        Assert.Equal(built, File.ReadAllBytes(Own("Data/built.pack")));
        Assert.False(File.Exists(Own("Mods/junk.pak")) || File.Exists(Own("Mods/junk.pak" + OwnFolder.NewSuffix)));

        var http = new HttpFileDownloader("http://127.0.0.1:9/base/");
        Assert.Null(http.UrlFor(m.Files[0]));
        Assert.Equal("http://127.0.0.1:9/base/a%20b.pak", http.UrlFor(GameBox.Entry("Mods/a b.pak", mod, "allelin")));
        Assert.Equal("https://127.0.0.1/u", http.UrlFor(new() { Origin = "allelin", Url = " https://127.0.0.1/u " }));
        Assert.Null(http.UrlFor(new() { Origin = "allelin", Url = "ftp://127.0.0.1/u" }));
    }

    [Fact]
    public void ForeignFilesAreQuarantinedButFillersAndKeptFilesStay()
    {
        using var box = new GameBox();
        byte[] p0 = "p0"u8.ToArray();
        var m = new GameManifest
        {
            Files = [GameBox.Entry("Resources/Assets/Assets_000.pack", p0)],
            Quarantine = { StrictDirs = ["Resources/Assets"], RootExtensions = [".dll"], Always = ["Launcher.ini", "absent.ini"],
                           Keep = ["Resources/Assets/keep.txt"] },
            PackLoader = new() { MaxPack = 1 },
        };
        new OwnFolder(box.Own, new()).Init();
        GameBox.Put(box.Own, "Resources/Assets/Assets_000.pack", p0);
        GameBox.Put(box.Own, "Resources/Assets/Assets_001.pack", PackGaps.FillerBytes(1));
        foreach (var rel in new[] { "Resources/Assets/sub/x.pack", "Resources/Assets/keep.txt", "evil.DLL", "readme.txt", "Launcher.ini" })
            GameBox.Put(box.Own, rel, [7]);
        var folder = new OwnFolder(box.Own, m);

        var plan = folder.Plan(VerifyMode.Full);

        string[] foreign = ["Launcher.ini", "Resources/Assets/sub/x.pack", "evil.DLL"];
        Assert.Equal(foreign.Order(), plan.Quarantine.Order());
        m.PackLoader = null;
        Assert.Contains("Resources/Assets/Assets_001.pack", folder.ScanQuarantine(m.Files));

        var res = folder.Apply(plan);

        Assert.Equal((3, 0), (res.Quarantined, res.Failed));
        Assert.All(foreign, rel => Assert.True(File.Exists(Path.Combine(res.QuarantineFolder!, rel)) && !File.Exists(Path.Combine(box.Own, rel))));
        Assert.True(File.Exists(Path.Combine(box.Own, "Resources/Assets/Assets_001.pack")));
    }

    [Fact]
    public void PackFormatCrcAndGapFillers()
    {
        using var box = new GameBox();
        Assert.Equal(0xCBF43926u, PackFile.Crc32.Of("123456789"u8.ToArray()));
        byte[] a = "alpha"u8.ToArray(), b = "bravo!"u8.ToArray();
        var pack = PackFile.Write([("a.txt", a), ("b.bin", b)]);
        Assert.Equal((2u, 50u, 61), (BinaryPrimitives.ReadUInt32BigEndian(pack.AsSpan(4)),
            BinaryPrimitives.ReadUInt32BigEndian(pack.AsSpan(17)), pack.Length));
        var path = GameBox.Put(box.Dir, "p.pack", pack);
        bool Read(string name, out byte[] d) => PackFile.TryRead(path, name, out d);
        Assert.True(Read("b.bin", out var got) && got.SequenceEqual(b));
        Assert.False(Read("A.TXT", out _));
        pack[^1] ^= 1;
        File.WriteAllBytes(path, pack);
        Assert.False(Read("b.bin", out _));
        Assert.True(Read("a.txt", out _));
        File.WriteAllBytes(path, pack[..20]);
        Assert.False(Read("a.txt", out _));
        // A non-zero first field points at a further header.
        var head = PackFile.Write([("a.txt", a)]);
        var tail = PackFile.Write([("b.bin", b)]);
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)head.Length);
        BinaryPrimitives.WriteUInt32BigEndian(tail.AsSpan(17), (uint)(head.Length + 29));
        File.WriteAllBytes(path, [.. head, .. tail]);
        Assert.True(Read("b.bin", out got) && got.SequenceEqual(b));

        Assert.Equal((7, 7, -1, -1), (PackGaps.NumberOf("Assets_007.pack"), PackGaps.NumberOf("assets_007.PACK"),
            PackGaps.NumberOf("Assets_1000.pack"), PackGaps.NumberOf("Assets_07.pack")));
        Assert.Equal(1, PackGaps.FindStop(new HashSet<int> { 0 }, 9));
        Assert.Equal(7, PackGaps.FindStop(new HashSet<int> { 0, 3, 6 }, 9));
        Assert.Null(PackGaps.FindStop(new HashSet<int> { 0, 3 }, 5));
        Assert.Equal([3, 6], PackGaps.PlanFill(new HashSet<int> { 0 }, 6));
        Assert.Equal([6], PackGaps.PlanFill(new HashSet<int> { 0 }, 6, new HashSet<int> { 3 }));
        Assert.True(PackGaps.IsFillerFile(GameBox.Put(box.Dir, "Assets_005.pack", PackGaps.FillerBytes(5))));
        Assert.False(PackGaps.IsFillerFile(GameBox.Put(box.Dir, "Assets_006.pack", PackGaps.FillerBytes(5))));
    }

    [Fact]
    public void LocatorReadsSteamAndLauncherConfigsAndFiltersCandidates()
    {
        const string vdf = "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\"\n\t\t\"label\"\t\t\"\"\n\t}\n"
                         + "\t\"1\" { \"PATH\" \"D:\\\\SteamLibrary\" }\n}";
        Assert.Equal([@"C:\Program Files (x86)\Steam", @"D:\SteamLibrary"], InstallLocator.ParseLibraryFolders(vdf));
        Assert.Equal("H1Z1 Just Survive", InstallLocator.ParseInstallDir("\"AppState\" { \"appid\" \"295110\" \"installdir\"  \"H1Z1 Just Survive\" }"));
        Assert.Null(InstallLocator.ParseInstallDir("\"AppState\" { }"));
        const string cfg = """
            <configuration><userSettings><H1EmuLauncher.Properties.Settings xmlns="urn:x">
            <setting name="language" serializeAs="String"><value>en</value></setting>
            <setting name="activeDirectory" serializeAs="String"><value> D:\H1Z1 </value></setting>
            </H1EmuLauncher.Properties.Settings></userSettings></configuration>
            """;
        Assert.Equal(@"D:\H1Z1", InstallLocator.ParseH1EmuConfig(cfg));
        Assert.Null(InstallLocator.ParseH1EmuConfig(cfg.Replace(@" D:\H1Z1 ", "  ")));
        Assert.Null(InstallLocator.ParseH1EmuConfig("<configuration>"));

        using var box = new GameBox();
        var lib = box.Sub("lib");
        GameBox.Put(lib, "steamapps/appmanifest_295110.acf", "\"installdir\" \"Mine\""u8.ToArray());
        Assert.Equal(Path.Combine(lib, "steamapps", "common", "Mine"), InstallLocator.GamesInLibrary(lib).First());

        Install(box.Src);
        Install(box.Dir);
        var exeOnly = box.Sub("exeonly");
        GameBox.Put(exeOnly, "H1Z1.exe", [1]);
        var inner = Path.Combine(box.Own, "inner");
        Install(inner);
        var marked = box.Sub("marked");
        new OwnFolder(marked, new()).Init();
        Install(marked);
        Assert.Equal([box.Src], InstallLocator.Filter([box.Src, box.Src + "/", exeOnly, inner, box.Own, box.Dir, marked, " "], box.Own));
        Assert.True(InstallLocator.IsSameOrInside(Path.Combine(box.Src, "a"), box.Src + "/"));
        Assert.False(InstallLocator.IsSameOrInside(box.Src + "_2016", box.Src));
    }

    [Fact]
    public void ReadinessDecisions()
    {
        using var box = new GameBox();
        Assert.Equal(SetupNeed.Install, GameReadiness.Need(" ", _ => true, _ => true));
        Assert.Equal(SetupNeed.Install, GameReadiness.Need("d", _ => false, _ => true));
        Assert.Equal(SetupNeed.Update, GameReadiness.Need("d", _ => true, _ => false));
        Assert.Equal(SetupNeed.None, GameReadiness.Need("d", _ => true, _ => true));
        Assert.Equal(SetupNeed.Update, GameReadiness.Keep(SetupNeed.Install, SetupNeed.Update, false));
        Assert.Equal(SetupNeed.None, GameReadiness.Keep(SetupNeed.Install, SetupNeed.None, false));
        Assert.Equal(SetupNeed.Install, GameReadiness.Keep(SetupNeed.Install, SetupNeed.None, true));
        Assert.Equal(SetupNeed.Update, GameReadiness.Keep(SetupNeed.None, SetupNeed.None, true));
        Assert.Equal([SetupNeed.None, SetupNeed.Install, SetupNeed.None, SetupNeed.Update, SetupNeed.Update],
            Enum.GetValues<PrepareResult>().Select(GameReadiness.FromPrepare));

        var rep = new CheckReport { Items = GameFiles.EmptyItems(), Folder = new OwnFolder(box.Own, new()) };
        foreach (var it in rep.Items) it.Repairable = true;
        rep.Items[4] = new() { Group = "chat", State = ItemState.Missing };
        Assert.Equal((0, false), (GameReadiness.FolderProblems(rep), GameReadiness.FolderUnrepairable(rep)));
        rep.Items[1].State = ItemState.Bad;
        rep.Items[2].State = ItemState.Missing;
        Assert.Equal((2, false), (GameReadiness.FolderProblems(rep), GameReadiness.FolderUnrepairable(rep)));
        rep.Items[1].Repairable = false;
        Assert.True(GameReadiness.FolderUnrepairable(rep));

        Assert.Equal("errRepairBusy", GameReadiness.RepairBlock(null!, true));
        Assert.Equal("errCheck", GameReadiness.RepairBlock(null!, false));
        Assert.Equal("errReinstall", GameReadiness.RepairBlock(rep, false));
        rep.Items[1].Fixable = 1;
        Assert.Equal("errNotOwn", GameReadiness.RepairBlock(rep, false, _ => false));
        Assert.Null(GameReadiness.RepairBlock(rep, false));
        rep.Plan = new InstallPlan { FreeBytes = InstallPlan.Reserve - 1 };
        Assert.Equal("errSpace", GameReadiness.RepairBlock(rep, false));
        foreach (var key in new[] { "errRepairBusy", "errReinstall", "errSpace", "errNotOwn", "errCheck" })
            Assert.Equal(key, GameReadiness.ErrorKey(GameReadiness.FromBlockKey(key)));
        Assert.Null(GameReadiness.ErrorKey(SetupOutcome.Done));
        Assert.Null(GameReadiness.ErrorKey(SetupOutcome.Cancelled));

        Assert.Equal((25.0, 60.0, 95.0, 95.0), (GameReadiness.Overall(SetupPhase.Verify, 100), GameReadiness.Overall(SetupPhase.Install, 50),
            GameReadiness.Overall(SetupPhase.Install, 150), GameReadiness.Overall(SetupPhase.Finalize, double.NaN)));
    }
}
