namespace Talvidor.App.Controls;

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// A small round status badge: a tinted disc with a glyph per <see cref="BadgeKind"/>.
/// Busy draws a spinning arc, Queued a dot, and None nothing. Drawn in OnRender in a
/// 16x16 design space scaled into the largest centred square of the box.
/// </summary>
public sealed class StatusBadge : FrameworkElement
{
    /// <summary>
    /// A Kind change repaints and starts or stops the Busy spin.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(BadgeKind), typeof(StatusBadge),
            new FrameworkPropertyMetadata(BadgeKind.None, FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((StatusBadge)d).UpdateAnimation()));

    // Spin angle of the Busy arc in degrees, driven by a paced timeline while animating.
    private static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register("Angle", typeof(double), typeof(StatusBadge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // Same hues as the Focus palette and the progress ring.
    private static readonly Color Lime = Color.FromRgb(0xC6, 0xF3, 0x6A);
    private static readonly Color Amber = Color.FromRgb(0xFF, 0xCA, 0x45);
    private static readonly Color Red = Color.FromRgb(0xFF, 0x5C, 0x5C);
    private static readonly Color Cyan = Color.FromRgb(0x28, 0xD7, 0xF5);
    private static readonly Color Violet = Color.FromRgb(0x8C, 0x5C, 0xFF);
    private static readonly Color Muted = Color.FromRgb(0xA3, 0xAD, 0xB4);

    /// <summary>Global switch for the Busy spin; turned off by Reduce motion.</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    private bool _animating;

    public StatusBadge()
    {
        // As with the ring, a hidden or unloaded badge stops its timeline.
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => UpdateAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    public BadgeKind Kind { get => (BadgeKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// A frozen circular arc around <paramref name="c"/>. Degrees run clockwise from +X, so -90
    /// is 12 o'clock; sweeps over 180 degrees take the large-arc flag.
    /// </summary>
    public static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(OnCircle(c, r, startDeg), false, false);
            context.ArcTo(OnCircle(c, r, startDeg + sweepDeg), new Size(r, r), 0, Math.Abs(sweepDeg) > 180,
                sweepDeg >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
        }

        geometry.Freeze();
        return geometry;
    }

    private void UpdateAnimation()
    {
        var wanted = Kind == BadgeKind.Busy && AnimationsEnabled && IsLoaded && IsVisible;
        if (wanted == _animating)
        {
            return;
        }

        _animating = wanted;
        if (wanted)
        {
            var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever };
            Timeline.SetDesiredFrameRate(spin, 30);
            BeginAnimation(AngleProperty, spin);
        }
        else
        {
            BeginAnimation(AngleProperty, null);
            SetValue(AngleProperty, 0.0);
        }
    }

    /// <summary>Without an explicit size the badge takes 16x16, clipped to the space offered.</summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(16, availableSize.Width), Math.Min(16, availableSize.Height));

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0 || Kind == BadgeKind.None)
        {
            return;
        }

        dc.PushTransform(new TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2));
        dc.PushTransform(new ScaleTransform(side / 16.0, side / 16.0));
        var c = new Point(8, 8);
        var color = Kind switch
        {
            BadgeKind.Success => Lime,
            BadgeKind.Warning => Amber,
            BadgeKind.Error => Red,
            BadgeKind.Info or BadgeKind.Restored => Cyan,
            BadgeKind.Busy => Violet,
            _ => Muted,
        };
        var solid = Frozen(color, 255);
        var pen = new Pen(solid, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();

        switch (Kind)
        {
            case BadgeKind.Busy:
                // A faint full track under a quarter arc that turns with the spin angle.
                dc.DrawEllipse(null, new Pen(Frozen(color, 64), 1.6), c, 6.5, 6.5);
                dc.DrawGeometry(null, pen, Arc(c, 6.5, -90 + (_animating ? (double)GetValue(AngleProperty) : 0), 100));
                break;
            case BadgeKind.Queued:
                dc.DrawEllipse(null, new Pen(Frozen(color, 96), 1.2), c, 6.5, 6.5);
                dc.DrawEllipse(solid, null, c, 2.5, 2.5);
                break;
            default:
                dc.DrawEllipse(Frozen(color, 46), new Pen(Frozen(color, 150), 1), c, 7.2, 7.2);
                dc.DrawGeometry(null, pen, Glyph(Kind));
                if (Kind is BadgeKind.Warning or BadgeKind.Info)
                {
                    // The dot of "!" sits low, the dot of "i" high.
                    dc.DrawEllipse(solid, null, new Point(8, Kind == BadgeKind.Warning ? 11.4 : 4.6), 0.95, 0.95);
                }
                break;
        }

        dc.Pop();
        dc.Pop();
    }

    private static Geometry Glyph(BadgeKind kind) => kind switch
    {
        BadgeKind.Success => Geometry.Parse("M4.8,8.3 L7.0,10.5 L11.2,5.8"),
        BadgeKind.Warning => Geometry.Parse("M8,4.4 L8,8.8"),
        BadgeKind.Error => Geometry.Parse("M5.6,5.6 L10.4,10.4 M10.4,5.6 L5.6,10.4"),
        BadgeKind.Info => Geometry.Parse("M8,7.2 L8,11.4"),
        // A three-quarter turn back to an arrow head: "restored".
        BadgeKind.Restored => Combine(Arc(new Point(8, 8), 3.6, -160, 290), Geometry.Parse("M4.2,4.2 L4.6,6.9 L7.2,6.3")),
        _ => Geometry.Empty,
    };

    private static Geometry Combine(Geometry a, Geometry b)
    {
        var group = new GeometryGroup();
        group.Children.Add(a);
        group.Children.Add(b);
        group.Freeze();
        return group;
    }

    private static Point OnCircle(Point c, double r, double degrees) =>
        new(c.X + r * Math.Cos(degrees * Math.PI / 180.0), c.Y + r * Math.Sin(degrees * Math.PI / 180.0));

    private static SolidColorBrush Frozen(Color color, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
