/*
 * Tests for TDRFile. One fact makes a full save and read round trip of every pulse row, the
 * cursors, VOP, texts and IFD events. Others check how instrument type, pulse-width mask and pulse
 * count follow from serial number and stored values, along with gain clamping, comma decimals,
 * pulse-edge detection and CSV export of pulse row 0. readElements writes minimal XML with chosen
 * elements only, to test what readFile fills in when the others are absent.
 */
using System.IO;
using TrackerView;
using Xunit;

namespace TrackerView.Tests
{
    public class TDRFileTests
    {
        [Fact]
        public void SavedFileReadsBackEqual()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tdr");
            TDRFile saved = new TDRFile();
            saved.filepath = path;
            saved.SerialNumber = "T1234";
            saved.InstrumentType = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker;
            saved.AvailablePulseWidth = 504;
            // Derives numberOfPulseWidths from the mask; the fill loop below depends on it.
            saved.parseAvailablePulses();
            for (int pulse = 0; pulse < saved.numberOfPulseWidths; pulse++)
                for (int i = 0; i < 65536; i++)
                    saved.waveformSamples[pulse, i] = (i * 7 + pulse * 1000) % 65536;
            saved.Cursor1x = 1500;
            saved.Cursor2x = 2100;
            saved.Cursor3x = 3300;
            saved.VOP = 66.5;
            saved.Comments = "pair 3, north wall";
            saved.TimeDateStamp = "2026-12-14 10:00";
            for (int e = 0; e < 2; e++)
            {
                IFD_Event ifd = new IFD_Event { pulse = e + 1, eventStartPosition = 1600 + e * 300 };
                for (int i = 0; i < 126; i++)
                    ifd.eventSamples[i] = 40000 + e * 100 + i;
                saved.IFDEventList.Add(ifd);
            }
            // The count is set apart from the list; the read-back checks that both come back as 2.
            saved.IFD_Event_Count = 2;
            Assert.True(saved.saveFile());

            TDRFile read = new TDRFile();
            read.filepath = path;
            Assert.True(read.readFile());
            File.Delete(path);

            Assert.Equal(saved.numberOfPulseWidths, read.numberOfPulseWidths);
            // Every sample of every row is compared, 65536 per row.
            for (int pulse = 0; pulse < saved.numberOfPulseWidths; pulse++)
                for (int i = 0; i < 65536; i++)
                    Assert.Equal(saved.waveformSamples[pulse, i], read.waveformSamples[pulse, i]);
            Assert.Equal(1500, read.Cursor1x);
            Assert.Equal(2100, read.Cursor2x);
            Assert.Equal(3300, read.Cursor3x);
            Assert.Equal(66.5, read.VOP);
            Assert.Equal("pair 3, north wall", read.Comments);
            Assert.Equal("T1234", read.SerialNumber);
            Assert.Equal(2, read.IFD_Event_Count);
            Assert.Equal(2, read.IFDEventList.Count);
            for (int e = 0; e < 2; e++)
            {
                Assert.Equal(saved.IFDEventList[e].pulse, read.IFDEventList[e].pulse);
                Assert.Equal(saved.IFDEventList[e].eventStartPosition, read.IFDEventList[e].eventStartPosition);
                Assert.Equal(saved.IFDEventList[e].eventSamples, read.IFDEventList[e].eventSamples);
            }
        }

        [Fact]
        public void FileSavedWithNoSerialNumberOpensAsProWhileAnotherReaderHoldsIt()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tdr");
            TDRFile saved = new TDRFile();
            saved.filepath = path;
            // Saved with no serial number or type set, only the default pulse parse.
            saved.parseAvailablePulses();
            saved.saveFile();

            TDRFile read = new TDRFile();
            read.filepath = path;
            // readFile must succeed while another stream holds the file with FileShare.Read.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(read.readFile());
            File.Delete(path);
            Assert.Equal((int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro, read.InstrumentType);
            Assert.Equal(6, read.numberOfPulseWidths);
        }

