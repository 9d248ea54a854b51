/*
 * Main window hosting one FocusWorkspace that displays every section. Tabs and Navigate stay in
 * sync through Highlight, which sets _selecting so the resulting Checked events do not navigate
 * again. The window sizes itself to the work area, insets its content when maximized, and offers a
 * modal confirmation before an optimization is applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Talvidor.App.Focus;

namespace Talvidor.App;

public partial class MainWindow : Window
{
    private readonly FocusWorkspace _workspace;
    /// <summary>
    /// True while Highlight checks a tab from code, which suppresses OnSectionChecked.
    /// </summary>
    private bool _selecting;
    internal Section CurrentSection { get; private set; }

    internal MainWindow(App app, string? settingsProblem)
    {
        InitializeComponent();
        _workspace = new FocusWorkspace(this);
        SectionHost.Content = _workspace;

        // Size the window to fit the primary work area.
        var workArea = SystemParameters.WorkArea;
        // Example: a 1920×1040 work area gives a 1320×826 window, and a 1366×728 work area gives
        // 1320×696; neither dimension goes below MinWidth or MinHeight.
        Width = Math.Max(MinWidth, Math.Min(1320, workArea.Width - 32));
        Height = Math.Max(MinHeight, Math.Min(826, workArea.Height - 32));
        StateChanged += (_, _) =>
        {
            var border = SystemParameters.WindowResizeBorderThickness;
            // When maximized, the grid is inset by the system resize border plus 4 on each side;
            // restoring the window removes the inset.
            RootGrid.Margin = WindowState == WindowState.Maximized
                ? new Thickness(border.Left + 4, border.Top + 4, border.Right + 4, border.Bottom + 4)
                : new Thickness(0);
            MaximizeButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
            // Monitoring is re-evaluated whenever the window's state or visibility changes.
            _workspace.UpdateMonitoring();
        };
        IsVisibleChanged += (_, _) => _workspace.UpdateMonitoring();

        if (settingsProblem is not null)
        {
            NoticeText.Text = settingsProblem;
            NoticeBar.Visibility = Visibility.Visible;
        }
        // Starts on Overview, and an unfinished welcome is shown on top of it.
        Navigate(Section.Overview);
        if (!app.Settings.WelcomeCompleted)
        {
            _workspace.ShowWelcome();
        }
    }

    internal void Navigate(Section section)
    {
        // Tray notifications can request navigation while the tabs are still
        // being constructed or after the window/workspace has been closed.
        if (_workspace is null) return;
        CurrentSection = section;
        Highlight(section);
        _workspace.Show(section);
    }

    internal void Highlight(Section section)
    {
        _selecting = true;
        // Connection has no tab of its own and highlights the Optimize tab; any other unmatched
        // section falls back to Overview.
        var tab = section switch { Section.Optimize or Section.Connection => OptimizeTab, Section.Games => GamesTab,
            Section.History => HistoryTab, Section.Settings => SettingsTab,
            _ => OverviewTab };
        tab.IsChecked = true;
        _selecting = false;
    }

    internal void SetBreadcrumb(string value) => Breadcrumb.Text = value;

    internal void StartScan()
    {
        Navigate(Section.Optimize);
        _workspace.StartScan();
    }

    internal void OptimizeNow(bool dnsOnly = false)
    {
        Navigate(Section.Optimize);
        _workspace.RunAutomatic(dnsOnly);
    }

    /// <summary>
    /// Modal confirmation owned by the main window: "Apply <paramref name="title"/>?". True means
    /// go ahead; false or null leaves the change unapplied.
    /// </summary>
    internal static bool? PromptOptimization(string title)
    {
        var text = $"Apply {title}?\n\nThe original values are saved so the change can be restored in Activity.";
        // The main window owns the box only while it is visible; otherwise the box has no owner.
        var answer = App.Current.Window is { IsVisible: true } owner
            ? MessageBox.Show(owner, text, "TALVIDOR", MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(text, "TALVIDOR", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Yes maps to true, No to false, and any other result to null.
        return answer switch { MessageBoxResult.Yes => true, MessageBoxResult.No => false, _ => null };
    }

    private void OnSectionChecked(object sender, RoutedEventArgs e)
    {
        if (_selecting || _workspace is null) return;
        // Maps the checked tab back to its section; an unmatched sender maps to Overview.
        Navigate(sender == OptimizeTab ? Section.Optimize : sender == GamesTab ? Section.Games :
            sender == HistoryTab ? Section.History : sender == SettingsTab ? Section.Settings : Section.Overview);
    }
    private void OnMinimizeClick(object sender, RoutedEventArgs e) =>
        System.Windows.SystemCommands.MinimizeWindow(this);

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            System.Windows.SystemCommands.RestoreWindow(this);
        else System.Windows.SystemCommands.MaximizeWindow(this);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
