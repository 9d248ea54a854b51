using System.Windows.Media;

namespace Talvidor.App.Views;

/// <summary>A single row of the overview's improvement list.</summary>
public sealed record OverviewItem(
    Geometry Icon,
    Brush Brush,
    string Title,
    string Description);
