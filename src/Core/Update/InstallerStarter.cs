using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ALLELIN.Core.Update;

/// <summary>The one HKCU value the launcher bootstrap also reads: the installed build that failed.</summary>
public sealed class RegistryFailedVersionStore : IFailedVersionStore
{
    private const string Key = @"Software\ALLELIN\Launcher";
    private const string Value = "UpdateFailedVersion";

    public Version? Get()
    {
        try
        {
            // A missing key gives a null k, so the value reads as null and no rollback ledger
            // applies.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
            return UpdatePolicy.ParseVersion(k?.GetValue(Value) as string);
        }
        catch (Exception) { return null; }
    }

    public void Clear()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // throwOnMissingValue false makes clearing an absent value a no-op.
            k?.DeleteValue(Value, throwOnMissingValue: false);
        }
        catch (Exception) { /* best-effort */ }
    }
}

/// <summary>In-memory ledger for tests.</summary>
public sealed class MemoryFailedVersionStore : IFailedVersionStore
{
    public Version? Value;
    public Version? Get() => Value;
    public void Clear() => Value = null;
}

/// <summary>ShellExecute runas: one UAC prompt. ERROR_CANCELLED means the user said no - not a failure.</summary>
public sealed class ShellInstallerStarter : IInstallerStarter
{
    public bool Start(string path, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(path),
            };
            using var p = Process.Start(psi);
            // Process.Start can return null with shell execute; that is reported as not started.
            return p is not null;
        }
        // Declined: nothing launched, so the caller can offer it again later.
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == UacDeclined) { return false; }
    }

    /// <summary>ERROR_CANCELLED: the UAC prompt was declined (the expected "no", not a failure).</summary>
    private const int UacDeclined = 1223;
}

public interface IFailedVersionStore
{
    Version? Get();
    void Clear();
}

public interface IInstallerStarter
{
    bool Start(string path, string arguments);
}
