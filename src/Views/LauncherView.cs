/*
 * Main launcher screen as one WPF user control: a server-status poller, the play button that
 * either launches the game or runs an install/update/verify flow, a file check-and-repair page, a
 * settings page edited through a draft copy, a news strip with detail overlay, and an account
 * panel with browser sign-in. Every visual is repainted from private state fields by the Render*
 * methods; event handlers and async flows change those fields and then call the matching Render
 * method instead of editing controls directly. Three dispatcher timers drive periodic work: a 1 s
 * clock for the running timer and game-exit check, a 30 ms progress animator, and a 10 s status
 * refresh. The host must call Start after construction and Stop when done; Start hooks the version
 * gate and timers, and Stop unhooks them and cancels pending setup and login work. In static mode,
 * used by Demo, disk, network, sounds and animations are mostly skipped so fixed screenshots can
 * be composed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ALLELIN.Controls;
using ALLELIN.Core;
using ALLELIN.Core.Account;
using ALLELIN.Core.Install;
using ALLELIN.Core.Update;
using CoreCheckItem = ALLELIN.Core.CheckItem;

namespace ALLELIN.Views;

/// <summary>启动器主界面。文案一律走 Loc.T，不在此处硬编码任何语言。</summary>
public partial class LauncherView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised by the close button; this control only signals, and the host decides how to close.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// True while the play state is anything but Ready (launching, installing or running) or while
    /// a file check or repair is in progress; e.g. Ready with a check running still counts as busy.
    /// </summary>
    public bool IsBusy => _play != PlayState.Ready || _check is CheckState.Checking or CheckState.Repairing;

    // 状态。_draft 只在"设置"里编辑，保存前不影响实际游戏目录
    private AppSettings _s;
    /// <summary>
    /// Re-cloned from _s each time the settings tab is entered, so leaving the tab without saving
    /// drops every pending edit; SaveBtn_Click promotes a clone of it to _s.
    /// </summary>
    private AppSettings _draft;
    /// <summary>
    /// Static mode: set once in the constructor, then consulted by timers, animation, disk, network
    /// and sound paths so a screen can be rendered without side effects.
    /// </summary>
    private readonly bool _static;
    /// <summary>
    /// Current page as a plain string, "home", "files" or "settings"; every Render method compares
    /// against these literals.
    /// </summary>
    private string _page = "home";
    /// <summary>
    /// Latest server snapshot; replaced only by RefreshStatusAsync, Demo, or reset to Unknown when
    /// the server address is saved.
    /// </summary>
    private ServerInfo _srv = ServerInfo.Unknown;
    private List<NewsItem> _news = new();
    /// <summary>
    /// Index into _news of the open detail overlay; -1 means closed, and RenderDetail also treats
    /// any index past the list end as closed.
    /// </summary>
    private int _newsOpen = -1;
    /// <summary>
    /// Play-button state machine: Ready goes to Launching then Running, or to Installing, and
    /// ToReady or the end of RunSetupAsync brings it back to Ready.
    /// </summary>
    private PlayState _play = PlayState.Ready;
    private string? _retryNote;             // 启动页重试提示，null 表示空闲
    private double _pct, _pctTarget;        // 进度%，目标%
    private int _step;                      // 启动步骤 0–2，3 为运行中
    private DateTime _runStart;
    /// <summary>
    /// Handle of the watched game process: set by EnterRunning, disposed and nulled by ToReady, and
    /// passed to ForceCloseAsync by the force-close button.
    /// </summary>
    private Process? _game;
    /// <summary>
    /// One-second tick that drives OnClock, which updates the running timer and checks whether the
    /// game is still alive.
    /// </summary>
    private readonly DispatcherTimer _clock = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// 30 ms tick used only during Launching; OnPctTick eases _pct toward _pctTarget and stops this
    /// timer itself once the state changes.
    /// </summary>
    private readonly DispatcherTimer _pctTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(30),
    };
    /// <summary>
    /// Ten-second server status poll; overlapping polls are prevented by _statusBusy inside
    /// RefreshStatusAsync.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// Storyboards created by Board, kept so SetPaused can pause and resume them; animations
    /// started directly with BeginAnimation are not in this list.
    /// </summary>
    private readonly List<Storyboard> _boards = new();
    /// <summary>
    /// Latest file report, shown on the files page and consumed by repair; RunSetupAsync may
    /// replace it with the setup flow's own report.
    /// </summary>
    private CheckReport? _report;
    private CheckState _check = CheckState.Idle;
    private double _checkPct;               // 检查进度%
    /// <summary>
    /// Repair progress counters, fed by the repair progress callback and used by the gauge formula
    /// in RenderFiles.
    /// </summary>
    private int _fixed, _fixTotal;
    /// <summary>
    /// When set, an Ok check result reads "repaired" instead of the plain ok text.
    /// </summary>
    private bool _afterRepair;
    /// <summary>
    /// Drives the saved tick on the save button; every draft edit clears it.
    /// </summary>
    private bool _saved;
    private Action? _noticeYes;             // 通知弹窗"确定"时做的事，用完即丢
    private readonly AshParticles _ash;
    /// <summary>
    /// Re-entry guard so a timer tick cannot start a second status query while one is still
    /// awaiting.
    /// </summary>
    private bool _statusBusy;
    private int _monitorTick;               // 每两秒查一次游戏是否还在
    /// <summary>
    /// What the play button must do first: None launches, Install or Update runs RunSetupAsync.
    /// </summary>
    private SetupNeed _need = SetupNeed.None;
    private string? _needNote;              // 就绪页小字：原因说明
    private string? _setupErr;              // 补全/更新失败，非空把横幅换成错误
    /// <summary>
    /// Current setup phase; its integer value doubles as the step index shown under the progress
    /// line.
    /// </summary>
    private SetupPhase _setupPhase;
    private int _setupDone, _setupTotal;
    /// <summary>
    /// Exists only while RunSetupAsync is running; the cancel button and Stop cancel through it,
    /// and it is disposed and nulled when the flow returns.
    /// </summary>
    private CancellationTokenSource? _setupCts;
    private bool _verifyMode;               // 就地校验模式
    private string? _verifyResult;          // 本轮验过的结论 key
    /// <summary>
    /// Pixel width of the progress line at 100%; e.g. 50% gives 336 × 50 / 100 = 168 px.
    /// </summary>
    private const double ProgW = 336;
    private AccountSession? _acct;          // 已登录的账号；null 即未登录
    private LoginAttempt? _login;           // 登录进行中才有
    private CancellationTokenSource? _loginCts;
    private string? _acctErr;               // 账号层的提示 key；非空在面板里亮一行
    private bool _acctOpen;                 // 账号面板开关
    readonly Dictionary<string, BitmapImage> _avatarCache = new(); // 头像缓存，免得每轮 Render 重拉
    private ImageSource? _demoAvatar;       // Demo() 预览用的头像

    /// <summary>账号资料按钮的开关。</summary>
    public static bool ProfilePanelEnabled;

    /// <summary>
    /// Named XAML elements exist only after InitializeComponent, so everything that touches them
    /// comes after it, and the first RenderAll runs only once all state and handlers are in place.
    /// </summary>
    public LauncherView(AppSettings settings, bool staticMode)
    {
        _s = settings;
        _draft = settings.Clone();
        _static = staticMode;
        Icon.Animations = !staticMode;
        InitializeComponent();
        // A fixed seed in static mode gives the same particle layout on every run, which keeps
        // demo screenshots repeatable; otherwise the tick count varies the seed.
        _ash = new AshParticles(staticMode ? 7 : Environment.TickCount);
        AshHost.Content = _ash;
        BuildLangButtons();
        Loc.Changed += OnLanguageChanged;
        _clock.Tick += (_, _) => OnClock();
        _pctTimer.Tick += (_, _) => OnPctTick();
        // The async lambda is fire-and-forget; RefreshStatusAsync catches and logs its own
        // exceptions, so none escape into the dispatcher.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        // Initial button styles; RenderFiles swaps them later according to the check state.
        CheckBtn.Style = (Style)Resources["BtnPri"];
        RepairBtn.Style = (Style)Resources["BtnSec"];
        ApplyLangTweaks();
        // Static mode skips reading news, computing the setup need from disk and loading the
        // stored account, so Demo starts from clean state.
        if (!staticMode)
        {
            LoadNews();
            RefreshNeed();
            // Restores a persisted session; Start later asks the server whether it is still valid.
            _acct = _store.Load();
        }
        // Escape 关账号面板
        PreviewKeyDown += (_, e) =>
        {
            // Escape is consumed only while the account panel is open, so Escape handling
            // elsewhere is unaffected.
            if (e.Key != Key.Escape || !_acctOpen) return;
            CloseAccount();
            e.Handled = true;
        };
        RenderAll();
    }

    /// <summary>开发期 -demo 入口：把各状态组合捏出来截图自查。</summary>
    public void Demo(string view, List<NewsItem> news, CheckReport? report = null,
        AccountSession? account = null, ImageSource? avatar = null)
    {
        // Resets every state field to a neutral home view, then applies the one scenario named by
        // view; an unknown name, including "hover", falls through to that neutral home view.
        _news = news ?? new();
        // A fixed server snapshot so the status row looks the same in every screenshot.
        _srv = new ServerInfo(true, true, 142, 300, 42, 3, 3);
        _s.LastCheck = DateTime.Today.AddHours(14).AddMinutes(32);
        _s.LastCheckProblems = 0;
        _page = "home"; _play = PlayState.Ready; _newsOpen = -1;
        _check = CheckState.Idle; _report = null;
        _need = SetupNeed.None; _needNote = null; _setupErr = null;
        _verifyMode = false; _verifyResult = null;
        _acctOpen = false; _acctErr = null; _login = null; _acct = account; _demoAvatar = avatar; _demoOutdated = false;
        NoticeLayer.Visibility = Visibility.Collapsed;
        _s.GameDir = @"D:\Games\H1Z1_2016";
        _s.AllelinDir = @"D:\ALLELIN\H1Z1";
        _draft = _s.Clone();
        switch (view)
        {
            case "launching":
                _play = PlayState.Launching; _pct = 58; _step = 1; break;
            case "running":
                // 754 s is 12 min 34 s, so the running timer shows 00:12:34.
                _play = PlayState.Running; _runStart = DateTime.Now - TimeSpan.FromSeconds(754); break;
            case "offline":
                _srv = new ServerInfo(true, false, null, null, null, 3, 0); break;
            case "missing": _page = "files"; _check = CheckState.Problems; _report = report ?? DemoReport(false); break;
            case "repairing": _page = "files"; _check = CheckState.Repairing; _report = report ?? DemoReport(false); _fixed = 2; _fixTotal = 3; break;
            case "files_real":
                // Check state follows the supplied report: no report is Idle, any problem is
                // Problems, otherwise Ok.
                _page = "files"; _check = report == null ? CheckState.Idle : report.Problems > 0 ? CheckState.Problems : CheckState.Ok; _report = report;
                // Uses the real detected game folder, or an empty string when none is found.
                _s.GameDir = AppSettings.DetectGameDir() ?? ""; break;
            case "news": _newsOpen = 0; break;
            case "settings": _page = "settings"; _draft = _s.Clone(); AddrBox.Text = _draft.ServerAddress; break;
            case "error": ShowError("errGameMissing"); break;
            case "install": _need = SetupNeed.Install; break;
            case "install_offline": _need = SetupNeed.Install; _srv = new ServerInfo(true, false, null, null, null, 3, 0); break;
            case "update_note": _need = SetupNeed.Update; _needNote = "needUpdateNote"; break;
            case "installing":
                _need = SetupNeed.Install; _play = PlayState.Installing; _setupCts = new CancellationTokenSource();
                _pct = 47; _step = 1; _setupPhase = SetupPhase.Install; _setupDone = 1284; _setupTotal = 2731; break;
            case "installing_verify":
                _need = SetupNeed.Install; _play = PlayState.Installing; _setupCts = new CancellationTokenSource();
                _pct = 12; _step = 0; _setupPhase = SetupPhase.Verify; break;
            case "install_error": _need = SetupNeed.Install; _setupErr = "errReinstall"; break;
            case "launching_late": _play = PlayState.Launching; _pct = 95; _step = 2; break;
            case "verifying":
                _play = PlayState.Installing; _verifyMode = true; _setupCts = new CancellationTokenSource();
                _pct = 18; _step = 0; _setupPhase = SetupPhase.Verify; break;
            case "verified": _verifyResult = "resOk"; break;
            case "account_out": _acctOpen = true; break;
            case "account_wait": _acctOpen = true; _login = new LoginAttempt { Nonce = "", Verifier = "", AuthorizeUrl = new Uri("about:blank"), UserCode = "KZ7-M4QX", Interval = TimeSpan.FromSeconds(5), ExpiresUtc = DateTime.UtcNow.AddMinutes(10) }; break;
            case "account_in": _acctOpen = true; break;
            case "account_err": _acctOpen = true; _acctErr = "acctErrDenied"; break;
            case "account_ticket": _acctOpen = true; _acctErr = "tkSignIn"; break;
            case "outdated": _demoOutdated = true; break;
            case "ticket_error": ShowError("tkSteam"); break;
            // Opens the about notice the same way the button does; the handler ignores its sender
            // and arguments, so nulls are passed.
            case "about": _page = "settings"; _draft = _s.Clone(); AddrBox.Text = _draft.ServerAddress; AboutBtn_Click(null!, null!); break;
        }
        RenderAll();
        // Forces the second card into its hover look without animation, straight after RenderAll
        // has rebuilt the cards and their hover setters.
        if (view == "hover" && _cardHover.Count > 1) _cardHover[1](true, false);
    }

    /// <summary>
    /// Demo-only override that makes Outdated true regardless of the version gate.
    /// </summary>
    private bool _demoOutdated;

    /// <summary>
    /// Builds a five-item report for demos and relies on EmptyItems returning at least five items;
    /// in the unfixed case item 1 shows 268 of 285 good, other non-Ok items show 0, and with
    /// fixedState every item is Ok with Good equal to Total.
    /// </summary>
    private static CheckReport DemoReport(bool fixedState)
    {
        var r = new CheckReport { Items = GameFiles.EmptyItems() };
        var total = new[] { 6, 285, 1, 1, 1 };
        var st = new[] { ItemState.Ok, ItemState.Missing, ItemState.Bad, ItemState.Ok, ItemState.Missing };
        for (var i = 0; i < 5; i++)
        {
            r.Items[i].Total = total[i];
            r.Items[i].State = fixedState ? ItemState.Ok : st[i];
            r.Items[i].Good = r.Items[i].State == ItemState.Ok ? total[i] : (i == 1 ? 268 : 0);
        }
        return r;
    }

    // ===== 生命周期 =====
    public void Start()
    {
        // Paired with the unsubscribe in Stop; the handler repaints the top bar, play area and
        // footer when the gate changes.
        VersionGate.Changed += OnVersionGateChanged;
        StartAnimations();
        _clock.Start();
        _statusTimer.Start();
        // Starts one status query at once instead of waiting for the first ten-second tick.
        _ = RefreshStatusAsync();
        // 游戏已在运行：别再启一个，接着盯着它
        if (GameLauncher.IsGameRunning())
        {
            // The running check above makes a found process expected here; StartTime can throw for
            // a process that cannot be inspected, in which case the current time is used as the
            // start.
            var game = GameLauncher.FindGame()!;
            var started = DateTime.Now;
            try { started = game.StartTime; } catch { }
            EnterRunning(game, started);
        }
        // Fire-and-forget server check of the restored session.
        if (_acct != null) _ = VerifyAccountAsync();
    }

    /// <summary>拉到新门槛或换运行代际 → 主按钮/页脚立刻理会，别等下一轮轮询。</summary>
    private void OnVersionGateChanged() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // BeginInvoke queues the repaint on this control's dispatcher, so it touches UI elements
        // on the UI thread wherever the event was raised.
        RenderTop(); RenderPlay(); RenderFooter();
    }));

    public void Stop()
    {
        // Undoes Start; cancelling a token source that has already been disposed throws
        // ObjectDisposedException, and that case is ignored.
        VersionGate.Changed -= OnVersionGateChanged;
        _clock.Stop();
        _statusTimer.Stop();
        _pctTimer.Stop();
        _ash.Stop();
        try { _setupCts?.Cancel(); _loginCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>最小化期间停掉动画。</summary>
    public void SetPaused(bool paused)
    {
        if (_static) return;                          // Static 从没 Begin 过
        if (paused)
        {
            _ash.Stop();
            // Only storyboards registered through Board pause here; the sweep, grain and LED
            // animations started directly keep their own clocks.
            foreach (var b in _boards) b.Pause(this);
        }
        else
        {
            _ash.Start();
            foreach (var b in _boards) b.Resume(this);
        }
    }

    private void StartAnimations()
    {
        // Nothing is started in static mode, which is also why SetPaused returns early there.
        if (_static) return;
        _ash.Start();
        // One shared sine ease in-out gives every breathing and drifting motion the same soft
        // turnaround.
        var sine = new SineEase { EasingMode = EasingMode.EaseInOut };
        // 背景缓缓推进
        Board(KbScale, ScaleTransform.ScaleXProperty, 1, 1.07, 46, reverse: true, ease: sine);
        Board(KbScale, ScaleTransform.ScaleYProperty, 1, 1.07, 46, reverse: true, ease: sine);
        // Slow pan that reverses, paired with the 1.07 zoom above and using the same 46 s period
        // so zoom and pan stay in step.
        Board(KbMove, TranslateTransform.XProperty, 0, -15.4, 46, reverse: true, ease: sine);
        Board(KbMove, TranslateTransform.YProperty, 0, -5.8, 46, reverse: true, ease: sine);
        // 月亮呼吸
        Board(Moon, UIElement.OpacityProperty, 1, 0.55, 6, reverse: true, ease: sine);
        Board(MoonScale, ScaleTransform.ScaleXProperty, 1, 1.12, 6, reverse: true, ease: sine);
        Board(MoonScale, ScaleTransform.ScaleYProperty, 1, 1.12, 6, reverse: true, ease: sine);
        // 雾层横向漂移
        Board(Fog1X, TranslateTransform.XProperty, 0, -2048, 90, reverse: false, ease: null);
        Board(Fog2X, TranslateTransform.XProperty, -2048, 0, 60, reverse: false, ease: null);
        // 按钮外层辉光呼吸
        Board(PlayGlow, UIElement.OpacityProperty, 0.18, 0.40, 2.8, reverse: true, ease: sine);
        // 标志扫光，7s 一周期，前 60% 停在画外
        var sweep = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7), RepeatBehavior = RepeatBehavior.Forever };
        // Holding -1.2 from 0% to 60% keeps the sweep off the logo for 4.2 s of each 7 s cycle; it
        // then eases to 1.2 over the last 2.8 s.
        sweep.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1.2, KeyTime.FromPercent(0)));
        sweep.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1.2, KeyTime.FromPercent(0.6)));
        sweep.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromPercent(1), sine));
        SweepX.BeginAnimation(TranslateTransform.XProperty, sweep);
        // 噪点：256px tile 每秒跳 6 个偏移
        var drift = new RectAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
        // Six fixed offsets, each held for one sixth of a second; discrete frames make the grain
        // jump rather than slide.
        var off = new[,] { { 0, 0 }, { -37, 61 }, { 83, -12 }, { -11, -77 }, { 54, 29 }, { 17, -41 } };
        for (var i = 0; i < 6; i++) drift.KeyFrames.Add(new DiscreteRectKeyFrame(
            new Rect(off[i, 0], off[i, 1], 256, 256), KeyTime.FromPercent(i / 6.0)));
        GrainBrush.BeginAnimation(TileBrush.ViewportProperty, drift);
        // 状态点呼吸闪烁
        var pulse = new DoubleAnimation(1, 0.55, TimeSpan.FromSeconds(1.2))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        PzLed.BeginAnimation(UIElement.OpacityProperty, pulse);
        MiniLed.BeginAnimation(UIElement.OpacityProperty, pulse);
        RunLed.BeginAnimation(UIElement.OpacityProperty, pulse);
    }

    /// <summary>
    /// Wraps one forever-repeating double animation in its own storyboard aimed at target and prop,
    /// starts it, and records it in _boards for pausing.
    /// </summary>
    private void Board(DependencyObject target, DependencyProperty prop, double from, double to,
        double seconds, bool reverse, IEasingFunction? ease)
    {
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            AutoReverse = reverse,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = ease,
        };
        var sb = new Storyboard();
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, new PropertyPath(prop));
        sb.Children.Add(a);
        // isControllable must be true, otherwise the Pause and Resume calls in SetPaused have no
        // effect.
        sb.Begin(this, isControllable: true);
        _boards.Add(sb);
    }

    // ===== 语言/渲染 =====
    private void OnLanguageChanged()
    {
        // Fonts are adjusted first, language buttons rebuilt, and then every region repainted with
        // the new strings.
        ApplyLangTweaks();
        BuildLangButtons();
        RenderAll();
    }

    private void ApplyLangTweaks()
    {
        // CJK languages get slightly larger type and heavier display fonts in the steps below.
        var cjk = Loc.IsCjk;
        Tagline.FontSize = cjk ? 14 : 13;
        foreach (var b in new[] { TabHome, TabFiles, TabSettings })
            if (((Grid)b.Content).Children[0] is SpacedText t) t.FontSize = cjk ? 13 : 12.5;
        // A resource reference rather than a fixed value, so the font keeps following the named
        // resource if the dictionary changes.
        PlayText.SetResourceReference(TextElement.FontFamilyProperty, cjk ? "F.Disp.700" : "F.Disp.600");
        PlayText.FontWeight = cjk ? FontWeights.Bold : FontWeights.Normal;
        foreach (var h in new[] { FilesH1, SetH1 })
            h.SetResourceReference(TextElement.FontFamilyProperty, cjk ? "F.Disp.500" : "F.Disp.300");
        CheckText.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.400");
        RepairText.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.400");
    }

    private void RenderAll()
    {
        // Repaints every region from current state; cheap enough to call after any broad change.
        RenderTop(); RenderHome(); RenderPlay(); RenderSheet(); RenderFooter(); RenderDetail(); RenderAccount();
    }

    /// <summary>
    /// The server counts as usable only when its state is known, it is online, and no version
    /// update is required.
    /// </summary>
    private bool SrvOn => _srv.Known && _srv.Online && !Outdated;
    /// <summary>服务端版本门槛（演示态里可强开）。</summary>
    private bool Outdated => _demoOutdated || (!_static && VersionGate.Outdated);

    /// <summary>
    /// Top bar: mini brand and mini status appear only away from home, and the active tab gets its
    /// underline and tag.
    /// </summary>
    private void RenderTop()
    {
        BrandMini.Visibility = _page == "home" ? Visibility.Collapsed : Visibility.Visible;
        MiniSrv.Visibility = _page == "home" ? Visibility.Collapsed : Visibility.Visible;
        // LED kinds: ok when usable, bad when known but unusable (offline or outdated), wait while
        // still unknown.
        SetLed(MiniLed, SrvOn ? "ok" : (_srv.Known ? "bad" : "wait"));
        MiniText.Text = _srv.Known ? Loc.T(SrvOn ? "online" : "offline") : Loc.T("srvChecking");
        TabHome.Tag = _page == "home" ? "current" : null;
        TabFiles.Tag = _page == "files" ? "current" : null;
        TabSettings.Tag = _page == "settings" ? "current" : null;
        // Hidden instead of Collapsed keeps each underline's layout space, so the tabs do not
        // shift when switching pages.
        TabHomeLine.Visibility = _page == "home" ? Visibility.Visible : Visibility.Hidden;
        TabFilesLine.Visibility = _page == "files" ? Visibility.Visible : Visibility.Hidden;
        TabSettingsLine.Visibility = _page == "settings" ? Visibility.Visible : Visibility.Hidden;
        MinBtn.ToolTip = Loc.T("minimize");
        CloseBtn.ToolTip = Loc.T("close");
        DiscordBtn.ToolTip = Loc.T("discordTip");
        AutomationProperties.SetName(MinBtn, Loc.T("minimize"));
        AutomationProperties.SetName(CloseBtn, Loc.T("close"));
    }

    private void SetLed(Ellipse e, string kind)
    {
        // Any kind other than ok or bad gets the fixed grey; only the wait kind drops the glow.
        var c = kind switch { "ok" => (Color)FindResource("C.Ok"), "bad" => (Color)FindResource("C.Bad"), _ => Color.FromRgb(93, 107, 119) };
        e.Fill = new SolidColorBrush(c);
        e.Effect = kind == "wait" ? null : new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 };
    }

    // ===== 首页 =====
    private void RenderHome()
    {
        // Cards are rebuilt on every render, so news or language changes show immediately.
        HomePage.Visibility = _page == "home" ? Visibility.Visible : Visibility.Collapsed;
        RenderCards();
    }

    /// <summary>
    /// Hover setters of the current cards, in card order; cleared and refilled with the cards so an
    /// index always matches a card.
    /// </summary>
    private readonly List<Action<bool, bool>> _cardHover = new();

    private void RenderCards()
    {
        // At most three cards are shown; the empty note appears only when there is no news at all.
        Cards.Children.Clear();
        _cardHover.Clear();
        NoNews.Visibility = _news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        for (var i = 0; i < Math.Min(3, _news.Count); i++) Cards.Children.Add(MakeCard(_news[i], i));
    }

    /// <summary>
    /// Tags other than update and event all share the default colour.
    /// </summary>
    internal static Color TagColor(string tag) => tag switch
    {
        "update" => Color.FromRgb(127, 196, 255),
        "event" => Color.FromRgb(255, 184, 77),
        _ => Color.FromRgb(255, 99, 88),
    };

    private FrameworkElement MakeCard(NewsItem n, int index)
    {
        // Only the first two cards get a 14 px right margin, so three cards sit flush at the row
        // end.
        var btn = new Button { Style = (Style)FindResource("Bare"), Width = 228, Margin = new Thickness(0, 0, index < 2 ? 14 : 0, 0), VerticalAlignment = VerticalAlignment.Top };
        var lift = new TranslateTransform();
        btn.RenderTransform = lift;
        var col = new StackPanel();
        var media = new Grid { Height = 128 };
        media.ClipToBounds = true;
        // Centre 114,64 is half the 228 px card width and half the 128 px image height, so the
        // hover zoom grows from the middle.
        var zoom = new ScaleTransform(1, 1, 114, 64);
        if (n.Bitmap != null)
        {
            var img = new Image { Source = n.Bitmap, Stretch = Stretch.UniformToFill, RenderTransform = zoom };
            media.Children.Add(img);
        }
        else
        {
            // Without a bitmap the media area is a flat fill and the zoom transform is attached to
            // nothing.
            media.Background = new SolidColorBrush(Color.FromRgb(16, 22, 29));
        }
        var scrim = new Rectangle();
        // The gradient runs bottom to top: darkest at the bottom behind the tag row, fully clear
        // from 52% of the height upward.
        scrim.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(217, 0, 0, 0), 0), new GradientStop(Color.FromArgb(115, 0, 0, 0), 0.22), new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.52),
        }, new Point(0, 1), new Point(0, 0));
        media.Children.Add(scrim);
        var frame = new Rectangle { Stroke = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)), StrokeThickness = 1 };
        media.Children.Add(frame);
        var tagC = TagColor(n.Tag);
        media.Children.Add(new Rectangle { Height = 2, VerticalAlignment = VerticalAlignment.Top, Fill = new SolidColorBrush(tagC) });
        var foot = new Grid { Margin = new Thickness(12, 0, 12, 10), VerticalAlignment = VerticalAlignment.Bottom };
        var faint = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255));
        var tagRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        tagRow.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(tagC), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        var tag = new SpacedText { Text = Loc.T(n.TagKey) + (string.IsNullOrEmpty(n.Version) ? "" : " " + n.Version), FontSize = 10.5, Spacing = .18, Uppercase = true, Foreground = faint, VerticalAlignment = VerticalAlignment.Center };
        tag.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.600");
        tagRow.Children.Add(tag);
        foot.Children.Add(tagRow);
        var date = new SpacedText { Text = n.ShortDate, FontSize = 10.5, Spacing = .18, Foreground = faint, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        date.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.600");
        foot.Children.Add(date);
        media.Children.Add(foot);
        col.Children.Add(media);
        var title = new TextBlock { Text = n.TitleFor(Loc.Current), Margin = new Thickness(0, 10, 0, 0), FontSize = 13, LineHeight = 19, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Height = 38, Foreground = (Brush)FindResource("Ink") };
        title.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.500");
        col.Children.Add(title);
        var sum = new TextBlock { Text = n.SummaryFor(Loc.Current), Margin = new Thickness(0, 4, 0, 0), FontSize = 11.5, LineHeight = 17, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Height = 17, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(149, 165, 179)) };
        col.Children.Add(sum);
        var footerLine = new Grid { Height = 1, Margin = new Thickness(0, 10, 0, 0), Background = (Brush)this.FindResource("Line14") };
        // Starts at X scale 0, so the accent line is invisible until hover scales it to 1.
        var lnFill = new Rectangle { Fill = new SolidColorBrush(Color.FromRgb(224, 72, 60)), RenderTransform = new ScaleTransform(0, 1) };
        footerLine.Children.Add(lnFill);
        col.Children.Add(footerLine);
        btn.Content = col;
        // Clicking stores this card's index so RenderDetail opens the matching item.
        btn.Click += (_, _) => { Sfx.Play("tick"); _newsOpen = index; RenderDetail(); };
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Animates p to v, or snaps to v; BeginAnimation(p, null) is needed before SetValue
        // because an active animation would otherwise keep overriding the local value.
        void T(DependencyObject o, DependencyProperty p, double v, int ms, bool animate)
        {
            if (o is not IAnimatable a) return;
            if (animate) a.BeginAnimation(p, new DoubleAnimation(v, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
            else { a.BeginAnimation(p, null); o.SetValue(p, v); }
        }
        // Applies or removes the whole hover look: lift 4 px, zoom 1.05, fill the accent line,
        // lighten the scrim and brighten the frame.
        void Set(bool on, bool animate)
        {
            T(lift, TranslateTransform.YProperty, on ? -4 : 0, 400, animate);
            T(zoom, ScaleTransform.ScaleXProperty, on ? 1.05 : 1, 700, animate);
            T(zoom, ScaleTransform.ScaleYProperty, on ? 1.05 : 1, 700, animate);
            T(lnFill.RenderTransform, ScaleTransform.ScaleXProperty, on ? 1 : 0, 500, animate);
            T(scrim, UIElement.OpacityProperty, on ? 0.8 : 1, 400, animate);
            frame.Stroke = new SolidColorBrush(on ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(26, 255, 255, 255));
        }
        btn.MouseEnter += (_, _) => Set(true, true);
        btn.MouseLeave += (_, _) => Set(false, true);
        // Exposes the setter so Demo can show a hover state without a real mouse.
        _cardHover.Add(Set);
        return btn;
    }

    // ===== 启动中枢 =====
    private void RenderPlay()
    {
        // Builds the play area from _play, _need, server state and version gate; called after
        // almost every state change.
        var ready = _play == PlayState.Ready;
        var srv = SrvOn;
        PzTop.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        SetLed(PzLed, srv ? "ok" : (_srv.Known ? "bad" : "wait"));
        PzState.Text = FleetText();
        var rowV = srv ? Visibility.Visible : Visibility.Collapsed;
        PzDiv.Visibility = rowV; PzPing.Visibility = rowV; Bars.Visibility = rowV;
        PzPing.Text = srv && _srv.PingMs != null ? _srv.PingMs + " ms" : "—";
        // Ping maps to lit bars: e.g. 45 ms gives 4, 90 ms gives 3, 150 ms gives 2; offline or no
        // ping gives 0.
        var lit = srv ? (_srv.PingMs == null ? 0 : _srv.PingMs < 60 ? 4 : _srv.PingMs < 120 ? 3 : 2) : 0;
        for (var i = 0; i < 4; i++) ((Rectangle)Bars.Children[i]).Opacity = i < lit ? 1 : .3;
        // 补全与启动共用同一条进度线/百分比（同一个 _pct）
        bool installing = _play == PlayState.Installing, prep = _play is PlayState.Launching or PlayState.Installing, setup = _need != SetupNeed.None;
        // Also set by RenderFooter; both derive it from GameStateText.
        FootStatus.Text = GameStateText();
        ReadyBox.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        ProgBox.Visibility = prep ? Visibility.Visible : Visibility.Collapsed;
        RunBox.Visibility = _play == PlayState.Running ? Visibility.Visible : Visibility.Collapsed;
        Steps.Visibility = Visibility.Collapsed; // 不显示计步器
        ForceBtn.Visibility = _play == PlayState.Running ? Visibility.Visible : Visibility.Collapsed;
        SetupCancelBtn.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        // Cancel stays clickable only while installing and before a cancel was requested, so it
        // cannot be pressed twice.
        SetupCancelBtn.IsEnabled = installing && _setupCts is { IsCancellationRequested: false };
        // Once cancellation is requested the label switches to the stopping text until
        // RunSetupAsync returns to Ready.
        SetupCancelText.SetResourceReference(SpacedText.TextProperty, SetupCancelBtn.IsEnabled || !installing ? "setupCancel" : "setupCancelling");
        // The progress label names the task: verifying for in-place verify, updating or installing
        // for setup, launching otherwise.
        ProgLabel.SetResourceReference(SpacedText.TextProperty, installing ? (_verifyMode ? "verifying" : _need == SetupNeed.Update ? "updating" : "installing") : "launching");
        ProgOutline.Data = ChamferBorder.Shape(380, 92, 12);
        if (prep)
        {
            // Setup and launch each have three step labels; verify mode swaps the middle install
            // step for a repair step.
            string[] keys = installing ? new[] { "stepVerify", _verifyMode ? "stepRepair" : "stepInstall", "stepFinal" } : new[] { "stepLang", "stepChat", "stepGame" };
            // Running sets _step to 3, so the index is clamped to the last label.
            var si = Math.Clamp(_step, 0, 2);
            var stepTxt = Loc.T(keys[si]);
            // During the install phase a counter is appended, e.g. 1284 of 2731 formatted with N0
            // as "1,284" and "2,731"; during verify a read-only note is appended instead.
            if (installing && _setupPhase == SetupPhase.Install && _setupTotal > 0) stepTxt += "  ·  " + Loc.T("progressOf", ("a", _setupDone.ToString("N0")), ("b", _setupTotal.ToString("N0")));
            else if (installing && _setupPhase == SetupPhase.Verify) stepTxt += "  ·  " + Loc.T("readOnly");
            ProgStepText.Text = stepTxt;
            // Shown one-based, e.g. step index 1 reads "2 / 3".
            ProgStepNo.Text = $"{si + 1} / 3";
        }
        // 校验链接 / 错误横幅
        VerifyBtn.Visibility = ready && !setup && _setupErr == null && _play != PlayState.Running ? Visibility.Visible : Visibility.Collapsed;
        // The error banner appears only in Ready; the flow that set _setupErr has already returned
        // by then.
        SetupErr.Visibility = ready && _setupErr != null ? Visibility.Visible : Visibility.Collapsed;
        if (_setupErr != null)
        {
            SetupErrTitle.Text = Loc.T(_need == SetupNeed.Update ? "updateFailed" : "installFailed");
            SetupErrText.Text = Loc.T(_setupErr);
        }
        // 主按钮：停用、补全动词与升级门槛覆盖
        bool blocked = ready && Outdated, maint = ready && !srv && !setup && !blocked;
        // A stopped server disables play only for a plain launch: installs and updates stay
        // clickable, and when blocked the button requests the required update instead.
        PlayBtn.IsEnabled = ready && (srv || setup || blocked);
        // Label priority: update required, then maintenance, then install, then update, then play.
        var playKey = blocked ? "updReqBtn" : maint ? "maint" : _need == SetupNeed.Install ? "install" : _need == SetupNeed.Update ? "update" : "play";
        PlayText.SetResourceReference(SpacedText.TextProperty, playKey);
        // Long labels get smaller type: 20 for maintenance and update-required, 26 for install or
        // update, 30 for play.
        PlayText.FontSize = maint ? 20 : blocked ? 20 : setup ? 26 : 30;
        PlayText.Spacing = maint ? .24 : blocked ? .12 : .30;
        PlayIcon.Kind = setup || blocked ? "download" : "arrow";
        AutomationProperties.SetName(PlayBtn, Loc.T(playKey));
        PlayText.Foreground = maint ? (Brush)FindResource("Muted") : Brushes.White;
        PlayText.ShadowBrush = maint ? null : new SolidColorBrush(Color.FromArgb(128, 60, 0, 0));
        PlayIcon.Visibility = maint ? Visibility.Collapsed : Visibility.Visible;
        PlayFill.Background = maint ? new SolidColorBrush(Color.FromArgb(115, 6, 10, 15)) : (Brush)FindResource("BloodFill");
        PlayMatte.Visibility = maint ? Visibility.Collapsed : Visibility.Visible;
        PlayOutline.Visibility = maint ? Visibility.Visible : Visibility.Collapsed;
        PlayOutline.Data = ChamferBorder.Shape(380, 92, 12);
        RunOutline.Data = ChamferBorder.Shape(380, 92, 12);
        PlayGlow.Visibility = maint ? Visibility.Collapsed : Visibility.Visible;
        PlayShadow.Visibility = maint ? Visibility.Collapsed : Visibility.Visible;
        PlayBack.Visibility = _play == PlayState.Running ? Visibility.Visible : Visibility.Collapsed;
        if (_play == PlayState.Running)
        {
            Brackets.Opacity = .5;
            Brackets.Margin = new Thickness(0);
        }
        else if (prep)
        {
            // The hover animation is cleared first so the zero opacity actually takes effect while
            // progress is shown.
            Brackets.BeginAnimation(UIElement.OpacityProperty, null); Brackets.Opacity = 0;
        }
        else if (!PlayBtn.IsMouseOver)
        {
            Brackets.Opacity = 0;
            Brackets.Margin = new Thickness(-7);
        }
        // Rounded for display; e.g. 57.6 shows as 58.
        var pct = (int)Math.Round(_pct);
        PctRun.Text = pct.ToString();
        // Clamped so values outside 0 to 100 never draw a negative or overlong line.
        ProgLine.Width = ProgW * Math.Clamp(_pct, 0, 100) / 100.0;
        RunTime.Text = FormatTime(DateTime.Now - _runStart);
        // The sub-line is rebuilt from scratch on each render; exactly one branch below fills it.
        Psub.Children.Clear();
        var muted = (Brush)FindResource("Muted");
        if (_play == PlayState.Launching)
        {
            // During launch the sub-line is empty except for a retry message from StartGameAsync.
            if (_retryNote != null) AddSub(_retryNote, (Brush)FindResource("Soft"));
        }
        else if (!prep)
        {
            if (_play == PlayState.Running) AddSub(Loc.T("runningSub"), muted);
            else if (blocked)
            {
                var gotoUpd = (Brush)FindResource("Soft");
                Psub.Children.Add(new Icon { Kind = "warn", Size = 16, Foreground = gotoUpd, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                AddSub(Loc.T("updReqLine"), gotoUpd);
            }
            else if (_verifyResult != null && !setup)
            {
                var ok = (Brush)FindResource("Ok");
                Psub.Children.Add(new Icon { Kind = "check", Size = 15, Foreground = ok, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                AddSub(Loc.T(_verifyResult), ok);
            }
            else if (setup)
            {
                // With a setup error the banner above carries the message, so the sub-line stays
                // empty.
                if (_setupErr == null)
                {
                    var set = (Brush)FindResource(_needNote != null ? "Soft" : "Muted");
                    Psub.Children.Add(new Icon { Kind = _needNote != null ? "warn" : "shield", Size = 15, Foreground = set, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                    AddSub(Loc.T(_needNote ?? "installSub"), set);
                }
            }
            else if (maint)
            {
                // 状态未知时不把"查询中"误报成"已关停"
                var warn = (Brush)FindResource("Soft");
                Psub.Children.Add(new Icon { Kind = "warn", Size = 16, Foreground = warn, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                AddSub(_srv.Known ? Loc.T("offlineHint") : Loc.T("srvChecking"), warn);
            }
            else
            {
                AddSub(Loc.T("playSub"), muted);
            }
        }
    }

    /// <summary>
    /// Priority: update required, then unknown, then down, then the up count with a player count
    /// appended when known.
    /// </summary>
    private string FleetText()
    {
        if (Outdated) return $"ALLELIN · {Loc.T("updReqFleet")}";
        if (!_srv.Known) return $"ALLELIN · {Loc.T("srvChecking")}";
        if (!_srv.Online) return $"ALLELIN · {Loc.T("fleetDown")}";
        var t = Loc.T("fleetUp", ("n", _srv.UpCount));
        if (_srv.Players != null) t += $" · {Loc.T("fleetPlayers", ("n", _srv.Players.Value))}";
        return $"ALLELIN · {t}";
    }

    /// <summary>
    /// Short game-state line for the footer and status; the time is shown without the date when the
    /// last check was today.
    /// </summary>
    private string GameStateText()
    {
        // 需求态优先于上次检查的时间
        if (_need == SetupNeed.Install) return Loc.T("gameNotInstalled");
        if (_need == SetupNeed.Update) return Loc.T("gameNeedsUpdate");
        if (_s.LastCheck is not { } t) return Loc.T("gameUnchecked");
        // E.g. a check today at 14:32 shows "14:32"; one from an earlier day shows "MM-dd HH:mm".
        var when = t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("MM-dd HH:mm");
        return (_s.LastCheckProblems > 0 ? Loc.T("gameFix", ("n", _s.LastCheckProblems)) : Loc.T("gameOk"))
            + " · " + Loc.T("lastCheck", ("t", when));
    }

    /// <summary>文案里的 F1 画成键帽，不是硬写的方括号文本。</summary>
    private void AddSub(string text, Brush fg)
    {
        // Adds one text run to the sub-line; empty parts from the split below are skipped.
        void Txt(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            Psub.Children.Add(new SpacedText { Text = s, FontSize = 12, Spacing = .06, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, Trim = true });
        }
        // Only the first "F1" is turned into a keycap; e.g. "Press F1 to chat" becomes "Press",
        // the F1 keycap, then "to chat".
        var i = text.IndexOf("F1", StringComparison.Ordinal);
        if (i < 0) { Txt(text); return; }
        Txt(text[..i].TrimEnd());
        // The keycap gets a left gap only when text precedes it.
        var cap = new Border { BorderBrush = (Brush)FindResource("Line35"), BorderThickness = new Thickness(1), MinWidth = 20, Height = 18, Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(i > 0 ? 8 : 0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        cap.Child = new TextBlock { Text = "F1", FontSize = 10.5, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ((TextBlock)cap.Child).SetResourceReference(TextElement.FontFamilyProperty, "F.Disp.400");
        Psub.Children.Add(cap);
        Txt(text[(i + 2)..].TrimStart());
    }

    /// <summary>
    /// Formats a duration as hours:minutes:seconds; negative spans show zero.
    /// </summary>
    private static string FormatTime(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // TotalHours keeps counting past a day, e.g. 26 h 5 min shows 26:05:00.
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    // ===== 页脚 =====
    private void RenderFooter()
    {
        // Both version strings come from the shared Version property.
        FootVer.Text = "ALLELIN " + Version;
        FootStatus.Text = GameStateText();
        VersionText.Text = Loc.T("version") + " " + Version + " · ALLELIN";
    }

    /// <summary>
    /// Short form of the current version as given by the version gate.
    /// </summary>
    public static string Version => UpdatePolicy.Short(VersionGate.Current);

    // ===== 文件页 / 设置页 =====
    private void RenderSheet()
    {
        // The sheet holds both the files and the settings panels; only the active one is rendered.
        var files = _page == "files";
        var settings = _page == "settings";
        Sheet.Visibility = files || settings ? Visibility.Visible : Visibility.Collapsed;
        FilesPanel.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        if (files) RenderFiles();
        if (settings) RenderSettings();
    }

    private void RenderFiles()
    {
        // An empty launcher folder falls back to the default root for display.
        var kz = string.IsNullOrWhiteSpace(_s.AllelinDir) ? OwnFolder.DefaultRoot : _s.AllelinDir;
        FilesPath.Text = kz;
        // Gauge value: Idle is -1 (shown as a dash); repair adds the fixed share of the missing
        // percent, scaled by .99, e.g. 60% with 1 of 4 fixed gives 60 + 40 × 0.25 × 0.99 = 69.9,
        // shown as 70; a zero fix total counts as complete.
        int pct = _check switch
        {
            CheckState.Idle => -1,
            CheckState.Checking => (int)_checkPct,
            CheckState.Repairing => (int)Math.Round((_report?.Percent ?? 0) + (100 - (_report?.Percent ?? 0)) * (_fixTotal == 0 ? 1.0 : (double)_fixed / _fixTotal) * .99),
            _ => _report?.Percent ?? 0,
        };
        GaugeVal.Text = pct < 0 ? "—" : pct.ToString();
        GaugePct.Text = pct < 0 ? "" : "%";
        GaugeArc.Data = Arc(pct < 0 ? 0 : pct);
        var text = (Brush)FindResource("Ink");
        ResIcon.Spin = false;
        switch (_check)
        {
            case CheckState.Idle: SetRes(null, Loc.T("notChecked"), text); break;
            case CheckState.Checking: SetRes("loader", Loc.T("checking"), text); ResIcon.Spin = true; break;
            // A report always exists in the Problems state, since only a finished check or setup
            // sets it.
            case CheckState.Problems: SetRes("warn", Loc.T("resProblems", ("n", _report!.Problems)), (Brush)FindResource("Bad")); break;
            case CheckState.Repairing: SetRes("wrench", Loc.T("fixedN", ("n", _fixed), ("t", _fixTotal)), text); break;
            case CheckState.Ok: SetRes("check", Loc.T(_afterRepair ? "repaired" : "resOk"), (Brush)FindResource("Ok")); break;
        }
        // Checking, repairing or a running install all disable the check button.
        var busy = _check is CheckState.Checking or CheckState.Repairing || _play == PlayState.Installing;
        // Check is the primary style until problems are found; then repair becomes primary and
        // check secondary.
        CheckBtn.Style = (Style)Resources[_check is CheckState.Problems or CheckState.Repairing ? "BtnSec" : "BtnPri"];
        CheckBtn.IsEnabled = !busy;
        CheckBtn.Tag = _check == CheckState.Checking ? "busy" : null;
        CheckIcon.Kind = _check == CheckState.Checking ? "loader" : "shield";
        CheckIcon.Spin = _check == CheckState.Checking;
        CheckText.Text = Loc.T(_check == CheckState.Checking ? "checking" : "check");
        CheckText.SetResourceReference(TextElement.FontFamilyProperty, CheckBtn.Style == (Style)Resources["BtnPri"] ? "F.Sans.600" : "F.Sans.400");
        CheckIcon.Foreground = CheckText.Foreground = CheckBtn.Style == (Style)Resources["BtnPri"] ? Brushes.White : (Brush)FindResource("Ink");
        RepairBtn.Style = (Style)Resources[_check is CheckState.Problems or CheckState.Repairing ? "BtnPri" : "BtnSec"];
        // Repair is offered only with a problems report and never during an install flow.
        RepairBtn.IsEnabled = _check == CheckState.Problems && _play != PlayState.Installing;
        RepairBtn.Tag = _check == CheckState.Repairing ? "busy" : null;
        RepairIcon.Kind = _check == CheckState.Repairing ? "loader" : "wrench";
        RepairIcon.Spin = _check == CheckState.Repairing;
        RepairText.Text = Loc.T(_check == CheckState.Repairing ? "repairing" : "repair");
        RepairText.SetResourceReference(TextElement.FontFamilyProperty, RepairBtn.Style == (Style)Resources["BtnPri"] ? "F.Sans.600" : "F.Sans.400");
        RepairIcon.Foreground = RepairText.Foreground = RepairBtn.Style == (Style)Resources["BtnPri"] ? Brushes.White : (Brush)FindResource("Ink");
        Items.Children.Clear();
        // Without a report the empty item list is shown, so the rows never disappear.
        var items = _report?.Items ?? GameFiles.EmptyItems();
        for (var i = 0; i < items.Count; i++) Items.Children.Add(MakeItemRow(items[i], i == items.Count - 1));
    }

    /// <summary>
    /// Sets result icon, colour and text together; a null icon hides the icon.
    /// </summary>
    private void SetRes(string? icon, string text, Brush b)
    {
        ResIcon.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;
        if (icon != null) ResIcon.Kind = icon;
        ResIcon.Foreground = b;
        ResText.Foreground = b;
        ResText.Text = text;
    }

    /// <summary>
    /// Gauge arc from the top, clockwise, on a 56 px radius centred at 60,60; e.g. 25% gives angle
    /// π/2 and end point 116,60, and anything over 50% sets the large-arc flag.
    /// </summary>
    private static Geometry Arc(int pct)
    {
        if (pct <= 0) return Geometry.Empty;
        const double r = 56, cx = 60, cy = 60;
        if (pct >= 100) return new EllipseGeometry(new Point(cx, cy), r, r); // 全满的圆弧退化，用椭圆
        var a = 2 * Math.PI * pct / 100;
        var end = new Point(cx + r * Math.Sin(a), cy - r * Math.Cos(a));
        var f = new PathFigure { StartPoint = new Point(cx, cy - r) };
        f.Segments.Add(new ArcSegment(end, new Size(r, r), 0, pct > 50, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { f });
    }

    /// <summary>
    /// One row per check item: icon, localized name with file label, and a coloured status on the
    /// right; only the last row gets a bottom border.
    /// </summary>
    private FrameworkElement MakeItemRow(CoreCheckItem it, bool last)
    {
        var row = new Border { BorderBrush = (Brush)FindResource("Line08"), BorderThickness = new Thickness(0, 1, 0, last ? 1 : 0), Padding = new Thickness(0, 12, 0, 12) };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(new Icon { Kind = it.Icon, Size = 18, Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center });
        var nc = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        var nm = new TextBlock { Text = Loc.T(it.Key), FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        nm.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.500");
        nc.Children.Add(nm);
        nc.Children.Add(new TextBlock { Text = it.FileLabel, FontSize = 10.5, Foreground = (Brush)FindResource("Dim1"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(nc, 1);
        g.Children.Add(nc);
        // Ok, Missing and Bad each map to a label and colour; any other state has no label and a
        // dim dot.
        var (key, col) = it.State switch
        {
            ItemState.Ok => ("stOk", (Brush)FindResource("Ok")),
            ItemState.Missing => ("stMissing", (Brush)FindResource("Bad")),
            ItemState.Bad => ("stBad", (Brush)FindResource("Warn")),
            _ => ((string?)null, (Brush)FindResource("Dim2")),
        };
        var vc = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        vc.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = col, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // Unlabelled rows show an ellipsis while a check runs and a dash otherwise.
        var vt = new SpacedText { Text = key == null ? (_check == CheckState.Checking ? "…" : "—") : Loc.T(key), FontSize = 11.5, Spacing = .14, Uppercase = true, Foreground = col, VerticalAlignment = VerticalAlignment.Center };
        vt.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.600");
        vc.Children.Add(vt);
        Grid.SetColumn(vc, 2);
        g.Children.Add(vc);
        row.Child = g;
        return row;
    }

    // ===== 设置页 =====
    private void RenderSettings()
    {
        // Settings are rendered from the draft, not from the saved settings.
        SetPath.Text = string.IsNullOrWhiteSpace(_draft.GameDir) ? Loc.T("pathNotSet") : _draft.GameDir;
        // Path validity is rechecked on each render, so the hint follows the chosen folder.
        var ok = GameFiles.HasGame(_draft.GameDir);
        var b = (Brush)FindResource(ok ? "Ok" : "Bad");
        PathOkIcon.Kind = ok ? "check" : "warn";
        PathOkIcon.Foreground = b;
        PathOkText.Foreground = b;
        PathOkText.Text = Loc.T(ok ? "pathOk" : "pathMissing");
        // The box is refreshed from the draft only when it differs and the user is not typing in
        // it, so the caret is not disturbed.
        if (AddrBox.Text != _draft.ServerAddress && !AddrBox.IsKeyboardFocused) AddrBox.Text = _draft.ServerAddress;
        var hl = _draft.AllowHardLinks;
        LinksIcon.Kind = hl ? "check" : "ring";
        LinksIcon.Foreground = hl ? (Brush)FindResource("Ok") : (Brush)FindResource("Muted");
        LinksText.Text = Loc.T(hl ? "linksOn" : "linksOff");
        LinksText.Foreground = hl ? Brushes.White : (Brush)FindResource("Muted");
        DispText.Text = Loc.T(DisplayMode.LabelKey(_draft.DisplayMode));
        SaveIcon.Visibility = _saved ? Visibility.Visible : Visibility.Collapsed;
        SaveText.SetResourceReference(SpacedText.TextProperty, _saved ? "saved" : "save");
        // Every child of Langs is a button from BuildLangButtons whose content grid has the
        // selection dot first.
        foreach (Button b2 in Langs.Children)
        {
            // 选中白字 + 亮点，未选中 Muted
            bool on = (string)b2.Tag == _draft.Language;
            b2.Foreground = on ? Brushes.White : (Brush)FindResource("Muted");
            ((Ellipse)((Grid)b2.Content).Children[0]).Visibility = on ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Rebuilds the language list, three per row; a button goes to column i % 3 × 2 and row i / 3,
    /// e.g. i = 4 lands in column 2, row 1, and odd columns get no button.
    /// </summary>
    private void BuildLangButtons()
    {
        Langs.Children.Clear();
        for (var i = 0; i < Loc.Languages.Length; i++)
        {
            var (code, label) = Loc.Languages[i];
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The selection dot sits in the left padding through a negative margin and starts
            // hidden; RenderSettings shows it for the draft language.
            var dot = new Ellipse { Width = 6, Height = 6, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-16, 0, 0, 0), Visibility = Visibility.Hidden, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.White, BlurRadius = 8, ShadowDepth = 0 } };
            g.Children.Add(dot);
            var name = new TextBlock { Text = label, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            name.FontFamily = FontKit.Get(code, "Sans", 400); // 每行按自己的语言出字
            g.Children.Add(name);
            var codeText = new SpacedText { Text = code.ToUpperInvariant(), FontSize = 10, Spacing = .16, Foreground = (Brush)FindResource("Dim2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(codeText, 1);
            g.Children.Add(codeText);
            var b = new Button { Style = (Style)FindResource("Bare"), Tag = code, Content = g, Padding = new Thickness(16, 9, 0, 9), BorderBrush = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), BorderThickness = new Thickness(0, 0, 0, 1), Foreground = (Brush)FindResource("Muted"), Template = LangTemplate() };
            b.Click += LangBtn_Click;
            // Hover whitens the label; leaving repaints the settings page to restore selected and
            // muted colours.
            b.MouseEnter += (s, _) => ((Button)s!).Foreground = Brushes.White;
            b.MouseLeave += (_, _) => { if (_page == "settings") RenderSettings(); };
            Grid.SetColumn(b, i % 3 * 2);
            Grid.SetRow(b, i / 3);
            Langs.Children.Add(b);
        }
    }

    /// <summary>
    /// Opens or closes the news overlay from _newsOpen and fills it with the item's text in the
    /// current language.
    /// </summary>
    private void RenderDetail()
    {
        if (_newsOpen < 0 || _newsOpen >= _news.Count) { Detail.Visibility = Visibility.Collapsed; return; }
        var n = _news[_newsOpen];
        Detail.Visibility = Visibility.Visible;
        // Falls back to the card bitmap when there is no hero image.
        DetailImg.Source = n.HeroBitmap ?? n.Bitmap;
        DetailTag.Text = Loc.T(n.TagKey) + (string.IsNullOrEmpty(n.Version) ? "" : " " + n.Version);
        DetailDate.Text = n.Date;
        DetailTitle.Text = n.TitleFor(Loc.Current);
        DetailTagDot.Fill = new SolidColorBrush(TagColor(n.Tag));
        // 正文是极小的 Markdown 子集（## 小标题 / - 列表 / 空行）
        BuildDetailBody(n.BodyFor(Loc.Current));
    }

    /// <summary>
    /// Renders a small text format line by line: "## " lines become headings, "- " lines bullets,
    /// others paragraphs; the prefixes are cut off before display.
    /// </summary>
    private void BuildDetailBody(string body)
    {
        DetailBody.Children.Clear();
        var ink = (Brush)FindResource("Ink");
        var soft = new SolidColorBrush(Color.FromRgb(201, 212, 221));
        var first = true;
        // Carriage returns are removed first so CRLF text splits the same as LF text.
        foreach (var raw in (body ?? "").Replace("\r", "").Split('\n'))
        {
            var t = raw.TrimEnd();
            // Blank lines are dropped and do not clear the first flag, so leading blanks don't
            // affect first-element styling.
            if (t.Length == 0) continue;
            if (t.StartsWith("## ", StringComparison.Ordinal))
            {
                // The first element gets no top margin, so a heading at the very top sits flush.
                var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, first ? 0 : 18, 0, 8) };
                head.Children.Add(new Rectangle { Width = 3, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(224, 72, 60)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
                var h = new SpacedText { Text = t[3..], FontSize = 12, Spacing = .18, Uppercase = true, Foreground = ink, VerticalAlignment = VerticalAlignment.Center };
                h.SetResourceReference(TextElement.FontFamilyProperty, "F.Sans.600");
                head.Children.Add(h);
                DetailBody.Children.Add(head);
            }
            else if (t.StartsWith("- ", StringComparison.Ordinal))
            {
                var li = new Grid { Margin = new Thickness(0, 0, 0, 5) };
                li.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                li.ColumnDefinitions.Add(new ColumnDefinition());
                li.Children.Add(new Rectangle { Width = 5, Height = 5, Fill = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 10, 0, 0) });
                var tb = new TextBlock { Text = t[2..], FontSize = 14, LineHeight = 24, TextWrapping = TextWrapping.Wrap, Foreground = soft };
                Grid.SetColumn(tb, 1);
                li.Children.Add(tb);
                DetailBody.Children.Add(li);
            }
            else
            {
                // Only a paragraph that is the very first element uses the ink colour; later ones
                // use the softer tone.
                DetailBody.Children.Add(new TextBlock { Text = t, FontSize = 15, LineHeight = 26, TextWrapping = TextWrapping.Wrap, Foreground = first ? ink : soft, Margin = new Thickness(0, 0, 0, 4) });
            }
            first = false;
        }
    }

    // ===== 弹窗 =====
    /// <summary>错误弹窗。</summary>
    public void ShowError(string key) => ShowNotice("errTitle", key, null, null, "warn");
    /// <summary>
    /// Info notice with a single OK button.
    /// </summary>
    public void ShowInfo(string key) => ShowNotice("noticeTitle", key, null, null, "info");

    /// <summary>
    /// A single shared overlay; a new call replaces the text and any pending confirm action of the
    /// previous one.
    /// </summary>
    private void ShowNotice(string titleKey, string key, string? extra, Action? onYes, string icon)
    {
        NoticeTitle.Text = Loc.T(titleKey);
        NoticeText.Text = Loc.T(key);
        NoticeText2.Text = extra ?? "";
        NoticeText2.Visibility = string.IsNullOrEmpty(extra) ? Visibility.Collapsed : Visibility.Visible;
        NoticeIcon.Kind = icon;
        NoticeIcon.Foreground = (Brush)FindResource(icon == "warn" ? "Soft" : "Ice");
        // A cancel button appears only when there is an action to confirm, and OK then reads
        // "confirm".
        NoticeCancel.Visibility = onYes != null ? Visibility.Visible : Visibility.Collapsed;
        NoticeOkText.Text = Loc.T(onYes != null ? "confirm" : "ok");
        _noticeYes = onYes;
        NoticeLayer.Visibility = Visibility.Visible;
        if (!_static) { Sfx.Play(icon == "warn" ? "warn" : "tick"); NoticeOk.Focus(); }
    }

    /// <summary>
    /// The action is cleared before it runs, so it can open another notice with its own action
    /// without that action being wiped.
    /// </summary>
    private void NoticeOk_Click(object sender, RoutedEventArgs e)
    {
        NoticeLayer.Visibility = Visibility.Collapsed;
        var f = _noticeYes;
        _noticeYes = null;
        f?.Invoke();
    }

    private void NoticeCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel drops the pending action without running it.
        NoticeLayer.Visibility = Visibility.Collapsed;
        _noticeYes = null;
    }

    // ===== 事件处理 =====
    private async Task RefreshStatusAsync()
    {
        // Static mode never queries; a query already in flight makes this call return at once.
        if (_static || _statusBusy) return;
        _statusBusy = true;
        try
        {
            var web = _s.SafeWebBase();
            // The version gate probe finishes before the server query, so the gate state is
            // current when the play area repaints.
            await VersionGate.ProbeAsync(web, TimeSpan.FromMinutes(5));
            var info = await ServerStatus.QueryAsync(_s);
            // Compares the new snapshot with the old one and repaints only on a difference, so
            // ticks with no change cost no redraw.
            var changed = info != _srv;
            _srv = info;
            if (changed) { RenderTop(); RenderPlay(); RenderFooter(); }
        }
        catch (Exception e) { Log.Error("status", e); }
        finally { _statusBusy = false; }
    }

    /// <summary>
    /// An async void handler, so every failure is caught here, logged, the state reset to Ready and
    /// a generic error shown.
    /// </summary>
    private async void PlayBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Outdated) { VersionGate.RequestUpdate(); return; }   // 版本门槛优先
            // Recomputes the need from disk first, so a folder removed or fixed since the last
            // render is taken into account.
            RefreshNeed();
            if (_need != SetupNeed.None) { await RunSetupAsync(); return; }   // 需要补全/更新时走补全
            await LaunchAsync();
        }
        catch (Exception ex) { Log.Error("launch", ex); ToReady(); ShowError("errUnexpected"); }
    }

    /// <summary>从磁盘重算需求态；演示模式从不碰盘。已有说明或失败时保留当前结论。</summary>
    private void RefreshNeed()
    {
        if (_static) return;
        // When a note or error is present the current conclusion is passed as kept; the rule lives
        // in GameReadiness.Keep.
        _need = GameReadiness.Keep(_need, GameReadiness.Need(_s.AllelinDir), _needNote != null || _setupErr != null);
    }

    /// <summary>补全 / 更新 / 就地校验共用的流程。</summary>
    /// <param name="verifyOnly">就地校验：已齐也整个过一遍，找出的问题就地修复</param>
    private async Task RunSetupAsync(bool verifyOnly = false)
    {
        // Refuses to start unless fully idle: play Ready and no file check or repair running.
        if (_play != PlayState.Ready || _check is CheckState.Checking or CheckState.Repairing) return;
        Sfx.Play("click");
        _verifyMode = verifyOnly; _verifyResult = null;
        // A normal run with no need recorded is treated as an update; verify-only leaves the need
        // untouched.
        if (_need == SetupNeed.None && !verifyOnly) _need = SetupNeed.Update;
        _setupErr = null;
        // Setup reuses the launch progress fields, starting at 0% in the verify phase with empty
        // counters.
        _play = PlayState.Installing; _pct = 0; _step = 0; _setupPhase = SetupPhase.Verify; _setupDone = _setupTotal = 0;
        _setupCts = new CancellationTokenSource();
        RenderPlay(); if (_page == "files") RenderFiles();
        Log.Info($"setup from main button: {_need}");
        var flow = GameSetupFlow.For(_s);
        // Progress<T> captures the UI synchronization context at construction, so these callbacks
        // run on the UI thread.
        var prog = new Progress<SetupProgress>(p =>
        {
            // Reports that arrive after the flow has ended are ignored.
            if (_play != PlayState.Installing) return;   // 已退出补全：不再刷新旧进度
            // Redraws on a phase change, a new done count, or at least 0.25 points of progress,
            // e.g. 10.0 to 10.2 is skipped but 10.0 to 10.3 redraws.
            var shown = p.Phase != _setupPhase || p.Done != _setupDone || p.Percent - _pct >= .25;
            if (p.Phase != _setupPhase) Sfx.Play("tick"); // 阶段切换时响一声
            // Math.Max keeps the shown percent from ever moving backwards.
            _setupPhase = p.Phase; _step = (int)p.Phase; _setupDone = p.Done; _setupTotal = p.Total; _pct = Math.Max(_pct, p.Percent);
            if (shown) RenderPlay();                     // 只在阶段/计数/百分比有变化时重绘
        });
        SetupOutcome outcome;
        try { outcome = await flow.RunAsync(prog, _setupCts.Token); }
        catch (Exception ex) { Log.Error("setup", ex); outcome = SetupOutcome.Failed; }
        // Disposed and nulled straight after the flow, so the cancel button and Stop see no token
        // source from now on.
        _setupCts.Dispose(); _setupCts = null;
        Log.Info("setup result: " + outcome);
        // A cancelled run or a report without a folder leaves the files page unchanged; otherwise
        // the flow's report becomes the current check result.
        if (flow.Report != null && outcome != SetupOutcome.Cancelled && flow.Report.Folder != null)
        {
            // 文件页结论换成本次报告
            _report = flow.Report; _afterRepair = true; _check = _report.Problems > 0 ? CheckState.Problems : CheckState.Ok;
            _s.LastCheck = DateTime.Now;
            _s.LastCheckProblems = _report.Problems;
        }
        if (!_static)
        {
            try { _s.Save(); } catch (Exception e) { Log.Warn("save after setup: " + e.Message); }
        }
        // Returning to Ready clears progress and the need note before the need is recomputed from
        // disk.
        _play = PlayState.Ready; _pct = 0; _step = 0; _needNote = null;
        RefreshNeed();
        // Success means Done with nothing left to set up; verify mode then records repaired or ok
        // for the sub-line.
        if (outcome == SetupOutcome.Done && _need == SetupNeed.None)
        {
            // 就地校验收尾：绿色对勾 + 短句（真修补过用 repaired）
            if (_verifyMode) _verifyResult = flow.Repaired ? "repaired" : "resOk";
        }
        else if (outcome != SetupOutcome.Cancelled)
        {
            // A failure is shown at least as an update need, with an error key from the outcome or
            // the reinstall message.
            if (_need == SetupNeed.None) _need = SetupNeed.Update;
            _setupErr = GameReadiness.ErrorKey(outcome) ?? "errReinstall";
            Sfx.Play("warn");
        }
        RenderAll();
    }

    /// <summary>"校验文件"链接：走补全流程做就地校验</summary>
    private async void VerifyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Runs the setup flow in verify-only mode; any escaped exception resets to Ready and shows
        // a generic error.
        try { await RunSetupAsync(verifyOnly: true); }
        catch (Exception ex) { Log.Error("verify from home", ex); _play = PlayState.Ready; RenderPlay(); ShowError("errUnexpected"); }
    }

    private void SetupCancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a live, not-yet-cancelled token source.
        if (_setupCts is not { IsCancellationRequested: false }) return;
        Sfx.Play("tick");
        _setupCts.Cancel();
        // Repaints so the button shows the stopping text; RunSetupAsync returns to Ready after the
        // flow observes the cancellation.
        RenderPlay(); // 按钮文案切"正在停止…"；Cancelled 结果在 RunSetupAsync 里收尾回 Ready
    }

    /// <summary>取开玩票；拿不到时回到就绪态、给出提示并返回 null。</summary>
    private async Task<string?> GetTicketOrExplainAsync()
    {
        // The session is captured up front so a change during the await can be detected by
        // reference before it is cleared.
        var acct = _acct;
        var (status, ticket) = acct == null ? (TicketStatus.SignedOut, (string?)null) : await NewAuth().GetPlayTicketAsync(acct, CancellationToken.None);
        if (status == TicketStatus.Ok) return ticket;
        Log.Info($"launch blocked: no play ticket ({status})");
        // The launch already switched to Launching, so the state is reset before explaining the
        // failure.
        ToReady();
        switch (status)
        {
            case TicketStatus.SignedOut:
                // Clears the stored session only if it is still the one that was used.
                if (acct != null && ReferenceEquals(_acct, acct)) { _acct = null; _store.Clear(); }
                _acctErr = "tkSignIn"; _acctOpen = true; RenderAccount();
                if (!_static) Sfx.Play("warn");
                break;
            case TicketStatus.Outdated: ShowNotice("noticeTitle", "updReqSub", null, null, "warn"); break;
            default: ShowError(TicketErrorKey(status)); break;
        }
        return null;
    }

    /// <summary>
    /// Maps each ticket failure to a message key; any other status gets the generic ticket failure.
    /// </summary>
    public static string TicketErrorKey(TicketStatus st) => st switch
    {
        TicketStatus.SignedOut => "tkSignIn",
        TicketStatus.Outdated => "updReqSub",
        TicketStatus.Banned => "tkBanned",
        TicketStatus.SteamRequired => "tkSteam",
        TicketStatus.NotMember => "tkMember",
        TicketStatus.Busy => "tkBusy",
        TicketStatus.Network => "tkOffline",
        _ => "tkFailed",
    };

    // ===== 账号 → 准备 → 启动 =====
    private async Task LaunchAsync()
    {
        // Launch requires Ready and a usable server; otherwise the click is ignored.
        if (_play != PlayState.Ready || !SrvOn) return;
        // An already running game is attached to and watched rather than started again.
        if (GameLauncher.IsGameRunning()) { EnterRunning(GameLauncher.FindGame()!, DateTime.Now); return; }
        Sfx.Play("click"); Sfx.Play("launch");
        // The progress animation creeps toward 30% while the ticket and preparation run.
        _play = PlayState.Launching; _pct = 0; _step = 0; _pctTarget = 30; _verifyResult = null; _pctTimer.Start();
        RenderPlay(); RenderFooter();
        var warnings = new List<string>();
        var ticket = await GetTicketOrExplainAsync();
        if (ticket == null) return;
        // Background work gets its own settings copy, so later edits on the UI thread cannot
        // change it mid-run.
        var snap = _s.Clone();
        // Prepare reports warnings through an out parameter, so the lambda returns it together
        // with the result as a tuple.
        var (r, prepWarnings) = await Task.Run(() => (GameSetup.Prepare(snap, out var w), w));
        if (r != PrepareResult.Ok)
        {
            Log.Warn($"launch blocked: {r} {string.Join(", ", prepWarnings.Take(10))}");
            ToReady(); Sfx.Play("warn");
            // Preparation failures that a setup can fix switch the play button to install or
            // update; other failures show an error.
            var need = GameReadiness.FromPrepare(r);
            if (need != SetupNeed.None)
            {
                _need = need; _needNote = "needUpdateNote"; _setupErr = null; RenderPlay();
            }
            else ShowError("errFilesBad");
            return;
        }
        // Failing to write the language file does not stop the launch; it becomes a warning shown
        // afterwards.
        if (!await Task.Run(() => LanguageSync.WriteIni(snap))) warnings.Add("errPack");
        // A short pause keeps the first step visible before moving on.
        await Task.Delay(250);
        // Targets per step are 30, 64 and 96; OnPctTick stops one below each target, e.g. at
        // target 64 the bar waits at 63.
        _step = 1; _pctTarget = 64; Sfx.Play("tick"); RenderPlay();
        if (!await GameLauncher.StartChatAsync(_s)) warnings.Add("errChat");
        _step = 2; _pctTarget = 96; Sfx.Play("tick"); RenderPlay();
        Process p;
        try
        {
            // Each retry reports attempt n of max as a note under the bar.
            p = await GameLauncher.StartGameAsync(_s, (n, max) =>
            {
                _retryNote = Loc.T("retryNotice", ("n", n), ("t", max)); Sfx.Play("warn"); RenderPlay();
            }, ticket);
        }
        catch (LaunchException ex) { ToReady(); ShowError(ex.Key); return; }
        // Target 100 and the 400 ms wait let the bar fill before the running view appears.
        _pctTarget = 100;
        await Task.Delay(400);
        EnterRunning(p, DateTime.Now);
        Sfx.Play("done");
        // The first warning becomes the main notice text and the second its extra line; any
        // further warnings are not shown.
        if (warnings.Count > 0) ShowNotice("noticeTitle", warnings[0], warnings.Count > 1 ? Loc.T(warnings[1]) : null, null, "warn");
    }

    /// <summary>
    /// Returns to Ready from launching or running: stops the progress timer, disposes the game
    /// handle and clears step, percent and retry note.
    /// </summary>
    private void ToReady()
    {
        _pctTimer.Stop();
        // The game handle is released as well, so a later force-close cannot act on an old process.
        _game?.Dispose();
        _play = PlayState.Ready; _pct = 0; _step = 0; _game = null; _retryNote = null;
        RenderPlay(); RenderFooter();
    }

    /// <summary>
    /// Switches to the running view for p, with the timer counting from start.
    /// </summary>
    private void EnterRunning(Process p, DateTime start)
    {
        _pctTimer.Stop();
        // Step 3 marks running; the progress animator is stopped above so it cannot overwrite the
        // values.
        _game = p; _runStart = start; _play = PlayState.Running; _pct = 100; _step = 3; _retryNote = null;
        RenderPlay(); RenderFooter();
    }

    /// <summary>
    /// Progress easing: each tick moves 6% of the remaining distance but at least 0.35, e.g. from 0
    /// toward gate 29 the first step is 1.74, and near the gate the 0.35 minimum closes the gap.
    /// </summary>
    private void OnPctTick()
    {
        if (_play != PlayState.Launching) { _pctTimer.Stop(); return; }
        // Below a target of 100 the bar stops one point short, so it does not look finished before
        // the next step starts.
        var gate = _pctTarget >= 100 ? 100 : _pctTarget - 1;
        if (_pct < gate) _pct = Math.Min(gate, _pct + Math.Max(.35, (gate - _pct) * .06));
        PctRun.Text = ((int)Math.Round(_pct)).ToString();
        ProgLine.Width = ProgW * Math.Clamp(_pct, 0, 100) / 100.0;
    }

    /// <summary>
    /// Only does work while the game runs.
    /// </summary>
    private void OnClock()
    {
        if (_play == PlayState.Running)
        {
            RunTime.Text = FormatTime(DateTime.Now - _runStart);
            // The increment runs on every tick while running, and the process check only on even
            // ticks, so roughly every two seconds.
            if (++_monitorTick % 2 == 0 && !GameLauncher.IsGameRunning())
            {
                Log.Info("game closed");
                ToReady();
            }
        }
    }

    /// <summary>
    /// Force close asks for confirmation first; the async action runs as async void, so its errors
    /// are caught inside it.
    /// </summary>
    private void ForceBtn_Click(object sender, RoutedEventArgs e)
    {
        ShowNotice("noticeTitle", "confirmForce", null, async () =>
        {
            try
            {
                if (await GameLauncher.ForceCloseAsync(_game)) { Sfx.Play("warn"); ToReady(); }
                else ShowError("errForce");
            }
            catch (Exception ex) { Log.Error("force close", ex); ShowError("errForce"); }
        }, "warn");
    }

    /// <summary>
    /// Hover look only for an enabled button outside static mode.
    /// </summary>
    private void PlayBtn_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!PlayBtn.IsEnabled || _static) return;
        PlayFill.Background = (Brush)FindResource("BloodHover");
        PlayEdge.Visibility = Visibility.Visible;
        // The breathing glow is stopped and held at a fixed, brighter opacity while hovered.
        PlayGlow.BeginAnimation(UIElement.OpacityProperty, null);
        PlayGlow.Opacity = 0.45;
        Brackets.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.9, TimeSpan.FromMilliseconds(300)));
        Brackets.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(-10), TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase() });
        PlayIconX.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(5, TimeSpan.FromMilliseconds(250)));
    }

    /// <summary>
    /// The breathing glow is restarted only for an enabled button, so the disabled look keeps no
    /// glow.
    /// </summary>
    private void PlayBtn_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_static) return;
        // BloodFill 只给可点的按钮
        if (PlayBtn.IsEnabled) PlayFill.Background = (Brush)FindResource("BloodFill");
        PlayEdge.Visibility = Visibility.Collapsed;
        PlayScale.ScaleX = PlayScale.ScaleY = 1;
        if (PlayBtn.IsEnabled) PlayGlow.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.18, 0.40, TimeSpan.FromSeconds(2.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // Brackets fade back out only in Ready; RenderPlay sets them for running and progress
        // states.
        if (_play == PlayState.Ready)
        {
            Brackets.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
            Brackets.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(-7), TimeSpan.FromMilliseconds(350)));
        }
        PlayIconX.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(250)));
    }

    /// <summary>
    /// Press feedback: slight shrink and a darker fill, only when enabled.
    /// </summary>
    private void PlayBtn_Down(object sender, MouseButtonEventArgs e)
    {
        if (!PlayBtn.IsEnabled) return;
        PlayScale.ScaleX = PlayScale.ScaleY = .985;
        PlayFill.Background = (Brush)FindResource("BloodDown");
    }

    /// <summary>
    /// Release restores scale and picks hover or normal fill from the current pointer position.
    /// </summary>
    private void PlayBtn_Up(object sender, MouseButtonEventArgs e)
    {
        PlayScale.ScaleX = PlayScale.ScaleY = 1;
        if (PlayBtn.IsEnabled) PlayFill.Background = (Brush)FindResource(PlayBtn.IsMouseOver ? "BloodHover" : "BloodFill");
    }

    // ===== 文件页 =====
    private async void CheckBtn_Click(object sender, RoutedEventArgs e) => await RunCheckAsync(false);

    /// <summary>
    /// File check; quiet mode skips sounds and the check's interactive flag and is used for the
    /// recheck after repair.
    /// </summary>
    private async Task RunCheckAsync(bool quiet)
    {
        if (_check is CheckState.Checking or CheckState.Repairing || _play == PlayState.Installing) return;
        if (!quiet) Sfx.Play("tick");
        _check = CheckState.Checking; _checkPct = 0; _afterRepair = false;
        // A fresh empty report is shown at once, and the check fills that same object.
        var rep = _report = new CheckReport { Items = GameFiles.EmptyItems() };
        RenderFiles();
        try
        {
            // Progress is stored always but drawn only while the files page is visible.
            var prog = new Progress<(double Pct, int N)>(p => { _checkPct = p.Pct; if (_page == "files") RenderFiles(); });
            await GameFiles.CheckAsync(_s, rep, prog, CancellationToken.None, !quiet);
            _check = rep.Problems > 0 ? CheckState.Problems : CheckState.Ok;
            _s.LastCheck = DateTime.Now;
            _s.LastCheckProblems = rep.Problems;
            if (!_static) { try { _s.Save(); } catch (Exception e) { Log.Warn($"save last check: {e.Message}"); } }
            RenderFooter();
            if (!quiet) Sfx.Play(rep.Problems > 0 ? "warn" : "done");
        }
        catch (Exception ex) { Log.Error("file check", ex); _check = CheckState.Idle; _report = null; ShowError("errCheck"); }
        RenderFiles();
    }

    /// <summary>
    /// Repair works only on a current problems report outside an install flow; RepairBlock returns
    /// a message key when repairing must not start.
    /// </summary>
    private async void RepairBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_check != CheckState.Problems || _report == null || _play == PlayState.Installing) return;
        if (GameReadiness.RepairBlock(_report, GameLauncher.IsGameRunning()) is { } blockKey) { ShowError(blockKey); return; }
        Sfx.Play("tick");
        var rep = _report;                                                 // 以检查报告为准，不二次扫描
        _check = CheckState.Repairing; _fixed = 0; _fixTotal = rep.FixCount; RenderFiles();
        int failed;
        try
        {
            var prog = new Progress<(double Pct, int Fixed, int Total)>(p => { _fixed = p.Fixed; _fixTotal = p.Total; if (_page == "files") RenderFiles(); });
            failed = await GameFiles.RepairAsync(rep, prog);
        }
        catch (Exception ex) { Log.Error("repair", ex); failed = 1; }
        // Idle is required first, because RunCheckAsync returns immediately while the state is
        // Repairing.
        _check = CheckState.Idle;
        await RunCheckAsync(true);                                         // 修补后重算
        // The recheck cleared this flag, so it is set again for the Ok result to read repaired.
        _afterRepair = true;
        // Clearing the note and error lets RefreshNeed recompute the need from disk instead of
        // keeping the old conclusion.
        if (failed == 0) { _needNote = null; _setupErr = null; }           // 修好了就别再说这些
        RefreshNeed(); RenderFiles(); RenderPlay();                        // 就绪页的主按钮文案跟着就绪态走
        if (failed > 0) ShowError("errRepair");
        else if (_report != null && _report.AnyUnrepairable) ShowError("errReinstall");
        else Sfx.Play("done");
    }

    // ===== 设置页 =====
    private void LangBtn_Click(object sender, RoutedEventArgs e)
    {
        // Changes only the draft language and previews it; the saved settings are untouched.
        Sfx.Play("tick");
        _draft.Language = (string)((Button)sender).Tag;
        _saved = false;
        Loc.Apply(_draft.Language); // 切换即预览，保存前不写盘
    }

    /// <summary>
    /// Keeps the draft address in sync with the box, trimmed.
    /// </summary>
    private void AddrBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_draft == null) return;
        _draft.ServerAddress = AddrBox.Text.Trim();
        // Repaints only when the saved tick has to go away.
        if (_saved) { _saved = false; RenderSettings(); }
    }

    /// <summary>
    /// Picks a game folder for the draft; it must contain the game and must not be, contain, or lie
    /// inside the launcher's own folder.
    /// </summary>
    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new OpenFolderDialog { Title = Loc.T("browseTitle"), Multiselect = false };
            if (Directory.Exists(_draft.GameDir)) dlg.InitialDirectory = _draft.GameDir;
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            if (!GameFiles.HasGame(dlg.FolderName)) { ShowError("errFolder"); return; }
            // 选中的不能是启动器自己的安装目录，也不能与之互相包含
            if (OwnFolder.IsOwnFolder(dlg.FolderName) || InstallLocator.IsSameOrInside(dlg.FolderName, _draft.AllelinDir)
                || InstallLocator.IsSameOrInside(_draft.AllelinDir, dlg.FolderName)) { ShowError("errFolderIsOurs"); return; }
            _draft.GameDir = dlg.FolderName;
            _saved = false;
            RenderSettings();
        }
        catch (Exception ex) { Log.Error("browse", ex); ShowError("errUnexpected"); }
    }

    /// <summary>
    /// Toggles the hard-link choice in the draft only.
    /// </summary>
    private void LinksBtn_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play("tick");
        _draft.AllowHardLinks = !_draft.AllowHardLinks;
        _saved = false;
        RenderSettings();
    }

    /// <summary>
    /// Cycles the draft display mode to the next option.
    /// </summary>
    private void DispBtn_Click(object sender, RoutedEventArgs e)
    {
        _draft.DisplayMode = DisplayMode.Next(_draft.DisplayMode);
        _saved = false;
        RenderSettings();
    }

    /// <summary>
    /// Validates, saves a merged copy, swaps it in, then runs follow-ups only for settings that
    /// actually changed.
    /// </summary>
    private async void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        // 先校验再持久化，失败不半保存
        if (!AppSettings.TryParseAddress(_draft.ServerAddress, out _, out _)) { ShowError("errAddr"); return; }
        var langChanged = _draft.Language != _s.Language;
        var gameChanged = _draft.GameDir != _s.GameDir;
        var addrChanged = _draft.ServerAddress != _s.ServerAddress;
        var linkChoiceChanged = _draft.AllowHardLinks != _s.AllowHardLinks;
        // The sound flag is taken from the live sound state, so it is kept even though the draft
        // does not edit it.
        var merged = _draft.Clone();
        merged.Sound = Sfx.Enabled;
        // Written to disk before it replaces _s; if saving fails the old settings stay in effect.
        try { merged.Save(); } catch (Exception ex) { Log.Error("save settings", ex); ShowError("errSave"); return; }
        _s = merged;
        _saved = true;
        // The language is also remembered for the installer in a registry-backed store.
        if (langChanged) InstallerLanguage.Remember(_s.Language, new InstallerLanguage.RegistryStore());
        Sfx.Play("done");
        RenderSettings();
        if (gameChanged || linkChoiceChanged)            // 游戏文件夹或链接策略变了——清掉过时结论
        {
            _report = null; _check = CheckState.Idle;
            RefreshNeed(); RenderPlay();
        }
        if (linkChoiceChanged) ShowNotice("setLinks", "setLinksHint", null, null, "info");
        if (addrChanged)
        {
            // Server state goes back to unknown so the UI shows checking until the new address
            // answers.
            _srv = ServerInfo.Unknown;
            RenderAll();
            _ = RefreshStatusAsync();
        }
        // Language files are synced only when the saved language changed and the launcher folder
        // holds the game and is the launcher's own folder.
        if (langChanged && GameFiles.HasGame(_s.AllelinDir) && OwnFolder.IsOwnFolder(_s.AllelinDir))
        {
            var snap = _s.Clone();
            var r = await Task.Run(() => LanguageSync.Apply(snap));
            // Busy or a running game means the change applies next time; only a plain failure
            // shows an error.
            if (r == SyncResult.Busy || GameLauncher.IsGameRunning()) ShowNotice("noticeTitle", "langNext", null, null, "info");
            else if (r == SyncResult.Failed) ShowError("errPack");
        }
    }

    /// <summary>
    /// About notice with the fonts and license lines as the extra text.
    /// </summary>
    private void AboutBtn_Click(object sender, RoutedEventArgs e)
        => ShowNotice("aboutTitle", "aboutBody", Loc.T("aboutFonts") + "\n" + Loc.T("aboutLicense"), null, "info");

    // ===== 页面切换 =====
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The tab's CommandParameter names the target page; the account panel closes even when the
        // same tab is clicked again.
        var to = (string)((Button)sender).CommandParameter;
        // 切页时收起账号面板
        if (_acctOpen) CloseAccount();
        if (to == _page) return;
        Sfx.Play("tick");
        if (_page == "settings" && Loc.Current != _s.Language) Loc.Apply(_s.Language); // 放弃未保存的语言预览
        _page = to;
        _newsOpen = -1;
        _saved = false;
        // Entering settings starts a fresh draft from the saved settings and refreshes the address
        // box.
        if (to == "settings") { _draft = _s.Clone(); AddrBox.Text = _draft.ServerAddress; }
        RenderAll();
        if (to != "home" && !_static)
        {
            // The sheet slides in 60 px from the right while fading in.
            SheetX.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(60, 0, TimeSpan.FromMilliseconds(550)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            Sheet.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(550)));
        }
    }

    /// <summary>
    /// Closes the news overlay.
    /// </summary>
    private void DetailBack_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play("tick");
        _newsOpen = -1;
        RenderDetail();
    }

    // ===== 窗口按钮 =====
    private void MinBtn_Click(object sender, RoutedEventArgs e) => RequestMinimize?.Invoke();
    /// <summary>
    /// Closing and minimizing are left to the host through these events.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => RequestClose?.Invoke();
    /// <summary>
    /// Only single clicks start a drag; a double click does not.
    /// </summary>
    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) RequestDrag?.Invoke();
    }

    /// <summary>
    /// Raised by the minimize button for the host to handle.
    /// </summary>
    public event Action? RequestMinimize;
    public event Action? RequestDrag;

    // ===== 鼠标视差 =====
    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        // Normalizes the pointer to -1..1 over a 1280×720 area, e.g. x = 960 gives 0.5, moving art
        // −6 px and the front fog −15 px, so the nearer layer moves more.
        if (_static) return;
        var p = e.GetPosition(Root);
        var mx = p.X / 1280.0 * 2 - 1;
        var my = p.Y / 720.0 * 2 - 1;
        var d = TimeSpan.FromSeconds(.9);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        ArtPar.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(mx * -12, d) { EasingFunction = ease });
        ArtPar.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(my * -8, d) { EasingFunction = ease });
        Fog1Par.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(mx * -30, d) { EasingFunction = ease });
    }

    private void Root_MouseLeave(object sender, MouseEventArgs e)
    {
    }

    /// <summary>
    /// Opens https URIs, and http only for a loopback host, in the default browser; returns false
    /// for anything else or when the shell cannot start it.
    /// </summary>
    private static bool OpenUrl(Uri u)
    {
        // 只放行 HTTPS（本地回环多放一条 HTTP）
        if (u == null || (u.Scheme != Uri.UriSchemeHttps && (u.Scheme != Uri.UriSchemeHttp || !u.IsLoopback))) return false;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); return true; }
        catch (Exception ex) { Log.Warn($"open browser: {ex.GetType().Name}"); return false; }
    }

    /// <summary>顶栏 Discord 按钮：打开设置里的邀请链接。</summary>
    private void DiscordBtn_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play("tick");
        if (!OpenUrl(new Uri(_s.SafeDiscordInvite()))) ShowError("errBrowser");
    }

    /// <summary>
    /// Persistent store for the signed-in session: loaded at construction, saved on sign-in and
    /// refresh, cleared on sign-out or revocation.
    /// </summary>
    private readonly AccountStore _store = new(null);

    /// <summary>顶栏账号按钮：开/关账号面板。</summary>
    private void AccountBtn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the panel; reopening fades it in over 180 ms.
        Sfx.Play("tick");
        if (_acctOpen) { CloseAccount(); return; }
        _acctOpen = true;
        // 重新打开时清掉旧提示（登录进行中除外）
        if (_login == null) _acctErr = null;
        RenderAccount();
        if (!_static) AccountPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>
    /// Hides the panel; the sign-in state is not touched.
    /// </summary>
    private void CloseAccount() { _acctOpen = false; RenderAccount(); }

    /// <summary>面板外点一下收掉。</summary>
    private void AccountLayer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes; clicks inside the panel report a different
        // source.
        if (ReferenceEquals(e.OriginalSource, AccountLayer)) CloseAccount();
    }

    /// <summary>
    /// Marks clicks inside the panel as handled so they stop bubbling.
    /// </summary>
    private void AccountPanel_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// A new client is made per call, pointed at the configured web base.
    /// </summary>
    private LauncherAuth NewAuth() => new(_s.SafeWebBase(), null, null, null);

    /// <summary>
    /// Browser sign-in: start an attempt, show its user code, open the authorize page, then wait
    /// for approval or cancellation.
    /// </summary>
    private async void SignInBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_login != null || _loginCts != null) return; // 双击保险
        Sfx.Play("click");
        _acctErr = null;
        _loginCts = new CancellationTokenSource();
        var ct = _loginCts.Token;
        var auth = NewAuth();
        SignInBtn.IsEnabled = false;
        try
        {
            LoginAttempt attempt;
            try { attempt = await auth.StartAsync(ct); }
            catch (AuthException ex) { _acctErr = AuthErrorKey(ex.Result); Sfx.Play("warn"); return; }
            _login = attempt;
            RenderAccount();
            // A browser that will not open only records a message; waiting goes on, and the reopen
            // button can retry.
            if (!OpenUrl(attempt.AuthorizeUrl)) _acctErr = "errBrowser";
            RenderAccount();
            var (r, session) = await auth.WaitAsync(attempt, ct);
            _login = null;
            if (r == AuthResult.Ok)
            {
                _acct = session;
                // If saving fails, the session still works until the launcher closes.
                try { _store.Save(session!); }
                catch (Exception ex) { Log.Warn($"account: could not save sign-in ({ex.GetType().Name}), kept for this session only"); }
                Sfx.Play("done");
            }
            else if (r != AuthResult.Cancelled)
            {
                _acctErr = AuthErrorKey(r);
                Sfx.Play("warn");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("sign-in", ex); _acctErr = "acctErrFailed"; }
        finally
        {
            // Always clears the attempt and token source, so a new sign-in can start.
            _login = null;
            _loginCts?.Dispose(); _loginCts = null;
            SignInBtn.IsEnabled = true;
            RenderAccount();
        }
    }

    /// <summary>
    /// Maps a sign-in failure to a message key; unlisted results use the generic failure.
    /// </summary>
    private static string AuthErrorKey(AuthResult r) => r switch
    {
        AuthResult.Denied => "acctErrDenied",
        AuthResult.Expired => "acctErrExpired",
        AuthResult.Network => "acctErrNetwork",
        _ => "acctErrFailed",
    };

    /// <summary>浏览器被关掉而流程还开着——用户点这个重开授权页。</summary>
    private void ReopenBtn_Click(object sender, RoutedEventArgs e)
    {
        // Reopens the authorize page only while an attempt is pending.
        if (_login != null && !OpenUrl(_login.AuthorizeUrl)) { _acctErr = "errBrowser"; RenderAccount(); }
    }

    /// <summary>取消等待中的登录。</summary>
    private void SignInCancel_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play("tick");
        // Cancelling through a disposed token source throws ObjectDisposedException; that case is
        // ignored.
        try { _loginCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The local session is cleared first; the server logout then runs fire-and-forget outside
    /// static mode.
    /// </summary>
    private void SignOutBtn_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play("tick");
        var who = _acct;
        _acct = null;
        _acctErr = null;
        _store.Clear();
        RenderAccount();
        if (who != null && !_static)
            _ = NewAuth().LogoutAsync(who, CancellationToken.None);
    }

    /// <summary>资料按钮，暂无功能。</summary>
    private void ProfileBtn_Click(object sender, RoutedEventArgs e) { }

    /// <summary>启动时向服务端复核已存的登录：被吊销就清掉，仍有效就重存一次。</summary>
    private async Task VerifyAccountAsync()
    {
        // Rechecks the stored session: revoked clears it, valid saves it again, and any other
        // answer leaves it as is.
        var acct = _acct;
        if (acct == null || _static) return;
        var kind = await NewAuth().CheckAsync(acct, CancellationToken.None);
        // If the session changed or was signed out during the request, the answer no longer
        // applies.
        if (!ReferenceEquals(_acct, acct)) return;       // 问询期间换过会话/退出了
        if (kind == SessionCheck.Revoked) { Log.Info("account: sign-in no longer valid, signed out"); _acct = null; _store.Clear(); }
        else if (kind == SessionCheck.Valid) { try { _store.Save(acct); } catch (Exception e) { Log.Warn($"account: save refresh {e.GetType().Name}"); } }
        RenderAccount();
    }

    /// <summary>
    /// Top-bar avatar and panel from session state; a demo avatar wins, otherwise a downloaded
    /// avatar, and the initial shows when signed in with no image.
    /// </summary>
    private void RenderAccount()
    {
        var signed = _acct != null;
        var avatarUrl = _acct?.AvatarUrl(64);
        var src = _demoAvatar ?? (signed && avatarUrl != null && !_static ? Avatar(avatarUrl) : null);

        // ---- 顶栏按钮 ----
        AvatarIcon.Visibility = signed ? Visibility.Collapsed : Visibility.Visible;
        AvatarInitial.Visibility = signed && src == null ? Visibility.Visible : Visibility.Collapsed;
        AvatarInitial.Text = _acct?.Initial ?? "";
        AvatarPlate.Fill = signed ? (Brush)FindResource("BloodFill") : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
        AvatarPlate.Stroke = signed ? null : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        AvatarImg.Visibility = src != null && signed ? Visibility.Visible : Visibility.Collapsed;
        AvatarImg.Fill = src is ImageSource img ? new ImageBrush(img) { Stretch = Stretch.UniformToFill } : null;
        AvatarRing.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        AccountName.Text = signed ? _acct!.Username : Loc.T(_login != null ? "acctSigningIn" : "acctSignInShort");
        AccountName.Foreground = (Brush)FindResource(signed ? "Ink" : "Muted");
        AccountBtn.Tag = _acctOpen ? "open" : null;
        AccountBtn.ToolTip = signed ? _acct!.Username : Loc.T("acctSignIn");
        AutomationProperties.SetName(AccountBtn, signed ? _acct!.Username : Loc.T("acctSignIn"));

        // ---- 账号面板 ----
        AccountLayer.Visibility = _acctOpen ? Visibility.Visible : Visibility.Collapsed;
        AcctOut.Visibility = !signed && _login == null ? Visibility.Visible : Visibility.Collapsed;
        AcctWait.Visibility = !signed && _login != null ? Visibility.Visible : Visibility.Collapsed;
        AcctIn.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        AcctCode.Text = _login?.UserCode ?? "";
        AcctUser.Text = _acct?.Username ?? "";
        BigAvatarInitial.Text = _acct?.Initial ?? "";
        // The panel uses the 128 px avatar, cached separately from the 64 px top-bar one.
        var bigSrc = _demoAvatar ?? (signed && _acct!.AvatarUrl(128) != null && !_static ? Avatar(_acct!.AvatarUrl(128)!) : null);
        BigAvatarImg.Visibility = bigSrc != null ? Visibility.Visible : Visibility.Collapsed;
        BigAvatarImg.Fill = bigSrc != null ? new ImageBrush(bigSrc) { Stretch = Stretch.UniformToFill } : null;
        BigAvatarInitial.Visibility = bigSrc == null ? Visibility.Visible : Visibility.Collapsed;
        ProfileBtn.Visibility = signed && ProfilePanelEnabled ? Visibility.Visible : Visibility.Collapsed;
        AcctErr.Visibility = _acctErr != null ? Visibility.Visible : Visibility.Collapsed;
        AcctErrText.Text = _acctErr != null ? Loc.T(_acctErr) : "";
    }

    /// <summary>下载并缓存头像；下载失败的记成空图，之后回退到首字母。</summary>
    private ImageSource? Avatar(string url)
    {
        // The failed marker was never initialised and has no source; its PixelWidth would throw.
        if (_avatarCache.TryGetValue(url, out var cached))
            return cached.UriSource != null && (cached.IsDownloading || cached.PixelWidth > 0) ? cached : null;
        // First request for this URL: decoding stops at 128 px wide, and OnLoad caching reads the
        // image fully into memory.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(url);
            bmp.CacheOption = BitmapCacheOption.OnLoad;          // 不锁源文件
            bmp.DecodePixelWidth = 128;     // 头像最大只用到 128
            bmp.EndInit();

            // On failure the entry becomes an empty marker bitmap, which the cache check above
            // turns into null, so the initial stays.
            bmp.DownloadFailed += (s, e) =>
            {
                Log.Warn("avatar download failed");
                _avatarCache[url] = new BitmapImage();
                RenderAccount();
            };
            // Repaints when the download finishes so the image replaces the initial.
            bmp.DownloadCompleted += (s, e) => RenderAccount();  // 异步下载
            // Cached before the download finishes, so repeated renders reuse the same pending
            // bitmap.
            _avatarCache[url] = bmp;
            return bmp;
        }
        catch (Exception ex) { Log.Warn($"avatar: {ex.GetType().Name}"); return null; }
    }

    /// <summary>
    /// One template shared by all language buttons, built on first use.
    /// </summary>
    private static ControlTemplate? _langTpl;   // 一次性构建
    /// <summary>
    /// A transparent-background border with template-bound border and padding around the content,
    /// so the whole row is clickable with no default button chrome.
    /// </summary>
    private static ControlTemplate LangTemplate()
    {
        if (_langTpl != null) return _langTpl;
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        bd.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return _langTpl = new ControlTemplate(typeof(Button)) { VisualTree = bd };
    }

    /// <summary>
    /// On failure the news list is empty, and the error is queued at Background priority so it
    /// shows after pending layout and rendering.
    /// </summary>
    private void LoadNews()
    {
        try { _news = News.Load(); }
        catch (Exception e)
        {
            // 读不到新闻：卡片区留空，稍后提示
            Log.Error("news", e);
            _news = new();
            Dispatcher.BeginInvoke(new Action(() => ShowError("errNews")), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}

/// <summary>
/// Play-button states; only Ready accepts a new launch or setup.
/// </summary>
public enum PlayState { Ready, Launching, Installing, Running }

/// <summary>
/// Files-page states; Problems is the only state from which repair can start.
/// </summary>
public enum CheckState { Idle, Checking, Problems, Repairing, Ok }
