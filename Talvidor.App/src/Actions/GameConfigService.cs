/*
 * Finds and checks the one GameUserSettings.ini file that may be used for a supported game, inside
 * a given local user folder. Resolve asks Discover for candidates, and Discover checks each
 * existing file with ValidateSelection, which can also be called directly on a file the user
 * picked. Every path step goes through Components and ValidateComponent. Inside keeps combined
 * paths under the root. RejectRedirectedAncestors walks up from a path and throws if that path or
 * any parent carries a link, offline or cloud attribute.
 */
using System.IO;

namespace Talvidor.App.Actions;

/// <summary>
/// Supported game-specific persistent settings that cannot be derived from
/// Windows, GPU, power or process state. The file is created and owned by the
/// game; TALVIDOR consumes only a selected, existing, hardened file.
/// </summary>
internal static class GameConfigSelection
{
    internal const int MaxAccountDirectories = 128;

    /// <summary>
    /// These four values are added to the attribute mask in RejectRedirectedAncestors, next to
    /// ReparsePoint and Offline.
    /// </summary>
    private const FileAttributes Pinned = (FileAttributes)0x00080000;
    private const FileAttributes Unpinned = (FileAttributes)0x00100000;
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>Known user-settings file locations for each supported game.</summary>
    internal static IReadOnlyList<GameConfigLocation> SupportedLocations(string gameId)
        => gameId switch
        {
            "pubg" => Array.AsReadOnly(new GameConfigLocation[]
            {
                new("TslGame/Saved/Config", "WindowsNoEditor/GameUserSettings.ini", false),
                new("TslGame/Saved/Config", "Windows/GameUserSettings.ini", false),
            }),
            "dead-by-daylight" => Array.AsReadOnly(new GameConfigLocation[]
            {
                new("DeadByDaylight/Saved/Config", "WindowsNoEditor/GameUserSettings.ini", false),
                new("DeadByDaylight/Saved/Config", "WindowsClient/GameUserSettings.ini", false),
                new("DeadByDaylight/Saved/Config", "Windows/GameUserSettings.ini", false),
            }),
            "valorant" => Array.AsReadOnly(new GameConfigLocation[]
            {
                new("VALORANT/Saved/Config", "Windows/GameUserSettings.ini", true),
                new("VALORANT/Saved/Config", "WindowsClient/GameUserSettings.ini", true),
            }),
            _ => throw new InvalidDataException("This game has no supported configuration locations."),
        };

    /// <summary>
    /// Succeeds only when exactly one candidate exists, and returns its path relative to the root.
    /// Finding none, or finding several (for example two account folders that both hold the file),
    /// throws rather than picking one.
    /// </summary>
    internal static string Resolve(string trustedRoot, string gameId)
    {
        IReadOnlyList<GameConfigCandidate> candidates = Discover(
            trustedRoot, SupportedLocations(gameId));
        return candidates.Count switch
        {
            0 => throw new InvalidOperationException(
                "No supported existing game configuration was found. Open the game's settings once, close it, then scan again."),
            1 => candidates[0].RelativePath,
            _ => throw new InvalidOperationException(
                "Multiple supported game configurations or account profiles were found. TALVIDOR cannot choose an account or configuration safely; the files were kept."),
        };
    }

