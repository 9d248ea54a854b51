using System.IO;
using Microsoft.Win32;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Actions;

/// <summary>
/// Reads and writes *InterruptModeration under the NIC's driver software key in the 64-bit local
/// machine registry. Writing requires administrator rights.
/// </summary>
internal sealed class NativeNetworkRegistryStore : INetworkRegistryStore
{
    private const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\";

    /// <summary>
    /// Returns null when the value is absent, which means the driver default applies.
    /// </summary>
    public RawRegistryValue? Read(NetworkAdapterCapability adapter)
    {
        using var key = Open(adapter, false);
        return NativeUserRegistryStore.ReadRaw(key, NetworkOptimizationCatalog.Keyword);
    }

    /// <summary>
    /// Compare-and-write: the value is read again and must still equal the expected one. A null
    /// value deletes the entry, putting back the driver default.
    /// </summary>
    public void Write(NetworkAdapterCapability adapter, RawRegistryValue? expected, RawRegistryValue? value)
    {
        using var key = Open(adapter, true);
        if (NativeUserRegistryStore.ReadRaw(key, NetworkOptimizationCatalog.Keyword) != expected)
            throw new InvalidOperationException("The adapter value changed before it could be written; nothing was changed.");
        if (value is null) key.DeleteValue(NetworkOptimizationCatalog.Keyword, false);
        else NativeUserRegistryStore.SetRaw(key, NetworkOptimizationCatalog.Keyword, value);
        // Flushed so the read-back and the restore record agree with what is on disk.
        key.Flush();
    }

    private static RegistryKey Open(NetworkAdapterCapability adapter, bool writable)
    {
        // Only a "{network class}\NNNN" software key is accepted, so the path cannot leave the
        // network class.
        if (!AdapterCapabilityRules.IsSoftwareKeyForClass(adapter.Driver.SoftwareKeyPath, AdapterCapabilityRules.NetworkClass))
            throw new InvalidDataException("The adapter's driver software key is not a network class instance.");
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return root.OpenSubKey(ClassRoot + adapter.Driver.SoftwareKeyPath, writable)
            ?? throw new InvalidOperationException("The adapter's driver software key is unavailable.");
    }
}
