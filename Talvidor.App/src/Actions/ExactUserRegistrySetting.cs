/*
 * Captures one current-user registry value as versioned JSON and writes a chosen snapshot back.
 * The JSON records whether the key path exists, which ancestor keys are missing and an optional
 * runtime state. Read builds a snapshot and Target derives the desired one from it. Write checks
 * the live state against the expected snapshot, applies the target through Put and verifies it by
 * reading again. On a recoverable failure Write restores the original unless a third state is
 * found. Parse rejects snapshots that do not fit this setting and store, and CheckCleanup guards
 * key removal.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Talvidor.App.Actions;

/// <summary>Captures and restores one owned shell preference without losing absence.</summary>
internal sealed class ExactUserRegistrySetting : IOptimizationSetting
{
    private readonly string id, title, path, name;
    private readonly RawRegistryValue desired;
    private readonly IUserRegistryStore store;
    private readonly IRuntimePreference? runtime;
    public ExactUserRegistrySetting(string id, string title, string path, string name, RawRegistryValue desired, IUserRegistryStore store, IRuntimePreference? runtime = null)
    {
        this.id = id; this.title = title; this.path = path; this.name = name; this.desired = desired; this.store = store; this.runtime = runtime;
    }
    public string Key => "catalog:" + id;
    public string Title => title;
    internal string Path => path;
    internal string ValueName => name;
    public string Read()
    {
        // Where keeps the shortest-first order of Ancestors, and a child cannot exist under a
        // missing parent, so missing is a tail of the ancestor list; for example, with only
        // "Software" present, "Software\A\B" gives ["Software\A", "Software\A\B"].
        var missing = Ancestors().Where(p => !store.KeyExists(p)).ToArray();
        bool keyExists = missing.Length == 0;
        // The value is read only when the whole path exists, so Value is null both for a missing
        // key and for a missing value.
        return Serialize(new(1, Key, store.UserSid, "Registry64", keyExists, keyExists ? store.Read(path, name) : null, missing, runtime?.Read()));
    }
    internal string Target(string before)
    {
        var current = Parse(before);
        // The with-expression keeps version, resource, SID and view from the earlier snapshot; the
        // target always has the full path present and no missing keys, so applying it creates the
        // path.
        return Serialize(current with { KeyExists = true, Value = desired, MissingKeys = [], Runtime = runtime?.Target(current.Runtime) });
    }
    /// <summary>
    /// The runtime part counts as desired only when it already equals what runtime.Target would
    /// make of it.
    /// </summary>
    internal bool IsDesired(string value) { var state = Parse(value); return state.Value == desired && (runtime is null || state.Runtime == runtime.Target(state.Runtime)); }
    public string Describe(string value)
    {
        var state = Parse(value);
        if (state.Value is null) return "Windows default (no saved preference)";
        // Type 4 is REG_DWORD and is shown as a number only when it holds exactly four bytes; type
        // 1 is REG_SZ, which is decoded as UTF-16 with its trailing NULs removed.
        if (state.Value.Type == 4 && Convert.FromBase64String(state.Value.Bytes) is { Length: 4 } dword) return System.BitConverter.ToInt32(dword).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (state.Value.Type == 1) return System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(state.Value.Bytes)).TrimEnd('\0');
        return $"Saved registry type {state.Value.Type} ({Convert.FromBase64String(state.Value.Bytes).Length} bytes)";
    }
    public void Write(string expected, string value)
    {
        var original = Parse(expected); var target = Parse(value);
        // The serialized strings are compared exactly, so any difference in value, key presence or
        // runtime state stops the write before anything is touched.
        if (Read() != expected) throw new InvalidOperationException("Setting changed before write; no change was made.");
        // Only a target that removes keys needs the check that those keys hold nothing else.
        if (!target.KeyExists) CheckCleanup(target);
        try
        {
            Put(target);
            if (Read() != value) throw new InvalidOperationException("The exact preference state could not be verified.");
        }
        catch (Exception apply) when (OptimizationEngine.Recoverable(apply))
        {
            try
            {
                // Rollback runs only if the live value and runtime each match either the target or
                // the original; any other state belongs to another writer and is left alone.
                var now = Parse(Read());
                if (now.Value != target.Value && now.Value != original.Value) throw new InvalidOperationException("Another writer changed this preference.");
                if (runtime is not null && now.Runtime != target.Runtime && now.Runtime != original.Runtime) throw new InvalidOperationException("Another writer changed this preference.");
                // Restoring an original with missing keys deletes keys, so they are checked first
                // in the same way.
                if (!original.KeyExists) CheckCleanup(original);
                Put(original);
                if (Read() != expected) throw new InvalidOperationException("Original-state verification failed.");
            }
            catch (Exception recovery) when (OptimizationEngine.Recoverable(recovery)) { throw new InvalidOperationException(apply.Message + " Recovery is incomplete: " + recovery.Message, apply); }
            // After a verified restore the apply exception is still rethrown, so the caller sees
            // the failure even though the original state is back.
            throw;
        }
    }
    private void Put(UserRegistrySnapshot state)
    {
        // The runtime preference is written before the native value.
        if (runtime is not null) runtime.Write(state.Runtime!);
        if (state.Value is null) store.DeleteValue(path, name);
        else store.Set(path, name, state.Value);
        if (!state.KeyExists) foreach (var child in state.MissingKeys.Reverse()) store.DeleteEmptyKey(child);
    }
    private void CheckCleanup(UserRegistrySnapshot state)
    {
        foreach (var missing in state.MissingKeys) if (store.KeyExists(missing))
        {
            // The only subkey allowed under a missing key is the next missing key one level down.
            // For "Software\A", the child "Software\A\B" has its last backslash at index 10, which
            // equals the length of "Software\A".
            string allowedChild = state.MissingKeys.FirstOrDefault(p => p.StartsWith(missing + "\\", StringComparison.OrdinalIgnoreCase) && p.LastIndexOf('\\') == missing.Length);
            // Only the leaf key may hold a value, and only this setting's value name.
            string? allowedName = missing.Equals(path, StringComparison.OrdinalIgnoreCase) ? name : null;
            if (store.ValueNames(missing).Any(n => !n.Equals(allowedName, StringComparison.OrdinalIgnoreCase))
                || store.ChildNames(missing).Any(n => !string.Equals(missing + "\\" + n, allowedChild, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Restore blocked: a key created by TALVIDOR now contains other data. The key and restore record were kept.");
        }
    }
    /// <summary>
    /// For "Software\A\B" this yields "Software", "Software\A" and "Software\A\B" in that order.
    /// </summary>
    private IEnumerable<string> Ancestors() { var parts = path.Split('\\'); for (int length = 1; length <= parts.Length; length++) yield return string.Join("\\", parts.Take(length)); }
    internal UserRegistrySnapshot Parse(string value)
    {
        var state = JsonSerializer.Deserialize<UserRegistrySnapshot>(value) ?? throw new InvalidDataException("Missing preference snapshot.");
        string[] ancestors = Ancestors().ToArray();
        // The missing list must be a tail of the ancestors, compared without case. KeyExists must
        // match an empty list, and an absent key cannot carry a value. The runtime state must be
        // present exactly when this setting has a runtime.
        if (state.Version != 1 || state.Resource != Key || state.UserSid != store.UserSid || state.View != "Registry64"
            || state.MissingKeys is null || state.MissingKeys.Length > ancestors.Length || !state.MissingKeys.SequenceEqual(ancestors.Skip(ancestors.Length - state.MissingKeys.Length), StringComparer.OrdinalIgnoreCase) || state.KeyExists != (state.MissingKeys.Length == 0)
            || (!state.KeyExists && state.Value is not null) || (runtime is null) != (state.Runtime is null))
            throw new InvalidDataException("Preference snapshot does not match this user, registry view or resource.");
        // The size limit is the same one the store applies when it captures a value.
        if (state.Value is not null && (state.Value.Bytes is null || Convert.FromBase64String(state.Value.Bytes).Length > NativeUserRegistryStore.MaxBytes)) throw new InvalidDataException("Preference snapshot exceeds the supported size.");
        return state;
    }
    private static string Serialize(UserRegistrySnapshot value) => JsonSerializer.Serialize(value);
}
