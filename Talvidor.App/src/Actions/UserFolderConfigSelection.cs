/*
 * Locates an existing configuration file for one of three supported games. The base folder comes
 * from Saved Games, Documents or Local AppData, and a fixed relative path is added to it. Every
 * ancestor of the base and every segment of the relative path must already exist and be of the
 * right kind. None may lie under a OneDrive folder from the environment or carry a link, offline
 * or cloud-recall attribute. A candidate is returned only for a file that is not read-only and
 * whose size is between one byte and the format limit.
 */
using System.IO;

namespace Talvidor.App.Actions;


/// <summary>Selects the known existing configuration for a scanner-confirmed installed game.</summary>
internal static class UserFolderConfigSelection
{
    internal const string ApexRelativePath = "Respawn/Apex/local/videoconfig.txt";
    internal const string OverwatchRelativePath = "Overwatch/Settings/Settings_v0.ini";
    internal const string HaloRelativePath = "HaloInfinite/Settings/SpecControlSettings.json";
    // Reparse point, offline, recall-on-open, pinned, unpinned and recall-on-data-access.
    private const FileAttributes Unsupported = FileAttributes.ReparsePoint | FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x80000 | (FileAttributes)0x100000 | (FileAttributes)0x400000;

    /// <summary>
    /// Apex uses Saved Games, Overwatch uses Documents and Halo Infinite uses Local AppData; any
    /// other title is rejected.
    /// </summary>
    internal static GameConfigCandidate Resolve(string game)
        => Resolve(game, game switch { "apex-legends" => WindowsSavedGamesFolder.Resolve(), "overwatch" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "halo-infinite" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _ => throw new InvalidDataException("This title has no supported configuration location.") });

    /// <summary>
    /// The root must be a fully qualified local path without UNC form or "." or ".." segments
    /// before any file system call is made.
    /// </summary>
    internal static GameConfigCandidate Resolve(string game, string trustedRoot)
    {
        string relative = game switch { "apex-legends" => ApexRelativePath, "overwatch" => OverwatchRelativePath, "halo-infinite" => HaloRelativePath, _ => throw new InvalidDataException("This title has no supported configuration location.") };
        if (string.IsNullOrWhiteSpace(trustedRoot) || trustedRoot.Length > 32_760 || !Path.IsPathFullyQualified(trustedRoot) || trustedRoot.StartsWith(@"\\", StringComparison.Ordinal) || trustedRoot.Split('\\', '/').Any(part => part is "." or ".."))
            throw new ArgumentException("Game configurations require a trusted absolute local folder.");
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trustedRoot));
        // Validate already-existing trusted ancestors only. Never create/repair a game folder.
        var chain = new Stack<string>();
        // Ancestors are pushed from the deepest upward, so popping checks them from the drive root
        // down. For "C:\Users\x", the order is "C:\", "C:\Users" and then "C:\Users\x".
        for (string? ancestor = root; ancestor is not null; ancestor = Path.GetDirectoryName(ancestor)) chain.Push(ancestor);
        while (chain.TryPop(out string? existing)) Require(existing, true);
        // Every segment but the last must be a directory, and the last must be a file.
        string[] parts = relative.Split('/');
        string path = root;
        for (int i = 0; i < parts.Length; i++)
        {
            path = Path.Combine(path, parts[i]);
            Require(path, i < parts.Length - 1);
        }
        var info = new FileInfo(path);
        // A zero-length file is rejected along with one over the format limit.
        if (info.Length <= 0 || info.Length > GameConfigFormat.MaxBytes) throw new InvalidDataException("The existing game configuration is empty or oversized. Existing files were kept.");
        return new GameConfigCandidate(root, relative, path);
    }

    private static void Require(string path, bool directory)
    {
        // The comparison adds a separator after the sync folder, so a sibling such as "OneDrive2"
        // does not match "OneDrive".
        foreach (string variable in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(value))
            {
                var sync = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
                if (path.Equals(sync, StringComparison.OrdinalIgnoreCase) || path.StartsWith(sync + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Cloud-synchronized game configuration locations are unsupported. Existing files were kept.");
            }
        }
        FileAttributes attributes;
        // A missing folder or file is reported with instructions rather than being created.
        try { attributes = File.GetAttributes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        { throw new InvalidOperationException("No supported existing game configuration was found. Open the game's settings once, close it, then scan again.", ex); }
        if ((attributes & Unsupported) != 0) throw new IOException("Linked, redirected or cloud game configuration locations are unsupported. Existing files were kept.");
        // The entry must be a directory exactly when a directory is expected.
        if (((attributes & FileAttributes.Directory) != 0) != directory) throw new InvalidDataException("The game configuration location has an unsupported file type.");
        if (!directory && (attributes & FileAttributes.ReadOnly) != 0) throw new IOException("Read-only game configurations are unsupported. Existing files were kept.");
    }
}
