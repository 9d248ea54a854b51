using System.Windows;
using System.Windows.Controls;
using Talvidor.App.Controls;

namespace Talvidor.App.Views;

/// <summary>
/// The welcome page. The primary action starts a scan; the secondary action
/// shows the analysis.
///
/// The artwork gets its own column and is shown only on wide windows.
/// </summary>
public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        // Focuses the primary action so Enter starts a scan.
        Loaded += (_, _) => ScanButton.Focus();
    }

    /// <summary>True for "Scan my PC", false for "Show analysis".</summary>
    public event EventHandler<bool>? Continue;

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The artwork and its column appear only at 1000 pixels wide or more; narrower windows
        // give the column zero width.
        var showArtwork = ActualWidth >= 1000;
        PowerArtwork.Visibility = showArtwork ? Visibility.Visible : Visibility.Collapsed;
        ArtworkColumn.Width = showArtwork ? new GridLength(0.85, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// True asks for a scan; false, in the next handler, asks for the analysis.
    /// </summary>
    private void OnScanClick(object sender, RoutedEventArgs e) => Continue?.Invoke(this, true);

    private void OnExploreClick(object sender, RoutedEventArgs e) => Continue?.Invoke(this, false);
}
