using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;

namespace Talvidor.App.Focus;

internal sealed partial class FocusWorkspace : UserControl
{
    private readonly AppServices _services;
    private readonly MainWindow _window;
    private string? _message;
    // True from PrepareRunProgress or PrepareRestoreProgress until the run ends on the results page.
    private bool _busy;
    private bool _rendering;
    // Set by a restore, so the progress and results pages read as Activity.
    private bool _restoring;
    private int _restorePreviewRevision;
    private OptimizationPreview? _preview;
    private GpuInfo? _selectedGpu;
    private LocalGame? _selectedGame;
    // Hardware page pause: the chart stops drawing while the metrics keep running.
    private bool _freeze;

    // The Startup page's entries and the controls UpdateStartupSelection keeps in step with them;
    // replaced on every render of that page.
    private IReadOnlyList<StartupEntry> _startupEntries = [];
    private TextBlock? _startupSelectionText;
    private TextBlock? _startupCountText;
    private Button? _startupApply;

    /// <summary>
    /// Applies the checked system recommendations as a manual run; optional kinds are left out.
    /// </summary>
    private void ApplySystemRecommendations() => RunSelected();

    /// <summary>
    /// Counts the entries that are selected and can be selected, writes the count into the Startup
    /// page and enables Apply only when something is selected and no run is active.
    /// </summary>
    private void UpdateStartupSelection()
    {
        var count = _startupEntries.Count(e => e.IsSelected && e.CanSelect);
        if (_startupSelectionText is not null) _startupSelectionText.Text = count == 0 ? "Nothing selected" : $"{count} {(count == 1 ? "app" : "apps")}";
        if (_startupCountText is not null) _startupCountText.Text = $"{count} selected";
        if (_startupApply is not null) _startupApply.IsEnabled = !_busy && count > 0;
    }

    private void ApplyStartupSelections() => RunSelected(RecommendationKind.StartupApps);

    /// <summary>
    /// Clears every startup selection, then rebuilds the page through navigation.
    /// </summary>
    private void ClearStartupSelections()
    {
        foreach (var entry in _startupEntries) entry.IsSelected = false;
        Go("optimize");
    }

    /// <summary>
    /// Stores each progress report in _results by Title, the key the planned rows use, and redraws
    /// the progress page. Progress&lt;T&gt; posts reports later, so none is taken once
    /// <paramref name="accepting"/> turns false and the final list has replaced them.
    /// </summary>
    private IProgress<OptimizationResult> TrackResults(Func<bool> accepting) => new Progress<OptimizationResult>(result =>
    {
        if (!accepting()) return;
        var index = _results.FindIndex(r => r.Title == result.Title);
        if (index < 0) _results.Add(result);
        else _results[index] = result;
        if (_page == "progress") Render();
    });

    /// <summary>
    /// Shows the details of one recommendation row in a dialog, without leaving the page: current
    /// and proposed values and what the change does.
    /// </summary>
    private void ShowRecommendationDetails(string category, string title, string description)
    {
        var settings = _services.Scan.Result?.Settings;
        var recommendation = _services.Scan.Result?.Recommendations.FirstOrDefault(r => r.Title == title);
        var (current, proposed) = recommendation is null ? ("—", "—") : Proposed(recommendation, settings);
        var explanation = recommendation?.Kind switch
        {
            RecommendationKind.BackgroundRecording => "Windows stops recording the last few minutes of gameplay in the background. You can still record clips yourself with Win + Alt + R.",
            RecommendationKind.GameMode => "Windows gives priority to the game you are playing and limits some background activity, such as update installs, while you play.",
            RecommendationKind.PowerPlan => "The processor stays ready at higher speeds. This may increase power use, heat and fan noise, especially on laptops.",
            RecommendationKind.Dns => "Compares DNS responses, keeps the current provider when no material improvement is measured, and saves automatic/manual configuration for restore. IPv6 is unchanged. This does not lower an established game connection’s ping.",
            _ => null
        };
        var text = $"{description}\n\nCurrent: {current}\nProposed: {proposed}" +
            (explanation is null ? "" : $"\n\n{explanation}") +
            (recommendation?.Warning is { } warning ? $"\n\n{warning}." : "") +
            "\n\nThe original value is saved before the change and can be restored in Activity.";
        MessageBox.Show(_window, text, $"{category} · {title}");
    }

