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
            saved.saveFile();

            TDRFile read = new TDRFile();
            read.filepath = path;
            Assert.True(read.readFile());
            File.Delete(path);

            Assert.Equal(saved.numberOfPulseWidths, read.numberOfPulseWidths);
            for (int pulse = 0; pulse < saved.numberOfPulseWidths; pulse++)
                for (int i = 0; i < 65536; i++)
                    Assert.Equal(saved.waveformSamples[pulse, i], read.waveformSamples[pulse, i]);
            Assert.Equal(1500, read.Cursor1x);
            Assert.Equal(2100, read.Cursor2x);
            Assert.Equal(3300, read.Cursor3x);
            Assert.Equal(66.5, read.VOP);
            Assert.Equal("pair 3, north wall", read.Comments);
            Assert.Equal("T1234", read.SerialNumber);
        }
    }
}
