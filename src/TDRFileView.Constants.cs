using System.Windows.Controls;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for TDRFileView.xaml
    /// </summary>
    public partial class TDRFileView : UserControl
    {
    /// <summary>
    /// Each count is how many annotations on that pane are permanent rather than event markers, so
    /// it must match the annotations actually added to the pane.
    /// </summary>
    static int TopWaveformNonEventAnnotations = 6;  // <---Update this anytime you add a persistant annotation to the Top waveform
    static int Zoom1NonEventAnnotations = 2;        // <---Update this anytime you add a persistant annotation to the Zoom1 waveform.
    static int Zoom2NonEventAnnotations = 4;        // <---Update this anytime you add a persistant annotation to the Zoom2 waveform
    static int Zoom3NonEventAnnotations = 4;        // <---Update this anytime you add a persistant annotation to the Zoom3 waveform


    static double LightSpeed = 0.983571056;                 // speed of light in a vacuum
    /// <summary>
    /// Half the round-trip light distance per nS, divided by 100, converts a pulse time in nS to a
    /// one-way distance.
    /// </summary>
    static double LightConstantFeet = (LightSpeed / 2) / 100;   // conversation change from nS to feet
    /// <summary>
    /// 0x10000 is 65536, one past the largest unsigned 16-bit index.
    /// </summary>
    static int maxX = 0x10000;
    static short minX = 1500;
    /// <summary>
    /// The saved Y range spans 16384 counts, from -6192 to 10192.
    /// </summary>
    static short minY = -6192;    // Y axis min limit saved
    static short maxY = 10192;  // Y axis max limit saved
    }

}
