using ALLELIN.Core.Install;

namespace ALLELIN.Tests;

public class FileEngineTests
{
    [Fact]
    public void PlanReportsGoodFileOkAndDamagedFileMissing()
    {
        var root = Directory.CreateTempSubdirectory("allelin-plan-").FullName;
        try
        {
            byte[] good = [1, 2, 3, 4], damaged = [1, 2, 3, 5];
            File.WriteAllBytes(Path.Combine(root, "good.bin"), good);
            File.WriteAllBytes(Path.Combine(root, "bad.bin"), damaged);
            var sha = GameBox.Sha(good);
            var manifest = new GameManifest
            {
                Files = [new() { Path = "good.bin", Size = 4, Sha256 = sha }, new() { Path = "bad.bin", Size = 4, Sha256 = sha }]
            };

            var plan = new OwnFolder(root, manifest).Plan(VerifyMode.Full);

            Assert.Equal(FileAction.Ok, plan.Files.Single(f => f.Entry.Path == "good.bin").Action);
            var bad = plan.Files.Single(f => f.Entry.Path == "bad.bin");
            Assert.Equal((FileAction.Missing, "hash"), (bad.Action, bad.Note));
            Assert.False(plan.Complete);
        }
        finally { Directory.Delete(root, true); }
    }
}
