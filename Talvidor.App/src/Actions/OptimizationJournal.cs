/*
 * Applies a setting change and later restores it, keeping a persisted journal of each change so
 * the original value survives failed or interrupted writes. Every engine call takes the
 * in-instance lock and then the journal handle from Acquire, then loads the history, modifies it
 * and saves it. Apply records an Applying entry before writing, re-reads to verify and then marks
 * it Verified. Restore expects a preview from Preview for the same record and refuses when the
 * record, the current value or the prepared target has moved since then. Recoverable failures
 * become "Needs attention" results, and the record state is updated where possible.
 */
using System.Text.Json;

namespace Talvidor.App.Actions;

public sealed record OptimizationResult(string Title, string Status, string Detail)
{
    /// <summary>
    /// Only this exact status counts as a failure, so "Kept" and "Already optimal" results do not
    /// add to the attention count.
    /// </summary>
    public bool Failed => Status is "Needs attention";
}

public sealed record OptimizationPreview(OptimizationChange Change, string Current, string CurrentText)
{
    internal string? LegacyPayload { get; init; }
    internal string? PreparedRestore { get; init; }
    internal string? PreparedRestoreText { get; init; }
    internal string? RestoreConflict { get; init; }

    /// <summary>
    /// With no prepared target, a current value that matches neither the applied nor the original
    /// value means something else changed it; with Before "0" and After "1", Current "2" is
    /// external but "1" is not.
    /// </summary>
    public bool ChangedExternally =>
        RestoreConflict is not null || (PreparedRestore is null && Current != Change.After && Current != Change.Before);
    /// <summary>
    /// Compares against the prepared target when there is one, so a value that already equals what
    /// restore would write counts as restored.
    /// </summary>
    public bool AlreadyRestored => !ChangedExternally && Current == (PreparedRestore ?? Change.Before);
    /// <summary>
    /// True when restore merges into the current configuration instead of writing the plain
    /// original back.
    /// </summary>
    public bool PreservesCurrentConfiguration => PreparedRestore is not null && PreparedRestore != Change.Before;
    public string RestoreTargetText => PreparedRestoreText ?? Change.BeforeText;
    /// <summary>
    /// The closing sentence is chosen in priority order: conflict or external change, already
    /// restored, merging restore, plain restore.
    /// </summary>
    public string Description =>
        $"Current: {CurrentText}. Saved value: {Change.BeforeText}. " + (
        ChangedExternally
            ? RestoreConflict ?? "This setting changed outside TALVIDOR. Restore is blocked to preserve that change."
            : AlreadyRestored ? "Confirm to verify and close this record." : PreservesCurrentConfiguration ? "Restore will put back only TALVIDOR's changed preferences and preserve the other current configuration content." : "Restore will put back the saved value.");
}

internal sealed class OptimizationEngine
{
    private IOptimizationJournal _journal;
    private Func<string, IOptimizationSetting> _resolve;
    /// <summary>
    /// Serializes calls on this engine instance; each call also holds the journal handle for the
    /// whole load, modify and save sequence.
    /// </summary>
    private readonly object _gate = new();
    public OptimizationEngine(IOptimizationJournal journal, Func<string, IOptimizationSetting> resolve) { _journal = journal; _resolve = resolve; }

    public IReadOnlyList<OptimizationChange> History()
    {
        lock (_gate) { using var _ = _journal.Acquire(); return _journal.Load().OrderByDescending(c => c.CreatedAt).ToList(); }
    }

    public OptimizationResult Apply(IOptimizationSetting setting, string target, string? expected = null)
    {
        lock (_gate)
        {
            IDisposable? handle = null; OptimizationChange? change = null;
            try
            {
                handle = _journal.Acquire(); var history = _journal.Load();
                // A still-restorable record for the same key blocks a second apply, which would
                // otherwise record an already-changed value as the original.
                if (history.Any(c => c.Key == setting.Key && c.CanRestore))
                    return new(setting.Title, "Kept", "Existing restore information kept. Review this change in Activity before applying it again.");
                var before = setting.Read();
                // expected is the value seen during assessment; a mismatch means the setting moved
                // between assessment and apply.
                if (expected is not null && before != expected)
                    return new(setting.Title, "Needs attention", "Setting changed during assessment. Run Optimize now again.");
                if (before == target) return new(setting.Title, "Already optimal", setting.Describe(before));
                change = new(Guid.NewGuid(), setting.Key, setting.Title, before, target, setting.Describe(before), setting.Describe(target),
                             ChangeState.Applying, DateTimeOffset.Now, "Original saved; apply not yet verified.");
                // The journal is saved before Write, so an Applying record holding the original
                // exists if the write fails; OptimizationStatusRules counts it as needing
                // attention.
                history.Add(change); _journal.Save(history); setting.Write(before, target);
                // The re-read catches values that Windows silently dropped; the throw reaches
                // Fail, which marks the record ApplyFailed.
                if (setting.Read() != target) throw new InvalidOperationException("Windows did not keep the requested value.");
                Finish(history, change, ChangeState.Verified, "Applied and verified by reading Windows settings.");
                return new(setting.Title, "Applied", $"{change.BeforeText} → {change.AfterText}. Verified; restore is available in Activity.");
            }
            catch (Exception ex) when (Recoverable(ex)) { return Fail(change, setting.Title, ChangeState.ApplyFailed, ex); }
            finally { handle?.Dispose(); }
        }
    }

