using System.Windows.Media;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

/// <summary>
/// What the chart tracker popup shows: a header (the time) and one coloured row per series.
/// </summary>
public class XBasedTrackerItem(string header, List<XBasedTrackerItemValue> values)
{
    public string Header { get; } = header;

    public List<XBasedTrackerItemValue> Values { get; } = values;
}

/// <summary>
/// One row of the tracker popup: the series colour and its "title: value unit" text.
/// </summary>
public class XBasedTrackerItemValue(Brush brush, string text)
{
    public Brush Brush { get; } = brush;

    public string Text { get; } = text;
}
