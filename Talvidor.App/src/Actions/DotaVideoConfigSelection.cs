using System.Globalization;
using System.IO;
using System.Linq;
using FileAttributes = System.IO.FileAttributes;
namespace Talvidor.App.Actions;
internal static class DotaVideoConfigSelection
{
    internal const string RelativePath = "570/local/cfg/video.txt";
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000, Pinned = (FileAttributes)0x0008_0000, Unpinned = (FileAttributes)0x0010_0000, RecallOnDataAccess = (FileAttributes)0x0040_0000;
    // This mask represents NTFS reparse-backed storage and offline or pinned cloud placeholders. Detection fails closed; it does not claim control over another process's access to existing data.
    private const FileAttributes Unsupported = FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen | Pinned | Unpinned | RecallOnDataAccess;

    internal static GameConfigCandidate Resolve()
        => Resolve(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));

    internal static GameConfigCandidate Resolve(string steamRoot)
    {
        // UNC paths, relative paths and "." or ".." segments are refused before GetFullPath could
        // resolve them somewhere else.
        if (string.IsNullOrWhiteSpace(steamRoot) || steamRoot.Length > 32_760 || !Path.IsPathFullyQualified(steamRoot) || steamRoot.StartsWith(@"\\", StringComparison.Ordinal) || steamRoot.Split('/', '\\').Any(part => part is "." or ".."))
            throw new ArgumentException("Dota 2 preferences require a trusted absolute local Steam folder.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(steamRoot));
        RejectCloud(full);
        // Every ancestor of the Steam root is checked, so a link or cloud placeholder higher up
        // the path is refused as well.
        for (string? part = full; part != null; part = Path.GetDirectoryName(part)) if (!Check(part, true)) throw Missing();
        var userdata = Path.Combine(full, "userdata");
        // The userdata folder must itself exist as a plain local folder before its profiles are listed.
        if (!Check(userdata, true)) throw Missing();
        // Taking 65 is enough to tell whether there are more than 64 profiles without listing all
        // of them.
        var profiles = Directory.EnumerateDirectories(userdata, "*", SearchOption.TopDirectoryOnly).Take(65).ToArray();
        if (profiles.Length > 64) throw new InvalidDataException("Steam's profile inventory exceeds the supported scan limit. Files were kept.");
        var supported = profiles.Where(path => CanonicalProfile(Path.GetFileName(path))).ToArray();
        // Two folders means the real account cannot be proven without Steam cloud metadata; do not guess which one is active.
        if (supported.Length != 1) throw new InvalidOperationException(supported.Length == 0 ? "No unique supported Steam profile was found. Existing files were kept." : "Multiple Steam profiles were found. TALVIDOR cannot select the active account safely; existing files were kept.");
        var profile = supported[0];
        RejectCloud(profile);
        if (!Check(profile, true)) throw Missing();
        var path = profile;
        var parts = RelativePath.Split('/');
        for (var i = 0; i < parts.Length; i++)
        {
            path = Path.Combine(path, parts[i]);
            // Each step is checked as it is built; only the last segment, video.txt, must be a
            // file.
            if (!Check(path, i < parts.Length - 1)) throw Missing();
        }
        var info = new FileInfo(path);
        // Zero is empty, and the ceiling bounds the size of the settings file.
        if (info.Length is <= 0 or > GameConfigFormat.MaxBytes) throw new InvalidDataException("The existing Dota 2 video configuration is empty or oversized. Files were kept.");
        return new(profile, RelativePath, path, Path.GetFileName(profile));
    }

    private static bool Check(string path, bool directory)
    {
        RejectCloud(path); FileAttributes attributes;
        // AccessDenied remains a fault even though NotFound is an expected fork at this discovery boundary.
        try { attributes = File.GetAttributes(path); } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        if ((attributes & Unsupported) != 0) throw new IOException("Linked, redirected or cloud Steam configuration paths are unsupported. Files were kept.");
        // Whether it is a directory must match what the caller expects; a file where a folder
        // belongs, or the reverse, throws instead of returning false.
        if ((attributes & FileAttributes.Directory) != 0 != directory) throw new InvalidDataException("The expected Steam configuration location has an unsupported file type.");
        if (!directory && (attributes & FileAttributes.ReadOnly) != 0) throw new IOException("Read-only Dota 2 video configurations are unsupported. Files were kept.");
        return true;
    }
    // Hydrated or locally copied cloud folders still desynchronize desktop game configuration, even when they live under a normal Steam tree.
    private static void RejectCloud(string path) { foreach (var name in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }) { var root = Environment.GetEnvironmentVariable(name); if (string.IsNullOrWhiteSpace(root)) continue; var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); if (path.Equals(full, StringComparison.OrdinalIgnoreCase) || path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Cloud-synchronized Steam configuration folders are unsupported. Files were kept."); } }
    // The physical Steam account number never contains leading zeroes or signs; this avoids aliasing one account under culture-dependent spellings.
    private static bool CanonicalProfile(string name) => uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id != 0 && id.ToString(CultureInfo.InvariantCulture) == name;
    private static InvalidOperationException Missing() => new("No supported existing Dota 2 video configuration was found in the default Steam folder. Files were kept.");
}