    /// <summary>
    /// First-run screen: scan now, or explore first, which records the welcome as seen so it does
    /// not return at the next launch. The startup and tray choices are offered here as well.
    /// </summary>
    private FrameworkElement WelcomePage()
    {
        var page = FocusLayout.Surface();
        var settings = App.Current.Settings;
        var hero = FocusLayout.Plate(page, "welcome-main", 0, 0, 1438, 560);
        FocusLayout.At(hero, FocusUI.Mark(96), 28, 36, 110, 84);
        FocusLayout.Eyebrow(hero, "Welcome to TALVIDOR", 28, 150, 700);
        FocusLayout.Title(hero, "Let's check your PC.", 28, 184, 1380, 72, 96);
        FocusLayout.Copy(hero, "A short scan reads your hardware, Windows settings, startup apps and network. Nothing is changed until you choose to apply it, and original values are saved first.", 28, 292, 1050, 70, 22, FocusUI.Muted);
        FocusLayout.Action(hero, "Scan my PC  →", StartScan, 28, 410, 273, 60, true, !_busy && !_services.Scan.IsRunning);
        FocusLayout.Action(hero, "Explore first", () =>
        {
            App.Current.UpdateSettings(App.Current.Settings with { WelcomeCompleted = true });
            Go("overview");
        }, 330, 410, 230, 60);

        var launch = FocusLayout.Plate(page, "welcome-launch", 0, 578, 476, 220);
        FocusLayout.Eyebrow(launch, "Startup");
        Toggle(launch, "Launch with Windows", LifecycleHooks.IsInstalled ? "Start at sign-in and restart automatically if closed." : "Start TALVIDOR in the tray at sign-in.", "Icon.Windows", 70, StartupRegistration.IsEnabled(),
            v => { _message = App.SetLaunchAtSignIn(v) ?? "Preferences saved automatically"; Schedule(); });
        var tray = FocusLayout.Plate(page, "welcome-tray", 490, 578, 476, 220);
        FocusLayout.Eyebrow(tray, "Tray");
        Toggle(tray, "Close to system tray", "Keep TALVIDOR running in the system tray when closing the window.", "Icon.Download", 70, settings.CloseToTray,
            v => SaveSettings(App.Current.Settings with { CloseToTray = v }));
        if (_message != null) FocusLayout.Copy(page, _message, 0, 812, 1370, 28, 16, FocusUI.Muted);
        return page;
    }

