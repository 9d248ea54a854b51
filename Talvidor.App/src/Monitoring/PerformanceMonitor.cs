/*
 * Samples CPU, GPU, memory and network usage once per second on a long-running background task,
 * and posts each sample to LiveMetrics through the UI dispatcher. Start records the GPU and
 * launches the loop, and Dispose cancels it. The pause flag is shared by the caller, the loop and
 * the dispatcher callback. The CPU and network readers keep the previous totals, so each one
 * returns null on its first call and reports rates over the interval since its last call.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Talvidor.App.Monitoring.Native;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using OperationalStatus = System.Net.NetworkInformation.OperationalStatus;
using NetworkInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;

namespace Talvidor.App.Monitoring;

public sealed class PerformanceMonitor : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Volatile because it is written by the caller and read on the loop thread and inside
    /// dispatcher callbacks.
    /// </summary>
    private volatile bool _paused;
    private GpuInfo? _gpu;
    private Task? _loop;
    public LiveMetrics Metrics { get; } = new();
    public PerformanceMonitor(Dispatcher dispatcher) { _dispatcher = dispatcher; Metrics.RamTotalGb = HardwareReader.ReadInstalledMemoryGb(); }

    public void Start(GpuInfo? primaryGpu)
    {
        _gpu = primaryGpu;
        // The ??= means a repeated Start only replaces _gpu and the loop starts once. Unwrap makes
        // _loop track RunAsync itself, not the task that launched it.
        _loop ??= Task.Factory.StartNew(() => RunAsync(_stop.Token), _stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    public void SetPaused(bool paused)
    {
        _paused = paused;
        if (_dispatcher.CheckAccess())
            Metrics.SetPaused(paused);
        else
            _ = _dispatcher.InvokeAsync(() => Metrics.SetPaused(paused));
    }

    /// <summary>
    /// Only cancels. The loop's using declarations dispose the readers when RunAsync exits.
    /// </summary>
    public void Dispose() => _stop.Cancel();

    private async Task RunAsync(CancellationToken token)
    {
        using var gpuUsage = new GpuUsageCounter();
        using var gpuTemperature = new GpuTemperatureReader(_gpu);
        var cpu = new CpuUsage();
        var network = new NetworkThroughput();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                // Skipped ticks leave the CPU and network baselines untouched. The first sample
                // after resuming therefore averages over the whole pause.
                if (_paused)
                    continue;
                PerformanceSample sample;
                try
                {
                    var memory = ReadMemory();
                    var throughput = network.Read();
                    sample = new(cpu.Read(), gpuUsage.Read(_gpu?.PdhLuid), gpuTemperature.Read(), memory.Gb, memory.Percent, throughput.Download, throughput.Upload);
                }
                catch (Exception exception) when (exception is NetworkInformationException or InvalidOperationException or ExternalException)
                {
                    sample = new(null, null, null, null, null, null, null);
                }
                // Pause is checked again here because it may have started after the reading was
                // taken. Awaiting the dispatcher delays the next tick until the sample is applied.
                await _dispatcher.InvokeAsync(() => { if (!_paused) Metrics.Apply(sample); }, DispatcherPriority.Background, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static (double? Gb, double? Percent) ReadMemory()
    {
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        // A failed call or a zero total yields nulls, which avoids dividing by zero.
        if (!NativeMethods.GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return (null, null);
        var used = status.TotalPhys - status.AvailPhys;
        // Example: with 16 GiB total and 6 GiB available, used is 10 GiB, giving 10.0 and 62.5.
        return (used / 1024.0 / 1024 / 1024, 100.0 * used / status.TotalPhys);
    }

    private sealed class CpuUsage
    {
        private long _idle, _total;
        public double? Read()
        {
            if (!NativeMethods.GetSystemTimes(out var idle, out var kernel, out var user)) return null;
            var total = kernel + user;
            var idleDelta = idle - _idle;
            var totalDelta = total - _total;
            // The first call only stores a baseline. Kernel time includes idle time, so busy time
            // is the total minus idle. Example: totalDelta 1000 and idleDelta 250 give 75%.
            var baseline = _total == 0;
            _idle = idle; _total = total;
            return baseline || totalDelta <= 0 ? null : Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
        }
    }

    private sealed class NetworkThroughput
    {
        private long _received, _sent;
        private long _timestamp;
        public (double? Download, double? Upload) Read()
        {
            long received = 0, sent = 0;
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, loopback and tunnel interfaces are left out of the byte
                // totals.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var stats = adapter.GetIPStatistics();
                received += stats.BytesReceived; sent += stats.BytesSent;
            }
            var timestamp = Stopwatch.GetTimestamp();
            // The first call has no previous timestamp, so seconds is 0 and the rates are null. A
            // total below the previous one, for example after an adapter drops out of the sum,
            // also gives null. Example: 12,500,000 bytes received in one second is 100 Mbps.
            var seconds = _timestamp == 0 ? 0 : (timestamp - _timestamp) / (double)Stopwatch.Frequency;
            (double? Download, double? Upload) rates = seconds <= 0 || received < _received || sent < _sent
                ? (null, null) : ((received - _received) * 8 / seconds / 1_000_000, (sent - _sent) * 8 / seconds / 1_000_000);
            // The new totals are stored even when the rates were null, so the next call measures
            // from this point.
            _received = received; _sent = sent; _timestamp = timestamp;
            return rates;
        }
    }
}
