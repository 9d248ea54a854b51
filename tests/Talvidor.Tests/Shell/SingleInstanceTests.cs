/*
 * Checks that while one SingleInstance is held, further acquisitions return null, and that
 * update-check requests and a refused TryAcquire reach the holder's callbacks, which release
 * semaphores. After disposal, acquiring succeeds again.
 */
using Talvidor.App.Shell;

namespace Talvidor.Tests.Shell;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunchIsRefusedAndItsRequestsReachTheRunningInstance()
    {
        using var shown = new SemaphoreSlim(0);
        using var checkedUpdates = new SemaphoreSlim(0);
        SingleInstance? running = SingleInstance.TryAcquireQuietly();
        Assert.NotNull(running);
        try
        {
            Assert.Null(SingleInstance.TryAcquireQuietly());
            running.Listen(() => shown.Release(), () => { });
            // Until the updater listens, a maintenance launch must run its own check.
            Assert.False(SingleInstance.RequestUpdateCheck());

            running.ListenForUpdates(() => checkedUpdates.Release());
            Assert.True(SingleInstance.RequestUpdateCheck());
            Assert.True(await checkedUpdates.WaitAsync(TimeSpan.FromSeconds(5)));

            // This refused acquire, unlike the quiet one above, is expected to fire the show
            // callback.
            Assert.Null(SingleInstance.TryAcquire());
            Assert.True(await shown.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            running.Dispose();
        }

        using SingleInstance? next = SingleInstance.TryAcquireQuietly();
        Assert.NotNull(next);
        // The new holder has not called ListenForUpdates, so the request is expected to fail.
        Assert.False(SingleInstance.RequestUpdateCheck());
    }
}
