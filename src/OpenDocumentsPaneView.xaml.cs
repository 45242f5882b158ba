/*
 * Code-behind for a user control whose close-selected button handler forwards the click to the
 * bound view model's CloseSelected.
 */
using System.Windows;
using System.Windows.Controls;
using TrackerView.ViewModels;

namespace TrackerView
{
    public partial class OpenDocumentsPaneView : UserControl
    {
        public OpenDocumentsPaneView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Recast on every access, so DataContext must hold an OpenDocumentsPaneViewModel whenever
        /// the click handler runs.
        /// </summary>
        private OpenDocumentsPaneViewModel ViewModel => (OpenDocumentsPaneViewModel)DataContext;

        private void CloseSelected_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseSelected();
        }
    }
}
