/*
 * Turns Windows Game Mode on and restores its earlier value, journaling each step before touching
 * the setting. Each public method holds one lock and reloads the journal. Apply and Restore first
 * save an in-progress record (Applying or Restoring), then write the setting, read it back, and
 * finish the record as Verified or Restored. Recoverable errors go to Failure, which marks the
 * record ApplyFailed or RestoreFailed against freshly reloaded history. A restore needs a preview
 * from PreviewRestore whose record and current value still match when the restore runs.
 */
using System.IO;
using System.Security;
using System.Text.Json;

namespace Talvidor.App.Actions;

public sealed record ActionResult(bool Success, string Message, GameModeChange? Change = null);
public sealed record RestorePreview(GameModeChange Change, GameModeValue Current)
{
    /// <summary>
    /// Apply only ever writes On, so a current value that is neither On nor the saved original
    /// means something else changed the setting.
    /// </summary>
    public bool ChangedExternally => Current != GameModeValue.On && Current != Change.Before;
    public string Description
    {
        get
        {
            if (Current == Change.Before)
                return "Game Mode already matches the saved value (" + Change.Before.Display +
                       "). Confirm to verify and close this record.";
            return $"Current: {Current.Display}. Saved value: {Change.Before.Display}. " +
                   "Restore will replace the current value." +
                   (ChangedExternally
                       ? " Windows or another app changed this setting after TALVIDOR's action."
                       : "");
        }
    }
}

public sealed class GameModeActions
{
    private readonly IGameModeSetting _setting;
    private readonly IChangeJournal _journal;
    /// <summary>
    /// Serializes journal load-modify-save and setting reads and writes within this instance; it
    /// does not coordinate with other processes.
    /// </summary>
    private readonly object _gate = new();
    internal GameModeActions(IGameModeSetting setting, IChangeJournal journal)
    {
        _setting = setting; _journal = journal;
    }
    internal static GameModeActions Create(string path) => new(new GameModeSetting(), new ChangeJournal(path));

    public IReadOnlyList<GameModeChange> History()
    {
        lock (_gate) return _journal.Load().OrderByDescending(c => c.CreatedAt).ToList();
    }

    public RestorePreview PreviewRestore(Guid id)
    {
        lock (_gate)
        {
            // Single throws if the id is absent; Load already rules out duplicates.
            var change = _journal.Load().Single(c => c.Id == id);
            if (!change.CanRestore) throw new InvalidOperationException("This change was already restored.");
            return new RestorePreview(change, _setting.Read());
        }
    }

    public ActionResult Apply()
    {
        lock (_gate)
        {
            GameModeChange? reserved = null;
            try
            {
                var history = _journal.Load();
                // Load allows only one restorable record, so a second apply is refused until the
                // earlier change is restored.
                if (history.Any(c => c.CanRestore))
                    return new ActionResult(false, "A Game Mode change already has saved restore information. Review it in Activity first.");
                var before = _setting.Read();
                if (before.Enabled) return new ActionResult(true, "Game Mode is already on. No setting was changed.");
                // The original value is journaled before anything is written, so it is on disk
                // even if the write or its verification fails.
                reserved = new GameModeChange(Guid.NewGuid(), DateTimeOffset.Now, before, ChangeState.Applying, DateTimeOffset.Now, "Original value saved; apply not yet verified.");
                history.Add(reserved);
                _journal.Save(history);
                // Re-reading after the save catches a change made between the first read and the
                // journal write. Throwing here leaves the reserved record to be marked
                // ApplyFailed.
                if (_setting.Read() != before)
                    throw new InvalidOperationException("Game Mode changed since review. Scan again before applying.");
                _setting.Write(GameModeValue.On);
                if (_setting.Read() != GameModeValue.On)
                    throw new InvalidOperationException("Game Mode could not be verified as on. Review the saved change in Activity.");
                return Finish(history, reserved, ChangeState.Verified, "Game Mode is on. The saved Windows value was read back and verified.");
            }
            catch (Exception ex) when (Recoverable(ex)) { return Failure(reserved, ChangeState.ApplyFailed, "Game Mode was not confirmed. " + ex.Message); }
        }
    }

    public ActionResult Restore(RestorePreview preview)
    {
        lock (_gate)
        {
            GameModeChange? starting = null;
            try
            {
                var history = _journal.Load();
                // If this Single throws, starting is still null, so Failure returns a result
                // without touching the journal.
                starting = history.Single(c => c.Id == preview.Change.Id);
                if (!starting.CanRestore) return new ActionResult(false, "This change was already restored.");
                // Records compare by value, so any change to the stored record since the preview
                // (state, message or timestamp) refuses the restore.
                if (starting != preview.Change || _setting.Read() != preview.Current)
                    return new ActionResult(false, "The setting or history changed after the restore preview. Review the current value again.", starting);
                starting = starting with { State = ChangeState.Restoring, UpdatedAt = DateTimeOffset.Now, Message = "Restore started; not yet verified." };
                Replace(history, starting); _journal.Save(history);
                if (_setting.Read() != preview.Current)
                    throw new InvalidOperationException("Game Mode changed before restore. Review the current value again.");
                // When the current value already equals the saved one, the write is skipped, but
                // the read-back below still verifies it before the record is closed.
                if (preview.Current != starting.Before) _setting.Write(starting.Before);
                if (_setting.Read() != starting.Before)
                    throw new InvalidOperationException("The original Game Mode value could not be verified. Restore information has been kept.");
                return Finish(history, starting, ChangeState.Restored, "Restored to " + starting.Before.Display + " and verified by reading Windows settings.");
            }
            catch (Exception ex) when (Recoverable(ex)) { return Failure(starting, ChangeState.RestoreFailed, "Restore was not confirmed. " + ex.Message); }
        }
    }

    /// <summary>
    /// Records are immutable, so Finish builds an updated copy, swaps it into the list by id, and
    /// saves the whole list.
    /// </summary>
    private ActionResult Finish(List<GameModeChange> history, GameModeChange change, ChangeState state, string message)
    {
        change = change with { State = state, UpdatedAt = DateTimeOffset.Now, Message = message };
        Replace(history, change); _journal.Save(history);
        return new ActionResult(true, message, change);
    }

    private ActionResult Failure(GameModeChange? change, ChangeState state, string message)
    {
        if (change is not null)
        {
            // Re-read whatever the storage layer currently has to avoid clobbering
            // it with the stale snapshot we were holding in memory.
            try
            {
                var history = _journal.Load();
                // If the record is no longer in the reloaded history, nothing is saved and the
                // unmodified record is returned with the failure.
                if (history.Any(c => c.Id == change.Id))
                {
                    change = change with { State = state, UpdatedAt = DateTimeOffset.Now, Message = message };
                    Replace(history, change); _journal.Save(history);
                }
            }
            catch (Exception ex) when (Recoverable(ex))
            {
                message += " History could not be updated; existing restore information was kept.";
            }
        }
        return new ActionResult(false, message, change);
    }
    /// <summary>
    /// Callers pass records taken from the same history list, so the id is present.
    /// </summary>
    private static void Replace(List<GameModeChange> history, GameModeChange change) =>
        history[history.FindIndex(c => c.Id == change.Id)] = change;
    /// <summary>
    /// These exception types become failed results; any others propagate out of Apply and Restore.
    /// InvalidOperationException also covers the deliberate verification throws and failed Single
    /// lookups.
    /// </summary>
    internal static bool Recoverable(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException or SecurityException or JsonException or InvalidOperationException;
}
