/*
 * Draws one icon geometry authored in a 24x24 space, scaled to the largest centred square that
 * fits. Five dependency properties drive it, each re-rendering on change; OnRender chooses between
 * a fill and a stroke and can lay a faint wide halo under the stroke. Foreground inherits from
 * ancestors, so the icon follows the surrounding text colour unless set.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Talvidor.App.Controls;

/// <summary>
/// One icon motif drawn in a 24x24 design space scaled into the element's box.
/// Lines are round-capped and round-joined so they match the design-system
/// icon style.
/// </summary>
public sealed class IconGlyph : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconGlyph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares the TextElement foreground property with inheritance, so a parent control's
    /// Foreground reaches the icon; white by default.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconGlyph),
            new FrameworkPropertyMetadata(Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Measured in the 24-unit design space, so the drawn width scales with the box.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(IconGlyph),
            new FrameworkPropertyMetadata(1.8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(IconGlyph),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowProperty =
        DependencyProperty.Register(nameof(Glow), typeof(bool), typeof(IconGlyph),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public Geometry Data
    {
        get => (Geometry)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public bool Glow
    {
        get => (bool)GetValue(GlowProperty);
        set => SetValue(GlowProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Data == null)
        {
            return;
        }

        // Largest centred square; e.g. 48x32 gives side 32, offset (8, 0) and scale 32/24 = 1.333,
        // so a 1.8 stroke renders about 2.4 pixels wide.
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
        {
            return;
        }

        dc.PushTransform(new TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2));
        dc.PushTransform(new ScaleTransform(side / 24.0, side / 24.0));
        // Halo only for stroked icons, 3.2 times the stroke width at 18 percent opacity.
        if (Glow && !Filled)
        {
            // Soft aura under the stroke.
            var halo = Foreground.CloneCurrentValue();
            halo.Opacity = 0.18;
            dc.DrawGeometry(null, CreatePen(halo, StrokeThickness * 3.2), Data);
        }

        // Filled geometry with no area, such as an open line path, falls back to a stroke, still
        // without the halo.
        if (Filled && Data.GetArea() > 0)
        {
            dc.DrawGeometry(Foreground, null, Data);
        }
        else
        {
            dc.DrawGeometry(null, CreatePen(Foreground, StrokeThickness), Data);
        }

        dc.Pop();
        dc.Pop();
    }

    private static Pen CreatePen(Brush brush, double thickness) => new(brush, thickness)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round,
    };
}
