// Stand-in for the WinUSBNet library's USBDevice and USBInterface, and for the instrument on the cable:
// the only device there is is a SimulatedInstrument a test attaches.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBDevice : IDisposable
    {
        private static SimulatedInstrument attached = null;

        public USBInterface[] Interfaces;
        public int ControlPipeTimeout { get; set; }
        private SimulatedInstrument instrument;

        private USBDevice(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
            Interfaces = new USBInterface[] { new USBInterface(instrument) };
        }

        // Plugs a simulated instrument in; GetSingleDevice finds it from then on
        public static void Attach(SimulatedInstrument instrument)
        {
            attached = instrument;
        }

        public static void Detach()
        {
            attached = null;
        }

        // null when no instrument is attached
        public static USBDevice GetSingleDevice(string guidString)
        {
            SimulatedInstrument instrument = attached;
            if (instrument == null)
                return null;
            return new USBDevice(instrument);
        }

        public void ControlOut(byte requestType, byte request, int value, int index, byte[] buffer, int length)
        {
            byte[] sent = new byte[length];
            Array.Copy(buffer, sent, length);
            lock (instrument)
                instrument.ControlOuts.Add(sent);
        }

        public void Dispose()
        {
        }
    }

    public class USBInterface
    {
        public USBPipeCollection Pipes;

        internal USBInterface(SimulatedInstrument instrument)
        {
            Pipes = new USBPipeCollection(new USBPipe[] {
                new USBPipe(instrument, 0x81), new USBPipe(instrument, 0x02), new USBPipe(instrument, 0x83) });
        }
    }
}
