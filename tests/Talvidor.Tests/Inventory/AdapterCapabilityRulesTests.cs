/*
 * Checks the pure parsing and matching rules behind the hardware inventory. These cover PCI
 * identity from an instance ID and its hardware IDs, the network adapter role, the driver software
 * key form, interface binding uniqueness, numeric property ranges and fingerprints. Each case
 * feeds strings in the form the device store reports them and compares a formatted or boolean
 * result.
 */
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Inventory;

public class AdapterCapabilityRulesTests
{
    private const string Instance = @"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\6&1A2B3C4D&0&00000019";

    /// <summary>
    /// Vendor and device must agree between the instance ID and the hardware IDs. Subsystem and
    /// revision may come from the instance ID or from hardware IDs; in the second row they come
    /// from two different hardware IDs. A null expectation means refusal: another device, a
    /// conflicting subsystem, two hardware IDs that disagree, extra characters after the device
    /// code, a non-PCI instance, or no hardware IDs.
    /// </summary>
    [Theory]
    [InlineData(Instance, @"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1|PCI\VEN_1002&DEV_73BF&CC_030000", "1002:73BF:0E3A1002:C1")]
    [InlineData(@"PCI\VEN_10DE&DEV_2684\4&1", @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE|PCI\VEN_10DE&DEV_2684&REV_A1", "10DE:2684:16F110DE:A1")]
    [InlineData(Instance, @"USB\VID_1234&PID_5678|PCI\VEN_1002&DEV_73BF", "1002:73BF:0E3A1002:C1")]
    [InlineData(Instance, @"PCI\VEN_1002&DEV_73BE", null)]
    [InlineData(Instance, @"PCI\VEN_1002&DEV_73BF&SUBSYS_11111002", null)]
    [InlineData(@"PCI\VEN_10DE&DEV_2684\4&1", @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F110DE|PCI\VEN_10DE&DEV_2684&SUBSYS_16F210DE", null)]
    [InlineData(@"PCI\VEN_1002&DEV_73BFX\4&1", @"PCI\VEN_1002&DEV_73BF", null)]
    [InlineData(@"ROOT\DISPLAY\0000", @"PCI\VEN_1002&DEV_73BF", null)]
    [InlineData(Instance, "", null)]
    public void PciIdentityNeedsAgreeingInstanceAndHardwareIds(string instance, string hardwareIds, string? expected)
    {
        var (pci, error) = AdapterCapabilityRules.ReadPciIdentity(instance, hardwareIds.Split('|', StringSplitOptions.RemoveEmptyEntries));
        // Fixed-width hex makes one expected string cover every field; for example, SubsystemId
        // 0x0E3A1002 prints as 0E3A1002.
        Assert.Equal(expected, pci is null ? null : $"{pci.VendorId:X4}:{pci.DeviceId:X4}:{pci.SubsystemId:X8}:{pci.Revision:X2}");
        // An error is reported exactly when no identity is returned.
        Assert.Equal(expected is null, error is not null);
    }

    /// <summary>
    /// PCI and USB adapters with these characteristics are physical. 0x05 differs from 0x04 only in
    /// its 0x01 bit, and that makes the PCI adapter virtual. Missing characteristics give Unknown
    /// on PCI but Virtual on swd, and ROOT is Virtual.
    /// </summary>
    [Theory]
    [InlineData("PCI", 0x84, NetworkHardwareRole.Physical)]
    [InlineData("USB", 0x04, NetworkHardwareRole.Physical)]
    [InlineData("ACPI", 0x84, NetworkHardwareRole.Unknown)]
    [InlineData("PCI", 0x05, NetworkHardwareRole.Virtual)]
    [InlineData("PCI", null, NetworkHardwareRole.Unknown)]
    [InlineData("swd", null, NetworkHardwareRole.Virtual)]
    [InlineData("ROOT", 0x84, NetworkHardwareRole.Virtual)]
    public void NetworkRoleFollowsEnumeratorAndCharacteristics(string enumerator, int? characteristics, NetworkHardwareRole expected) =>
        Assert.Equal(expected, AdapterCapabilityRules.NetworkRole(enumerator, characteristics));

    /// <summary>
    /// The class GUID compares without regard to case and must be followed by exactly one
    /// four-digit ordinal. A subkey, a short ordinal, another class or null is refused.
    /// </summary>
    [Theory]
    [InlineData(@"{4d36e972-e325-11ce-bfc1-08002be10318}\0001", true)]
    [InlineData(@"{4D36E972-E325-11CE-BFC1-08002BE10318}\0012", true)]
    [InlineData(@"{4d36e972-e325-11ce-bfc1-08002be10318}\0001\Ndi", false)]
    [InlineData(@"{4d36e972-e325-11ce-bfc1-08002be10318}\1", false)]
    [InlineData(@"{4d36e968-e325-11ce-bfc1-08002be10318}\0001", false)]
    [InlineData(null, false)]
    public void SoftwareKeyMustBeAnOrdinalOfTheClass(string? key, bool expected) =>
        Assert.Equal(expected, AdapterCapabilityRules.IsSoftwareKeyForClass(key, AdapterCapabilityRules.NetworkClass));

    [Fact]
    public void InterfaceBindingMustBeUniqueOnBothSides()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // The checked GUID must appear exactly once in each list, in any position; a duplicate, an
        // empty list or a null GUID fails.
        Assert.True(AdapterCapabilityRules.HasUniqueInterfaceBinding(a, [a, b], [b, a]));
        Assert.False(AdapterCapabilityRules.HasUniqueInterfaceBinding(a, [a, a], [a]));
        Assert.False(AdapterCapabilityRules.HasUniqueInterfaceBinding(a, [a], []));
        Assert.False(AdapterCapabilityRules.HasUniqueInterfaceBinding(null, [a], [a]));
    }

    /// <summary>
    /// Type names match without regard to case. A non-numeric type, a minimum above the maximum, a
    /// zero step or a hex-prefixed number yields no range.
    /// </summary>
    [Theory]
    [InlineData("dword", "0", "100", "5", "0..100/5")]
    [InlineData("Int", "-10", "10", "1", "-10..10/1")]
    [InlineData("enum", "0", "1", "1", null)]
    [InlineData(null, "0", "1", "1", null)]
    [InlineData("long", "10", "0", "1", null)]
    [InlineData("word", "0", "10", "0", null)]
    [InlineData("dword", "0x10", "20", "1", null)]
    public void NumericRangeParsesOnlyValidIntegerRanges(string? type, string min, string max, string step, string? expected)
    {
        var range = AdapterCapabilityRules.NumericRange(type, min, max, step);
        Assert.Equal(expected, range is null ? null : $"{range.Minimum}..{range.Maximum}/{range.Step}");
    }

    [Fact]
    public void FingerprintDistinguishesTupleContents()
    {
        var pci = new PciDeviceIdentity(0x1002, 0x73BF, null, null);
        Assert.NotEqual(AdapterCapabilityRules.Fingerprint(("a", 1)), AdapterCapabilityRules.Fingerprint(("b", 2)));
        Assert.NotEqual(AdapterCapabilityRules.Fingerprint(new[] { ("X", pci) }), AdapterCapabilityRules.Fingerprint(new[] { ("X", pci with { DeviceId = 0x73BE }) }));
        // A with-copy is a distinct but equal record, so equal contents give equal fingerprints.
        Assert.Equal(AdapterCapabilityRules.Fingerprint(("a", pci)), AdapterCapabilityRules.Fingerprint(("a", pci with { })));
    }
}
