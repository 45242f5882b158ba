namespace TrackerView
{
    /// <summary>
    /// Pulse indices (rows of TDRFile.waveformSamples) that belong to each resolution.
    /// </summary>
    public static class PulseProfile
    {
        // The first pulse of each pair at 0.5, 1 and 2 ns.
        public const int NAR = 0;
        public const int MED = 2;
        public const int WIDE = 4;

        /// <summary>
        /// Pulses 0 to 3 are sampled at 0.5 ns, 4 to 6 at 1 ns and 7 to 8 at 2 ns (Sub1 to Sub9).
        /// </summary>
        public enum T4100_PulseProfile
        {
            NARROW125 = 3,
            MEDIUM250 = 4,
            MEDIUM500 = 5,
            MEDIUM750 = 6,
            WIDE1000 = 7,
            WIDE1500 = 8
        }
    }
}
