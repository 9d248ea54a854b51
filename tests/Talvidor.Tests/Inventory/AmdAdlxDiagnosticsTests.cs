/*
 * Checks how ADLX readings are tied to an AMD display adapter from the Windows inventory. Assess
 * takes two inventory snapshots and an ADLX snapshot. In these tests, an adapter is verified and
 * bound when both inventories agree and an ADLX GPU matches its instance ID, PCI IDs and driver
 * registry path. Problems are listed on the adapter, or on the result when ADLX reports a GPU that
 * no adapter matches.
 */
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Inventory;

public class AmdAdlxDiagnosticsTests
{
    private const string Instance = @"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\6&1A2B3C4D&0&00000019";
    private const string SoftwareKey = @"{4d36e968-e325-11ce-bfc1-08002be10318}\0001";

    /// <summary>
    /// Every field matches the ADLX snapshot below, and only the driver fingerprint varies, so a
    /// test can simulate a driver change between the two inventories.
    /// </summary>
    private static GraphicsAdapterCapability Gpu(string driverFingerprint = "D1") => new(
        Instance, "Radeon", AdapterCapabilityRules.DisplayClass, "PCI", [@"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1"], Guid.Parse("00000000-0000-0000-ffff-ffffffffffff"),
        true, true, 0, new PciDeviceIdentity(0x1002, 0x73BF, 0x0E3A1002, 0xC1), GpuVendor.Amd,
        new DeviceDriverIdentity(SoftwareKey, "oem12.inf", "ati2mtag_Navi", "31.0.21001.45002", "2024-05-01", "Advanced Micro Devices, Inc.", driverFingerprint),
        true, "C1", []);

    private static HardwareInventorySnapshot Inventory(params GraphicsAdapterCapability[] gpus) => new(DateTimeOffset.UtcNow, gpus, [], []);

    /// <summary>
    /// The instance ID is lowercased and the vendor and device IDs use different hex forms, so the
    /// matching that succeeds here ignores case and accepts both forms. The driver path is the
    /// class registry path ending in the adapter's software key.
    /// </summary>
    private static AmdAdlxApiSnapshot Api(params AmdAdlxFeature[] features) => new(@"C:\Windows\System32\amdadlx64.dll", "1.0", "AB", 1,
        [new AmdAdlxGpu(Instance.ToLowerInvariant(), "0x1002", "73BF", "Radeon", @"\REGISTRY\MACHINE\SYSTEM\CurrentControlSet\Control\Class\" + SoftwareKey, features)]);

    [Fact]
    public void VerifiedDeviceIsBoundAndKeepsFeatureReadout()
    {
        var unsupported = new AmdAdlxFeature("Boost", 0, 0, false, 9, null);
        var result = AmdAdlxDiagnostics.Assess(Inventory(Gpu()), Inventory(Gpu()), Api(new("Anti-Lag", 0, 0, true, 0, false), unsupported));
        var adapter = Assert.Single(result.Adapters);
        Assert.True(adapter.IdentityVerified, string.Join(" ", adapter.Issues));
        Assert.NotNull(adapter.Binding);
        Assert.Contains(unsupported, adapter.Features);
        // The features are read out, including one reported as unsupported, but CanMutate stays
        // false.
        Assert.False(adapter.CanMutate);
        Assert.Empty(result.Issues);
    }

    [Fact]
    public void DriverChangeDuringCaptureWithholdsBinding()
    {
        // The two inventories differ only in the driver fingerprint, and that alone withholds the
        // binding.
        var result = AmdAdlxDiagnostics.Assess(Inventory(Gpu("D1")), Inventory(Gpu("D2")), Api());
        var adapter = Assert.Single(result.Adapters);
        Assert.False(adapter.IdentityVerified);
        Assert.Null(adapter.Binding);
        Assert.Contains("AMD device or driver identity changed during capture.", adapter.Issues);
    }

    [Fact]
    public void MissingOrMismatchedAdlxObservationIsNotVerified()
    {
        var noApi = Assert.Single(AmdAdlxDiagnostics.Assess(Inventory(Gpu()), Inventory(Gpu()), null, ["ADLX unavailable"]).Adapters);
        Assert.False(noApi.IdentityVerified);
        Assert.Contains("No unambiguous installed-driver ADLX observation is available for this AMD device.", noApi.Issues);

        // Changing only the ADLX device ID breaks the match while the Windows devnode stays the
        // same.
        var other = Api() with { Gpus = [Api().Gpus[0] with { DeviceId = "73BE" }] };
        var mismatch = Assert.Single(AmdAdlxDiagnostics.Assess(Inventory(Gpu()), Inventory(Gpu()), other).Adapters);
        Assert.Contains("ADLX PCI IDs or driver path disagree with the exact Windows devnode.", mismatch.Issues);

        // An ADLX GPU whose PnP string matches no inventory adapter is reported on the whole
        // result, not on the adapter.
        var stray = Api() with { Gpus = [Api().Gpus[0] with { PnpString = @"PCI\VEN_1002&DEV_1681\3&1" }] };
        Assert.Contains(AmdAdlxDiagnostics.Assess(Inventory(Gpu()), Inventory(Gpu()), stray).Issues, i => i.StartsWith("ADLX reported an unmatched GPU"));
    }
}
