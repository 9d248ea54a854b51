/*
 * Keeps a strip showing Game Mode, the graphics driver and the last scan time current by
 * recomputing all of it in Update. Update runs on scan property changes, on hardware changes and
 * on a 30-second timer, which keeps the relative "ago" text fresh between scans. The subscriptions
 * and the timer are attached on Loaded and removed on Unloaded. As a result, an unloaded strip
 * holds no handlers on the shared services, and repeated loads do not double-subscribe.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Talvidor.App.Common;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Views;

/// <summary>
/// The compact context strip shown above the main pages: the Windows Game
/// Mode value, the graphics driver and the time of the last scan.
/// </summary>
public partial class StatusStripView : UserControl
{
    private readonly AppServices _services;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    public StatusStripView()
    {
        InitializeComponent();
        _services = App.Current.Services;
        _clock.Tick += (_, _) => Update();

        Loaded += (_, _) =>
        {
            _services.Scan.PropertyChanged += OnChanged;
            _services.HardwareChanged += OnHardwareChanged;
            _clock.Start();
            Update();
        };
        Unloaded += (_, _) =>
        {
            _services.Scan.PropertyChanged -= OnChanged;
            _services.HardwareChanged -= OnHardwareChanged;
            _clock.Stop();
        };
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Update();

    private void OnHardwareChanged(object? sender, EventArgs e) => Update();

    private Brush Res(string key) => (Brush)FindResource(key);

    private void Update()
    {
        var result = _services.Scan.Result;
        // Prefers the Game Mode value from the latest scan and falls back to reading Windows
        // directly when there is no result or setting. A null from both gives the "Could not
        // check" state.
        var gameMode = result?.Settings?.GameModeOn ?? WindowsSettingsReader.ReadGameMode();
        (GameModeBadge.Kind, GameModeState.Text, GameModeState.Foreground, GameModeDetail.Text) = gameMode switch
        {
            true => (BadgeKind.Success, "On", Res("SuccessBrush"), "Read from Windows settings"),
            false => (BadgeKind.Warning, "Off", Res("AmberBrush"), "Can be turned on in Optimize"),
            null => (BadgeKind.None, "Could not check", Res("MutedTextBrush"), "Windows Game Mode"),
        };

        var hardware = _services.Hardware;
        var gpu = hardware?.PrimaryGpu;
        var driver = gpu?.DisplayDriverVersion;
        // Showing a driver needs a GPU with a known driver version. A null hardware object means
        // it is still being read ("Checking"), while hardware without a driver version gives "Not
        // identified".
        if (driver is not null)
        {
            DriverBadge.Kind = BadgeKind.Info;
            DriverState.Text = driver;
            DriverState.Foreground = Res("TextBrush");
            // gpu cannot be null here, because driver was read from it.
            DriverDetail.Text = gpu!.Name + " · latest version not checked";
        }
        else
        {
            DriverBadge.Kind = BadgeKind.None;
            DriverState.Text = hardware is null ? "Checking" : "Not identified";
            DriverState.Foreground = Res("MutedTextBrush");
            DriverDetail.Text = hardware is null ? "Reading the installed driver" : "No supported graphics driver was found";
        }

        DateTime? checkedAt = result?.CompletedAt;
        // Any "Just now" in the Display.Ago text is lowercased; other wording passes through
        // unchanged.
        LastCheckedText.Text = checkedAt is null
            ? "Not scanned"
            : Display.Ago(checkedAt).Replace("Just now", "just now");
        LastCheckedDot.Fill = Res(checkedAt is null ? "MutedTextBrush" : "GreenBrush");
    }
}