    public OptimizationPreview Preview(Guid id)
    {
        lock (_gate)
        {
            using var _ = _journal.Acquire();
            // Single throws when the id is missing or repeated, and this propagates because only
            // PrepareRestore is guarded.
            var change = _journal.Load().Single(c => c.Id == id);
            if (!change.CanRestore) throw new InvalidOperationException("Already restored.");
            // The setting needs the recorded before and after values before Read and
            // PrepareRestore can compare against them.
            var setting = _resolve(change.Key); setting.BindSavedState(change.Before, change.After);
            var current = setting.Read(); var preview = new OptimizationPreview(change, current, setting.Describe(current));
            try
            {
                // A recoverable failure here becomes RestoreConflict, which makes
                // ChangedExternally true and so blocks Restore.
                var restore = setting.PrepareRestore(current, change.Before, change.After);
                return preview with { PreparedRestore = restore, PreparedRestoreText = setting.Describe(restore) };
            }
            catch (Exception ex) when (Recoverable(ex)) { return preview with { RestoreConflict = ex.Message }; }
        }
    }

    public OptimizationResult Restore(OptimizationPreview preview)
    {
        lock (_gate)
        {
            IDisposable? handle = null; OptimizationChange? change = null;
            try
            {
                handle = _journal.Acquire(); var history = _journal.Load();
                change = history.Single(c => c.Id == preview.Change.Id); var setting = _resolve(change.Key); setting.BindSavedState(change.Before, change.After);
                // The record is compared by record value equality with the previewed one, together
                // with a fresh read, to detect changes made between the preview and this call.
                if (!change.CanRestore || change != preview.Change || setting.Read() != preview.Current)
                    return new(change.Title, "Needs attention", "Setting or history changed after preview. Review restore again.");
                if (preview.ChangedExternally)
                    return new(change.Title, "Needs attention", preview.RestoreConflict ?? "Restore blocked: this setting changed outside TALVIDOR. The current value and saved original have been kept.");
                // The target is recomputed under this lock and must match the previewed target
                // when that one was prepared.
                var restore = setting.PrepareRestore(preview.Current, change.Before, change.After);
                if (preview.PreparedRestore is not null && restore != preview.PreparedRestore)
                    return new(change.Title, "Needs attention", "The restore target changed after preview. Review restore again.");
                change = change with { RestoreTarget = restore };
                // Restoring is saved before any write so an interrupted restore leaves a visible
                // record that still holds RestoreTarget.
                Finish(history, change, ChangeState.Restoring, "Restore started; not yet verified.");
                // Skips the write when the value is already at the target; the read below still
                // verifies it.
                if (preview.Current != restore) setting.RestorePrepared(preview.Current, change.Before, change.After, restore);
                if (setting.Read() != restore) throw new InvalidOperationException("The saved value could not be verified.");
                Finish(history, change, ChangeState.Restored, restore == change.Before
                    ? "Saved value restored and verified."
                    : "TALVIDOR's changed preferences restored and verified; other current configuration content preserved.");
                return new(change.Title, "Restored", $"Restored to {setting.Describe(restore)} and verified." + (restore == change.Before ? "" : " Other current configuration content was preserved."));
            }
            catch (Exception ex) when (Recoverable(ex)) { return Fail(change, preview.Change.Title, ChangeState.RestoreFailed, ex); }
            finally { handle?.Dispose(); }
        }
    }

    private void Finish(List<OptimizationChange> history, OptimizationChange change, ChangeState state, string message)
    {
        // FindIndex returns -1 for an unknown id, and the indexer then throws an ArgumentException
        // subtype, so Fail checks for presence first.
        history[history.FindIndex(c => c.Id == change.Id)] = change with { State = state, Message = message };
        _journal.Save(history);
    }

    /// <summary>
    /// A null change means the failure came before a record was created, so nothing is persisted.
    /// The history is reloaded because the in-memory copy may not match what was saved.
    /// </summary>
    private OptimizationResult Fail(OptimizationChange? change, string title, ChangeState state, Exception ex)
    {
        var message = ex.Message;
        if (change is not null) try
        {
            var history = _journal.Load(); if (history.Any(c => c.Id == change.Id)) Finish(history, change, state, message);
        }
        catch (Exception ex2) when (Recoverable(ex2)) { message += " Existing restore information has been kept."; }
        return new(title, "Needs attention", message);
    }

    /// <summary>
    /// Only these exception kinds become "Needs attention" results; any other exception propagates
    /// to the caller.
    /// </summary>
    internal static bool Recoverable(Exception ex) =>
        GameModeActions.Recoverable(ex) || ex is System.ComponentModel.Win32Exception or ArgumentException or FormatException or TimeoutException;
}
