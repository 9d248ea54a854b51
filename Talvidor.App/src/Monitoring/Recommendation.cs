/*
 * Holds one suggested change and whether the user has picked it; for the startup-apps kind,
 * selection is derived from its entries rather than stored.
 */
using System.Collections.Generic;
using System.Linq;
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

public sealed class Recommendation : ObservableObject {
	private bool _selected;
	public required RecommendationKind Kind { get; init; }
	public required string Title { get; init; }
	public required string Icon { get; init; }
	public required string BaseDescription { get; init; }
	public string? Warning { get; init; }
	public IReadOnlyList<StartupEntry> StartupApps { get; init; } = [];
	public bool NeedsDetails => Kind == RecommendationKind.StartupApps;
	public int SelectedAppCount => StartupApps.Count(a => a.IsSelected);

	public bool IsSelected {
		// Startup apps count as selected while at least one entry is selected; _selected is
		// ignored for that kind.
		get => NeedsDetails ? SelectedAppCount > 0 : _selected;
		set {
			if (NeedsDetails) {
				// Setting true selects no entries; setting false clears all of them.
				if (!value) foreach (var entry in StartupApps) entry.IsSelected = false;
				Refresh();
			} else SetField(ref _selected, value);
		}
	}

	public bool CanToggle => !NeedsDetails || SelectedAppCount > 0;

	public string Description => Kind == RecommendationKind.StartupApps && SelectedAppCount > 0
		? $"Stop {SelectedAppCount} selected {(SelectedAppCount == 1 ? "app" : "apps")} launching with Windows"
		: BaseDescription;

	/// <summary>
	/// An empty property name tells bindings that every property changed, so the derived count,
	/// IsSelected, CanToggle and Description all re-read.
	/// </summary>
	public void Refresh() => OnPropertyChanged(string.Empty);
}
