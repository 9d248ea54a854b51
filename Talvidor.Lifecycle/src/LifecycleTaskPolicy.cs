/*
 * Builds and checks Windows Task Scheduler definitions for two per-user tasks: a logon-triggered
 * watchdog and a maintenance task that repeats every six hours. Each task name is a fixed prefix
 * followed by the user's SID. BuildXml writes the task XML from a SID, an install root and a start
 * anchor. TryValidate reads such XML back and accepts it only when the principal, action, settings
 * and trigger have the shape BuildXml produces for the kind named by the task name.
 * IsCompleteRegistration runs both validations and ties them to one install root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Security.Principal;

namespace Talvidor.Lifecycle;

public static class LifecycleTaskPolicy
{
    /// <summary>
    /// Task Scheduler XML namespace; every element is built and looked up under it, so elements
    /// with no namespace never match.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Neither prefix starts the other, so TryParseTaskName can tell the two kinds apart by the
    /// first one that matches.
    /// </summary>
    public const string WatchdogPrefix = "TALVIDOR.Watchdog.User.";

    public const string MaintenancePrefix = "TALVIDOR.Maintenance.User.";

    /// <summary>
    /// The XML below hard-codes "PT6H" in both BuildXml and TryValidate, so changing this value
    /// does not change or loosen the task definition.
    /// </summary>
    public static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan MaximumPause = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
    public const string MaintenanceArgument = "--background-maintenance";
    public const string WatchdogArgument = "--tray";
    public const string ServiceName = "TalvidorLifecycle";
    public const string PauseKey = @"Software\TALVIDOR\Lifecycle";
    public const string PauseValue = "WatchdogPauseUntilUtcTicks";

    /// <summary>
    /// Needs an S-1-5-21- or S-1-12-1- prefix, only digits and hyphens after it, and exactly eight
    /// hyphen parts. Parts from the fifth on must parse as uint with NumberStyles.None, which
    /// rejects signs, blanks and empty parts. For "S-1-5-21-1-2-3-1001", the parts checked are "1",
    /// "2", "3" and "1001". "S-1-5-21-1--3-1001" fails on its empty part.
    /// </summary>
    public static bool IsUserSid(string sid) =>
        sid.Length is >= 12 and <= 184 &&
        (sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) ||
         sid.StartsWith("S-1-12-1-", StringComparison.Ordinal)) &&
        sid.AsSpan(9).IndexOfAnyExcept("0123456789-") < 0 &&
        sid.Split('-').Length == 8 &&
        sid.Split('-').Skip(4).All(static part => uint.TryParse(part,
            NumberStyles.None, CultureInfo.InvariantCulture, out _));

    /// <summary>
    /// Throws on a non-user SID, so every name produced here round-trips through TryParseTaskName.
    /// </summary>
    public static string TaskName(string sid, bool maintenance) => !IsUserSid(sid)
        ? throw new ArgumentException("A Windows account SID is required.",
            nameof(sid))
        : (maintenance ? MaintenancePrefix : WatchdogPrefix) + sid;

    public static bool TryParseTaskName(string name, out string sid,
        out bool maintenance)
    {
        // If the maintenance prefix is absent, only the watchdog prefix is tried. A name matching
        // neither leaves the SID empty, which IsUserSid rejects because it is shorter than 12
        // characters.
        maintenance = name.StartsWith(MaintenancePrefix, StringComparison.Ordinal);
        var prefix = maintenance ? MaintenancePrefix : WatchdogPrefix;
        sid = name.StartsWith(prefix, StringComparison.Ordinal)
            ? name[prefix.Length..]
            : "";
        return IsUserSid(sid);
    }

    public static string BuildXml(string sid, string root, bool maintenance,
        bool enabled, DateTimeOffset anchor)
    {
        // Called only for its SID check, which throws ArgumentException; the name it returns is
        // discarded.
        TaskName(sid, maintenance);
        if (!IsLocalInstallRoot(root))
        {
            throw new ArgumentException(
                "An absolute local Velopack installation root is required.", nameof(root));
        }

        // Trailing backslashes are trimmed so "C:\App\" and "C:\App" both yield
        // "C:\App\TALVIDOR.exe", matching the path TryValidate strips back off.
        var executable = root.TrimEnd('\\') + @"\TALVIDOR.exe";
        // The maintenance start boundary is written to the second with its UTC offset, and
        // ReadAnchor parses that text back. The watchdog fires at this SID's logon after a
        // 30-second delay.
        var trigger = maintenance
            ? new XElement(Ns + "TimeTrigger",
                new XElement(Ns + "Repetition",
                    new XElement(Ns + "Interval", "PT6H"),
                    new XElement(Ns + "StopAtDurationEnd", false)),
                new XElement(Ns + "StartBoundary",
                    anchor.ToString("yyyy-MM-dd'T'HH:mm:sszzz",
                        CultureInfo.InvariantCulture)),
                new XElement(Ns + "Enabled", true))
            : new XElement(Ns + "LogonTrigger",
                new XElement(Ns + "Enabled", true),
                new XElement(Ns + "UserId", sid),
                new XElement(Ns + "Delay", "PT30S"));

        // Principal id "User" equals the Actions Context, and the working directory equals the
        // root that TryValidate derives from the command. TryValidate requires both of these, as
        // well as InteractiveToken and LeastPrivilege.
        var xml = new XDocument(
            new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", new XElement(Ns + "Description",
                    maintenance
                        ? "TALVIDOR update checks every six hours while signed in."
                        : "Keep TALVIDOR available in this user's Windows session.")),
                new XElement(Ns + "Triggers", trigger),
                new XElement(Ns + "Principals", new XElement(Ns + "Principal",
                    new XAttribute("id", "User"), new XElement(Ns + "UserId", sid),
                    new XElement(Ns + "LogonType", "InteractiveToken"),
                    new XElement(Ns + "RunLevel", "LeastPrivilege"))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", false),
                    new XElement(Ns + "StopIfGoingOnBatteries", false),
                    new XElement(Ns + "AllowHardTerminate", false),
                    new XElement(Ns + "StartWhenAvailable", true),
                    new XElement(Ns + "AllowStartOnDemand", true),
                    new XElement(Ns + "Enabled", enabled),
                    new XElement(Ns + "ExecutionTimeLimit", "PT0S")),
                new XElement(Ns + "Actions", new XAttribute("Context", "User"),
                    new XElement(Ns + "Exec",
                        new XElement(Ns + "Command", executable),
                        new XElement(Ns + "Arguments",
                            maintenance ? MaintenanceArgument : WatchdogArgument),
                        new XElement(Ns + "WorkingDirectory", root.TrimEnd('\\'))))));
        // Returned as a single line without indentation.
        return xml.ToString(SaveOptions.DisableFormatting);
    }

    public static bool TryValidate(string taskName, string xml,
        out LifecycleTask? task)
    {
        task = null;
        // Bad names and over-long text are rejected before any parsing is done.
        if (!TryParseTaskName(taskName, out var sid, out var maintenance) ||
            xml.Length > 65536)
        {
            return false;
        }
        try
        {
            // DTDs are refused and no resolver is used. Malformed or over-long input raises an
            // XmlException, which the catch at the end turns into false.
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null, MaxCharactersInDocument = 65536 });
            var root = XDocument.Load(reader).Root;
            if (root?.Name != Ns + "Task") return false;
            var principals = root.Element(Ns + "Principals")?.Elements().ToArray();
            if (principals is not { Length: 1 }) return false;
            var principal = principals[0];
            // The UserId must equal the SID from the task name exactly. A missing RunLevel counts
            // as LeastPrivilege. GroupId and RequiredPrivileges must be absent, and a blank
            // principal id fails here.
            if (principal.Name != Ns + "Principal" ||
                (string?)principal.Element(Ns + "UserId") != sid ||
                (string?)principal.Element(Ns + "LogonType") != "InteractiveToken" ||
                !OptionalTextMatches(principal, "RunLevel", "LeastPrivilege",
                    "LeastPrivilege") ||
                principal.Element(Ns + "GroupId") is not null ||
                principal.Element(Ns + "RequiredPrivileges") is not null ||
                string.IsNullOrWhiteSpace((string?)principal.Attribute("id")))
            {
                return false;
            }
            var actions = root.Element(Ns + "Actions");
            // When Actions is missing, the left side is null while the id is non-blank, so the
            // check fails.
            if ((string?)actions?.Attribute("Context") !=
                (string?)principal.Attribute("id"))
            {
                return false;
            }
            var executes = actions?.Elements().ToArray();
            if (executes is not { Length: 1 } || executes[0].Name != Ns + "Exec")
            {
                return false;
            }
            var command = (string?)executes[0].Element(Ns + "Command");
            if (command is null ||
                !command.EndsWith(@"\TALVIDOR.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Strips the executable suffix to get the install root, e.g. "C:\App\TALVIDOR.exe"
            // becomes "C:\App"; the working directory must equal this root ignoring case.
            var path = command[..^@"\TALVIDOR.exe".Length];
            // Arguments must match the expected text exactly. The working directory must equal the
            // derived root, ignoring case.
            if (!IsLocalInstallRoot(path) ||
                (string?)executes[0].Element(Ns + "Arguments") !=
                    (maintenance ? MaintenanceArgument : WatchdogArgument) ||
                !string.Equals((string?)executes[0].Element(Ns + "WorkingDirectory"), path,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Only the watchdog must allow on-demand starts; an absent element counts as allowed.
            if (!maintenance && !OptionalBooleanMatches(root.Element(Ns + "Settings"),
                    "AllowStartOnDemand", true, true))
            {
                return false;
            }
            // Exactly one trigger is allowed. It must be enabled or have no Enabled element, and
            // it must have no EndBoundary.
            var triggers = root.Element(Ns + "Triggers")?.Elements().ToArray();
            if (triggers is not { Length: 1 } ||
                !OptionalBooleanMatches(triggers[0], "Enabled", true, true) ||
                triggers[0].Element(Ns + "EndBoundary") is not null)
            {
                return false;
            }
            if (maintenance)
            {
                // The repetition must be PT6H with no Duration. StopAtDurationEnd must be absent
                // or false. ReadAnchor then requires a parseable StartBoundary.
                var valid = triggers[0].Name == Ns + "TimeTrigger" &&
                    (string?)triggers[0].Element(Ns + "Repetition")?.Element(
                        Ns + "Interval") == "PT6H" &&
                    triggers[0].Element(Ns + "Repetition")?.Element(Ns + "Duration") is
                        null &&
                    OptionalBooleanMatches(
                        triggers[0].Element(Ns + "Repetition"), "StopAtDurationEnd",
                        false, false);
                if (!valid || ReadAnchor(xml) is null) return false;
            }
            else
            {
                // A missing trigger UserId is null, which LogonIdentityMatches rejects.
                var valid = triggers[0].Name == Ns + "LogonTrigger" &&
                    LogonIdentityMatches((string?)triggers[0].Element(Ns + "UserId"),
                        sid);
                if (!valid) return false;
            }
            // InstallRoot is the root derived from the command, not the root passed to BuildXml.
            task = new LifecycleTask(taskName, sid, path, maintenance);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Element text is compared ordinally with no trimming. Zero elements fall back to the default,
    /// and duplicates fail.
    /// </summary>
    private static bool OptionalTextMatches(XElement parent, string name,
        string defaultValue, string expectedValue)
    {
        var elements = parent.Elements(Ns + name).ToArray();
        return elements is { Length: <= 1 } &&
            (elements.Length == 0 ? defaultValue : elements[0].Value) == expectedValue;
    }

    /// <summary>
    /// A null parent counts as having no elements. Text is trimmed and must be exactly "true", "1",
    /// "false" or "0". Example: " 1 " with expectedValue true gives true, while "True" gives false.
    /// </summary>
    private static bool OptionalBooleanMatches(XElement? parent, string name,
        bool defaultValue, bool expectedValue)
    {
        var elements = parent?.Elements(Ns + name).ToArray() ?? [];
        if (elements.Length > 1) return false;
        if (elements.Length == 0) return defaultValue == expectedValue;
        return elements[0].Value.Trim() switch
        {
            "true" or "1" => expectedValue,
            "false" or "0" => !expectedValue,
            _ => false
        };
    }

    private static bool LogonIdentityMatches(string? value, string sid)
    {
        if (value == sid) return true;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(value) ||
            value.Length > 512 || value.StartsWith(
                "S-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Failed lookups, such as unknown accounts, surface as SystemException and give false;
        // out-of-memory and stack-overflow exceptions are not caught.
        try
        {
            var identity = new NTAccount(value).Translate(typeof(SecurityIdentifier));
            return identity.Value == sid;
        }
        catch (SystemException exception) when (exception is not OutOfMemoryException and
            not StackOverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same size limit and reader settings as TryValidate. It reads the first
    /// TimeTrigger's StartBoundary and returns null when the element is missing, the text will not
    /// parse, or the XML is malformed.
    /// </summary>
    public static DateTimeOffset? ReadAnchor(string xml)
    {
        if (xml.Length > 65536) return null;
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null, MaxCharactersInDocument = 65536 });
            var text = (string?)XDocument.Load(reader).Root?.Element(Ns + "Triggers")?
                .Element(Ns + "TimeTrigger")?.Element(Ns + "StartBoundary");
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var anchor) ? anchor : null;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// maintenanceEnabled is the caller's flag; the Settings Enabled element is not checked here.
    /// Both tasks must validate and point at installRoot with trailing backslashes trimmed,
    /// ignoring case, so "C:\App\" matches "C:\App". The null-forgiving operators rely on
    /// TryValidate setting its task whenever it returns true.
    /// </summary>
    public static bool IsCompleteRegistration(
        string? sid,
        string? installRoot,
        string? watchdogXml,
        string? maintenanceXml,
        bool maintenanceEnabled) =>
        sid is not null && installRoot is not null && IsUserSid(sid) && IsLocalInstallRoot(installRoot) &&
        watchdogXml is not null && maintenanceXml is not null &&
        maintenanceEnabled &&
        TryValidate(TaskName(sid, false), watchdogXml, out var watchdog) &&
        TryValidate(TaskName(sid, true), maintenanceXml, out var maintenance) &&
        string.Equals(watchdog!.InstallRoot, installRoot.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(maintenance!.InstallRoot, installRoot.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 0x80070002 is the HRESULT form of Win32 error 2, file not found.
    /// </summary>
    public static bool IsTaskNotFound(Exception exception) =>
        exception.HResult == unchecked((int)0x80070002);

    /// <summary>
    /// Example: with ticks at now plus 10 minutes, the result is true. At now plus 20 minutes it is
    /// false, so a stored time beyond the cap is ignored rather than honoured. Ticks at or before
    /// now also give false.
    /// </summary>
    public static bool IsPaused(long ticks, DateTimeOffset now) =>
        ticks > now.UtcTicks && ticks <= now.Add(MaximumPause).UtcTicks;

    /// <summary>
    /// Requires a drive letter, a colon and a backslash, so UNC paths fail. The path must not
    /// contain control characters, the listed symbols, or any colon after the drive. Each segment
    /// must be non-empty, must not be "." or "..", and must not end in a dot or a space. Example:
    /// "C:\Apps\Talvidor\" passes, while "C:\Apps\..\x" fails.
    /// </summary>
    public static bool IsLocalInstallRoot(string root) =>
        root.Length >= 4 && char.IsAsciiLetter(root[0]) &&
        root[1] == ':' && root[2] == '\\' &&
        !root.Any(static character => character < ' ' || "\"<>|?*/%$".Contains(character)) &&
        !root[3..].Contains(':') &&
        root.TrimEnd('\\').Split('\\').Skip(1).All(static segment =>
            segment.Length > 0 && segment is not "." and not ".." &&
            !segment.EndsWith('.') && !segment.EndsWith(' '));
}

/// <param name="Name">The task name.</param>
/// <param name="Sid">The Windows SID for the user.</param>
/// <param name="InstallRoot">The installation root directory.</param>
/// <param name="Maintenance">Whether the task is for maintenance operations.</param>
public sealed record LifecycleTask(
    string Name,
    string Sid,
    string InstallRoot,
    bool Maintenance)
{
    /// <summary>
    /// Points under "current", whereas the scheduled command runs TALVIDOR.exe directly in
    /// InstallRoot.
    /// </summary>
    public string ApplicationPath => InstallRoot + @"\current\TALVIDOR.exe";

    /// <summary>
    /// Built by plain concatenation, so it relies on InstallRoot having no trailing backslash, as
    /// TryValidate's derived root does.
    /// </summary>
    public string UpdaterPath => InstallRoot + @"\Update.exe";
}
