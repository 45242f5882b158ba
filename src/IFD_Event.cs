using SciChart.Charting.Visuals.RenderableSeries;

namespace TrackerView
{
    /// <summary>
    /// One event stored with a trace: 126 samples for one pulse, placed at eventStartPosition.
    /// The render series stay null until the view first shows the event.
    /// </summary>
    public class IFD_Event
    {
        public int pulse;
        public int eventStartPosition;
        public int[] eventSamples = new int[126];
        public bool isVisible;

        public FastLineRenderableSeries renderSeriesTop;
        public FastLineRenderableSeries renderSeriesZ1;
        public FastLineRenderableSeries renderSeriesZ2;
        public FastLineRenderableSeries renderSeriesZ3;

        /// <summary>
        /// Reads one 256-byte block as TDRFile writes it: bytes 0 to 1 the pulse, bytes 2 to 3 the
        /// start position, then 126 samples, all 16-bit big-endian.
        /// </summary>
        public void parseIFDByteBuffer(byte[] buffer)
        {
            pulse = (buffer[0] << 8) | buffer[1];
            eventStartPosition = (buffer[2] << 8) | buffer[3];

            for (int i = 0; i < 126; i++)
            {
                eventSamples[i] = (buffer[4 + i * 2] << 8) | buffer[4 + i * 2 + 1];
            }
        }
    }
}
