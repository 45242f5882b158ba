/*
 * Drives trace downloads against a simulated instrument. Each test attaches a fresh
 * SimulatedInstrument to the static slot in USBDevice and opens the device. It then queues
 * acknowledgements and bulk-in replies in exactly the order the download code reads them. Finally
 * it calls InstrumentDownload and checks the parsed directory or trace and the control-out
 * commands recorded, and for a TDR trace also checks a save and read back. The shared collection
 * keeps these tests apart from the other USB tests, because the attached instrument is static.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MadWizard.WinUSBNet;
using TrackerView;
using Xunit;

namespace TrackerView.Tests
{
    [Collection("USB instrument")]
    public class InstrumentDownloadTests : IDisposable
    {
        private SimulatedInstrument sim = new SimulatedInstrument();
        private Springbok_USB_Device usb = new Springbok_USB_Device();

        public InstrumentDownloadTests()
        {
            // Attach must come first: the simulated GetSingleDevice gives null while nothing is
            // attached.
            USBDevice.Attach(sim);
            usb.openUSBDevice();
        }

        public void Dispose()
        {
            USBDevice.Detach();
        }

        // One accepted command and its bulk replies
        private void reply(params byte[][] transfers)
        {
            // Acknowledgements and bulk transfers sit in separate queues that are read in order.
            // Successive reply calls must therefore follow the order in which the code under test
            // issues its commands.
            sim.QueueInterrupt(new byte[] { 0, 0 });
            foreach (byte[] transfer in transfers)
                sim.QueueBulkIn(transfer);
        }

        /// <summary>
        /// The byte length of the block to follow, then an entry count, each a 32-bit int in
        /// BitConverter order.
        /// </summary>
        private static byte[] header(int length, int count)
        {
            return BitConverter.GetBytes(length).Concat(BitConverter.GetBytes(count)).ToArray();
        }

        // Texts in chunks of chunkLength: a leading byte, the text, zero padding
        private static byte[] chunks(int chunkLength, int slots, params string[] texts)
        {
            // Byte 0 of each chunk stays zero: chunks(16, 2, "TRACE001.TDR", ...) puts the first
            // name at bytes 1 to 12.
            byte[] buffer = new byte[chunkLength * slots];
            for (int i = 0; i < texts.Length; i++)
                Encoding.ASCII.GetBytes(texts[i]).CopyTo(buffer, i * chunkLength + 1);
            return buffer;
        }

        private static byte[] bigEndian(params int[] values)
        {
            // Two bytes per value, high byte first, keeping only the low 16 bits: 665 becomes
            // 0x02, 0x99.
            return values.SelectMany(v => new byte[] { (byte)(v >> 8), (byte)v }).ToArray();
        }

        // Hardware info with a serial number and a pulse mask
        private void replyHardware(string serial, byte mask)
        {
            byte[] info = new byte[256];
            Encoding.ASCII.GetBytes(serial).CopyTo(info, 0);
            // Byte 75 is the low byte of the big-endian pulse mask at 72 to 75, so a mask under
            // 256 needs only that byte.
            info[75] = mask;
            reply(info);
        }

        [Fact]
        public void DirectorySplitsNamesAndCommentsIntoChunks()
        {
            reply(header(32, 2), chunks(16, 2, "TRACE001.TDR", "TRACE002.TDR"));
            reply(header(60 * 21, 2), chunks(21, 60, "north wall", "pair 3"));
            Assert.True(InstrumentDownload.readDirectory(usb));
            // Each name keeps the 15 bytes after its chunk's leading byte, trailing zeros
            // included; comments likewise keep 20 of their 21.
            Assert.Equal(new[] { "TRACE001.TDR\0\0\0", "TRACE002.TDR\0\0\0" }, usb.fileNames);
            Assert.Equal(new[] { "north wall", "pair 3" }, usb.fileComments.Select(c => c.TrimEnd('\0')));
            Assert.Equal(20, usb.fileComments[0].Length);

            // An empty directory: no name bytes follow the header, while the comment block still
            // comes at full size with a count of 0.
            reply(header(0, 0));
            reply(header(60 * 21, 0), new byte[60 * 21]);
            Assert.True(InstrumentDownload.readDirectory(usb));
            Assert.Empty(usb.fileNames);
            Assert.Empty(usb.fileComments);
        }

        [Fact]
        public void TwoPulseTraceDownloadsAndSurvivesSaveAndRead()
        {
            usb.fileNames = new[] { "TRACE001.TDR\0\0\0", "TRACE002.TDR\0\0\0" };
            usb.fileComments = new[] { "", "pair 3\0\0\0" };
            Func<int, int, int> sample = (pulse, i) => (i * 3 + pulse * 5000) % 60000;
            // UFTP_Get_Cell_Waveforms takes sample 63 - k / 1024 + 64 * (k % 1024) from position k
            byte[] cells = new byte[2 * 131072];
            // Each pulse fills 65536 two-byte positions. Position 0 holds sample 63, position 1
            // holds sample 127 and position 1024 holds sample 62, so every index is covered
            // exactly once.
            for (int pulse = 0; pulse < 2; pulse++)
                for (int k = 0; k < 65536; k++)
                    bigEndian(sample(pulse, 63 - k / 1024 + 64 * (k % 1024))).CopyTo(cells, pulse * 131072 + k * 2);
            // Each event is a 256-byte record of pulse, start position and 126 samples. The
            // zero-filled records after the two written do not count, as IFD_Event_Count shows.
            byte[] events = new byte[131072];
            bigEndian(1, 2000).Concat(bigEndian(Enumerable.Range(100, 126).ToArray())).ToArray().CopyTo(events, 0);
            bigEndian(0, 3100).Concat(bigEndian(Enumerable.Range(500, 126).ToArray())).ToArray().CopyTo(events, 256);

            replyHardware("T0001234", 24);
            // The settings are asked for twice: in the OTDR layout, refused, then in the TDR layout
            for (int i = 0; i < 2; i++)
                reply(new byte[] { 20 }, bigEndian(665, 1800, 1900, 2500, 1, 2, 1, 3, 0, 2));
            reply(BitConverter.GetBytes(cells.Length));
            reply(cells);
            reply(events);
            TDRFile file = (TDRFile)InstrumentDownload.downloadTrace(usb, 1);

            // The trace index 1 travels as the second byte of the second and sixth control-out
            // commands.
            Assert.Equal(new byte[] { 0x0B, 1 }, sim.ControlOuts[1]);
            Assert.Equal(new byte[] { 0x0F, 1 }, sim.ControlOuts[5]);
            // The first settings word, 665, is read in tenths.
            Assert.Equal(66.5, file.VOP);
            Assert.Equal(new[] { 1800, 1900, 2500 }, new[] { file.Cursor1x, file.Cursor2x, file.Cursor3x });
            Assert.Equal(new[] { 1776, 2278 }, new[] { file.xMin, file.xMax });
            Assert.Equal(2, file.numberOfPulseWidths);
            Assert.Equal(new[] { 5, 20 }, file.pulseValues.Take(2));

            // The instrument's name for the trace stands as its path until Save As: it names the print job
            Assert.Equal("TRACE002.TDR", file.filepath);
            // The trace is saved to and read from a random temporary path, which is deleted once
            // read.
            file.filepath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tdr");
            file.saveFile();
            TDRFile read = new TDRFile();
            read.filepath = file.filepath;
            read.readFile();
            File.Delete(file.filepath);

            // Both copies must hold the samples back in index order, undoing the position order of
            // the cell block.
            foreach (TDRFile f in new[] { file, read })
            {
                for (int pulse = 0; pulse < 2; pulse++)
                    for (int i = 0; i < 65536; i++)
                        Assert.Equal(sample(pulse, i), f.waveformSamples[pulse, i]);
                Assert.Equal(2, f.IFD_Event_Count);
                Assert.Equal(new[] { 1, 0 }, f.IFDEventList.Select(ev => ev.pulse));
                Assert.Equal(new[] { 2000, 3100 }, f.IFDEventList.Select(ev => ev.eventStartPosition));
                Assert.Equal(Enumerable.Range(500, 126), f.IFDEventList[1].eventSamples);
                Assert.Equal("T0001234", f.SerialNumber);
                Assert.Equal("pair 3", f.Comments);
                Assert.Equal((int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker, f.InstrumentType);
                Assert.Equal(24u, f.AvailablePulseWidth);
            }
            Assert.Equal(66.5, read.VOP);
            Assert.Equal(2500, read.Cursor3x);
        }

        [Fact]
        public void OTDRTraceArrivesAsRawSamplesWithItsDBTrace()
        {
            usb.fileNames = new[] { "OTDR0001.SBK" };
            usb.fileComments = new[] { "span 2" };
            int[] raw = Enumerable.Range(0, 2048).Select(i => i == 40 ? 90000 : 1000 + i % 7).ToArray();
            // 54 bytes in BitConverter order: IOR as a double at 0, wavelength and pulse width as
            // 32-bit unsigned at 8 and 16, sample resolution as a double at 24, first cursor as
            // 16-bit unsigned at 34.
            byte[] settings = new byte[54];
            BitConverter.GetBytes(1.4682).CopyTo(settings, 0);
            BitConverter.GetBytes(1310u).CopyTo(settings, 8);
            BitConverter.GetBytes(100u).CopyTo(settings, 16);
            BitConverter.GetBytes(0.25).CopyTo(settings, 24);
            BitConverter.GetBytes((ushort)300).CopyTo(settings, 34);

            replyHardware("OT000042", 0);
            reply(new byte[] { 54 }, settings);
            // 8192 bytes at four per sample, which FileSize_Samples gives back as 2048.
            reply(BitConverter.GetBytes(raw.Length * 4));
            reply(raw.SelectMany(BitConverter.GetBytes).ToArray());
            OTDRFile file = (OTDRFile)InstrumentDownload.downloadTrace(usb, 0);

            Assert.Equal(2048u, file.FileSettings.FileSize_Samples);
            Assert.Equal(raw.Select(s => (uint)s), file.RawWaveform);
            // The spike, the largest sample, gives 0 and ordinary samples give negatives, so the
            // log trace runs relative to the peak.
            Assert.Equal(0, file.LogWaveform[40]);
            Assert.True(file.LogWaveform[1000] < 0);
            Assert.Equal(2048, file.MovingAverageWaveform.Length);
            Assert.Equal(2048, file.StandardDeviation.Length);
            Assert.Equal(new object[] { 1.4682, 1310u, 100u, 0.25, 300u }, new object[] { file.FileSettings.IOR,
                file.FileSettings.WaveLength, file.FileSettings.PulseWidth, file.FileSettings.SampleResolution, file.FileSettings.Cursor1 });
            Assert.Equal(new[] { "OTDR0001.SBK", "OT000042", "span 2" }, new[] { file.filepath, file.SerialNumber, file.Comments });
        }

        [Fact]
        public void InstrumentThatStopsAnsweringGivesNoTrace()
        {
            usb.fileNames = new[] { "TRACE001.TDR" };
            replyHardware("J0000007", 0);
            for (int i = 0; i < 2; i++)
                reply(new byte[] { 8 }, bigEndian(665, 1800, 1900, 2500));
            // An acknowledgement with no bulk data: the next bulk read finds an empty queue and
            // throws USBException, which downloadTrace must turn into null.
            reply();
            Assert.Null(InstrumentDownload.downloadTrace(usb, 0));
        }
    }
}
