using Talvidor.App.Actions;
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class ScanRecommendationTests
{
    private static StartupEntry Entry(string name, bool isProtected) => new()
    {
        ValueName = name, DisplayName = name, Command = name + ".exe", Source = StartupSource.UserRegistry,
        Enabled = true, IsProtected = isProtected
    };

    private static ScanResult Scan(WindowsSettingsSnapshot settings, IReadOnlyList<StartupEntry> startup) => new(DateTime.Now,
        new("CPU", 8, [new GpuInfo("GPU", GpuVendor.Nvidia, 8UL << 30, 1, 0, null, null, null, null)], 16, "Windows", "11"),
        settings, startup, 2, new(null, true, null, null), ScanService.BuildRecommendations(settings, startup));

    [Fact]
    public void ScanRecommendsEachUnsetSettingAndCountsThemBeforeTheFirstOptimization()
    {
        var settings = new WindowsSettingsSnapshot(false, true, new(PowerPlanInfo.Balanced, "Balanced"), true, SecurityHealth.Protected);
        var scan = Scan(settings, [Entry("Chat", false), Entry("Guard", true)]);

        Assert.Equal([RecommendationKind.StartupApps, RecommendationKind.BackgroundRecording, RecommendationKind.GameMode, RecommendationKind.PowerPlan],
            scan.Recommendations.Select(r => r.Kind));
        Assert.StartsWith("1 app starts", scan.Recommendations[0].BaseDescription);
        var status = OptimizationStatusRules.Evaluate(scan, false, false, [], null, null);
        Assert.Equal((OptimizationPhase.Improvements, 4), (status.Phase, status.Count));
        // Once something was optimized, only the required items count.
        Assert.Equal(3, OptimizationStatusRules.Evaluate(scan, false, false, [], null, DateTimeOffset.Now).Count);
    }

    [Theory]
    [InlineData(SecurityHealth.Protected, true, OptimizationPhase.Ready)]
    [InlineData(SecurityHealth.NotMonitored, true, OptimizationPhase.Unconfirmed)]
    [InlineData(SecurityHealth.Protected, false, OptimizationPhase.Unconfirmed)]
    public void NothingLeftIsGreenOnlyWithProtectedAntivirusAndEveryCheckRead(SecurityHealth antivirus, bool powerPlanRead, OptimizationPhase phase)
    {
        var plan = powerPlanRead ? new PowerPlanInfo(PowerPlanInfo.HighPerformance, "High performance") : null;
        var scan = Scan(new WindowsSettingsSnapshot(true, false, plan, true, antivirus), [Entry("Guard", true)]);
        Assert.Empty(scan.Recommendations);
        Assert.Equal(phase, OptimizationStatusRules.Evaluate(scan, false, false, [], null, null).Phase);
    }
}
