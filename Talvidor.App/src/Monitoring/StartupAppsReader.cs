using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Talvidor.App.Settings;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Lists the programs that start with Windows from the five places Task Manager reads: the user's
/// and the machine's Run keys (64- and 32-bit) and the two Startup folders. Each entry's enabled
/// state comes from Explorer's StartupApproved values; security products are marked protected.
/// </summary>
public static class StartupAppsReader
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public static List<StartupEntry> Read()
    {
        var security = SecurityProductsReader.Read();
        var entries = new List<StartupEntry>();
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            ReadRunKey(entries, security, Registry.CurrentUser, RunPath, "Run", StartupSource.UserRegistry);
            ReadRunKey(entries, security, machine, RunPath, "Run", StartupSource.MachineRegistry);
            ReadRunKey(entries, security, machine, Run32Path, "Run32", StartupSource.MachineRegistry32);
            ReadFolder(entries, security, Registry.CurrentUser, Environment.SpecialFolder.Startup, StartupSource.UserFolder);
            ReadFolder(entries, security, machine, Environment.SpecialFolder.CommonStartup, StartupSource.CommonFolder);
        }
        return entries;
    }

    private static void ReadRunKey(List<StartupEntry> entries, SecurityProductInventory security, RegistryKey root,
        string path, string approvedName, StartupSource source)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            if (key is null)
                return;
            using var approved = root.OpenSubKey(ApprovedPath + approvedName);
            foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
            {
                var kind = key.GetValueKind(name);
                // Windows runs only string commands; other value types are not startup entries.
                if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString) || key.GetValue(name) is not string command)
                    continue;
                // Restore must write back the exact original text, so the snapshot keeps the
                // command unexpanded together with its kind.
                var snapshot = source == StartupSource.UserRegistry
                    ? new StartupRegistrySnapshot(
                        key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "", kind)
                    : null;
                entries.Add(CreateEntry(name, name, command, snapshot, source, IsEnabled(approved, name), security));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }

    private static void ReadFolder(List<StartupEntry> entries, SecurityProductInventory security, RegistryKey root,
        Environment.SpecialFolder folder, StartupSource source)
    {
        try
        {
            var directory = Environment.GetFolderPath(folder);
            if (directory.Length == 0 || !Directory.Exists(directory))
                return;
            using var approved = root.OpenSubKey(ApprovedPath + "StartupFolder");
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var fileName = Path.GetFileName(file);
                // Explorer's folder settings file is not a startup item.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;
                var command = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShortcutCommand(file) ?? file
                    : file;
                entries.Add(CreateEntry(fileName, Path.GetFileNameWithoutExtension(file), command, null, source,
                    IsEnabled(approved, fileName), security));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }

    private static StartupEntry CreateEntry(string valueName, string fallbackName, string command,
        StartupRegistrySnapshot? snapshot, StartupSource source, bool enabled, SecurityProductInventory security)
    {
        var executable = ExecutableFromCommand(command);
        string? publisher = null;
        string? description = null;
        try
        {
            if (executable is not null && Path.IsPathFullyQualified(executable) && File.Exists(executable))
            {
                var version = FileVersionInfo.GetVersionInfo(executable);
                publisher = string.IsNullOrWhiteSpace(version.CompanyName) ? null : version.CompanyName.Trim();
                description = string.IsNullOrWhiteSpace(version.FileDescription) ? null : version.FileDescription.Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        return new StartupEntry
        {
            ValueName = valueName,
            DisplayName = description ?? fallbackName,
            Command = command,
            RegistrySnapshot = snapshot,
            ExecutablePath = executable,
            Publisher = publisher,
            Source = source,
            Enabled = enabled,
            IsProtected = security.Protects(executable, publisher)
        };
    }

    /// <summary>
    /// StartupApproved holds binary data whose first byte is 02 for enabled and 03 for disabled;
    /// an absent value means enabled.
    /// </summary>
    private static bool IsEnabled(RegistryKey? approved, string name) =>
        !StartupRegistration.IsDisabledByWindows(approved?.GetValue(name) as byte[]);

    /// <summary>
    /// The shortcut's target and arguments through the Windows Script Host shell, or null when the
    /// shortcut cannot be resolved.
    /// </summary>
    private static string? ShortcutCommand(string path)
    {
        object? shell = null;
        object? link = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return null;
            shell = Activator.CreateInstance(shellType);
            link = ((dynamic)shell!).CreateShortcut(path);
            string? target = ((dynamic)link!).TargetPath;
            string? arguments = ((dynamic)link).Arguments;
            if (string.IsNullOrWhiteSpace(target))
                return null;
            return string.IsNullOrWhiteSpace(arguments) ? $"\"{target}\"" : $"\"{target}\" {arguments}";
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException)
        {
            return null;
        }
        finally
        {
            if (link is not null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The executable in a Run command line or a security-center path: the quoted first token, or
    /// the text up to the first ".exe", or the whole text when it has neither quotes nor spaces.
    /// Environment variables are expanded. Null when no path can be found.
    /// </summary>
    internal static string? ExecutableFromCommand(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0)
            return null;

        string candidate;
        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            if (end < 0)
                return null;
            candidate = text[1..end];
        }
        else
        {
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0)
                candidate = text[..(exe + ".exe".Length)];
            else if (!text.Any(char.IsWhiteSpace))
                candidate = text;
            else
                return null;
        }

        candidate = candidate.Trim();
        return candidate.Length > 0 ? candidate : null;
    }
}
