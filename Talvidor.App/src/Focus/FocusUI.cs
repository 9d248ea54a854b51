/*
 * Supplies the shared palette and element factories for the Focus views, plus the converter used
 * by bound value text. Palette brushes are built once and frozen. The factories look up styles,
 * fonts and icon geometry in application resources by key, so those resources must exist when they
 * run. Bound attaches UnitValueConverter only when a format is given, and Metric combines Label,
 * Bound and a sparkline inside a card.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Focus;

internal static class FocusUI
{
	public static readonly Brush Lime = Brush("#C6F36A");
	public static readonly Brush Muted = Brush("#A3ADB4");
	public static readonly Brush White = Brush("#F3F5F2");
	public static readonly Brush Amber = Brush("#FFCA45");
	public static readonly Brush Line = Brush("#30383B");
	public static readonly Brush Panel = Brush("#0D1112");

	/// <summary>
	/// A frozen brush cannot be modified, so one instance can be shared by every element and
	/// thread. The cast requires the string to describe a solid color.
	/// </summary>
	public static Brush Brush(string value)
	{
		var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
		brush.Freeze();
		return brush;
	}
	/// <summary>
	/// Bold maps to SemiBold, not Bold. The text wraps and is vertically centered, and a null color
	/// falls back to White.
	/// </summary>
	public static TextBlock Text(string value, double size = 20, Brush? color = null, bool bold = false) => new()
	{ Text = value, FontSize = size, Foreground = color ?? White, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
	  TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
	/// <summary>
	/// Uppercases with the invariant culture, so the result does not depend on the user's locale.
	/// </summary>
	public static TextBlock Label(string value) { var text = Text(value.ToUpperInvariant(), 16, Muted); text.FontFamily = new("Consolas"); return text; }
	public static TextBlock Heading(string value) => new()
	{ Text = value, FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"), FontSize = 64,
	  FontWeight = FontWeights.ExtraBold, Foreground = White, TextWrapping = TextWrapping.Wrap, Margin = new(0,8,0,12) };
	public static TextBlock Bound(object source, string path, double size = 20, Brush? color = null, string? format = null)
	{
		// Sizes of 24 and above are drawn semibold, so large metric values are emphasized
		// automatically.
		var text = Text(string.Empty, size, color, size >= 24);
		// The binding is one-way: the text follows the property but never writes back. Without a
		// format there is no converter, so a null value shows as empty text instead of a dash.
		text.SetBinding(TextBlock.TextProperty, new Binding(path) { Source = source, Mode = BindingMode.OneWay,
			Converter = format is null ? null : new UnitValueConverter(), ConverterParameter = format });
		return text;
	}
	public static StackPanel Stack(params UIElement[] elements) { var panel = new StackPanel(); foreach (var element in elements) panel.Children.Add(element); return panel; }
	public static StackPanel Horizontal(params UIElement[] elements) { var panel = Stack(elements); panel.Orientation = Orientation.Horizontal; return panel; }
	public static Border Card(UIElement content, double padding = 20) => new()
	{ Child = content, Background = Panel, BorderBrush = Line, BorderThickness = new(1), CornerRadius = new(6), Padding = new(padding) };
	public static Border Rule() => new() { Height = 1, Background = Line, Margin = new(0, 15, 0, 15) };
	/// <summary>
	/// The FocusPrimary and FocusButton styles must be present. The label doubles as the automation
	/// name, and each click calls action.
	/// </summary>
	public static Button Button(string label, Action action, bool primary = false)
	{ var item = new Button { Content = label, Style = (Style)Application.Current.FindResource(primary ? "FocusPrimary" : "FocusButton"), HorizontalAlignment = HorizontalAlignment.Left };
	  AutomationProperties.SetName(item, label);
	  item.Click += (_, _) => action(); return item; }
	public static FrameworkElement Icon(string name, double size = 25, Brush? color = null) => new IconGlyph
	{ Data = (Geometry)Application.Current.FindResource(name), Width = size, Height = size, Foreground = color ?? White, Margin = new(0,0,16,0) };
	/// <summary>
	/// Left stays in column 0 by default, and the fixed 12-unit middle column is the gap. The
	/// default 2:1 split gives the left element two thirds of the remaining width.
	/// </summary>
	public static Grid Columns(UIElement left, UIElement right, double ratio = 2, double rightRatio = 1)
	{
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new() { Width = new(ratio, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new() { Width = new(12) });
		grid.ColumnDefinitions.Add(new() { Width = new(rightRatio, GridUnitType.Star) });
		grid.Children.Add(left); grid.Children.Add(right); Grid.SetColumn(right, 2); return grid;
	}
	/// <summary>
	/// The right element is sized to its content and the left one fills what remains. The height is
	/// only a minimum.
	/// </summary>
	public static Grid Row(UIElement left, UIElement right, double height = 56)
	{
		var grid = new Grid { MinHeight = height };
		grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		grid.Children.Add(left); grid.Children.Add(right); Grid.SetColumn(right, 1); return grid;
	}
	/// <summary>
	/// The icon takes a 50-unit column with a 30-size glyph, and the bold title and muted detail
	/// stack fill the rest.
	/// </summary>
	public static UIElement Info(string title, string detail, string icon = "Icon.Info")
	{
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new() { Width = new(50) }); grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		grid.Children.Add(Icon(icon, 30));
		var stack = Stack(Text(title, 15, null, true), Text(detail, 12, Muted)); Grid.SetColumn(stack, 1); grid.Children.Add(stack);
		return grid;
	}
	/// <summary>
	/// Reuses Button so the automation name and click handler carry over, then swaps the style for
	/// FocusLink.
	/// </summary>
	public static Button Link(string label, Action action) { var button = Button(label, action); button.Style = (Style)Application.Current.FindResource("FocusLink"); return button; }
	public static Border Metric(string label, object source, string property, MetricSeries series, string unit, string? hardware = null)
	{
		var grid = new Grid();
		grid.RowDefinitions.Add(new() { Height = new(18) }); grid.RowDefinitions.Add(new() { Height = new(44) }); grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
		// Hardware text defaults to empty, so the header row always has a right-hand element.
		var header = Row(Label(label), Text(hardware ?? "", 10, Muted), 18);
		// An empty unit gets no format and therefore no converter. Other units render as the value
		// followed by the unit.
		var value = Bound(source, property, 34, null, unit.Length > 0 ? "{0}" + unit : null);
		// Percent metrics are pinned to a 0–100 scale; every other unit takes a nice maximum, at least 1,
		// over the samples held when the plate is built.
		var chart = new FocusSparkline { Series = series, Maximum = unit == "%" ? 100 : ChartGeometry.NiceMaximum(series.Tail(series.Count).Where(double.IsFinite).DefaultIfEmpty(0).Max(), 1), Unit = unit, Margin = new(0,4,0,2) };
		// The header stays in row 0 by default, and the value and chart take rows 1 and 2. The
		// chart's Maximum is set once at construction and is not recomputed as new samples arrive.
		Grid.SetRow(value, 1); Grid.SetRow(chart, 2); grid.Children.Add(header); grid.Children.Add(value); grid.Children.Add(chart);
		return Card(grid, 16);
	}
	/// <summary>
	/// Uniform stretch scales the path to fit the square while keeping its proportions.
	/// </summary>
	public static FrameworkElement Mark(double size = 36) => new System.Windows.Shapes.Path
	{ Data = Geometry.Parse("M14,0 H54 L49,10 H9 Z M8,14 H23 L13,39 H0 Z M25,14 H46 L40,24 H19 Z"), Fill = Lime, Stretch = Stretch.Uniform, Width = size, Height = size };
}

/// <summary>
/// Formats a bound value with the culture the binding supplies. Null, empty or an existing dash all
/// display as a dash. For example, 42 with parameter {0}% gives 42%, and a missing parameter
/// formats with plain {0}.
/// </summary>
internal sealed class UnitValueConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is null || value.ToString() is "—" or "" ? "—" : string.Format(culture, parameter?.ToString() ?? "{0}", value);
	/// <summary>
	/// Returns DoNothing so a two-way binding would leave the source unchanged; Bound only ever
	/// binds one-way.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
