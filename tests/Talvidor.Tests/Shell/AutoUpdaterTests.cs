using Talvidor.App.Updates;
using Velopack;
using Velopack.Locators;

namespace Talvidor.Tests.Shell;

public sealed class AutoUpdaterTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-feed-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task TimerChecksWaitForTheUpdateIntervalButUserChecksDoNot()
    {
        // The feed is an empty local folder: no network, and no release to offer.
        var locator = new TestVelopackLocator("TALVIDOR.Desktop", "1.0.0", Path.Combine(_folder, "packages"), null);
        var manager = new UpdateManager(Path.Combine(_folder, "feed"), null, locator);
        using var updater = new AutoUpdater(manager, (_, _) => throw new InvalidOperationException("nothing to apply"));
        int changes = 0;
        updater.Changed += (_, _) => changes++;

        await updater.CheckAsync();
        Assert.StartsWith("TALVIDOR is up to date", updater.Status);
        Assert.NotEqual(0, changes);

        changes = 0;
        await updater.CheckAsync();
        Assert.Equal(0, changes);

        await updater.CheckAsync(userInitiated: true);
        Assert.NotEqual(0, changes);
        Assert.StartsWith("TALVIDOR is up to date", updater.Status);
    }
}
