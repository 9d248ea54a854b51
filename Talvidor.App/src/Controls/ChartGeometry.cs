namespace Talvidor.App.Controls;

using System.Windows;
using System.Windows.Media;

/// <summary>Pure mapping and styling math for the live/session charts: ring buffer →
/// clamped points with NaN gaps, cardinal-spline → cubic Bézier geometry,
/// "nice" Y-scaling, and area gradients.</summary>
internal static class ChartGeometry
{
    /// <summary>
    /// Maps a ring buffer (oldest first, most recent last) to point runs over a
    /// full `window` of slots, right-aligned. NaN values break the line into separate
    /// runs; runs may hold a single point.
    /// </summary>
    public static List<List<Point>> ToRuns(double[] values, int window, Rect area,
        double min, double max)
    {
        var runs = new List<List<Point>>();
        if (values.Length == 0 || max <= min) return runs;

        // With a 1-slot window the step is the full width, and the single slot sits at the left
        // edge.
        var step = window > 1 ? area.Width / (window - 1) : area.Width;
        // Right-aligns a buffer shorter than the window: 3 values in a 10-slot window fill slots 7
        // to 9.
        var offset = window - values.Length;
        List<Point>? current = null;

        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            if (double.IsNaN(value)) { current = null; continue; }

            var clamped = Math.Clamp(value, min, max);
            var point = new Point(
                area.Left + (offset + i) * step,
                area.Bottom - (clamped - min) / (max - min) * area.Height);

            if (current is null) { current = new List<Point>(); runs.Add(current); }
            current.Add(point);
        }

        return runs;
    }

    /// <summary>
    /// Maps age-stamped samples onto a fixed time window: a sample of age zero sits at the
    /// trailing edge and samples at or beyond the duration at its left. NaN samples and gaps
    /// longer than maxGap seconds break the line. Positions depend only on sample ages.
    /// </summary>
    public static List<List<Point>> ToRuns(
        IReadOnlyList<(double Age, double Value)> samples, double duration, double maxGap,
        Rect area, double min, double max)
    {
        var runs = new List<List<Point>>();
        if (samples.Count == 0 || max <= min || duration <= 0) return runs;

        List<Point>? current = null;
        double? previous = null;

        foreach (var (age, value) in samples)
        {
            // The NaN's age still counts as previous, so the gap to the next sample is measured
            // from it.
            if (double.IsNaN(value)) { current = null; previous = age; continue; }
            // Samples run oldest first, with ages falling; previous - age is the time between
            // them.
            if (current is not null && previous - age is double gap && gap > maxGap)
                current = null;

            var clamped = Math.Clamp(value, min, max);
            var point = new Point(
                area.Right - Math.Min(age, duration) / duration * area.Width,
                area.Bottom - (clamped - min) / (max - min) * area.Height);

            if (current is null) { current = new List<Point>(); runs.Add(current); }
            current.Add(point);
            previous = age;
        }

        return runs;
    }

    /// <summary>
    /// Converts points to a Catmull-Rom spline of cubic Bézier segments, repeating the
    /// endpoints as their own outer neighbours. Control-point Y is clamped to the plot area.
    /// A single point yields a near-zero-length segment. With closeToBaseline the figure is
    /// closed down to the bottom of the area.
    /// </summary>
    public static StreamGeometry Smooth(
        IReadOnlyList<Point> points, Rect area, bool closeToBaseline)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The fill runs down to the baseline below the first point and back up from below the
            // last; those edges are unstroked.
            if (closeToBaseline)
            {
                context.BeginFigure(
                    new Point(points[0].X, area.Bottom), isFilled: true, isClosed: true);
                context.LineTo(points[0], isStroked: false, isSmoothJoin: false);
            }
            else
            {
                context.BeginFigure(points[0], isFilled: false, isClosed: false);
            }

            // A 0.01-wide segment gives a lone point something to stroke with round caps.
            if (points.Count == 1)
                context.LineTo(
                    new Point(points[0].X + 0.01, points[0].Y),
                    isStroked: true, isSmoothJoin: true);

            for (var i = 0; i < points.Count - 1; i++)
            {
                var p0 = points[Math.Max(i - 1, 0)];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = points[Math.Min(i + 2, points.Count - 1)];

                // The tangent is one sixth of the neighbour difference, the Catmull-Rom to Bézier
                // conversion; clamping Y stops overshoot outside the plot.
                var control1 = new Point(
                    p1.X + (p2.X - p0.X) / 6, ClampY(p1.Y + (p2.Y - p0.Y) / 6, area));
                var control2 = new Point(
                    p2.X - (p3.X - p1.X) / 6, ClampY(p2.Y - (p3.Y - p1.Y) / 6, area));
                context.BezierTo(control1, control2, p2, isStroked: true, isSmoothJoin: true);
            }

            if (closeToBaseline)
                context.LineTo(
                    new Point(points[points.Count - 1].X, area.Bottom),
                    isStroked: false, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>Smallest candidate among {1, 2, 2.5, 5, 10} × 10^n that is ≥
    /// max(observed × 1.15, floor) (the 15% headroom keeps peaks off the top edge);
    /// the exact ×10 fallback can occur only through rounding of the largest
    /// candidate, where its value is already ≥ the target.</summary>
    public static double NiceMaximum(double observed, double floor)
    {
        // Example: observed 87 gives target 100.05, magnitude 100, result 200.
        var target = Math.Max(observed * 1.15, floor);
        // A target of zero or less makes Log10 non-finite, and the result is then not a number.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(target)));
        foreach (var candidate in new[] { 1.0, 2, 2.5, 5, 10 })
            if (candidate * magnitude >= target) return candidate * magnitude;
        return 10 * magnitude;
    }

    public static Brush AreaFill(Color color, double topOpacity)
    {
        var fill = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        fill.GradientStops.Add(
            new GradientStop(Color.FromArgb((byte)(255 * topOpacity), color.R, color.G, color.B), 0));
        fill.GradientStops.Add(
            new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
        fill.Freeze();
        return fill;
    }

    /// <summary>
    /// Uses the first gradient stop, or white for other brushes and null.
    /// </summary>
    public static Color ColorOf(Brush brush) =>
        (brush as SolidColorBrush)?.Color
            ?? ((brush as GradientBrush)?.GradientStops is { Count: > 0 } stops
                ? stops[0].Color
                : Colors.White);

    private static double ClampY(double y, Rect area) =>
        Math.Clamp(y, area.Top, area.Bottom);
}
