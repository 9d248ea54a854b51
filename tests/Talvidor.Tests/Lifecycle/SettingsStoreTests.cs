/*
 * Checks that SettingsStore returns defaults when the file is missing and that saved settings
 * reload unchanged. It also checks that an unreadable file is moved aside and reported instead of
 * causing a failure. A last test checks how a Windows startup-approval value is read as disabled.
 */
using Talvidor.App.Settings;

namespace Talvidor.Tests.Lifecycle;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void MissingFileGivesDefaultsAndSaveThenLoadRoundTrips()
    {
        // The "sub" folder does not exist yet, so Save must create it, and no temporary file may
        // remain after saving.
        var store = new SettingsStore(Path.Combine(_folder, "sub", "settings.json"));
        SettingsLoadResult first = store.Load();
        Assert.Equal(new AppSettings(), first.Settings);
        Assert.Null(first.Problem);

        var changed = new AppSettings { WelcomeCompleted = true, CloseToTray = false, LastOptimizedAt = DateTimeOffset.UnixEpoch };
        store.Save(changed);
        Assert.Equal(changed, store.Load().Settings);
        Assert.False(File.Exists(store.FilePath + ".tmp"));
    }

    /// <summary>
    /// JSON null parses without error but yields no settings, so it is treated the same as broken
    /// text.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void UnreadableFileIsMovedAsideAndReported(string content)
    {
        string path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, content);
        SettingsLoadResult result = new SettingsStore(path).Load();
        Assert.Equal(new AppSettings(), result.Settings);
        // The original content is kept under a name starting with settings.json.unreadable-, and
        // the reported problem names that file.
        string kept = Assert.Single(Directory.GetFiles(_folder, "settings.json.unreadable-*"));
        Assert.Equal(content, File.ReadAllText(kept));
        Assert.Contains(Path.GetFileName(kept), result.Problem);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// The low bit of the first byte decides: 3 has it set and 2 does not, while null or empty
    /// values count as enabled.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(new byte[0], false)]
    [InlineData(new byte[] { 2, 0, 0 }, false)]
    [InlineData(new byte[] { 3, 0, 0 }, true)]
    public void StartupApprovedLowBitMarksDisabled(byte[]? value, bool disabled)
    {
        Assert.Equal(disabled, StartupRegistration.IsDisabledByWindows(value));
    }
}
