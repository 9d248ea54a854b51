using Talvidor.Lifecycle;

namespace Talvidor.App.Settings;

/// <summary>Decides whether a launch starts hidden in the tray instead of showing the window.</summary>
internal static class LaunchBehavior
{
    /// <summary>
    /// A maintenance launch never shows the window. A sign-in (--tray) launch stays in the tray once
    /// the welcome has been completed; before that the window opens so the welcome is not skipped.
    /// </summary>
    public static bool ShouldStartInTray(string[] args, AppSettings settings) =>
        args.Contains(LifecycleTaskPolicy.MaintenanceArgument)
        || (args.Contains(LifecycleTaskPolicy.WatchdogArgument) && settings.WelcomeCompleted);
}
