// Stand-in for the WinUSBNet library's USBException: what a pipe throws when the device does not answer in time,
// here when the test queued nothing to read.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message) : base(message)
        {
        }
    }
}
