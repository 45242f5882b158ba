/*
 * Builds and keeps up the screen state of a TDR waveform view made of a top chart and three zoom
 * charts. The constructor creates the backing file object and subscribes to application setting
 * changes. It also adds twenty event-marker lines, parked at X = 0, to each chart, and fills the
 * sub-menu and waveform-series collections. The first Loaded event reads the units, VOP format and
 * dB reference settings and loads the file once; later setting changes arrive through
 * SettingChanging and rewrite labels, cursor lines and the VOP display from the new value. All
 * parts share _tdrFile for ranges, cursors, gain, pulse and VOP, and use CurrentUnits with
 * CurrentLightConstant to turn sample positions into distance. Resizing rescales fonts, printing
 * snapshots the four charts into a PrintLayout, and the reset handler copies saved parameters back
 * into _tdrFile and redraws from them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Model.DataSeries;
using System.Collections.Generic;
using TrackerView.ViewModels;
using System.IO;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Resources;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals;
using System.Windows.Controls.Primitives;
using System.Configuration;
using SciChart.Data.Model;
using System.Windows.Media.Imaging;
using SciChart.Charting;
using TrackerView.Properties;
using System.Xml.Serialization;
using Xceed.Wpf.Toolkit;
using System.Drawing.Printing;
using System.Xml.Schema;
using static System.Windows.Media.Imaging.JpegBitmapEncoder;
using static System.Windows.Media.Imaging.BmpBitmapEncoder;
using System.Printing;
using SciChart.Charting.Visuals.RenderableSeries;

namespace TrackerView
{
    public partial class TDRFileView : UserControl
    {
        #region Fields

        /// <summary>
        /// Converts the value of LightConstantFeet from feet to metres by multiplying by 0.3048
        /// metres per foot.
        /// </summary>
        private double LightConstantMeters = LightConstantFeet * 0.3048;
        /// <summary>
        /// Separate left-edge sample positions for each of the three nanosecond resolutions; they
        /// are public, so code outside this view can read or change them.
        /// </summary>
        public int Pulse_Left_Edge_at05nsres = 1765;
        public int Pulse_Left_Edge_at1nsres = 1714;
        public int Pulse_Left_Edge_at2nsres = 1688;
        private double HRefLinePosition = 0.5;
        private bool movingRefereneLine = false;
        private bool dBRefLinesActive = false;
        private int[] pulseValues = new int[10];
        public bool CurrentUnits = false;
        /// <summary>
        /// Starts at the per-foot constant, and the constructor then rescales it by the file's
        /// resolution. Distance ranges multiply a sample offset by this value and by VOP.
        /// </summary>
        private double CurrentLightConstant = LightConstantFeet;
        /// <summary>
        /// The length of this array, 20, sets how many event-marker lines the constructor adds to
        /// each of the four charts.
        /// </summary>
        private int[] EventMarker = new int[20];
        public int AutoSearchSensitivitylevel = 0;
        private bool AutoSearchActive = false;
        private bool EventsActive = false;
        private List<OverlayListItem> OverlayFiles = new List<OverlayListItem>();
        /// <summary>
        /// Starts at -1, which no list position can have, so it refers to no entry of OverlayFiles.
        /// </summary>
        private int OverlayIndex = -1;
        private bool PanActive = false;
        private double PanReference = 0;
        /// <summary>
        /// The constructor fills this with Sub1 through Sub10 in order, so index 0 is Sub1 and
        /// index 9 is Sub10.
        /// </summary>
        private RepeatButton[] SubMenuButtons = new RepeatButton[10];
        private bool HideZoomActive = false;
        private bool VOPIncrementingByDecimal = false;
        /// <summary>
        /// Step used for VOP changes: 1 for the V/2 and whole-percent formats and 0.1 for the
        /// decimal-percent format. It is set both on load and when the VOPFormat setting changes.
        /// </summary>
        private double VOPincrementer = 1;
        private bool RangeBarUpdate = false;
        /// <summary>
        /// Ten series that the constructor groups into sampleDataSets in the order Wave0 to Wave9.
        /// </summary>
        private XyDataSeries<double, double> Wave0 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave1 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave2 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave3 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave4 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave5 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave6 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave7 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave8 = new XyDataSeries<double, double>();
        private XyDataSeries<double, double> Wave9 = new XyDataSeries<double, double>();
        private bool _isDragging = false;
        /// <summary>
        /// Once this is true, TopWaveform_OnLoaded skips loading the file. The Language branch of
        /// SettingChanging also sets it when the welcome view is shown.
        /// </summary>
        private bool LoadingDone = false;

        #endregion

        #region Constructor

        public TDRFileView()
        {
            InitializeComponent();

            // The file object is created before anything reads it, because a later constructor
            // step uses its nSecResolution.
            _tdrFile = new TDRFile();

            // From here on, every change to an application setting goes to SettingChanging, which
            // picks its work by setting name.
            Settings.Default.SettingChanging += SettingChanging;

            // Create annotations for all possible events 
            for (int i = 0; i < EventMarker.Length; i++)
            {
                // Create a new annotation for the top waveform
                TopWaveform.Annotations.Add(new VerticalLineAnnotation
                {
                    Stroke = new SolidColorBrush(Colors.Black),
                    StrokeThickness = 1,
                    X1 = 0,
                    XAxisId = SampleAxis.Id,
                    YAxisId = YAxis.Id,
                    Y1 = -50000,
                    Y2 = 50000,
                    IsEditable = false
                });

                // Create a new annotation for the Zoom1 waveform
                Zoom1Waveform.Annotations.Add(new VerticalLineAnnotation
                {
                    Stroke = new SolidColorBrush(Colors.Black),
                    StrokeThickness = 1,
                    X1 = 0,
                    XAxisId = SampleAxisZoom1.Id,
                    YAxisId = YAxisZoom1.Id,
                    Y1 = -50000,
                    Y2 = 50000,
                    IsEditable = false
                });

                // Create a new annotation for the Zoom2 waveform
                Zoom2Waveform.Annotations.Add(new VerticalLineAnnotation
                {
                    Stroke = new SolidColorBrush(Colors.Black),
                    StrokeThickness = 1,
                    X1 = 0,
                    XAxisId = SampleAxisZoom2.Id,
                    YAxisId = YAxisZoom2.Id,
                    Y1 = -50000,
                    Y2 = 50000,
                    IsEditable = false
                });

                // Create a new annotation for the Zoom3 waveform
                Zoom3Waveform.Annotations.Add(new VerticalLineAnnotation
                {
                    Stroke = new SolidColorBrush(Colors.Black),
                    StrokeThickness = 1,
                    X1 = 0,
                    XAxisId = SampleAxisZoom3.Id,
                    YAxisId = YAxisZoom3.Id,
                    Y1 = -50000,
                    Y2 = 50000,
                    IsEditable = false
                });
            }

            // The Pulse top menu and its first sub-button start as the current selections; other
            // handlers recolour and replace them.
            TopMenuSelection = TopPulse;
            SubMenuSelection = Sub1;

            SubMenuButtons[0] = Sub1;
            SubMenuButtons[1] = Sub2;
            SubMenuButtons[2] = Sub3;
            SubMenuButtons[3] = Sub4;
            SubMenuButtons[4] = Sub5;
            SubMenuButtons[5] = Sub6;
            SubMenuButtons[6] = Sub7;
            SubMenuButtons[7] = Sub8;
            SubMenuButtons[8] = Sub9;
            SubMenuButtons[9] = Sub10;

            ThemeManager.SetTheme(TopWaveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom1Waveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom2Waveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom3Waveform, "TopWaveformTheme");

            // Scales the per-foot constant by the sample resolution, so a resolution of 0.5 halves
            // it. A sample offset times this value and VOP then gives a distance.
            CurrentLightConstant = LightConstantFeet * _tdrFile.nSecResolution;

            // The position of each series in this list decides which series an index refers to.
            sampleDataSets = new List<XyDataSeries<double, double>> { Wave0, Wave1, Wave2, Wave3, Wave4, Wave5, Wave6, Wave7, Wave8, Wave9 };
        }

        #endregion

        #region Print methods

        /// <summary>
        /// Creates a print layout with all required waveforms and settings.
        /// </summary>
        /// <returns>The configured <see cref="PrintLayout"/>.</returns>
        private PrintLayout createPrintLayout()
        {
            PrintLayout printLayout = new PrintLayout();

            // Each chart is exported with its current zoom, cursors and annotations, so the
            // printout matches what is on screen at that moment.
            BitmapSource bitmap = TopWaveform.ExportToBitmapSource();
            BitmapSource bitmap_Zoom1 = Zoom1Waveform.ExportToBitmapSource();
            BitmapSource bitmap_Zoom2 = Zoom2Waveform.ExportToBitmapSource();
            BitmapSource bitmap_Zoom3 = Zoom3Waveform.ExportToBitmapSource();

            printLayout.Image_TopWaveform.Source = bitmap;
            printLayout.Image_Zoom1.Source = bitmap_Zoom1;
            printLayout.Image_Zoom2.Source = bitmap_Zoom2;
            printLayout.Image_Zoom3.Source = bitmap_Zoom3;

            printLayout.FileInfoLabel.Text = FindResource("FileInfoText") as string;
            // Only the file name goes into the printout, not its folder, with a localized prefix
            // and a space in front of it.
            printLayout.FileNameLabel.Text = (FindResource("FileNameText") as string) + ' ' + System.IO.Path.GetFileName(_tdrFile.filepath);

            // The pulse width is looked up at index currentPulse, so that index must lie within
            // _tdrFile.pulseValues; a table entry of 5 appends ": 5 ns" to the label.
            printLayout.PulseLabel.Text = (FindResource("PulseLabel") as string) + String.Format(": {0} ns", _tdrFile.pulseValues[_tdrFile.currentPulse]);

            // get the preferred format from the settings
            int preferredFormat = Settings.Default.VOPFormat;

            // Computing V/2 here also stores the value back into _tdrFile.vOver2. With VOP 66 and
            // CurrentUnits false: 66 × 983.57105643 × 0.5 / 100 ≈ 324.58, printed as "V/2: 325".
            // With CurrentUnits true: 66 × 299.792458 × 0.5 / 100 ≈ 98.93, printed as 99. A format
            // value that matches none of the three cases leaves the label as the layout created
            // it.
            if (preferredFormat == (int)VOPFormatType.VELFACT)
            {
                // V over 2 equals 1/2ns.  Current units is in feet so
                // the waveform is actually showing 0.6096ft or 7.315in.
                // This means v over 2 is 23320. 

                if (CurrentUnits)
                    _tdrFile.vOver2 = _tdrFile.VOP * 299.792458 * 0.5 / 100;
                else
                    _tdrFile.vOver2 = _tdrFile.VOP * 983.57105643 * 0.5 / 100;

                // let's round the vOver2 value.
                printLayout.VOPLabel.Text = string.Format("V/2: {0:0}", _tdrFile.vOver2);
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTINT)
            {
                // The {0:0} format rounds to a whole number, so 66.4 prints as "VOP: 66%", while
                // the decimal format below keeps one place, so 66.47 prints as 66.5%.
                printLayout.VOPLabel.Text = string.Format("VOP: {0:0}%", _tdrFile.VOP);
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTDEC)
            {
                printLayout.VOPLabel.Text = string.Format("VOP: {0:0.0}%", _tdrFile.VOP);
            }

            // Gain, filter, serial number and storage date are copied from labels already on
            // screen, so they carry whatever localized text those labels hold now.
            printLayout.VGainLabel.Text = (FindResource("VGainLabel") as string) + ": " + TopVGainL2.Text;
            printLayout.FilterLabel.Text = FilterLabel.Text;
            printLayout.SerialLabel.Text = SerialNumberLabel.Text;
            printLayout.StoredLabel.Text = StoreDateLabel.Text;
            printLayout.CommentsLabel.Text = FindResource("CommentsText") as string;
            printLayout.CommentsText.Text = _tdrFile.Comments;
            return printLayout;
        }

        #endregion

        #region Settings Events

        /// <summary>
        /// Called when app.config settings change.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">The event arguments.</param>
        private void SettingChanging(object sender, SettingChangingEventArgs e)
        {
            // A DataContext of another type makes this cast throw, and a null one makes the next
            // line throw. The cast runs on every setting change, even changes this method ignores.
            TDRFileViewModel viewModel = (TDRFileViewModel)this.DataContext;

            // A closed view ignores all setting changes, so none of the branches below touch its
            // controls.
            if (viewModel.Text == "Closed")
            {
                // do nothing.
            }

            // Turn off or on display of VOP or V/2 (vGain) based on unit selection
            // if units setting changes 
            else if (e.SettingName == "Units")
            {
                // SettingChanging is raised before the new value is stored, so the branches read
                // e.NewValue rather than Settings.Default.
                CurrentUnits = (bool)e.NewValue;

                // Labels are refreshed right after the units flag changes, so their distances use
                // the new unit.
                updateZoomLabels(true);

                // set display back to time
                setnSecResolution(_tdrFile.nSecResolution);

                // Distance zero is pinned at cursor 1. For example, xMin 1000, xMax 3000 and
                // Cursor1x 1200 give sample offsets from -200 to 1800, each multiplied by
                // CurrentLightConstant and VOP. This runs after setnSecResolution, so it uses
                // CurrentLightConstant as that call leaves it.
                DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP, (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
            }

            // turn on or off display of dB values in reflection and 
            // refection-loss lables based on new setting.
            else if (e.SettingName == "dBRLRef")
            {
                dBRefLinesActive = (bool)e.NewValue;

                // Turning the setting off does not remove the four dB lines. Each one is collapsed
                // to a one-sample horizontal segment at Y = -50000, the same value used as the
                // bottom end of the event-marker lines. Turning it on only calls updateZoomLabels.
                if (!dBRefLinesActive)
                {
                    // shrink the lines back to nothing
                    Cursor2_dB.X1 = 1;
                    Cursor2_dB.X2 = 2;

                    Cursor2_dB.Y1 = -50000;
                    Cursor2_dB.Y2 = -50000;

                    ZoomCursor2_dB.X1 = 1;
                    ZoomCursor2_dB.X2 = 2;

                    ZoomCursor2_dB.Y1 = -50000;
                    ZoomCursor2_dB.Y2 = -50000;

                    Cursor3_dB.X1 = 1;
                    Cursor3_dB.X2 = 2;

                    Cursor3_dB.Y1 = -50000;
                    Cursor3_dB.Y2 = -50000;

                    ZoomCursor3_dB.X1 = 1;
                    ZoomCursor3_dB.X2 = 2;

                    ZoomCursor3_dB.Y1 = -50000;
                    ZoomCursor3_dB.Y2 = -50000;
                }
                else
                {
                    updateZoomLabels(true);
                }
            }
            else if (e.SettingName == "VOPFormat")
            {
                // Each format sets the VOP button text and the VOP step, and highlights one of
                // Sub1, Sub2 or Sub3 in dark grey (80, 80, 80) while greying the other two. A
                // value that matches no format changes nothing.
                int preferredFormat = (int)e.NewValue;

                if (preferredFormat == (int)VOPFormatType.VELFACT)
                {
                    // V over 2 equals 1/2ns.  Current units is in feet so
                    // the waveform is actually showing 0.6096ft or 7.315in.
                    // This means v over 2 is 23320. 

                    if (CurrentUnits)
                        _tdrFile.vOver2 = _tdrFile.VOP * 299.792458 * 0.5 / 100;
                    else
                        _tdrFile.vOver2 = _tdrFile.VOP * 983.57105643 * 0.5 / 100;

                    // The newline splits the caption over two lines, so VOP 66 with CurrentUnits
                    // false shows "V/2" above "325".
                    TopVOP.Content = string.Format("V/2\n{0:0}", _tdrFile.vOver2);

                    VOPincrementer = 1;

                    Sub1.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                    Sub2.Background = Brushes.Gray;
                    Sub3.Background = Brushes.Gray;
                }
                else if (preferredFormat == (int)VOPFormatType.PERCENTINT)
                {
                    TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);

                    VOPincrementer = 1;

                    Sub1.Background = Brushes.Gray;
                    Sub2.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                    Sub3.Background = Brushes.Gray;
                }
                else if (preferredFormat == (int)VOPFormatType.PERCENTDEC)
                {
                    TopVOP.Content = string.Format("VOP\n{0:0.0}%", _tdrFile.VOP);
                    // Only the decimal-percent format steps by 0.1, which matches its one-decimal
                    // display.
                    VOPincrementer = .1;

                    Sub1.Background = Brushes.Gray;
                    Sub2.Background = Brushes.Gray;
                    Sub3.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                }
            }
            else if (e.SettingName == "Language")
            {
                // The welcome screen has no file data, so this only switches to the welcome panel
                // with texts in the new language. Setting LoadingDone here stops
                // TopWaveform_OnLoaded from loading a file later.
                if (viewModel.Text == "Welcome")
                {
                    viewModel.FilePath = FindResource("WelcomeText") as string;

                    TDRFile_Grid.Visibility = Visibility.Collapsed;
                    TDRFile_WelcomeView.Visibility = Visibility.Visible;

                    Welcome_Text.Text = String.Format("{0}\n{1}",
                        FindResource("WelcomeMessage1") as string,
                        FindResource("WelcomeMessage2") as string);
                    LoadingDone = true;
                }
                else
                {

                    // Each label bound to the file is rebuilt as its localized prefix, a space,
                    // and the value from _tdrFile or getFilterText.
                    string temp;

                    temp = FindResource("SerialNumberLabel") as string;
                    SerialNumberLabel.Text = temp + ' ' + _tdrFile.SerialNumber;

                    temp = FindResource("FilterLabel") as string;
                    FilterLabel.Text = temp + ' ' + getFilterText();

                    temp = FindResource("TimeDateStampLabel") as string;
                    StoreDateLabel.Text = temp + ' ' + _tdrFile.TimeDateStamp;

                    // Toggle buttons take the resource that matches their current state, so after
                    // a language change the zoom button still shows ShowZoomLabel while zoom is
                    // hidden.
                    if (HideZoomActive)
                    {
                        TopHideZoom.Content = FindResource("ShowZoomLabel") as string;
                    }
                    else
                    {
                        TopHideZoom.Content = FindResource("HideZoomLabel") as string;
                    }

                    if (!AutoSearchActive)
                    {
                        TopAutoSearch.Content = FindResource("AutoSearchLabel") as string;
                    }
                    else
                    {
                        TopAutoSearch.Content = FindResource("EraseEventsLabel") as string;
                    }

                    // We need to do the next part after the language content updates are done
                    // otherwise the sub menu updates before the language content updates are done.
                    if (TopMenuSelection == TopVOP)
                    {
                        setSubMenuText();             // display top line sublabels
                    }
                }
            }
        }

        #endregion

        #region Load and Resize Events

        private void OnTDRFileView_SizeChanged(object sender, RoutedEventArgs e)
        {
            // Choose a font that best fits the view size
            double newUpperTextPixelSize = TopPulse.ActualWidth;
            // Both sizes are read from the Pulse button's width.
            double newLowerTextPixelSize = TopPulse.ActualWidth;

            int newUpperzoomInfoFontSize = 24;
            int newLowerzoomInfoFontSize = 24;

            // Each ladder maps the width to a font size in steps of 2, from 8 up to a default of
            // 24. The second ladder's thresholds are 25 to 50 pixels higher than the first.
            if (newUpperTextPixelSize < 50)
                newUpperzoomInfoFontSize = 8;
            else if (newUpperTextPixelSize < 75)
                newUpperzoomInfoFontSize = 10;
            else if (newUpperTextPixelSize < 100)
                newUpperzoomInfoFontSize = 12;
            else if (newUpperTextPixelSize < 150)
                newUpperzoomInfoFontSize = 14;
            else if (newUpperTextPixelSize < 175)
                newUpperzoomInfoFontSize = 16;
            else if (newUpperTextPixelSize < 200)
                newUpperzoomInfoFontSize = 18;
            else if (newUpperTextPixelSize < 225)
                newUpperzoomInfoFontSize = 20;
            else if (newUpperTextPixelSize < 250)
                newUpperzoomInfoFontSize = 22;

            if (newLowerTextPixelSize < 100)
                newLowerzoomInfoFontSize = 8;
            else if (newLowerTextPixelSize < 125)
                newLowerzoomInfoFontSize = 10;
            else if (newLowerTextPixelSize < 150)
                newLowerzoomInfoFontSize = 12;
            else if (newLowerTextPixelSize < 175)
                newLowerzoomInfoFontSize = 14;
            else if (newLowerTextPixelSize < 200)
                newLowerzoomInfoFontSize = 16;
            else if (newLowerTextPixelSize < 225)
                newLowerzoomInfoFontSize = 18;
            else if (newLowerTextPixelSize < 250)
                newLowerzoomInfoFontSize = 20;
            else if (newLowerTextPixelSize < 275)
                newLowerzoomInfoFontSize = 22;

            // Because both widths are the same, the second ladder's size is never larger, so it
            // decides the result. For example, a width of 120 gives 14 and 10, and 10 is used
            // everywhere.
            int newzoomInfoFontSize = Math.Min(newUpperzoomInfoFontSize, newLowerzoomInfoFontSize);

            // Adjust the font size of the zoom info labels based on their parent size 
            Zoom1DistanceLabel.FontSize = newzoomInfoFontSize;
            Zoom2DistanceLabel.FontSize = newzoomInfoFontSize;
            Zoom3DistanceLabel.FontSize = newzoomInfoFontSize;

            Zoom2dBLabel.FontSize = newzoomInfoFontSize;
            Zoom3dBLabel.FontSize = newzoomInfoFontSize;

            Zoom2Distance_Minimized.FontSize = newzoomInfoFontSize;
            Zoom3Distance_Minimized.FontSize = newzoomInfoFontSize;

            Zoom2dB_Minimized.FontSize = newzoomInfoFontSize;
            Zoom3dB_Minimized.FontSize = newzoomInfoFontSize;

            // Adjust the font size of the top level buttons based on their parent size 
            TopPulse.FontSize = newzoomInfoFontSize;
            // The same size is applied to the zoom labels, the top buttons and all ten
            // sub-buttons.
            TopVGain.FontSize = newzoomInfoFontSize;
            TopRange.FontSize = newzoomInfoFontSize;
            TopVOP.FontSize = newzoomInfoFontSize;
            TopHPos.FontSize = newzoomInfoFontSize;
            TopAutoSearch.FontSize = newzoomInfoFontSize;
            TopHideZoom.FontSize = newzoomInfoFontSize;

            // Adjust the font size of the sub level buttons based on their parent size 
            Sub1.FontSize = newzoomInfoFontSize;
            Sub2.FontSize = newzoomInfoFontSize;
            Sub3.FontSize = newzoomInfoFontSize;
            Sub4.FontSize = newzoomInfoFontSize;
            Sub5.FontSize = newzoomInfoFontSize;
            Sub6.FontSize = newzoomInfoFontSize;
            Sub7.FontSize = newzoomInfoFontSize;
            Sub8.FontSize = newzoomInfoFontSize;
            Sub9.FontSize = newzoomInfoFontSize;
            Sub10.FontSize = newzoomInfoFontSize;
        }

        /// <summary>
        /// In WPF, Loaded can fire more than once, for example when the control is added to the
        /// visual tree again. Settings are re-read on every pass, but the file loads only on the
        /// first.
        /// </summary>
        private void TopWaveform_OnLoaded(object sender, RoutedEventArgs e)
        {
            CurrentUnits = Settings.Default.Units;
            int preferredFormat = Settings.Default.VOPFormat;
            dBRefLinesActive = Settings.Default.dBRLRef;

            // Uses the same steps as the VOPFormat branch of SettingChanging (1, 1 and 0.1); any
            // other value keeps the current step.
            if (preferredFormat == (int)VOPFormatType.VELFACT)
            {
                VOPincrementer = 1;
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTINT)
            {
                VOPincrementer = 1;
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTDEC)
            {
                VOPincrementer = .1;
            }

            if (!LoadingDone)
            {
                loadFromTDRFile();
                LoadingDone = true;
                // RangeBarUpdate becomes true only after the first file load.
                RangeBarUpdate = true;
            }
        }

        #endregion

        #region Save and Reset Waveform Events

        /// <summary>
        /// Resets the waveform to its saved state
        /// </summary>
        /// <param name="sender"> The source that raised the event</param>
        /// <param name="e"> The event arguments </param>
        public void OnResetWaveformToSavedState(object sender, RoutedEventArgs e)
        {

            // Reset the saved parameters to the TDRFile

            _tdrFile.xMax = _tdrFile.Saved_xMax;
            // Each live field gets its Saved_ counterpart. The resolution is not copied here; it
            // is passed to setnSecResolution after the waveforms are updated.
            _tdrFile.xMin = _tdrFile.Saved_xMin;
            _tdrFile.yMax = _tdrFile.Saved_yMax;
            _tdrFile.yMin = _tdrFile.Saved_yMin;

            _tdrFile.Cursor1x = _tdrFile.Saved_Cursor1x;
            _tdrFile.Cursor2x = _tdrFile.Saved_Cursor2x;
            _tdrFile.Cursor3x = _tdrFile.Saved_Cursor3x;

            _tdrFile.vGain = _tdrFile.Saved_vGain;
            _tdrFile.hGain = _tdrFile.Saved_hGain;

            _tdrFile.currentPulse = _tdrFile.Saved_currentPulse;
            _tdrFile.VOP = _tdrFile.Saved_VOP;

            // Update the waveforms
            UpdateWaveforms();
            setnSecResolution(_tdrFile.Saved_nSecResolution);

            // Cursor lines are vertical, so X1 and X2 both get the cursor's sample position.
            Cursor1.X1 = _tdrFile.Cursor1x;
            Cursor1.X2 = _tdrFile.Cursor1x;
            Cursor2.X1 = _tdrFile.Cursor2x;
            Cursor2.X2 = _tdrFile.Cursor2x;
            Cursor3.X1 = _tdrFile.Cursor3x;
            Cursor3.X2 = _tdrFile.Cursor3x;

            // The caption shows vGain / 2 for the top chart and 2 × vGain for the zooms. For
            // example, vGain 8 gives "4x/16x", or only "4x" when zoom is hidden. A vGain other
            // than the powers of two from 2 to 128 leaves the caption unchanged.
            setVerticalGain(_tdrFile.vGain);
            if (_tdrFile.vGain == 2)
                TopVGainL2.Text = HideZoomActive ? "1x" : "1x/4x";
            else if (_tdrFile.vGain == 4)
                TopVGainL2.Text = HideZoomActive ? "2x" : "2x/8x";
            else if (_tdrFile.vGain == 8)
                TopVGainL2.Text = HideZoomActive ? "4x" : "4x/16x";
            else if (_tdrFile.vGain == 16)
                TopVGainL2.Text = HideZoomActive ? "8x" : "8x/32x";
            else if (_tdrFile.vGain == 32)
                TopVGainL2.Text = HideZoomActive ? "16x" : "16x/64x";
            else if (_tdrFile.vGain == 64)
                TopVGainL2.Text = HideZoomActive ? "32x" : "32x/128x";
            else if (_tdrFile.vGain == 128)
                TopVGainL2.Text = HideZoomActive ? "64x" : "64x/256x";

            // Events stored with the file are added only when the file holds at least one.
            if (_tdrFile.IFD_Event_Count > 0) AddIFDEvents();


            // set the visible ranges for the waveform axes here..
            SampleAxis.AnimatedVisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            // Animated ranges move the top chart smoothly to the saved view. The distance range
            // uses the same cursor-1 origin as the Units branch of SettingChanging.
            DistanceAxis.AnimatedVisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP, (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);

            setZoomWaveformRanges();

            // Maps the visible span s onto the slider on a log scale: log((s - 100) / 175) /
            // log(131072) × 131072. A span of 275 gives 0, and a span of 175 × 131072 + 100 gives
            // 131072. A span of exactly 100 makes Math.Log return negative infinity, and a smaller
            // span makes it return NaN.
            double newValue = (Math.Log((_tdrFile.xMax - _tdrFile.xMin - 100) / 175.0) / Math.Log(131072)) * 65536 * 2;

            // Set the slider to visually indicate where the user is in the waveform
            RangeSlider.Value = newValue;

            updateZoomLabels(true);

            // The stored format is read directly here because no setting is changing at this
            // point.
            int preferredFormat = Settings.Default.VOPFormat;

            // update the format based on the user settings
            if (preferredFormat == (int)VOPFormatType.VELFACT)
            {
                // V over 2 equals 1/2ns.  Current units is in feet so
                // the waveform is actually showing 0.6096ft or 7.315in.
                // This means v over 2 is 23320. 

                if (CurrentUnits)
                    _tdrFile.vOver2 = _tdrFile.VOP * 299.792458 * 0.5 / 100;
                else
                    _tdrFile.vOver2 = _tdrFile.VOP * 983.57105643 * 0.5 / 100;

                TopVOP.Content = string.Format("V/2\n{0:0}", _tdrFile.vOver2);
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTINT)
            {
                TopVOP.Content = string.Format("VOP\n{0:0}%", _tdrFile.VOP);
            }
            else if (preferredFormat == (int)VOPFormatType.PERCENTDEC)
            {
                TopVOP.Content = string.Format("VOP\n{0:0.0}%", _tdrFile.VOP);
            }

            // Update buttons and menus
            TopMenuSelection.Background = Brushes.Gray;
            // The old selections are greyed before TopPulse becomes the current top menu, so only
            // one top button stays highlighted.
            SubMenuSelection.Background = Brushes.Gray;
            TopMenuSelection = TopPulse;
            TopMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

            TopPulseL2.Text = String.Format("{0} ns",
                _tdrFile.pulseValues[_tdrFile.currentPulse]);

            // Captions are written first; then the sub-button that matches the current state is
            // fetched and highlighted.
            setSubMenuText();             // display top line sublabels

            SubMenuSelection = getCurrentSelectedSubMenuButton();
            SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

            // reset all event markers to the left edge of the waveforms
            if (EventsActive)
            {
                // Only the first EventCount markers on each chart are moved. Each index is offset
                // past that chart's non-event annotations, so it reaches the marker lines the
                // constructor appended.
                for (int i = 0; i < EventCount; i++)
                {
                    TopWaveform.Annotations[i + TopWaveformNonEventAnnotations].X1 = 0;

                    Zoom1Waveform.Annotations[i + Zoom1NonEventAnnotations].X1 = 0;

                    Zoom2Waveform.Annotations[i + Zoom2NonEventAnnotations].X1 = 0;

                    Zoom3Waveform.Annotations[i + Zoom3NonEventAnnotations].X1 = 0;
                }

                EventsActive = false;
                TopAutoSearch.Content = FindResource("AutoSearchLabel") as string;
            }

            // Set the modifier to false, because otherwise it will result in a save option when closing
            TDRFileViewModel viewModel = (TDRFileViewModel)DataContext;
            viewModel.IsModified = false;
        }

        #endregion
    }
}
