namespace TrackerView.ViewModels
{
    /// <summary>
    /// A .sbk or .csv OTDR document. vm_OTDRFile holds the file once it is read, or a trace
    /// downloaded from an instrument.
    /// </summary>
    public class OTDRFileViewModel : DocumentViewModel
    {
        public OTDRFile vm_OTDRFile { get; set; }
    }
}
