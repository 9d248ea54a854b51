/*
 * Checks two consumers of the hardware inventory. NVIDIA driver-setting binding must follow the
 * exact device and driver and must refuse an incomplete inventory. The interrupt moderation
 * support check accepts a standard two-choice enum on a unique physical adapter with exact
 * registry data. Nic builds an adapter that passes by default, and each refusal row changes one
 * detail of it.
 */
using Talvidor.App.Actions;
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Inventory;

public class HardwareBindingTests
{
    private static readonly Guid Interface = Guid.Parse("6b7c1d2e-0000-4000-8000-000000000001");

    private static GraphicsAdapterCapability Nvidia(string instance, string driverFingerprint = "D1") => new(
        instance, "GeForce", AdapterCapabilityRules.DisplayClass, "PCI", [@"PCI\VEN_10DE&DEV_2684"], null, true, true, 0,
        new PciDeviceIdentity(0x10DE, 0x2684, null, null), GpuVendor.Nvidia,
        new DeviceDriverIdentity(@"{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "oem5.inf", "Section", "32.0.15.6094", "2024-08-01", "NVIDIA", driverFingerprint),
        true, "C", []);

    /// <summary>
    /// The defaults give a physical adapter whose property is an enum with choices "0" and "1" and
    /// a successfully read current value. Each argument replaces one of these.
    /// </summary>
    private static NetworkAdapterCapability Nic(string type = "enum", string[]? choices = null, AdapterRegistryValue? current = null, NetworkHardwareRole role = NetworkHardwareRole.Physical) => new(
        @"PCI\VEN_8086&DEV_15F3\3&1", "Ethernet", AdapterCapabilityRules.NetworkClass, "PCI", [@"PCI\VEN_8086&DEV_15F3"], null, true, true, 0,
        Interface, "Ethernet", "Up", role,
        new DeviceDriverIdentity(@"{4d36e972-e325-11ce-bfc1-08002be10318}\0001", "oem7.inf", "Install", "2.1.4.3", "2024-01-01", "Intel", "F"),
        true,
        [new NetworkAdvancedProperty(NetworkOptimizationCatalog.Keyword, "Interrupt Moderation", type, current ?? new AdapterRegistryValue(true, 1, "MQAAAA==", null),
            (choices ?? ["0", "1"]).Select(c => new AdapterPropertyChoice(c, c)).ToArray(), null, "1", false, null)],
        "CAP", []);

    private static HardwareInventorySnapshot Inventory(GraphicsAdapterCapability[] gpus, NetworkAdapterCapability[]? nics = null, string[]? issues = null) =>
        new(DateTimeOffset.UtcNow, gpus, nics ?? [], issues ?? []);

    [Fact]
    public void NvidiaBindingFollowsDevicesAndRefusesIncompleteInventory()
    {
        var one = NvidiaDrsSetting.Bind(Inventory([Nvidia(@"PCI\VEN_10DE&DEV_2684\4&1")]));
        // Instance IDs compare without regard to case, so the lowercase form binds the same. A new
        // driver fingerprint or another instance yields a different binding.
        Assert.Equal(one, NvidiaDrsSetting.Bind(Inventory([Nvidia(@"pci\ven_10de&dev_2684\4&1")])));
        Assert.NotEqual(one, NvidiaDrsSetting.Bind(Inventory([Nvidia(@"PCI\VEN_10DE&DEV_2684\4&1", "D2")])));
        Assert.NotEqual(one, NvidiaDrsSetting.Bind(Inventory([Nvidia(@"PCI\VEN_10DE&DEV_2684\4&2")])));
        // Binding throws when the inventory reports any issue, when the adapter is not started, or
        // when there is no GPU.
        Assert.Throws<InvalidOperationException>(() => NvidiaDrsSetting.Bind(Inventory([Nvidia(@"PCI\VEN_10DE&DEV_2684\4&1")], issues: ["x"])));
        Assert.Throws<InvalidOperationException>(() => NvidiaDrsSetting.Bind(Inventory([Nvidia(@"PCI\VEN_10DE&DEV_2684\4&1") with { Started = false }])));
        Assert.Throws<InvalidOperationException>(() => NvidiaDrsSetting.Bind(Inventory([])));
    }

    [Fact]
    public void StandardInterruptModerationSchemaIsSupported()
    {
        var nic = Nic();
        Assert.Null(NetworkOptimizationCatalog.UnsupportedReason(Inventory([], [nic]), nic));
    }

    /// <summary>
    /// The columns are property type, choices, hardware role, current registry value, whether the
    /// inventory has an issue, and a fragment of the expected refusal text; null choices or a null
    /// value keep the passing defaults. A failed registry read with error text counts as
    /// non-standard, while a read that succeeded without data gets its own refusal.
    /// </summary>
    public static TheoryData<string, string[]?, NetworkHardwareRole, AdapterRegistryValue?, bool, string> Refusals => new()
    {
        { "enum", null, NetworkHardwareRole.Physical, null, true, "Hardware inventory is incomplete" },
        { "enum", null, NetworkHardwareRole.Virtual, null, false, "A unique present" },
        { "edit", null, NetworkHardwareRole.Physical, null, false, "standard *InterruptModeration" },
        { "enum", ["0", "1", "2"], NetworkHardwareRole.Physical, null, false, "standard *InterruptModeration" },
        { "enum", null, NetworkHardwareRole.Physical, new AdapterRegistryValue(false, null, null, "Access is denied."), false, "standard *InterruptModeration" },
        { "enum", null, NetworkHardwareRole.Physical, new AdapterRegistryValue(true, null, null, null), false, "Exact current registry data" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void NonStandardOrUnverifiedAdaptersAreRefused(string type, string[]? choices, NetworkHardwareRole role, AdapterRegistryValue? current, bool inventoryIssue, string reason)
    {
        var nic = Nic(type, choices, current, role);
        var refusal = NetworkOptimizationCatalog.UnsupportedReason(Inventory([], [nic], inventoryIssue ? ["x"] : null), nic);
        Assert.Contains(reason, refusal);
    }

    [Fact]
    public void DuplicateInterfaceGuidIsRefused()
    {
        var nic = Nic();
        // The with-copy keeps the interface GUID, so two adapters share it and the first is no
        // longer unique.
        Assert.NotNull(NetworkOptimizationCatalog.UnsupportedReason(Inventory([], [nic, nic with { InstanceId = @"PCI\VEN_8086&DEV_15F3\3&2" }]), nic));
    }
}
