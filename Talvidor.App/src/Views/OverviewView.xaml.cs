/*
 * Shows the overview screen: a summary of the current optimization phase with a list of
 * improvements, and a live monitor panel with metric charts. On Loaded it subscribes to events on
 * the shared application services and paints every part once. On Unloaded it removes those
 * subscriptions and stops process sampling. Status, scan, hardware, metrics and settings events
 * each redraw only the parts they affect. Process sampling is started or stopped through
 * MonitoringPolicy whenever visibility, window state, the live panel or the paused setting
 * changes. The two action buttons navigate by the same phase that chose their labels.
 */
using Talvidor.App.Actions;
using Talvidor.App.Common;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talvidor.App.Views;

public partial class OverviewView : UserControl
{
    /// <summary>
    /// Shared service hub taken from the application. It is also set as the DataContext, so XAML
    /// bindings and this code read the same status, scan, metrics and process objects.
    /// </summary>
    private readonly AppServices _services;

    public OverviewView()
    {
        InitializeComponent();
        _services = App.Current.Services;
        DataContext = _services;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Showing or hiding the view re-evaluates sampling, so processes are not sampled while the
        // view is hidden.
        IsVisibleChanged += (_, _) => UpdateProcessMonitoring();
        SizeChanged += (_, _) =>
        {
            // Below 1100 px the metric strip becomes a 2×2 grid at double height. For example, a
            // width of 900 gives 2 columns, 2 rows and a height of 260, and a width of 1200 gives
            // 4 columns, 1 row and a height of 130.
            var compact = ActualWidth < 1100;
            LiveMetricStrip.Columns = compact ? 2 : 4;
            LiveMetricStrip.Rows = compact ? 2 : 1;
            LiveMetricStrip.Height = compact ? 260 : 130;
        };
    }

    /// <summary>
    /// Stops process sampling unconditionally, without consulting MonitoringPolicy.
    /// </summary>
    public void OnHidden()
    {
        _services.Processes.Stop();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // These subscriptions are to objects that outlive the view, so each one must stay paired
        // with its removal in OnUnloaded.
        _services.StatusChanged += OnStatusChanged;
        _services.Scan.PropertyChanged += OnScanChanged;
        _services.HardwareChanged += OnHardwareChanged;
        _services.Metrics.PropertyChanged += OnMetricsChanged;
        App.Current.SettingsChanged += OnSettingsChanged;
        // The status is refreshed before UpdateState so that the first paint uses the current
        // phase.
        _services.RefreshStatus();
        UpdateState();
        UpdateHardware();
        UpdateLiveNote();
        // Passing an empty property name runs the metrics handler once to paint the labels, badge
        // and connection dot before any metric changes.
        OnMetricsChanged(null, new PropertyChangedEventArgs(string.Empty));
        // Runs last, after the rest of the view is painted.
        UpdateProcessMonitoring();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _services.StatusChanged -= OnStatusChanged;
        _services.Scan.PropertyChanged -= OnScanChanged;
        _services.HardwareChanged -= OnHardwareChanged;
        _services.Metrics.PropertyChanged -= OnMetricsChanged;
        App.Current.SettingsChanged -= OnSettingsChanged;
        // The view is gone, so no panel is left to show process samples.
        _services.Processes.Stop();
    }

    private void OnStatusChanged(object sender, System.EventArgs e)
    {
        UpdateState();
    }

    private void OnScanChanged(object sender, PropertyChangedEventArgs e)
    {
        // Progress is pushed to the ring only while a scan runs. Otherwise the ring is driven by
        // UpdateState.
        if (_services.Scan.IsRunning)
        {
            Ring.Progress = _services.Scan.Progress;
        }
    }

    private void OnHardwareChanged(object sender, System.EventArgs e)
    {
        UpdateHardware();
    }

    /// <summary>
    /// Settings feed the heading caption (LastOptimizedAt), the tray note and the paused input to
    /// the sampling policy, so all three are refreshed.
    /// </summary>
    private void OnSettingsChanged(object sender, System.EventArgs e)
    {
        UpdateState();
        UpdateLiveNote();
        UpdateProcessMonitoring();
    }

