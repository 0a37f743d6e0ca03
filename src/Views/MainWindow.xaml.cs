/*
 * Hosts a LauncherView as the window's content and maps its close, minimize and drag requests to
 * window actions. The view is paused while the window is minimized, started on Loaded and stopped
 * on Closed.
 */
using System;
using System.Windows;
using ALLELIN.Core;

namespace ALLELIN.Views
{
    public partial class MainWindow : Window
    {
        public LauncherView View { get; }

        public MainWindow(AppSettings settings, bool staticMode = false)
        {
            InitializeComponent();
            View = new LauncherView(settings, staticMode);
            Host.Content = View;

            View.RequestClose += Close;
            View.RequestMinimize += () => WindowState = WindowState.Minimized;
            // DragMove throws InvalidOperationException when the left mouse button is not down, so
            // that case is ignored.
            View.RequestDrag += () => { try { DragMove(); } catch (InvalidOperationException) { } };
            StateChanged += (s, e) => View.SetPaused(WindowState == WindowState.Minimized);
            Loaded += (s, e) => View.Start();
            Closed += (s, e) => View.Stop();
        }
    }
}
