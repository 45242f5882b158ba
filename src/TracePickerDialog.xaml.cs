using System.Collections.Generic;
using System.Windows;

namespace TrackerView
{
    /// <summary>
    /// Lists the traces stored on an instrument as "name — comment" rows and lets one be picked.
    /// </summary>
    public partial class TracePickerDialog : Window
    {
        /// <summary>
        /// The 0-based row picked, or -1 when none was.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;

        // Zero padding is dropped; a missing comment shows the name alone.
        public TracePickerDialog(IList<string> fileNames, IList<string> comments)
        {
            InitializeComponent();
            for (int i = 0; i < fileNames.Count; i++)
            {
                string name = fileNames[i].TrimEnd('\0');
                string comment = (comments != null && i < comments.Count) ? comments[i].TrimEnd('\0', ' ') : "";
                TracesListBox.Items.Add(comment.Length > 0 ? name + " — " + comment : name);
            }
        }

        private void onItemSelected(object sender, RoutedEventArgs e)
        {
            OKButton.IsEnabled = TracesListBox.SelectedIndex >= 0;
        }

        private void onOKButton(object sender, RoutedEventArgs e)
        {
            // OK is enabled only with a row picked.
            SelectedIndex = TracesListBox.SelectedIndex;
            DialogResult = true;
        }
    }
}
