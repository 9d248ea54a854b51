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
    RawRegistryValue Value);
