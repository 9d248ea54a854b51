using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talvidor.App.Views;

/// <summary>Shows a short item with a vector icon, a title and supporting text.</summary>
public partial class FeatureRow : UserControl
{
    /// <summary>Identifies the icon dependency property.</summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FeatureRow));

    /// <summary>Identifies the icon brush dependency property.</summary>
    public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register(nameof(IconBrush), typeof(Brush), typeof(FeatureRow));

    /// <summary>Identifies the title dependency property.</summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(FeatureRow));

    /// <summary>Identifies the text dependency property.</summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(FeatureRow));

    /// <summary>Initializes the row.</summary>
    public FeatureRow()
    {
        // Builds the named XAML elements; the bindings read these properties through
        // ElementName=Root.
        InitializeComponent();
    }

    /// <summary>Gets or sets the vector icon.</summary>
    public Geometry Icon
    {
        // Unset properties return null here, leaving the Path and text blocks empty rather than
        // failing.
        get => (Geometry)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Gets or sets the icon brush.</summary>
    public Brush IconBrush
    {
        get => (Brush)GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    /// <summary>Gets or sets the title.</summary>
    public string Title
    {
        // Registered without metadata, so Title defaults to null and needs no change callback
        // because the XAML binds directly.
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Gets or sets supporting text.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
