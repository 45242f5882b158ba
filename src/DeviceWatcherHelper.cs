/*
 * Finds Bluetooth LE instruments whose advertised name is on a fixed list, keeps them in a
 * collection owned by the UI dispatcher, and then runs a request-and-notify exchange with one
 * connected device. DeviceWatcher events are marshalled onto the dispatcher before the collection
 * changes, and RaiseDeviceChanged turns the watcher state into a status string and a DeviceChanged
 * event. After ConnectDevice finds the tracker service and assignNotificationListeners subscribes
 * to its characteristics and sets activeDevice, each Get* method writes a request characteristic
 * and spins until a notification handler sets the matching volatile flag. gotSamplePacket checks
 * transferingWaveform, then transferingFileNames, then transferringFileComments, so the first flag
 * that is set decides how an incoming packet is read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace TrackerView
{
    class DeviceWatcherHelper
    {
        /// <summary>
        /// Compared against GattDeviceService.Uuid.ToString(), which gives the lowercase hyphenated
        /// Guid form, so these constants must stay lowercase and hyphenated or no match is ever
        /// found.
        /// </summary>
        public const String TrackerService = "9aeb943c-24af-4df4-9cf3-b1498058a8f1";
        /// <summary>
        /// One notification stream for all transfers: waveform packets, file names, comment
        /// packets, and command replies all arrive here and are told apart by the transfering*
        /// flags and, for replies, by the packet number.
        /// </summary>
        public const String TrackerChar_sampleData = "2122b358-808c-4b3d-b4bd-fdb09d665884";
        /// <summary>
        /// Written big-endian by setNumberOfPacketsToReceive; the same count is the divisor for
        /// waveform progress.
        /// </summary>
        public const String TrackerChar_packetCount = "4cf04ded-c110-48ed-808a-9af0f39823fc";
        public const String TrackerChar_RequestWaveform = "5bc443d2-5937-4779-b04b-8ca9034e81c1";
        /// <summary>
        /// Indications here mark the end of a waveform, name or comment transfer and trigger
        /// gotTransferCompleteSignal to assemble what was buffered.
        /// </summary>
        public const String TrackerChar_TransferComplete = "d59f73d2-f4e3-4c54-99b8-01eae03b06bd";
        public const String TrackerChar_WaveformCount = "70fbf4cd-bd51-4523-860f-2166237c98b6";
        public const String TrackerChar_WaveformNamePackets = "5f5c55bc-61c0-4b2f-b005-40662217522f";
        public const String TrackerChar_RequestWaveformNames = "0c545804-9f12-4e4f-ac5a-ceaedac21b88";
        public const String TrackerChar_SerialNumber = "635e2e8e-7e9d-4686-a5f7-a18513599720";

        /// <summary>
        /// Carries both the hardware-info request and the extended-file-info request; their replies
        /// come back on the sample-data characteristic.
        /// </summary>
        public const String TrackerChar_RequestMissingPacket = "ac3dcfd9-0ca5-42bc-a0c5-80b9c7c334a4";
        public const String TrackerChar_RequestFileComments = "bba7750a-f813-493b-bafa-30059853db50";

        /// <summary>
        /// Raised on the dispatcher thread with the affected device id, or an empty id when
        /// enumeration completes or the watcher stops.
        /// </summary>
        public delegate void DeviceChangedHandler(DeviceWatcher deviceWatcher, String id);
        public event DeviceChangedHandler DeviceChanged;

        /// <summary>
        /// Invoked only when bleWatcherStatus is assigned text different from the current message.
        /// </summary>
        public Action statusChanged;

        /// <summary>
        /// When false, RaiseDeviceChanged leaves the status text alone but still raises
        /// DeviceChanged.
        /// </summary>
        public bool UpdateStatus = true;
        /// <summary>
        /// Public backing field of bleWatcherStatus; assigning it directly changes the text without
        /// invoking statusChanged.
        /// </summary>
        public string statusMessage = string.Empty;

        public DeviceWatcher DeviceWatcher {
            get { return this.deviceWatcher; }
        }
        public string bleWatcherStatus
        {
            get
            {
                return this.statusMessage;
            }
            set
            {
                // Equality check suppresses duplicate notifications, so assigning the same status
                // twice fires statusChanged once.
                if (!this.statusMessage.Equals(value))
                {
                    this.statusMessage = value;
                    OnStatusChanged();
                }
            }
        }
        protected virtual void OnStatusChanged()
        {
            this.statusChanged?.Invoke();
        }

        /// <summary>
        /// Shared with the caller and changed only inside dispatcher callbacks, so it must belong
        /// to the same dispatcher passed to the constructor.
        /// </summary>
        private ObservableCollection<DeviceInformation> resultCollection;
        private DeviceWatcher deviceWatcher = null;
        private Dispatcher dispatcher;

        /// <summary>
        /// Set by assignNotificationListeners; every request method and notification handler reads
        /// it, so those calls need it set first.
        /// </summary>
        public DRAVATRO_BLE_Device activeDevice;
        /// <summary>
        /// ConnectDevice appends a device as soon as its GATT services are read, before checking
        /// for the tracker service; nothing here removes entries.
        /// </summary>
        public List<DRAVATRO_BLE_Device> DRAVATRO_DeviceList = new List<DRAVATRO_BLE_Device>();

        /// <summary>
        /// Set by GetWaveform and reported to from gotSamplePacket as each waveform packet arrives.
        /// </summary>
        private IProgress<int> waveformDownloadProgress;

        /// <summary>
        /// Mode flags: each request method sets its flag before writing so that packets arriving
        /// right after the write are routed correctly, and the transfer-complete handler clears it.
        /// </summary>
        private bool transferingFileNames = false;
        private bool transferingWaveform = false;
        private bool transferringFileComments = false;

        /// <summary>
        /// Volatile because the Get* methods spin on these fields while notification handlers on
        /// another thread set them; volatile makes each loop pass re-read the field.
        /// </summary>
        private volatile bool receivedHardwareInfo = false;
        private volatile bool receivedExtendedFileInfo = false;
        private volatile bool receivedFileNames = false;
        private volatile bool receivedFileComments = false;
        private volatile bool receivedWaveform = false;
        /// <summary>
        /// Remembered by GetExtendedFileInfo so gotSamplePacket accepts only the reply numbered
        /// 65000 plus this cell.
        /// </summary>
        private byte waveformToDownload = 0;
        /// <summary>
        /// Fixed at 4, so the hardware-info reply is expected as packet number 65204 and its 18
        /// payload bytes go to InstrumentHardwareInfo offsets 72 through 89.
        /// </summary>
        int hardwareInfoPacketIndex = 4;

        public DeviceWatcherHelper(ObservableCollection<DeviceInformation> resultCollection, Dispatcher dispatcher)
        {
            this.resultCollection = resultCollection;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Handlers are attached before Start so that no Added event is raised before a handler is
        /// subscribed.
        /// </summary>
        public void StartWatcher(DeviceWatcher deviceWatcher)
        {
            this.deviceWatcher = deviceWatcher;
            this.deviceWatcher.Added += Watcher_DeviceAdded;
            this.deviceWatcher.Updated += Watcher_DeviceUpdated;
            this.deviceWatcher.Removed += Watcher_DeviceRemoved;
            this.deviceWatcher.EnumerationCompleted += Watcher_EnumerationCompleted;
            this.deviceWatcher.Stopped += Watcher_Stopped;
            deviceWatcher.Start();
        }

        /// <summary>
        /// Needs deviceWatcher to be non-null; Reset checks for null before calling it. Stop is
        /// called only in the Started and EnumerationCompleted states.
        /// </summary>
        public void StopWatcher()
        {
            if (IsWatcherStarted(deviceWatcher))
            {
                this.deviceWatcher.Stop();
            }
        }

        /// <summary>
        /// Stops the current watcher, if any, and drops the reference so that StartWatcher can
        /// attach a new one.
        /// </summary>
        public void Reset()
        {
            if (this.deviceWatcher != null)
            {
                StopWatcher();
                this.deviceWatcher = null;
            }
        }

        /// <summary>
        /// Only these two states count as started; the dispatched handlers use this to ignore
        /// events that arrive after Stop was requested.
        /// </summary>
        private static Boolean IsWatcherStarted(DeviceWatcher watcher)
        {
            return watcher.Status == DeviceWatcherStatus.Started || watcher.Status == DeviceWatcherStatus.EnumerationCompleted;
        }

     
        /// <summary>
        /// Unlike IsWatcherStarted, also reports Stopping as running, so during shutdown this
        /// returns true while device events are already being ignored.
        /// </summary>
        public bool IsWatcherRunning()
        {
            if (this.deviceWatcher == null) return false;
            switch (this.deviceWatcher.Status) {
                case DeviceWatcherStatus.Started:
                case DeviceWatcherStatus.EnumerationCompleted:
                case DeviceWatcherStatus.Stopping:
                    return true;
                case DeviceWatcherStatus.Created:
                case DeviceWatcherStatus.Aborted:
                case DeviceWatcherStatus.Stopped:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs on a watcher thread. Only exact, case-sensitive name matches are kept; every other
        /// advertisement is dropped without touching the collection.
        /// </summary>
        private async void Watcher_DeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            String deviceName = deviceInfo.Name;
            if (deviceName.Equals("TrackerPro") || deviceName.Equals("Tracker") || deviceName.Equals("TrackerJr") || deviceName.Equals("Tracker Jr") || deviceName.Equals("TeleTracker"))
            {
                await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => 
                {
                    // Checked again inside the dispatcher callback because the watcher may have
                    // stopped between the event and the time the queued work runs.
                    if (DeviceWatcherHelper.IsWatcherStarted(sender))
                    {
                        this.resultCollection.Add(deviceInfo);
                        this.RaiseDeviceChanged(sender, deviceInfo.Id);
                    }
                }));
            }
        }

        /// <summary>
        /// Updates only devices that are already in resultCollection, so updates for filtered-out
        /// or unknown ids are dropped and raise no DeviceChanged.
        /// </summary>
        private async void Watcher_DeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => 
            {
                if (DeviceWatcherHelper.IsWatcherStarted(sender))
                {
                    // Uses the first entry with a matching id and stops there, because it breaks
                    // after the first match.
                    foreach (DeviceInformation deviceInfo in resultCollection)
                    {
                        if (deviceInfo.Id == deviceInfoUpdate.Id)
                        {
                            deviceInfo.Update(deviceInfoUpdate);
                            RaiseDeviceChanged(sender, deviceInfoUpdate.Id);
                            break;
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// DeviceChanged is raised even when the id was not in the collection, as long as the
        /// watcher is still started.
        /// </summary>
        private async void Watcher_DeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (IsWatcherStarted(sender))
                {
                    foreach (DeviceInformation deviceInfo in resultCollection)
                    {
                        if (deviceInfo.Id == deviceInfoUpdate.Id)
                        {
                            // Removing inside foreach is allowed only because the loop breaks
                            // right away; continuing to enumerate after Remove would throw.
                            resultCollection.Remove(deviceInfo);
                            break;
                        }
                    }
                    RaiseDeviceChanged(sender, deviceInfoUpdate.Id);
                }
            }));
        }

        /// <summary>
        /// An empty id tells DeviceChanged subscribers that the event concerns the watcher state
        /// rather than one device.
        /// </summary>
        private async void Watcher_EnumerationCompleted(DeviceWatcher sender, object obj)
        {
            await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                RaiseDeviceChanged(sender, String.Empty);
            }));
        }

        private async void Watcher_Stopped(DeviceWatcher sender, object obj)
        {
            await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                RaiseDeviceChanged(sender, String.Empty);
            }));
        }

        /// <summary>
        /// Builds a status message from the watcher state and the current count. For example, after
        /// enumeration finds 3 devices the text becomes "3 devices found. Enumeration completed.
        /// Watching for updates...". Created and Stopping produce no message, so the previous
        /// status stays.
        /// </summary>
        private void RaiseDeviceChanged(DeviceWatcher sender, String id)
        {
            if (UpdateStatus)
            {
                string message = string.Empty;
                switch (sender.Status)
                {
                    case DeviceWatcherStatus.Started:
                        message = string.Format("{0} devices found.", resultCollection.Count);
                        break;
                    case DeviceWatcherStatus.EnumerationCompleted:
                        message = string.Format("{0} devices found. Enumeration completed. Watching for updates...", resultCollection.Count);
                        break;
                    case DeviceWatcherStatus.Stopped:
                        message = string.Format("{0} devices found. Watcher stopped.", resultCollection.Count);
                        break;
                    case DeviceWatcherStatus.Aborted:
                        message = string.Format("{0} devices found. Watcher aborted.", resultCollection.Count);
                        break;
                }
                if (!string.IsNullOrEmpty(message))
                {
                    this.bleWatcherStatus = message;
                }
            }
            DeviceChanged?.Invoke(sender, id);
        }

        /// <summary>
        /// For each of three characteristics, reads the client configuration descriptor and writes
        /// it only if it differs from the wanted mode: Notify for sample data, Indicate for
        /// transfer-complete and name packets. The ValueChanged handler is attached whatever the
        /// write status is. characteristics must be non-null, which ConnectDevice ensures only when
        /// it returns true.
        /// </summary>
        public async Task assignNotificationListeners(DRAVATRO_BLE_Device DRAVATRO_device)
        {
            activeDevice = DRAVATRO_device;
            foreach (GattCharacteristic characteristic in DRAVATRO_device.characteristics)
            {
                if (characteristic.Uuid.ToString().Equals(TrackerChar_sampleData))
                {
                    var CCCCResult = await characteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
                    if (CCCCResult.ClientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.Notify)
                    {
                        var setNotificationStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    }
                    characteristic.ValueChanged += gotSamplePacket;
                }
                else if (characteristic.Uuid.ToString().Equals(TrackerChar_TransferComplete))
                {
                    var CCCCResult = await characteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
                    if (CCCCResult.ClientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                    {
                        var setIndicationStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                    }
                    characteristic.ValueChanged += gotTransferCompleteSignal;
                }
                else if (characteristic.Uuid.ToString().Equals(TrackerChar_WaveformNamePackets))
                {
                    var CCCCResult = await characteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
                    if (CCCCResult.ClientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                    {
                        var setIndicationStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                    }
                    characteristic.ValueChanged += recievedWaveformNameSlow;
                }
            }
        }
    
        /// <summary>
        /// Returns true only when the device opens, its services are read, the tracker service is
        /// present and its characteristics are read. Otherwise it returns false, but a device whose
        /// services were read has already been added to DRAVATRO_DeviceList.
        /// </summary>
        public async Task<bool> ConnectDevice(DeviceInformation deviceInfo)
        {
            DRAVATRO_BLE_Device DRAVATRO_device = new DRAVATRO_BLE_Device();
            var bluetoothLeDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(deviceInfo.Id);
            if (bluetoothLeDevice == null)
                return false;
            DRAVATRO_device.bluetoothLeDevice = bluetoothLeDevice;
            GattDeviceServicesResult result = await DRAVATRO_device.bluetoothLeDevice.GetGattServicesAsync();
            if (result.Status == GattCommunicationStatus.Success)
            {
                DRAVATRO_DeviceList.Add(DRAVATRO_device);
                DRAVATRO_device.services = result.Services;
                foreach (GattDeviceService service in DRAVATRO_device.services)
                {
                    // Stops at the first service matching TrackerService, because the return
                    // inside the characteristic branch ends the method.
                    if (service.Uuid.ToString().Equals(TrackerService))
                    {
                        DRAVATRO_device.currentSelectedService = service;
                        GattCharacteristicsResult characteristicResult = await service.GetCharacteristicsAsync();
                        if (characteristicResult.Status == GattCommunicationStatus.Success)
                        {
                            DRAVATRO_device.characteristics = characteristicResult.Characteristics;
                            foreach (var c in DRAVATRO_device.characteristics)
                            {
                                if (c.Uuid.ToString().Equals(TrackerChar_SerialNumber))
                                {
                                    // The serial number is the characteristic's whole value, read
                                    // as ASCII; later code branches on its first one or two
                                    // characters to pick the instrument type and name format.
                                    var CharacteristicRead = await c.ReadValueAsync();
                                    if (CharacteristicRead.Status == GattCommunicationStatus.Success)
                                    {
                                        DataReader reader = DataReader.FromBuffer(CharacteristicRead.Value);
                                        byte[] readBytes = new byte[CharacteristicRead.Value.Length];
                                        reader.ReadBytes(readBytes);
                                        DRAVATRO_device.tdrFile.SerialNumber = System.Text.Encoding.ASCII.GetString(readBytes);
                                    }
                                }
                            }
                            // Returns true even if the serial-number read failed or that
                            // characteristic is absent, leaving tdrFile.SerialNumber as it was.
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a two-byte request on RequestMissingPacket and blocks until gotSamplePacket has
        /// parsed the hardware-info reply. Returns false if no such characteristic exists or the
        /// write fails.
        /// </summary>
        public async Task<bool> GetHardwareInfo()
        {
            byte[] hardwareInfoRequest = new byte[2];
            // Read low byte first, as GetExtendedFileInfo packs its command, 180 and 254 make
            // 65204, the same number gotSamplePacket expects as 65200 plus
            // hardwareInfoPacketIndex.
            hardwareInfoRequest[0] = 180;
            hardwareInfoRequest[1] = 254;
            foreach (var c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_RequestMissingPacket))
                {
                    // Cleared before the write so that a flag left over from an earlier reply
                    // cannot end the wait early.
                    this.receivedHardwareInfo = false;
                    GattCommunicationStatus status = await c.WriteValueAsync(hardwareInfoRequest.AsBuffer());
                    if (status == GattCommunicationStatus.Success)
                    {
                        // Busy-waits on the volatile flag; the method returns only after
                        // gotSamplePacket has stored the hardware data and set the flag.
                        while (!this.receivedHardwareInfo) { }
                        return true;
                    }
                    else
                    {
                        transferingWaveform = false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requests per-file settings for one stored cell and waits until the reply has filled
        /// activeDevice.tdrFile.
        /// </summary>
        public async Task<bool> GetExtendedFileInfo(byte cellNumber)
        {
            waveformToDownload = cellNumber;
            // Packed low byte first. For example, cell 3 gives 65003 = 0xFDEB, sent as 0xEB then
            // 0xFD; any byte value stays within ushort range, up to 65255.
            ushort command = (ushort)(65000 + cellNumber);
            byte[] commandBytes = new byte[2];
            commandBytes[0] = (byte)(command & 0xff);
            commandBytes[1] = (byte)((command >> 8) & 0xff);
            foreach (var gc in activeDevice.characteristics)
            {
                if (gc.Uuid.ToString().Equals(TrackerChar_RequestMissingPacket))
                {
                    this.receivedExtendedFileInfo = false;
                    GattCommunicationStatus status = await gc.WriteValueAsync(commandBytes.AsBuffer());
                    if (status == GattCommunicationStatus.Success)
                    {
                        while (!this.receivedExtendedFileInfo) { }
                        return true;
                    }
                    else
                    {
                        transferingWaveform = false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the count directly, with no notification wait; only the first byte of the value is
        /// used, so counts above 255 cannot be represented.
        /// </summary>
        public async Task<bool> GetWaveformCount()
        {
            foreach (GattCharacteristic c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_WaveformCount))
                {
                    GattReadResult WaveformCountResult = await c.ReadValueAsync();
                    if (WaveformCountResult.Status == GattCommunicationStatus.Success)
                    {
                        this.activeDevice.waveformCount = WaveformCountResult.Value.GetByte(0);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The names arrive as sample-data notifications, one ASCII string per packet, and the list
        /// is cleaned up when the transfer-complete indication arrives.
        /// </summary>
        public async Task<bool> GetFileNames()
        {
            byte[] command = new byte[1];
            command[0] = 0;
            foreach (var c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_RequestWaveformNames))
                {
                    // Cleared before the flag is set so that names from an earlier transfer do not
                    // mix with the new ones.
                    activeDevice.FileNames.Clear();
                    this.receivedFileNames = false;
                    this.transferingFileNames = true;
                    GattCommunicationStatus status = await c.WriteValueAsync(command.AsBuffer());
                    if (status == GattCommunicationStatus.Success)
                    {
                        while (!this.receivedFileNames) { }
                        return true;
                    }
                    else
                    {
                        this.transferingFileNames = false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Comment packets are buffered raw by gotSamplePacket and decoded by
        /// gotTransferCompleteSignal, which sizes the comment list from FileNames, so GetFileNames
        /// should run first.
        /// </summary>
        public async Task<bool> GetFileComments()
        {
            byte[] command = new byte[1];
            command[0] = 0;
            foreach (var c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_RequestFileComments))
                {
                    activeDevice.CommentsPackets.Clear();
                    this.receivedFileComments = false;
                    this.transferringFileComments = true;
                    GattCommunicationStatus status = await c.WriteValueAsync(command.AsBuffer());
                    if (status == GattCommunicationStatus.Success)
                    {
                        while (!this.receivedFileComments) { }
                        return true;
                    }
                    else
                    {
                        this.transferringFileComments = false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sent high byte first, the reverse of GetExtendedFileInfo; for example, 300 is sent as
        /// 0x01, 0x2C. packetCount is stored before the write, so it changes even when the write
        /// fails.
        /// </summary>
        public async Task<bool> setNumberOfPacketsToReceive(ushort NumberOfPackets)
        {
            activeDevice.packetCount = NumberOfPackets;
            byte[] NumberOfPacketsBytes = new byte[2];
            NumberOfPacketsBytes[0] = (byte)((activeDevice.packetCount >> 8) & 0xff);
            NumberOfPacketsBytes[1] = (byte)(activeDevice.packetCount & 0xff);
            foreach (var c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_packetCount))
                {
                    var status = await c.WriteValueAsync(NumberOfPacketsBytes.AsBuffer());
                    if (status != GattCommunicationStatus.Success)
                    {
                        this.transferingWaveform = false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The command is the waveform number followed by the pulse. currentPulse picks the row of
        /// waveformSamples that gotTransferCompleteSignal fills.
        /// </summary>
        public async Task<bool> GetWaveform(byte WaveformToReceive, byte pulse, IProgress<int> progress)
        {
            waveformDownloadProgress = progress;
            byte[] waveformCommand = new byte[2];
            waveformCommand[0] = WaveformToReceive;
            waveformCommand[1] = pulse;
            activeDevice.currentPulse = pulse;
            foreach (var c in activeDevice.characteristics)
            {
                if (c.Uuid.ToString().Equals(TrackerChar_RequestWaveform))
                {
                    // Cleared before transferingWaveform is set, because packets start being
                    // buffered as soon as that flag is true.
                    activeDevice.WaveformPackets.Clear();
                    this.transferingWaveform = true;
                    receivedWaveform = false;
                    var status = await c.WriteValueAsync(waveformCommand.AsBuffer());
                    if (status != GattCommunicationStatus.Success)
                    {
                        this.transferingWaveform = false;
                    }
                    else {
                        // Waits until gotTransferCompleteSignal has assembled the samples and set
                        // receivedWaveform.
                        while (!receivedWaveform) {}
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on a GATT notification thread. During a transfer it only buffers or decodes
        /// packets; outside a transfer it treats packets as command replies that carry a big-endian
        /// packet number in their first two bytes.
        /// </summary>
        private async void gotSamplePacket(GattCharacteristic characteristic, GattValueChangedEventArgs e)
        {
            if (transferingWaveform)
            {
                byte[] packetBytes = e.CharacteristicValue.ToArray();
                activeDevice.WaveformPackets.Add(packetBytes);
                // Integer percentage; for example, 150 packets received of a packetCount of 300
                // reports 50.
                waveformDownloadProgress.Report((activeDevice.WaveformPackets.Count * 100) / activeDevice.packetCount);
            }
            else if (transferingFileNames)
            {
                var reader = DataReader.FromBuffer(e.CharacteristicValue);
                byte[] input = new byte[e.CharacteristicValue.Length];
                reader.ReadBytes(input);
                activeDevice.FileNames.Add(System.Text.Encoding.ASCII.GetString(input));
            }
            else if (transferringFileComments)
            {
                byte[] packetBytes = e.CharacteristicValue.ToArray();
                activeDevice.CommentsPackets.Add(packetBytes);
            }
            else
            {
               byte[] packetBytes = e.CharacteristicValue.ToArray();
                // Both reply formats read payload bytes up to index 19, so shorter packets are
                // dropped here.
                if (packetBytes.Length < 20)
                {
                    return;
                }
                UInt16 packetNumber = (UInt16)((255 & packetBytes[0]) << 8 | (255 & packetBytes[1]));
                if (packetNumber == 0)
                {
                   
                }
                else if (packetNumber >= 65000)
                {
                    // Only the reply for the cell last requested is accepted; replies for other
                    // cells fall through and change nothing.
                    if (packetNumber == 65000 + waveformToDownload)
                    {
                        // Nine big-endian 16-bit fields follow the packet number, at byte pairs
                        // 2-3 through 18-19.
                        UInt16 extendedDataVOP = (UInt16)((255 & packetBytes[2]) << 8 | (255 & packetBytes[3]));
                        UInt16 extendedDataCursor1 = (UInt16)((255 & packetBytes[4]) << 8 | (255 & packetBytes[5]));
                        UInt16 extendedDataCursor2 = (UInt16)((255 & packetBytes[6]) << 8 | (255 & packetBytes[7]));
                        UInt16 extendedDataCursor3 = (UInt16)((255 & packetBytes[8]) << 8 | (255 & packetBytes[9]));
                        UInt16 extendedDataInstrumentType = (UInt16)((255 & packetBytes[10]) << 8 | (255 & packetBytes[11]));
                        UInt16 extendedDataFilterLevel = (UInt16)((255 & packetBytes[12]) << 8 | (255 & packetBytes[13]));
                        UInt16 extendedDataPowerFilter = (UInt16)((255 & packetBytes[14]) << 8 | (255 & packetBytes[15]));
                        UInt16 extendedDataBalanceLevel = (UInt16)((255 & packetBytes[16]) << 8 | (255 & packetBytes[17]));
                        UInt16 extendedDataMode = (UInt16)((255 & packetBytes[18]) << 8 | (255 & packetBytes[19]));
                        // Stored in tenths, so a raw 660 becomes 66.0.
                        this.activeDevice.tdrFile.VOP = extendedDataVOP / 10.0;
                        this.activeDevice.tdrFile.Cursor1x = extendedDataCursor1;
                        this.activeDevice.tdrFile.Cursor2x = extendedDataCursor2;
                        this.activeDevice.tdrFile.Cursor3x = extendedDataCursor3;
                        this.activeDevice.tdrFile.InstrumentType = extendedDataInstrumentType;
                        this.activeDevice.tdrFile.filterLevel = extendedDataFilterLevel;
                        this.activeDevice.tdrFile.PowerFilter = extendedDataPowerFilter;
                        this.activeDevice.tdrFile.BalanceLevel = extendedDataBalanceLevel;
                        this.activeDevice.tdrFile.Mode = extendedDataMode;
                        // The int cast truncates toward zero; for example, Cursor1x 100 gives xMin
                        // 76 (from 76.06) and xMax 578 (from 578.73).
                        this.activeDevice.tdrFile.xMin = (int)(this.activeDevice.tdrFile.Cursor1x - 23.936329363892046);
                        this.activeDevice.tdrFile.xMax = (int)(this.activeDevice.tdrFile.Cursor1x + 478.7265872778409);
                        // Set last so that GetExtendedFileInfo returns only after every tdrFile
                        // field above has been written.
                        this.receivedExtendedFileInfo = true;
                    }
                    else if (packetNumber == 65200 + hardwareInfoPacketIndex)
                    {
                        // Copies the 18 payload bytes (packet bytes 2 to 19) into the
                        // hardware-info block at 18 times hardwareInfoPacketIndex.
                        for (int packetByteCounter = 0; packetByteCounter < 18; packetByteCounter++)
                        {
                            this.activeDevice.InstrumentHardwareInfo[18 * hardwareInfoPacketIndex + packetByteCounter] = packetBytes[packetByteCounter + 2];
                        }
                        int instrumentType = 0; 
                        // "TT" is tested before a lone "T", so a TeleTracker serial is not taken
                        // for a Tracker; other first letters leave the type at 0.
                        if (this.activeDevice.tdrFile.SerialNumber[0]=='T' && this.activeDevice.tdrFile.SerialNumber[1] == 'T') instrumentType = (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker;
                        else if (this.activeDevice.tdrFile.SerialNumber[0] == 'T') instrumentType = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker;
                        else if (this.activeDevice.tdrFile.SerialNumber[0] == 'J') instrumentType = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Jr;
                        this.activeDevice.IHardware.parseAvailablePulsesPacket(this.activeDevice.InstrumentHardwareInfo,instrumentType);
                        // Set after parsing so that GetHardwareInfo's caller sees the parsed
                        // pulses.
                        this.receivedHardwareInfo = true;
                    }
                }
            }
        }
    
        /// <summary>
        /// Runs when the device signals the end of a transfer and finishes whichever transfer flag
        /// is set: it places waveform samples, tidies file names, or joins comment packets, and
        /// then sets the received flag the waiting request method is spinning on.
        /// </summary>
        public void gotTransferCompleteSignal(GattCharacteristic characteristic, GattValueChangedEventArgs e)
        {
            if (transferingWaveform)
            {
                int packetIndex = 0;
                int lastPacketIndex = 0;
                List<int> missingPackets = new List<int>();
                // The second dimension of waveformSamples bounds every sample slot written below.
                int sampleCount = activeDevice.tdrFile.waveformSamples.GetLength(1);
                foreach (byte[] packet in activeDevice.WaveformPackets)
                {
                    // Each waveform packet is a 2-byte index followed by nine 16-bit samples, so
                    // packets under 20 bytes are skipped.
                    if (packet.Length < 20)
                    {
                        continue;
                    }
                    int receivedIndex;
                    // Both branches read the index big-endian: shifting does so explicitly on
                    // little-endian hosts, and BitConverter's native order is big-endian on the
                    // other hosts.
                    if (BitConverter.IsLittleEndian) {
                        receivedIndex = (packet[0]<<8|packet[1]);
                    }
                    else {
                        receivedIndex = BitConverter.ToUInt16(packet, 0);
                    }
                    // Packet index n fills slots 1500 + 9n through 1500 + 9n + 8; for example,
                    // index 2 fills 1518 to 1526. A packet whose last slot would reach sampleCount
                    // is skipped.
                    if (1500 + receivedIndex * 9 + 8 >= sampleCount)
                    {
                        continue;
                    }
                    packetIndex = receivedIndex;

                    // Runs only when the index jumps forward by more than one; the loop adds every
                    // index from lastPacketIndex + 1 up to and including packetIndex, so a jump
                    // from 3 to 6 adds 4, 5 and 6.
                    if (lastPacketIndex != packetIndex - 1 && packetIndex != 0 && packetIndex > lastPacketIndex)
                    {
                        while(lastPacketIndex != packetIndex)
                        {
                            lastPacketIndex++;
                            missingPackets.Add(lastPacketIndex);
                        }
                    }
                    lastPacketIndex = packetIndex;
                    // As with the index, ReverseBytes on little-endian hosts and native reads on
                    // big-endian hosts both yield big-endian sample values.
                    if (BitConverter.IsLittleEndian){
                        for (int i = 0; i < 9; i++)
                        {
                            activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, 1500 + packetIndex * 9 + i] = InstrumentHardware.ReverseBytes(System.BitConverter.ToUInt16(packet, 2 + i * 2));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, 1500 + packetIndex * 9 + i] = (BitConverter.ToUInt16(packet, 2 + i * 2));
                        }
                    }
                }
                // Slots 0 to 1499 get no packet data, so they are padded with the first received
                // sample at slot 1500.
                for (int j=0;j<1500;j++)
                {
                    activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, j] = activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, 1500];
                }
                // packetIndex is the last packet accepted in list order, not the highest index;
                // every slot after its final sample is padded with that sample's value.
                int lastIndex = 1500 + packetIndex * 9 + 8;
                for (int k = lastIndex + 1; k < sampleCount; k++) {
                    activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, k] = activeDevice.tdrFile.waveformSamples[activeDevice.currentPulse, lastIndex];
                }
                // transferingWaveform is cleared before receivedWaveform is set, so sample routing
                // has stopped by the time GetWaveform returns.
                transferingWaveform = false;
                bleWatcherStatus = "Transfering Waveform Done";
                receivedWaveform = true;
            }
            else if (transferingFileNames)
            {
                for(int i=0;i < activeDevice.FileNames.Count; i++)
                {
                    // Keeps characters 0 to 11 and 14 to 15 and drops 12 and 13, so each name
                    // needs at least 16 characters; for example, "ABCDEFGHIJKL--01" becomes
                    // "ABCDEFGHIJKL01".
                    string namePrefix = activeDevice.FileNames[i].Substring(0, 12);
                    string lotCode = activeDevice.FileNames[i].Substring(14, 2);
                    //split tdr file name
                    activeDevice.FileNames[i] = namePrefix + lotCode;
                    if (activeDevice.tdrFile.SerialNumber[0] == 'P')
                        activeDevice.FileNames[i] = activeDevice.FileNames[i] + " - ";
                }
                receivedFileNames = true;
                transferingFileNames = false;
                bleWatcherStatus = "Transfering File Names Done";
            }
            else if (transferringFileComments)
            {
                // Builds one comment per file name, indexed by packet byte 0; entries for files
                // that get no comment stay empty.
                string tempComment = string.Empty;
                activeDevice.Comments = new List<string>();
                for (int i = 0; i < activeDevice.FileNames.Count; i++)
                {
                    activeDevice.Comments.Add(string.Empty);
                }
                foreach (byte[] packet in activeDevice.CommentsPackets)
                {
                    if (packet.Length < 2)
                    {
                        continue;
                    }
                    byte fileIndex = packet[0];
                    byte section = packet[1];
                    // Section 5 closes a comment: it adds its 8 bytes (2 to 9), stores the text
                    // collected so far under the file index, and starts a new comment. Other
                    // sections append everything after their 2-byte header; for example, two
                    // 20-byte packets followed by a section-5 packet make 18 + 18 + 8 = 44
                    // characters.
                    if (section == 5)
                    {
                        if (packet.Length >= 10)
                        {
                            tempComment += Encoding.ASCII.GetString(packet, 2, 8);
                        }
                        // An index beyond the file-name count drops the collected text, though it
                        // is still reset below.
                        if (fileIndex < activeDevice.Comments.Count)
                        {
                            activeDevice.Comments[fileIndex] = tempComment;
                        }
                        tempComment = string.Empty;
                    }
                    else 
                    {
                        tempComment += Encoding.ASCII.GetString(packet, 2, packet.Length - 2);
                    }
                }
                receivedFileComments = true;
                transferringFileComments = false;
                bleWatcherStatus = "Transfering Comments Done";
            }
        }
        /// <summary>
        /// Subscribed to WaveformNamePackets indications but has no body, so those indications
        /// change no state; names are collected by gotSamplePacket while transferingFileNames is
        /// set.
        /// </summary>
        public void recievedWaveformNameSlow(GattCharacteristic characteristic, GattValueChangedEventArgs e)
        {

        }
    }
}
