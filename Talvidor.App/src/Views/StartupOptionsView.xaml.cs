/*
 * Presents the launch-at-sign-in and close-to-tray switches in one of two layouts, chosen by the
 * Layout dependency property. Setting Layout calls ApplyLayout, which rearranges the grid and
 * swaps titles and descriptions. Each click writes the change and reports the outcome through
 * ShowResult, then re-reads the stored value so the switch shows what actually took effect.
 * Results go to a Saved handler when one is attached, otherwise to the control's own ResultText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Common;
using Talvidor.App.Settings;

namespace Talvidor.App.Views;

public enum StartupOptionsLayout { Rows, Tiles }

/// <summary>
/// Startup and tray preferences shared by the first-run dialog and Settings.
/// </summary>
public partial class StartupOptionsView : UserControl
{
    /// <summary>
    /// The change callback reapplies the layout whenever Layout is set, including from XAML after
    /// construction; the default is Rows.
    /// </summary>
    public static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(
            nameof(Layout), typeof(StartupOptionsLayout), typeof(StartupOptionsView),
            new PropertyMetadata(StartupOptionsLayout.Rows,
                (d, _) => ((StartupOptionsView)d).ApplyLayout()));

    public StartupOptionsView()
    {
        InitializeComponent();
        // The property callback does not fire for the default value, so the Rows arrangement is
        // applied explicitly here.
        ApplyLayout();
        // Read the current state only once this control is in the visual tree.
        Loaded += (_, _) => ShowCurrentState();
    }

    /// <summary>The setup dialog uses <see cref="StartupOptionsLayout.Tiles"/>.
    /// Settings keeps the longer rows, where the larger descriptions fit.</summary>
    public StartupOptionsLayout Layout
    {
        get => (StartupOptionsLayout)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    /// <summary>Receives the result of each change: null on success, otherwise
    /// the error message. The handler supplies its own message location.</summary>
    public event EventHandler<string?>? Saved;

    private static App CurrentApp => App.Current;

    private void ApplyLayout()
    {
        var tiles = Layout == StartupOptionsLayout.Tiles;
        LaunchIcon.Visibility = TrayIconTile.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
        RecommendedBadge.Visibility = OptionDivider.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
        LaunchAtSignInToggle.Tag = CloseToTrayToggle.Tag = tiles ? "Bare" : null;
        // For tiles, the tray option sits in row 0, column 2, beside the launch option. For rows,
        // it moves to row 1, column 0 with an 18-unit top margin, both options span three columns,
        // and SecondColumn collapses to zero width.
        Grid.SetColumn(TrayOption, tiles ? 2 : 0);
        Grid.SetRow(TrayOption, tiles ? 0 : 1);
        TrayOption.Margin = tiles ? new Thickness(0) : new Thickness(0, 18, 0, 0);
        FirstColumn.Width = new GridLength(1, GridUnitType.Star);
        SecondColumn.Width = tiles ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumnSpan(LaunchOption, tiles ? 1 : 3);
        Grid.SetColumnSpan(TrayOption, tiles ? 1 : 3);
        TrayTitle.Text = tiles ? "Keep monitoring in the system tray" : "Keep running when the window closes";
        TrayDescription.Text = tiles
            ? "Closing the window keeps TALVIDOR running in the tray."
            : "Closing the window keeps TALVIDOR in the notification area. Choose Quit from the tray icon to exit.";
        LaunchDescription.Text = tiles
            ? "Start TALVIDOR automatically when you sign in."
            : "Start TALVIDOR in the tray when you sign in to Windows.";
    }

    /// <summary>
    /// Runs on every Loaded, so re-showing the control refreshes both switches. A failed registry
    /// read also reports a message through ShowResult.
    /// </summary>
    private void ShowCurrentState()
    {
        LaunchAtSignInToggle.IsChecked = ReadLaunchAtSignIn();
        CloseToTrayToggle.IsChecked = CurrentApp.Settings.CloseToTray;
    }

    private void OnLaunchAtSignInClick(object sender, RoutedEventArgs e)
    {
        // Takes the error message or null, then reads the registration back so the switch matches
        // the real state even after a failure.
        var error = App.SetLaunchAtSignIn(LaunchAtSignInToggle.IsChecked == true);
        ShowResult(error);
        LaunchAtSignInToggle.IsChecked = ReadLaunchAtSignIn();
    }

    private void OnCloseToTrayClick(object sender, RoutedEventArgs e)
    {
        var error = CurrentApp.UpdateSettings(CurrentApp.Settings with
        {
            CloseToTray = CloseToTrayToggle.IsChecked == true,
        });
        ShowResult(error);
        CloseToTrayToggle.IsChecked = CurrentApp.Settings.CloseToTray;
    }

    /// <summary>
    /// Returns null, leaving the switch indeterminate, when access, I/O or security errors block
    /// the read, and reports the reason. Other exceptions propagate.
    /// </summary>
    private bool? ReadLaunchAtSignIn()
    {
        // A read failure should not leave the switches unexplained or imply
        // that they are off by construction.
        try { return StartupRegistration.IsEnabled(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            ShowResult("Could not read the launch at sign-in setting: " + ex.Message);
            return null;
        }
    }

    private void ShowResult(string? error)
    {
        // With a Saved handler attached, the message goes only to the handler and ResultText is
        // never touched.
        if (Saved is not null) { Saved(this, error); return; }

        ResultText.Text = error ?? "Saved";
        ResultText.Foreground = (Brush)FindResource(error is null ? "SuccessBrush" : "ErrorBrush");
        ResultText.Visibility = Visibility.Visible;
    }
}
