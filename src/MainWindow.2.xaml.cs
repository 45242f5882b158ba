using System.Windows;

namespace TrackerView
{
    public partial class MainWindow : Window
    {
        // File > Download from instrument (USB).
        private void OnDownloadUSB(object sender, RoutedEventArgs e)
        {
        }
    }
}
