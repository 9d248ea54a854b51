/*
 * Applies, reviews and restores Windows, game, GPU, network and DNS preferences. Work goes through
 * an OptimizationEngine that journals originals, plus a separate legacy Game Mode path. One shared
 * _running flag keeps these operations from overlapping: each apply method and Restore claims it
 * with CompareExchange and frees it in finally. The async apply methods also raise StateChanged
 * when they start and when they finish, and store what they produced in LastResults. Review
 * methods capture a snapshot of each setting, and the catalog and hardware apply paths refuse to
 * act when the live value no longer matches that snapshot. Journal keys are turned back into
 * setting objects by Resolve when the engine restores them.
 */
using Talvidor.Lifecycle;
using System.Text.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Actions;

public sealed class Optimizer
{
    /// <summary>
    /// Built once when the type initializes, by projecting each catalog entry's definition into an
    /// array behind a read-only wrapper.
    /// </summary>
    public static IReadOnlyList<SystemOptimizationDefinition> Catalog { get; } = Array
        .AsReadOnly(SystemOptimizationCatalog.Entries.Select(e => e.Definition).ToArray());

    /// <summary>
    /// The engine is constructed with Resolve, so keys saved in its journal can later be turned
    /// back into setting objects.
    /// </summary>
    private readonly OptimizationEngine _engine;
    private readonly GameModeActions _legacy;
    /// <summary>
    /// Holds 0 when idle, 1 while an apply or restore run holds it, and 2 while a maintenance lease
    /// holds it. It is changed only through Interlocked or Volatile.Write and read through
    /// Volatile.Read.
    /// </summary>
    private int _running;

