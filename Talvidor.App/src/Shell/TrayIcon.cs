using Wf = System.Windows.Forms;

namespace Talvidor.App.Shell;

/// <summary>
/// The notification-area icon: left click toggles the tray panel, double click and "Open TALVIDOR"
/// open the window, "Quit" quits. Balloons report connection problems and the close-to-tray hint.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly Wf.NotifyIcon _icon;
    private readonly Wf.ContextMenuStrip _menu;
    // Which balloon is up: only a Notify balloon leads somewhere when clicked.
    private bool _notifyBalloon;
    private bool _hintShown;
    private bool _disposed;

    public TrayIcon(Action toggle, Action open, Action quit)
    {
        _menu = new Wf.ContextMenuStrip();
        _menu.Items.Add("Open TALVIDOR", null, (_, _) => open());
        _menu.Items.Add(new Wf.ToolStripSeparator());
        _menu.Items.Add("Quit", null, (_, _) => quit());
        _icon = new Wf.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "TALVIDOR",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Wf.MouseButtons.Left) toggle();
        };
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == Wf.MouseButtons.Left) open();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_notifyBalloon) BalloonClicked?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Raised when the user clicks a balloon shown by Notify (not the still-running hint).</summary>
    public event EventHandler? BalloonClicked;

    /// <summary>Shows a warning balloon.</summary>
    public void Notify(string title, string text)
    {
        if (_disposed) return;
        _notifyBalloon = true;
        _icon.ShowBalloonTip(10_000, title, text, Wf.ToolTipIcon.Warning);
    }

    /// <summary>Tells once per run that closing the window left TALVIDOR running in the tray.</summary>
    public void ShowStillRunningHint()
    {
        if (_disposed || _hintShown) return;
        _hintShown = true;
        _notifyBalloon = false;
        _icon.ShowBalloonTip(5_000, "TALVIDOR is still running",
            "It keeps running in the notification area. Right-click the icon to quit.", Wf.ToolTipIcon.Info);
    }

    /// <summary>Hides and removes the icon; a second call does nothing.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _menu.Dispose();
    }

    /// <summary>The executable's own icon, or the generic application icon when it has none.</summary>
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } path && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch (Exception exception) when (exception is ArgumentException or System.IO.IOException)
        {
        }
        return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
    }
}
