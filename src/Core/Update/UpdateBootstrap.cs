using System.IO;
using System.Security.Principal;
using System.Windows;
using ALLELIN.Views;
using Microsoft.Win32;

namespace ALLELIN.Core.Update;

/// <summary>
/// Wires the update path into the app: stale-copy cleanup, the version gate closing Play, launching
/// the verified installer, and the polling/prompt loop. Everything here is best-effort.
/// </summary>
public static class UpdateBootstrap
{
    /// <summary>Named mutex held while the launcher runs; released before the installer starts.</summary>
    public const string HealthyMutexName = @"ALLELIN.Launcher.Healthy";

    private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{186F1B9E-713C-439D-9E70-22CB905EB5D7}";

    private static Mutex? _healthy;
    private static UpdateService? _svc;
    private static System.Windows.Threading.DispatcherTimer? _checkTimer;
    private static System.Windows.Threading.DispatcherTimer? _promptTimer;
    private static UpdatePrompt? _prompt;
    private static Window? _main;
    private static DateTime _snoozeUntilUtc = DateTime.MinValue;
    private static DateTime _declinedUntilUtc = DateTime.MinValue;
    private static Version? _promptedFor;
    private static DateTime _lastCheckUtc = DateTime.MinValue;
    private static bool _promptedRequired;

    public static void Attach(Window main, Func<bool> launcherBusy)
    {
        _main = main;
        main.ContentRendered += (_, _) =>
        {
            Start(launcherBusy);
            // Created on first render only, and only when Start found the installed copy with
            // updating on; ??= keeps a second render from making another handle.
            if (_svc == null) return;
            try { _healthy ??= new Mutex(false, HealthyMutexName); }
            catch (Exception e) { Log.Warn("update: healthy mutex: " + e.Message); }
        };
        main.Closed += (_, _) => { _checkTimer?.Stop(); _promptTimer?.Stop(); };

        // The discard drops the task; UpdateNowAsync handles the case with no service itself.
        VersionGate.UpdateRequested += () => _ = UpdateNowAsync();

        // A newer version became known. Promote a gate-only verdict into the update machinery.
        VersionGate.Changed += () => main.Dispatcher.BeginInvoke(new Action(() =>
        {
            // A newer version from the gate triggers a fresh check unless one ran in the last
            // minute; otherwise only the prompt state is refreshed.
            if (VersionGate.Outdated && _svc != null && DateTime.UtcNow - _lastCheckUtc > TimeSpan.FromMinutes(1))
                _ = RunCheckAsync();
            else
                MaybePrompt();
        }));
    }

    /// <summary>Update machinery flagged it, or the version gate did.</summary>
    private static bool Required => _svc?.IsRequired == true || VersionGate.Outdated;

    /// <summary>
    /// "There is an update" from the Play button. Forces a check now, then shows the overlay for
    /// whatever is staged; says "up to date" when there is nothing. Required state goes through the gate.
    /// </summary>
    private static async Task UpdateNowAsync()
    {
        var view = (_main as MainWindow)?.View;
        if (_svc == null)
        {
            view?.ShowInfo("updManual");   // dev run, or ALLELIN_UPDATE=off
            return;
        }
        // An explicit request clears both snooze and decline so the prompt can show at once.
        _snoozeUntilUtc = DateTime.MinValue;
        _declinedUntilUtc = DateTime.MinValue;
        if (_svc.Ready == null)
            await RunCheckAsync();
        if (_svc.Ready == null)
        {
            view?.ShowInfo("updNone");
            return;
        }
        MaybePrompt();
    }

    private static void Start(Func<bool> busy)
    {
        // Guards against a second ContentRendered creating another service and timers.
        if (_svc != null) return;
        if (string.Equals(Environment.GetEnvironmentVariable("ALLELIN_UPDATE"), "off", StringComparison.OrdinalIgnoreCase))
        {
            Log.Info("update: off (ALLELIN_UPDATE=off)");
            return;
        }
        // Dev/portable runs must not self-update or take the installed launcher's mutex.
        if (!IsInstalledCopy())
        {
            Log.Info("update: off (not the installed copy: " + AppContext.BaseDirectory + ")");
            return;
        }

        var self = typeof(UpdateBootstrap).Assembly.GetName().Version!;
        _svc = new UpdateService(
            new UpdateDownloader(),
            self,
            UpdateService.DefaultWorkDir,
            GameLauncher.IsGameRunning,
            busy,
            new RegistryFailedVersionStore());

        _checkTimer = new System.Windows.Threading.DispatcherTimer { Interval = UpdatePolicy.FirstCheckAfter };
        _checkTimer.Tick += async (_, _) =>
        {
            // The first tick fires after FirstCheckAfter, then the interval switches to the
            // regular period.
            _checkTimer.Interval = UpdatePolicy.CheckEvery;
            await RunCheckAsync();
        };
        _checkTimer.Start();

        _promptTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _promptTimer.Tick += (_, _) => MaybePrompt();
        _promptTimer.Start();
    }

