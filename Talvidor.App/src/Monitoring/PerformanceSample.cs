/*
 * One reading of every metric, where null marks a value that could not be read.
 */
namespace Talvidor.App.Monitoring;

internal sealed record PerformanceSample(double? CpuPercent, double? GpuPercent, double? GpuTemperature, double? RamUsedGb, double? RamPercent, double? DownloadMbps, double? UploadMbps);
