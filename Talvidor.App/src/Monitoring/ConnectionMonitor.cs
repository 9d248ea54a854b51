using Talvidor.App.Common;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Measures against Cloudflare  (1.1.1.1) :
/// - RTT = wall-clock round trip to the server  (same as `ping`).
/// - DNS lookup time = how long the resolver in Windows takes to
///   answer before you can even load a page.
/// - Latency is the average of the last 5 successful readings,
///   jitter and loss cover the last 30 readings.
///
/// Everything in one background task. Results cross back to the UI thread
/// through a dispatcher. while paused the loop waits on a timer without
/// a single packet sent, satisfying "keep network usage on pause at zero".
/// </summary>
public sealed class ConnectionMonitor : ObservableObject, IDisposable
{
    public static readonly IPAddress TestServer = IPAddress.Parse("1.1.1.1");
    public const string TestServerLabel = "Cloudflare 1.1.1.1";
    private const int StatsWindow = 30;
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromMilliseconds(1500);

    public MetricSeries Latency { get; } = new(300);
    public MetricSeries Jitter { get; } = new(300);
    public MetricSeries Loss { get; } = new(300);
    public MetricSeries DnsLookup { get; } = new(300);

    public double? LatencyMs { get; private set; }
    public double? JitterMs { get; private set; }
    public double? LossPercent { get; private set; }
    public double? DnsMs { get; private set; }

    public NetworkSnapshot? Network { get; private set; }
    public DateTime? LastCheck { get; private set; }
    public DiagnosticsResult? LastDiagnostics { get; private set; }
    public bool IsDiagnosing { get; private set; }
    public ConnectionState State => _state;
    public bool IsOnline => _state is ConnectionState.Online or ConnectionState.Attention;

    public bool LatencyHigh => LatencyMs is >= 100;   // gamers can feel 100+ms
    public bool JitterHigh => JitterMs is >= 30;
    public bool LossHigh => LossPercent is >= 5;

    public string LatencyText => Display.Number(LatencyMs);
    public string JitterText => Display.Number(JitterMs);
    public string LossText => Display.Number(LossPercent);
    public string DnsText => Display.Number(DnsMs);
    public string LastCheckText => Display.Ago(LastCheck);

    public string StateText => _state switch
    {
        ConnectionState.Online => "Online",
        ConnectionState.Attention => "Needs attention",
        ConnectionState.Offline => "Offline",
        ConnectionState.Paused => "Paused",
        _ => "Checking"
    };

    public string AdapterText => Network?.Active is { } adapter
        ? $"{adapter.KindText} connected"
        : Network is null ? "Checking connection" : "No active connection";

    public string DnsProviderText => Network?.PrimaryDns is { } server
        ? $"{Resolvers.NameFor(server)} ({server})"
        : "DNS server not found";

    /// fast = every second instead of every 30s.
    public bool Fast { get => _fast; set { _fast = value; } }
    public event EventHandler<bool>? ProblemChanged;

    private readonly Dispatcher _dispatcher;
    private volatile bool _fast;
    private volatile bool _paused;
    /// <summary>
    /// Starts true so the first sample always reads the adapters; the handlers run on OS threads,
    /// hence volatile.
    /// </summary>
    private volatile bool _networkChanged = true;
    private int _lookupIndex;
    private ConnectionState _state = ConnectionState.Checking;
    private readonly CancellationTokenSource _stop = new();

    public ConnectionMonitor(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // Re-read the adapter the moment the network changes (VPN on/off, Wi-Fi
        // hop) — otherwise a quiet idle connection shows a stale "Disconnected".
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => _networkChanged = true;

    /// <summary>
    /// The loop runs on a dedicated long-running task; cancelling _stop through Dispose ends it at
    /// the next delay or dispatcher call.
    /// </summary>
    public void Start() => _ = Task.Factory.StartNew(() => RunAsync(_stop.Token),
        _stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// The flag is set immediately so the loop stops sending, while the UI-facing fields are reset
    /// on the dispatcher thread.
    /// </summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        _ = _dispatcher.InvokeAsync(() =>
        {
            if (paused)
            {
                // Clearing readings keeps a paused view from showing stale numbers; the series
                // history itself is kept.
                LatencyMs = JitterMs = LossPercent = DnsMs = null;
                _state = ConnectionState.Paused;
            }
            else
            {
                _state = ConnectionState.Checking;
            }
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        });
    }

