using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class StartupProtectionTests
{
    [Theory]
    [InlineData("\"/opt/My App/app.exe\" --tray", "/opt/My App/app.exe")]
    [InlineData("/opt/Tools/app.exe -min", "/opt/Tools/app.exe")]
    [InlineData("  /opt/Tools/launcher  ", "/opt/Tools/launcher")]
    [InlineData("\"/opt/unterminated", null)]
    [InlineData("run this thing", null)]
    [InlineData("   ", null)]
    public void ExecutableIsTakenFromTheCommandLine(string command, string? expected) =>
        Assert.Equal(expected, StartupAppsReader.ExecutableFromCommand(command));

    [Fact]
    public void ExecutableExpandsEnvironmentVariables()
    {
        Environment.SetEnvironmentVariable("TALVIDOR_TEST_PROGRAMS", "/opt/Programs");
        Assert.Equal("/opt/Programs/Defender/MsMpEng.exe",
            StartupAppsReader.ExecutableFromCommand("%TALVIDOR_TEST_PROGRAMS%/Defender/MsMpEng.exe"));
    }

    [Theory]
    [InlineData("/opt/Guard/agent.exe", null, true)]
    [InlineData("/opt/Guard/tray/helper.exe", null, true)]
    [InlineData("/opt/Other/app.exe", " guard corp ", true)]
    [InlineData("/opt/Guard2/app.exe", null, false)]
    [InlineData("/opt/Other/app.exe", "Other Corp", false)]
    [InlineData("relative/app.exe", null, true)]
    [InlineData("", null, true)]
    public void InventoryProtectsProductFoldersAndPublishers(string executable, string? publisher, bool expected)
    {
        var inventory = new SecurityProductInventory(true, [new("/opt/Guard/agent.exe", "Guard Corp"), new(null, null)]);
        Assert.Equal(expected, inventory.Protects(executable, publisher));
    }

    [Fact]
    public void UnavailableInventoryProtectsEverything() =>
        Assert.True(new SecurityProductInventory(false, []).Protects("/opt/Other/app.exe", "Other Corp"));
}
