/*
 * Velopack install, update and uninstall hooks for the per-user lifecycle registration. Register
 * acts only when the process runs from an installed build with the expected app id, and it ends by
 * clearing any watchdog pause.
 */
using Velopack.Locators;
using Talvidor.App.Updates;
using Talvidor.App.Settings;
using Talvidor.Lifecycle;

namespace Talvidor.App;

internal static class LifecycleHooks
{
    internal static bool IsInstalled =>
        VelopackLocator.IsCurrentSet
        && VelopackLocator.Current.AppId == "TALVIDOR.Desktop"
        && VelopackLocator.Current.CurrentlyInstalledVersion is not null
        && VelopackLocator.Current.RootAppDir is not null;

    internal static void Register(bool firstInstall)
    {
        if (!IsInstalled) return;
        string root = VelopackLocator.Current.RootAppDir!;
        // On a first install StartupRegistration decides whether startup is enabled; on an update
        // the current registration setting is kept.
        bool startup = firstInstall
            ? StartupRegistration.ShouldEnableInstalledStartup()
            : UserLifecycleRegistration.IsEnabled();
        UserLifecycleRegistration.Register(root, startup);
        // Migrate the legacy startup registration.
        StartupRegistration.RemoveLegacyRegistration();
        UserLifecycleRegistration.ClearWatchdogPause();
    }

    internal static void Remove() => UserLifecycleRegistration.Remove();
}
