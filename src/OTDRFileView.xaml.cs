/*
 * Shows one stored OTDR trace. It takes the trace from the viewmodel or reads a .csv or .sbk file,
 * smooths the log-domain samples with a moving average, estimates the noise floors and the launch
 * sample, and marks events. The result is plotted on a top SciChart chart plus three zoom charts
 * centred on three cursors. Every handler reads and writes the one OTDRFile in _otdrFile, which
 * the viewmodel also holds. Loading must filter, then take the noise floors, then the launch
 * sample, then search for events, because each step reads the previous step's output. Top menu
 * buttons choose what the sub buttons do, and SetModified marks the viewmodel changed only after
 * loading.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using TrackerView.ViewModels;
using SciChart.Charting;

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for OTDRFileView.xaml
    /// </summary>
    public partial class OTDRFileView : UserControl
    {
        /// <summary>
        /// The trace every handler works on. The constructor's empty instance only supplies a
        /// sample resolution until loadFromOTDRFile replaces it with the viewmodel's object. After
        /// that, edits to cursors, IOR and comments land on the same object the viewmodel holds.
        /// </summary>
        private OTDRFile _otdrFile;
        /// <summary>
        /// The top menu button whose mode is active. The sub-button, highlight and label code
        /// compare it by reference to pick their behaviour. Starts as TopVGain.
        /// </summary>
        private Button TopMenuSelection;
        /// <summary>
        /// The sub button currently highlighted. SubMenuButtonAction keeps the previous one so it
        /// can turn it back to gray.
        /// </summary>
        private RepeatButton SubMenuSelection;
        private static double LightSpeed = 0.983571056; //feet per nano second
        /// <summary>
        /// Static, so the reassignment in setnSecResolution is seen by every instance of this view.
        /// With the initial value: 0.983571056 / 2 / 100 = 0.00491785528.
        /// </summary>
        private static double LightConstantFeet = LightSpeed / 2.0 / 100.0; //c*k/2 for dx component of differential path length 2ndx.
        /// <summary>
        /// Taken from the static feet constant when the view is built (0.00491785528 * 0.3048 ≈
        /// 0.00149896) and recomputed by setnSecResolution.
        /// </summary>
        private double LightConstantMeters = LightConstantFeet * 0.3048;
        /// <summary>
        /// Holds the feet or the metre constant, as chosen by CurrentUnits in setnSecResolution.
        /// The constructor scales it by the default model's sample resolution.
        /// </summary>
        private double CurrentLightConstant = LightConstantFeet;
        /// <summary>
        /// True selects metres. The ruler and label code multiply by 3.28084 only when this is
        /// false, and the event distances multiply by 0.3048 only when it is true.
        /// </summary>
        public bool CurrentUnits = false;   // metric?


        /// <summary>
        /// Upper bound of the horizontal view, in samples, for the range slider, range buttons and
        /// position arrows. Loading replaces it with the trace's sample count.
        /// </summary>
        private uint maxX = 65536; // maximum x position (samples)
        /// <summary>
        /// Lower view bound. Loading sets it to the launch sample found by
        /// WaveformUtils_TxStartPosition, so the slider, range buttons and left arrow never start a
        /// view before the launch.
        /// </summary>
        private uint minX = 1500; // minimum x position (samples)
        private static short minY = -45; // min and max dB for the waveform
        private static short maxY = 0;

        /// <summary>
        /// If the slider assignment made during loading raises ValueChanged while this is still
        /// false, the handler only sets it to true and leaves the view alone.
        /// </summary>
        private bool RangeBarUpdate = false;        // Controls whether the range bar generates an event.
                                                    // .. It needs to absorb other peoples actions.

        private bool _isDragging = false; // Used for dragging the cursor
        /// <summary>
        /// When true, mouse press, move and release store the sample value under the pointer in
        /// PanReference instead of moving a cursor.
        /// </summary>
        private bool PanActive = false;
        /// <summary>
        /// The sample-axis value last taken from the pointer in pan mode.
        /// </summary>
        private double PanReference = 0;
        /// <summary>
        /// Set between MovingRefStarted and MovingRefEnded. While it is true the mouse handlers
        /// neither pan nor move cursors, so dragging the reference line leaves the cursors in
        /// place.
        /// </summary>
        private bool movingRefereneLine = false;

        /// <summary>
        /// Starts false, but TopWaveform_OnLoaded calls onHideZoomButtonClicked once after loading,
        /// which flips it to true. The view therefore opens with the zoom charts minimized, and the
        /// gain labels show a single factor.
        /// </summary>
        private bool HideZoomActive = false;

        /// <summary>
        /// Sub1 to Sub10 in order, filled in the constructor.
        /// </summary>
        private RepeatButton[] SubMenuButtons = new RepeatButton[10];

        /// <summary>
        /// Stays false during loadFromOTDRFile, so the gain and range calls made there do not mark
        /// the file modified through SetModified. TopWaveform_OnLoaded sets it once a trace or a
        /// path exists.
        /// </summary>
        private bool LoadingDone = false;

        /// <summary>
        /// The number of annotations ahead of the event markers in each chart's collection. Event k
        /// sits at index k + 6 on the top chart, k + 2 on Zoom1, and k + 4 on Zoom2 and Zoom3. The
        /// constructor appends the 128 markers after these, so the counts must match what each
        /// chart holds before that.
        /// </summary>
        private static int TopWaveformNonEventAnnotations = 6;
        private static int Zoom1NonEventAnnotations = 2;
        private static int Zoom2NonEventAnnotations = 4;
        private static int Zoom3NonEventAnnotations = 4;

        /// <summary>
        /// True while the markers show found events. Loading sets it after placing them, and the
        /// Auto Search button toggles it.
        /// </summary>
        private bool AutoSearchActive = false;
        /// <summary>
        /// The Y1 the reference line had before it was last parked; OnToggleRef puts it back. It is
        /// 0.5 until the line is first parked.
        /// </summary>
        private double HRefLinePosition = 0.5;

        /// <summary>
        /// One series bound to all four line series, so a single append or clear updates every
        /// chart at once.
        /// </summary>
        private XyDataSeries<double, double> Wave0 = new XyDataSeries<double, double>();

        public OTDRFileView()
        {
            // Creates the named charts, axes and buttons used below; they are null before this
            // call.
            InitializeComponent();

            // Gives FileSettings a value for the resolution read at the end of the constructor.
            // loadFromOTDRFile later replaces this object.
            _otdrFile = new OTDRFile();

            // Settings.Default is application-wide, so every setting change in the application
            // reaches SettingChanging on this view, which then filters by name.
            TrackerView.Properties.Settings.Default.SettingChanging += SettingChanging;

            // Appends 128 event markers to each chart, the same cap the event loops use. Each
            // marker starts at sample 0 and cannot be dragged. Its Y1 and Y2 at ±50000 lie far
            // outside any dB range shown.
            for (int x = 0; x < 128; x++)
            {
                TopWaveform.Annotations.Add(new VerticalLineAnnotation { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 1, X1 = 0, XAxisId = SampleAxis.Id, YAxisId = YAxis.Id, Y1 = -50000, Y2 = 50000, IsEditable = false });
                Zoom1Waveform.Annotations.Add(new VerticalLineAnnotation { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 1, X1 = 0, XAxisId = SampleAxisZoom1.Id, YAxisId = YAxisZoom1.Id, Y1 = -50000, Y2 = 50000, IsEditable = false });
                Zoom2Waveform.Annotations.Add(new VerticalLineAnnotation { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 1, X1 = 0, XAxisId = SampleAxisZoom2.Id, YAxisId = YAxisZoom2.Id, Y1 = -50000, Y2 = 50000, IsEditable = false });
                Zoom3Waveform.Annotations.Add(new VerticalLineAnnotation { Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 1, X1 = 0, XAxisId = SampleAxisZoom3.Id, YAxisId = YAxisZoom3.Id, Y1 = -50000, Y2 = 50000, IsEditable = false });
            }

            // VGain is the initial menu, with its first sub button selected. Loading recomputes
            // the selected sub button from the file's gain.
            TopMenuSelection = TopVGain;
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

            // All four charts share one theme, so the zoom charts look like the top chart.
            ThemeManager.SetTheme(TopWaveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom1Waveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom2Waveform, "TopWaveformTheme");
            ThemeManager.SetTheme(Zoom3Waveform, "TopWaveformTheme");

            // Uses the default model's resolution; setnSecResolution replaces this value during
            // loading.
            CurrentLightConstant = LightConstantFeet * _otdrFile.FileSettings.SampleResolution;

            // Fills the sub buttons for the VGain menu. HideZoomActive is still false here, so
            // they read 1x/4x to 64x/256x.
            setSubMenuText();
        }

        private void SettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            // DataContext must be an OTDRFileViewModel. Any other type makes the cast throw
            // InvalidCastException, and a null DataContext makes thevm.Text throw.
            OTDRFileViewModel thevm = (OTDRFileViewModel)this.DataContext;
            if (thevm.Text == "Closed") // Don't allow the settings to do anything if there is no selected file.
            {
                // do nothing - possibly shutting off the view.
            }
            else if (e.SettingName == "Units")      // Only care about a units setting.
            {
                // SettingChanging is raised before the new value is stored, so the value comes
                // from e.NewValue and not from Settings.Default. The labels, the light constant
                // and the ruler are then rebuilt in the new unit.
                CurrentUnits = (bool)e.NewValue;
                updateZoomLabels();
                setnSecResolution(_otdrFile.FileSettings.SampleResolution);
                setTickMarkRange(false);
            }
            else if (e.SettingName == "Language")   // Handle a language change.
            {
                // Update labels.
                string labelText = this.FindResource("SerialNumberLabel") as string;
                // Each label is rebuilt from its resource text plus the value, rather than
                // appended to as during loading, so the value appears only once.
                SerialNumberLabel.Text = labelText + " " + _otdrFile.SerialNumber;
                labelText = this.FindResource("FilterLabel") as string;
                FilterLabel.Text = labelText + " " + getFilterText();
                labelText = this.FindResource("TimeDateStampLabel") as string;
                StoreDateLabel.Text = labelText + " " + _otdrFile.TimeDateStamp;

                // The button offers the opposite of the current state: the ShowZoomLabel text
                // while the zoom charts are minimized.
                if (HideZoomActive)
                {
                    TopHideZoom.Content = this.FindResource("ShowZoomLabel") as string;
                }
                else
                {
                    TopHideZoom.Content = this.FindResource("HideZoomLabel") as string;
                }

                // While events are shown, the button offers to erase them.
                if (!AutoSearchActive)
                {
                    TopAutoSearch.Content = this.FindResource("AutoSearchLabel") as string;
                }
                else
                {
                    TopAutoSearch.Content = this.FindResource("EraseEventsLabel") as string;
                }

                // Only the IoR menu is refreshed here; the other menus keep their sub-button
                // contents.
                if (TopMenuSelection == TopVOP) // may need to reconfigure the submenu for a format change.
                {
                    setSubMenuText();
                }
            }
        }


        // Called if the OTDRFileView is associated with a .sbk or .csv file
        private void TopWaveform_OnLoaded(object sender, RoutedEventArgs e)
        {

            // Read on every Loaded event, which WPF raises again each time the control re-enters
            // the visual tree, so the units follow the current setting.
            CurrentUnits = TrackerView.Properties.Settings.Default.Units;   // units on waveform label/ruler/etc.

            // Loading and the first zoom toggle run until one load has found a trace or a path.
            if (!LoadingDone)
            {
                loadFromOTDRFile();          // Only happens the first time the view is shown.
                // With no file and no path yet, loading stays pending for a later Loaded event.
                OTDRFileViewModel myvm = (OTDRFileViewModel)this.DataContext;
                if (myvm.vm_OTDRFile == null && myvm.FilePath == null) return;
                // From here on SetModified marks the viewmodel, so only user actions after loading
                // count as changes.
                LoadingDone = true;


                // Select an appropriate cursor.
                RangeBarUpdate = true;      // So that the cursor doesn't do something stupid.

                // With HideZoomActive false, this switches to the minimized layout and sets the
                // flag to true, giving the top chart 9 of 10 parts of the height.
                onHideZoomButtonClicked(null, null);
            }
        }

        /// <summary>
        /// Takes the trace from the viewmodel if it already holds one; otherwise it reads the trace
        /// from the viewmodel's path. It then builds the whole display. With neither a trace nor a
        /// path, it clears LoadingDone and returns with the charts untouched. A path to a file that
        /// does not exist also returns before any chart changes.
        /// </summary>
        public void loadFromOTDRFile()
        {
            OTDRFileViewModel myvm = (OTDRFileViewModel)this.DataContext;

            if (myvm.vm_OTDRFile != null)   // The file has already been loaded by the viewmodel ... use this one.
            {
                // The same object is kept, so this view and the viewmodel see each other's
                // changes.
                _otdrFile = myvm.vm_OTDRFile;
            }
            else if (myvm.FilePath != null)
            {
                if (File.Exists(myvm.FilePath))
                {
                    _otdrFile = new OTDRFile();
                    _otdrFile.filepath = myvm.FilePath;
                    // GetExtension includes the dot. For .csv, the first line is read as the
                    // sample count. A line that does not parse as an unsigned integer throws
                    // FormatException or OverflowException, and an empty file throws
                    // InvalidOperationException from First.
                    string sExtension = System.IO.Path.GetExtension(_otdrFile.filepath);
                    // The extension test ignores case. Any other extension leaves the file unread,
                    // but it is still stored on the viewmodel.
                    if (sExtension.Equals(".csv", StringComparison.OrdinalIgnoreCase))      // load a csv file.
                    {
                        // readCSVFile fills RawWaveform in place, so it is sized from the count line first.
                        _otdrFile.RawWaveform = new UInt32[UInt32.Parse(System.Linq.Enumerable.First(File.ReadLines(_otdrFile.filepath)))];
                        _otdrFile.readCSVFile();
                        // The whole trace is in view, as for a downloaded trace.
                        _otdrFile.xMin = _otdrFile.StartingDisplaySample;
                        // xMax is the sample count. The log, filtered and deviation arrays below
                        // get the same length, which every later loop in this view uses as its
                        // bound.
                        _otdrFile.xMax = _otdrFile.FileSettings.FileSize_Samples;
                        _otdrFile.LogWaveform = new double[_otdrFile.FileSettings.FileSize_Samples];
                        _otdrFile.MovingAverageWaveform = new double[_otdrFile.FileSettings.FileSize_Samples];
                        _otdrFile.StandardDeviation = new double[_otdrFile.FileSettings.FileSize_Samples];
                        _otdrFile.WaveformUtils_ConvertToLogDomain();
                    }
                    else if (sExtension.Equals(".sbk", StringComparison.OrdinalIgnoreCase)) // load a sbk file.
                    {
                        _otdrFile.readFile();
                    }

                    // Stored so that later Loaded events and other users of the viewmodel take the
                    // first branch instead of reading the file again.
                    myvm.vm_OTDRFile = _otdrFile;
                }
                else                            // no file exists (remote path)
                {
                    return;
                }
            }
            else
            {
                // Leaves loading pending; TopWaveform_OnLoaded also returns early in this case.
                LoadingDone = false;
                return;
            }

            // read the sample resolution
            setnSecResolution(_otdrFile.FileSettings.SampleResolution);

            // Attach the waveform series
            lineRenderSeries.DataSeries = Wave0;
            // All three zoom series share Wave0 with the top series.
            lineRenderSeriesZoom1.DataSeries = Wave0;
            lineRenderSeriesZoom2.DataSeries = Wave0;
            lineRenderSeriesZoom3.DataSeries = Wave0;


            // Reset filters to the preset values.
            switch (_otdrFile.FileSettings.PulseWidth)
            {
                // The filter width follows the pulse width. Every width in the table is odd, so
                // each output is centred on its sample. A 100 ns pulse gives 51, so half_width is
                // 25 and the plot begins at sample 25. Any pulse width not listed gets 15.
                case 25:
                    _otdrFile.MovingAverageFilterSize = 15;
                    break;
                case 50:
                    _otdrFile.MovingAverageFilterSize = 25;
                    break;
                case 100:
                    _otdrFile.MovingAverageFilterSize = 51;
                    break;
                case 250:
                    _otdrFile.MovingAverageFilterSize = 101;
                    break;
                case 500:
                    _otdrFile.MovingAverageFilterSize = 201;
                    break;
                case 1000:
                    _otdrFile.MovingAverageFilterSize = 201;
                    break;
                case 2000:
                    _otdrFile.MovingAverageFilterSize = 201;
                    break;
                case 5000:
                    _otdrFile.MovingAverageFilterSize = 301;
                    break;
                case 10000:
                    _otdrFile.MovingAverageFilterSize = 501;
                    break;
                default:
                    _otdrFile.MovingAverageFilterSize = 15;
                    break;
            }
            // Setting the text raises TextChanged, so MAFilterTextChanged parses it and stores the
            // same width again.
            TextBox_MA_Filter.Text = _otdrFile.MovingAverageFilterSize.ToString();


            // The filter runs first because both noise floors average the filtered samples. The
            // launch search compares against the pre-pulse floor, and the event search needs the
            // end floor and the launch sample.
            WaveformUtils_ApplyMovingAverageFilter();
            _otdrFile.noiseFloor = WaveformUtils_Log_WaveformEndNoisefloor();
            _otdrFile.prePulseNoiseFloor = WaveformUtils_Log_PrePulseNoisefloor();

            _otdrFile.WfTopTxStartPos = WaveformUtils_TxStartPosition();
            locateWaveformEvents();     // needs the noise floor and the launch position

            // Add Event annotations
            for (int x = 0; x < _otdrFile.EventList.Count; x++)
            {
                // Only 128 markers exist per chart, so events beyond the first 128 stay in
                // EventList but are not drawn.
                if (x == 128) break;    // More than 128 events not allowed.
                // Each marker sits at its event's first sample; the offset skips the chart's
                // non-event annotations.
                TopWaveform.Annotations[x + TopWaveformNonEventAnnotations].X1 = _otdrFile.EventList[x].x_start;
                Zoom1Waveform.Annotations[x + Zoom1NonEventAnnotations].X1 = _otdrFile.EventList[x].x_start;
                Zoom2Waveform.Annotations[x + Zoom2NonEventAnnotations].X1 = _otdrFile.EventList[x].x_start;
                Zoom3Waveform.Annotations[x + Zoom3NonEventAnnotations].X1 = _otdrFile.EventList[x].x_start;
            }
            // The events are marked, so Auto Search now offers to erase them.
            AutoSearchActive = true;
            // FindResource returns the resource object, which Content takes without a cast.
            TopAutoSearch.Content = this.FindResource("EraseEventsLabel");

            // Find the beginning of the waveform to constrain the horizontal zoom
            minX = _otdrFile.WfTopTxStartPos;
            // These bounds keep the slider, range buttons and position arrows between the launch
            // sample and the last sample.
            maxX = _otdrFile.FileSettings.FileSize_Samples;

            // Locate cursors and set zoom windows
            Cursor1.X1 = _otdrFile.FileSettings.Cursor1;
            Cursor1.X2 = _otdrFile.FileSettings.Cursor1;

            Cursor2.X1 = _otdrFile.FileSettings.Cursor2;
            Cursor2.X2 = _otdrFile.FileSettings.Cursor2;

            Cursor3.X1 = _otdrFile.FileSettings.Cursor3;
            Cursor3.X2 = _otdrFile.FileSettings.Cursor3;

            // Fill the waveform series with the filtered waveform
            for (uint iSample = _otdrFile.MovingAverageFilterSize / 2; iSample < _otdrFile.FileSettings.FileSize_Samples - _otdrFile.MovingAverageFilterSize / 2; iSample++)
            {
                // Only samples whose filter window was full are plotted. A width of 51 over 30000
                // samples plots x = 25 to 29974.
                Wave0.Append(iSample, _otdrFile.MovingAverageWaveform[iSample]);
            }

            // Update Zoom Labels
            updateZoomLabels();

            // Shown with two decimals, so an IOR of 1.4682 appears as 1.47.
            TopVOP.Content = string.Format("IoR\n{0:0.00}", _otdrFile.FileSettings.IOR);
            // The label's current text is kept and the value appended after a space.
            // SettingChanging instead rebuilds the text from the resource.
            SerialNumberLabel.Text = SerialNumberLabel.Text + " " + _otdrFile.SerialNumber;
            FilterLabel.Text = FilterLabel.Text + " " + getFilterText();
            StoreDateLabel.Text = StoreDateLabel.Text + " " + _otdrFile.TimeDateStamp;
            CommentsBox.Text = _otdrFile.Comments;

            TopPulseL2.Text = string.Format("{0} ns", _otdrFile.FileSettings.PulseWidth);

            // Initialize Sub Menu
            setSubMenuText();
            // Highlights the button that matches the file's gain. RGB 80,80,80 marks a selection;
            // gray marks the rest.
            SubMenuSelection = getCurrentSelectedSubMenuButton();
            SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

            // Set Vertical Gain
            setVerticalGain(_otdrFile.vGain);
            // The second factor is the zoom charts' gain, four times the top chart's, matching how
            // setVerticalGain sizes them: vGain 8 gives 8x/32x. A gain outside the powers of two
            // from 1 to 64 leaves the label unchanged.
            if (_otdrFile.vGain == 1) TopVGainL2.Text = HideZoomActive ? "1x" : "1x/4x";
            else if (_otdrFile.vGain == 2) TopVGainL2.Text = HideZoomActive ? "2x" : "2x/8x";
            else if (_otdrFile.vGain == 4) TopVGainL2.Text = HideZoomActive ? "4x" : "4x/16x";
            else if (_otdrFile.vGain == 8) TopVGainL2.Text = HideZoomActive ? "8x" : "8x/32x";
            else if (_otdrFile.vGain == 16) TopVGainL2.Text = HideZoomActive ? "16x" : "16x/64x";
            else if (_otdrFile.vGain == 32) TopVGainL2.Text = HideZoomActive ? "32x" : "32x/128x";
            else if (_otdrFile.vGain == 64) TopVGainL2.Text = HideZoomActive ? "64x" : "64x/256x";

            // Set Horizantal Range 
            SampleAxis.VisibleRange = new DoubleRange(_otdrFile.xMin, _otdrFile.xMax);
            // Rebuilds the distance ruler from the new xMin and xMax, measured from Cursor1.
            setTickMarkRange(false);

            // Set the Zoom Waveform ranges
            setZoomWaveformRanges();

            // Sets the slider from the span. On the first load RangeBarUpdate is still false, so
            // this change does not move the view.
            setRangeSliderFromSpan();

            updateZoomLabels();

            // Save waveform state for reset
            _otdrFile.Saved_xMax = _otdrFile.xMax;
            // The filter width, noise floors and events are not part of this set, so Reset leaves
            // them as they are.
            _otdrFile.Saved_xMin = _otdrFile.xMin;
            _otdrFile.Saved_yMax = _otdrFile.yMax;
            _otdrFile.Saved_yMin = _otdrFile.yMin;
            _otdrFile.Saved_Cursor1x = _otdrFile.FileSettings.Cursor1;
            _otdrFile.Saved_Cursor2x = _otdrFile.FileSettings.Cursor2;
            _otdrFile.Saved_Cursor3x = _otdrFile.FileSettings.Cursor3;
            _otdrFile.Saved_vGain = _otdrFile.vGain;
            _otdrFile.Saved_hGain = _otdrFile.hGain;
            _otdrFile.Saved_PulseWidth = _otdrFile.FileSettings.PulseWidth;
            _otdrFile.Saved_IOR = _otdrFile.FileSettings.IOR;
            _otdrFile.Saved_SampleResolution = _otdrFile.FileSettings.SampleResolution;
        }

        /// <summary>
        /// Maps the visible sample range to distance relative to Cursor1: (x - Cursor1) *
        /// SampleResolution * 3e8 / IOR / 2e9. That is 0.15 * SampleResolution / IOR per sample,
        /// times 3.28084 for feet.
        /// </summary>
        private void setTickMarkRange(bool animated)
        {
            // When the flag is false the distance ruler is set directly through VisibleRange. When
            // it is true it goes through AnimatedVisibleRange, as the sample axis does.
            if (!animated)
            {
                if (!CurrentUnits)
                {
                    // Example: xMin 1500, Cursor1 1000, resolution 2 and IOR 1.5 give 500 * 2 *
                    // 0.15 / 1.5 = 100, or 328.084 in this feet branch. Samples before Cursor1
                    // read as negative distances.
                    DistanceAxis.VisibleRange = new DoubleRange(((double)_otdrFile.xMin - _otdrFile.FileSettings.Cursor1) * 3.28084 * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9,
                                                             ((double)_otdrFile.xMax - _otdrFile.FileSettings.Cursor1) * 3.28084 * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9);
                }
                else
                {
                    // The same formula without the foot factor; the example above gives 100.
                    DistanceAxis.VisibleRange = new DoubleRange(((double)_otdrFile.xMin - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9,
                                                             ((double)_otdrFile.xMax - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9);
                }
            }
            else
            {
                if (!CurrentUnits)
                {
                    // AnimatedVisibleRange lets the ruler move together with the sample axis when
                    // that axis is also set through its animated range.
                    DistanceAxis.AnimatedVisibleRange = new DoubleRange(((double)_otdrFile.xMin - _otdrFile.FileSettings.Cursor1) * 3.28084 * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9,
                                                             ((double)_otdrFile.xMax - _otdrFile.FileSettings.Cursor1) * 3.28084 * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9);
                }
                else
                {
                    DistanceAxis.AnimatedVisibleRange = new DoubleRange(((double)_otdrFile.xMin - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9,
                                                             ((double)_otdrFile.xMax - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9);
                }
            }
        }


        /// <summary>
        ///  Implements a "moving sum" filter.  This is like a moving average, 
        ///  but without the divide.  Actually, we implement it first as a moving
        ///  sum filter, then, as we finish, we convert in place to a moving average.
        ///  Note too that the filter width here is the FULL filter width.
        ///  To support full-width moving average, the horizontal axis scales from
        ///  FilterWidth/2 to FileLength-(FilterWidth/2).
        /// </summary>
        private void WaveformUtils_ApplyMovingAverageFilter()
        {
            // With width N and half width h = N / 2, output i averages samples i + h + 1 - N to i
            // + h. N must not exceed the sample count, because the first loop reads N samples.
            // MAFilterTextChanged only stores widths up to that count.
            uint half_width = _otdrFile.MovingAverageFilterSize / 2;

            uint fileLength = _otdrFile.FileSettings.FileSize_Samples;
            double sum = 0;

            // sum the first filter width of points.
            for (int i = 0; i < _otdrFile.MovingAverageFilterSize; i++)
            {
                // Seeds the sum with samples 0 to N - 1, which is the window of output h.
                sum += _otdrFile.LogWaveform[i];
            }

            // now do the middle - slide the window along the waveform. The window of output i
            // ends at i + half_width, so an odd width is centred on i; the outputs before the
            // first full window take its average.
            for (int i = 0; i < fileLength; i++)
            {
                // Every output is written here first; the back-edge loop then overwrites the last
                // h outputs.
                _otdrFile.MovingAverageWaveform[i] = sum / _otdrFile.MovingAverageFilterSize;
                // The window starts sliding once output i reaches h, and stops when the next
                // sample would pass the end. Trace with N = 5, h = 2: outputs 0, 1 and 2 all take
                // the average of samples 0 to 4. At i = 2 the sum drops sample 0 and adds sample
                // 5, so output 3 averages samples 1 to 5.
                if (i + half_width + 1 >= _otdrFile.MovingAverageFilterSize && i + half_width + 1 < fileLength)
                {
                    sum -= _otdrFile.LogWaveform[i + half_width + 1 - _otdrFile.MovingAverageFilterSize];
                    sum += _otdrFile.LogWaveform[i + half_width + 1];
                }
            }

            // now the back edge: the window stops at the last sample, so each step only drops its
            // first sample.
            for (uint i = fileLength - half_width; i < fileLength; i++)
            {
                // Each back-edge output drops one more leading sample. With N = 5 and 100 samples,
                // output 98 drops sample 95 and averages 96 to 99 over 4. Output 99 drops sample
                // 96 and averages 97 to 99 over 3.
                sum -= _otdrFile.LogWaveform[i + half_width - _otdrFile.MovingAverageFilterSize];
                // The divisor N - h + L - i - 1 is the count left in the window: at i = L - h it
                // equals N - 1.
                _otdrFile.MovingAverageWaveform[i] = sum / (_otdrFile.MovingAverageFilterSize - half_width + fileLength - i - 1);
            }
        }

        /// <summary>
        /// Computes a sliding root-mean-square of LogWaveform minus MovingAverageWaveform over the
        /// windowSize samples ending at i. StandardDeviation is written from index windowSize on;
        /// with windowSize 4, index 4 covers samples 1 to 4. Lower entries are not written, and
        /// windowSize must not exceed the sample count.
        /// </summary>
        private void WaveformUtils_FindStandardDeviation(uint windowSize)        //standardDevWindow
        {
            uint half_width = windowSize / 2;

            uint fileLength = _otdrFile.FileSettings.FileSize_Samples;
            double sum = 0;
            for (int i = 0; i < windowSize; i++)
            {
                double temp = _otdrFile.LogWaveform[i] - _otdrFile.MovingAverageWaveform[i];
                sum += (temp * temp);
            }

            for (uint i = windowSize; i < fileLength; i++)
            {
                // Removes the squared residual leaving the window before adding the one entering
                // it.
                double temp = _otdrFile.LogWaveform[i - windowSize] - _otdrFile.MovingAverageWaveform[i - windowSize];
                sum -= (temp * temp);
                temp = _otdrFile.LogWaveform[i] - _otdrFile.MovingAverageWaveform[i];
                sum += (temp * temp);
                _otdrFile.StandardDeviation[i] = Math.Sqrt(sum / windowSize);
            }
        }

        /// <summary>
        /// The mean of the first 128 filtered samples, so the trace needs at least 128 samples. The
        /// first h outputs all carry the first full window's average, so with a wide filter much of
        /// this block is one repeated value.
        /// </summary>
        private double WaveformUtils_Log_PrePulseNoisefloor()
        {
            double preNoiseFloor = 0;

            for (uint i = 0; i < 128; i++)              // Pre pulse noisefloor
            {
                preNoiseFloor += _otdrFile.MovingAverageWaveform[i];
            }
            preNoiseFloor /= 128;

            return preNoiseFloor;
        }

        /// <summary>
        /// The mean of 128 filtered samples starting 500 before the end; with 30000 samples, that
        /// is indexes 29500 to 29627. A trace under 500 samples wraps the uint subtraction, and the
        /// read then throws IndexOutOfRangeException.
        /// </summary>
        private double WaveformUtils_Log_WaveformEndNoisefloor()
        {
            double endNoiseFloor = 0;

            uint startEnd = _otdrFile.FileSettings.FileSize_Samples - 500;
            for (uint i = startEnd; i < startEnd + 128; i++)
            {
                endNoiseFloor += _otdrFile.MovingAverageWaveform[i];
            }
            endNoiseFloor /= 128;

            return endNoiseFloor;
        }

        /// <summary>
        /// Rebuilds EventList by walking the filtered trace from the launch sample, comparing the
        /// slope over the next 100 samples with two thresholds. A rise starts a reflective event
        /// and a fall starts a non-reflective one. The walk ends at the noise floor once more than
        /// one event exists. The latest connector may then become the end of the cable, and each
        /// event gets a distance from Cursor1. The last event's start is returned, which both
        /// callers here discard.
        /// </summary>
        private uint locateWaveformEvents()
        {
            bool found = false;
            uint fileLength = _otdrFile.FileSettings.FileSize_Samples;

            // Clear events
            _otdrFile.EventList.Clear();

            // Both values are read from the model, so the noise floors and the launch sample must
            // be computed before this runs.
            double noiseFloor = _otdrFile.noiseFloor;
            uint x_start = _otdrFile.WfTopTxStartPos;
            uint x_end = 0;
            double refle = 0;
            double loss = 0;
            // The factor used in the rising-edge search below.
            double refle_window = 0.999;
            bool merge_down = false;
            bool merge_up = false;
            double backReflection = 0.1;
            OTDR_Event_Type eventType = OTDR_Event_Type.Event_none;
            int count_loss_increasing = 0;
            uint x_index = 0;

            // Every slope here is the difference over 100 samples divided by 100, so the walk
            // reads up to 100 samples past x_index.
            uint slope_lookahead = 100;

            // The rise and fall thresholds on that slope. Each non-reflective event scales both by
            // 1.25, moving them away from zero.
            double m_threshold = 0.005f;
            double m_threshold_end = -0.005f;
            double noise_threshold = 0;

            // Now main loop
            for (x_index = _otdrFile.WfTopTxStartPos; x_index < _otdrFile.FileSettings.FileSize_Samples - 1; x_index++)
            {
                double slope;

                m_threshold += 20u / _otdrFile.FileSettings.FileSize_Samples;
                m_threshold_end -= 20u / _otdrFile.FileSettings.FileSize_Samples;

                // When the filtered sample times 1.15 is below the noise floor, a margin of -0.1
                // times the sample widens both thresholds. A sample of -40 gives 4, so a rise must
                // then exceed m_threshold + 4. The margin is set only when the previous pass left
                // it at zero, so while the condition holds it alternates between that margin and
                // zero.
                if (_otdrFile.MovingAverageWaveform[x_index] * 1.15 < noiseFloor && noise_threshold == 0)
                    noise_threshold = _otdrFile.MovingAverageWaveform[x_index] * -0.1;
                else
                    noise_threshold = 0;

                // Reached the noise floor after some events: end of the waveform.
                if (_otdrFile.MovingAverageWaveform[x_index] <= noiseFloor && _otdrFile.EventList.Count > 1)
                {
                    // found lets the end-of-cable conversion below run. Leaving the loop through
                    // its bound skips that conversion.
                    found = true;
                    break;
                }

                if (x_index >= 730)
                {
                    count_loss_increasing += 2;
                }

                // Slope over the lookahead: values of -20 at x and -21 at x + 100 give -0.01,
                // which is below a fall threshold of -0.005.
                slope = (_otdrFile.MovingAverageWaveform[x_index + slope_lookahead] - _otdrFile.MovingAverageWaveform[x_index]) / slope_lookahead;

                // Rising edge. The reflective branch walks along the edge and leaves x_index past
                // the event, after which the for loop adds one more.
                if (slope > m_threshold + noise_threshold)
                {
                    // Reflective event: find the start of the rising edge.
                    x_start = x_index + slope_lookahead;
                    // Moves forward while the next sample, or the one five ahead, is at or below
                    // 0.999 times the current one. It stops at most 100 samples past the point
                    // where the rise was seen.
                    while (((_otdrFile.MovingAverageWaveform[x_index] * refle_window) >= _otdrFile.MovingAverageWaveform[x_index + 1] ||
                            (_otdrFile.MovingAverageWaveform[x_index] * refle_window) >= _otdrFile.MovingAverageWaveform[x_index + 5])
                            && x_index < x_start)
                    {
                        x_index++;
                    }
                    x_start = x_index;
                    // The raw log value at the start of the rise.
                    double pos_refle = _otdrFile.LogWaveform[x_start];
                    double neg_refle = -99999999.0;
                    // Climbs while the slope stays positive; neg_refle is taken where the rise
                    // stops.
                    while ((_otdrFile.MovingAverageWaveform[x_index + slope_lookahead] - _otdrFile.MovingAverageWaveform[x_index]) / slope_lookahead > 0)
                    {
                        x_index++;
                    }
                    neg_refle = _otdrFile.LogWaveform[x_index];
                    // Then passes the flat or gently falling part, followed by the steep fall,
                    // until the slope is back at or above m_threshold_end.
                    while ((_otdrFile.MovingAverageWaveform[x_index + slope_lookahead] - _otdrFile.MovingAverageWaveform[x_index]) / slope_lookahead >= m_threshold_end)
                    {
                        x_index++;
                    }
                    while ((_otdrFile.MovingAverageWaveform[x_index + slope_lookahead] - _otdrFile.MovingAverageWaveform[x_index]) / slope_lookahead < m_threshold_end)
                    {
                        x_index++;
                    }
                    // x_end still holds the previous event's end (0 before the first event). The
                    // extra 100-sample step therefore applies whenever that end lies before this
                    // event's start.
                    if (x_end < x_start)
                    {
                        x_index += 100;
                    }
                    x_end = x_index;

                    // A ratio of the two log values: neg_refle / pos_refle = 0.5 gives 3.01. A
                    // zero ratio gives positive infinity, and a negative one gives NaN.
                    refle = -10 * Math.Log10(neg_refle / pos_refle);
                    // The loss is the raw log value at the end minus the value at the start.
                    loss = _otdrFile.LogWaveform[x_end] - _otdrFile.LogWaveform[x_start];
                    // Type rule: if the next filtered sample is at or below the noise floor, the
                    // event is an end of cable. Otherwise a loss of 3 or more makes a splitter,
                    // and anything else a connector.
                    if (_otdrFile.MovingAverageWaveform[x_index + 1] <= noiseFloor)
                    {
                        eventType = OTDR_Event_Type.Event_EndOfCable;
                    }
                    else if (loss >= 3)
                    {
                        eventType = OTDR_Event_Type.Event_Splitter;
                    }
                    else
                    {
                        eventType = OTDR_Event_Type.Event_Connector;
                    }

                    OTDR_Event newEvent = new OTDR_Event
                    {
                        x_start = x_start,
                        x_end = x_end,
                        Reflectance = refle,
                        Loss = loss,
                        eventType = eventType
                    };

                    _otdrFile.EventList.Add(newEvent);
                }
                else if (slope < m_threshold_end - noise_threshold)
                {
                    // Non-reflective event: follow the falling edge.
                    x_start = x_index;
                    // Follows the fall while the slope stays below the widened fall threshold; the
                    // event ends where the trace flattens.
                    while ((_otdrFile.MovingAverageWaveform[x_index + slope_lookahead] - _otdrFile.MovingAverageWaveform[x_index]) / slope_lookahead < m_threshold_end - noise_threshold)
                    {
                        x_index++;
                    }
                    x_end = x_index;

                    // Falling events are always typed Event_Connector_APC, with zero reflectance.
                    eventType = OTDR_Event_Type.Event_Connector_APC;
                    refle = 0;
                    loss = _otdrFile.LogWaveform[x_end] - _otdrFile.LogWaveform[x_start];

                    // Grows both thresholds after each falling event: 0.005 becomes 0.00625 and
                    // -0.005 becomes -0.00625, so later events need steeper slopes.
                    m_threshold *= 1.25;
                    m_threshold_end *= 1.25;

                    OTDR_Event newEvent = new OTDR_Event
                    {
                        x_start = x_start,
                        x_end = x_end,
                        Reflectance = refle,
                        Loss = loss,
                        eventType = eventType
                    };

                    _otdrFile.EventList.Add(newEvent);
                }
            }

            // Convert the last connector event to an end of cable point
            if (found == true)
            {
                // Walks back from the last event and converts only the latest connector. The loop
                // stops at x = 2, so EventList[0] is never converted. For example, types
                // Connector, APC, Connector, APC turn index 2 into an end of cable.
                for (int x = _otdrFile.EventList.Count; x > 1; x--)
                {
                    if (_otdrFile.EventList[x - 1].eventType == OTDR_Event_Type.Event_Connector)
                    {
                        _otdrFile.EventList[x - 1].eventType = OTDR_Event_Type.Event_EndOfCable;
                        break;
                    }
                }
            }

            // Convert to physical distances (using x_start).
            for (int index = 0; index < _otdrFile.EventList.Count; index++)
            {
                if (!CurrentUnits)
                {
                    // Computed as (x_start - Cursor1) * SampleResolution / 2 / IOR. With x_start
                    // 3000, Cursor1 1000, resolution 2 and IOR 1.5, this gives 1333.33.
                    _otdrFile.EventList[index].distance = ((double)_otdrFile.EventList[index].x_start - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution / 2.0 / _otdrFile.FileSettings.IOR;
                }
                else if (CurrentUnits)
                {
                    // The same value times 0.3048; the example above gives 406.4.
                    _otdrFile.EventList[index].distance = ((double)_otdrFile.EventList[index].x_start - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution / 2.0 / _otdrFile.FileSettings.IOR * 0.3048;
                }
            }

            // With no events, the launch sample is returned instead.
            if (_otdrFile.EventList.Count > 0)
                return _otdrFile.EventList[_otdrFile.EventList.Count - 1].x_start;
            else
                return _otdrFile.WfTopTxStartPos;
        }

        /// <summary>
        /// Returns the first sample, from h up to 1999, whose filtered value is more than 5 above
        /// the pre-pulse floor; a floor of -40 needs a value above -35. If no sample qualifies it
        /// returns 100, and in that case the loop has read up to index 1999, so the trace must hold
        /// at least 2000 samples.
        /// </summary>
        private uint WaveformUtils_TxStartPosition()
        {
            uint startPosition = 100;
            for (uint sample = _otdrFile.MovingAverageFilterSize / 2; sample < 2000; ++sample)
            {
                if (_otdrFile.MovingAverageWaveform[sample] > _otdrFile.prePulseNoiseFloor + 5)
                {
                    startPosition = sample;
                    break;
                }
            }

            return startPosition;
        }
        private void CommentsBoxTextChanged(object sender, TextChangedEventArgs args)
        {
            // Copied on every text change, including the one loading makes when it fills the box.
            _otdrFile.Comments = CommentsBox.Text;
        }

        /// <summary>
        /// Toggles the event markers. Turning them on reruns locateWaveformEvents with the current
        /// noise floor and launch sample. Turning them off moves the markers of the current
        /// EventList to sample 0 without clearing the list.
        /// </summary>
        private void onAutoSearchButtonClicked(object sender, RoutedEventArgs e)
        {
            SetModified();      // Throw the modified bit for the UI (save button)

            // Toggles as the TDR view's Auto Search does: mark the events found, or move their
            // markers to sample 0.
            AutoSearchActive = !AutoSearchActive;
            if (AutoSearchActive)
                locateWaveformEvents();
            // At most 128 markers, as during loading.
            for (int x = 0; x < _otdrFile.EventList.Count && x < 128; x++)
            {
                uint position = AutoSearchActive ? _otdrFile.EventList[x].x_start : 0;
                TopWaveform.Annotations[x + TopWaveformNonEventAnnotations].X1 = position;
                Zoom1Waveform.Annotations[x + Zoom1NonEventAnnotations].X1 = position;
                Zoom2Waveform.Annotations[x + Zoom2NonEventAnnotations].X1 = position;
                Zoom3Waveform.Annotations[x + Zoom3NonEventAnnotations].X1 = position;
            }
            TopAutoSearch.Content = this.FindResource(AutoSearchActive ? "EraseEventsLabel" : "AutoSearchLabel");
        }

        /////////////////////////////////////////////////////////////////
        // Controls the Top Button Menus (VGain, VOP, Range, and HPos)//
        ////////////////////////////////////////////////////////////////
        private void OnTopMenuButton(object sender, RoutedEventArgs e)
        {
            // Background color change if the IOR menu was selected.
            if (TopMenuSelection == TopVOP)
            {
                // Leaving the IoR menu also turns Sub1 to Sub3 gray.
                Sub1.Background = Brushes.Gray;
                Sub2.Background = Brushes.Gray;
                Sub3.Background = Brushes.Gray;
            }

            // Unhighlights the old top and sub buttons before the new selection is marked.
            TopMenuSelection.Background = Brushes.Gray;
            SubMenuSelection.Background = Brushes.Gray;

            // OnResetWaveformToSavedState passes the current top button as sender, so this handler
            // also redraws the current menu.
            TopMenuSelection = (Button)sender; // Sets the currently selected Top button.
            TopMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

            //Updates the Sub Menu Buttons to the appropriate selection value.
            setSubMenuText();
            // Picks the sub button matching the current gain for the VGain and Range menus; the
            // other menus fall back to Sub1.
            SubMenuSelection = getCurrentSelectedSubMenuButton();

            // Configure Sub Buttons for individual behavior
            if (TopMenuSelection != TopHPos && TopMenuSelection != TopVOP)
            {
                // RepeatButton.Delay is the wait in milliseconds before repeating starts. 50000
                // keeps these buttons from repeating while held, since a selection needs only one
                // click.
                Sub3.Delay = 50000; // Disable moving HPos button.
                Sub4.Delay = 50000; // Disable moving HPos button or VOP button.
                Sub5.Delay = 50000; // Disable moving HPos button or VOP button.

                // Only the VGain and Range menus show a selected sub button.
                SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }
            else if (TopMenuSelection == TopHPos)
            {
                // A 500 ms delay lets a held arrow repeat, stepping the view a fifth of its width
                // each time.
                Sub3.Delay = 500; // Move Left
                Sub4.Delay = 500; // Move Right
                Sub5.Delay = 500; // Empty
            }
            else if (TopMenuSelection == TopVOP)
            {
                // Held IoR arrows repeat too, stepping 0.01 each time.
                Sub4.Delay = 500;
                Sub5.Delay = 500;
            }
        }

        //Default range slider view.
        //gets executed when the user adjusts the vertical slider, the user executes this, and the UI gets adjusted in xMin and xMax.
        private void RangeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RangeBarUpdate)		// Only do something if the range has been changed by the bar.
            {
                SetModified();
                double sliderValue = RangeSlider.Value;
                // An exponential map from slider value v to span in samples: 131072^(v/131072) *
                // 175 + 100. v = 0 gives 275 and v = 65536 gives about 63457.
                // setRangeSliderFromSpan applies the inverse.
                double span = Math.Pow(131072, (sliderValue / (131072))) * 175 + 100;

                // The view starts 5% of the span before Cursor1 and ends a full span after it,
                // clamped to minX and maxX. Cursor1 2000 with a span of 275 gives 1986.25 to 2275.
                double zmin = _otdrFile.FileSettings.Cursor1 - span * (0.05);
                if (zmin < minX) zmin = minX;
                double zmax = _otdrFile.FileSettings.Cursor1 + span;
                if (zmax > maxX) zmax = maxX;
                double diff = zmax - zmin;
                if (diff > maxX - minX)
                {
                    diff = maxX - minX;
                }
                // The casts truncate, so 1986.25 is stored as 1986.
                _otdrFile.xMin = (uint)zmin;
                _otdrFile.xMax = (uint)zmax;
                SampleAxis.VisibleRange = new DoubleRange(zmin, zmax);
                setTickMarkRange(false);
            }
            else RangeBarUpdate = true;	// Prevent an event storm!
        }


        /// <summary>
        /// Maps the model's gain to a sub button. vGain 1, 2, 4 … 64 go to Sub1 to Sub7, and hGain
        /// 32, 16 … 1 go to Sub1 to Sub6. Any other gain or menu gives Sub1.
        /// </summary>
        private RepeatButton getCurrentSelectedSubMenuButton()
        {
            int selection = 0;
            if (TopMenuSelection == TopVGain)
            {
                if (_otdrFile.vGain == 64) selection = 6;
                else if (_otdrFile.vGain == 32) selection = 5;
                else if (_otdrFile.vGain == 16) selection = 4;
                else if (_otdrFile.vGain == 8) selection = 3;
                else if (_otdrFile.vGain == 4) selection = 2;
                else if (_otdrFile.vGain == 2) selection = 1;
                else selection = 0;
            }
            else if (TopMenuSelection == TopRange)
            {
                // setHorizontalRange(n) stores hGain = 32 / 2^(n - 1), so this mapping gives back
                // button n: n = 3 stores 8, which maps to Sub3.
                if (_otdrFile.hGain == 32) selection = 0;
                else if (_otdrFile.hGain == 16) selection = 1;
                else if (_otdrFile.hGain == 8) selection = 2;
                else if (_otdrFile.hGain == 4) selection = 3;
                else if (_otdrFile.hGain == 2) selection = 4;
                else if (_otdrFile.hGain == 1) selection = 5;
            }


            if (selection == 8) return Sub9;
            else if (selection == 7) return Sub8;
            else if (selection == 6) return Sub7;
            else if (selection == 5) return Sub6;
            else if (selection == 4) return Sub5;
            else if (selection == 3) return Sub4;
            else if (selection == 2) return Sub3;
            else if (selection == 1) return Sub2;
            else return Sub1;
        }
        ////////////////////////////////////////////////
        // Controls the Sub Button Menus (VGain, VOP) //
        ////////////////////////////////////////////////
        private void SubMenuButtonAction(object sender, RoutedEventArgs e)
        {
            bool doResetColor = true;
            int selection = 0;

            RepeatButton preSub = SubMenuSelection;
            // Pressing the already-selected button does nothing in the VGain and Range menus.
            // Arrow buttons in the HPos and IoR menus act on every press and every repeat.
            if (SubMenuSelection == (RepeatButton)sender && TopMenuSelection != TopHPos && TopMenuSelection != TopVOP)
            {
                return;
            }

            SubMenuSelection = (RepeatButton)sender;

            ////////////////////////////////
            // Action for the VGAIN Menu //
            //////////////////////////////
            if (TopMenuSelection == TopVGain)
            {
                if (SubMenuSelection == Sub1)
                {
                    // The label and the gain change together; the label format follows
                    // HideZoomActive, as during loading.
                    TopVGainL2.Text = HideZoomActive ? "1x" : "1x/4x";
                    setVerticalGain(1);
                }
                else if (SubMenuSelection == Sub2)
                {
                    TopVGainL2.Text = HideZoomActive ? "2x" : "2x/8x";
                    setVerticalGain(2);
                }
                else if (SubMenuSelection == Sub3)
                {
                    TopVGainL2.Text = HideZoomActive ? "4x" : "4x/16x";
                    setVerticalGain(4);
                }
                else if (SubMenuSelection == Sub4)
                {
                    TopVGainL2.Text = HideZoomActive ? "8x" : "8x/32x";
                    setVerticalGain(8);
                }
                else if (SubMenuSelection == Sub5)
                {
                    TopVGainL2.Text = HideZoomActive ? "16x" : "16x/64x";
                    setVerticalGain(16);
                }
                else if (SubMenuSelection == Sub6)
                {
                    TopVGainL2.Text = HideZoomActive ? "32x" : "32x/128x";
                    setVerticalGain(32);
                }
                else if (SubMenuSelection == Sub7)
                {
                    TopVGainL2.Text = HideZoomActive ? "64x" : "64x/256x";
                    setVerticalGain(64);
                }
            }
            //////////////////////////////////
            // Action for the Range Menu   //
            ////////////////////////////////
            else if (TopMenuSelection == TopRange)
            {
                // Sub n sets range n, which indexes setHorizontalRange's distance table.
                if (SubMenuSelection == Sub1)
                {
                    setHorizontalRange(1);
                }
                else if (SubMenuSelection == Sub2)
                {
                    setHorizontalRange(2);
                }
                else if (SubMenuSelection == Sub3)
                {
                    setHorizontalRange(3);
                }
                else if (SubMenuSelection == Sub4)
                {
                    setHorizontalRange(4);
                }
                else if (SubMenuSelection == Sub5)
                {
                    setHorizontalRange(5);
                }
                else if (SubMenuSelection == Sub6)
                {
                    setHorizontalRange(6);
                }
            }
            //////////////////////////////////
            // Action for the HPos Menu    //
            ////////////////////////////////
            else if (TopMenuSelection == TopHPos)
            {
                // Sub3 holds the left arrow and Sub4 the right arrow, matching setSubMenuText.
                if (SubMenuSelection == Sub3)
                {
                    IncrementHorizontalPosition(false);
                }
                else if (SubMenuSelection == Sub4)
                {
                    IncrementHorizontalPosition(true);
                }
            }
            //////////////////////////////////
            // Action for the IoR Menu     //
            ////////////////////////////////
            else if (TopMenuSelection == TopVOP && (SubMenuSelection == Sub5 || (SubMenuSelection == Sub4 && _otdrFile.FileSettings.IOR > 1)))
            {
                // Down and up arrows step the IoR by the 0.01 that its label shows, as the TDR
                // view's arrows step the VOP.
                SetModified();
                // Sub4 holds the down arrow, so it subtracts, and it acts only while IOR is above
                // 1. Repeated steps add binary rounding that the two-decimal label hides; one step
                // down from 1.47 shows 1.46.
                _otdrFile.FileSettings.IOR += SubMenuSelection == Sub4 ? -0.01 : 0.01;
                TopVOP.Content = string.Format("IoR\n{0:0.00}", _otdrFile.FileSettings.IOR);
                updateZoomLabels();
            }

            // Moves the highlight from the previous sub button to the pressed one, for the VGain
            // and Range menus only.
            if (TopMenuSelection != TopHPos && TopMenuSelection != TopVOP && doResetColor)
            {
                preSub.Background = Brushes.Gray;
                SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }

        }

        /// <summary>
        /// Sets the top chart's dB window from the noise floor up by |noiseFloor| / vGain, for a
        /// negative noise floor. Each zoom chart gets a window a quarter of that height, centred on
        /// the filtered value at its cursor. With a noise floor of -40 and vGain 4, the top chart
        /// shows -40 to -30, and each zoom chart shows 2.5 dB around its cursor.
        /// </summary>
        public void setVerticalGain(int newGain)
        {
            SetModified();
            _otdrFile.vGain = newGain;
            double yi;
            double yf;

            double noiseFloor = _otdrFile.noiseFloor;
            // noiseFloor - noiseFloor / vGain gives -40 - (-10) = -30; vGain 1 gives 0, the whole
            // span up to 0.
            yi = noiseFloor - (noiseFloor / _otdrFile.vGain);
            yf = noiseFloor;

            // update the scale
            YAxis.AnimatedVisibleRange = new DoubleRange(yf, yi);	// Minimum and maximum
            // The casts truncate toward zero, so -30.5 is stored as -30.
            _otdrFile.yMin = (int)yf;
            _otdrFile.yMax = (int)yi;

            // update the scales to factor in the changed scale
            yi = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] - (noiseFloor / 2 / (_otdrFile.vGain * 4));
            yf = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] + (noiseFloor / 2 / (_otdrFile.vGain * 4));
            DoubleRange cursor1Range = new DoubleRange(yf, yi);

            yi = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] - (noiseFloor / 2 / (_otdrFile.vGain * 4));
            yf = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] + (noiseFloor / 2 / (_otdrFile.vGain * 4));
            DoubleRange cursor2Range = new DoubleRange(yf, yi);

            yi = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] - (noiseFloor / 2 / (_otdrFile.vGain * 4));
            yf = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] + (noiseFloor / 2 / (_otdrFile.vGain * 4));
            DoubleRange cursor3Range = new DoubleRange(yf, yi);

            YAxisZoom1.AnimatedVisibleRange = cursor1Range;
            YAxisZoom2.AnimatedVisibleRange = cursor2Range;
            YAxisZoom3.AnimatedVisibleRange = cursor3Range;
        }

        /// <summary>
        /// Sets the view from one of six fixed lengths in rangeDistances, converted to samples. The
        /// view runs from 5% of the length before Cursor1 to a full length after it, clamped to
        /// minX and maxX. newRange must be 1 to 6, or the table read throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void setHorizontalRange(int newRange)
        {
            SetModified();
            // hGain = 32 / 2^(newRange - 1): 1 gives 32 and 6 gives 1.
            _otdrFile.hGain = (int)(1 / ((Math.Pow(2, (newRange - 1))) / 32));

            double diff;
            double newMin;
            double newMax;

            int[] rangeDistances = new int[6] { 100, 250, 500, 2000, 5000, 12000 };
            // newRange 3 picks 500, about 2393.6 samples, so the view runs from Cursor1 - 119.7 to
            // Cursor1 + 2393.6 before clamping.
            double nSamples = LengthToSamplesConversion(rangeDistances[newRange - 1]);

            newMin = _otdrFile.FileSettings.Cursor1 - nSamples * (0.05);
            if (newMin < minX) newMin = minX;
            newMax = _otdrFile.FileSettings.Cursor1 + nSamples;
            if (newMax > maxX) newMax = maxX;
            diff = newMax - newMin;
            if (diff > maxX - minX)
            {
                diff = maxX - minX;
            }
            // Truncated into the model and then used for the axis, so the model and the chart
            // agree.
            _otdrFile.xMin = (uint)newMin;
            _otdrFile.xMax = (uint)newMax;
            SampleAxis.VisibleRange = new DoubleRange(_otdrFile.xMin, _otdrFile.xMax);
            setTickMarkRange(false);
        }

        /// <summary>
        /// Sets a window of 1024 * 2^newRange samples (newRange 3 gives 8192), no wider than maxX -
        /// minX. The window starts at xMin, or ends at maxX when starting at xMin would run past
        /// sample 65536. Both the axis change and the ruler are animated.
        /// </summary>
        public void setHorzGain(int newRange)
        {
            SetModified();
            _otdrFile.hGain = (int)(1 / ((Math.Pow(2, (newRange - 1))) / 32));

            uint xi;
            uint xf;

            uint size = (uint)(1024 * Math.Pow(2, newRange));
            if (size > maxX - minX)
            {
                size = maxX - minX;
            }

            if (_otdrFile.xMin + size > 65536)	// Hit the right stop?
            {
                xi = maxX - size;
                xf = maxX;
            }
            else
            {
                xi = _otdrFile.xMin;
                xf = _otdrFile.xMin + size;
            }
            _otdrFile.xMin = xi;
            _otdrFile.xMax = xf;
            SampleAxis.AnimatedVisibleRange = new DoubleRange(_otdrFile.xMin, _otdrFile.xMax);
            setTickMarkRange(true);
        }

        /// <summary>
        /// Moves the view by a fifth of its width while keeping the width, so 1000–3000 moves right
        /// to 1400–3400. At an edge the view is pinned instead: near maxX it becomes maxX - 2000 to
        /// maxX, and near minX it becomes minX to minX + 2000.
        /// </summary>
        public void IncrementHorizontalPosition(bool moveRight)
        {
            SetModified();

            uint xi;
            uint xf;
            // Reads the axis's current range, so each step continues from what is on screen.
            DoubleRange range = (DoubleRange)SampleAxis.VisibleRange;
            if (moveRight)
            {
                if (range.Max + range.Diff / 5 > maxX)
                {
                    xi = (uint)(maxX - range.Diff);
                    xf = maxX;
                }
                else
                {
                    // (int)range.Diff / 5 uses integer division, so a width of 2003 steps by 400.
                    xi = (uint)(range.Min + (int)range.Diff / 5);
                    xf = (uint)(range.Max + (int)range.Diff / 5);
                }
            }
            else
            {
                if (range.Min - (int)(range.Diff / 5) < minX)
                {
                    xi = minX;
                    xf = minX + (uint)range.Diff;
                }
                else
                {
                    xi = (uint)(range.Min - (int)range.Diff / 5);
                    xf = (uint)(range.Max - (int)range.Diff / 5);
                }
            }
            _otdrFile.xMin = xi;
            _otdrFile.xMax = xf;

            // update the scales to factor in the changed scale
            SampleAxis.AnimatedVisibleRange = new DoubleRange(_otdrFile.xMin, _otdrFile.xMax);
            setTickMarkRange(true);
        }

        /// <summary>
        /// Divides a length by a fixed 0.2088875, so 100 becomes about 478.7 samples. IOR and
        /// sample resolution do not enter this conversion.
        /// </summary>
        public double LengthToSamplesConversion(int Length)
        {
            return Length / 0.2088875;
        }


        /////////////////////////////////////////////////////////
        // Controls the horizontal range of all the zoom boxes! //
        ///////////////////////////////////////////////////////
        private void setZoomWaveformRanges()
        {
            // Zoom1 shows 200 samples centred on Cursor1, while Zoom2 and Zoom3 show 300 samples
            // around their cursors. The mouse and arrow handlers use the same widths when a cursor
            // moves.
            SampleAxisZoom1.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor1 - 100, _otdrFile.FileSettings.Cursor1 + 100);

            SampleAxisZoom2.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor2 - 150, _otdrFile.FileSettings.Cursor2 + 150);

            SampleAxisZoom3.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor3 - 150, _otdrFile.FileSettings.Cursor3 + 150);

        }

        ////////////////////////////////////////////
        // Used for moving the reference line
        // if the user clicks on the line it drags
        ///////////////////////////////////////////

        private void MovingRefStarted(object sender, EventArgs e)
        {
            movingRefereneLine = true;
        }

        private void MovingRefEnded(object sender, EventArgs e)
        {
            movingRefereneLine = false;
        }

        private void TopWaveform_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (PanActive && !movingRefereneLine)
            {
                // update instantiating point
                Point mousePosition = e.GetPosition(TopWaveform);
                // Converts the pointer to the chart's modifier-surface coordinates, which the axis
                // uses, and then to a sample value on the first x axis.
                mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

                IComparable xvalue = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

                // The unboxing cast requires the axis to return a double.
                PanReference = (double)xvalue;
            }

            // Dragging starts on any press, so moving with the button down drags the selected
            // cursor.
            _isDragging = true;
        }

        private void TopWaveform_OnMouseMoving(object sender, MouseEventArgs e)
        {
            // Acts only while the button is held after a press on the top chart.
            if (_isDragging)
            {
                // Retrieve the mouse position
                Point mousePosition = e.GetPosition(TopWaveform);

                // Translate it to align with the RenderSurface coordinates (note: RenderSurface is offset by the YAxis size)
                mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

                IComparable xvalue = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

                if (PanActive && !movingRefereneLine)
                {
                    PanReference = (double)xvalue;
                }
                else if (!movingRefereneLine)
                {
                    // Moves the selected cursor (1, 2 or 3) to the sample under the pointer. Its
                    // zoom chart is recentred with the same half-heights setVerticalGain uses, and
                    // the labels are refreshed. updateZoomLabels also rebuilds the ruler, whose
                    // zero follows Cursor1.
                    switch (_otdrFile.SelectedCusor)
                    {
                        case 1:
                            // The double is truncated to a whole sample.
                            _otdrFile.FileSettings.Cursor1 = (uint)(double)xvalue;
                            Cursor1.X1 = xvalue;
                            Cursor1.X2 = xvalue;

                            SampleAxisZoom1.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor1 - 100, _otdrFile.FileSettings.Cursor1 + 100);
                            double cursory1i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            double cursory1f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            IRange cursor1Range = new DoubleRange(cursory1f, cursory1i);
                            YAxisZoom1.VisibleRange = cursor1Range;
                            updateZoomLabels();
                            break;
                        case 2:
                            _otdrFile.FileSettings.Cursor2 = (uint)(double)xvalue;
                            Cursor2.X1 = xvalue;
                            Cursor2.X2 = xvalue;

                            SampleAxisZoom2.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor2 - 150, _otdrFile.FileSettings.Cursor2 + 150);
                            double cursory2i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            double cursory2f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            IRange cursor2Range = new DoubleRange(cursory2f, cursory2i);
                            YAxisZoom2.VisibleRange = cursor2Range;
                            updateZoomLabels();
                            break;
                        case 3:
                            _otdrFile.FileSettings.Cursor3 = (uint)(double)xvalue;
                            Cursor3.X1 = xvalue;
                            Cursor3.X2 = xvalue;

                            SampleAxisZoom3.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor3 - 150, _otdrFile.FileSettings.Cursor3 + 150);
                            double cursory3i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            double cursory3f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                            IRange cursor3Range = new DoubleRange(cursory3f, cursory3i);
                            YAxisZoom3.VisibleRange = cursor3Range;
                            updateZoomLabels();
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// A release places the selected cursor the same way as a move, so a click without dragging
        /// also moves it. The drag then ends.
        /// </summary>
        private void TopWaveform_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (PanActive && !movingRefereneLine)
            {
                // update instantiating point
                Point mousePosition = e.GetPosition(TopWaveform);
                mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

                IComparable xvalue = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);

                PanReference = (double)xvalue;
            }
            else if (!movingRefereneLine)
            {
                // Retrieve the mouse position
                Point mousePosition = e.GetPosition(TopWaveform);

                // Translate it to align with the RenderSurface coordinates (note: RenderSurface is offset by the YAxis size)
                mousePosition = TopWaveform.RootGrid.TranslatePoint(mousePosition, TopWaveform.ModifierSurface);

                IComparable xvalue = TopWaveform.XAxes[0].GetDataValue(mousePosition.X);
                switch (_otdrFile.SelectedCusor)
                {
                    case 1:
                        _otdrFile.FileSettings.Cursor1 = (uint)(double)xvalue;
                        Cursor1.X1 = xvalue;
                        Cursor1.X2 = xvalue;

                        SampleAxisZoom1.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor1 - 100, _otdrFile.FileSettings.Cursor1 + 100);
                        double cursory1i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        double cursory1f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor1] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        IRange cursor1Range = new DoubleRange(cursory1f, cursory1i);
                        YAxisZoom1.VisibleRange = cursor1Range;
                        updateZoomLabels();
                        break;
                    case 2:
                        _otdrFile.FileSettings.Cursor2 = (uint)(double)xvalue;
                        Cursor2.X1 = xvalue;
                        Cursor2.X2 = xvalue;

                        SampleAxisZoom2.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor2 - 150, _otdrFile.FileSettings.Cursor2 + 150);
                        double cursory2i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        double cursory2f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        IRange cursor2Range = new DoubleRange(cursory2f, cursory2i);
                        YAxisZoom2.VisibleRange = cursor2Range;
                        updateZoomLabels();
                        break;
                    case 3:
                        _otdrFile.FileSettings.Cursor3 = (uint)(double)xvalue;
                        Cursor3.X1 = xvalue;
                        Cursor3.X2 = xvalue;

                        SampleAxisZoom3.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor3 - 150, _otdrFile.FileSettings.Cursor3 + 150);
                        double cursory3i = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] - _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        double cursory3f = _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3] + _otdrFile.noiseFloor / 2 / (_otdrFile.vGain * 4);
                        IRange cursor3Range = new DoubleRange(cursory3f, cursory3i);
                        YAxisZoom3.VisibleRange = cursor3Range;
                        updateZoomLabels();
                        break;
                }
            }

            // Cleared in every case, ending the drag started in TopWaveform_OnMouseDown.
            _isDragging = false;
        }

        ///////////////////////////////////////
        // Controls the three zoom windows! //
        /////////////////////////////////////
        private void Zoom1MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a zoom chart selects its cursor for dragging and for the arrows. Clicking
            // the already-selected chart changes nothing and does not mark the file modified.
            if (_otdrFile.SelectedCusor != 1)
            {
                SetModified();
                _otdrFile.SelectedCusor = 1;
                // The selected chart gets its colour border (red, green or blue for 1, 2 or 3);
                // the others turn white.
                Zoom1SelectedBoarder.BorderBrush = Brushes.Red;
                Zoom2SelectedBoarder.BorderBrush = Brushes.White;
                Zoom3SelectedBoarder.BorderBrush = Brushes.White;

                // Arrow buttons appear only on the selected chart, and only while the zoom charts
                // are full size.
                if (!HideZoomActive)
                {
                    Zoom1LeftButton.Visibility = Visibility.Visible;
                    Zoom1RightButton.Visibility = Visibility.Visible;

                    Zoom2LeftButton.Visibility = Visibility.Hidden;
                    Zoom2RightButton.Visibility = Visibility.Hidden;

                    Zoom3LeftButton.Visibility = Visibility.Hidden;
                    Zoom3RightButton.Visibility = Visibility.Hidden;
                }

                // The minimized label of the selected cursor is drawn in reverse: white text on
                // its colour.
                Zoom1Label_Minimized.Foreground = Brushes.White;
                Zoom1Label_Minimized.Background = Brushes.Red;

                Zoom2Label_Minimized.Foreground = Brushes.Green;
                Zoom2Label_Minimized.Background = Brushes.White;

                Zoom3Label_Minimized.Foreground = Brushes.Blue;
                Zoom3Label_Minimized.Background = Brushes.White;
            }
        }
        private void Zoom2MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The same selection steps for cursor 2, in green.
            if (_otdrFile.SelectedCusor != 2)
            {
                SetModified();
                _otdrFile.SelectedCusor = 2;
                Zoom1SelectedBoarder.BorderBrush = Brushes.White;
                Zoom2SelectedBoarder.BorderBrush = Brushes.Green;
                Zoom3SelectedBoarder.BorderBrush = Brushes.White;

                if (!HideZoomActive)
                {
                    Zoom1LeftButton.Visibility = Visibility.Hidden;
                    Zoom1RightButton.Visibility = Visibility.Hidden;

                    Zoom2LeftButton.Visibility = Visibility.Visible;
                    Zoom2RightButton.Visibility = Visibility.Visible;

                    Zoom3LeftButton.Visibility = Visibility.Hidden;
                    Zoom3RightButton.Visibility = Visibility.Hidden;
                }

                Zoom1Label_Minimized.Foreground = Brushes.Red;
                Zoom1Label_Minimized.Background = Brushes.White;

                Zoom2Label_Minimized.Foreground = Brushes.White;
                Zoom2Label_Minimized.Background = Brushes.Green;

                Zoom3Label_Minimized.Foreground = Brushes.Blue;
                Zoom3Label_Minimized.Background = Brushes.White;

            }
        }
        private void Zoom3MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The same selection steps for cursor 3, in blue.
            if (_otdrFile.SelectedCusor != 3)
            {
                SetModified();
                _otdrFile.SelectedCusor = 3;
                Zoom1SelectedBoarder.BorderBrush = Brushes.White;
                Zoom2SelectedBoarder.BorderBrush = Brushes.White;
                Zoom3SelectedBoarder.BorderBrush = Brushes.Blue;

                if (!HideZoomActive)
                {
                    Zoom1LeftButton.Visibility = Visibility.Hidden;
                    Zoom1RightButton.Visibility = Visibility.Hidden;

                    Zoom2LeftButton.Visibility = Visibility.Hidden;
                    Zoom2RightButton.Visibility = Visibility.Hidden;

                    Zoom3LeftButton.Visibility = Visibility.Visible;
                    Zoom3RightButton.Visibility = Visibility.Visible;
                }

                Zoom1Label_Minimized.Foreground = Brushes.Red;
                Zoom1Label_Minimized.Background = Brushes.White;

                Zoom2Label_Minimized.Foreground = Brushes.Green;
                Zoom2Label_Minimized.Background = Brushes.White;

                Zoom3Label_Minimized.Foreground = Brushes.White;
                Zoom3Label_Minimized.Background = Brushes.Blue;

            }
        }

        /// <summary>
        /// Controls the cursor movement arrows in the Zoom panel!
        /// </summary>
        private void OnZoomLeftArrowClicked(object sender, RoutedEventArgs e)
        {
            // Steps the selected cursor one sample left and moves its zoom window with it.
            switch (_otdrFile.SelectedCusor)
            {
                case 1:
                    _otdrFile.FileSettings.Cursor1 = _otdrFile.FileSettings.Cursor1 - 1;
                    Cursor1.X1 = _otdrFile.FileSettings.Cursor1;
                    // Cursor1 is the ruler's zero, so the ruler is rebuilt when it moves.
                    setTickMarkRange(false);
                    SampleAxisZoom1.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor1 - 100, _otdrFile.FileSettings.Cursor1 + 100);
                    break;
                case 2:
                    _otdrFile.FileSettings.Cursor2 = _otdrFile.FileSettings.Cursor2 - 1;
                    Cursor2.X1 = _otdrFile.FileSettings.Cursor2;
                    SampleAxisZoom2.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor2 - 150, _otdrFile.FileSettings.Cursor2 + 150);
                    break;
                case 3:
                    _otdrFile.FileSettings.Cursor3 = _otdrFile.FileSettings.Cursor3 - 1;
                    Cursor3.X1 = _otdrFile.FileSettings.Cursor3;
                    SampleAxisZoom3.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor3 - 150, _otdrFile.FileSettings.Cursor3 + 150);
                    break;

            }
            // Marks the file modified and refreshes the labels for whichever cursor moved; with no
            // cursor selected, only these two calls run.
            SetModified();
            updateZoomLabels();
        }
        /// <summary>
        /// Mirrors the left arrow, stepping one sample to the right.
        /// </summary>
        private void OnZoomRightArrowClicked(object sender, RoutedEventArgs e)
        {
            switch (_otdrFile.SelectedCusor)
            {
                case 1:
                    _otdrFile.FileSettings.Cursor1 = _otdrFile.FileSettings.Cursor1 + 1;
                    Cursor1.X1 = _otdrFile.FileSettings.Cursor1;
                    setTickMarkRange(false);
                    SampleAxisZoom1.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor1 - 100, _otdrFile.FileSettings.Cursor1 + 100);
                    break;
                case 2:
                    _otdrFile.FileSettings.Cursor2 = _otdrFile.FileSettings.Cursor2 + 1;
                    Cursor2.X1 = _otdrFile.FileSettings.Cursor2;
                    SampleAxisZoom2.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor2 - 150, _otdrFile.FileSettings.Cursor2 + 150);
                    break;
                case 3:
                    _otdrFile.FileSettings.Cursor3 = _otdrFile.FileSettings.Cursor3 + 1;
                    Cursor3.X1 = _otdrFile.FileSettings.Cursor3;
                    SampleAxisZoom3.VisibleRange = new DoubleRange(_otdrFile.FileSettings.Cursor3 - 150, _otdrFile.FileSettings.Cursor3 + 150);
                    break;
            }
            SetModified();
            updateZoomLabels();
        }

        /////////////////////////////////////////////
        // Controls the Hide Zoom button's actions! //
        ////////////////////////////////////////////
        private void onHideZoomButtonClicked(object sender, RoutedEventArgs e)
        {
            // Minimized layout: coloured strips replace the zoom charts, the top chart takes 9 of
            // 10 parts of the height, and no arrow buttons show.
            if (!HideZoomActive)
            {
                TopHideZoom.Content = this.FindResource("ShowZoomLabel") as string;

                Zoom1MinimizedView.Visibility = Visibility.Visible;
                Zoom2MinimizedView.Visibility = Visibility.Visible;
                Zoom3MinimizedView.Visibility = Visibility.Visible;

                Zoom1SelectedBoarder.Visibility = Visibility.Hidden;
                Zoom2SelectedBoarder.Visibility = Visibility.Hidden;
                Zoom3SelectedBoarder.Visibility = Visibility.Hidden;

                TopWaveform_HeightDefinition.Height = new GridLength(9, GridUnitType.Star);
                ZoomWaveform_HeightDefinition.Height = new GridLength(1, GridUnitType.Star);

                Zoom1Boarder.Background = Brushes.Red;
                Zoom2Boarder.Background = Brushes.Green;
                Zoom3Boarder.Background = Brushes.Blue;

                Zoom1LeftButton.Visibility = Visibility.Hidden;
                Zoom1RightButton.Visibility = Visibility.Hidden;

                Zoom2LeftButton.Visibility = Visibility.Hidden;
                Zoom2RightButton.Visibility = Visibility.Hidden;

                Zoom3LeftButton.Visibility = Visibility.Hidden;
                Zoom3RightButton.Visibility = Visibility.Hidden;
            }
            else
            {
                // Full layout: the zoom charts share the height 5 to 5 with the top chart, and the
                // arrows return on the selected cursor's chart.
                TopHideZoom.Content = this.FindResource("HideZoomLabel") as string;

                Zoom1MinimizedView.Visibility = Visibility.Hidden;
                Zoom2MinimizedView.Visibility = Visibility.Hidden;
                Zoom3MinimizedView.Visibility = Visibility.Hidden;

                Zoom1SelectedBoarder.Visibility = Visibility.Visible;
                Zoom2SelectedBoarder.Visibility = Visibility.Visible;
                Zoom3SelectedBoarder.Visibility = Visibility.Visible;

                TopWaveform_HeightDefinition.Height = new GridLength(5, GridUnitType.Star);
                ZoomWaveform_HeightDefinition.Height = new GridLength(5, GridUnitType.Star);

                Zoom1Boarder.Background = Brushes.White;
                Zoom2Boarder.Background = Brushes.White;
                Zoom3Boarder.Background = Brushes.White;

                if (_otdrFile.SelectedCusor == 1)
                {
                    Zoom1LeftButton.Visibility = Visibility.Visible;
                    Zoom1RightButton.Visibility = Visibility.Visible;

                }
                else if (_otdrFile.SelectedCusor == 2)
                {
                    Zoom2LeftButton.Visibility = Visibility.Visible;
                    Zoom2RightButton.Visibility = Visibility.Visible;
                }
                else if (_otdrFile.SelectedCusor == 3)
                {
                    Zoom3LeftButton.Visibility = Visibility.Visible;
                    Zoom3RightButton.Visibility = Visibility.Visible;
                }
            }
            // Flipped only after the layout change, so the labels below already use the new state.
            HideZoomActive = !HideZoomActive;

            if (_otdrFile.vGain == 1) TopVGainL2.Text = HideZoomActive ? "1x" : "1x/4x";
            else if (_otdrFile.vGain == 2) TopVGainL2.Text = HideZoomActive ? "2x" : "2x/8x";
            else if (_otdrFile.vGain == 4) TopVGainL2.Text = HideZoomActive ? "4x" : "4x/16x";
            else if (_otdrFile.vGain == 8) TopVGainL2.Text = HideZoomActive ? "8x" : "8x/32x";
            else if (_otdrFile.vGain == 16) TopVGainL2.Text = HideZoomActive ? "16x" : "16x/64x";
            else if (_otdrFile.vGain == 32) TopVGainL2.Text = HideZoomActive ? "32x" : "32x/128x";
            else if (_otdrFile.vGain == 64) TopVGainL2.Text = HideZoomActive ? "64x" : "64x/256x";

            // The sub-button labels depend on this state too, but only the VGain menu shows them.
            if (TopMenuSelection == TopVGain) setSubMenuText();
        }

        /////////////////////////////////////////////////////
        // Sets the lower two menu rows for the selected top menu
        // (VGain numbers, range slider, position arrows, IOR arrows)
        //------------------------------------------------------
        private void setSubMenuText()
        {
            // Resets to seven empty sub buttons before filling them. Columns 8 to 10 stay at zero
            // width in every menu.
            RangeSlider.Visibility = Visibility.Hidden;

            SubMenuControls.Visibility = Visibility.Visible;

            SubColumn8.Width = new GridLength(0); // set the Width to 0.
            SubColumn9.Width = new GridLength(0);
            SubColumn10.Width = new GridLength(0);

            Sub1.Content = "";
            Sub2.Content = "";
            Sub3.Content = "";
            Sub4.Content = "";
            Sub5.Content = "";
            Sub6.Content = "";
            Sub7.Content = "";

            if (TopMenuSelection == TopVGain)
            {
                // Changes the bottom button (sub) Menu to VGain
                if (HideZoomActive)
                {
                    Sub1.Content = "1x";
                    Sub2.Content = "2x";
                    Sub3.Content = "4x";
                    Sub4.Content = "8x";
                    Sub5.Content = "16x";
                    Sub6.Content = "32x";
                    Sub7.Content = "64x";
                }
                else
                {
                    Sub1.Content = "1x/4x";
                    Sub2.Content = "2x/8x";
                    Sub3.Content = "4x/16x";
                    Sub4.Content = "8x/32x";
                    Sub5.Content = "16x/64x";
                    Sub6.Content = "32x/128x";
                    Sub7.Content = "64x/256x";
                }
            }

            else if (TopMenuSelection == TopRange)
            {
                // Changes the bottom (sub) menu to the range slider
                SubMenuControls.Visibility = Visibility.Hidden;
                // The Range menu replaces the buttons with the slider.
                RangeSlider.Visibility = Visibility.Visible;
            }
            else if (TopMenuSelection == TopHPos)
            {
                Sub1.Content = "";
                Sub2.Content = "";

                // A WPF element can have only one parent, so each call makes fresh images rather
                // than reusing earlier ones.
                Image Larrow = new Image();
                Larrow.Source = (ImageSource)this.FindResource("arrow_black_left_source");

                Image Rarrow = new Image();
                Rarrow.Source = (ImageSource)this.FindResource("arrow_black_right_source");

                // Left arrow on Sub3 and right arrow on Sub4, the buttons SubMenuButtonAction
                // treats as left and right.
                Sub3.Content = Larrow;

                Sub4.Content = Rarrow;

                Sub5.Content = "";
                Sub6.Content = "";

            }
            else if (TopMenuSelection == TopVOP)
            {
                Image imageDown = new Image();
                imageDown.Source = (ImageSource)this.FindResource("arrow_black_down_source");
                Image imageUp = new Image();
                imageUp.Source = (ImageSource)this.FindResource("arrow_black_up_source");


                // Down arrow on Sub4 and up arrow on Sub5, as the IoR step expects.
                Sub4.Content = imageDown;
                Sub5.Content = imageUp;

            }
        }

        /// <summary>
        /// Names the four filter levels this view knows; any other level reads Unknown.
        /// SettingChanging calls this again to rebuild the label.
        /// </summary>
        public string getFilterText()
        {
            if (_otdrFile.FileSettings.filterLevel == 1) return "1x";
            else if (_otdrFile.FileSettings.filterLevel == 1024) return "1024x";
            else if (_otdrFile.FileSettings.filterLevel == 16384) return "16384x";
            else if (_otdrFile.FileSettings.filterLevel == 65536) return "65536x";
            else return "Unknown";
        }

        public void updateZoomLabels()
        {
            string cursor2Text;
            string cursor3Text;

            // Both distances are measured from Cursor1, so Cursor1 is always the zero point.
            // Both start in metres and become feet only in the branch below.
            double cursor2Distance = ((double)_otdrFile.FileSettings.Cursor2 - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9;
            double cursor3Distance = ((double)_otdrFile.FileSettings.Cursor3 - _otdrFile.FileSettings.Cursor1) * _otdrFile.FileSettings.SampleResolution * 3e8 / _otdrFile.FileSettings.IOR / 2e9;

            // Also rebuilds the ruler, so any change to Cursor1, IOR or units reaches it through
            // here.
            setTickMarkRange(false);
            if (!CurrentUnits)
            {
                // Example: Cursor2 1000 samples past Cursor1, with resolution 2 and IOR 1.5, gives
                // 200 m. Times 3.28084 that is 656.168 ft, shown as 656.2ft.
                cursor2Distance *= 3.28084;
                cursor3Distance *= 3.28084;
                Zoom1DistanceLabel.Text = "0ft";
                cursor2Text = string.Format("{0:0.#}ft", cursor2Distance);
                cursor3Text = string.Format("{0:0.#}ft", cursor3Distance);
            }
            else
            {
                cursor2Text = string.Format("{0:0.#}m", cursor2Distance);
                cursor3Text = string.Format("{0:0.#}m", cursor3Distance);
                Zoom1DistanceLabel.Text = "0m";
            }

            Zoom1Distance_Minimized.Text = Zoom1DistanceLabel.Text;
            Zoom2Distance_Minimized.Text = cursor2Text;
            Zoom3Distance_Minimized.Text = cursor3Text;

            Zoom2DistanceLabel.Text = cursor2Text;
            Zoom3DistanceLabel.Text = cursor3Text;

            // Update dB/high level values.
            string dB2String = string.Format("{0:0.###}dB", _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor2]);
            // The filtered values at Cursor2 and Cursor3, with up to three decimals; Cursor1 has
            // no dB label.
            string dB3String = string.Format("{0:0.###}dB", _otdrFile.MovingAverageWaveform[_otdrFile.FileSettings.Cursor3]);

            Zoom2dBLabel.Text = dB2String;
            Zoom2dB_Minimized.Text = dB2String;

            Zoom3dBLabel.Text = dB3String;
            Zoom3dB_Minimized.Text = dB3String;
        }

        /// <summary>
        /// Stores the resolution on the model and rebuilds the light constants from it. Resolution
        /// 2 gives 0.983571056 * 2 / 2 / 100 = 0.00983571056 for feet and about 0.0029979 for
        /// metres. The feet value goes into the static field shared by every instance.
        /// </summary>
        public void setnSecResolution(double resolution)
        {
            _otdrFile.FileSettings.SampleResolution = resolution;
            LightConstantFeet = LightSpeed * _otdrFile.FileSettings.SampleResolution / 2 / 100; //= C * k / 2 (line rate) / 100
            LightConstantMeters = LightConstantFeet * 0.3048;

            if (!CurrentUnits)
            {
                CurrentLightConstant = LightConstantFeet;
            }
            else
            {
                CurrentLightConstant = LightConstantMeters;
            }
        }

        /// <summary>
        /// Used for the PDF export button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnExportPDF(object sender, RoutedEventArgs e)
        {
            // Create a saveFileWindow.
            var save = new Microsoft.Win32.SaveFileDialog();

            // Limit it to PDF type.
            save.Filter = "PDF File (*.pdf)|*.pdf";

            // Check if the user clicked save.
            var result = save.ShowDialog();
            // ShowDialog returns a nullable bool, so comparing with true also covers null.
            if (result == true)
            {
                // The page matches the current layout: the top chart alone when the zoom charts
                // are minimized, and all four charts otherwise.
                if (HideZoomActive)
                {
                    //Gather and load the current waveform to print.
                    PrintLayout_ZoomHidden print = createPrintLayout_ZoomHidden();
                    // The layout's Content is cleared before its PageGrid is passed to
                    // pdfExporter2.exportPDF with the chosen path.
                    print.Content = null;
                    pdfExporter2.exportPDF(print.PageGrid, save.FileName);
                }
                else   // Zoom not hidden.
                {
                    PrintLayout print = createPrintLayout();
                    print.Content = null;
                    pdfExporter2.exportPDF(print.PageGrid, save.FileName);
                }
            }

        }

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            // As the TDR view prints: landscape on the default queue, a quarter-inch margin (in
            // device-independent units), the job named after the file, the PDF export's layouts.
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            // Starts from the default queue's own ticket and changes only the orientation.
            printDialog.PrintQueue = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
            printDialog.PrintTicket = printDialog.PrintQueue.DefaultPrintTicket;
            printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
            if (printDialog.ShowDialog() == true)
            {
                Grid page = HideZoomActive ? createPrintLayout_ZoomHidden().PageGrid : createPrintLayout().PageGrid;
                var printSize = new System.Windows.Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
                page.Margin = new Thickness(24);
                // The page is not in any visual tree, so it is measured and arranged to the
                // printable size before PrintVisual.
                page.Measure(printSize);
                page.Arrange(new Rect(printSize));
                // The print job is named after the file, without its extension.
                printDialog.PrintVisual(page, System.IO.Path.GetFileNameWithoutExtension(_otdrFile.filepath));
            }
        }

        /// <summary>
        /// Builds the page for the minimized layout: the top chart image, the zoom distances and dB
        /// values as text, and file details. Text already shown in the view's labels is copied
        /// rather than recomputed, so it carries the current language and units.
        /// </summary>
        private PrintLayout_ZoomHidden createPrintLayout_ZoomHidden()
        {
            PrintLayout_ZoomHidden myLayout = new PrintLayout_ZoomHidden();

            // Grab/list all the images to put on the print layout.
            BitmapSource topImage = this.TopWaveform.ExportToBitmapSource();
            BitmapSource zoom1Image = this.Zoom1Waveform.ExportToBitmapSource();
            BitmapSource zoom2Image = this.Zoom2Waveform.ExportToBitmapSource();
            BitmapSource zoom3Image = this.Zoom3Waveform.ExportToBitmapSource();


            myLayout.Image_TopWaveform.Source = topImage;


            // Cursor1 has no dB value, so only Zoom2 and Zoom3 get one.
            myLayout.Zoom1Distance.Text = Zoom1DistanceLabel.Text;
            myLayout.Zoom2Distance.Text = Zoom2DistanceLabel.Text;
            myLayout.Zoom3Distance.Text = Zoom3DistanceLabel.Text;

            myLayout.Zoom2DB.Text = Zoom2dBLabel.Text;
            myLayout.Zoom3DB.Text = Zoom3dBLabel.Text;


            myLayout.FileInfoLabel.Text = this.FindResource("FileInfoText") as string;
            myLayout.FileNameLabel.Text = (this.FindResource("FileNameText") as string) + ": " + System.IO.Path.GetFileName(_otdrFile.filepath);
            myLayout.PulseLabel.Text = (this.FindResource("PulseLabel") as string) + string.Format(": {0} ns", _otdrFile.FileSettings.PulseWidth);

            // Prints the IOR as the IoR button shows it. The VOPFormat setting is for a velocity of
            // propagation and is not applied to an index.
            myLayout.VOPLabel.Text = string.Format("IOR: {0:0.00}", _otdrFile.FileSettings.IOR);

            // Copies the gain label exactly as shown, with one factor or two.
            myLayout.VGainLabel.Text = (this.FindResource("VGainLabel") as string) + ": " + TopVGainL2.Text;

            myLayout.FilterLabel.Text = FilterLabel.Text;
            myLayout.SerialLabel.Text = SerialNumberLabel.Text;
            myLayout.StoredLabel.Text = StoreDateLabel.Text;

            myLayout.CommentsLabel.Text = this.FindResource("CommentsText") as string;
            myLayout.CommentsText.Text = _otdrFile.Comments;

            return myLayout;
        }

        /// <summary>
        /// Builds the same page for the full layout, with the three zoom chart images in place of
        /// the text values.
        /// </summary>
        private PrintLayout createPrintLayout()
        {
            PrintLayout myLayout = new PrintLayout();

            // Grab/list all the images to put on the print layout.
            BitmapSource topImage = this.TopWaveform.ExportToBitmapSource();
            BitmapSource zoom1Image = this.Zoom1Waveform.ExportToBitmapSource();
            BitmapSource zoom2Image = this.Zoom2Waveform.ExportToBitmapSource();
            BitmapSource zoom3Image = this.Zoom3Waveform.ExportToBitmapSource();

            myLayout.Image_TopWaveform.Source = topImage;
            myLayout.Image_Zoom1.Source = zoom1Image;
            myLayout.Image_Zoom2.Source = zoom2Image;
            myLayout.Image_Zoom3.Source = zoom3Image;

            myLayout.FileInfoLabel.Text = this.FindResource("FileInfoText") as string;
            myLayout.FileNameLabel.Text = (this.FindResource("FileNameText") as string) + " " + System.IO.Path.GetFileName(_otdrFile.filepath);
            myLayout.PulseLabel.Text = (this.FindResource("PulseLabel") as string) + string.Format(": {0} ns", _otdrFile.FileSettings.PulseWidth);

            myLayout.VOPLabel.Text = string.Format("IOR: {0:0.00}", _otdrFile.FileSettings.IOR);

            myLayout.VGainLabel.Text = (this.FindResource("VGainLabel") as string) + ": " + TopVGainL2.Text;

            myLayout.FilterLabel.Text = FilterLabel.Text;
            myLayout.SerialLabel.Text = SerialNumberLabel.Text;
            myLayout.StoredLabel.Text = StoreDateLabel.Text;

            myLayout.CommentsLabel.Text = this.FindResource("CommentsText") as string;
            myLayout.CommentsText.Text = _otdrFile.Comments;
            return myLayout;
        }

        //Sets and resets the Reference Line for the top waveform.
        private void OnToggleRef(object sender, RoutedEventArgs e)
        {
            // A negative Y1 marks the parked line, and the unboxing cast needs Y1 to hold a
            // double.
            if ((double)HReferenceLine.Y1 < 0)    // "Position" sentinel is not on screen.
                HReferenceLine.Y1 = HRefLinePosition;
            else
            {
                HRefLinePosition = (double)HReferenceLine.Y1;
                HReferenceLine.Y1 = -0.5; // Park the line at the hidden position.
            }
        }

        ////////////////////
        //  Reset button  //
        ////////////////////
        public void OnResetWaveformToSavedState(object sender, RoutedEventArgs e)
        {
            // Puts back the state recorded at load or at the last save, as the TDR view's Reset
            // does, then refreshes the charts, labels and menus from it.
            _otdrFile.xMax = _otdrFile.Saved_xMax;
            _otdrFile.xMin = _otdrFile.Saved_xMin;
            _otdrFile.FileSettings.Cursor1 = _otdrFile.Saved_Cursor1x;
            _otdrFile.FileSettings.Cursor2 = _otdrFile.Saved_Cursor2x;
            _otdrFile.FileSettings.Cursor3 = _otdrFile.Saved_Cursor3x;
            _otdrFile.hGain = _otdrFile.Saved_hGain;
            _otdrFile.FileSettings.PulseWidth = _otdrFile.Saved_PulseWidth;
            _otdrFile.FileSettings.IOR = _otdrFile.Saved_IOR;
            // Also picks the feet or metre constant for the current units.
            setnSecResolution(_otdrFile.Saved_SampleResolution);

            // The cursor lines move to the restored positions before the gain sets the zoom ranges
            // around them.
            Cursor1.X1 = _otdrFile.FileSettings.Cursor1;
            Cursor1.X2 = _otdrFile.FileSettings.Cursor1;
            Cursor2.X1 = _otdrFile.FileSettings.Cursor2;
            Cursor2.X2 = _otdrFile.FileSettings.Cursor2;
            Cursor3.X1 = _otdrFile.FileSettings.Cursor3;
            Cursor3.X2 = _otdrFile.FileSettings.Cursor3;

            // The gain sets yMin and yMax and the zoom charts' dB ranges around the cursors.
            setVerticalGain(_otdrFile.Saved_vGain);
            // The same label used elsewhere, built from the gain: 8 gives 8x, or 8x/32x while the
            // zoom charts are shown.
            TopVGainL2.Text = HideZoomActive ? string.Format("{0}x", _otdrFile.vGain) : string.Format("{0}x/{1}x", _otdrFile.vGain, _otdrFile.vGain * 4);
            SampleAxis.VisibleRange = new DoubleRange(_otdrFile.xMin, _otdrFile.xMax);
            setZoomWaveformRanges();
            TopVOP.Content = string.Format("IoR\n{0:0.00}", _otdrFile.FileSettings.IOR);
            TopPulseL2.Text = string.Format("{0} ns", _otdrFile.FileSettings.PulseWidth);
            updateZoomLabels();

            // The slider follows the restored span without moving the view, as the load sets it;
            // the open menu is chosen again so that its highlight follows the restored gain.
            RangeBarUpdate = false;
            setRangeSliderFromSpan();
            RangeBarUpdate = true;
            // Re-selecting the open menu recomputes the highlighted sub button and the repeat
            // delays. setVerticalGain above has already marked the file modified, so the flag is
            // cleared only after all these calls.
            OnTopMenuButton(TopMenuSelection, null);

            // Otherwise closing would offer to save the state just restored.
            ((OTDRFileViewModel)DataContext).IsModified = false;
        }

        private void setRangeSliderFromSpan()
        {
            // The inverse of the slider's map: v = ln((span - 100) / 175) / ln 131072 * 131072. A
            // span of 1275 gives ln 6.714 / 11.783 * 131072, about 21180. RangeBase coerces any
            // finite value outside Minimum and Maximum into range.
            double sliderValue = (Math.Log(((double)_otdrFile.xMax - _otdrFile.xMin - 100) / 175)) / Math.Log(131072) * 65536 * 2;

            // A span of 275 samples or less makes the logarithm argument 1 or less. At exactly
            // zero inside the log the result is negative infinity, and below zero (a span under
            // 100) it is NaN, so these are pinned to the slider ends instead of being assigned.
            if (sliderValue == double.NegativeInfinity || double.IsNaN(sliderValue))
                RangeSlider.Value = RangeSlider.Minimum;
            else if (sliderValue == double.PositiveInfinity)
                RangeSlider.Value = RangeSlider.Maximum;
            else RangeSlider.Value = sliderValue;
        }

        private void OnOTDRFileView_SizeChanged(object sender, RoutedEventArgs e)
        {
            // Both sizes are read from TopPulse's width. At every width Bsize is at or below
            // Tsize, so the font equals Bsize. A width of 160 gives Tsize 16, Bsize 14 and font
            // 14; a width of 275 or more gives 24.
            double Tmin = TopPulse.ActualWidth;
            double Bmin = TopPulse.ActualWidth;
            int Tsize = 24;
            int Bsize = 24;

            // Don't let the labels get too big.
            if (Tmin < 50.0)
            {
                Tsize = 8;
            }
            else if (Tmin < 75.0)
            {
                Tsize = 10;
            }
            else if (Tmin < 100.0)
            {
                Tsize = 12;
            }
            else if (Tmin < 150.0)
            {
                Tsize = 14;
            }
            else if (Tmin < 175.0)
            {
                Tsize = 16;
            }
            else if (Tmin < 200.0)
            {
                Tsize = 18;
            }
            else if (Tmin < 225.0)
            {
                Tsize = 20;
            }
            else if (Tmin < 250.0)
            {
                Tsize = 22;
            }

            // Don't let the labels get too big.
            if (Bmin < 100.0)
            {
                Bsize = 8;
            }
            else if (Bmin < 125.0)
            {
                Bsize = 10;
            }
            else if (Bmin < 150.0)
            {
                Bsize = 12;
            }
            else if (Bmin < 175.0)
            {
                Bsize = 14;
            }
            else if (Bmin < 200.0)
            {
                Bsize = 16;
            }
            else if (Bmin < 225.0)
            {
                Bsize = 18;
            }
            else if (Bmin < 250.0)
            {
                Bsize = 20;
            }
            else if (Bmin < 275.0)
            {
                Bsize = 22;
            }


            int fontSize = Math.Min(Tsize, Bsize);       //prefer top font size, but limit to bottom font size
            Zoom1DistanceLabel.FontSize = fontSize;
            Zoom2DistanceLabel.FontSize = fontSize;
            Zoom3DistanceLabel.FontSize = fontSize;

            Zoom2dBLabel.FontSize = fontSize;
            Zoom3dBLabel.FontSize = fontSize;

            Zoom2Distance_Minimized.FontSize = fontSize;
            Zoom3Distance_Minimized.FontSize = fontSize;
            Zoom2dB_Minimized.FontSize = fontSize;
            Zoom3dB_Minimized.FontSize = fontSize;

            // The same size goes to the zoom labels and every menu button, so all text scales
            // together.
            TopPulse.FontSize = fontSize;
            TopVGain.FontSize = fontSize;
            TopRange.FontSize = fontSize;
            TopVOP.FontSize = fontSize;
            TopHPos.FontSize = fontSize;
            TopAutoSearch.FontSize = fontSize;
            TopHideZoom.FontSize = fontSize;


            Sub1.FontSize = fontSize;
            Sub2.FontSize = fontSize;
            Sub3.FontSize = fontSize;
            Sub4.FontSize = fontSize;
            Sub5.FontSize = fontSize;
            Sub6.FontSize = fontSize;
            Sub7.FontSize = fontSize;
            Sub8.FontSize = fontSize;
            Sub9.FontSize = fontSize;
            Sub10.FontSize = fontSize;

        }

        //Sets this file as modified
        private void SetModified()
        {
            // Nothing is marked before loading finishes, so the load's own gain and range calls do
            // not count as edits.
            if (LoadingDone)
            {
                OTDRFileViewModel viewmodel = (OTDRFileViewModel)this.DataContext;
                viewmodel.IsModified = true;
            }
        }

        private void MAFilterTextChanged(object sender, TextChangedEventArgs args)
        {
            // Text that fails the test leaves the previous width in place. Even widths pass, and
            // they give a window with one more sample after i than before it.
            uint filterSize;
            // Stores the width only when the text parses as an unsigned integer from 1 to the
            // trace's sample count. Nothing is recomputed until Set Filter is pressed.
            if (uint.TryParse(TextBox_MA_Filter.Text, out filterSize) && filterSize >= 1 && filterSize <= _otdrFile.FileSettings.FileSize_Samples)
                _otdrFile.MovingAverageFilterSize = filterSize;
        }

        private void OnSetMAFilter(object sender, RoutedEventArgs e)
        {
            // Recomputes the filter, both noise floors and the launch sample in the same order as
            // loading. EventList and its markers stay as they are until Auto Search runs
            // locateWaveformEvents, which then uses these new values.
            WaveformUtils_ApplyMovingAverageFilter();
            _otdrFile.noiseFloor = WaveformUtils_Log_WaveformEndNoisefloor();
            _otdrFile.prePulseNoiseFloor = WaveformUtils_Log_PrePulseNoisefloor();

            _otdrFile.WfTopTxStartPos = WaveformUtils_TxStartPosition();

            updateZoomLabels();

            // Cleared and refilled with the new half width: a width of 101 plots samples 50 to L -
            // 51.
            Wave0.Clear();
            uint half_width = _otdrFile.MovingAverageFilterSize / 2;
            for (uint iSample = half_width; iSample < _otdrFile.FileSettings.FileSize_Samples - half_width; iSample++)
            {
                Wave0.Append(iSample, _otdrFile.MovingAverageWaveform[iSample]);
            }
        }
    }
}
