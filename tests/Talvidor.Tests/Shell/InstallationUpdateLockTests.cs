using Talvidor.App.Updates;

namespace Talvidor.Tests.Shell;

public sealed class InstallationUpdateLockTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-lock-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SharedHoldersBlockExclusiveUntilTheOtherLeaves()
    {
        // The data folder does not exist yet, as on a first installed start.
        string path = Path.Combine(_folder, "TALVIDOR", "update-install.lock");
        using var first = InstallationUpdateLock.AcquireShared(path);
        var second = InstallationUpdateLock.AcquireShared(path);

        Assert.False(first.TryAcquireExclusive(out bool hasWindows));
        Assert.False(hasWindows);
        // The refused attempt took the shared hold back, so the other holder still cannot go exclusive.
        Assert.False(second.TryAcquireExclusive(out _));

        second.Dispose();
        Assert.True(first.TryAcquireExclusive(out _));
        Assert.Throws<IOException>(() => InstallationUpdateLock.AcquireShared(path));
    }
}
