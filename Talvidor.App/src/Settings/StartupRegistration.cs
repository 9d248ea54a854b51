/*
 * Controls whether the app starts at Windows sign-in for the current user. When LifecycleHooks
 * reports an installed build, every public call goes to UserLifecycleRegistration. Otherwise
 * startup is tracked through a Startup-folder shortcut and a per-user Run value, and Explorer's
 * StartupApproved flags are read as user opt-outs. Enable writes the shortcut and deletes any Run
 * value, so the shortcut is the legacy form it leaves in place.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Talvidor.App.Settings;

[SupportedOSPlatform("windows")]
public static class StartupRegistration
{
    public const string ValueName = "TALVIDOR";
    public const string ShortcutName = "TALVIDOR.lnk";
    public const string TrayArgument = Talvidor.Lifecycle.LifecycleTaskPolicy.WatchdogArgument;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutName);

    public static bool IsEnabled()
    {
        // Installed builds answer only from the lifecycle registration; the shortcut and Run value
        // are ignored.
        if (LifecycleHooks.IsInstalled)
        {
            return Talvidor.Lifecycle.UserLifecycleRegistration.IsEnabled();
        }
        // A shortcut counts only when its StartupApproved flag is not set; failing that, a string
        // Run value counts under the same check on its own flag.
        if (File.Exists(ShortcutPath) && !IsDisabled(@"\StartupFolder", ShortcutName))
        {
            return true;
        }
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string && !IsDisabled(@"\Run", ValueName);
    }

    public static void Enable(string executablePath)
    {
        if (LifecycleHooks.IsInstalled)
        {
            Talvidor.Lifecycle.UserLifecycleRegistration.SetEnabled(enabled: true);
            return;
        }
        // Either opt-out makes Enable throw before anything is written, and the message sends the
        // user to the Windows setting.
        if (IsDisabled(@"\StartupFolder", ShortcutName) || IsDisabled(@"\Run", ValueName))
        {
            throw new InvalidOperationException(
                "Windows has disabled TALVIDOR startup. Enable TALVIDOR in Settings > Apps > Startup, then try again.");
        }
        // The old shortcut bytes are kept so the catch can restore them, or delete the new
        // shortcut when none existed, if clearing the Run value fails.
        var previous = File.Exists(ShortcutPath) ? File.ReadAllBytes(ShortcutPath) : null;
        CreateShortcut(ShortcutPath, executablePath);
        try
        {
            using var existing = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // The key is reopened writable only when there is a value to delete.
            if (existing?.GetValue(ValueName) is not null)
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)!)
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            if (previous is null) File.Delete(ShortcutPath); else File.WriteAllBytes(ShortcutPath, previous);
            throw;
        }
    }

    public static void Disable()
    {
        if (LifecycleHooks.IsInstalled)
        {
            Talvidor.Lifecycle.UserLifecycleRegistration.SetEnabled(enabled: false);
            return;
        }
        RemoveLegacyRegistration();
    }

    internal static bool HasWindowsOptOut() =>
        IsDisabled(@"\StartupFolder", ShortcutName) || IsDisabled(@"\Run", ValueName);

    internal static bool ShouldEnableInstalledStartup()
    {
        // An existing lifecycle registration decides alone; the checks below apply only before one
        // exists.
        if (Talvidor.Lifecycle.UserLifecycleRegistration.IsRegistered())
        {
            return Talvidor.Lifecycle.UserLifecycleRegistration.IsEnabled();
        }
        if (HasWindowsOptOut())
        {
            return false;
        }
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // With no settings file yet, startup defaults to on; otherwise it stays on only if a
        // legacy shortcut or string Run value is present.
        return !File.Exists(AppPaths.SettingsFile) || File.Exists(ShortcutPath) || key?.GetValue(ValueName) is string;
    }

    internal static void RemoveLegacyRegistration()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            if (key?.GetValue(ValueName) is not null)
                using (var writable = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)!)
                    writable.DeleteValue(ValueName, throwOnMissingValue: false);
        // The shortcut is removed after the Run value, so a failure while deleting the Run value
        // leaves the shortcut in place.
        File.Delete(ShortcutPath);
    }

    internal static void CreateShortcut(string shortcutPath, string executablePath)
    {
        // Relative, missing or quote-containing paths are rejected before anything is created on
        // disk.
        if (!Path.IsPathFullyQualified(executablePath) || !File.Exists(executablePath) || executablePath.Contains('"'))
            throw new InvalidOperationException("The TALVIDOR program location is invalid.");
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // The GUID gives each call its own temporary name in the same folder as the final
        // shortcut.
        var tempPath = Path.Combine(Path.GetDirectoryName(shortcutPath)!, $".talvidor-{Guid.NewGuid():N}.lnk");
        object? shell = null;
        object? shortcut = null;
        try
        {
            // The shell link is written beside its final path and replaced with an
            // overwriting move; a failed shortcut never becomes active.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("Windows shortcut support is unavailable."))!;
            shortcut = ((dynamic)shell).CreateShortcut(tempPath);
            dynamic dynamicShortcut = shortcut!;
            dynamicShortcut.TargetPath = executablePath;
            dynamicShortcut.Arguments = TrayArgument;
            dynamicShortcut.WorkingDirectory = Path.GetDirectoryName(executablePath);
            dynamicShortcut.Description = "Launch TALVIDOR at Windows sign-in";
            dynamicShortcut.IconLocation = $"{executablePath},0";
            dynamicShortcut.Save();
            File.Move(tempPath, shortcutPath, overwrite: true);
        }
        finally
        {
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            // The temporary file survives only when Save or Move failed, so this removes the
            // leftover.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// A missing subkey or a value that is not a byte array counts as not disabled.
    /// </summary>
    private static bool IsDisabled(string subkey, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath + subkey);
        return IsDisabledByWindows(key?.GetValue(name) as byte[]);
    }

    /// <summary>
    /// For C:\Apps\T.exe this returns the path in double quotes, then a space, then TrayArgument.
    /// </summary>
    internal static string BuildCommand(string executablePath) => "\"" + executablePath + "\" " + TrayArgument;

    /// <summary>
    /// Only the low bit of the first byte is checked: a first byte of 3 means disabled, 2 means not
    /// disabled, and null or empty means not disabled.
    /// </summary>
    internal static bool IsDisabledByWindows(byte[]? approvedValue) =>
        approvedValue is { Length: > 0 } && (approvedValue[0] & 1) == 1;
}
