/*
 * Exercises the config locators on a temporary folder laid out like a user profile: each title
 * must resolve to exactly one existing file, while linked folders, empty, missing or duplicated
 * files, unknown titles and unbounded relative paths are refused.
 */
using Talvidor.App.Actions;

namespace Talvidor.Tests.Actions;

public sealed class GameConfigLocatorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, deleted recursively
    /// in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talvidor-games-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates parent folders before writing, so fixtures can name deep paths directly; returns the
    /// full path for assertions.
    /// </summary>
    private string Write(string relative, string content = "x")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Theory]
    [InlineData("apex-legends", "Respawn/Apex/local/videoconfig.txt", "")]
    [InlineData("overwatch", "Overwatch/Settings/Settings_v0.ini", "")]
    [InlineData("halo-infinite", "HaloInfinite/Settings/SpecControlSettings.json", "")]
    [InlineData("rocket-league", "My Games/Rocket League/TAGame/Config/TASystemSettings.ini", "")]
    [InlineData("cs2", "730/local/cfg/cs2_video.txt", "userdata/4242")]
    [InlineData("dota-2", "570/local/cfg/video.txt", "userdata/4242")]
    public void EachTitleResolvesItsExistingFile(string game, string relative, string profile)
    {
        // The profile column is empty for titles stored directly under the root and a numeric
        // userdata folder for the two profile-based ones; TrustedRoot is expected to be the root
        // joined with that folder.
        var path = Write(Path.Combine(profile, relative));
        // A non-numeric Steam folder is ignored rather than treated as a second profile.
        Directory.CreateDirectory(Path.Combine(_root, "userdata", "anonymous"));
        var candidate = AdditionalGameConfigSelection.Resolve(game, _root);
        Assert.Equal(path, candidate.FullPath);
        Assert.Equal(relative, candidate.RelativePath);
        Assert.Equal(Path.Combine(_root, profile).TrimEnd('/'), candidate.TrustedRoot);
    }

    [Theory]
    [InlineData("apex-legends", "Respawn", "Respawn/Apex/local/videoconfig.txt")]
    [InlineData("halo-infinite", "HaloInfinite/Settings", "HaloInfinite/Settings/SpecControlSettings.json")]
    [InlineData("rocket-league", "My Games", "My Games/Rocket League/TAGame/Config/TASystemSettings.ini")]
    [InlineData("cs2", "userdata", "userdata/7/730/local/cfg/cs2_video.txt")]
    public void LinkedFoldersAreRefused(string game, string linked, string relative)
    {
        // The real file sits in a second temporary folder and a symbolic link under the root
        // points into it, so the file exists but lies outside the root; Resolve must throw
        // IOException instead of following the link, and finally removes the second folder even if
        // the assertion fails.
        var elsewhere = Directory.CreateTempSubdirectory("talvidor-target-").FullName;
        try
        {
            var real = Path.Combine(elsewhere, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(real)!);
            File.WriteAllText(real, "x");
            var link = Path.Combine(_root, linked);
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            Directory.CreateSymbolicLink(link, Path.Combine(elsewhere, linked));
            Assert.Throws<IOException>(() => AdditionalGameConfigSelection.Resolve(game, _root));
        }
        finally { Directory.Delete(elsewhere, recursive: true); }
    }

    [Fact]
    public void EmptyMissingOrAmbiguousFilesAreRefused()
    {
        // An empty file, a missing file, an unknown title and a relative root fail with different
        // exception types; two numeric profiles holding the same file then make the choice
        // ambiguous.
        Write("Overwatch/Settings/Settings_v0.ini", "");
        Assert.Throws<InvalidDataException>(() => UserFolderConfigSelection.Resolve("overwatch", _root));
        Assert.Throws<InvalidOperationException>(() => UserFolderConfigSelection.Resolve("apex-legends", _root));
        Assert.Throws<InvalidDataException>(() => UserFolderConfigSelection.Resolve("warzone", _root));
        Assert.Throws<ArgumentException>(() => UserFolderConfigSelection.Resolve("overwatch", "relative/root"));

        Write("userdata/1/730/local/cfg/cs2_video.txt");
        Write("userdata/2/730/local/cfg/cs2_video.txt");
        Assert.Contains("Multiple Steam profiles", Assert.Throws<InvalidOperationException>(() => SteamVideoConfigSelection.Resolve(_root)).Message);
    }

    [Fact]
    public void UnrealAccountFoldersResolveOnlyWhenUnique()
    {
        // A single account folder resolves; a second one under another platform folder makes the
        // same call ambiguous.
        Write("VALORANT/Saved/Config/alpha/Windows/GameUserSettings.ini");
        Assert.Equal(Path.Combine("VALORANT", "Saved", "Config", "alpha", "Windows", "GameUserSettings.ini"), GameConfigSelection.Resolve(_root, "valorant"));
        Write("VALORANT/Saved/Config/beta/WindowsClient/GameUserSettings.ini");
        Assert.Throws<InvalidOperationException>(() => GameConfigSelection.Resolve(_root, "valorant"));
        // A selection outside the compiled locations is refused before the disk is touched.
        Assert.Throws<InvalidDataException>(() => GameConfigSelection.ValidateSelection(_root,
            GameConfigSelection.SupportedLocations("pubg"), Write("TslGame/Saved/Config/Other/GameUserSettings.ini")));
    }

    /// <summary>
    /// Parent references, dot segments, a trailing dot, a drive-relative path and a rooted path are
    /// each rejected.
    /// </summary>
    [Theory]
    [InlineData("../escape.ini")]
    [InlineData("Config/./game.cfg")]
    [InlineData("Config/game.cfg.")]
    [InlineData("C:game.cfg")]
    [InlineData("/rooted/game.cfg")]
    public void RelativePathsMustStayBounded(string relative) =>
        Assert.Throws<ArgumentException>(() => ExactGameConfigSetting.ValidateRelativePath(relative));
}
