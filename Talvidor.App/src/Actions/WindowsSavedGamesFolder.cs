/*
 * Resolves the current user's Saved Games folder path through the shell known-folder API. COM is
 * initialized for the call, then the returned buffer and COM are both released in finally.
 */
using System.Runtime.InteropServices;

namespace Talvidor.App.Actions;

static class WindowsSavedGamesFolder
{
    internal static readonly Guid FolderId = new("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");
    /// <summary>
    /// Returns the path without checking that the folder exists.
    /// </summary>
    const uint DontVerify = 0x00004000;
    /// <summary>
    /// Means the thread was already initialized with another apartment model; COM is still usable,
    /// so this is accepted.
    /// </summary>
    const int ChangedApartment = unchecked((int)0x80010106);

    internal static string Resolve()
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Saved Games discovery requires Windows.");
        // 2 requests apartment-threaded COM initialization.
        int initHr=CoInitializeEx(IntPtr.Zero,2);
        if(initHr<0 && initHr!=ChangedApartment)throw new InvalidOperationException("Windows could not initialize Saved Games folder discovery.");
        IntPtr path=IntPtr.Zero;
        try
        {
            var folderId=FolderId;
            int hr=SHGetKnownFolderPath(in folderId,DontVerify,IntPtr.Zero,out path);
            if(hr<0 || path==IntPtr.Zero)throw new InvalidOperationException("The current Windows user's Saved Games folder is unavailable. Existing files were kept.");
            return Marshal.PtrToStringUni(path)??throw new InvalidOperationException("Windows did not return a Saved Games folder path.");
        }
        finally
        {
            // The path buffer is COM-allocated, so it is freed even when the call failed.
            if(path!=IntPtr.Zero)Marshal.FreeCoTaskMem(path);
            // Only a successful initialization is balanced, so a ChangedApartment result is never
            // uninitialized.
            if(initHr>=0)CoUninitialize();
        }
    }

    [DllImport("shell32.dll",ExactSpelling=true)]
    private static extern int SHGetKnownFolderPath(in Guid folderId,uint flags,IntPtr token,out IntPtr path);
    [DllImport("ole32.dll",ExactSpelling=true)]private static extern int CoInitializeEx(IntPtr reserved,uint concurrency);
    [DllImport("ole32.dll",ExactSpelling=true)]private static extern void CoUninitialize();
}
