/*
 * Runs a six-step system scan, with each reader on the thread pool, and turns what it gathered
 * into a ScanResult with recommendations. RunAsync takes the steps in order, updating each step's
 * status and the overall progress and notifying after every step so a bound view can follow along.
 * Reader output is kept in locals captured by the work delegates, so the last step can inspect
 * what the first one read. RefreshGameMode later patches an existing result without rescanning.
 */
using System.Diagnostics;
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

public sealed class ScanService : ObservableObject
{
    private CancellationTokenSource? _cancel;

    public ScanService()
    {
        // Order matters: RunAsync pairs Steps[i] with the i-th work delegate, so adding or
        // reordering a step needs the same change there.
        Steps =
        [
            new ScanStep("Hardware", "Checking CPU, GPU, RAM and system info", "Icon.Cpu"),
            new ScanStep("Windows settings", "Reviewing Game Mode, capture and power settings", "Icon.Windows"),
            new ScanStep("Startup apps", "Listing programs that start with Windows", "Icon.Grid"),
            new ScanStep("Background activity", "Looking at running apps", "Icon.Camera"),
            new ScanStep("Network", "Checking network configuration", "Icon.Wifi"),
            new ScanStep("Drivers", "Reading the installed graphics driver", "Icon.Gear")
        ];
    }

    public event EventHandler<ScanResult>? Completed;

    public IReadOnlyList<ScanStep> Steps { get; }
    public bool IsRunning { get; private set; }
    public double Progress { get; private set; }
    public ScanResult? Result { get; private set; }
    public HardwareSnapshot? Hardware { get; private set; }
    public string ProgressText => $"{Math.Round(Progress * 100):0}";
    public bool HasResult => Result is not null;
    public int RecommendationCount => Result?.Recommendations.Count ?? 0;

