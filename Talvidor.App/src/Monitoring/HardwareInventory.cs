namespace Talvidor.App.Monitoring;

/// <summary>Immutable hardware facts captured at one moment.</summary>
public sealed record HardwareInventorySnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<GraphicsAdapterCapability> GraphicsAdapters,
    IReadOnlyList<NetworkAdapterCapability> NetworkAdapters,
    IReadOnlyList<string> Issues);

/// <summary>A device driver identity built from its INF, version, date and provider.</summary>
public sealed record DeviceDriverIdentity(
    string SoftwareKeyPath,
    string InfPath,
    string InfSection,
    string Version,
    string Date,
    string Provider,
    string Fingerprint);

/// <summary>
/// Immutable capability snapshot of one display adapter devnode.
/// </summary>
public sealed record GraphicsAdapterCapability(
    string InstanceId,
    string Name,
    Guid ClassGuid,
    string Enumerator,
    IReadOnlyList<string> HardwareIds,
    Guid? ContainerId,
    bool Present,
    bool Started,
    uint? ProblemCode,
    PciDeviceIdentity? Pci,
    GpuVendor Vendor,
    DeviceDriverIdentity Driver,
    bool IdentityVerified,
    string CapabilityFingerprint,
    IReadOnlyList<string> UnavailableReasons);
