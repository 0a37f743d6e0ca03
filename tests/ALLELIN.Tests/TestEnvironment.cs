using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ALLELIN.Tests;

/// Before any test runs, the user's home and data folders point at one temp folder, so the
/// settings, the log, the account file and the crypt32 stand-in's key never touch the user's own.
/// The folders must exist: .NET reports a missing special folder as "".
static class TestEnvironment
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void RedirectHome()
    {
        if (OperatingSystem.IsWindows()) return;
        var home = Directory.CreateTempSubdirectory("allelin-home-").FullName;
        foreach (var (name, value) in new[] { ("HOME", home), ("XDG_CONFIG_HOME", home + "/.config"), ("XDG_DATA_HOME", home + "/.local/share") })
        {
            Directory.CreateDirectory(value);
            Environment.SetEnvironmentVariable(name, value);
            setenv(name, value, 1);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch { } };
    }
}
