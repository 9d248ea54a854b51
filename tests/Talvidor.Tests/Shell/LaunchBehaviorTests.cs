using Talvidor.App.Settings;

namespace Talvidor.Tests.Shell;

public class LaunchBehaviorTests
{
    [Theory]
    [InlineData(new string[0], true, false)]
    [InlineData(new[] { "--tray" }, true, true)]
    [InlineData(new[] { "--tray" }, false, false)]
    [InlineData(new[] { "--background-maintenance" }, false, true)]
    [InlineData(new[] { "--set-dns", "--tray-like" }, true, false)]
    public void TrayStartFollowsLaunchArgumentAndWelcome(string[] args, bool welcomeCompleted, bool inTray)
    {
        var settings = new AppSettings { WelcomeCompleted = welcomeCompleted };
        Assert.Equal(inTray, LaunchBehavior.ShouldStartInTray(args, settings));
    }
}
