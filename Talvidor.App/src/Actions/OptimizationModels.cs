/*
 * Declares the state enums and the contracts that optimization actions use to reach registry
 * values, game config files, change journals, power settings and runtime preferences, so each
 * store can be swapped behind an interface. Several contracts pair a read with a write or replace
 * that also takes the expected earlier state. Coupled config work runs through a store that opens
 * a disposable session, a journal holding one saved operation, and recipes that produce the
 * applied and restored bytes. Only declarations are here, so the behaviour belongs to the
 * implementations.
 */
namespace Talvidor.App.Actions;

internal enum CoupledConfigPhase { Applying, Applied, RestorePrepared, Restoring, Restored, NoChange }
internal enum GameConfigDialect { Ini, ColonFlat, SourceConsole, CvarXml, RobloxXml, KeyValuesVideo, ApexVideo, OverwatchQuotedIni, HaloSettingsJson, DotaVideo }
internal interface IGameConfigFileStore
{
    string ResourceIdentity { get; }
    string UserIdentity { get; }
    /// <summary>Null when the game has not created the file yet.</summary>
    GameConfigFileState? Read();
    void EnsureStopped();
    /// <summary>
    /// Takes the state from an earlier Read as well as the new bytes.
    /// </summary>
    void Replace(GameConfigFileState expected, byte[] bytes);
}
public enum ChangeState { Applying, Verified, ApplyFailed, Restoring, Restored, RestoreFailed }
public enum OptimizationPhase { NotScanned, Scanning, Optimizing, NeedsAttention, Improvements, Optimized, Ready, Unconfirmed }
public enum OptimizationCoverageMode { Configurable, ReadOnly, Unavailable }
public enum OptimizationCoverageCategory { System, Hardware, Process, GameConfiguration }

internal interface IChangeJournal
{
    List<GameModeChange> Load();
    void Save(IReadOnlyList<GameModeChange> changes);
}

internal interface IUserRegistryStore
{
    string UserSid { get; }
    bool KeyExists(string path);
    RawRegistryValue? Read(string path, string name);
    void Set(string path, string name, RawRegistryValue value);
    void DeleteValue(string path, string name);
    string[] ValueNames(string path);
    string[] ChildNames(string path);
    void DeleteEmptyKey(string path);
}

internal interface INetworkRegistryStore
{
    RawRegistryValue? Read(Monitoring.NetworkAdapterCapability adapter);
    /// <summary>
    /// Both expected and value are nullable, so a write can go from or to a missing value.
    /// </summary>
    void Write(Monitoring.NetworkAdapterCapability adapter, RawRegistryValue? expected, RawRegistryValue? value);
}

internal interface ICoupledConfigSession : IDisposable
{
    CoupledConfigSet Read();
    void EnsureStopped();
    void Replace(string resource, GameConfigFileState expected, byte[] bytes);
}

/// <summary>
/// Open returns a disposable session, so the caller owns it and must dispose it.
/// </summary>
internal interface ICoupledConfigStore { ICoupledConfigSession Open(); }

internal interface ICoupledConfigJournal
{
    /// <summary>
    /// Returns an IDisposable that the caller disposes to end the acquired scope.
    /// </summary>
    IDisposable Acquire();
    CoupledConfigOperation? Load();
    void Save(CoupledConfigOperation operation);
}

internal interface ICoupledConfigRecipe
{
    string Identity { get; }
    byte[] Apply(string resource, byte[] original);
    /// <summary>
    /// Receives the original bytes, the bytes Apply produced and the file's current bytes, so a
    /// restore can take account of edits made after applying.
    /// </summary>
    byte[] Restore(string resource, byte[] original, byte[] applied, byte[] current);
}

internal interface IGameModeSetting
{
    GameModeValue Read();
    void Write(GameModeValue value);
}

internal interface IGenshinRegistryStore
{
    string UserSid { get; }
    string RegistryPath { get; }
    GenshinRegistryValue Capture();
    void EnsureStopped();
    void Replace(GenshinRegistryValue expected, RawRegistryValue target);
}

internal interface IWifiPowerStore
{
    Guid ActiveScheme();
    IReadOnlySet<Guid> WirelessInterfaces();
    WifiPowerValues Read(Guid scheme);
    /// <summary>
    /// Only the AC value is written, and the expected values come from an earlier Read of the same
    /// scheme.
    /// </summary>
    void WriteAc(Guid scheme, WifiPowerValues expected, RawRegistryValue value);
}

internal enum RuntimePreferenceKind { WindowAnimation, PointerAcceleration, PointerTrails, MenuDelay }
internal interface IRuntimePreference
{
    string Read();
    /// <summary>
    /// Computes the value to write from the value read before the change.
    /// </summary>
    string Target(string before);
    void Write(string value);
}
