using System;
using System.IO;
using Velopack;
using Talvidor.Lifecycle;
using Talvidor.App.Settings;
using Talvidor.App.Updates;
using Talvidor.App.Shell;
using Talvidor.App.Monitoring;

namespace Talvidor.App;

internal static class Program
{
    internal const string MaintenanceArgument = LifecycleTaskPolicy.MaintenanceArgument;
    internal static InstallationUpdateLock? InstallationLock { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack's hooks must run before any WPF window or other app service starts.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnAfterInstallFastCallback(_ => LifecycleHooks.Register(firstInstall: true))
            .OnAfterUpdateFastCallback(_ => LifecycleHooks.Register(firstInstall: false))
            .OnBeforeUninstallFastCallback(_ => LifecycleHooks.Remove())
            // The instance Velopack restarts after an update is the hand-off the pause waited for.
            .OnRestarted(_ => UserLifecycleRegistration.ClearWatchdogPause())
            .Run();

        // While an update hand-off holds the watchdog paused, a sign-in or maintenance launch ends
        // quietly, so a timer launch cannot overwrite the pending update.
        if ((args.Contains(LifecycleTaskPolicy.WatchdogArgument) || args.Contains(MaintenanceArgument))
            && UserLifecycleRegistration.IsWatchdogPaused()) return 0;

        if (LifecycleHooks.IsInstalled)
        {
            try
            {
                // The shared lock marks this install as in use; the updater later needs it
                // exclusively. If the lock cannot be taken, the process exits with 1.
                InstallationLock = InstallationUpdateLock.AcquireShared(Path.Combine(AppPaths.DataDirectory, "update-install.lock"));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                CrashLog.Write(exception);
                return 1;
            }
        }

        // If a running instance accepts the update-check request, this maintenance launch has
        // nothing left to do.
        if (args.Contains(MaintenanceArgument) && SingleInstance.RequestUpdateCheck()) return 0;

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
