/*
 * Reads an amount from the window and hands it to the main window's view model to start a
 * transaction.
 */
using System.Globalization;
using System.Linq;
using System.Windows;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for QuickstartWindow.xaml: starts a transaction through the main window's view model.
    /// </summary>
    public partial class QuickstartWindow : Window
    {
        public QuickstartWindow()
        {
            InitializeComponent();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            double amount;
            // Parsed in the current culture with NumberStyles.Number, so a comma decimal separator
            // works where the culture uses one, while a currency symbol fails.
            if (!double.TryParse(txtAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
            {
                MessageBox.Show(this, "Enter an amount such as 12.50.");
                return;
            }
            MainWindow mainWindow = Application.Current.Windows.OfType<MainWindow>().First();
            ((MainViewModel)mainWindow.DataContext).startTransaction(amount);
        }
    }
}
