/*
 * Tests GameLibraryStore, which keeps local games in games.json and launch profiles in
 * game-profiles.json under one data folder. Exe creates empty files so paths exist on disk. The
 * tests add, update, profile and remove games, check which requests are refused, and read back
 * through ReadLocal and ReadProfiles. When the stored files hold invalid entries, reads skip them
 * with warnings and writes are refused, leaving the file unchanged.
 */
using Talvidor.App.Focus;

namespace Talvidor.Tests.Games;

public sealed class GameLibraryStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-library-").FullName;
    private string Data => Path.Combine(_folder, "data");
    private string GamesFile => Path.Combine(Data, "games.json");
    private string ProfilesFile => Path.Combine(Data, "game-profiles.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Exe(string name)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void AddUpdateAndRemoveKeepOneEntryPerExecutable()
    {
        var store = new GameLibraryStore(Data);
        string first = Exe("first.exe"), second = Exe("second.exe");
        store.Add(first);
        // Adding the same executable twice keeps one entry, and the name comes from the file name
        // without its extension.
        store.Add(first);
        store.Add(second);
        var added = store.ReadLocal();
        Assert.Equal(["first", "second"], added.Select(g => g.Name).ToArray());

        var one = added[0];
        store.SaveProfile(one, one.Profile with { IsFavorite = true });
        // Re-read before Update so the game passed in carries the saved favourite profile.
        one = store.ReadLocal()[0];
        // The name is trimmed, and the favourite flag survives the update.
        store.Update(one, "  Renamed  ", first, "-windowed", _folder);
        var updated = store.ReadLocal().Single(g => g.Target == first);
        Assert.Equal(("Renamed", "-windowed", _folder, true),
            (updated.Name, updated.Arguments, updated.WorkingDirectory, updated.Profile.IsFavorite));

        // Pointing the game at another entry's executable is refused.
        Assert.Throws<InvalidDataException>(() => store.Update(updated, "Clash", second, "", ""));
        store.Remove(updated);
        Assert.Equal(["second"], store.ReadLocal().Select(g => g.Name).ToArray());
        // Updating a removed game is refused.
        Assert.Throws<InvalidDataException>(() => store.Update(updated, "Gone", first, "", ""));
        Assert.Empty(Directory.GetFiles(Data, "*.tmp"));
    }

    [Theory]
    [InlineData("relative.exe")]
    [InlineData("/missing/game.exe")]
    [InlineData("notes.txt")]
    public void AddRefusesAnythingButAnExistingAbsoluteExecutable(string path)
    {
        // The text file is created so it exists; the other rows are a relative path and a missing
        // absolute one. A refused add never creates games.json.
        if (path == "notes.txt") path = Exe(path);
        Assert.Throws<InvalidDataException>(() => new GameLibraryStore(Data).Add(path));
        Assert.False(File.Exists(GamesFile));
    }

    [Fact]
    public void LauncherGamesOnlySaveAFavouriteProfileAndCannotBeEditedOrRemoved()
    {
        var store = new GameLibraryStore(Data);
        var steam = new LocalGame("Dota", "Steam", "570", _folder);
        store.SaveProfile(steam, new GameLaunchProfile(IsFavorite: true));
        Assert.True(store.ReadProfiles()["steam:570"].IsFavorite);

        // A launcher game may save only the favourite flag: arguments are refused, as is any
        // profile for an unknown platform.
        Assert.Throws<InvalidDataException>(() => store.SaveProfile(steam, new GameLaunchProfile("-novid")));
        Assert.Throws<InvalidDataException>(() => store.SaveProfile(new LocalGame("X", "Other", "1"), new GameLaunchProfile()));
        Assert.Throws<InvalidDataException>(() => store.Update(steam, "Dota", Exe("dota.exe"), "", ""));
        Assert.Throws<InvalidDataException>(() => store.Remove(steam));
    }

    [Fact]
    public void InvalidEntriesAreSkippedWhenReadingButBlockEveryRewrite()
    {
        string game = Exe("game.exe");
        Directory.CreateDirectory(Data);
        // One valid entry and one with a relative target.
        string saved = $$"""[{"Name":"Game","Platform":"Local","Target":{{System.Text.Json.JsonSerializer.Serialize(game)}}},{"Name":"Bad","Platform":"Local","Target":"relative.exe"}]""";
        File.WriteAllText(GamesFile, saved);
        // The Steam:10 arguments contain a newline. Read back, the Steam:570 profile keeps its
        // favourite flag but has empty arguments.
        File.WriteAllText(ProfilesFile, """{"Steam:570":{"Arguments":"-novid","IsFavorite":true},"Steam:10":{"Arguments":"bad\nline"}}""");
        var store = new GameLibraryStore(Data);

        Assert.Equal("Game", Assert.Single(store.ReadLocal()).Name);
        var profile = Assert.Single(store.ReadProfiles());
        Assert.Equal(new GameLaunchProfile("", null, true), profile.Value);
        // The test expects three warnings in total from these two files.
        Assert.Equal(3, store.ReadWarnings.Count);

        Assert.Throws<InvalidDataException>(() => store.Add(Exe("other.exe")));
        Assert.Throws<InvalidDataException>(() => store.SaveProfile(new LocalGame("Dota", "Steam", "570"), new GameLaunchProfile()));
        // Both writes are refused while invalid entries remain, and games.json keeps its original
        // text.
        Assert.Equal(saved, File.ReadAllText(GamesFile));
    }

    [Theory]
    [InlineData("{ not json", typeof(System.Text.Json.JsonException))]
    [InlineData("{}", typeof(InvalidDataException))]
    public void CorruptGamesFileIsKeptAndReported(string content, Type error)
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(GamesFile, content);
        var store = new GameLibraryStore(Data);
        // Malformed text gives JsonException, and valid JSON of the wrong shape ("{}") gives
        // InvalidDataException. Add raises the same error and leaves the file as it was.
        Assert.IsAssignableFrom(error, Record.Exception(() => store.ReadLocal()));
        Assert.IsAssignableFrom(error, Record.Exception(() => store.Add(Exe("game.exe"))));
        Assert.Equal(content, File.ReadAllText(GamesFile));
    }
}
