/*
 * Polls for a USB instrument every five seconds on a System.Threading.Timer, whose callbacks run
 * on thread-pool threads. The first check runs at once on construction. StopTimer suspends
 * polling, and StartTimer resumes it with an immediate check.
 */
using System;
using System.Threading;
using System.Windows;

namespace TrackerView
{
    public class TimerManager
    {
        public Timer usbCheckTimer;
        public USBDeviceChecker usbDeviceChecker;

        public TimerManager()
        {
            // The checker keeps this manager so it can stop polling once a device opens.
            usbDeviceChecker = new USBDeviceChecker(this);
            usbCheckTimer = new Timer(usbDeviceChecker.CheckForUSBDevice, null, 0, 5000);
        }

        public void StopTimer()
        {
            usbCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Console.WriteLine("Timer stopped by TimerManager.");
        }

        public void StartTimer()
        {
            usbCheckTimer.Change(0, 5000);
            Console.WriteLine("Timer started by TimerManager.");
        }
    }
}
