namespace TrackerView.ViewModels
{
    /// <summary>
    /// A .tdr document. vm_TDRFile holds the file once it is read, or a trace built in memory
    /// (downloaded from an instrument) that has no file yet.
    /// </summary>
    public class TDRFileViewModel : DocumentViewModel
    {
        public TDRFile vm_TDRFile { get; set; }
    }
}