    /// <summary>
    /// The scan's steps with their badges, the overall progress, Cancel while running and Scan
    /// again once it stopped. A cancel or failure message from StartScan is shown in the footer.
    /// </summary>
    private FrameworkElement ScanPage()
    {
        var page = FocusLayout.Surface();
        var scan = _services.Scan;
        // StartScan renders this page before the scan reports running, so only a message marks a
        // stopped scan.
        var stopped = !scan.IsRunning && _message is not null;
        var header = FocusLayout.Plate(page, "scan-header", 0, 0, 1438, 200);
        SectionHeading(header, "First scan", stopped ? "Scan stopped." : "Reading your PC…", "The scan only reads settings. Nothing is changed.");

        var progress = FocusLayout.Plate(page, "scan-progress", 0, 214, 1438, 110);
        FocusLayout.Eyebrow(progress, "Progress", 28, 16);
        FocusLayout.Title(progress, $"{scan.ProgressText}%", 28, 44, 200, 40, 56);
        FocusLayout.At(progress, new Border { Background = FocusUI.Line, CornerRadius = new CornerRadius(4) }, 240, 60, 1160, 8);
        FocusLayout.At(progress, new Border { Background = stopped ? FocusUI.Amber : FocusUI.Lime, CornerRadius = new CornerRadius(4) }, 240, 60, Math.Clamp(scan.Progress, 0, 1) * 1160, 8);

        var steps = FocusLayout.Plate(page, "scan-steps", 0, 338, 1438, 420);
        FocusLayout.Eyebrow(steps, "Checks", 24, 14);
        FocusLayout.LineAt(steps, 24, 52, 1388);
        var rows = scan.Steps.Select(step => (UIElement)FocusLayout.Cells([64, 70, -1, 240],
            new Controls.StatusBadge { Kind = step.Badge, Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Left },
            FocusUI.Icon(step.Icon, 34),
            FocusLayout.Description(step.Title, step.Detail),
            FocusUI.Text(step.StatusText, 18, step.Badge switch
            {
                Controls.BadgeKind.Success => FocusUI.Lime,
                Controls.BadgeKind.Warning => FocusUI.Amber,
                _ => FocusUI.Muted
            }))).ToList();
        FocusLayout.At(steps, FocusLayout.Table(rows, 56), 24, 54, 1388, 356);

        var footer = FocusLayout.Plate(page, "scan-footer", 0, 772, 1438, 100);
        FocusLayout.Copy(footer, _message ?? "Each check is held on screen briefly so you can follow it.", 26, 32, 860, 36, 18, _message is null ? FocusUI.Muted : FocusUI.Amber);
        FocusLayout.Action(footer, "Cancel scan", scan.Cancel, 900, 22, 240, 56, enabled: scan.IsRunning);
        FocusLayout.Action(footer, "Scan again  →", StartScan, 1160, 22, 250, 56, true, !scan.IsRunning && !_busy);
        return page;
    }

    /// <summary>
    /// One row per planned change, matched by title to the results as they arrive; rows without a
    /// result read "Waiting". Reports that match no planned row are listed after them. The page
    /// offers no navigation while the run is active.
    /// </summary>
    private FrameworkElement ProgressPage()
    {
        var page = FocusLayout.Surface();
        var header = FocusLayout.Plate(page, "progress-header", 0, 0, 1438, 200);
        SectionHeading(header, _restoring ? "Activity" : "Optimize", _restoring ? "Restoring your setting." : "Applying your changes.",
            "Original values are saved before each change, and every result is verified.");

        var done = _planned.Count(p => _results.Any(r => r.Title == p.Target && r.Status != "Working"));
        var table = FocusLayout.Plate(page, "progress-table", 0, 214, 1438, 560);
        double[] widths = [-1, 220, 40, 220, 220];
        FocusLayout.At(table, FocusLayout.Status($"{done} of {_planned.Count} finished", _busy ? FocusUI.Amber : FocusUI.Lime, true), 24, 14, 600, 34);
        FocusLayout.At(table, FocusLayout.Cells(widths, FocusUI.Label("Change"), FocusUI.Label("Current"), FocusUI.Label(""), FocusUI.Label("Proposed"), FocusUI.Label("Status")), 24, 60, 1388, 30);
        FocusLayout.LineAt(table, 24, 92, 1388);
        var rows = new List<UIElement>();
        foreach (var (target, current, recommended) in _planned)
        {
            var result = _results.FirstOrDefault(r => r.Title == target);
            rows.Add(FocusLayout.Cells(widths,
                FocusLayout.Description(target, result?.Detail ?? "Waiting for the earlier steps."),
                FocusUI.Text(current, 18), FocusUI.Text("→", 22, FocusUI.Muted), FocusUI.Text(recommended, 18, FocusUI.Lime),
                FocusUI.Text(result?.Status ?? "Waiting", 18, result is null ? FocusUI.Muted : ResultBrush(result))));
        }
        foreach (var result in _results.Where(r => !_planned.Any(p => p.Target == r.Title)))
            rows.Add(FocusLayout.Cells(widths,
                FocusLayout.Description(result.Title, result.Detail), FocusUI.Text("—", 18), FocusUI.Text("", 18), FocusUI.Text("—", 18),
                FocusUI.Text(result.Status, 18, ResultBrush(result))));
        if (rows.Count == 0) rows.Add(FocusUI.Text("Preparing the changes…", 20, FocusUI.Muted));
        FocusLayout.At(table, FocusLayout.Table(rows, 68), 24, 94, 1388, 452);

        var footer = FocusLayout.Plate(page, "progress-footer", 0, 788, 1438, 84);
        FocusLayout.Glyph(footer, "Icon.Info", 26, 27, 28, FocusUI.Muted);
        FocusLayout.Copy(footer, "Keep TALVIDOR open until the run finishes. The results appear here when every change is verified.", 72, 24, 1340, 36, 18, FocusUI.Muted);
        return page;
    }

