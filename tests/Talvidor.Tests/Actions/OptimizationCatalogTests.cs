/*
 * Tests the game-config recipe catalog, the coverage counts and one Windows registry preference
 * run through the optimization engine. FileRecipes builds a recipe for each catalog definition
 * except genshin-vsync-off. The validation tests add a copy, a guarded recipe or a repeat to that
 * set and expect ValidateRecipes to throw. The registry test connects an in-memory registry and
 * runtime preference to ExactUserRegistrySetting and to an OptimizationEngine whose journal sits
 * in a temp folder. It then applies, restores, and applies again after an outside change. Fake
 * members the tests never reach throw NotSupportedException.
 */
using Talvidor.App.Actions;

namespace Talvidor.Tests.Actions;

public sealed class OptimizationCatalogTests
{
    /// <summary>
    /// Recipe takes the prefixed key, so each definition id is joined with
    /// GameOptimizationCatalog.Prefix before the lookup.
    /// </summary>
    private static GameConfigDefinition[] FileRecipes() => GameOptimizationCatalog.Definitions
        .Where(d => d.Id != "genshin-vsync-off")
        .Select(d => GameOptimizationCatalog.Recipe(GameOptimizationCatalog.Prefix + d.Id)).ToArray();

    [Fact]
    public void EveryGameRecipeBuildsAndValidatesTogether()
    {
        var recipes = FileRecipes();
        // The full set must validate together: the test fails if this call throws.
        GameOptimizationCatalog.ValidateRecipes(recipes);
        // The setting's own recipe checks (ids, edit counts, process names, paths) accept each one.
        Assert.All(recipes, recipe => Assert.Equal("game-config:" + recipe.Id,
            new ExactGameConfigSetting(recipe, "/unused", new UnusedStore()).Key));
        // An unknown key makes Find throw InvalidDataException rather than return null.
        Assert.Throws<InvalidDataException>(() => GameOptimizationCatalog.Find("game-config:unknown"));
    }

    [Fact]
    public void RecipesCannotShareEditedKeysOrConflictingGuards()
    {
        var recipes = FileRecipes();
        var fortnite = recipes.Single(r => r.Id == "fortnite-motion-blur-off");
        // The copy has a new id but edits the same keys as the Fortnite recipe, so the shared
        // edited keys alone must make validation fail.
        Assert.Throws<InvalidDataException>(() => GameOptimizationCatalog.ValidateRecipes([.. recipes, fortnite with { Id = "copy" }]));
        // This recipe edits a key no other recipe touches but requires FortniteReleaseVersion to
        // be "15" in the same section, so only the guard can cause the refusal expected below.
        var guard = fortnite with { Id = "guard", Edits = [new(GameOptimizationCatalog.FortniteSection, "bOther", "1")],
            RequiredValues = [new(GameOptimizationCatalog.FortniteSection, "FortniteReleaseVersion", "15")] };
        Assert.Throws<InvalidDataException>(() => GameOptimizationCatalog.ValidateRecipes([.. recipes, guard]));
        // The same recipe twice is refused even without the rest of the catalog.
        Assert.Throws<InvalidDataException>(() => GameOptimizationCatalog.ValidateRecipes([recipes[0], recipes[0]]));
    }

