using Talvidor.App.Updates;

namespace Talvidor.Tests.Shell;

public sealed class AutoUpdaterTests : IDisposable
{
    private readonly string _feed = Directory.CreateTempSubdirectory("talvidor-feed-").FullName;

    public void Dispose() => Directory.Delete(_feed, recursive: true);

    [Fact]
    public async Task FailedCheckIsReportedAndOnlyAUserCheckRetriesBeforeTheRetryInterval()
    {
        // Not an installed app, so Velopack refuses the check without touching any network.
        using var updater = new AutoUpdater(new UpdateConfiguration(_feed, null), (_, _) => Task.FromResult(false));
        int changes = 0;
        updater.Changed += (_, _) => changes++;

        await updater.CheckAsync();
        Assert.StartsWith("Update check failed", updater.Status);
        Assert.NotEqual(0, changes);

        changes = 0;
        await updater.CheckAsync();
        Assert.Equal(0, changes);

        await updater.CheckAsync(userInitiated: true);
        Assert.NotEqual(0, changes);
        Assert.StartsWith("Update check failed", updater.Status);
    }
}
