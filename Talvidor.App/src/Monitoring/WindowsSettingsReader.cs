using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Talvidor.App.Monitoring.Native;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Reads the Windows settings a scan reviews: Game Mode and background recording from the user's
/// registry, the active power plan through powrprof, and antivirus health from Windows Security
/// Center. Each reading that fails comes back null (Unknown for antivirus) instead of throwing.
/// </summary>
public static class WindowsSettingsReader
{
    private const string GameBarPath = @"Software\Microsoft\GameBar";
    private const string GameDvrPath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
    private const string PowerSchemesPath = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes\";

    public static WindowsSettingsSnapshot Read() => new(
        ReadGameMode(),
        ReadBackgroundRecording(),
        ReadActivePowerPlan(),
        ReadHighPerformanceAvailable(),
        ReadAntivirus());

    /// <summary>
    /// AutoGameModeEnabled: 1 is on, 0 is off, and an absent value is on, the Windows default. Any
    /// other value or type, or an unreadable key, gives null.
    /// </summary>
    public static bool? ReadGameMode() => ReadUserDword(GameBarPath, "AutoGameModeEnabled", out var value)
        ? value switch { null or 1 => true, 0 => false, _ => null }
        : null;

    /// <summary>
    /// HistoricalCaptureEnabled: 1 is on; 0 or an absent value is off.
    /// </summary>
    private static bool? ReadBackgroundRecording() => ReadUserDword(GameDvrPath, "HistoricalCaptureEnabled", out var value)
        ? value switch { 1 => true, null or 0 => false, _ => null }
        : null;

    /// <summary>The active scheme's GUID and friendly name, or null when powrprof cannot tell.</summary>
    public static PowerPlanInfo? ReadActivePowerPlan()
    {
        try
        {
            if (NativeMethods.PowerGetActiveScheme(0, out var pointer) != 0 || pointer == 0)
                return null;
            Guid id;
            // The GUID is allocated by powrprof and released with LocalFree.
            try { id = Marshal.PtrToStructure<Guid>(pointer); }
            finally { NativeMethods.LocalFree(pointer); }
            return new PowerPlanInfo(id, ReadFriendlyName(id) ?? "Current plan");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string? ReadFriendlyName(Guid scheme)
    {
        // The first call, without a buffer, returns the size in bytes including the terminator.
        uint size = 0;
        if (NativeMethods.PowerReadFriendlyName(0, ref scheme, 0, 0, null, ref size) != 0 || size == 0)
            return null;
        var buffer = new byte[size];
        if (NativeMethods.PowerReadFriendlyName(0, ref scheme, 0, 0, buffer, ref size) != 0)
            return null;
        var name = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0').Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>High performance counts as available when its scheme key exists.</summary>
    private static bool ReadHighPerformanceAvailable()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PowerSchemesPath + PowerPlanInfo.HighPerformance.ToString("D"));
            return key is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// WSC health GOOD, NOTMONITORED, POOR and SNOOZE map one to one onto Protected, NotMonitored,
    /// AttentionNeeded and Snoozed; a failed query is Unknown.
    /// </summary>
    private static SecurityHealth ReadAntivirus()
    {
        try
        {
            if (NativeMethods.WscGetSecurityProviderHealth(NativeMethods.WscSecurityProviderAntivirus, out var health) != 0)
                return SecurityHealth.Unknown;
            return health switch
            {
                0 => SecurityHealth.Protected,
                1 => SecurityHealth.NotMonitored,
                2 => SecurityHealth.AttentionNeeded,
                3 => SecurityHealth.Snoozed,
                _ => SecurityHealth.Unknown
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return SecurityHealth.Unknown;
        }
    }

    /// <summary>
    /// Returns false when the key cannot be read or the value is not a DWORD; otherwise true, with
    /// a null value when it is absent.
    /// </summary>
    private static bool ReadUserDword(string path, string name, out int? value)
    {
        value = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            if (key is null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                return true;
            if (key.GetValueKind(name) != RegistryValueKind.DWord || key.GetValue(name) is not int v)
                return false;
            value = v;
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
