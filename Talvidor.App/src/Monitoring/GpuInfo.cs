/*
 * Describes one graphics adapter and derives two display strings from its fields.
 */
namespace Talvidor.App.Monitoring;

public sealed record GpuInfo(
    string Name,
    GpuVendor Vendor,
    ulong DedicatedMemoryBytes,
    uint LuidLow,
    int LuidHigh,
    string? DriverVersion,
    string? DisplayDriverVersion,
    DateTime? DriverDate,
    string? DriverProvider)
{
    /// <summary>
    /// Builds the same luid_ slice that GpuUsageCounter.EngineKey cuts from counter instance names.
    /// For example, LuidHigh 0 and LuidLow 0x1A2B give luid_0x00000000_0x00001A2B.
    /// </summary>
    public string PdhLuid => $"luid_0x{LuidHigh:X8}_0x{LuidLow:X8}";

    /// <summary>
    /// An unrecognized vendor falls back to the driver provider, then to a generic label.
    /// </summary>
    public string VendorName => Vendor switch
    {
        GpuVendor.Nvidia => "NVIDIA",
        GpuVendor.Amd    => "AMD",
        GpuVendor.Intel  => "Intel",
        _                => DriverProvider ?? "Graphics vendor"
    };
}
