/*
 * Maps recipe ids to game ids and game ids to config file locations, then resolves and checks an
 * existing config file before returning it as a GameConfigCandidate. Resolve(game) hands CS2, Dota
 * 2, Halo Infinite, Apex Legends and Overwatch to their own selection classes, and passes every
 * other game to the two-argument Resolve with a root from CurrentRoot. That overload validates the
 * root, joins the relative path through Inside, rejects paths under OneDrive folders, and then
 * calls RequireExisting, which checks the file and each of its ancestors. The records at the end
 * group config resources into sets for previews and operations.
 */
using System.IO;

namespace Talvidor.App.Actions;

internal static class AdditionalGameConfigSelection
{
    /// <summary>
    /// Attribute bits with no named FileAttributes member; they are only used as part of
    /// Unsupported.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes Pinned = (FileAttributes)0x0008_0000;
    private const FileAttributes Unpinned = (FileAttributes)0x0010_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    /// <summary>
    /// If the config file or any ancestor folder has any of these bits, RequireExisting throws.
    /// </summary>
    private const FileAttributes Unsupported =
        FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen |
        Pinned | Unpinned | RecallOnDataAccess;

    /// <summary>
    /// Only "dota-2-vsync-off" maps to dota-2 by exact match, so "dota-2-other" yields null. Every
    /// other arm matches an ordinal, case-sensitive prefix and the first match wins: "tf2-fps"
    /// becomes "team-fortress-2". Unmatched ids return null.
    /// </summary>
    internal static string? GameId(string recipeId) => recipeId switch
    {
        "dota-2-vsync-off" => "dota-2",
        _ when recipeId.StartsWith("league-of-legends-", StringComparison.Ordinal) => "league-of-legends",
        _ when recipeId.StartsWith("rocket-league-", StringComparison.Ordinal) => "rocket-league",
        _ when recipeId.StartsWith("minecraft-java-", StringComparison.Ordinal) => "minecraft-java",
        _ when recipeId.StartsWith("tf2-", StringComparison.Ordinal) => "team-fortress-2",
        _ when recipeId.StartsWith("roblox-", StringComparison.Ordinal) => "roblox",
        _ when recipeId.StartsWith("smite-", StringComparison.Ordinal) => "smite",
        _ when recipeId.StartsWith("cs2-", StringComparison.Ordinal) => "cs2",
        _ when recipeId.StartsWith("apex-", StringComparison.Ordinal) => "apex-legends",
        _ when recipeId.StartsWith("overwatch-", StringComparison.Ordinal) => "overwatch",
        _ when recipeId.StartsWith("halo-infinite-", StringComparison.Ordinal) => "halo-infinite",
        _ when recipeId.StartsWith("destiny-2-", StringComparison.Ordinal) => "destiny-2",
        _ => null
    };

    /// <summary>
    /// Paths use forward slashes, and Inside converts them to the platform separator. An unknown
    /// game throws InvalidDataException.
    /// </summary>
    internal static string RelativePath(string game) => game switch
    {
        "league-of-legends" => "Config/game.cfg",
        "rocket-league" => "My Games/Rocket League/TAGame/Config/TASystemSettings.ini",
        "minecraft-java" => ".minecraft/options.txt",
        "team-fortress-2" => "tf/cfg/config.cfg",
        "destiny-2" => "Bungie/DestinyPC/prefs/CVARS.xml",
        "roblox" => "Roblox/GlobalBasicSettings_13.xml",
        "smite" => "My Games/Smite/BattleGame/Config/BattleSystemSettings.ini",
        "cs2" => SteamVideoConfigSelection.RelativePath,
        "dota-2" => DotaVideoConfigSelection.RelativePath,
        "apex-legends" => UserFolderConfigSelection.ApexRelativePath,
        "overwatch" => UserFolderConfigSelection.OverwatchRelativePath,
        "halo-infinite" => UserFolderConfigSelection.HaloRelativePath,
        _ => throw new InvalidDataException("This game has no supported existing configuration location.")
    };

    /// <summary>
    /// The five delegated games find their own roots. Any other game goes through CurrentRoot,
    /// which throws for unknown ids.
    /// </summary>
    internal static GameConfigCandidate Resolve(string game) =>
        game switch
        {
            "cs2" => SteamVideoConfigSelection.Resolve(),
            "dota-2" => DotaVideoConfigSelection.Resolve(),
            "halo-infinite" => UserFolderConfigSelection.Resolve(game),
            "apex-legends" or "overwatch" => UserFolderConfigSelection.Resolve(game),
            _ => Resolve(game, CurrentRoot(game))
        };

