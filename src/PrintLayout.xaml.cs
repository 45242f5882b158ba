using System.Windows;
using System.Windows.Controls;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for PrintLayout.xaml
    /// </summary>
    public partial class PrintLayout : Page
    {
        public PrintLayout()
        {
            // Builds the elements declared in the XAML; named fields stay null until this runs.
            InitializeComponent();
        }
    }
}
