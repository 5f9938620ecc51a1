/*
 * Shows the main view model's log as a rich-text document, replacing the document whenever
 * LogMarkup changes and scrolling to the end after any property change. The view model is read
 * from DataContext on Loaded, which must then be a MainViewModel. The change handler is attached
 * on Loaded and detached on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for LogPanel.xaml
    /// </summary>
    public partial class LogPanel : UserControl
    {
         MainViewModel _mainViewModel = null;

        public LogPanel()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //get main view model
            getMainViewModel();

            //watch for changes
            watchForMainViewModelPropertyChanges();
        }

        private void getMainViewModel()
        {
            _mainViewModel = (MainViewModel)this.DataContext;
        }

        /// <summary>
        /// Subscribed on every Loaded event and removed on Unloaded, so a reloaded control has one handler.
        /// </summary>
        private void watchForMainViewModelPropertyChanges()
        {
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _mainViewModel.PropertyChanged -= _mainViewModel_PropertyChanged;
        }

        private void _mainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {   
            switch (e.PropertyName)
            {
                case "LogMarkup":
                    renderFlowDocument();
                    break;
            }

            // Runs for every property name, not just LogMarkup, so any change scrolls the log to
            // its end.
            scrollRichTextBoxToEnd();
        }

        private void renderFlowDocument()
        {
            // A null LogMarkup shows an empty document instead of leaving the previous one in
            // place.
            rtbLog.Document = ( _mainViewModel.LogMarkup != null ) ? _mainViewModel.LogMarkup : new FlowDocument();
        }

        private void scrollRichTextBoxToEnd()
        {
            // Invoke runs the scroll synchronously on the control's dispatcher thread, whichever
            // thread raised the change.
            Dispatcher.Invoke(new Action(() =>
            {
                rtbLog.ScrollToEnd();
            }));
        }
    }
}
