/*
 * Renders a circular status indicator whose colours and arcs depend on State, sized to the largest
 * circle that fits the element. UpdateAnimation starts or stops a repeating six-second timeline on
 * the private Phase property when Animate, State, loading or visibility changes; each Phase change
 * re-renders, and OnRender turns it into a breathing factor and a head angle. OnRender paints back
 * to front: aura and struts, the full core ring, state arcs, a comet while animating, rim nodes
 * and the power glyph. Glow and DrawComet build arcs through StatusBadge.Arc and share OnCircle
 * and frozen solid brushes.
 */
namespace Talvidor.App.Controls;

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// The TALVIDOR status signature: a luminous neon energy ring with a glowing
/// pulse around a power glyph, per the status-ring concepts (v1).
/// Drawn in OnRender; while animating, a paced phase timeline drives the
/// breathing glow, orbiting arcs, the comet and the twinkling nodes.
/// </summary>
public sealed class PowerRing : FrameworkElement
{
    /// <summary>
    /// State changes also re-check the animation, but a running timeline is left as it is.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(RingState), typeof(PowerRing),
            new FrameworkPropertyMetadata(RingState.Neutral, FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((PowerRing)d).UpdateAnimation()));

    /// <summary>
    /// Read only in the Progress state, where it is clamped to 0..1.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(PowerRing),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGlyphProperty =
        DependencyProperty.Register(nameof(ShowGlyph), typeof(bool), typeof(PowerRing),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AnimateProperty =
        DependencyProperty.Register(nameof(Animate), typeof(bool), typeof(PowerRing),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((PowerRing)d).UpdateAnimation()));

    // Internal animation phase (0..1) driven by a paced timeline (30 fps) so the
    // per-second cost while animating is bounded.
    private static readonly DependencyProperty PhaseProperty =
        DependencyProperty.Register("Phase", typeof(double), typeof(PowerRing),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // Concept v1 palette.
    private static readonly Color Amber = Color.FromRgb(0xFF, 0xB9, 0x38);
    private static readonly Color Orange = Color.FromRgb(0xFF, 0x8F, 0x1F);
    private static readonly Color Green = Color.FromRgb(0x2E, 0xF2, 0xA0);
    private static readonly Color Mint = Color.FromRgb(0xA8, 0xFF, 0xD8);
    private static readonly Color Teal = Color.FromRgb(0x1F, 0xC8, 0xB4);
    private static readonly Color Cyan = Color.FromRgb(0x28, 0xD7, 0xF5);
    private static readonly Color Blue = Color.FromRgb(0x3B, 0x6B, 0xFF);
    private static readonly Color Violet = Color.FromRgb(0x8C, 0x5C, 0xFF);
    private static readonly Color Lavender = Color.FromRgb(0xC9, 0xB6, 0xFF);

    // Length of one full animation cycle.
    private const double CycleSeconds = 6.0;

    /// <summary>Global switch for ring animations.</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    /// <summary>
    /// True while the Phase timeline is attached; OnRender uses it to decide whether motion is
    /// shown, and UpdateAnimation compares against it so a running timeline is not restarted. A
    /// change to AnimationsEnabled takes effect at each ring's next UpdateAnimation call.
    /// </summary>
    private bool _animating;

    public PowerRing()
    {
        // Load, unload and visibility all feed the same check, so a ring leaving the screen stops
        // its timeline.
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => UpdateAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    public RingState State { get => (RingState)GetValue(StateProperty); set => SetValue(StateProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public bool ShowGlyph { get => (bool)GetValue(ShowGlyphProperty); set => SetValue(ShowGlyphProperty, value); }
    public bool Animate { get => (bool)GetValue(AnimateProperty); set => SetValue(AnimateProperty, value); }

    public void UpdateAnimation()
    {
        // Only animate while actually visible/loaded; otherwise it idled forever
        // costing CPU on every open window even when not on screen.
        var wantAnimation = Animate && AnimationsEnabled && IsLoaded && IsVisible;
        // Nothing changed, so a running timeline keeps its phase instead of jumping back to zero.
        if (wantAnimation == _animating)
        {
            return;
        }

        _animating = wantAnimation;
        if (wantAnimation)
        {
            var timeline = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(CycleSeconds))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // Caps ticks at 30 per second; each tick changes Phase, which invalidates rendering.
            Timeline.SetDesiredFrameRate(timeline, 30);
            BeginAnimation(PhaseProperty, timeline);
        }
        else
        {
            // Removing the animation and resetting the local value returns Phase to 0 for the next
            // start.
            BeginAnimation(PhaseProperty, null);
            SetValue(PhaseProperty, 0.0);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
        {
            return;
        }

        // A static ring uses phase 0, so moving parts sit at their start angles.
        var phase = _animating ? (double)GetValue(PhaseProperty) : 0.0;
        var head = phase * 360.0;
        // Two breaths per cycle; 0.82 ± 0.18 spans 0.64 (phase 0.375) to 1.0 (phase 0.125), and a
        // static ring stays at 1.0.
        var breath = _animating ? 0.82 + 0.18 * Math.Sin(phase * Math.PI * 4.0) : 1.0;

        var center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
        var r = side / 2.0;
        var state = State;
        var ready = state == RingState.Ready;
        // Accent tints only the inner strut; any state not listed falls back to violet.
        var accent = state switch
        {
            RingState.Attention => Amber,
            RingState.Ready => Green,
            RingState.Progress or RingState.Busy => Cyan,
            _ => Violet,
        };

        // Aura + two faint static struts.
        var aura = new RadialGradientBrush();
        // Centre alpha scales with breath, e.g. 112 × 0.64 gives 71 at the dimmest point; the
        // outer stops are fixed.
        aura.GradientStops.Add(new GradientStop(ready
            ? Color.FromArgb((byte)(96 * breath), 0x14, 0x9E, 0x78)
            : Color.FromArgb((byte)(112 * breath), 0x5A, 0x2E, 0xE8), 0));
        aura.GradientStops.Add(new GradientStop(ready
            ? Color.FromArgb(40, 0x0E, 0x5A, 0x60)
            : Color.FromArgb(48, 0x2A, 0x1C, 0x8A), 0.55));
        aura.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x10, 0x10, 0x40), 1));
        dc.DrawEllipse(aura, null, center, r * 0.8, r * 0.8);
        dc.DrawEllipse(null, new Pen(Brush(Color.FromArgb(85, 0x4A, 0x6A, 0xC8)), 1), center, r * 0.985, r * 0.985);
        dc.DrawEllipse(null, new Pen(Brush(Color.FromArgb(64, accent.R, accent.G, accent.B)), 1), center, r * 0.7, r * 0.7);

        // Core trace: cyan/blue/violet, or teal to green when ready.
        LinearGradientBrush coreTrace;
        if (!ready)
        {
            coreTrace = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Cyan, 0.0),
                new GradientStop(Blue, 0.45),
                new GradientStop(Violet, 1.0),
            }, new Point(0, 1), new Point(1, 0));
        }
        else
        {
            coreTrace = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Teal, 0.0),
                new GradientStop(Color.FromRgb(0x1E, 0x9F, 0xD8), 0.5),
                new GradientStop(Green, 1.0),
            }, new Point(0, 1), new Point(1, 0));
        }

        // Main ring radius; the core trace is a full 360-degree sweep, so Glow draws it as an
        // ellipse.
        var ring = r * 0.86;
        Glow(dc, center, ring, coreTrace, r * 0.028, 0, 360, breath);

        // Per-state layers: an accent arc on the main ring plus a thin arc
        // orbiting the inner strut, driven by the phase.
        switch (state)
        {
            case RingState.Attention:
                Glow(dc, center, ring, new LinearGradientBrush(Amber, Orange, 0), r * 0.05, -90, 58, breath);
                // Inner orbit's start angle falls by 180 degrees per cycle.
                Glow(dc, center, r * 0.7, Brush(Color.FromArgb(192, Amber.R, Amber.G, Amber.B)), r * 0.012, -90 - head * 0.5, 95, 1.0);
                break;
            case RingState.Ready:
                Glow(dc, center, ring, new LinearGradientBrush(Teal, Green, 90), r * 0.05, -100, 300, breath);
                Glow(dc, center, r * 0.7, Brush(Color.FromArgb(160, Green.R, Green.G, Green.B)), r * 0.012, -90 - head * 0.5, 120, 1.0);
                break;
            case RingState.Progress:
                // Clamped so out-of-range progress cannot over- or under-sweep; below 0.5 degrees
                // (Progress under about 0.0014) no arc is drawn, and 1.0 gives 360, which Glow
                // draws as a full circle.
                var sweep = Math.Clamp(Progress, 0, 1) * 360.0;
                if (sweep > 0.5)
                {
                    Glow(dc, center, ring, new LinearGradientBrush(Cyan, Color.FromRgb(0x7F, 0xE7, 0xFF), 90), r * 0.05, -90, sweep, breath);
                }

                // Start angle rises 720 degrees per cycle, two full turns.
                Glow(dc, center, r * 0.7, Brush(Color.FromArgb(144, Cyan.R, Cyan.G, Cyan.B)), r * 0.012, -40 + head * 2, 120, 1.0);
                break;
            case RingState.Busy:
                // The busy arc itself moves 720 degrees per cycle while the inner orbit's start
                // falls 1080.
                Glow(dc, center, ring, new LinearGradientBrush(Cyan, Color.FromRgb(0x7F, 0xE7, 0xFF), 90), r * 0.05, -90 + head * 2, 110, breath);
                Glow(dc, center, r * 0.7, Brush(Color.FromArgb(144, Cyan.R, Cyan.G, Cyan.B)), r * 0.012, 90 - head * 3, 90, 1.0);
                break;
        }

        if (_animating)
        {
            // Comet head starts at the top and goes round once per cycle; Mint when ready,
            // otherwise one fixed colour for Attention and another for every other state.
            DrawComet(dc, center, ring, r, -90 + head, ready ? Mint : state == RingState.Attention ? Color.FromRgb(0xFF, 0xD9, 0x8A) : Color.FromRgb(0xB8, 0xF4, 0xFF));
        }

        // Conductive nodes around the rim, twinkling while animated.
        var nodes = new (double Angle, double Dist, double Dot)[]
        {
            (205, 1.0, 0.012), (-12, 1.0, 0.010), (95, 0.99, 0.008), (130, 0.93, 0.008),
        };
        for (var i = 0; i < nodes.Length; i++)
        {
            var n = nodes[i];
            // Each node twinkles i+2 times per cycle, offset by i radians, with intensity between
            // 0.45 and 1.0; e.g. node 0 peaks at phase 0.125.
            var intensity = _animating
                ? 0.45 + 0.55 * (0.5 + 0.5 * Math.Sin(phase * Math.PI * 2 * (i + 2) + i))
                : 1.0;
            var p = OnCircle(center, r * n.Dist, n.Angle);
            var halo = ready ? Color.FromRgb(0xC8, 0xFF, 0xE6) : Color.FromRgb(0xFF, 0xD8, 0xA8);
            // Halo three times the dot radius at up to alpha 64, under a core at up to 208.
            dc.DrawEllipse(Brush(Color.FromArgb((byte)(64 * intensity), halo.R, halo.G, halo.B)), null, p, r * n.Dot * 3, r * n.Dot * 3);
            dc.DrawEllipse(Brush(Color.FromArgb((byte)(208 * intensity), halo.R, halo.G, halo.B)), null, p, r * n.Dot, r * n.Dot);
        }

        // Power glyph: violet while idle/busy, green-mint when ready.
        if (ShowGlyph && state is not (RingState.Progress or RingState.Attention))
        {
            DrawPowerGlyph(dc, center, r * 0.30, ready, breath);
        }
    }

    // A tapering comet: several fading arcs whose head sits at `head`
    // degrees, thinning toward the tail.
    private static void DrawComet(DrawingContext dc, Point c, double radius, double r, double head, Color color)
    {
        const int segments = 14;
        for (var s = 0; s < segments; s++)
        {
            var t = (s + 1.0) / segments; // 0 tail -> 1 head
            // Segments tile the 48 degrees behind the head; segment s starts at head - 48 + 3.43s,
            // so the last one ends exactly at head.
            var start = head - 48 + 48.0 * s / segments;
            // Alpha 224·t² and width 0.012r to 0.032r both grow toward the head; the first segment
            // (t = 1/14) is almost invisible at alpha 1.
            var pen = new Pen(Brush(Color.FromArgb((byte)(224 * t * t), color.R, color.G, color.B)), r * (0.012 + 0.020 * t))
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            dc.DrawGeometry(null, pen, StatusBadge.Arc(c, radius, start, 48.0 / segments));
        }

        // A soft dot and a white core mark the head itself.
        var p = OnCircle(c, radius, head);
        dc.DrawEllipse(Brush(Color.FromArgb(80, color.R, color.G, color.B)), null, p, r * 0.045, r * 0.045);
        dc.DrawEllipse(Brush(Color.FromArgb(240, 0xFF, 0xFF, 0xFF)), null, p, r * 0.013, r * 0.013);
    }

    // Outlined power glyph with a breathing violet/green glow.
    private static void DrawPowerGlyph(DrawingContext dc, Point c, double r, bool ready, double breath)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // With y downward, the clockwise large arc from -55 to 235 degrees covers 290 degrees
            // and leaves a 70-degree gap at the top for the stem.
            ctx.BeginFigure(OnCircle(c, r, -55), false, false);
            ctx.ArcTo(OnCircle(c, r, 235), new Size(r, r), 0, true, SweepDirection.Clockwise, true, true);
            // Stem runs from 1.2r above centre, through the gap, down to 0.15r above centre.
            ctx.BeginFigure(new Point(c.X, c.Y - r * 1.2), false, false);
            ctx.LineTo(new Point(c.X, c.Y - r * 0.15), true, true);
        }

        geometry.Freeze();
        var thickness = r * 0.28;
        var glow = ready ? Green : Violet;
        // Two wider, fainter passes under the core stroke; their alpha scales with breath.
        foreach (var pass in new[] { (Th: 3.4, A: 24), (Th: 2.2, A: 48) })
        {
            dc.DrawGeometry(null, RoundPen(Brush(Color.FromArgb((byte)(pass.A * breath), glow.R, glow.G, glow.B)), thickness * pass.Th), geometry);
        }

        var brush = ready
            ? new LinearGradientBrush(Mint, Green, 90)
            : new LinearGradientBrush(Color.FromRgb(0xE4, 0xDA, 0xFF), Lavender, 90);
        dc.DrawGeometry(null, RoundPen(brush, thickness), geometry);
    }

    private static void Glow(DrawingContext dc, Point c, double radius, Brush brush, double thickness, double start, double sweep, double intensity)
    {
        // Clones keep the caller's brush untouched, and frozen brushes from Brush() cannot take an
        // Opacity change.
        var haze = brush.CloneCurrentValue();
        haze.Opacity = 0.16 * intensity;
        var glow = brush.CloneCurrentValue();
        glow.Opacity = 0.30 * intensity;
        // Sweeps of 359.9 degrees or more are drawn as closed ellipses rather than through
        // StatusBadge.Arc, e.g. the core trace or Progress 1.0.
        if (sweep >= 359.9)
        {
            dc.DrawEllipse(null, new Pen(haze, thickness * 4), c, radius, radius);
            dc.DrawEllipse(null, new Pen(glow, thickness * 2), c, radius, radius);
            dc.DrawEllipse(null, new Pen(brush, thickness), c, radius, radius);
            return;
        }

        var geometry = StatusBadge.Arc(c, radius, start, sweep);
        // Same three layers as the ellipse path: haze at four times the width, glow at twice, then
        // the full-strength core.
        dc.DrawGeometry(null, RoundPen(haze, thickness * 4), geometry);
        dc.DrawGeometry(null, RoundPen(glow, thickness * 2), geometry);
        dc.DrawGeometry(null, RoundPen(brush, thickness), geometry);
    }

    private static Point OnCircle(Point c, double r, double degrees) =>
        new(c.X + r * Math.Cos(degrees * Math.PI / 180.0), c.Y + r * Math.Sin(degrees * Math.PI / 180.0));

    /// <summary>
    /// Only caps are rounded; joins keep the pen default.
    /// </summary>
    private static Pen RoundPen(Brush brush, double thickness) =>
        new(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen, so the brush cannot change and WPF can skip change tracking for it.
        brush.Freeze();
        return brush;
    }
}
