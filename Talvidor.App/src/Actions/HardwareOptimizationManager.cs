/*
 * Finds one video configuration file under a Steam folder by checking each path step, and defines
 * records that pair optimization definitions with their current and target state. Resolve() builds
 * the default root from the 32-bit Program Files folder and passes it to Resolve(string). That
 * method checks the root, each of its ancestors, the userdata folder, exactly one numeric profile
 * folder and each segment of RelativePath through Check, which calls RejectCloud first. Every
 * failure is thrown as an exception; a missing path step throws the exception built by Missing.
 * Each assessment record derives CanApply from its Supported, IsDesired and HasActiveChange flags.
 */
using System;
using System.IO;
using System.Linq;

namespace Talvidor.App.Actions;

/// <summary>Support state and current/target values for one hardware optimization.</summary>
public sealed record HardwareOptimizationAssessment(
    string Key,
    string Title,
    string Scope,
    bool Supported,
    bool IsDesired,
    bool HasActiveChange,
    string CurrentText,
    string TargetText,
    string Detail)
{
    internal string ExpectedSnapshot { get; init; } = "";

    /// <summary>True only when supported, not yet in the desired state and no change is active.</summary>
    public bool CanApply => Supported && !IsDesired && !HasActiveChange;
}

/// <summary>Default discovery of Steam's CS2 video file.</summary>
internal static class SteamVideoConfigSelection
{
    /// <summary>
    /// Split on '/' during resolution so each segment is checked on its own; the first three
    /// segments must be directories and the last must be the file.
    /// </summary>
    internal const string RelativePath = "730/local/cfg/cs2_video.txt";
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes Pinned = (FileAttributes)0x80000;
    private const FileAttributes Unpinned = (FileAttributes)0x100000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
    /// <summary>
    /// If a checked path has any of these attributes, Check throws instead of returning.
    /// </summary>
    private const FileAttributes Unsupported =
        FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen |
        Pinned | Unpinned | RecallOnDataAccess;

    internal static GameConfigCandidate Resolve()
    {
        return Resolve(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFilesX86), "Steam"));
    }

    internal static GameConfigCandidate Resolve(string steamRoot)
    {
        // Only absolute local roots without relative segments are accepted; profile, path depth and type are checked below.
        if (string.IsNullOrWhiteSpace(steamRoot) ||
            steamRoot.Length > 32_760 ||
            !Path.IsPathFullyQualified(steamRoot) ||
            steamRoot.StartsWith(@"\\", StringComparison.Ordinal) ||
            steamRoot.Split('/', '\\').Any(part => part == "." || part == ".."))
            throw new ArgumentException("CS2 preferences require a trusted absolute local Steam folder.");
        // Removing the trailing separator keeps the prefix match in RejectCloud and the ancestor
        // walk consistent; for example, "C:\Steam\" becomes "C:\Steam".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(steamRoot));
        RejectCloud(root);
        // Walks up to the drive root, where GetDirectoryName returns null, so every ancestor must
        // be an existing directory without unsupported attributes.
        for (string? ancestor = root; ancestor != null; ancestor = Path.GetDirectoryName(ancestor))
            if (!Check(ancestor, directory: true)) throw Missing();
        string userdata = Path.Combine(root, "userdata");
        if (!Check(userdata, directory: true)) throw Missing();

        const int inventoryLimit = 64;
        // Taking one entry past the limit detects an oversized inventory without enumerating it
        // all; 65 folders throws, 64 passes.
        string[] profiles = Directory.EnumerateDirectories(userdata, "*")
            .Take(inventoryLimit + 1).ToArray();
        if (profiles.Length > inventoryLimit)
            throw new InvalidDataException("Steam's profile inventory exceeds the supported scan limit. Files were kept.");
        // Non-canonical folder names are ignored here but still count toward the limit above.
        var canonical = profiles.Where(path => CanonicalProfile(Path.GetFileName(path))).ToArray();
        if (canonical.Length != 1)
            throw new InvalidOperationException(canonical.Length == 0
                ? "No unique supported Steam profile was found. Existing files were kept."
                : "Multiple Steam profiles were found. TALVIDOR cannot select the active account safely; existing files were kept.");
        string candidate = canonical[0];
        RejectCloud(candidate);
        if (!Check(candidate, directory: true)) throw Missing();

        string current = candidate;
        string[] parts = RelativePath.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            current = Path.Combine(current, parts[i]);
            // With the default path, i = 0 to 2 must be directories and i = 3 must be a regular
            // file that is not read-only.
            if (!Check(current, directory: i < parts.Length - 1)) throw Missing();
        }

        var info = new FileInfo(current);
        long length = info.Length;
        // The upper bound is 2 * 1024 * 1024 = 2,097,152 bytes; a length of 0 is also rejected.
        if (length <= 0 || length > 2 * 1024 * 1024)
            throw new InvalidDataException("The existing CS2 video configuration is empty or oversized. Files were kept.");
        return new GameConfigCandidate(candidate, RelativePath, current, Path.GetFileName(candidate));
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects
    /// leading zeros: "0123" parses to 123, but "123" does not equal "0123". Zero is excluded
    /// separately.
    /// </summary>
    private static bool CanonicalProfile(string name) =>
        uint.TryParse(name, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out uint value) &&
        value != 0 && value.ToString(System.Globalization.CultureInfo.InvariantCulture) == name;

    private static bool Check(string path, bool directory)
    {
        RejectCloud(path);
        FileAttributes attrs;
        // A missing path returns false so the caller can throw Missing; other failures, such as
        // access errors, propagate unchanged.
        try { attrs = File.GetAttributes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        if ((attrs & Unsupported) != 0)
            throw new IOException("Linked, redirected or cloud Steam configuration paths are unsupported. Files were kept.");
        // A directory found where a file is expected, or a file where a directory is expected,
        // throws rather than counting as missing.
        if (((attrs & FileAttributes.Directory) != 0) != directory)
            throw new InvalidDataException("The expected Steam configuration location has an unsupported file type.");
        // Read-only files are kept as they are.
        if (!directory && (attrs & FileAttributes.ReadOnly) != 0)
            throw new IOException("Read-only CS2 video configurations are unsupported. Files were kept.");
        return true;
    }

    private static void RejectCloud(string path)
    {
        string[] bases = { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" };
        foreach (string name in bases)
        {
            string? root = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(root)) continue;
            // The comparison ignores case and requires a separator after the cloud root, so
            // "C:\CloudX" does not match a root of "C:\Cloud", while the root itself does match.
            string cloud = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (path.Equals(cloud, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(cloud + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Cloud-synchronized Steam configuration folders are unsupported. Files were kept.");
        }
    }

    private static InvalidOperationException Missing()
        => new("No supported existing CS2 video configuration was found in the default Steam folder. Files were kept.");
}

/// <summary>UI definition for one system optimization.</summary>
public sealed record SystemOptimizationDefinition(
    string Id,
    string Title,
    string Description,
    string Risk,
    string DesiredText,
    string RestartNote,
    string Category);

/// <summary>Current state and support for a system optimization.</summary>
public sealed record SystemOptimizationAssessment(
    SystemOptimizationDefinition Definition,
    bool Supported,
    string CurrentText,
    bool IsDesired,
    bool HasActiveChange,
    string Detail)
{
    internal string ExpectedSnapshot { get; init; } = "";

    /// <summary>True only when supported, not yet in the desired state and no change is active.</summary>
    public bool CanApply => Supported && !IsDesired && !HasActiveChange;
}
