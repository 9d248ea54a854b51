/*
 * Builds four pages of the workspace (graphics, startup apps, network and the live hardware
 * monitor), each as a canvas of fixed-coordinate plates assembled with the FocusLayout helpers.
 * The pages read state from _services (hardware inventory, scan result, connection monitor, DNS
 * benchmark, live metrics, process rows) and from workspace fields such as _selectedGpu, _message,
 * _range and _freeze. Buttons that only change a field call Render so the page is built again from
 * the new value. Buttons that start asynchronous work call Schedule once it finishes, and
 * exceptions judged recoverable are passed to ShowMessage. The startup page also stores its entry
 * list and summary controls in fields, so UpdateStartupSelection can refresh the summary when a
 * checkbox changes, without rebuilding the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Talvidor.App.Common;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Focus;

internal sealed partial class FocusWorkspace : UserControl
{
    /// <summary>
    /// Lays out the GPU selector, the supported-controls and before-applying cards, the
    /// selected-adapter card and a footer with the review actions. The selected button is the one
    /// whose GPU equals _selectedGpu, so choosing another adapter only has to set that field and
    /// render again.
    /// </summary>
    private FrameworkElement GraphicsPage()
    {
        Canvas page = FocusLayout.Surface();
        Canvas main = FocusLayout.Plate(page, "graphics-main", 0, 0, 1438, 872);
        FocusLayout.Title(main, "Graphics settings", 26, 17, 1300, 48, 62);
        FocusLayout.Copy(main, "Review GPU-specific settings and driver compatibility.", 26, 81, 1300, 30, 20, FocusUI.Muted);
        FocusLayout.At(main, OptimizationTabs(false), 26, 127, 1384, 49);
        FocusLayout.LineAt(main, 26, 174, 1384);

        // If the stored selection is null or is not among the displayed models, it falls back to
        // the primary GPU, then to the first listed one. With no GPUs at all it stays null, and
        // the adapter card below shows "No adapter selected".
        IReadOnlyList<GpuInfo> gpus = DisplayGpuModels(_services.Hardware?.Gpus ?? Array.Empty<GpuInfo>());
        if (_selectedGpu is null || !gpus.Contains(_selectedGpu))
            _selectedGpu = _services.Hardware?.PrimaryGpu ?? gpus.FirstOrDefault();
        double x = 26;
        foreach (GpuInfo gpu in gpus)
        {
            // Each lambda captures this local, so every button selects its own adapter and not
            // whichever GPU the loop reached last.
            GpuInfo captured = gpu;
            // The label removes the vendor name from the model name, ignoring case, and trims the
            // rest. For example, vendor "NVIDIA" with name "NVIDIA GeForce RTX" reads "NVIDIA ·
            // GeForce RTX". The width is 1380 divided by the count, minus 16, clamped to 260–420.
            // With 2 GPUs: 690 − 16 = 674 → 420. With 4 GPUs: 345 − 16 = 329.
            FocusLayout.Action(main,
                gpu.VendorName + " · " +
                gpu.Name.Replace(gpu.VendorName, "", StringComparison.OrdinalIgnoreCase).Trim(),
                () => { _selectedGpu = captured; Render(); },
                x, 196,
                Math.Min(420, Math.Max(260, 1380.0 / Math.Max(1, gpus.Count) - 16)), 55,
                gpu == _selectedGpu);
            // The step is the same share of 1380, capped at 436, which is the widest button plus a
            // 16-unit gap. With 3 GPUs the step is 460 → 436, and each button is 420 wide.
            x += Math.Min(436, 1380.0 / Math.Max(1, gpus.Count));
        }

        Canvas profile = FocusLayout.Plate(main, "graphics-profile", 15, 272, 968, 383);
        // Snapshot of the selection used for the adapter name in the secondary card.
        GpuInfo? selected = _selectedGpu;
        FocusLayout.Title(profile, "Supported GPU controls", 22, 19, 915, 32, 47);
        FocusLayout.Copy(profile, "Current values and eligibility are checked when you open Review.", 22, 76, 905, 50, 19, FocusUI.Muted);
        FocusLayout.LineAt(profile, 22, 136, 920);
        FocusLayout.Glyph(profile, "Icon.Gpu", 28, 171, 44);
        FocusLayout.Copy(profile, "GPU preferences & diagnostics", 92, 164, 800, 42, 25, null, true);
        FocusLayout.Copy(profile, "NVIDIA global profile · AMD feature status", 92, 213, 800, 32, 20, FocusUI.Muted);
        FocusLayout.Copy(profile, "Optional maximum-performance preference. May increase power use and heat.", 22, 275, 900, 62, 20, FocusUI.Amber);
        FocusLayout.Copy(profile, "AMD support is inspected read-only; exact rollback is not yet supported.", 22, 344, 900, 29, 18, FocusUI.Muted);

        Canvas changes = FocusLayout.Plate(main, "graphics-before", 998, 272, 423, 383);
        FocusLayout.Title(changes, "Before applying", 20, 19, 382, 32, 45);
        FocusLayout.Copy(changes, "Required for each supported provider.", 20, 66, 380, 44, 18, FocusUI.Muted);
        FocusLayout.Glyph(changes, "Icon.Shield", 24, 127, 34);
        FocusLayout.Copy(changes, "Match the device and vendor", 80, 119, 320, 55, 20);
        FocusLayout.LineAt(changes, 20, 183, 380);
        FocusLayout.Glyph(changes, "Icon.Document", 24, 213, 34);
        FocusLayout.Copy(changes, "Save original driver overrides", 80, 204, 320, 58, 20);
        FocusLayout.LineAt(changes, 20, 277, 380);
        FocusLayout.Glyph(changes, "Icon.Restore", 24, 303, 34);
        FocusLayout.Copy(changes, "Verify rollback in Activity", 80, 294, 320, 57, 20);

        Canvas secondary = FocusLayout.Plate(main, "graphics-secondary", 15, 674, 1406, 88);
        FocusLayout.Glyph(secondary, "Icon.Gpu", 26, 22, 44);
        FocusLayout.Copy(secondary, selected?.Name ?? "No adapter selected", 96, 16, 700, 30, 22, null, true);
        FocusLayout.Copy(secondary, "Device inventory · profile scope is shown before applying", 96, 49, 700, 23, 16, FocusUI.Muted);
        FocusLayout.TextAction(secondary, "View installed drivers  →", () => _window.Navigate(Section.Drivers), 1080, 22, 290, 43);

        Canvas footer = FocusLayout.Plate(main, "graphics-footer", 15, 783, 1406, 87);
        // Both footer actions start an asynchronous load scoped to "Graphics". One reviews the
        // settings that can be changed; the other inspects the device identity.
        FocusLayout.Action(footer, "Review GPU settings  →", async () => await LoadHardwareOptionsAsync("Graphics"), 8, 18, 321, 55, primary: true);
        FocusLayout.Action(footer, "Inspect GPU identity", async () => await LoadDevicesAsync("Graphics"), 348, 18, 339, 55);
        // A pending message is shown in amber beside the actions only when _message is set.
        if (_message != null) FocusLayout.Copy(footer, _message, 706, 18, 680, 55, 16, FocusUI.Amber);
        return page;
    }

    /// <summary>
    /// Builds the sign-in apps table with one checkbox per entry, a selection summary card and a
    /// footer with apply and cancel. The summary text, count and apply button are left empty here
    /// and filled by UpdateStartupSelection.
    /// </summary>
    private FrameworkElement StartupPage()
    {
        Canvas page = FocusLayout.Surface();

        Canvas header = FocusLayout.Plate(page, "startup-header", 0, 0, 1438, 197);
        SectionHeading(header, "Optimize", "Start with less in the background.");
        FocusLayout.At(header, OptimizationTabs(true), 27, 140, 1380, 48);

        Canvas main = FocusLayout.Plate(page, "startup-main", 0, 211, 995, 520);

        FocusLayout.Title(main, "Apps at sign-in", 25, 17, 900, 38, 55);
        FocusLayout.Copy(main, "Choose which optional apps launch with Windows.", 25, 75, 930, 32, 20, FocusUI.Muted);
        FocusLayout.LineAt(main, 25, 120, 943);
        FocusLayout.At(main, FocusLayout.Cells([72, 75, -1, 210, 230],
                                               FocusUI.Label(""), FocusUI.Label(""), FocusUI.Label("App"),
                                               FocusUI.Label("Current"), FocusUI.Label("Change")),
            24, 131, 946, 30);
        FocusLayout.LineAt(main, 25, 164, 943);

        // Entries come from the startup-apps recommendation of the latest scan when it carries a
        // list. Otherwise they come from the scan's own startup list, and with no scan result the
        // list is empty.
        var recommendation = _services.Scan.Result?.Recommendations
                                      .FirstOrDefault(r => r.Kind == RecommendationKind.StartupApps);
        var entries = recommendation?.StartupApps ?? _services.Scan.Result?.StartupApps ?? Array.Empty<StartupEntry>();

        Canvas selection = FocusLayout.Plate(page, "startup-selection", 1009, 211, 429, 520);
        FocusLayout.Eyebrow(selection, "Selection", 26, 17);
        FocusLayout.LineAt(selection, 25, 63, 378);
        // Created blank: UpdateStartupSelection writes the selection title into it, through the
        // field assigned at the end of this method.
        TextBlock selected = FocusLayout.Title(selection, "", 27, 91, 374, 36, 65);
        FocusLayout.Copy(selection, "Their current launch entries will be saved.", 27, 156, 370, 65, 21, FocusUI.Muted);
        FocusLayout.Copy(selection, "Running apps stay open.", 27, 230, 370, 35, 21, FocusUI.Muted);

        Canvas footer = FocusLayout.Plate(page, "startup-footer", 0, 748, 1438, 119);
        TextBlock count = FocusLayout.Copy(footer, "", 26, 24, 500, 31, 24, null, true);
        FocusLayout.Copy(footer, "Choose what to do with the selected apps.", 26, 63, 620, 32, 17, FocusUI.Muted);
        // The apply button is handed to UpdateStartupSelection through _startupApply, together
        // with the count text.
        Button apply = FocusLayout.Action(footer, "Apply changes  →", ApplyStartupSelections, 874, 29, 288, 61, true);

        List<UIElement> rows = new();
        foreach (StartupEntry entry in entries)
        {
            StartupEntry captured = entry;
            // The Change column reads "Disable at sign-in" only for an entry that is selected,
            // selectable and not protected; every other case shows "Keep".
            TextBlock changeText = FocusUI.Text(captured.IsProtected || !captured.CanSelect ? "Keep" :
                                                captured.IsSelected ? "Disable at sign-in" : "Keep", 18);
            // IsChecked is set in the initializer, before the handlers are attached, so building
            // the row does not run them or call UpdateStartupSelection once per entry.
            CheckBox box = new() { Style = (Style)FindResource("FocusCheck"), IsChecked = captured.IsSelected, IsEnabled = captured.CanSelect };
            // The handlers write the selection into the entry, which the run reads, then update the
            // label and the selection summary.
            box.Checked += (_, _) => { captured.IsSelected = true; changeText.Text = captured.IsProtected ? "Keep" : "Disable at sign-in"; UpdateStartupSelection(); };
            box.Unchecked += (_, _) => { captured.IsSelected = false; changeText.Text = "Keep"; UpdateStartupSelection(); };
            // The column widths repeat the header row's, so the cells line up under the App,
            // Current and Change labels.
            rows.Add(FocusLayout.Cells([72, 75, -1, 210, 230],
                box,
                StartupIcon(captured),
                FocusUI.Text(captured.DisplayName, 20),
                FocusUI.Text(captured.IsProtected ? "Protected" : captured.StatusText, 18, FocusUI.Muted),
                changeText));
        }
        // An empty entry list still yields one row, a muted placeholder, so the table area is
        // never blank.
        if (rows.Count == 0) rows.Add(FocusUI.Text("No optional launch entries available.", 20, FocusUI.Muted));
        // The 272-unit area holds four rows of 68 units each.
        FocusLayout.At(main, FocusLayout.Table(rows, 68), 25, 166, 943, 272);
        FocusLayout.Glyph(main, "Icon.Info", 27, 465, 25, FocusUI.Muted);
        FocusLayout.Copy(main, "Security and system entries are protected.", 76, 453, 863, 42, 18, FocusUI.Muted);
        FocusLayout.Action(footer, "Cancel selection", ClearStartupSelections, 1185, 29, 228, 61);

        (_startupEntries, _startupSelectionText, _startupCountText, _startupApply) = (entries, selected, count, apply);
        // Runs after the fields are assigned, because UpdateStartupSelection reads the entries and
        // controls from them; the checkbox handlers call it the same way on later changes.
        UpdateStartupSelection();
        return page;
    }

    /// <summary>
    /// The icon is cached on the entry with ??=, so the executable is read only while Icon is still
    /// null. A missing path, a path to a file that does not exist, or a null result from
    /// IconFromFile leaves it null, and the lookup runs again on the next render. Without an icon,
    /// protected entries get the shield glyph and all others get the grid glyph.
    /// </summary>
    private FrameworkElement StartupIcon(StartupEntry entry)
    {
        entry.Icon ??= entry.ExecutablePath is { } path && File.Exists(path) ? ProcessActivity.IconFromFile(path) : null;
        return entry.Icon is null
            ? FocusUI.Icon(entry.IsProtected ? "Icon.Shield" : "Icon.Grid", 36)
            : new Image { Source = entry.Icon, Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Shows the connection status, live latency, jitter and loss, the DNS resolver comparison and
    /// the adapter settings row. Diagnostics and DNS tests run asynchronously and call Schedule
    /// when they finish.
    /// </summary>
    private FrameworkElement NetworkPage()
    {
        Canvas page = FocusLayout.Surface();
        ConnectionMonitor connection = _services.Connection;
        DnsBenchmark dns = _services.DnsBenchmark;
        // The benchmark rows are prepared from the current network only when there are none and no
        // run is active. A re-render therefore keeps earlier results and does not reset a test in
        // progress.
        if (dns.Rows.Count == 0 && !dns.IsRunning)
            dns.Prepare(connection.Network);

        Canvas header = FocusLayout.Plate(page, "network-header", 0, 0, 1438, 222);
        SectionHeading(header, "Optimize your PC", "Understand your connection.");
        string diagnostics = DescribeDiagnostics(connection.IsDiagnosing, connection.LastDiagnostics);
        var diagnosticsText = FocusLayout.Copy(header, diagnostics, 28, 132, 1380, 34, 18, FocusUI.Muted);
        // The status stays on one line and is cut with an ellipsis. The tooltip holds the full
        // text, and the tag names the element.
        diagnosticsText.TextWrapping = TextWrapping.NoWrap;
        diagnosticsText.TextTrimming = TextTrimming.CharacterEllipsis;
        diagnosticsText.ToolTip = diagnostics;
        diagnosticsText.Tag = "network-diagnostics-status";
        FocusLayout.At(header, OptimizationTabs(true), 23, 164, 700, 46);
        Canvas adapter = FocusLayout.Plate(header, "network-adapter", 997, 36, 414, 74);
        FocusLayout.Glyph(adapter, "Icon.Wifi", 22, 20, 38);
        TextBlock adapterText = FocusLayout.Copy(adapter, connection.Network?.Active?.Description ?? "No active adapter",
                                                 89, 9, 308, 32, 16);
        adapterText.TextWrapping = TextWrapping.NoWrap;
        adapterText.TextTrimming = TextTrimming.CharacterEllipsis;
        FocusLayout.Copy(adapter, connection.Network?.Active is null ? "Not connected" : "Connected",
                         89, 40, 308, 24, 16, connection.Network?.Active is null ? FocusUI.Amber : FocusUI.Lime);

        FocusLayout.Metric(page, "network-latency", 0, 232, 394, 140, "Test-server latency", connection, nameof(ConnectionMonitor.LatencyText), connection.Latency, " ms", max: 100);
        FocusLayout.Metric(page, "network-jitter", 405, 232, 364, 140, "Jitter", connection, nameof(ConnectionMonitor.JitterText), connection.Jitter, " ms", max: 20);
        Canvas loss = FocusLayout.Plate(page, "network-loss", 780, 232, 658, 140);
        FocusLayout.Eyebrow(loss, "Packet loss", 23, 14);
        FocusLayout.At(loss, FocusUI.Bound(connection, nameof(ConnectionMonitor.LossText), 42, format: "{0}%"), 23, 44, 265, 55);
        FocusLayout.At(loss, new FocusSparkline { Series = connection.Loss, Maximum = 5, Unit = "%" }, 23, 87, 321, 41);
        FocusLayout.Copy(loss, "Endpoint: 1.1.1.1 · " + connection.LastCheckText, 366, 13, 274, 31, 14, FocusUI.Muted);
        // The label and the enabled flag reflect IsDiagnosing at render time. The handler passes
        // the current download rate to the diagnostics run, then calls Schedule. Only exceptions
        // that Recoverable accepts are caught and shown as a message; any others propagate.
        var runTests = FocusLayout.Action(loss, connection.IsDiagnosing ? "Testing…" : "Run diagnostics  →",
                                   async () =>
                                   {
                                       try
                                       {
                                           await connection.RunDiagnosticsAsync(_services.Metrics.DownloadMbps);
                                           Schedule();
                                       }
                                       catch (Exception exception) when (Talvidor.App.Actions.OptimizationEngine.Recoverable(exception))
                                       {
                                           ShowMessage(exception.Message);
                                       }
                                   }, 378, 74, 256, 49, primary: true, connection.IsDiagnosing is false);
        runTests.Tag = "network-diagnostics-run";

        Canvas dnsCard = FocusLayout.Plate(page, "network-dns", 0, 383, 1438, 274);
        FocusLayout.Eyebrow(dnsCard, "DNS comparison", 24, 13);
        FocusLayout.At(dnsCard, FocusLayout.Cells([74, -1, 245, 130],
            FocusUI.Label(""), FocusUI.Text("Resolver", 18, FocusUI.Muted),
            FocusUI.Text("Median lookup", 18, FocusUI.Muted), FocusUI.Text("Replies", 18, FocusUI.Muted)),
            25, 51, 920, 32);
        FocusLayout.LineAt(dnsCard, 25, 84, 930);
        // A median of "—" means the resolver has no measurement yet, so it is shown as "Not
        // tested" instead of "— ms".
        var rows = dns.Rows.Select(r => FocusLayout.Cells([74, -1, 245, 130],
            FocusUI.Icon(r.IsCurrent ? "Icon.Info" : "Icon.Globe", 27),
            FocusLayout.Description(r.IsCurrent ? "Current DNS" : r.Name, r.Detail),
            FocusUI.Text(r.MedianText == "—" ? "Not tested" : $"{r.MedianText} ms", 18),
            FocusUI.Text(r.ReliabilityText, 18))).ToList();
        FocusLayout.At(dnsCard, FocusLayout.Table(rows, 56), 25, 86, 930, 166);
        // Once results exist, the primary button runs the automatic optimization with
        // RunAutomatic(true). Before that it starts the benchmark. Both this button and "Test
        // again" are disabled while a run is active.
        FocusLayout.Action(dnsCard, dns.HasResults ? "Optimize DNS  →" :
                                        dns.IsRunning ? "Testing resolvers…" : "Compare resolvers  →",
                                   async () =>
                                   {
                                       if (dns.HasResults) RunAutomatic(true);
                                       else
                                           try { await dns.RunAsync(connection.Network); Schedule(); }
                                           catch (Exception exception) when (Talvidor.App.Actions.OptimizationEngine.Recoverable(exception))
                                           {
                                               ShowMessage(exception.Message);
                                           }
                                   }, 1004, 68, 400, 48, primary: true, enabled: dns.IsRunning is false);
        // Runs the benchmark again against the current network and calls Schedule once it
        // completes.
        FocusLayout.Action(dnsCard, "Test again", async () => { await dns.RunAsync(connection.Network); Schedule(); },
            1004, 131, 400, 48, enabled: dns.IsRunning is false);
        FocusLayout.Copy(dnsCard, "DNS lookup time is different from game-server latency. IPv6 stays unchanged.", 1004, 196, 398, 59, 16, FocusUI.Muted);

        Canvas settings = FocusLayout.Plate(page, "network-settings", 0, 669, 1438, 195);
        FocusLayout.Eyebrow(settings, "Adapter settings", 24, 12);
        FocusLayout.At(settings, FocusLayout.Cells([-1, 600, 205],
            FocusUI.Text("Setting", 18, FocusUI.Muted), FocusUI.Text("Status", 18, FocusUI.Muted), FocusUI.Text("Action", 18, FocusUI.Muted)),
            25, 50, 1380, 29);
        FocusLayout.LineAt(settings, 25, 82, 1380);
        FocusLayout.At(settings, FocusLayout.Cells([-1, 600, 205],
            FocusLayout.Description("Adapter & Wi-Fi preferences", "Review supported controls and exact restoration."),
            FocusLayout.Status("Review supported adapters", FocusUI.Amber, true),
            FocusUI.Button("Review", async () => await LoadHardwareOptionsAsync("Network"))),
            25, 86, 1380, 68);
        FocusLayout.LineAt(settings, 25, 151, 1380);
        // A pending _message takes the place of the default note about adapter support.
        FocusLayout.Copy(settings, _message ?? "Not all network adapter properties are supported on every device.", 25, 159, 1370, 25, 16, FocusUI.Muted);
        return page;
    }

    /// <summary>
    /// Returns one of three texts: running, never measured, or a summary of the last result. The
    /// time uses the short-time format of the current culture. For example, 19 of 20 replies with a
    /// median of 12 ms reads "19/20 replies · median 12 ms", followed by jitter, loss and the DNS
    /// reply count and median.
    /// </summary>
    internal static string DescribeDiagnostics(bool running, DiagnosticsResult? result)
    {
        if (running)
            return "Diagnostics running: testing 1.1.1.1 with 20 pings and up to 10 DNS lookups. No settings are changed.";
        if (result is null)
            return "Run diagnostics to measure 20 test-server pings and up to 10 DNS lookups. No settings are changed.";

        return $"Measured at {result.MeasuredAt:t}: {result.Received}/{result.Sent} replies · median {Display.Number(result.MedianMs)} ms" +
            $" · jitter {Display.Number(result.JitterMs)} ms · loss {Display.Number(result.LossPercent)}%" +
            $" · DNS {result.DnsSucceeded}/{result.DnsTotal} replies, {Display.Number(result.DnsMedianMs)} ms.";
    }

    /// <summary>
    /// Shows the live CPU, GPU, memory and network metrics, a CPU/GPU chart, hardware details and a
    /// process list. The range tabs and the pause button change _range and _freeze, then render
    /// again so the chart is rebuilt with the new values.
    /// </summary>
    private FrameworkElement HardwarePage()
    {
        Canvas page = FocusLayout.Surface();

        Canvas header = FocusLayout.Plate(page, "monitor-header", 0, 0, 1438, 360);
        SectionHeading(header, "Overview / Hardware", "Live hardware.",
            _services.Metrics.IsPaused ? "Monitoring paused. Resume in Settings." : "Real-time system resource usage and hardware information.", 64);
        // Choosing "Drivers" navigates to the drivers section; choosing "Monitor" does nothing,
        // since that tab is already showing.
        FocusLayout.At(header, Tabs(["Monitor", "Drivers"], "Monitor",
            section => { if (section == "Drivers") _window.Navigate(Section.Drivers); }), 28, 168, 400, 44);
        // _range holds the chart window in seconds: 60 or 300. Any value other than 60 marks "5
        // minutes" as the selected tab.
        FocusLayout.At(header, Tabs(["60 seconds", "5 minutes"], _range == 60 ? "60 seconds" : "5 minutes",
            section => { _range = section == "60 seconds" ? 60 : 300; Render(); }), 975, 20, 288, 46);
        // Toggles _freeze. After the render the chart gets it as Frozen, and the button label
        // flips between Pause and Resume.
        Button pause = FocusLayout.Action(header, _freeze ? "▶  Resume" : "Ⅱ  Pause",
            () => { _freeze = !_freeze; Render(); }, 1280, 20, 138, 44);
        pause.Padding = new Thickness(4, 6, 4, 6);
        pause.Tag = "monitor-freeze-toggle";

        LiveMetrics live = _services.Metrics;
        FocusLayout.Metric(header, "monitor-cpu", 6, 219, 371, 140, "CPU usage", live, nameof(LiveMetrics.CpuText), live.Cpu, "%", _services.Hardware?.CpuName);
        FocusLayout.Metric(header, "monitor-gpu", 389, 219, 353, 140, "GPU usage", live, nameof(LiveMetrics.GpuText), live.Gpu, "%", _services.Hardware?.PrimaryGpu?.Name);
        FocusLayout.Metric(header, "monitor-ram", 754, 219, 331, 140, "Memory usage", live, nameof(LiveMetrics.RamPercentText), live.RamPercent, "%", Ram(_services.Hardware));
        FocusLayout.Metric(header, "monitor-network", 1097, 219, 329, 140, "Network usage", live, nameof(LiveMetrics.DownloadText), live.Download, " Mbps");

        Canvas chart = FocusLayout.Plate(page, "monitor-chart", 0, 374, 951, 301);
        FocusLayout.Eyebrow(chart, "CPU & GPU utilization", 24, 12);
        FocusLayout.Copy(chart, "●  CPU", 774, 13, 80, 25, 16, FocusUI.Lime);
        FocusLayout.Copy(chart, "●  GPU", 857, 13, 80, 25, 16, FocusUI.Muted);
        FocusLayout.At(chart, new Controls.TimeChart { Series1 = live.Cpu, Series2 = live.Gpu, Stroke1 = FocusUI.Lime, Stroke2 = FocusUI.Muted, Maximum = 100, AxisBrush = FocusUI.Muted, GridBrush = FocusUI.Line, YFormat = "{0}%", Window = _range, Frozen = _freeze },
            20, 51, 904, 226);

        Canvas details = FocusLayout.Plate(page, "monitor-details", 965, 374, 473, 301);
        FocusLayout.Eyebrow(details, "Hardware details", 24, 12);
        double hardwareY = 60;
        // At most two GPU blocks are listed, each 64 units tall. With two GPUs the memory row
        // starts at 60 + 128 = 188, its divider is at 241, and the temperature lines sit at 247
        // and 273, inside the 301-unit card.
        foreach (GpuInfo gpu in DisplayGpuModels(_services.Hardware?.Gpus ?? Array.Empty<GpuInfo>()).Take(2))
        {
            FocusLayout.Glyph(details, "Icon.Gpu", 30, hardwareY, 40);
            FocusLayout.Copy(details, gpu.Name, 100, hardwareY - 2, 345, 30, 18);
            FocusLayout.Copy(details, Memory(gpu), 100, hardwareY + 30, 345, 23, 16, FocusUI.Muted);
            FocusLayout.LineAt(details, 24, hardwareY + 62, 425);
            hardwareY += 64;
        }
        FocusLayout.Glyph(details, "Icon.Ram", 30, hardwareY, 40);
        FocusLayout.Copy(details, Ram(_services.Hardware), 100, hardwareY, 345, 29, 20);
        hardwareY += 53;
        FocusLayout.LineAt(details, 24, hardwareY, 425);
        FocusLayout.Copy(details, "CPU temperature", 100, hardwareY + 6, 345, 27, 19);
        FocusLayout.Copy(details, "Not available", 100, hardwareY + 32, 345, 24, 16, FocusUI.Muted);

        Canvas processes = FocusLayout.Plate(page, "monitor-processes", 0, 687, 1438, 183);
        FocusLayout.Eyebrow(processes, "Resource activity", 24, 11);
        FocusLayout.Copy(processes, "Live readings · updated just now", 1130, 14, 280, 25, 14, FocusUI.Muted);
        FocusLayout.At(processes, FocusLayout.Cells([54, -1, 425, 266],
            FocusUI.Label(""), FocusUI.Label("App"), FocusUI.Label("CPU"), FocusUI.Label("Memory")),
            25, 43, 1382, 26);
        FocusLayout.LineAt(processes, 25, 69, 1382);
        // The list is bound to the process rows. Its item template is built in code: a DockPanel
        // 36 units high holding the icon, bound to Icon, followed by the text columns.
        ItemsControl rows = new() { ItemsSource = _services.Processes.Rows };
        DataTemplate template = new();
        FrameworkElementFactory panel = new(typeof(DockPanel));
        panel.SetValue(HeightProperty, 36d);
        FrameworkElementFactory image = new(typeof(Image));
        image.SetBinding(Image.SourceProperty, new Binding("Icon"));
        image.SetValue(WidthProperty, 32d);
        image.SetValue(HeightProperty, 28d);
        image.SetValue(MarginProperty, new Thickness(0, 0, 16, 0));
        panel.AppendChild(image);
        // Adds three text cells bound to Name, CpuText and MemoryText. The widths 632, 425 and 266
        // roughly follow the App, CPU and Memory header columns, after the 48 units taken by the
        // icon and its margin.
        foreach ((string path, double width) in new[] { (nameof(ProcessActivityRow.Name), 632.0), (nameof(ProcessActivityRow.CpuText), 425.0), (nameof(ProcessActivityRow.MemoryText), 266.0) })
        {
            FrameworkElementFactory text = new(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetValue(WidthProperty, width);
            text.SetValue(TextBlock.FontSizeProperty, 16d);
            text.SetValue(TextBlock.ForegroundProperty, FocusUI.White);
            panel.AppendChild(text);
        }
        template.VisualTree = panel;
        rows.ItemTemplate = template;
        // The 93-unit viewport shows about two and a half 36-unit rows, and the vertical scrollbar
        // appears only when there are more.
        FocusLayout.At(processes, new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            30, 78, 1370, 93);
        return page;
    }
}
