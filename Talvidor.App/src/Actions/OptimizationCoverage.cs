/*
 * Builds a fixed, read-only catalog of optimization coverage entries and per-category summaries
 * for display. Build combines seventeen hand-written entries with one Configurable entry for each
 * system catalog definition and each game definition. Entries holds that list, For filters it by
 * category, and Summary counts a category's entries by mode. The game counters read
 * GameOptimizationCatalog directly and treat the definition with Id "genshin-vsync-off" as a
 * registry preference rather than a file preference. All results are computed once during static
 * initialization, so Entries must be initialized before Summaries.
 */
namespace Talvidor.App.Actions;

public static class OptimizationCoverage
{
    public const string AssessmentBoundary = "Catalog coverage only. Review each current assessment for availability; saved settings do not prove an FPS or latency gain.";

    /// <summary>
    /// Aliases that keep the entry table in Build short; Games maps to the GameConfiguration
    /// member, so it is the one alias whose name differs from its enum member.
    /// </summary>
    private const OptimizationCoverageMode Configurable = OptimizationCoverageMode.Configurable;
    private const OptimizationCoverageMode ReadOnly = OptimizationCoverageMode.ReadOnly;
    private const OptimizationCoverageMode Unavailable = OptimizationCoverageMode.Unavailable;
    private const OptimizationCoverageCategory System = OptimizationCoverageCategory.System;
    private const OptimizationCoverageCategory Hardware = OptimizationCoverageCategory.Hardware;
    private const OptimizationCoverageCategory Process = OptimizationCoverageCategory.Process;
    private const OptimizationCoverageCategory Games = OptimizationCoverageCategory.GameConfiguration;

    /// <summary>
    /// Filters the shared Entries list on every call and copies the matches into a new array, so
    /// the result keeps Build's order (hand-written entries, then system catalog, then game
    /// definitions) and callers cannot change the shared list; a category with no entries yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<OptimizationCoverageEntry> For(OptimizationCoverageCategory category) => Array.AsReadOnly(Entries.Where(entry => entry.Category == category).ToArray());
    public static int GamePreferenceCount => GameOptimizationCatalog.Definitions.Count;
    /// <summary>
    /// Counts distinct game names with ordinal comparison, so names that differ only by case count
    /// as separate titles; for example, definitions named "A", "A" and "B" give 2.
    /// </summary>
    public static int GameTitleCount =>
        GameOptimizationCatalog.Definitions.Select(d => d.GameName)
            .Distinct(StringComparer.Ordinal).Count();
    /// <summary>
    /// Counts every game definition except the registry one; with 12 definitions including that Id
    /// the result is 11, and if the Id is absent the result equals GamePreferenceCount.
    /// </summary>
    public static int GameFilePreferenceCount =>
        GameOptimizationCatalog.Definitions.Count(d => d.Id != "genshin-vsync-off");
    /// <summary>
    /// Applies the same exclusion before taking distinct names, so a title whose only definition is
    /// the excluded one counts in GameTitleCount but not here.
    /// </summary>
    public static int GameFileTitleCount =>
        GameOptimizationCatalog.Definitions.Where(d => d.Id != "genshin-vsync-off")
            .Select(d => d.GameName).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Produces one summary row by counting the category's entries per mode; an entry with any mode
    /// other than the three aliased ones would appear in none of the three counts.
    /// </summary>
    private static OptimizationCoverageSummary Summary(OptimizationCoverageCategory category, string title, string detail)
    {
        IReadOnlyList<OptimizationCoverageEntry> entries = For(category);
        return new OptimizationCoverageSummary(
            category,
            title,
            entries.Count(e => e.Mode == Configurable),
            entries.Count(e => e.Mode == ReadOnly),
            entries.Count(e => e.Mode == Unavailable),
            detail);
    }

