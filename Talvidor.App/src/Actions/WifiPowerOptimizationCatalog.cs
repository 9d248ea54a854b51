using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Talvidor.App.Monitoring.Native;

namespace Talvidor.App.Actions;

public static class WifiPowerOptimizationCatalog
{
    internal const string Prefix = "network:wifi-power-ac:";

    /// <summary>
    /// One row for the active power plan when exactly one wireless interface is present; none when
    /// the machine has no Wi-Fi.
    /// </summary>
    public static IReadOnlyList<NetworkOptimizationAssessment> Assess()
    {
        const string Target = "Maximum performance on AC (configured; DC unchanged)";
        var store = new NativeWifiPowerStore();
        var output = new List<NetworkOptimizationAssessment>();
        try
        {
            var interfaces = store.WirelessInterfaces();
            if (interfaces.Count == 0) return output;
            // The power policy is shared by every wireless adapter, so it is bound to hardware only
            // when one adapter is present.
            if (interfaces.Count != 1)
            {
                output.Add(new(Prefix, "Wi-Fi power preference on AC", "Wireless adapters", Guid.Empty, false, false, true,
                    "Unavailable", Target, "Several wireless interfaces share one Windows power policy; it is kept."));
                return output;
            }
            var id = interfaces.Single();
            var name = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => Guid.TryParse(n.Id, out var g) && g == id)?.Name ?? "Wi-Fi adapter";
            var setting = new WifiPowerSetting(id, store.ActiveScheme(), store);
            try
            {
                var snapshot = setting.Read();
                var unsupported = UnsupportedReason(setting.Parse(snapshot).Values);
                output.Add(new(setting.Key, setting.Title, name, id, unsupported is null, unsupported is null && setting.IsDesired(snapshot), true,
                    setting.Describe(snapshot), Target,
                    unsupported ?? "Windows Wi-Fi power preference of the active power plan. Can increase power use on AC. Configured Windows Wi-Fi power preference only; power-plan reactivation is pending. Runtime power behavior and latency are unverified.")
                {
                    ExpectedSnapshot = unsupported is null ? snapshot : ""
                });
            }
            catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
            {
                output.Add(new(setting.Key, setting.Title, name, id, false, false, true, "Unavailable", Target, ex.Message));
            }
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            output.Add(new(Prefix, "Wi-Fi power preference on AC", "Wireless adapters", Guid.Empty, false, false, true, "Unavailable", Target, ex.Message));
        }
        return output;
    }

    /// <summary>
    /// Keys have the form Prefix plus the interface GUID and the power plan GUID, both in "N"
    /// format. The interface must still be the only wireless one present.
    /// </summary>
    internal static WifiPowerSetting Create(string key)
    {
        var parts = key.StartsWith(Prefix, StringComparison.Ordinal) ? key[Prefix.Length..].Split(':') : [];
        if (parts.Length != 2 ||
            !Guid.TryParseExact(parts[0], "N", out var id) || id == Guid.Empty ||
            !Guid.TryParseExact(parts[1], "N", out var scheme) || scheme == Guid.Empty)
            throw new InvalidDataException("Unknown Wi-Fi power resource.");
        var store = new NativeWifiPowerStore();
        var interfaces = store.WirelessInterfaces();
        if (interfaces.Count != 1 || !interfaces.Contains(id))
            throw new InvalidOperationException("The saved wireless interface is no longer the only one present.");
        return new WifiPowerSetting(id, scheme, store, elevate: true);
    }

    /// <summary>
    /// Both values must be set explicitly by the plan and hold a known saving mode, so the exact
    /// original can be put back.
    /// </summary>
    internal static string? UnsupportedReason(WifiPowerValues values)
    {
        if (values.Ac is null || values.Dc is null)
            return "The active power plan does not set explicit Wi-Fi power values; the Windows default is kept.";
        if (Index(values.Ac) is not (>= 0 and <= 3) || Index(values.Dc) is not (>= 0 and <= 3))
            return "The Wi-Fi power values have an unsupported format; they are kept.";
        return null;
    }

    /// <summary>
    /// The index held by a four-byte REG_DWORD, or null for any other type or size.
    /// </summary>
    internal static int? Index(RawRegistryValue value)
    {
        if (value.Type != 4) return null;
        var bytes = Convert.FromBase64String(value.Bytes);
        return bytes.Length == 4 ? BitConverter.ToInt32(bytes) : null;
    }
}

