/*
 * Draws a decorative, non-interactive background in a fixed 1586×992 design space and stretches it
 * to whatever size the element is given. OnRender pushes a clip and a scale, then layers radial
 * glows, a gradient-filled region, multi-stroke curved streams, an optional tab shape and a
 * precomputed star list. It pops both pushes in reverse order at the end. The star list is built
 * once per process, so every instance and every render reuses the same positions.
 */
namespace Talvidor.App.Controls;

using System.Windows;
using System.Windows.Media;

/// <summary>The shared PC companion backdrop: soft ambient glows, air streams, an optional brand
/// tab and a static starfield. It is hit-test invisible and cached as a bitmap.</summary>
public sealed class AtmosphereBackdrop : FrameworkElement
{
    /// <summary>
    /// Defaults to true; AffectsRender makes a change re-run OnRender, so toggling the tab redraws
    /// without any manual invalidation.
    /// </summary>
    public static readonly DependencyProperty ShowBrandTabProperty =
        DependencyProperty.Register(nameof(ShowBrandTab), typeof(bool), typeof(AtmosphereBackdrop),
            new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// All drawing coordinates below are in this design space; OnRender scales them to the real
    /// size.
    /// </summary>
    private const double FrameWidth = 1586;
    private const double FrameHeight = 992;

    public bool ShowBrandTab
    {
        get => (bool)GetValue(ShowBrandTabProperty);
        set => SetValue(ShowBrandTabProperty, value);
    }

    public AtmosphereBackdrop()
    {
        // Mouse input passes through to whatever sits beneath the backdrop.
        IsHitTestVisible = false;
        // The drawing is rasterized to a bitmap and reused while composing, so the many layered
        // strokes are not re-tessellated each frame; ClearType is off because nothing here is
        // text.
        CacheMode = new BitmapCache { EnableClearType = false, SnapsToDevicePixels = false };
    }

    /// <summary>
    /// Built once by the static initializer, so OnRender never regenerates or reshuffles stars.
    /// </summary>
    private static readonly (double X, double Y, double R, byte A)[] Stars = CreateStars();

    protected override void OnRender(DrawingContext dc)
    {
        // Skipping zero or negative sizes avoids a zero scale transform and useless drawing before
        // layout.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // The design frame is 1586x992. Scale it to the element's size about the origin and
        // clip to the element's bounds.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        // X and Y scale independently, so the art stretches: at 1586×496 the X factor is 1 and the
        // Y factor is 0.5.
        dc.PushTransform(new ScaleTransform(ActualWidth / FrameWidth, ActualHeight / FrameHeight));

        // Ambient glows
        Glow(dc, new Point(1050, -60), 820, 300, Color.FromRgb(28, 70, 184), 0.55);
        // Glow centres sit on or past the frame edges (y -60, x at the full frame width), so only
        // part of each ellipse shows inside the clip.
        Glow(dc, new Point(FrameWidth, 40), 460, 320, Color.FromRgb(42, 79, 216), 0.35);
        Glow(dc, new Point(180, 20), 420, 170, Color.FromRgb(75, 47, 192), 0.28);
        Glow(dc, new Point(60, 960), 560, 260, Color.FromRgb(18, 52, 138), 0.3);
        Glow(dc, new Point(1500, 980), 520, 220, Color.FromRgb(16, 44, 120), 0.22);
        Glow(dc, new Point(820, 520), 620, 380, Color.FromRgb(14, 30, 85), 0.25);

        // Air stream: stacked strokes build up the refraction glow.
        var streamline = Geometry.Parse(
            "M 430,0 C 540,40 620,108 790,100 C 960,92 1060,22 1240,26 C 1390,30 1480,64 1586,52");
        // Same curve as the streamline, closed along the top edge to form the filled region above
        // the stream.
        var area = Geometry.Parse(
            "M 430,0 C 540,40 620,108 790,100 C 960,92 1060,22 1240,26 C 1390,30 1480,64 1586,52 L 1586,0 Z");

        // At 90 degrees the gradient runs top to bottom across the region's bounds, from fully
        // transparent to alpha 112 where it meets the stream.
        var topFade = new LinearGradientBrush(
            Color.FromArgb(0, 30, 68, 176), Color.FromArgb(112, 30, 68, 176), 90);
        dc.DrawGeometry(topFade, null, area);

        var grad = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 91, 124, 255), 0),
            new GradientStop(Color.FromArgb(255, 91, 140, 255), 0.3),
            new GradientStop(Color.FromArgb(255, 156, 124, 255), 0.6),
            new GradientStop(Color.FromArgb(96, 76, 124, 255), 1)
        };
        // Horizontal gradient across the stroke's bounding box, starting transparent so the stream
        // fades in from its left end.
        var stream = new LinearGradientBrush(grad, new Point(0, 0), new Point(1, 0));
        // Widest and faintest stroke first, the thin bright core last, so the narrow strokes sit
        // on top of the wide halo.
        foreach (var (width, opacity) in new[] { (26.0, 0.06), (14.0, 0.1), (6.0, 0.22), (1.6, 0.9) })
        {
            // Each pass gets its own copy so setting Opacity does not change the shared brush used
            // by the other passes.
            var b = stream.CloneCurrentValue();
            b.Opacity = opacity;
            dc.DrawGeometry(null, new Pen(b, width) { LineJoin = PenLineJoin.Round }, streamline);
        }

        // Counter stream
        var counterStream = Geometry.Parse(
            "M 560,170 C 820,110 1040,190 1280,140 C 1420,110 1520,120 1586,132");
        // The thin line and the wide faint stroke drawn after it share one path, giving a line
        // with a soft halo.
        var counterPen = new Pen(
            new SolidColorBrush(Color.FromArgb(42, 91, 124, 255)), 1.2);
        dc.DrawGeometry(null, counterPen, counterStream);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(12, 91, 124, 255)), 12), counterStream);

        // Brand tab anchored to the top-left corner, with an accent line along its lower and
        // trailing edges.
        if (ShowBrandTab)
        {
            // Tab shape from the top-left corner: straight top edge, curved trailing edge down to
            // y 94, and a rounded bottom-left corner.
            var tab = Geometry.Parse("M 0,0 L 400,0 C 382,52 352,92 296,94 L 26,94 C 10,94 0,84 0,68 Z");
            var fill = new LinearGradientBrush(
                Color.FromArgb(112, 20, 32, 82), Color.FromArgb(48, 12, 20, 58), 90);
            dc.DrawGeometry(fill, null, tab);

            // Traces the tab's rounded corner, bottom edge and trailing curve in reverse order,
            // leaving the top and left edges unlined.
            var accent = Geometry.Parse(
                "M 0,68 C 0,84 10,94 26,94 L 296,94 C 352,92 382,52 400,0");
            var tabGrad = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(48, 124, 92, 255), 0),
                new GradientStop(Color.FromArgb(208, 124, 108, 255), 0.55),
                new GradientStop(Color.FromArgb(80, 91, 140, 255), 1)
            };
            var accentBrush = new LinearGradientBrush(tabGrad, new Point(0, 0), new Point(1, 0));
            // Same layering as the stream: wide faint strokes under a thin bright one.
            foreach (var (width, opacity) in new[] { (10.0, 0.12), (3.0, 0.35), (1.2, 0.9) })
            {
                var b = accentBrush.CloneCurrentValue();
                b.Opacity = opacity;
                dc.DrawGeometry(null, new Pen(b, width), accent);
            }
        }

        // Starfield (static, frozen seed so it's stable across renders)
        foreach (var (x, y, r, a) in Stars)
            dc.DrawEllipse(
                new SolidColorBrush(Color.FromArgb(a, 200, 212, 255)), null, new Point(x, y), r, r);

        // Removes the scale transform, then the clip; every Push needs a matching Pop in reverse
        // order.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Radial gradient fills the ellipse's bounds, so its rim lands on the rx by ry ellipse. With
    /// opacity 0.55, alpha is 140 at the centre, 49 halfway out, and 0 at the edge.
    /// </summary>
    private static void Glow(DrawingContext dc, Point center, double rx, double ry, Color color, double opacity)
    {
        var brush = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromArgb((byte)(255 * opacity), color.R, color.G, color.B), 0),
                new GradientStop(Color.FromArgb((byte)(255 * opacity * 0.35), color.R, color.G, color.B), 0.5),
                new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1)
            }
        };
        dc.DrawEllipse(brush, null, center, rx, ry);
    }

    /// <summary>
    /// Produces 70 stars from a fixed-seed generator, so positions stay the same across instances
    /// and renders.
    /// </summary>
    private static (double, double, double, byte)[] CreateStars()
    {
        // Frozen seed so the starfield is the same on every run.
        var random = new Random(1586);
        var items = new (double, double, double, byte)[70];
        for (var i = 0; i < items.Length; i++)
        {
            var x = random.NextDouble() * FrameWidth;
            // About 60% of stars land in the top 360 units, the rest anywhere in the frame height;
            // both branches draw a second random number, so the sequence stays aligned.
            var y = random.NextDouble() < 0.6 ? random.NextDouble() * 360 : random.NextDouble() * FrameHeight;
            items[i] = (x, y, 0.5 + random.NextDouble() * 1.1, (byte)(40 + random.Next(120)));
        }
        return items;
    }
}
