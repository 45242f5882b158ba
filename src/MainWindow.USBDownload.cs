using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TrackerView.ViewModels;

namespace TrackerView
{
    public partial class MainWindow : Window
    {
        // File > Download from instrument (USB).
        // Lists the instrument's traces, downloads the one picked and opens it as a new document,
        // which has no file until Save As. USB reads can block for seconds, so they run on a worker.
        private async void OnDownloadUSB(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            Springbok_USB_Device usb = new Springbok_USB_Device();
            menuItem.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (!await Task.Run(() => usb.openUSBDevice()))
                {
                    MessageBox.Show(this, "No instrument is attached.", Title);
                    return;
                }
                if (!await Task.Run(() => InstrumentDownload.readDirectory(usb)))
                {
                    MessageBox.Show(this, "The instrument did not send its list of traces.", Title);
                    return;
                }
                if (usb.fileNames.Length == 0)
                {
                    MessageBox.Show(this, "The instrument holds no traces.", Title);
                    return;
                }

                Mouse.OverrideCursor = null;
                TracePickerDialog picker = new TracePickerDialog(usb.fileNames, usb.fileComments);
                picker.Owner = this;
                if (picker.ShowDialog() != true)
                    return;
                Mouse.OverrideCursor = Cursors.Wait;

                int index = picker.SelectedIndex;
                SpringbokFileType trace = await Task.Run(() => InstrumentDownload.downloadTrace(usb, index));
                // Not yet saved anywhere: closing it asks to save. Its tab shows the instrument's name
                // for it, which the trace carries as its path.
                if (trace is TDRFile tdrFile)
                    addDocument(new TDRFileViewModel { Text = tdrFile.filepath, vm_TDRFile = tdrFile, IsModified = true });
                else if (trace is OTDRFile otdrFile)
                    addDocument(new OTDRFileViewModel { Text = otdrFile.filepath, vm_OTDRFile = otdrFile, IsModified = true });
                else
                    MessageBox.Show(this, "The trace could not be downloaded.", Title);
            }
            finally
            {
                usb.closeUSBDevice();
                Mouse.OverrideCursor = null;
                menuItem.IsEnabled = true;
            }
        }
    }
}
