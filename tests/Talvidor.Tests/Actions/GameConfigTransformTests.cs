/*
 * Checks the per-format config transforms against real catalog recipes: the apply must give exact
 * bytes and be idempotent, ReadValues must see the change, and restore must return the original
 * unless a third value or an unsupported shape appears. Helpers pass each recipe's edits, required
 * values, global-section flag and dialect to GameConfigFormat in one place. The last tests build
 * base64 registry values holding nested JSON to check the target and three-way restore of that
 * value type.
 */
using System.Text;
using System.Text.Json;
using Talvidor.App.Actions;

namespace Talvidor.Tests.Actions;

public sealed class GameConfigTransformTests
{
    /// <summary>
    /// One real catalog recipe per dialect: the file as the game saved it, the exact bytes the
    /// recipe must produce, and a file shape the transform must refuse.
    /// </summary>
    private static readonly Dictionary<string, (string Original, string Applied, string Refused)> Files = new()
    {
        ["rocket-league-motion-blur-off"] = (
            "[SystemSettings]\r\nMotionBlur = True ; keep\r\nDepthOfField=True\r\n",
            "[SystemSettings]\r\nMotionBlur = False ; keep\r\nDepthOfField=True\r\n",
            "[SystemSettings]\r\nMotionBlur=True\r\n[SystemSettings]\r\nMotionBlur=True\r\n"),
        ["minecraft-java-vsync-off"] = (
            "version:5023\nenableVsync:true\nfov:0.0\n",
            "version:5023\nenableVsync:false\nfov:0.0\n",
            "version:5022\nenableVsync:true\n"),
        ["tf2-water-force-off"] = (
            "r_waterforceexpensive \"1\"\r\nvolume \"0.5\" // c\r\nbind \"w\" \"+forward\"",
            "r_waterforceexpensive \"0\"\r\nvolume \"0.5\" // c\r\nbind \"w\" \"+forward\"",
            "exec autoexec\r\nr_waterforceexpensive \"1\"\r\n"),
        ["destiny-2-windowed-mode"] = (
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<body>\n <namespace name=\"graphics\">\n  <cvar name=\"window_mode\" value=\"2\" />\n  <cvar name=\"fov\" value=\"90\" />\n </namespace>\n</body>\n",
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<body>\n <namespace name=\"graphics\">\n  <cvar name=\"window_mode\" value=\"0\" />\n  <cvar name=\"fov\" value=\"90\" />\n </namespace>\n</body>\n",
            "<body>\n <namespace name=\"graphics\">\n  <cvar name=\"window_mode\" value=\"2\" />\n  <cvar name=\"Window_Mode\" value=\"2\" />\n </namespace>\n</body>\n"),
        ["roblox-low-graphics-quality"] = (
            "<roblox version=\"4\">\n<Item class=\"UserGameSettings\" referent=\"RBX1\">\n<Properties>\n<token name=\"SavedQualityLevel\">0</token>\n<int name=\"Fps\">60</int>\n</Properties>\n</Item>\n</roblox>",
            "<roblox version=\"4\">\n<Item class=\"UserGameSettings\" referent=\"RBX1\">\n<Properties>\n<token name=\"SavedQualityLevel\">1</token>\n<int name=\"Fps\">60</int>\n</Properties>\n</Item>\n</roblox>",
            "<roblox version=\"4\">\n<Item class=\"UserGameSettings\">\n<Properties>\n<token name=\"SavedQualityLevel\">0</token>\n<int name=\"savedqualitylevel\">1</int>\n</Properties>\n</Item>\n</roblox>"),
        ["cs2-low-shader-detail"] = (
            "\uFEFF\"video.cfg\"\n{\n\t\"Version\"\t\t\"16\" // é\n\t\"setting.shaderquality\"\t\t\"1\"\n}\n",
            "\uFEFF\"video.cfg\"\n{\n\t\"Version\"\t\t\"16\" // é\n\t\"setting.shaderquality\"\t\t\"0\"\n}\n",
            "\"video.cfg\"\n{\n\t\"setting.shaderquality\"\t\"1\"\n\t\"Setting.ShaderQuality\"\t\"1\"\n}\n"),
        ["apex-low-model-detail"] = (
            "\"VideoConfig\"\n{\n\t\"setting.r_lod_switch_scale\"\t\t\"1\"\n\t\"setting.fullscreen\"\t\t\"1\"\n}\n",
            "\"VideoConfig\"\n{\n\t\"setting.r_lod_switch_scale\"\t\t\"0.6\"\n\t\"setting.fullscreen\"\t\t\"1\"\n}\n",
            "\"VideoConfig\"\n{\n\t\"setting.r_lod_switch_scale\"\t\t\"0.7\"\n}\n"),
        ["overwatch-vsync-off"] = (
            "[Render.13]\nVerticalSyncEnabled = \"1\"\nFullScreenRefresh = \"60\"\n",
            "[Render.13]\nVerticalSyncEnabled = \"0\"\nFullScreenRefresh = \"60\"\n",
            "VerticalSyncEnabled = \"1\"\n[Render.13]\n"),
        ["halo-infinite-hdr-off"] = (
            "{\n  \"spec_control_window_mode\": { \"version\": 0, \"value\": [2] },\n  \"spec_control_hdr_wcg\": { \"version\": 1, \"value\": 1 }\n}\n",
            "{\n  \"spec_control_window_mode\": { \"version\": 0, \"value\": [2] },\n  \"spec_control_hdr_wcg\": { \"version\": 1, \"value\": 0 }\n}\n",
            "{ \"spec_control_hdr_wcg\": { \"version\": 2, \"value\": 1 } }"),
        ["dota-2-vsync-off"] = (
            "\"video.cfg\"\n{\n\t\"Version\"\t\t\"0\"\n\t\"setting.version\"\t\t\"1\"\n\t\"setting.mat_vsync\"\t\t\"1\"\n}\n",
            "\"video.cfg\"\n{\n\t\"Version\"\t\t\"0\"\n\t\"setting.version\"\t\t\"1\"\n\t\"setting.mat_vsync\"\t\t\"0\"\n}\n",
            "\"video.cfg\"\n{\n\t\"Version\"\t\t\"1\"\n\t\"setting.version\"\t\t\"1\"\n\t\"setting.mat_vsync\"\t\t\"1\"\n}\n"),
    };

