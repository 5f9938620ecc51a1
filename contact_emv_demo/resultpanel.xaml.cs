using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace contact_emv_demo
{
    /// <summary>
    /// Interaction logic for ResultPanel.xaml
    /// </summary>
    /// 
    public partial class ResultPanel : UserControl
    {    
        #region Local Variables

        /// <summary>
        /// Set when the control loads, from the DataContext inherited from the main window.
        /// </summary>
        MainViewModel _mainViewModel               = null;

        #endregion

        #region Constructor

        public ResultPanel()
        {
            InitializeComponent();   
        }

        #endregion

        #region Control and Binding Event Handlers

        /// <summary>
        /// The DataContext is only reliable once the control is loaded, so the view model is read
        /// and subscribed here rather than in the constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            getMainViewModel();
            watchForMainViewModelPropertyChanges();
        }

        // Set up local reference to the DataContext of the main window
        private void getMainViewModel()
        {
            _mainViewModel = (MainViewModel)this.DataContext;
        }

        // Watch for property changes in the MainViewModel's result markup variable, since it
        // is the shared public variable used to control the flow document wiith the result area
        private void watchForMainViewModelPropertyChanges()
        {
            // The handler is removed on Unloaded, so a reloaded control has one handler and the view
            // model does not hold an unloaded one.
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _mainViewModel.PropertyChanged -= _mainViewModel_PropertyChanged;
        }

        // Property change events mostly used to watch for the ResultMarkup variable's changes.
        // "ResultMarkup" helps alter the content of the Rich Text Box
        // that serves as the results graphical display.
        private void _mainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only "ResultMarkup" swaps the document, but every property change still scrolls to
            // the end.
            switch (e.PropertyName)
            {
                case "ResultMarkup":
                    renderFlowDocument();
                    break;
            }

            scrollRichTextBoxToEnd();
        }

        #endregion

        #region Rich Text Box and Document Handling Methods

        // Load Flow Document into RichTextBox object (already created earlier in WPF markup language)
        private void renderFlowDocument()
        {
            // A null markup gives an empty document, so the box is cleared rather than keeping
            // stale results.
            rtbResult.Document = (_mainViewModel.ResultMarkup != null ? _mainViewModel.ResultMarkup : new FlowDocument());
        }

        // Scroll the content of the Rich Text Box containing the graphical results to its end
        // so important results remain in view.
        private void scrollRichTextBoxToEnd()
        {
            // Invoke makes the scroll run on the UI thread when the change is raised from a reader
            // callback on another thread.
            this.Dispatcher.Invoke(() =>
            {
                rtbResult.ScrollToEnd();
            });       
        }

        #endregion

    }
}
