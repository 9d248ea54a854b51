/*
 * Holds a registry value as its numeric type plus base64 bytes, and a versioned snapshot that
 * records a user SID, a view, whether the key exists and which keys are missing.
 */
using System.Text;
namespace Talvidor.App.Actions;
/// <summary>Raw registry value: its type and base64-encoded bytes.</summary>
internal sealed record RawRegistryValue(uint Type, string Bytes)
{
    /// <summary>
    /// Type 4 stores the four bytes BitConverter produces.
    /// </summary>
    internal static RawRegistryValue Dword(int value) => new(4, Convert.ToBase64String(BitConverter.GetBytes(value)));
    /// <summary>
    /// UTF-16 with a terminating null, so "hi" encodes to six bytes.
    /// </summary>
    internal static RawRegistryValue String(string value) => new(1, Convert.ToBase64String(Encoding.Unicode.GetBytes(value + '\0')));
}
/// <summary>Portable user registry identity.</summary>
internal sealed record UserRegistrySnapshot(int Version, string Resource, string UserSid, string View, bool KeyExists, RawRegistryValue? Value, string[] MissingKeys, string Runtime);