    internal void UpdateProcessMonitoring()
    {
        // If App.Current.Window is null, the property pattern yields false, and the window counts
        // as not minimized.
        var shouldSample = MonitoringPolicy.ShouldSampleProcesses(
            IsLoaded,
            IsVisible,
            App.Current.Window is { WindowState: WindowState.Minimized },
            LivePanel.Visibility == Visibility.Visible,
            App.Current.Settings.MonitoringPaused);
        if (shouldSample)
        {
            _services.Processes.Start();
        }
        else
        {
            _services.Processes.Stop();
        }
    }

    private void OnMetricsChanged(object sender, PropertyChangedEventArgs e)
    {
        var metrics = _services.Metrics;
        // Both temperature labels get the same text. When paused it is "Paused". When not paused
        // and no samples exist yet it is "Temperature". When samples exist but none carries a GPU
        // temperature it is "Temperature not available".
        GpuTemperatureLabel.Text = LiveGpuTemperatureLabel.Text = metrics.IsPaused
            ? "Paused"
            : metrics.HasGpuTemperature || !metrics.HasSamples ? "Temperature" : "Temperature not available";
        LiveState.Foreground = (Brush)FindResource(metrics.IsPaused ? "AmberBrush" : "SuccessBrush");
        LiveBadge.Kind = metrics.IsPaused ? BadgeKind.Warning : BadgeKind.Success;
        // Any connection state other than the three listed falls back to the muted brush.
        OnlineDot.Fill = (Brush)FindResource(_services.Connection.State switch
        {
            ConnectionState.Online => "GreenBrush",
            ConnectionState.Attention => "AmberBrush",
            ConnectionState.Offline => "ErrorBrush",
            _ => "MutedTextBrush"
        });
    }

