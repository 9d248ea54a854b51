using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class HardwareTests
{
    private const string Luid = "luid_0x00000000_0x0000D1F2";

    /// <summary>
    /// The key keeps the adapter LUID and engine type and drops pid and engine index, so one
    /// engine's load across processes merges. An instance missing luid, phys or engtype gives null.
    /// </summary>
    [Theory]
    [InlineData("pid_1234_luid_0x00000000_0x0000D1F2_phys_0_eng_3_engtype_3D", "luid_0x00000000_0x0000D1F2|3D")]
    [InlineData("pid_8_luid_0x00000000_0x0000D1F2_phys_0_eng_0_engtype_VideoDecode", "luid_0x00000000_0x0000D1F2|VideoDecode")]
    [InlineData("pid_1234_phys_0_eng_3_engtype_3D", null)]
    [InlineData("pid_1234_luid_0x00000000_0x0000D1F2_eng_3_engtype_3D", null)]
    [InlineData("pid_1234_luid_0x00000000_0x0000D1F2_phys_0_eng_3", null)]
    public void EngineKeyDropsProcessAndEngineIndex(string instance, string? expected) =>
        Assert.Equal(expected, GpuUsageCounter.EngineKey(instance));

    [Fact]
    public void AggregateSumsProcessesPerEngineAndReportsTheBusiestOfThisAdapter()
    {
        (string, double)[] readings =
        [
            ($"pid_1_{Luid}_phys_0_eng_0_engtype_3D", 30),
            ($"pid_2_{Luid}_phys_0_eng_1_engtype_3D", 25),
            ($"pid_2_{Luid}_phys_0_eng_5_engtype_Copy", 40),
            ($"pid_3_{Luid}_phys_0_eng_0_engtype_3D", double.NaN),
            ($"pid_3_{Luid}_phys_0_eng_0_engtype_Compute", -5),
            ("pid_4_luid_0x00000000_0x0000AAAA_phys_0_eng_0_engtype_3D", 99),
        ];

        // 3D sums to 30 + 25 = 55, skipping NaN and negative readings. Copy is 40, so 55 is the
        // busiest. The other adapter's 99 is ignored, and LUID matching ignores case.
        Assert.Equal(55, GpuUsageCounter.Aggregate(readings, Luid.ToUpperInvariant()));
        // 70 + 70 = 140 is clamped to 100.
        Assert.Equal(100, GpuUsageCounter.Aggregate([($"pid_1_{Luid}_phys_0_eng_0_engtype_3D", 70), ($"pid_2_{Luid}_phys_0_eng_0_engtype_3D", 70)], Luid));
        // An adapter with no readings, or no LUID, gives null rather than zero.
        Assert.Null(GpuUsageCounter.Aggregate(readings, "luid_0x00000000_0x0000BBBB"));
        Assert.Null(GpuUsageCounter.Aggregate(readings, null));
    }

    [Fact]
    public void PdhLuidMatchesTheCounterInstanceForm()
    {
        // 0xD1F2 must render as 0x0000D1F2: each LUID half is zero-padded hex, as in the counter
        // instance.
        var gpu = new GpuInfo("GPU", GpuVendor.Nvidia, 0, 0xD1F2, 0, null, null, null, null);
        Assert.Equal(Luid, GpuUsageCounter.EngineKey($"pid_1_{gpu.PdhLuid}_phys_0_eng_0_engtype_3D")![..Luid.Length]);
    }

    /// <summary>
    /// Trademark marks, the core-count suffix, the "with ... Graphics" tail, the clock and trailing
    /// padding are dropped.
    /// </summary>
    [Theory]
    [InlineData("Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz", "Intel Core i7-9700K")]
    [InlineData("AMD Ryzen 7 7800X3D 8-Core Processor           ", "AMD Ryzen 7 7800X3D")]
    [InlineData("AMD Ryzen 5 5600G with Radeon Graphics", "AMD Ryzen 5 5600G")]
    public void CpuNameLosesTrademarksSuffixAndClock(string raw, string expected) =>
        Assert.Equal(expected, HardwareReader.CleanCpuName(raw));

    /// <summary>
    /// NVIDIA uses the last five digits of the Windows version: 15.7186 gives 571.86, and 10.9123
    /// gives 091.23, shown as 91.23. AMD prefers the trimmed Radeon version, Intel keeps the
    /// Windows version, and a blank version gives null.
    /// </summary>
    [Theory]
    [InlineData(GpuVendor.Nvidia, "32.0.15.7186", null, "571.86")]
    [InlineData(GpuVendor.Nvidia, "31.0.10.9123", null, "91.23")]
    [InlineData(GpuVendor.Amd, "32.0.21013.1000", "24.12.1 ", "24.12.1")]
    [InlineData(GpuVendor.Amd, null, "24.12.1", "24.12.1")]
    [InlineData(GpuVendor.Intel, "31.0.101.5186", "24.12.1", "31.0.101.5186")]
    [InlineData(GpuVendor.Nvidia, " ", null, null)]
    public void DriverVersionIsTheVendorsMarketingVersion(GpuVendor vendor, string? windows, string? radeon, string? expected) =>
        Assert.Equal(expected, HardwareReader.FormatDriverVersion(vendor, windows, radeon));

    /// <summary>
    /// Both 0x1002 and 0x1022 map to AMD. Any id not listed is Unknown.
    /// </summary>
    [Theory]
    [InlineData(0x10DE, GpuVendor.Nvidia)]
    [InlineData(0x1002, GpuVendor.Amd)]
    [InlineData(0x1022, GpuVendor.Amd)]
    [InlineData(0x8086, GpuVendor.Intel)]
    [InlineData(0x1414, GpuVendor.Unknown)]
    public void VendorComesFromThePciId(uint id, GpuVendor expected) =>
        Assert.Equal(expected, HardwareReader.VendorFromId(id));

    /// <summary>
    /// Tunnel and TAP adapters match by name. A Hyper-V virtual adapter does not.
    /// </summary>
    [Theory]
    [InlineData("WireGuard Tunnel", true)]
    [InlineData("TAP-Windows Adapter V9", true)]
    [InlineData("Cloudflare WARP Interface Tunnel", true)]
    [InlineData("Intel(R) Ethernet Connection I219-V", false)]
    [InlineData("Hyper-V Virtual Ethernet Adapter", false)]
    public void VpnAdaptersAreRecognisedByName(string name, bool expected) =>
        Assert.Equal(expected, NetworkInfoReader.LooksLikeVpn(name));
}