    /// <summary>
    /// The League root is the drive root of the system folder: with a system folder of
    /// C:\Windows\System32, it gives C:\Riot Games\League of Legends.
    /// </summary>
    private static string CurrentRoot(string game) => game switch
    {
        "rocket-league" or "smite" =>
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "roblox" =>
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "minecraft-java" or "destiny-2" =>
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "team-fortress-2" => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "Team Fortress 2"),
        "league-of-legends" => Path.Combine(
            Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))
                ?? throw new InvalidOperationException("The Windows system drive is unavailable."),
            "Riot Games", "League of Legends"),
        _ => throw new InvalidDataException("This game has no supported existing configuration location.")
    };

    /// <summary>
    /// Uses the same delegation as Resolve(game), but with a root supplied by the caller instead of
    /// one derived here.
    /// </summary>
    internal static GameConfigCandidate Resolve(string game, string trustedRoot)
    {
        if (game == "cs2")
        {
            return SteamVideoConfigSelection.Resolve(trustedRoot);
        }

        if (game == "dota-2")
        {
            return DotaVideoConfigSelection.Resolve(trustedRoot);
        }

        if (game == "halo-infinite")
        {
            return UserFolderConfigSelection.Resolve(game, trustedRoot);
        }

        if (game is "apex-legends" or "overwatch")
        {
            return UserFolderConfigSelection.Resolve(game, trustedRoot);
        }

        // Runs before the root checks, so an unknown game fails with InvalidDataException rather
        // than ArgumentException.
        var relative = RelativePath(game);
        // The root must be non-blank, at most 32,760 characters, fully qualified, not begin with
        // two backslashes, and contain no "." or ".." segment. For example, C:\Games\..\x is
        // rejected.
        if (string.IsNullOrWhiteSpace(trustedRoot) || trustedRoot.Length > 32_760 || !Path.IsPathFullyQualified(trustedRoot) ||
            trustedRoot.StartsWith("\\\\", StringComparison.Ordinal) ||
            trustedRoot.Split('/', '\\').Any(static part => part == "." || part == ".."))
        {
            throw new ArgumentException("Game configurations require a trusted absolute local folder.");
        }

        // Removing a trailing separator lets Inside add exactly one separator when it compares
        // prefixes: C:\Games\ becomes C:\Games.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trustedRoot));
        var path = Inside(root, relative);
        RejectCloudRoot(path);
        // League also needs its launcher and game executables to exist. These are checked with
        // configuration false, so they may be read-only and up to 1 GiB.
        if (game == "league-of-legends")
        {
            RequireExisting(Inside(root, "LeagueClient.exe"), false,
                "The default League of Legends installation is not detected. Custom installation folders are unsupported; existing files were kept.");
            RequireExisting(Inside(root, "Game/League of Legends.exe"), false,
                "The default League of Legends installation is incomplete. Custom installation folders are unsupported; existing files were kept.");
        }

        // The config file itself must be no larger than GameConfigFormat.MaxBytes and must not be
        // read-only.
        RequireExisting(path, true, "No supported existing game configuration was found. Open the game's settings once, close it, then scan again.");
        return new GameConfigCandidate(root, relative, path);
    }

    /// <summary>
    /// Validates the relative path, normalizes the combined path with GetFullPath, and requires the
    /// result to start with root plus a separator, ignoring case. A result that climbs out of the
    /// root throws, and so does a result equal to the root.
    /// </summary>
    private static string Inside(string root, string relative)
    {
        ExactGameConfigSetting.ValidateRelativePath(relative);
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The game configuration escapes its trusted folder.");
        }

        return path;
    }

    private static void RejectCloudRoot(string path)
    {
        // Each variable that is set names a cloud folder. A path below any of them throws
        // IOException, while unset or blank variables are skipped.
        foreach (var variable in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var cloudRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
            if (path.StartsWith(cloudRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Cloud-synchronized game configurations are unsupported. Existing files were kept.");
            }
        }
    }

    /// <summary>
    /// Starts at the file itself and climbs through each parent until GetDirectoryName returns null
    /// at the path root. A missing file or folder throws InvalidOperationException carrying
    /// absentMessage, and an Unsupported attribute on any level throws IOException.
    /// </summary>
    private static void RequireExisting(string path, bool configuration, string absentMessage)
    {
        for (var item = path; item is not null; item = Path.GetDirectoryName(item))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(item); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new InvalidOperationException(absentMessage, error);
            }

            if ((attributes & Unsupported) != 0)
            {
                throw new IOException("Linked, redirected or cloud game configuration locations are unsupported. Existing files were kept.");
            }
        }

        var info = new FileInfo(path);
        // The path must be an existing non-directory of length 1 up to the limit:
        // GameConfigFormat.MaxBytes for configurations, 1,073,741,824 bytes otherwise.
        if ((info.Attributes & FileAttributes.Directory) != 0 || !info.Exists || info.Length <= 0 ||
            info.Length > (configuration ? GameConfigFormat.MaxBytes : 1_073_741_824L))
        {
            throw new InvalidDataException("The existing game file is empty, oversized or not a supported file.");
        }

        // Read-only is rejected only for configuration files, not for the League executables.
        if (configuration && (info.Attributes & FileAttributes.ReadOnly) != 0)
        {
            throw new IOException("Read-only game configurations are unsupported. Existing files were kept.");
        }
    }
}

/// <summary>
/// Pairs a resource name with its file state and metadata. ObserveOnly defaults to false.
/// </summary>
internal sealed record CoupledConfigResource(string Resource, GameConfigFileState File, string Metadata, bool ObserveOnly = false);
/// <summary>
/// Groups resources under one binding string.
/// </summary>
internal sealed record CoupledConfigSet(string Binding, CoupledConfigResource[] Resources);

/// <summary>
/// Holds a recipe's original and applied sets side by side.
/// </summary>
internal sealed record CoupledConfigPreview(string Recipe, CoupledConfigSet Original, CoupledConfigSet Applied);

/// <summary>
/// Adds a version, an id, a phase and the names of completed resources to the original and applied
/// sets. Both restore sets default to null.
/// </summary>
internal sealed record CoupledConfigOperation(
    int Version,
    Guid Id,
    string Recipe,
    CoupledConfigPhase Phase,
    CoupledConfigSet Original,
    CoupledConfigSet Applied,
    string[] CompletedResources,
    CoupledConfigSet? RestoreCurrent = null,
    CoupledConfigSet? RestoreTarget = null);
