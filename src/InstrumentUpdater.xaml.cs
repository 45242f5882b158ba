/*
 * Runs a firmware update for a connected instrument on a background thread while this window shows
 * progress. The thread opens the USB device and asks it for its hardware details, which decide the
 * firmware file, the revision file and the server location. It then compares the revision stored
 * on disk with the one the server reports, and downloads the firmware when the server's is higher.
 * Finally, any local firmware file is sent to the device. Every label change is marshalled to the
 * UI thread through the Dispatcher.
 */
using System;
using System.IO;
using System.Windows;
using System.Net.Http;


namespace TrackerView
{
    /// <summary>
    /// Interaction logic for InstrumentUpdater.xaml
    /// </summary>
    public partial class InstrumentUpdater : Window
    {
        public InstrumentUpdater()
        {
            InitializeComponent();

            // The device talk and the HTTP calls block, so they run off the UI thread. Because of
            // that, every control access below goes through Dispatcher.Invoke.
            System.Threading.Thread updateThread = new System.Threading.Thread(() =>
            {
                UpdateProcess();
            });
            // A background thread does not keep the process alive, so closing the app mid-update
            // ends the thread with it.
            updateThread.IsBackground = true;
            updateThread.Start();
        }
        private int UpdateProcess()
        {
            int LocalRevNumber = 0;
            int OnlineRevNumber = 0;
            int result = 0;

            string InstrumentText = "Connected Instrument: ";
            string FirmwareFileName;
            string FirmwareRevNumberName;
            string FirmwareFilesURL;
                                  
            Springbok_USB_Device Instrument = new Springbok_USB_Device();


            if (Instrument.openUSBDevice())
            {
                // A null reply leaves the serial empty, which sends control into the fallback
                // query below.
                InstrumentHardware hardware = Instrument.UFTP_Get_Hardware_Info();
                string serialNumber = String.Empty;
                if(hardware != null)
                    serialNumber = hardware.getSerialString();

                if(serialNumber.Length == 0)
                {
                    // Fallback for an instrument whose hardware reply gave no serial. A successful
                    // serial query builds default hardware with Processor 0, so that processor's
                    // firmware names and location are used.
                    if(Instrument.UFTP_Get_Serial_Number() == true)
                    {
                        serialNumber = Instrument.instrumentSerialNumber;
                        hardware = new InstrumentHardware();
                        hardware.Processor = 0;
                    }
                }
                // Reached only when the hardware query returned null and the serial fallback also
                // failed.
                if (hardware == null)
                {
                    // Neither reply names the instrument, so there is no firmware to pick for it
                    Instrument.closeUSBDevice();
                    this.Dispatcher.Invoke(() => Instrument_Detected_Label.Text += "Not Found");
                    return result;
                }

                // All three names come from the hardware, so each processor type gets its own
                // firmware file, revision file and server location.
                FirmwareFileName = hardware.getFirmwareFileName();
                FirmwareRevNumberName = hardware.getFirmwareRevNumberName();
                FirmwareFilesURL = hardware.getFirmwareFilesURL();
                InstrumentText += hardware.getInstrumentText();

                this.Dispatcher.Invoke(() =>
                {
                    Instrument_Detected_Label.Text = InstrumentText;
                });

                string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string TrackerViewPath = @"TrackerView";
                string TrackerViewFirmwarePath = @"TrackerFirmware";
                // Gives Documents\TrackerView\TrackerFirmware. CreateDirectory does nothing if the
                // folder already exists.
                string firmwarePath = Path.Combine(myDocumentsPath, TrackerViewPath, TrackerViewFirmwarePath);
                System.IO.DirectoryInfo di = System.IO.Directory.CreateDirectory(firmwarePath);

                // Next we check the local firmware rev number
                string localFirmwareRevNumberPath = Path.Combine(myDocumentsPath, firmwarePath, FirmwareRevNumberName);
                // firmwarePath is already rooted, so Path.Combine drops myDocumentsPath here. For
                // example, "rev.txt" becomes firmwarePath\rev.txt.
                string localFirmwareFilePath = Path.Combine(myDocumentsPath, firmwarePath, FirmwareFileName);
                LocalRevNumber = hardware.getTrackerFirmwareRev(localFirmwareRevNumberPath);

                this.Dispatcher.Invoke(() =>
                {
                    Local_Firmware_Label.Visibility = Visibility.Visible;
                    Local_Firmware_Label.Text = Local_Firmware_Label.Text + LocalRevNumber.ToString();
                });

                // Then check the server side
                try
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; Trident/6.0)");
                        // The server location and file name are joined by plain concatenation, so
                        // the location has to end with its own separator. .Result blocks this
                        // thread, and its failures arrive wrapped in AggregateException.
                        HttpResponseMessage response = httpClient.GetAsync(FirmwareFilesURL + FirmwareRevNumberName).Result;
                        response.EnsureSuccessStatusCode();
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        // A non-numeric body throws FormatException. The catch filter below takes
                        // it, which skips the download.
                        OnlineRevNumber = Int32.Parse(responseBody);
                    }
                    
