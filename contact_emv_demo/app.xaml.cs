/*
 * Starts the application by creating the main window and showing it when the application starts.
 */
using System.Windows;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Event Handling Methods

        /// <summary>
        /// Does nothing at startup except show the main window, which then supplies the shared view
        /// model.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            displayMainWindow();
        }

        #endregion

        #region Local Methods

        private void displayMainWindow()
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        #endregion
    }
}
