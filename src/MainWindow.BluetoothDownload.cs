using System.Windows;
using TrackerView.ViewModels;

namespace TrackerView
{
    public partial class MainWindow : Window
    {
        // File > Download over Bluetooth.
        // The window finds and reads the instrument; the trace it hands back opens as a new
        // document, which has no file until Save As.
        private void OnDownloadBluetooth(object sender, RoutedEventArgs e)
        {
            BluetoothDownloadWindow window = new BluetoothDownloadWindow(tdrFile =>
                addDocument(new TDRFileViewModel { Text = tdrFile.filepath, vm_TDRFile = tdrFile, IsModified = true }));
            window.Owner = this;
            window.Show();
        }
    }
}
