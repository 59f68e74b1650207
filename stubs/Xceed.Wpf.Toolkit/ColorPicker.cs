// Stand-in for the Xceed WPF Toolkit ColorPicker: a drop-down of standard colour swatches
// that sets SelectedColor; the palette mode is the only one SolarGuardian uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]

namespace Xceed.Wpf.Toolkit;

/// <summary>
/// Only the palette mode exists here; the toolkit's ColorMode also offers ColorCanvas.
/// </summary>
public enum ColorMode { ColorPalette }

public class ColorPicker : ContentControl
{
    private static readonly Color[] Palette =
    [
        Colors.Black, Colors.DimGray, Colors.Gray, Colors.Silver, Colors.White, Colors.Maroon, Colors.Red,
        Colors.Orange, Colors.Yellow, Colors.Olive, Colors.Lime, Colors.Green, Colors.Teal, Colors.Cyan,
        Colors.DodgerBlue, Colors.Blue, Colors.Navy, Colors.Purple, Colors.Magenta, Colors.Brown,
    ];

    public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor),
        typeof(Color?), typeof(ColorPicker), new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((ColorPicker)d).ShowSelectedColor()));

    /// <summary>
    /// Setting ColorMode changes nothing in this stub, whereas the toolkit shows its colour canvas
    /// for ColorCanvas.
    /// </summary>
    public static readonly DependencyProperty ColorModeProperty = DependencyProperty.Register(nameof(ColorMode),
        typeof(ColorMode), typeof(ColorPicker), new PropertyMetadata(ColorMode.ColorPalette));

    public static readonly DependencyProperty UsingAlphaChannelProperty = DependencyProperty.Register(nameof(UsingAlphaChannel),
        typeof(bool), typeof(ColorPicker), new PropertyMetadata(true));

    private readonly ComboBox box = new();
    private bool showing;

    public ColorPicker()
    {
        foreach (var c in Palette) box.Items.Add(Swatch(c));
        box.SelectionChanged += (_, _) =>
        {
            if (!showing && box.SelectedItem is FrameworkElement { Tag: Color c })
                SelectedColor = UsingAlphaChannel ? c : Color.FromRgb(c.R, c.G, c.B);
        };
        Content = box;
    }

    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public ColorMode ColorMode
    {
        get => (ColorMode)GetValue(ColorModeProperty);
        set => SetValue(ColorModeProperty, value);
    }

    /// <summary>When false, picked colours are made opaque.</summary>
    public bool UsingAlphaChannel
    {
        get => (bool)GetValue(UsingAlphaChannelProperty);
        set => SetValue(UsingAlphaChannelProperty, value);
    }

    private static Border Swatch(Color c) => new()
    {
        Tag = c, MinWidth = 40, Height = 14, Background = new SolidColorBrush(c),
        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), ToolTip = c.ToString(),
    };

    /// <summary>Selects the swatch of SelectedColor, adding one if the colour is not in the palette.</summary>
    private void ShowSelectedColor()
    {
        var color = SelectedColor;
        var item = box.Items.OfType<Border>().FirstOrDefault(b => color == (Color)b.Tag);
        if (item == null && color is Color c) box.Items.Add(item = Swatch(c));
        showing = true;
        box.SelectedItem = item;
        showing = false;
    }
}
