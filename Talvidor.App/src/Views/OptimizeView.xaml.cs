/*
 * Runs the optimize page by showing exactly one of five panels (scan, review, details, change and
 * result) through ShowPanel. A scan goes through the shared scan service, and while the view is
 * loaded its property changes feed UpdateScan. A finished scan leads to ShowReview, which lists
 * the recommendations and fills the Game Mode and security strip. Selections are counted by
 * UpdateSelection. RunOptimization applies them: it streams progress into the result list, then
 * replaces that list with the final results, stores settings and rescans. The shared _applying
 * flag stops a scan or a second run from starting while changes are being applied.
 */
using Talvidor.App.Actions;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talvidor.App.Views;

public sealed partial class OptimizeView : UserControl
{
    /// <summary>
    /// Taken once from App.Current in the constructor and used for the scan, optimizer and hardware
    /// data.
    /// </summary>
    private readonly AppServices _services;
    private readonly ObservableCollection<OptimizationResult> _results = [];
    /// <summary>
    /// Snapshot of each startup entry's IsSelected, taken when the details editor opens.
    /// OnCancelSelection restores from it. Save and cancel both clear it, so null means no details
    /// edit is pending.
    /// </summary>
    private Dictionary<StartupEntry, bool>? _selectionBeforeDetails;
    /// <summary>
    /// Recommendation whose details or change panel was opened last. It is refreshed when the user
    /// saves or cancels.
    /// </summary>
    private Recommendation? _detailsFor;
    /// <summary>
    /// Set when a scan returns null, so UpdateScan shows "Cancelled" and "Scan again". Each new
    /// scan resets it.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// True from the start of RunOptimization until its finally block. While set, it blocks
    /// StartScan, keeps Apply disabled and makes OnLoaded return to the result panel.
    /// </summary>
    private bool _applying;

    public OptimizeView()
    {
        InitializeComponent();
        _services = App.Current.Services;
        // Bound once. RunOptimization clears and refills this same collection, so the list follows
        // it without rebinding.
        ActionResults.ItemsSource = _results;
        StepList.ItemsSource = _services.Scan.Steps;
        Loaded += OnLoaded;
        // Unsubscribing on unload stops a detached view from reacting to scan progress.
        Unloaded += (_, _) => _services.Scan.PropertyChanged -= OnScanChanged;
    }

    /// <summary>
    /// Has three outcomes: a scan already running only brings the scan panel forward, a null result
    /// counts as cancelled, and a real result marks the first scan done and opens review.
    /// </summary>
    public async void StartScan()
    {
        if (_applying)
        {
            return;
        }

        if (_services.Scan.IsRunning)
        {
            ShowPanel(ScanPanel);
            return;
        }

        _cancelled = false;
        ShowPanel(ScanPanel);
        var result = await _services.Scan.RunAsync();
        // The code treats a null result as a cancelled scan, not as a failure.
        if (result is null)
        {
            _cancelled = true;
            UpdateScan();
            return;
        }

        if (!App.Current.Settings.FirstScanCompleted)
        {
            // Settings is a record copied with `with`. It is written only when the flag is still
            // false, which avoids repeated updates.
            App.Current.UpdateSettings(App.Current.Settings with { FirstScanCompleted = true });
        }

        ShowReview();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription when Loaded fires again, for example
        // after navigating back to this view.
        _services.Scan.PropertyChanged -= OnScanChanged;
        _services.Scan.PropertyChanged += OnScanChanged;
        UpdateScan();

        // The order decides the panel. A running apply wins. Next, a finished result panel goes to
        // review, which reads the latest scan result. Next, a running scan or missing result shows
        // the scan panel. If none of these holds, review opens only when no other panel is
        // visible, so an open details or change panel stays as it was.
        if (_applying)
        {
            ShowPanel(ResultPanel);
        }
        else if (ResultPanel.Visibility == Visibility.Visible)
        {
            ShowReview();
        }
        else if (_services.Scan.IsRunning || _services.Scan.Result is null)
        {
            ShowPanel(ScanPanel);
        }
        else if (ReviewPanel.Visibility != Visibility.Visible &&
                 DetailsPanel.Visibility != Visibility.Visible &&
                 ChangePanel.Visibility != Visibility.Visible &&
                 ResultPanel.Visibility != Visibility.Visible)
        {
            ShowReview();
        }
    }

    private void OnScanChanged(object? sender, PropertyChangedEventArgs e) => UpdateScan();

