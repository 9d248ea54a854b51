/*
 * Shows the app's preferences and writes each toggle change back through
 * App.Current.UpdateSettings. After each attempt the toggle is reset from the stored settings, so
 * it reflects what was actually kept. The embedded startup options send their results through the
 * Saved event into this view's save badge and text, so every preference change reports in one
 * place.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvidor.App.Common;
using Talvidor.App.Controls;
using Talvidor.App.Settings;

namespace Talvidor.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        VersionText.Text = "TALVIDOR " + DisplayVersion;
        DataFolderText.Text = "Preferences are stored in " + AppPaths.DataDirectory;
        StartupOptions.Saved += (_, error) => ShowResult(error);

        var settings = App.Current.Settings;
        PauseToggle.IsChecked = settings.MonitoringPaused;
        ConnectionNotifyToggle.IsChecked = settings.NotifyConnectionProblems;
        DriverNotifyToggle.IsChecked = settings.NotifyDriverUpdates;
        ReduceMotionToggle.IsChecked = settings.ReduceMotion;
    }

    /// <summary>
    /// Keeps only the informational version text before any '+', so "1.4.0+abc123" shows as
    /// "1.4.0"; a missing attribute gives "unknown".
    /// </summary>
    private static string DisplayVersion =>
        (typeof(SettingsView).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
             ?.InformationalVersion ?? "unknown").Split('+')[0];

    private void OnPauseClick(object sender, RoutedEventArgs e) =>
        Save(App.Current.Settings with { MonitoringPaused = PauseToggle.IsChecked == true },
             () => PauseToggle.IsChecked = App.Current.Settings.MonitoringPaused);

    private void OnConnectionNotifyClick(object sender, RoutedEventArgs e) =>
        Save(App.Current.Settings with { NotifyConnectionProblems = ConnectionNotifyToggle.IsChecked == true },
             () => ConnectionNotifyToggle.IsChecked = App.Current.Settings.NotifyConnectionProblems);

    private void OnReduceMotionClick(object sender, RoutedEventArgs e) =>
        Save(App.Current.Settings with { ReduceMotion = ReduceMotionToggle.IsChecked == true },
             () => ReduceMotionToggle.IsChecked = App.Current.Settings.ReduceMotion);

    /// <summary>
    /// The caller passes a copy of the current settings built with `with`. showActual runs after
    /// the result is shown, so a rejected update puts the toggle back to the stored value instead
    /// of leaving the user's click in place.
    /// </summary>
    private void Save(AppSettings updated, Action showActual)
    {
        ShowResult(App.Current.UpdateSettings(updated));
        showActual();
    }

    private void ShowResult(string? error)
    {
        SaveBadge.Kind = error is null ? BadgeKind.Success : BadgeKind.Error;
        SaveText.Text = error ?? "Preferences saved automatically";
        SaveText.Foreground = (Brush)FindResource(error is null ? "SuccessBrush" : "ErrorBrush");
    }
}
