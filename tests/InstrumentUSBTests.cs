/*
 * Checks single instrument commands against a simulated instrument. It covers fetching and parsing
 * hardware info and the serial number, failing on a short reply or a refusal, and asking a
 * one-shot loopback HTTP server whether newer firmware exists. It also covers keeping the local
 * firmware revision in a file and sending a firmware file in bulk chunks. Each test attaches a
 * fresh SimulatedInstrument before opening the device, then queues one interrupt acknowledgement
 * per command ahead of that command's bulk replies. The recorded control-out buffers and bulk
 * writes then show what the device code sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MadWizard.WinUSBNet;
using TrackerView.Properties;
using Xunit;

namespace TrackerView.Tests
{
    // Attaches the simulated instrument, so it shares a collection with the other USB tests.
    [Collection("USB instrument")]
    public class InstrumentUSBTests : IDisposable
    {
        /// <summary>
        /// The interrupt reply that accepts a command; {0, 1} below is a refusal.
        /// </summary>
        static readonly byte[] Accepted = { 0, 0 };
        SimulatedInstrument sim = new SimulatedInstrument();
        Springbok_USB_Device device = new Springbok_USB_Device();

        public InstrumentUSBTests()
        {
            USBDevice.Attach(sim);
            Assert.True(device.openUSBDevice());
        }

        public void Dispose()
        {
            USBDevice.Detach();
        }

        static byte[] hardwareInfo(string serial, int processor, int firmwareRev, uint pulseMask)
        {
            // The 256-byte layout: ASCII serial from byte 0, processor and firmware revision as
            // big-endian 16-bit values at 16 and 18, and the pulse mask as a big-endian 32-bit
            // value at 72.
            byte[] info = new byte[256];
            Encoding.ASCII.GetBytes(serial).CopyTo(info, 0);
            info[16] = (byte)(processor >> 8); info[17] = (byte)processor;
            info[18] = (byte)(firmwareRev >> 8); info[19] = (byte)firmwareRev;
            info[72] = (byte)(pulseMask >> 24); info[73] = (byte)(pulseMask >> 16);
            info[74] = (byte)(pulseMask >> 8); info[75] = (byte)pulseMask;
            return info;
        }

        [Fact]
        public void HardwareInfoIsParsedFromTheReply()
        {
            sim.QueueInterrupt(Accepted);
            sim.QueueBulkIn(hardwareInfo("T12345", 0x0102, 0x0203, 0x00010018));
            InstrumentHardware hardware = device.UFTP_Get_Hardware_Info();

            // The request is one control-out holding the single byte 0x0C.
            Assert.Equal(new byte[] { 0x0C }, sim.ControlOuts.Single());
            Assert.Equal("T12345", hardware.getSerialString());
            Assert.Equal(0x0102, hardware.Processor);
            // Processor 0x0102 is 258, hence P258.
            Assert.Equal("TrackerFirmware_P258.bin", hardware.getFirmwareFileName());
            // Firmware revision 0x0203 is 515.
            Assert.Equal("Tracker T12345, firmware rev 515", hardware.getInstrumentText());
            Assert.Equal(0x00010018u, hardware.AvailablePulseWidth);

            // A 0 mask takes the default for the type the serial gives.
            sim.QueueInterrupt(Accepted);
            sim.QueueBulkIn(hardwareInfo("J7", 1, 1, 0));
            Assert.Equal(8u, device.UFTP_Get_Hardware_Info().AvailablePulseWidth);
        }

        [Fact]
        public void HardwareInfoIsNullOnShortReplyOrRefusal()
        {
            // A 100-byte reply, short of the 256-byte block, gives null.
            sim.QueueInterrupt(Accepted);
            sim.QueueBulkIn(new byte[100]);
            Assert.Null(device.UFTP_Get_Hardware_Info());

            // A refusal gives null even with good data queued on the bulk pipe.
            sim.QueueInterrupt(new byte[] { 0, 1 });
            sim.QueueBulkIn(hardwareInfo("T1", 1, 1, 0));
            Assert.Null(device.UFTP_Get_Hardware_Info());
        }

        [Fact]
        public void SerialNumberIsReadLengthPrefixed()
        {
            sim.QueueInterrupt(Accepted);
            // The 8-byte first transfer announces 6 bytes; the second carries a leading byte and
            // the five characters of T1234.
            sim.QueueBulkIn(new byte[] { 6, 0, 0, 0, 0, 0, 0, 0 });
            sim.QueueBulkIn(new byte[] { 6, (byte)'T', (byte)'1', (byte)'2', (byte)'3', (byte)'4' });
            Assert.True(device.UFTP_Get_Serial_Number());
            Assert.Equal("T1234", device.instrumentSerialNumber);

            sim.QueueInterrupt(Accepted);
            // An all-zero header announces no serial, and the call fails.
            sim.QueueBulkIn(new byte[8]);
            Assert.False(device.UFTP_Get_Serial_Number());
        }

        // Answers one HTTP request with body and gives back the request line.
        static async Task<string> serveOnce(TcpListener listener, string body)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream);
                string requestLine = await reader.ReadLineAsync();
                // Headers are read up to the blank line that ends them; a null at end of stream
                // also ends the loop.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length +
                                                       "\r\nConnection: close\r\n\r\n" + body);
                await stream.WriteAsync(reply, 0, reply.Length);
                return requestLine;
            }
        }

        [Fact]
        public async Task UpdateIsFoundOnlyWhenTheServerRevisionIsHigher()
        {
            InstrumentHardware hardware = new InstrumentHardware();
            // Processor 1 names the revision file asked for; the local revision is 2.
            hardware.parseByteBufferData(hardwareInfo("T1", 1, 2, 0));
            // Settings.Default is shared process-wide, so the URL is restored in finally.
            string savedURL = Settings.Default.FirmwareServerURL;
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Settings.Default.FirmwareServerURL = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                // The server runs on another task because CheckForUpdate waits for its reply.
                Task<string> request = Task.Run(() => serveOnce(listener, "3\n"));
                Assert.True(hardware.CheckForUpdate());
                Assert.Equal("GET /TrackerFirmware_P1_rev.txt HTTP/1.1", await request);

                // A server revision equal to the local one is no update.
                request = Task.Run(() => serveOnce(listener, "2\n"));
                Assert.False(hardware.CheckForUpdate());
                await request;

                // With nothing listening the connection fails, and the check gives false instead
                // of throwing.
                listener.Stop();
                Assert.False(hardware.CheckForUpdate());
            }
            finally
            {
                listener.Stop();
                Settings.Default.FirmwareServerURL = savedURL;
            }
        }

        [Fact]
        public void FirmwareRevisionFileRoundTrips()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            InstrumentHardware hardware = new InstrumentHardware { Processor = 0 };
            // A path with no file yet reads as revision 0.
            Assert.Equal(0, hardware.getTrackerFirmwareRev(path));
            hardware.setTrackerFirmwareRev(path, 7);
            Assert.Equal(7, hardware.getTrackerFirmwareRev(path));
            File.Delete(path);
        }

        [Fact]
        public void FirmwareFileIsSentInChunksAfterTheWriteCommand()
        {
            // 8292 bytes: two full 4096-byte chunks and 100 over; one acknowledgement is queued
            // per command.
            byte[] firmware = Enumerable.Range(0, 2 * 4096 + 100).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(path, firmware);
            sim.QueueInterrupt(Accepted);
            sim.QueueInterrupt(Accepted);

            Assert.True(device.UFTP_Send_Firmware_File(path));
            File.Delete(path);

            // Command 0x05 carries the chunk size as a little-endian 32-bit value: 00 10 00 00 is
            // 4096.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x10, 0, 0 }, sim.ControlOuts[0]);
            // Command 0x02 carries the file length the same way: 64 20 00 00 is 0x2064, which is
            // 8292.
            Assert.Equal(new byte[] { 0x02, 100, 0x20, 0, 0 }, sim.ControlOuts[1]);
            Assert.Equal(new[] { 4096, 4096, 100 }, sim.Written.Select(w => w.Length));
            Assert.Equal(firmware, sim.Written.SelectMany(w => w));
        }

        [Fact]
        public void FirmwareFileIsNotSentWhenACommandIsRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(path, new byte[5000]);
            // The transfer length refused, then the transfer length taken and the write refused
            sim.QueueInterrupt(new byte[] { 0, 1 });
            Assert.False(device.UFTP_Send_Firmware_File(path));
            sim.QueueInterrupt(Accepted);
            sim.QueueInterrupt(new byte[] { 0, 1 });
            Assert.False(device.UFTP_Send_Firmware_File(path));
            File.Delete(path);

            // One command in the first try and two in the second; no bulk write follows a refusal.
            Assert.Equal(3, sim.ControlOuts.Count);
            Assert.Empty(sim.Written);
        }
    }
}
