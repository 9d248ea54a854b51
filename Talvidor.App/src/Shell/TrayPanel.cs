/*
 * Shows a themed tray flyout that mirrors the shared optimization status, the connection monitor
 * and the monitoring-paused setting, and forwards its buttons to the App. The constructor
 * subscribes to change events from the connection, scan and metrics services and to the status
 * event, and unsubscribes them all when the window closes. Those handlers repaint only while the
 * panel is visible. ShowNearTray repaints once before showing, which covers changes missed while
 * hidden. Losing focus or pressing close hides the panel rather than closing it, and records the
 * hide time for RecentlyHidden.
 */
using System.Windows;
using System.Windows.Media;
using Talvidor.App.Actions;
using Talvidor.App.Controls;
using Talvidor.App.Focus;
using Talvidor.App.Monitoring;
using Talvidor.App.Settings;

namespace Talvidor.App.Shell;

/// <summary>The control-center panel shown on left-click of the tray: quick actions plus the
/// optimization status and a connection summary. A proper themed window, not a native menu.</summary>
public partial class TrayPanel : Window
{
    private readonly App _app;
    private readonly AppServices _services;
    /// <summary>
    /// Stamped by HidePanel and read by RecentlyHidden; until the first hide it holds
    /// DateTime.MinValue, so RecentlyHidden is false.
    /// </summary>
    private DateTime _hiddenAt;

    public TrayPanel(App app)
    {
        InitializeComponent();
        _app = app;
        _services = app.Services;
        DataContext = _services;

        // Clicking anywhere else dismisses the panel like a flyout, going through HidePanel so the
        // hide time is recorded.
        Deactivated += (_, _) => HidePanel();
        _services.Connection.PropertyChanged += OnChanged;
        _services.Scan.PropertyChanged += OnChanged;
        _services.StatusChanged += OnStatusChanged;
        // Latency/loss samples land here too, so this panel stays live while it is open.
        _services.Metrics.PropertyChanged += OnChanged;
        // Detaches every handler added above, so the services stop calling into this window once
        // it has closed.
        Closed += (_, _) =>
        {
            _services.Connection.PropertyChanged -= OnChanged;
            _services.Scan.PropertyChanged -= OnChanged;
            _services.StatusChanged -= OnStatusChanged;
            _services.Metrics.PropertyChanged -= OnChanged;
        };
    }

    /// <summary>True briefly after the panel hides — lets the tray icon distinguish "this click closed
    /// the panel" from "open it", instead of the panel instantly re-showing itself.</summary>
    public bool RecentlyHidden => DateTime.UtcNow - _hiddenAt < TimeSpan.FromMilliseconds(350);

    /// <summary>Positions the panel near the system tray, above the work area's bottom-right corner,
    /// then brings it forward.</summary>
    public void ShowNearTray()
    {
        // Handlers skip repainting while hidden, so the panel is refreshed here before it appears.
        Update();
        // ActualWidth and ActualHeight are only valid after Show and UpdateLayout. The panel stays
        // transparent meanwhile so it never flashes at its old position. With a work area right
        // edge of 1920 and a width of 360, Left becomes 1556.
        Opacity = 0;
        Show();
        UpdateLayout();
        Rect area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 4;
        Top = area.Bottom - ActualHeight - 4;
        Opacity = 1;
        _ = Activate();
    }