    /// <summary>
    /// Snapshot DNS + adapter right now, and time 20 pings. This is what the
    /// flyout's "Check connection health" button runs — a one-shot, not the
    /// background loop. `currentTrafficMbps` comes from Network Quality.
    /// </summary>
    public async Task<DiagnosticsResult?> RunDiagnosticsAsync(double? currentTrafficMbps)
    {
        // A second press while a check is running returns null instead of starting overlapping
        // ping runs.
        if (IsDiagnosing) return null;
        IsDiagnosing = true;
        OnPropertyChanged(nameof(IsDiagnosing));
        try
        {
            var result = await Task.Run(async () =>
            {
                var network = NetworkInfoReader.Read();

                var pings = new List<double>();
                using var ping = new Ping();
                // 20 pings spaced 200 ms apart take at least about 4 s, up to about 24 s when
                // every ping times out at 1 s.
                for (int i = 0; i < 20; i++)
                {
                    pings.Add(await PingOnceAsync(ping));
                    await Task.Delay(200);
                }

                var dns = new List<double>();
                var server = network.PrimaryDns;
                if (server is not null)
                    for (int i = 0; i < 10; i++)
                        dns.Add(await DnsProbe.LookupAsync(server, LookupNames[i], LookupTimeout) ?? double.NaN);

                return new DiagnosticsResult(
                    DateTime.Now,
                    pings.Count,
                    pings.Count(p => !double.IsNaN(p)),
                    ConnectionStats.Median(pings),
                    ConnectionStats.Jitter(pings),
                    ConnectionStats.LossPercent(pings) ?? 100,
                    ConnectionStats.Median(dns),
                    dns.Count(d => !double.IsNaN(d)),
                    dns.Count,
                    network,
                    currentTrafficMbps);
            });

            LastDiagnostics = result;
            Network = result.Network;
            return result;
        }
        finally
        {
            IsDiagnosing = false;
            // Runs on success and failure alike so the button re-enables even when the check
            // throws.
            OnPropertyChanged(string.Empty);
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        int tick = 0;
        DateTime lastSampleUtc = DateTime.MinValue;
        using var ping = new Ping();

        try
        {
            while (!token.IsCancellationRequested)
            {
                // Paused (or between fast ticks): idle on a 250ms timer with zero
                // network traffic, so the radio goes quiet exactly when expected.
                var interval = _fast ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(30);
                // A 250 ms poll also lets a switch to fast mode or an unpause take effect within a
                // quarter second instead of waiting out the 30 s interval.
                if (_paused || DateTime.UtcNow - lastSampleUtc < interval)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250), token);
                    continue;
                }
                // The interval is measured from the start of a sample, so a slow ping or lookup
                // does not push the next sample later.
                lastSampleUtc = DateTime.UtcNow;

                // Only re-read adapters when the network actually changed or every
                // 30th sample — re-reading them on every sample burns CPU for
                // nothing on a steady connection.
                NetworkSnapshot? network = null;
                // tick starts at 0, so with no change event adapters are re-read on samples 0, 30,
                // 60 and so on.
                if (_networkChanged || tick % StatsWindow == 0)
                {
                    _networkChanged = false;
                    network = NetworkInfoReader.Read();
                }

                double rtt = await PingOnceAsync(ping);

                // DNS lookup costs an OS hop and counts against the resolver's rate limit,
                // so in fast mode it only runs on every 10th sample.
                double? dns = null;
                bool dnsMeasured = false;
                if (!_fast || tick % 10 == 0)
                {
                    if ((network ?? Network) is { PrimaryDns: { } server })
                    {
                        // Rotating through names spreads lookups so repeated queries do not all
                        // hit the same cached entry.
                        var name = LookupNames[_lookupIndex++ % LookupNames.Length];
                        dns = await DnsProbe.LookupAsync(server, name, LookupTimeout, token);
                        dnsMeasured = true;
                    }
                }

                // The counter advances after the modulo checks above, so the first sample always
                // includes a DNS lookup.
                tick++;
                // Background priority keeps sample updates behind input and rendering; the token
                // aborts the wait on shutdown.
                await _dispatcher.InvokeAsync(() => Apply(rtt, network, dnsMeasured, dns), DispatcherPriority.Background, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Something the OS can actually answer instantly, so lookup time
    /// reflects the resolver and not the wire.</summary>
    private static readonly string[] LookupNames =
    [
        "www.microsoft.com", "www.google.com", "www.cloudflare.com",
        "www.wikipedia.org", "www.amazon.com", "www.youtube.com",
        "www.github.com", "store.steampowered.com", "www.epicgames.com",
        "www.twitch.tv"
    ];

    private void Apply(double rtt, NetworkSnapshot? network, bool dnsMeasured, double? dns)
    {
        // A sample already in flight when pausing is dropped here, so it cannot overwrite the
        // paused state.
        if (_paused)
            return;

        if (network is not null)
            Network = network;

        // Jitter/loss below are computed over everything we've seen in the window —
        // including the failures, which is how loss and jitter show up. But the number
        // you want to *watch move* is the current RTT, and that's the average of the
        // last five successful readings, so one 140ms spike against a 30ms baseline reads as
        // ~50ms instead of being reported as the current latency.
        Latency.Add(rtt);
        var recent = Latency.Tail(StatsWindow);
        // Failed pings are NaN and are skipped; with no success in the window latency becomes
        // null. Example: 30, 30, 30, 30, 140 averages to 52 ms.
        LatencyMs = recent.Where(v => !double.IsNaN(v)).TakeLast(5).ToList() is { Count: > 0 } live
            ? live.Average() : null;
        JitterMs = ConnectionStats.Jitter(recent);
        LossPercent = ConnectionStats.LossPercent(recent);
        Jitter.Add(JitterMs ?? double.NaN);
        Loss.Add(LossPercent ?? double.NaN);
        if (dnsMeasured)
        {
            // When the lookup was attempted but failed, DnsMs becomes null, which UpdateState uses
            // as an offline signal.
            DnsMs = dns;
            DnsLookup.Add(dns ?? double.NaN);
        }
        LastCheck = DateTime.Now;

        UpdateState(recent);
        OnPropertyChanged(string.Empty);
    }

    private void UpdateState(double[] recent)
    {
        var hadProblem = _state is ConnectionState.Attention or ConnectionState.Offline;
        // Three consecutive failures mark the link down; fewer readings never count as all failed.
        bool allFailed = recent.Length >= 3 && recent[^3..].All(double.IsNaN);
        bool noHost = Network is { } snapshot && (!snapshot.NetworkAvailable || snapshot.Active is null);

        // A working DNS lookup keeps the state out of Offline even when pings fail, since some
        // networks block ICMP.
        if (noHost || (allFailed && DnsMs is null))
        {
            _state = ConnectionState.Offline;
        }
        else if (recent.Length >= 10 && (LossHigh || JitterHigh || LatencyHigh))
        {
            _state = ConnectionState.Attention;
        }
        else
        {
            _state = ConnectionState.Online;
        }

        var hasProblem = _state is ConnectionState.Attention or ConnectionState.Offline;
        // The event only fires after 6 readings, so startup transitions out of Checking do not
        // raise a notification.
        if (hasProblem != hadProblem && recent.Length >= 6)
            ProblemChanged?.Invoke(this, hasProblem);
    }

    private static async Task<double> PingOnceAsync(Ping ping)
    {
        try
        {
            var reply = await ping.SendPingAsync(TestServer, 1000);
            // A 0 ms reply is raised to 0.5 so a success is never a zero reading; failures become
            // NaN, which the statistics count as loss.
            return reply.Status == IPStatus.Success ? Math.Max(reply.RoundtripTime, 0.5) : double.NaN;
        }
        catch (Exception ex) when (ex is PingException or InvalidOperationException)
        {
            return double.NaN;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The OS events are static; their handlers are removed so they no longer keep this
        // monitor alive.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
    }
}
