using System.Runtime.InteropServices;
using ALLELIN.Core;
using ALLELIN.Core.Account;

public class AccountStoreTests
{
    // The crypt32 stand-in reads its key file from the native environment, which
    // Environment.SetEnvironmentVariable does not reach on Linux.
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    [Fact]
    public void SavedSessionLoadsAndTamperedFileSignsOut()
    {
        var dir = Directory.CreateTempSubdirectory("allelin-acct-").FullName;
        var log = Log.FilePath;
        bool unix = !OperatingSystem.IsWindows();
        try
        {
            Log.FilePath = Path.Combine(dir, "launcher.log");
            if (unix) setenv("ALLELIN_DPAPI_KEY_FILE", Path.Combine(dir, "dpapi.key"), 1);
            var store = new AccountStore(Path.Combine(dir, "account.dat"));
            store.Save(new AccountSession { Token = "kzl_" + new string('x', 32), Username = "zed", ExpiresAt = DateTime.UtcNow.AddDays(1) });

            Assert.Equal("zed", store.Load()?.Username);

            var bytes = File.ReadAllBytes(store.FilePath);
            bytes[^1] ^= 1;
            File.WriteAllBytes(store.FilePath, bytes);
            Assert.Null(store.Load());
            Assert.False(File.Exists(store.FilePath));
        }
        finally
        {
            if (unix) unsetenv("ALLELIN_DPAPI_KEY_FILE");
            Log.FilePath = log;
            Directory.Delete(dir, true);
        }
    }
}
