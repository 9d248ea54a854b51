using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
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
        return ReadRaw(key, NetworkOptimizationCatalog.Keyword);
    }

    /// <summary>
    /// Compare-and-write: the value is read again and must still equal the expected one. A null
    /// value deletes the entry, putting back the driver default.
    /// </summary>
    public void Write(NetworkAdapterCapability adapter, RawRegistryValue? expected, RawRegistryValue? value)
    {
        using var key = Open(adapter, true);
        if (ReadRaw(key, NetworkOptimizationCatalog.Keyword) != expected)
            throw new InvalidOperationException("The adapter value changed before it could be written; nothing was changed.");
        if (value is null) key.DeleteValue(NetworkOptimizationCatalog.Keyword, false);
        else
        {
            var bytes = Convert.FromBase64String(value.Bytes);
            int result = RegSetValueEx(key.Handle, NetworkOptimizationCatalog.Keyword, 0, value.Type, bytes, bytes.Length);
            if (result is not 0) throw new System.ComponentModel.Win32Exception(result);
        }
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

    /// <summary>
    /// The raw type and bytes of one value, or null when it is absent, with the same retry loop as
    /// NativeUserRegistryStore.Read.
    /// </summary>
    internal static RawRegistryValue? ReadRaw(RegistryKey key, string name)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            uint size = 0; int probe = RegQueryValueEx(key.Handle, name, 0, out _, null, ref size);
            if (probe == 2) return null; // ERROR_FILE_NOT_FOUND
            if (probe != 0 && probe != 234) throw new System.ComponentModel.Win32Exception(probe); // ERROR_MORE_DATA
            if (size > NativeUserRegistryStore.MaxBytes) throw new InvalidOperationException("Registry value is too large to snapshot safely.");
            var bytes = new byte[(int)size];
            int result = RegQueryValueEx(key.Handle, name, 0, out var type, bytes, ref size);
            if (result is 2 or 234) continue; // deleted or grew while being read: retry a stable value
            if (result != 0) throw new System.ComponentModel.Win32Exception(result);
            return new RawRegistryValue(type, Convert.ToBase64String(bytes, 0, checked((int)size)));
        }
        throw new InvalidOperationException("Registry value changed repeatedly during capture.");
    }

    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)] private static extern int RegQueryValueEx(SafeRegistryHandle key, string name, nint reserved, out uint type, byte[]? data, ref uint size);
    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)] private static extern int RegSetValueEx(SafeRegistryHandle key, string name, uint reserved, uint type, byte[] data, int size);
}
