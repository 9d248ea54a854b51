/*
 * Turns optimization assessments and results into the short status strings shown in the review
 * workflow, without changing any state. Availability tests its conditions in a fixed order, so an
 * active change outranks read-only, unsupported and already-configured states.
 */
using Talvidor.App.Actions;

namespace Talvidor.App.Focus;

/// <summary>Pure wording and availability helpers for the optimization review workflow.</summary>
internal static class FocusOptimizationPresentation
{
    internal static string Availability(HardwareOptimizationAssessment assessment, bool game)
    {
        if (assessment.HasActiveChange) return "Saved in Activity";
        if (assessment.TargetText == "Read-only") return "Read-only inspection";
        if (!assessment.Supported) return game ? "Unavailable for this game" : "Unavailable for this device";
        if (assessment.IsDesired) return "Already configured";
        // A game whose key lacks the fixed game-config prefix gets the untested-runtime wording. A
        // game with that prefix shows the assessment's own scope, and non-game items fall through
        // to manual opt-in.
        return game && !assessment.Key.StartsWith("game-config:fortnite-", StringComparison.Ordinal)
            ? "Config compatible · Runtime untested"
            : game ? assessment.Scope : "Available · manual opt-in";
    }

    /// <summary>
    /// The proposed value appears only for the three success statuses. Any other status, or a null
    /// proposed value, gives an em dash.
    /// </summary>
    internal static string ResultValue(OptimizationResult result, string? proposed) =>
        result.Status is "Applied" or "Restored" or "Already optimal" ? proposed ?? "—" : "—";

    internal static string RestoreOutcome(OptimizationPreview preview, OptimizationResult result) => result.Failed
        ? "The saved original is retained. Review restore again to check the latest state."
        : $"Verified value: {preview.RestoreTargetText}." +
          (preview.PreservesCurrentConfiguration ? " Other current configuration content was preserved." : "");
}
