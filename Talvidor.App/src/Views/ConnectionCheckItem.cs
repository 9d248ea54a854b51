using System.Windows.Media;

namespace Talvidor.App.Views;

/// <summary>A single row shown for a connection check.</summary>
public sealed record ConnectionCheckItem(
    string Icon,
    Brush IconBrush,
    string Title,
    string Detail,
    string Status,
    Brush StatusBrush);

/// <summary>A single numbered suggestion.</summary>
public sealed record SuggestionItem(int Number, string Title, string Detail);