    private void UpdateState()
    {
        var scan = _services.Scan;
        var result = scan.Result;
        var optimization = _services.Status;
        // IsGreen chooses the heading wording by itself, separate from the phase switch below.
        var ready = optimization.IsGreen;
        var count = optimization.Count;
        HeadingStart.Text = ready ? "You're " : "Your ";
        HeadingAccent1.Text = ready ? "ready for" : "next session";
        HeadingMiddle.Text = ready ? "your " : "starts ";
        HeadingAccent2.Text = ready ? "next session." : "here.";
        // Each phase sets the ring, the pill, the lead text, the caption and both button labels.
        // OnPrimaryAction and OnSecondaryAction route on the same phase, so any label change here
        // needs a matching routing change there.
        switch (optimization.Phase)
        {
            case OptimizationPhase.Optimizing:
                Ring.State = RingState.Busy;
                SetPill("VioletPillStyle", BadgeKind.Busy, "Optimizing…", "TextBrush");
                SummaryLead.Text = "Saving original values, applying recommended settings and verifying each one.";
                RingCaption.Text = "Original values are saved for restore.";
                PrimaryActionText.Text = "VIEW PROGRESS";
                SecondaryAction.Content = "Open live monitor";
                break;
            case OptimizationPhase.Scanning:
                Ring.State = RingState.Progress;
                Ring.Progress = scan.Progress;
                SetPill("VioletPillStyle", BadgeKind.Busy, "Scanning…", "TextBrush");
                SummaryLead.Text = "Reading this PC. Nothing is changed.";
                RingCaption.Text = "The scan only reads Windows settings.";
                PrimaryActionText.Text = "OPTIMIZE NOW";
                SecondaryAction.Content = "Open live monitor";
                break;
            case OptimizationPhase.NotScanned:
                Ring.State = RingState.Neutral;
                SetPill("VioletPillStyle", BadgeKind.Info, "Not scanned yet", "TextBrush");
                SummaryLead.Text = "Apply supported recommended settings and assess DNS automatically.";
                RingCaption.Text = "Original settings are saved for restore.";
                PrimaryActionText.Text = "OPTIMIZE NOW";
                SecondaryAction.Content = "Open live monitor";
                break;
            case OptimizationPhase.NeedsAttention:
                Ring.State = RingState.Attention;
                // A count of 1 reads "1 change needs attention", and a count of 3 reads "3 changes
                // need attention".
                SetPill("WarningPillStyle", BadgeKind.Warning, $"{count} {(count == 1 ? "change needs" : "changes need")} attention", "AmberBrush");
                SummaryLead.Text = "A change could not be completed or verified. Activity keeps the original values for restore.";
                RingCaption.Text = "Review the result before optimizing again.";
                PrimaryActionText.Text = "OPEN ACTIVITY";
                SecondaryAction.Content = "Review results";
                break;
            case OptimizationPhase.Improvements:
                Ring.State = RingState.Attention;
                // With pending items the pill counts improvements. Without them the same count is
                // labelled as checks, so a count of 2 reads "2 optimization checks".
                var hasPending = optimization.Pending.Count > 0;
                SetPill("WarningPillStyle", BadgeKind.Warning,
                    hasPending
                        ? count + (count == 1 ? " improvement available" : " improvements available")
                        : count + (count == 1 ? " optimization check" : " optimization checks"),
                    "AmberBrush");
                SummaryLead.Text = "Optimize Windows settings and benchmark DNS automatically. Original values are saved for restore.";
                RingCaption.Text = "Auto mode · apply recommended settings";
                PrimaryActionText.Text = "OPTIMIZE NOW";
                SecondaryAction.Content = "Review " + count + (count == 1 ? " change" : " changes");
                break;
            case OptimizationPhase.Optimized:
                Ring.State = RingState.Ready;
                var verified = optimization.VerifiedChanges;
                // With 0 verified changes the pill reads "Optimized · settings verified", and with
                // 2 it reads "Optimized · 2 changes verified".
                SetPill("SuccessPillStyle", BadgeKind.Success,
                    verified > 0 ? "Optimized · " + verified + (verified == 1 ? " change" : " changes") + " verified" : "Optimized · settings verified",
                    "SuccessBrush");
                // The security note replaces the normal lead whenever the antivirus state reports
                // a problem.
                SummaryLead.Text = SecurityNote(result) ?? "Recommended settings are applied and verified. Original values are kept in Activity.";
                // The stored time is converted to local time, and the text from Display.Ago is
                // lowercased so it reads on after "Last optimized".
                RingCaption.Text = App.Current.Settings.LastOptimizedAt is { } lastOptimized
                    ? "Last optimized " + Display.Ago(lastOptimized.LocalDateTime).ToLowerInvariant()
                    : "Verified by reading Windows settings";
                PrimaryActionText.Text = "RUN A NEW SCAN";
                SecondaryAction.Content = "View changes";
                break;
            case OptimizationPhase.Ready:
                Ring.State = RingState.Ready;
                SetPill("SuccessPillStyle", BadgeKind.Success, "Supported checks passed", "SuccessBrush");
                SummaryLead.Text = "The supported checks pass. This does not guarantee game performance.";
                RingCaption.Text = "Checks read Windows settings. Nothing was changed.";
                PrimaryActionText.Text = "RUN A NEW SCAN";
                SecondaryAction.Content = "View changes";
                break;
            // Covers every phase not listed above. A null result gives the Windows Security
            // wording, because the comparison with true fails.
            default:
                Ring.State = RingState.Neutral;
                SetPill("WarningPillStyle", BadgeKind.Warning,
                    result?.HasUnavailableChecks == true ? "Some checks unavailable" : "Windows Security needs attention", "AmberBrush");
                SummaryLead.Text = result?.HasUnavailableChecks == true
                    ? "No changes recommended from the available checks. Some results could not be read."
                    : "No optimization changes recommended. Open Windows Security to check protection.";
                RingCaption.Text = "Only confirmed results count as passed.";
                PrimaryActionText.Text = "OPTIMIZE NOW";
                SecondaryAction.Content = "Review scan";
                break;
        }
        // The improvement list is rebuilt after every state update, so it always follows the phase
        // just applied.
        UpdateImprovements(result, optimization);
    }

    private static string SecurityNote(ScanResult result)
    {
        // A null result or null settings makes the pattern fail, so the method returns null and
        // the caller uses its default text.
        return result?.Settings?.Antivirus is SecurityHealth.NotMonitored or SecurityHealth.Snoozed or SecurityHealth.AttentionNeeded
            ? "Recommended settings are verified. Windows Security reports a problem; open it to check protection."
            : null;
    }

