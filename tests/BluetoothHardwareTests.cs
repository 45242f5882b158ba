using TrackerView;
using Xunit;

namespace TrackerView.Tests
{
    public class BluetoothHardwareTests
    {
        // The hardware packet handler copies bytes 2..19 of packet 65204 into bytes 72..89 of
        // DRAVATRO_BLE_Device.InstrumentHardwareInfo, leaving 0..71 zero, and passes the type
        // from the serial prefix ("TT" 3, "T" 1, "J" 2, else 0).
        [Theory]
        [InlineData(0, 0u, 504u)]
        [InlineData(1, 0u, 24u)]
        [InlineData(2, 0u, 8u)]
        [InlineData(3, 0u, 1880u)]
        [InlineData(2, 0x01020304u, 0x01020304u)]
        public void PulseMaskComesFromTheBluetoothHardwarePacket(int instrumentType, uint maskSent, uint expected)
        {
            byte[] packet = new byte[20];
            packet[0] = 65204 >> 8;
            packet[1] = 65204 & 0xff;
            packet[2] = (byte)(maskSent >> 24);
            packet[3] = (byte)(maskSent >> 16);
            packet[4] = (byte)(maskSent >> 8);
            packet[5] = (byte)maskSent;
            // The rest of the packet is not part of the mask.
            for (int i = 6; i < 20; i++)
                packet[i] = 0xff;
            DRAVATRO_BLE_Device device = new DRAVATRO_BLE_Device();
            for (int i = 0; i < 18; i++)
                device.InstrumentHardwareInfo[18 * 4 + i] = packet[i + 2];

            Assert.Equal(expected, device.IHardware.parseAvailablePulsesPacket(device.InstrumentHardwareInfo, instrumentType));
            Assert.Equal(expected, device.IHardware.AvailablePulseWidth);
        }
    }
}
