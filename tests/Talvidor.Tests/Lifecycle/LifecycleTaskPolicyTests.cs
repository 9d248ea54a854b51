/*
 * Checks LifecycleTaskPolicy, which builds and validates the XML for two per-user scheduled tasks,
 * a watchdog and a maintenance task, named from the user's SID. Validation refuses stored XML that
 * differs from what BuildXml produces for that name. The tests therefore build a task, edit one
 * element and expect refusal. They also cover task names, the maintenance start anchor, the pause
 * cap and the check that registration is complete.
 */
using System.Xml.Linq;
using Talvidor.Lifecycle;

namespace Talvidor.Tests.Lifecycle;

public class LifecycleTaskPolicyTests
{
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private const string Root = @"C:\Users\u\AppData\Local\TALVIDOR";
    /// <summary>
    /// This is the Task Scheduler XML namespace, needed to address elements when a built task is
    /// edited.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    private static readonly DateTimeOffset Anchor = new(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));

    /// <summary>
    /// Every task is built enabled with the same fixed anchor, so ReadAnchor can be compared
    /// exactly.
    /// </summary>
    private static string Xml(bool maintenance, string root = Root) =>
        LifecycleTaskPolicy.BuildXml(Sid, root, maintenance, enabled: true, Anchor);

    private static bool Validate(bool maintenance, string xml) =>
        LifecycleTaskPolicy.TryValidate(LifecycleTaskPolicy.TaskName(Sid, maintenance), xml, out _);

