/*
 * Talks to a USB instrument by a command-and-acknowledge protocol. Each request goes out as a
 * class control transfer, and the device answers with a two-byte status on the interrupt pipe. Any
 * payload then moves over the bulk pipes. openUSBDevice must run first to bind the pipes that
 * every UFTP method uses. Results land in public fields: the directory fills fileNames, the
 * 1-based selectedFileIndex picks an entry, UFTP_Get_File_Info stores totalfileLength, and the
 * waveform readers size their buffers from that length.
 */
using MadWizard.WinUSBNet;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace TrackerView
{
    public class Springbok_USB_Device
    {
        /// <summary>
        /// Filled by UFTP_Get_Directory; every file-specific command indexes it with
        /// selectedFileIndex - 1 and reads its Length, so it must be loaded before any of them run.
        /// </summary>
        public string[] fileNames;
        /// <summary>
        /// Filled by UFTP_Get_OTDR_Waveform for the UInt32 storage format, one element per four
        /// bytes of the file.
        /// </summary>
        public int[] OTDRWaveform;
        /// <summary>
        /// Filled by UFTP_Get_OTDR_Waveform for the float and double formats; float samples are
        /// widened to double.
        /// </summary>
        public double[] OTDRLogWaveform;
        /// <summary>
        /// Filled by UFTP_Get_Comments, one string per fixed-size comment chunk.
        /// </summary>
        public string[] fileComments;

        private MadWizard.WinUSBNet.USBDevice device = null;
        private MadWizard.WinUSBNet.USBInterface interfaces = null;
        private MadWizard.WinUSBNet.USBPipe BulkIn = null;
        private MadWizard.WinUSBNet.USBPipe BulkOut = null;
        private MadWizard.WinUSBNet.USBPipe Interrupt = null;
        /// <summary>
        /// Chunk size for the bulk reads; it starts at 4096 and only UFTP_Set_Transfer_Length
        /// changes it, after the device acknowledges the new size, so host and device chunking stay
        /// in step.
        /// </summary>
        private int transferLength = 4096;
        /// <summary>
        /// 1-based index into fileNames; the file methods subtract one. The initial 999 gives index
        /// 998, which the length guard rejects for any directory of 998 entries or fewer.
        /// </summary>
        public int selectedFileIndex = 999;
        /// <summary>
        /// Ten rows of 65536 samples written by UFTP_Get_Cell_Waveforms after de-interleaving; rows
        /// past the received waveform count keep their old contents.
        /// </summary>
        public int[,] waveforms = new int[10, 65536];
        /// <summary>
        /// 131072 bytes filled by UFTP_Get_IFD_Events; with the default 4096-byte chunk that takes
        /// 32 reads.
        /// </summary>
        public byte[] IFDEventsBuffer = new byte[131072];
        public string instrumentSerialNumber = "";
        /// <summary>
        /// These hold their initial values until UFTP_Get_File_Settings overwrites them from a
        /// settings reply; fields that a short reply does not reach keep whatever they held before.
        /// </summary>
        public int extendedDataVOP = 850;
        public int extendedDataCursor1 = TDRFile.Cursor1InitialPosition;
        public int extendedDataCursor2 = TDRFile.Cursor2InitialPosition;
        public int extendedDataCursor3 = TDRFile.Cursor3InitialPosition;
        public int extendedDataInstrumentType = 999;
        public int extendedDataFilterLevel = 999;
        public int extendedDataPowerFilter = 999;
        public int extendedDataBalanceLevel = 999;
        public int extendedDataMode = 999;
        public int extendedDataIFDEventCount = 0;
        public OTDR_FileSettings otdrFileSettings = new OTDR_FileSettings();

        /// <summary>
        /// Byte length of the selected file as reported by UFTP_Get_File_Info; both waveform
        /// readers size their receive buffer from it, so that call must come first for the same
        /// file.
        /// </summary>
        public UInt32 totalfileLength = 0;

        //********************************************************************************
        //* UFTP Commands
        private byte UFTP_COMMAND_READ = 0x01;
        /// <summary>
        /// Each opcode is sent as the first byte of the control-transfer payload built by the
        /// methods below; some commands append arguments after it.
        /// </summary>
        private byte UFTP_COMMAND_WRITE = 0x02;
        private byte UFTP_COMMAND_GET_FILE_INFO = 0x03;
        private byte UFTP_COMMAND_GET_DIRECTORY = 0x04;
        private byte UFTP_COMMAND_SET_TRANSFER_LENGTH = 0x05;
        private byte UFTP_COMMAND_DELETE = 0x06;
        private byte UFTP_COMMAND_GET_FIRMWARE_REV = 0x07;
        private byte UFTP_COMMAND_GET_SERIAL_NUMBER = 0x08;
        private byte UFTP_COMMAND_GET_ALL_FILE_COMMENTS = 0x09;
        private byte UFTP_COMMAND_SET_INSTRUMENT_FEATURES = 0x0A;
        private byte UFTP_COMMAND_GET_FILE_Settings = 0x0B;
        private byte UFTP_COMMAND_GET_HARDWARE_INFO = 0x0C;
        private byte UFTP_COMMAND_INSTRUMENT_INIT = 0x0D;
        private byte UFTP_GET_CURRENT_SCREEN = 0x0E;
        private byte UFTP_GET_IFD_EVENTS = 0x0F;

        #region USB Communication Functions
        /// <summary>
        /// Finds the single device exposing the given device-interface GUID and returns false when
        /// none is attached. Pipes on interface 0 are matched by endpoint address, where bit 7
        /// marks an IN endpoint: 0x81 is IN endpoint 1, 0x02 is OUT endpoint 2, and 0x83 is IN
        /// endpoint 3, used for status. Each pipe and the control pipe get a 5000 ms timeout, so a
        /// transfer to a silent device ends after five seconds.
        /// </summary>
        public bool openUSBDevice()
        {
            device = USBDevice.GetSingleDevice("{b35924d6-3e16-4a9e-9782-0226a1b23bac}");
            if (device == null)
                return false;
            interfaces = device.Interfaces[0];
            foreach (USBPipe pipe in interfaces.Pipes)
            {
                if (pipe.Address == 0x81)
                {
                    BulkIn = pipe;
                    BulkIn.Policy.PipeTransferTimeout = 5000;
                }
                else if (pipe.Address == 0x02)
                {
                    BulkOut = pipe;
                    BulkOut.Policy.PipeTransferTimeout = 5000;
                }
                else if (pipe.Address == 0x83)
                {
                    Interrupt = pipe;
                    Interrupt.Policy.PipeTransferTimeout = 5000;
                }
            }
            device.ControlPipeTimeout = 5000;
            return true;
        }

        /// <summary>
        /// Releases the device handle opened by openUSBDevice; it does nothing if no device was
        /// found.
        /// </summary>
        public void closeUSBDevice()
        {
            if (device != null)
                device.Dispose();
        }

        /// <summary>
        /// Runs one command handshake. It sends the buffer as a control transfer with request type
        /// 0x21 (host-to-device, class, interface), then blocks on the interrupt pipe for a
        /// two-byte status. Only a status of two zero bytes counts as success. Any exception
        /// becomes false, so callers see a single pass or fail and read any payload from BulkIn
        /// afterwards.
        /// </summary>
        private bool UFTP_Send_Command(byte[] buffer)
        {
            UInt16 interruptValue = 0;
            Byte[] interruptBuffer = new Byte[2];
            // Preset to 0xFF so that a read leaving the buffer untouched is not mistaken for the
            // zero success status.
            interruptBuffer[0] = 0xFF;
            interruptBuffer[1] = 0xFF;
            if (device == null)
            {
                return false;
            }
            try
            {
                device.ControlOut(0x21, 0, 0, 0, buffer, buffer.Length);
                try
                {
                    Interrupt.Read(interruptBuffer);
                }
                catch (USBException e)
                {
                    return false;
                }
                if (interruptBuffer[0] == 0 && interruptBuffer[1] == 0)
                    return true;
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        #endregion
        /// <summary>
        /// The reply is an 8-byte header whose first four bytes give the payload length, then the
        /// payload itself. The payload's first byte counts itself plus the characters, so payload
        /// 05 'A' 'B' 'C' 'D' yields "ABCD". The count byte must lie between 1 and the payload
        /// length, which keeps the Substring in range.
        /// </summary>
        public bool UFTP_Get_Serial_Number()
        {
            bool returnValue = true;
            Byte[] buffer = new Byte[1];
            buffer[0] = UFTP_COMMAND_GET_SERIAL_NUMBER;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] serialBuffer = new Byte[8];
                int retVal = BulkIn.Read(serialBuffer);
                if (retVal == 8)
                {
                    uint serialLength = BitConverter.ToUInt32(serialBuffer, 0);
                    //Uint32 delimted by Serial Number
                    if (serialLength == 0 || serialLength > int.MaxValue)
                        return false;
                    // The header length is checked before this allocation, so a zero or over-int
                    // value never sizes the array.
                    Byte[] serialNumberBuffer = new Byte[(int)serialLength];
                    retVal = BulkIn.Read(serialNumberBuffer);
                    if (serialNumberBuffer[0] < 1 || serialNumberBuffer[0] > serialNumberBuffer.Length)
                        return false;
                    instrumentSerialNumber = Encoding.ASCII.GetString(serialNumberBuffer).Substring(1, serialNumberBuffer[0] - 1);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The file is named by the caller's byte rather than by selectedFileIndex. The reply is
        /// read in transferLength chunks straight into IFDEventsBuffer until the running byte count
        /// reaches the buffer size. The return value reflects only the command acknowledgement, not
        /// how many bytes arrived.
        /// </summary>
        public bool UFTP_Get_IFD_Events(byte fileNumber)
        {
            bool returnValue = true;

            Byte[] buffer = new Byte[2];
            buffer[0] = UFTP_GET_IFD_EVENTS;
            buffer[1] = fileNumber;
            returnValue = UFTP_Send_Command(buffer);
            int retVal = 0;
            if (returnValue) //We are sending
            {
                for (int i = 0; i < (IFDEventsBuffer.Length / transferLength); i++)
                {
                    retVal += BulkIn.Read(IFDEventsBuffer, (i * transferLength), transferLength);
                    if (retVal == IFDEventsBuffer.Length)
                    {
                        break;
                    }
                }
            }
            return returnValue;
        }
        //==============================================================================
        //Get the Settings of the selected file from the instrument
        //==============================================================================
        public bool UFTP_Get_File_Settings()
        {
            // Reply is a one-byte length followed by that many bytes, so at most 255. Values are
            // 16-bit big-endian pairs: bytes 03 52 give 0x0352 = 850. The first four need at least
            // 8 bytes read; later pairs depend on the requested length, and the event count resets
            // to 0 when fewer than 20 bytes arrived. A zero length or failed length read returns
            // false; fewer than 8 payload bytes returns true with nothing changed.
            int localIndex = selectedFileIndex - 1;
            if (localIndex >= fileNames.Length)
                return false;
            bool returnValue = true;

            Byte[] buffer = new Byte[2];
            buffer[0] = UFTP_COMMAND_GET_FILE_Settings;
            // The cast keeps only the low 8 bits, so index 300 would be sent as 44.
            buffer[1] = (byte)localIndex;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                byte[] lenBuffer = new byte[1];
                int retVal = BulkIn.Read(lenBuffer);
                if (retVal == 1)
                {
                    if (lenBuffer[0] > 0)
                    {
                        byte[] returnBuffer = new byte[lenBuffer[0]];
                        retVal = BulkIn.Read(returnBuffer);
                        if (retVal >= 8)
                        {
                            extendedDataVOP = 0x00 | (0xFF00 & (returnBuffer[0] << 8) | 0x00FF & returnBuffer[1]);
                            extendedDataCursor1 = 0x00 | (0xFF00 & (returnBuffer[2] << 8) | 0x00FF & returnBuffer[3]);
                            extendedDataCursor2 = 0x00 | (0xFF00 & (returnBuffer[4] << 8) | 0x00FF & returnBuffer[5]);
                            extendedDataCursor3 = 0x00 | (0xFF00 & (returnBuffer[6] << 8) | 0x00FF & returnBuffer[7]);
                            if (returnBuffer.Length >= 10)
                                extendedDataInstrumentType = 0x00 | (0xFF00 & (returnBuffer[8] << 8) | 0x00FF & returnBuffer[9]);
                            if (returnBuffer.Length >= 12)
                                extendedDataFilterLevel = 0x00 | (0xFF00 & (returnBuffer[10] << 8) | 0x00FF & returnBuffer[11]);
                            if (returnBuffer.Length >= 14)
                                extendedDataPowerFilter = 0x00 | (0xFF00 & (returnBuffer[12] << 8) | 0x00FF & returnBuffer[13]);
                            if (returnBuffer.Length >= 16)
                                extendedDataBalanceLevel = 0x00 | (0xFF00 & (returnBuffer[14] << 8) | 0x00FF & returnBuffer[15]);
                            if (returnBuffer.Length >= 18)
                                extendedDataMode = 0x00 | (0xFF00 & (returnBuffer[16] << 8) | 0x00FF & returnBuffer[17]);
                        }
                        if (retVal >= 20)
                        {
                            extendedDataIFDEventCount = 0x00 | (0xFF00 & (returnBuffer[18] << 8) | 0x00FF & returnBuffer[19]);
                        }
                        else
                        {
                            extendedDataIFDEventCount = 0;
                        }
                    }
                    else
                    {
                        returnValue = false;
                    }
                }
                else
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }

        public bool UFTP_Get_OTDR_File_Settings()
        {
            // Sends the same settings command as UFTP_Get_File_Settings but decodes the reply as a
            // fixed record in host byte order through BitConverter. The record is a double at
            // offset 0, four UInt32 values at 8-20, a double at 24, five UInt16 values at 32-40,
            // eight timestamp bytes at 42-49 and a UInt32 at 50, ending at byte 54. Both the bytes
            // read and the announced length must reach 54; otherwise the method returns false and
            // leaves otdrFileSettings untouched.
            int localIndex = selectedFileIndex - 1;
            if (localIndex >= fileNames.Length)
                return false;
            bool returnValue = true;

            Byte[] buffer = new Byte[2];
            buffer[0] = UFTP_COMMAND_GET_FILE_Settings;
            buffer[1] = (byte)localIndex;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                byte[] lenBuffer = new byte[1];
                int retVal = BulkIn.Read(lenBuffer);
                if (retVal == 1)
                {
                    byte[] returnBuffer = new byte[lenBuffer[0]];
                    retVal = BulkIn.Read(returnBuffer);
                    if (retVal >= 54 && returnBuffer.Length >= 54)
                    {
                        otdrFileSettings.IOR = BitConverter.ToDouble(returnBuffer, 0);
                        otdrFileSettings.WaveLength = BitConverter.ToUInt32(returnBuffer, 8);
                        otdrFileSettings.FileSize_bytes = BitConverter.ToUInt32(returnBuffer, 12);
                        otdrFileSettings.PulseWidth = BitConverter.ToUInt32(returnBuffer, 16);
                        otdrFileSettings.StartingDisplaySample = BitConverter.ToUInt32(returnBuffer, 20);
                        otdrFileSettings.SampleResolution = BitConverter.ToDouble(returnBuffer, 24);
                        otdrFileSettings.SampleJumper = BitConverter.ToUInt16(returnBuffer, 32);
                        otdrFileSettings.Cursor1 = BitConverter.ToUInt16(returnBuffer, 34);
                        otdrFileSettings.Cursor2 = BitConverter.ToUInt16(returnBuffer, 36);
                        otdrFileSettings.Cursor3 = BitConverter.ToUInt16(returnBuffer, 38);
                        otdrFileSettings.filterLevel = BitConverter.ToUInt16(returnBuffer, 40);
                        // A new RTCType is created for each decode, so each decode fills its own
                        // timestamp object.
                        otdrFileSettings.FileTimeStamp = new RTCType();
                        otdrFileSettings.FileTimeStamp.hund = returnBuffer[42];
                        otdrFileSettings.FileTimeStamp.secs = returnBuffer[43];
                        otdrFileSettings.FileTimeStamp.mins = returnBuffer[44];
                        otdrFileSettings.FileTimeStamp.hour = returnBuffer[45];
                        otdrFileSettings.FileTimeStamp.wday = returnBuffer[46];
                        otdrFileSettings.FileTimeStamp.date = returnBuffer[47];
                        otdrFileSettings.FileTimeStamp.month = returnBuffer[48];
                        otdrFileSettings.FileTimeStamp.year = returnBuffer[49];
                        otdrFileSettings.LinkedFile = BitConverter.ToUInt32(returnBuffer, 50);
                    }
                    else
                        returnValue = false;
                }
                else
                    returnValue = false;
            }
            return returnValue;
        }
        //==============================================================================
        public bool UFTP_Set_Transfer_Length(int newTransferLength)
        {
            // Sends opcode 0x05 followed by the length as four host-order bytes, so 4096 becomes
            // 05 00 10 00 00 on a little-endian machine. transferLength is updated only after
            // acknowledgement; a refused change leaves the previous chunk size in place.
            bool returnValue = true;

            Byte[] buffer = new Byte[5];
            byte[] lenbyte = BitConverter.GetBytes(newTransferLength);
            buffer[0] = UFTP_COMMAND_SET_TRANSFER_LENGTH;
            buffer[1] = lenbyte[0];
            buffer[2] = lenbyte[1];
            buffer[3] = lenbyte[2];
            buffer[4] = lenbyte[3];
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
                transferLength = newTransferLength;
            return returnValue;
        }

        public InstrumentHardware UFTP_Get_Hardware_Info()
        {
            // Returns an InstrumentHardware parsed from a fixed 256-byte reply. It returns null
            // when the command is refused, when fewer than 256 bytes arrive, or when any exception
            // is thrown, so callers must check for null.
            bool returnValue = true;

            byte[] buffer = new byte[1];
            buffer[0] = UFTP_COMMAND_GET_HARDWARE_INFO;
            try
            {
                returnValue = UFTP_Send_Command(buffer);
                if (returnValue)
                {
                    byte[] transferBuffer = new byte[256];
                    int retVal = BulkIn.Read(transferBuffer);
                    if (retVal == 256)
                    {
                        InstrumentHardware hardware = new InstrumentHardware();
                        hardware.parseByteBufferData(transferBuffer);
                        return hardware;
                    }
                    return null;
                }
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the packet on the OUT pipe only after the command is acknowledged. The result
        /// reports the handshake alone, and exceptions from the write are not caught here.
        /// </summary>
        public bool UFTP_Send_init_Packet(byte[] initPacket)
        {
            byte[] buffer = new byte[1];
            buffer[0] = UFTP_COMMAND_INSTRUMENT_INIT;
            bool returnResult = UFTP_Send_Command(buffer);
            if (returnResult) //We are sending
            {
                BulkOut.Write(initPacket, 0, initPacket.Length);
            }
            return returnResult;
        }
        //==============================================================================
        public bool UFTP_Send_Firmware_File(string fileName)
        {
            // Loads the whole file into memory and forces a 4096-byte transfer length, which also
            // updates transferLength. It then sends WRITE with the file length as four host-order
            // bytes. Data follows as full 4096-byte chunks plus one shorter tail, so a 10000-byte
            // file goes out as 4096, 4096 and 1808 bytes. File and write exceptions are not caught
            // here.
            byte[] transferFileBuffer = System.IO.File.ReadAllBytes(fileName);
            byte[] buffer = new Byte[5];
            int localTransferLength = 4096;
            buffer[0] = UFTP_COMMAND_WRITE;
            int fileLength = transferFileBuffer.Length;
            int modLength = fileLength % localTransferLength;
            byte[] lenbyte = BitConverter.GetBytes(fileLength);
            int numTransfers = transferFileBuffer.Length / localTransferLength;
            int offset = 0;

            buffer[1] = lenbyte[0];
            buffer[2] = lenbyte[1];
            buffer[3] = lenbyte[2];
            buffer[4] = lenbyte[3];
            // Short-circuit order matters: the WRITE command is not sent if the device refuses the
            // length change.
            if (!UFTP_Set_Transfer_Length(localTransferLength) || !UFTP_Send_Command(buffer))
                return false;

            byte[] tempBuff = new byte[localTransferLength];

            while (numTransfers > 0)
            {
                numTransfers--;
                Buffer.BlockCopy(transferFileBuffer, offset, tempBuff, 0, localTransferLength);

                BulkOut.Write(tempBuff, 0, localTransferLength);
                offset += localTransferLength;
            }

            if (modLength > 0)
            {
                byte[] lastTemp = new byte[modLength];
                Buffer.BlockCopy(transferFileBuffer, offset, lastTemp, 0, modLength);
                BulkOut.Write(lastTemp, 0, modLength);
            }
            return true;
        }

        public bool UFTP_Get_File_Info()
        {
            // Sends the selected name as opcode, one length byte, then its ASCII bytes, and stores
            // the 4-byte reply in totalfileLength. selectedFileIndex is 1-based, so an index of 1
            // sends fileNames[0].
            int localIndex = selectedFileIndex - 1;
            if (localIndex >= fileNames.Length)
                return false;

            bool returnValue = true;

            Byte[] buffer = new Byte[fileNames[localIndex].Length + 2];
            buffer[0] = UFTP_COMMAND_GET_FILE_INFO;
            buffer[1] = (byte)fileNames[localIndex].Length;
            byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileNames[localIndex]);
            for (int i = 0; i < fileNames[localIndex].Length; i++)
            {
                buffer[i + 2] = fileNameBytes[i];
            }
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                byte[] lenBuffer = new byte[4];
                int retVal = BulkIn.Read(lenBuffer, 0, 4);
                if (retVal == 4)
                {
                    totalfileLength = BitConverter.ToUInt32(lenBuffer, 0);
                }
                else
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }
        //==============================================================================
        public bool UFTP_Get_SerialNumber()
        {
            // Sends the same request as UFTP_Get_Serial_Number, but the count byte is ignored: the
            // string is every payload byte after the first, so a 9-byte payload gives 8
            // characters. Any non-zero read length is accepted.
            bool returnValue = true;
            Byte[] buffer = new Byte[1];
            buffer[0] = UFTP_COMMAND_GET_SERIAL_NUMBER;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] serialBuffer = new Byte[8];
                int retVal = BulkIn.Read(serialBuffer);
                if (retVal == 8)
                {
                    uint serialLength = BitConverter.ToUInt32(serialBuffer, 0);
                    //Uint32 delimted by Serial Number
                    if (serialLength == 0 || serialLength > int.MaxValue)
                        return false;
                    Byte[] serialNumberBuffer = new Byte[(int)serialLength];
                    retVal = BulkIn.Read(serialNumberBuffer);
                    if (retVal != 0)
                        instrumentSerialNumber = Encoding.ASCII.GetString(serialNumberBuffer, 1, (int)serialLength - 1);
                    else
                        returnValue = false;
                }
                else
                    returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// The header gives the total byte length, then the comment count. Each comment takes
        /// totalLength/60 bytes, and its leading byte is skipped. For example, totalLength 1200
        /// gives 20-byte chunks, and comment i is 19 characters from offset 20*i + 1. The guard
        /// rejects a zero chunk size or more comments than fit, which keeps every slice inside the
        /// buffer.
        /// </summary>
        public bool UFTP_Get_Comments()
        {
            bool returnValue = true;
            Byte[] buffer = new Byte[1];
            buffer[0] = UFTP_COMMAND_GET_ALL_FILE_COMMENTS;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] headerBuffer = new Byte[8];
                int retVal = BulkIn.Read(headerBuffer);
                if (retVal == 8)
                {
                    uint totalLength = BitConverter.ToUInt32(headerBuffer, 0);
                    uint numberOfComments = BitConverter.ToUInt32(headerBuffer, 4);
                    uint chunkLength = totalLength / 60;
                    if (totalLength > int.MaxValue || (numberOfComments > 0 && (chunkLength == 0 || numberOfComments > totalLength / chunkLength)))
                        return false;
                    fileComments = new string[numberOfComments];
                    Byte[] commentsBuffer = new Byte[(int)totalLength];
                    retVal = BulkIn.Read(commentsBuffer);
                    if (retVal != 0)
                    {
                        int offset = 0;
                        for (int i = 0; i < numberOfComments; i++)
                        {
                            fileComments[i] = Encoding.ASCII.GetString(commentsBuffer, (int)((i * chunkLength) + 1), (int)chunkLength - 1);
                        }
                    }
                    else
                        returnValue = false;
                }
                else
                    returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// The header gives the total name bytes, then the file count. Names sit in equal chunks of
        /// fileLength/fileCount bytes, each starting with one skipped byte. For example, 96 bytes
        /// for 4 files gives 24-byte chunks, and name i is 23 characters from offset 24*i + 1. Only
        /// chunkLength*fileCount bytes are requested. A count of zero yields an empty array and
        /// true.
        /// </summary>
        public bool UFTP_Get_Directory()
        {
            bool returnValue = true;
            Byte[] buffer = new Byte[1];
            buffer[0] = UFTP_COMMAND_GET_DIRECTORY;
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] cntBuffer = new Byte[8];
                int retVal = BulkIn.Read(cntBuffer);
                if (retVal == 8)
                {
                    uint fileLength = BitConverter.ToUInt32(cntBuffer, 0);
                    uint fileCount = BitConverter.ToUInt32(cntBuffer, 4);
                    if (fileCount != 0)
                    {
                        uint chunkLength;
                        Byte[] fileNamesBuffer;
                        if (fileCount != 0)
                        {
                            //Calulate the number of characters in each chunk
                            chunkLength = fileLength / fileCount;
                            if (chunkLength == 0 || fileLength > int.MaxValue)
                                return false;
                            fileNames = new string[fileCount];
                            fileNamesBuffer = new Byte[chunkLength * fileCount];
                        }
                        else
                        {
                            fileNames = new string[0];
                            chunkLength = 0;
                            fileNamesBuffer = new Byte[1]; //0 File Length causes errors 
                        }

                        // If this read returns nothing, fileNames keeps its new length with null
                        // entries and the method still returns true.
                        retVal = BulkIn.Read(fileNamesBuffer);
                        if (retVal > 0)
                        {
                            for (int i = 0; i < fileCount; i++)
                            {
                                fileNames[i] = Encoding.ASCII.GetString(fileNamesBuffer, (int)((i * chunkLength) + 1), (int)chunkLength - 1);
                            }
                        }
                    }
                    else if (fileCount == 0) //Set to No files
                    {
                        fileNames = new string[0];
                        returnValue = true;
                    }
                    else
                        returnValue = false;
                }
                else
                    returnValue = false;
            }
            return returnValue;
        }

        public bool UFTP_Get_Cell_Waveforms()
        {
            // Receives the selected file, sized by totalfileLength, and splits it into 131072-byte
            // waveforms of 65536 16-bit samples. For example, 655360 bytes gives 5 waveforms, and
            // at most 10 are kept. Each sample passes through InstrumentHardware.ReverseBytes
            // before it is stored.
            int localIndex = selectedFileIndex - 1;
            if (localIndex >= fileNames.Length)
                return false;
            bool returnValue = true;

            Byte[] buffer = new Byte[fileNames[localIndex].Length + 2];
            buffer[0] = UFTP_COMMAND_READ;
            buffer[1] = (byte)fileNames[localIndex].Length;
            byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileNames[localIndex]);
            for (int i = 0; i < fileNames[localIndex].Length; i++)
            {
                buffer[i + 2] = fileNameBytes[i];
            }
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] transferBuffer = new Byte[totalfileLength];
                int retVal = 0;
                int i = 0;
                // Full transferLength chunks are read first, then one read for the remainder at
                // the next offset. With 4096 and 10000 bytes, the reads land at 0 and 4096, then
                // 1808 bytes at 8192.
                for (; i < ((transferBuffer.Length) / transferLength); i++)
                {
                    retVal += BulkIn.Read(transferBuffer, (transferLength * i), transferLength);
                    if (retVal == transferBuffer.Length)
                    {
                        break;
                    }
                }
                if (transferBuffer.Length % transferLength != 0)
                {
                    retVal += BulkIn.Read(transferBuffer, (transferLength * i), transferBuffer.Length % transferLength);
                }

                //Rearange the waveform bytes

                int[,] cellWaveforms = new int[10, 65536];
                int index = 0;
                uint numWaveforms = (totalfileLength / 131072);
                if (numWaveforms > (uint)waveforms.GetLength(0))
                    numWaveforms = (uint)waveforms.GetLength(0);
                for (int waveNum = 0; waveNum < numWaveforms; waveNum++)
                {
                    for (int j = 0; j < 65536; j++)
                    {
                        cellWaveforms[waveNum, j] = InstrumentHardware.ReverseBytes(BitConverter.ToUInt16(transferBuffer, index));
                        index += 2;
                    }
                }

                // De-interleaves each waveform. The input runs in 64 blocks of 1024 samples, and
                // block k fills every 64th output slot starting at 63 - k. So input 0 goes to 63,
                // input 1 to 127, input 1024 to 62, and the last input to 65472.
                for (int waveNum = 0; waveNum < numWaveforms; waveNum++)
                {
                    int outputIndex = 0;
                    int inputIndex = 0;
                    for (int m = (64 - 1); m >= 0; m--)
                    {
                        outputIndex = m;
                        for (int n = (1024 - 1); n >= 0; n--)
                        {
                            waveforms[waveNum, outputIndex] = cellWaveforms[waveNum, inputIndex];
                            inputIndex++;
                            outputIndex += 64;
                        }
                    }
                }
            }
            else
            {
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Uses the same READ command and chunked receive as UFTP_Get_Cell_Waveforms, so
        /// UFTP_Get_File_Info must have set totalfileLength for this file first.
        /// </summary>
        public bool UFTP_Get_OTDR_Waveform(byte DataType)
        {
            int localIndex = selectedFileIndex - 1;
            if (localIndex >= fileNames.Length)
                return false;
            bool returnValue = true;

            Byte[] buffer = new Byte[fileNames[localIndex].Length + 2];
            buffer[0] = UFTP_COMMAND_READ;
            buffer[1] = (byte)fileNames[localIndex].Length;
            byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileNames[localIndex]);
            for (int i = 0; i < fileNames[localIndex].Length; i++)
            {
                buffer[i + 2] = fileNameBytes[i];
            }
            returnValue = UFTP_Send_Command(buffer);
            if (returnValue)
            {
                Byte[] transferBuffer = new Byte[totalfileLength];
                int retVal = 0;
                int transferMaxDataPackets = ((transferBuffer.Length) / transferLength);
                int lastPacketLength = transferBuffer.Length % transferLength;
                int i = 0;
                for (; i < (transferMaxDataPackets); i++)
                {
                    retVal += BulkIn.Read(transferBuffer, (transferLength * i), transferLength);
                    if (retVal == transferBuffer.Length)
                    {
                        break;
                    }
                }
                if (lastPacketLength != 0)
                {
                    retVal += BulkIn.Read(transferBuffer, (transferLength * i), lastPacketLength);
                }
                // The caller's byte is cast to WaveformStorageFormat. The UInt32 format fills
                // OTDRWaveform with signed 32-bit values. The float and double formats fill
                // OTDRLogWaveform with 4- or 8-byte samples, so 8000 bytes gives 2000 or 1000
                // samples. Any other value leaves both arrays unchanged.
                switch ((InstrumentHardware.WaveformStorageFormat)DataType)
                {
                    case InstrumentHardware.WaveformStorageFormat.UInt32_Waveform:
                        OTDRWaveform = new int[totalfileLength / 4];
                        for (int j = 0; j < (totalfileLength / 4); j++)
                        {
                            OTDRWaveform[j] = BitConverter.ToInt32(transferBuffer, j * 4);
                        }
                        break;
                    case InstrumentHardware.WaveformStorageFormat.float_waveform:
                        OTDRLogWaveform = new double[totalfileLength / 4];
                        for (int j = 0; j < (totalfileLength / 4); j++)
                        {
                            OTDRLogWaveform[j] = BitConverter.ToSingle(transferBuffer, j * 4);
                        }
                        break;
                    case InstrumentHardware.WaveformStorageFormat.double_waveform:
                        OTDRLogWaveform = new double[totalfileLength / 8];
                        for (int j = 0; j < (totalfileLength / 8); j++)
                        {
                            OTDRLogWaveform[j] = BitConverter.ToDouble(transferBuffer, j * 8);
                        }
                        break;
                }
            }
            else
            {
                returnValue = false;
            }
            return returnValue;
        }
    }
}
