using System.Diagnostics;
using System.IO;

namespace Talvidor.App.Updates;

/// <summary>
/// Cross-process "this install is in use" lock. Every running TALVIDOR holds the lock file shared;
/// an update is applied only by a process that can reopen it exclusively, i.e. when it is the only
/// one left.
/// </summary>
internal sealed class InstallationUpdateLock : IDisposable
{
    private readonly string _path;
    private FileStream? _stream;

    private InstallationUpdateLock(string path, FileStream stream)
    {
        _path = path;
        _stream = stream;
    }

    /// <summary>
    /// Creates the data folder first, since it does not exist before the first settings save.
    /// Throws IOException while another process holds the lock exclusively.
    /// </summary>
    public static InstallationUpdateLock AcquireShared(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return new InstallationUpdateLock(path, Open(path, FileShare.ReadWrite));
    }

    /// <summary>
    /// Succeeds only when no other process holds the file. On failure the shared hold is taken back
    /// and hasWindows tells whether another TALVIDOR process of this install shows a window.
    /// </summary>
    public bool TryAcquireExclusive(out bool hasWindows)
    {
        hasWindows = false;
        // The own shared handle is closed first: FileShare.None conflicts with it as well.
        _stream?.Dispose();
        _stream = null;
        try
        {
            _stream = Open(_path, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Another process may have taken the file exclusively in between; then nothing is held.
            try { _stream = Open(_path, FileShare.ReadWrite); }
            catch (IOException) { }
            hasWindows = OtherInstanceHasWindow();
            return false;
        }
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }

    private static FileStream Open(string path, FileShare share) =>
        new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, share);

    /// <summary>
    /// Another process started from the same executable with a visible top-level window
    /// (MainWindowHandle is zero for hidden and tray-only windows).
    /// </summary>
    private static bool OtherInstanceHasWindow()
    {
        using Process current = Process.GetCurrentProcess();
        string? executable = Environment.ProcessPath;
        foreach (Process process in Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                try
                {
                    if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero) continue;
                    if (executable is null || string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process exited or cannot be inspected; it does not count.
                }
            }
        }
        return false;
    }
}