    /// <summary>
    /// Every key in Files becomes a row of both dialect theories.
    /// </summary>
    public static TheoryData<string> Recipes => new(Files.Keys);

    /// <summary>
    /// Catalog ids are the dictionary keys with GameOptimizationCatalog.Prefix in front.
    /// </summary>
    private static GameConfigDefinition Recipe(string id) => GameOptimizationCatalog.Recipe(GameOptimizationCatalog.Prefix + id);
    private static byte[] Apply(GameConfigDefinition recipe, byte[] file) => GameConfigFormat.Apply(file, recipe.Edits, recipe.RequiredValues, recipe.AllowGlobalSection, recipe.Dialect);
    private static string[] Read(GameConfigDefinition recipe, byte[] file) => GameConfigFormat.ReadValues(file, recipe.Edits, recipe.RequiredValues, recipe.AllowGlobalSection, recipe.Dialect);
    /// <summary>
    /// Arguments are the bytes saved before the apply, the bytes the apply wrote, and the file as
    /// it is now.
    /// </summary>
    private static byte[] Restore(GameConfigDefinition recipe, byte[] original, byte[] applied, byte[] current) =>
        GameConfigFormat.Restore(original, applied, current, recipe.Edits, recipe.RequiredValues, recipe.AllowGlobalSection, recipe.Dialect);
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    [Theory]
    [MemberData(nameof(Recipes))]
    public void EachDialectAppliesOnlyTheRecipeValueAndRestoresIt(string id)
    {
        var recipe = Recipe(id);
        var (originalText, appliedText, _) = Files[id];
        byte[] original = Utf8(originalText), applied = Utf8(appliedText);

        // Byte equality means line endings, spacing, trailing comments and any byte-order mark
        // pass through unchanged; only the owned value differs.
        Assert.Equal(applied, Apply(recipe, original));
        // An already-applied file transforms to identical bytes, so the engine reports it optimal.
        Assert.Equal(applied, Apply(recipe, applied));
        // Different read values are what tell an applied file from an untouched one.
        Assert.NotEqual(Read(recipe, original), Read(recipe, applied));
        // Whether the file still holds the applied bytes or was already put back, restore yields
        // the original.
        Assert.Equal(original, Restore(recipe, original, applied, applied));
        Assert.Equal(original, Restore(recipe, original, applied, original));
        // An "applied" file that the recipe cannot have produced from the original is refused.
        Assert.Throws<InvalidDataException>(() => Restore(recipe, applied, original, original));
    }

