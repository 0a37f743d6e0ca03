using ALLELIN.Core.Account;

namespace ALLELIN.Tests;

public class AccountStoreTests
{
    [Fact]
    public void SavedSessionLoadsAndTamperedFileSignsOut()
    {
        var dir = Directory.CreateTempSubdirectory("allelin-acct-").FullName;
        try
        {
            var store = new AccountStore(Path.Combine(dir, "account.dat"));
            store.Save(new AccountSession { Token = "kzl_" + new string('x', 32), Username = "zed", ExpiresAt = DateTime.UtcNow.AddDays(1) });

            Assert.Equal("zed", store.Load()?.Username);

            var bytes = File.ReadAllBytes(store.FilePath);
            bytes[^1] ^= 1;
            File.WriteAllBytes(store.FilePath, bytes);
            Assert.Null(store.Load());
            Assert.False(File.Exists(store.FilePath));
        }
        finally { Directory.Delete(dir, true); }
    }
}
