/*
 * Holds the current monitoring values and six history series for the UI to bind to. Apply copies a
 * PerformanceSample into the current values, appends each field to its series, and then raises one
 * change notification for every property. SetPaused clears the current values and makes Apply
 * ignore samples until it is called again with false. The text properties turn these nullable
 * values into display strings.
 */
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

public sealed class LiveMetrics : ObservableObject
{
    /// <summary>
    /// Each series is constructed with this count. At the monitor's one-second tick, 300 entries
    /// span five minutes.
    /// </summary>
    public const int HistoryLength = 300;
    public MetricSeries Cpu { get; } = new(HistoryLength);
    public MetricSeries Gpu { get; } = new(HistoryLength);
    public MetricSeries RamPercent { get; } = new(HistoryLength);
    public MetricSeries RamUsedGb { get; } = new(HistoryLength);
    public MetricSeries Download { get; } = new(HistoryLength);
    public MetricSeries Upload { get; } = new(HistoryLength);
    public double? CpuPercent { get; private set; }
    public double? GpuPercent { get; private set; }
    public double? CpuTemperature => null;
    public double? GpuTemperature { get; private set; }
    public double? RamUsedGbValue { get; private set; }
    public double? RamTotalGb { get; set; }
    public double? RamPercentValue { get; private set; }
    public double? DownloadMbps { get; private set; }
    public double? UploadMbps { get; private set; }
    public bool IsPaused { get; private set; }
    public bool HasSamples { get; private set; }
    /// <summary>
    /// Sticky: true once any applied sample carried a GPU temperature, so one missed reading does
    /// not relabel the tile as unavailable.
    /// </summary>
    public bool HasGpuTemperature { get; private set; }
    public string CpuText => Display.Number(CpuPercent, "0");
    public string GpuText => Display.Number(GpuPercent, "0");
    public string CpuTemperatureText => "—";
    public string GpuTemperatureText => Display.Number(GpuTemperature, "0");
    public string RamUsedText => Display.Number(RamUsedGbValue, "0.0");
    /// <summary>
    /// A value of 15.8 rounds to "16 GB"; null shows a dash. The monitor sets this once at
    /// construction, and nothing here clears it.
    /// </summary>
    public string RamTotalText => RamTotalGb is { } total ? $"{Math.Round(total):0} GB" : "—";
    public string RamPercentText => Display.Number(RamPercentValue, "0");
    /// <summary>
    /// A missing value gives 0, so the bar empties after a pause clears RamPercentValue.
    /// </summary>
    public double RamPercentBar => RamPercentValue ?? 0;
    public string DownloadText => Display.Rate(DownloadMbps);
    public string UploadText => Display.Rate(UploadMbps);
    /// <summary>
    /// Paused takes precedence. Before the first applied sample, the state reads "Starting".
    /// </summary>
    public string StateText => IsPaused ? "Paused" : HasSamples ? "Running" : "Starting";

    internal void Apply(PerformanceSample sample)
    {
        // Samples that arrive while paused are dropped, so the series stop growing.
        if (IsPaused)
            return;

        CpuPercent = sample.CpuPercent;
        GpuPercent = sample.GpuPercent;
        GpuTemperature = sample.GpuTemperature;
        RamUsedGbValue = sample.RamUsedGb;
        RamPercentValue = sample.RamPercent;
        DownloadMbps = sample.DownloadMbps;
        UploadMbps = sample.UploadMbps;
        HasSamples = true;
        if (sample.GpuTemperature is not null) HasGpuTemperature = true;
        // A missing reading is stored as NaN rather than skipped, so every series gains exactly
        // one entry per sample and all six stay aligned in time.
        Cpu.Add(sample.CpuPercent ?? double.NaN);
        Gpu.Add(sample.GpuPercent ?? double.NaN);
        RamPercent.Add(sample.RamPercent ?? double.NaN);
        RamUsedGb.Add(sample.RamUsedGb ?? double.NaN);
        Download.Add(sample.DownloadMbps ?? double.NaN);
        Upload.Add(sample.UploadMbps ?? double.NaN);
        // An empty property name signals that all properties changed, which also refreshes the
        // computed text properties.
        OnPropertyChanged(string.Empty);
    }

    internal void SetPaused(bool paused)
    {
        IsPaused = paused;
        if (paused)
        {
            // Only the current values are cleared. The series, HasSamples, HasGpuTemperature and
            // RamTotalGb are kept.
            CpuPercent = GpuPercent = GpuTemperature = RamUsedGbValue = RamPercentValue = DownloadMbps = UploadMbps = null;
        }
        OnPropertyChanged(string.Empty);
    }
}