    /// <summary>
    /// Each Refused sample breaks its dialect's rules, for example a repeated section, a different
    /// version guard, a command before the key, a case-variant duplicate name, a key outside any
    /// section or a current value the recipe does not expect.
    /// </summary>
    [Theory]
    [MemberData(nameof(Recipes))]
    public void EachDialectRefusesAnUnsupportedShape(string id) =>
        Assert.Throws<InvalidDataException>(() => Apply(Recipe(id), Utf8(Files[id].Refused)));

    [Fact]
    public void IniRestoreRewindsOnlyOwnedKeysAndBlocksAThirdValue()
    {
        var recipe = Recipe("fortnite-lower-effects");
        const string Section = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=TRUE\r\nFortniteReleaseVersion=14\r\n";
        var original = Utf8(Section + "[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.PostProcessQuality=0\r\nsg.EffectsQuality=2\r\nsg.TextureQuality=4\r\n");
        var applied = Apply(recipe, original);
        // The recipe owns a vsync flag and three scalability values, and the release-version line
        // acts as a guard; post processing reads 0 before and after, so the apply leaves it as it
        // was.
        Assert.Equal(new[] { "TRUE", "3", "0", "2" }, Read(recipe, original));
        Assert.Equal(new[] { "False", "0", "0", "0" }, Read(recipe, applied));

        // The user raised textures (not owned) and post processing (unchanged by the apply): both stay.
        var current = Utf8(Encoding.UTF8.GetString(applied).Replace("sg.TextureQuality=4", "sg.TextureQuality=1").Replace("sg.PostProcessQuality=0", "sg.PostProcessQuality=4"));
        // Shadows and effects go back to 3 and 2 and vsync to TRUE, while post processing keeps
        // the user's 4 because the apply never changed it, and the unowned texture line keeps 1.
        var restored = Encoding.UTF8.GetString(Restore(recipe, original, applied, current));
        Assert.Equal(new[] { "TRUE", "3", "4", "2" }, Read(recipe, Utf8(restored)));
        Assert.Contains("sg.TextureQuality=1", restored);

        // Shadows moved from the applied 0 to 1 is neither original nor applied, so restore
        // refuses with a "changed outside" message instead of overwriting it.
        var third = Utf8(Encoding.UTF8.GetString(applied).Replace("sg.ShadowQuality=0", "sg.ShadowQuality=1"));
        Assert.Contains("changed outside", Assert.Throws<InvalidDataException>(() => Restore(recipe, original, applied, third)).Message);
        // The release guard must match before anything is edited.
        Assert.Throws<InvalidDataException>(() => Apply(recipe, Utf8(Encoding.UTF8.GetString(original).Replace("=14", "=15"))));
    }

