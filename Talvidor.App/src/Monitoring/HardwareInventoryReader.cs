using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Talvidor.App.Monitoring.Native;
using static Talvidor.App.Monitoring.Native.DeviceNativeMethods;

namespace Talvidor.App.Monitoring;

/// <summary>
/// One read-only capture of the present display-class and net-class devnodes. Never throws: every
/// failure is recorded in <see cref="HardwareInventorySnapshot.Issues"/>.
/// </summary>
public static class HardwareInventory
{
    /// <summary>
    /// Relative to HKEY_LOCAL_MACHINE; a validated software key path of the form {class}\NNNN is
    /// appended to it.
    /// </summary>
    private const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\";
    private const int ErrorFileNotFound = 2, ErrorMoreData = 234;

    public static HardwareInventorySnapshot Read()
    {
        var issues = new List<string>();
        var graphics = new List<GraphicsAdapterCapability>();
        var network = new List<NetworkAdapterCapability>();
        // Off Windows the snapshot holds only this issue and no adapters.
        if (!OperatingSystem.IsWindows())
            return new(DateTimeOffset.UtcNow, graphics, network, ["Hardware inventory requires Windows."]);

        foreach (var id in DeviceIds(AdapterCapabilityRules.DisplayClass, issues))
        {
            // A failure on one device is recorded and the loop continues with the next. A device
            // that vanished since listing is simply skipped.
            try { if (ReadDevice(id, issues) is { } device) graphics.Add(Graphics(device)); }
            catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
            { issues.Add($"Display device {id}: {ex.Message}"); }
        }

        // Network adapters are built in a second pass because the binding check needs the
        // interface GUIDs of every NIC devnode first.
        var nics = new List<(DeviceFacts Device, int? Characteristics, Guid? InterfaceGuid, IReadOnlyList<NetworkAdvancedProperty> Properties)>();
        foreach (var id in DeviceIds(AdapterCapabilityRules.NetworkClass, issues))
        {
            try
            {
                if (ReadDevice(id, issues) is not { } device) continue;
                using var key = OpenSoftwareKey(device);
                // Characteristics counts only when stored as a DWORD; any other value type gives
                // null.
                var characteristics = key?.GetValue("Characteristics") is int c ? c : (int?)null;
                // A missing, non-string or malformed NetCfgInstanceId gives no interface GUID.
                Guid? interfaceGuid = Guid.TryParse(key?.GetValue("NetCfgInstanceId") as string, out var g) ? g : null;
                nics.Add((device, characteristics, interfaceGuid, key is null ? [] : AdvancedProperties(key, device.InstanceId, issues)));
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
            { issues.Add($"Network device {id}: {ex.Message}"); }
        }

        NetworkInterface[] interfaces = [];
        // If listing fails the array stays empty, so no NIC can bind to an interface.
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException ex) { issues.Add("Network interfaces could not be listed: " + ex.Message); }
        var interfaceGuids = interfaces.Select(i => Guid.TryParse(i.Id, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToArray();
        var devnodeGuids = nics.Where(n => n.InterfaceGuid is not null).Select(n => n.InterfaceGuid!.Value).ToArray();
        foreach (var (device, characteristics, interfaceGuid, properties) in nics)
            network.Add(Network(device, characteristics, interfaceGuid, properties, devnodeGuids, interfaceGuids, interfaces));

        return new(DateTimeOffset.UtcNow, graphics.AsReadOnly(), network.AsReadOnly(), issues.AsReadOnly());
    }

    /// <summary>Raw devnode facts shared by both device classes.</summary>
    private sealed record DeviceFacts(
        string InstanceId, string Name, Guid ClassGuid, string Enumerator, IReadOnlyList<string> HardwareIds, Guid? ContainerId,
        bool Present, bool Started, uint? ProblemCode, DeviceDriverIdentity Driver, bool SoftwareKeyValid, List<string> Reasons);

    private static GraphicsAdapterCapability Graphics(DeviceFacts d)
    {
        var (pci, error) = AdapterCapabilityRules.ReadPciIdentity(d.InstanceId, d.HardwareIds);
        // The reasons list is shared with DeviceFacts, so the parse error ends up in
        // UnavailableReasons.
        if (error is not null) d.Reasons.Add(error);
        // Only identity is judged here; presence, start state and problem code are not part of
        // this flag.
        var verified = pci is not null && d.SoftwareKeyValid && string.Equals(d.Enumerator, "PCI", StringComparison.OrdinalIgnoreCase);
        var fingerprint = AdapterCapabilityRules.Fingerprint((d.InstanceId.ToUpperInvariant(), d.ClassGuid, pci, d.ContainerId, d.Driver.Fingerprint));
        return new(d.InstanceId, d.Name, d.ClassGuid, d.Enumerator, d.HardwareIds, d.ContainerId, d.Present, d.Started, d.ProblemCode,
            pci, AdapterCapabilityRules.GraphicsVendor(pci), d.Driver, verified, fingerprint, d.Reasons.AsReadOnly());
    }

    private static NetworkAdapterCapability Network(DeviceFacts d, int? characteristics, Guid? interfaceGuid, IReadOnlyList<NetworkAdvancedProperty> properties,
        Guid[] devnodeGuids, Guid[] interfaceGuids, NetworkInterface[] interfaces)
    {
        var role = AdapterCapabilityRules.NetworkRole(d.Enumerator, characteristics);
        var bound = AdapterCapabilityRules.HasUniqueInterfaceBinding(interfaceGuid, devnodeGuids, interfaceGuids);
        if (!bound) d.Reasons.Add("The adapter's NetCfgInstanceId does not bind to exactly one network interface.");
        // Non-PCI enumerators need no parsed PCI identity; only PCI-enumerated NICs must have one.
        var pciOk = true;
        if (string.Equals(d.Enumerator, "PCI", StringComparison.OrdinalIgnoreCase))
        {
            var (pci, error) = AdapterCapabilityRules.ReadPciIdentity(d.InstanceId, d.HardwareIds);
            pciOk = pci is not null;
            if (error is not null) d.Reasons.Add(error);
        }
        // An unbound adapter gets no interface, so its interface name and status are null.
        var nic = bound ? interfaces.FirstOrDefault(i => Guid.TryParse(i.Id, out var g) && g == interfaceGuid) : null;
        // The capability schema excludes current values, so applying a setting keeps the fingerprint.
        var fingerprint = AdapterCapabilityRules.Fingerprint((d.InstanceId.ToUpperInvariant(), d.ClassGuid, d.HardwareIds, d.ContainerId, interfaceGuid, role, d.Driver.Fingerprint,
            properties.Select(p => (p.RegistryKeyword, p.ParameterType, p.Choices, p.NumericRange, p.DefaultValue, p.Optional)).ToArray()));
        return new(d.InstanceId, d.Name, d.ClassGuid, d.Enumerator, d.HardwareIds, d.ContainerId, d.Present, d.Started, d.ProblemCode,
            interfaceGuid, nic?.Name, nic?.OperationalStatus.ToString(), role, d.Driver, bound && pciOk && d.SoftwareKeyValid,
            properties, fingerprint, d.Reasons.AsReadOnly());
    }

    /// <summary>Instance IDs of the present devnodes of one setup class.</summary>
    private static IReadOnlyList<string> DeviceIds(Guid classGuid, List<string> issues)
    {
        var filter = classGuid.ToString("B");
        // There are up to four attempts. If the list keeps growing, the issue below is recorded
        // and an empty list is returned.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var result = CM_Get_Device_ID_List_SizeW(out var length, filter, CmGetIdListFilterClass | CmGetIdListFilterPresent);
            if (result != CrSuccess) { issues.Add($"Devices of class {filter} could not be listed (CONFIGRET 0x{result:X})."); return []; }
            var buffer = new char[length];
            result = CM_Get_Device_ID_ListW(filter, buffer, length, CmGetIdListFilterClass | CmGetIdListFilterPresent);
            // A device that arrives between the two calls makes the buffer too small: list again.
            if (result == CrBufferSmall) continue;
            if (result != CrSuccess) { issues.Add($"Devices of class {filter} could not be listed (CONFIGRET 0x{result:X})."); return []; }
            // The buffer holds NUL-separated IDs followed by empty strings, so removing empty
            // entries leaves just the IDs.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        issues.Add($"The device list of class {filter} kept changing during capture.");
        return [];
    }

    private static DeviceFacts? ReadDevice(string instanceId, List<string> issues)
    {
        var located = CM_Locate_DevNodeW(out var devInst, instanceId, CmLocateDevnodeNormal);
        if (located != CrSuccess)
        {
            issues.Add($"Device {instanceId} disappeared during capture (CONFIGRET 0x{located:X}).");
            return null;
        }
        var reasons = new List<string>();
        var status = CM_Get_DevNode_Status(out var flags, out var problem, devInst, 0);
        // A missing devnode only makes the device not present; any other failure is also recorded
        // as an issue.
        if (status != CrSuccess && status != CrNoSuchDevnode) issues.Add($"Status of device {instanceId} could not be read (CONFIGRET 0x{status:X}).");
        var present = status == CrSuccess;
        var started = present && (flags & DnStarted) != 0;
        // Null when the device is not present. 0 when no problem flag is set, whatever problem
        // value was returned.
        uint? problemCode = present ? ((flags & DnHasProblem) != 0 ? problem : 0u) : null;
        if (!started) reasons.Add("The device is not started.");
        if (problemCode is > 0) reasons.Add($"The device reports problem code {problemCode}.");

        // Only the first string is taken, and a property of another type reads as null.
        string? Text(DevPropKey key) => Property(devInst, key, instanceId, issues) is ({ } data, DevpropTypeString) ? Decode(data).FirstOrDefault() : null;
        Guid? GuidValue(DevPropKey key) => Property(devInst, key, instanceId, issues) is ({ Length: 16 } data, DevpropTypeGuid) ? new Guid(data) : null;

        var hardwareIds = Property(devInst, DeviceNativeMethods.HardwareIds, instanceId, issues) is ({ } ids, DevpropTypeStringList) ? Decode(ids) : [];
        // Falls back to the first instance-ID segment, e.g. PCI from PCI\VEN_….
        var enumerator = Text(EnumeratorName) ?? instanceId.Split('\\')[0];
        var classGuid = GuidValue(DeviceNativeMethods.ClassGuid) ?? Guid.Empty;
        var softwareKey = Text(DeviceNativeMethods.Driver);
        var keyValid = AdapterCapabilityRules.IsSoftwareKeyForClass(softwareKey, classGuid);
        DeviceDriverIdentity driver;
        if (keyValid)
        {
            // Only an 8-byte FILETIME becomes a date, as a UTC yyyy-MM-dd string; anything else
            // gives an empty string.
            var date = Property(devInst, DriverDate, instanceId, issues) is ({ Length: 8 } filetime, DevpropTypeFiletime)
                ? DateTime.FromFileTimeUtc(BitConverter.ToInt64(filetime)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            var inf = Text(DriverInfPath) ?? "";
            var section = Text(DriverInfSection) ?? "";
            var version = Text(DriverVersion) ?? "";
            var provider = Text(DriverProvider) ?? "";
            // The key path is upper-cased, so a change in its case alone leaves the fingerprint
            // the same. Missing fields enter as empty strings.
            driver = new(softwareKey!, inf, section, version, date, provider,
                AdapterCapabilityRules.Fingerprint((softwareKey!.ToUpperInvariant(), inf, section, version, date, provider)));
        }
        else
        {
            reasons.Add("The driver software key is missing or is not a {class}\\NNNN key of the device's class.");
            // With an invalid key the fingerprint is empty, which ValidDevice in the AMD
            // diagnostics rejects.
            driver = new(softwareKey ?? "", "", "", "", "", "", "");
        }
        // The name falls back from friendly name to device description to instance ID, so Name is
        // never null.
        var name = Text(FriendlyName) ?? Text(DeviceDesc) ?? instanceId;
        return new(instanceId, name, classGuid, enumerator, hardwareIds, GuidValue(ContainerId), present, started, problemCode, driver, keyValid, reasons);
    }

    /// <summary>A devnode property's raw bytes and DEVPROPTYPE; an absent property gives (null, 0).</summary>
    private static (byte[]? Data, uint Type) Property(uint devInst, DevPropKey key, string instanceId, List<string> issues)
    {
        // The property can grow between the size query and the read, hence the retries. After four
        // attempts the issue below is recorded.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            uint size = 0;
            var result = CM_Get_DevNode_PropertyW(devInst, ref key, out var type, null, ref size, 0);
            if (result == CrNoSuchValue) return (null, 0);
            if (result != CrBufferSmall && result != CrSuccess) break;
            var data = new byte[size];
            result = CM_Get_DevNode_PropertyW(devInst, ref key, out type, data, ref size, 0);
            if (result == CrBufferSmall) continue;
            if (result == CrNoSuchValue) return (null, 0);
            if (result != CrSuccess) break;
            // The data is trimmed to the size the second call reported.
            return (data[..(int)size], type);
        }
        issues.Add($"Property {key.FormatId}/{key.PropertyId} of device {instanceId} could not be read.");
        return (null, 0);
    }

    /// <summary>
    /// Properties are UTF-16; a multi-string is split on NUL with empty entries dropped.
    /// </summary>
    private static string[] Decode(byte[] data) => Encoding.Unicode.GetString(data).Split('\0', StringSplitOptions.RemoveEmptyEntries);

    private static RegistryKey? OpenSoftwareKey(DeviceFacts device)
    {
        // Only keys that passed IsSoftwareKeyForClass are opened, so no other registry path is
        // reached from a devnode property.
        if (!device.SoftwareKeyValid) return null;
        // The 64-bit view is forced so a 32-bit process reads the same class key.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Opened read-only; a missing key gives null.
        return machine.OpenSubKey(ClassRoot + device.Driver.SoftwareKeyPath);
    }

    /// <summary>Each <c>Ndi\Params\&lt;keyword&gt;</c> entry with its choices, range and current raw value.</summary>
    private static IReadOnlyList<NetworkAdvancedProperty> AdvancedProperties(RegistryKey software, string instanceId, List<string> issues)
    {
        using var parameters = software.OpenSubKey(@"Ndi\Params");
        if (parameters is null) return [];
        var properties = new List<NetworkAdvancedProperty>();
        foreach (var keyword in parameters.GetSubKeyNames())
        {
            using var param = parameters.OpenSubKey(keyword);
            if (param is null) continue;
            // Values are read without expanding environment names, so expandable strings stay as
            // stored.
            string? Value(string name) => param.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
            // Lower-cased so the type matching below ignores case.
            var type = Value("type")?.ToLowerInvariant() ?? "";
            var choices = new List<AdapterPropertyChoice>();
            using (var values = param.OpenSubKey("enum"))
                if (values is not null)
                    foreach (var choice in values.GetValueNames())
                        choices.Add(new(choice, values.GetValue(choice)?.ToString() ?? choice));
            // NDIS treats an absent step as 1.
            var range = AdapterCapabilityRules.NumericRange(type, Value("min") ?? "", Value("max") ?? "", Value("step") ?? "1");
            var current = RawValue(software, keyword);
            // The first matching rule wins, so a value-read error becomes the reason only when the
            // type checks pass.
            string? reason = type switch
            {
                "" => "The driver advertises no parameter type.",
                "enum" when choices.Count == 0 => "The enum parameter lists no choices.",
                "int" or "long" or "word" or "dword" when range is null => "The numeric range is missing or invalid.",
                _ => current.Error,
            };
            // A read error is also reported globally, even when the type rules already gave
            // another reason.
            if (current.Error is not null) issues.Add($"Current value of {keyword} on {instanceId} could not be read: {current.Error}");
            // Optional is true only when the stored text is exactly 1.
            properties.Add(new(keyword, Value("ParamDesc") ?? keyword, type, current, choices.AsReadOnly(), range, Value("default"), Value("optional") == "1", reason));
        }
        return properties.AsReadOnly();
    }

    /// <summary>The value under the software key as its native type and base64 bytes.</summary>
    private static AdapterRegistryValue RawValue(RegistryKey software, string name)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            uint size = 0;
            var probe = RegQueryValueEx(software.Handle, name, 0, out _, null, ref size);
            // An absent value is reported as not existing, without an error.
            if (probe == ErrorFileNotFound) return new(false, null, null, null);
            if (probe != 0 && probe != ErrorMoreData) return new(false, null, null, new Win32Exception(probe).Message);
            var bytes = new byte[size];
            var result = RegQueryValueEx(software.Handle, name, 0, out var type, bytes, ref size);
            // A value that grew or was deleted between the two calls is probed again; a deleted
            // one is then reported absent.
            if (result is ErrorFileNotFound or ErrorMoreData) continue;
            if (result != 0) return new(false, null, null, new Win32Exception(result).Message);
            // Only the bytes actually returned are encoded.
            return new(true, type, Convert.ToBase64String(bytes, 0, (int)size), null);
        }
        return new(false, null, null, "The value changed repeatedly during capture.");
    }
}
