using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for POSTerminal.xaml
    /// </summary>
    public partial class POSTerminal : UserControl
    {
        public POSTerminal()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised on every bound text update because the XAML sets NotifyOnTargetUpdated.
        /// </summary>
        private void TextBlock_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            givePOSTerminalFocus();
        }

        /**
         * Resets focus from the Menu.xaml file back to the main application.
         */
        private void givePOSTerminalFocus()
        {
            Window.GetWindow(this).Activate();
            // Normal also un-maximizes a maximized window, not just a minimized one.
            Window.GetWindow(this).WindowState = WindowState.Normal;
        }    
    }
}