    [Fact]
    public void CoverageCountsFollowTheCatalogs()
    {
        // The expected counts are fixed numbers, so adding or removing a game definition means
        // updating this tuple.
        Assert.Equal((29, 18, 28, 17), (OptimizationCoverage.GamePreferenceCount, OptimizationCoverage.GameTitleCount,
            OptimizationCoverage.GameFilePreferenceCount, OptimizationCoverage.GameFileTitleCount));
        var summaries = OptimizationCoverage.Summaries.ToDictionary(s => s.Category, s => (s.ConfigurableCount, s.ReadOnlyCount, s.UnavailableCount));
        // The configurable System count is 5 plus the system catalog's size, so it follows that
        // catalog without an edit here.
        Assert.Equal((5 + SystemOptimizationCatalog.Entries.Count, 0, 0), summaries[OptimizationCoverageCategory.System]);
        Assert.Equal((3, 2, 3), summaries[OptimizationCoverageCategory.Hardware]);
        Assert.Equal((0, 1, 1), summaries[OptimizationCoverageCategory.Process]);
        Assert.Equal((29, 1, 1), summaries[OptimizationCoverageCategory.GameConfiguration]);
        // Summaries is read by position, so the game-configuration summary must stay fourth for
        // this check to hold.
        Assert.StartsWith("29 manual preferences across 18 titles: 28 file preferences", OptimizationCoverage.Summaries[3].Detail);
        // Each coverage entry id must be unique: the distinct count must equal the total.
        Assert.Equal(OptimizationCoverage.Entries.Count, OptimizationCoverage.Entries.Select(e => e.Id).Distinct().Count());
    }

