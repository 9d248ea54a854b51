/*
 * Reports how busy one adapter is, using the wildcard GPU Engine utilization counter. The
 * constructor opens a query, adds the counter and takes a first sample. Each Read takes another
 * sample, fetches the formatted value of every instance and passes name and value pairs to
 * Aggregate, which uses EngineKey to keep only engines of the requested LUID. _available gates
 * Read, so after a failed setup every call returns null.
 */
using System.Runtime.InteropServices;
using Talvidor.App.Monitoring.Native;

namespace Talvidor.App.Monitoring;

internal sealed class GpuUsageCounter : IDisposable
{
    private readonly nint _query;
    private readonly nint _counter;
    private readonly bool _available;

    public GpuUsageCounter()
    {
        // On failure the query handle stays zero, _available stays false and Dispose has nothing
        // to close.
        if (NativeMethods.PdhOpenQueryW(null, 0, out _query) != 0)
        {
            return;
        }

        if (NativeMethods.PdhAddEnglishCounterW(_query,
            @"\GPU Engine(*)\Utilization Percentage", 0, out _counter) != 0)
        {
            NativeMethods.PdhCloseQuery(_query);
            _query = 0;
            return;
        }

        // Collecting once here gives the first Read an earlier sample to measure utilization
        // against.
        NativeMethods.PdhCollectQueryData(_query);
        _available = true;
    }

    public double? Read(string? luid)
    {
        if (!_available || NativeMethods.PdhCollectQueryData(_query) != 0)
        {
            return null;
        }

        uint size = 0;
        // This first call passes no buffer to learn the required size. Any status other than the
        // expected one, or a zero size, ends the read with null.
        var status = NativeMethods.PdhGetFormattedCounterArrayW(
            _counter, NativeMethods.PdhFmtDouble | NativeMethods.PdhFmtNoCap100,
            ref size, out var count, 0);
        if (status != 0x800007D2 || size == 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (NativeMethods.PdhGetFormattedCounterArrayW(_counter,
                NativeMethods.PdhFmtDouble | NativeMethods.PdhFmtNoCap100,
                ref size, out count, buffer) != 0)
            {
                return null;
            }

            var itemSize = Marshal.SizeOf<NativeMethods.PdhFmtCounterValueItem>();
            var readings = new List<(string Instance, double Value)>();
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<NativeMethods.PdhFmtCounterValueItem>(buffer + i * itemSize);
                // Only items with one of the two accepted status codes are kept. A null instance
                // name becomes an empty string, which EngineKey rejects.
                if (item.Value.CStatus is 0 or 1)
                {
                    readings.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value.DoubleValue));
                }
            }

            return Aggregate(readings, luid);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Groups readings by LUID and engine type, summing across processes, then reports the busiest
    /// engine type clamped to 0..100. For example, 3D readings of 30 and 25 plus a Copy reading of
    /// 10 give 55.
    /// </summary>
    internal static double? Aggregate(IEnumerable<(string Instance, double Value)> readings,
        string? luid)
    {
        if (string.IsNullOrWhiteSpace(luid))
        {
            return null;
        }

        var engines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (instance, value) in readings)
        {
            var key = EngineKey(instance);
            // Names that don't parse are skipped, as are NaN, infinite and negative values.
            if (key is null || !double.IsFinite(value) || value < 0)
            {
                continue;
            }

            var separator = key.IndexOf('|');
            // The text before the separator is the LUID slice, compared ignoring case against a
            // luid in PdhLuid format.
            if (!key[..separator].Equals(luid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            engines[key] = engines.GetValueOrDefault(key) + value;
        }

        return engines.Count == 0 ? null : Math.Clamp(engines.Values.Max(), 0, 100);
    }

    public void Dispose()
    {
        if (_query != 0)
        {
            NativeMethods.PdhCloseQuery(_query);
        }
    }

    /// <summary>
    /// Builds a key from the LUID slice and the engine type. For example,
    /// pid_4_luid_0x00000000_0x0000ABCD_phys_0_eng_2_engtype_Copy gives
    /// luid_0x00000000_0x0000ABCD|Copy. Null is returned when luid_ is missing, when _phys_ is
    /// missing or comes before it, or when engtype_ is missing.
    /// </summary>
    internal static string? EngineKey(string instance)
    {
        var luid = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        var phys = instance.IndexOf("_phys_", StringComparison.OrdinalIgnoreCase);
        var engine = instance.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
        if (luid < 0 || phys < luid || engine < 0)
        {
            return null;
        }

        return instance[luid..phys] + "|" + instance[(engine + "engtype_".Length)..];
    }
}