    private void HidePanel()
    {
        // Keeps the first hide time when a second hide request follows, such as deactivation after
        // the close button.
        if (!IsVisible)
        {
            return;
        }

        _hiddenAt = DateTime.UtcNow;
        Hide();
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            Update();
        }
    }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        if (IsVisible)
        {
            Update();
        }
    }

    private Brush Res(string key) => (Brush)FindResource(key);

    private void Update()
    {
        bool paused = _app.Settings.MonitoringPaused;
        OptimizationStatus status = _services.Status;
        // Used only for the Improvements label: 1 gives "1 check available", 3 gives "3 checks
        // available".
        int count = status.Count;

        // The badge and label come straight off the shared phase. Paused is the one state that
        // isn't optimization state, so it keeps its own label.
        string textBrushKey;
        // The paused setting wins over every optimization phase.
        if (paused)
        {
            StatusBadge.Kind = BadgeKind.Warning;
            StatusText.Text = "Monitoring paused";
            textBrushKey = "AmberBrush";
        }
        else
        {
            (BadgeKind kind, string label, string pillKey, string textBrushKeyForPhase) = status.Phase switch
            {
                OptimizationPhase.Optimizing =>
                    (BadgeKind.Busy, "Optimizing", "VioletPillStyle", "TextBrush"),
                OptimizationPhase.Scanning =>
                    (BadgeKind.Busy, "Scanning", "VioletPillStyle", "TextBrush"),
                OptimizationPhase.NotScanned =>
                    (BadgeKind.Info, "Not scanned", "VioletPillStyle", "TextBrush"),
                OptimizationPhase.NeedsAttention =>
                    (BadgeKind.Warning, "Needs attention", "WarningPillStyle", "AmberBrush"),
                OptimizationPhase.Improvements =>
                    (BadgeKind.Warning, $"{count} {(count == 1 ? "check" : "checks")} available", "WarningPillStyle", "AmberBrush"),
                OptimizationPhase.Optimized =>
                    (BadgeKind.Success, "Optimized", "SuccessPillStyle", "SuccessBrush"),
                OptimizationPhase.Ready =>
                    (BadgeKind.Success, "Checks passed", "SuccessPillStyle", "SuccessBrush"),
                _ =>
                    (BadgeKind.Warning, "Not confirmed", "WarningPillStyle", "AmberBrush")
            };
            StatusBadge.Kind = kind;
            StatusText.Text = label;
            textBrushKey = textBrushKeyForPhase;
        }

        StatusPill.Background = Brushes.Transparent;
        StatusPill.Padding = new Thickness(8, 5, 14, 5);
        StatusPill.CornerRadius = new CornerRadius(16);
        // Maps the chosen brush key to a FocusUI colour; any key other than SuccessBrush or
        // AmberBrush gives white.
        StatusText.Foreground = textBrushKey == "SuccessBrush"
            ? FocusUI.Lime
            : textBrushKey == "AmberBrush" ? FocusUI.Amber : FocusUI.White;

        ConnectionMonitor conn = _services.Connection;
        // Attention falls through to the default arm, so it still shows latency and loss, then
        // turns amber below.
        ConnectionSummary.Text = conn.State switch
        {
            ConnectionState.Paused => "Paused",
            ConnectionState.Offline => "Offline",
            ConnectionState.Checking => "Checking…",
            _ => $"{conn.LatencyText} ms · {conn.LossText}% loss"
        };
        ConnectionSummary.Foreground = Res(conn.State == ConnectionState.Attention ? "AmberBrush" : "TextBrush");

        PauseText.Text = paused ? "Resume monitoring" : "Pause monitoring";
        PauseIcon.Data = (Geometry)FindResource(paused ? "Icon.Play" : "Icon.Pause");
    }

    private void OnOpenClick(object sender, RoutedEventArgs e) => _app.ShowMainWindow();

    private void OnScanClick(object sender, RoutedEventArgs e) => _app.StartScanFromAnywhere();

    private void OnSettingsClick(object sender, RoutedEventArgs e) => _app.ShowSection(Section.Settings);

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        // AppSettings is an immutable record, so a copy with the flag toggled is handed to the
        // App. Update runs right away so the label and icon flip at once.
        _app.UpdateSettings(_app.Settings with { MonitoringPaused = !_app.Settings.MonitoringPaused });
        Update();
    }

    private void OnQuitClick(object sender, RoutedEventArgs e) => _app.Quit();

    /// <summary>
    /// Shares HidePanel with deactivation, so a tray click right after this is also treated as
    /// closing.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => HidePanel();
}
