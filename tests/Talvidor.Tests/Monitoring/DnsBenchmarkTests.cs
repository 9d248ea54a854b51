/*
 * Checks how DnsBenchmark ranks resolvers from per-lookup timings, where a failed lookup is a NaN
 * sample. Ranking puts reliability first, then the lower median, and scales bar lengths to the
 * slowest median. A last test checks resolver naming by address.
 */
using System.Net;
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

public sealed class DnsBenchmarkTests
{
    /// <summary>
    /// The row gets the given number of identical successful timings, padded with NaN up to the
    /// lookup count, so its median is the given value.
    /// </summary>
    private static DnsBenchmarkRow Row(ResolverDefinition resolver, int succeeded, double median, bool current = false)
    {
        var row = new DnsBenchmarkRow(resolver, current);
        row.Samples.AddRange(Enumerable.Repeat(median, succeeded));
        row.Samples.AddRange(Enumerable.Repeat(double.NaN, DnsBenchmark.LookupsPerResolver - succeeded));
        return row;
    }

    [Fact]
    public void RankPrefersReliabilityThenMedianAndFloorsBars()
    {
        var own = new ResolverDefinition("Current provider", "current", IPAddress.Parse("192.0.2.53"), null);
        var cloudflare = Row(Resolvers.Public[0], 19, 2);
        var google = Row(Resolvers.Public[1], 20, 60);
        var quad9 = Row(Resolvers.Public[2], 20, 40);
        var current = Row(own, 9, 1, current: true);
        var benchmark = new DnsBenchmark();

        // Quad9 wins with 20 successes at 40 over Cloudflare's 19 at 2, so reliability outranks
        // speed. Google's median of 60 is the slowest and fills the bar. The current row at 1
        // would get about 0.017, but the floor raises it to 0.06.
        benchmark.Rank([cloudflare, google, quad9, current]);

        Assert.Same(quad9, benchmark.Best);
        Assert.Equal(["Available", "Available", "Recommended", "Unreliable"],
            new[] { cloudflare, google, quad9, current }.Select(r => r.Status));
        Assert.Equal(1, google.BarFraction);
        Assert.Equal(0.06, current.BarFraction);
        Assert.Equal("Current provider", current.Name);
        Assert.Equal("Icon.Building", current.IconKey);
    }

    [Fact]
    public void RankMarksTheCurrentResolverAndNeedsHalfTheLookups()
    {
        var current = Row(Resolvers.Public[0], 10, 30, current: true);
        var other = Row(Resolvers.Public[1], 10, 20);
        var benchmark = new DnsBenchmark();

        // With equal successes the lower median is recommended, and a reliable current resolver
        // shows "Current" with the public resolver's own name.
        benchmark.Rank([current, other]);
        Assert.Equal("Current", current.Status);
        Assert.Equal("Cloudflare", current.Name);
        Assert.True(other.IsRecommended);

        var unreliable = Row(Resolvers.Public[2], 9, 5);
        // Ranking again on the same instance clears Best when no row is reliable; 9 successes fall
        // short of half.
        benchmark.Rank([unreliable]);
        Assert.Null(benchmark.Best);
        Assert.Equal("Unreliable", unreliable.Status);
    }

    [Fact]
    public void ResolversAreFoundByEitherAddress()
    {
        // Quad9 is also found by its second address, and an unknown address falls back to "Current
        // provider".
        Assert.Equal("Quad9", Resolvers.NameFor(IPAddress.Parse("149.112.112.112")));
        Assert.Equal("Current provider", Resolvers.NameFor(IPAddress.Parse("192.0.2.53")));
    }
}
