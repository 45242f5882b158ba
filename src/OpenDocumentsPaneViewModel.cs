using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace TrackerView.ViewModels
{
    /// <summary>
    /// The open documents, listed in the open-documents pane and shown as the main window's tabs.
    /// </summary>
    public class OpenDocumentsPaneViewModel
    {
        public ObservableCollection<DocumentViewModel> Documents { get; } = new ObservableCollection<DocumentViewModel>();

        /// <summary>
        /// Asked before a document closes; false keeps it open. The main window asks there to
        /// save a modified document.
        /// </summary>
        public Func<DocumentViewModel, bool> CanClose;

        public void CloseSelected()
        {
            foreach (DocumentViewModel document in Documents.Where(d => d.IsSelected).ToList())
                Close(document);
        }

        /// <summary>
        /// Returns false when the document stays open.
        /// </summary>
        public bool Close(DocumentViewModel document)
        {
            if (CanClose != null && !CanClose(document))
                return false;
            // The views stay subscribed to the settings; "Closed" makes them ignore changes.
            document.Text = "Closed";
            Documents.Remove(document);
            return true;
        }
    }
}
