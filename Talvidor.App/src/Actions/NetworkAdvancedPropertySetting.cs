using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Actions;

/// <summary>
/// Stages the standard *InterruptModeration advanced property of one physical NIC as REG_SZ "0".
/// Only the configured value under the driver's software key changes; the adapter is not restarted.
/// </summary>
internal sealed class NetworkAdvancedPropertySetting : IOptimizationSetting
{
    private const string HelperFlag = "--set-interrupt-moderation";
    private readonly NetworkAdapterCapability _adapter;
    private readonly Guid _interface;
    private readonly Func<HardwareInventorySnapshot> _inventory;
    private readonly INetworkRegistryStore _store;
    private readonly bool _elevate;

    public NetworkAdvancedPropertySetting(NetworkAdapterCapability adapter, Func<HardwareInventorySnapshot> inventory, INetworkRegistryStore store, bool elevate = false)
    {
        if (adapter.InterfaceGuid is not { } id || id == Guid.Empty)
            throw new InvalidDataException("A network interface GUID is required.");
        _adapter = adapter; _interface = id; _inventory = inventory; _store = store; _elevate = elevate;
    }

    public string Key => NetworkOptimizationCatalog.Prefix + _interface.ToString("N");
    public string Title => "Interrupt moderation · " + _adapter.Name;

    /// <summary>
    /// Every read takes the inventory again and re-checks the adapter, so the snapshot always carries
    /// the identity of the device and driver the value was read from. It holds no capture time,
    /// because snapshots are compared as text.
    /// </summary>
    public string Read() => Snapshot(Current());

    public string Describe(string value)
    {
        var v = Parse(value).Value;
        if (v is null) return "Driver default (not set)";
        return Text(v) switch { "1" => "Enabled", "0" => "Disabled", { } text => $"Driver value {text}", null => $"Registry type {v.Type}" };
    }

    internal bool IsDesired(string value) => Parse(value).Value is { Type: 1 } v && Text(v) == "0";

    /// <summary>
    /// An already disabled value comes back unchanged so callers can see there is nothing to write.
    /// </summary>
    internal string Target(string before) =>
        IsDesired(before) ? before : Serialize(Parse(before) with { Value = RawRegistryValue.String("0") });

    public void Write(string expected, string value)
    {
        // Both snapshots must name the same device and driver; only the value may differ.
        var before = Parse(expected); var desired = Parse(value);
        if (before.Binding != desired.Binding)
            throw new InvalidDataException("Network snapshots do not describe the same device and driver.");
        var adapter = Current();
        if (Snapshot(adapter) != expected)
            throw new InvalidOperationException("Network adapter setting or device identity changed; no write was made.");
        if (_elevate && !NvidiaDrsSetting.IsAdministrator()) NetworkHelperProcess.Run(HelperFlag, Key, expected, value, "Network adapter");
        else _store.Write(adapter, before.Value, desired.Value);
        if (Read() != value)
            throw new InvalidOperationException("Windows did not keep the requested adapter value. Saved original retained in Activity.");
    }

    internal static bool TryRunHelper(string[] args, out int code) =>
        NetworkHelperProcess.TryRun(args, HelperFlag, NetworkOptimizationCatalog.Prefix, NetworkOptimizationCatalog.Create, out code);

    private NetworkAdapterCapability Current()
    {
        // The adapter must still be the one device with this interface GUID and instance ID, and
        // still pass every catalog rule against the fresh inventory.
        var inventory = _inventory();
        var matches = inventory.NetworkAdapters
            .Where(a => a.InterfaceGuid == _interface && a.InstanceId.Equals(_adapter.InstanceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length != 1)
            throw new InvalidOperationException("The network device is no longer present with the same interface and device identity.");
        if (NetworkOptimizationCatalog.UnsupportedReason(inventory, matches[0]) is { } refusal)
            throw new InvalidOperationException(refusal);
        return matches[0];
    }

    private string Snapshot(NetworkAdapterCapability adapter) => Serialize(new(1, Key,
        new NetworkDeviceBinding(adapter.InstanceId, _interface, adapter.Driver.Fingerprint, adapter.CapabilityFingerprint),
        _store.Read(adapter)));

    internal NetworkPropertySnapshot Parse(string text)
    {
        var s = JsonSerializer.Deserialize<NetworkPropertySnapshot>(text) ?? throw new InvalidDataException("Missing network snapshot.");
        if (s.Version != 1 || s.Resource != Key || s.Binding is null || s.Binding.InterfaceGuid != _interface ||
            string.IsNullOrWhiteSpace(s.Binding.InstanceId) || string.IsNullOrWhiteSpace(s.Binding.DriverFingerprint) ||
            string.IsNullOrWhiteSpace(s.Binding.CapabilityFingerprint) || s.Value is { Bytes: null })
            throw new InvalidDataException("Network snapshot resource/version is invalid.");
        return s;
    }

    /// <summary>
    /// REG_SZ data without its terminating null; other types have no text form here.
    /// </summary>
    private static string? Text(RawRegistryValue value) =>
        value.Type == 1 ? Encoding.Unicode.GetString(Convert.FromBase64String(value.Bytes)).TrimEnd('\0') : null;

    private static string Serialize(NetworkPropertySnapshot value) => JsonSerializer.Serialize(value);
}

/// <summary>
/// The elevated relaunch shared by the network helper modes. As with the NVIDIA helper, the flag is
/// followed by single arguments: the setting key and the Base64 expected and desired snapshots.
/// </summary>
internal static class NetworkHelperProcess
{
    internal static void Run(string flag, string key, string expected, string value, string name)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("App path unavailable.")) { UseShellExecute = true, Verb = "runas" };
        psi.ArgumentList.Add(flag); psi.ArgumentList.Add(key);
        psi.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(expected))); psi.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
        try { using var process = Process.Start(psi) ?? throw new InvalidOperationException(name + " helper did not start."); process.WaitForExit(); if (process.ExitCode != 0) throw new InvalidOperationException(name + " helper could not verify the operation. Saved original retained in Activity."); }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223) { throw new InvalidOperationException(name + " permission was cancelled. Saved original retained.", w); }
    }

    /// <summary>
    /// Exactly the flag, a key with the expected prefix and two Base64 snapshots of bounded size are
    /// accepted; anything else is malformed.
    /// </summary>
    internal static bool TryParse(string[] args, string prefix, out string key, out string expected, out string value)
    {
        key = expected = value = "";
        if (args.Length != 4 || args[1].Length > 200 || args[2].Length > 16000 || args[3].Length > 16000 ||
            !args[1].StartsWith(prefix, StringComparison.Ordinal)) return false;
        try { expected = Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); value = Encoding.UTF8.GetString(Convert.FromBase64String(args[3])); }
        catch (FormatException) { return false; }
        key = args[1]; return true;
    }

    /// <summary>
    /// Once the flag matches the process is the helper and always reports handled; malformed
    /// arguments or missing elevation exit 1 without writing.
    /// </summary>
    internal static bool TryRun(string[] args, string flag, string prefix, Func<string, IOptimizationSetting> create, out int code)
    {
        code = 1; if (args.Length == 0 || args[0] != flag) return false;
        try
        {
            if (!TryParse(args, prefix, out var key, out var expected, out var value) || !NvidiaDrsSetting.IsAdministrator()) return true;
            create(key).Write(expected, value); code = 0;
        }
        catch (Exception e) when (OptimizationEngine.Recoverable(e)) { code = 1; }
        return true;
    }
}
