/*
 * Saves one game's VSync preference, which lives in a single REG_BINARY value under the current
 * user's registry key, as versioned JSON text that also names the user SID and the key path. It
 * writes that value back by compare-and-replace. Parse refuses any snapshot made for another
 * setting, user or key, and GenshinGraphicsData does every edit of the data bytes. Write and
 * RestorePrepared both go through Put. Put checks that the game is stopped, confirms the expected
 * snapshot, replaces the value and verifies the result. On a recoverable failure it puts the
 * original back only while the value is still the one it wrote.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvidor.App.Actions;

/// <summary>Portable Genshin graphics registry state: user, key and the one captured value.</summary>
internal sealed record GenshinRegistrySnapshot(int Version, string Resource, string UserSid, string RegistryPath, GenshinRegistryValue Value);

/// <summary>
/// Genshin Impact's VSync preference, stored inside a REG_BINARY JSON value. Applies and restores
/// only the two VSync tokens, keeping any other change the game made in between.
/// </summary>
internal sealed class GenshinRegistrySetting : IOptimizationSetting
{
    private const string Restart = "Manual graphics preference; current retail schema and in-game acceptance are untested. Only the Custom graphics preset with the supported inferred data format is eligible. Close Genshin Impact before applying or restoring. Review VSync after reopening. VSync off can cause screen tearing and increase GPU load. No FPS benefit is claimed.";

    internal static GameOptimizationDefinition Definition { get; } = new(
        "genshin-vsync-off",
        "Genshin Impact · VSync off",
        "Genshin Impact",
        "Turn off the existing saved VSync preference of the Custom graphics preset. Screen tearing and increased GPU load are possible. Only the existing current-user registry data with the supported inferred format is eligible; game build and runtime acceptance are untested.",
        "Manual preference · screen tearing possible · inferred format · runtime untested",
        "VSync off",
        Restart);

    private readonly IGenshinRegistryStore _store;

    internal GenshinRegistrySetting() : this(new NativeGenshinRegistryStore()) { }
    internal GenshinRegistrySetting(IGenshinRegistryStore store) => _store = store;

    /// <summary>
    /// Parse requires a snapshot's Resource to equal this key, so a snapshot saved for another
    /// setting is refused.
    /// </summary>
    public string Key => GameOptimizationCatalog.Prefix + Definition.Id;
    public string Title => Definition.Title;

    /// <summary>
    /// Each call captures the value again. Write and Put compare this text with the caller's
    /// snapshot as strings, so the record's shape and the serializer settings must stay stable.
    /// </summary>
    public string Read() => Serialize(new(1, Key, _store.UserSid, _store.RegistryPath, _store.Capture()));

    public string Describe(string value)
    {
        // Parse runs outside the try, so a snapshot for another user or key throws; only a
        // data-format failure is turned into text.
        var snapshot = Parse(value);
        try { return GenshinGraphicsData.IsOff(snapshot.Value.Value) ? "VSync Off" : "VSync On"; }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or JsonException) { return "Genshin graphics data does not match the supported format"; }
    }

    internal string Target(string before)
    {
        var snapshot = Parse(before);
        // The with-expressions keep version, resource, user, path and value name, and swap only
        // the data bytes, so Write can compare the whole serialized text.
        return Serialize(snapshot with { Value = snapshot.Value with { Value = GenshinGraphicsData.Target(snapshot.Value.Value) } });
    }

    internal bool IsDesired(string value) => GenshinGraphicsData.IsOff(Parse(value).Value.Value);

    public void Write(string expected, string value)
    {
        // Only the recipe's own change from the expected snapshot may be written.
        if (Target(expected) != value)
            throw new InvalidDataException("The requested change is outside the Genshin VSync preference.");
        // Put reads the registry again and requires it to equal expected, so a write based on a
        // stale snapshot fails there.
        Put(expected, Parse(expected), Parse(value));
    }

    /// <summary>
    /// The applied state is rebuilt as Target of the saved original, so restoring needs no
    /// separately stored after-snapshot.
    /// </summary>
    public void Restore(string expected, string value) => RestorePrepared(expected, value, Target(value), PrepareRestore(expected, value, Target(value)));

    /// <summary>
    /// Three-way merge: only the VSync tokens go back to the saved original; everything else stays
    /// as the current data has it.
    /// </summary>
    public string PrepareRestore(string current, string original, string applied)
    {
        var now = Parse(current); var old = Parse(original); var done = Parse(applied);
        // Put refuses to change a value's name, so the merge is refused first when any of the
        // three snapshots names a different value.
        if (now.Value.Name != old.Value.Name || done.Value.Name != old.Value.Name)
            throw new InvalidDataException("The saved Genshin data does not match the current registry value.");
        return Serialize(now with { Value = now.Value with { Value = GenshinGraphicsData.Restore(now.Value.Value, old.Value.Value, done.Value.Value) } });
    }

    public void RestorePrepared(string expected, string original, string applied, string target)
    {
        // The target is recomputed from the given snapshots and must match exactly, so a target
        // prepared from other inputs is refused before any write.
        if (PrepareRestore(expected, original, applied) != target)
            throw new InvalidDataException("The prepared Genshin restore target changed.");
        Put(expected, Parse(expected), Parse(target));
    }

    /// <summary>
    /// The game must be closed and the value must still equal the caller's snapshot. A failed
    /// verification puts the original back when the value is still the one just written.
    /// </summary>
    private void Put(string expected, GenshinRegistrySnapshot before, GenshinRegistrySnapshot desired)
    {
        if (before.Value.Name != desired.Value.Name)
            throw new InvalidOperationException("Genshin registry value replacement is not supported.");
        // The process check comes before the snapshot comparison; the store's Replace also
        // captures and compares once more just before it sets the value.
        _store.EnsureStopped();
        if (Read() != expected)
            throw new InvalidOperationException("The Genshin settings changed before the write. They were kept.");
        try
        {
            _store.Replace(before.Value, desired.Value.Value);
            // The whole serialized snapshot is compared, so any difference in the data read back
            // counts as a failed write.
            if (Read() != Serialize(desired))
                throw new InvalidOperationException("The exact Genshin settings could not be verified.");
        }
        catch (Exception error) when (OptimizationEngine.Recoverable(error))
        {
            try
            {
                // Recovery depends on what is there now. The value just written goes back to the
                // original after a second stopped check. An untouched original needs nothing.
                // Anything else is another writer's data and is left alone.
                var current = _store.Capture();
                if (current == desired.Value)
                {
                    _store.EnsureStopped();
                    _store.Replace(current, before.Value.Value);
                    if (Read() != expected) throw new IOException("Exact original-state verification failed.");
                }
                else if (current != before.Value)
                    throw new InvalidOperationException("Another writer changed the Genshin settings; automatic recovery refused.");
            }
            catch (Exception recoveryError) when (OptimizationEngine.Recoverable(recoveryError))
            {
                throw new InvalidOperationException(error.Message + " Recovery is incomplete: " + recoveryError.Message + " The saved original remains in Activity.", error);
            }
            // Even when recovery succeeds or is not needed, the first failure is rethrown, so the
            // caller still sees the write as failed.
            throw;
        }
    }

    /// <summary>Binds a saved snapshot to this preference, Windows user and registry key.</summary>
    internal GenshinRegistrySnapshot Parse(string value)
    {
        var snapshot = JsonSerializer.Deserialize<GenshinRegistrySnapshot>(value) ?? throw new InvalidDataException("Missing Genshin settings snapshot.");
        // The Value?.Value check refuses a snapshot without data, and the name must fit the same
        // pattern that Capture accepts.
        if (snapshot.Version != 1 || snapshot.Resource != Key || snapshot.UserSid != _store.UserSid || snapshot.RegistryPath != _store.RegistryPath
            || snapshot.Value?.Value is null || !NativeGenshinRegistryStore.IsDataName(snapshot.Value.Name))
            throw new InvalidDataException("The Genshin settings snapshot does not match this game, registry key or Windows user.");
        GenshinGraphicsData.ValidateRaw(snapshot.Value.Value);
        return snapshot;
    }

    private static string Serialize(GenshinRegistrySnapshot value) => JsonSerializer.Serialize(value);
}

/// <summary>Genshin's current-user graphics value, read and written as raw REG_BINARY bytes.</summary>
internal sealed class NativeGenshinRegistryStore : IGenshinRegistryStore
{
    private const string SubKey = @"Software\miHoYo\Genshin Impact";
    private readonly NativeUserRegistryStore _registry = new();

    /// <summary>
    /// Only the whole name matches: "GENERAL_DATA_h12" passes, while "GENERAL_DATA_h" or
    /// "GENERAL_DATA_h12x" fail. The timeout bounds the matching time.
    /// </summary>
    internal static bool IsDataName(string? name) => name is not null && Regex.IsMatch(name, @"^GENERAL_DATA_h\d+$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public string UserSid => _registry.UserSid;
    public string RegistryPath => @"HKCU\" + SubKey;

    /// <summary>Exactly one GENERAL_DATA_h* value must exist, holding REG_BINARY data.</summary>
    public GenshinRegistryValue Capture()
    {
        if (!_registry.KeyExists(SubKey))
            throw new InvalidOperationException("Genshin Impact settings were not found. Open the game's settings once, close it, then scan again.");
        var names = _registry.ValueNames(SubKey).Where(IsDataName).ToArray();
        // No matching value and several matching values are both refused, because the active one
        // cannot be chosen.
        if (names.Length != 1)
            throw new InvalidDataException(names.Length == 0 ? "Genshin Impact graphics settings were not found. Open the game's settings once, close it, then scan again." : "Several Genshin Impact graphics values were found; the active one cannot be selected safely.");
        // Null here means the value disappeared between listing the names and reading the value.
        var raw = _registry.Read(SubKey, names[0]) ?? throw new InvalidOperationException("Genshin Impact graphics settings changed during capture.");
        GenshinGraphicsData.ValidateRaw(raw);
        return new(names[0], raw);
    }

    public void EnsureStopped()
    {
        if (NativeGameConfigFileStore.IsRunning("GenshinImpact") || NativeGameConfigFileStore.IsRunning("YuanShen"))
            throw new InvalidOperationException("Close Genshin Impact before changing or restoring its settings. They were kept.");
    }

    public void Replace(GenshinRegistryValue expected, RawRegistryValue target)
    {
        GenshinGraphicsData.ValidateRaw(target);
        // A fresh capture must equal the caller's value, name and bytes alike, or the existing
        // data is kept.
        if (Capture() != expected)
            throw new InvalidOperationException("The Genshin settings changed before the write. They were kept.");
        // Set writes the raw type and bytes and flushes the key.
        _registry.Set(SubKey, expected.Name, target);
    }
}