    private void SetPill(string styleKey, BadgeKind badge, string text, string brushKey)
    {
        // Alignment and padding are set after the style. Local values take precedence over style
        // setters, so they hold whichever style is used.
        StatusPill.Style = (Style)FindResource(styleKey);
        StatusPill.HorizontalAlignment = HorizontalAlignment.Center;
        StatusPill.VerticalAlignment = VerticalAlignment.Bottom;
        StatusPill.Padding = new Thickness(10, 7, 16, 7);
        StatusPillBadge.Kind = badge;
        StatusPillText.Text = text;
        StatusPillText.Foreground = (Brush)FindResource(brushKey);
    }

    private void UpdateImprovements(ScanResult result, OptimizationStatus status)
    {
        var items = new List<OverviewItem>();
        var muted = (Brush)FindResource("SecondaryTextBrush");
        var green = (Brush)FindResource("GreenBrush");
        // The verified list appears only when the status is green and a scan result exists. A
        // green status with no result falls through to the other branches.
        var verified = status.IsGreen && result != null;
        if (verified)
        {
            var snapshot = result.Settings;
            // GameModeOn has three states: true shows "Enabled", false shows "Off", and null shows
            // "Could not check".
            items.Add(new OverviewItem((Geometry)FindResource("Icon.Gamepad"), green, "Game Mode", snapshot?.GameModeOn == true ? "Enabled" : snapshot?.GameModeOn == false ? "Off" : "Could not check"));
            items.Add(new OverviewItem((Geometry)FindResource("Icon.Camera"), green, "Background recording", snapshot?.BackgroundRecordingOn == false ? "Off" : snapshot?.BackgroundRecordingOn == true ? "On" : "Could not check"));
            var plan = snapshot?.PowerPlan;
            // The power plan row is left out when the snapshot has no plan.
            if (plan != null)
            {
                items.Add(new OverviewItem((Geometry)FindResource("Icon.Bolt"), green, "Power plan", plan.Name));
            }
            items.Add(new OverviewItem((Geometry)FindResource("Icon.Grid"), green, "Startup apps", result.EnabledStartupApps + (result.EnabledStartupApps == 1 ? " app starts" : " apps start") + " with Windows"));
        }
        else if (result != null && status.Phase == OptimizationPhase.Improvements)
        {
            // Pending recommendations are listed before optional ones.
            foreach (var recommendation in System.Linq.Enumerable.Concat(status.Pending, status.Optional))
            {
                // Game Mode items are cyan, power plan items are amber, and all others are muted.
                var brush = recommendation.Kind == RecommendationKind.GameMode ? (Brush)FindResource("CyanBrush")
                    : recommendation.Kind == RecommendationKind.PowerPlan ? (Brush)FindResource("AmberBrush") : muted;
                items.Add(new OverviewItem((Geometry)FindResource(recommendation.Icon), brush, recommendation.Title, recommendation.Description));
            }
        }
        else if (result != null && status.Phase is not (OptimizationPhase.Scanning or OptimizationPhase.Optimizing))
        {
            foreach (var recommendation in result.Recommendations)
            {
                items.Add(new OverviewItem((Geometry)FindResource(recommendation.Icon), muted, recommendation.Title, recommendation.Description));
            }
        }
        ImprovementsTitle.Text = verified ? "Verified settings" : "Proposed improvements";
        ImprovementList.ItemsSource = items;
        ImprovementEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The scanning and optimizing messages take priority. After those, the message depends
        // only on whether a scan result exists.
        ImprovementEmpty.Text = status.Phase == OptimizationPhase.Scanning
            ? "The scan is reading this PC…"
            : status.Phase == OptimizationPhase.Optimizing
                ? "Applying and verifying recommended settings…"
                : result != null ? "No recommended changes from the available checks." : "Run a scan to see supported improvements. Scanning makes no changes.";
        // The optional hint appears only in the verified list, when optional recommendations
        // remain.
        ImprovementFooter.Text = verified
            ? status.Optional.Count > 0 ? "Optional: DNS and startup apps can be checked again from Optimize." : "Read from Windows during the last scan."
            : "These changes can be reviewed before applying.";
    }

    private void UpdateHardware()
    {
        var hardware = _services.Hardware;
        // A null hardware object means it has not been read yet. Hardware without a primary GPU
        // shows "Graphics card not identified" instead.
        CpuName.Text = hardware?.CpuName ?? "Reading processor…";
        var gpu = hardware?.PrimaryGpu;
        GpuName.Text = gpu?.Name ?? (hardware == null ? "Reading graphics card…" : "Graphics card not identified");
    }