    public async Task<IReadOnlyList<OptimizationResult>> ApplyCatalogAsync(
        IReadOnlyList<SystemOptimizationAssessment> reviewed,
        IProgress<OptimizationResult> progress)
    {
        ArgumentNullException.ThrowIfNull(reviewed);
        ArgumentNullException.ThrowIfNull(progress);
        // DistinctBy keeps the first assessment for each ordinal Id, so a duplicate row cannot
        // apply the same preference twice.
        var assessments = reviewed.DistinctBy(a => a.Definition.Id, StringComparer.Ordinal).ToArray();
        // These lookups run before the flag is claimed, so any exception they raise leaves
        // _running and LastResults untouched.
        foreach (var requested in assessments)
            SystemOptimizationCatalog.Find(requested.Definition.Id);
        // When a run or a maintenance lease already holds the flag, the method returns a single
        // "Kept" row. In that case it neither raises StateChanged nor replaces LastResults.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return [new("System preferences", "Kept", "An optimization is already running.")];
        var results = new List<OptimizationResult>();
        StateChanged?.Invoke(this, EventArgs.Empty);
        // Funnels every outcome through one helper, so the returned list and the progress reports
        // always contain the same rows in the same order.
        void Add(OptimizationResult result)
        {
            results.Add(result);
            progress.Report(result);
        }
        try
        {
            // History is read and discarded inside the try. A recoverable failure reading either
            // journal therefore ends the run with one "Needs attention" row before any preference
            // is touched.
            History();
            // The loop runs on a thread-pool thread. Each preference has its own try/catch, so one
            // failure yields a row for that preference and the remaining ones still run.
            await Task.Run(() =>
            {
                foreach (var assessment in assessments)
                {
                    // The definition is looked up again from the catalog instead of taken from the
                    // caller's assessment, so titles and restart notes come from the catalog.
                    var definition = SystemOptimizationCatalog.Find(assessment.Definition.Id).Definition;
                    try
                    {
                        var setting = SystemOptimizationCatalog.Create(definition.Id);
                        var result = ApplyReviewedCatalog(_engine, setting, assessment, progress);
                        Add(CatalogOutcome(result, definition));
                    }
                    catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
                    {
                        Add(new(definition.Title, "Needs attention", ex.Message));
                    }
                }
            });
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // This catches failures outside the per-item handlers, such as reading History, and
            // reports them under a generic title.
            Add(new("System preferences", "Needs attention", ex.Message));
        }
        finally
        {
            // LastResults receives whatever was collected, even after a partial run. The flag is
            // cleared before StateChanged fires, so handlers already see IsRunning as false.
            // Non-recoverable exceptions still pass through this block and then propagate.
            LastResults = results;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return results;
    }
    /// <summary>
    /// Only "Applied" results get the restart note, joined with one space. For example, "Saved."
    /// plus the note "Sign out to finish." becomes "Saved. Sign out to finish."; every other status
    /// comes back unchanged.
    /// </summary>
    internal static OptimizationResult CatalogOutcome(OptimizationResult result, SystemOptimizationDefinition definition) =>
        result.Status == "Applied" ? result with { Detail = result.Detail + " " + definition.RestartNote } : result;

    /// <summary>
    /// The checks run in order: the review must be usable, the live value must equal the reviewed
    /// snapshot, and the parsed value must be supported. Only after all three does the engine
    /// receive the target, with the snapshot as the expected original.
    /// </summary>
    internal static OptimizationResult ApplyReviewedCatalog(
        OptimizationEngine engine, ExactUserRegistrySetting setting,
        SystemOptimizationAssessment assessment, IProgress<OptimizationResult> progress)
    {
        var entry = SystemOptimizationCatalog.Find(assessment.Definition.Id);
        var expected = assessment.ExpectedSnapshot;
        // The key check rejects a setting object built for a different catalog id. A missing
        // snapshot means the assessment came from a failed read or was never reviewed.
        if (!assessment.CanApply || setting.Key != "catalog:" + entry.Definition.Id || expected is null)
            return new(entry.Definition.Title, "Needs attention",
                "A current preference review is required. Refresh current values before applying.");
        // This is a plain string comparison, so any difference between the live read and the
        // reviewed snapshot blocks the change, even one only in formatting.
        if (setting.Read() != expected)
            return new(entry.Definition.Title, "Needs attention",
                "Windows preference changed after review. Refresh current values before applying.");
        var unsupported = SystemOptimizationCatalog.UnsupportedReason(entry, setting.Parse(expected));
        if (unsupported is not null) return new(entry.Definition.Title, "Kept", unsupported);
        // The target is derived from the snapshot rather than from a fresh read; the equality
        // check above ensures the two are the same here.
        var target = setting.Target(expected);
        progress.Report(new(setting.Title, "Working", "Saving exact original, applying and verifying…"));
        return engine.Apply(setting, target, expected);
    }

    /// <summary>
    /// Reviews every catalog preference from its live state. Each row carries the snapshot it was
    /// read from, so ApplyCatalogAsync can refuse a preference that changed after review.
    /// </summary>
    public IReadOnlyList<SystemOptimizationAssessment> AssessCatalog()
    {
        // History is read once and reused for every entry's restorable flag, instead of being read
        // again for each preference.
        var history = History();
        return SystemOptimizationCatalog.Entries.Select(entry =>
        {
            var definition = entry.Definition;
            // This is computed outside the try, so a preference whose current value cannot be read
            // still shows whether restore information exists.
            bool active = history.Any(c => c.Key == "catalog:" + definition.Id && c.CanRestore);
            try
            {
                var setting = SystemOptimizationCatalog.Create(definition.Id);
                // One read feeds the support check, the desired check, the description and
                // ExpectedSnapshot. The displayed state and the later apply-time comparison
                // therefore come from the same value.
                var snapshot = setting.Read();
                var unsupported = SystemOptimizationCatalog.UnsupportedReason(entry, setting.Parse(snapshot));
                var desired = setting.IsDesired(snapshot);
                // The second argument is true whenever no unsupported reason exists, including
                // when the preference is already set. The message chooses, in order, the
                // unsupported reason, then "already set", then the save notice.
                return new SystemOptimizationAssessment(definition, unsupported is null, setting.Describe(snapshot), desired, active,
                    unsupported ?? (desired ? "The requested preference is already set." : "The exact current value will be saved before applying."))
                { ExpectedSnapshot = snapshot };
            }
            catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
            {
                // A failed read produces a row with no ExpectedSnapshot, so ApplyReviewedCatalog
                // rejects it until it has been reviewed again.
                return new SystemOptimizationAssessment(definition, false, "Unavailable", false, active, ex.Message);
            }
        }).ToArray();
    }

    /// <summary>
    /// Reports true both for apply or restore runs and for a held maintenance lease.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// The lease claims the flag with the value 2, and the method returns null when anything
    /// already holds it. While the lease is held, every apply method and Restore returns its busy
    /// result.
    /// </summary>
    internal IDisposable? TryAcquireMaintenanceLease()
    {
        if (Interlocked.CompareExchange(ref _running, 2, 0) != 0) return null;
        return new MaintenanceLease(this);
    }

    private sealed class MaintenanceLease(Optimizer owner) : IDisposable
    {
        /// <summary>
        /// On the first Dispose the owner is swapped to null atomically, so any later Dispose call
        /// finds null and does nothing.
        /// </summary>
        private Optimizer? _owner = owner;
        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            // The flag is cleared only if it still holds the lease value 2, so this call never
            // resets a value of 1.
            if (owner is not null) Interlocked.CompareExchange(ref owner._running, 0, 2);
        }
    }