    /// <summary>
    /// Adds the hand-written entries first and then appends catalog-derived ones; the "catalog:"
    /// and "game-config:" prefixes keep generated Ids apart from the fixed Ids and from each other,
    /// even when a system definition and a game definition share an Id.
    /// </summary>
    private static IReadOnlyList<OptimizationCoverageEntry> Build()
    {
        var entries = new List<OptimizationCoverageEntry>
        {
            new("game-mode", "Windows Game Mode", System, Configurable, "Current user", "Documented Windows preference with saved original and read-back verification.", "Reviewed by the current system scan."),
            new("recording", "Background recording", System, Configurable, "Current user", "Background recording preference; capture tools remain available.", "Reviewed by the current system scan."),
            new("power", "High performance plan", System, Configurable, "Existing Windows power plan", "Uses an already available plan. Automatic selection requires confirmed AC power.", "Changes the active plan; power use and heat may increase."),
            new("startup", "Optional startup entries", System, Configurable, "Eligible current-user startup registry entries", "Protects essential, security and unrecognized entries. Exact originals are retained.", "Affects future sign-in; running apps are not closed."),
            new("dns", "DNS resolver selection", System, Configurable, "Eligible active IPv4 adapter", "Requires a reliable material improvement in measured DNS lookup time and a responding backup resolver. IPv6 is kept.", "DNS timing is not game-server ping or measured gameplay latency."),
            new("gpu:nvidia:power", "NVIDIA power preference", Hardware, Configurable, "NVIDIA base profile across all NVIDIA GPUs", "Exact inherited, absent or custom origin is retained. Application profiles can override it; power use, heat and fan noise may increase.", "Driver-profile configuration is verified; game performance has not been measured."),
            new("network:interrupt-moderation", "Interrupt moderation", Hardware, Configurable, "Uniquely identified physical NIC with the standard advertised schema", "Stages only the driver-advertised standard 0/1 property. CPU use may increase.", "Driver reload pending; TALVIDOR does not restart adapters or verify runtime latency."),
            new("network:wifi-power-ac", "Wi-Fi power preference on AC", Hardware, Configurable, "Existing Windows WLAN power-plan policy", "Requires explicit original AC/DC native values and verified hardware/policy binding. Only AC is changed.", "Power-plan reactivation pending; runtime power behavior is unverified."),
            new("hardware:inventory", "GPU and network device inspection", Hardware, ReadOnly, "Present device identity and driver capabilities", "Displays device identity, driver details, adapter roles and advertised properties. Inspection grants no write capability.", "No configuration change."),
            new("gpu:amd:diagnostics", "AMD ADLX feature diagnostics", Hardware, ReadOnly, "Verified present AMD device identity", "Reports supported Anti-Lag, Chill, Boost and Enhanced Sync observations when available.", "No configuration change."),
            new("gpu:amd:mutation", "AMD driver feature changes", Hardware, Unavailable, "AMD driver profiles", "Exact override-origin and dependent-state rollback are not established.", "No apply provider is exposed."),
            new("gpu:intel:mutation", "Intel driver feature changes", Hardware, Unavailable, "Intel driver profiles", "No allowlisted mutation provider is implemented.", "No apply provider is exposed."),
            new("network:vendor-properties", "Other vendor NIC properties", Hardware, Unavailable, "Driver-specific advanced properties", "Advertised properties can be inspected; a generic driver-property writer is not exposed.", "No apply provider is exposed."),
            new("process:monitor", "Process resource view", Process, ReadOnly, "Observed running processes", "Displays current CPU and memory use; inspection does not establish a performance bottleneck.", "No process configuration change."),
            new("process:tuning", "Running process changes", Process, Unavailable, "Process termination, priority, affinity and memory trimming", "No allowlisted process mutation provider is implemented.", "No running process is changed."),
            new("games:library", "Game discovery", Games, ReadOnly, "Discovered Steam/Epic games and local library entries", "Discovery is read-only. Launching and editing TALVIDOR library metadata are separate capabilities; library presence does not grant configuration eligibility.", "Local launch arguments are separate; Steam/Epic arguments remain managed in their launchers."),
            new("warzone", "Call of Duty: Warzone", Games, Unavailable, "Game configuration", "Current Warzone provenance, active paired-buffer selection and exact safe rollback are unverified. Research candidates do not enable a recipe or generic write.", "No Warzone apply or restore provider is exposed; library launch remains separate.")
        };

        // Each system catalog definition becomes a Configurable System entry; the detail text
        // joins Description and Risk with a single space, and the restart note becomes the entry's
        // last text.
        entries.AddRange(SystemOptimizationCatalog.Entries.Select(entry => entry.Definition).Select(definition => new OptimizationCoverageEntry(
            "catalog:" + definition.Id,
            definition.Title,
            System,
            Configurable,
            "Manual Windows 11 preference · " + definition.Category,
            definition.Description + " " + definition.Risk,
            definition.RestartNote)));
        // Each game definition becomes a Configurable Games entry; only "genshin-vsync-off" is
        // labelled as registry data, and every other definition is labelled as a file tied to its
        // game name, matching the split the file counters above use.
        entries.AddRange(GameOptimizationCatalog.Definitions.Select(definition => new OptimizationCoverageEntry(
            "game-config:" + definition.Id,
            definition.Title,
            Games,
            Configurable,
            definition.Id == "genshin-vsync-off" ? "Existing Genshin current-user registry data" : "Existing supported game configuration file · " + definition.GameName,
            definition.Description + " " + definition.Risk,
            definition.RestartNote)));
        // Copying into an array before wrapping it means later changes to the local list cannot
        // reach the published Entries.
        return Array.AsReadOnly(entries.ToArray());
    }

    /// <summary>
    /// Static initializers run in declaration order, so this must stay above Summaries: Summary
    /// calls For, which reads Entries, and if this moved below, Entries would still be null at that
    /// point and type initialization would fail.
    /// </summary>
    public static IReadOnlyList<OptimizationCoverageEntry> Entries { get; } = Build();

    /// <summary>
    /// Builds four rows in a fixed order, one per category; their counts and the interpolated game
    /// text are evaluated once when the type is initialized.
    /// </summary>
    public static IReadOnlyList<OptimizationCoverageSummary> Summaries { get; } =
        Array.AsReadOnly(new[]
        {
            Summary(System, "System", "Core Windows settings, optional startup entries and DNS, plus individually selected Windows preferences. Counts are action kinds and preference definitions; current checks decide eligibility."),
            Summary(Hardware, "Hardware", "Three conditional provider kinds: NVIDIA global power, advertised interrupt moderation, and Windows Wi-Fi AC power. Device inspection and AMD diagnostics are read-only; runtime hardware behavior remains unverified."),
            Summary(Process, "Processes", "Inspect current CPU and memory use. Running processes are not closed, reprioritized or trimmed; startup changes affect supported future login entries."),
            Summary(Games, "Game configuration", $"{GamePreferenceCount} manual preferences across {GameTitleCount} titles: {GameFilePreferenceCount} file preferences and one Genshin registry preference. Library discovery is separate; Warzone is unavailable. Current assessments decide eligibility.")
        });
}
