/*
 * Reads and rewrites one existing game configuration file under a root folder. Each read pairs the
 * file's exact bytes with its volume serial and file index, so a later write goes ahead only
 * against the same file with the same content. Read and Replace both first check every folder
 * between the root and the file. They then open the file with CreateFileW without following a
 * reparse point or recalling cloud content. Replace holds the file unshared while it compares the
 * state, then overwrites it in place, truncates it and flushes it to disk.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Talvidor.App.Actions;

/// <summary>
/// One existing game configuration file below a trusted root. Reads capture the file identity
/// (volume serial and file id) with the exact bytes, and replacements rewrite the same file in
/// place so the identity survives.
/// </summary>
internal sealed class NativeGameConfigFileStore : IGameConfigFileStore
{
    /// <summary>
    /// The limit is 2 MiB and applies to snapshot reads and to writes alike.
    /// </summary>
    private const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Reparse point, offline, recall-on-open, pinned, unpinned and recall-on-data-access.
    /// </summary>
    private const FileAttributes Unsupported = FileAttributes.ReparsePoint | FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x80000 | (FileAttributes)0x100000 | (FileAttributes)0x400000;
    private readonly string _root, _path;
    private readonly string[] _processes;

    internal NativeGameConfigFileStore(string trustedRoot, string relativePath, string[] gameExecutableNames)
    {
        ExactGameConfigSetting.ValidateRelativePath(relativePath);
        // Trimming the trailing separator makes the prefix check uniform, since "C:\Games\" and
        // "C:\Games" both become "C:\Games".
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trustedRoot));
        _path = Path.GetFullPath(Path.Combine(_root, relativePath));
        // The combined path is already fully resolved, so ".." segments that climb out are caught
        // here, and so is a path equal to the root itself, because the prefix includes a
        // separator.
        if (!_path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A game configuration must stay inside its trusted folder.");
        // Executable names lose their extension ("game.exe" becomes "game"), which is the form
        // process lookups by name use.
        _processes = gameExecutableNames.Select(Path.GetFileNameWithoutExtension).ToArray()!;
    }

    public string ResourceIdentity => _path;

    public string UserIdentity { get { using var id = WindowsIdentity.GetCurrent(); return id.User?.Value ?? throw new InvalidOperationException("Windows user identity unavailable."); } }

    /// <summary>Null when the game has not created the file (or its folder) yet.</summary>
    public GameConfigFileState? Read()
    {
        // A missing folder and a missing file both give null, while a linked or cloud folder
        // throws instead.
        if (!CheckFolders()) return null;
        using var stream = Open(write: false);
        return stream is null ? null : State(stream);
    }

    public void EnsureStopped()
    {
        foreach (var name in _processes)
            if (IsRunning(name)) throw new InvalidOperationException($"Close {name} before changing or restoring this game configuration. Existing files were kept.");
    }

    /// <summary>Process handles are disposed before answering, so a guard does not leak them.</summary>
    internal static bool IsRunning(string processName)
    {
        // Every handle is disposed before the count is returned, so only the count of matches is
        // used.
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes) process.Dispose();
        return processes.Length != 0;
    }

    public void Replace(GameConfigFileState expected, byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("The game configuration is too large to write safely.");
        if (!CheckFolders()) throw Missing();
        // No sharing while the file is compared and rewritten, so nobody can change it in between.
        using var stream = Open(write: true) ?? throw Missing();
        // The handle is open without sharing, so the state read here cannot change before the
        // write below.
        if (State(stream) != expected)
            throw new InvalidOperationException("The game configuration changed before the write. Its contents were kept.");
        stream.Position = 0;
        stream.Write(bytes);
        // Writing from the start and then setting the length handles both growth and shrinking: a
        // 10-byte file rewritten with 6 bytes keeps no trailing 4 bytes.
        stream.SetLength(bytes.Length);
        stream.Flush(true);
    }

    /// <summary>
    /// Folders between the trusted root and the file must be plain local folders. False when one
    /// does not exist.
    /// </summary>
    private bool CheckFolders()
    {
        var folder = Path.GetDirectoryName(_path)!;
        // The walk goes from the file's folder upward and stops before the root. For root C:\G and
        // file C:\G\a\b\f.cfg it checks C:\G\a\b, then C:\G\a.
        for (var current = folder; current.Length > _root.Length; current = Path.GetDirectoryName(current)!)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
            // Each step must be a real directory without a link, offline or cloud attribute; a
            // file in place of a folder is refused too.
            if ((attributes & Unsupported) != 0 || (attributes & FileAttributes.Directory) == 0)
                throw new IOException("Linked, redirected or cloud game configuration locations are unsupported. Existing files were kept.");
        }
        return true;
    }

    /// <summary>
    /// Opens the file itself, never a link target, without recalling cloud content. Null when the
    /// file is absent.
    /// </summary>
    private FileStream? Open(bool write)
    {
        const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, ShareRead = 1, OpenExisting = 3;
        const uint OpenReparsePoint = 0x00200000, OpenNoRecall = 0x00100000;
        // Write access shares nothing, and read access lets others only read. Opening the reparse
        // point itself means a link shows its own attributes, which are refused below.
        var handle = CreateFile(_path, write ? GenericRead | GenericWrite : GenericRead, write ? 0 : ShareRead, 0, OpenExisting, OpenReparsePoint | OpenNoRecall, 0);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (error is 2 or 3) return null; // ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND
            throw new System.ComponentModel.Win32Exception(error);
        }
        try
        {
            // The attributes come from the opened handle, so they describe the object actually
            // opened, not a path looked up again.
            var attributes = (FileAttributes)Information(handle).Attributes;
            if ((attributes & Unsupported) != 0) throw new IOException("Linked, offline or cloud game configuration files are unsupported. Existing files were kept.");
            if ((attributes & FileAttributes.Directory) != 0) throw new InvalidDataException("The game configuration location has an unsupported file type.");
            if (write && (attributes & FileAttributes.ReadOnly) != 0) throw new IOException("Read-only game configurations are unsupported. Existing files were kept.");
            // A buffer size of 1 turns off FileStream buffering, so reads and writes go straight
            // to the handle.
            return new FileStream(handle, write ? FileAccess.ReadWrite : FileAccess.Read, 1);
        }
        catch { handle.Dispose(); throw; }
    }

    private static GameConfigFileState State(FileStream stream)
    {
        if (stream.Length > MaxBytes) throw new InvalidDataException("The game configuration is too large to snapshot safely.");
        var bytes = new byte[stream.Length];
        // Replace reuses the same stream, so reading starts again from the beginning.
        stream.Position = 0;
        stream.ReadExactly(bytes);
        var info = Information(stream.SafeFileHandle);
        // The identity is the volume serial plus the 64-bit file index in fixed-width hex, such as
        // "0000ABCD:0000000100000002", so a different file holding the same bytes still fails the
        // comparison.
        return new($"{info.VolumeSerialNumber:X8}:{info.FileIndexHigh:X8}{info.FileIndexLow:X8}", Convert.ToBase64String(bytes));
    }

    private static FileInformation Information(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var info)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return info;
    }

    private static InvalidOperationException Missing() => new("The game configuration no longer exists. Nothing was changed.");

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
}
