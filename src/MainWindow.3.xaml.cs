using System.Windows;

namespace TrackerView
{
    public partial class MainWindow : Window
    {
        // File > Download over Bluetooth.
        private void OnDownloadBluetooth(object sender, RoutedEventArgs e)
        {
        }
    }
}
