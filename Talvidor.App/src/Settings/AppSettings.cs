using System.IO;
using System.Text.Json;

namespace Talvidor.App.Settings;

/// <summary>Per-user settings, persisted to AppData.</summary>
public sealed record AppSettings
{
    public int SchemaVersion { get; init; } = 1;

    public bool WelcomeCompleted { get; init; }

    public bool CloseToTray { get; init; } = true;

    public bool FirstScanCompleted { get; init; }

    /// <summary>Pauses the periodic latency/loss monitoring.</summary>
    public bool MonitoringPaused { get; init; }

    /// <summary>Tray notifications for network trouble and driver updates.</summary>
    public bool NotifyConnectionProblems { get; init; } = true;

    public bool NotifyDriverUpdates { get; init; } = true;

    public bool ReduceMotion { get; init; }

    public DateTimeOffset? LastOptimizedAt { get; init; }
}

/// <summary>Result of loading settings: the values plus an optional problem to surface.</summary>
public sealed record SettingsLoadResult(AppSettings Settings, string? Problem);

/// <summary>
/// Loads and atomically saves per-user settings. Read failures (corrupt file, unreadable path) never
/// crash the app: it falls back to defaults and reports a problem instead.
/// </summary>
public sealed class SettingsStore(string filePath)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string FilePath { get; } = filePath;

    public SettingsLoadResult Load()
    {
        // A missing file is the normal first-run case, so defaults are returned with no problem
        // reported.
        if (!File.Exists(FilePath))
        {
            return new SettingsLoadResult(new AppSettings(), null);
        }

        try
        {
            // A file holding the JSON literal null deserializes to null; it is turned into a
            // JsonException so it takes the same recovery path as corrupt content.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions)
                ?? throw new JsonException("Settings file is empty.");
            return new SettingsLoadResult(settings, null);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Moving the bad file aside keeps its bytes, since the next Save would otherwise
            // overwrite them.
            string? preserved = TryKeepUnreadableFile();
            string problem = preserved is null
                ? $"Preferences could not be read ({ex.Message}). Defaults are in use."
                : $"Preferences could not be read and were reset. The previous file was kept as {Path.GetFileName(preserved)}.";
            return new SettingsLoadResult(new AppSettings(), problem);
        }
    }

    public void Save(AppSettings settings)
    {
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            _ = Directory.CreateDirectory(directory);
        }

        // Writing to a temporary file and then moving it over the target means a crash mid-write
        // leaves the old file intact rather than a truncated one.
        string tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tempPath, FilePath, overwrite: true);
    }

    /// <summary>Moves an unreadable file aside (best effort) so defaults can be used and the bytes
    /// are not shadowed by a fresh save. Returns the preserved path, or null if it could not move.</summary>
    private string? TryKeepUnreadableFile()
    {
        try
        {
            // Local time to the second, so a second failure within the same second overwrites the
            // earlier preserved copy.
            string preservedPath = $"{FilePath}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(FilePath, preservedPath, overwrite: true);
            return preservedPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
