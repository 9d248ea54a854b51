using System.Globalization;
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class LiveMetricsTests : IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public LiveMetricsTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    [Fact]
    public void ApplyShowsTheSampleAndKeepsSeriesAligned()
    {
        var metrics = new LiveMetrics();
        var changed = new List<string?>();
        metrics.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        metrics.Apply(new PerformanceSample(42.4, null, 65.5, 6.54, 40, 3.44, 120.6));

        Assert.Equal(["42", "—", "66", "6.5", "40", "3.4", "121"],
            new[] { metrics.CpuText, metrics.GpuText, metrics.GpuTemperatureText, metrics.RamUsedText, metrics.RamPercentText, metrics.DownloadText, metrics.UploadText });
        Assert.Equal([string.Empty], changed);
        Assert.Equal(1, metrics.Gpu.Count);
        Assert.True(double.IsNaN(metrics.Gpu.Latest));
        Assert.Equal("Running", metrics.StateText);
    }

    [Fact]
    public void GpuTemperatureStaysAvailableAfterAMissedReading()
    {
        var metrics = new LiveMetrics();
        metrics.Apply(new PerformanceSample(1, 1, null, 1, 1, 1, 1));
        Assert.False(metrics.HasGpuTemperature);

        metrics.Apply(new PerformanceSample(1, 1, 70, 1, 1, 1, 1));
        metrics.Apply(new PerformanceSample(1, 1, null, 1, 1, 1, 1));
        Assert.True(metrics.HasGpuTemperature);
        Assert.Equal("—", metrics.GpuTemperatureText);
    }

    [Fact]
    public void PauseClearsReadingsAndDropsSamplesUntilResumed()
    {
        var metrics = new LiveMetrics();
        metrics.Apply(new PerformanceSample(50, 50, 50, 5, 50, 5, 5));
        metrics.SetPaused(true);
        metrics.Apply(new PerformanceSample(99, 99, 99, 9, 99, 9, 9));

        Assert.Equal(["—", "—", "Paused"], new[] { metrics.CpuText, metrics.DownloadText, metrics.StateText });
        Assert.Equal(1, metrics.Cpu.Count);

        metrics.SetPaused(false);
        metrics.Apply(new PerformanceSample(20, 20, 20, 2, 20, 2, 2));
        Assert.Equal("20", metrics.CpuText);
    }
}
