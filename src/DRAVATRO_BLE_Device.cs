using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace TrackerView
{
    /// <summary>
    /// One instrument connected over Bluetooth, with what has been read from it so far.
    /// DeviceWatcherHelper fills the fields; the downloaded trace goes into tdrFile.
    /// </summary>
    public class DRAVATRO_BLE_Device
    {
        public BluetoothLEDevice bluetoothLeDevice;
        public IReadOnlyList<GattDeviceService> services;
        public GattDeviceService currentSelectedService;
        public IReadOnlyList<GattCharacteristic> characteristics;

        public TDRFile tdrFile = new TDRFile();

        public int waveformCount;
        public ushort packetCount;
        public int currentPulse;

        public List<byte[]> WaveformPackets = new List<byte[]>();
        public List<byte[]> CommentsPackets = new List<byte[]>();
        public List<string> FileNames = new List<string>();
        public List<string> Comments = new List<string>();

        // The first 90 bytes of the hardware info block (see InstrumentHardware), sent as five
        // 18-byte packets.
        public byte[] InstrumentHardwareInfo = new byte[90];
        public InstrumentHardware IHardware = new InstrumentHardware();
    }
}
