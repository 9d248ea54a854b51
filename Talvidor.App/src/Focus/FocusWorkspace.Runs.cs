using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;

namespace Talvidor.App.Focus;

internal sealed partial class FocusWorkspace : UserControl
{
    /// <summary>
    /// Runs one focus pass: pick the changes (the single DNS item when dnsOnly, only one kind when
    /// only is given), confirm a single-kind manual run, then apply with progress, record the run,
    /// rescan and end on the results page.
    /// </summary>
    private async Task Run(bool automatic, bool dnsOnly = false, RecommendationKind? only = null)
    {
        // Re-entry guard; a running scan would replace the recommendations under the run, so it
        // also returns.
        if (_busy || _services.Scan.IsRunning || _services.Optimizer.IsRunning) return;
        var selected = SelectRunChanges(_services.Scan.Result?.Recommendations ?? [], automatic, dnsOnly, only);
        // A manual run with nothing selected does nothing; an automatic run leaves the choice to
        // the optimizer.
        if (!automatic && selected.Count == 0) return;
        // Declining clears the selection so a later run cannot apply it silently.
        if (!automatic && only is not null && MainWindow.PromptOptimization(selected[0].Title) != true)
        {
            foreach (var recommendation in selected) recommendation.IsSelected = false;
            Render();
            return;
        }
        // A DNS-only run is a manual run of the single DNS item, so the optimizer does not treat
        // every other kind as selected.
        var runAutomatic = automatic && !dnsOnly;
        PrepareRunProgress(PlanChanges(_services.Scan.Result, selected, runAutomatic));
        // Progress<T> posts reports to the UI thread later; the gate stops a late report from
        // overwriting the final list.
        var accepting = true;
        try
        {
            var results = await _services.Optimizer.RunAsync(runAutomatic, selected, TrackResults(() => accepting));
            accepting = false;
            _results.Clear();
            _results.AddRange(results);
            // LastOptimizedAt is cleared when any action failed, so a partial run never counts as
            // a completed optimization.
            var failed = results.Any(r => r.Failed);
            var settings = App.Current.Settings with { FirstScanCompleted = true, WelcomeCompleted = true, LastOptimizedAt = failed ? null : DateTimeOffset.Now };
            if (settings != App.Current.Settings) App.Current.UpdateSettings(settings);
            // A silent rescan refreshes the recommendations against the new state.
            await _services.Scan.RunAsync(false);
        }
        catch (Exception exception) when (OptimizationEngine.Recoverable(exception))
        {
            _results.Add(new OptimizationResult("Optimizer", "Needs attention", exception.Message));
        }
        finally
        {
            accepting = false;
            _busy = false;
            Go("results");
        }
    }

    /// <summary>
    /// Amber for failures, lime for applied or restored, muted for anything else such as skipped.
    /// </summary>
    private static Brush ResultBrush(OptimizationResult result) => result.Failed ? FocusUI.Amber
        : result.Status is "Applied" or "Restored" ? FocusUI.Lime : FocusUI.Muted;

    /// <summary>
    /// Wraps a scan so cancellation, a null result and recoverable errors all become (false,
    /// message); markCompleted runs only on a non-null result.
    /// </summary>
    internal static async Task<(bool Completed, string? Failure)> CompleteScanAsync(
        Func<Task<ScanResult?>> run,
        Action markCompleted)
    {
        try
        {
            var completed = await run() is not null;
            if (!completed) return (false, "Scan cancelled. Run a new scan to finish checking your PC.");

            markCompleted();
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            return (false, "Scan cancelled. Run a new scan to finish checking your PC.");
        }
        catch (Exception exception) when (OptimizationEngine.Recoverable(exception))
        {
            return (false, exception.Message);
        }
    }

    internal async void StartScan()
    {
        if (_busy || _services.Scan.IsRunning) return;
        Go("scan");
        var completed = await CompleteScanAsync(
            () => _services.Scan.RunAsync(true),
            () => App.Current.UpdateSettings(App.Current.Settings with { FirstScanCompleted = true, WelcomeCompleted = true }));
        // The user may have navigated away during the await; leave their page alone.
        if (_page != "scan") return;

        if (completed.Completed) Go("overview");
        else { _message = completed.Failure; Render(); }
    }

    internal void ShowWelcome() => Go("welcome");

    internal static string CoverageCategoryTitle(OptimizationCoverageCategory category) => category switch
    {
        OptimizationCoverageCategory.Hardware => "Hardware",
        OptimizationCoverageCategory.Process => "Apps & processes",
        OptimizationCoverageCategory.GameConfiguration => "Game preferences",
        _ => "System"
    };

    /// <summary>
    /// UpdateSettings returns an error text or null; null means the save succeeded.
    /// </summary>
    private void SaveSettings(AppSettings value) { _message = App.Current.UpdateSettings(value) ?? "Preferences saved automatically"; Schedule(); }

    private void Toggle(Canvas host, string title, string text, string icon, double y, bool value, Action<bool> set, bool enabled = true)
    {
        FocusLayout.Glyph(host, icon, 28, y + 10, 35, enabled ? FocusUI.White : FocusUI.Muted);
        FocusLayout.Copy(host, title, 103, y, 233, 38, 20);
        FocusLayout.Copy(host, text, 103, y + 39, 233, 92, 18, FocusUI.Muted);
        var toggle = new CheckBox { Style = (Style)FindResource("FocusToggle"), IsChecked = value, IsEnabled = enabled };
        FocusLayout.At(host, toggle, 371, y + 12, 68, 34);
        toggle.Click += (_, _) => set(toggle.IsChecked == true);
        // The label is drawn once from the initial value and does not change on click; a disabled
        // toggle always reads "Not available".
        FocusLayout.Copy(host, enabled ? value ? "On" : "Off" : "Not available", 340, y + 56, 108, 33, 17, value && enabled ? FocusUI.Lime : FocusUI.Muted).TextAlignment = TextAlignment.Center;
    }

    private sealed record GameDraft(string Identity, string Name, string Executable, string Arguments, string WorkingDirectory);
}
