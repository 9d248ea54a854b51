/*
 * Checks the path rules GamePaths applies to game executables. These are absolute paths without
 * dot segments, containment under a root folder, and resolving a relative executable name inside a
 * root. The last test builds a real folder tree with a symbolic link, so the checks run against
 * the file system and not only against strings.
 */
using Talvidor.App.Focus;

namespace Talvidor.Tests.Games;

public sealed class GamePathsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose deletes it with all of its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-paths-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Dot segments are refused even in a rooted path, and an empty or null path gives false.
    /// </summary>
    [Theory]
    [InlineData("/games/a.exe", true)]
    [InlineData("games/a.exe", false)]
    [InlineData("/games/../etc/a.exe", false)]
    [InlineData("/games/./a.exe", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void IsAbsoluteRefusesRelativeAndDotSegments(string? path, bool expected) =>
        Assert.Equal(expected, GamePaths.IsAbsolute(path));

    /// <summary>
    /// "..foo" is an ordinary folder name, not a parent reference, so it stays inside the root;
    /// "rootx" only shares the root's text prefix and is a sibling folder.
    /// </summary>
    [Theory]
    [InlineData("/games/root", "/games/root/bin/a.exe", true)]
    [InlineData("/games/root", "/games/root/..foo/a.exe", true)]
    [InlineData("/games/root", "/games/rootx/a.exe", false)]
    [InlineData("/games/root", "/games/other/a.exe", false)]
    [InlineData("/games/root", "/games/root/../other/a.exe", false)]
    public void IsContainedOnlyAcceptsPathsUnderTheRoot(string root, string path, bool expected) =>
        Assert.Equal(expected, GamePaths.IsContained(root, path));

    /// <summary>
    /// Backslashes are accepted as separators. A parent escape, an absolute path, a colon, a path
    /// through the link and a missing file are all refused.
    /// </summary>
    [Theory]
    [InlineData("bin/game.exe", true)]
    [InlineData("bin\\game.exe", true)]
    [InlineData("../outside.exe", false)]
    [InlineData("/abs/game.exe", false)]
    [InlineData("bin:stream.exe", false)]
    [InlineData("link/game.exe", false)]
    [InlineData("bin/missing.exe", false)]
    public void TryRelativeExecutableRefusesEscapesAndLinks(string relative, bool expected)
    {
        string root = Path.Combine(_folder, "root");
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "bin", "game.exe"), "");
        File.WriteAllText(Path.Combine(_folder, "outside.exe"), "");
        string elsewhere = Path.Combine(_folder, "elsewhere");
        Directory.CreateDirectory(elsewhere);
        File.WriteAllText(Path.Combine(elsewhere, "game.exe"), "");
        // The link points outside the root at a folder holding a real game.exe, so "link/game.exe"
        // exists yet must be refused because it leaves the root through the link.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), elsewhere);

        Assert.Equal(expected, GamePaths.TryRelativeExecutable(root, relative, out string path));
        if (expected) Assert.Equal(Path.Combine(root, "bin", "game.exe"), path);
    }
}