    /// <summary>
    /// The finished run's results: status, detail and the verified value. A restore also states
    /// its outcome against the previewed change. Links lead to Activity and the overview.
    /// </summary>
    private FrameworkElement ResultsPage()
    {
        var page = FocusLayout.Surface();
        var failed = _results.Any(r => r.Failed);
        var applied = _results.Count(r => r.Status is "Applied" or "Restored");
        var changed = applied > 0;
        var mixed = failed && changed;
        var header = FocusLayout.Plate(page, "results-header", 0, 0, 1438, 222);
        SectionHeading(header, _restoring ? "Activity" : "Optimize",
            _restoring ? failed ? "Restore needs attention." : "Restore complete." : failed ? "Optimization needs attention." : "Optimization complete.");
        // A restore states its outcome against the preview; an optimization run sums up its
        // results.
        var summary = _restoring && _preview is { } preview && _results.FirstOrDefault() is { } restored
            ? FocusOptimizationPresentation.RestoreOutcome(preview, restored)
            : failed && !mixed ? "Focus failed. No new risky changes were started."
            : mixed ? "Some changes finished. You can keep them or undo like before."
            : !changed ? "Chosen checks are already clear. Nothing changed."
            : "Done. Undo is available for every change.";
        FocusLayout.Copy(header, summary, 28, 132, 1380, 60, 21, failed ? FocusUI.Amber : FocusUI.Muted);

        var table = FocusLayout.Plate(page, "results-table", 0, 236, 1438, 540);
        FocusLayout.Copy(table, $"{applied} {(_restoring ? "restored" : "applied")} · {_results.Count(r => r.Failed)} need attention", 24, 14, 800, 30, 20, null, true);
        FocusLayout.At(table, FocusLayout.Cells([-1, 260, 220], FocusUI.Label("Change"), FocusUI.Label("Value"), FocusUI.Label("Status")), 24, 56, 1388, 30);
        FocusLayout.LineAt(table, 24, 88, 1388);
        var rows = new List<UIElement>();
        foreach (var result in _results)
        {
            var planned = _planned.FirstOrDefault(p => p.Target == result.Title).Recommended;
            rows.Add(FocusLayout.Cells([-1, 260, 220],
                FocusLayout.Description(result.Title, result.Detail),
                FocusUI.Text(FocusOptimizationPresentation.ResultValue(result, planned), 18, result.Failed ? FocusUI.Muted : FocusUI.Lime),
                FocusUI.Text(result.Status, 18, ResultBrush(result))));
        }
        if (rows.Count == 0) rows.Add(FocusUI.Text("No changes were reported.", 20, FocusUI.Muted));
        FocusLayout.At(table, FocusLayout.Table(rows, 68), 24, 90, 1388, 436);

        var footer = FocusLayout.Plate(page, "results-footer", 0, 790, 1438, 86);
        FocusLayout.Copy(footer, "Saved changes can be restored in Activity.", 26, 26, 760, 34, 18, FocusUI.Muted);
        FocusLayout.Action(footer, "View activity  →", () => _window.Navigate(Section.History), 900, 15, 250, 56, true);
        FocusLayout.Action(footer, "Back to overview", () => _window.Navigate(Section.Overview), 1170, 15, 240, 56);
        return page;
    }
}