    /// <summary>True only for the installed copy, so a dev build never self-updates or blocks on the installed mutex.</summary>
    private static bool IsInstalledCopy()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = key.OpenSubKey(UninstKey);
            var loc = k?.GetValue("InstallLocation") as string;
            if (string.IsNullOrWhiteSpace(loc)) return false;
            // Trailing separators are trimmed so "C:\dir\" and "C:\dir" compare equal; comparison
            // is case-insensitive like Windows paths.
            var a = Path.GetFullPath(loc).TrimEnd('\\');
            var b = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any registry failure counts as not installed, which turns updating off.
            return false;
        }
    }

    private static async Task RunCheckAsync()
    {
        var svc = _svc;
        if (svc == null) return;
        _lastCheckUtc = DateTime.UtcNow;
        // The check runs off the UI thread; the steps after the await run back on the dispatcher.
        await Task.Run(() => svc.CheckAndDownloadAsync(CancellationToken.None));
        // Gate state is updated before prompting so Required reflects the new manifest.
        VersionGate.SetManifestRequired(svc.IsRequired, svc.Ready?.MinimumVersion);
        MaybePrompt();
    }

    private static void MaybePrompt()
    {
        var svc = _svc;
        if (svc == null) return;

        if (svc.Ready == null)          // settled without data: nothing to notify about
        {
            ClosePrompt();
            return;
        }

        if (_prompt != null)
        {
            // An open prompt is kept only while it matches the staged version and required state;
            // otherwise it is replaced.
            if (svc.CanPromptNow && _promptedFor == svc.Ready.Version && _promptedRequired == Required)
                return; // already showing the right thing
            ClosePrompt();
        }

        if (!svc.CanPromptNow || _main is not { IsLoaded: true }) return;
        if (DateTime.UtcNow < _declinedUntilUtc) return;       // declined an install prompt recently
        // A snooze from Later is ignored once the update is required; a decline is not.
        if (DateTime.UtcNow < _snoozeUntilUtc && !Required) return;

        _promptedFor = svc.Ready.Version;
        _promptedRequired = Required;
        _prompt = new UpdatePrompt(_main, svc.Ready, _promptedRequired);
        _prompt.RestartClicked += OnRestart;
        _prompt.LaterClicked += () =>
        {
            _snoozeUntilUtc = DateTime.UtcNow + UpdatePolicy.CheckEvery;
            ClosePrompt();
        };
        // Clears the field when the window closes by any route, so a new prompt can be created.
        _prompt.Closed += (_, _) => _prompt = null;
        _prompt.Show();
        Log.Info("update: prompt shown for " + UpdatePolicy.Short(svc.Ready.Version));
    }

    private static void OnRestart()
    {
        var svc = _svc!;
        switch (svc.StartInstall(Loc.Current))
        {
            case InstallStart.Started:
                Log.Info("update: closing the launcher for the installer");
                ClosePrompt();
                try { _healthy?.Dispose(); } catch (Exception) { /* best-effort */ }
                // The mutex is released before shutdown so the installer does not see the launcher
                // still running.
                Application.Current.Shutdown();
                break;
            case InstallStart.Declined:
                // A required update comes back after 2 minutes, an optional one after 30.
                _declinedUntilUtc = DateTime.UtcNow + (Required
                    ? TimeSpan.FromMinutes(2)      // after a UAC refusal, retry soon
                    : TimeSpan.FromMinutes(30));
                ClosePrompt();
                break;
            default:
                // Game came up between the prompt and the click: back to waiting for the gate.
                ClosePrompt();
                break;
        }
    }

    private static void ClosePrompt()
    {
        var p = _prompt;
        // The field is cleared before Close so the Closed handler and re-entrant calls see no
        // prompt.
        _prompt = null;
        try { p?.Close(); } catch (Exception) { /* best-effort */ }
    }
}
