using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class StatisticsTests
{
    private const double N = double.NaN;

    [Fact]
    public void ConnectionStatsSkipLossesForMedianAndJitterButCountThemAsLoss()
    {
        double[] samples = [10, N, 16, 40, 20, N, N, N, N, N];
        Assert.Equal(18, ConnectionStats.Median(samples));
        Assert.Equal(25, ConnectionStats.Median([10, 20, 30, 40]));
        // 10→16→40→20: changes 6, 24, 20.
        Assert.Equal(50d / 3, ConnectionStats.Jitter(samples)!.Value, 6);
        Assert.Equal(60, ConnectionStats.LossPercent(samples));
    }

    [Fact]
    public void ConnectionStatsGiveNullWithoutEnoughReadings()
    {
        Assert.Null(ConnectionStats.Median([N, N]));
        Assert.Null(ConnectionStats.Jitter([12, N]));
        Assert.Null(ConnectionStats.LossPercent([]));
    }

    [Fact]
    public void MetricSeriesWrapsKeepingTheNewestInOrder()
    {
        var series = new MetricSeries(3);
        var changes = 0;
        series.Changed += (_, _) => changes++;
        foreach (var value in new double[] { 1, 2, 3, 4, 5 }) series.Add(value);

        Assert.Equal(3, series.Count);
        Assert.Equal(3, series[0]);
        Assert.Equal(5, series.Latest);
        Assert.Equal([4d, 5d], series.Tail(2));
        Assert.Equal([3d, 4d, 5d], series.Tail(10));
        series.Clear();
        Assert.Equal(0, series.Count);
        Assert.True(double.IsNaN(series.Latest));
        Assert.Equal(6, changes);
    }

    [Fact]
    public void MetricSeriesPlacesSamplesOnTheClock()
    {
        var series = new MetricSeries(10);
        series.Add(1, 6);     // 4 s old: outside a 3 s window
        series.Add(2, 7);     // exactly 3 s old: oldest visible slot
        series.Add(3, 8);
        series.Add(4, 9.5);   // 0.5 s old floors into the newest slot…
        series.Add(5, 10);    // …and the later sample wins it
        series.Add(6, 11);    // in the future

        var window = series.TimeWindow(3, now: 10);
        Assert.Equal(2, window[0]);
        Assert.Equal(3, window[1]);
        Assert.True(double.IsNaN(window[2]));
        Assert.Equal(5, window[3]);
        Assert.Equal([(3d, 2d), (2d, 3d), (0.5, 4d), (0d, 5d)], series.Recent(3, now: 10));
        Assert.Empty(series.TimeWindow(0, now: 10));
    }
}