    public async Task<ScanResult?> RunAsync(bool paced = true)
    {
        // A call made while a scan is running returns null at once instead of starting a parallel
        // scan.
        if (IsRunning) return null;
        _cancel = new();
        var token = _cancel.Token;
        IsRunning = true;
        Progress = 0;
        foreach (var step in Steps) step.Status = StepStatus.Waiting;
        OnPropertyChanged(string.Empty);

        HardwareSnapshot? hardware = null;
        WindowsSettingsSnapshot? settings = null;
        List<StartupEntry>? startup = null;
        int? background = default;
        NetworkSnapshot? network = null;

        // Each delegate stores its reader's output in the locals above and reports whether the
        // step counts as complete; the last one checks the hardware read by the first, so it
        // reports false if that step failed or found no GPU.
        Func<bool>[] work =
        [
            () => (hardware = HardwareReader.Read()) is not null,
            () => (settings = WindowsSettingsReader.Read()) is not null,
            () => (startup = StartupAppsReader.Read()) is not null,
            () => (background = CountBackgroundApps()) >= 0,
            () => (network = NetworkInfoReader.Read()) is not null,
            () => hardware?.Gpus.Count > 0
        ];

        for (var i = 0; i < Steps.Count; i++)
        {
            // Cancellation is only seen here, between steps: a step already running finishes
            // first, and every step not yet run is marked Cancelled.
            if (token.IsCancellationRequested)
            {
                for (var j = i; j < Steps.Count; j++) Steps[j].Status = StepStatus.Cancelled;
                break;
            }

            var step = Steps[i];
            step.Status = StepStatus.Checking;
            var started = Stopwatch.StartNew();
            bool ok;
            // The index is copied so the delegate uses this iteration's value; an exception from a
            // reader marks the step CouldNotCheck rather than ending the scan.
            try { var index = i; ok = await Task.Run(() => work[index]()); }
            catch (Exception) { ok = false; }

            // Pads short steps to 350 ms so the view can show each one: a reader taking 100 ms is
            // followed by a 250 ms delay.
            if (paced && started.Elapsed < TimeSpan.FromMilliseconds(350))
                await Task.Delay(TimeSpan.FromMilliseconds(350) - started.Elapsed);

            step.Status = ok ? StepStatus.Complete : StepStatus.CouldNotCheck;
            // With six steps, finishing the third (i = 2) gives 3/6 = 0.5, which ProgressText
            // shows as "50".
            Progress = (i + 1d) / Steps.Count;
            Hardware = hardware ?? Hardware;
            OnPropertyChanged(string.Empty);
        }

        IsRunning = false;
        // A cancelled scan leaves Result untouched and does not raise Completed.
        if (token.IsCancellationRequested)
        {
            OnPropertyChanged(string.Empty);
            return null;
        }

        var recommendations = BuildRecommendations(settings, startup);
        recommendations.Add(new()
        {
            Kind = RecommendationKind.Dns,
            Title = "DNS optimization",
            Icon = "Icon.Wifi",
            BaseDescription = "Benchmark IPv4 DNS and apply a verified improvement",
            Warning = "May request Windows permission",
            IsSelected = true
        });

        var result = new ScanResult(DateTime.Now, hardware, settings, startup, background, network, recommendations);
        Result = result;
        OnPropertyChanged(string.Empty);
        Completed?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Re-reads only the Game Mode flag and rebuilds the list with BuildRecommendations alone, so
    /// the DNS entry that RunAsync appends is not in it; does nothing until a scan has produced
    /// settings.
    /// </summary>
    public void RefreshGameMode()
    {
        var snapshot = Result?.Settings;
        if (snapshot is null) return;
        snapshot = snapshot with { GameModeOn = WindowsSettingsReader.ReadGameMode() };
        Result = Result! with
        {
            Settings = snapshot,
            Recommendations = BuildRecommendations(snapshot, Result.StartupApps)
        };
        OnPropertyChanged(string.Empty);
        Completed?.Invoke(this, Result);
    }

    public void Cancel() => _cancel?.Cancel();

    internal static List<Recommendation> BuildRecommendations(
        WindowsSettingsSnapshot? settings,
        IReadOnlyList<StartupEntry>? startup)
    {
        var recommendations = new List<Recommendation>();
        // Only apps with CanSelect are counted, but the recommendation carries the full startup
        // list.
        var selectable = startup?.Where(static a => a.CanSelect).ToList() ?? [];
        if (selectable.Count > 0)
        {
            // The wording follows the count: one app gives "1 app starts", three give "3 apps
            // start".
            recommendations.Add(new()
            {
                Kind = RecommendationKind.StartupApps,
                Title = "Startup apps",
                Icon = "Icon.Grid",
                BaseDescription = $"{selectable.Count} {(selectable.Count == 1 ? "app starts" : "apps start")} with Windows. Choose any to stop.",
                StartupApps = startup
            });
        }

        // With null settings, none of the settings-based entries below are added; these two are
        // preselected, but the power plan entry is not.
        if (settings?.BackgroundRecordingOn is true)
        {
            recommendations.Add(new()
            {
                Kind = RecommendationKind.BackgroundRecording,
                Title = "Background recording",
                Icon = "Icon.Camera",
                BaseDescription = "Turn off background game capture",
                IsSelected = true
            });
        }

        if (settings?.GameModeOn is false)
        {
            recommendations.Add(new()
            {
                Kind = RecommendationKind.GameMode,
                Title = "Game Mode",
                Icon = "Icon.Gamepad",
                BaseDescription = "Turn on Windows Game Mode",
                IsSelected = true
            });
        }

        // Suggested only when a plan is known, it is not already High performance and that plan is
        // available.
        if (settings?.PowerPlan is { } plan && !plan.IsHighPerformance && settings.HighPerformanceAvailable)
        {
            recommendations.Add(new()
            {
                Kind = RecommendationKind.PowerPlan,
                Title = "Power settings",
                Icon = "Icon.Bolt",
                BaseDescription = $"Switch from {plan.Name} to High performance",
                Warning = "May increase power use"
            });
        }

        return recommendations;
    }

    /// <summary>
    /// Counts processes in this process's session that have no main window; a process that exits
    /// while being inspected throws InvalidOperationException and is skipped, and each Process
    /// object is disposed.
    /// </summary>
    private static int CountBackgroundApps()
    {
        var session = Process.GetCurrentProcess().SessionId;
        var count = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { if (process.SessionId == session && process.MainWindowHandle == 0) count++; }
                catch (InvalidOperationException) { }
            }
        }
        return count;
    }
}
