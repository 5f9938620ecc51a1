/*
 * Code-behind for a menu control whose exit button ends the whole WPF application.
 */
using System.Windows;
using System.Windows.Controls;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for Menu.xaml
    /// </summary>
    public partial class Menu : UserControl
    {
        public Menu()
        {
            InitializeComponent();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the entire application, not just the window hosting this control.
            Application.Current.Shutdown();
        }
    }
}
