/*
 * Draws a fixed graphics-card illustration in a 380x230 design frame, scaled uniformly to fit and
 * centred in the element. OnRender paints back to front: backdrop glow, slot tab, bracket, card
 * body with inner line, then two fans through DrawFan. Neon pairs a wide faint stroke with a crisp
 * one for the outlines, and Polar places fan blade points by angle.
 */
namespace Talvidor.App.Controls;

using System;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// "GPU book" illustration: a vertical graphics card drawn as slide-cut line
/// art with neon edges and two fans. Static and cheap: drawn once and kept
/// in a bitmap cache.
/// </summary>
public sealed class GpuArt : FrameworkElement
{
    /// <summary>
    /// Design-space size; every coordinate drawn below is in this frame and scaled together.
    /// </summary>
    private const double FrameWidth = 380;
    private const double FrameHeight = 230;

    public GpuArt()
    {
        IsHitTestVisible = false;
        // Cached surface: static layer, composited (with its glow) once.
        CacheMode = new BitmapCache();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Uniform fit scale; e.g. 760x300 gives min(2.0, 1.304) = 1.304, so height limits it.
        var s = Math.Min(ActualWidth / FrameWidth, ActualHeight / FrameHeight);
        // Zero before layout or when collapsed; nothing is drawn then.
        if (s <= 0)
        {
            return;
        }

        // Centres the scaled frame; in the 760x300 case it is 495.6 wide, so ox = 132.2 and oy =
        // 0.
        double ox = (ActualWidth - FrameWidth * s) / 2;
        double oy = (ActualHeight - FrameHeight * s) / 2;
        // Translate is pushed before scale, so scaling happens inside the centring offset; the two
        // Pops at the end must match these pushes.
        dc.PushTransform(new TranslateTransform(ox, oy));
        dc.PushTransform(new ScaleTransform(s, s));

        var violet = Color.FromRgb(0x8C, 0x5C, 0xFF);
        var cyan = Color.FromRgb(0x28, 0xD7, 0xF5);
        var edge = new LinearGradientBrush(violet, cyan, new Point(0, 0), new Point(1, 1));

        // Backdrop glow.
        var aura = new RadialGradientBrush();
        aura.GradientStops.Add(new GradientStop(Color.FromArgb(96, 0x5A, 0x3C, 0xFF), 0));
        aura.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x2A, 0x1C, 0x8A), 1));
        dc.DrawEllipse(aura, null, new Point(FrameWidth / 2, 110), 200, 120);

        // Card slot tab + standoff.
        var standoff = Geometry.Parse(
            "M 12,18 L 26,18 L 26,198 L 20,210 L 14,198 Z M 17,40 L 21,40 M 17,170 L 21,170");
        Neon(dc, standoff, new SolidColorBrush(cyan), 1.6);

        // IO bracket.
        var io = new RectangleGeometry(new Rect(80, 180, 170, 10), 2, 2);
        Neon(dc, io, new SolidColorBrush(Color.FromRgb(0x5B, 0x8C, 0xFF)), 1.4);

        // Card body: fill + neon outline.
        var body = new RectangleGeometry(new Rect(26, 28, 334, 152), 16, 16);
        dc.DrawGeometry(new LinearGradientBrush(
            Color.FromArgb(240, 0x1A, 0x16, 0x52),
            Color.FromArgb(240, 0x0A, 0x12, 0x36), 90), null, body);
        Neon(dc, body, edge, 2.4);

        // Inner padding line.
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(112, 0x5A, 0x5E, 0xC8)), 1),
            new RectangleGeometry(new Rect(36, 38, 314, 132), 10, 10));

        // Fans.
        foreach (var c in new[] { new Point(120, 104), new Point(266, 104) })
        {
            DrawFan(dc, c, edge, violet, cyan);
        }

        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Housing, rim and inner ring come first, then nine blades, and the hub last so it covers the
    /// blade roots.
    /// </summary>
    private static void DrawFan(DrawingContext dc, Point c, Brush edge, Color violet, Color cyan)
    {
        // Housing.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(192, 0x08, 0x0C, 0x2C)), null, c, 60, 60);
        Neon(dc, new EllipseGeometry(c, 60, 60), edge, 2.2);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(96, violet.R, violet.G, violet.B)), 1), c, 52, 52);

        // Nine swirly blade paths with sweeping tips around the hub.
        var blades = new StreamGeometry();
        using (var context = blades.Open())
        {
            for (int i = 0; i < 9; i++)
            {
                // Nine blades 40 degrees apart fill the circle; each runs from radius 15, just
                // outside the radius-14 hub, to radius 49 at 52 degrees on, inside the radius-52
                // ring.
                double angle = i * 40;
                context.BeginFigure(Polar(c, 15, angle), false, false);
                context.QuadraticBezierTo(Polar(c, 36, angle + 30), Polar(c, 49, angle + 52), true, true);
            }
        }
        // The using block has already closed the context, which completes the stream geometry
        // before it is frozen.
        blades.Freeze();
        Neon(dc, blades, new LinearGradientBrush(cyan, violet, 45), 1.8);

        // Hub.
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x14, 0x12, 0x40)),
            new Pen(new SolidColorBrush(violet), 2), c, 14, 14);
    }

    private static void Neon(DrawingContext dc, Geometry geometry, Brush brush, double thickness)
    {
        // Cloned because a caller's brush may be frozen or shared; the copy takes the opacity and
        // the original still draws the crisp stroke.
        var glow = brush.CloneCurrentValue();
        glow.Opacity = 0.18;
        dc.DrawGeometry(null, new Pen(glow, thickness * 4) { LineJoin = PenLineJoin.Round }, geometry);
        dc.DrawGeometry(null, new Pen(brush, thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        }, geometry);
    }

    /// <summary>
    /// Angles are in degrees; with WPF's downward y axis, increasing angles turn clockwise on
    /// screen.
    /// </summary>
    private static Point Polar(Point c, double r, double degrees)
    {
        var rad = degrees * Math.PI / 180.0;
        return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
    }
}
