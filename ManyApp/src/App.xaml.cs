/*
 * Runs the desktop app as one instance per session. A second launch signals the first through a
 * named event, which brings its window forward, and then the second launch exits. On startup the
 * app loads settings and licensing. StartEngine then builds a MainEngine or a SecondaryEngine
 * according to the role, plus a FolderSync over that engine's peer store unless Locked is true.
 * Role switches, license changes and the one-minute license timer all rebuild through StartEngine.
 * The tray menu and the window share the static state, and EngineChanged tells listeners to
 * re-bind after each rebuild or sharing toggle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Many.Core;

namespace Many.App;

public partial class App : System.Windows.Application
{
    public static Settings Settings = null!;
    public static MainEngine? MainPc;
    public static SecondaryEngine? Secondary;
    public static FolderSync? Sync;
    public static Licensing License = null!;
    /// <summary>
    /// Assigned to MainPc.CanControl in StartEngine, so every check asks License.MayControl with
    /// the current Settings at call time.
    /// </summary>
    public static bool CanControlPc(string id) => License.MayControl(Settings, id);
    /// <summary>
    /// True only for the MainPc role with an ended trial. StartEngine reads it to decide whether
    /// folder sync is created at all.
    /// </summary>
    public static bool Locked => Settings.Role == Role.MainPc && License.State == LicenseState.TrialEnded;
    /// <summary>
    /// The license state last acted on, so the timer rebuilds the engines only when the state
    /// really changes.
    /// </summary>
    private static LicenseState _lastState;
    private static System.Windows.Threading.DispatcherTimer? _licTimer;
    public static event Action? EngineChanged;   // the window re-binds when the role switches

    /// <summary>
    /// Held for the process lifetime. The out flag from its creation tells whether this process
    /// made the mutex first.
    /// </summary>
    private static Mutex? _single;
    private NotifyIcon? _tray;
    private MainWindow? _win;

    protected override void OnStartup(StartupEventArgs e)
    {
        Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        _single = new Mutex(true, @"Local\ManyDesktop.Single", out var first);
        if (!first)
        {
            // The first instance may not have made the event yet; then there is nothing to signal.
            if (EventWaitHandle.TryOpenExisting(@"Local\ManyDesktop.Show", out var ev))   // "start" → just surface
                using (ev) ev.Set();
            // Return right after Shutdown so a second instance sets up nothing below.
            Shutdown();
            return;
        }
        // AutoReset, so each Set from another launch wakes the waiting loop exactly once.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ManyDesktop.Show");
        // Blocks on the event forever. IsBackground keeps it from holding the process open, and
        // Dispatcher.Invoke moves ShowWindow onto the UI thread, where WPF windows must be
        // touched.
        new Thread(() =>
        {
            while (true)
            {
                show.WaitOne();
                Dispatcher.Invoke(ShowWindow);
            }
        })
        { IsBackground = true }.Start();
        // UI exceptions are logged and marked handled so the app keeps running. The AppDomain
        // handler below can only log.
        DispatcherUnhandledException += (_, a) => { Log.Error("ui: " + a.Exception); a.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error("fatal: " + a.ExceptionObject);

        Native.timeBeginPeriod(1);   // 1ms wakeups so timers and the input path stay tight
        // Settings must load first: Licensing needs Settings.Dir, and both CanControlPc and Locked
        // read Settings.
        Settings = Settings.Load();
        License = new Licensing(Settings.Dir);
        _lastState = License.State;
        // Changed is marshalled onto the dispatcher. Updating _lastState before rebuilding stops
        // the next timer tick from rebuilding again for the same change.
        License.Changed += () => Current.Dispatcher.BeginInvoke(() => { _lastState = License.State; StartEngine(); });
        // Re-evaluate the trial even when nothing else is happening.
        _licTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each tick first compares the touched state and rebuilds on any change, then awaits
        // revalidation.
        _licTimer.Tick += async (_, _) =>
        {
            License.Touch();
            if (License.State != _lastState) { _lastState = License.State; StartEngine(); }
            await License.RevalidateIfDue();
        };
        _licTimer.Start();
        // Started without awaiting so startup is not held up.
        _ = License.RevalidateIfDue();
        // Only a positive speed is applied. LocalPointer.Restore runs on session end and in Quit.
        if (Settings.LocalPointerSpeed > 0) LocalPointer.Apply(Settings.LocalPointerSpeed);
        SessionEnding += (_, _) => LocalPointer.Restore();
        // The engine waits until onboarding has been completed once.
        var firstRun = !File.Exists(Path.Combine(Settings.Dir, ".onboarded"));
        // On first run no engine is started here. The marker that FinishOnboarding writes lets
        // later launches start the engine at once.
        if (!firstRun) StartEngine();
        SetupTray();
        // Started at login with a remembered setup → stay out of the way in the tray.
        if (!e.Args.Contains("--background") || firstRun) ShowWindow();
    }

    /// <summary>
    /// Tears down and rebuilds everything, so it is safe to call repeatedly. Sync goes first
    /// because it was built over the old engine's peer store.
    /// </summary>
    public static void StartEngine()
    {
        Sync?.Dispose(); Sync = null;
        MainPc?.Dispose(); MainPc = null;
        Secondary?.Dispose(); Secondary = null;
        PeerManager store;
        if (Settings.Role == Role.MainPc)
        {
            MainPc = new MainEngine(Settings);
            store = MainPc.Peers;
        }
        else
        {
            Secondary = new SecondaryEngine(Settings);
            store = Secondary.Peers;
        }
        // Only the main engine takes the license check. The secondary has no such hook.
        if (MainPc != null) MainPc.CanControl = CanControlPc;
        // When locked, Sync stays null and Sync?.Start below does nothing.
        if (!Locked) Sync = new FolderSync(Settings, store);
        // Engines start only after CanControl is wired, so the first control decision already
        // consults the license.
        MainPc?.Start();
        Secondary?.Start();
        Sync?.Start();
        if (Locked) Log.Info("trial ended: mouse & keyboard sharing and shared folders are paused until a license is added");
        // Keep the login autostart in step with the setting.
        AutoStart.Apply(Settings.StartWithWindows);
        EngineChanged?.Invoke();
    }

    /// <summary>
    /// Saved before rebuilding, so the new engine is built for the new role and the role persists
    /// across launches.
    /// </summary>
    public static void SetRole(Role r)
    {
        Settings.Role = r;
        Settings.Save();
        StartEngine();
    }

    public static void SetInputSharing(bool on)
    {
        // An unchanged value returns early, so listeners are not re-bound for nothing.
        if (Settings.InputSharing == on) return;
        // Flip the live engine; with no engine running, only the setting changes.
        if (MainPc != null) MainPc.SetInputSharing(on);
        else if (Secondary != null) Secondary.SetInputSharing(on);
        else { Settings.InputSharing = on; Settings.Save(); }
        EngineChanged?.Invoke();
    }

    public static void FinishOnboarding()
    {
        // Only the file's existence is checked at startup. The round-trip timestamp is just its
        // content.
        File.WriteAllText(Path.Combine(Settings.Dir, ".onboarded"), DateTime.Now.ToString("o"));
    }

    private void ShowWindow()
    {
        // Created once and reused, so tray clicks and second launches bring back the same window.
        _win ??= new MainWindow();
        _win.Show();
        // Show alone leaves a minimized window minimized. It is restored first, then activated.
        if (_win.WindowState == WindowState.Minimized) _win.WindowState = WindowState.Normal;
        _win.Activate();
    }

    private void SetupTray()
    {
        var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        // Falls back to the system application icon when the asset file is missing.
        _tray = new NotifyIcon
        {
            Text = "Many Desktops",
            Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Application,
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add("Open Many Desktops", null, (_, _) => ShowWindow());
        // Both pointer items go through MainPc?, so they do nothing in the secondary role.
        _tray.ContextMenuStrip.Items.Add("Bring pointer back here   Ctrl+Alt+Home", null, (_, _) => MainPc?.ComeBack());
        _tray.ContextMenuStrip.Items.Add("Lock pointer to screen   Scroll Lock", null, (_, _) => MainPc?.ToggleLock());
        // A double ampersand shows one literal ampersand in WinForms menu text.
        var share = new ToolStripMenuItem("Share mouse && keyboard") { CheckOnClick = true };
        // CheckOnClick flips Checked before Click fires, so the handler passes the new value.
        share.Click += (_, _) => SetInputSharing(share.Checked);
        // Refreshed from Settings each time the menu opens, so changes made in the window show up
        // here too.
        _tray.ContextMenuStrip.Opening += (_, _) => share.Checked = Settings.InputSharing;
        _tray.ContextMenuStrip.Items.Add(share);
        _tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => Quit());
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    public void Quit()
    {
        // Dispose errors are swallowed so the pointer restore and tray cleanup below still run.
        try { Sync?.Dispose(); MainPc?.Dispose(); Secondary?.Dispose(); } catch { }
        LocalPointer.Restore();
        // Hiding first takes the icon out of the notification area before it is disposed.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        Shutdown();
    }
}
