namespace TrackerView
{
    /// <summary>
    /// What an event found on an optical trace is taken to be.
    /// </summary>
    public enum OTDR_Event_Type
    {
        Event_none,
        Event_Connector,
        Event_Connector_APC,
        Event_Splitter,
        Event_EndOfCable
    }
}
