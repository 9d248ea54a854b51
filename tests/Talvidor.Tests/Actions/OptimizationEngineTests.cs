/*
 * Tests OptimizationEngine and its journals with the real ExactGameConfigSetting over an in-memory
 * game file, so the file logic runs without Windows. Create connects one PUBG texture recipe, a
 * MemoryFile and an engine whose journal sits under a temp folder removed in Dispose. The engine's
 * key resolver always returns that one setting. Tests apply, preview and restore, editing
 * file.Text between steps to act as outside changes, then read the journal back to check record
 * states. The journal tests write JSON by hand to check that Load refuses invalid history and
 * leaves the file as it was.
 */
using System.Text;
using System.Text.Json;
using Talvidor.App.Actions;

namespace Talvidor.Tests.Actions;

public sealed class OptimizationEngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and journal.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-actions-").FullName;
    /// <summary>
    /// The history subfolder is not created here. The hand-written journal test creates it itself
    /// before writing.
    /// </summary>
    private string JournalPath => Path.Combine(_folder, "history", "optimizations.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>A game configuration file kept in memory, so the real setting runs on Linux.</summary>
    private sealed class MemoryFile(string text) : IGameConfigFileStore
    {
        public string Text = text;
        public bool FailWrites;
        public string ResourceIdentity => "memory:/TslGame/GameUserSettings.ini";
        public string UserIdentity => "S-1-5-21-test";
        /// <summary>
        /// The state pairs a fixed volume tag with the Base64 of the current text, so any text edit
        /// changes the state, even in a key the recipe doesn't own.
        /// </summary>
        public GameConfigFileState? Read() => new("volume:1", Convert.ToBase64String(Encoding.UTF8.GetBytes(Text)));
        public void EnsureStopped() { }
        public void Replace(GameConfigFileState expected, byte[] bytes)
        {
            // Throws before the state check and before the text changes, so a failed write leaves
            // the file exactly as it was.
            if (FailWrites) throw new IOException("disk full");
            // The caller must pass the state it read just before: a stale expected state fails the
            // test here.
            Assert.Equal(Read(), expected);
            Text = Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// CRLF ini text with two keys; the recipe owns only sg.TextureQuality, and the apply sets it
    /// from 3 to 0.
    /// </summary>
    private const string Original = "[ScalabilityGroups]\r\nsg.TextureQuality=3\r\nsg.ShadowQuality=2\r\n";

    private (OptimizationEngine Engine, ExactGameConfigSetting Setting, MemoryFile File) Create(string text = Original)
    {
        var file = new MemoryFile(text);
        // The path argument is not used for I/O because the memory store serves every read and
        // write.
        var setting = new ExactGameConfigSetting(GameOptimizationCatalog.Recipe("game-config:pubg-lower-textures"), "/unused", file);
        return (new OptimizationEngine(new OptimizationJournal(JournalPath), key => setting), setting, file);
    }

    [Fact]
    public void ApplyThenPreviewThenRestorePutsBackOnlyTheOwnedKey()
    {
        var (engine, setting, file) = Create();
        var before = setting.Read();
        var applied = engine.Apply(setting, setting.Target(before), before);
        Assert.Equal("Applied", applied.Status);
        Assert.Contains("sg.TextureQuality=0", file.Text);
        var change = Assert.Single(new OptimizationJournal(JournalPath).Load());
        // The record is saved as Verified and keeps the exact snapshot taken before the write,
        // which is what restore returns to.
        Assert.Equal((ChangeState.Verified, before), (change.State, change.Before));
        // One restorable record per key: a second apply keeps the saved original.
        Assert.Equal("Kept", engine.Apply(setting, setting.Target(before)).Status);

        // An edit to a key the recipe doesn't own is not an outside change to the owned key.
        // Restore puts back TextureQuality=3 and keeps ShadowQuality=4.
        file.Text = file.Text.Replace("sg.ShadowQuality=2", "sg.ShadowQuality=4");
        var preview = engine.Preview(change.Id);
        Assert.False(preview.ChangedExternally);
        Assert.True(preview.PreservesCurrentConfiguration);
        Assert.Equal("Restored", engine.Restore(preview).Status);
        Assert.Equal(Original.Replace("sg.ShadowQuality=2", "sg.ShadowQuality=4"), file.Text);
        Assert.Equal(ChangeState.Restored, Assert.Single(engine.History()).State);
        // Once restored, the record can no longer be previewed.
        Assert.Throws<InvalidOperationException>(() => engine.Preview(change.Id));
    }

    [Fact]
    public void ApplyRefusesDriftAndReportsOptimalWithoutRecords()
    {
        var (engine, setting, _) = Create();
        var before = setting.Read();
        // Changing the volume tag makes the supplied snapshot differ from the file's current
        // state, so the apply is refused without writing.
        Assert.Equal("Needs attention", engine.Apply(setting, setting.Target(before), before.Replace("volume:1", "volume:2")).Status);
        // Replacing "=3" turns the only such key, TextureQuality, into 0, so the target already
        // matches the file.
        var (optimal, optimalSetting, _) = Create(Original.Replace("=3", "=0"));
        var current = optimalSetting.Read();
        Assert.Equal("Already optimal", optimal.Apply(optimalSetting, optimalSetting.Target(current), current).Status);
        // Neither the refused apply nor the already-optimal one leaves a journal record.
        Assert.Empty(new OptimizationJournal(JournalPath).Load());
    }

    [Fact]
    public void FailedWriteLeavesAnApplyFailedRecordAndTheFileUnchanged()
    {
        var (engine, setting, file) = Create();
        file.FailWrites = true;
        var before = setting.Read();
        var result = engine.Apply(setting, setting.Target(before), before);
        Assert.Equal("Needs attention", result.Status);
        // The exception message reaches the result detail.
        Assert.Contains("disk full", result.Detail);
        Assert.Equal(Original, file.Text);
        // A failed write still leaves one ApplyFailed record, so the attempt stays visible in
        // History.
        Assert.Equal(ChangeState.ApplyFailed, Assert.Single(engine.History()).State);
    }

    [Fact]
    public void RestoreIsBlockedByAThirdValueOrAChangeAfterPreview()
    {
        var (engine, setting, file) = Create();
        var before = setting.Read();
        engine.Apply(setting, setting.Target(before), before);
        var id = Assert.Single(engine.History()).Id;

        // A third value, 2, is neither the original 3 nor the applied 0, so preview reports an
        // outside change and restore leaves the file untouched.
        file.Text = file.Text.Replace("sg.TextureQuality=0", "sg.TextureQuality=2");
        var conflict = engine.Preview(id);
        Assert.True(conflict.ChangedExternally);
        Assert.Equal("Needs attention", engine.Restore(conflict).Status);
        Assert.Contains("sg.TextureQuality=2", file.Text);

        file.Text = file.Text.Replace("sg.TextureQuality=2", "sg.TextureQuality=0");
        var preview = engine.Preview(id);
        // An edit made after the preview changes the file state. Restore then refuses with
        // "changed after preview" and the record stays Verified.
        file.Text = file.Text.Replace("sg.ShadowQuality=2", "sg.ShadowQuality=1");
        Assert.Contains("changed after preview", engine.Restore(preview).Detail);
        Assert.Equal(ChangeState.Verified, Assert.Single(engine.History()).State);
    }

    /// <summary>
    /// Every record shares the key fields and the epoch timestamp; only the id, key and state vary.
    /// </summary>
    private static OptimizationChange Change(Guid id, string key, ChangeState state) =>
        new(id, key, "Power settings", "a", "b", "a", "b", state, DateTimeOffset.UnixEpoch, "");

    [Theory]
    [InlineData(2, false, false)] // unknown version
    [InlineData(1, true, false)]  // duplicate ids
    [InlineData(1, false, true)]  // two restorable records for one key
    public void OptimizationJournalRefusesInvalidHistoryAndKeepsTheFile(int version, bool duplicateId, bool twoOpen)
    {
        // Three faults, one per row: a version of 2, a second record reusing the first id, or a
        // second "power" record in ApplyFailed, which counts as restorable beside the Verified
        // one.
        var first = Change(Guid.NewGuid(), "power", ChangeState.Verified);
        var second = Change(duplicateId ? first.Id : Guid.NewGuid(), "power", twoOpen ? ChangeState.ApplyFailed : ChangeState.Restored);
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        var text = JsonSerializer.Serialize(new { Version = version, Changes = new[] { first, second } });
        File.WriteAllText(JournalPath, text);
        Assert.Throws<InvalidDataException>(() => new OptimizationJournal(JournalPath).Load());
        // A refused load leaves the journal file byte for byte as written.
        Assert.Equal(text, File.ReadAllText(JournalPath));
    }

    [Fact]
    public void OptimizationJournalKeepsOneOpenAndOneRestoredRecordPerKey()
    {
        var journal = new OptimizationJournal(JournalPath);
        // A Restored and a Verified record for one key may coexist, and saving leaves no ".tmp"
        // file behind.
        journal.Save([Change(Guid.NewGuid(), "power", ChangeState.Restored), Change(Guid.NewGuid(), "power", ChangeState.Verified)]);
        Assert.Equal(2, journal.Load().Count);
        Assert.False(File.Exists(JournalPath + ".tmp"));
    }

    private static GameModeChange GameMode(Guid id, ChangeState state, GameModeValue? before = null) =>
        new(id, DateTimeOffset.UnixEpoch, before ?? new(true, 0), state, DateTimeOffset.UnixEpoch, "");

    [Theory]
    [InlineData("duplicate")]
    [InlineData("two-open")]
    [InlineData("invalid-before")]
    public void ChangeJournalRefusesInvalidHistory(string fault)
    {
        var id = Guid.NewGuid();
        // Faults: a repeated id, two open records (Verified and RestoreFailed), or a Verified
        // record with an invalid before value.
        GameModeChange[] changes = fault switch
        {
            "duplicate" => [GameMode(id, ChangeState.Restored), GameMode(id, ChangeState.Restored)],
            "two-open" => [GameMode(Guid.NewGuid(), ChangeState.Verified), GameMode(Guid.NewGuid(), ChangeState.RestoreFailed)],
            _ => [GameMode(id, ChangeState.Verified, new(false, 1))],
        };
        var path = Path.Combine(_folder, "gamemode.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { Version = 1, Changes = changes }));
        Assert.Throws<InvalidDataException>(() => new ChangeJournal(path).Load());
    }

    [Fact]
    public void ChangeJournalRoundTripsOneOpenChange()
    {
        // The nested folder doesn't exist yet: Load returns empty and Save creates it.
        var journal = new ChangeJournal(Path.Combine(_folder, "nested", "gamemode.json"));
        Assert.Empty(journal.Load());
        GameModeChange[] changes = [GameMode(Guid.NewGuid(), ChangeState.Restored), GameMode(Guid.NewGuid(), ChangeState.Verified)];
        journal.Save(changes);
        Assert.Equal(changes, journal.Load());
    }
}
