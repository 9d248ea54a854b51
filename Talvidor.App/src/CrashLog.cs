/*
 * Appends a timestamped exception to a per-day crash log in the data directory's logs folder; null
 * exceptions are ignored, and I/O or access failures while writing are swallowed.
 */
using System;
using System.IO;

namespace Talvidor.App;

internal static class CrashLog
{
    public static void Write(Exception? exception)
    {
        if (exception is null) return;
        try
        {
            string directory = Path.Combine(Settings.AppPaths.DataDirectory, "logs");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, $"crash-{DateTime.Now:yyyyMMdd}.log");
            File.AppendAllText(path, $"[{DateTime.Now:O}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception logException) when (logException is IOException or UnauthorizedAccessException)
        {
            // Diagnostics must never mask the user's original failure.
        }
    }
}
