/*
 * Drives a two-tab network page, diagnostics and DNS benchmark, by rewriting named controls
 * directly from the shared app services. While the control is loaded it listens to the connection
 * monitor, the DNS benchmark and the services' status event. Each change re-runs UpdateState or
 * UpdateBenchmark, which recompute every affected control from current values rather than patching
 * the previous state. UpdateState always ends with UpdateDnsHeading, so while the DNS tab is
 * checked its heading overrides the diagnostics heading on every refresh. Button handlers start
 * diagnostics or a benchmark, or hand DNS optimization and navigation to the app window.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Common;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Views;

/// <summary>
/// Network page: connection status, automatic diagnostics and DNS benchmarking.
/// </summary>
public partial class ConnectionView : UserControl
{
    /// <summary>
    /// Threshold compared with download plus upload for the checklist's busy row, but with download
    /// alone for the pause-downloads suggestion; with 3.2 down and 2.0 up the row reads busy at 5.2
    /// Mbps, yet no pause suggestion appears.
    /// </summary>
    private const double BusyTrafficMbps = 5;

    private readonly AppServices _services;

    public ConnectionView()
    {
        InitializeComponent();
        _services = App.Current.Services;
        // XAML bindings resolve against the same services object this code reads from.
        DataContext = _services;
        // Subscriptions live between Loaded and Unloaded, so the long-lived services reference
        // this view only while it is in the visual tree; a reload subscribes again.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private ConnectionMonitor Connection => _services.Connection;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Connection.PropertyChanged += OnConnectionChanged;
        _services.DnsBenchmark.PropertyChanged += OnBenchmarkChanged;
        _services.StatusChanged += OnStatusChanged;
        // Prepare runs before the first UpdateBenchmark so the hero card reflects the current
        // network snapshot, which may still be null.
        _services.DnsBenchmark.Prepare(Connection.Network);
        UpdateState();
        UpdateBenchmark();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removes exactly the three handlers OnLoaded added; without this the shared services
        // would keep updating a detached view and keep it alive.
        Connection.PropertyChanged -= OnConnectionChanged;
        _services.DnsBenchmark.PropertyChanged -= OnBenchmarkChanged;
        _services.StatusChanged -= OnStatusChanged;
    }

    private void OnConnectionChanged(object sender, PropertyChangedEventArgs e) => UpdateState();

    private void OnBenchmarkChanged(object sender, PropertyChangedEventArgs e) => UpdateBenchmark();

    // The status turns Optimizing while the optimizer runs, so Review DNS follows it.
    private void OnStatusChanged(object? sender, EventArgs e) => UpdateBenchmark();

    /// <summary>
    /// Throws if the key is missing, or if the resource under that key is not a Brush.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    // ------------------------------------------------------------------
    // Diagnostics tab
    // ------------------------------------------------------------------

    private void UpdateState()
    {
        ConnectionState state = Connection.State;
        // Attention and Offline share one layout: banner, suggestions and activity button shown,
        // pill row and checklist hidden.
        bool attention = state is ConnectionState.Attention or ConnectionState.Offline;

        AdapterInfo? adapter = Connection.Network?.Active;
        switch (state)
        {
            case ConnectionState.Attention:
                HeadingStart.Text = "Let's find the source ";
                HeadingAccent.Text = "of the lag.";
                Lead.Text = "Recent measurements show a problem. Here is what to check first.";
                AttentionTitle.Text = "Connection needs attention";
                // Loss takes priority over jitter, and jitter over latency, so with both loss and
                // jitter high only the loss message shows.
                AttentionDetail.Text = Connection.LossHigh
                    ? "Packet loss detected in the last checks."
                    : Connection.JitterHigh
                        ? "Unstable latency detected in the last checks."
                        : "High test-server latency detected.";
                break;
            case ConnectionState.Offline:
                HeadingStart.Text = "You appear to be ";
                HeadingAccent.Text = "offline.";
                Lead.Text = "TALVIDOR can't reach the test server or your DNS server.";
                AttentionTitle.Text = "No connection";
                AttentionDetail.Text = "Measurements are paused until a connection is available.";
                break;
            // AttentionTitle and AttentionDetail are left unchanged here; the banner is collapsed
            // below, so stale text is never visible.
            default:
                HeadingStart.Text = "Know your ";
                HeadingAccent.Text = "connection.";
                Lead.Text = "Latency, jitter, packet loss and DNS timing, measured on this PC.";
                break;
        }

        AttentionBanner.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;
        PillRow.Visibility = attention ? Visibility.Collapsed : Visibility.Visible;
        ChecksPanel.Visibility = attention ? Visibility.Collapsed : Visibility.Visible;
        SuggestionsPanel.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;
        NetworkActivityButton.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;
        DnsNote.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;

        (string text, string pillStyle, string textKey, string dotKey) = state switch
        {
            ConnectionState.Online => ("Connection stable", "SuccessPillStyle", "SuccessBrush", "GreenBrush"),
            ConnectionState.Paused => ("Monitoring paused", "PillStyle", "SecondaryTextBrush", "MutedTextBrush"),
            _ => ("Checking connection", "PillStyle", "SecondaryTextBrush", "CyanBrush"),
        };
        // Attention and Offline fall into the "Checking connection" arm, but the pill row is
        // hidden in those states.
        StatePillText.Text = text;
        StatePill.Style = (Style)FindResource(pillStyle);
        // Set after the Style because local values override style setters, so the pill keeps this
        // shape whichever style is applied.
        StatePill.Padding = new Thickness(16, 9, 22, 9);
        StatePill.CornerRadius = new CornerRadius(22);
        StatePillText.Foreground = Res(textKey);
        StateDot.Fill = Res(dotKey);

        AdapterPill.Visibility = adapter is null ? Visibility.Collapsed : Visibility.Visible;
        // A null adapter yields the Ethernet icon, though the pill itself is collapsed then.
        AdapterPillIcon.Data = (Geometry)FindResource(adapter?.IsWireless == true ? "Icon.Wifi" : "Icon.Ethernet");

        StripDot.Fill = Res(state switch
        {
            ConnectionState.Online => "GreenBrush",
            ConnectionState.Attention => "AmberBrush",
            ConnectionState.Offline => "ErrorBrush",
            _ => "MutedTextBrush",
        });
        StripState.Foreground = Res(state switch
        {
            ConnectionState.Online => "SuccessBrush",
            ConnectionState.Attention => "AmberBrush",
            ConnectionState.Offline => "ErrorBrush",
            _ => "SecondaryTextBrush",
        });

        Highlight(LatencyCard, LatencyValue, Connection.LatencyHigh);
        Highlight(JitterCard, JitterValue, Connection.JitterHigh);
        Highlight(LossCard, LossValue, Connection.LossHigh);

        // Both lists are rebuilt on every refresh, so ItemsSource always gets fresh instances.
        CheckList.ItemsSource = BuildChecks();
        SuggestionList.ItemsSource = BuildSuggestions(state, adapter);

        bool diagnosing = Connection.IsDiagnosing;
        RunDiagnosticsButton.IsEnabled = !diagnosing;
        // Diagnosing wins over attention for the label, and the button stays disabled until the
        // run finishes.
        RunDiagnosticsText.Text = diagnosing ? "Testing…" : attention ? "Test again" : "Run diagnostics";
        RunDiagnosticsGlyph.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;
        RunDiagnosticsArrow.Visibility = attention ? Visibility.Collapsed : Visibility.Visible;

        // Without a previous run, DiagnosticsResult keeps whatever text it already had.
        if (Connection.LastDiagnostics is { } last)
        {
            // For example, 9 of 10 pings and 3 of 4 lookups read "9/10 replies" and "DNS 3/4
            // answered"; the time uses the short-time format.
            DiagnosticsResult.Text = $"Measured at {last.MeasuredAt:t}: {last.Received}/{last.Sent} replies · " +
                $"median {Display.Number(last.MedianMs)} ms · jitter {Display.Number(last.JitterMs)} ms · " +
                $"DNS {last.DnsSucceeded}/{last.DnsTotal} answered";
        }

        // The DNS tab replaces the heading while it is shown.
        UpdateDnsHeading();
    }

    /// <summary>
    /// Amber marks a metric flagged high; otherwise the card and value fall back to the normal
    /// panel and text brushes.
    /// </summary>
    private void Highlight(Border card, TextBlock value, bool high)
    {
        card.BorderBrush = high ? Res("AmberBrush") : Res("PanelBorderBrush");
        value.Foreground = high ? Res("AmberBrush") : Res("TextBrush");
    }

    /// <summary>Connection checklist rows.</summary>
    private System.Collections.Generic.List<ConnectionCheckItem> BuildChecks()
    {
        NetworkSnapshot? network = Connection.Network;
        AdapterInfo? adapter = network?.Active;
        Brush ok = Res("GreenBrush");
        // A fixed brush built on each call, not a resource, used for the VPN and proxy status
        // badges.
        Brush blue = new SolidColorBrush(Color.FromRgb(124, 156, 255));
        Brush amber = Res("AmberBrush");
        Brush cyan = Res("CyanBrush");

        var items = new System.Collections.Generic.List<ConnectionCheckItem>();

        // A null snapshot means adapters are still being read; a snapshot without an active
        // adapter means offline.
        if (adapter is null)
        {
            items.Add(new ConnectionCheckItem("Icon.Ethernet", Res("ErrorBrush"),
                network is null ? "Checking adapter" : "No active connection",
                network is null ? "Reading network adapters…" : "No adapter with internet access was found.",
                network is null ? "Checking" : "Offline", network is null ? cyan : Res("ErrorBrush")));
        }
        else
        {
            items.Add(new ConnectionCheckItem(adapter.IsWireless ? "Icon.Wifi" : "Icon.Ethernet", cyan,
                $"{adapter.KindText} connected",
                adapter.IsWireless ? "Wireless connections can add jitter." : "Your device is using a wired connection.",
                "Healthy", ok));
        }

        // The VPN adapter text itself becomes the row's detail line when present.
        items.Add(network?.VpnAdapter is { } vpn
            ? new ConnectionCheckItem("Icon.ShieldPlain", cyan, "VPN detected", vpn, "Active", blue)
            : new ConnectionCheckItem("Icon.ShieldPlain", cyan, "VPN not detected", "No VPN is active on this device.", "Not detected", blue));

        items.Add(network?.Proxy is { } proxy
            ? new ConnectionCheckItem("Icon.Sliders", cyan, "Proxy configured", proxy, "Configured", blue)
            : new ConnectionCheckItem("Icon.Sliders", cyan, "Proxy not detected", "No proxy is configured.", "Not detected", blue));

        // Missing readings count as zero in the sum; the row shows "Checking" only while download
        // is null, so a missing upload alone does not hold it back.
        double traffic = _services.Metrics.DownloadMbps.GetValueOrDefault() + _services.Metrics.UploadMbps.GetValueOrDefault();
        items.Add(_services.Metrics.DownloadMbps is null
            ? new ConnectionCheckItem("Icon.Bars", cyan, "Background traffic", "Measuring network use…", "Checking", cyan)
            : traffic < BusyTrafficMbps
                ? new ConnectionCheckItem("Icon.Bars", cyan, "Background traffic low", $"{traffic:0.0} Mbps in use right now.", "Healthy", ok)
                : new ConnectionCheckItem("Icon.Bars", amber, "Network busy", $"{traffic:0.0} Mbps in use right now.", "Busy", amber));

        return items;
    }

    /// <summary>Numbered suggestions arising from the connection state.</summary>
    private System.Collections.Generic.List<SuggestionItem> BuildSuggestions(ConnectionState state, AdapterInfo? adapter)
    {
        var candidates = new System.Collections.Generic.List<(string Title, string Detail)>();
        double download = _services.Metrics.DownloadMbps.GetValueOrDefault();

        // The offline branch always yields three suggestions; otherwise two or three, depending on
        // download load.
        if (state == ConnectionState.Offline)
        {
            candidates.Add(("Check that Wi-Fi or the cable is connected", ""));
            candidates.Add(("Restart your router", "Wait a minute for it to reconnect."));
            candidates.Add(("Test again", "TALVIDOR keeps checking in the background."));
        }
        else
        {
            if (download >= BusyTrafficMbps)
            {
                candidates.Add(("Pause large downloads", $"This PC is receiving {download:0} Mbps right now."));
            }
            // A null adapter is treated as wired here.
            if (adapter?.IsWireless == true)
            {
                candidates.Add(("Move closer to your router", "Walls and distance weaken Wi-Fi."));
                candidates.Add(("Try Ethernet for a steadier connection", ""));
            }
            else
            {
                candidates.Add(("Check the network cable", "Try another port or cable."));
                candidates.Add(("Restart your router", "Wait a minute for it to reconnect."));
            }
        }

        // Keeps at most three and numbers them from 1; with 8 Mbps downloading on Wi-Fi the result
        // is pause downloads, move closer, try Ethernet as 1, 2, 3.
        return candidates.Take(3).Select((t, i) => new SuggestionItem(i + 1, t.Title, t.Detail)).ToList();
    }

    private async void OnRunDiagnostics(object sender, RoutedEventArgs e)
    {
        // Current traffic is handed to the diagnostics run alongside the measurements.
        double traffic = _services.Metrics.DownloadMbps.GetValueOrDefault() + _services.Metrics.UploadMbps.GetValueOrDefault();
        await Connection.RunDiagnosticsAsync(traffic);
        // Runs after the await on the UI context, so the new LastDiagnostics and re-enabled button
        // appear even if no property change arrives.
        UpdateState();
    }

    private void OnViewNetworkActivity(object sender, RoutedEventArgs e) => App.Current.Window?.Navigate(Section.Overview);

    // ------------------------------------------------------------------
    // DNS tab
    // ------------------------------------------------------------------

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        if (DnsPanel is null)
        {
            return; // raised while the page is still being constructed
        }
        // Switching tabs only swaps panel visibility; UpdateState then restores or overrides the
        // heading for the chosen tab.
        bool dns = DnsTab.IsChecked == true;
        DnsPanel.Visibility = dns ? Visibility.Visible : Visibility.Collapsed;
        DnsStrip.Visibility = dns ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPanel.Visibility = dns ? Visibility.Collapsed : Visibility.Visible;
        LatencyNote.Visibility = dns ? Visibility.Collapsed : Visibility.Visible;
        UpdateState();
    }

    private void UpdateDnsHeading()
    {
        // On the diagnostics tab the heading set by UpdateState is left as is.
        if (DnsTab.IsChecked != true)
        {
            return;
        }

        HeadingStart.Text = "Find a ";
        HeadingAccent.Text = "reliable DNS resolver.";
        Lead.Text = "Repeated lookup tests on your current connection.";
        // Undoes the visibility UpdateState just set, because the DNS tab has no status pills or
        // attention banner.
        PillRow.Visibility = Visibility.Collapsed;
        AttentionBanner.Visibility = Visibility.Collapsed;
    }

    private async void OnRunBenchmark(object sender, RoutedEventArgs e)
    {
        // Progress and results arrive through the benchmark's PropertyChanged, which drives
        // UpdateBenchmark; nothing is refreshed here.
        await _services.DnsBenchmark.RunAsync(_services.Connection.Network);
    }

    private void OnOptimizeDns(object sender, RoutedEventArgs e) => App.Current.Window?.OptimizeNow(dnsOnly: true);

    /// <summary>Refreshes the quick-DNS strip and the benchmark hero card.</summary>
    private void UpdateBenchmark()
    {
        DnsBenchmark benchmark = _services.DnsBenchmark;
        // Only the benchmark blocks rerunning; the review button also waits for the optimizer.
        RunBenchmarkButton.IsEnabled = !benchmark.IsRunning;
        // Review DNS also waits for the optimizer; status changes refresh it as well.
        ReviewDnsButton.IsEnabled = !benchmark.IsRunning && !_services.Optimizer.IsRunning;

        // Progress is shown multiplied by 100, so 0.42 reads "Testing… 42%".
        RunBenchmarkText.Text = benchmark.IsRunning
            ? $"Testing… {benchmark.Progress * 100:0}%"
            : benchmark.HasResults ? "Run benchmark again" : "Run benchmark";

        BenchmarkTime.Text = benchmark.CompletedAt is { } at
            ? $"Tested at {at:t}. Results vary by network and time."
            : "Results vary by network and time.";

        // No best row means a run is in progress, nothing has been tested, or results exist but
        // none qualified; the else branch tells these apart.
        DnsBenchmarkRow? best = benchmark.Best;
        if (best is not null)
        {
            BestIcon.Data = (Geometry)FindResource(best.IconKey);
            BestName.Text = best.Name;
            BestCaption.Text = best.IsCurrent ? "Your current DNS did best" : "Best result in this test";
            BestAddress.Text = best.Resolver.AddressText;
            BestMedian.Text = best.MedianText + " ms";
            BestReliability.Text = best.ReliabilityText + " successful";
            BestStatus.Text = best.Status;
            // One chained assignment colours both the status text and its dot green.
            BestStatus.Foreground = BestDot.Fill = Res("GreenBrush");
        }
        else
        {
            BestIcon.Data = (Geometry)FindResource("Icon.Globe");
            BestName.Text = "DNS benchmark";
            BestCaption.Text = benchmark.IsRunning
                ? "Testing resolvers…"
                : benchmark.HasResults ? "No resolver was reliable enough" : "Compare your DNS with Cloudflare, Google and Quad9";
            BestAddress.Text = "";
            // The dash placeholders mirror the empty address until a best resolver exists.
            BestMedian.Text = BestReliability.Text = "—";
            BestStatus.Text = benchmark.IsRunning ? "Testing" : benchmark.HasResults ? "Unreliable" : "Not tested";
            BestStatus.Foreground = Res("TextBrush");
            // Amber flags finished results with no usable resolver; muted covers running and
            // untested.
            BestDot.Fill = Res(benchmark.HasResults ? "AmberBrush" : "MutedTextBrush");
        }
    }
}
