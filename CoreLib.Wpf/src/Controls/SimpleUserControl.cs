using System.Windows.Controls;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// Base of the views hosted in a SimpleWindow or a content area.
    /// </summary>
    public class SimpleUserControl : UserControl
    {
    }
}
