using MadWizard.WinUSBNet;
using System;

namespace TrackerView
{
    /// <summary>
    /// Downloads a stored trace from an open USB instrument and builds its file from what the
    /// Springbok_USB_Device download calls leave in its fields. Needs no window.
    /// </summary>
    public static class InstrumentDownload
    {
        /// <summary>
        /// Reads the instrument's file names and comments; false when either does not arrive.
        /// </summary>
        public static bool readDirectory(Springbok_USB_Device usb)
        {
            try
            {
                return usb.UFTP_Get_Directory() && usb.UFTP_Get_Comments();
            }
            catch (USBException)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads trace fileIndex (0-based in fileNames): a TDRFile, or an OTDRFile when the
        /// instrument is an OTDR. Null when a command fails or the instrument stops answering.
        /// </summary>
        public static SpringbokFileType downloadTrace(Springbok_USB_Device usb, int fileIndex)
        {
            try
            {
                // The serial number comes with the hardware info; older instruments have a command of its own.
                InstrumentHardware hardware = usb.UFTP_Get_Hardware_Info();
                if (hardware != null && hardware.getSerialString().Length > 0)
                    usb.instrumentSerialNumber = hardware.getSerialString();
                else if (!usb.UFTP_Get_SerialNumber())
                    return null;

                usb.selectedFileIndex = fileIndex + 1;
                // An OTDR answers the settings in a layout of its own, at least 54 bytes; a TDR's
                // holds at most 20, which the OTDR read refuses. The OTDR stores raw samples.
                if (usb.UFTP_Get_OTDR_File_Settings())
                {
                    InstrumentHardware.WaveformStorageFormat format = InstrumentHardware.WaveformStorageFormat.UInt32_Waveform;
                    if (!usb.UFTP_Get_File_Info() || !usb.UFTP_Get_OTDR_Waveform((byte)format))
                        return null;
                    return buildOTDRFile(usb, format);
                }
                if (!usb.UFTP_Get_File_Settings())
                    return null;
                if (!usb.UFTP_Get_File_Info() || !usb.UFTP_Get_Cell_Waveforms())
                    return null;
                if (usb.extendedDataIFDEventCount > 0 && !usb.UFTP_Get_IFD_Events((byte)fileIndex))
                    return null;
                return buildTDRFile(usb, hardware == null ? 0 : hardware.AvailablePulseWidth);
            }
            catch (USBException)
            {
                return null;
            }
        }

        /// <summary>
        /// The trace selectedFileIndex as a TDRFile: settings, samples and events as they arrived,
        /// the plot window around Cursor1 as the Bluetooth download sets it, then the pulse list
        /// and edges. availablePulses is the hardware info's mask (0 takes the type's default).
        /// </summary>
        public static TDRFile buildTDRFile(Springbok_USB_Device usb, UInt32 availablePulses)
        {
            TDRFile file = new TDRFile();
            file.filepath = name(usb);
            file.SerialNumber = usb.instrumentSerialNumber;
            file.Comments = comment(usb);
            file.VOP = usb.extendedDataVOP / 10.0;
            file.Cursor1x = usb.extendedDataCursor1;
            file.Cursor2x = usb.extendedDataCursor2;
            file.Cursor3x = usb.extendedDataCursor3;
            file.InstrumentType = instrumentType(usb);
            file.filterLevel = usb.extendedDataFilterLevel;
            file.PowerFilter = usb.extendedDataPowerFilter;
            file.BalanceLevel = usb.extendedDataBalanceLevel;
            file.Mode = usb.extendedDataMode;
            Array.Copy(usb.waveforms, file.waveformSamples, file.waveformSamples.Length);

            for (int i = 0; i < usb.extendedDataIFDEventCount && 256 * (i + 1) <= usb.IFDEventsBuffer.Length; i++)
            {
                IFD_Event ifd = new IFD_Event();
                byte[] block = new byte[256];
                Array.Copy(usb.IFDEventsBuffer, 256 * i, block, 0, 256);
                ifd.parseIFDByteBuffer(block);
                file.IFDEventList.Add(ifd);
            }
            file.IFD_Event_Count = file.IFDEventList.Count;

            file.xMin = (int)(file.Cursor1x - 23.936329363892046);
            file.xMax = (int)(file.Cursor1x + 478.7265872778409);
            file.AvailablePulseWidth = availablePulses;
            file.parseAvailablePulses();
            file.findPulseEdges();
            return file;
        }

        /// <summary>
        /// The OTDR trace selectedFileIndex as an OTDRFile, its arrays allocated as the view needs
        /// them. Raw samples get their dB trace derived, as a .csv trace does.
        /// </summary>
        public static OTDRFile buildOTDRFile(Springbok_USB_Device usb, InstrumentHardware.WaveformStorageFormat format)
        {
            OTDRFile file = new OTDRFile();
            file.InstrumentType = (int)OTDRFile.InstrumentTypeEnum.InstrumentType_OTrackerPro;
            file.filepath = name(usb);
            file.SerialNumber = usb.instrumentSerialNumber;
            file.Comments = comment(usb);
            file.FileSettings = usb.otdrFileSettings;
            file.FileSettings.FileSize_Samples = usb.totalfileLength / (format == InstrumentHardware.WaveformStorageFormat.double_waveform ? 8u : 4u);
            file.StartingDisplaySample = file.FileSettings.StartingDisplaySample;
            file.xMin = file.StartingDisplaySample;
            file.xMax = file.FileSettings.FileSize_Samples;

            int samples = (int)file.FileSettings.FileSize_Samples;
            file.MovingAverageWaveform = new double[samples];
            file.StandardDeviation = new double[samples];
            if (format == InstrumentHardware.WaveformStorageFormat.UInt32_Waveform)
            {
                file.RawWaveform = Array.ConvertAll(usb.OTDRWaveform, sample => (UInt32)sample);
                file.LogWaveform = new double[samples];
                file.WaveformUtils_ConvertToLogDomain();
            }
            else
                file.LogWaveform = usb.OTDRLogWaveform;
            return file;
        }

        // The instrument's type for the trace; one that reports none (999) is known by its serial
        // number's prefix, as TDRFile.readFile reads it.
        private static int instrumentType(Springbok_USB_Device usb)
        {
            if (usb.extendedDataInstrumentType != 999)
                return usb.extendedDataInstrumentType;
            string serial = usb.instrumentSerialNumber;
            if (serial.StartsWith("TT"))
                return (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker;
            if (serial.StartsWith("TP"))
                return (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTrackerPro;
            if (serial.StartsWith("T"))
                return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker;
            if (serial.StartsWith("J"))
                return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Jr;
            return (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro;
        }

        // The instrument's name for the trace, as its document tab shows it: until Save As it
        // stands as the file's path, which names the print job.
        private static string name(Springbok_USB_Device usb)
        {
            return usb.fileNames[usb.selectedFileIndex - 1].TrimEnd('\0');
        }

        // Comments come in fixed-length chunks padded with zeros, which a file cannot hold.
        private static string comment(Springbok_USB_Device usb)
        {
            int index = usb.selectedFileIndex - 1;
            return index < usb.fileComments.Length ? usb.fileComments[index].TrimEnd('\0') : "";
        }
    }
}
