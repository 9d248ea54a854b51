using Talvidor.App.Monitoring;

namespace Talvidor.App.Analytics;

/// <summary>Hardware properties attached to PoC telemetry events; model names and versions only, no personal data.</summary>
internal static class PocHardware
{
    /// <summary>
    /// Flattens the snapshot into one property set. GPU lists are joined with " | " in adapter order,
    /// so names, vendors and drivers line up by position.
    /// </summary>
    public static Task<Dictionary<string, object?>> ReadAsync(HardwareSnapshot hardware) =>
        Task.FromResult(new Dictionary<string, object?>
        {
            ["cpu_name"] = hardware.CpuName,
            ["logical_processors"] = hardware.LogicalProcessors,
            ["ram_gb"] = hardware.InstalledMemoryGb is { } ram ? Math.Round(ram, 1) : null,
            ["os_name"] = hardware.OsName,
            ["os_detail"] = hardware.OsDetail,
            ["gpu_count"] = hardware.Gpus.Count,
            ["gpu_names"] = string.Join(" | ", hardware.Gpus.Select(g => g.Name)),
            ["gpu_vendors"] = string.Join(" | ", hardware.Gpus.Select(g => g.VendorName)),
            ["gpu_drivers"] = string.Join(" | ", hardware.Gpus.Select(g => g.DisplayDriverVersion ?? g.DriverVersion ?? "unknown")),
            ["primary_gpu_name"] = hardware.PrimaryGpu?.Name,
        });
}
