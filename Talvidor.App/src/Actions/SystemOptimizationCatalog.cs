using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Talvidor.App.Actions;

/// <summary>
/// One catalog preference: its UI definition, the HKCU value it owns, the desired raw value and
/// the live Windows preference that must follow the registry value.
/// </summary>
internal sealed record SystemOptimizationEntry(
    SystemOptimizationDefinition Definition,
    string Path,
    string ValueName,
    RawRegistryValue Desired,
    RuntimePreferenceKind Runtime);

/// <summary>Static catalog of manual per-user Windows 11 preferences.</summary>
internal static class SystemOptimizationCatalog
{
    private const string Desktop = @"Control Panel\Desktop";
    private const string Mouse = @"Control Panel\Mouse";
    private const string SignIn = "Applies immediately to new windows and pointer movement; also kept for the next sign-in.";

    /// <summary>
    /// The list order is the order the preferences page shows them. Ids must stay unique, because
    /// Find and the "catalog:" history keys look entries up by id.
    /// </summary>
    internal static IReadOnlyList<SystemOptimizationEntry> Entries { get; } = Array.AsReadOnly(new SystemOptimizationEntry[]
    {
        new(new("window-animation-off", "Window minimize and maximize animation off",
                "Turn off the animation Windows plays when windows are minimized and maximized.",
                "Manual preference · windows change size without animation",
                "Animation off", SignIn, "Visual effects"),
            Desktop + @"\WindowMetrics", "MinAnimate", RawRegistryValue.String("0"), RuntimePreferenceKind.WindowAnimation),
        new(new("pointer-acceleration-off", "Enhance pointer precision off",
                "Turn off pointer acceleration so pointer travel follows mouse travel one to one. The acceleration thresholds are kept.",
                "Manual preference · pointer speed may feel different; adjust the pointer speed if needed",
                "Enhance pointer precision off", SignIn, "Pointer"),
            Mouse, "MouseSpeed", RawRegistryValue.String("0"), RuntimePreferenceKind.PointerAcceleration),
        new(new("pointer-trails-off", "Pointer trails off",
                "Turn off pointer trails.",
                "Manual preference · no visual trail behind the pointer",
                "Pointer trails off", SignIn, "Pointer"),
            Mouse, "MouseTrails", RawRegistryValue.String("0"), RuntimePreferenceKind.PointerTrails),
        new(new("menu-delay-off", "Menu show delay 0 ms",
                "Open cascading menus without the default 400 ms hover delay.",
                "Manual preference · submenus open as soon as the pointer rests on them",
                "Menu show delay 0 ms", SignIn, "Menus"),
            Desktop, "MenuShowDelay", RawRegistryValue.String("0"), RuntimePreferenceKind.MenuDelay),
    });

    /// <summary>Throws for an unknown id, so callers can validate a request before starting.</summary>
    internal static SystemOptimizationEntry Find(string id) =>
        Entries.SingleOrDefault(entry => entry.Definition.Id == id)
        ?? throw new InvalidDataException("Unknown Windows preference. Refresh the preference list.");

    internal static ExactUserRegistrySetting Create(string id)
    {
        var entry = Find(id);
        return new(entry.Definition.Id, entry.Definition.Title, entry.Path, entry.ValueName, entry.Desired,
            new NativeUserRegistryStore(), new SystemParametersPreference(entry.Runtime));
    }