    [Fact]
    public void ReviewedWindowsPreferenceIsAppliedRestoredExactlyAndRefusedAfterOutsideChange()
    {
        // The journal file lives in this folder, and the finally block deletes it even when an
        // assertion fails.
        var folder = Directory.CreateTempSubdirectory("talvidor-catalog-").FullName;
        try
        {
            var entry = SystemOptimizationCatalog.Find("menu-delay-off");
            var store = new MemoryRegistry();
            // The seeded text "400" matches MemoryRuntime's starting Value, so registry and
            // runtime agree before the apply.
            store.Set(entry.Path, entry.ValueName, RawRegistryValue.String("400"));
            var runtime = new MemoryRuntime();
            var setting = new ExactUserRegistrySetting(entry.Definition.Id, entry.Definition.Title, entry.Path, entry.ValueName, entry.Desired, store, runtime);
            var engine = new OptimizationEngine(new OptimizationJournal(Path.Combine(folder, "optimizations.json")), _ => setting);
            var original = setting.Read();
            // The review records what was seen at review time; ExpectedSnapshot = original is what
            // lets a later apply detect an outside change.
            var review = new SystemOptimizationAssessment(entry.Definition, true, "400", false, false, "") { ExpectedSnapshot = original };

            // A successful apply writes "0" both to the registry value and to the runtime
            // preference.
            Assert.Equal("Applied", Optimizer.ApplyReviewedCatalog(engine, setting, review, new Progress<OptimizationResult>()).Status);
            Assert.Equal((RawRegistryValue.String("0"), "0"), (store.Read(entry.Path, entry.ValueName), runtime.Value));
            // Restore goes through Preview on the single journal record, the same path used after
            // a real apply.
            Assert.Equal("Restored", engine.Restore(engine.Preview(Assert.Single(engine.History()).Id)).Status);
            // The restore is exact: the snapshot read back equals the one taken before the apply,
            // not just the same text.
            Assert.Equal(original, setting.Read());

            // An outside change to "200" after the review: the review still expects "400", so the
            // apply is refused and "200" stays in the store.
            store.Set(entry.Path, entry.ValueName, RawRegistryValue.String("200"));
            Assert.Equal("Needs attention", Optimizer.ApplyReviewedCatalog(engine, setting, review, new Progress<OptimizationResult>()).Status);
            Assert.Equal(RawRegistryValue.String("200"), store.Read(entry.Path, entry.ValueName));
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Theory]
    [InlineData(null, null, true)]
    [InlineData(1u, "400", true)]
    [InlineData(4u, null, false)]     // a DWORD where Windows keeps text
    [InlineData(1u, "fast", false)]   // text that is not a number
    public void WindowsPreferenceUnsupportedReason(uint? type, string? text, bool supported)
    {
        var entry = SystemOptimizationCatalog.Find("menu-delay-off");
        // The type picks the value: null gives no value, 4u a DWORD 400, and any other type a
        // string holding text.
        RawRegistryValue? value = type switch { null => null, 4u => RawRegistryValue.Dword(400), _ => RawRegistryValue.String(text!) };
        // The exists flag follows the value, so the null row describes a missing value rather than
        // an empty one.
        var snapshot = new UserRegistrySnapshot(1, "catalog:menu-delay-off", "S-1", "Registry64", value is not null, value, [], "400");
        // A null reason means supported. For example, a missing value or the text "400" passes,
        // while a DWORD or "fast" gets a reason.
        Assert.Equal(supported, SystemOptimizationCatalog.UnsupportedReason(entry, snapshot) is null);
    }

    /// <summary>
    /// Only the last mouse field is zeroed ("6,10,1" gives "6,10,0"), so the first two thresholds
    /// keep the user's values.
    /// </summary>
    [Theory]
    [InlineData("PointerAcceleration", "6,10,1", "6,10,0")]
    [InlineData("PointerTrails", "7", "0")]
    [InlineData("MenuDelay", "400", "0")]
    public void RuntimePreferenceTargetKeepsThresholds(string kind, string before, string target) =>
        Assert.Equal(target, new SystemParametersPreference(Enum.Parse<RuntimePreferenceKind>(kind)).Target(before));

    /// <summary>
    /// A mouse state with two fields instead of three is refused rather than padded.
    /// </summary>
    [Fact]
    public void RuntimePreferenceRefusesMalformedMouseState() =>
        Assert.Throws<InvalidDataException>(() => new SystemParametersPreference(RuntimePreferenceKind.PointerAcceleration).Target("6,10"));

    /// <summary>The current user's registry kept in memory; setting a value creates its key and its ancestors.</summary>
    private sealed class MemoryRegistry : IUserRegistryStore
    {
        /// <summary>
        /// Key lookup ignores case, while value lookup matches path and name exactly as written.
        /// </summary>
        private readonly HashSet<string> _keys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, string), RawRegistryValue> _values = [];
        public string UserSid => "S-1-5-21-test";
        public bool KeyExists(string path) => _keys.Contains(path);
        public RawRegistryValue? Read(string path, string name) => _values.GetValueOrDefault((path, name));
        public void Set(string path, string name, RawRegistryValue value)
        {
            // Adds every ancestor key. For example, "A\B\C" adds "A" at end 1 and "A\B" at end 3,
            // then IndexOf returns -1 and the loop stops. The next line adds the full path.
            for (int end = path.IndexOf('\\'); end > 0; end = path.IndexOf('\\', end + 1)) _keys.Add(path[..end]);
            _keys.Add(path);
            _values[(path, name)] = value;
        }
        /// <summary>
        /// Deleting a value leaves its key in place, so KeyExists stays true after a restore
        /// removes a value.
        /// </summary>
        public void DeleteValue(string path, string name) => _values.Remove((path, name));
        // Keys are only checked for foreign data when the write created them, which this test never does.
        public string[] ValueNames(string path) => throw new NotSupportedException();
        public string[] ChildNames(string path) => throw new NotSupportedException();
        public void DeleteEmptyKey(string path) => throw new NotSupportedException();
    }

    /// <summary>The live Windows preference; its target is always zero.</summary>
    private sealed class MemoryRuntime : IRuntimePreference
    {
        /// <summary>
        /// Starts at "400" to match the text the registry test seeds.
        /// </summary>
        public string Value = "400";
        public string Read() => Value;
        /// <summary>
        /// Ignores the current value, so every apply targets "0".
        /// </summary>
        public string Target(string before) => "0";
        public void Write(string value) => Value = value;
    }

    /// <summary>Satisfies the constructor; these tests never read or write a file.</summary>
    private sealed class UnusedStore : IGameConfigFileStore
    {
        /// <summary>
        /// The identities are fixed strings; Read, EnsureStopped and Replace throw, so any test
        /// that reached the file would fail.
        /// </summary>
        public string ResourceIdentity => "none";
        public string UserIdentity => "none";
        public GameConfigFileState? Read() => throw new NotSupportedException();
        public void EnsureStopped() => throw new NotSupportedException();
        public void Replace(GameConfigFileState expected, byte[] bytes) => throw new NotSupportedException();
    }
}
