/*
 * Static rules that turn device ID strings and adapter values into checked classifications, with
 * no state beyond read-only constants and serializer options, so calls may come in any order.
 * ReadPciIdentity parses the instance ID and each hardware ID through ParsePci and its generated
 * regexes, then merges them into one identity only when they agree. GraphicsVendor maps that
 * identity's vendor ID. The other helpers classify a network adapter's role, check that an
 * interface GUID occurs once in two lists, validate a two-part software key, hash a JSON form of a
 * value and parse a numeric range.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvidor.App.Monitoring;

/// <summary>Pure eligibility rules for adapter-provider observations.</summary>
internal static partial class AdapterCapabilityRules
{
    internal static readonly Guid DisplayClass = new("4d36e968-e325-11ce-bfc1-08002be10318");
    internal static readonly Guid NetworkClass = new("4d36e972-e325-11ce-bfc1-08002be10318");
    internal const ushort AmdVendorId = 0x1002;
    // ValueTuple items are fields, which System.Text.Json skips unless told otherwise.
    private static readonly JsonSerializerOptions FingerprintJson = new() { IncludeFields = true };

    /// <summary>
    /// Returns either an identity or an error text, never both; hardware IDs that fail to parse are
    /// dropped, but the instance ID must parse.
    /// </summary>
    internal static (PciDeviceIdentity? Device, string? Error) ReadPciIdentity(
        string instanceId,
        IEnumerable<string> hardwareIds)
    {
        var identities = hardwareIds.Select(ParsePci).OfType<PciDeviceIdentity>().ToArray();
        var instance = ParsePci(instanceId);
        if (instance is null || identities.Length == 0)
            return (null, "PCI device instance and hardware IDs are required; names and provider text are not vendor evidence.");

        // Fails if any hardware ID names another vendor or device, if hardware IDs carry two
        // distinct subsystems or revisions, or if the instance's own value differs from a hardware
        // ID that has one; e.g. hardware IDs with SUBSYS_00000001 and none pass, adding
        // SUBSYS_00000002 fails.
        if (identities.Any(p => p.VendorId != instance.VendorId || p.DeviceId != instance.DeviceId) ||
            identities.Select(p => p.SubsystemId).Where(p => p is not null).Distinct().Count() > 1 ||
            identities.Select(p => p.Revision).Where(p => p is not null).Distinct().Count() > 1 ||
            instance.SubsystemId is not null && identities.Any(p => p.SubsystemId is not null && p.SubsystemId != instance.SubsystemId) ||
            instance.Revision is not null && identities.Any(p => p.Revision is not null && p.Revision != instance.Revision))
            return (null, "PCI instance and hardware IDs disagree; the vendor/device binding is ambiguous.");

        // Instance values win; a missing subsystem or revision is filled from the first hardware
        // ID that has one, which the checks above make the only distinct value.
        return (new PciDeviceIdentity(
            instance.VendorId,
            instance.DeviceId,
            instance.SubsystemId ?? identities.Select(p => p.SubsystemId).FirstOrDefault(p => p is not null),
            instance.Revision ?? identities.Select(p => p.Revision).FirstOrDefault(p => p is not null)), null);
    }

    /// <summary>
    /// A null identity yields Unknown through the null-propagated switch.
    /// </summary>
    internal static GpuVendor GraphicsVendor(PciDeviceIdentity? pci) => pci?.VendorId switch
    {
        0x10DE => GpuVendor.Nvidia,
        AmdVendorId => GpuVendor.Amd,
        0x8086 => GpuVendor.Intel,
        _ => GpuVendor.Unknown,
    };

    internal static NetworkHardwareRole NetworkRole(string? enumerator, int? characteristics)
    {
        // These enumerators mean Virtual whatever the characteristics say, compared
        // case-insensitively.
        if (enumerator is not null && new[] { "ROOT", "SWD", "VMBUS" }.Contains(enumerator, StringComparer.OrdinalIgnoreCase))
            return NetworkHardwareRole.Virtual;
        if (characteristics is null)
            return NetworkHardwareRole.Unknown;
        // Bit 1 wins even when bit 4 is set; Physical needs bit 4 plus a PCI or USB enumerator, so
        // characteristics 4 with "pci" gives Physical and 4 with a null enumerator gives Unknown.
        if ((characteristics.Value & 1) != 0) return NetworkHardwareRole.Virtual;
        return (characteristics.Value & 4) != 0 &&
            (string.Equals(enumerator, "PCI", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(enumerator, "USB", StringComparison.OrdinalIgnoreCase))
                ? NetworkHardwareRole.Physical
                : NetworkHardwareRole.Unknown;
    }

    /// <summary>
    /// A null GUID, or a duplicate or absence in either list, gives false.
    /// </summary>
    internal static bool HasUniqueInterfaceBinding(
        Guid? interfaceGuid,
        IEnumerable<Guid> devnodeGuids,
        IEnumerable<Guid> interfaceGuids) =>
        interfaceGuid is { } guid
        && devnodeGuids.Count(g => g == guid) == 1
        && interfaceGuids.Count(g => g == guid) == 1;

    internal static bool IsSoftwareKeyForClass(string? relativeKey, Guid classGuid)
    {
        if (relativeKey is null) return false;
        // Device software keys may have additional children; the instance is
        // exactly the second component under the class GUID.  Class/interface/
        // reference children are siblings of ordinals, never descendants.
        var parts = relativeKey.Split('\\');
        // E.g. "<class GUID>\0003" passes, while "<class GUID>\0003\Settings" (three parts) and
        // "<class GUID>\3" (not four digits) fail.
        return parts.Length == 2 && Guid.TryParse(parts[0], out var key) && key == classGuid &&
            parts[1].Length == 4 && parts[1].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Equal values serialize alike and so give the same uppercase hex SHA-256 string;
    /// IncludeFields lets tuple items feed the hash.
    /// </summary>
    internal static string Fingerprint(object value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, FingerprintJson))));

    internal static AdapterNumericRange? NumericRange(string? type, string min, string max, string step)
    {
        // A null or unlisted type name matches nothing and returns null.
        if (!new[] { "int", "long", "word", "dword" }.Contains(type, StringComparer.OrdinalIgnoreCase))
            return null;
        // Each string must parse as an invariant-culture integer; min "0", max "100", step "5"
        // gives (0, 100, 5), step "0" or min above max gives null, and equal bounds are accepted.
        if (!long.TryParse(min, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lower) ||
            !long.TryParse(max, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var upper) ||
            !long.TryParse(step, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var increment) ||
            lower > upper || increment <= 0)
            return null;
        return new AdapterNumericRange(lower, upper, increment);
    }

    private static PciDeviceIdentity? ParsePci(string value)
    {
        // Anchored at the start, so the ID must begin with the PCI vendor and device pair.
        var match = PciPattern().Match(value);
        if (!match.Success) return null;
        // INF-style IDs and setup aliases append attributes to DEV_xxxx
        // (for example “&COL…”).  They are still valid PCI identities.
        var afterMatch = value[match.Length..];
        // Only text before the next backslash is searched; "PCI\VEN_ABCD&DEV_1234&REV_01\5&X"
        // gives suffix "&REV_01", revision 0x01 and no subsystem.
        var suffix = afterMatch.Split('\\')[0];
        var subsystem = SubsystemPattern().Match(suffix);
        var revision = RevisionPattern().Match(suffix);
        // These parses cannot fail, since the regexes capture exactly 4, 8 or 2 hex digits, which
        // fit ushort, uint and byte.
        return new PciDeviceIdentity(
            ushort.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
            ushort.Parse(match.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
            subsystem.Success ? uint.Parse(subsystem.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : null,
            revision.Success ? byte.Parse(revision.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// The lookahead stops DEV_ from matching the first four digits of a longer hex run.
    /// </summary>
    [GeneratedRegex(@"^PCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})(?=&|\\|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PciPattern();
    /// <summary>
    /// Requiring a start or &amp; before and &amp; or end after keeps a token embedded in other
    /// text from matching.
    /// </summary>
    [GeneratedRegex(@"(?:^|&)SUBSYS_([0-9A-F]{8})(?=&|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SubsystemPattern();
    [GeneratedRegex(@"(?:^|&)REV_([0-9A-F]{2})(?=&|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RevisionPattern();
}

/// <summary>PCI vendor and device, with the optional subsystem and revision from the IDs.</summary>
public sealed record PciDeviceIdentity(ushort VendorId, ushort DeviceId, uint? SubsystemId, byte? Revision);

/// <summary>
/// The nullable members let a feature hold its InterfaceResult without support or enabled values.
/// </summary>
public sealed record AmdAdlxFeature(
    string Name,
    int InterfaceResult,
    int? SupportResult,
    bool? Supported,
    int? EnabledResult,
    bool? Enabled);

/// <summary>
/// Vendor and device IDs are strings here, unlike the numeric fields of PciDeviceIdentity.
/// </summary>
public sealed record AmdAdlxGpu(
    string PnpString,
    string VendorId,
    string DeviceId,
    string Name,
    string DriverPath,
    IReadOnlyList<AmdAdlxFeature> Features);