    /// <summary>
    /// The apply methods set this to their own result list, and Restore sets it back to null.
    /// </summary>
    public IReadOnlyList<OptimizationResult>? LastResults { get; private set; }
    public event EventHandler? StateChanged;

    internal Optimizer(string journalPath, GameModeActions legacy)
    {
        _engine = new OptimizationEngine(new OptimizationJournal(journalPath), Resolve);
        _legacy = legacy;
    }

    /// <summary>
    /// Maps a journal key to a setting object. Exact names are checked first, then the prefixes in
    /// order. The slices skip the prefix: key[8..] drops the eight characters of "startup:" or
    /// "catalog:", and key[4..] drops "dns:". A startup key carries a Base64 UTF-8 value name, and
    /// a dns key carries an adapter Guid. Keys starting with "gpu:" or "network:" go to
    /// ResolveHardware, and any other key throws InvalidDataException.
    /// </summary>
    internal static IOptimizationSetting Resolve(string key) => key switch
    {
        "game-mode" => UserDwordSetting.GameMode(),
        "recording" => UserDwordSetting.Recording(),
        "power" => new PowerSetting(),
        _ when key.StartsWith("startup:", StringComparison.Ordinal)
            => new StartupSetting(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(key[8..]))),
        _ when key.StartsWith("dns:", StringComparison.Ordinal) => new DnsSetting(Guid.Parse(key[4..])),
        _ when key.StartsWith("catalog:", StringComparison.Ordinal) => SystemOptimizationCatalog.Create(key[8..]),
        _ when key.StartsWith(GameOptimizationCatalog.Prefix, StringComparison.Ordinal) => GameOptimizationCatalog.Resolve(key),
        _ when key.StartsWith("gpu:", StringComparison.Ordinal) || key.StartsWith("network:", StringComparison.Ordinal)
            => ResolveHardware(key),
        _ => throw new InvalidDataException("Unsupported saved action. History has been kept.")
    };

    /// <summary>
    /// Combines the engine journal with legacy Game Mode changes, newest first by CreatedAt. Each
    /// legacy row gets the key "legacy-game-mode" and records GameModeValue.On as its after value.
    /// </summary>
    public IReadOnlyList<OptimizationChange> History() =>
        _engine.History().Concat(_legacy.History().Select(c => new OptimizationChange(c.Id, "legacy-game-mode", "Game Mode",
            c.Before.ToString(), GameModeValue.On.ToString(), c.BeforeText, c.AfterText, c.State, c.CreatedAt, c.Message)))
               .OrderByDescending(c => c.CreatedAt).ToList();

    public OptimizationPreview Preview(Guid id)
    {
        // Single throws if the id is absent, or if it appears more than once across the two
        // sources.
        var change = History().Single(c => c.Id == id);
        if (change.Key != "legacy-game-mode") return _engine.Preview(id);
        var preview = _legacy.PreviewRestore(id);
        // The legacy preview is serialized into LegacyPayload so that Restore can rebuild the
        // exact preview the user reviewed.
        return new(change, preview.Current.ToString(), preview.Current.Display)
        { LegacyPayload = JsonSerializer.Serialize(preview) };
    }

    public OptimizationResult Restore(OptimizationPreview preview)
    {
        // Restore shares the same flag, so it cannot overlap an apply run or a maintenance lease.
        // The busy return comes before the try, so that path leaves LastResults and StateChanged
        // alone.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return new(preview.Change.Title, "Needs attention", "Wait for optimization to finish before restoring.");
        try
        {
            // This return is inside the try, so even a blocked restore clears LastResults and
            // raises StateChanged.
            if (preview.ChangedExternally)
                return new(preview.Change.Title, "Needs attention", "Restore blocked: this setting changed outside TALVIDOR. The current value and saved original have been kept.");
            if (preview.Change.Key != "legacy-game-mode") return _engine.Restore(preview);
            // A legacy preview without a payload throws here; the finally block still releases the
            // flag.
            var payload = preview.LegacyPayload ?? throw new InvalidOperationException("Restore preview is incomplete. Review restore again.");
            var restored = _legacy.Restore(JsonSerializer.Deserialize<RestorePreview>(payload)!);
            return new("Game Mode", restored.Success ? "Restored" : "Needs attention", restored.Message);
        }
        finally
        {
            LastResults = null;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// In automatic mode every kind runs and startup apps come from policy. In manual mode only the
    /// kinds present in selected run, using the user's reviewed startup choices.
    /// </summary>
    public async Task<IReadOnlyList<OptimizationResult>> RunAsync(bool automatic,
        IReadOnlyList<Recommendation> selected, IProgress<OptimizationResult> progress)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return [new("Optimizer", "Kept", "An optimization is already running.")];
        var results = new List<OptimizationResult>();
        StateChanged?.Invoke(this, EventArgs.Empty);
        void Add(OptimizationResult result)
        {
            results.Add(result);
            progress.Report(result);
        }
        bool Has(RecommendationKind kind) => automatic ||
            selected.Any(r => r.Kind == kind);
        try
        {
            History();
            // The registry-backed steps run together on one thread-pool thread. DNS runs
            // afterwards, outside this block, because it awaits network probes.
            await Task.Run(() =>
            {
                // Reports "Working" first and then records the engine's result. Expected defaults
                // to null for callers that have no reviewed snapshot.
                void Setting(IOptimizationSetting setting, string target, string? expected = null)
                {
                    progress.Report(new(setting.Title, "Working", "Saving original, applying and verifying…"));
                    Add(_engine.Apply(setting, target, expected));
                }
                // Wraps each step so that a recoverable failure becomes a row titled with that
                // step, and the following steps still run.
                void Try(string title, Action action)
                {
                    try { action(); }
                    catch (Exception ex) when (OptimizationEngine.Recoverable(ex)) { Add(new(title, "Needs attention", ex.Message)); }
                }

                if (Has(RecommendationKind.GameMode))
                    Try("Game Mode", () =>
                    {
                        // If any legacy Game Mode change is still restorable, no new change is
                        // made, so the earlier restore stays the only path back.
                        var legacyGameMode = _legacy.History().Where(c => c.CanRestore).ToList();
                        if (legacyGameMode.Count > 0)
                        {
                            Add(new("Game Mode", "Kept", "An earlier Game Mode change has restore information in Activity."));
                            return;
                        }
                        var gameMode = UserDwordSetting.GameMode();
                        // A missing value is treated as on by default. Any other value, including
                        // "1", goes to the engine with target "1".
                        if (gameMode.Read() == "absent") Add(new("Game Mode", "Already optimal", "On by Windows default."));
                        else Setting(gameMode, "1");
                    });
                if (Has(RecommendationKind.BackgroundRecording))
                    Try("Background recording", () =>
                    {
                        var recording = UserDwordSetting.Recording();
                        var current = recording.Read();
                        // A missing value or "0" already means recording is off; any other value
                        // is set to "0".
                        if (current is "absent" or "0") Add(new(recording.Title, "Already optimal", "Background recording is off."));
                        else Setting(recording, "0");
                    });
                if (Has(RecommendationKind.PowerPlan))
                    Try("Power settings", () =>
                    {
                        // Only an already available High performance plan is selected, and the
                        // automatic run selects it only on confirmed AC power.
                        if (!HasHighPerformance()) Add(new("Power settings", "Kept", "The High performance plan is not available. The current plan was kept."));
                        else if (automatic && !PowerSetting.OnAcPower) Add(new("Power settings", "Kept", "Automatic selection requires AC power. The current plan was kept."));
                        else Setting(new PowerSetting(), PowerPlanInfo.HighPerformance.ToString());
                    });

                if (Has(RecommendationKind.StartupApps))
                    Try("Startup apps", () =>
                    {
                        StartupSetting.ActiveNames(_engine.History());
                        var scanned = StartupAppsReader.Read();
                        // Builds a map from each selected value name, ignoring case, to its single
                        // reviewed state. The list pattern matches only one distinct non-null
                        // state. For example, two selected "Foo" rows with different reviewed
                        // states map to null, and that app is later reported as ambiguous.
                        var chosen = selected.Where(r => r.Kind == RecommendationKind.StartupApps)
                            .SelectMany(r => r.StartupApps).Where(a => a.IsSelected && a.CanSelect)
                            .GroupBy(a => a.ValueName, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.Select(StartupSetting.ReviewedState).Distinct(StringComparer.Ordinal)
                                .ToArray() is [{ } state] ? state : null, StringComparer.OrdinalIgnoreCase);
                        var chosenNames = chosen.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Eligibility is decided against the fresh scan. Automatic runs use
                        // OptimizationPolicy, while manual runs also require the app to still be
                        // selectable now.
                        var eligible = scanned.Where(a => automatic
                            ? OptimizationPolicy.AutoDisable(a)
                            : a.CanSelect && chosenNames.Contains(a.ValueName)).ToList();
                        foreach (var app in eligible)
                        {
                            // In manual mode every eligible name comes from chosen, so the indexer
                            // always finds it. Automatic runs take the reviewed state from the
                            // fresh scan instead.
                            var expectedState = automatic ? StartupSetting.ReviewedState(app) : chosen[app.ValueName];
                            if (expectedState is null)
                            {
                                Add(new("Startup · " + app.ValueName, "Needs attention",
                                    "The reviewed startup command and registry type are unavailable or ambiguous. Scan again before applying."));
                                continue;
                            }
                            progress.Report(new("Startup · " + app.ValueName, "Working", "Saving original, applying and verifying…"));
                            // The target is "absent", and the reviewed state is passed as the
                            // expected original.
                            Add(ApplyStartup(_engine, new(app.ValueName), expectedState));
                        }
                        // Names the user chose that the fresh scan no longer offers. For example,
                        // three chosen and two eligible gives "1 selected app was not changed".
                        // Otherwise a "Checked" summary counts all eligible apps, including any
                        // that ended in "Needs attention".
                        var skipped = automatic ? new List<string>() : chosenNames.Except(eligible.Select(a => a.ValueName), StringComparer.OrdinalIgnoreCase).ToList();
                        if (skipped.Count > 0)
                        {
                            Add(new("Startup apps", "Needs attention",
                                $"{skipped.Count} selected {(skipped.Count == 1 ? "app was" : "apps were")} not changed: {string.Join(", ", skipped)}. They are no longer eligible or could not be read; scan again to review."));
                        }
                        else Add(new("Startup apps", "Checked", $"{eligible.Count} supported optional apps processed. Security, system and unrecognized apps kept; running processes were not closed."));
                    });
            });

            if (Has(RecommendationKind.Dns))
            {
                progress.Report(new OptimizationResult("DNS", "Working", "Comparing current DNS with public resolvers…"));
                // A DNS failure is caught here, separately from the other steps, so it adds its
                // own row after the registry steps.
                try { Add(await OptimizeDns()); }
                catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
                { Add(new("DNS", "Needs attention", ex.Message)); }
            }
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // Only failures outside the per-step handlers reach this point, such as reading
            // History.
            Add(new("Optimizer", "Needs attention", ex.Message));
        }
        finally
        {
            // Same completion order as the other runs: store the results, clear the flag, then
            // notify.
            LastResults = results;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return results;
    }

    /// <summary>
    /// Decodes the value name from the key after its eight-character "startup:" prefix, using
    /// strict UTF-8 that throws on invalid bytes. If the journal already holds restorable
    /// information for that name, the app is kept; otherwise the value is removed.
    /// </summary>
    internal static OptimizationResult ApplyStartup(
        OptimizationEngine engine, StartupSetting setting, string expected)
    {
        var name = new System.Text.UTF8Encoding(false, true).GetString(Convert.FromBase64String(setting.Key[8..]));
        if (StartupSetting.ActiveNames(engine.History()).Contains(name))
            return new(setting.Title, "Kept",
                "Existing restore information kept. Review this startup change in Activity before applying it again.");
        return engine.Apply(setting, "absent", expected);
    }

    /// <summary>
    /// Only checks that the registry key for PowerPlanInfo.HighPerformance exists under the
    /// machine's power schemes; nothing inside it is read.
    /// </summary>
    private static bool HasHighPerformance()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes\{PowerPlanInfo.HighPerformance}");
        return key is not null;
    }

    private async Task<OptimizationResult> OptimizeDns()
    {
        // Reads the adapter state off the calling thread, then rejects unsupported networks before
        // any probing starts.
        var network = await Task.Run(NetworkInfoReader.Read);
        var unsupported = DnsSetting.UnsupportedReason(network);
        if (unsupported is not null) return new("DNS", "Kept", unsupported);
        var setting = new DnsSetting(Guid.Parse(network.Active!.Id));
        // Captured before the probes and later handed to the engine as the expected original.
        var before = setting.Read();
        // Only the first IPv4 server is benchmarked; IPv6 servers are neither measured nor
        // changed.
        var currentV4 = network.Active.DnsServers.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        if (currentV4 is null) return new("DNS", "Kept", "No IPv4 DNS server. IPv6 configuration kept.");

        var currentRow = new DnsBenchmarkRow(new("Current DNS", "current", currentV4, null), true);
        var rows = new DnsBenchmarkRow[] { currentRow }.Concat(
            Resolvers.Public.Select(r => new DnsBenchmarkRow(r, false))).ToList();
        // Six hostnames are probed, which matches the "/6" in the kept message below.
        string[] names = ["www.microsoft.com", "www.github.com", "store.steampowered.com", "www.wikipedia.org", "www.cloudflare.com", "www.epicgames.com"];
        // Each hostname is probed against all resolvers at once, one hostname after another. Each
        // lookup has a 1.5-second timeout, and a lookup with no answer is recorded as NaN. Every
        // row gets exactly one sample per hostname.
        foreach (var name in names)
            await Task.WhenAll(rows.Select(async row => row.Samples.Add(
                await DnsProbe.LookupAsync(row.Resolver.Primary, name, TimeSpan.FromSeconds(1.5)) ?? double.NaN)));

        // Candidates must pass DnsImproves against the current resolver's replies and median, and
        // the one with the lowest median wins.
        var best = rows.Where(r => !r.IsCurrent && OptimizationPolicy.DnsImproves(
                r.Attempted, r.Succeeded, r.MedianMs, currentRow.Succeeded, currentRow.MedianMs))
            .OrderBy(r => r.MedianMs).FirstOrDefault();
        if (best is null)
            return new("DNS", "Kept", $"Current DNS kept ({currentRow.Succeeded}/6 replies, median {currentRow.MedianText} ms). No reliable material improvement measured. IPv6 unchanged.");
        // A candidate with no secondary resolver, or one whose secondary misses a single 2-second
        // lookup, is not applied.
        if (best.Resolver.Secondary is null || await DnsProbe.LookupAsync(best.Resolver.Secondary, "www.microsoft.com", TimeSpan.FromSeconds(2)) is null)
            return new("DNS", "Kept", "The candidate's backup resolver did not answer. Current DNS kept.");

        // The network is read again, so a change of adapter or support status during the probes
        // stops the apply.
        var networkNow = NetworkInfoReader.Read();
        if (networkNow.Active?.Id != network.Active.Id || DnsSetting.UnsupportedReason(networkNow) is not null)
            return new("DNS", "Kept", "Network changed during assessment. Run Optimize now again.");
        // The target is the primary and secondary addresses joined by a comma with no space.
        var result = await Task.Run(() => _engine.Apply(setting, $"{best.Resolver.Primary},{best.Resolver.Secondary}", before));
        // The engine's title is replaced with "DNS", and the detail adds the benchmark numbers
        // before the engine's own text.
        return result with { Title = "DNS", Detail = $"{best.Name}: {best.MedianText} ms, {best.ReliabilityText} replies; current {currentRow.MedianText} ms. {result.Detail} IPv6 unchanged." };
    }

    public IReadOnlyList<HardwareOptimizationAssessment> AssessGameSettings()
    {
        var history = History();
        // Detail is built as description, a space, risk, ". ", the assessment detail, a space and
        // the restart note. These rows carry no ExpectedSnapshot.
        return GameOptimizationCatalog.Assess().Select(a => new HardwareOptimizationAssessment(a.Key,
            a.Definition.Title, a.Definition.GameName, a.Supported, a.IsDesired, history.Any(c => c.Key == a.Key && c.CanRestore),
            a.CurrentText, a.Definition.TargetText, a.Definition.Description + " " + a.Definition.Risk + ". " + a.Detail + " " + a.Definition.RestartNote)).ToArray();
    }

    public async Task<IReadOnlyList<OptimizationResult>> ApplyGameSettingsAsync(
        IReadOnlyList<string> keys, IProgress<OptimizationResult> progress)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(progress);
        // Unknown keys make Find fail before the flag is claimed. Duplicates are removed
        // ordinally.
        var entries = keys.Distinct(StringComparer.Ordinal).Select(GameOptimizationCatalog.Find).ToArray();
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return [new("Game settings", "Kept", "An optimization is already running.")];
        var results = new List<OptimizationResult>();
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            History();
            await Task.Run(() =>
            {
                foreach (var definition in entries)
                {
                    OptimizationResult result;
                    try
                    {
                        var setting = GameOptimizationCatalog.Resolve(GameOptimizationCatalog.Prefix + definition.Id);
                        // The original is read at apply time. Unlike the catalog and hardware
                        // paths, there is no comparison against an earlier review.
                        var expected = setting.Read();
                        var target = GameOptimizationCatalog.Target(setting, expected);
                        progress.Report(new(setting.Title, "Working", "Saving the exact original settings before applying and verifying game preferences…"));
                        result = _engine.Apply(setting, target, expected);
                        // The restart note is appended whatever the status, unlike CatalogOutcome,
                        // which appends it only to "Applied".
                        result = result with { Detail = result.Detail + " " + definition.RestartNote };
                    }
                    catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
                    {
                        result = new(definition.Title, "Needs attention", ex.Message);
                    }
                    results.Add(result);
                    progress.Report(result);
                }
            });
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // This outer failure row is added to the results but is not sent through progress.
            results.Add(new("Game settings", "Needs attention", ex.Message));
        }
        finally
        {
            LastResults = results;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return results;
    }

    /// <summary>
    /// Accepts only "Graphics" or "Network"; any other kind throws ArgumentException.
    /// </summary>
    public IReadOnlyList<HardwareOptimizationAssessment> AssessHardware(string kind)
    {
        var history = History();
        bool Restorable(string key) => history.Any(c => c.Key == key && c.CanRestore);
        if (kind == "Graphics")
        {
            // The NVIDIA row is always produced: with a snapshot when the read succeeds, or as an
            // unavailable row without one.
            var nvidia = NvidiaDrsSetting.CreateNative();
            var results = new List<HardwareOptimizationAssessment>();
            try
            {
                var drsSnapshot = nvidia.Read();
                results.Add(new(nvidia.Key, nvidia.Title, "NVIDIA base profile · all NVIDIA GPUs", true,
                    nvidia.IsDesired(drsSnapshot), Restorable(nvidia.Key), nvidia.Describe(drsSnapshot),
                    "Prefer maximum performance", "Global NVIDIA preference. Can increase power use, heat and fan noise. Application profiles may override it. No measured FPS gain is implied. The exact previous override or inherited state is saved.")
                { ExpectedSnapshot = drsSnapshot });
            }
            catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
            {
                results.Add(new(nvidia.Key, nvidia.Title, "NVIDIA base profile · all NVIDIA GPUs", false, false, Restorable(nvidia.Key), "Unavailable", "Prefer maximum performance", ex.Message));
            }
            // AMD rows are read-only. They are unsupported, not desired and not restorable, and
            // ResolveHardware has no branch for their keys.
            foreach (var amd in AmdAdlxDiagnostics.Read().Adapters)
            {
                // Builds one entry per feature. "Radeon " is removed from the name, Supported
                // false becomes "Unsupported", and Enabled becomes On or Off, or "Unknown" when
                // null. For example, an enabled "Radeon Anti-Lag" reads "Anti-Lag: On".
                var current = amd.IdentityVerified
                    ? string.Join("; ", amd.Features.Select(f => f.Name.Replace("Radeon ", "") + ": " +
                        (f.Supported == false ? "Unsupported" : f.Enabled is { } on ? (on ? "On" : "Off") : "Unknown")))
                    : "Identity unverified";
                results.Add(new("gpu:amd:diagnostic:" + amd.InstanceId, "AMD driver features", amd.Name,
                    false, false, false, current,
                    "Read-only",
                    amd.MutationUnavailableReason + (amd.Issues.Count == 0 ? "" : " " + string.Join(" ", amd.Issues))));
            }
            return results;
        }
        if (kind != "Network") throw new ArgumentException("Unknown hardware category.", nameof(kind));
        // Wired and Wi-Fi assessments are merged, and each snapshot is carried through so the
        // later apply can compare against it.
        return NetworkOptimizationCatalog.Assess().Concat(WifiPowerOptimizationCatalog.Assess())
            .Select(a => new HardwareOptimizationAssessment(a.Key, a.Title, a.AdapterName, a.Supported, a.IsDesired,
                Restorable(a.Key), a.CurrentText, a.TargetText, a.Detail) { ExpectedSnapshot = a.ExpectedSnapshot }).ToArray();
    }

    public async Task<IReadOnlyList<OptimizationResult>> ApplyHardwareAsync(
        IReadOnlyList<HardwareOptimizationAssessment> reviewed, IProgress<OptimizationResult> progress)
    {
        ArgumentNullException.ThrowIfNull(reviewed);
        ArgumentNullException.ThrowIfNull(progress);
        // Duplicates by key are removed ordinally, keeping the first, before the flag is claimed.
        var assessments = reviewed.DistinctBy(a => a.Key, StringComparer.Ordinal).ToArray();
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return [new("Hardware settings", "Kept", "An optimization is already running.")];
        var results = new List<OptimizationResult>();
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            History();
            await Task.Run(() =>
            {
                foreach (var requested in assessments)
                {
                    OptimizationResult result;
                    try
                    {
                        var setting = ResolveHardware(requested.Key);
                        result = ApplyReviewedHardware(_engine, setting, requested, progress);
                        // Both notes are appended to any result for their provider type, whatever
                        // its status.
                        if (setting is NetworkAdvancedPropertySetting)
                            result = result with { Detail = result.Detail + " Configured value only; driver reload is required. The adapter was not restarted." };
                        if (setting is WifiPowerSetting)
                            result = result with { Detail = result.Detail + " Configured Windows Wi-Fi power preference only; power-plan reactivation is pending. Runtime power behavior and latency are unverified." };
                    }
                    catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
                    {
                        result = new(requested.Title, "Needs attention", ex.Message);
                    }
                    results.Add(result);
                    progress.Report(result);
                }
            });
        }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
        {
            // As with game settings, this failure row is recorded but not reported through
            // progress.
            results.Add(new("Hardware settings", "Needs attention", ex.Message));
        }
        finally
        {
            LastResults = results;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return results;
    }

    internal static OptimizationResult ApplyReviewedHardware(
        OptimizationEngine engine, IOptimizationSetting setting,
        HardwareOptimizationAssessment assessment, IProgress<OptimizationResult> progress)
    {
        var expected = assessment.ExpectedSnapshot;
        // The checks match the catalog path, except that the keys are compared directly. An
        // assessment built for a different setting, or one without a snapshot, is refused.
        if (!assessment.CanApply || assessment.Key != setting.Key || expected is null)
            return new(assessment.Title, "Needs attention",
                "A current hardware review is required. Refresh settings before applying.");
        if (setting.Read() != expected)
            return new(assessment.Title, "Needs attention",
                "Hardware configuration or device identity changed after review. Refresh settings before applying.");
        // Each provider derives its own target from the reviewed snapshot. Any other setting type
        // throws InvalidOperationException.
        var target = setting switch
        {
            NvidiaDrsSetting nvidia => nvidia.Target(expected),
            NetworkAdvancedPropertySetting advanced => advanced.Target(expected),
            WifiPowerSetting wifi => wifi.Target(expected),
            _ => throw new InvalidOperationException("Unsupported hardware provider.")
        };
        progress.Report(new(setting.Title, "Working", "Saving original state and verifying the requested configuration…"));
        return engine.Apply(setting, target, expected);
    }

    /// <summary>
    /// The exact NVIDIA key is checked first, then the wired and Wi-Fi prefixes. Resolve sends
    /// "gpu:" and "network:" journal keys here.
    /// </summary>
    internal static IOptimizationSetting ResolveHardware(string key) => key switch
    {
        NvidiaDrsSetting.ResourceKey => NvidiaDrsSetting.CreateNative(),
        _ when key.StartsWith(NetworkOptimizationCatalog.Prefix, StringComparison.Ordinal) => NetworkOptimizationCatalog.Create(key),
        _ when key.StartsWith(WifiPowerOptimizationCatalog.Prefix, StringComparison.Ordinal) => WifiPowerOptimizationCatalog.Create(key),
        _ => throw new InvalidDataException("Unsupported hardware action. Original information has been kept.")
    };
}
