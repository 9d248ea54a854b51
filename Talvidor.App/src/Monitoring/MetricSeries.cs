using System.Diagnostics;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Fixed-capacity history of one measurement, sampled once per second.
/// Oldest values are dropped as new ones arrive.
/// </summary>
public sealed class MetricSeries
{
    /// <summary>
    /// Holds values in ring order; _start is the oldest slot once the buffer has wrapped.
    /// </summary>
    private readonly double[] _buffer;
    /// <summary>
    /// Parallel to _buffer: the timestamp at a slot belongs to the value at the same slot.
    /// </summary>
    private readonly double[] _timestamps;
    private int _start;

    /// <param name="capacity">Maximum number of retained samples.</param>
    public MetricSeries(int capacity)
    {
        // A capacity of zero leaves Add failing on the modulo by zero; a negative one throws here.
        _buffer = new double[capacity];
        _timestamps = new double[capacity];
    }

    /// <summary>Monotonic seconds, comparable with the timestamp passed to <see cref="Add(double, double)"/>.</summary>
    internal static double Now =>
        (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>Raised whenever a sample is appended or the history is cleared.</summary>
    public event EventHandler? Changed;

    /// <summary>Maximum number of samples retained.</summary>
    public int Capacity => _buffer.Length;

    /// <summary>Number of samples currently held, up to <see cref="Capacity"/>.</summary>
    public int Count { get; private set; }

    /// <summary>Returns the sample at <paramref name="index"/>, where 0 is the oldest held.</summary>
    public double this[int index] => _buffer[(_start + index) % _buffer.Length];

    /// <summary>The most recent sample, or <see cref="double.NaN"/> when none have been taken.</summary>
    public double Latest => Count == 0 ? double.NaN : this[Count - 1];

    /// <summary>Appends a sample, discarding the oldest once at capacity, and signals <see cref="Changed"/>.</summary>
    /// <param name="value">The measurement to record.</param>
    public void Add(double value) => Add(value, Now);

    internal void Add(double value, double timestamp)
    {
        if (Count < _buffer.Length)
        {
            // Before the first wrap _start stays 0, so the slot is simply Count.
            _buffer[(_start + Count) % _buffer.Length] = value;
            _timestamps[(_start + Count) % _buffer.Length] = timestamp;
            Count++;
        }
        else
        {
            // When full, the oldest slot is overwritten and _start advances, so index 0 still maps
            // to the oldest sample.
            _buffer[_start] = value;
            _timestamps[_start] = timestamp;
            _start = (_start + 1) % _buffer.Length;
        }
        // Raised on the caller's thread after the write, so handlers already see the new sample.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Placement of the history on a fixed clock grid ending at <paramref name="now"/> – one slot per second by default.</summary>
    /// <param name="intervals">Number of slots in the window; the result has one more.</param>
    /// <param name="secondsPerInterval">Width of a slot.</param>
    /// <param name="now">The right edge of the window; defaults to the current time.</param>
    /// <remarks>A slot holds either the sample taken at that moment or NaN, so each sample keeps
    /// its place on the clock instead of shifting the whole window when a new one arrives.</remarks>
    internal double[] TimeWindow(int intervals, double secondsPerInterval = 1d, double? now = null)
    {
        if (intervals <= 0 || secondsPerInterval <= 0 || !double.IsFinite(secondsPerInterval))
            return [];

        // One more slot than intervals: 60 intervals span ages 0 through 60 inclusive, giving 61
        // points.
        var window = Enumerable.Repeat(double.NaN, intervals + 1).ToArray();
        var right = now ?? Now;
        var span = intervals * secondsPerInterval;

        for (var i = 0; i < Count; i++)
        {
            // Reads the timestamp by physical slot, while this[i] reads the value by logical
            // index; both name the same sample.
            var slot = (_start + i) % Capacity;
            var age = right - _timestamps[slot];
            // Samples stamped after now, or older than the span, fall outside the window.
            if (age < 0 || age > span) continue;
            // Floor rather than a round or a division: the sample that is exactly N seconds
            // old must become the oldest visible point – a round lifts it by half a second.
            window[intervals - (int)Math.Floor(age / secondsPerInterval)] = this[i];
        }

        // Two samples that floor to the same slot leave only the later one, since iteration runs
        // oldest first.
        return window;
    }

    /// <summary>
    /// Returns each sample within duration seconds of now, oldest first, with its age in seconds.
    /// </summary>
    internal List<(double Age, double Value)> Recent(double duration, double? now = null)
    {
        var recent = new List<(double Age, double Value)>();
        if (duration <= 0 || !double.IsFinite(duration))
            return recent;

        var right = now ?? Now;
        for (var i = 0; i < Count; i++)
        {
            var slot = (_start + i) % Capacity;
            var age = right - _timestamps[slot];
            // Both ends are inclusive, so a sample exactly duration seconds old is kept.
            if (age >= 0 && age <= duration)
                recent.Add((age, this[i]));
        }

        return recent;
    }

    /// <summary>Discards every retained sample and signals <see cref="Changed"/>.</summary>
    public void Clear()
    {
        // Only the indices are reset; old values stay in the arrays but are unreachable until
        // overwritten.
        _start = 0;
        Count = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Returns the most recent samples, oldest first, up to <paramref name="window"/> of them.</summary>
    /// <param name="window">Maximum number of trailing samples to copy.</param>
    /// <returns>A new array of at most <paramref name="window"/> values, fewer when that many have not been taken yet.</returns>
    public double[] Tail(int window)
    {
        // A negative window makes n negative and the array allocation throws.
        var n = Math.Min(window, Count);
        var result = new double[n];
        for (var i = 0; i < n; i++)
            result[i] = this[Count - n + i];
        return result;
    }
}
