using System.Windows.Controls;
using System.Windows.Markup;


namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// BitArrayContent.xaml 的交互逻辑
    /// </summary>
    public partial class BitArrayContent : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML layout, which has no content.
        /// </summary>
        public BitArrayContent()
        {
            InitializeComponent();
        }
    }
}
