/*
 * Registers, inspects and removes the current Windows user's two scheduled tasks, a maintenance
 * task and a watchdog task, and keeps a time-limited watchdog pause under HKEY_CURRENT_USER. Each
 * public scheduler operation runs inside WithScheduler, which late-binds to the Schedule.Service
 * COM object, connects, passes the root folder to a callback and then releases the COM objects.
 * Task names, XML, validation and pause limits all come from LifecycleTaskPolicy, and this class
 * moves data between that policy, the scheduler and the registry. Before an existing task is
 * reused, changed or deleted, its XML must validate, so a foreign task with the same name raises
 * an exception instead of being overwritten.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Talvidor.Lifecycle;

[SupportedOSPlatform("windows")]
public static class UserLifecycleRegistration
{
    public static void Register(string installRoot, bool watchdogEnabled)
    {
        // The SID is resolved first, so an account that is not a normal user fails before any file
        // is checked.
        var sid = CurrentSid();
        if (!LifecycleTaskPolicy.IsLocalInstallRoot(installRoot) ||
            !File.Exists(Path.Combine(installRoot, "TALVIDOR.exe")) ||
            !File.Exists(Path.Combine(installRoot, "Update.exe")))
        {
            throw new InvalidOperationException("TALVIDOR lifecycle tasks require an installed Velopack application.");
        }

        // Both tasks share one scheduler connection. If the maintenance task throws, the watchdog
        // task is not registered.
        WithScheduler(folder =>
        {
            // Trailing backslashes are trimmed, so "C:\Apps\Talvidor\" and "C:\Apps\Talvidor"
            // become the same root when compared with a stored task's root.
            RegisterTask(folder, sid, installRoot.TrimEnd('\\'), maintenance: true, enabled: true);
            RegisterTask(folder, sid, installRoot.TrimEnd('\\'), maintenance: false, enabled: watchdogEnabled);
        });
    }

    /// <summary>
    /// This checks only the watchdog task. A task that exists but fails validation counts as not
    /// registered.
    /// </summary>
    public static bool IsRegistered() => ReadOwnTask(maintenance: false, task => task is not null);

    public static bool IsEnabled() => ReadOwnTask(maintenance: false, task => task is not null && (bool)task.Enabled);

    public static bool IsRegistrationComplete(string installRoot)
    {
        // This stays false if no scheduler callback sets it, and the policy decides completeness
        // from both XML documents plus the maintenance task's enabled state.
        var complete = false;
        var sid = CurrentSid();
        WithScheduler(folder =>
        {
            dynamic? watchdog = null;
            dynamic? maintenance = null;
            try
            {
                watchdog = FindTask(folder, LifecycleTaskPolicy.TaskName(sid, maintenance: false));
                maintenance = FindTask(folder, LifecycleTaskPolicy.TaskName(sid, maintenance: true));
                complete = LifecycleTaskPolicy.IsCompleteRegistration(
                    sid,
                    installRoot,
                    watchdog is null ? null : watchdog.Xml,
                    maintenance is null ? null : maintenance.Xml,
                    maintenance is not null && (bool)maintenance.Enabled);
            }
            finally
            {
                // Released in reverse order of lookup. Release ignores nulls, so a failed lookup
                // is harmless here.
                Release(maintenance);
                Release(watchdog);
            }
        });
        return complete;
    }

    public static void SetEnabled(bool enabled)
    {
        WithScheduler(folder =>
        {
            dynamic? task = null;
            try
            {
                task = FindTask(folder, LifecycleTaskPolicy.TaskName(CurrentSid(), maintenance: false));
                if (task is null) throw new InvalidOperationException("The TALVIDOR startup task has not been registered.");

                string name = task.Name;
                string xml = task.Xml;
                // The task is validated before its Enabled flag is written, so a task with an
                // unexpected definition is never toggled.
                if (!LifecycleTaskPolicy.TryValidate(name, xml, out _))
                {
                    throw new InvalidOperationException("The TALVIDOR startup task has an unexpected definition.");
                }

                task.Enabled = enabled;
            }
            finally
            {
                Release(task);
            }
        });
    }

    public static void PauseWatchdog(TimeSpan duration)
    {
        // A zero, negative or over-long pause is rejected instead of clamped.
        if (duration <= TimeSpan.Zero || duration > LifecycleTaskPolicy.MaximumPause)
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }

        // The value stored is the absolute UTC end of the pause as ticks in a QWORD, so readers
        // need no start time. For example, a 30-minute pause stores UtcNow plus 30 minutes.
        using var key = Registry.CurrentUser.CreateSubKey(LifecycleTaskPolicy.PauseKey)!;
        key.SetValue(
            LifecycleTaskPolicy.PauseValue,
            DateTimeOffset.UtcNow.Add(duration).UtcTicks,
            RegistryValueKind.QWord);
    }

    /// <summary>
    /// True while a pause written by PauseWatchdog is running; a stored end beyond MaximumPause
    /// from now does not count.
    /// </summary>
    public static bool IsWatchdogPaused()
    {
        // A QWORD value comes back as a long. A missing key, missing value or value of another
        // kind counts as not paused.
        using var key = Registry.CurrentUser.OpenSubKey(LifecycleTaskPolicy.PauseKey);
        return key?.GetValue(LifecycleTaskPolicy.PauseValue) is long ticks &&
               LifecycleTaskPolicy.IsPaused(ticks, DateTimeOffset.UtcNow);
    }

    public static void ClearWatchdogPause()
    {
        using var key = Registry.CurrentUser.OpenSubKey(LifecycleTaskPolicy.PauseKey, writable: true);
        if (key is null) return;
        // A missing value is not an error, so clearing an absent pause does nothing.
        key.DeleteValue(LifecycleTaskPolicy.PauseValue, throwOnMissingValue: false);
    }

    public static void Remove()
    {
        WithScheduler(folder =>
        {
            var sid = CurrentSid();
            // The watchdog task is handled before the maintenance task. If validation throws, the
            // remaining task and the pause are left in place.
            foreach (var maintenance in new[] { false, true })
            {
                string name = LifecycleTaskPolicy.TaskName(sid, maintenance);
                dynamic? task = null;
                try
                {
                    task = FindTask(folder, name);
                    if (task is null) continue;
                    if (!LifecycleTaskPolicy.TryValidate(name, (string)task.Xml, out var owned) ||
                        owned.Sid != sid)
                    {
                        throw new InvalidOperationException("The TALVIDOR task has an unexpected owner or definition.");
                    }

                    folder.DeleteTask(name, 0);
                }
                finally
                {
                    Release(task);
                }
            }

            ClearWatchdogPause();
        });
    }

    private static void RegisterTask(
        dynamic folder,
        string sid,
        string installRoot,
        bool maintenance,
        bool enabled)
    {
        var taskName = LifecycleTaskPolicy.TaskName(sid, maintenance);
        dynamic? existing = null;
        dynamic? registered = null;
        try
        {
            existing = FindTask(folder, taskName);
            // The default anchor is local time one update interval from now. A maintenance task
            // being replaced keeps the anchor from its existing XML, so its schedule does not
            // shift.
            var anchor = DateTimeOffset.Now.Add(LifecycleTaskPolicy.UpdateInterval);
            if (existing is not null)
            {
                string existingXml = existing.Xml;
                if (!LifecycleTaskPolicy.TryValidate(taskName, existingXml, out var owned))
                    throw new InvalidOperationException("An unexpected task already uses the TALVIDOR task identity.");

                // For the watchdog task, re-registration can only keep or lower the enabled state.
                // A requested true with an existing disabled task gives false, so a user's disable
                // survives.
                if (!maintenance) enabled = enabled && (bool)existing.Enabled;
                if (maintenance) anchor = LifecycleTaskPolicy.ReadAnchor(existingXml) ?? anchor;
                // When the stored root matches case-insensitively, only the Enabled flag is
                // synced, and the task definition is not rewritten.
                if (string.Equals(owned.InstallRoot, installRoot, StringComparison.OrdinalIgnoreCase))
                {
                    if ((bool)existing.Enabled != enabled) existing.Enabled = enabled;
                    return;
                }
            }

            var xml = LifecycleTaskPolicy.BuildXml(sid, installRoot, maintenance, enabled, anchor);
            // A protected DACL giving full access only to SYSTEM, built-in administrators and the
            // current user.
            var sddl = $"D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;{sid})";
            // The task is registered under the user's SID with no password.
            registered = folder.RegisterTask(
                taskName,
                xml,
                6,
                sid,
                null,
                3,
                sddl);
        }
        finally
        {
            Release(registered);
            Release(existing);
        }
    }

    private static bool ReadOwnTask(bool maintenance, Func<dynamic?, bool> read)
    {
        var result = false;
        WithScheduler(folder =>
        {
            dynamic? task = null;
            try
            {
                var taskName = LifecycleTaskPolicy.TaskName(CurrentSid(), maintenance);
                task = FindTask(folder, taskName);
                // The read callback runs only after the task exists and validates, so callers can
                // cast its properties without null checks.
                result = task is not null &&
                         LifecycleTaskPolicy.TryValidate(taskName, (string)task.Xml, out _) &&
                         read(task);
            }
            finally
            {
                Release(task);
            }
        });
        return result;
    }

    private static string CurrentSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // This throws when the identity has no user SID, and the policy then rejects any SID it
        // does not treat as a user SID.
        var sid = identity.User?.Value ?? throw new InvalidOperationException("The current Windows user is unavailable.");
        if (!LifecycleTaskPolicy.IsUserSid(sid))
            throw new InvalidOperationException("TALVIDOR tasks must belong to a normal Windows user.");
        return sid;
    }

    private static dynamic? FindTask(dynamic folder, string name)
    {
        try
        {
            return folder.GetTask(name);
        }
        catch (Exception error) when (LifecycleTaskPolicy.IsTaskNotFound(error))
        {
            return null;
        }
    }

    private static void WithScheduler(Action<dynamic> action)
    {
        dynamic? service = null;
        dynamic? folder = null;
        try
        {
            // Late binding through the ProgID avoids a compile-time interop reference. Every
            // member call on service and folder is resolved at run time.
            var type = Type.GetTypeFromProgID("Schedule.Service") ??
                       throw new InvalidOperationException("Windows Task Scheduler is unavailable.");
            service = Activator.CreateInstance(type);
            service.Connect();
            folder = service.GetFolder("\\");
            action(folder);
        }
        finally
        {
            // The folder is released before the service that produced it. Both are released even
            // when the callback throws.
            Release(folder);
            Release(service);
        }
    }

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // This releases the runtime callable wrapper at once instead of waiting for garbage
            // collection. Values that are not COM objects are ignored.
            Marshal.FinalReleaseComObject(value);
        }
    }
}
