namespace TrackerView
{
    /// <summary>
    /// Values of TDRFile.InstrumentType for each instrument model.
    /// </summary>
    public static class InstrumentProfiles
    {
        // LP4320 pairs its pulses like the TeleTracker (3), T4100 has the nine Pro_V3 pulses (6); the four T300x are the 0.5 ns-only types left.
        public const int T3001_Legacy = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Jr;
        public const int T3002 = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Tracker;
        public const int T3001G_Legacy = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro;
        public const int T3002G = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro_V2;
        public const int LP4320 = (int)TDRFile.InstrumentTypeEnum.InstrumentType_TeleTracker;
        public const int T4100 = (int)TDRFile.InstrumentTypeEnum.InstrumentType_Pro_V3;
    }
}
