/*
 * Declares immutable records for a game optimization's descriptive text and for an assessment of
 * whether it is supported, desired, and currently set.
 */
namespace Talvidor.App.Actions;

public sealed record GameOptimizationDefinition(
    string Id,
    string Title,
    string GameName,
    string Description,
    string Risk,
    string TargetText,
    string RestartNote);

public sealed record GameOptimizationAssessment(
    GameOptimizationDefinition Definition,
    bool Supported,
    bool IsDesired,
    string CurrentText,
    string Detail)
{
    public string Key => GameOptimizationCatalog.Prefix + Definition.Id;
}