/// <summary>
/// Wi-Fi power saving mode of a power plan (wireless adapter settings subgroup) read from the
/// user power schemes and written through powrprof. Writing requires administrator rights.
/// </summary>
internal sealed class NativeWifiPowerStore : IWifiPowerStore
{
    private const string SchemesPath = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes\";
    private static readonly Guid WirelessSubgroup = new("19cbb8fa-5279-450e-9fac-8a3d5fedd0c1");
    private static readonly Guid PowerSavingMode = new("12bbebe6-58d6-4636-95bb-3217ef867c1a");

    public Guid ActiveScheme()
    {
        var result = NativeMethods.PowerGetActiveScheme(0, out var pointer);
        if (result != 0) throw new Win32Exception((int)result);
        try { return Marshal.PtrToStructure<Guid>(pointer); }
        finally { NativeMethods.LocalFree(pointer); }
    }

    /// <summary>
    /// WLAN AutoConfig lists the real wireless interfaces only, without Wi-Fi Direct virtual
    /// adapters. Without the service or wlanapi.dll the machine has no usable Wi-Fi.
    /// </summary>
    public IReadOnlySet<Guid> WirelessInterfaces()
    {
        nint handle;
        try
        {
            var open = WlanOpenHandle(2, 0, out _, out handle);
            if (open == 1062) return new HashSet<Guid>(); // ERROR_SERVICE_NOT_ACTIVE
            if (open != 0) throw new Win32Exception((int)open);
        }
        catch (DllNotFoundException) { return new HashSet<Guid>(); }
        try
        {
            var result = WlanEnumInterfaces(handle, 0, out var list);
            if (result != 0) throw new Win32Exception((int)result);
            try
            {
                // WLAN_INTERFACE_INFO_LIST: two DWORDs, then 532-byte entries starting with the GUID.
                var count = Marshal.ReadInt32(list);
                var output = new HashSet<Guid>();
                for (var i = 0; i < count; i++) output.Add(Marshal.PtrToStructure<Guid>(list + 8 + i * 532));
                return output;
            }
            finally { WlanFreeMemory(list); }
        }
        finally { WlanCloseHandle(handle, 0); }
    }

    /// <summary>
    /// A value the plan does not set itself is null; a plan that no longer exists fails.
    /// </summary>
    public WifiPowerValues Read(Guid scheme)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var plan = root.OpenSubKey(SchemesPath + scheme.ToString("D")) ?? throw new InvalidOperationException("The power plan is no longer present.");
        using var key = plan.OpenSubKey($@"{WirelessSubgroup:D}\{PowerSavingMode:D}");
        if (key is null) return new(null, null);
        return new(NativeUserRegistryStore.ReadRaw(key, "ACSettingIndex"), NativeUserRegistryStore.ReadRaw(key, "DCSettingIndex"));
    }

    public void WriteAc(Guid scheme, WifiPowerValues expected, RawRegistryValue value)
    {
        if (WifiPowerOptimizationCatalog.Index(value) is not (>= 0 and <= 3) || value != RawRegistryValue.Dword(WifiPowerOptimizationCatalog.Index(value)!.Value))
            throw new InvalidDataException("Unsupported Wi-Fi power value.");
        if (Read(scheme) != expected)
            throw new InvalidOperationException("Wi-Fi power values changed before they could be written; nothing was changed.");
        var subgroup = WirelessSubgroup; var setting = PowerSavingMode;
        var result = PowerWriteACValueIndex(0, ref scheme, ref subgroup, ref setting, (uint)WifiPowerOptimizationCatalog.Index(value)!.Value);
        if (result != 0) throw new Win32Exception((int)result);
    }

    [DllImport("powrprof.dll")] private static extern uint PowerWriteACValueIndex(nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint acValueIndex);
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint clientHandle);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(nint clientHandle, nint reserved, out nint interfaceList);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint memory);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(nint clientHandle, nint reserved);
}
