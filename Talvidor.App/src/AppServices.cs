using System.Windows.Threading;
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;

namespace Talvidor.App;

/// <summary>
/// The services shared by the window, the tray panel and the views. Every service is created in
/// the constructor, because views subscribe to them before StartAsync runs.
/// </summary>
public sealed class AppServices : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly PerformanceMonitor _performance;
    // Optimizer.History() reads the journals from disk, so it is loaded on a worker thread and
    // kept here for RefreshStatus.
    private IReadOnlyList<OptimizationChange> _history = [];
    private int _historyVersion;
    private bool _disposed;

    public AppServices(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        Connection = new ConnectionMonitor(dispatcher);
        _performance = new PerformanceMonitor(dispatcher);
        Scan = new ScanService();
        DnsBenchmark = new DnsBenchmark();
        Processes = new ProcessActivity(dispatcher);
        // Two journals: they hold different record types, so they cannot share a file.
        Optimizer = new Optimizer(AppPaths.OptimizationJournalFile, GameModeActions.Create(AppPaths.GameModeJournalFile));
        Status = Evaluate();

        // Subscribed before any view, so Status is already fresh when their handlers run.
        Scan.PropertyChanged += (_, _) => RefreshStatus();
        Scan.Completed += (_, result) =>
        {
            if (result.Hardware is { } hardware) SetHardware(hardware);
            RefreshStatus();
        };
        Optimizer.StateChanged += (_, _) =>
        {
            RefreshStatus();
            _ = ReloadHistoryAsync();
        };
    }

    public ConnectionMonitor Connection { get; }
    public LiveMetrics Metrics => _performance.Metrics;
    public ScanService Scan { get; }
    public DnsBenchmark DnsBenchmark { get; }
    public ProcessActivity Processes { get; }
    public Optimizer Optimizer { get; }

    /// <summary>When the user last optimized (from settings); an input to the status rule.</summary>
    public Func<DateTimeOffset?> LastOptimizedAt { get; init; } = () => null;

    /// <summary>Null until the first hardware read finishes.</summary>
    public HardwareSnapshot? Hardware { get; private set; }

    /// <summary>Raised on the UI thread.</summary>
    public event EventHandler? HardwareChanged;

    public OptimizationStatus Status { get; private set; }

    /// <summary>Raised on the UI thread when Status changes.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Reads hardware and the optimization history on worker threads, then starts the performance
    /// and connection monitors with the pause already applied.
    /// </summary>
    public async Task StartAsync(bool paused)
    {
        // The launch pause is applied before the hardware read, so a pause chosen during that
        // read is not overwritten.
        SetPaused(paused);
        Task history = ReloadHistoryAsync();
        HardwareSnapshot? hardware = null;
        try
        {
            hardware = await Task.Run(HardwareReader.Read);
        }
        catch (Exception exception)
        {
            // The monitors still start; a later scan supplies the hardware.
            CrashLog.Write(exception);
        }
        if (_disposed) return;
        if (hardware is not null) SetHardware(hardware);
        else _performance.Start(null);
        Connection.Start();
        await history;
        RefreshStatus();
    }

    public void SetPaused(bool paused)
    {
        Connection.SetPaused(paused);
        _performance.SetPaused(paused);
    }

    /// <summary>Re-evaluates Status from the scan, the optimizer and the loaded history.</summary>
    public void RefreshStatus()
    {
        if (_disposed) return;
        if (!_dispatcher.CheckAccess())
        {
            _ = _dispatcher.InvokeAsync(RefreshStatus);
            return;
        }
        OptimizationStatus status = Evaluate();
        if (SameStatus(status, Status)) return;
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Safe to call more than once (QuitCore and OnExit both call it).</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Connection.Dispose();
        _performance.Dispose();
        Processes.Stop();
        Scan.Cancel();
    }

    private OptimizationStatus Evaluate() => OptimizationStatusRules.Evaluate(
        Scan.Result, Scan.IsRunning, Optimizer.IsRunning, Volatile.Read(ref _history), Optimizer.LastResults, LastOptimizedAt());

    private static bool SameStatus(OptimizationStatus a, OptimizationStatus b) =>
        a.Phase == b.Phase && a.Count == b.Count && a.VerifiedChanges == b.VerifiedChanges
        && a.Pending.SequenceEqual(b.Pending) && a.Optional.SequenceEqual(b.Optional);

    /// <summary>Runs on the UI thread (StartAsync and Scan.Completed both continue there).</summary>
    private void SetHardware(HardwareSnapshot hardware)
    {
        if (_disposed) return;
        Hardware = hardware;
        _performance.Start(hardware.PrimaryGpu);
        HardwareChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads the history off the UI thread; only the newest of overlapping loads is kept, so a slow
    /// read taken mid-run cannot replace a later one.
    /// </summary>
    private async Task ReloadHistoryAsync()
    {
        int version = Interlocked.Increment(ref _historyVersion);
        try
        {
            IReadOnlyList<OptimizationChange> history = await Task.Run(Optimizer.History);
            if (version == Volatile.Read(ref _historyVersion)) Volatile.Write(ref _history, history);
        }
        catch (Exception exception)
        {
            // An unreadable journal keeps the last history loaded.
            CrashLog.Write(exception);
        }
        RefreshStatus();
    }
}
