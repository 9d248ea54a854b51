using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Actions;
using Talvidor.App.Common;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Focus;

/// <summary>
/// Activity and restore, Windows preferences, coverage, device inventory, hardware options,
/// drivers and the games library.
/// </summary>
internal sealed partial class FocusWorkspace : UserControl
{
    private HardwareInventorySnapshot? _devices;
    private GameDraft? _gameDraft;
    /// <summary>True while the Windows preferences catalog is being read off the UI thread.</summary>
    private bool _catalogReading;
    /// <summary>True once the catalog has been read, even when it came back empty.</summary>
    private bool _catalogRead;
    /// <summary>GPUs read by "Check again" on the drivers page; null until the first recheck.</summary>
    private IReadOnlyList<GpuInfo>? _driverGpus;
    private DateTime? _driversCheckedAt;

    private FrameworkElement ActivityPage()
    {
        var page = FocusLayout.Surface();
        var header = FocusLayout.Plate(page, "activity-header", 0, 0, 1438, 236);
        SectionHeading(header, "Activity", "Your changes.", "Every change keeps its original value. Review one to restore it.");
        // Each tab re-renders with its filter; the field keeps the choice across visits.
        FocusLayout.At(header, Tabs(["All", "Active", "Restored", "Needs attention"], _historyFilter,
            filter => { _historyFilter = filter; Render(); }), 26, 176, 900, 48);

        var list = FocusLayout.Plate(page, "activity-list", 0, 250, 1438, 630);
        IReadOnlyList<OptimizationChange> changes;
        string? problem = null;
        try { changes = History(); }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // A journal that cannot be read is reported on the page instead of an empty list.
            changes = [];
            problem = $"Change history could not be read. It has been kept unchanged. {ex.Message}";
        }
        // "Needs attention" takes every state other than Verified and Restored. An unknown filter
        // text shows all changes.
        var shown = changes.Where(c => _historyFilter switch
        {
            "Active" => c.State == ChangeState.Verified,
            "Restored" => c.State == ChangeState.Restored,
            "Needs attention" => c.State is not (ChangeState.Verified or ChangeState.Restored),
            _ => true
        }).ToList();
        FocusLayout.Eyebrow(list, $"{shown.Count} {(shown.Count == 1 ? "change" : "changes")}", 24, 14, 700);
        // The header and every row use this one width list, so the columns line up.
        double[] widths = [64, -1, 330, 220, 150];
        FocusLayout.At(list, FocusLayout.Cells(widths, FocusUI.Label(""), FocusUI.Label("Change"), FocusUI.Label("Status"),
            FocusUI.Label("When"), FocusUI.Label("")), 24, 50, 1388, 30);
        FocusLayout.LineAt(list, 24, 82, 1388);
        var rows = new List<UIElement>();
        foreach (var change in shown)
        {
            var statusBrush = change.State switch
            {
                ChangeState.Verified => FocusUI.Lime,
                ChangeState.Restored => FocusUI.Muted,
                _ => FocusUI.Amber
            };
            rows.Add(FocusLayout.Cells(widths, FocusUI.Icon("Icon.Restore", 32),
                FocusLayout.Description(change.Title, $"{change.BeforeText}  →  {change.AfterText}"),
                FocusUI.Text(change.StatusText, 18, statusBrush), FocusUI.Text(change.TimeText, 18, FocusUI.Muted),
                FocusUI.Link(change.CanRestore ? "Review  ›" : "View  ›", () => PreviewRestore(change))));
        }
        // A read failure takes precedence. Otherwise the text separates an empty journal from a
        // filter that matched nothing.
        if (rows.Count == 0) rows.Add(FocusUI.Text(problem ?? (changes.Count == 0
            ? "No changes yet. Changes you apply will appear here with their original values."
            : "No changes match this filter."), 19, problem is null ? FocusUI.Muted : FocusUI.Amber));
        FocusLayout.At(list, FocusLayout.Table(rows, 68), 24, 84, 1388, 486);
        if (_message != null) FocusLayout.Copy(list, _message, 24, 582, 1388, 34, 17, FocusUI.Amber);
        return page;
    }

    private FrameworkElement RestorePage()
    {
        var page = FocusLayout.Surface();
        var main = FocusLayout.Plate(page, "restore-main", 0, 0, 1438, 640);
        // The preview is taken once, so the page and the Restore callback refer to the same
        // preview even if the field changes later.
        var preview = _preview;
        if (preview is null)
        {
            SectionHeading(main, "Activity / Restore", "Nothing to restore.", "Choose a change in Activity to compare it with the current setting.");
            FocusLayout.Action(main, "View activity", () => Go("activity"), 28, 200, 260, 56, true);
            return page;
        }
        SectionHeading(main, "Activity / Restore", $"Restore {preview.Change.Title}.", null, 56);
        FocusLayout.Copy(main, preview.Description, 28, 140, 1380, 90, 20, FocusUI.Muted);

        var values = FocusLayout.Plate(main, "restore-values", 26, 250, 1384, 170);
        FocusLayout.Eyebrow(values, "Current", 26, 20, 560);
        FocusLayout.Copy(values, preview.CurrentText, 26, 56, 560, 90, 26, null, true);
        FocusLayout.Copy(values, "→", 640, 56, 60, 40, 30, FocusUI.Muted);
        FocusLayout.Eyebrow(values, "Restores to", 740, 20, 600);
        FocusLayout.Copy(values, preview.RestoreTargetText, 740, 56, 600, 90, 26, FocusUI.Lime, true);

        FocusLayout.Copy(main, $"Changed {preview.Change.TimeText} · {preview.Change.StatusText}", 28, 440, 1380, 30, 18, FocusUI.Muted);
        // A value changed outside TALVIDOR is kept: confirming is blocked and only Cancel remains.
        FocusLayout.Action(main, preview.ChangedExternally ? "External change kept" : "Restore and verify  →",
            () => RestoreAsync(preview), 28, 500, 330, 58, true, !preview.ChangedExternally && !_busy);
        FocusLayout.Action(main, "Cancel", () => Go("activity"), 378, 500, 200, 58);
        if (_message != null) FocusLayout.Copy(main, _message, 28, 580, 1380, 34, 17, FocusUI.Amber);
        return page;
    }

    /// <summary>
    /// Restores the confirmed preview and always ends on the results page. A verified restore ends
    /// the optimized session, and a rescan refreshes the status with the restored setting.
    /// </summary>
    private async void RestoreAsync(OptimizationPreview preview)
    {
        // Both the page flag and the optimizer are checked, so a second click cannot start a
        // restore while any optimization runs.
        if (_busy || _services.Optimizer.IsRunning) return;
        PrepareRestoreProgress(preview);
        try
        {
            // The restore runs off the UI thread. The await returns here on the UI thread, where
            // _results and the settings are updated.
            var result = await Task.Run(() => _services.Optimizer.Restore(preview));
            _results.Add(result);
            // A failed restore keeps LastOptimizedAt so the session stays recorded.
            if (!result.Failed && App.Current.Settings.LastOptimizedAt is not null)
                App.Current.UpdateSettings(App.Current.Settings with { LastOptimizedAt = null });
            // The rescan runs after a failed restore too. Only an exception thrown by Restore
            // skips it.
            await _services.Scan.RunAsync(false);
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // The restore result, when it exists, stays first; the failure follows it.
            _results.Add(new OptimizationResult(_results.Count == 0 ? preview.Change.Title : "Scan", "Needs attention", ex.Message));
        }
        finally
        {
            _busy = false;
            Go("results");
        }
    }

    private FrameworkElement PreferencesPage()
    {
        // The catalog is read on the first visit; a failure sets the message, which stops the page
        // from reading again until the user refreshes or navigates back.
        if (!_catalogRead && !_catalogReading && _message is null) _ = LoadCatalogAsync();
        var page = FocusLayout.Surface();
        var header = FocusLayout.Plate(page, "preferences-header", 0, 0, 1438, 230);
        SectionHeading(header, "Optimize", "Windows preferences.", "Optional preferences. Current values are read before anything changes.");
        FocusLayout.TextAction(header, "‹  Back to Optimize", () => ChangeTab("System"), 26, 180, 260, 36);
        FocusLayout.TextAction(header, "View supported scope  ›", () => Go("coverage"), 300, 180, 300, 36);
        // The button is disabled while a read is in progress. LoadCatalogAsync also returns early
        // in that case.
        FocusLayout.Action(header, _catalogReading ? "Reading…" : "Refresh current values", async () => await LoadCatalogAsync(),
            1110, 170, 300, 50, enabled: !_catalogReading && !_busy);

        var list = FocusLayout.Plate(page, "preferences-list", 0, 244, 1438, 530);
        double[] widths = [50, -1, 150, 190, 40, 190, 200];
        FocusLayout.At(list, FocusLayout.Cells(widths, FocusUI.Label(""), FocusUI.Label("Preference"), FocusUI.Label("Category"),
            FocusUI.Label("Current"), FocusUI.Label(""), FocusUI.Label("Proposed"), FocusUI.Label("Status")), 24, 14, 1388, 30);
        FocusLayout.LineAt(list, 24, 46, 1388);

        var footer = FocusLayout.Plate(page, "preferences-footer", 0, 788, 1438, 92);
        // The count starts empty; Refresh fills it once the rows are built.
        var count = FocusLayout.Copy(footer, "", 26, 14, 500, 31, 23, null, true);
        FocusLayout.Copy(footer, _message ?? "Original values are saved before each change and can be restored in Activity.", 26, 50, 820, 30, 16,
            _message is null ? FocusUI.Muted : FocusUI.Amber);
        var apply = FocusLayout.Action(footer, "Apply selected  →", ApplyPreferencesAsync, 874, 18, 290, 56, true);
        FocusLayout.Action(footer, "Clear selection", () => { _catalogSelection.Clear(); Render(); }, 1184, 18, 230, 56);
        // Only assessments that can still be applied count, so a stale selection never enables Apply.
        void Refresh()
        {
            int selected = _catalog.Count(a => a.CanApply && _catalogSelection.Contains(a.Definition.Id));
            count.Text = $"{selected} selected";
            apply.IsEnabled = !_busy && selected > 0;
        }

        var rows = new List<UIElement>();
        // Categories sort case-insensitively. OrderBy is stable, so entries keep the catalog order
        // within a category.
        foreach (var assessment in _catalog.OrderBy(a => a.Definition.Category, StringComparer.OrdinalIgnoreCase))
        {
            var definition = assessment.Definition;
            // A row that can no longer be applied shows unchecked, even if its id is still in the
            // selection.
            var check = new CheckBox { Style = (Style)FindResource("FocusCheck"), IsEnabled = assessment.CanApply,
                IsChecked = assessment.CanApply && _catalogSelection.Contains(definition.Id) };
            // The handlers update only the footer, so ticking a box does not rebuild the list.
            check.Checked += (_, _) => { _catalogSelection.Add(definition.Id); Refresh(); };
            check.Unchecked += (_, _) => { _catalogSelection.Remove(definition.Id); Refresh(); };
            // Same priority as the hardware rows: a saved change first, then support, then state.
            string availability = assessment.HasActiveChange ? "Saved in Activity"
                : !assessment.Supported ? "Unavailable on this PC"
                : assessment.IsDesired ? "Already configured" : "Available · manual opt-in";
            // Only the parts that are not blank are joined, which avoids doubled spaces when a
            // definition has no risk or restart note.
            var detail = string.Join(" ", new[] { definition.Description, definition.Risk, assessment.Detail, definition.RestartNote }
                .Where(t => !string.IsNullOrWhiteSpace(t)));
            rows.Add(FocusLayout.Cells(widths, check, FocusLayout.Description(definition.Title, detail),
                FocusUI.Text(definition.Category, 16, FocusUI.Muted), FocusUI.Text(assessment.CurrentText, 18),
                FocusUI.Text("→", 22, FocusUI.Muted), FocusUI.Text(definition.DesiredText, 18, FocusUI.Lime),
                FocusUI.Text(availability, 16, assessment.CanApply ? FocusUI.White : FocusUI.Muted)));
        }
        if (rows.Count == 0) rows.Add(FocusUI.Text(_catalogReading ? "Reading current Windows preferences…" : "No preferences could be read.", 19, FocusUI.Muted));
        FocusLayout.At(list, FocusLayout.Table(rows, 74), 24, 48, 1388, 470);
        // Run once after the rows exist, to set the initial count and the Apply state.
        Refresh();
        return page;
    }

    /// <summary>
    /// Reads every catalog preference off the UI thread. The previous selection is dropped,
    /// because it referred to the earlier review.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        if (_catalogReading) return;
        _catalogReading = true;
        try
        {
            // ToArray runs inside the task, so every preference is read on the worker thread
            // rather than lazily when the UI enumerates the result.
            _catalog = await Task.Run(() => _services.Optimizer.AssessCatalog().ToArray());
            _catalogSelection.Clear();
            _catalogRead = true;
            // Cleared before Render, so the page shows the list instead of "Reading…".
            _catalogReading = false;
            // The user may have left the page while the read ran. Another page is not redrawn.
            if (_page == "preferences") Render();
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            _catalogReading = false;
            // _catalogRead stays false. The message shown here is what stops PreferencesPage from
            // starting another read straight away.
            if (_page == "preferences") ShowMessage(ex.Message);
        }
    }

    /// <summary>
    /// Applies the checked preferences and always ends on the results page. The applied review is
    /// discarded afterwards, so the next visit reads the current values again.
    /// </summary>
    private async void ApplyPreferencesAsync()
    {
        if (_busy || _services.Optimizer.IsRunning) return;
        // The selection is filtered again here, because assessments may have changed since the
        // boxes were ticked.
        var selected = _catalog.Where(a => a.CanApply && _catalogSelection.Contains(a.Definition.Id)).ToArray();
        if (selected.Length == 0) return;
        PrepareRunProgress(selected.Select(a => (a.Definition.Title, a.CurrentText, a.Definition.DesiredText)).ToList());
        // Closed before the final list replaces the progress rows, so a late report cannot add to it.
        var accepting = true;
        try
        {
            var results = await _services.Optimizer.ApplyCatalogAsync(selected, TrackResults(() => accepting));
            accepting = false;
            // The final results replace the progress rows. On failure the progress rows stay, and
            // the failure is added after them.
            _results.Clear();
            _results.AddRange(results);
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            _results.Add(new OptimizationResult("System preferences", "Needs attention", ex.Message));
        }
        finally
        {
            // The tracker is also closed here for the exception path.
            accepting = false;
            _catalogSelection.Clear();
            // An empty catalog with _catalogRead false makes the next visit to the preferences
            // page read the values again.
            _catalog = Array.Empty<SystemOptimizationAssessment>();
            _catalogRead = false;
            _busy = false;
            Go("results");
        }
    }

    private FrameworkElement CoveragePage()
    {
        var page = FocusLayout.Surface();
        var header = FocusLayout.Plate(page, "coverage-header", 0, 0, 1438, 236);
        SectionHeading(header, "Optimize", "Supported scope.");
        FocusLayout.Copy(header, OptimizationCoverage.AssessmentBoundary, 28, 132, 1380, 56, 19, FocusUI.Muted);
        FocusLayout.TextAction(header, "‹  Back to Optimize", () => ChangeTab("System"), 26, 190, 260, 36);
        FocusLayout.TextAction(header, "Windows preferences  ›", () => Go("preferences"), 300, 190, 300, 36);

        // The summary plates share the width evenly, 14 units apart.
        var summaries = OptimizationCoverage.Summaries;
        // With three summaries, each plate is (1438 − 28) / 3 = 470 wide, and the plates start at
        // 0, 484 and 968. With no summaries the divisor stays 1 and the loop does not run.
        double width = (1438 - 14 * Math.Max(0, summaries.Count - 1)) / (double)Math.Max(1, summaries.Count);
        for (int i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            var plate = FocusLayout.Plate(page, "coverage-summary-" + i, i * (width + 14), 250, width, 250);
            FocusLayout.Eyebrow(plate, summary.Title, 22, 14, width - 44);
            FocusLayout.Copy(plate, $"{summary.ConfigurableCount} configurable", 22, 46, width - 44, 30, 21, FocusUI.Lime, true);
            FocusLayout.Copy(plate, $"{summary.ReadOnlyCount} read-only · {summary.UnavailableCount} unavailable", 22, 78, width - 44, 26, 16, FocusUI.Muted);
            FocusLayout.Copy(plate, summary.Detail, 22, 106, width - 44, 132, 14, FocusUI.Muted);
        }

        var list = FocusLayout.Plate(page, "coverage-list", 0, 514, 1438, 366);
        double[] widths = [-2, 160, -1, -1];
        FocusLayout.At(list, FocusLayout.Cells(widths, FocusUI.Label("Optimization"), FocusUI.Label("Mode"), FocusUI.Label("Scope"),
            FocusUI.Label("Activation")), 24, 12, 1388, 30);
        FocusLayout.LineAt(list, 24, 44, 1388);
        var rows = new List<UIElement>();
        // Sections follow the enum declaration order. A category with no entries gets no heading.
        foreach (var category in Enum.GetValues<OptimizationCoverageCategory>())
        {
            var entries = OptimizationCoverage.For(category);
            if (entries.Count == 0) continue;
            rows.Add(FocusUI.Text(CoverageCategoryTitle(category), 22, FocusUI.White, true));
            foreach (var entry in entries)
            {
                // Any mode other than Configurable or ReadOnly is shown as Unavailable.
                var mode = entry.Mode switch
                {
                    OptimizationCoverageMode.Configurable => ("Configurable", FocusUI.Lime),
                    OptimizationCoverageMode.ReadOnly => ("Read-only", FocusUI.Muted),
                    _ => ("Unavailable", FocusUI.Amber)
                };
                rows.Add(FocusLayout.Cells(widths, FocusLayout.Description(entry.Title, entry.Qualification),
                    FocusUI.Text(mode.Item1, 17, mode.Item2), FocusUI.Text(entry.Scope, 16, FocusUI.Muted),
                    FocusUI.Text(entry.ActivationNote, 16, FocusUI.Muted)));
            }
        }
        FocusLayout.At(list, FocusLayout.Table(rows, 56), 24, 46, 1388, 310);
        return page;
    }

    /// <summary>
    /// Reads the device inventory off the UI thread, then shows the read-only adapter list for the
    /// given kind ("Graphics" or "Network").
    /// </summary>
    private async Task LoadDevicesAsync(string kind)
    {
        if (_busy) return;
        // The kind is stored before the read, so it changes even when the read fails and the page
        // stays where it was.
        _deviceKind = kind;
        try
        {
            _devices = await Task.Run(HardwareInventory.Read);
            // The page is only navigated to after a successful read. A failure leaves the current
            // page showing the message.
            Go("devices");
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    private FrameworkElement DeviceCapabilitiesPage()
    {
        var page = FocusLayout.Surface();
        // Every kind other than "Graphics" renders as network adapters.
        bool graphics = _deviceKind == "Graphics";
        var header = FocusLayout.Plate(page, "devices-header", 0, 0, 1438, 220);
        SectionHeading(header, "Optimize", graphics ? "GPU identity." : "Network adapters.",
            "Read-only device inventory. Nothing is changed on this page.");
        FocusLayout.TextAction(header, "‹  Back to " + _deviceKind, () => ChangeTab(graphics ? "Graphics" : "Network"), 26, 176, 300, 36);
        FocusLayout.Action(header, "Read again", async () => await LoadDevicesAsync(_deviceKind), 1170, 166, 240, 50, enabled: !_busy);

        var list = FocusLayout.Plate(page, "devices-list", 0, 234, 1438, 646);
        FocusLayout.Eyebrow(list, _devices is null ? "Inventory not read" : $"Captured {_devices.CapturedAtUtc.ToLocalTime():g}", 24, 14, 900);
        FocusLayout.LineAt(list, 24, 50, 1388);
        var rows = new List<UIElement>();
        if (graphics)
            foreach (var adapter in _devices?.GraphicsAdapters ?? [])
                rows.Add(DeviceRow("Icon.Gpu", adapter.Name, adapter.InstanceId, adapter.HardwareIds, adapter.Driver, adapter.Present, adapter.Started, adapter.ProblemCode,
                    adapter.IdentityVerified, adapter.UnavailableReasons, adapter.Pci is { } pci
                    ? $"PCI VEN_{pci.VendorId:X4} DEV_{pci.DeviceId:X4}" + (pci.SubsystemId is { } sub ? $" SUBSYS_{sub:X8}" : "") + (pci.Revision is { } rev ? $" REV_{rev:X2}" : "")
                    : "PCI identity not read"));
        else
            foreach (var adapter in _devices?.NetworkAdapters ?? [])
                rows.Add(DeviceRow("Icon.Wifi", adapter.Name, adapter.InstanceId, adapter.HardwareIds, adapter.Driver,
                    adapter.Present, adapter.Started, adapter.ProblemCode, adapter.IdentityVerified, adapter.UnavailableReasons, adapter.MutationUnavailableReason));
        if (rows.Count == 0) rows.Add(FocusUI.Text(graphics ? "No display adapters were reported." : "No network adapters were reported.", 19, FocusUI.Muted));
        FocusLayout.At(list, FocusLayout.Table(rows, 120), 24, 52, 1388, 530);
        // Inventory issues come from the capture itself; the page message wins when both exist.
        var issues = _message ?? (_devices is { Issues.Count: > 0 } ? string.Join(" ", _devices.Issues) : null);
        if (issues != null) FocusLayout.Copy(list, issues, 24, 590, 1388, 48, 15, FocusUI.Amber);
        return page;
    }

    private static FrameworkElement DeviceRow(string icon, string name, string instanceId, IReadOnlyList<string> hardwareIds,
        DeviceDriverIdentity driver, bool present, bool started, uint? problemCode, bool verified,
        IReadOnlyList<string> reasons, string note)
    {
        // A missing problem code counts as no problem here, even though the state text shows it as
        // "unknown".
        bool healthy = present && started && problemCode is null or 0;
        var state = $"{(present ? "Present" : "Not present")} · {(started ? "Started" : "Not started")} · " +
            $"problem code {problemCode?.ToString() ?? "unknown"} · {(verified ? "identity verified" : "identity unverified")}";
        var details = FocusUI.Stack(
            FocusUI.Text(name, 20, null, true),
            FocusUI.Text(state, 16, healthy && verified ? FocusUI.Lime : FocusUI.Amber),
            FocusUI.Text("Instance " + instanceId, 14, FocusUI.Muted),
            FocusUI.Text("Hardware IDs " + (hardwareIds.Count == 0 ? "—" : string.Join(", ", hardwareIds)), 14, FocusUI.Muted),
            FocusUI.Text($"Driver {driver.Provider} {driver.Version} · {driver.Date} · {driver.InfPath} [{driver.InfSection}]", 14, FocusUI.Muted),
            FocusUI.Text(string.Join(" ", reasons.Append(note).Where(r => !string.IsNullOrWhiteSpace(r))), 14, FocusUI.Muted));
        details.Margin = new Thickness(0, 8, 0, 8);
        return FocusLayout.Cells([64, -1], FocusUI.Icon(icon, 36), details);
    }

    /// <summary>
    /// Reads the options of one kind off the UI thread: "Games" through the game catalog, every
    /// other kind through the hardware assessment. The previous selection is cleared.
    /// </summary>
    private async Task LoadHardwareOptionsAsync(string kind)
    {
        if (_busy) return;
        try
        {
            var options = await Task.Run(() => kind == "Games"
                ? _services.Optimizer.AssessGameSettings()
                : _services.Optimizer.AssessHardware(kind));
            // The fields are assigned only after a successful read, so a failure keeps the
            // previous kind and options.
            _hardwareKind = kind;
            _hardwareOptions = options;
            // The selection keys belonged to the previous options, so they are cleared with them.
            _hardwareSelection.Clear();
            Go("hardware-options");
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    private FrameworkElement HardwareOptionsPage()
    {
        var page = FocusLayout.Surface();
        bool game = _hardwareKind == "Games";
        var header = FocusLayout.Plate(page, "options-header", 0, 0, 1438, 230);
        SectionHeading(header, game ? "Games" : "Optimize", game ? "Game preferences." : $"{_hardwareKind} settings.",
            game ? "Supported in-game preferences. Game files are saved before any change."
                 : "Supported device controls. The exact previous value is saved before any change.");
        // Game preferences go back to the library. Every other kind goes back to its tab.
        FocusLayout.TextAction(header, game ? "‹  Back to library" : "‹  Back to " + _hardwareKind,
            () => { if (game) Go("games"); else ChangeTab(_hardwareKind); }, 26, 180, 300, 36);
        FocusLayout.Action(header, "Refresh current values", async () => await LoadHardwareOptionsAsync(_hardwareKind),
            1110, 170, 300, 50, enabled: !_busy);

        var list = FocusLayout.Plate(page, "options-list", 0, 244, 1438, 530);
        double[] widths = [50, -1, 220, 40, 220, 220];
        FocusLayout.At(list, FocusLayout.Cells(widths, FocusUI.Label(""), FocusUI.Label(game ? "Preference" : "Setting"),
            FocusUI.Label("Current"), FocusUI.Label(""), FocusUI.Label("Proposed"), FocusUI.Label("Status")), 24, 14, 1388, 30);
        FocusLayout.LineAt(list, 24, 46, 1388);

        var footer = FocusLayout.Plate(page, "options-footer", 0, 788, 1438, 92);
        var count = FocusLayout.Copy(footer, "", 26, 14, 500, 31, 23, null, true);
        FocusLayout.Copy(footer, _message ?? "Applied changes can be restored in Activity.", 26, 50, 820, 30, 16,
            _message is null ? FocusUI.Muted : FocusUI.Amber);
        var apply = FocusLayout.Action(footer, "Apply selected  →", RunHardwareAsync, 874, 18, 290, 56, true);
        FocusLayout.Action(footer, "Clear selection", () => { _hardwareSelection.Clear(); Render(); }, 1184, 18, 230, 56);
        void Refresh()
        {
            // The count is not filtered like the preferences count. The selection only holds keys
            // added through enabled boxes since the last load.
            count.Text = $"{_hardwareSelection.Count} selected";
            apply.IsEnabled = !_busy && _hardwareSelection.Count > 0;
        }

        var rows = new List<UIElement>();
        foreach (var option in _hardwareOptions)
        {
            var key = option.Key;
            // Only options that can still be applied are checkable, so the selection holds nothing
            // the run would refuse.
            var check = new CheckBox { Style = (Style)FindResource("FocusCheck"), IsEnabled = option.CanApply,
                IsChecked = option.CanApply && _hardwareSelection.Contains(key) };
            check.Checked += (_, _) => { _hardwareSelection.Add(key); Refresh(); };
            check.Unchecked += (_, _) => { _hardwareSelection.Remove(key); Refresh(); };
            var description = FocusUI.Stack(FocusUI.Text(option.Title, 20), FocusUI.Text(option.Scope, 16, FocusUI.Muted),
                FocusUI.Text(option.Detail, 14, FocusUI.Muted));
            rows.Add(FocusLayout.Cells(widths, check, description, FocusUI.Text(option.CurrentText, 18),
                FocusUI.Text("→", 22, FocusUI.Muted), FocusUI.Text(option.TargetText, 18, FocusUI.Lime),
                FocusUI.Text(FocusOptimizationPresentation.Availability(option, game), 16, option.CanApply ? FocusUI.White : FocusUI.Muted)));
        }
        if (rows.Count == 0) rows.Add(FocusUI.Text(game ? "No supported game preferences were found." : "No supported controls were found on this PC.", 19, FocusUI.Muted));
        FocusLayout.At(list, FocusLayout.Table(rows, 84), 24, 48, 1388, 470);
        Refresh();
        return page;
    }

    private FrameworkElement DriversPage()
    {
        var page = FocusLayout.Surface();
        var hardware = _services.Hardware;
        // A recheck replaces only the GPU list; the rest of the shared snapshot is reused.
        if (hardware is not null && _driverGpus is not null) hardware = hardware with { Gpus = _driverGpus };
        // The first non-null snapshot fixes the check time until "Check again" resets it.
        _driversCheckedAt ??= hardware == null ? null : DateTime.Now;
        var gpu = hardware?.PrimaryGpu;
        // A null snapshot means the hardware is still being read. Only a snapshot without a
        // primary GPU counts as unidentified.
        bool unidentified = hardware != null && gpu == null;
        // A known vendor gets its official page; otherwise the download routes to Windows Update.
        bool supported = gpu is { Vendor: not GpuVendor.Unknown };

        var header = FocusLayout.Plate(page, "drivers-header", 0, 0, 1438, 236);
        SectionHeading(header, "Overview / Hardware", unidentified ? "We couldn't identify your GPU." : "Keep your graphics ready.",
            unidentified ? "Windows did not report a supported graphics adapter. Your installed driver has not been changed."
                         : "See the installed driver and get updates from the official vendor.");
        FocusLayout.At(header, Tabs(["Monitor", "Drivers"], "Drivers",
            section => { if (section == "Monitor") _window.Navigate(Section.Hardware); }), 28, 176, 400, 44);

        var card = FocusLayout.Plate(page, "drivers-gpu", 0, 250, 900, 630);
        FocusLayout.Glyph(card, "Icon.Gpu", 28, 30, 48);
        FocusLayout.Copy(card, unidentified ? "Graphics card not identified" : gpu?.Name ?? "Reading graphics card…", 100, 22, 770, 36, 24, null, true);
        FocusLayout.Copy(card, unidentified ? "This can happen in virtual machines or with a basic display driver" : "Graphics card",
            100, 60, 770, 28, 17, FocusUI.Muted);
        FocusLayout.LineAt(card, 24, 108, 850);
        var windowsVersion = gpu?.DriverVersion;
        // The raw Windows driver version is shown only when it differs from the displayed one.
        (string Label, string Value)[] facts =
        [
            ("Installed driver", (gpu?.DisplayDriverVersion ?? "—") +
                (windowsVersion is not null && windowsVersion != gpu!.DisplayDriverVersion ? $"  ·  Windows driver {windowsVersion}" : "")),
            ("Vendor", gpu?.VendorName ?? "—"),
            ("Dedicated memory", gpu is { DedicatedMemoryBytes: > 0 } ? Display.Bytes((long)gpu.DedicatedMemoryBytes) : "Not available"),
            ("Driver date", gpu?.DriverDate?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "Not available"),
            ("Last checked", Display.Ago(_driversCheckedAt)),
            ("Status", unidentified ? "Driver status unavailable" : "Could not verify")
        ];
        // Each fact takes 74 units, so six facts starting at 124 end at 568, inside the 630-high
        // card.
        double y = 124;
        foreach (var (label, value) in facts)
        {
            FocusLayout.Copy(card, label, 28, y + 16, 300, 30, 18, FocusUI.Muted);
            FocusLayout.Copy(card, value, 330, y + 16, 540, 30, 19);
            y += 74;
            FocusLayout.LineAt(card, 24, y, 850);
        }

        var vendor = FocusLayout.Plate(page, "drivers-vendor", 914, 250, 524, 630);
        // supported is true only when gpu is non-null, which both null-forgiving operators rely
        // on.
        FocusLayout.Eyebrow(vendor, supported ? gpu!.VendorName : "Windows Update", 26, 20, 470);
        FocusLayout.Title(vendor, supported ? gpu!.VendorName + " official drivers" : "Drivers from Windows Update", 26, 56, 470, 34, 100);
        FocusLayout.Copy(vendor, "TALVIDOR never installs or changes drivers. Updates come from the vendor or Windows.", 26, 170, 470, 80, 18, FocusUI.Muted);
        // A null GPU or an unknown vendor opens the Windows Update settings page through the
        // ms-settings scheme.
        var uri = gpu?.Vendor switch
        {
            GpuVendor.Nvidia => "https://www.nvidia.com/en-us/drivers/",
            GpuVendor.Amd => "https://www.amd.com/en/support/download/drivers.html",
            GpuVendor.Intel => "https://www.intel.com/content/www/us/en/download-center/home.html",
            _ => "ms-settings:windowsupdate",
        };
        FocusLayout.Action(vendor, supported ? "Open official download  →" : "Open Windows Update  →", () => Open(uri), 26, 280, 470, 58, true);
        FocusLayout.Action(vendor, "Check again", CheckDriversAgain, 26, 354, 470, 58);
        if (_message != null) FocusLayout.Copy(vendor, _message, 26, 430, 470, 80, 16, FocusUI.Amber);
        return page;
    }

    /// <summary>Reads the GPU list again off the UI thread and resets the check time.</summary>
    private async void CheckDriversAgain()
    {
        try
        {
            // Only the GPU list is read again. DriversPage merges it into the shared snapshot.
            _driverGpus = await Task.Run(HardwareReader.ReadGpus);
            _driversCheckedAt = DateTime.Now;
            if (_page == "drivers") Render();
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            if (_page == "drivers") ShowMessage(ex.Message);
        }
    }

    private FrameworkElement GamesPage()
    {
        var page = FocusLayout.Surface();
        // The library is read again on every render, on the UI thread, so changes on disk show
        // after any re-render.
        _games = GameLibrary.Read();
        var header = FocusLayout.Plate(page, "games-header", 0, 0, 1438, 236);
        SectionHeading(header, "Games", "Your library.", "Installed Steam, Epic Games and manually added games.");
        // The callback does nothing. The TextChanged handler attached below both stores the text
        // and refills the table.
        var search = Field(_gameSearch, _ => { });
        search.ToolTip = "Search games";
        FocusLayout.Glyph(header, "Icon.Search", 28, 186, 30, FocusUI.Muted);
        FocusLayout.At(header, search, 72, 178, 520, 46);
        FocusLayout.Action(header, "Game preferences", async () => await LoadHardwareOptionsAsync("Games"), 880, 174, 270, 52, enabled: !_busy);
        FocusLayout.Action(header, "Add game  +", AddGame, 1166, 174, 246, 52, true);

        var list = FocusLayout.Plate(page, "games-list", 0, 250, 1438, 630);
        double[] widths = [64, -1, 170, 170, 150, 150];
        FocusLayout.At(list, FocusLayout.Cells(widths, FocusUI.Label(""), FocusUI.Label("Game"), FocusUI.Label("Status"),
            FocusUI.Label(""), FocusUI.Label(""), FocusUI.Label("")), 24, 14, 1388, 30);
        FocusLayout.LineAt(list, 24, 46, 1388);
        // The table is rebuilt in place while typing, so the search box keeps its focus.
        var host = FocusLayout.At(list, new ContentControl(), 24, 48, 1388, 510);
        void Fill()
        {
            var rows = new List<UIElement>();
            // The search is trimmed, and an empty search matches every game, because Contains with
            // an empty string is always true.
            foreach (var game in _games.Where(g => g.Name.Contains(_gameSearch.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                var launch = FocusUI.Button("Launch", () => TryLaunch(game), true);
                launch.IsEnabled = game.Available;
                rows.Add(FocusLayout.Cells(widths, FocusUI.Icon("Icon.Gamepad", 36),
                    FocusLayout.Description(game.Name, game.Platform),
                    FocusUI.Text(game.Available ? "Ready" : "Not found", 18, game.Available ? FocusUI.Lime : FocusUI.Amber),
                    FocusUI.Link(game.Profile.IsFavorite ? "★  Favourite" : "☆  Favourite", () => ToggleFavorite(game)),
                    launch,
                    FocusUI.Link("Settings  ›", () => { _selectedGame = game; _gameDraft = null; Go("game-profile"); })));
            }
            if (rows.Count == 0) rows.Add(FocusUI.Text(_games.Count == 0
                ? "No games found yet. Add an installed game to launch it from here."
                : "No games match your search.", 19, FocusUI.Muted));
            host.Content = FocusLayout.Table(rows, 68);
        }
        search.TextChanged += (_, _) => { _gameSearch = search.Text; Fill(); };
        Fill();
        // The page message takes precedence over the library warnings from the last read.
        var note = _message ?? (GameLibrary.LastWarnings.Count > 0 ? string.Join(" ", GameLibrary.LastWarnings) : null);
        if (note != null) FocusLayout.Copy(list, note, 24, 568, 1388, 50, 16, FocusUI.Amber);
        return page;
    }

    /// <summary>Saves the opposite favourite flag; launcher games keep no other launch setting.</summary>
    private void ToggleFavorite(LocalGame game)
    {
        try
        {
            GameLibrary.SaveProfile(game, game.Profile with { IsFavorite = !game.Profile.IsFavorite });
            // A favourite change keeps the identity, so the selection stays on the same game.
            Reload(game, game.Identity);
            Render();
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    /// <summary>
    /// Reads the library again. When the changed game is the selected one, the selection moves to
    /// the saved entry with the given identity.
    /// </summary>
    private void Reload(LocalGame previous, string identity)
    {
        _games = GameLibrary.Read();
        // Identities compare case-insensitively. If the new identity is not in the library, the
        // old selection is kept.
        if (_selectedGame is not null && string.Equals(_selectedGame.Identity, previous.Identity, StringComparison.OrdinalIgnoreCase))
            _selectedGame = _games.FirstOrDefault(g => string.Equals(g.Identity, identity, StringComparison.OrdinalIgnoreCase)) ?? _selectedGame;
    }

    private FrameworkElement GameProfilePage()
    {
        var page = FocusLayout.Surface();
        var game = _selectedGame;
        var header = FocusLayout.Plate(page, "game-profile-header", 0, 0, 1438, 236);
        if (game is null)
        {
            SectionHeading(header, "Games", "No game selected.", "Choose a game in your library to review its launch settings.");
            FocusLayout.Action(header, "Back to library", () => Go("games"), 28, 176, 260, 50, true);
            return page;
        }
        // The draft holds unsaved edits for this game only; choosing another game starts afresh.
        if (_gameDraft is null || _gameDraft.Identity != game.Identity)
            _gameDraft = new GameDraft(game.Identity, game.Name, game.Target, game.Arguments, game.WorkingDirectory ?? "");
        SectionHeading(header, "Games / Launch settings", game.Name, $"{game.Platform} · {(game.Available ? "Ready to launch" : "Launch target not found")}", 56);
        FocusLayout.TextAction(header, "‹  Back to library", () => Go("games"), 26, 180, 260, 36);
        FocusLayout.TextAction(header, game.Profile.IsFavorite ? "★  Favourite" : "☆  Add to favourites", () => ToggleFavorite(game), 300, 180, 300, 36);
        FocusLayout.Action(header, "Launch  →", () => TryLaunch(game), 1166, 174, 246, 52, true, game.Available);

        var main = FocusLayout.Plate(page, "game-profile-main", 0, 250, 1438, 630);
        if (!game.IsLocal)
        {
            // Launcher games only keep the favourite flag; ValidateProfile refuses anything else.
            FocusLayout.Eyebrow(main, "Launcher game", 26, 20, 900);
            (string Label, string Value)[] facts =
            [
                ("Launcher", game.Platform),
                (game.IsSteam ? "App id" : "Catalog id", game.Target),
                ("Install folder", game.InstallDirectory ?? "—"),
                ("Launches through", game.LaunchTarget)
            ];
            double y = 60;
            foreach (var (label, value) in facts)
            {
                FocusLayout.Copy(main, label, 28, y + 14, 300, 30, 18, FocusUI.Muted);
                FocusLayout.Copy(main, value, 330, y + 14, 1080, 30, 19);
                y += 64;
                FocusLayout.LineAt(main, 24, y, 1388);
            }
            FocusLayout.Copy(main, $"Manage launch arguments in {game.Platform}. TALVIDOR never edits launcher files.", 28, y + 24, 1380, 30, 18, FocusUI.Muted);
            if (_message != null) FocusLayout.Copy(main, _message, 28, 560, 1380, 50, 16, FocusUI.Amber);
            return page;
        }

        var draft = _gameDraft;
        FocusLayout.Eyebrow(main, "Launch settings", 26, 20, 900);
        // Each Edit moves down 70, so the rows sit at 64, 134, 204 and 274, and the note sits at
        // 344. Locate uses 64 + 70 to align with the Executable row, so reordering the fields
        // moves it out of line.
        double row = 64;
        // Each edit replaces the draft record, so a re-render keeps what was typed.
        void Edit(string label, string value, Func<GameDraft, string, GameDraft> change)
        {
            FocusLayout.Copy(main, label, 28, row + 8, 280, 30, 18, FocusUI.Muted);
            // The callback changes the current draft rather than the one captured at render, so
            // edits to different fields add up.
            FocusLayout.At(main, Field(value, text => _gameDraft = change(_gameDraft!, text)), 320, row, 820, 46);
            row += 70;
        }
        Edit("Name", draft.Name, (d, v) => d with { Name = v });
        Edit("Executable", draft.Executable, (d, v) => d with { Executable = v });
        FocusLayout.Action(main, "Locate…", () => LocateGame(game), 1160, 64 + 70, 250, 46);
        Edit("Arguments", draft.Arguments, (d, v) => d with { Arguments = v });
        Edit("Working directory", draft.WorkingDirectory, (d, v) => d with { WorkingDirectory = v });
        FocusLayout.Copy(main, "Leave the working directory empty to use the game's folder.", 320, row, 1000, 28, 16, FocusUI.Muted);
        FocusLayout.Action(main, "Save changes  →", () => SaveGame(game), 28, 420, 290, 56, true);
        FocusLayout.Action(main, "Discard changes", () => { _gameDraft = null; Render(); }, 338, 420, 250, 56);
        FocusLayout.Action(main, "Remove from library", () => RemoveGame(game), 1120, 420, 290, 56);
        if (_message != null) FocusLayout.Copy(main, _message, 28, 500, 1380, 60, 16, FocusUI.Amber);
        return page;
    }

    private void SaveGame(LocalGame game)
    {
        // Without a draft there is nothing to save, so the click is ignored.
        if (_gameDraft is not { } draft) return;
        try
        {
            GameLibrary.UpdateLocal(game, draft.Name, draft.Executable, draft.Arguments, draft.WorkingDirectory);
            // The draft is cleared before Reload, so the next render shows the saved values.
            _gameDraft = null;
            // An entry is built from the saved values only to take its Identity, so the selection
            // follows a game whose name or executable changed.
            Reload(game, new LocalGame(draft.Name, "Local", draft.Executable).Identity);
            ShowMessage("Launch settings saved.");
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    private void LocateGame(LocalGame game)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Windows game executable (*.exe)|*.exe",
            CheckFileExists = true,
            Title = "Locate " + game.Name
        };
        // A cancelled dialog, or a page with no draft, leaves everything unchanged.
        if (dialog.ShowDialog(_window) != true || _gameDraft is not { } draft) return;
        // The chosen file joins the unsaved draft; "Save changes" stores it with the other edits.
        _gameDraft = draft with { Executable = dialog.FileName };
        Render();
    }

    private void RemoveGame(LocalGame game)
    {
        if (MessageBox.Show(_window, $"Remove {game.Name} from your library? The game itself is not uninstalled.", "Remove game",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            GameLibrary.Remove(game);
            // The removed game is no longer selectable, so its selection and draft go with it.
            _selectedGame = null;
            _gameDraft = null;
            Go("games");
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            ShowMessage(ex.Message);
        }
    }

    /// <summary>A single-line text box in the Focus colours; changed receives every edit.</summary>
    private static TextBox Field(string text, Action<string> changed)
    {
        var box = new TextBox
        {
            Text = text, FontSize = 18, Foreground = FocusUI.White, Background = FocusUI.Panel, BorderBrush = FocusUI.Line,
            CaretBrush = FocusUI.White, Padding = new Thickness(10, 6, 10, 6), VerticalContentAlignment = VerticalAlignment.Center
        };
        // The handler is attached after the initial Text is set, so the starting value does not
        // call changed.
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }
}
