using System.Runtime.InteropServices;

namespace Talvidor.App.Actions;

internal sealed record NetworkDeviceBinding(
    string InstanceId,
    Guid InterfaceGuid,
    string DriverFingerprint,
    string CapabilityFingerprint);

/// <summary>
/// Ties the raw value to the exact device, driver and capability schema it came from, with a format
/// version.
/// </summary>
internal sealed record NetworkPropertySnapshot(
    int Version,
    string Resource,
    NetworkDeviceBinding Binding,
    RawRegistryValue? Value);

/// <summary>
/// The explicit ACSettingIndex and DCSettingIndex of the Wi-Fi power saving mode; null means the
/// plan does not set that value itself.
/// </summary>
internal sealed record WifiPowerValues(RawRegistryValue? Ac, RawRegistryValue? Dc);

/// <summary>
/// Ties the Wi-Fi power values to the power plan they were read from and the wireless interfaces
/// present, with a format version.
/// </summary>
internal sealed record WifiPowerSnapshot(
    int Version,
    string Resource,
    Guid Scheme,
    Guid[] Interfaces,
    WifiPowerValues Values);
