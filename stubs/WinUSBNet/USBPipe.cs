// Stand-in for the WinUSBNet library's pipes: 0x81 bulk in, 0x02 bulk out, 0x83 interrupt in,
// served by the attached SimulatedInstrument instead of a device.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MadWizard.WinUSBNet
{
    public class USBPipe
    {
        public byte Address { get; private set; }
        public USBPipePolicy Policy { get; private set; }
        private SimulatedInstrument instrument;

        internal USBPipe(SimulatedInstrument instrument, byte address)
        {
            this.instrument = instrument;
            Address = address;
            Policy = new USBPipePolicy();
        }

        public int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        // One read takes from one queued transfer only; what does not fit stays for the next read
        public int Read(byte[] buffer, int offset, int length)
        {
            lock (instrument)
            {
                List<byte[]> queue = Address == 0x83 ? instrument.interruptIn : instrument.bulkIn;
                // An empty queue throws at once here, whereas WinUSBNet waits for data, up to
                // PipeTransferTimeout when one is set, before throwing; that timeout is never
                // read.
                if (queue.Count == 0)
                    throw new USBException("Pipe 0x" + Address.ToString("X2") + " timed out: nothing to read.");
                byte[] transfer = queue[0];
                int count = Math.Min(length, transfer.Length);
                Array.Copy(transfer, 0, buffer, offset, count);
                if (count < transfer.Length)
                    queue[0] = transfer[count..];
                else
                    queue.RemoveAt(0);
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int length)
        {
            byte[] sent = new byte[length];
            Array.Copy(buffer, offset, sent, 0, length);
            lock (instrument)
                instrument.Written.Add(sent);
        }
    }

    public class USBPipePolicy
    {
        public int PipeTransferTimeout { get; set; }
    }

    public class USBPipeCollection : IEnumerable<USBPipe>
    {
        private USBPipe[] pipes;

        internal USBPipeCollection(USBPipe[] pipes)
        {
            this.pipes = pipes;
        }

        public IEnumerator<USBPipe> GetEnumerator()
        {
            return ((IEnumerable<USBPipe>)pipes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return pipes.GetEnumerator();
        }
    }
}
