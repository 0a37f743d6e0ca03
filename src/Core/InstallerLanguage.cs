using System.Linq;
using Microsoft.Win32;

namespace ALLELIN.Core;

/// <summary>
/// The language the installer chose, queued in the registry and adopted by the launcher at
/// startup. The queued value is deleted once it has been read, so it is taken only once.
/// </summary>
public static class InstallerLanguage
{
    public const string KeyPath = @"Software\ALLELIN\Launcher";
    public const string PendingName = "InstallerLanguage";
    public const string CurrentName = "Language";

    /// <summary>
    /// Adopt what the installer queued. Returns true when the setting changed.
    /// </summary>
    public static bool Consume(AppSettings s, IStore store)
    {
        var pending = store.Read(PendingName);
        if (pending == null) return false;
        // Deleted before validating, so an unknown or repeated value is dropped rather than
        // retried at every start.
        store.Delete(PendingName);
        pending = pending.Trim();
        // Only a language the launcher ships is taken.
        if (!Loc.Codes.Contains(pending) || pending == s.Language) return false;
        s.Language = pending;
        return true;
    }

    /// <summary>
    /// Stores the active language under a separate name from the queue, so Consume never reads it
    /// back.
    /// </summary>
    public static void Remember(string code, IStore store) => store.Write(CurrentName, code);

    /// <summary>
    /// Where the queue is kept, so <see cref="Consume"/> can be given a substitute.
    /// </summary>
    public interface IStore
    {
        string? Read(string name);
        void Write(string name, string value);
        void Delete(string name);
    }

    /// <summary>The production store, under HKCU. Every access is best-effort: a failure is
    /// logged, and a failed read counts as "nothing queued".</summary>
    public sealed class RegistryStore : IStore
    {
        public string? Read(string name)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
                // A value of another registry kind reads as null, the same as nothing queued.
                return k?.GetValue(name) as string;
            }
            catch (System.Exception ex) { Log.Error("registry read " + name, ex); return null; }
        }

        public void Write(string name, string value)
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(KeyPath);
                k.SetValue(name, value, RegistryValueKind.String);
            }
            catch (System.Exception ex) { Log.Error("registry write " + name, ex); }
        }

        public void Delete(string name)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(KeyPath, true);
                // Missing key or value is not an error; throwOnMissingValue is false.
                k?.DeleteValue(name, false);
            }
            catch (System.Exception ex) { Log.Error("registry delete " + name, ex); }
        }
    }
}
