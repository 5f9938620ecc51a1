/*
 * Shows a window for special tags, using the main window's view model as its own data. It sets a
 * flag on that model while open and clears it on close. When loaded, it renders the most recent
 * TVR into the tag 95 tab.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for SpecialTagsWindow.xaml
    /// </summary>
    public partial class SpecialTagsWindow : Window
    {
        #region Local Variables

        MainViewModel _mainViewModel = null;

        #endregion

        #region Constructor

        public SpecialTagsWindow()
        {
            InitializeComponent();
            // Uses the first open MainWindow's DataContext; First throws if no MainWindow is open.
            DataContext = Application.Current.Windows.OfType<MainWindow>().First().DataContext;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            getMainViewModel();
            // The flag stays true until Window_Closed resets it.
            _mainViewModel.isOpenSpecialTagsWindow = true;
            // The tab keeps its markup content until a TVR has been captured.
            if (_mainViewModel.lastTVR != null)
                tab95.Content = Renderers.renderTVR(_mainViewModel.lastTVR);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _mainViewModel.isOpenSpecialTagsWindow = false;
        }

        #endregion

        #region Control and Binding Event Handlers

        // Set up local reference to the DataContext of the main window
        private void getMainViewModel()
        {
            _mainViewModel = (MainViewModel)this.DataContext;
        }

        #endregion

    }
}