    [Fact]
    public void IniKeepsUtf16ByteOrderMarkAndEncoding()
    {
        var recipe = Recipe("rocket-league-depth-of-field-off");
        // Encoding.Unicode is UTF-16 little endian; the output must keep the two-byte preamble and
        // decode as UTF-16 with only the value changed.
        var original = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("[SystemSettings]\nDepthOfField=True\n")).ToArray();
        var applied = Apply(recipe, original);
        Assert.Equal(Encoding.Unicode.GetPreamble(), applied[..2]);
        Assert.Equal("[SystemSettings]\nDepthOfField=False\n", Encoding.Unicode.GetString(applied, 2, applied.Length - 2));
    }

    /// <summary>
    /// Each row is a near miss of the colon format, and all must throw rather than be edited or
    /// silently skipped.
    /// </summary>
    [Theory]
    [InlineData("version:5023\nEnableVsync:true\n")]   // case variant of the key
    [InlineData("version:5023\nenableVsync :true\n")]  // space before the colon
    [InlineData("\uFEFFversion:5023\nenableVsync:true\n")] // byte-order mark
    public void ColonFlatRefusesLookalikes(string text) =>
        Assert.Throws<InvalidDataException>(() => Apply(Recipe("minecraft-java-vsync-off"), Utf8(text)));

    [Fact]
    public void HaloRefusesDuplicateNamesAndNonObjectWrapper()
    {
        var recipe = Recipe("halo-infinite-hdr-off");
        // A wrapper with both value and Value, a wrapper that is an array, and content after the
        // root object are each refused.
        Assert.Throws<InvalidDataException>(() => Apply(recipe, Utf8("{ \"spec_control_hdr_wcg\": { \"version\": 1, \"value\": 1, \"Value\": 0 } }")));
        Assert.Throws<InvalidDataException>(() => Apply(recipe, Utf8("{ \"spec_control_hdr_wcg\": [1, 1] }")));
        Assert.Throws<InvalidDataException>(() => Apply(recipe, Utf8("{ \"spec_control_hdr_wcg\": { \"version\": 1, \"value\": 1 } } {}")));
    }

    /// <summary>
    /// The owned key also appears inside a bind command's quoted argument, and the whole file is
    /// expected to be refused rather than only the first line rewritten.
    /// </summary>
    [Fact]
    public void SourceConsoleRefusesCommandsThatReferenceOwnedKey() =>
        Assert.Throws<InvalidDataException>(() => Apply(Recipe("tf2-water-force-off"),
            Utf8("r_waterforceexpensive \"1\"\nbind \"k\" \"r_waterforceexpensive 1\"\n")));

    /// <summary>
    /// Builds a type-3 registry value whose data is base64 of UTF-8 JSON plus one trailing zero
    /// byte; graphicsData and globalPerfData are JSON strings nested inside it. For value 2 the
    /// graphics entry with key 7 holds 2 and the performance entry with entryType 7 holds index 1,
    /// the value-minus-one pairing that Target checks.
    /// </summary>
    private static RawRegistryValue Genshin(int value, string version = "v1")
    {
        string graphics = $"{{\"currentVolatielGrade\":-1,\"customVolatileGrades\":[{{\"key\":1,\"value\":3}},{{\"key\":7,\"value\":{value}}}],\"volatileVersion\":\"{version}\"}}";
        string perf = $"{{\"saveItems\":[{{\"entryType\":7,\"index\":{value - 1},\"itemVersion\":\"{version}\"}},{{\"entryType\":1,\"index\":2,\"itemVersion\":\"{version}\"}}],\"truePortedFromGraphicData\":true,\"portedFromGraphicData\":false,\"portedVersion\":\"{version}\"}}";
        var json = JsonSerializer.SerializeToUtf8Bytes(new { graphicsData = graphics, globalPerfData = perf, other = "x" });
        return new(3, Convert.ToBase64String([.. json, 0]));
    }

    [Fact]
    public void GenshinVsyncTargetAndThreeWayRestore()
    {
        RawRegistryValue on = Genshin(2), off = Genshin(1);
        Assert.False(GenshinGraphicsData.IsOff(on));
        Assert.Equal(off, GenshinGraphicsData.Target(on));
        Assert.Equal(off, GenshinGraphicsData.Target(off));
        // Restore takes current, original and applied, unlike GameConfigFormat.Restore: a current
        // value equal to the applied one returns the original, and one already back at the
        // original stays there.
        Assert.Equal(on, GenshinGraphicsData.Restore(off, on, off));
        Assert.Equal(on, GenshinGraphicsData.Restore(on, on, off));
        // A schema version change after the apply blocks restore.
        Assert.Throws<InvalidOperationException>(() => GenshinGraphicsData.Restore(Genshin(1, "v2"), on, off));
        // An applied value the recipe cannot have produced from the original is refused.
        Assert.Throws<InvalidDataException>(() => GenshinGraphicsData.Restore(off, on, on));
    }

    [Fact]
    public void GenshinRefusesWrongTypeOrUnpairedEntry()
    {
        // Changing only the registry type to 1 is refused.
        Assert.Throws<InvalidDataException>(() => GenshinGraphicsData.Target(Genshin(2) with { Type = 1 }));
        // The performance index must be the graphics value minus one.
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(Genshin(2).Bytes)).Replace("\\u0022index\\u0022:1", "\\u0022index\\u0022:0");
        Assert.Throws<InvalidDataException>(() => GenshinGraphicsData.Target(new(3, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)))));
    }
}
