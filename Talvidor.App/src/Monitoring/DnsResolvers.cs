/*
 * Holds the fixed list of known public resolvers and a lookup that identifies an address by
 * matching either its primary or its secondary address. It also defines the observable row that
 * collects one resolver's benchmark samples. A row's statistics are recomputed from Samples on
 * every read, so after adding samples the caller invokes Refresh so that bound views pick up the
 * new values.
 */
using Talvidor.App.Common;
using System.Net;

namespace Talvidor.App.Monitoring;

/// <summary>
/// A named, public resolver with its primary and optional secondary address.
/// </summary>
public sealed record ResolverDefinition(string Name, string Key, IPAddress Primary, IPAddress? Secondary)
{
    public string AddressText => Secondary is null ? Primary.ToString() : $"{Primary} · {Secondary}";
}

public static class Resolvers
{
    public static readonly IReadOnlyList<ResolverDefinition> Public =
    [
        new("Cloudflare", "cloudflare", IPAddress.Parse("1.1.1.1"), IPAddress.Parse("1.0.0.1")),
        new("Google", "google", IPAddress.Parse("8.8.8.8"), IPAddress.Parse("8.8.4.4")),
        new("Quad9", "quad9", IPAddress.Parse("9.9.9.9"), IPAddress.Parse("149.112.112.112")),
    ];

    public static ResolverDefinition? Find(IPAddress address) =>
        Public.FirstOrDefault(r =>
            r.Primary.Equals(address) || (r.Secondary?.Equals(address) ?? false));

    public static string NameFor(IPAddress address) => Find(address)?.Name ?? "Current provider";
}

/// <summary>
/// One resolver's benchmark results. `Status` starts as "Waiting", so a row only
/// counts as recommended once it has been measured and marked as such.
/// </summary>
public sealed class DnsBenchmarkRow(ResolverDefinition resolver, bool isCurrent) : ObservableObject
{
    public ResolverDefinition Resolver { get; } = resolver;
    public bool IsCurrent { get; } = isCurrent;
    /// <summary>
    /// A current row whose address is not a known resolver is shown as the user's own provider; its
    /// Key becomes "current", which falls through to the building icon.
    /// </summary>
    public string Name => IsCurrent && Resolvers.Find(Resolver.Primary) is null
        ? "Current provider" : Resolver.Name;
    public string Detail => IsCurrent && Resolvers.Find(Resolver.Primary) is null
        ? $"Your DNS · {Resolver.Primary}" : Resolver.AddressText;
    public string Key => IsCurrent && Resolvers.Find(Resolver.Primary) is null
        ? "current" : Resolver.Key;
    public List<double> Samples { get; } = new();
    /// <summary>
    /// Computed from Samples on every read rather than stored.
    /// </summary>
    public double? MedianMs => ConnectionStats.Median(Samples);
    public int Succeeded => Samples.Count(s => !double.IsNaN(s));
    public int Attempted => Samples.Count;
    public string MedianText => MedianMs is { } m ? $"{m:0}" : "—";
    public string ReliabilityText => $"{Succeeded}/{Attempted}";
    public double BarFraction { get; set; }
    public string Status { get; set; } = "Waiting";
    /// <summary>
    /// This is only true after Rank has set one of the two winning labels.
    /// </summary>
    public bool IsRecommended => Status is "Recommended" or "Current · best";
    /// <summary>Icon resource key for the provider mark.</summary>
    public string IconKey => Key switch
    {
        "cloudflare" => "Icon.Cloud",
        "google" => "Icon.Search",
        "quad9" => "Icon.Shield",
        _ => "Icon.Building"
    };
    /// <summary>
    /// An empty property name signals that every property may have changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
