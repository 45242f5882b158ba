using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace TrackerView
{
    /// <summary>
    /// Lists the instruments in Bluetooth range, connects to the one picked, and downloads one of
    /// its stored traces. The Get... calls of DeviceWatcherHelper wait in loops, so they run on a
    /// worker; the helper's status comes back through the Dispatcher.
    /// </summary>
    public partial class BluetoothDownloadWindow : Window
    {
        // As many 9-sample packets as fit in a row after its first 1500 samples
        // (gotTransferCompleteSignal drops any that would not).
        private const ushort PacketsPerPulse = (65536 - 1500) / 9;

        private ObservableCollection<DeviceInformation> instruments = new ObservableCollection<DeviceInformation>();
        private DeviceWatcherHelper watcherHelper;
        private Action<TDRFile> traceDownloaded;

        public BluetoothDownloadWindow(Action<TDRFile> traceDownloaded)
        {
            InitializeComponent();
            this.traceDownloaded = traceDownloaded;
            InstrumentsListBox.ItemsSource = instruments;
            watcherHelper = new DeviceWatcherHelper(instruments, Dispatcher);
            // Transfer messages are set on worker threads.
            watcherHelper.statusChanged = () => Dispatcher.BeginInvoke(new Action(() => StatusText.Text = watcherHelper.bleWatcherStatus));
            watcherHelper.StartWatcher(DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelector()));
        }

        protected override void OnClosed(EventArgs e)
        {
            watcherHelper.StopWatcher();
            watcherHelper.activeDevice?.bluetoothLeDevice?.Dispose();
            base.OnClosed(e);
        }

        private void onInstrumentSelected(object sender, SelectionChangedEventArgs e)
        {
            ConnectButton.IsEnabled = InstrumentsListBox.SelectedItem != null && watcherHelper.activeDevice == null;
        }

        private async void onConnect(object sender, RoutedEventArgs e)
        {
            DeviceInformation deviceInfo = (DeviceInformation)InstrumentsListBox.SelectedItem;
            ConnectButton.IsEnabled = false;
            InstrumentsListBox.IsEnabled = false;
            // From here on the watcher's counts would hide the transfer messages.
            watcherHelper.UpdateStatus = false;
            watcherHelper.bleWatcherStatus = "Connecting to " + deviceInfo.Name + "...";
            bool connected = await Task.Run(async () =>
            {
                if (!await watcherHelper.ConnectDevice(deviceInfo))
                    return false;
                // ConnectDevice adds the device to the list; this makes it the active one.
                await watcherHelper.assignNotificationListeners(watcherHelper.DRAVATRO_DeviceList[watcherHelper.DRAVATRO_DeviceList.Count - 1]);
                return await watcherHelper.GetHardwareInfo() && await watcherHelper.GetWaveformCount()
                    && await watcherHelper.GetFileNames() && await watcherHelper.GetFileComments();
            });
            if (!connected)
            {
                watcherHelper.bleWatcherStatus = "Could not read the instrument.";
                return;
            }
            DownloadButton.IsEnabled = true;
            onDownload(sender, e);
        }

        private async void onDownload(object sender, RoutedEventArgs e)
        {
            DRAVATRO_BLE_Device device = watcherHelper.activeDevice;
            TracePickerDialog picker = new TracePickerDialog(device.FileNames, device.Comments);
            picker.Owner = this;
            if (picker.ShowDialog() != true)
                return;

            byte cell = (byte)picker.SelectedIndex;
            TDRFile tdrFile = device.tdrFile;
            // Made here, so the reports come back on this thread.
            IProgress<int> progress = new Progress<int>(percent => DownloadProgress.Value = percent);
            DownloadButton.IsEnabled = false;
            bool downloaded = await Task.Run(async () =>
            {
                if (!await watcherHelper.GetExtendedFileInfo(cell))
                    return false;
                // The hardware packet handler keeps the mask only in IHardware.
                tdrFile.AvailablePulseWidth = device.IHardware.AvailablePulseWidth;
                tdrFile.parseAvailablePulses();
                for (int pulse = 0; pulse < tdrFile.numberOfPulseWidths; pulse++)
                {
                    watcherHelper.bleWatcherStatus = String.Format("Downloading pulse {0} of {1}...", pulse + 1, tdrFile.numberOfPulseWidths);
                    if (!await watcherHelper.setNumberOfPacketsToReceive(PacketsPerPulse) || !await watcherHelper.GetWaveform(cell, (byte)pulse, progress))
                        return false;
                }
                tdrFile.findPulseEdges();
                return true;
            });
            if (!downloaded)
            {
                watcherHelper.bleWatcherStatus = "The trace could not be downloaded.";
                return;
            }
            tdrFile.Comments = device.Comments[cell].TrimEnd('\0', ' ');
            // The instrument's name for the trace, as its tab shows it, names the print job.
            tdrFile.filepath = device.FileNames[cell];
            traceDownloaded(tdrFile);
            // The device's tdrFile is now the document's, so this window is done.
            Close();
        }
    }
}
