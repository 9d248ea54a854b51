/*
 * Builds product views on a fixed logical canvas by placing each element at explicit coordinates
 * and sizes. The placing helpers all go through At, which clears minimum sizes, trims button
 * padding to fit short plates, sets the canvas position and adds the element. Plate nests a
 * bordered inner canvas so its contents use plate-relative coordinates. Metric combines Plate,
 * Eyebrow, Copy, a bound value and a sparkline into one plate. Status, Table, Cells and
 * Description instead return grid or stack layouts that a caller places itself.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CanvasControl = System.Windows.Controls.Canvas;

namespace Talvidor.App.Focus;

/// <summary>
/// Fixed-surface placement used by the product views.
/// </summary>
internal static class FocusLayout
{
    /// <summary>
    /// Surface sizes its canvas from these two values, so coordinates passed to At and Plate on a
    /// root view are in this 1438 by 880 space.
    /// </summary>
    internal const double Width = 1438;
    internal const double Height = 880;

    internal static CanvasControl Surface() => new() { Width = Width, Height = Height };

    /// <summary>
    /// Sets the element's size and position, appends it to the canvas and returns the same element
    /// typed as T so callers can keep configuring it. WPF throws when an element that already has a
    /// parent is added again, so an element can pass through here only once.
    /// </summary>
    internal static T At<T>(CanvasControl canvas, T element, double x, double y,
        double width, double height) where T : FrameworkElement
    {
        // A canvas plate must control size, so any minimum size is cleared first.
        element.MinWidth = 0;
        element.MinHeight = 0;
        element.Width = width;
        element.Height = height;

        // Small plates cannot afford a button's full vertical padding; it is reduced so
        // the text keeps room within the measured height.
        if (element is Button button)
        {
            // With height 56 the cap is (56 - 28) / 2 - 2 = 12, so top and bottom padding become
            // at most 12. With height 30 the formula gives -1 and the floor of 3 applies. Padding
            // already below the cap is kept, and horizontal padding is untouched.
            double vertical = System.Math.Min(button.Padding.Top,
                Math.Max(3, (height - 28) / 2 - 2));
            button.Padding = new Thickness(button.Padding.Left, vertical, button.Padding.Right, vertical);
        }

        // Position is relative to the canvas passed in, so inside a plate it is measured from the
        // plate's inner corner.
        CanvasControl.SetLeft(element, x);
        CanvasControl.SetTop(element, y);
        canvas.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Creates a region whose own surface uses the same logical coordinate system as the
    /// product mockup. Text inside is positioned relative to the plate, so font metrics do
    /// not accumulate into later rows and no parent proportionally compresses the region.
    /// The one-pixel inset keeps the whole border stroke inside the measured plate without
    /// changing the parent canvas or any sibling coordinate.
    /// </summary>
    internal static CanvasControl Plate(CanvasControl parent, string id, double x, double y,
        double width, double height)
    {
        // A 400 by 200 plate gives a 398 by 198 surface, which fills the space inside the 1-unit
        // border. ClipToBounds hides any child that overruns that space instead of letting it
        // spill over neighbouring plates.
        var surface = new CanvasControl { Width = width - 2, Height = height - 2, ClipToBounds = true };
        var border = new Border
        {
            Child = surface,
            Background = FocusUI.Panel,
            BorderBrush = FocusUI.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Tag = "region:" + id
        };
        // The border is what gets placed on the parent. The inner surface is returned so callers
        // add content in plate-relative coordinates.
        At(parent, border, x, y, width, height);
        return surface;
    }

    /// <summary>
    /// Places a wrapping text block. The default height of 32 suits one 20-size line, and a null
    /// brush falls back to white inside FocusUI.Text.
    /// </summary>
    internal static TextBlock Copy(CanvasControl parent, string text, double x, double y,
        double width, double height = 32, double size = 20, System.Windows.Media.Brush? brush = null,
        bool bold = false) => At(parent, FocusUI.Text(text, size, brush, bold), x, y, width, height);

    internal static TextBlock Title(CanvasControl parent, string text, double x, double y,
        double width, double size = 64, double height = 85)
    {
        // FindResource throws when DisplayFont is missing from the application resources, so this
        // requires that resource to be loaded.
        var title = FocusUI.Text(text, size, FocusUI.White, true);
        title.FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("DisplayFont");
        title.FontWeight = FontWeights.ExtraBold;
        return At(parent, title, x, y, width, height);
    }

    /// <summary>
    /// The defaults put the label at a 28 by 20 inset from the plate's top-left corner.
    /// </summary>
    internal static TextBlock Eyebrow(CanvasControl parent, string text, double x = 28,
        double y = 20, double width = 700) => At(parent, FocusUI.Label(text), x, y, width, 28);

    /// <summary>
    /// A 1-unit-high border filled with the line brush serves as a horizontal rule.
    /// </summary>
    internal static void LineAt(CanvasControl parent, double x, double y, double width) =>
        At(parent, new Border { Background = FocusUI.Line }, x, y, width, 1);

    /// <summary>
    /// Glyphs are square, because size sets both the icon and the box it is placed in.
    /// </summary>
    internal static void Glyph(CanvasControl parent, string key, double x, double y, double size = 40,
        System.Windows.Media.Brush? color = null) =>
        At(parent, FocusUI.Icon(key, size, color), x, y, size, size);

    internal static System.Windows.Controls.Button Action(CanvasControl parent, string title,
        System.Action action, double x, double y, double width, double height = 56,
        bool primary = false, bool enabled = true)
    {
        // A disabled button is still placed, so the layout does not shift when enabled is false.
        // At then trims its padding for the given height.
        var button = FocusUI.Button(title, action, primary);
        button.IsEnabled = enabled;
        return At(parent, button, x, y, width, height);
    }

    internal static System.Windows.Controls.Button TextAction(CanvasControl parent, string title,
        System.Action action, double x, double y, double width, double height = 30) =>
        At(parent, FocusUI.Link(title, action), x, y, width, height);

    /// <summary>
    /// Builds a two-column row with a 30-unit circle in a 40-unit column and the label in the
    /// remaining width. Filled circles are solid color with a black glyph. Unfilled ones are a
    /// 2-unit outline with the glyph in the color.
    /// </summary>
    internal static FrameworkElement Status(string text, System.Windows.Media.Brush color, bool filled = true)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var circle = new Grid { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Left };
        circle.Children.Add(new System.Windows.Shapes.Ellipse { Fill = filled ? color : System.Windows.Media.Brushes.Transparent,
            Stroke = color, StrokeThickness = filled ? 0 : 2 });
        // The glyph depends on the brush instance, not its color value: only the shared Amber
        // brush shows "!", otherwise filled shows a check and unfilled a dot. The glyph is the
        // second child, which the cast on the next line relies on.
        circle.Children.Add(FocusUI.Text(color == FocusUI.Amber ? "!" : filled ? "✓" : "·", 22,
            filled ? System.Windows.Media.Brushes.Black : color, true));
        ((TextBlock)circle.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        var label = FocusUI.Text(text, 20, color);
        Grid.SetColumn(label, 1);
        grid.Children.Add(circle);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// Every row gets at least rowHeight and is followed by a 1-unit separator, including the last
    /// row, so n rows produce 2n children. Rows that are not FrameworkElements keep their own
    /// height. Horizontal scrolling is disabled so rows are measured to the viewport width, and the
    /// vertical bar appears only on overflow.
    /// </summary>
    internal static FrameworkElement Table(IEnumerable<UIElement> rows, double rowHeight = 70)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (row is FrameworkElement element) element.MinHeight = rowHeight;
            stack.Children.Add(row);
            stack.Children.Add(new Border { Height = 1, Background = FocusUI.Line });
        }
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Each width defines one column. A positive value is fixed units and a negative value is a
    /// star weight, so { 68, -1 } means 68 units followed by all remaining space. Cell i goes to
    /// column i.
    /// </summary>
    internal static Grid Cells(double[] widths, params UIElement[] cells)
    {
        var grid = new Grid();
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            { Width = width < 0 ? new GridLength(-width, GridUnitType.Star) : new GridLength(width) });
        for (int i = 0; i < cells.Length; i++)
        {
            grid.Children.Add(cells[i]);
            Grid.SetColumn(cells[i], i);
            if (cells[i] is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                // These settings override any alignment or margin the caller set on the cell,
                // giving a 4-unit left and 12-unit right gap.
                element.Margin = new Thickness(4, 0, 12, 0);
            }
        }
        return grid;
    }

    internal static FrameworkElement Description(string title, string detail, string? icon = null)
    {
        var text = FocusUI.Stack(FocusUI.Text(title, 20), FocusUI.Text(detail, 16, FocusUI.Muted));
        // Without an icon, the bare title and detail stack is returned. With an icon, a 68-unit
        // icon column comes before the text, which fills the rest.
        return icon is null ? text : Cells(new double[] { 68, -1 }, FocusUI.Icon(icon, 36), text);
    }

    /// <summary>
    /// Builds a live metric plate. The value text stays bound to the source's property, and the
    /// sparkline reads the series.
    /// </summary>
    internal static void Metric(System.Windows.Controls.Canvas surface, string id, double x, double y,
        double width, double height, string label, object source, string property,
        Talvidor.App.Monitoring.MetricSeries series, string unit, string? hardware = null,
        System.Action? open = null, double max = 100)
    {
        var plate = Plate(surface, id, x, y, width, height);
        Eyebrow(plate, label, 24, 16, width - 50);
        if (hardware is not null)
        {
            // Hardware text starts at 45% of the width and spans 50%, so on a 400-wide plate it
            // covers x 180 to 380. It is right-aligned and trimmed with an ellipsis rather than
            // wrapped.
            var text = Copy(plate, hardware, width * 0.45, 17, width * 0.5, 25, 14, FocusUI.Muted);
            text.TextAlignment = TextAlignment.Right;
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        // The format appends the unit, so a value of 42 with unit % reads 42%. Null or empty
        // values show a dash through UnitValueConverter.
        var value = FocusUI.Bound(source, property, 42, null, "{0}" + unit);
        value.FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("DisplayFont");
        value.FontWeight = FontWeights.ExtraBold;
        At(plate, value, 24, 46, width - 48, 52);
        // The chart's top sits 71 units above the plate height. For a 200-high plate it spans y
        // 129 to 181 of the 198-high surface.
        At(plate, new FocusSparkline { Series = series, Maximum = max, Unit = unit }, 24,
            height - 71, width - 48, 52);
        if (open is not null)
        {
            // The handler is on the inner surface, so mouse releases over the plate's content
            // bubble up to it and call open.
            plate.Cursor = System.Windows.Input.Cursors.Hand;
            plate.MouseLeftButtonUp += (_, _) => open();
        }
    }
}
