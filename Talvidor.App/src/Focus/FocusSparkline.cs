/*
 * Draws a live line chart of a metric series, with a dashed divider and top and bottom scale
 * labels in a fixed right-hand gutter. Loaded subscribes to the series' Changed event and starts a
 * one-second timer, and Unloaded undoes both. While the element is in the tree, each redraw is
 * requested by one of these two sources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Focus;

/// <summary>
/// Dynamic line chart whose plot area is reserved from the live plate width. The
/// renderer owns a right-hand scale gutter and re-renders on data changes and every second.
/// </summary>
internal sealed class FocusSparkline : FrameworkElement
{
    internal MetricSeries? Series { get; init; }
    internal double Maximum { get; init; } = 100;
    internal string Unit { get; init; } = "%";

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    internal FocusSparkline()
    {
        // Series is init-only, so the instance unsubscribed on Unloaded is the same one subscribed
        // on Loaded.
        Loaded += (_, _) => { if (Series is not null) Series.Changed += OnChanged; _clock.Start(); };
        Unloaded += (_, _) => { if (Series is not null) Series.Changed -= OnChanged; _clock.Stop(); };
        _clock.Tick += (_, _) => InvalidateVisual();
    }

    private void OnChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // Right-hand gutter reserved for the dashed guide line and the scale labels.
        const double scaleGutter = 68;
        // For a 300-wide element the plot is 232 wide, the dashed guide sits at x 248 and the
        // labels start at 260. Below 68 units of width, the plot width clamps to 0.
        double chartWidth = Math.Max(0, ActualWidth - scaleGutter);

        void Label(string text, double y)
        {
            var run = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Consolas"), 14, FocusUI.Muted,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(run, new Point(chartWidth + 28, y));
        }

        // The plot is inset 3 from the top and 5 from the bottom.
        var chart = new Rect(0, 3, chartWidth, Math.Max(0, ActualHeight - 8));
        var guide = new Pen(FocusUI.Line, 1) { DashStyle = DashStyles.Dash };
        dc.DrawLine(guide, new Point(chartWidth + 16, 0), new Point(chartWidth + 16, ActualHeight));
        Label(Maximum.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + Unit, 0);
        Label("0" + Unit, Math.Max(0, ActualHeight - 18));

        // The guide and scale labels are drawn even without a series or plot room; only the line
        // itself is skipped.
        if (Series is null || chart.Width <= 0 || chart.Height <= 0) return;
        var points = Series.Recent(60);
        var pen = new Pen(FocusUI.Lime, 1.5) { LineJoin = PenLineJoin.Round };
        foreach (var run in ChartGeometry.ToRuns(points, 60, 2.5, chart, 0, Maximum))
        {
            // A single-point run has no segment, so it is drawn as a dot of radius 1.5.
            if (run.Count == 1) { dc.DrawEllipse(FocusUI.Lime, null, run[0], 1.5, 1.5); continue; }
            var stream = new StreamGeometry();
            // The figure is open and unfilled, so only its stroke is rendered.
            using (var context = stream.Open()) { context.BeginFigure(run[0], false, false); context.PolyLineTo(run.Skip(1).ToArray(), true, false); }
            dc.DrawGeometry(null, pen, stream);
        }
    }
}
