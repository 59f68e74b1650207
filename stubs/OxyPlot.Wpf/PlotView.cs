// Stand-in for OxyPlot.Wpf's PlotView: a placeholder control that carries the Model and
// Controller a chart view binds, and draws nothing (OxyPlot's WPF renderer is not rebuilt here).
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

    public static readonly DependencyProperty ControllerProperty =
        DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView));

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public IPlotController? Controller
    {
        get => (IPlotController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }
}
