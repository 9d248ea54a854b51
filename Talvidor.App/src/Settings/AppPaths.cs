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

    /// <summary>The optimizer's change journal.</summary>
    public static string OptimizationJournalFile { get; } = Path.Combine(DataDirectory, "optimization-journal.json");

    /// <summary>The legacy Game Mode journal; it holds other records than the optimizer's, so it keeps its own file.</summary>
    public static string GameModeJournalFile { get; } = Path.Combine(DataDirectory, "game-mode-journal.json");
}