    /// <summary>
    /// Returns the existing files that pass validation, with duplicates removed and sorted by
    /// relative path. Location folders that are missing are skipped quietly. A failed check on any
    /// present folder or file throws and ends the whole scan.
    /// </summary>
    internal static IReadOnlyList<GameConfigCandidate> Discover(string trustedRoot,
        IReadOnlyList<GameConfigLocation> locations)
    {
        string root = Root(trustedRoot);
        ValidateLocations(locations);
        // The root is checked before anything under it is read, so a linked root is rejected even
        // when no location exists.
        RejectRedirectedAncestors(root);
        Dictionary<string, GameConfigCandidate> found = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameConfigLocation location in locations)
        {
            string directory = Inside(root, location.Directory);
            if (!ExistsDirectory(directory)) continue;
            RejectRedirectedAncestors(directory);
            if (!location.AccountDirectory) Add(Inside(directory, location.RelativeFile));
            else
            {
                // Asking for one more folder than the limit is enough to detect an overflow
                // without listing a huge folder in full.
                string[] accounts = Directory
                    .EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly)
                    .Take(MaxAccountDirectories + 1)
                    .ToArray();
                if (accounts.Length > MaxAccountDirectories)
                    throw new InvalidDataException("The game configuration has too many account folders to review safely.");
                foreach (string account in accounts)
                {
                    ValidateComponent(Path.GetFileName(account));
                    RejectRedirectedAncestors(account);
                    Add(Inside(account, location.RelativeFile));
                }
            }
        }
        return found.Values
            .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        void Add(string path)
        {
            if (!ExistsFile(path)) return;
            // Each found file gets the same checks as a path the user picked, so both routes
            // produce the same kind of candidate.
            GameConfigCandidate item = ValidateSelection(root, locations, path);
            // Full paths are compared case-insensitively, so a file reached through two locations
            // is kept once, under the first one.
            found.TryAdd(item.FullPath, item);
        }
    }

    /// <summary>
    /// Checks the text of the path first, then its shape relative to the root, and only then the
    /// file system. Absolute paths, UNC paths starting with two backslashes and paths with . or ..
    /// segments are rejected before GetFullPath runs.
    /// </summary>
    internal static GameConfigCandidate ValidateSelection(string trustedRoot,
        IReadOnlyList<GameConfigLocation> locations, string selectedPath)
    {
        string root = Root(trustedRoot);
        ValidateLocations(locations);
        if (string.IsNullOrWhiteSpace(selectedPath) || selectedPath.Length > 32_760
            || !Path.IsPathFullyQualified(selectedPath)
            || selectedPath.StartsWith("\\\\", StringComparison.Ordinal)
            || selectedPath.Split('/', '\\').Any(part => part is "." or ".."))
            throw new ArgumentException("Select an existing game settings file in the current local user folder.");

        string full = Path.GetFullPath(selectedPath);
        string relative = Path.GetRelativePath(root, full);
        // If the file is outside the root, the relative path starts with .. (or keeps a drive
        // colon), and ValidateComponent throws here with an ArgumentException.
        string[] selectedParts = Components(relative);
        GameConfigCandidate? match = null;
        foreach (GameConfigLocation location in locations)
        {
            string[] directoryParts = Components(location.Directory);
            string[] fileParts = Components(location.RelativeFile);
            // The component count must match exactly. For example,
            // VALORANT/Saved/Config/abc/Windows/GameUserSettings.ini has 6 parts, which is 3
            // directory parts plus 2 file parts plus 1 account, so "abc" becomes the account. The
            // first matching location wins.
            if (selectedParts.Length == directoryParts.Length + fileParts.Length + (location.AccountDirectory ? 1 : 0)
                && selectedParts.Take(directoryParts.Length).SequenceEqual(directoryParts, StringComparer.OrdinalIgnoreCase)
                && selectedParts.Skip(selectedParts.Length - fileParts.Length)
                    .SequenceEqual(fileParts, StringComparer.OrdinalIgnoreCase))
            {
                string? account = location.AccountDirectory
                    ? selectedParts[directoryParts.Length]
                    : null;
                match = new GameConfigCandidate(root, relative, full, account);
                break;
            }
        }
        if (match is null)
            throw new InvalidDataException(
                "The selected file is outside this game's supported existing configuration locations.");
        // If the file does not exist, this walk throws from File.GetAttributes.
        RejectRedirectedAncestors(full);
        if ((File.GetAttributes(full) & (FileAttributes.ReadOnly | FileAttributes.Directory)) != 0)
            throw new IOException("Select an existing writable game settings file.");
        FileInfo info = new(full);
        // Allows sizes from 1 byte up to GameConfigFormat.MaxBytes.
        if (!info.Exists || info.Length <= 0 || info.Length > GameConfigFormat.MaxBytes)
            throw new InvalidDataException("The selected game configuration is absent, empty or too large.");
        return match;
    }

    private static string Root(string trustedRoot)
    {
        if (string.IsNullOrWhiteSpace(trustedRoot) || !Path.IsPathFullyQualified(trustedRoot)
            || trustedRoot.StartsWith("\\\\", StringComparison.Ordinal))
            throw new ArgumentException("Game configurations require a trusted local user folder.");
        // The trailing separator is removed so that Inside can add exactly one separator when it
        // builds its prefix.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trustedRoot));
    }

    private static void ValidateLocations(IReadOnlyList<GameConfigLocation> locations)
    {
        ArgumentNullException.ThrowIfNull(locations);
        // Allows between 1 and 16 locations. Every location must name a file called
        // GameUserSettings.ini, compared without regard to case.
        if (locations.Count is 0 or > 16)
            throw new ArgumentException("The game must have bounded compiled configuration locations.");
        foreach (GameConfigLocation location in locations)
        {
            Components(location.Directory);
            string[] file = Components(location.RelativeFile);
            if (!file[^1].Equals("GameUserSettings.ini", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only known GameUserSettings.ini locations may be selected.");
        }
    }

    private static string[] Components(string relative)
    {
        // Reuse the exact basic-text path grammar of ExactGameConfigSetting.
        ExactGameConfigSetting.ValidateRelativePath(relative);
        // Both kinds of slash separate parts, so mixed separators give the same parts.
        string[] parts = relative.Split('/', '\\');
        foreach (string part in parts) ValidateComponent(part);
        return parts;
    }

    private static void ValidateComponent(string part)
    {
        // A part must be 1 to 255 characters long. It may not hold a control character or any of
        // the listed characters, may not be . or .., and may not end with a dot or a space.
        if (part.Length is > 255 or 0 || part.Any(c => char.IsControl(c) || c is '"' or '*' or '/'
            or ':' or '<' or '>' or '?' or '\\' or '|') || part is "." or ".." || part.EndsWith('.')
            || part.EndsWith(' '))
            throw new ArgumentException("The game configuration contains an unsupported path component.");
        // Device names are matched on the text before the first dot, so CON.ini is rejected like
        // CON. COM and LPT are rejected only when followed by one digit, for example COM1 or LPT9.
        string stem = part.Split('.')[0];
        bool reserved = stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem[3] is >= '0' and <= '9');
        if (reserved)
            throw new ArgumentException("Device names are unsupported game configuration paths.");
    }

    private static string Inside(string root, string relative)
    {
        Components(relative);
        string converted = relative.Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, converted));
        // The prefix needs a separator on its end. Without it, a root of C:\A would also accept
        // C:\AB\x. The root itself also fails this test.
        string prefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The game configuration escapes its trusted user folder.");
        return full;
    }

    private static bool ExistsDirectory(string path)
    {
        // Only not-found errors mean the path is absent. Other errors, such as access denied, pass
        // on to the caller.
        try { return (File.GetAttributes(path) & FileAttributes.Directory) != 0; }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { return false; }
    }

    private static bool ExistsFile(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.Directory) == 0; }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { return false; }
    }

    private static void RejectRedirectedAncestors(string path)
    {
        const FileAttributes redirectedOrCloud = FileAttributes.ReparsePoint
            | FileAttributes.Offline | RecallOnOpen | Pinned | Unpinned | RecallOnDataAccess;
        // The walk includes the drive root and stops when GetDirectoryName returns null. Every
        // step reads attributes, so a missing step throws.
        for (string? current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & redirectedOrCloud) != 0)
                throw new IOException("Linked, redirected or cloud game configuration folders are unsupported.");
    }
}

/// <summary>Immutable evidence of one GameUserSettings.ini state: its identity
/// and its exact contents.</summary>
internal sealed record GameConfigFileState(string Identity, string Bytes);

/// <summary>
/// File and Binding are nullable, while Version, Resource, User and Location are always present.
/// </summary>
internal sealed record GameConfigSnapshot(int Version, string Resource,
    string User, string Location, GameConfigFileState? File, string? Binding);
