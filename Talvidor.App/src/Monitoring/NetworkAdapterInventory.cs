using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Leaf capability property. CanMutate is always false for inventory records.
/// </summary>
public sealed record NetworkAdvancedProperty(
    string RegistryKeyword,
    string DisplayName,
    string ParameterType,
    AdapterRegistryValue CurrentValue,
    IReadOnlyList<AdapterPropertyChoice> Choices,
    AdapterNumericRange? NumericRange,
    string? DefaultValue,
    bool Optional,
    string? UnavailableReason)
{
    /// <summary>
    /// True only when the property has no unavailable reason and offers either a choice list or a
    /// numeric range; a property with a reason is reported as lacking metadata even if choices were
    /// read.
    /// </summary>
    public bool HasSupportedValueMetadata
        => UnavailableReason is null && (Choices.Count > 0 || NumericRange is not null);

    // Inventory is read-only; interrupt-moderation staging is handled separately.
    public bool CanMutate => false;
}

/// <summary>
/// Immutable capability snapshot of one network adapter.
/// </summary>
public sealed record NetworkAdapterCapability(
    string InstanceId,
    string Name,
    Guid ClassGuid,
    string Enumerator,
    IReadOnlyList<string> HardwareIds,
    Guid? ContainerId,
    bool Present,
    bool Started,
    uint? ProblemCode,
    Guid? InterfaceGuid,
    string? InterfaceName,
    string? ConnectionState,
    NetworkHardwareRole HardwareRole,
    DeviceDriverIdentity Driver,
    bool IdentityVerified,
    IReadOnlyList<NetworkAdvancedProperty> AdvancedProperties,
    string CapabilityFingerprint,
    IReadOnlyList<string> UnavailableReasons)
{
    /// <summary>
    /// Always false, matching every advanced property; nothing in the inventory can be written
    /// back.
    /// </summary>
    public bool CanMutate => false;

    /// <summary>
    /// Fixed text returned for every adapter regardless of its state, role or properties.
    /// </summary>
    public string MutationUnavailableReason
        => "Inventory is read-only. Interrupt-moderation staging is assessed separately; other properties remain unavailable.";
}

/// <summary>Numeric range advertised under <c>Ndi\Params\&lt;keyword&gt;</c> (min, max, step).</summary>
public sealed record AdapterNumericRange(long Minimum, long Maximum, long Step);

/// <summary>
/// Raw current value under the adapter's software key: the native registry type and the
/// base64-encoded bytes, or the error that kept it from being read.
/// </summary>
public sealed record AdapterRegistryValue(bool Exists, uint? NativeType, string? RawDataBase64, string? Error);

/// <summary>One <c>Ndi\Params\&lt;keyword&gt;\enum</c> entry: the value written and its label.</summary>
public sealed record AdapterPropertyChoice(string RegistryValue, string DisplayName);
