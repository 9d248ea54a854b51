/*
 * Tests the text the Focus screen shows for optimization assessments, results and restores.
 * Assessment builds a HardwareOptimizationAssessment whose current value is "Off", with the key,
 * support, desired and active flags and the target chosen per test. Availability is checked in
 * priority order, and ResultValue and RestoreOutcome are checked against the result status.
 */
using Talvidor.App.Actions;
using Talvidor.App.Focus;

namespace Talvidor.Tests.Games;

public sealed class FocusOptimizationPresentationTests
{
    private static HardwareOptimizationAssessment Assessment(string key = "gpu:nvidia", bool supported = true, bool desired = false,
        bool active = false, string target = "On") =>
        new(key, "Title", "Scope text", supported, desired, active, "Off", target, "Detail");

    /// <summary>
    /// Rows trace the priority: active wins over everything, then unsupported (worded by whether
    /// it's a game), then desired. Otherwise it is manual opt-in, or "Config compatible · Runtime
    /// untested" for a game.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true, "Saved in Activity")]
    [InlineData(false, false, true, false, "Unavailable for this device")]
    [InlineData(true, false, true, false, "Unavailable for this game")]
    [InlineData(false, true, false, false, "Already configured")]
    [InlineData(false, false, false, false, "Available · manual opt-in")]
    [InlineData(true, false, false, false, "Config compatible · Runtime untested")]
    public void AvailabilityFollowsItsPriorityOrder(bool game, bool desired, bool unsupported, bool active, string expected) =>
        Assert.Equal(expected, FocusOptimizationPresentation.Availability(
            Assessment("game-config:cs2", !unsupported, desired, active), game));

    [Fact]
    public void AvailabilityNamesReadOnlyRowsAndFortniteScope()
    {
        // An unsupported row with target "Read-only" gets read-only wording rather than
        // "Unavailable".
        Assert.Equal("Read-only inspection", FocusOptimizationPresentation.Availability(Assessment(supported: false, target: "Read-only"), false));
        // A Fortnite game-config key shows the assessment's own scope text instead of a fixed
        // phrase.
        Assert.Equal("Scope text", FocusOptimizationPresentation.Availability(Assessment("game-config:fortnite-fps"), true));
    }

    /// <summary>
    /// Only "Applied" shows the proposed value; every other status shows "—", even when a value is
    /// given.
    /// </summary>
    [Theory]
    [InlineData("Applied", "On", "On")]
    [InlineData("Already optimal", null, "—")]
    [InlineData("Needs attention", "On", "—")]
    [InlineData("Kept", "On", "—")]
    public void ResultValueShowsTheProposedValueOnlyOnSuccess(string status, string? proposed, string expected) =>
        Assert.Equal(expected, FocusOptimizationPresentation.ResultValue(new OptimizationResult("T", status, ""), proposed));

    [Fact]
    public void RestoreOutcomeDescribesTheVerifiedValueOrTheKeptOriginal()
    {
        var change = new OptimizationChange(Guid.NewGuid(), "k", "Game Mode", "0", "1", "Off", "On", ChangeState.Verified, DateTimeOffset.Now, "");
        var plain = new OptimizationPreview(change, "1", "On");
        // With a prepared restore, the outcome names PreparedRestoreText instead of the saved
        // original text and adds the preservation note.
        var merged = plain with { PreparedRestore = "merged", PreparedRestoreText = "Custom" };

        Assert.Equal("Verified value: Off.", FocusOptimizationPresentation.RestoreOutcome(plain, new("Game Mode", "Restored", "")));
        Assert.Equal("Verified value: Custom. Other current configuration content was preserved.",
            FocusOptimizationPresentation.RestoreOutcome(merged, new("Game Mode", "Restored", "")));
        Assert.StartsWith("The saved original is retained.", FocusOptimizationPresentation.RestoreOutcome(plain, new("Game Mode", "Needs attention", "")));
    }
}
