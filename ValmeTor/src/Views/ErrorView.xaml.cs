using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    /// <summary>
    /// Content page that shows ErrorViewModel.ErrorInfo.
    /// </summary>
    public partial class ErrorView : SimpleUserControl
    {
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
