using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Actions;
using Talvidor.App.Infrastructure;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;

namespace Talvidor.App.Focus;

internal sealed partial class FocusWorkspace : UserControl
{
    /// <summary>
    /// Runs one focus pass: optional scan, pick a single recommendation when dnsOnly or only is
    /// given, confirm unless automatic, then apply and turn the results into one summary message.
    /// </summary>
    private async Task Run(bool automatic, bool dnsOnly = false, RecommendationKind? only = null)
    {
        // Re-entry guard; _busy is cleared only in finally, so every early return below still
        // releases it.
        if (_busy) return;
        _busy = true;
        LoadStorageReport();
        Render();
        try
        {
            if (!_services.Scan.IsRunning) await _services.Scan.RunAsync(false);
            // Checked again after the await because the scan may still be running; then nothing is
            // selected and the later check returns.
            if (!_services.Scan.IsRunning)
            {
                // For DNS the Check-tier card sorts first, with Key as tie-breaker. First() throws
                // when neither DNS card is present.
                var selected = dnsOnly
                    ? _services.Scan.Scan.Recommendations.Where(r =>
                            r.Key is "card.dns_cloudflare" or "card.dns_adguard").ToArray()
                        .OrderByDescending(r => r.Impact == ImpactTier.Check).ThenBy(r => r.Key).First()
                    : only is null
                        ? null
                        : _services.Scan.Scan.Recommendations.FirstOrDefault(r => r.Kind == only);
                if (selected is not null)
                {
                    _selected = [selected.Kind];
                    _dnsOnlyRun = dnsOnly;
                    // Progress rows cover the whole step chain the engine may touch for these
                    // kinds, not just the picked one.
                    _progressKinds = selected.Kind is RecommendationKind.HighestPerformance or RecommendationKind.Defaults
                        ? [RecommendationKind.RestoreBalanced, RecommendationKind.HighestPerformance, RecommendationKind.CleanRestartCpuDefault, RecommendationKind.Defaults]
                        : selected.Kind == RecommendationKind.GameDirectX
                            ? [RecommendationKind.BrowserGraphics, RecommendationKind.GameDirectX]
                            : [selected.Kind];
                    // Declining clears the selection so a later run cannot apply it silently.
                    if (!automatic && MainWindow.PromptOptimization(selected.Title) != true) { _selected = []; return; }
                }
            }
            if (_services.Scan.IsRunning || _services.Optimizer.IsRunning) return;
            // A DNS run must resolve to exactly one DNS kind; anything else is reported through
            // the scan instead of applying.
            if (dnsOnly && (_selected.Count != 1 || _selected[0] is not
                    (RecommendationKind.DnsCloudflare or RecommendationKind.DnsAdGuard)))
            { _services.Scan.Scan.Fail("no_safe_action", "DNS is not one safe recommendation."); return; }
            if (only == RecommendationKind.BrowserGraphics && _selected.Count != 1)
            { _services.Scan.Scan.Fail("no_safe_action", "Browser graphics is not available."); return; }
            _results = await _services.Optimizer.RunAsync(_selected, _services.Scan.Scan);
            var engineMessage = _services.Optimizer.FailureMessage;
            // Failed means the engine failed or any result did; mixed means at least one change
            // also landed, which gets its own wording.
            var failed = _services.Optimizer.State == OptimizationState.Failed || _results.Any(r => r.Failed);
            var mixed = _results.Any(r => r.Failed) && _results.Any(r => r.Status is "Applied" or "Restored");
            _message = failed && !mixed ? engineMessage ?? "Focus failed. No new risky changes were started."
                : mixed ? "Some changes finished. You can keep them or undo like before."
                : _selected.Count == 0 ? "Chosen checks are already clear. Nothing changed."
                : "Done. Undo is available for every change.";
            // A failure message that asks for a new scan triggers that rescan right away.
            if (_message.Contains("Run a new scan", StringComparison.OrdinalIgnoreCase)) await _services.Scan.RunAsync(false);
            App.Current.UpdateSettings(App.Current.Settings with { FirstScanCompleted = true, WelcomeCompleted = true });
            Go("overview");
        }
        catch (Exception exception) when (OptimizationEngine.Recoverable(exception))
        {
            _services.Scan.Scan.Fail("game_running", exception.Message);
            _message = exception.Message;
            Go("overview");
        }
        finally { _busy = false; Render(); }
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

    internal static string aah(OptimizationCoverageCategory category) => category switch
    {
        OptimizationCoverageCategory.Hardware => "Hardware",
        OptimizationCoverageCategory.Process => "Apps & processes",
        OptimizationCoverageCategory.GameConfiguration => "Game preferences",
        _ => "System"
    };

    /// <summary>
    /// UpdateSettings returns an error text or null; null means the save succeeded.
    /// </summary>
    private void aba(AppSettings value) { _message = App.Current.UpdateSettings(value) ?? "Preferences saved automatically"; Schedule(); }

    private void abb(Canvas host, string title, string text, string icon, double y, bool value, Action<bool> set, bool enabled = true)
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
