/*
 * Records applied optimization changes and persists them as a versioned JSON journal. A setting
 * exposes read, write and restore operations, and a restore first checks that the live value still
 * matches either the saved original or the applied value. OptimizationJournal loads and saves the
 * change list and validates it on load. It also offers a lock file that shuts out other openers
 * until the lock is disposed.
 */
using System.IO;

namespace Talvidor.App.Actions;

public sealed record OptimizationChange(Guid Id, string Key, string Title, string Before, string After, string BeforeText, string AfterText, ChangeState State, DateTimeOffset CreatedAt, string Message)
{
    public string? RestoreTarget { get; init; }
    /// <summary>
    /// Every state except Restored, including the interrupted Applying and Restoring states, still
    /// counts as restorable.
    /// </summary>
    public bool CanRestore => State != ChangeState.Restored;
    public string TimeText => CreatedAt.ToLocalTime().ToString("g");
    public string StatusText => State switch
    {
        ChangeState.Verified => "Applied and verified",
        ChangeState.Restored => "Restored and verified",
        ChangeState.Applying => "Apply interrupted · review restore",
        ChangeState.Restoring => "Restore interrupted · retry",
        _ => "Needs attention · restore available"
    };
}

internal interface IOptimizationSetting
{
    string Key { get; }
    string Title { get; }
    string Read();
    string Describe(string value);
    void Write(string expected, string value);
    void BindSavedState(string original, string applied) { }
    /// <summary>
    /// By default a restore is an ordinary Write guarded by the expected current value.
    /// </summary>
    void Restore(string expected, string value) => Write(expected, value);
    string PrepareRestore(string current, string original, string applied)
    {
        // Restore is allowed only when the live value still equals either the saved original or
        // the value TALVIDOR applied; anything else means an outside change, and overwriting it
        // would lose that change.
        if (current != original && current != applied) throw new InvalidOperationException(
            "Restore blocked: this setting changed outside TALVIDOR. The current value and saved original have been kept.");
        return original;
    }
    /// <summary>
    /// Runs PrepareRestore again against the expected value and refuses to continue if it no longer
    /// gives the target chosen earlier; for example, original "0", applied "1" and expected "1"
    /// give target "0", so any other target is rejected before a write happens.
    /// </summary>
    void RestorePrepared(string expected, string original, string applied, string target)
    {
        if (PrepareRestore(expected, original, applied) != target) throw new InvalidOperationException(
            "The prepared restore target changed.");
        Restore(expected, target);
    }
}

internal interface IOptimizationJournal
{
    List<OptimizationChange> Load();
    void Save(List<OptimizationChange> changes);
    IDisposable? Acquire() => null;
}

internal sealed class OptimizationJournal(string path) : IOptimizationJournal
{
    private readonly string _path = Path.GetFullPath(path);

    /// <summary>
    /// Keeps an exclusive handle on a sibling ".lock" file until the caller disposes it; while
    /// another handle holds the file, the open fails and is retried every 25 ms, and once 10
    /// seconds have passed the filter stops matching and the IOException propagates.
    /// </summary>
    public IDisposable Acquire()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var wait = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (wait.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(25);
            }
        }
    }

    public List<OptimizationChange> Load()
    {
        // A missing journal counts as an empty history, not as an error.
        if (!File.Exists(_path)) return [];
        var document = System.Text.Json.JsonSerializer.Deserialize<Document>(File.ReadAllText(_path));
        // Rejects a version other than 1, incomplete entries, undefined states, duplicate Ids, and
        // more than one restorable change for the same Key; the file is only read, so it stays
        // untouched. Malformed JSON fails earlier with the serializer's own exception.
        if (document is null || document.Version != 1 || document.Changes is null
            || document.Changes.Any(c => c is null || c.Id == Guid.Empty || string.IsNullOrWhiteSpace(c.Key)
                || c.Before is null || c.After is null || !Enum.IsDefined(c.State))
            || document.Changes.Select(c => c.Id).Distinct().Count() != document.Changes.Count
            || document.Changes.Where(c => c.CanRestore).GroupBy(c => c.Key).Any(g => g.Count() > 1))
        {
            throw new InvalidDataException(
                "Optimization history is invalid. The original file has been kept.");
        }

        return document.Changes;
    }

    public void Save(List<OptimizationChange> changes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writes to a temporary file with write-through and flushes it to disk before replacing
        // the journal, so a failure during serialization leaves the previous journal in place.
        using (var stream = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, new Document(1, changes), new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            stream.Flush(true);
        }
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    private sealed record Document(int Version, List<OptimizationChange> Changes);
}
