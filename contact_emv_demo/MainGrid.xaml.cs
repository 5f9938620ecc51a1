using System.Windows;
using System.Windows.Controls;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for MainGrid.xaml
    /// </summary>
    public partial class MainGrid : System.Windows.Controls.UserControl
    {
        public MainGrid()
        {
            // Loads MainGrid.xaml markup; the constructor does nothing else.
            InitializeComponent();
        }
    }
}
