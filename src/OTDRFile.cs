/*
 * Loads, saves and converts one OTDR trace together with its view state (plot window, three
 * cursors, gains) and its acquisition settings. readFile parses an XML file into LogWaveform and
 * the settings; the waveform arrives as one base64 block of doubles. readCSVFile fills a
 * RawWaveform the caller has already allocated, reading a count line and then one sample per line,
 * and applies default settings. saveFile first exports RawWaveform as CSV, then writes the fields
 * back to XML with LogWaveform encoded, then copies the saved values into the Saved_ fields.
 * WaveformUtils_ConvertToLogDomain builds LogWaveform from RawWaveform on a 5·log10 scale,
 * relative to a peak and a baseline found by two helpers. The methods share filepath, FileSettings
 * and the waveform arrays, so filepath must be set and the arrays sized before the methods that
 * use them are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;
using System.Globalization;
using System.Linq;
using TrackerView.Properties;

namespace TrackerView
{
    /// <summary>
    /// Plain holder for per-trace acquisition and display settings, filled by readFile or
    /// readCSVFile and written back by saveFile.
    /// </summary>
    public class OTDR_FileSettings
    {
        /// <summary>
        /// readCSVFile defaults this to 1.5; readFile accepts it with either a decimal comma or a
        /// point.
        /// </summary>
        public double IOR;
        public uint WaveLength;
        /// <summary>
        /// Sample count; readFile sizes LogWaveform, MovingAverageWaveform and StandardDeviation
        /// from it, and the encode, export and log-conversion loops all run up to it.
        /// </summary>
        public UInt32 FileSize_Samples;
        public UInt32 FileSize_bytes;
        /// <summary>
        /// Also forms the name attribute of the saved waveform element; for example, 10 gives
        /// waveformSamples_10nsec.
        /// </summary>
        public UInt32 PulseWidth;
        public double SampleResolution;    // this variable is for the distance equivalent for 1 sample
        public UInt32 StartingDisplaySample;
        public UInt32 SampleJumper;

        /// <summary>
        /// Sample positions; readCSVFile sets them to 100, 200 and 300, and readFile fills each one
        /// from the x element of the Cursor whose name attribute is 1, 2 or 3.
        /// </summary>
        public UInt32 Cursor1;         // cursor position
        public UInt32 Cursor2;
        public UInt32 Cursor3;

        public UInt32 filterLevel;

        public RTCType FileTimeStamp;

        public UInt32 LinkedFile;

        public OTDR_FileSettings()
        {
        }
    }

    /// <summary>
    /// Plain holder of date and time fields, each a UInt32 with no range checks.
    /// </summary>
    public class RTCType
    {
        public UInt32 hund;
        public UInt32 secs;
        public UInt32 mins;
        public UInt32 hour;
        public UInt32 wday;
        public UInt32 date;
        public UInt32 month;
        public UInt32 year;

        public RTCType()
        {
        }
    }

    /// <summary>
    /// One event on the trace, bounded by the sample indices x_start and x_end, with its distance,
    /// type, loss and reflectance.
    /// </summary>
    public class OTDR_Event
    {
        public UInt32 x_start;
        public UInt32 x_end; // the end of the window is the x value beyond which slope is = 0.
        public double distance;

        public OTDR_Event_Type eventType;

        public double Loss;
        public double Reflectance;

        public OTDR_Event()
        {
        }
    }

    /// <summary>
    /// One trace plus its view state; the instance fields below are read and written by the file
    /// methods and the waveform utilities in this class.
    /// </summary>
    public class OTDRFile : SpringbokFileType
    {
        /// <summary>
        /// Static and writable, so a change here applies to every OTDRFile.
        /// </summary>
        public static int Cursor1InitialPosition = 1750;
        public static int Cursor2InitialPosition = 1850;
        public static int Cursor3InitialPosition = 1950;

        /// <summary>
        /// Copies of the view and the settings, taken at the end of each saveFile that completes
        /// without throwing.
        /// </summary>
        public UInt32 Saved_xMax;
        public UInt32 Saved_xMin;
        public int Saved_yMax;
        public int Saved_yMin;
        public UInt32 Saved_Cursor1x;
        public UInt32 Saved_Cursor2x;
        public UInt32 Saved_Cursor3x;

        public int Saved_vGain;
        public int Saved_hGain;

        public UInt32 Saved_PulseWidth;
        public double Saved_IOR;
        public double Saved_SampleResolution = 0.5;

        // The below are parameters that CAN be changed, and MUST be restored when decimation level changes
        // In other words - VertScale, Horizontal Scale, and the cursors
        public UInt32 xMax;
        public UInt32 xMin;
        public int yMax;
        public int yMin;
        private int visible; 	// initially "invisible"
        /// <summary>
        /// readFile keeps this within 1 to 64; the constructor starts it at 1.
        /// </summary>
        public int vGain;
        public int hGain;

        public int FileType { get; set; }
        /// <summary>
        /// This is the enum containing the options for Vertical Gain
        /// </summary>
        public enum vGainType
        {
            /// <summary>
            /// The values are the powers of two from 1 to 64, the same range readFile clamps Vgain
            /// into, although readFile also keeps values in between, such as 3.
            /// </summary>
            vGain1x4x = 1,
            vGain2x8x = 2,
            vGain4x16x = 4,
            vGain8x32x = 8,
            vGain16x64x = 16,
            vGain32x128x = 32,
            vGain64x256x = 64
        }

        // The below file-type-specific instance variables are only used for OTDR files
        public OTDR_FileSettings FileSettings;

        public List<OTDR_Event> EventList = new List<OTDR_Event>();

        /// <summary>
        /// This copy, not FileSettings.StartingDisplaySample, is what readFile fills, saveFile
        /// writes and readCSVFile resets to 0.
        /// </summary>
        public UInt32 StartingDisplaySample;
        public double noiseFloor;
        public double prePulseNoiseFloor;
        public UInt32 WfTopTxStartPos;          // (Waveform Transiton Start Position)

        /// <summary>
        /// Starts at 0; readCSVFile sets it to 10.
        /// </summary>
        public UInt32 MovingAverageFilterSize = 0;

        /// <summary>
        /// Read from the InstrumentType element as a plain int and not checked against
        /// InstrumentTypeEnum.
        /// </summary>
        public int InstrumentType;
        public string SerialNumber;
        public string TimeDateStamp;
        public string Comments;

        /// <summary>
        /// Parsed from the version element with the invariant culture; saveFile sets it to 2.01
        /// before writing.
        /// </summary>
        private double version;

        public bool Changed;

        /// <summary>
        /// Not allocated by this class; readCSVFile fills it only up to its existing length, and
        /// readFile never touches it.
        /// </summary>
        public UInt32[] RawWaveform;
        /// <summary>
        /// Allocated by readFile when it reaches FileSize, then filled from the base64 element or
        /// by WaveformUtils_ConvertToLogDomain; saveFile encodes this array, not RawWaveform, into
        /// the XML.
        /// </summary>
        public double[] LogWaveform;
        public double[] MovingAverageWaveform;
        public double[] StandardDeviation;

        private bool waveformVisible;
        private int sampleCounter;

        public int SelectedCusor;
        public int baseLine;

        public enum InstrumentTypeEnum
        {
            /// <summary>
            /// Numbered implicitly from 0 in declaration order, so inserting a member shifts the
            /// value of every member after it.
            /// </summary>
            InstrumentType_Pro = 0,             // 0
            InstrumentType_Tracker,             // 1
            InstrumentType_Jr,                  // 2
            InstrumentType_TeleTracker,         // 3
            InstrumentType_TeleTrackerPro,      // 4
            InstrumentType_Pro_V2,              // 5
            InstrumentType_Pro_V3,              // 6
            InstrumentType_OTrackerPro,         // 7
        }

        private string elementType;
        private string Base64EncodedWaveform;

        public string filepath;    // added this so that it could be public and the file path could be read by all class methods

        /// <summary>
        /// Only FileSettings is created here; the waveform arrays stay null until readFile reaches
        /// FileSize or the caller assigns RawWaveform.
        /// </summary>
        public OTDRFile()
        {
            FileSettings = new OTDR_FileSettings();
            FileSettings.PulseWidth = 0;
            SelectedCusor = 2;
            vGain = 1;
            hGain = 1;
        }

        #region file_utilities

        // added this function to read a CSV file
        public bool readCSVFile()
        {
            // Never set to false: a missing file or an unparsable line throws instead of returning
            // false.
            bool success = true;

            // Cleared first, so an empty file leaves the count at 0 and RawWaveform untouched.
            FileSettings.FileSize_Samples = 0;
            using (StreamReader file = new StreamReader(filepath))
            {
                if (!file.EndOfStream)
                {
                    string line = file.ReadLine();
                    // The first line is the sample count, and samples past RawWaveform's length
                    // are dropped; for example, a count of 5000 with a 4000-element array reads
                    // 4000 lines.
                    FileSettings.FileSize_Samples = UInt32.Parse(line);
                    for (int index = 0; index < FileSettings.FileSize_Samples && index < RawWaveform.Length; index++)
                    {
                        RawWaveform[index] = UInt32.Parse(file.ReadLine());
                        // Checked after each read, so a file shorter than its count stops early; a
                        // count of 5 with 3 sample lines fills indexes 0 to 2 and keeps the count
                        // at 5.
                        if (file.EndOfStream)
                            break;
                    }
                }
                file.Close();
            }

            // A CSV carries no settings, so every setting gets a fixed default after the samples
            // are read.
            FileSettings.IOR = 1.5;
            FileSettings.SampleResolution = 0.5;
            FileSettings.WaveLength = 0;
            FileSettings.PulseWidth = 0;
            StartingDisplaySample = 0;
            FileSettings.SampleJumper = 1;
            FileSettings.Cursor1 = 100;
            FileSettings.Cursor2 = 200;
            FileSettings.Cursor3 = 300;
            FileSettings.filterLevel = 0;
            MovingAverageFilterSize = 10;

            SerialNumber = "Unknown";
            TimeDateStamp = "Unknown";
            Comments = "";

            return success;
        }

        /// <summary>
        /// Element names shared by readFile and saveFile; readFile matches leaf names only, so the
        /// containers PlotWindow and GainValue and the visible flags are read past.
        /// </summary>
        private const string XML_FileVersion = "version";
        private const string XML_PWindow = "PlotWindow";
        private const string XML_Xmin = "Xmin";
        private const string XML_Xmax = "Xmax";
        private const string XML_Ymin = "Ymin";
        private const string XML_Ymax = "Ymax";
        private const string XML_Cursor = "Cursor";
        private const string XML_CVisible = "visible";
        private const string XML_CursorX = "x";
        private const string XML_GainValues = "GainValue";
        private const string XML_VGain = "Vgain";
        private const string XML_HGain = "Hgain";
        private const string XML_Filter = "Filter";
        private const string XML_IOR = "IOR";
        private const string XML_SNumber = "serialNumber";
        private const string XML_tdStamp = "timeDateStamp";
        private const string XML_Comments = "comments";
        private const string XML_Waveform = "WaveForm";
        private const string XML_Sample = "s";
        private const string XML_b64Waveform = "WaveFormBase64";
        private const string XML_InstType = "InstrumentType";
        private const string XML_WaveLength = "WaveLength";
        private const string XML_FileSize = "FileSize";
        private const string XML_PulseWidth = "PulseWidth";
        private const string XML_SampleResolution = "SampleResolution";
        private const string XML_StartingDisplaySample = "StartingDisplaySample";
        /// <summary>
        /// Attribute name, used both for the cursor number on Cursor elements and for the label on
        /// the waveform element.
        /// </summary>
        private string XML_name = "name";

        /// <summary>
        /// Matches every start element by name wherever it sits in the tree and skips names it does
        /// not know; it returns true or throws on a bad number, a bad base64 block or an oversized
        /// count.
        /// </summary>
        public bool readFile()
        {
            int sample = 0;
            int cursorNum = 0;
            int waveformdatapt = 0;
            int Base64Dataonce = 0;

            using FileStream OTDR_File = File.OpenRead(filepath);
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            using (XmlReader r = XmlReader.Create(OTDR_File, readerSettings))
            {
                bool done = false;
                while (r.Read() && !done)
                {
                    if (r.IsStartElement())
                    {
                        switch (r.Name.ToString())
                        {
                            case XML_FileVersion:
                                version = Convert.ToDouble(r.ReadString(),
                                                           System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            case XML_Xmin:
                                xMin = UInt32.Parse(r.ReadString());
                                break;
                            case XML_Xmax:
                                xMax = UInt32.Parse(r.ReadString());
                                break;
                            case XML_Ymin:
                                yMin = int.Parse(r.ReadString());
                                break;
                            case XML_Ymax:
                                yMax = int.Parse(r.ReadString());
                                break;
                            case XML_Cursor:
                                // A Cursor start element only records which cursor its name
                                // attribute picks; the x element nested inside it makes the
                                // assignment.
                                cursorNum = int.Parse(r.GetAttribute(XML_name));
                                break;
                            case XML_CursorX:
                                if (cursorNum == 1)
                                {
                                    FileSettings.Cursor1 = UInt32.Parse(r.ReadString());
                                }
                                else if (cursorNum == 2)
                                {
                                    FileSettings.Cursor2 = UInt32.Parse(r.ReadString());
                                }
                                else if (cursorNum == 3)
                                {
                                    FileSettings.Cursor3 = UInt32.Parse(r.ReadString());
                                }
                                // Reset after use, so an x element that is not inside a Cursor
                                // named 1, 2 or 3 changes nothing.
                                cursorNum = 0;
                                break;
                            case XML_VGain:
                                int value = int.Parse(r.ReadString());
                                // Clamped into 1 to 64: 0 or a negative value gives 1, 100 gives
                                // 64, and 3 stays 3.
                                if (value <= 1)
                                {
                                    vGain = 1;
                                }
                                else if (value <= 64)
                                {
                                    vGain = value;
                                }
                                else if (value >= 65)
                                {
                                    vGain = 64;
                                }
                                break;
                            case XML_HGain:
                                hGain = int.Parse(r.ReadString());
                                break;
                            case XML_Filter:
                                FileSettings.filterLevel = UInt32.Parse(r.ReadString());
                                break;
                            case XML_IOR:
                                string iorText = r.ReadString();
                                // Turns a decimal comma into a point before the en-US parse, so
                                // "1,4682" reads as 1.4682.
                                if (iorText.Contains(","))
                                    iorText = iorText.Replace(",", ".");                                
                                FileSettings.IOR = Convert.ToDouble(iorText,
                                                                    new System.Globalization.CultureInfo("en-US"));
                                break;
                            case XML_PulseWidth:
                                FileSettings.PulseWidth = UInt32.Parse(r.ReadString());
                                break;
                            case XML_SNumber:
                                SerialNumber = r.ReadString();
                                break;
                            case XML_tdStamp:
                                TimeDateStamp = r.ReadString();
                                break;
                            case XML_Comments:
                                Comments = r.ReadString();
                                break;
                            case XML_WaveLength:
                                FileSettings.WaveLength = UInt32.Parse(r.ReadString());
                                break;
                            case XML_InstType:
                                InstrumentType = int.Parse(r.ReadString());
                                break;
                            case XML_FileSize:
                                FileSettings.FileSize_Samples = UInt32.Parse(r.ReadString());
                                // The count is compared with the file's length in bytes, which
                                // bounds the array allocations below; a 2,000-byte file that
                                // claims 5,000 samples is rejected.
                                if (FileSettings.FileSize_Samples > OTDR_File.Length)
                                    throw new InvalidDataException("The sample count exceeds the size of the file.");
                                // Fresh zero-filled arrays. FileSize must come before
                                // WaveFormBase64, as saveFile writes it, because decoding fills
                                // LogWaveform only up to its length.
                                LogWaveform = new double[FileSettings.FileSize_Samples];
                                MovingAverageWaveform = new double[FileSettings.FileSize_Samples];
                                StandardDeviation = new double[FileSettings.FileSize_Samples];
                                break;
                            case XML_SampleResolution:
                                // Read with the invariant culture, as it is written; a decimal
                                // comma, as older saves wrote under some locales, reads as a point.
                                FileSettings.SampleResolution = Double.Parse(r.ReadString().Replace(",", "."), CultureInfo.InvariantCulture);
                                break;
                            case XML_StartingDisplaySample:
                                // Stored in the class field, not in FileSettings.
                                StartingDisplaySample = UInt32.Parse(r.ReadString());
                                break;
                            case XML_Waveform:
                                sample = 0;
                                break;
                            case XML_b64Waveform:
                                // The decoded doubles go straight into LogWaveform; RawWaveform is
                                // not filled from the XML.
                                decodeBase64StringToWaveformData(r.ReadString());
                                Base64Dataonce++;
                                break;
                        }                        
                    }
                }
            }
            OTDR_File.Close();
            return true;
        }

        public bool exportCSV() // this is a duplicate of saveFile but only records the values, not xml
        {
            // Nothing is written and false is returned when RawWaveform is null or empty.
            if ((RawWaveform != null) && (RawWaveform.Length != 0))
            {
                // The output path is filepath with ".csv" appended, for example "trace.xml"
                // becomes "trace.xml.csv". One raw sample is written per line, up to the count or
                // the array's length, without the count line that readCSVFile expects first.
                using StreamWriter file = new StreamWriter(filepath + ".csv");
                for (int index = 0; index < FileSettings.FileSize_Samples && index < RawWaveform.Length; index++)
                {
                    file.WriteLine(String.Format("{0}", RawWaveform[index]));
                }
                file.Close();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites filepath with XML after writing the CSV beside it, then records the Saved_
        /// snapshot; it returns true or throws, and never returns false.
        /// </summary>
        public bool saveFile()
        {
            bool success = false;
            version = 2.01;

            // Runs before the XML is written and its result is ignored, so a missing RawWaveform
            // does not stop the save.
            exportCSV();    // also write the raw samples as a CSV file

            // Label for the waveform element built from the pulse width; for example, PulseWidth
            // 10 gives "waveformSamples_10nsec".
            string[] eltNames = new[] { String.Format("waveformSamples_{0}nsec", FileSettings.PulseWidth) };

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.NewLineOnAttributes = true;
            using XmlWriter saveFile = XmlWriter.Create(filepath, settings);
            saveFile.WriteStartDocument();
            saveFile.WriteStartElement("otdr");

            saveFile.WriteStartElement(XML_FileVersion);
            // Written with the invariant culture, so version 2.01 appears as "2.01" under any
            // locale.
            saveFile.WriteString(String.Format("{0:0.##}", version.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_PWindow);
            saveFile.WriteStartElement(XML_Xmin);
            saveFile.WriteString(String.Format("{0}", xMin));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_Xmax);
            saveFile.WriteString(String.Format("{0}", xMax));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_Ymin);
            saveFile.WriteString(String.Format("{0}", yMin));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_Ymax);
            saveFile.WriteString(String.Format("{0}", yMax));
            saveFile.WriteEndElement();
            saveFile.WriteEndElement();	// Plot-Window

            // Each cursor is a Cursor element whose name attribute 1, 2 or 3 lets readFile route
            // the nested x value; visible is always written as 1.
            saveFile.WriteStartElement(XML_Cursor);
            saveFile.WriteAttributeString(XML_name, "1");
            saveFile.WriteStartElement(XML_CVisible);
            saveFile.WriteString("1");
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_CursorX);
            saveFile.WriteString(String.Format("{0}", FileSettings.Cursor1));
            saveFile.WriteEndElement();
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_Cursor);
            saveFile.WriteAttributeString(XML_name, "2");
            saveFile.WriteStartElement(XML_CVisible);
            saveFile.WriteString("1");
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_CursorX);
            saveFile.WriteString(String.Format("{0}", FileSettings.Cursor2));
            saveFile.WriteEndElement();
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_Cursor);
            saveFile.WriteAttributeString(XML_name, "3");
            saveFile.WriteStartElement(XML_CVisible);
            saveFile.WriteString("1");
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_CursorX);
            saveFile.WriteString(String.Format("{0}", FileSettings.Cursor3));
            saveFile.WriteEndElement();
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_GainValues);
            saveFile.WriteStartElement(XML_VGain);
            saveFile.WriteString(String.Format("{0}", vGain));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_HGain);
            saveFile.WriteString(String.Format("{0}", hGain));
            saveFile.WriteEndElement();
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_Filter);
            saveFile.WriteString(String.Format("{0}", FileSettings.filterLevel));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_IOR);
            // Written with the invariant culture, so it always has a decimal point; for example,
            // 1.4682 is written as 1.4682.
            saveFile.WriteString(String.Format("{0:0.##}", FileSettings.IOR.ToString(CultureInfo.InvariantCulture)));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_WaveLength);
            saveFile.WriteString(String.Format("{0}", FileSettings.WaveLength));
            saveFile.WriteEndElement();
            // Written ahead of the waveform so that readFile sizes LogWaveform before it decodes.
            saveFile.WriteStartElement(XML_FileSize);
            saveFile.WriteString(String.Format("{0}", FileSettings.FileSize_Samples));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_PulseWidth);
            saveFile.WriteString(String.Format("{0}", FileSettings.PulseWidth));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_StartingDisplaySample);
            saveFile.WriteString(String.Format("{0}", StartingDisplaySample));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_SampleResolution);
            // Invariant culture gives "0.5" rather than "0,5", matching the invariant parse in
            // readFile.
            saveFile.WriteString(FileSettings.SampleResolution.ToString(CultureInfo.InvariantCulture));
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_SNumber);
            saveFile.WriteString(SerialNumber);
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_tdStamp);
            saveFile.WriteString(TimeDateStamp);
            saveFile.WriteEndElement();
            saveFile.WriteStartElement(XML_Comments);
            saveFile.WriteString(Comments);
            saveFile.WriteEndElement();

            saveFile.WriteStartElement(XML_b64Waveform);
            saveFile.WriteAttributeString(XML_name, eltNames[0]);
            saveFile.WriteString(encodeWaveformToBase64String(LogWaveform));
            saveFile.WriteEndElement();

            saveFile.WriteEndElement();	// OTDR-File
            saveFile.WriteEndDocument();
            saveFile.Flush();
            saveFile.Close();
            success = true;

            // Reached only if every write above succeeded; if one throws, the Saved_ fields keep
            // their earlier values.
            Saved_xMax = xMax;
            Saved_xMin = xMin;
            Saved_yMax = yMax;
            Saved_yMin = yMin;
            Saved_Cursor1x = FileSettings.Cursor1;
            Saved_Cursor2x = FileSettings.Cursor2;
            Saved_Cursor3x = FileSettings.Cursor3;
            Saved_vGain = vGain;
            Saved_hGain = hGain;
            Saved_PulseWidth = FileSettings.PulseWidth;
            Saved_IOR = FileSettings.IOR;
            Saved_SampleResolution = FileSettings.SampleResolution;

            return success;
        }

        /// <summary>
        /// Packs the first FileSize_Samples doubles as 8 bytes each in BitConverter's platform byte
        /// order; the array must hold at least that many. For example, 1000 samples make 8000
        /// bytes, which base64 turns into 10668 characters.
        /// </summary>
        private string encodeWaveformToBase64String(double [] waveformSamples)
        {
            byte[] buffer = new byte[FileSettings.FileSize_Samples * 8];

            for (int dataIndex = 0; dataIndex < FileSettings.FileSize_Samples; dataIndex++)
            {
                byte[] tempData = BitConverter.GetBytes(waveformSamples[dataIndex]);
                // Each sample occupies bytes index*8 to index*8+7, the layout
                // decodeBase64StringToWaveformData reads back.
                System.Buffer.BlockCopy(tempData, 0, buffer, dataIndex * 8, 8);
            }

            return Convert.ToBase64String(buffer);
        }

        private void decodeBase64StringToWaveformData(string encodedString)
        {
            // An invalid base64 string throws FormatException here, before LogWaveform is touched.
            byte[] buffer = Convert.FromBase64String(encodedString);
            // Decodes the smallest of three counts: the sample count, the whole 8-byte groups and
            // the array length. For example, 8003 bytes give 1000 doubles and the last 3 bytes are
            // ignored; entries that are not decoded keep their earlier values.
            for (int dataIndex = 0; dataIndex < FileSettings.FileSize_Samples && dataIndex < buffer.Length / 8 && dataIndex < LogWaveform.Length; dataIndex++)
            {
                LogWaveform[dataIndex] = (BitConverter.ToDouble(buffer, dataIndex * 8));
            }
        }

        #endregion

        /// <summary>
        /// Scales each raw sample as 5·log10 of its height above the baseline relative to the
        /// peak's height. The peak maps to 0 and lower samples go negative. RawWaveform and
        /// LogWaveform must both hold FileSize_Samples entries.
        /// </summary>
        public void WaveformUtils_ConvertToLogDomain()
        {
            uint index;
            uint index_length;
            double peak, base_line, peakAboveBaseline;

            index_length = FileSettings.FileSize_Samples;

            // Find the peak amplitude of the waveform
            peak = WaveformUtils_Raw_findPeakValue(FileSettings.FileSize_Samples);

            // Find the base-line amplitude of the waveform
            base_line = WaveformUtils_Raw_BaseLine();

            //Subtract the base_line from the Amplitude + peak
            peakAboveBaseline = peak - base_line;
            // With peak 4100 and baseline 100 this is log10(4000), about 3.602.
            double logPeakAboveBaseline = Math.Log10(peakAboveBaseline);

            // The floor is the value of a sample 0.00001 above the baseline, below that of any
            // sample above it: the baseline averages 128 samples, so those lie 1/128 or more above.
            double logBaseline = Math.Log10(0.00001); const int gain = 5;
            // Continuing the example, the floor is 5·(−5 − 3.602), about −43.01.
            for (index = 0; index < index_length; index++)
            {

                // Samples at or below the baseline all get the floor instead of the log of a number
                // that is not positive.
                if( RawWaveform[index] <= base_line) { LogWaveform[index] = gain * (logBaseline - logPeakAboveBaseline) ; }
                else
                {
                    double y = RawWaveform[index];
                    double logy = Math.Log10(y - base_line);
                    // A raw value of 500 gives 5·(log10(400) − log10(4000)) = −5, and a raw value
                    // of 4100 gives 0.
                    LogWaveform[index] = gain * (logy - logPeakAboveBaseline);
                }
            }
        }

        #region WaveformUtils

        //Find the maximum value in the raw 16bit unsigned int waveform
        private UInt32 WaveformUtils_Raw_findPeakValue(UInt32 length)
        {
            UInt32 index;
            UInt32 returnvalue = 0;
            UInt32 rvLocation = 0;

            // Scans indexes 0 to length/16 − 1; 16000 samples means indexes 0 to 999. With fewer
            // than 16 samples nothing is scanned and 0 is returned.
            for (index = 0; index < length / 16; index++)
            {
                if (RawWaveform[index] > returnvalue)
                {
                    returnvalue = RawWaveform[index];
                    rvLocation = index;
                }
            }

            return returnvalue;
        }

        //Find the base line of the raw 16 bit unsigned int waveform
        private double WaveformUtils_Raw_BaseLine()
        {
            UInt32 index;
            UInt32 sum = 0;
            // Blocks begin at sample 1, so sample 0 is never averaged.
            UInt32 start_sample = 1;
            UInt32 stop_sample = start_sample + 128;
            double average;
            // Starts at UInt32.MaxValue and is returned unchanged when no whole block fits, that
            // is, with 129 or fewer samples.
            double returnvalue = 4294967295.0;

            // We will travel the length of the waveform in groups of 128 samples
            //  When we find the lowest average value of those groups, we have found the base_line
            while (stop_sample < FileSettings.FileSize_Samples)
            {
                // Calculate the average value of this group of 128 samples
                sum = 0;
                for (index = start_sample; index < stop_sample; index++)
                {
                    sum += RawWaveform[index];
                }

                // Divides by 128.0 so the average keeps its fraction instead of being truncated by
                // integer division.
                average = sum / 128.0;
                if (average < returnvalue) returnvalue = average;

                start_sample += 128;
                stop_sample += 128;
            }
            return returnvalue;
        }
        #endregion
    }
}
