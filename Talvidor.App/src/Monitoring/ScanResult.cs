using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Immutable proof of an inspection. Results with unavailable checks are safe to display and to
/// bank, but are never complete enough to authorize applying changes.
/// </summary>
public sealed record ScanResult(
	DateTime CompletedAt,
	HardwareSnapshot Hardware,
	WindowsSettingsSnapshot Settings,
	IReadOnlyList<StartupEntry> StartupApps,
	int? BackgroundApps,
	NetworkSnapshot Network,
	IReadOnlyList<Recommendation> Recommendations
) {
	/// <summary>
	/// Protected entries are excluded, and a null list counts as zero.
	/// </summary>
	public int EnabledStartupApps => StartupApps?.Count(a => a.Enabled && !a.IsProtected) ?? 0;
	/// <summary>
	/// Any missing reading, or antivirus reported off or unknown, marks the scan incomplete.
	/// </summary>
	public bool HasUnavailableChecks => Hardware?.PrimaryGpu is null || Settings is null || Settings.GameModeOn is null || Settings.BackgroundRecordingOn is null || Settings.PowerPlan is null || Settings.Antivirus is SecurityHealth.Unknown or SecurityHealth.NotMonitored || StartupApps is null || BackgroundApps is null || Network is null;
	/// <summary>
	/// Passing also needs no recommendations and antivirus positively reported as protected.
	/// </summary>
	public bool ChecksPassed => !HasUnavailableChecks && Recommendations.Count == 0 && Settings?.Antivirus == SecurityHealth.Protected;
}