                    this.Dispatcher.Invoke(() =>
                    {
                        Server_Firmware_Label.Text = Server_Firmware_Label.Text + OnlineRevNumber.ToString();
                        Server_Firmware_Label.Visibility = Visibility.Visible;
                    });

                    // Only a strictly higher revision downloads. For example, local 5 and online 6
                    // downloads, while 6 and 6 skips.
                    if (OnlineRevNumber > LocalRevNumber)
                    {

                        using (HttpClient httpClient = new HttpClient())
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; Trident/6.0)");

                            try
                            {
                                // Get the response message
                                HttpResponseMessage response_message = httpClient.GetAsync(FirmwareFilesURL + FirmwareFileName, HttpCompletionOption.ResponseHeadersRead).Result;

                                if (response_message.IsSuccessStatusCode)
                                    using (Stream ms = response_message.Content.ReadAsStreamAsync().Result)
                                    {
                                        // Kept apart until it is whole, so a broken download leaves no truncated file to send
                                        string newFirmwareFilePath = localFirmwareFilePath + ".part";
                                        using (FileStream fileStream = File.Open(newFirmwareFilePath, FileMode.Create))
                                        {
                                            ms.CopyTo(fileStream);
                                        }
                                        // Overwrite replaces the previous firmware. The revision
                                        // file is written only after this, so an interrupted
                                        // download keeps the old revision and a later run tries
                                        // again.
                                        File.Move(newFirmwareFilePath, localFirmwareFilePath, true);
                                        Console.WriteLine("File downloaded successfully to " + localFirmwareFilePath);
                                        // update the local revision number
                                        hardware.setTrackerFirmwareRev(localFirmwareRevNumberPath, OnlineRevNumber);
                                    }
                                else
                                    Console.WriteLine(string.Format("Error: {0}", response_message.StatusCode));

                            }
                            catch (HttpRequestException e)
                            {
                                Console.WriteLine("\nException Caught!");
                                Console.WriteLine("Message :{0} ", e.Message);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is AggregateException || ex is HttpRequestException || ex is FormatException)
                {
                }

                // The caught failures above all fall through to here. As a result, an older local
                // file is still sent when the server check or the download failed.
                if (File.Exists(localFirmwareFilePath) == true)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        SentToDevice_Label.Visibility = Visibility.Visible;
                    });
                    // The send's result only decides whether the done label appears.
                    if (Instrument.UFTP_Send_Firmware_File(localFirmwareFilePath))
                        this.Dispatcher.Invoke(() =>
                        {
                            Done_Label.Visibility = Visibility.Visible;
                        });
                }

                Instrument.closeUSBDevice();
            }
            else
                this.Dispatcher.Invoke(() =>
                {
                    // The USB device could not be opened, so the update stops here without any
                    // file or server access.
                    Instrument_Detected_Label.Text = Instrument_Detected_Label.Text +
                        "Not Found";
                });


            return result;
        }

    }
}
