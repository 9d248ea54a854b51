/*
 * Summarizes a series of samples in which NaN marks a missing reply. The median and the jitter
 * ignore NaN, while the loss percent counts it.
 */
namespace Talvidor.App.Monitoring;

public static class ConnectionStats
{
    public static double? Median(IEnumerable<double> samples)
    {
        // NaN is dropped before sorting. For 3, NaN, 1, 2, 4 the order is 1, 2, 3, 4, so the
        // result is (2 + 3) / 2 = 2.5.
        var ordered = samples.Where(s => !double.IsNaN(s)).OrderBy(s => s).ToArray();
        if (ordered.Length == 0)
        {
            return null;
        }

        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    public static double? Jitter(IReadOnlyList<double> samples)
    {
        double total = 0;
        var count = 0;
        double? previous = null;
        foreach (var value in samples)
        {
            if (double.IsNaN(value))
            {
                continue;
            }

            // A NaN is skipped without resetting previous, so 10, NaN, 14, 12 gives (4 + 2) / 2 =
            // 3. Fewer than two real values yield null.
            if (previous is { } p)
            {
                total += Math.Abs(value - p);
                count++;
            }

            previous = value;
        }

        return count == 0 ? null : total / count;
    }

    public static double? LossPercent(IReadOnlyList<double> samples) =>
        samples.Count == 0 ? null : 100.0 * samples.Count(double.IsNaN) / samples.Count;
}
