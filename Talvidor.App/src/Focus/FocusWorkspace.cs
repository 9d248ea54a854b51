/*
 * Builds the overview page and the System tab of the optimize page as fixed-coordinate canvases,
 * and runs a batch of selected hardware or game-setting changes. The pages read scan results,
 * hardware details and live metrics from `_services`. User actions are routed to window
 * navigation, tab changes or `Go` with a page key. `RunHardwareAsync` streams per-item results
 * into `_results` while the progress page is showing, then replaces them with the final list and
 * moves to the results page even on failure. `Proposed`, `DisplayGpuModels`, `Memory` and `Ram`
 * are shared formatting helpers used by the overview, the System tab and the hardware rows.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Focus;

/// <summary>Desktop implementation shared by every frameless Focus screen.</summary>
internal sealed partial class FocusWorkspace : UserControl
{
    private async void RunHardwareAsync()
    {
        // Does nothing while another run is busy, the optimizer is already running, or nothing is
        // selected.
        if (_busy || _services.Optimizer.IsRunning || _hardwareSelection.Count == 0) return;
        // The selection is copied to an array so that clearing `_hardwareSelection` in the finally
        // block cannot change what was handed to the optimizer.
        var selected = _hardwareSelection.ToArray();
        // Assessments keep the order of `_hardwareOptions` and are matched to the selection by
        // `Key`.
        var assessments = _hardwareOptions.Where(a => selected.Contains(a.Key)).ToArray();
        PrepareRunProgress(assessments.Select(a => (a.Title, a.CurrentText, a.TargetText)).ToList());
        // `Progress<T>` posts its callbacks through the captured synchronization context, so
        // reports can arrive after the await has finished; this flag drops those late reports so
        // they cannot overwrite the final list.
        var accepting = true;
        try
        {
            IReadOnlyList<OptimizationResult> results;
            IProgress<OptimizationResult> progress = new Progress<OptimizationResult>(result =>
            {
                if (!accepting) return;
                // Results are matched by title: a second report for the same title replaces the
                // earlier row instead of adding a duplicate.
                var index = _results.FindIndex(r => r.Title == result.Title);
                if (index < 0) _results.Add(result);
                else _results[index] = result;
                // Re-renders only while the progress page is still showing, so reports arriving on
                // another page just update the list.
                if (_page == "progress") Render();
            });
            // The "Games" kind passes the selected keys, while every other kind passes the full
            // assessment objects.
            results = _hardwareKind == "Games"
                ? await _services.Optimizer.ApplyGameSettingsAsync(selected, progress)
                : await _services.Optimizer.ApplyHardwareAsync(assessments, progress);
            // Late reports are shut off before the streamed rows are replaced with the optimizer's
            // returned list.
            accepting = false;
            _results.Clear();
            _results.AddRange(results);
        }
        catch (Exception exception) when (OptimizationEngine.Recoverable(exception))
        {
            // A recoverable failure is added as a single "Needs attention" row carrying the
            // exception message; other exceptions are not caught here, although the finally block
            // still runs.
            _results.Add(new OptimizationResult(_hardwareKind == "Games" ? "Game preferences" : "Hardware settings", "Needs attention", exception.Message));
        }
        finally
        {
            // This runs on success and failure alike: it clears the selection, resets `_busy` and
            // always ends on the results page.
            accepting = false;
            _hardwareSelection.Clear();
            _busy = false;
            Go("results");
        }
    }
    internal static IReadOnlyList<GpuInfo> DisplayGpuModels(IEnumerable<GpuInfo> adapters)
    {
        // Graphics adapters Windows reports for one product are usually shell/render endpoints.
        // Keep the distinct model without repeating the same component three times.
        return adapters.DistinctBy(g => (g.Vendor, g.Name, g.DriverVersion, g.DedicatedMemoryBytes)).ToList();
    }
    /// <summary>
    /// Zero dedicated bytes are labelled as integrated graphics; otherwise the bytes are divided by
    /// 1024³ and shown with at most one decimal, for example 1610612736 gives "1.5 GB dedicated
    /// memory".
    /// </summary>
    private static string Memory(GpuInfo gpu) => gpu.DedicatedMemoryBytes == 0 ? "Integrated graphics" : $"{gpu.DedicatedMemoryBytes / 1024d / 1024 / 1024:0.#} GB dedicated memory";
    /// <summary>
    /// A null snapshot or a null `InstalledMemoryGb` gives the fallback text; otherwise the value
    /// is rounded to a whole number by the "0" format.
    /// </summary>
    private static string Ram(HardwareSnapshot? hardware) => hardware?.InstalledMemoryGb is { } gb ? $"{gb:0} GB memory" : "Memory not identified";
    /// <summary>
    /// The title width of `canvas.Width - 56` leaves a 28-pixel margin on each side, and the
    /// subtitle is drawn at y 132 only when one is given.
    /// </summary>
    private static void SectionHeading(Canvas canvas, string eyebrow, string title, string? subtitle = null, double size = 64)
    {
        FocusLayout.Eyebrow(canvas, eyebrow, 28, 18, 700); FocusLayout.Title(canvas, title, 28, 51, canvas.Width - 56, size);
        if (subtitle != null) FocusLayout.Copy(canvas, subtitle, 28, 132, canvas.Width - 56, 34, 22, FocusUI.Muted);
    }
    /// <summary>
    /// Each button's click passes its own name to `change`, because the foreach variable is
    /// captured per iteration. The solid style marks only the active tab with "FocusPrimary", while
    /// the tab style marks it through `Tag = "Selected"`.
    /// </summary>
    private FrameworkElement Tabs(string[] names, string active, Action<string> change, bool solid = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var name in names)
        {
            var button = FocusUI.Button(name, () => change(name));
            button.MinWidth = 132;
            button.MinHeight = 46; button.Padding = new Thickness(solid ? 18 : 26, 8, solid ? 18 : 26, 8);
            if (solid)
            {
                if (name == active) button.Style = (Style)FindResource("FocusPrimary");
                button.MinWidth = 132;
            }
            else
            {
                button.Style = (Style)FindResource("FocusTab"); button.Tag = name == active ? "Selected" : null;
            }
            button.Margin = new Thickness(0, 0, solid ? 4 : 0, 0); panel.Children.Add(button);
        }
        return panel;
    }
    /// <summary>
    /// The optimize page always shows these four tabs; the button for `_tab` is highlighted and
    /// clicks go to `ChangeTab`.
    /// </summary>
    private FrameworkElement OptimizationTabs(bool solid = false) => Tabs(["System", "Graphics", "Network", "Startup"], _tab, ChangeTab, solid);
    /// <summary>
    /// Rows stack downward from y 62, adding 86 pixels per row in compact mode and 92 otherwise.
    /// `Add` updates the shared `y` and draws a separator under each row.
    /// </summary>
    private void HardwareRows(Canvas panel, bool compact = false, bool includeCpu = true)
    {
        var hardware = _services.Hardware;
        double y = 62;
        void Add(string title, string detail, string icon)
        {
            FocusLayout.Glyph(panel, icon, 30, y + 12, 44); FocusLayout.Copy(panel, title, 122, y + 7, panel.Width - 146, 30, 18.5); FocusLayout.Copy(panel, detail, 122, y + 39, panel.Width - 146, 25, 17, FocusUI.Muted);
            y += compact ? 86 : 92; FocusLayout.LineAt(panel, 26, y, panel.Width - 52);
        }
        // When no snapshot exists, the CPU row shows the fallback name with an empty detail line.
        if (includeCpu) Add(hardware?.CpuName ?? "Processor not identified", hardware == null ? "" : $"{hardware.LogicalProcessors} logical processors", "Icon.Cpu");
        // Compact mode lists only `PrimaryGpu`, or no GPU row when it is null; full mode lists
        // every deduplicated adapter.
        foreach (var gpu in compact ? hardware?.PrimaryGpu is { } primary ? [primary] : [] : DisplayGpuModels(hardware?.Gpus ?? [])) Add(gpu.Name, Memory(gpu), "Icon.Gpu");
        Add(Ram(hardware), "Installed memory", "Icon.Ram");
    }
    /// <summary>
    /// Nullable booleans become "On" or "Off", and a missing snapshot or value becomes "Unknown".
    /// Any kind other than these three gets a dash on both sides.
    /// </summary>
    internal static (string Current, string Proposed) Proposed(Recommendation r, WindowsSettingsSnapshot? settings) => r.Kind switch
    {
        RecommendationKind.GameMode => (settings?.GameModeOn is { } on ? on ? "On" : "Off" : "Unknown", "On"),
        RecommendationKind.BackgroundRecording => (settings?.BackgroundRecordingOn is { } on ? on ? "On" : "Off" : "Unknown", "Off"),
        RecommendationKind.PowerPlan => (settings?.PowerPlan?.Name ?? "Unknown", "High performance"),
        _ => ("—", "—")
    };
    private FrameworkElement OverviewPage()
    {
        var canvas = FocusLayout.Surface(); var state = _services.Status;
        // `IsGreen` picks the heading, the status colour and which primary action the hero button
        // runs.
        bool ready = state.IsGreen;
        var hero = FocusLayout.Plate(canvas, "overview-hero", 0, 0, 878, 309);
        SectionHeading(hero, ready ? "Good to go" : "System overview", ready ? "Ready when you are." : "Review your setup.", size: 64);
        // The four named phases get fixed text; every other phase falls back to the ready text or
        // a count, for example a count of 1 gives "1 improvement available".
        string status = state.Phase switch { OptimizationPhase.NotScanned => "Not scanned yet", OptimizationPhase.Scanning => "Reading your PC…", OptimizationPhase.NeedsAttention => "A change needs attention", OptimizationPhase.Unconfirmed => "Some checks could not be confirmed", _ => ready ? "Supported settings verified" : $"{state.Count} {(state.Count == 1 ? "improvement" : "improvements")} available" };
        FocusLayout.At(hero, FocusLayout.Status(status, ready ? FocusUI.Lime : FocusUI.Amber, true), 30, 140, 790, 36);
        FocusLayout.Copy(hero, "A few small changes for your next session.", 30, 184, 780, 30, 21, FocusUI.Muted);
        // When ready, the button starts a new scan; otherwise it calls `RunAutomatic(false)`.
        FocusLayout.Action(hero, ready ? "Run a new scan" : "Optimize now  →", () => { if (ready) StartScan(); else RunAutomatic(false); }, 30, 232, 273, 56, true);
        FocusLayout.Action(hero, "Review changes", () => _window.Navigate(Section.Optimize), 330, 232, 230, 56);

        var hardware = FocusLayout.Plate(canvas, "overview-hardware", 892, 0, 546, 309);
        FocusLayout.Eyebrow(hardware, "Your PC", 24, 16, 700); FocusLayout.TextAction(hardware, "View details  →", () => _window.Navigate(Section.Hardware), 360, 15, 160, 30);
        HardwareRows(hardware, true);
        var metrics = _services.Metrics;
        FocusLayout.Metric(canvas, "overview-cpu", 0, 324, 471, 154, "CPU usage", metrics, nameof(metrics.CpuText), metrics.Cpu, "%", _services.Hardware?.CpuName, () => _window.Navigate(Section.Hardware));
        FocusLayout.Metric(canvas, "overview-gpu", 485, 324, 470, 154, "GPU usage", metrics, nameof(metrics.GpuText), metrics.Gpu, "%", _services.Hardware?.PrimaryGpu?.Name, () => _window.Navigate(Section.Hardware));
        FocusLayout.Metric(canvas, "overview-memory", 969, 324, 469, 154, "Memory usage", metrics, nameof(metrics.RamPercentText), metrics.RamPercent, "%", Ram(_services.Hardware), () => _window.Navigate(Section.Hardware));

        // Optional kinds are left out; a missing scan result gives an empty list, so the plate
        // shows "0 pending" and the placeholder row.
        var recommendations = (_services.Scan.Result?.Recommendations ?? []).Where(r => !OptimizationStatusRules.IsOptional(r.Kind)).ToList();
        var todo = FocusLayout.Plate(canvas, "overview-recommendations", 0, 493, 848, 248);
        FocusLayout.Eyebrow(todo, "Recommended changes", 24, 14, 700);
        FocusLayout.Copy(todo, $"{recommendations.Count} pending", 675, 16, 145, 24, 16, FocusUI.Amber);
        FocusLayout.LineAt(todo, 24, 54, 798);
        var rows = new List<UIElement>();
        foreach (var r in recommendations)
        {
            var values = Proposed(r, _services.Scan.Result?.Settings);
            rows.Add(FocusLayout.Cells([76, -1, 82, 40, 190], FocusUI.Icon(r.Icon, 38), FocusLayout.Description(r.Title, r.Description), FocusUI.Text(values.Current), FocusUI.Text("→", 22, FocusUI.Muted), FocusUI.Text(values.Proposed, 18, FocusUI.Lime)));
        }
        if (rows.Count == 0) rows.Add(FocusUI.Text(ready ? "No further changes recommended." : "Run a scan to review current settings.", 19, FocusUI.Muted));
        FocusLayout.At(todo, FocusLayout.Table(rows, 62), 24, 57, 798, 175);

        var activity = FocusLayout.Plate(canvas, "overview-activity", 862, 493, 576, 248);
        FocusLayout.Eyebrow(activity, "Recent activity", 24, 14, 700);
        FocusLayout.TextAction(activity, "View history  →", () => _window.Navigate(Section.History), 358, 14, 190, 30);
        FocusLayout.LineAt(activity, 24, 54, 526);
        // Only the first history entry is shown; the link reads "Review" when it can be restored
        // and "View" otherwise.
        var last = History().FirstOrDefault();
        FocusLayout.Glyph(activity, "Icon.Restore", 28, 72, 30);
        FocusLayout.Copy(activity, last?.Title ?? "No changes yet", 100, 65, 330, 29, 18);
        FocusLayout.Copy(activity, last?.TimeText ?? "Changes will appear here.", 100, 96, 330, 24, 16, FocusUI.Muted);
        if (last != null) FocusLayout.TextAction(activity, last.CanRestore ? "Review" : "View", () => PreviewRestore(last), 445, 67, 85, 36);

        var games = FocusLayout.Plate(canvas, "overview-games", 0, 756, 1438, 116);
        FocusLayout.Eyebrow(games, "Your games", 24, 11, 700);
        // At most three games are shown, each offset 416 pixels to the right of the one before.
        var list = GameLibrary.Read().Take(3).ToList();
        if (list.Count == 0) FocusLayout.Copy(games, "Add your installed games to launch them from one place.", 28, 50, 1070, 38, 19, FocusUI.Muted);
        for (int i = 0; i < list.Count; i++)
        {
            var game = list[i];
            FocusLayout.Glyph(games, "Icon.Gamepad", 30 + i * 416, 48, 44);
            FocusLayout.TextAction(games, game.Name, () => TryLaunch(game), 96 + i * 416, 45, 290, 35);
        }
        FocusLayout.TextAction(games, "Add game  +", AddGame, 1280, 51, 135, 35);
        return canvas;
    }
    private FrameworkElement OptimizePage()
    {
        // Any unrecognised tab value falls back to the System tab.
        return _tab switch { "Graphics" => GraphicsPage(), "Network" => NetworkPage(), "Startup" => StartupPage(), _ => SystemPage() };
    }
    private FrameworkElement SystemPage()
    {
        var canvas = FocusLayout.Surface();
        var main = FocusLayout.Plate(canvas, "system-main", 0, 0, 1031, 780); SectionHeading(main, "Optimize", "Choose what to improve.", "Supported changes for this PC.");
        FocusLayout.At(main, OptimizationTabs(), 26, 170, 710, 50); FocusLayout.TextAction(main, "More preferences  ›", () => Go("preferences"), 760, 171, 245, 41); FocusLayout.LineAt(main, 26, 217, 978);
        var recommendations = (_services.Scan.Result?.Recommendations ?? []).Where(r => !OptimizationStatusRules.IsOptional(r.Kind)).ToList();
        var summary = FocusLayout.Plate(main, "system-summary", 26, 238, 979, 55);
        FocusLayout.At(summary, FocusLayout.Status($"{recommendations.Count} recommended", FocusUI.Amber, true), 15, 10, 224, 34);
        FocusLayout.Glyph(summary, "Icon.Document", 291, 12, 30);
        FocusLayout.Copy(summary, "Original settings saved before changes", 342, 7, 600, 40, 18, FocusUI.Muted);
        var panel = FocusLayout.Plate(main, "system-table", 17, 311, 997, 264);
        FocusLayout.At(panel, FocusLayout.Cells([494, 154, -1], FocusUI.Label("Change"), FocusUI.Label("Current"), FocusUI.Label("Proposed")), 18, 10, 960, 34);
        FocusLayout.LineAt(panel, 18, 45, 960);
        var apply = FocusUI.Button("Apply changes  →", ApplySystemRecommendations, true);
        var countText = FocusUI.Text("", 23, FocusUI.White, true);
        // The count is recomputed from `IsSelected` on every call. Apply is enabled only when no
        // run is busy and at least one item is selected.
        void Refresh()
        {
            int count = recommendations.Count(r => r.IsSelected);
            countText.Text = $"{count} selected";
            apply.IsEnabled = !_busy && count > 0;
        }
        var rows = new List<UIElement>();
        foreach (var recommendation in recommendations)
        {
            // The checkbox writes straight to `recommendation.IsSelected`, so the selection lives
            // on the scan's recommendation objects and survives a re-render.
            var check = new CheckBox { IsChecked = recommendation.IsSelected, Style = (Style)FindResource("FocusCheck") };
            check.Checked += (_, _) => { recommendation.IsSelected = true; Refresh(); };
            check.Unchecked += (_, _) => { recommendation.IsSelected = false; Refresh(); };
            var values = Proposed(recommendation, _services.Scan.Result?.Settings);
            // Power plan rows get fixed two-line text in the table, but the Details link still
            // passes the recommendation's own description.
            var detail = recommendation.Kind == RecommendationKind.PowerPlan ? "Use a high performance power plan.\nUses more power." : recommendation.Description;
            rows.Add(FocusLayout.Cells([50, 72, -1, 100, 54, 204, 110], check, FocusUI.Icon(recommendation.Icon, 40), FocusLayout.Description(recommendation.Title, detail), FocusUI.Text(values.Current), FocusUI.Text("→", 24, FocusUI.Muted), FocusUI.Text(values.Proposed, 18, FocusUI.Lime), FocusUI.Link("Details  ›", () => ShowRecommendationDetails("System", recommendation.Title, recommendation.Description))));
        }
        if (rows.Count == 0) rows.Add(FocusUI.Text("No changes recommended by the available checks.", 20, FocusUI.Muted));
        FocusLayout.At(panel, FocusLayout.Table(rows, 65), 18, 46, 960, 213);
        var optional = FocusLayout.Plate(main, "system-optional", 17, 591, 997, 177);
        FocusLayout.Eyebrow(optional, "Optional assessments", 18, 10, 700); FocusLayout.LineAt(optional, 18, 46, 960);
        // The optional rows show a plain bordered box rather than a checkbox; their links switch
        // to the Startup tab or move to the Connection section.
        FocusLayout.At(optional, FocusLayout.Cells([50, 72, -1, 190], new Border { Width = 25, Height = 25, BorderBrush = FocusUI.Muted, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2) }, FocusUI.Icon("Icon.Grid", 36), FocusLayout.Description("Startup apps", "Review startup apps that may impact performance."), FocusUI.Link("Review apps  ›", () => ChangeTab("Startup"))), 18, 47, 960, 62);
        FocusLayout.LineAt(optional, 18, 110, 960);
        FocusLayout.At(optional, FocusLayout.Cells([50, 72, -1, 220], new Border { Width = 25, Height = 25, BorderBrush = FocusUI.Muted, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2) }, FocusUI.Icon("Icon.Globe", 36), FocusLayout.Description("DNS", "Compare DNS lookup times."), FocusUI.Link("Compare resolvers  ›", () => _window.Navigate(Section.Connection))), 18, 111, 960, 60);
        var hardwarePanel = FocusLayout.Plate(canvas, "system-hardware", 1045, 0, 393, 780); FocusLayout.Eyebrow(hardwarePanel, "Your hardware", 24, 16, 700); HardwareRows(hardwarePanel);
        var footer = FocusLayout.Plate(canvas, "system-footer", 0, 794, 1438, 86);
        FocusLayout.At(footer, countText, 26, 17, 480, 29);
        FocusLayout.TextAction(footer, "View supported scope and limitations  ›", () => Go("coverage"), 26, 44, 720, 34).Padding = new Thickness(0);
        FocusLayout.At(footer, apply, 860, 19, 300, 50);
        // Deselects every listed recommendation, then rebuilds the page through `Go("optimize")`
        // so the checkboxes reflect the change.
        FocusLayout.Action(footer, "Clear selection", () => { foreach (var r in recommendations) r.IsSelected = false; Go("optimize"); }, 1174, 19, 240, 50);
        // Called once after all rows are built so the count text and the Apply button match the
        // selection before any checkbox changes.
        Refresh();
        // A pending message is drawn in amber near the bottom of the main plate.
        if (_message != null) FocusLayout.Copy(main, _message, 30, 745, 960, 28, 16, FocusUI.Amber);
        return canvas;
    }
}
