using System.Globalization;

namespace Talvidor.App.Common;

/// <summary>
/// Formats readings for the UI. Never throws; a missing value shows as "—". Numbers come without a
/// unit, since callers append " ms", "%" or " Mbps" themselves.
/// </summary>
public static class Display
{
    public const string None = "—";

    public static string Number(double? value) => Number(value, "0");

    /// <summary>Null, NaN and infinities give "—".</summary>
    public static string Number(double? value, string format) =>
        value is { } v && double.IsFinite(v) ? v.ToString(format, CultureInfo.CurrentCulture) : None;

    /// <summary>
    /// Capitalised relative time against the local clock: "Just now" under a minute, "5 min ago",
    /// "2 h ago", "Yesterday", then the date. Callers lower-case it after their own lead text.
    /// </summary>
    public static string Ago(DateTime? time)
    {
        if (time is not { } t)
            return "Not checked yet";

        var elapsed = DateTime.Now - (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t);
        // A time slightly in the future (clock change) still reads as just now.
        if (elapsed < TimeSpan.FromMinutes(1))
            return "Just now";
        if (elapsed < TimeSpan.FromHours(1))
            return $"{(int)elapsed.TotalMinutes} min ago";
        if (elapsed < TimeSpan.FromDays(1))
            return $"{(int)elapsed.TotalHours} h ago";
        if (elapsed < TimeSpan.FromDays(2))
            return "Yesterday";
        return t.ToString("d", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Mbps without the unit: one decimal below 10 ("3.4"), whole numbers above ("85"); null gives
    /// "—".
    /// </summary>
    public static string Rate(double? mbps) =>
        mbps is { } v && double.IsFinite(v) ? Number(v, Math.Abs(v) < 10 ? "0.0" : "0") : None;

    /// <summary>Binary units in the "512 MB", "8 GB" style; gigabytes keep one decimal when not whole.</summary>
    public static string Bytes(long bytes)
    {
        const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
        var size = Math.Abs((double)bytes);
        return size switch
        {
            >= Gb => $"{(bytes / Gb).ToString("0.#", CultureInfo.CurrentCulture)} GB",
            >= Mb => $"{(bytes / Mb).ToString("0", CultureInfo.CurrentCulture)} MB",
            >= Kb => $"{(bytes / Kb).ToString("0", CultureInfo.CurrentCulture)} KB",
            _ => $"{bytes} B"
        };
    }
}
