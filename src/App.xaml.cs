/*
 * Starts the launcher by wiring global error logging and allowing one running instance through a
 * named mutex. It then loads settings, saves any language handed over by the installer and picks
 * an ALLELIN folder when none is set. Finally it applies the UI language and shows the main
 * window, either in demo mode or with update checks attached.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using ALLELIN.Core;
using ALLELIN.Core.Update;
using ALLELIN.Views;

namespace ALLELIN;

public partial class App : Application {
    static App() { FontKit.InstallDefaults(); }
    /// <summary>
    /// Kept in a static field so the named mutex stays referenced while the app runs.
    /// </summary>
    private static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // Marking the exception handled keeps the app running, and the error display is guarded so
        // a failure there raises nothing further.
        DispatcherUnhandledException += (_, a) => {
            Log.Error("ui exception", a.Exception);
            a.Handled = true;
            try { ((MainWindow?)MainWindow)?.View?.ShowError("errUnexpected"); } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error("fatal", a.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) => { Log.Error("task", a.Exception); a.SetObserved(); };
        _single = new Mutex(true, "ALLELIN.Launcher.Single", out bool own);
        // own is false when another process already holds the mutex, so this instance exits before
        // touching settings or windows.
        if (!own) { Log.Info("second instance ignored"); Shutdown(); return; }
        Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 60 });
        var s = AppSettings.Load();
        var reg = new InstallerLanguage.RegistryStore();
        if (InstallerLanguage.Consume(s, reg)) { try { s.Save(); Log.Info("language from installer: " + s.Language); } catch (Exception ex) { Log.Error("save installer language", ex); } }
        InstallerLanguage.Remember(s.Language, reg);
        if (string.IsNullOrWhiteSpace(s.AllelinDir)) {
            try { GameSetup.EnsureRoot(s, null); s.Save(); Log.Info("ALLELIN folder: " + s.AllelinDir); }
            catch (Exception ex) { Log.Error("choose ALLELIN folder", ex); }
        }
        Loc.Apply(s.Language);
        // -demo <view> shows one still state of the window in static mode, without update checks.
        int demo = Array.IndexOf(e.Args, "-demo");
        var w = new MainWindow(s, demo >= 0);
        MainWindow = w;
        // With "-demo" as the last argument, ElementAtOrDefault yields null and the view defaults
        // to "home".
        if (demo >= 0) w.View.Demo(e.Args.ElementAtOrDefault(demo + 1) ?? "home", News.Load());
        else UpdateBootstrap.Attach(w, () => w.View.IsBusy);
        w.Show();
    }
}
