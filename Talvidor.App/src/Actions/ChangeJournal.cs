/*
 * Persists the Game Mode change history as a versioned JSON document. On load it rejects the whole
 * file if any record breaks its rules. On save it writes a temporary file and then moves it over
 * the journal.
 */
using System.IO;
using System.Text.Json;

namespace Talvidor.App.Actions;

internal sealed class ChangeJournal(string path) : IChangeJournal
{
    public List<GameModeChange> Load()
    {
        if (!File.Exists(path)) return [];
        var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path));
        // Loading fails unless all of these hold: the version is 1, every record is complete with
        // a defined state and a non-empty id, ids are unique, and at most one record can still be
        // restored.
        if (document is null || document.Version != 1 || document.Changes is null ||
            document.Changes.Any(change => change is null || change.Before is null ||
                                           !change.Before.Valid || !Enum.IsDefined(change.State) ||
                                           change.Id == Guid.Empty) ||
            document.Changes.Select(change => change.Id).Distinct().Count() != document.Changes.Count ||
            document.Changes.Count(change => change.CanRestore) > 1)
            throw new InvalidDataException(
                "Change history is invalid. Keep the file and resolve it before changing Game Mode.");
        return document.Changes;
    }

    public void Save(IReadOnlyList<GameModeChange> changes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                   FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, new Document(1, changes.ToList()), new JsonSerializerOptions { WriteIndented = true });
            stream.Flush(true);
        }
        // The document is fully written and flushed before it replaces the journal, so an
        // interrupted save leaves the temporary file rather than a partial journal.
        File.Move(temp, path, true);
    }

    private sealed record Document(int Version, List<GameModeChange> Changes);
}
