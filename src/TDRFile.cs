/*
 * Loads and saves a TDR trace document as XML. The document holds plot window limits, three cursor
 * positions, gain, filter, VOP, instrument identity, a pulse-width bitmask, IFD events and up to
 * ten waveforms of 65536 samples, each stored as big-endian 16-bit base64. readFile fills the
 * public fields from the file named by filepath, corrects the instrument type, then derives the
 * pulse-width count, the pulse value list and each waveform's leading-edge position, in that
 * order. saveFile writes the same fields back and copies the view fields into the Saved_ fields,
 * and static helpers decode a pulse-width bitmask without an instance.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;

namespace TrackerView
{
    /// <summary>
    /// Its state lives in public fields shared by every method: readFile writes waveformSamples,
    /// while saveFile, exportCSV and findPulseEdges read it, so filepath must be set before any of
    /// them runs.
    /// </summary>
    public class TDRFile : SpringbokFileType
    {
        public int FileType { get; set; }
        /// <summary>
        /// The Saved_ fields are set only at the end of saveFile, to the view values just written;
        /// readFile does not touch them.
        /// </summary>
        public int Saved_xMax;
        public int Saved_xMin;
        public int Saved_yMax;
        public int Saved_yMin;
        public int Saved_Cursor1x;
        public int Saved_Cursor2x;
        public int Saved_Cursor3x;
        public int Saved_vGain;
        public int Saved_hGain;
        public int Saved_currentPulse;
        public double Saved_VOP;
        public double Saved_nSecResolution = 0.5;
        /// <summary>
        /// Neither readFile nor saveFile stores nSecResolution in the file; it starts at 0.5, and
        /// saving only copies it into Saved_nSecResolution.
        /// </summary>
        public double nSecResolution = 0.5;

        /// <summary>
        /// Plot window limits, written inside the PlotWindow element and read back from their own
        /// elements wherever they appear.
        /// </summary>
        public int xMax;
        public int xMin;
        public int yMax;
        public int yMin;

        /// <summary>
        /// readFile assigns these by the name attribute (1, 2 or 3) of the Cursor element that
        /// comes before each x element.
        /// </summary>
        public int Cursor1x;
        public int Cursor2x;
        public int Cursor3x;
        private int visible;

        /// <summary>
        /// After readFile, vGain lies between 2 and 128, the smallest and largest vGainType values.
        /// </summary>
        public int vGain;
        public int hGain;
        
        public int filterLevel;

        public int currentPulse;
        private int PulseHardware;
        /// <summary>
        /// After readFile this holds an InstrumentTypeEnum value; the raw file values 999, 256 and
        /// 512 are mapped onto it.
        /// </summary>
        public int InstrumentType;

        public int BalanceLevel;
        public int Mode;

        public int PowerFilter;

        /// <summary>
        /// readFile appends decoded events here, and saveFile encodes every entry of the list.
        /// </summary>
        public System.Collections.Generic.List<IFD_Event> IFDEventList = new List<IFD_Event>();

        /// <summary>
        /// Bit i selects entry i of the pulse value table in createPulseValueList; for example 24
        /// sets bits 3 and 4, giving 5 and 20.
        /// </summary>
        public UInt32 AvailablePulseWidth;
        /// <summary>
        /// Sets how many waveforms saveFile writes and how many rows findPulseEdges searches.
        /// </summary>
        public int numberOfPulseWidths = 1;
        /// <summary>
        /// Each value also names its saved waveform; 5 gives the name waveformSamples_5nsec.
        /// </summary>
        public int[] pulseValues = new int[10];
        /// <summary>
        /// Leading-edge sample index per waveform row, filled by findPulseEdges; unused rows stay
        /// 0.
        /// </summary>
        public int[] Pulse_Left_Edge = new int[10];
        public double VOP;
        public double vOver2;
        private double version;
        public string SerialNumber;
        public string TimeDateStamp;
        public string Comments;
        public bool Changed;
        /// <summary>
        /// Read from and written to the file separately from IFDEventList.Count; readFile uses it
        /// to decide how many 256-byte blocks to decode.
        /// </summary>
        public int IFD_Event_Count = 0;
        private bool waveformVisible;

        private int sampleCounter;
        public int SelectedCusor;

        public int baseLine;

        private string elementType;
        /// <summary>
        /// One row per pulse width and 65536 samples per row; decoding yields values from 0 to
        /// 65535.
        /// </summary>
        public int[,] waveformSamples = new int[10, 65536];

        private string Base64EncodedWaveform;
        public string filepath;


        /// <summary>
        /// These strings are the element names matched by readFile and written by saveFile, so
        /// changing one stops existing files from reading back that value.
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
        private const string XML_VOP = "VOP";
        private const string XML_CurrentPulse = "currentPulse";
        private const string XML_SNumber = "serialNumber";
        private const string XML_tdStamp = "timeDateStamp";
        private const string XML_Comments = "comments";
        private const string XML_Waveform = "WaveForm";
        private const string XML_Sample = "s";
        
        private const string XML_b64Waveform = "WaveFormBase64";
        private string XML_name = "name";
        
        private string XML_waveName_5ns = "waveformSamples_5nsec";
        private string XML_waveName_20ns = "waveformSamples_20nsec";
        private string XML_waveName_50ns = "waveformSamples_50nsec";
        private string XML_waveName_100ns = "waveformSamples_100nsec";
        private string XML_waveName_300ns = "waveformSamples_300nsec";
        private string XML_waveName_500ns = "waveformSamples_500nsec";
        
        private const string XML_PulseHardware = "PulseHardware";
        private const string XML_InstType = "InstrumentType";
        private const string XML_BalanceLevel = "BalanceLevel";
        private const string XML_Mode = "Mode";
        private const string XML_PowerFilter = "PowerFilter";
        private const string XML_AvailPW = "AvailablePulseWidths";
        private const string XML_IFDCount = "IFD_Event_Count";
        private const string XML_IFDEvents = "IFD_Events_Base64";

        public enum vGainType { vGain1x4x=2, vGain2x8x=4, vGain4x16x=8, vGain8x32x=16, vGain16x64x=32, vGain32x128x=64, vGain64x256x=128 };
        public enum ePulse { pulse5ns, pulse20ns, pulse50ns, pulse100ns, pulse300ns, pulse500ns };
        public enum InstrumentTypeEnum { InstrumentType_Pro=0, InstrumentType_Tracker, InstrumentType_Jr, InstrumentType_TeleTracker, InstrumentType_TeleTrackerPro, InstrumentType_Pro_V2, InstrumentType_Pro_V3};

        /// <summary>
        /// Defaults in effect before any read: the first ePulse index, cursor 2 selected, the
        /// smallest vertical gain and a horizontal gain of 1.
        /// </summary>
        public TDRFile()
        {
            currentPulse = (int)ePulse.pulse5ns;
            SelectedCusor = 2;
            vGain = (int)vGainType.vGain1x4x;
            hGain = 1;
            IFD_Event_Count = 0;
        }
        /// <summary>
        /// Walks every start element in document order and assigns by element name, so elements may
        /// appear in any order except where noted. Parse errors throw rather than returning false.
        /// </summary>
        public bool readFile()
        {
            int finishedCalibration = 0;
            int cursor = 0;
            int waveformIndex = 0;
            int samples = 0;

            // FileShare.Read lets other readers open the file at the same time; File.Open throws
            // if the file does not exist.
            FileStream stream = System.IO.File.Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // The reader closes the stream even when a parse error throws.
            readerSettings.CloseInput = true;

            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
            {
                bool finished = false;
                // The loop ends only when the document runs out, because finished is never set
                // inside it.
                while ((reader.Read()) && finished == false)
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name.ToString())
                        {
                            case XML_FileVersion:
                                // InvariantCulture makes "2.01" parse the same under any system
                                // locale.
                                version = Convert.ToDouble(reader.ReadString(), CultureInfo.InvariantCulture);
                                break;
                            case XML_Xmin:
                                // Int32.Parse throws FormatException on empty or non-numeric text,
                                // which ends the whole read with the object partly filled.
                                xMin = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Xmax:
                                xMax = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Ymin:
                                yMin = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Ymax:
                                yMax = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Cursor:
                                // Only the name attribute is read here; the cursor's x child
                                // arrives as a later start element in the same loop, so the number
                                // is carried to it in cursor.
                                cursor = Int32.Parse(reader.GetAttribute(XML_name));
                                break;
                            case XML_CursorX:
                                if (cursor == 1)
                                {
                                    Cursor1x = Int32.Parse(reader.ReadString());
                                }
                                else if (cursor == 2)
                                {
                                    Cursor2x = Int32.Parse(reader.ReadString());
                                }
                                else if (cursor == 3)
                                {
                                    Cursor3x = Int32.Parse(reader.ReadString());
                                }
                                // Resetting means an x element with no Cursor before it changes no
                                // cursor.
                                cursor = 0;
                                break;
                            case XML_VGain:
                                int gain = Int32.Parse(reader.ReadString());
                                // Out-of-range gains are clamped: 0 becomes 2 and 300 becomes 128,
                                // but 5 stays 5, because values inside the range are not rounded
                                // to a vGainType member.
                                if (gain <= (int)vGainType.vGain1x4x)
                                    vGain = (int)vGainType.vGain1x4x;
                                else if (gain <= (int)vGainType.vGain64x256x)
                                    vGain = gain;
                                else
                                    vGain = (int)vGainType.vGain64x256x;
                                break;
                            case XML_HGain:
                                hGain = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Filter:
                                filterLevel = Int32.Parse(reader.ReadString());
                                break;
                            case XML_VOP:
                                string vopText = reader.ReadString();

                                if (vopText.Contains(","))
                                    vopText = vopText.Replace(",", ".");                          // remove comma from after the 0

                                // After the comma is replaced, en-US parsing reads "0,66" as 0.66;
                                // without the replacement, en-US would treat the comma as a group
                                // separator.
                                VOP = Convert.ToDouble(vopText, new CultureInfo("en-US"));
                                break;
                            case XML_CurrentPulse:
                                currentPulse = Int32.Parse(reader.ReadString());
                                break;
                            case XML_SNumber:
                                SerialNumber = reader.ReadString();
                                break;
                            case XML_tdStamp:
                                TimeDateStamp = reader.ReadString();
                                break;
                            case XML_Comments:
                                Comments = reader.ReadString();
                                break;
                            case XML_PulseHardware:
                                PulseHardware = Int32.Parse(reader.ReadString());
                                break;
                            case XML_InstType:
                                InstrumentType = Int32.Parse(reader.ReadString());
                                break;
                            case XML_BalanceLevel:
                                BalanceLevel = Int32.Parse(reader.ReadString());
                                break;
                            case XML_Mode:
                                Mode = Int32.Parse(reader.ReadString());
                                break;
                            case XML_PowerFilter:
                                PowerFilter = Int32.Parse(reader.ReadString());
                                break;
                            case XML_AvailPW:
                                string maskText = reader.ReadString();
                                // Positive text is parsed unsigned, so values above Int32.MaxValue
                                // fit. Zero or negative text goes through Int32, so "0" gives 0,
                                // and in the default unchecked context "-1" gives all 32 bits set.
                                if (Int64.Parse(maskText) > 0)
                                    AvailablePulseWidth = UInt32.Parse(maskText);
                                else
                                    AvailablePulseWidth = (UInt32)Int32.Parse(maskText);
                                break;
                            case XML_IFDCount:
                                IFD_Event_Count = Int32.Parse(reader.ReadString());
                                break;
                            case XML_IFDEvents:
                                string IFDEventString = reader.ReadString();

                                // An empty events element also forces the count to 0, so saveFile
                                // will not write an events element for this document again.
                                if (IFDEventString.Length > 0)
                                {
                                    byte[] ByteBuffer = Convert.FromBase64String(IFDEventString);       // decode ifd string base64 to bytes

                                    // This relies on IFD_Event_Count having been read earlier in
                                    // the document; saveFile writes the count element before the
                                    // events element.
                                    for (int i = 0; i < IFD_Event_Count; i++)
                                    {
                                        // A block is decoded only if all 256 bytes are present; a
                                        // count of 3 with 600 bytes gives 2 events, while
                                        // IFD_Event_Count stays 3.
                                        if (ByteBuffer.Length >= 256 * (i + 1))
                                        {
                                            IFD_Event localIfd = new IFD_Event();
                                            byte[] localBuf = new byte[256];
                                            System.Array.Copy(ByteBuffer, 256 * i, localBuf, 0, 256);
                                            localIfd.parseIFDByteBuffer(localBuf);
                                            // The list is not cleared by readFile, so reading
                                            // twice into one instance accumulates events.
                                            IFDEventList.Add(localIfd);
                                        }
                                    }
                                }
                                else
                                    IFD_Event_Count = 0;
                                break;
                            case XML_Waveform:
                                samples = 0;
                                break;
                            case XML_b64Waveform:
                                // The waveform row is the element's position among WaveFormBase64
                                // elements, not its name attribute; a seventh element fills row 6,
                                // and an eleventh or later is dropped by the decoder.
                                decodeBase64StringToWaveformDataAtPulse(waveformIndex, reader.ReadString());

                                waveformIndex++;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            stream.Close();

            // An InstrumentType of 999, or 0 on a serial that does not start with 'P', is
            // re-derived from the serial number's prefix. An empty serial, as a file saved with no
            // serial number holds, gives Pro.
            if (InstrumentType == 999 || (InstrumentType == 0 && !SerialNumber.StartsWith("P")))
            {
                // Longer prefixes are tested first so that "TT" and "TP" are not taken as plain
                // Tracker; for example, serial "TP12" with type 999 becomes TeleTrackerPro (4).
                if (SerialNumber.StartsWith("TT") && InstrumentType != (int)InstrumentTypeEnum.InstrumentType_TeleTracker)
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_TeleTracker;
                else if (SerialNumber.StartsWith("TP") && InstrumentType != (int)InstrumentTypeEnum.InstrumentType_TeleTrackerPro)
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_TeleTrackerPro;
                else if (SerialNumber.StartsWith("T") && InstrumentType != (int)InstrumentTypeEnum.InstrumentType_Tracker)
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Tracker;
                else if (SerialNumber.StartsWith("P") && (InstrumentType != (int)InstrumentTypeEnum.InstrumentType_Pro && InstrumentType != (int)InstrumentTypeEnum.InstrumentType_Pro_V2 || InstrumentType != (int)InstrumentTypeEnum.InstrumentType_Pro_V3))
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Pro;
                else if (SerialNumber.StartsWith("J") && InstrumentType != (int)InstrumentTypeEnum.InstrumentType_Jr)
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Jr;
                else
                    InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Pro;
            }
            else if (InstrumentType == 256)
            {
                // Raw values 256 and 512 map directly to Tracker and Jr without looking at the
                // serial number.
                InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Tracker;
            }
            else if (InstrumentType == 512)
            {
                InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Jr;
            }

            // This runs after the fix-up above, so a type derived as Pro from the serial can still
            // become Pro_V2 or Pro_V3 here.
            if (AvailablePulseWidth == 380 && InstrumentType == (int)InstrumentTypeEnum.InstrumentType_Pro)
            {
                InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Pro_V2;
            }
            else if (AvailablePulseWidth == 2044 && InstrumentType == (int)InstrumentTypeEnum.InstrumentType_Pro)
            {
                InstrumentType = (int)InstrumentTypeEnum.InstrumentType_Pro_V3;
            }

            // parseAvailablePulses must run first: it sets numberOfPulseWidths, which limits the
            // rows findPulseEdges scans.
            parseAvailablePulses();
            findPulseEdges();
            return true;
        }
        
        public bool exportCSV()
        {
            // The name is the document path plus ".csv", so "a.tdr" gives "a.tdr.csv"; an existing
            // file of that name is overwritten.
            StreamWriter file = new StreamWriter(filepath +".csv");
            // Only row 0 is exported, one sample per line, with all 65536 samples written whether
            // or not they were loaded.
            for (int i = 0; i < waveformSamples.GetLength(1); i++)
            {
                file.WriteLine(String.Format("{0}", waveformSamples[0, i]));
            }
            file.Close();
            return true;
        }

        public bool saveFile()
        {
            bool success = false;
            // Every save stamps version 2.01, whatever version was read.
            version = 2.01;
            string[] name = new string[numberOfPulseWidths];
            for (int i = 0; i < numberOfPulseWidths; i++)
            {
                // Names come from pulseValues, so parseAvailablePulses (or readFile) must have
                // filled it; readFile ignores these names when loading.
                name[i] = String.Format("waveformSamples_{0}nsec", pulseValues[i]);
            }
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.NewLineOnAttributes = true;

            // XmlWriter.Create replaces any existing file at filepath.
            XmlWriter writer = XmlWriter.Create(filepath, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("tdr");
            writer.WriteStartElement(XML_FileVersion);
                writer.WriteString(String.Format("{0:0.##}", version.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                writer.WriteEndElement();
                // PlotWindow wraps only the four limits; the WriteEndElement after Ymax closes it,
                // so the cursors and everything after are direct children of tdr despite the
                // indentation.
                writer.WriteStartElement(XML_PWindow);
                    writer.WriteStartElement(XML_Xmin);
                        writer.WriteString(String.Format("{0}", xMin));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Xmax);
                        writer.WriteString(String.Format("{0}", xMax));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Ymin);
                        writer.WriteString(String.Format("{0}", yMin));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Ymax);
                        writer.WriteString(String.Format("{0}", yMax));
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Cursor);
                        // Visibility is always written as "1", and readFile does not read the
                        // visible element back.
                        writer.WriteAttributeString(XML_name, "1");
                        writer.WriteStartElement(XML_CVisible);
                            writer.WriteString("1");
                            writer.WriteEndElement();
                        writer.WriteStartElement(XML_CursorX);
                            writer.WriteString(String.Format("{0}", Cursor1x));
                            writer.WriteEndElement();
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Cursor);
                        writer.WriteAttributeString(XML_name, "2");
                        writer.WriteStartElement(XML_CVisible);
                            writer.WriteString("1");
                            writer.WriteEndElement();
                        writer.WriteStartElement(XML_CursorX);
                            writer.WriteString(String.Format("{0}", Cursor2x));
                            writer.WriteEndElement();
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Cursor);
                        writer.WriteAttributeString(XML_name, "3");
                        writer.WriteStartElement(XML_CVisible);
                            writer.WriteString("1");
                            writer.WriteEndElement();
                        writer.WriteStartElement(XML_CursorX);
                            writer.WriteString(String.Format("{0}", Cursor3x));
                            writer.WriteEndElement();
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_GainValues);
                        writer.WriteStartElement(XML_VGain);
                            writer.WriteString(String.Format("{0}", vGain));
                            writer.WriteEndElement();
                        writer.WriteStartElement(XML_HGain);
                            writer.WriteString(String.Format("{0}", hGain));
                            writer.WriteEndElement();
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Filter);
                        writer.WriteString(String.Format("{0}", filterLevel));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_VOP);
                        // Invariant formatting writes a dot separator, which readFile parses
                        // directly; readFile's comma replacement covers files written with a
                        // comma.
                        writer.WriteString(String.Format("{0:0.##}", VOP.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_CurrentPulse);
                        writer.WriteString(String.Format("{0}", currentPulse));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_SNumber);
                        // A null SerialNumber writes an empty element, which readFile reads back
                        // as an empty string.
                        writer.WriteString(SerialNumber);
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_tdStamp);
                        writer.WriteString(TimeDateStamp);
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Comments);
                        writer.WriteString(Comments);
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_PulseHardware);
                        writer.WriteString(String.Format("{0}", PulseHardware));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_InstType);
                        writer.WriteString(String.Format("{0}", InstrumentType));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_BalanceLevel);
                        writer.WriteString(String.Format("{0}", BalanceLevel));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_Mode);
                        writer.WriteString(String.Format("{0}", Mode));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_PowerFilter);
                        writer.WriteString(String.Format("{0}", PowerFilter));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_AvailPW);
                        writer.WriteString(String.Format("{0}", AvailablePulseWidth));
                        writer.WriteEndElement();
                    writer.WriteStartElement(XML_IFDCount);
                        writer.WriteString(String.Format("{0}", IFD_Event_Count));
                        writer.WriteEndElement();
                    // The element is written only when the count is positive, but its contents
                    // come from every entry of IFDEventList regardless of the count.
                    if (IFD_Event_Count > 0)
                    {
                        writer.WriteStartElement(XML_IFDEvents);
                        writer.WriteString(encodeIFDEventsToBase64String());
                        writer.WriteEndElement();
                    }
                    // One base64 waveform is written per pulse width, in row order, which is the
                    // order readFile uses to place them back.
                    for (int wave = 0; wave < numberOfPulseWidths; wave++)
                    {
                        writer.WriteStartElement(XML_b64Waveform);
                            writer.WriteAttributeString(XML_name, name[wave]);
                            writer.WriteString(String.Format("{0}", encodeWaveformToBase64String(wave, waveformSamples)));
                            writer.WriteEndElement();
                    }

                writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
            success = true;

            // These copies record the view state as written by this save.
            Saved_xMax = xMax;
            Saved_xMin = xMin;
            Saved_yMax = yMax;
            Saved_yMin = yMin;
            Saved_Cursor1x = Cursor1x;
            Saved_Cursor2x = Cursor2x;
            Saved_Cursor3x = Cursor3x;
            Saved_vGain  = vGain;
            Saved_hGain = hGain;
            Saved_currentPulse = currentPulse;
            Saved_VOP = VOP;
            Saved_nSecResolution = nSecResolution;

            return success;
        }

        /// <summary>
        /// A non-zero mask is counted bit by bit. A zero mask is replaced by a default for Jr,
        /// Tracker, Pro or TeleTracker; any other type keeps the mask at 0 and numberOfPulseWidths
        /// unchanged.
        /// </summary>
        public void parseAvailablePulses()
        {
            if (AvailablePulseWidth != 0)
            {
                numberOfPulseWidths = 0;
                // Bits 0 to 19 are counted here, while createPulseValueList maps only bits 0 to
                // 12, so set bits 13 to 19 raise the count without adding values.
                for (int i = 0; i < 20; i++)
                {
                    if ((AvailablePulseWidth & (1 << i)) != 0) numberOfPulseWidths++;
                }
            }
            else if (InstrumentType == (int)InstrumentTypeEnum.InstrumentType_Jr)
            {
                numberOfPulseWidths = 1;
                AvailablePulseWidth = 8;
            }
            else if (InstrumentType == (int)InstrumentTypeEnum.InstrumentType_Tracker)
            {
                numberOfPulseWidths = 2;
                AvailablePulseWidth = 24;
            }
            else if (InstrumentType == (int)InstrumentTypeEnum.InstrumentType_Pro)
            {
                numberOfPulseWidths = 6;
                // 504 sets bits 3 to 8, which createPulseValueList turns into 5, 20, 50, 100, 300
                // and 500, matching the count of 6.
                AvailablePulseWidth = 504;
            }
            else if (InstrumentType == (int)InstrumentTypeEnum.InstrumentType_TeleTracker)
            {
                numberOfPulseWidths = 6;
                // 1880 sets bits 3, 4, 6, 8, 9 and 10, giving 5, 20, 100, 500, 1000 and 2000.
                AvailablePulseWidth = 1880;
            }

            createPulseValueList();
        }

        /// <summary>
        /// Each event fills exactly 256 bytes: the pulse at bytes 0–1, the start position at bytes
        /// 2–3, then 126 samples at bytes 4–255, each as a big-endian 16-bit value. Only the low 16
        /// bits survive, so a pulse of 300 (0x012C) becomes bytes 0x01, 0x2C.
        /// </summary>
        private string encodeIFDEventsToBase64String()
        {
            byte[] localArr = new byte[256 * IFDEventList.Count];

            for (int j = 0; j < IFDEventList.Count; j++)
            {
                localArr[j * 256 + 1] = (byte)(IFDEventList[j].pulse >> 0);
                localArr[j * 256 + 0] = (byte)(IFDEventList[j].pulse >> 8);
                localArr[j * 256 + 3] = (byte)(IFDEventList[j].eventStartPosition >> 0);
                localArr[j * 256 + 2] = (byte)(IFDEventList[j].eventStartPosition >> 8);

                for (int i = 0; i < 126; i++)
                {
                    localArr[j*256+4 + i * 2 + 1] = (byte)(IFDEventList[j].eventSamples[i] >> 0);
                    localArr[j*256+4 + i * 2 + 0] = (byte)(IFDEventList[j].eventSamples[i] >> 8);
                }
            }

            return Convert.ToBase64String(localArr);
        }

        private string encodeWaveformToBase64String(int Pulse, int[,] waveformSamples)
        {
            // Two bytes per sample: 65536 samples make 131072 bytes and a base64 string of 174764
            // characters.
            byte[] localArr = new byte[waveformSamples.GetLength(1) * 2];

            for (int i = 0; i < waveformSamples.GetLength(1); i++)
            {
                // The high byte goes first; values outside 0–65535 lose their upper bits, so -1 is
                // written as 0xFFFF and reads back as 65535.
                localArr[i * 2 + 1] = (byte)(waveformSamples[Pulse, i] >> 0);
                localArr[i * 2 + 0] = (byte)(waveformSamples[Pulse, i] >> 8);
            }

            return Convert.ToBase64String(localArr);
        }

        private void decodeBase64StringToWaveformDataAtPulse(int Pulse, string encodedString)
        {
            // Rows outside the array are ignored, which is what drops the eleventh and later
            // waveforms during readFile.
            if (Pulse < 0 || Pulse >= waveformSamples.GetLength(0))
                return;

            byte[] localArr = Convert.FromBase64String(encodedString);
            // Short input fills only the first Length/2 samples, and later samples in the row keep
            // their previous values; an odd trailing byte is dropped.
            int sampleCount = Math.Min(waveformSamples.GetLength(1), localArr.Length / 2);

            for (int i = 0; i < sampleCount; i++)
            {
                waveformSamples[Pulse, i] = (localArr[i * 2 + 0] << 8) | (localArr[i * 2 + 1]);
            }
        }

        /// <summary>
        /// Walks the pulse value table and copies the value for each set bit into pulseValues in
        /// bit order; bit 0 maps to the -1 entry.
        /// </summary>
        private void createPulseValueList()
        {
            int[] pulseValue = new int[]{-1, 1, 2, 5, 20, 50, 100, 300, 500, 1000, 2000, 4000, 10000}; //-1 is unused place holder
            int count = 0;
            // Stops after ten values, the size of pulseValues; entries after the last copied value
            // keep whatever they held before.
            for (int i = 0; i < pulseValue.Length && count < pulseValues.Length; i++)
            {
                if ((AvailablePulseWidth & ((UInt32)0xFFFFFF) & (1 << i)) != 0)
                {
                    pulseValues[count] = pulseValue[i];
                    count++;
                }
            }
        }

        public static int Cursor1InitialPosition = 1750;
        public static int Cursor2InitialPosition = 1850;
        public static int Cursor3InitialPosition = 1950;
        /// <summary>
        /// For each loaded row it takes the mean of samples 0–999 as the background, finds a rising
        /// point in samples 1000–1999, then walks left to where the signal drops back to background
        /// plus 50.
        /// </summary>
        public void findPulseEdges()
        {
            int max;
            int edgePosition;

            for (int j = 0; j < Pulse_Left_Edge.Length; j++)
                  Pulse_Left_Edge[j] = 0;

            // Limits the scan to rows that exist in both arrays, even if numberOfPulseWidths is
            // larger.
            int pulseCount = Math.Min(numberOfPulseWidths, Math.Min(waveformSamples.GetLength(0), Pulse_Left_Edge.Length));
            for (int Pulse = 0; Pulse < pulseCount; Pulse++)
            {
                max = 0;
                edgePosition = 0;

                int backgroundAverage = 0;
                for (int avg = 0; avg < 1000; avg++)                                // find average near start of window
                    backgroundAverage += waveformSamples[Pulse, avg];
                // Integer division truncates the mean; the sum of 1000 samples of at most 65535
                // fits in an int.
                backgroundAverage = backgroundAverage / 1000;

                // Tracks a running maximum starting from 0, so if every sample in the window is 0
                // or below, edgePosition stays 0.
                for (int i = 1000; i < 2000; i++)
                {
                    if (waveformSamples[Pulse, i] > max)
                    {
                        max = waveformSamples[Pulse, i];
                        edgePosition = i;

                        // The scan stops at the first new maximum above background plus 200. With
                        // background 100, and samples of 100 up to 1489 followed by 150, 250 and
                        // 350, it stops at 1492.
                        if (max > backgroundAverage + 200)
                        {
                            break;
                        }
                    }
                }

                // Continuing that example, it steps back past 350 and 250 and stops at 1490, where
                // 150 is not above 150, so the edge is 1490.
                while (waveformSamples[Pulse, edgePosition] > backgroundAverage + 50 && edgePosition > 0)
                {
                    edgePosition--;
                }
                Pulse_Left_Edge[Pulse] = edgePosition;
            }
        }
        
        /// <summary>
        /// Counts the set bits among bits 0 to 12 only; 24 gives 2. For masks with bits 13 to 19
        /// set, this can differ from parseAvailablePulses' count.
        /// </summary>
        static public int getNumberOfPulsesFromBits(UInt32 inputPulseBits)
        {
            int[] pulseValue = new int[] { -1, 1, 2, 5, 20, 50, 100, 300, 500, 1000, 2000, 4000, 10000 }; //-1 is unused place holder
            int count = 0;
            for (int i = 0; i < pulseValue.Length; i++)
            {
                if ((inputPulseBits & ((UInt32)0xFFFFFF) & (1 << i)) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the pulse values for the set bits in bit order in a fixed array of ten, with 0
        /// in the unused slots; more than ten set bits among bits 0 to 12 throws
        /// IndexOutOfRangeException.
        /// </summary>
        static public UInt32[] createPulseValueListFromBits(UInt32 inputPulseBits)
        {
            int[] pulseValue = new int[] { -1, 1, 2, 5, 20, 50, 100, 300, 500, 1000, 2000, 4000, 10000 }; //-1 is unused place holder
            int count = 0;
            uint[] outputPulseValues = new uint[10];
            for (int i = 0; i < pulseValue.Length; i++)
            {
                if ((inputPulseBits & ((UInt32)0xFFFFFF) & (1 << i)) != 0)
                {
                    outputPulseValues[count] =(UInt32)pulseValue[i];
                    count++;
                }
            }
            return outputPulseValues;
        }

    }
}
