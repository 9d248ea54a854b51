/*
 * Finds installed Steam and Epic Games titles by reading their launcher files, merges them with
 * games the user added by hand, and saves edits and launch preferences as JSON. GameLibrary.Read
 * drives a refresh. It loads saved local games and profiles from the store, gets the Steam root
 * from the current user's registry, scans both launchers through GameDiscovery, then removes
 * duplicates, attaches profiles and sorts the list. Recoverable failures at every stage become
 * warning messages instead of exceptions, and they are gathered into LastWarnings. Edits go
 * through GameLibraryStore, which re-reads the saved file strictly under a process-wide lock,
 * applies the change and replaces the file through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Talvidor.App.Focus;

/// <summary>
/// Finds installed PC games without executing or modifying launcher files.
/// </summary>
internal static class GameDiscovery
{
    /// <summary>
    /// Starts from the existing roots and follows each root's libraryfolders.vdf to find more
    /// libraries, up to 32 in total. It then parses every appmanifest file in each library. A game
    /// is kept only if its state flags, folder name, manifest file name and display name all pass
    /// the checks and the built game reports itself available.
    /// </summary>
    internal static List<LocalGame> ReadSteam(IEnumerable<string> roots, ICollection<string>? warnings = null)
    {
        List<LocalGame> games = [];
        // Case-insensitive, so a library listed twice with different casing is scanned once.
        HashSet<string> libraries = new(roots.Where(GamePaths.IsDirectory), StringComparer.OrdinalIgnoreCase);
        // Iterates a snapshot because the body adds to libraries. Only the original roots' VDF
        // files are read, not those of libraries found here.
        foreach (string root in libraries.ToArray())
        {
            TryRead(() =>
            {
                string libraryFile = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (File.Exists(libraryFile))
                {
                    string libraryText = ReadBounded(libraryFile);
                    // Captures the value of every "path" key; the value cannot contain a quote.
                    foreach (Match entry in Regex.Matches(libraryText, "\"path\"\\s+\"([^\"]+)\""))
                    {
                        // VDF doubles backslashes, so a stored "C:\\Games" becomes C:\Games.
                        string path = entry.Groups[1].Value.Replace(@"\\", @"\");
                        if (GamePaths.IsDirectory(path) && libraries.Count < 32) libraries.Add(path);
                    }
                }
            }, warnings, "A Steam library could not be read.");
        }

        foreach (string root in libraries.Take(32))
        {
            foreach (string manifest in Files(Path.Combine(root, "steamapps"), "appmanifest_*.acf", warnings))
            {
                TryRead(() =>
                {
                    string text = ReadBounded(manifest);
                    string id = Value(text, "appid");
                    string name = Value(text, "name");
                    string folder = Value(text, "installdir");
                    // Bit value 4 must be set: a StateFlags of 4 or 6 passes, while 2 or a
                    // non-number skips the manifest silently. The folder must be a single name
                    // without separators, a drive colon or a dot segment, so the combined path
                    // stays directly under steamapps\common.
                    if (!uint.TryParse(Value(text, "StateFlags"), out uint state) || (state & 4) == 0 ||
                        string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(['/', '\\', ':']) >= 0 || folder is "." or "..") return;
                    string install = Path.Combine(root, "steamapps", "common", folder);
                    LocalGame game = new(name, "Steam", id, install);
                    // The manifest's file name must agree with its own appid, so appid 440 is
                    // accepted only from appmanifest_440.acf. Redistributable entries are left out
                    // by name.
                    if (game.IsSteam && Path.GetFileName(manifest).Equals("appmanifest_" + id + ".acf", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(name) && !name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase) && game.Available) games.Add(game);
                }, warnings, "A Steam game manifest could not be read.");
            }
        }
        // When the same game appears in two libraries, the first one found is kept.
        return games.DistinctBy(g => g.Identity, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Parses each *.item file as JSON and keeps games whose install location and launch executable
    /// form a valid relative executable, which is stored in ExecutablePath.
    /// </summary>
    internal static List<LocalGame> ReadEpic(string manifestDirectory, ICollection<string>? warnings = null)
    {
        List<LocalGame> games = [];
        foreach (string manifest in Files(manifestDirectory, "*.item", warnings))
            TryRead(() =>
            {
                using JsonDocument document = JsonDocument.Parse(ReadBounded(manifest));
                JsonElement root = document.RootElement;
                // Non-object roots and manifests marked incomplete are skipped without a warning;
                // && binds tighter, so the incomplete check applies only to objects.
                if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("bIsIncompleteInstall", out JsonElement incomplete) &&
                    incomplete.ValueKind == JsonValueKind.True) return;
                string location = Property(root, "InstallLocation"), executable = Property(root, "LaunchExecutable");
                if (!GamePaths.TryRelativeExecutable(location, executable, out string relative)) return;
                // Missing catalog fields become empty strings, so an identifier can look like
                // "ns::App".
                string name = Property(root, "DisplayName"), id = Property(root, "CatalogNamespace") + ":" + Property(root, "CatalogItemId") + ":" + Property(root, "AppName");
                LocalGame game = new(name, "Epic Games", id, location) { ExecutablePath = relative };
                if (!string.IsNullOrWhiteSpace(name) && game.IsEpic && game.Available) games.Add(game);
            }, warnings, "An Epic Games manifest could not be read.");
        return games.DistinctBy(g => g.Identity, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Missing, null or non-string properties all read as an empty string.
    /// </summary>
    private static string Property(JsonElement data, string name) =>
        data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Returns the first quoted value of a quoted key, or an empty string when there is no match,
    /// because a failed match's group value is empty. Keys are case-sensitive and inserted into the
    /// pattern unescaped.
    /// </summary>
    private static string Value(string source, string name) =>
        Regex.Match(source, "\"" + name + "\"\\s+\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Files over 2 MiB (2,097,152 bytes) are rejected before any text is read; TryRead turns the
    /// exception into a warning.
    /// </summary>
    private static string ReadBounded(string path)
    {
        if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new InvalidDataException("Game manifest is too large.");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// A missing directory gives an empty list with no warning. At most 1,000 matches are returned,
    /// and an enumeration failure adds one generic warning.
    /// </summary>
    private static string[] Files(string directory, string pattern, ICollection<string>? warnings)
    {
        try { return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern).Take(1_000).ToArray() : []; }
        catch (Exception ex) when (Recoverable(ex))
        {
            warnings?.Add("A game library folder could not be read.");
            return [];
        }
    }

    /// <summary>
    /// Isolates a single file so that one bad manifest adds its warning and the scan moves on;
    /// exceptions that are not recoverable still propagate.
    /// </summary>
    private static void TryRead(Action read, ICollection<string>? warnings, string warning)
    {
        try { read(); }
        catch (Exception ex) when (Recoverable(ex)) { warnings?.Add(warning); }
    }

    /// <summary>
    /// Shared by the discovery, library and store code, so every layer agrees on which failures are
    /// downgraded to warnings.
    /// </summary>
    internal static bool Recoverable(Exception ex) =>
        ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException;
}

/// <summary>
/// Combines installed launchers and manually selected games using a deterministic order.
/// </summary>
internal static class GameLibrary
{
    /// <summary>
    /// Replaced as a whole by each Read call; empty until the first read.
    /// </summary>
    internal static IReadOnlyList<string> LastWarnings { get; private set; } = [];

    /// <summary>
    /// One store serves the whole process and lives in the application data directory.
    /// </summary>
    private static readonly GameLibraryStore Store = new(Talvidor.App.Settings.AppPaths.DataDirectory);

    internal static List<LocalGame> Read()
    {
        // The shared store adds to ReadWarnings on every non-strict read, so it is emptied first
        // to report only this refresh.
        Store.ReadWarnings.Clear();
        List<string> warnings = [];
        List<LocalGame> games = [];
        Dictionary<string, GameLaunchProfile> profiles = new(StringComparer.OrdinalIgnoreCase);
        // A failure leaves local games out for this refresh only; nothing is rewritten here.
        try { games.AddRange(Store.ReadLocal()); }
        catch (Exception ex) when (GameDiscovery.Recoverable(ex)) { warnings.Add("Saved games could not be read. The saved file has been kept."); }
        try { profiles = Store.ReadProfiles(); }
        catch (Exception ex) when (GameDiscovery.Recoverable(ex)) { warnings.Add("Saved launch preferences could not be read. The saved file has been kept."); }
        List<string> roots = [];
        // Outside Windows, roots stays empty and ReadSteam finds nothing.
        if (OperatingSystem.IsWindows())
            try
            {
                using RegistryKey? steamKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                // A missing or non-string SteamPath leaves roots empty.
                if (steamKey?.GetValue("SteamPath") is string path) roots.Add(path);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                warnings.Add("The Steam installation location could not be read.");
            }
        games.AddRange(GameDiscovery.ReadSteam(roots, warnings));
        games.AddRange(GameDiscovery.ReadEpic(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests"), warnings));
        // Store warnings go last. Distinct collapses repeats, so several skipped entries produce
        // one message.
        warnings.AddRange(Store.ReadWarnings);
        LastWarnings = warnings.Distinct().ToArray();
        // DistinctBy keeps the first occurrence, and local games were added first, so they win
        // over launcher duplicates. Local games keep their embedded profile, while launcher games
        // take theirs from the profiles file by identity. Favorites come first, then names
        // compared case-insensitively.
        return games.DistinctBy(g => g.Identity, StringComparer.OrdinalIgnoreCase).Select(g =>
            g.IsLocal || !profiles.TryGetValue(g.Identity, out GameLaunchProfile? profile) || profile is null ? g : g with { Profile = profile }).OrderByDescending(g => g.Profile.IsFavorite).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static void Add(string path) => Store.Add(path);
    /// <summary>
    /// Only the path changes; a null working directory is passed as "", which Update stores as
    /// none.
    /// </summary>
    internal static void Replace(LocalGame previous, string path) =>
        Store.Update(previous, previous.Name, path, previous.Arguments, previous.WorkingDirectory ?? "");
    internal static void UpdateLocal(LocalGame previous, string name, string path, string arguments, string workingDirectory) =>
        Store.Update(previous, name, path, arguments, workingDirectory);
    internal static void Remove(LocalGame game) => Store.Remove(game);
    internal static void SaveProfile(LocalGame game, GameLaunchProfile profile) => Store.SaveProfile(game, profile);
}

/// <summary>
/// Persists hand-added games as a JSON array in games.json, and launcher-game profiles as a JSON
/// object keyed by identity in game-profiles.json.
/// </summary>
internal sealed class GameLibraryStore
{
    /// <summary>
    /// Static, so every store instance in the process serializes its read-modify-write cycles; it
    /// does not coordinate separate processes.
    /// </summary>
    private static readonly object WriteLock = new();
    private readonly string directory;
    public GameLibraryStore(string directory) { this.directory = directory; ReadWarnings = []; }
    private string GamesPath => Path.Combine(directory, "games.json");
    private string ProfilesPath => Path.Combine(directory, "game-profiles.json");
    internal List<string> ReadWarnings { get; }

    /// <summary>
    /// A missing file gives an empty list, and a non-array root always throws. Strict mode throws
    /// on the first bad entry, so the writers, which all read strictly, refuse to rewrite a file
    /// rather than drop entries they could not parse.
    /// </summary>
    internal List<LocalGame> ReadLocal(bool strict = false)
    {
        if (!File.Exists(GamesPath)) return [];
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(GamesPath));
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Saved games must be a list. The file has been kept.");

        List<LocalGame> games = [];
        foreach (JsonElement entry in document.RootElement.EnumerateArray())
        {
            try
            {
                string name = String(entry, "Name"), target = String(entry, "Target");
                // For example, target C:\Games\x.EXE passes, while a relative path or a .lnk
                // target is rejected.
                if (String(entry, "Platform") != "Local" || string.IsNullOrWhiteSpace(name) || !GamePaths.IsAbsolute(target) ||
                    !Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A saved game entry is invalid.");
                // A missing Profile gives defaults, and ReadProfile also maps a JSON null to
                // defaults.
                GameLaunchProfile profile = entry.TryGetProperty("Profile", out JsonElement profileValue) ? ReadProfile(profileValue) : new();
                string install = String(entry, "InstallDirectory");
                // A blank install directory is stored as null.
                games.Add(new(name, "Local", target, string.IsNullOrWhiteSpace(install) ? null : install) { Profile = profile });
            }
            catch (Exception ex) when (GameDiscovery.Recoverable(ex))
            {
                if (strict) throw new InvalidDataException("A saved game entry is invalid. The saved file has been kept.", ex);
                ReadWarnings.Add("An invalid saved game entry was skipped. The saved file has been kept.");
            }
        }
        return games;
    }

    /// <summary>
    /// Keys are matched case-insensitively, so a later key differing only in case overwrites an
    /// earlier one.
    /// </summary>
    internal Dictionary<string, GameLaunchProfile> ReadProfiles(bool strict = false)
    {
        Dictionary<string, GameLaunchProfile> profiles = new(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(ProfilesPath)) return profiles;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(ProfilesPath));
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Saved profiles must be an object. The file has been kept.");
        foreach (JsonProperty entry in document.RootElement.EnumerateObject())
        {
            try
            {
                GameLaunchProfile profile = ReadProfile(entry.Value);
                // Launcher games may keep only IsFavorite. Strict reads refuse stored arguments or
                // a working directory, while normal reads clear them and warn.
                if (profile.Arguments.Length > 0 || profile.WorkingDirectory is not null)
                {
                    if (strict)
                        throw new InvalidDataException("Launcher profiles cannot override executable arguments or working directory.");
                    ReadWarnings.Add("Unsupported launcher arguments were ignored. The saved profile has been kept.");
                    profile = profile with { Arguments = "", WorkingDirectory = null };
                }
                profiles[entry.Name] = profile;
            }
            catch (Exception ex) when (GameDiscovery.Recoverable(ex))
            {
                if (strict) throw new InvalidDataException("A saved game profile is invalid. The saved file has been kept.", ex);
                ReadWarnings.Add("An invalid game profile was skipped. The saved file has been kept.");
            }
        }
        return profiles;
    }
    /// <summary>
    /// Non-object entries yield empty strings, so they fail the Local and name checks in ReadLocal.
    /// </summary>
    private static string String(JsonElement entry, string key) =>
        entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    private static GameLaunchProfile ReadProfile(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return new();
        GameLaunchProfile profile = JsonSerializer.Deserialize<GameLaunchProfile>(value) ?? new();
        // An explicit JSON null for Arguments is caught here. Arguments must be at most 4096
        // characters with no NUL or line breaks, and any working directory must be absolute.
        if (profile.Arguments is null || profile.Arguments.Length > 4096 ||
            profile.Arguments.Any(c => c is '\0' or '\n' or '\r') ||
            (profile.WorkingDirectory is not null && !GamePaths.IsAbsolute(profile.WorkingDirectory)))
            throw new InvalidDataException("A saved launch preference is invalid.");
        return profile;
    }

    /// <summary>
    /// Validates before taking the lock. The display name comes from the file name, so
    /// C:\Games\Foo.exe becomes "Foo". Adding a path that is already present changes nothing.
    /// </summary>
    internal void Add(string path)
    {
        ValidateLocal(path);
        LocalGame game = new(Path.GetFileNameWithoutExtension(path), "Local", Path.GetFullPath(path));
        lock (WriteLock)
        {
            List<LocalGame> existing = ReadLocal(true);
            if (existing.Any(g => Same(g, game))) return;
            existing.Add(game);
            Write(GamesPath, existing);
        }
    }

    internal void Update(LocalGame previous, string name, string path, string arguments, string workingDirectory)
    {
        if (!previous.IsLocal) throw new InvalidDataException("Only manually added games can be edited here.");
        ValidateLocal(path);
        // Checked before trimming, so surrounding spaces count toward the 200-character limit.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name.Any(char.IsControl))
            throw new InvalidDataException("Enter a game name of at most 200 characters.");
        // Keeps IsFavorite from the previous profile; a blank working directory becomes null.
        GameLaunchProfile profile = previous.Profile with { Arguments = arguments, WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? null : workingDirectory };
        LocalGame next = new(name.Trim(), "Local", Path.GetFullPath(path)) { Profile = profile };
        LocalGame.ValidateProfile(next, profile);
        lock (WriteLock)
        {
            List<LocalGame> existing = ReadLocal(true);
            // Re-reads under the lock, so an entry removed in the meantime is reported instead of
            // recreated.
            if (!existing.Any(g => Same(g, previous)))
                throw new InvalidDataException("This game is no longer in your library. Refresh the library and try again.");
            // Keeping the same path is allowed, but moving onto another entry's path is rejected.
            if (!Same(previous, next) && existing.Any(g => Same(g, next)))
                throw new InvalidDataException("That executable is already in your library.");
            existing.RemoveAll(g => Same(g, previous));
            // The edited entry moves to the end of the file; display order comes from Read's sort.
            existing.Add(next);
            Write(GamesPath, existing);
        }
    }

    /// <summary>
    /// Launcher games are refused. The file is rewritten even when nothing matched.
    /// </summary>
    internal void Remove(LocalGame game)
    {
        if (!game.IsLocal) throw new InvalidDataException("Remove launcher games using their launcher.");
        lock (WriteLock)
        {
            List<LocalGame> existing = ReadLocal(true);
            existing.RemoveAll(g => Same(g, game));
            Write(GamesPath, existing);
        }
    }
    /// <summary>
    /// Local games store the profile inside their games.json entry; Steam and Epic games store it
    /// in the profiles file under their identity.
    /// </summary>
    internal void SaveProfile(LocalGame game, GameLaunchProfile profile)
    {
        LocalGame.ValidateProfile(game, profile);
        lock (WriteLock)
        {
            if (game.IsLocal)
            {
                List<LocalGame> games = ReadLocal(true);
                int index = games.FindIndex(g => Same(g, game));
                if (index < 0) throw new InvalidDataException("This game is no longer in your library.");
                games[index] = games[index] with { Profile = profile };
                Write(GamesPath, games);
                return;
            }
            if (!game.IsSteam && !game.IsEpic) throw new InvalidDataException("Unsupported game launcher.");
            Dictionary<string, GameLaunchProfile> profiles = ReadProfiles(true);
            profiles[game.Identity] = profile;
            Write(ProfilesPath, profiles);
        }
    }

    /// <summary>
    /// Case-insensitive identity comparison, matching the duplicate removal in Read.
    /// </summary>
    private static bool Same(LocalGame left, LocalGame right) => string.Equals(left.Identity, right.Identity, StringComparison.OrdinalIgnoreCase);
    private static void ValidateLocal(string path)
    {
        if (!GamePaths.IsExecutable(path)) throw new InvalidDataException("Choose an existing absolute Windows game executable (.exe).");
    }
    /// <summary>
    /// Writes the full JSON to a uniquely named temporary file and moves it over the target with
    /// overwrite, so the target holds either the old or the new content. The finally block deletes
    /// the temporary file if the move did not happen.
    /// </summary>
    private void Write<T>(string path, T value)
    {
        // Creates the data directory on the first write.
        Directory.CreateDirectory(directory);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>
/// Local, optional choices for how one safe game is prepared and launched.
/// </summary>
internal sealed record GameLaunchProfile(string Arguments = "", string? WorkingDirectory = null, bool IsFavorite = false);
