/*
 * Checks for an attached instrument from the timer callback, reads its hardware information and,
 * if an update is reported, asks the user in the chosen language whether to start the firmware
 * updater. It derives from Window for its resource dictionary and Dispatcher, which FindResource
 * and the prompt use.
 */
using System;
using System.Windows;

namespace TrackerView
{
    public class USBDeviceChecker : System.Windows.Window
    {
        private TimerManager timerManager;

        public USBDeviceChecker(TimerManager manager)
        {
            timerManager = manager;
            var languageResource = new ResourceDictionary();
            int selectedLanguage = TrackerView.Properties.Settings.Default.Language;
            // Language settings 0 to 5 each pick a string table. Any other value falls back to the
            // same default table as 0.
            switch (selectedLanguage)
            {
                case 0:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.xaml", UriKind.Relative);
                    break;
                case 1:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.pl-PL.xaml", UriKind.Relative);
                    break;
                case 2:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.cs-CZ.xaml", UriKind.Relative);
                    break;
                case 3:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.sk-SK.xaml", UriKind.Relative);
                    break;
                case 4:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.de-DE.xaml", UriKind.Relative);
                    break;
                case 5:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.fr-FR.xaml", UriKind.Relative);
                    break;
                default:
                    languageResource.Source = new Uri("..\\Resources\\StringResources.xaml", UriKind.Relative);
                    break;
            }
            // Merging into this window's own resources lets FindResource in CheckForUSBDevice find
            // the update prompt's strings.
            this.Resources.MergedDictionaries.Add(languageResource);
        }

        public void CheckForUSBDevice(Object state)
        {

            // Each tick builds a fresh device object. If it does not open, the tick does nothing
            // more.
            Springbok_USB_Device m_USBDevice = new Springbok_USB_Device();
            if (m_USBDevice.openUSBDevice())
            {
                // Polling stops as soon as a device opens, and nothing in this class starts it
                // again.
                timerManager.StopTimer();
                InstrumentHardware hardware = m_USBDevice.UFTP_Get_Hardware_Info();
                // With no hardware information, the device is closed and no update check is made.
                if (hardware == null)
                {
                    if (m_USBDevice != null)
                        m_USBDevice.closeUSBDevice();
                    return;
                }

                if (hardware.CheckForUpdate())
                {
                    if (m_USBDevice != null)
                        m_USBDevice.closeUSBDevice();

                    // The device is closed before the prompt, so it is not held open while the
                    // user decides. Since the timer callback runs off the UI thread, the box is
                    // shown through this window's Dispatcher.
                    MessageBoxResult result = Dispatcher.Invoke(() => MessageBox.Show((FindResource("UpdateAvailable1") as string) + "\n\n" +
                                            FindResource("UpdateAvailable2")?.ToString(),
                                            FindResource("UpdateFirmwareLabel") as string, MessageBoxButton.YesNo, MessageBoxImage.Question));

                    if (result == MessageBoxResult.Yes)
                    {
                        // start the update wizard on the main thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The updater window is created and shown on the application's
                            // dispatcher thread.
                            InstrumentUpdater updater = new InstrumentUpdater();
                            updater.Show();
                        });
                    }
                }
                else
                {
                    if (m_USBDevice != null)
                        m_USBDevice.closeUSBDevice();
                }

            }
        }
    }




}
