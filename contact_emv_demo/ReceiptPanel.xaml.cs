using System.Windows;
using System.Windows.Controls;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for ReceiptPanel.xaml
    /// </summary>
    public partial class ReceiptPanel : UserControl
    {
        /// <summary>
        /// Only loads its XAML, which holds an empty grid.
        /// </summary>
        public ReceiptPanel()
        {
            InitializeComponent();
        }
    }
}
