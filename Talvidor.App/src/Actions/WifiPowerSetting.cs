using System.IO;
using System.Text.Json;

namespace Talvidor.App.Actions;

/// <summary>
/// Sets the Windows Wi-Fi power saving mode of one power plan to Maximum Performance on AC. The DC
/// value is never changed and the plan is not reactivated.
/// </summary>
internal sealed class WifiPowerSetting : IOptimizationSetting
{
    private const string HelperFlag = "--set-wifi-power";
    internal const int MaximumPerformance = 0;
    private readonly Guid _interface;
    private readonly Guid _scheme;
    private readonly IWifiPowerStore _store;
    private readonly bool _elevate;

    public WifiPowerSetting(Guid interfaceGuid, Guid scheme, IWifiPowerStore store, bool elevate = false)
    {
        _interface = interfaceGuid; _scheme = scheme; _store = store; _elevate = elevate;
    }

    /// <summary>
    /// The key names both the wireless interface and the power plan, so a saved change is restored
    /// to the plan it was made in.
    /// </summary>
    public string Key => WifiPowerOptimizationCatalog.Prefix + _interface.ToString("N") + ":" + _scheme.ToString("N");
    public string Title => "Wi-Fi power preference on AC";

    /// <summary>
    /// The interface list is read before and after the values, so a wireless adapter added or
    /// removed during capture fails instead of pairing the values with the wrong hardware.
    /// </summary>
    public string Read()
    {
        var interfaces = Interfaces();
        var values = _store.Read(_scheme);
        if (!Interfaces().SequenceEqual(interfaces))
            throw new InvalidOperationException("Wireless hardware changed during capture.");
        return Serialize(new(1, Key, _scheme, interfaces, values));
    }

    public string Describe(string value)
    {
        var v = Parse(value).Values;
        return $"AC: {Mode(v.Ac)} · DC: {Mode(v.Dc)}";
    }

    internal bool IsDesired(string value) => Parse(value).Values.Ac == RawRegistryValue.Dword(MaximumPerformance);

    /// <summary>
    /// Only AC moves to Maximum Performance; an already desired value comes back unchanged.
    /// </summary>
    internal string Target(string before)
    {
        var s = Parse(before);
        return IsDesired(before) ? before : Serialize(s with { Values = s.Values with { Ac = RawRegistryValue.Dword(MaximumPerformance) } });
    }

    public void Write(string expected, string value)
    {
        // The snapshots may differ only in the AC value, and both must hold explicit supported
        // values, so the helper can never remove a value or touch DC.
        var before = Parse(expected); var desired = Parse(value);
        if (!before.Interfaces.SequenceEqual(desired.Interfaces) || before.Values.Dc != desired.Values.Dc ||
            desired.Values.Ac is null || WifiPowerOptimizationCatalog.UnsupportedReason(desired.Values) is not null)
            throw new InvalidDataException("Wi-Fi power snapshots must differ only in a supported AC value.");
        if (WifiPowerOptimizationCatalog.UnsupportedReason(before.Values) is { } reason)
            throw new InvalidOperationException(reason);
        if (Read() != expected)
            throw new InvalidOperationException("Wi-Fi power policy or wireless hardware changed; no write was made.");
        if (_elevate && !NvidiaDrsSetting.IsAdministrator()) NetworkHelperProcess.Run(HelperFlag, Key, expected, value, "Wi-Fi power");
        else _store.WriteAc(_scheme, before.Values, desired.Values.Ac);
        if (Read() != value)
            throw new InvalidOperationException("Windows did not keep the requested Wi-Fi power value. Saved original retained in Activity.");
    }

    internal static bool TryRunHelper(string[] args, out int code) =>
        NetworkHelperProcess.TryRun(args, HelperFlag, WifiPowerOptimizationCatalog.Prefix, WifiPowerOptimizationCatalog.Create, out code);

    /// <summary>
    /// The reviewed interface must still be present; the sorted list of all wireless interfaces
    /// goes into the snapshot.
    /// </summary>
    private Guid[] Interfaces()
    {
        var interfaces = _store.WirelessInterfaces();
        if (!interfaces.Contains(_interface))
            throw new InvalidOperationException("The reviewed wireless interface is no longer present.");
        return interfaces.Order().ToArray();
    }

    internal WifiPowerSnapshot Parse(string text)
    {
        var s = JsonSerializer.Deserialize<WifiPowerSnapshot>(text) ?? throw new InvalidDataException("Missing Wi-Fi power snapshot.");
        if (s.Version != 1 || s.Resource != Key || s.Scheme != _scheme || s.Interfaces is null || !s.Interfaces.Contains(_interface) ||
            s.Values is null || s.Values.Ac is { Bytes: null } || s.Values.Dc is { Bytes: null })
            throw new InvalidDataException("Wi-Fi power snapshot resource/version is invalid.");
        return s;
    }

    /// <summary>
    /// Indexes 0 to 3 are the Windows Wi-Fi power saving modes; anything else is shown raw.
    /// </summary>
    private static string Mode(RawRegistryValue? value) => value is null ? "Windows default" : WifiPowerOptimizationCatalog.Index(value) switch
    {
        0 => "Maximum performance",
        1 => "Low power saving",
        2 => "Medium power saving",
        3 => "Maximum power saving",
        { } index => $"Value {index}",
        null => $"Registry type {value.Type}"
    };

    private static string Serialize(WifiPowerSnapshot value) => JsonSerializer.Serialize(value);
}
