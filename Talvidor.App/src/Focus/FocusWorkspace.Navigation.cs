/*
 * Builds each workspace page as an element tree and shows it as Content. A string page key
 * (`_page`), together with `_tab`, picks the page builder, the sidebar highlight and the
 * breadcrumb. Service events and settings changes go through Schedule, which restarts a 120 ms
 * dispatcher timer, so a burst of events ends in a single Render. Navigation clears transient
 * state (message, preview, restore-preview revision) before rendering, and UpdateMonitoring ties
 * connection polling and process sampling to window visibility and the current page. Run helpers
 * select recommendations, plan the progress rows and switch to the "progress" page with `_busy`
 * set.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;
using Wf = System.Windows.Forms;
using Dr = System.Drawing;

namespace Talvidor.App.Focus;

internal sealed partial class FocusWorkspace : UserControl
{
    /// <summary>
    /// Toggle callbacks build the new settings from `App.Current.Settings` at click time, not from
    /// the `settings` snapshot taken here. This way a second toggle saves on top of the first
    /// instead of reverting it to the value the page was built with.
    /// </summary>
    private FrameworkElement SettingsPage()
    {
        var page = FocusLayout.Surface();
        var settings = App.Current.Settings;
        var header = FocusLayout.Plate(page, "settings-header", 0, 0, 1438, 211);
        SectionHeading(header, "Settings", "Make it yours.", null, 72);
        FocusLayout.Copy(header, "Adjust how TALVIDOR works on your system.", 28, 153, 1380, 35, 22, FocusUI.Muted);

        var startup = FocusLayout.Plate(page, "settings-startup", 0, 228, 476, 426);
        FocusLayout.Eyebrow(startup, "Startup & tray");
        // The initial state comes from the startup registration, not from settings. Any text
        // returned by SetLaunchAtSignIn goes into `_message`, and the scheduled re-render shows it
        // in the footer line at the bottom of the page.
        Toggle(startup, "Launch with Windows", LifecycleHooks.IsInstalled ? "Start at sign-in and restart automatically if closed." : "Start TALVIDOR in the tray at sign-in.", "Icon.Windows", 78, StartupRegistration.IsEnabled(),
            v => { _message = App.SetLaunchAtSignIn(v) ?? "Preferences saved automatically"; Schedule(); });
        FocusLayout.LineAt(startup, 26, 178, 423);
        Toggle(startup, "Close to system tray", "Keep TALVIDOR running in the system tray when closing the window.", "Icon.Download", 211, settings.CloseToTray,
            v => SaveSettings(App.Current.Settings with { CloseToTray = v }));

        var monitor = FocusLayout.Plate(page, "settings-monitor", 490, 228, 461, 426);
        FocusLayout.Eyebrow(monitor, "Monitoring & notifications", 26, 26, 415);
        Toggle(monitor, "Pause monitoring", "Temporarily stop collecting system data.", "Icon.Pause", 78, settings.MonitoringPaused,
            v => SaveSettings(App.Current.Settings with { MonitoringPaused = v }));
        FocusLayout.LineAt(monitor, 26, 175, 408);
        Toggle(monitor, "Connection alerts", "Notify when your internet connection changes.", "Icon.Bell", 197, settings.NotifyConnectionProblems,
            v => SaveSettings(App.Current.Settings with { NotifyConnectionProblems = v }));
        FocusLayout.LineAt(monitor, 26, 295, 408);
        Toggle(monitor, "Driver update alerts", "Unavailable until release checks are supported.", "Icon.Cpu", 310, false, _ => { }, false);

        var appearance = FocusLayout.Plate(page, "settings-appearance", 965, 228, 473, 426);
        FocusLayout.Eyebrow(appearance, "Appearance");
        Toggle(appearance, "Reduce motion", "Minimize interface animations and transitions.", "Icon.Monitor", 78, settings.ReduceMotion,
            v => SaveSettings(App.Current.Settings with { ReduceMotion = v }));
        FocusLayout.LineAt(appearance, 26, 175, 420);
        FocusLayout.Copy(appearance, "App updates", 26, 198, 420, 35, 23);
        FocusLayout.Copy(appearance, App.Current.UpdateStatus, 26, 242, 420, 135, 18, FocusUI.Muted);

        var about = FocusLayout.Plate(page, "settings-about", 0, 672, 1438, 167);
        FocusLayout.Eyebrow(about, "About", 24, 16);
        FocusLayout.At(about, FocusUI.Mark(74), 31, 73, 76, 62);
        FocusLayout.Copy(about, "TALVIDOR  " + typeof(App).Assembly.GetName().Version?.ToString(3), 140, 75, 730, 36, 24);
        FocusLayout.Copy(about, "LANLEREL LABS SRL", 140, 114, 740, 30, 18, FocusUI.Muted);
        FocusLayout.TextAction(about, "▤  Third-party notices", () => MessageBox.Show(_window, "Microsoft .NET: MIT License.\nPlus Jakarta Sans: SIL Open Font License 1.1.\nThe font license is included in Fonts/OFL.txt.", "Third-party notices"), 938, 89, 239, 45);
        // CreateDirectory does nothing when the folder exists and guarantees the shell has a
        // folder to open on first use.
        FocusLayout.TextAction(about, "Open data folder  →", () => { Directory.CreateDirectory(AppPaths.DataDirectory); Open(AppPaths.DataDirectory); }, 1200, 88, 211, 47);
        // Show and Go clear `_message`, so this footer returns to the default text after
        // navigation.
        FocusLayout.Copy(page, _message ?? "Preferences saved automatically", 0, 851, 1370, 28, 16, FocusUI.Muted);
        return page;
    }

    /// <summary>
    /// Render's catch uses this page as its fallback. "Try again" re-renders the same `_page`, so
    /// it only succeeds if the failure does not happen again.
    /// </summary>
    private FrameworkElement ErrorPage(string message)
    {
        var page = FocusLayout.Surface();
        var body = FocusLayout.Plate(page, "error-main", 0, 0, 1438, 500);
        SectionHeading(body, "Needs attention", "This view needs attention.", message, 64);
        FocusLayout.Action(body, "Try again", Render, 28, 260, 260, 60);
        return page;
    }

    private string _deviceKind = "Graphics";
    private IReadOnlyList<SystemOptimizationAssessment> _catalog = Array.Empty<SystemOptimizationAssessment>();
    /// <summary>
    /// Ordinal comparison treats keys that differ only in case as distinct entries.
    /// </summary>
    private readonly HashSet<string> _catalogSelection = new(StringComparer.Ordinal);
    private IReadOnlyList<HardwareOptimizationAssessment> _hardwareOptions = Array.Empty<HardwareOptimizationAssessment>();
    private readonly HashSet<string> _hardwareSelection = new(StringComparer.Ordinal);
    private string _hardwareKind = "Graphics";

    /// <summary>
    /// One-shot debounce timer: Tick stops it before rendering. Schedule restarts it, so events
    /// less than 120 ms apart yield one render after the last one.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Key that selects the page builder. Any key no switch recognises falls back to the overview
    /// page.
    /// </summary>
    private string _page = "overview";
    private string _tab = "System";
    private string _historyFilter = "All";
    private readonly List<OptimizationResult> _results = [];
    private List<(string Target, string Current, string Recommended)> _planned = [];
    private List<LocalGame> _games = [];
    private string _gameSearch = "";
    private int _range = 60;

    public FocusWorkspace(MainWindow window)
    {
        _window = window;
        _services = App.Current.Services;
        _services.StatusChanged += (_, _) => Schedule();
        // Clearing the cached driver GPU list and its check time makes the drivers page fetch them
        // again after a hardware change.
        _services.HardwareChanged += (_, _) => { _driverGpus = null; _driversCheckedAt = null; Schedule(); };
        // Scan and DNS benchmark notifications re-render only while their page or tab is current,
        // so progress updates elsewhere cost nothing.
        _services.Scan.PropertyChanged += (_, _) => { if (_page == "scan") Schedule(); };
        _services.DnsBenchmark.PropertyChanged += (_, _) => { if (_tab == "Network") Schedule(); };
        // These captured locals hold the last seen diagnostics state. The handler below ignores
        // notifications where IsDiagnosing is unchanged and LastDiagnostics is the same instance.
        // For example, false→true re-renders, but a later notification with the same running flag
        // and result object does not.
        var diagnosticsRunning = _services.Connection.IsDiagnosing;
        var lastDiagnostics = _services.Connection.LastDiagnostics;
        _services.Connection.PropertyChanged += (_, _) =>
        {
            var running = _services.Connection.IsDiagnosing;
            var complete = _services.Connection.LastDiagnostics;
            if (running == diagnosticsRunning && ReferenceEquals(complete, lastDiagnostics)) return;
            diagnosticsRunning = running;
            lastDiagnostics = complete;
            if (_page == "optimize" && _tab == "Network")
                Schedule();
        };
        // The handler marshals to the UI thread and refreshes monitoring, since MonitoringPaused
        // may have changed.
        App.Current.SettingsChanged += OnSettingsChanged;
        _refresh.Tick += (_, _) =>
        {
            // If a render is already in progress, the tick is dropped rather than re-entering
            // Render. Nothing retries it unless another Schedule arrives.
            _refresh.Stop();
            if (!_rendering) Render();
        };
    }

    private void Schedule()
    {
        // Events can be raised off the UI thread. DispatcherTimer must be used on its own
        // dispatcher, so the call re-queues itself there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(Schedule);
            return;
        }
        // Stop then Start resets the countdown, pushing the render 120 ms past the latest request.
        _refresh.Stop();
        _refresh.Start();
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnSettingsChanged(sender, e));
            return;
        }
        UpdateMonitoring();
        Schedule();
    }

    internal void Show(Section section)
    {
        // Bumping the revision makes any PreviewRestore still awaiting its preview discard the
        // result instead of navigating away from the section chosen here.
        _restorePreviewRevision++;
        _message = null;
        _preview = null;
        _page = section switch
        {
            Section.Optimize => "optimize",
            Section.Connection => "optimize",
            Section.Drivers => "drivers",
            Section.Hardware => "hardware",
            Section.History => "activity",
            Section.Settings => "settings",
            Section.Games => "games",
            _ => "overview"
        };
        // Connection shares the optimize page but forces the Network tab. While a run is busy,
        // Optimize shows the progress page instead.
        if (section == Section.Connection) _tab = "Network";
        if (_busy && _page == "optimize") _page = "progress";
        Render();
        UpdateMonitoring();
    }

    internal void UpdateMonitoring()
    {
        // Fast polling is only enabled while the window is visible and not minimized.
        _services.Connection.Fast = _window.IsVisible && _window.WindowState != WindowState.Minimized;
        // Process sampling runs only on the hardware page, with the window shown and monitoring
        // not paused. Leaving the page, minimizing or pausing stops it.
        if (_page == "hardware" && _window.IsVisible && _window.WindowState != WindowState.Minimized && !App.Current.Settings.MonitoringPaused)
            _services.Processes.Start();
        else
            _services.Processes.Stop();
    }

    private void Render()
    {
        // The highlight is set outside the try, so it follows `_page` even when the page build
        // fails. Progress and results count as History while a restore is running.
        _window.Highlight(_page switch
        {
            "hardware-options" => _hardwareKind == "Games" ? Section.Games : Section.Optimize,
            "progress" or "results" => _restoring ? Section.History : Section.Optimize,
            "optimize" or "devices" or "preferences" or "coverage" => Section.Optimize,
            "activity" or "restore" => Section.History,
            "settings" => Section.Settings,
            "games" or "game-profile" => Section.Games,
            _ => Section.Overview
        });
        // This flag is read by the timer tick. The finally block resets it even when a builder
        // throws.
        _rendering = true;
        try
        {
            // The fallback capitalises the key, so "overview" becomes "Overview".
            _window.SetBreadcrumb(_page switch
            {
                "optimize" => $"Optimize / {_tab}",
                "preferences" => "Optimize / Windows preferences",
                "coverage" => "Optimize / Coverage",
                "restore" => "Activity / Restore",
                "devices" => "Optimize / Device capabilities",
                "hardware-options" => _hardwareKind == "Games" ? "Games / Preferences" : $"Optimize / {_hardwareKind} settings",
                "games" => "Games / Library",
                "game-profile" => "Games / Launch settings",
                "hardware" => "Overview / Hardware",
                "drivers" => "Overview / Hardware",
                "activity" => "Activity / Changes",
                "progress" => _restoring ? "Activity / Restoring" : "Optimize / Applying",
                "results" => _restoring ? "Activity / Restore results" : "Optimize / Results",
                "settings" => "Settings",
                "scan" => "Overview / First scan",
                "welcome" => "Welcome",
                _ => $"{char.ToUpperInvariant(_page[0])}{_page[1..]}"
            });
            FrameworkElement page = _page switch
            {
                "optimize" => OptimizePage(),
                "preferences" => PreferencesPage(),
                "coverage" => CoveragePage(),
                "devices" => DeviceCapabilitiesPage(),
                "hardware-options" => HardwareOptionsPage(),
                "games" => GamesPage(),
                "game-profile" => GameProfilePage(),
                "hardware" => HardwarePage(),
                "drivers" => DriversPage(),
                "activity" => ActivityPage(),
                "restore" => RestorePage(),
                "progress" => ProgressPage(),
                "results" => ResultsPage(),
                "settings" => SettingsPage(),
                "scan" => ScanPage(),
                "welcome" => WelcomePage(),
                _ => OverviewPage()
            };
            Content = page;
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex) || ex is JsonException)
        {
            Content = ErrorPage(ex.Message);
        }
        finally
        {
            _rendering = false;
        }
    }

    private void Go(string page)
    {
        // Same revision bump as Show, so a pending restore preview cannot override an explicit
        // navigation.
        _restorePreviewRevision++;
        _page = page;
        _message = null;
        Render();
        UpdateMonitoring();
    }

    /// <summary>
    /// Unlike Go, a tab change keeps `_message` and the restore-preview revision, and leaves
    /// monitoring untouched.
    /// </summary>
    private void ChangeTab(string tab)
    {
        _tab = tab;
        _page = "optimize";
        Render();
    }

    /// <summary>
    /// While the optimizer is running, this returns an empty list instead of reading its history.
    /// </summary>
    private IReadOnlyList<OptimizationChange> History() => _services.Optimizer.IsRunning ? [] : _services.Optimizer.History();

    private void ShowMessage(string text)
    {
        _message = text;
        Render();
    }

    private void AddGame()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Windows game executable (*.exe)|*.exe",
            CheckFileExists = true,
            Title = "Add an installed game"
        };
        if (dialog.ShowDialog(_window) != true) return;
        try
        {
            GameLibrary.Add(dialog.FileName);
            _games = GameLibrary.Read();
            // The new entry is matched by exact string equality with the chosen path. If nothing
            // matches, the selection becomes null.
            _selectedGame = _games.FirstOrDefault(g => g.Target == dialog.FileName);
            Render();
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    private void TryLaunch(LocalGame game)
    {
        try { game.Launch(); }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex)) { ShowMessage(ex.Message); }
    }

    private void Open(string target)
    {
        // Shell execute lets a folder or document open in its associated program rather than being
        // started as an executable.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex)) { ShowMessage(ex.Message); }
    }

    /// <summary>
    /// The revision token guards the await. A click stores revision 5; if Show or Go moves it to 6
    /// before the preview returns, 5 ≠ 6 and the result is dropped. The same happens if a run has
    /// started meanwhile.
    /// </summary>
    private async void PreviewRestore(OptimizationChange change)
    {
        if (_busy || _services.Optimizer.IsRunning) return;
        var revision = ++_restorePreviewRevision;
        if (!change.CanRestore)
        {
            // Go clears `_message`, so the message must be set after it. Both calls render.
            Go("activity");
            ShowMessage(change.Message);
            return;
        }
        try
        {
            // The preview is built on the thread pool. The continuation resumes on the UI thread
            // through the captured dispatcher context.
            var preview = await Task.Run(() => _services.Optimizer.Preview(change.Id));
            if (revision != _restorePreviewRevision || _busy) return;
            _preview = preview;
            Go("restore");
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            if (revision == _restorePreviewRevision && !_busy) ShowMessage(ex.Message);
        }
    }

    private void PrepareRestoreProgress(OptimizationPreview preview)
    {
        _restoring = true;
        // A restore plans one row: the change title, its current value and the value it will be
        // restored to. `_restoring` switches the highlight and breadcrumb to Activity.
        _planned = [(preview.Change.Title, preview.CurrentText, preview.RestoreTargetText)];
        _busy = true;
        _page = "progress";
        _results.Clear();
        Render();
    }


    /// <summary>
    /// These async void wrappers let UI handlers start Run. An exception escaping Run is raised on
    /// the dispatcher rather than returned to the caller.
    /// </summary>
    internal async void RunAutomatic(bool dnsOnly) => await Run(true, dnsOnly);
    private async void RunSelected(RecommendationKind? only = null) => await Run(false, false, only);

    internal static List<Recommendation> SelectChanges(IEnumerable<Recommendation> recommendations, bool automatic, RecommendationKind? only = null) =>
        recommendations.Where(r => r.IsSelected && (automatic || only.HasValue || !OptimizationStatusRules.IsOptional(r.Kind)) && (!only.HasValue || r.Kind == only.Value)).ToList();

    internal static List<Recommendation> SelectRunChanges(IEnumerable<Recommendation> recommendations, bool automatic, bool dnsOnly, RecommendationKind? only = null) =>
        dnsOnly ? [new Recommendation { Kind = RecommendationKind.Dns, Title = "DNS", Icon = "Icon.Wifi", BaseDescription = "Compare resolvers" }] : SelectChanges(recommendations, automatic, only);

    internal static List<(string Target, string Current, string Recommended)> PlanChanges(ScanResult? scan, IReadOnlyList<Recommendation> selected, bool automatic)
    {
        // In automatic mode every kind is planned, whatever the selection holds.
        bool Includes(RecommendationKind kind) => automatic || selected.Any(r => r.Kind == kind);
        var planned = new List<(string Target, string Current, string Recommended)>();

        foreach (var (kind, title) in new[] { (RecommendationKind.GameMode, UserDwordSetting.GameMode().Title), (RecommendationKind.BackgroundRecording, UserDwordSetting.Recording().Title), (RecommendationKind.PowerPlan, new PowerSetting().Title) })
        {
            if (!Includes(kind)) continue;
            var (current, recommended) = Proposed(new Recommendation { Kind = kind, Title = title, Icon = "", BaseDescription = "" }, scan?.Settings);
            // When the current plan is already high performance, the recommendation becomes that
            // plan's own name, so the row shows it unchanged.
            if (kind == RecommendationKind.PowerPlan && scan?.Settings?.PowerPlan is { } plan && plan.IsHighPerformance) recommended = plan.Name;
            planned.Add((title, current, recommended));
        }

        if (Includes(RecommendationKind.StartupApps))
        {
            // Automatic runs take the scan's startup apps that AutoDisable accepts. Manual runs
            // take selected, selectable apps from the StartupApps recommendations. Entries are
            // deduplicated by ValueName ignoring case, so "Foo" and "FOO" give one row.
            foreach (var entry in Enumerable.DistinctBy(
                automatic
                    ? (scan?.StartupApps ?? Array.Empty<StartupEntry>()).Where(OptimizationPolicy.AutoDisable)
                    : selected.Where(r => r.Kind == RecommendationKind.StartupApps).SelectMany(r => r.StartupApps)
                        .Where(a => a.IsSelected && a.CanSelect), a => a.ValueName, StringComparer.OrdinalIgnoreCase))
                planned.Add((new StartupSetting(entry.ValueName).Title, "Enabled at sign-in", "Disabled at sign-in"));
            // This summary row is added even when no individual startup entry was planned.
            planned.Add(("Startup apps", "—", "—"));
        }

        if (Includes(RecommendationKind.Dns))
            planned.Add(("DNS", "—", "—"));

        return planned;
    }

    /// <summary>
    /// A null plan becomes an empty list. Busy and the progress page are set before rendering, so
    /// Show keeps redirecting Optimize here until the run ends.
    /// </summary>
    private void PrepareRunProgress(List<(string Target, string Current, string Recommended)>? planned = null)
    {
        _restorePreviewRevision++;
        _preview = null;
        _message = null;
        _restoring = false;
        _planned = planned ?? [];
        _results.Clear();
        _busy = true;
        _page = "progress";
        Render();
    }
}
