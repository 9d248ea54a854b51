namespace Talvidor.App.Controls;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Talvidor.App.Monitoring;

/// <summary>
/// Live time chart of up to two series over a fixed window of seconds: horizontal grid lines
/// with Y labels on the left, then per series a smoothed line over a gradient area. Samples
/// keep their place on the clock (<see cref="MetricSeries.TimeWindow"/>), so the chart moves
/// with time; it repaints on new samples and every second unless <see cref="Frozen"/>.
/// </summary>
public sealed class TimeChart : FrameworkElement
{
    // Width of the Y label gutter and height of the time label band, in device-independent units.
    private const double LabelGutter = 52;
    private const double TimeBand = 22;

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private MetricSeries? _series1;
    private MetricSeries? _series2;
    private int _window = 60;
    private bool _frozen;
    // The right edge of the window while frozen, so a repaint for layout keeps the paused picture.
    private double _frozenAt;

    public TimeChart()
    {
        // Handlers are attached only while loaded, so series that outlive the chart do not keep it
        // alive.
        Loaded += (_, _) => { Attach(_series1); Attach(_series2); _clock.Start(); };
        Unloaded += (_, _) => { Detach(_series1); Detach(_series2); _clock.Stop(); };
        _clock.Tick += (_, _) => { if (!_frozen) InvalidateVisual(); };
    }

    public MetricSeries? Series1 { get => _series1; set => Swap(ref _series1, value); }
    public MetricSeries? Series2 { get => _series2; set => Swap(ref _series2, value); }
    public Brush Stroke1 { get; set; } = Brushes.White;
    public Brush Stroke2 { get; set; } = Brushes.Gray;

    /// <summary>Top of the Y scale; NaN picks a nice maximum over the visible samples.</summary>
    public double Maximum { get; set; } = double.NaN;

    public Brush AxisBrush { get; set; } = Brushes.Gray;
    public Brush GridBrush { get; set; } = Brushes.DimGray;

    /// <summary>Composite format of the Y labels, for example "{0}%".</summary>
    public string YFormat { get; set; } = "{0}";

    /// <summary>Visible span in seconds (60 or 300).</summary>
    public int Window
    {
        get => _window;
        set { _window = Math.Max(1, value); InvalidateVisual(); }
    }

    /// <summary>Stops repainting at the current moment; unfreezing follows the clock again.</summary>
    public bool Frozen
    {
        get => _frozen;
        set
        {
            if (value && !_frozen) _frozenAt = MetricSeries.Now;
            _frozen = value;
        }
    }

    private void Swap(ref MetricSeries? field, MetricSeries? value)
    {
        if (IsLoaded) { Detach(field); Attach(value); }
        field = value;
        InvalidateVisual();
    }

    private void Attach(MetricSeries? series) { if (series is not null) series.Changed += OnChanged; }
    private void Detach(MetricSeries? series) { if (series is not null) series.Changed -= OnChanged; }

    private void OnChanged(object? sender, EventArgs e)
    {
        // Posted to the UI thread, in case a sampler adds from another thread.
        if (!_frozen) Dispatcher.InvokeAsync(InvalidateVisual);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var plot = new Rect(LabelGutter, 8, Math.Max(0, ActualWidth - LabelGutter), Math.Max(0, ActualHeight - 8 - TimeBand));
        if (plot.Width <= 0 || plot.Height <= 0) return;

        double? now = _frozen ? _frozenAt : null;
        var values1 = _series1?.TimeWindow(_window, 1, now) ?? [];
        var values2 = _series2?.TimeWindow(_window, 1, now) ?? [];
        var max = Maximum;
        if (double.IsNaN(max))
        {
            var observed = 0.0;
            foreach (var v in values1) if (double.IsFinite(v)) observed = Math.Max(observed, v);
            foreach (var v in values2) if (double.IsFinite(v)) observed = Math.Max(observed, v);
            max = ChartGeometry.NiceMaximum(observed, 1);
        }

        // Four bands: grid lines at 0, 25, 50, 75 and 100% of the scale, labelled on the left.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var gridPen = new Pen(GridBrush, 1) { DashStyle = DashStyles.Dash };
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - plot.Height * i / 4;
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(string.Format(CultureInfo.CurrentCulture, YFormat, Math.Round(max * i / 4, 1)), pixelsPerDip);
            dc.DrawText(label, new Point(Math.Max(0, plot.Left - 10 - label.Width), y - label.Height / 2));
        }

        var start = Text(_window >= 120 ? $"{_window / 60} min ago" : $"{_window} s ago", pixelsPerDip);
        dc.DrawText(start, new Point(plot.Left, plot.Bottom + 4));
        var end = Text("Now", pixelsPerDip);
        dc.DrawText(end, new Point(plot.Right - end.Width, plot.Bottom + 4));

        // The second series is drawn first, so the first stays on top.
        Draw(dc, values2, Stroke2, plot, max);
        Draw(dc, values1, Stroke1, plot, max);
    }

    private static void Draw(DrawingContext dc, double[] values, Brush stroke, Rect plot, double max)
    {
        if (values.Length == 0) return;
        var fill = ChartGeometry.AreaFill(ChartGeometry.ColorOf(stroke), 0.28);
        var pen = new Pen(stroke, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        foreach (var run in ChartGeometry.ToRuns(values, values.Length, plot, 0, max))
        {
            dc.DrawGeometry(fill, null, ChartGeometry.Smooth(run, plot, true));
            dc.DrawGeometry(null, pen, ChartGeometry.Smooth(run, plot, false));
        }
    }

    private FormattedText Text(string value, double pixelsPerDip) =>
        new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 12, AxisBrush, pixelsPerDip);
}
