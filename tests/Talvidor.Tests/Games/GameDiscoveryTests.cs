/*
 * Tests GameDiscovery against fake Steam libraries and Epic manifest folders built in a temp
 * folder. Library makes a steamapps/common tree, Manifest writes an appmanifest file, and
 * Libraries writes libraryfolders.vdf listing further library paths. ReadSteam is given only the
 * main library and must follow that list. EpicItem and Item write .item JSON files into one
 * manifests folder for ReadEpic.
 */
using Talvidor.App.Focus;

namespace Talvidor.Tests.Games;

public sealed class GameDiscoveryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-games-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Library(string name)
    {
        string root = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.Combine(root, "steamapps", "common"));
        return root;
    }

    /// <summary>
    /// The install folder is created only for a single plain name, so unsafe names like ".." or
    /// "a/b" never have a folder.
    /// </summary>
    private static void Manifest(string library, string fileId, string appId, string name, string flags, string folder, bool install = true)
    {
        // The file id and the appid are separate arguments so a manifest can be written whose file
        // name disagrees with its appid.
        File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{fileId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{folder}\"\n}}\n");
        if (install && folder.IndexOfAny(['/', '\\']) < 0 && folder is not ("." or "..") && folder.Length > 0)
            Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", folder));
    }

    private static void Libraries(string root, params string[] paths) =>
        File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n" + string.Concat(paths.Select((p, i) => $"\t\"{i}\"\n\t{{\n\t\t\"path\"\t\t\"{p}\"\n\t}}\n")) + "}\n");

    [Fact]
    public void SteamReadsInstalledGamesFromEveryLibraryAndSkipsUnsafeOrIncompleteManifests()
    {
        string main = Library("main"), second = Library("second");
        // The third library path is never created, and the test expects it to be skipped without a
        // warning.
        Libraries(main, second, Path.Combine(_folder, "missing"));
        Manifest(main, "10", "10", "Game Ten", "4", "GameTen");
        Manifest(second, "20", "20", "Game Twenty", "1030", "GameTwenty");
        // A second manifest for appid 10 in another library: the expected names keep only the main
        // library's "Game Ten".
        Manifest(second, "10", "10", "Game Ten Again", "4", "GameTenAgain");
        // The cases from here down are all skipped without warnings: StateFlags "2", folders ".."
        // and "a/b", the redistributables entry, file id 70 with appid 71, a missing install
        // folder and a non-numeric appid.
        Manifest(main, "30", "30", "Downloading", "2", "Downloading");
        Manifest(main, "40", "40", "Escapes", "4", "..");
        Manifest(main, "50", "50", "Nested", "4", "a/b");
        Manifest(main, "60", "60", "Steamworks Common Redistributables", "4", "Redist");
        Manifest(main, "70", "71", "Wrong File", "4", "WrongFile");
        Manifest(main, "80", "80", "Not Installed", "4", "NotThere", install: false);
        Manifest(main, "90", "abc", "Bad Id", "4", "BadId");

        var warnings = new List<string>();
        var games = GameDiscovery.ReadSteam([main], warnings);

        Assert.Equal(["Game Ten", "Game Twenty"], games.Select(g => g.Name).Order().ToArray());
        var ten = games.Single(g => g.Target == "10");
        Assert.Equal(("Steam", "Steam:10"), (ten.Platform, ten.Identity));
        Assert.Equal(Path.Combine(main, "steamapps", "common", "GameTen"), ten.InstallDirectory);
        Assert.Empty(warnings);
    }

    [Fact]
    public void SteamStopsAtThirtyTwoLibrariesAndSkipsOversizedManifestsWithAWarning()
    {
        string main = Library("main");
        // With 40 extra libraries listed, 31 games are expected: the main library plus 31 extras
        // makes 32 libraries read.
        var extra = Enumerable.Range(0, 40).Select(i => Library("lib" + i)).ToArray();
        Libraries(main, extra);
        for (int i = 0; i < extra.Length; i++) Manifest(extra[i], (100 + i).ToString(), (100 + i).ToString(), "Game " + i, "4", "G" + i);
        // A manifest of 2 MiB plus one byte is skipped and produces the only warning.
        File.WriteAllText(Path.Combine(main, "steamapps", "appmanifest_5.acf"), new string(' ', 2 * 1024 * 1024 + 1));

        var warnings = new List<string>();
        var games = GameDiscovery.ReadSteam([main], warnings);

        Assert.Equal(31, games.Count);
        Assert.Equal(["A Steam game manifest could not be read."], warnings);
    }

    private string EpicItem(string name, string json)
    {
        string manifests = Path.Combine(_folder, "manifests");
        Directory.CreateDirectory(manifests);
        File.WriteAllText(Path.Combine(manifests, name + ".item"), json);
        return manifests;
    }

    private static string Item(string install, string executable, string app = "Fortnite", bool incomplete = false) =>
        System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["DisplayName"] = "Epic " + app, ["InstallLocation"] = install, ["LaunchExecutable"] = executable,
            ["CatalogNamespace"] = "ns", ["CatalogItemId"] = "item" + app, ["AppName"] = app, ["bIsIncompleteInstall"] = incomplete
        });

    [Fact]
    public void EpicReadsCompleteManifestsWhoseExecutableStaysInsideTheInstallFolder()
    {
        string install = Path.Combine(_folder, "epic", "Game");
        Directory.CreateDirectory(Path.Combine(install, "bin"));
        File.WriteAllText(Path.Combine(install, "bin", "game.exe"), "");
        File.WriteAllText(Path.Combine(_folder, "epic", "outside.exe"), "");
        // Both separator forms name the same Fortnite install, and the result holds a single
        // entry.
        EpicItem("a", Item(install, "bin\\game.exe"));
        EpicItem("b", Item(install, "bin/game.exe"));
        // Skipped without a warning: an incomplete install, an executable outside the install
        // folder, a missing executable, and an app name containing a colon.
        EpicItem("c", Item(install, "bin/game.exe", "Partial", incomplete: true));
        EpicItem("d", Item(install, "../outside.exe", "Escape"));
        EpicItem("e", Item(install, "bin/missing.exe", "Missing"));
        EpicItem("f", Item(install, "bin/game.exe", "Bad:Name"));
        // Text that isn't JSON is the one manifest that produces a warning.
        string manifests = EpicItem("g", "{ not json");

        var warnings = new List<string>();
        var game = Assert.Single(GameDiscovery.ReadEpic(manifests, warnings));

        // The identity joins "Epic Games" with the namespace, the catalog item id and the app
        // name, separated by colons.
        Assert.Equal(("Epic Fortnite", "Epic Games:ns:itemFortnite:Fortnite"), (game.Name, game.Identity));
        Assert.Equal(Path.Combine(install, "bin", "game.exe"), game.ExecutablePath);
        Assert.Equal(["An Epic Games manifest could not be read."], warnings);
        // A manifests folder that doesn't exist gives an empty result rather than an exception.
        Assert.Empty(GameDiscovery.ReadEpic(Path.Combine(_folder, "none"), warnings));
    }
}
