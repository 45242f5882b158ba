/*
 * Code-behind for a WPF Page whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for PrintLayout_ZoomHidden.xaml
    /// </summary>
    public partial class PrintLayout_ZoomHidden : Page
    {
        public PrintLayout_ZoomHidden()
        {
            InitializeComponent();
        }
    }
}
