using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace TrackerView
{
    /// <summary>
    /// What an instrument reports about itself, and where its firmware is found.
    ///
    /// The hardware info block (the 256-byte reply to UFTP command 0x0C):
    ///   bytes  0 to 15   serial number, ASCII, padded with zeros (all zeros when there is none;
    ///                    InstrumentUpdater then reads the serial with command 0x08 and takes processor 0)
    ///   bytes 16 to 17   processor, 16-bit big-endian
    ///   bytes 18 to 19   firmware revision, 16-bit big-endian
    ///   bytes 20 to 71   unused
    ///   bytes 72 to 75   available pulse mask, 32-bit big-endian, bits as in TDRFile.AvailablePulseWidth
    ///                    (0 means the default mask for the instrument type)
    ///   bytes 76 to 255  unused
    /// Over Bluetooth the first 90 bytes come as five 18-byte packets, and only the last one
    /// (bytes 72 to 89) is kept.
    ///
    /// The firmware server holds, for each processor value, TrackerFirmware_P{processor}.bin
    /// and TrackerFirmware_P{processor}_rev.txt, the latter a plain integer revision.
    /// </summary>
    public class InstrumentHardware
    {
        public enum WaveformStorageFormat { UInt32_Waveform, float_waveform, double_waveform };

        public int Processor { get; set; }
        public UInt32 AvailablePulseWidth;

        private string serialNumber = "";
        private int firmwareRev;

        public void parseByteBufferData(byte[] buffer)
        {
            serialNumber = Encoding.ASCII.GetString(buffer, 0, 16).TrimEnd('\0');
            Processor = ReverseBytes(BitConverter.ToUInt16(buffer, 16));
            firmwareRev = ReverseBytes(BitConverter.ToUInt16(buffer, 18));
            parseAvailablePulsesPacket(buffer, instrumentTypeFromSerial());
        }

        /// <summary>
        /// Reads the pulse mask at bytes 72 to 75 of the hardware info. A 0 mask takes the default
        /// of TDRFile.parseAvailablePulses for the type.
        /// </summary>
        public UInt32 parseAvailablePulsesPacket(byte[] info, int instrumentType)
        {
            AvailablePulseWidth = (UInt32)(info[72] << 24 | info[73] << 16 | info[74] << 8 | info[75]);

            if (AvailablePulseWidth == 0)
            {
                if (instrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker)
                    AvailablePulseWidth = 1880;
                else if (instrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker)
                    AvailablePulseWidth = 24;
                else if (instrumentType == (int)TDRFile.InstrumentTypeEnum.InstrumentType_Jr)
                    AvailablePulseWidth = 8;
                else
                    AvailablePulseWidth = 504;
            }
            return AvailablePulseWidth;
        }

        /// <summary>
        /// True when the server's revision for this processor is higher than the instrument's.
        /// Runs on the USB timer thread, so a server that cannot be reached gives false.
        /// </summary>
        public bool CheckForUpdate()
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(3);
                    string responseBody = httpClient.GetStringAsync(getFirmwareFilesURL() + getFirmwareRevNumberName()).GetAwaiter().GetResult();
                    int onlineRev;
                    return Int32.TryParse(responseBody, out onlineRev) && onlineRev > firmwareRev;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string getSerialString()
        {
            return serialNumber;
        }

        public string getFirmwareFileName()
        {
            return String.Format("TrackerFirmware_P{0}.bin", Processor);
        }

        public string getFirmwareRevNumberName()
        {
            return String.Format("TrackerFirmware_P{0}_rev.txt", Processor);
        }

        public string getFirmwareFilesURL()
        {
            return TrackerView.Properties.Settings.Default.FirmwareServerURL;
        }

        public string getInstrumentText()
        {
            string[] kinds = { "Tracker Pro", "Tracker", "Tracker Jr", "TeleTracker" };
            string kind = serialNumber.Length == 0 ? "Instrument" : kinds[instrumentTypeFromSerial()] + " " + serialNumber;
            return String.Format("{0}, firmware rev {1}", kind, firmwareRev);
        }

        /// <summary>
        /// Reads the revision kept in the file at path; 0 when there is no such file.
        /// </summary>
        public int getTrackerFirmwareRev(string path)
        {
            int rev = 0;
            if (File.Exists(path))
                Int32.TryParse(File.ReadAllText(path), out rev);
            return rev;
        }

        public void setTrackerFirmwareRev(string path, int rev)
        {
            File.WriteAllText(path, rev.ToString());
        }

        public static UInt16 ReverseBytes(UInt16 value)
        {
            return (UInt16)((value & 0xFF) << 8 | (value >> 8));
        }

        // The serial prefix gives the type as DeviceWatcherHelper reads it: "TT", "T", "J", else Pro.
        private int instrumentTypeFromSerial()
        {
            if (serialNumber.StartsWith("TT")) return (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker;
            if (serialNumber.StartsWith("T")) return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker;
            if (serialNumber.StartsWith("J")) return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Jr;
            return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro;
        }
    }
}