        // Reads a file holding only the given elements, as an older or foreign writer leaves it.
        private static TDRFile readElements(string elements)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tdr");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><tdr>" + elements + "</tdr>");
            TDRFile file = new TDRFile();
            file.filepath = path;
            file.readFile();
            File.Delete(path);
            return file;
        }

        /// <summary>
        /// Each row gives serial, stored type and stored mask, then the expected type, mask and
        /// pulse count. Known serial prefixes decide the type even against a stored 999, while the
        /// unknown X prefix falls back to the stored type. A stored mask of 0 takes the type's mask
        /// in most rows, and a nonzero mask on a Pro raises its type to 5 or 6.
        /// </summary>
        [Theory]
        [InlineData("TT100", 999, 0u, 3, 1880u, 6)]   // TeleTracker, its default mask
        [InlineData("TP100", 0, 0u, 4, 0u, 1)]        // TeleTracker Pro
        [InlineData("T100", 999, 0u, 1, 24u, 2)]      // Tracker
        [InlineData("J100", 0, 0u, 2, 8u, 1)]         // Jr
        [InlineData("P100", 999, 0u, 0, 504u, 6)]     // Pro
        [InlineData("X100", 256, 0u, 1, 24u, 2)]
        [InlineData("X100", 512, 0u, 2, 8u, 1)]
        [InlineData("P100", 0, 380u, 5, 380u, 6)]     // Pro upgraded to V2 by its mask
        [InlineData("P100", 0, 2044u, 6, 2044u, 9)]   // and to V3
        public void InstrumentTypeAndPulsesFollowSerialAndMask(string serial, int type, uint mask, int expectedType, uint expectedMask, int expectedPulses)
        {
            TDRFile file = readElements("<serialNumber>" + serial + "</serialNumber><InstrumentType>" + type +
                                        "</InstrumentType><AvailablePulseWidths>" + mask + "</AvailablePulseWidths>");
            Assert.Equal(expectedType, file.InstrumentType);
            Assert.Equal(expectedMask, file.AvailablePulseWidth);
            Assert.Equal(expectedPulses, file.numberOfPulseWidths);
        }

        [Fact]
        public void GainIsClampedAndVOPTakesADecimalComma()
        {
            // Gain 0 is raised to 2 and 500 is capped at 128.
            Assert.Equal(2, readElements("<serialNumber>T1</serialNumber><Vgain>0</Vgain>").vGain);
            Assert.Equal(128, readElements("<serialNumber>T1</serialNumber><Vgain>500</Vgain>").vGain);
            Assert.Equal(66.5, readElements("<serialNumber>T1</serialNumber><VOP>66,5</VOP>").VOP);
            TDRFile teleTracker = readElements("<serialNumber>TT1</serialNumber><InstrumentType>3</InstrumentType>");
            // The [0..6] range slice takes the first six pulse values of a TeleTracker.
            Assert.Equal(new[] { 5, 20, 100, 500, 1000, 2000 }, teleTracker.pulseValues[0..6]);
        }

        [Fact]
        public void PulseEdgeIsWhereTheRiseLeavesTheBackground()
        {
            TDRFile file = new TDRFile();
            for (int i = 0; i < 65536; i++)
                file.waveformSamples[0, i] = i < 1500 ? 1000 : 1000 + System.Math.Min(i - 1500, 50) * 30;
            file.findPulseEdges();
            // 1501 is the last sample within 50 of the background, left of the first one 200 above it.
            Assert.Equal(1501, file.Pulse_Left_Edge[0]);
        }

        [Fact]
        public void ExportCSVWritesPulseRowZero()
        {
            TDRFile file = new TDRFile();
            file.filepath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tdr");
            // Row 1 holds 99 at the same index and must not appear in the output.
            file.waveformSamples[0, 7] = 1234;
            file.waveformSamples[1, 7] = 99;
            Assert.True(file.exportCSV());
            string[] lines = File.ReadAllLines(file.filepath + ".csv");
            File.Delete(file.filepath + ".csv");
            // One line per sample of the 65536-sample row with no header, so lines[7] is sample 7.
            Assert.Equal(65536, lines.Length);
            Assert.Equal("1234", lines[7]);
        }
    }
}
