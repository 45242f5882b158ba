using System.ComponentModel;

namespace TrackerView.ViewModels
{
    /// <summary>
    /// What every open document shows in the open-documents pane and its tab: its name (Text),
    /// its file and whether it holds unsaved changes. Text "Welcome" marks the welcome page,
    /// "Closed" a document that has been closed.
    /// </summary>
    public class DocumentViewModel : INotifyPropertyChanged
    {
        private string text;
        private bool isModified;
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string FilePath { get; set; }

        public string Text
        {
            get { return text; }
            set { text = value; OnPropertyChanged("Text"); }
        }

        public bool IsModified
        {
            get { return isModified; }
            set { isModified = value; OnPropertyChanged("IsModified"); }
        }

        // Selected in the open-documents pane.
        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
