/*
 * Round-trip tests for OTDRFile. One helper fills a 1000-sample trace with display, cursor and
 * acquisition settings and saves it. A second helper reads a path into a fresh instance, and each
 * fact compares the two or edits the saved text before reading. Saving also leaves a .csv copy
 * beside the file, so facts delete both paths. Other facts cover decimal handling under a comma
 * locale, CSV import whose count line disagrees with the array or the sample lines, the log-domain
 * floor, and exportCSV refusing to run without raw samples.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TrackerView;
using Xunit;

namespace TrackerView.Tests
{
    public class OTDRFileTests
    {
        /// <summary>
        /// Random name under the temp folder with the given extension, so each fact writes its own
        /// file.
        /// </summary>
        private static string tempPath(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
        }

        /// <summary>
        /// Builds a trace with non-default values in every field the read-back checks, so a field
        /// dropped or swapped by the round trip shows as a mismatch, then saves it and returns it
        /// as the reference.
        /// </summary>
        private static OTDRFile savedTrace(string path)
        {
            OTDRFile saved = new OTDRFile();
            saved.filepath = path;
            saved.FileSettings.FileSize_Samples = 1000;
            saved.RawWaveform = new UInt32[1000];
            saved.LogWaveform = new double[1000];
            for (int i = 0; i < 1000; i++)
            {
                // Falls from 5000 by 3 per step (2003 at i=999), staying positive so the UInt32
                // cast never wraps.
                saved.RawWaveform[i] = (UInt32)(5000 - i * 3);
                // Steps of 1/37 give fractions that the text round trip must keep exactly, since
                // the double arrays are compared with plain equality.
                saved.LogWaveform[i] = -i / 37.0;
            }
            saved.xMin = 120; saved.xMax = 900; saved.yMin = -40; saved.yMax = 2;
            saved.FileSettings.Cursor1 = 150; saved.FileSettings.Cursor2 = 420; saved.FileSettings.Cursor3 = 777;
            saved.vGain = 16; saved.hGain = 4;
            saved.FileSettings.filterLevel = 2;
            saved.FileSettings.IOR = 1.468;
            saved.FileSettings.WaveLength = 1550;
            saved.FileSettings.PulseWidth = 100;
            saved.FileSettings.SampleResolution = 0.25;
            saved.StartingDisplaySample = 30;
            saved.SerialNumber = "OT-77";
            saved.TimeDateStamp = "2026-12-14 11:00";
            saved.Comments = "span B";
            saved.saveFile();
            return saved;
        }

        /// <summary>
        /// readFile's return value is ignored, so a failed read shows only through an exception or
        /// wrong field values.
        /// </summary>
        private static OTDRFile read(string path)
        {
            OTDRFile file = new OTDRFile();
            file.filepath = path;
            file.readFile();
            return file;
        }

        [Fact]
        public void SavedSbkReadsBackEqualWithItsCsvCopy()
        {
            string path = tempPath(".sbk");
            OTDRFile saved = savedTrace(path);
            OTDRFile back = read(path);
            // The .csv copy holds one raw sample per line with no count line, as the first
            // assertion checks.
            string[] csv = File.ReadAllLines(path + ".csv");
            File.Delete(path);
            File.Delete(path + ".csv");

            Assert.Equal(saved.RawWaveform.Select(s => s.ToString()), csv);
            Assert.Equal(1000u, back.FileSettings.FileSize_Samples);
            Assert.Equal(saved.LogWaveform, back.LogWaveform);
            // savedTrace never sets these arrays, so their length of 1000 shows readFile sizing
            // them from the stored sample count.
            Assert.Equal(1000, back.MovingAverageWaveform.Length);
            Assert.Equal(1000, back.StandardDeviation.Length);
            // The literals carry each field's type (u for unsigned, plain int, double, string),
            // because boxed values compare unequal across types, so 120u would not equal 120.
            Assert.Equal(new object[] { 120u, 900u, -40, 2, 150u, 420u, 777u, 16, 4, 2u, 1.468, 1550u, 100u, 0.25, 30u, "OT-77", "2026-12-14 11:00", "span B" },
                         new object[] { back.xMin, back.xMax, back.yMin, back.yMax,
                                        back.FileSettings.Cursor1, back.FileSettings.Cursor2, back.FileSettings.Cursor3,
                                        back.vGain, back.hGain, back.FileSettings.filterLevel, back.FileSettings.IOR,
                                        back.FileSettings.WaveLength, back.FileSettings.PulseWidth, back.FileSettings.SampleResolution,
                                        back.StartingDisplaySample, back.SerialNumber, back.TimeDateStamp, back.Comments });
        }

        [Fact]
        public void ReadFileTakesIORCommaClampsVgainAndRefusesOversizeCount()
        {
            string path = tempPath(".sbk");
            // Only the saved XML text is needed here, so the .csv copy is deleted at once.
            savedTrace(path);
            string text = File.ReadAllText(path);
            File.Delete(path + ".csv");

            // Edits the saved text directly: a comma decimal in IOR must still parse as 1.468, and
            // a gain of 100 must come back clamped to 64.
            File.WriteAllText(path, text.Replace("<IOR>1.468<", "<IOR>1,468<").Replace("<Vgain>16<", "<Vgain>100<"));
            OTDRFile back = read(path);
            Assert.Equal(1.468, back.FileSettings.IOR);
            Assert.Equal(64, back.vGain);

            // Each case starts again from the unedited text; a gain of 0 is raised to 1.
            File.WriteAllText(path, text.Replace("<Vgain>16<", "<Vgain>0<"));
            Assert.Equal(1, read(path).vGain);

            // A sample count far beyond what the file holds makes readFile throw
            // InvalidDataException.
            File.WriteAllText(path, text.Replace("<FileSize>1000<", "<FileSize>99999999<"));
            Assert.Throws<InvalidDataException>(() => read(path));
            File.Delete(path);
        }

        [Fact]
        public void SampleResolutionKeepsItsPointUnderACommaLocale()
        {
            string path = tempPath(".sbk");
            // The culture is restored in finally, so the comma-decimal culture can't leak into
            // later code on this thread even when an assertion fails.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                savedTrace(path);
                // Under de-DE the file must still hold 0.25 with a point, and reading under the
                // same culture must give 0.25 back.
                Assert.Contains("<SampleResolution>0.25</SampleResolution>", File.ReadAllText(path));
                Assert.Equal(0.25, read(path).FileSettings.SampleResolution);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                File.Delete(path);
                File.Delete(path + ".csv");
            }
        }

        [Fact]
        public void CsvCountBeyondItsArrayExportsTheSamplesHeld()
        {
            string path = tempPath(".csv");
            File.WriteAllLines(path, new[] { "300" }.Concat(Enumerable.Range(0, 300).Select(i => (1000 + i).ToString())));
            OTDRFile csv = new OTDRFile();
            csv.filepath = path;
            // readCSVFile fills the caller's array, which here is smaller than the count line
            // claims.
            csv.RawWaveform = new UInt32[200];
            csv.readCSVFile();

            Assert.True(csv.exportCSV());
            // Export writes only the 200 held samples, 1000 to 1199, and no count line.
            Assert.Equal(Enumerable.Range(1000, 200).Select(s => s.ToString()), File.ReadAllLines(path + ".csv"));
            File.Delete(path);
            File.Delete(path + ".csv");
        }

        [Fact]
        public void CsvReadAndConvertedLikeTheViewsLoad()
        {
            // Count line 300 but only 290 samples: peak 1010 at 3, baseline 10 (samples 129..256),
            // sample 110 at 260, sample 5 below the baseline at 270; the missing ten stay 0.
            string path = tempPath(".csv");
            UInt32[] samples = Enumerable.Range(0, 290).Select(i => i == 3 ? 1010u : i == 260 ? 110u : i == 270 ? 5u : i < 129 ? 100u : 10u).ToArray();
            File.WriteAllLines(path, new[] { "300" }.Concat(samples.Select(s => s.ToString())));

            // The same steps as OTDRFileView.loadFromOTDRFile's .csv branch.
            OTDRFile csv = new OTDRFile();
            csv.filepath = path;
            // Sized from the count line, 300, before reading; readCSVFile then sets
            // FileSize_Samples, which sizes LogWaveform.
            csv.RawWaveform = new UInt32[UInt32.Parse(File.ReadLines(csv.filepath).First())];
            csv.readCSVFile();
            csv.LogWaveform = new double[csv.FileSettings.FileSize_Samples];
            csv.WaveformUtils_ConvertToLogDomain();
            File.Delete(path);

            Assert.Equal(300u, csv.FileSettings.FileSize_Samples);
            Assert.Equal(samples, csv.RawWaveform.Take(290));
            // The peak 1010 maps to 0, and 110, a tenth of the way from baseline 10 to the peak,
            // maps to -5.
            Assert.Equal(0.0, csv.LogWaveform[3], 9);
            Assert.Equal(-5.0, csv.LogWaveform[260], 9);
            // log10(0.00001) is -5, so the floor is 5 * (-5 - 3) = -40.
            double floor = 5 * (Math.Log10(0.00001) - 3);
            Assert.Equal(floor, csv.LogWaveform[270], 9);
            // Samples equal to the baseline get the floor too, not log10(0)
            Assert.Equal(floor, csv.LogWaveform[200], 9);
            // Sample 299 is one of the zero-filled tail, below the baseline, so it also gets the
            // floor.
            Assert.Equal(floor, csv.LogWaveform[299], 9);
        }

        [Fact]
        public void ExportCSVReturnsFalseWithoutRawSamples()
        {
            // Tries a null RawWaveform first, then an empty one; neither may create the .csv file.
            OTDRFile trace = new OTDRFile();
            trace.filepath = tempPath(".sbk");
            Assert.False(trace.exportCSV());
            trace.RawWaveform = new UInt32[0];
            Assert.False(trace.exportCSV());
            Assert.False(File.Exists(trace.filepath + ".csv"));
        }
    }
}
