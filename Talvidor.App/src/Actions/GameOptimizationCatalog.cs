/*
 * Holds the fixed list of game settings preferences and turns each one into an exact file recipe:
 * the settings file path, the key edits with their allowed current values, schema guard values and
 * the process names that block changes. When the type loads, a check builds every file recipe and
 * rejects duplicate IDs, two recipes editing one key, or clashing guard values. Create picks a
 * settings root and a fingerprint delegate by game family: Fortnite through Epic's manifests and
 * an executable hash, the other families through selection helpers. Assess runs each preference
 * through a setting factory and reports whether it can be used and whether it is already applied.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Talvidor.App.Actions;

/// <summary>
/// Keys passed in from outside are always Prefix plus a definition Id. Find, Recipe, Create and
/// Resolve all expect that form, and each throws InvalidDataException for a key that matches no
/// definition.
/// </summary>
public static class GameOptimizationCatalog
{
    /// <summary>
    /// A full key is this prefix followed by the definition Id, for example
    /// "game-config:fortnite-lower-effects". Find compares the whole key exactly, so a key without
    /// the prefix is rejected.
    /// </summary>
    internal const string Prefix = "game-config:";
    /// <summary>
    /// This section holds the Fortnite VSync and motion blur edits. It also holds the
    /// FortniteReleaseVersion guard that all three Fortnite recipes require.
    /// </summary>
    internal const string FortniteSection = "/Script/FortniteGame.FortGameUserSettings";
    /// <summary>
    /// This path is relative to the LocalApplicationData root that Create passes for Fortnite. It
    /// uses forward slashes, and ValidateRecipes also turns backslashes into forward slashes before
    /// comparing paths.
    /// </summary>
    internal const string FortniteRelativePath = @"FortniteGame/Saved/Config/WindowsClient/GameUserSettings.ini";
    /// <summary>
    /// ReadFortniteInstallation compares the manifest's AppVersionString against this string with
    /// plain equality. Any other build, even one that differs only in letter case, stops every
    /// Fortnite preference.
    /// </summary>
    internal const string SupportedFortniteBuild = "++Fortnite+Release-42.40-CL-59086525-Windows";
    /// <summary>
    /// The Minecraft recipes require the options file's flat "version" key to hold exactly this
    /// value, as a schema guard.
    /// </summary>
    internal const string SupportedMinecraftOptionsVersion = "5023";
    /// <summary>
    /// These notes are passed as the last constructor argument of the definitions that use them.
    /// Only the text differs between them.
    /// </summary>
    private const string Restart = "Close Fortnite before applying or restoring. Reopen it and review the saved preferences in Settings. FPS and latency benefits have not been measured.";
    private const string CompatibleRestart = "Config-compatible preference; in-game acceptance has not been tested for this title. Close the game before applying or restoring. Review the result in the game after reopening. No FPS benefit is claimed.";
    private const string LeagueRestart = "Config-compatible preference; in-game acceptance has not been tested for this title. Close League of Legends and the League and Riot clients before applying or restoring. Review the result in the game after reopening. No FPS benefit is claimed.";
    private const string MinecraftRestart = "Config-compatible Java Edition preference; in-game acceptance is untested. Supports the Java 26.3 options schema; other versions are unavailable. Close Minecraft, Minecraft Launcher and all Java applications before applying or restoring; the process guard conservatively blocks any running java.exe or javaw.exe. Review the result after reopening. No FPS benefit is claimed.";
    private const string Tf2Restart = "Config-compatible preference; current in-game acceptance is untested. Only the existing default Steam folder is supported. Close Team Fortress 2 and Steam before applying or restoring; the known-process guard also blocks Steam because synchronization may change the file. Custom scripts, launch options or synchronization may override the saved preference. Review the result after reopening. No FPS benefit is claimed.";
    private const string DestinyRestart = "Manual display compatibility preference; in-game acceptance is untested. Bungie documents windowed mode for startup problems. The supported XML structure is a restrictive inferred fixture, not a verified current retail schema. Close Destiny 2, Steam and Epic Games Launcher before applying or restoring; the known-process guard conservatively blocks these clients. Review display mode after reopening. No FPS benefit is claimed.";
    private const string RobloxRestart = "Manual graphics preference; in-game acceptance is untested. Quality level 1 changes Automatic to manual when Automatic (0) was saved. The supported XML shape is a restrictive inferred fixture, not a verified current retail schema. Close Roblox Player and Studio before applying or restoring. Review graphics mode and quality after reopening. No FPS benefit is claimed.";
    private const string SmiteRestart = "Manual SMITE (original) preference; current retail schema and in-game acceptance are untested. The title-specific path and its association with the engine key are inferred compatibility requirements. SMITE 2 is unsupported. Close SMITE, Hi-Rez Launcher, Steam and Epic Games Launcher before applying or restoring; known-process guards are conservative and not exhaustive. Review VSync after reopening. VSync off can cause screen tearing and increase GPU load. No FPS benefit is claimed.";
    private const string Cs2Restart = "Manual graphics preference; current retail schema and in-game acceptance are untested. The supported saved format is a restrictive inferred fixture. Only one existing numeric Steam profile in the default Steam folder is supported. Close Counter-Strike 2 and Steam before applying or restoring; synchronization may change the file. Review shader detail after reopening. No FPS benefit is claimed.";
    private const string ApexRestart = "Manual graphics preference; current retail schema and in-game acceptance are untested. The saved VideoConfig wrapper and path association are inferred compatibility requirements. Only an existing configuration below the current Windows Saved Games known folder is supported. Close Apex Legends, EA app, Origin and Steam before applying or restoring; known-process guards are conservative and not exhaustive. Review model detail after reopening. No FPS benefit is claimed.";
    private const string OverwatchRestart = "Manual graphics preference; current retail schema and in-game acceptance are untested. The quoted Render.13 format is inferred from an older independent editor. Only an existing configuration below the current Windows Documents known folder is supported. Close Overwatch, Battle.net and Steam before applying or restoring; known-process guards are conservative and not exhaustive. Review VSync after reopening. VSync off can cause screen tearing and increase GPU load. No FPS benefit is claimed.";
    private const string HaloRestart = "Manual display compatibility preference; current retail schema and in-game acceptance are untested. HDR off requests SDR output and reduces dynamic range on an HDR display. Only the fixed Windows Steam settings location with the supported inferred version 1 HDR wrapper is eligible; Microsoft Store and ambiguous distributions are unsupported. Close Halo Infinite and Steam before applying or restoring; known-process guards are conservative and not exhaustive. Review HDR Output after reopening. No FPS benefit is claimed.";

    /// <summary>
    /// Builds the two Unreal-style definitions for a game. The Id suffix is what the rest of this
    /// class tests: for example, ("pubg", …, textures: true) gives "pubg-lower-textures".
    /// CompatibleGameId maps the "pubg-" prefix to a game, and AdditionalRecipe tests
    /// EndsWith("-lower-textures") to pick the texture edit instead of the three shadow,
    /// post-processing and effects edits.
    /// </summary>
    private static GameOptimizationDefinition UnrealPreference(string game, string title, bool textures) => new(
        game + (textures ? "-lower-textures" : "-lower-effects"),
        title + (textures ? " · Lower textures" : " · Lower effects"),
        title,
        textures
            ? "Set existing Unreal texture quality to Low (0). Texture detail may decrease. Config compatibility is checked; this game's runtime behavior is untested."
            : "Set existing Unreal shadow, post-processing and effects quality to Low (0). Each game can customize these quality groups. Config compatibility is checked; this game's runtime behavior is untested.",
        "Manual preference · reduced visual quality · runtime untested",
        textures ? "Texture quality Low (0)" : "Shadow, post-processing, effects quality Low (0)",
        CompatibleRestart);

    /// <summary>
    /// Assess reports the preferences in this order. Ids must be unique, because Find uses
    /// SingleOrDefault, which throws on a second match, and the static constructor also checks
    /// uniqueness. The Genshin entry is supplied by GenshinRegistrySetting rather than built here.
    /// </summary>
    public static IReadOnlyList<GameOptimizationDefinition> Definitions { get; } = Array.AsReadOnly<GameOptimizationDefinition>(
    [
        new(
            "fortnite-lower-effects",
            "Fortnite · VSync off and lower effects",
            "Fortnite",
            "Turn off VSync, disable shadows and set post processing and effects quality to Low in the existing game settings file. Resolution, frame limit and rendering mode are kept.",
            "Preference · lower visual quality; VSync off can cause screen tearing",
            "VSync off · shadows Off · post processing and effects Low",
            Restart),
        new(
            "fortnite-lower-detail",
            "Fortnite · Lower view distance and textures",
            "Fortnite",
            "Set view distance to Near and texture quality to Low in the existing game settings file. Scene detail and texture sharpness may decrease. Resolution, frame limit and rendering mode are kept.",
            "Preference · reduced scene detail and texture quality",
            "View distance Near · textures Low",
            Restart),
        new(
            "fortnite-motion-blur-off",
            "Fortnite · Motion blur off",
            "Fortnite",
            "Turn off motion blur in the existing game settings file. This changes motion appearance; an FPS benefit has not been measured.",
            "Preference · changes motion appearance",
            "Motion blur off",
            Restart),
        UnrealPreference("pubg", "PUBG: BATTLEGROUNDS", textures: false),
        UnrealPreference("pubg", "PUBG: BATTLEGROUNDS", textures: true),
        UnrealPreference("dead-by-daylight", "Dead by Daylight", textures: false),
        UnrealPreference("dead-by-daylight", "Dead by Daylight", textures: true),
        UnrealPreference("valorant", "VALORANT", textures: false),
        UnrealPreference("valorant", "VALORANT", textures: true),
        new(
            "osu-lower-effects",
            "osu! stable · Reduce visual effects",
            "osu! stable",
            "Enable the documented MyPcSucks preference to reduce fancy graphics. Only an existing current-user config in the default osu! installation is supported. Runtime acceptance is untested.",
            "Manual preference · reduced visual effects · runtime untested",
            "Reduced effects On",
            CompatibleRestart),
        new(
            "osu-sd-skin",
            "osu! stable · Use SD skin graphics",
            "osu! stable",
            "Enable the documented LowResolution preference to use SD skin elements. This overrides HighResolution without changing its saved value. Runtime acceptance is untested.",
            "Manual preference · lower skin detail · runtime untested",
            "SD skin graphics On",
            CompatibleRestart),
        new(
            "league-of-legends-fxaa-off",
            "League of Legends · FXAA off",
            "League of Legends",
            "Turn off the existing FXAA preference. Edges may look more jagged. Only the existing default installation is supported; its presence does not verify the game build. Runtime acceptance is untested.",
            "Manual preference · reduced anti-aliasing · runtime untested",
            "FXAA off",
            LeagueRestart),
        new(
            "league-of-legends-vsync-off",
            "League of Legends · VSync off",
            "League of Legends",
            "Turn off the existing vertical sync preference. Screen tearing may occur. Only the existing default installation is supported; its presence does not verify the game build. Runtime acceptance is untested.",
            "Manual preference · screen tearing possible · runtime untested",
            "VSync off",
            LeagueRestart),
        new(
            "rocket-league-motion-blur-off",
            "Rocket League · Motion blur off",
            "Rocket League",
            "Turn off the existing engine motion blur preference in the local Documents configuration. Rocket League may ignore this engine preference. Config compatibility is checked; runtime acceptance is untested.",
            "Manual preference · changes motion appearance · runtime untested",
            "Motion blur off",
            CompatibleRestart),
        new(
            "rocket-league-depth-of-field-off",
            "Rocket League · Depth of field off",
            "Rocket League",
            "Turn off the existing engine depth of field preference in the local Documents configuration. Rocket League may ignore this engine preference. Config compatibility is checked; runtime acceptance is untested.",
            "Manual preference · changes focus effects · runtime untested",
            "Depth of field off",
            CompatibleRestart),
        new(
            "minecraft-java-vsync-off",
            "Minecraft Java Edition · VSync off",
            "Minecraft Java Edition",
            "Turn off the existing VSync preference in the default Java Edition options file. Screen tearing may occur. Custom game directories, launcher profiles and modded configurations have not been validated. Runtime acceptance is untested.",
            "Manual preference · screen tearing possible · runtime untested",
            "VSync off",
            MinecraftRestart),
        new(
            "minecraft-java-entity-shadows-off",
            "Minecraft Java Edition · Entity shadows off",
            "Minecraft Java Edition",
            "Turn off the existing entity shadows preference in the default Java Edition options file. Entity shadows may disappear. Custom game directories, launcher profiles and modded configurations have not been validated. Runtime acceptance is untested.",
            "Manual preference · reduced visual detail · runtime untested",
            "Entity shadows off",
            MinecraftRestart),
        new(
            "minecraft-java-minimal-particles",
            "Minecraft Java Edition · Minimal particles",
            "Minecraft Java Edition",
            "Set the existing particles preference to Minimal (2) in the default Java Edition options file. Fewer particle effects may appear. Custom game directories, launcher profiles and modded configurations have not been validated. Runtime acceptance is untested.",
            "Manual preference · reduced particle effects · runtime untested",
            "Particles Minimal (2)",
            MinecraftRestart),
        new(
            "tf2-water-force-off",
            "Team Fortress 2 · Stop forcing expensive water",
            "Team Fortress 2",
            "Stop forcing expensive water rendering in the existing settings file. Map materials may still require it. Only the existing default Steam configuration is supported; files with custom scripts or unsupported formatting are unavailable. Current in-game acceptance is untested.",
            "Manual preference · water appearance may change · runtime untested",
            "Expensive water forcing off (0)",
            Tf2Restart),
        new(
            "tf2-pyro-dof-off",
            "Team Fortress 2 · Pyrovision depth of field off",
            "Team Fortress 2",
            "Turn off the existing Pyrovision depth of field preference. Only the existing default Steam configuration is supported; files with custom scripts or unsupported formatting are unavailable. Current in-game acceptance is untested.",
            "Manual preference · Pyrovision focus effects may change · runtime untested",
            "Pyrovision depth of field off (0)",
            Tf2Restart),
        new(
            "destiny-2-windowed-mode",
            "Destiny 2 · Windowed mode (display compatibility)",
            "Destiny 2",
            "Set the existing window mode preference to Windowed (0), which Bungie documents for startup problems. Display behavior changes. Only an existing default CVARS.xml with the supported inferred structure is eligible; current retail schema and in-game acceptance are untested.",
            "Manual display compatibility preference · changes display mode · runtime untested",
            "Windowed mode (0)",
            DestinyRestart),
        new(
            "roblox-low-graphics-quality",
            "Roblox · Low graphics quality",
            "Roblox",
            "Set the existing saved graphics quality to manual Quality level 1. Automatic (0) becomes manual, and visual detail may decrease. Only the existing default settings file with the supported inferred XML structure is eligible; current retail schema and in-game acceptance are untested.",
            "Manual graphics preference · reduced visual quality · Automatic becomes manual · runtime untested",
            "Manual Quality level 1",
            RobloxRestart),
        new(
            "smite-vsync-off",
            "SMITE (original) · VSync off",
            "SMITE (original)",
            "Turn off the existing engine VSync preference for the original SMITE. Hi-Rez documents disabling the in-game setting; the title-specific saved path and engine-key association are inferred. Current retail schema and runtime acceptance are untested. SMITE 2 is unsupported.",
            "Manual preference · screen tearing and increased GPU load possible · inferred format · runtime untested",
            "VSync off",
            SmiteRestart),
        new(
            "cs2-low-shader-detail",
            "Counter-Strike 2 · Low shader detail",
            "Counter-Strike 2",
            "Set the existing shader detail preference to Low (0). Visual detail may decrease. Only an existing configuration in one numeric profile under the default Steam folder with the supported inferred saved format is eligible; current retail schema and runtime acceptance are untested.",
            "Manual graphics preference · reduced visual detail · inferred format · runtime untested",
            "Shader detail Low (0)",
            Cs2Restart),
        new(
            "apex-low-model-detail",
            "Apex Legends · Low model detail",
            "Apex Legends",
            "Set the existing model detail preference to Low (0.6). Model detail may decrease. Only the existing Saved Games configuration with the supported inferred VideoConfig format is eligible; installation, current retail schema and runtime acceptance are untested.",
            "Manual graphics preference · reduced model detail · inferred format · runtime untested",
            "Model detail Low (0.6)",
            ApexRestart),
        new(
            "overwatch-vsync-off",
            "Overwatch · VSync off",
            "Overwatch",
            "Turn off the existing VSync preference. Screen tearing and increased GPU load are possible. Only the existing Documents configuration with the supported older inferred quoted format is eligible; installation, current retail schema and runtime acceptance are untested.",
            "Manual graphics preference · screen tearing and increased GPU load possible · inferred format · runtime untested",
            "VSync off",
            OverwatchRestart),
        new(
            "halo-infinite-hdr-off",
            "Halo Infinite · HDR off (display compatibility)",
            "Halo Infinite",
            "Turn off the existing HDR output preference, requesting SDR output. Dynamic range may decrease on HDR displays. Only the fixed Steam settings file with the supported inferred HDR wrapper is eligible; installation, current retail schema and runtime acceptance are untested.",
            "Manual display compatibility preference · SDR output and reduced dynamic range · runtime untested",
            "HDR output Off (SDR)",
            HaloRestart),
        GenshinRegistrySetting.Definition,
        new(
            "dota-2-vsync-off",
            "Dota 2 · VSync off",
            "Dota 2",
            "Turn off the existing saved VSync preference. Screen tearing and increased GPU load are possible. Only one numeric profile in the default Steam folder with the restricted inferred video format is eligible; game build and runtime acceptance are untested.",
            "Manual preference · screen tearing possible · inferred format · runtime untested",
            "VSync off (0)",
            "Close Dota 2 and Steam before applying or restoring. The Version=0 and setting.version=1 markers restrict the inferred format; they do not verify the installed build. Synchronization or launch options may override the saved preference. Review VSync after reopening. No FPS benefit is claimed.")]);

    /// <summary>
    /// Static field initializers run before this body, so Definitions is already filled when Recipe
    /// and Find are called here. If validation throws, the type fails to initialize, and every
    /// later use of the class fails too.
    /// </summary>
    static GameOptimizationCatalog()
    {
        // The Genshin preference is left out because Resolve routes its key to
        // GenshinRegistrySetting, not to a file recipe. Every other definition is turned into its
        // recipe, so an unknown Id or a conflicting edit is caught at load time.
        ValidateRecipes([.. Definitions.Where(d => d.Id != "genshin-vsync-off")
            .Select(definition => Recipe(Prefix + definition.Id))]);
    }

    /// <summary>
    /// Fortnite recipes are built here, and all other families go to AdditionalRecipe. Each
    /// GameConfigEdit holds a section, a key, the target value and the list of values the key may
    /// currently hold. Fortnite quality groups, for example, accept "0" through "4" and are set to
    /// "0".
    /// </summary>
    internal static GameConfigDefinition Recipe(string key)
    {
        // Find runs first, so an unknown key throws before any recipe is built.
        var definition = Find(key);
        if (!definition.Id.StartsWith("fortnite-", StringComparison.Ordinal)) return AdditionalRecipe(definition);
        // The switch arm is chosen by Id. The default arm throws, so a new "fortnite-" definition
        // without an arm here fails type initialization.
        GameConfigEdit[] edits = definition.Id switch
        {
            "fortnite-lower-effects" =>
            [
                new GameConfigEdit(FortniteSection, "bUseVSync", "False", ["True", "False"]),
                new GameConfigEdit("ScalabilityGroups", "sg.ShadowQuality", "0", ["0", "1", "2", "3", "4"]),
                new GameConfigEdit("ScalabilityGroups", "sg.PostProcessQuality", "0", ["0", "1", "2", "3", "4"]),
                new GameConfigEdit("ScalabilityGroups", "sg.EffectsQuality", "0", ["0", "1", "2", "3", "4"])
            ],
            "fortnite-lower-detail" =>
            [
                new GameConfigEdit("ScalabilityGroups", "sg.ViewDistanceQuality", "0", ["0", "1", "2", "3", "4"]),
                new GameConfigEdit("ScalabilityGroups", "sg.TextureQuality", "0", ["0", "1", "2", "3", "4"])
            ],
            "fortnite-motion-blur-off" => [new GameConfigEdit(FortniteSection, "bMotionBlur", "False", ["True", "False"])],
            _ => throw new InvalidDataException("Unknown game configuration recipe."),
        };
        // Every Fortnite recipe also requires FortniteReleaseVersion to be "14" in the game user
        // settings section. Because all three recipes require the same value, ValidateRecipes
        // accepts the shared guard. The executable list covers the anti-cheat variants and the
        // launcher, and these names feed the running-process check in Create.
        return new(definition.Id, definition.Title, FortniteRelativePath,
            ["FortniteClient-Win64-Shipping.exe", "FortniteClient-Win64-Shipping_EAC.exe",
                "FortniteClient-Win64-Shipping_EAC_EOS.exe", "FortniteClient-Win64-Shipping_BE.exe",
                "FortniteLauncher.exe"], edits,
            [new(FortniteSection, "FortniteReleaseVersion", "14")],
            false, GameConfigDialect.Ini);
    }

    /// <summary>
    /// Only the Unreal-style families built by UnrealPreference map to a game. Every other Id gives
    /// null, which AdditionalRecipe and CreateCompatible treat as "not one of these families".
    /// </summary>
    internal static string? CompatibleGameId(string id) => id switch
    {
        _ when id.StartsWith("pubg-", StringComparison.Ordinal) => "pubg",
        _ when id.StartsWith("dead-by-daylight-", StringComparison.Ordinal) => "dead-by-daylight",
        _ when id.StartsWith("valorant-", StringComparison.Ordinal) => "valorant",
        _ => null,
    };

    /// <summary>
    /// Families are tried in this order: those that AdditionalGameConfigSelection recognizes, then
    /// osu!, then the Unreal-style families. Anything else throws InvalidDataException.
    /// </summary>
    private static GameConfigDefinition AdditionalRecipe(GameOptimizationDefinition definition)
    {
        // A non-null value selects a family whose path comes from a selection helper. A null value
        // falls through to the osu! and Unreal-style handling below.
        var selectedGame = AdditionalGameConfigSelection.GameId(definition.Id);
        // The TF2 and Minecraft recipes use an empty section because their settings files are flat
        // key lists, and they pass true where the other explicit recipes pass false. The Minecraft
        // particles edit sets "2" from the allowed values "0", "1" and "2". The other Minecraft
        // edits set "false" and allow only "true" or "false". The default arm serves League of
        // Legends and Rocket League: it picks the process list by game and throws for any unlisted
        // Id.
        if (selectedGame is not null) return selectedGame switch
        {
            "dota-2" => new(definition.Id, definition.Title, DotaVideoConfigSelection.RelativePath, ["dota2.exe", "steam.exe"],
                [new("video.cfg", "setting.mat_vsync", "0", ["0", "1"])],
                [new("video.cfg", "Version", "0"),
                    new("video.cfg", "setting.version", "1")], false, GameConfigDialect.DotaVideo),
            "halo-infinite" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["HaloInfinite.exe", "steam.exe"],
                [new("spec_control_hdr_wcg", "value", "0", ["0", "1"])],
                [new("spec_control_hdr_wcg", "version", "1")], false, GameConfigDialect.HaloSettingsJson),
            "apex-legends" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["r5apex.exe", "r5apex_dx12.exe", "EAAntiCheat.GameServiceLauncher.exe", "EADesktop.exe",
                    "EALauncher.exe", "Origin.exe", "steam.exe"], [new("VideoConfig", "setting.r_lod_switch_scale", "0.6",
                        ["0.6", "0.8", "1"])], null, false, GameConfigDialect.ApexVideo),
            "overwatch" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["Overwatch.exe", "Overwatch Launcher.exe", "Battle.net.exe", "Battle.net Launcher.exe", "Agent.exe",
                    "steam.exe"], [new("Render.13", "VerticalSyncEnabled", "0", ["0", "1"])], null, false,
                GameConfigDialect.OverwatchQuotedIni),
            "cs2" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["cs2.exe", "steam.exe"], [new("video.cfg", "setting.shaderquality", "0", ["0", "1"])], null, false,
                GameConfigDialect.KeyValuesVideo),
            "smite" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["Smite.exe", "SmiteEAC.exe", "HiRezLauncherUI.exe", "steam.exe", "EpicGamesLauncher.exe"],
                [new("SystemSettings", "UseVSync", "False", ["True", "False"])], null, false, GameConfigDialect.Ini),
            "roblox" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["RobloxPlayerBeta.exe", "RobloxPlayer.exe", "RobloxStudioBeta.exe", "RobloxStudio.exe", "Roblox.exe"],
                [new("UserGameSettings", "SavedQualityLevel", "1",
                    ["0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10"])], null, false, GameConfigDialect.RobloxXml),
            "destiny-2" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["destiny2.exe", "steam.exe", "EpicGamesLauncher.exe"],
                [new("graphics", "window_mode", "0", ["0", "1", "2", "3"])], null, false,
                GameConfigDialect.CvarXml),
            "team-fortress-2" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["tf_win64.exe", "hl2.exe", "tf.exe", "steam.exe"],
                [new("", definition.Id switch
                {
                    "tf2-water-force-off" => "r_waterforceexpensive",
                    "tf2-pyro-dof-off" => "pyro_dof",
                    _ => throw new InvalidDataException("Unknown game configuration recipe."),
                }, "0", ["0", "1"])],
                null, true, GameConfigDialect.SourceConsole),
            "minecraft-java" => new(definition.Id, definition.Title, AdditionalGameConfigSelection.RelativePath(selectedGame),
                ["java.exe", "javaw.exe", "MinecraftLauncher.exe"],
                [new("", definition.Id switch
                {
                    "minecraft-java-vsync-off" => "enableVsync",
                    "minecraft-java-entity-shadows-off" => "entityShadows",
                    "minecraft-java-minimal-particles" => "particles",
                    _ => throw new InvalidDataException("Unknown game configuration recipe."),
                }, definition.Id == "minecraft-java-minimal-particles" ? "2" : "false",
                    definition.Id == "minecraft-java-minimal-particles" ? ["0", "1", "2"] : ["true", "false"])],
                [new("", "version", SupportedMinecraftOptionsVersion)], true,
                GameConfigDialect.ColonFlat),
            _ => new(definition.Id, definition.Title,
            AdditionalGameConfigSelection.RelativePath(selectedGame),
            selectedGame == "league-of-legends"
                ? ["League of Legends.exe", "LeagueClient.exe", "LeagueClientUx.exe", "LeagueClientUxRender.exe", "LeagueClientUxRenderer.exe", "RiotClientServices.exe"]
                : ["RocketLeague.exe", "RocketLeague_EAC.exe"], [definition.Id switch
                {
                    "league-of-legends-fxaa-off" => new GameConfigEdit("Performance", "EnableFXAA", "0", ["0", "1"]),
                    "league-of-legends-vsync-off" => new GameConfigEdit("General", "WaitForVerticalSync", "0", ["0", "1"]),
                    "rocket-league-motion-blur-off" => new GameConfigEdit("SystemSettings", "MotionBlur", "False", ["True", "False"]),
                    "rocket-league-depth-of-field-off" => new GameConfigEdit("SystemSettings", "DepthOfField", "False", ["True", "False"]),
                    _ => throw new InvalidDataException("Unknown game configuration recipe."),
                }], null)
        };
        // The osu! file name includes the current Windows user name, so a user named Player gives
        // "osu!/osu!.Player.cfg". Both osu! edits set a flat key to "1" and accept only "0" or
        // "1".
        if (definition.Id.StartsWith("osu-", StringComparison.Ordinal))
            return new(definition.Id, definition.Title, @"osu!/osu!." + Environment.UserName + ".cfg", ["osu!.exe"],
                [new("", definition.Id == "osu-lower-effects" ? "MyPcSucks" : "LowResolution", "1", ["0", "1"])],
                null, true, GameConfigDialect.Ini);
        // At this point only the pubg, dead-by-daylight and valorant prefixes remain valid. Any
        // other Id throws here, and that includes a Genshin key if one reaches this method.
        var game = CompatibleGameId(definition.Id) ?? throw new InvalidDataException("Unknown game configuration recipe.");
        // The default arm is the VALORANT path, because the throw above means only valorant can
        // reach it. CreateCompatible later replaces this path with the one that
        // GameConfigSelection resolves.
        var path = game switch
        {
            "pubg" => @"TslGame/Saved/Config/WindowsNoEditor/GameUserSettings.ini",
            "dead-by-daylight" => @"DeadByDaylight/Saved/Config/WindowsNoEditor/GameUserSettings.ini",
            _ => @"VALORANT/Saved/Config/account/Windows/GameUserSettings.ini",
        };
        // The default arm is the VALORANT process list, and it includes the Riot client.
        string[] executables = game switch
        {
            "pubg" => ["TslGame.exe", "TslGame_BE.exe", "TslGame_EAC.exe"],
            "dead-by-daylight" => ["DeadByDaylight.exe", "DeadByDaylight-Win64-Shipping.exe", "DeadByDaylight-WinGDK-Shipping.exe"],
            _ => ["VALORANT.exe", "VALORANT-Win64-Shipping.exe", "RiotClientServices.exe"],
        };
        // Texture recipes edit only sg.TextureQuality. Effects recipes edit shadow,
        // post-processing and effects quality, so the two recipes for one game never touch the
        // same key.
        GameConfigEdit[] cvars = definition.Id.EndsWith("-lower-textures", StringComparison.Ordinal)
            ? [new("ScalabilityGroups", "sg.TextureQuality", "0", ["0", "1", "2", "3", "4"])]
            : [new("ScalabilityGroups", "sg.ShadowQuality", "0", ["0", "1", "2", "3", "4"]),
                new("ScalabilityGroups", "sg.PostProcessQuality", "0", ["0", "1", "2", "3", "4"]),
                new("ScalabilityGroups", "sg.EffectsQuality", "0", ["0", "1", "2", "3", "4"])];
        // This short constructor form leaves the guard values, the flag and the dialect to the
        // record's defaults.
        return new(definition.Id, definition.Title, path, executables, cvars);
    }

    /// <summary>
    /// Each edit and each required guard value becomes a rule keyed by normalized path, section and
    /// key. Backslashes become forward slashes and the comparison ignores case. Within one group,
    /// at most one rule may be an edit, and an edit must be the group's only rule. A group made
    /// only of guards must agree on one value, ignoring case. The three Fortnite
    /// "FortniteReleaseVersion = 14" guards pass, whereas a second recipe editing sg.TextureQuality
    /// in the same file would throw.
    /// </summary>
    internal static void ValidateRecipes(IReadOnlyList<GameConfigDefinition> recipes)
    {
        // Comparing the distinct Id count with the list count catches any repeat. For example, two
        // recipes with the Id "a" give a distinct count of 1 against a list count of 2.
        if (recipes.Select(recipe => recipe.Id).Distinct(StringComparer.Ordinal).Count() != recipes.Count)
            throw new InvalidDataException("Game configuration recipe IDs must be unique.");
        // A null RequiredValues counts as no guards. IsEdit separates keys that are written from
        // keys that are only checked.
        var rules = recipes.SelectMany(recipe => recipe.Edits.Select(edit => (edit, IsEdit: true))
            .Concat((recipe.RequiredValues ?? []).Select(edit => (edit, IsEdit: false)))
            .Select(rule => (Path: recipe.RelativePath.Replace('\\', '/').ToUpperInvariant(),
                Section: rule.edit.Section.ToUpperInvariant(), Key: rule.edit.Key.ToUpperInvariant(),
                Value: rule.edit.Value, IsEdit: rule.IsEdit)));
        // The group key compares the path, the section and the key, each upper-cased.
        foreach (var group in rules.GroupBy(rule => (rule.Path, rule.Section, rule.Key)))
        {
            // Writing to a key that another recipe uses as a guard would make that recipe's guard
            // fail after this one is applied. That is why an edit must stand alone in its group.
            var edits = group.Count(rule => rule.IsEdit);
            // Because && binds tighter than ||, this reads as: more than one edit, or exactly one
            // edit alongside any other rule.
            if (edits > 1 || edits == 1 && group.Count() != 1)
                throw new InvalidDataException("Game configuration recipes cannot share edited keys or edit a schema guard.");
            // The value comparison ignores case, so guard values of "True" and "true" count as the
            // same.
            if (edits == 0 && group.Select(rule => rule.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                throw new InvalidDataException("Game configuration recipes cannot require conflicting schema guards for one file.");
        }
    }

    /// <summary>
    /// A key that matches no definition, or that lacks the prefix, throws InvalidDataException. A
    /// duplicate Id would make SingleOrDefault throw InvalidOperationException instead.
    /// </summary>
    internal static GameOptimizationDefinition Find(string key) => Definitions.SingleOrDefault(d => key == Prefix + d.Id)
        ?? throw new InvalidDataException("Unknown game settings preference. Choose a supported game from the catalog.");

    /// <summary>
    /// The public form uses Resolve. Each key therefore gets the Genshin registry setting or a
    /// file-based ExactGameConfigSetting.
    /// </summary>
    public static IReadOnlyList<GameOptimizationAssessment> Assess() => Assess(Resolve);

    /// <summary>
    /// The factory parameter lets callers supply the settings used for each key. The result has one
    /// entry per definition, in catalog order.
    /// </summary>
    internal static IReadOnlyList<GameOptimizationAssessment> Assess(Func<string, IOptimizationSetting> create)
    {
        return [.. Definitions.Select(definition =>
        {
            // Each definition is handled on its own, so a recoverable failure makes only that
            // entry unavailable. Exceptions that OptimizationEngine.Recoverable rejects leave the
            // whole scan.
            try
            {
                // Creating the setting already runs its first availability checks, for example
                // installation, location and running-process checks for file settings.
                var setting = create(Prefix + definition.Id);
                // The value read here is used both for the desired-state test and for the
                // description shown to the user.
                var before = setting.Read();
                // When the current state already matches the target, the message below says that
                // no write is needed.
                var wanted = IsDesired(setting, before);
                // Fortnite availability includes a verified installation and build. The other
                // families only match the config file, so their message says that installation and
                // build are not verified.
                var installed = definition.Id.StartsWith("fortnite-", StringComparison.Ordinal)
                    ? "The installed game and existing configuration match the supported schema."
                    : "The existing config matches this preference's keys and values. This does not verify installation, active account, game build or runtime acceptance.";
                // The second argument is true for a usable preference. The catch below passes
                // false, with "Unavailable" and the exception message.
                return new GameOptimizationAssessment(definition, true, wanted, setting.Describe(before),
                    wanted ? "The requested values are already saved. No settings write is needed."
                        : installed + " An exact original will be saved before applying.");
            }
            catch (Exception exception) when (OptimizationEngine.Recoverable(exception))
            {
                // The exception message becomes the text the user sees, so the messages thrown in
                // this class are written for end users.
                return new(definition, false, false, "Unavailable", exception.Message);
            }
        })];
    }

    /// <summary>
    /// Recipe runs before the platform check, so an unknown key reports InvalidDataException even
    /// outside Windows. The order of the family checks below matters: selection-based families
    /// first, then the Unreal-style and osu! families, and Fortnite last.
    /// </summary>
    internal static ExactGameConfigSetting Create(string key)
    {
        var recipe = Recipe(key);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Game settings require Windows and a verified installed game.");
        // This uses the same family test that AdditionalRecipe uses, so the recipe and the setting
        // agree on the family.
        var selectedGame = AdditionalGameConfigSelection.GameId(recipe.Id);
        if (selectedGame is not null) return CreateAdditional(recipe, selectedGame);
        if (!recipe.Id.StartsWith("fortnite-", StringComparison.Ordinal)) return CreateCompatible(recipe);
        // Epic's launcher keeps its installation manifests under the common application data
        // folder. Path.Combine joins the span of parts into a single path.
        ReadOnlySpan<string> parts = [Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests"];
        var manifests = Path.Combine(parts);
        // Each call to this function repeats the running-process check and the full manifest scan.
        // The fingerprint returned therefore changes whenever the install root, the build string
        // or the executable's bytes change.
        string Fingerprint()
        {
            foreach (var name in recipe.GameExecutableNames)
            {
                // Every name in GameExecutableNames is checked, including FortniteLauncher.exe.
                if (NativeGameConfigFileStore.IsRunning(Path.GetFileNameWithoutExtension(name))) throw new InvalidOperationException("Close Fortnite before reviewing, changing or restoring its configuration.");
            }
            // Only the fingerprint is used here. The rest of the installation record is discarded.
            return ReadFortniteInstallation(manifests).Fingerprint;
        }
        // The first call here makes Create throw at once when Fortnite is running, not installed,
        // ambiguous or an unsupported build. No setting object is returned in those cases.
        Fingerprint();
        // For Fortnite, the settings file is resolved relative to LocalApplicationData, and the
        // function is passed in as the fingerprint delegate.
        return new(recipe, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null, Fingerprint);
    }

    /// <summary>
    /// The location is resolved once. Each later fingerprint call resolves it again and requires
    /// the same full path and root, so a settings file that moves or is reselected stops further
    /// use.
    /// </summary>
    private static ExactGameConfigSetting CreateAdditional(GameConfigDefinition recipe, string game)
    {
        var selected = AdditionalGameConfigSelection.Resolve(game);
        string Fingerprint()
        {
            var current = AdditionalGameConfigSelection.Resolve(game);
            // Both comparisons ignore case because Windows paths are compared without case.
            if (!current.FullPath.Equals(selected.FullPath, StringComparison.OrdinalIgnoreCase)
                || !current.TrustedRoot.Equals(selected.TrustedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The game configuration location changed. Its current contents were kept.");
            // Normalizing to forward slashes and upper case keeps the fingerprint stable across
            // letter-case differences. For example, game "cs2" with a full path of
            // C:\Steam\cfg\video.cfg gives "existing-config-v2:cs2:C:/STEAM/CFG/VIDEO.CFG".
            return "existing-config-v2:" + game + ":" + current.FullPath.Replace('\\', '/').ToUpperInvariant();
        }
        // The first call makes a missing or unsupported location throw before the setting is
        // built.
        Fingerprint();
        return new(recipe, selected.TrustedRoot, null, Fingerprint);
    }

    /// <summary>
    /// This handles the Unreal-style families and osu!. Both use LocalApplicationData as the root
    /// but check different things.
    /// </summary>
    private static ExactGameConfigSetting CreateCompatible(GameConfigDefinition recipe)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var game = CompatibleGameId(recipe.Id);
        // For pubg, dead-by-daylight and valorant, GameConfigSelection chooses the actual relative
        // path. For osu!, game is null and the recipe's user-specific path is kept.
        var relative = game is null ? recipe.RelativePath : GameConfigSelection.Resolve(root, game);
        // The "with" expression gives a copy of the recipe with the resolved path. The catalog's
        // recipe is left as it was, so ValidateRecipes still sees the fixed path.
        recipe = recipe with { RelativePath = relative };
        string Fingerprint()
        {
            // A later call that resolves to a different path, compared without case, throws rather
            // than writing to a file that was not assessed.
            if (game is not null && !GameConfigSelection.Resolve(root, game).Equals(relative, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The game configuration selection changed. Its current contents were kept.");
            // osu! has no selection helper. Instead, the default game executable must exist under
            // the root, and it and its parent folders must not be links.
            if (game is null)
            {
                var executable = Path.Combine(root, "osu!", "osu!.exe");
                RejectLinks(executable);
                if (!File.Exists(executable)) throw new InvalidOperationException(
                    "The default osu! stable installation is not detected. Custom installation folders are not supported by this preference.");
            }
            // The "v1" prefix separates this fingerprint form from the "v2" form in
            // CreateAdditional. osu! uses the fixed name "osu-stable" because it has no game id.
            // For a user named Player the result is
            // "existing-config-v1:osu-stable:OSU!/OSU!.PLAYER.CFG".
            return "existing-config-v1:" + (game ?? "osu-stable") + ":" + relative.Replace('\\', '/').ToUpperInvariant();
        }
        // The first call makes a changed selection or a missing osu! executable throw before the
        // setting is built.
        Fingerprint();
        return new(recipe, root, null, Fingerprint);
    }

    /// <summary>
    /// Only the exact Genshin key gets the registry-backed setting. Every other key goes through
    /// Create and its Windows and recipe checks.
    /// </summary>
    internal static IOptimizationSetting Resolve(string key) => key == Prefix + "genshin-vsync-off" ? new GenshinRegistrySetting() : Create(key);
    /// <summary>
    /// Only the two provider types are supported. Any other IOptimizationSetting throws rather than
    /// returning a guessed target.
    /// </summary>
    internal static string Target(IOptimizationSetting setting, string before) => setting switch
    { ExactGameConfigSetting exact => exact.Target(before), GenshinRegistrySetting genshin => genshin.Target(before), _ => throw new InvalidDataException("Unknown game preference provider.") };
    /// <summary>
    /// This uses the same type dispatch as Target, so both agree on which providers are supported.
    /// </summary>
    private static bool IsDesired(IOptimizationSetting setting, string before) => setting switch
    { ExactGameConfigSetting exact => exact.IsDesired(before), GenshinRegistrySetting genshin => genshin.IsDesired(before), _ => throw new InvalidDataException("Unknown game preference provider.") };

    /// <summary>
    /// Fingerprint is an uppercase hex SHA-256 of the game name, root, version and executable hash,
    /// built in ReadFortniteInstallation.
    /// </summary>
    internal sealed record Installation(string Root, string Version, string Executable, string Fingerprint);

    /// <summary>
    /// Exactly one Fortnite manifest must pass every check. Zero matches, more than one match, or a
    /// bad manifest of any app ends the scan with an exception.
    /// </summary>
    internal static Installation ReadFortniteInstallation(string manifestsDirectory)
    {
        // A missing manifests folder means that Epic's launcher inventory is absent. The check is
        // reported as Fortnite not being detected.
        if (!Directory.Exists(manifestsDirectory))
            throw new InvalidOperationException("Fortnite is not detected. Install it through Epic Games Launcher, launch it once, then close it and scan again.");
        RejectLinks(manifestsDirectory);
        // Taking 257 entries is enough to detect more than 256 without listing an unbounded
        // folder. Only .item files at the top level are read.
        var files = Directory.EnumerateFiles(manifestsDirectory, "*.item", SearchOption.TopDirectoryOnly).Take(257).ToArray();
        if (files.Length > 256) throw new InvalidDataException("Epic's installation inventory exceeds the supported scan limit.");
        // Only manifests whose AppName is Fortnite and that pass every check become candidates.
        var candidates = new List<Installation>();
        foreach (var file in files)
        {
            // Each manifest is checked for links on its own, as well as through its parent
            // folders.
            RejectLinks(file);
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Every .item file is size-checked and parsed, including those of other apps. An empty
            // file, a file over 128 KiB (131,072 bytes), or malformed JSON in any of them stops
            // the whole scan.
            if (stream.Length <= 0 || stream.Length > 128 * 1024)
                throw new InvalidDataException("Epic's installation inventory contains an unsupported manifest.");
            // A depth limit of 16 bounds how deeply nested a manifest may be. Parsing throws a
            // JsonException when it is exceeded.
            using var document = JsonDocument.Parse(stream, new() { MaxDepth = 16 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Epic's installation inventory contains an invalid manifest.");
            // JsonDocument keeps duplicate property names, so every match is collected. A repeated
            // name throws, and a missing name or a non-string value gives null.
            string? Value(string name)
            {
                var matches = root.EnumerateObject().Where(p => p.Name == name).ToArray();
                if (matches.Length > 1) throw new InvalidDataException("Epic's installation inventory contains ambiguous fields.");
                return matches.Length is 1 && matches[0].Value.ValueKind is JsonValueKind.String ? matches[0].Value.GetString() : null;
            }
            // Manifests for other apps are skipped only after they have parsed and passed the
            // checks above.
            if (Value("AppName") != "Fortnite") continue;
            // The flag must appear exactly once as JSON false. A missing flag, a true value or a
            // string "false" counts as an incomplete install.
            var incomplete = root.EnumerateObject().Where(p => p.Name == "bIsIncompleteInstall").ToArray();
            if (incomplete.Length != 1 || incomplete[0].Value.ValueKind is not JsonValueKind.False)
                throw new InvalidDataException(
                    "Fortnite's Epic manifest does not verify a completed installation. Complete installation before changing settings.");
            var installRoot = Value("InstallLocation");
            var version = Value("AppVersionString");
            // The root must be a fully qualified local path. Relative paths, UNC paths starting
            // with two backslashes, and empty or overlong versions over 512 characters are
            // rejected.
            if (string.IsNullOrWhiteSpace(installRoot) || !Path.IsPathFullyQualified(installRoot)
                || installRoot.StartsWith(@"\\", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(version) || version.Length > 512)
                throw new InvalidDataException("Fortnite's Epic manifest is missing a supported local installation path or build version.");
            // The build is checked before any executable is read, so an unsupported build never
            // triggers the hash.
            if (version != SupportedFortniteBuild)
                throw new InvalidDataException("This Fortnite build has not been verified for these preferences. The existing configuration was kept.");
            // GetFullPath normalizes the root, so the serialized tuple and the link check see a
            // single form of the path.
            installRoot = Path.GetFullPath(installRoot);
            // The shipping executable at its fixed location under the root is the one that is
            // hashed.
            var executable = Path.Combine([installRoot, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe"]);
            RejectLinks(executable);
            var executableInfo = new FileInfo(executable);
            // The size must be between 1 byte and 1 GiB (1,073,741,824 bytes) before the file is
            // opened.
            if (!executableInfo.Exists || executableInfo.Length <= 0 || executableInfo.Length > 1024L * 1024 * 1024)
                throw new InvalidOperationException("Fortnite's installed game executable is unavailable. Complete installation before changing its settings.");
            using var executableStream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length is checked again on the opened stream. The file may change between the
            // FileInfo check and the open, and the hash must cover the bytes that were actually
            // read.
            if (executableStream.Length <= 0 || executableStream.Length > 1024L * 1024 * 1024)
                throw new InvalidDataException("Fortnite's game executable exceeds the supported identity-check size.");
            // The hash covers the whole executable, so a game update changes the fingerprint even
            // when the build string stays the same.
            var executableHash = Convert.ToHexString(SHA256.HashData(executableStream));
            // Serializing the values as a JSON array keeps their boundaries clear. For example, a
            // root ending in "a" followed by "b" and a root ending in "ab" followed by ""
            // serialize differently.
            var tuple = JsonSerializer.Serialize(new[] { "Fortnite", installRoot, version, executableHash });
            candidates.Add(new(installRoot, version, executable, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tuple)))));
        }
        // With no candidates, Fortnite was not found. With several, the duplicate Epic entries
        // make the install ambiguous, and either case stops the preference.
        if (candidates.Count != 1)
            throw new InvalidOperationException(candidates.Count is 0
                ? "Fortnite is not detected in Epic's installation inventory. Install and launch it once, then close it and scan again."
                : "Multiple Fortnite installations were found. Resolve the duplicate Epic installation entries before changing settings.");
        return candidates[0];
    }

    /// <summary>
    /// The path and each of its ancestors up to the drive root is checked. For
    /// C:\Games\Fortnite\x.exe, that means x.exe, Fortnite, Games and C:\. Entries that do not
    /// exist are skipped, and any existing reparse point throws.
    /// </summary>
    private static void RejectLinks(string path)
    {
        // Path.GetDirectoryName returns null at the root, and that ends the loop.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(
                    "Game installation links and redirected folders are unsupported; configuration was kept.");
    }
}
