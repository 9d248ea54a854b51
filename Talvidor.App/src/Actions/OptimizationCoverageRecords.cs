/*
 * Two immutable records carry optimisation coverage: one entry per item with its category, mode,
 * scope and notes, and per-category counts with detail.
 */
namespace Talvidor.App.Actions;

public sealed record OptimizationCoverageEntry(
    string Id,
    string Title,
    OptimizationCoverageCategory Category,
    OptimizationCoverageMode Mode,
    string Scope,
    string Qualification,
    string ActivationNote);

public sealed record OptimizationCoverageSummary(
    OptimizationCoverageCategory Category,
    string Title,
    int ConfigurableCount,
    int ReadOnlyCount,
    int UnavailableCount,
    string Detail);
