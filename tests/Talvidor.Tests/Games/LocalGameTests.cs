/*
 * Checks how LocalGame turns a platform and a target into something to start. Steam and Epic Games
 * targets become launcher URIs, and a local target is the executable itself. The tests also cover
 * validation of the optional launch profile. A malformed launcher ID must leave the game
 * unavailable, and CreateStartInfo must then throw rather than start anything.
 */
using Talvidor.App.Focus;

namespace Talvidor.Tests.Games;

public sealed class LocalGameTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-launch-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The colons in the Epic ID are percent-encoded as %3A inside the URI path, and the fixed
    /// launch query follows it.
    /// </summary>
    [Theory]
    [InlineData("Steam", "570", "steam://rungameid/570")]
    [InlineData("Epic Games", "ns:item:Fortnite", "com.epicgames.launcher://apps/ns%3Aitem%3AFortnite?action=launch&silent=true")]
    [InlineData("Local", "/games/x.exe", "/games/x.exe")]
    public void LaunchTargetFollowsThePlatform(string platform, string target, string expected) =>
        Assert.Equal(expected, new LocalGame("Game", platform, target).LaunchTarget);

    /// <summary>
    /// A Steam ID must be plain positive digits, so zero, a trailing letter and a leading sign are
    /// refused. An Epic ID needs exactly three non-empty colon-separated parts without spaces.
    /// </summary>
    [Theory]
    [InlineData("Steam", "0")]
    [InlineData("Steam", "12a")]
    [InlineData("Steam", "+12")]
    [InlineData("Epic Games", "ns:item")]
    [InlineData("Epic Games", "ns:item:app:extra")]
    [InlineData("Epic Games", "ns:it em:app")]
    [InlineData("Epic Games", "ns::app")]
    public void MalformedLauncherIdsAreNotLaunchable(string platform, string target)
    {
        var game = new LocalGame("Game", platform, target, _folder);
        Assert.False(game.IsSteam || game.IsEpic);
        Assert.False(game.Available);
        Assert.Throws<InvalidOperationException>(() => game.CreateStartInfo());
    }

    [Fact]
    public void StartInfoRunsLocalExecutablesDirectlyAndLaunchersThroughTheShell()
    {
        string exe = Path.Combine(_folder, "game.exe");
        File.WriteAllText(exe, "");
        // No working folder is given here, yet the start info uses the executable's own folder.
        // The profile arguments pass through unchanged, and the file runs without the shell.
        var local = new LocalGame("Game", "Local", exe) { Profile = new GameLaunchProfile("-windowed") }.CreateStartInfo();
        Assert.Equal((exe, false, "-windowed", _folder), (local.FileName, local.UseShellExecute, local.Arguments, local.WorkingDirectory));

        var steam = new LocalGame("Dota", "Steam", "570", _folder).CreateStartInfo();
        Assert.Equal(("steam://rungameid/570", true, "", ""), (steam.FileName, steam.UseShellExecute, steam.Arguments, steam.WorkingDirectory));

        // Deleting the file shows that the existence check happens when CreateStartInfo runs, not
        // only when the game is constructed.
        File.Delete(exe);
        Assert.Throws<InvalidOperationException>(() => new LocalGame("Game", "Local", exe).CreateStartInfo());
    }

    /// <summary>
    /// Refused cases are multi-line arguments, a missing or relative working folder, and any
    /// arguments or folder on a launcher game.
    /// </summary>
    [Theory]
    [InlineData("Local", "-a\n-b", null)]
    [InlineData("Local", "", "/no/such/folder")]
    [InlineData("Local", "", "relative")]
    [InlineData("Steam", "-novid", null)]
    [InlineData("Steam", "", "/tmp")]
    public void ValidateProfileRefusesUnsafeLaunchSettings(string platform, string arguments, string? directory) =>
        Assert.Throws<InvalidDataException>(() => LocalGame.ValidateProfile(new LocalGame("Game", platform, "570"), new GameLaunchProfile(arguments, directory)));

    [Fact]
    public void ValidateProfileAcceptsLocalArgumentsAndAnExistingDirectory()
    {
        // 4096 characters is the longest argument string accepted; 4097 is refused.
        LocalGame.ValidateProfile(new LocalGame("Game", "Local", "/x.exe"), new GameLaunchProfile(new string('a', 4096), _folder));
        Assert.Throws<InvalidDataException>(() =>
            LocalGame.ValidateProfile(new LocalGame("Game", "Local", "/x.exe"), new GameLaunchProfile(new string('a', 4097))));
    }
}