    private void UpdateLiveNote()
    {
        // The paused setting takes priority over CloseToTray.
        LiveTrayNote.Text = App.Current.Settings.MonitoringPaused
            ? "Monitoring is paused in the window and tray"
            : App.Current.Settings.CloseToTray
                ? "Monitoring continues in the tray"
                : "Monitoring stops when TALVIDOR closes";
    }

    private void OnPrimaryAction(object sender, RoutedEventArgs e)
    {
        var window = App.Current.Window;
        // Optimizing goes to Optimize, NeedsAttention goes to History, and Optimized or Ready
        // starts a new scan. Every other phase, including Scanning, runs OptimizeNow(false).
        // Nothing happens when there is no window.
        switch (_services.Status.Phase)
        {
            case OptimizationPhase.Optimizing:
                window?.Navigate(Section.Optimize);
                break;
            case OptimizationPhase.NeedsAttention:
                window?.Navigate(Section.History);
                break;
            case OptimizationPhase.Optimized:
            case OptimizationPhase.Ready:
                window?.StartScan();
                break;
            default:
                window?.OptimizeNow(false);
                break;
        }
    }

    private void OnSecondaryAction(object sender, RoutedEventArgs e)
    {
        // Scanning, NotScanned and Optimizing open the live panel. NeedsAttention, Optimized and
        // Ready go to History. Every other phase goes to Optimize.
        switch (_services.Status.Phase)
        {
            case OptimizationPhase.Scanning:
                ShowLive();
                break;
            case OptimizationPhase.NotScanned:
            case OptimizationPhase.Optimizing:
                ShowLive();
                break;
            case OptimizationPhase.NeedsAttention:
            case OptimizationPhase.Optimized:
            case OptimizationPhase.Ready:
                App.Current.Window?.Navigate(Section.History);
                break;
            default:
                App.Current.Window?.Navigate(Section.Optimize);
                break;
        }
    }

    private void OnImprovementClick(object sender, RoutedEventArgs e)
    {
        App.Current.Window?.Navigate(Section.Optimize);
    }

    private void OnShowLive(object sender, RoutedEventArgs e)
    {
        ShowLive();
    }

    private void OnShowConnection(object sender, RoutedEventArgs e)
    {
        App.Current.Window?.Navigate(Section.Connection);
    }

    private void ShowLive()
    {
        // Swaps the summary for the live panel and checks LiveMode so the mode toggle matches.
        SummaryPanel.Visibility = Visibility.Collapsed;
        SummaryStrip.Visibility = Visibility.Collapsed;
        LivePanel.Visibility = Visibility.Visible;
        LiveStrip.Visibility = Visibility.Visible;
        LiveMode.IsChecked = true;
        // LivePanel visibility is one of the policy inputs, so sampling is re-evaluated after the
        // swap.
        UpdateProcessMonitoring();
    }

    private void OnShowSummaryChecked(object sender, RoutedEventArgs e)
    {
        LivePanel.Visibility = Visibility.Collapsed;
        LiveStrip.Visibility = Visibility.Collapsed;
        SummaryPanel.Visibility = Visibility.Visible;
        SummaryStrip.Visibility = Visibility.Visible;
        // The live panel is now collapsed, so sampling is stopped directly rather than through the
        // policy.
        _services.Processes.Stop();
    }

    private void OnRangeChecked(object sender, RoutedEventArgs e)
    {
        // Returns early while UsageChart is still null, so a Checked event raised before the
        // charts exist does nothing.
        if (UsageChart == null)
        {
            return;
        }
        // All three charts get the same window: 300 when Range300 is checked, otherwise 60.
        var window = Range300.IsChecked == true ? 300 : 60;
        UsageChart.Window = MemoryChart.Window = NetworkChart.Window = window;
    }

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        // Freezing or unfreezing applies to all three charts together. On resume each chart is
        // invalidated so it redraws straight away.
        var paused = PauseButton.IsChecked == true;
        foreach (var chart in new[] { UsageChart, MemoryChart, NetworkChart })
        {
            chart.Frozen = paused;
            if (!paused)
            {
                chart.InvalidateVisual();
            }
        }
    }
}