    private void ShowPanel(FrameworkElement panel)
    {
        // Collapses every panel except the requested one, so two panels never show at once.
        foreach (var child in new FrameworkElement[] { ScanPanel, ReviewPanel, DetailsPanel, ChangePanel, ResultPanel })
        {
            child.Visibility = ReferenceEquals(child, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The status strip belongs to review only and is hidden with every other panel.
        ReviewStrip.Visibility = ReferenceEquals(panel, ReviewPanel) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateScan()
    {
        var service = _services.Scan;
        ScanRing.Progress = service.Progress;
        ScanPercent.Text = service.ProgressText;
        // Checks in this order: running, then cancelled, then has a result, then ready. A
        // cancelled rescan therefore shows "Cancelled" even while an earlier result is still held.
        ScanStateText.Text = service.IsRunning ? "Scanning" : _cancelled ? "Cancelled" : service.Result is not null ? "Complete" : "Ready to scan";
        ScanButton.Content = service.IsRunning ? "Cancel scan" : service.Result is not null || _cancelled ? "Scan again" : "Start scan";
        ScanButton.Style = (Style)FindResource(service.IsRunning ? "SecondaryButtonStyle" : "PrimaryButtonStyle");

        // Prefers hardware from the scan and falls back to the app-level hardware. If both are
        // null, every field shows a dash.
        var hardware = service.Hardware ?? _services.Hardware;
        HwCpu.Text = hardware?.CpuName ?? "—";
        // Tells apart having no hardware data at all ("—") from having data without an identified
        // GPU.
        HwGpu.Text = hardware?.PrimaryGpu?.Name ?? (hardware is null ? "—" : "Not identified");
        // Rounds to a whole number. For example, 15.9 becomes "16 GB".
        HwRam.Text = hardware?.InstalledMemoryGb is { } memory ? $"{Math.Round(memory):0} GB" : "—";
        HwOs.Text = hardware?.OsName ?? "—";
        HwOsDetail.Text = hardware?.OsDetail ?? "Operating system";
    }

    private void ShowReview()
    {
        var result = _services.Scan.Result;
        if (result is null)
        {
            ShowPanel(ScanPanel);
            return;
        }

        RecommendationList.ItemsSource = result.Recommendations;
        NoRecommendations.Visibility = result.Recommendations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Shown only when there are no recommendations. A pass is checked first, then unavailable
        // checks; otherwise the user is pointed to Windows Security.
        NoRecommendations.Text = result.ChecksPassed
            ? "No supported improvements were found. The checked settings are already in the recommended state."
            : result.HasUnavailableChecks
                ? "Some checks could not be completed. Scan again to retry; unavailable results do not count as passed."
                : "No optimization changes recommended. Open Windows Security to check protection.";
        var count = result.Recommendations.Count;
        ReviewLead.Text = count > 0
            ? $"Review {count} recommended {(count == 1 ? "improvement" : "improvements")}."
            : result.HasUnavailableChecks
                ? "Some checks were unavailable. No changes recommended from the available results."
                : "No supported improvements were found.";
        // Both are recomputed every time review opens, so toggles made in the details editor are
        // counted.
        UpdateSelection();
        UpdateStrip(result);
        ShowPanel(ReviewPanel);
    }

    private void UpdateSelection()
    {
        // With no scan result the count is 0, which keeps Apply disabled.
        var count = _services.Scan.Result?.Recommendations.Count(r => r.IsSelected) ?? 0;
        SelectedCount.Text = count.ToString(CultureInfo.CurrentCulture);
        SelectedLabel.Text = count == 1 ? "change selected" : "changes selected";
        // Also checks the optimizer itself, not only this view's _applying flag.
        ApplyButton.IsEnabled = count > 0 && !_applying && !_services.Optimizer.IsRunning;
        ApplyText.Text = "Apply selected changes";
        ApplyNote.Text = "Original values are saved and each result is verified. DNS is benchmarked before changing it; Windows may request permission.";
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e) => await RunOptimization(automatic: false);

    private async void OnAutoOptimizeClick(object sender, RoutedEventArgs e) => await RunOptimization(automatic: true);

    /// <summary>
    /// By default this runs automatic mode. With dnsOnly it runs manual mode with one synthetic DNS
    /// recommendation instead.
    /// </summary>
    public async void OptimizeNow(bool dnsOnly = false) => await RunOptimization(!dnsOnly, dnsOnly);

    private async Task RunOptimization(bool automatic, bool dnsOnly = false)
    {
        // If a run is already underway, this only shows its results and does not start a second
        // run.
        if (_applying || _services.Optimizer.IsRunning)
        {
            ShowPanel(ResultPanel);
            return;
        }

        var selected = _services.Scan.Result?.Recommendations.Where(r => r.IsSelected).ToList() ?? [];
        if (dnsOnly)
        {
            // DNS-only ignores whatever was selected in review.
            selected = [new Recommendation { Kind = RecommendationKind.Dns, Title = "DNS", Icon = "Icon.Globe", BaseDescription = "Benchmark and optimize DNS" }];
        }

        // A manual run with nothing selected returns before any state changes. Automatic mode
        // continues even with an empty list.
        if (!automatic && selected.Count == 0)
        {
            return;
        }

        _applying = true;
        _results.Clear();
        // Progress<T> posts each report through the UI synchronization context, so a report can
        // arrive after RunAsync returns. The flag drops these late reports so they are not
        // appended to the final list.
        var acceptProgress = false;
        ResultHeading.Text = automatic ? "Optimizing your PC" : "Applying your changes";
        ResultMessage.Text = "Assessing Windows settings and DNS. Original values will be saved before changes.";
        ResultValues.Text = automatic ? "Auto mode · recommended settings" : $"Manual mode · {selected.Count} selections";
        ResultBadge.Kind = BadgeKind.Busy;
        ResultActions.IsEnabled = false;
        ShowPanel(ResultPanel);

        acceptProgress = true;
        var progress = new Progress<OptimizationResult>(result =>
        {
            if (!acceptProgress)
            {
                return;
            }

            // "Working" reports only update the message line. Every other status becomes an entry
            // in the list.
            if (result.Status == "Working")
            {
                ResultMessage.Text = $"{result.Title}: {result.Detail}";
            }
            else
            {
                _results.Add(result);
                ResultMessage.Text = "Continuing optimization…";
            }
        });

        try
        {
            var results = await _services.Optimizer.RunAsync(automatic, selected, progress);
            acceptProgress = false;
            // The final results replace the streamed entries, so no entry appears twice.
            _results.Clear();
            foreach (var result in results)
            {
                _results.Add(result);
            }
            var failed = results.Any(r => r.Failed);
            ResultHeading.Text = failed ? "Optimization needs attention" : "Optimization complete";
            ResultBadge.Kind = failed ? BadgeKind.Warning : BadgeKind.Success;
            // For example, three results with status Applied and one failed one read "3 applied ·
            // 1 need attention".
            ResultValues.Text = $"{results.Count(r => r.Status == "Applied")} applied · {results.Count(r => r.Failed)} need attention";
            ResultMessage.Text = "Each result is listed below. Saved changes can be restored in Activity.";
            // Any failure clears LastOptimizedAt to null; otherwise it is set to the current time.
            var settings = App.Current.Settings with
            {
                FirstScanCompleted = true,
                LastOptimizedAt = failed ? null : DateTimeOffset.Now
            };
            // Record equality skips the write when nothing changed, such as a failed run where the
            // first-scan flag is already set and the time is already null.
            if (settings != App.Current.Settings)
            {
                App.Current.UpdateSettings(settings);
            }
            // An unpaced rescan brings review up to date with the applied changes, and its
            // progress reaches this view through OnScanChanged.
            await _services.Scan.RunAsync(paced: false);
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // Only exceptions accepted by OptimizationEngine.Recoverable reach this block; all
            // others propagate out of the caller.
            ResultHeading.Text = "Optimization needs attention";
            ResultBadge.Kind = BadgeKind.Warning;
            ResultMessage.Text = $"{ex.Message} Check Activity for saved restore information.";
        }
        finally
        {
            // Runs on success, on a handled failure and on a propagating exception alike. It
            // clears the busy state and re-enables Apply according to the current selection.
            acceptProgress = false;
            _applying = false;
            ResultActions.IsEnabled = true;
            UpdateSelection();
        }
    }

    private void OnActivityClick(object sender, RoutedEventArgs e) => App.Current.Window?.Navigate(Section.History);

    private void OnOverviewClick(object sender, RoutedEventArgs e) => App.Current.Window?.Navigate(Section.Overview);

    private void UpdateStrip(ScanResult result)
    {
        // GameModeOn has three states: true, false, or null when it could not be read. Each state
        // gets its own strip look.
        if (result.Settings?.GameModeOn is true)
        {
            SetStrip(StripGameBadge, StripGameState, StripGameDetail, BadgeKind.Success, "On", "SuccessBrush", "Read from Windows settings");
        }
        else if (result.Settings?.GameModeOn is false)
        {
            SetStrip(StripGameBadge, StripGameState, StripGameDetail, BadgeKind.Warning, "Off", "AmberBrush", "Recommended: turn on");
        }
        else
        {
            SetStrip(StripGameBadge, StripGameState, StripGameDetail, BadgeKind.None, "Could not check", "MutedTextBrush", "Windows Game Mode");
        }

        // NotMonitored and AttentionNeeded share the warning look. Any other value, including
        // null, shows "Could not check".
        switch (result.Settings?.Antivirus)
        {
            case SecurityHealth.Protected:
                SetStrip(StripSecurityBadge, StripSecurityState, StripSecurityDetail, BadgeKind.Success, "Protected", "SuccessBrush", "Real-time protection is on. TALVIDOR never changes it.");
                break;
            case SecurityHealth.NotMonitored:
            case SecurityHealth.AttentionNeeded:
                SetStrip(StripSecurityBadge, StripSecurityState, StripSecurityDetail, BadgeKind.Warning, "Needs attention", "AmberBrush", "Open Windows Security to check protection.");
                break;
            default:
                SetStrip(StripSecurityBadge, StripSecurityState, StripSecurityDetail, BadgeKind.None, "Could not check", "MutedTextBrush", "Windows Security status");
                break;
        }
    }

    private void SetStrip(StatusBadge badge, TextBlock state, TextBlock detail, BadgeKind kind, string text, string brushKey, string description)
    {
        badge.Kind = kind;
        state.Text = text;
        // The brush is looked up by key. FindResource throws if the key is missing.
        state.Foreground = (Brush)FindResource(brushKey);
        detail.Text = description;
    }

    private void OnScanButtonClick(object sender, RoutedEventArgs e)
    {
        if (_services.Scan.IsRunning)
        {
            // The same button starts and cancels a scan. The awaiting call in StartScan handles
            // whatever the cancelled scan returns.
            _services.Scan.Cancel();
        }
        else
        {
            StartScan();
        }
    }

    private void OnScanAgainClick(object sender, RoutedEventArgs e) => StartScan();

    private void OnRecommendationToggled(object sender, RoutedEventArgs e) => UpdateSelection();

    private void OnDetailsClick(object sender, RoutedEventArgs e)
    {
        // Only clicks whose element carries a Recommendation as DataContext are handled.
        if ((sender as FrameworkElement)?.DataContext is not Recommendation recommendation)
        {
            return;
        }

        _detailsFor = recommendation;
        // A recommendation with NeedsDetails opens the startup editor. Any other kind opens the
        // read-only change summary.
        if (recommendation.NeedsDetails)
        {
            // The snapshot is keyed by the entry objects, so cancelling restores each entry's own
            // earlier state.
            _selectionBeforeDetails = recommendation.StartupApps.ToDictionary(a => a, a => a.IsSelected);
            // Protected entries appear in a separate list, and its header shows only when that
            // list has items.
            StartupList.ItemsSource = recommendation.StartupApps.Where(a => !a.IsProtected).ToList();
            var protectedItems = recommendation.StartupApps.Where(a => a.IsProtected).ToList();
            ProtectedList.ItemsSource = protectedItems;
            ProtectedHeader.Visibility = protectedItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowPanel(DetailsPanel);
            return;
        }

        var settings = _services.Scan.Result?.Settings;
        // The switch fills the current value, the proposed value and the explanation in one step.
        // Power plan shows the scanned plan's name, and unknown kinds fall back to dashes and the
        // recommendation's own description.
        ChangeHeading.Text = recommendation.Title;
        (ChangeCurrent.Text, ChangeProposed.Text, ChangeExplanation.Text) = recommendation.Kind switch
        {
            RecommendationKind.BackgroundRecording => ("On", "Off", "Windows stops recording the last few minutes of gameplay in the background. You can still record clips yourself with Win + Alt + R."),
            RecommendationKind.GameMode => ("Off", "On", "Windows gives priority to the game you are playing and limits some background activity, such as update installs, while you play."),
            RecommendationKind.PowerPlan => (settings?.PowerPlan?.Name ?? "Current plan", "High performance", "The processor stays ready at higher speeds. This may increase power use, heat and fan noise, especially on laptops."),
            RecommendationKind.Dns => ("Current IPv4 resolver", "Best reliable measured resolver", "Compares DNS responses, keeps the current provider when no material improvement is measured, and saves automatic/manual configuration for restore. IPv6 is unchanged. This does not lower an established game connection’s ping."),
            _ => ("—", "—", recommendation.Description)
        };
        ShowPanel(ChangePanel);
    }

    private void OnSaveSelection(object sender, RoutedEventArgs e)
    {
        // Saving keeps the edits, so only the snapshot is dropped.
        _selectionBeforeDetails = null;
        _detailsFor?.Refresh();
        ShowReview();
    }

    private void OnCancelSelection(object sender, RoutedEventArgs e)
    {
        // No snapshot exists when the change panel was the one open, so cancelling then only
        // returns to review.
        if (_selectionBeforeDetails is not null)
        {
            foreach (var (app, value) in _selectionBeforeDetails)
            {
                app.IsSelected = value;
            }
        }

        _selectionBeforeDetails = null;
        _detailsFor?.Refresh();
        ShowReview();
    }

    private void OnBackToReview(object sender, RoutedEventArgs e)
    {
        // Leaving the details editor with Back counts as saving. From any other panel, Back just
        // returns to review.
        if (DetailsPanel.Visibility == Visibility.Visible)
        {
            OnSaveSelection(sender, e);
        }
        else
        {
            ShowReview();
        }
    }
}
