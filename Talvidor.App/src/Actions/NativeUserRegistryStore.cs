/*
 * Stores current-user registry values in the 64-bit view. Each call opens a fresh root and key and
 * disposes both. Values are read and written through RegQueryValueExW and RegSetValueExW, so the
 * raw type and bytes round-trip as Base64 without conversion. Keys are deleted only when they hold
 * no values or subkeys.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Talvidor.App.Actions;

/// <summary>64-bit current-user registry store using notifying native mutations only.</summary>
internal sealed class NativeUserRegistryStore : IUserRegistryStore
{
    internal const int MaxBytes = 1_048_576;
    /// <summary>
    /// This is the SID of the identity the process runs under, and snapshots are bound to it.
    /// </summary>
    public string UserSid { get { using var id = WindowsIdentity.GetCurrent(); return id.User?.Value ?? throw new InvalidOperationException("Windows user identity unavailable."); } }
    private static RegistryKey Root() => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
    public bool KeyExists(string path) { using var root = Root(); using var key = root.OpenSubKey(path); return key is not null; }
    public RawRegistryValue? Read(string path, string name)
    {
        using var root = Root(); using var key = root.OpenSubKey(path); return key is null ? null : ReadRaw(key, name);
    }
    /// <summary>
    /// The raw type and bytes of one value under an open key, or null when it is absent. The
    /// network and Wi-Fi power stores read their machine values through it too.
    /// </summary>
    internal static RawRegistryValue? ReadRaw(RegistryKey key, string name)
    {
        // Each attempt first asks for the size with a null buffer and then reads into a buffer of
        // that size. If the value vanishes or grows between the two calls, the attempt is retried,
        // up to four times.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            uint size = 0; int probe = RegQueryValueEx(key.Handle, name, 0, out _, null, ref size);
            if (probe == 2) return null; // ERROR_FILE_NOT_FOUND
            if (probe != 0 && probe != 234) throw new System.ComponentModel.Win32Exception(probe); // ERROR_MORE_DATA
            // The cap matches the limit Parse enforces on snapshots.
            if (size > MaxBytes) throw new InvalidOperationException("Preference is too large to snapshot safely.");
            var bytes = new byte[(int)size];
            int result = RegQueryValueEx(key.Handle, name, 0, out var type, bytes, ref size);
            if (result is 2 or 234) continue; // deleted or grew while being read: retry a stable value
            if (result != 0) throw new System.ComponentModel.Win32Exception(result);
            // The second call may report fewer bytes than the buffer holds, so only the reported
            // size is encoded.
            return new RawRegistryValue(type, Convert.ToBase64String(bytes, 0, checked((int)size)));
        }
        throw new InvalidOperationException("Preference changed repeatedly during capture.");
    }
    public void Set(string path, string name, RawRegistryValue value)
    {
        // CreateSubKey creates any missing intermediate keys along the path, and Flush then writes
        // the change to storage.
        using var root = Root(); using var key = root.CreateSubKey(path, true)!; SetRaw(key, name, value);
        key.Flush();
    }
    /// <summary>Writes the exact type and bytes; the network store writes through it too.</summary>
    internal static void SetRaw(RegistryKey key, string name, RawRegistryValue value)
    {
        var bytes = Convert.FromBase64String(value.Bytes);
        int result = RegSetValueEx(key.Handle, name, 0, value.Type, bytes, bytes.Length); if (result is not 0) throw new System.ComponentModel.Win32Exception(result);
    }
    /// <summary>
    /// A missing key or value is a no-op, because throwOnMissingValue is false.
    /// </summary>
    public void DeleteValue(string path, string name) { using var root = Root(); using var key = root.OpenSubKey(path, true); if (key is null) return; key.DeleteValue(name, false); key.Flush(); }
    public string[] ValueNames(string path) { using var root = Root(); using var key = root.OpenSubKey(path); return key?.GetValueNames() ?? []; }
    public string[] ChildNames(string path) { using var root = Root(); using var key = root.OpenSubKey(path); return key?.GetSubKeyNames() ?? []; }
    public void DeleteEmptyKey(string path)
    {
        // Emptiness is checked on a read-only handle, which is closed before the deletion;
        // DeleteSubKey with false does not throw if the key is already gone.
        using (var root = Root()) using (var key = root.OpenSubKey(path))
        { if (key is null) return; if (key.ValueCount != 0 || key.SubKeyCount != 0) throw new InvalidOperationException("Created key is no longer empty; it was kept."); }
        using var store = Root(); store.DeleteSubKey(path, false);
    }
    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)] private static extern int RegQueryValueEx(SafeRegistryHandle key, string name, nint reserved, out uint type, byte[]? data, ref uint size);
    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)] private static extern int RegSetValueEx(SafeRegistryHandle key, string name, uint reserved, uint type, byte[] data, int size);
}
