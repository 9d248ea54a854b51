/*
 * Times DNS lookups against each known public resolver, plus the user's own resolver when it is
 * not one of them, and then ranks them. Prepare only lays out unmeasured rows for display.
 * RunAsync rebuilds the rows and asks every resolver once per round for LookupsPerResolver rounds,
 * updating Progress and every row after each round. It then calls Rank, which picks Best, sizes
 * each bar and sets each row's Status.
 */
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

/// <summary>Measures every known public resolver against the current provider.</summary>
public sealed partial class DnsBenchmark : ObservableObject
{
    /// <summary>
    /// This is also the pass mark: Rank counts a row as reliable only when at least half of these
    /// lookups, 10 of 20, succeeded.
    /// </summary>
    public const int LookupsPerResolver = 20;
    private static readonly string[] Names =
    {
        "www.microsoft.com", "www.google.com", "www.cloudflare.com", "www.wikipedia.org", "www.amazon.com",
        "www.youtube.com", "www.github.com", "store.steampowered.com", "www.epicgames.com", "www.twitch.tv"
    };

    public List<DnsBenchmarkRow> Rows { get; private set; } = [];
    public bool IsRunning { get; private set; }
    public double Progress { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public DnsBenchmarkRow? Best { get; private set; }
    /// <summary>True once a run has completed and no new run is in progress.</summary>
    public bool HasResults => CompletedAt is not null && !IsRunning;
    public string CompletedText => CompletedAt is { } completed
        ? "Tested " + Display.Ago(completed).ToLowerInvariant()
        : "Not tested yet";

    public void Prepare(NetworkSnapshot? network)
    {
        // Rows that are being measured or already finished stay on screen instead of being
        // replaced with fresh, unmeasured ones.
        if (IsRunning || HasResults)
        {
            return;
        }

        Rows = CreateRows(network);
        OnPropertyChanged(string.Empty);
    }

    public async Task RunAsync(NetworkSnapshot? network)
    {
        if (IsRunning)
        {
            return;
        }

        var rows = CreateRows(network);
        Rows = rows;
        IsRunning = true;
        Progress = 0;
        Best = null;
        foreach (var row in rows)
        {
            row.Status = "Testing";
        }
        OnPropertyChanged(string.Empty);

        var total = rows.Count * LookupsPerResolver;
        var done = 0;
        // Each round covers every row before moving to the next name, so all resolvers are asked
        // for the same name within a round; Names[i % 10] starts again at the first name in round
        // 10.
        for (var i = 0; i < LookupsPerResolver; i++)
        {
            foreach (var row in rows)
            {
                var latency = await DnsProbe.LookupAsync(
                    row.Resolver.Primary, Names[i % Names.Length], TimeSpan.FromMilliseconds(1500));
                // A timeout or failed lookup is stored as NaN, so it counts toward Attempted but
                // not toward Succeeded.
                row.Samples.Add(latency ?? double.NaN);
                done++;
            }

            // With four rows, total is 80, so after the first round Progress is 4/80 = 0.05, and
            // it reaches 1 after round 20.
            Progress = (double)done / total;
            foreach (var row in rows)
            {
                row.Refresh();
            }

            OnPropertyChanged(nameof(Progress));
        }

        Rank(rows);
        CompletedAt = DateTime.Now;
        IsRunning = false;
        OnPropertyChanged(string.Empty);
    }

    private static List<DnsBenchmarkRow> CreateRows(NetworkSnapshot? network)
    {
        var current = network?.PrimaryDns;
        var rows = Resolvers.Public.Select(resolver =>
            new DnsBenchmarkRow(resolver, current is not null && Resolvers.Find(current) == resolver)).ToList();
        // The user's resolver is not in the known list, so it gets its own row with no secondary
        // address, marked as current.
        if (current is not null && Resolvers.Find(current) is null)
        {
            rows.Add(new DnsBenchmarkRow(
                new ResolverDefinition("Current provider", "current", current, null), true));
        }

        return rows;
    }

    internal void Rank(List<DnsBenchmarkRow> rows)
    {
        var successful = rows.Where(r => r.Succeeded >= LookupsPerResolver / 2).ToList();
        // The row with the most successes wins, and ties go to the lower median; Best stays null
        // if no row passed.
        Best = successful.OrderByDescending(r => r.Succeeded)
            .ThenBy(r => r.MedianMs)
            .FirstOrDefault();

        // Bars scale to the slowest median: with a worst of 40 ms, a 12 ms row gets 0.3, a 2 ms
        // row is raised to the 0.06 floor, and a row with no median gets 0.
        var worst = rows.Select(r => r.MedianMs ?? 0).DefaultIfEmpty(0).Max();
        foreach (var row in rows)
        {
            row.BarFraction = worst > 0 && row.MedianMs is { } median
                ? Math.Max(0.06, median / worst)
                : 0;
            row.Status = row == Best
                ? row.IsCurrent ? "Current · best" : "Recommended"
                : !successful.Contains(row) ? "Unreliable" : row.IsCurrent ? "Current" : "Available";
            row.Refresh();
        }
    }
}
