/*
 * Exposes a label's remark, text, text brush and text weight as bindable dependency properties,
 * each with a plain CLR wrapper.
 */
using CoreLib;
using CoreLib.Wpf.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValmeTor.Views.Controls;

/// <summary>
///     LabelWithRemark.xaml 的交互逻辑
/// </summary>
public partial class LabelWithRemark : UserControl
{
    /// <summary>
    /// Registered with RegisterAttached but read and written through the instance wrappers below.
    /// No metadata is given, so the value starts as null.
    /// </summary>
    public static readonly DependencyProperty RemarkProperty =
        DependencyProperty.RegisterAttached("Remark", typeof(string), typeof(LabelWithRemark));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(LabelWithRemark));

    public static readonly DependencyProperty TextForegroundProperty =
        DependencyProperty.RegisterAttached("TextForeground", typeof(Brush), typeof(LabelWithRemark));

    /// <summary>
    /// Unlike the other three, this property has metadata, so an unset weight reads as
    /// FontWeights.Normal.
    /// </summary>
    public static readonly DependencyProperty TextFontWeightProperty =
        DependencyProperty.RegisterAttached("TextFontWeight", typeof(FontWeight), typeof(LabelWithRemark),
            new PropertyMetadata(FontWeights.Normal));

    public LabelWithRemark()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each wrapper only calls GetValue or SetValue. Bindings and styles set the property directly
    /// and skip the wrapper, so logic added here would not run for them.
    /// </summary>
    [Bindable(true)]
    public string Remark
    {
        get => (string)GetValue(RemarkProperty);
        set => SetValue(RemarkProperty, value);
    }

    [Bindable(true)]
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    [Bindable(true)]
    public Brush TextForeground
    {
        get => (Brush)GetValue(TextForegroundProperty);
        set => SetValue(TextForegroundProperty, value);
    }

    [Bindable(true)]
    public FontWeight TextFontWeight
    {
        get => (FontWeight)GetValue(TextFontWeightProperty);
        set => SetValue(TextFontWeightProperty, value);
    }
}
