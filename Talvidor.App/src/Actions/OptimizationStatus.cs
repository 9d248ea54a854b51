/*
 * Reduces the latest scan, busy flags, journal history and last run results to one phase with a
 * count. Checks run in priority order: optimizing, scanning, no scan, records or results needing
 * attention, required recommendations, unconfirmed checks, already optimized, optional
 * recommendations, then Ready.
 */
using Talvidor.App.Monitoring;

namespace Talvidor.App.Actions;

public sealed record OptimizationStatus(OptimizationPhase Phase, int Count, int VerifiedChanges,
    IReadOnlyList<Recommendation> Pending, IReadOnlyList<Recommendation> Optional)
{
    public bool IsGreen => Phase is OptimizationPhase.Optimized or OptimizationPhase.Ready;
}

public static class OptimizationStatusRules
{
    /// <summary>
    /// DNS and startup app recommendations never block a green status on their own.
    /// </summary>
    private static readonly HashSet<RecommendationKind> OptionalKinds = [RecommendationKind.Dns, RecommendationKind.StartupApps];
    public static bool IsOptional(RecommendationKind kind) => OptionalKinds.Contains(kind);

    public static OptimizationStatus Evaluate(ScanResult? scan, bool scanning, bool optimizing,
        IReadOnlyList<OptimizationChange> history, IReadOnlyList<OptimizationResult>? lastRun, DateTimeOffset? lastOptimizedAt)
    {
        var verified = history.Count(c => c.State == ChangeState.Verified);
        if (optimizing) return new(OptimizationPhase.Optimizing, 0, verified, [], []);
        if (scanning) return new(OptimizationPhase.Scanning, 0, verified, [], []);
        if (scan is null) return new(OptimizationPhase.NotScanned, 0, verified, [], []);
        // Unfinished or failed journal records plus failed last-run results; one Restoring record
        // and two failed results give 3.
        var attention = history.Count(c => c.State is ChangeState.Applying or ChangeState.ApplyFailed or ChangeState.Restoring or ChangeState.RestoreFailed)
            + (lastRun?.Count(r => r.Failed) ?? 0);
        if (attention > 0) return new(OptimizationPhase.NeedsAttention, attention, verified, [], []);
        var required = scan.Recommendations.Where(r => !IsOptional(r.Kind)).ToList();
        var optional = scan.Recommendations.Where(r => IsOptional(r.Kind)).ToList();
        // Either a verified journal change or a recorded optimization time marks the machine as
        // optimized before.
        var optimized = verified > 0 || lastOptimizedAt is not null;
        // Optional items add to the count only before the first optimization: 2 required and 3
        // optional give 5, or 2 once optimized.
        if (required.Count > 0) return new(OptimizationPhase.Improvements, required.Count + (optimized ? 0 : optional.Count), verified, required, optional);
        // A null Settings makes the Antivirus comparison fail as well, so the phase is
        // Unconfirmed.
        if (scan.HasUnavailableChecks || scan.Settings?.Antivirus != SecurityHealth.Protected) return new(OptimizationPhase.Unconfirmed, 0, verified, required, optional);
        if (optimized) return new(OptimizationPhase.Optimized, 0, verified, required, optional);
        if (optional.Count > 0) return new(OptimizationPhase.Improvements, optional.Count, verified, required, optional);
        return new(OptimizationPhase.Ready, 0, verified, required, optional);
    }
}
