namespace TrackerView
{
    /// <summary>
    /// The common base of the trace files the program opens (TDRFile and OTDRFile).
    /// </summary>
    public class SpringbokFileType
    {
    }
}
