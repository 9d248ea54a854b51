/*
 * Runs the WPF application's lifetime. OnStartup either runs an elevated helper command and exits,
 * or claims the single-instance mutex, loads settings, creates the shared services, main window
 * and tray icon, and then starts the auto-updater. Quitting goes through QuitCore, which sets
 * _quitting before closing the main window so that OnMainWindowClosing stops turning closes into
 * hide-to-tray. The updater's apply callback runs on the dispatcher and proceeds only when no
 * window is visible and both a maintenance lease and the exclusive installation lock can be taken.
 * Optional telemetry records at most one input event per minute.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using Talvidor.Lifecycle;
using Talvidor.App.Analytics;
using Talvidor.App.Controls;
using Talvidor.App.Focus;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;
using Talvidor.App.Shell;
using Talvidor.App.Updates;
using Talvidor.App.Actions;

namespace Talvidor.App;

public partial class App : Application
{
    /// <summary>
    /// Null when PocTelemetry.TryCreate returns null; every telemetry call below is then skipped.
    /// </summary>
    private PocTelemetry? _pocTelemetry;
    /// <summary>
    /// Time of the last tracked interaction; it starts at DateTimeOffset's default value, so the
    /// first click or key press is always tracked.
    /// </summary>
    private DateTimeOffset _lastPocInteraction;

    /// <summary>
    /// Does nothing when telemetry is unavailable or services were not created, so OnPocInput is
    /// not subscribed in that case.
    /// </summary>
    private void InitializePocAnalytics()
    {
        _pocTelemetry = PocTelemetry.TryCreate();
        if (_pocTelemetry is null || Services is null) return;
        Services.HardwareChanged += async (_, _) =>
        {
            // Hardware is read again each time the services report a change; any failure is
            // discarded so it cannot escape this async void handler.
            try
            {
                if (Services.Hardware is { } hardware)
                    _pocTelemetry.SetHardware(await PocHardware.ReadAsync(hardware));
            }
            catch (Exception)
            {
            }
        };
        System.Windows.Input.InputManager.Current.PreProcessInput += OnPocInput;
    }

    private void OnPocInput(object sender, System.Windows.Input.PreProcessInputEventArgs e)
    {
        // Only mouse-button and key events count as activity; mouse moves and other input are
        // ignored.
        if (e.StagingItem.Input is not (System.Windows.Input.MouseButtonEventArgs or System.Windows.Input.KeyEventArgs)) return;
        // Throttles tracking to one event per minute: input at 0s is tracked, input at 30s is
        // ignored, and input at 65s is tracked again.
        if (DateTimeOffset.UtcNow - _lastPocInteraction < TimeSpan.FromMinutes(1)) return;
        _lastPocInteraction = DateTimeOffset.UtcNow;
        _pocTelemetry?.Track("meaningful_activity");
    }

    private void StopPocAnalytics()
    {
        if (_pocTelemetry is null) return;
        // Unsubscribes before disposing so no later input event reaches the disposed telemetry
        // object.
        System.Windows.Input.InputManager.Current.PreProcessInput -= OnPocInput;
        _pocTelemetry.Dispose();
    }

    private AutoUpdater? _updater;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Maintenance lease moved here when an update hand-off, or the quit it forces, begins; it is
    /// kept for the rest of the process rather than disposed.
    /// </summary>
    private IDisposable? _updateLease;
    /// <summary>
    /// True for a maintenance launch of an installed build whose lifecycle registration is
    /// disabled; such an instance quits after its first update check unless the main window is
    /// shown.
    /// </summary>
    private bool _maintenanceOnly;
    /// <summary>
    /// True whenever the maintenance argument was passed; it makes the initial update check
    /// user-initiated.
    /// </summary>
    private bool _scheduledUpdate;
    internal string UpdateStatus => _updater?.Status ?? "Automatic updates are available in installed builds.";

    private void StartUpdater()
    {
        // Updates apply only to installed builds; elsewhere UpdateStatus reports the fallback
        // text.
        if (!LifecycleHooks.IsInstalled) return;
        try
        {
            // Completes the per-user lifecycle registration if an earlier install left it
            // incomplete.
            if (!UserLifecycleRegistration.IsRegistrationComplete(VelopackLocator.Current.RootAppDir))
                LifecycleHooks.Register(firstInstall: true);
            _updater = new AutoUpdater(UpdateConfiguration.Load(AppContext.BaseDirectory),
                TryApplyUpdateAsync);
            // Updater state changes are re-raised as SettingsChanged on the UI thread.
            _updater.Changed += (_, _) => Dispatcher.InvokeAsync(() => SettingsChanged?.Invoke(this, EventArgs.Empty));
            // When another launch asks for an update check, this instance runs a user-initiated
            // check.
            _singleInstance?.ListenForUpdates(() => Dispatcher.InvokeAsync(() => _updater.CheckAsync(userInitiated: true)));
            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            // The per-minute checks are not user-initiated; the task is discarded, so a tick never
            // waits for a check to finish.
            _updateTimer.Tick += (_, _) => _ = _updater.CheckAsync();
            _updateTimer.Start();
            _ = InitialUpdateCheckAsync();
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception);
            // A maintenance-only instance exits when the updater cannot start, instead of staying
            // in the background.
            if (_maintenanceOnly) Quit();
        }
    }

    private async System.Threading.Tasks.Task InitialUpdateCheckAsync()
    {
        await _updater!.CheckAsync(userInitiated: _scheduledUpdate);
        // After the first check, a maintenance-only instance exits unless it is already quitting
        // or the main window is showing. ShowMainWindow clears _maintenanceOnly, so once the
        // window has been shown the instance stays.
        if (_maintenanceOnly && !_quitting && _mainWindow?.IsVisible != true) Quit();
    }

    /// <summary>
    /// Callback the updater uses to apply a downloaded asset. It is marshalled to the UI thread and
    /// resolves to true only when the hand-off to Velopack has started and this instance is
    /// quitting.
    /// </summary>
    private System.Threading.Tasks.Task<bool> TryApplyUpdateAsync(UpdateManager manager, VelopackAsset asset) =>
        Dispatcher.InvokeAsync(() =>
        {
            // Declines while quitting, before services exist, or while the main window is open.
            if (_quitting || Services is null || _mainWindow?.IsVisible == true) return false;
            // A null lease declines the update. Once a lease is obtained, every path below either
            // disposes it or moves it into _updateLease.
            var lease = Services.Optimizer.TryAcquireMaintenanceLease();
            if (lease is null) return false;
            try
            {
                // Without an installation lock there is nothing to upgrade to exclusive, so the
                // lease is released and the update declined.
                if (Program.InstallationLock is null)
                {
                    lease.Dispose();
                    return false;
                }
                // If exclusive access fails and hasWindows is reported, this instance quits while
                // keeping the lease; otherwise it releases the lease. In both cases the update is
                // declined.
                if (!Program.InstallationLock.TryAcquireExclusive(out bool hasWindows))
                {
                    if (hasWindows)
                    {
                        _updateLease = lease;
                        QuitCore();
                    }
                    else
                    {
                        lease.Dispose();
                    }
                    return false;
                }
                // The application remains open if Velopack's pre-restart preparation fails before
                // it starts the updater.  Keep the lifecycle watchdog paused until that process
                // explicitly starts or surfaces a newly installed instance after a successful
                // handoff; otherwise a save-rejected update could be overwritten by a timer launch.
                UserLifecycleRegistration.PauseWatchdog(TimeSpan.FromMinutes(5));
                // Velopack waits for this process to exit and applies the update silently. It then
                // restarts with the watchdog argument, except for a maintenance-only instance.
                manager.WaitExitThenApplyUpdates(asset, silent: true, restart: !_maintenanceOnly, restartArgs: [LifecycleTaskPolicy.WatchdogArgument]);
                _updateLease = lease;
                QuitCore();
                return true;
            }
            catch
            {
                // On any failure the lease is still kept and the watchdog pause cleared, and the
                // app quits before the exception is rethrown to the updater. Cleanup errors are
                // only logged, so they do not replace the original exception.
                _updateLease = lease;
                try { UserLifecycleRegistration.ClearWatchdogPause(); }
                catch (Exception cleanupException) { CrashLog.Write(cleanupException); }
                finally { QuitCore(); }
                throw;
            }
        }).Task;

    private void StopUpdater()
    {
        // Stops the timer before disposing the updater so no tick calls into a disposed updater.
        _updateTimer?.Stop();
        _updater?.Dispose();
        // The update lease is not disposed here; KeepAlive keeps the object reachable at least
        // until this point.
        GC.KeepAlive(_updateLease);
    }

    private SingleInstance? _singleInstance;
    private TrayIcon? _trayIcon;
    private TrayPanel? _trayPanel;
    private MainWindow? _mainWindow;
    private bool _quitting;

    internal static App Current => (App)Application.Current;
    internal AppServices? Services { get; private set; }
    internal SettingsStore SettingsStore { get; } = new(AppPaths.SettingsFile);
    internal AppSettings Settings { get; private set; } = new();
    internal MainWindow? Window => _mainWindow;
    internal event EventHandler? SettingsChanged;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both handlers only log; they do not mark exceptions handled, so WPF's default behavior
        // still applies.
        DispatcherUnhandledException += (_, args) =>
        {
            CrashLog.Write(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            CrashLog.Write(args.ExceptionObject as Exception);
        };

        // Handle this before any window exists: the helper launches elevated but
        // must not open the user interface.
        if (DnsSetting.TryRunHelper(e.Args, out int helperResult))
        {
            Shutdown(helperResult);
            return;
        }
        // Each helper checks the arguments in turn. The first one that recognises them runs, and
        // its result becomes the exit code.
        if (NvidiaDrsSetting.TryRunHelper(e.Args, out int nvidiaResult))
        {
            Shutdown(nvidiaResult);
            return;
        }
        if (NetworkAdvancedPropertySetting.TryRunHelper(e.Args, out int networkResult))
        {
            Shutdown(networkResult);
            return;
        }
        if (WifiPowerSetting.TryRunHelper(e.Args, out int wifiResult))
        {
            Shutdown(wifiResult);
            return;
        }

        // Watchdog and maintenance launches use TryAcquireQuietly, and ordinary launches use
        // TryAcquire.
        _singleInstance = e.Args.Contains(LifecycleTaskPolicy.WatchdogArgument) || e.Args.Contains(Program.MaintenanceArgument)
            ? SingleInstance.TryAcquireQuietly()
            : SingleInstance.TryAcquire();
        if (_singleInstance is null)
        {
            // Another instance owns the single-instance mutex and is signalled above.
            Shutdown();
            return;
        }

        // load.Problem is passed to the main window, which shows it as a notice.
        var load = SettingsStore.Load();
        Settings = load.Settings;
        _scheduledUpdate = e.Args.Contains(Program.MaintenanceArgument);
        // For example, a maintenance launch of an installed build with lifecycle registration
        // disabled sets both _scheduledUpdate and _maintenanceOnly. With registration enabled,
        // only _scheduledUpdate is set.
        _maintenanceOnly = e.Args.Contains(Program.MaintenanceArgument) && LifecycleHooks.IsInstalled && !UserLifecycleRegistration.IsEnabled();
        var motion = !Settings.ReduceMotion;
        PowerRing.AnimationsEnabled = motion;
        StatusBadge.AnimationsEnabled = motion;
        // LastOptimizedAt reads the Settings property on each call, so it reflects later
        // replacements made by UpdateSettings.
        Services = new AppServices(Dispatcher)
        {
            // Receipts are loaded with every other AppServices startup read on the
            // worker thread.  Keeping file access here would synchronously load and
            // serialize history in a path with similar WPF style coverage.
            LastOptimizedAt = () => Settings.LastOptimizedAt
        };
        // Telemetry needs Services to exist, so it starts after the services object is created.
        InitializePocAnalytics();
        Services.Connection.ProblemChanged += OnConnectionProblemChanged;
        // Not awaited, so the window and tray appear while services start; failures are logged
        // inside.
        _ = StartServicesAsync();

        _mainWindow = new MainWindow(this, load.Problem);
        _mainWindow.Closing += OnMainWindowClosing;
        // The tray icon receives the panel toggle, show-window and quit actions; clicking a
        // balloon opens the Connection section.
        _trayIcon = new TrayIcon(ToggleTrayPanel, ShowMainWindow, Quit);
        _trayIcon.BalloonClicked += (_, _) =>
        {
            ShowMainWindow();
            _mainWindow?.Navigate(Section.Connection);
        };
        // Requests from other launches are marshalled to the UI thread: the first callback shows
        // the window and the second quits.
        _singleInstance.Listen(
            () => Dispatcher.InvokeAsync(ShowMainWindow),
            () => Dispatcher.InvokeAsync(Quit));

        if (LaunchBehavior.ShouldStartInTray(e.Args, Settings))
        {
            // Keep the native window handle alive without painting WPF pixels.
            // Hide(), Show() and Close() all require a handle created on this
            // dispatcher thread; deferring creation until the tray is opened can
            // fail when WPF elements are accessed off-thread.
            new WindowInteropHelper(_mainWindow).EnsureHandle();
        }
        else
        {
            ShowMainWindow();
        }
        // Runs last because the updater relies on _singleInstance for check requests and its apply
        // callback inspects _mainWindow.
        StartUpdater();
    }

    internal void ShowMainWindow()
    {
        if (_mainWindow is null || _quitting) return;
        _trayPanel?.Hide();
        // Showing the window turns a maintenance-only instance into a normal one, so the quit
        // after the first update check no longer applies.
        _maintenanceOnly = false;
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    internal void ShowSection(Section section)
    {
        ShowMainWindow();
        _mainWindow?.Navigate(section);
    }

    internal void StartScanFromAnywhere()
    {
        ShowMainWindow();
        _mainWindow?.StartScan();
    }

    internal void Quit()
    {
        // While the optimizer is running, quitting is refused and the window is brought forward
        // instead. This check comes before the _quitting test, so it applies to repeated requests
        // too.
        if (Services?.Optimizer.IsRunning ?? false)
        {
            ShowMainWindow();
            return;
        }

        if (_quitting) return;
        QuitCore();
    }

    private void QuitCore()
    {
        // Stops the updater first. _quitting is set before the main window closes so that
        // OnMainWindowClosing lets the close through instead of hiding or quitting again.
        StopUpdater();
        _quitting = true;

        _trayPanel?.Close();
        _trayIcon?.Dispose();
        _trayIcon = null;
        Services?.Dispose();
        _mainWindow?.Close();
        Shutdown();
    }

    internal string? UpdateSettings(AppSettings updated)
    {
        try
        {
            // Saving first means a failed write leaves Settings and the services unchanged and
            // returns a message instead.
            SettingsStore.Save(updated);
            // Computed before Settings is replaced, because afterwards it would compare the
            // updated settings with themselves.
            bool pauseChanged = updated.MonitoringPaused != Settings.MonitoringPaused;
            Settings = updated;
            bool motion = !Settings.ReduceMotion;
            PowerRing.AnimationsEnabled = motion;
            StatusBadge.AnimationsEnabled = motion;
            if (pauseChanged) Services?.SetPaused(Settings.MonitoringPaused);
            Services?.RefreshStatus();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            // Null signals success; a message is returned only for file-system or access failures,
            // and other exceptions propagate.
            return null;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            return "Could not save preferences: " + exception.Message;
        }
    }

    internal static string? SetLaunchAtSignIn(bool enabled)
    {
        try
        {
            if (enabled)
            {
                var executable = Environment.ProcessPath
                    ?? throw new InvalidOperationException("The TALVIDOR program location is unknown.");
                StartupRegistration.Enable(executable);
            }
            else
            {
                StartupRegistration.Disable();
            }

            // Reads the registration back. If Windows did not keep the requested state, the
            // mismatch is returned as a message rather than thrown.
            bool actual = StartupRegistration.IsEnabled();
            return actual == enabled ? null : "Windows did not keep this change. Check Settings > Apps > Startup.";
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.IO.IOException
            or System.Security.SecurityException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            return "Could not change launch at sign-in: " + exception.Message;
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Windows shutdown cannot wait for a graceful exit; mark the app as quitting
        // so closing the main window ends the session instead of hiding it.
        _quitting = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on every exit path, including a session end that skipped QuitCore; the
        // single-instance handle is released only here.
        StopUpdater();
        StopPocAnalytics();
        _trayIcon?.Dispose();
        Services?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private async System.Threading.Tasks.Task StartServicesAsync()
    {
        if (Services is null) return;
        try
        {
            // Starts services with the saved pause state. After a completed first scan, a fresh
            // scan runs unless one is already in progress.
            await Services.StartAsync(Settings.MonitoringPaused);
            if (Settings.FirstScanCompleted && !Services.Scan.IsRunning)
                await Services.Scan.RunAsync(paced: false);
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception);
        }
    }

    private void ToggleTrayPanel()
    {
        if (_quitting || Services is null) return;
        // TrayPanel constructs StatusBadge controls. Keep every construction and
        // reposition on the WPF UI thread; tray callbacks can originate elsewhere.
        _trayPanel ??= new TrayPanel(this);
        // A toggle while the panel is visible hides it, and a panel marked RecentlyHidden is not
        // reshown by this toggle.
        if (_trayPanel.IsVisible)
        {
            _trayPanel.Hide();
        }
        else if (!_trayPanel.RecentlyHidden)
        {
            _trayPanel.ShowNearTray();
        }
    }

    private void OnConnectionProblemChanged(object? sender, bool problem)
    {
        // Notifies only when a problem appears, notifications are enabled and the main window is
        // hidden.
        if (!problem || !Settings.NotifyConnectionProblems
            || _mainWindow?.IsVisible == true || Services is null) return;
        var monitor = Services.Connection;
        // Offline takes priority over packet loss, which takes priority over latency or jitter.
        string message = monitor.State == ConnectionState.Offline
            ? "Your PC appears to be offline. Open diagnostics to check."
            : monitor.LossHigh ? "Packet loss detected. Open diagnostics to check."
            : "High latency or jitter detected. Open diagnostics to check.";
        _trayIcon?.Notify("Connection needs attention", message);
    }

    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        // During a quit the close proceeds; otherwise it is cancelled and turned into either
        // hide-to-tray or a quit.
        if (_quitting) return;
        e.Cancel = true;
        if (Settings.CloseToTray)
        {
            _mainWindow?.Hide();
            _trayIcon?.ShowStillRunningHint();
        }
        else
        {
            // Quit is deferred until this Closing handler returns. It can still refuse while the
            // optimizer runs, which leaves the window open.
            Dispatcher.InvokeAsync(Quit);
        }
    }
}
