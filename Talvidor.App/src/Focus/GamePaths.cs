/*
 * Checks filesystem paths given as strings before they are used to locate or launch games.
 * IsAbsolute is the base gate for the others, and IsDirectory and IsExecutable add existence
 * checks on top of it. IsContained tests that one path lies under another, and
 * TryRelativeExecutable combines all of them to turn a root folder plus a relative string into a
 * full executable path.
 */
namespace Talvidor.App.Focus;

using System.IO;

internal static class GamePaths
{
    /// <summary>
    /// Rejects empty input, embedded NUL, paths that are not fully qualified, and any "." or ".."
    /// segment after unifying separators, so "C:\Games\..\x.exe" fails.
    /// </summary>
    internal static bool IsAbsolute(string? path) =>
        !string.IsNullOrWhiteSpace(path) && !path.Contains('\0') &&
        Path.IsPathFullyQualified(path) &&
        !path.Replace('\\', '/').Split('/').Any(p => p is "." or "..");

    internal static bool IsDirectory(string? path) => IsAbsolute(path) && Directory.Exists(path);

    internal static bool IsExecutable(string? path) => IsAbsolute(path) &&
        string.Equals(Path.GetExtension(path), ".exe",
            StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    internal static bool IsContained(string root, string path)
    {
        if (!IsAbsolute(root) || !IsAbsolute(path)) return false;
        // A result that is rooted (a different drive) or starts with ".." lies outside root; a
        // path equal to root yields "." and counts as contained.
        var relative = Path.GetRelativePath(root, path);
        return !Path.IsPathRooted(relative) && relative != ".." &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    internal static bool TryRelativeExecutable(string root, string? relative, out string path)
    {
        path = "";
        if (!IsDirectory(root)) return false;
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

        var value = (relative ?? "").Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        if (!IsDirectory(root) || string.IsNullOrWhiteSpace(value) ||
            Path.IsPathRooted(value) || value.Contains(':') ||
            value.Split(Path.DirectorySeparatorChar).Any(p => p is "." or ".."))
            return false;

        path = Path.Combine(root, value);
        if (!IsContained(root, path) || !IsExecutable(path)) return false;

        // Walks from the executable up to, but not including, root, refusing a reparse point on
        // the file or any folder between.
        for (var component = path; !string.Equals(component, root,
            StringComparison.OrdinalIgnoreCase); component = Path.GetDirectoryName(component)!)
        {
            if ((File.GetAttributes(component) & FileAttributes.ReparsePoint) != 0)
                return false;
            // Stops if the walk reaches a drive root without matching root, so the loop cannot run
            // past the top.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(component))) return false;
        }
        return true;
    }
}
