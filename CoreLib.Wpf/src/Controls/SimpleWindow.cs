using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// A window whose template lays a dialog host over its content; progress dialogs are shown in
    /// that host, found by DialogHostId.
    /// </summary>
    public class SimpleWindow : Window
    {
        private const string PART_DIALOG_HOST = "PART_DialogHost";

        public SimpleWindow()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var decorator = new FrameworkElementFactory(typeof(AdornerDecorator));
            decorator.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            border.AppendChild(decorator);
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(border);
            root.AppendChild(new FrameworkElementFactory(typeof(Grid), PART_DIALOG_HOST));
            Template = new ControlTemplate(typeof(SimpleWindow)) { VisualTree = root };
            Background = SystemColors.WindowBrush;
            DialogHostId = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Id of this window's dialog host; the main window's is GlobalHelper.MAIN_WINDOW.
        /// </summary>
        public string DialogHostId { get; internal set; }

        internal Grid? DialogHost
        {
            get
            {
                ApplyTemplate();
                return GetTemplateChild(PART_DIALOG_HOST) as Grid;
            }
        }
    }
}
