using System.IO;

namespace Talvidor.App.Settings;

/// <summary>Well-known per-user data locations under %LOCALAPPDATA%\TALVIDOR.</summary>
internal static class AppPaths
{
    /// <summary>
    /// Computed once at type initialization; the folder itself is created only when settings are
    /// saved.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALVIDOR");

    public static string SettingsFile { get; } = Path.Combine(DataDirectory, "settings.json");
}