    private static string Edit(bool maintenance, Action<XElement> change)
    {
        XElement task = XElement.Parse(Xml(maintenance));
        change(task);
        return task.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Both account SID forms shown are accepted. A well-known system SID, a missing final part and
    /// a non-numeric part are refused. 99999999999 is also refused because it exceeds the 32-bit
    /// maximum of 4294967295.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-21-1-2-3-1001", true)]
    [InlineData("S-1-12-1-10-20-30-40", true)]
    [InlineData("S-1-5-18", false)]
    [InlineData("S-1-5-21-1-2-3", false)]
    [InlineData("S-1-5-21-1-2-3-x", false)]
    [InlineData("S-1-5-21-1-2-3-99999999999", false)]
    public void UserSidsAreAcceptedOrRefused(string sid, bool expected)
    {
        Assert.Equal(expected, LifecycleTaskPolicy.IsUserSid(sid));
    }

    [Fact]
    public void TaskNamesRoundTripAndRefuseForeignNames()
    {
        // A system SID is not a user SID, so no task name can be built for it.
        Assert.Throws<ArgumentException>(() => LifecycleTaskPolicy.TaskName("S-1-5-18", false));
        string name = LifecycleTaskPolicy.TaskName(Sid, maintenance: true);
        Assert.Equal("TALVIDOR.Maintenance.User." + Sid, name);
        Assert.True(LifecycleTaskPolicy.TryParseTaskName(name, out string sid, out bool maintenance));
        Assert.Equal((Sid, true), (sid, maintenance));
        Assert.False(LifecycleTaskPolicy.TryParseTaskName("Other." + Sid, out _, out _));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BuiltXmlValidatesBackToTheSameTask(bool maintenance)
    {
        // The root is passed with a trailing backslash, yet the parsed task reports it without
        // one, and the application path lies under its current folder.
        Assert.True(LifecycleTaskPolicy.TryValidate(
            LifecycleTaskPolicy.TaskName(Sid, maintenance), Xml(maintenance, Root + @"\"), out LifecycleTask? task));
        Assert.Equal(new LifecycleTask(LifecycleTaskPolicy.TaskName(Sid, maintenance), Sid, Root, maintenance), task);
        Assert.Equal(Root + @"\current\TALVIDOR.exe", task!.ApplicationPath);
        // The XML of one kind never validates as the other kind.
        Assert.False(Validate(!maintenance, Xml(maintenance)));
    }

    [Fact]
    public void BuildXmlRefusesARelativeOrNetworkRoot()
    {
        // Both a network share and a path containing a ".." segment are refused before any XML is
        // built.
        Assert.Throws<ArgumentException>(() => Xml(false, @"\\server\share\TALVIDOR"));
        Assert.Throws<ArgumentException>(() => Xml(false, @"C:\App\..\Windows"));
    }

    [Fact]
    public void ValidationRefusesTasksThatDifferFromTheBuiltShape()
    {
        // Each edit changes one detail: an added group principal, another action context, an extra
        // boot trigger, a bounded repetition, or changed arguments or working folder. Any one of
        // them must fail validation.
        Assert.False(Validate(false, Edit(false, t => t.Element(Ns + "Principals")!.Element(Ns + "Principal")!
            .Add(new XElement(Ns + "GroupId", "S-1-5-32-544")))));
        Assert.False(Validate(false, Edit(false, t => t.Element(Ns + "Actions")!.SetAttributeValue("Context", "Other"))));
        Assert.False(Validate(false, Edit(false, t => t.Element(Ns + "Triggers")!
            .Add(new XElement(Ns + "BootTrigger")))));
        Assert.False(Validate(true, Edit(true, t => t.Element(Ns + "Triggers")!.Element(Ns + "TimeTrigger")!
            .Element(Ns + "Repetition")!.Add(new XElement(Ns + "Duration", "P1D")))));
        Assert.False(Validate(false, Edit(false, t => t.Descendants(Ns + "Arguments").Single().Value = "--evil")));
        Assert.False(Validate(false, Edit(false, t => t.Descendants(Ns + "WorkingDirectory").Single().Value = @"C:\Other")));
        // Padding beyond a size limit and a DTD declaration are refused even though the task
        // elements are unchanged.
        Assert.False(Validate(true, Xml(true) + new string(' ', 65536)));
        string dtd = "<!DOCTYPE Task [<!ENTITY x \"y\">]>" + Xml(false);
        Assert.False(Validate(false, dtd));
    }

    [Fact]
    public void ReadAnchorReturnsTheMaintenanceStartBoundary()
    {
        Assert.Equal(Anchor, LifecycleTaskPolicy.ReadAnchor(Xml(true)));
        // Watchdog XML and text that does not parse give no anchor and do not throw.
        Assert.Null(LifecycleTaskPolicy.ReadAnchor(Xml(false)));
        Assert.Null(LifecycleTaskPolicy.ReadAnchor("<not xml"));
    }

    [Fact]
    public void PauseCountsOnlyInsideTheCap()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The pause end is given in UTC ticks. Five minutes ahead counts as paused and a past end
        // does not. Sixteen minutes ahead lies beyond the cap, so it is ignored.
        Assert.True(LifecycleTaskPolicy.IsPaused(now.AddMinutes(5).UtcTicks, now));
        Assert.False(LifecycleTaskPolicy.IsPaused(now.AddMinutes(-1).UtcTicks, now));
        Assert.False(LifecycleTaskPolicy.IsPaused(now.AddMinutes(16).UtcTicks, now));
    }

    [Fact]
    public void RegistrationIsCompleteOnlyWithBothTasksOnTheRootAndMaintenanceEnabled()
    {
        string watchdog = Xml(false), maintenance = Xml(true);
        // A root with a trailing backslash still matches. Each false case below breaks one
        // condition: maintenance is disabled, the maintenance XML is missing, the root is
        // different, or the SID or root is null.
        Assert.True(LifecycleTaskPolicy.IsCompleteRegistration(Sid, Root + @"\", watchdog, maintenance, true));
        Assert.False(LifecycleTaskPolicy.IsCompleteRegistration(Sid, Root, watchdog, maintenance, false));
        Assert.False(LifecycleTaskPolicy.IsCompleteRegistration(Sid, Root, watchdog, null, true));
        Assert.False(LifecycleTaskPolicy.IsCompleteRegistration(Sid, @"C:\Elsewhere", watchdog, maintenance, true));
        Assert.False(LifecycleTaskPolicy.IsCompleteRegistration(null, Root, watchdog, maintenance, true));
        Assert.False(LifecycleTaskPolicy.IsCompleteRegistration(Sid, null, watchdog, maintenance, true));
    }
}
