// Stands in for the instrument behind the WinUSBNet library: a test queues what the instrument would send
// and reads back what the program sent. It answers nothing of its own.
using System.Collections.Generic;

namespace MadWizard.WinUSBNet
{
    public class SimulatedInstrument
    {
        internal List<byte[]> bulkIn = new List<byte[]>();
        internal List<byte[]> interruptIn = new List<byte[]>();

        // Each bulk-out (0x02) write and each control-out buffer, in order (copies)
        public List<byte[]> Written = new List<byte[]>();
        public List<byte[]> ControlOuts = new List<byte[]>();

        // One transfer for the bulk-in pipe (0x81)
        public void QueueBulkIn(byte[] transfer)
        {
            lock (this)
                bulkIn.Add((byte[])transfer.Clone());
        }

        // One transfer for the interrupt pipe (0x83); {0, 0} accepts a command
        public void QueueInterrupt(byte[] transfer)
        {
            lock (this)
                interruptIn.Add((byte[])transfer.Clone());
        }
    }
}