    /// <summary>
    /// Null when the captured value can be replaced and restored exactly; otherwise the reason the
    /// preference is kept, for example a saved value of another registry type or a text value that
    /// is not a whole number.
    /// </summary>
    internal static string? UnsupportedReason(SystemOptimizationEntry entry, UserRegistrySnapshot snapshot)
    {
        if (snapshot.Value is null) return null;
        if (snapshot.Value.Type != entry.Desired.Type)
            return $"The saved preference uses registry type {snapshot.Value.Type} instead of {entry.Desired.Type}. It was kept.";
        var bytes = Convert.FromBase64String(snapshot.Value.Bytes);
        // Text values must be whole UTF-16 characters ending with one terminating null and hold a
        // plain number, the form Windows itself writes for these preferences.
        if (bytes.Length % 2 != 0 || bytes.Length < 2 || bytes[^1] != 0 || bytes[^2] != 0
            || !int.TryParse(System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return "The saved preference has an unsupported format. It was kept.";
        return null;
    }
}

/// <summary>
/// Applies the live value of a catalog preference through SystemParametersInfo, because Windows
/// reads the registry value only at sign-in. Values are invariant-culture strings.
/// </summary>
internal sealed class SystemParametersPreference(RuntimePreferenceKind kind) : IRuntimePreference
{
    private const uint GetMouse = 0x03, SetMouse = 0x04, GetAnimation = 0x48, SetAnimation = 0x49;
    private const uint SetMouseTrails = 0x5D, GetMouseTrails = 0x5E, GetMenuShowDelay = 0x6A, SetMenuShowDelay = 0x6B;
    private const uint SendChange = 0x02;

    /// <summary>
    /// Pointer acceleration reads "threshold1,threshold2,acceleration"; the other kinds read one
    /// number.
    /// </summary>
    public string Read()
    {
        switch (kind)
        {
            case RuntimePreferenceKind.WindowAnimation:
                var animation = new AnimationInfo { Size = (uint)Marshal.SizeOf<AnimationInfo>() };
                Check(SystemParametersInfo(GetAnimation, animation.Size, ref animation, 0));
                return Text(animation.MinAnimate);
            case RuntimePreferenceKind.PointerAcceleration:
                var mouse = new int[3];
                Check(SystemParametersInfo(GetMouse, 0, mouse, 0));
                return string.Join(",", mouse.Select(Text));
            case RuntimePreferenceKind.PointerTrails:
                Check(SystemParametersInfo(GetMouseTrails, 0, out int trails, 0));
                return Text(trails);
            case RuntimePreferenceKind.MenuDelay:
                Check(SystemParametersInfo(GetMenuShowDelay, 0, out int delay, 0));
                return Text(delay);
            default: throw new InvalidDataException("Unsupported Windows preference.");
        }
    }

    /// <summary>
    /// Pointer acceleration keeps both thresholds and sets acceleration to 0; the other kinds turn
    /// the preference off (0).
    /// </summary>
    public string Target(string before)
    {
        if (kind != RuntimePreferenceKind.PointerAcceleration) return "0";
        var mouse = Parse(before, 3);
        return $"{Text(mouse[0])},{Text(mouse[1])},0";
    }

    public void Write(string value)
    {
        switch (kind)
        {
            case RuntimePreferenceKind.WindowAnimation:
                var animation = new AnimationInfo { Size = (uint)Marshal.SizeOf<AnimationInfo>(), MinAnimate = Parse(value, 1)[0] };
                Check(SystemParametersInfo(SetAnimation, animation.Size, ref animation, SendChange));
                break;
            case RuntimePreferenceKind.PointerAcceleration:
                Check(SystemParametersInfo(SetMouse, 0, Parse(value, 3), SendChange));
                break;
            case RuntimePreferenceKind.PointerTrails:
                Check(SystemParametersInfo(SetMouseTrails, (uint)Parse(value, 1)[0], 0, SendChange));
                break;
            case RuntimePreferenceKind.MenuDelay:
                Check(SystemParametersInfo(SetMenuShowDelay, (uint)Parse(value, 1)[0], 0, SendChange));
                break;
            default: throw new InvalidDataException("Unsupported Windows preference.");
        }
    }

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static int[] Parse(string value, int count)
    {
        var parts = value.Split(',');
        var numbers = new int[count];
        if (parts.Length != count) throw Unsupported();
        for (int i = 0; i < count; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) throw Unsupported();
        return numbers;
    }

    private static InvalidDataException Unsupported() => new("The saved Windows preference value is not supported.");

    private static void Check(bool ok) { if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }

    [StructLayout(LayoutKind.Sequential)]
    private struct AnimationInfo { public uint Size; public int MinAnimate; }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint param, ref AnimationInfo value, uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint param, [In, Out] int[] value, uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] private static extern bool SystemParametersInfo(uint action, uint param, nint value, uint flags);
}
