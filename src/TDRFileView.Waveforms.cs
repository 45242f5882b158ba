/*
 * Loads a stored waveform record into this viewer and keeps the chart ranges, cursors and labels
 * in step with the view state held on the _tdrFile object. loadFromTDRFile picks its source from
 * the view model: an object already loaded, a path on disk, or a welcome or new-connection
 * placeholder. It then sets the sample resolution, fills the current pulse's data series with
 * baseline-corrected samples, and snapshots the view state into the Saved_ fields. The gain and
 * pan methods write xMin/xMax (and yMin/yMax) back into _tdrFile and push the same window to the
 * sample axis, to each overlay's axis shifted by its pulseEdgeOffset, and to the distance axis
 * measured from cursor 1. Each edit method calls SetModified first, which flags the view model as
 * changed only while LoadingDone is true.
 */
using Microsoft.Win32;
using PdfSharp.Xps;
using System;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using TrackerView.ViewModels;
using TrackerView.Properties;
using System.Linq;
using SciChart.Charting.Visuals.Annotations;
using System.Windows.Threading;


namespace TrackerView
{
	/// <summary>
	/// Interaction logic for TDRFileView.xaml
	/// </summary>
	public partial class TDRFileView : UserControl
	{
        /// <summary>
        /// The DataContext must be a TDRFileViewModel, or the cast throws. A file object already
        /// held by the view model is reused without reading the disk again.
        /// </summary>
        public void loadFromTDRFile()
        {
            TDRFileViewModel currentModel = (TDRFileViewModel)DataContext;

            if (currentModel.vm_TDRFile != null)
            {
                _tdrFile = currentModel.vm_TDRFile;
            }
            else if (currentModel.FilePath != null)
            {
                if (File.Exists(currentModel.FilePath))
                {
                    // File exist, Normal LP5000 file, load the file.
                    _tdrFile = new TDRFile();
                    _tdrFile.filepath = currentModel.FilePath;

                    // The loaded object is stored back on the view model, so a later call takes
                    // the first branch instead of rereading the path.
                    _tdrFile.readFile();
                    currentModel.vm_TDRFile = _tdrFile;
                }
                else
                {
                    // File doesnt exist, but the FilePath is set to WelcomText
                    if (currentModel.Text == "Welcome")
                    {
                        // The welcome case replaces FilePath with resource text, swaps the grid
                        // for the welcome panel and sets LoadingDone to true. The return below
                        // then skips all chart setup.
                        currentModel.FilePath = this.FindResource("WelcomeText") as string;
                        TDRFile_Grid.Visibility = Visibility.Hidden;
                        TDRFile_WelcomeView.Visibility = Visibility.Visible;
                        Welcome_Text.Text = String.Format("{0}\n{1}", this.FindResource("WelcomeMessage1") as string, this.FindResource("WelcomeMessage2") as string);
                        LoadingDone = true;
                    }
                    else
                    {
                        // Not welcome, lets assume it's a new connection
                        TDRFile_Grid.Visibility = Visibility.Hidden;
                        TDRFile_WelcomeView.Visibility = Visibility.Visible;
                        LoadingDone = false;
                    }
                    // Both missing-file cases return here with _tdrFile left as it was and no
                    // chart data bound.
                    return;
                }
            }
            else
            {
                // With neither a file object nor a path, nothing is loaded. LoadingDone stays
                // false, so SetModified will not flag later edits.
                LoadingDone = false;
                return;
            }

            // The resolution depends on the instrument and pulse. The four T300x profiles always
            // use 0.5 ns. LP4320 pulses 0–1 use 0.5, 2–3 use 1 and 4–5 use 2. Any other instrument
            // or pulse leaves the resolution as it was.
            if (_tdrFile.InstrumentType == InstrumentProfiles.T3001_Legacy ||
                _tdrFile.InstrumentType == InstrumentProfiles.T3002 ||
                _tdrFile.InstrumentType == InstrumentProfiles.T3001G_Legacy ||
                _tdrFile.InstrumentType == InstrumentProfiles.T3002G)
                setnSecResolution(0.5);
            else if(  _tdrFile.InstrumentType == InstrumentProfiles.LP4320 )
			{
                if (_tdrFile.currentPulse == 0 || _tdrFile.currentPulse == 1)
                    setnSecResolution(0.5);
                else if (_tdrFile.currentPulse == 2 || _tdrFile.currentPulse == 3)
                    setnSecResolution(1);
                else if (_tdrFile.currentPulse == 4 || _tdrFile.currentPulse == 5)
                    setnSecResolution(2);
            }
            else if( _tdrFile.InstrumentType == InstrumentProfiles.T4100 )
            {
                // The <= test gives 0.5 ns to every T4100 pulse whose enum value is at or below
                // NARROW125, so it depends on how that enum is ordered.
                if (_tdrFile.currentPulse <= (int)PulseProfile.T4100_PulseProfile.NARROW125 )
                    setnSecResolution(0.5);
                else if (_tdrFile.currentPulse == (int)PulseProfile.T4100_PulseProfile.MEDIUM250|| _tdrFile.currentPulse == (int)PulseProfile.T4100_PulseProfile.MEDIUM500 || _tdrFile.currentPulse == (int)PulseProfile.T4100_PulseProfile.MEDIUM750)
                    setnSecResolution(1);
                else if (_tdrFile.currentPulse == (int)PulseProfile.T4100_PulseProfile.WIDE1000 || _tdrFile.currentPulse == (int)PulseProfile.T4100_PulseProfile.WIDE1500)
                    setnSecResolution(2);
            }


            // Pulse sample data
            lineRenderSeries.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            // The main chart and the three zoom charts share one data series per pulse, so the
            // samples appended further down appear in all four.
            lineRenderSeriesZoom1.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            lineRenderSeriesZoom2.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            lineRenderSeriesZoom3.DataSeries = sampleDataSets[_tdrFile.currentPulse];

            // Giving X1 and X2 the same stored sample position draws each cursor as a vertical
            // line at that sample.
            Cursor1.X1 = _tdrFile.Cursor1x;
            Cursor1.X2 = _tdrFile.Cursor1x;

            Cursor2.X1 = _tdrFile.Cursor2x;
            Cursor2.X2 = _tdrFile.Cursor2x;

            Cursor3.X1 = _tdrFile.Cursor3x;
            Cursor3.X2 = _tdrFile.Cursor3x;

            // SerialNumber must have at least two characters, or the indexing throws. A serial
            // starting with "TT" triggers the pulse-start search for all three profiles.
            if (_tdrFile.SerialNumber[0] == 'T' && _tdrFile.SerialNumber[1] == 'T')
            {
                FindPulseStartPosition(PulseProfile.NAR);
                FindPulseStartPosition(PulseProfile.MED);
                FindPulseStartPosition(PulseProfile.WIDE);
            }

            // The baseline has to be found before the loop below, because every appended value has
            // _tdrFile.baseLine subtracted from it.
            FindBaseLineValueAndPeak();

            // X is the sample index. The bound GetLength(1) - 1 stops one short of the last
            // column, so a row of 4096 samples yields x values 0 to 4094.
            for (int i = 0; i < _tdrFile.waveformSamples.GetLength(1) - 1; i++)
                sampleDataSets[_tdrFile.currentPulse].Append(i, _tdrFile.waveformSamples[_tdrFile.currentPulse, i] - _tdrFile.baseLine);

            updateZoomLabels(true);
            // In velocity-factor mode, V/2 = VOP × 299.792458 / 2 / 100, with an extra ×3.28084
            // when CurrentUnits is false. For example, VOP 66 with CurrentUnits true gives 98.93,
            // shown as "99". A VOPFormat matching none of the three branches leaves TopVOP
            // unchanged.
            if (Settings.Default.VOPFormat == (int)VOPFormatType.VELFACT)
            {
                if (CurrentUnits == true)
                    _tdrFile.vOver2 = _tdrFile.VOP * (299.792458 * 1) / 2 / 100;
                else
                    _tdrFile.vOver2 = _tdrFile.VOP * (299.792458 * 3.28084) / 2 / 100;

                TopVOP.Content = String.Format("V/2\n{0:0}", _tdrFile.vOver2);
            }
            else if (Settings.Default.VOPFormat == (int)VOPFormatType.PERCENTINT)
            {
                TopVOP.Content = String.Format("VOP\n{0:0}%", _tdrFile.VOP);
            }
            else if (Settings.Default.VOPFormat == (int)VOPFormatType.PERCENTDEC)
            {
                TopVOP.Content = String.Format("VOP\n{0:0.0}%", _tdrFile.VOP);
            }

            // Each label keeps its existing caption, and the value is appended after a space.
            SerialNumberLabel.Text = SerialNumberLabel.Text + " " + _tdrFile.SerialNumber;
            FilterLabel.Text = FilterLabel.Text + " " + getFilterText();
            StoreDateLabel.Text = StoreDateLabel.Text + " " + _tdrFile.TimeDateStamp;
            CommentsBox.Text = _tdrFile.Comments;

            // The pulse value list must be built before pulseValues is indexed by currentPulse on
            // the next line.
            createPulseValueList(_tdrFile.AvailablePulseWidth);
            TopPulseL2.Text = String.Format("{0} ns", _tdrFile.pulseValues[_tdrFile.currentPulse]);
            setSubMenuText();

            // The sub-menu button for the current selection is highlighted in dark grey
            // (80,80,80).
            SubMenuSelection = getCurrentSelectedSubMenuButton();
            SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

            // The label shows half of vGain for the main chart and, unless zoom panes are hidden,
            // the zoom gain at four times that. For example, vGain 8 gives "4x/16x", matching the
            // ×4 divisor in setVerticalGain. A vGain not in the list leaves the label untouched.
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

            if (_tdrFile.IFD_Event_Count > 0)
                AddIFDEvents();
            
            // On the distance axis, cursor 1 sits at zero: each edge is (x − Cursor1x) ×
            // CurrentLightConstant × VOP. With xMin 0 and Cursor1x 200, the left edge is −200 ×
            // CurrentLightConstant × VOP.
            SampleAxis.VisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                              (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
            // This centres the zoom charts on their cursors and realigns the overlays.
            setZoomWaveformRanges();

            // Maps the visible width back onto the range slider's log scale: width minus 100 over
            // 175, log base 131072, times 131072. Example: a width of 275 samples gives log(1) =
            // 0, so the slider sits at 0. A width of 100 or less makes the log argument zero, so
            // the result is -Infinity.
            double zoom = Math.Log(Math.Max(0, _tdrFile.xMax - _tdrFile.xMin - 100) / 175.0) / Math.Log(131072) * 65536 * 2; // To update the scales

            // A visible width of 100 samples or less gives −Infinity, which is clamped to the
            // slider minimum. +Infinity is clamped to the maximum.
            if (zoom == Double.NegativeInfinity)
                RangeSlider.Value = RangeSlider.Minimum;
            else if (zoom == Double.PositiveInfinity)
                RangeSlider.Value = RangeSlider.Maximum;
            else
                RangeSlider.Value = zoom;

            updateZoomLabels(true);

            // The snapshot is taken last, so it holds the values as adjusted above, such as
            // yMin/yMax written by setVerticalGain and the resolution set by setnSecResolution.
            _tdrFile.Saved_xMax = _tdrFile.xMax;
            _tdrFile.Saved_xMin = _tdrFile.xMin;
            _tdrFile.Saved_yMax = _tdrFile.yMax;
            _tdrFile.Saved_yMin = _tdrFile.yMin;
            _tdrFile.Saved_Cursor1x = _tdrFile.Cursor1x;
            _tdrFile.Saved_Cursor2x = _tdrFile.Cursor2x;
            _tdrFile.Saved_Cursor3x = _tdrFile.Cursor3x;
            _tdrFile.Saved_vGain = _tdrFile.vGain;
            _tdrFile.Saved_hGain = _tdrFile.hGain;
            _tdrFile.Saved_currentPulse = _tdrFile.currentPulse;
            _tdrFile.Saved_VOP = _tdrFile.VOP;
            _tdrFile.Saved_nSecResolution = _tdrFile.nSecResolution;
        }

        /// <summary>
        /// Sets each IFD event's visibility from the current pulse. For LP4320, event pulses 0, 1,
        /// 3, 5, 6 and 7 map to current pulses 0 through 5. Other instruments need an exact match.
        /// Render series are created only the first time an event becomes visible, and later calls
        /// only toggle IsVisible.
        /// </summary>
        public void AddIFDEvents()
        {
            foreach (IFD_Event ifd in _tdrFile.IFDEventList)
            {
                ifd.isVisible = false;
                if (_tdrFile.InstrumentType == InstrumentProfiles.LP4320)
                {
                    if (ifd.pulse == 0 && _tdrFile.currentPulse == 0)
                        ifd.isVisible = true;
                    else if (ifd.pulse == 1 && _tdrFile.currentPulse == 1)
                        ifd.isVisible = true;
                    else if (ifd.pulse == 3 && _tdrFile.currentPulse == 2)
                        ifd.isVisible = true;
                    else if (ifd.pulse == 5 && _tdrFile.currentPulse == 3)
                        ifd.isVisible = true;
                    else if (ifd.pulse == 6 && _tdrFile.currentPulse == 4)
                        ifd.isVisible = true;
                    else if (ifd.pulse == 7 && _tdrFile.currentPulse == 5)
                        ifd.isVisible = true;
                }
                else if (_tdrFile.currentPulse == ifd.pulse)
                {
                    ifd.isVisible = true;
                }
                else
                {
                    ifd.isVisible = false;
                }

                // Only create will we have a Y value
                if (ifd.renderSeriesTop == null && ifd.isVisible == true)
                {
                    // One data series backs all four renderable series. Each series is tied to its
                    // own chart through the axis ids.
                    XyDataSeries<double, double> ds = getDataSetFromIFDEvent(ifd);

                    ifd.renderSeriesTop = new FastLineRenderableSeries
                    {
                        Stroke = Color.FromRgb(255, 0, 0),
                        DataSeries = ds,
                        StrokeThickness = 1,
                        XAxisId = "SampleAxisId",
                        YAxisId = "YAxisId",
                        AntiAliasing = true,
                        IsVisible = ifd.isVisible
                    };

                    ifd.renderSeriesZ1 = new FastLineRenderableSeries
                    {
                        Stroke = Color.FromRgb(255, 0, 0),
                        DataSeries = ds,
                        StrokeThickness = 1,
                        XAxisId = "SampleAxisZoom1Id",
                        YAxisId = "YAxisZoom1Id",
                        AntiAliasing = true,
                        IsVisible = ifd.isVisible
                    };
                    ifd.renderSeriesZ2 = new FastLineRenderableSeries
                    {
                        Stroke = Color.FromRgb(255, 0, 0),
                        DataSeries = ds,
                        StrokeThickness = 1,
                        XAxisId = "SampleAxisZoom2Id",
                        YAxisId = "YAxisZoom2Id",
                        AntiAliasing = true,
                        IsVisible = ifd.isVisible
                    };
                    ifd.renderSeriesZ3 = new FastLineRenderableSeries
                    {
                        Stroke = Color.FromRgb(255, 0, 0),
                        DataSeries = ds,
                        StrokeThickness = 1,
                        XAxisId = "SampleAxisZoom3Id",
                        YAxisId = "YAxisZoom3Id",
                        AntiAliasing = true,
                        IsVisible = ifd.isVisible
                    };

                    // The four series are added together, so either all exist or none do.
                    TopWaveform.RenderableSeries.Add(ifd.renderSeriesTop);
                    Zoom1Waveform.RenderableSeries.Add(ifd.renderSeriesZ1);
                    Zoom2Waveform.RenderableSeries.Add(ifd.renderSeriesZ2);
                    Zoom3Waveform.RenderableSeries.Add(ifd.renderSeriesZ3);
                }
                // Already created the render series, just set the visible flag
                else if (ifd.renderSeriesTop != null)
                {
                    // Because the four series are always created together, checking
                    // renderSeriesTop is enough to know the zoom series exist.
                    ifd.renderSeriesTop.IsVisible = ifd.isVisible;
                    ifd.renderSeriesZ1.IsVisible = ifd.isVisible;
                    ifd.renderSeriesZ2.IsVisible = ifd.isVisible;
                    ifd.renderSeriesZ3.IsVisible = ifd.isVisible;
                }
            }
        }


        /// <summary>
        /// Edits are flagged only once LoadingDone is true. Until then, changes made while setting
        /// up the view do not mark the document as modified.
        /// </summary>
        private void SetModified()
        {
            if (LoadingDone)
            {
                ((TDRFileViewModel)DataContext).IsModified = true;
            }
        }

        /// <summary>
        /// Filter level n in 0..7 maps to 2^n, so level 3 gives "8x". Negative or larger levels
        /// give "Unknown".
        /// </summary>
        public string getFilterText()
        {
            if (_tdrFile.filterLevel == 0)
                return "1x";
            else if (_tdrFile.filterLevel == 1)
                return "2x";
            else if (_tdrFile.filterLevel == 2)
                return "4x";
            else if (_tdrFile.filterLevel == 3)
                return "8x";
            else if (_tdrFile.filterLevel == 4)
                return "16x";
            else if (_tdrFile.filterLevel == 5)
                return "32x";
            else if (_tdrFile.filterLevel == 6)
                return "64x";
            else if (_tdrFile.filterLevel == 7)
                return "128x";
            else
                return "Unknown";
        }

		/// <summary>
		/// The full range minY..maxY is divided by the gain for the main chart and by four times
		/// the gain for the zoom charts. For example, with maxY 32768 and gain 8, the main top is
		/// 4096 and the zoom top is 1024. Overlays are then repositioned vertically to match.
		/// </summary>
		public void setVerticalGain(int newGain)
		{
            SetModified();

            _tdrFile.vGain = newGain;
            // Update vertical gain for waveform
            double fullMinY = minY / _tdrFile.vGain;
            double fullMaxY = maxY / _tdrFile.vGain;

            YAxis.AnimatedVisibleRange = new DoubleRange(fullMinY, fullMaxY);
            // The int casts truncate toward zero, so stored yMin/yMax can differ slightly from the
            // displayed range.
            _tdrFile.yMin = (int)fullMinY;
            _tdrFile.yMax = (int)fullMaxY;

            double zoomMinY = minY / (_tdrFile.vGain * 4);
            double zoomMaxY = maxY / (_tdrFile.vGain * 4);
            DoubleRange zoomRange = new DoubleRange(zoomMinY, zoomMaxY);
            YAxisZoom1.AnimatedVisibleRange = zoomRange;
            YAxisZoom2.AnimatedVisibleRange = zoomRange;
            YAxisZoom3.AnimatedVisibleRange = zoomRange;

            // Update Overlay position
            foreach(OverlayListItem overlayFile in OverlayFiles)
            {
                UpdateOverlayPosition_Y(overlayFile, 0);
            }
		}


		/// <summary>
		/// newRange must be 1 to 6 to index rangeDistances, or this throws. hGain becomes 32 /
		/// 2^(newRange−1): 32 for range 1 down to 1 for range 6.
		/// </summary>
		public void setHorizontalRange(int newRange)
		{
            SetModified();

            _tdrFile.hGain = (int)(1 / (Math.Pow(2, (newRange - 1)) / 32));

            double newMinX;
            double newMaxX;

            int[] rangeDistances = { 100,
                                     250,
                                     500,
                                     2000,
                                     5000,
                                     12000 };

            // The window starts 5% of its span before cursor 1 and runs a full span after it. For
            // example, range 1 gives about 478.73 samples, so with cursor 1 at 1000 the window is
            // 976..1478.
            double visibleAreaSamples = LengthToSamplesConversion(rangeDistances[newRange - 1]);
            newMinX = _tdrFile.Cursor1x - (visibleAreaSamples * 0.05);
            // Each edge is clamped on its own, so near the data limits the window becomes narrower
            // instead of shifting.
            if (newMinX < minX)
                newMinX = minX;

            newMaxX = _tdrFile.Cursor1x + visibleAreaSamples;
            if (newMaxX > maxX)
                newMaxX = maxX;

            _tdrFile.xMin = (int)newMinX;
            _tdrFile.xMax = (int)newMaxX;

            SampleAxis.VisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            foreach (OverlayListItem overlayFile in OverlayFiles)
            {
                overlayFile.TopXAsix.VisibleRange = new DoubleRange(newMinX + overlayFile.pulseEdgeOffset, newMaxX + overlayFile.pulseEdgeOffset);
            }
            DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                              (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
        }


		/// <summary>
		/// The window width is 1024 × 2^newRange samples (2048 for range 1), capped at the full
		/// data width. The left edge stays put unless the window would pass maxX; then it is
		/// right-aligned. These changes animate, unlike setHorizontalRange.
		/// </summary>
		public void setHorzGain(int newRange)
		{
            SetModified();

            _tdrFile.hGain = (int)(1 / (Math.Pow(2, (newRange - 1)) / 32));

            int newMinX;
            int newMaxX;

            int visibleArea = (int)(1024 * Math.Pow(2, newRange));
            if (visibleArea > (maxX - minX))
            {
                visibleArea = (maxX - minX);
            }

            if ((_tdrFile.xMin + visibleArea) > maxX)
            {
                newMinX = maxX - visibleArea;
                newMaxX = maxX;
            }
            else
            {
                newMinX = _tdrFile.xMin;
                newMaxX = _tdrFile.xMin + visibleArea;
            }

            _tdrFile.xMin = newMinX;
            _tdrFile.xMax = newMaxX;

            SampleAxis.AnimatedVisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            foreach (OverlayListItem overlayFile in OverlayFiles)
            {
                overlayFile.TopXAsix.AnimatedVisibleRange = new DoubleRange(newMinX + overlayFile.pulseEdgeOffset, newMaxX + overlayFile.pulseEdgeOffset);
            }
            DistanceAxis.AnimatedVisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                              (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
        }


		/// <summary>
		/// Pans by one fifth of the current visible width. For example, 1000..2000 moved right
		/// becomes 1200..2200. If that would cross a data limit, the window keeps its width and is
		/// pinned to that limit.
		/// </summary>
		public void IncrementHorizontalPosition(bool moveRight)
		{
            SetModified();

            int newMinX;
            int newMaxX;

            DoubleRange VisibleArea = (DoubleRange) SampleAxis.VisibleRange;
                    
            if (moveRight == true)
            {
                if ((VisibleArea.Max + (VisibleArea.Diff/5)) > maxX)
                {
                    newMinX = (int)(maxX - VisibleArea.Diff);
                    newMaxX = maxX;
                }
                else
                {
                    newMinX = (int)(VisibleArea.Min + (int)VisibleArea.Diff / 5);
                    newMaxX = (int)(VisibleArea.Max + (int)VisibleArea.Diff / 5);
                }
            }
            else
            {
                if (VisibleArea.Min - (int)(VisibleArea.Diff / 5) < minX)
                {
                    newMinX = minX;
                    newMaxX = (int)(minX + VisibleArea.Diff);
                }
                else
                {
                    newMinX = (int)(VisibleArea.Min - (int)VisibleArea.Diff / 5);
                    newMaxX = (int)(VisibleArea.Max - (int)VisibleArea.Diff / 5);
                }
            }
            _tdrFile.xMin = newMinX;
            _tdrFile.xMax = newMaxX;
            SampleAxis.AnimatedVisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            foreach (OverlayListItem overlayFile in OverlayFiles)
            {
                overlayFile.TopXAsix.AnimatedVisibleRange = new DoubleRange(newMinX + overlayFile.pulseEdgeOffset, newMaxX + overlayFile.pulseEdgeOffset);
            }
            DistanceAxis.AnimatedVisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                              (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
        }

        /// <summary>
        /// Divides a length by the fixed factor 0.2088875 to get a sample count. For example, 500
        /// gives about 2393.6 samples.
        /// </summary>
        public double LengthToSamplesConversion(int Length)
        {
            return ((Length) / 0.2088875);
        }


        /// <summary>
        /// Zoom 1 shows ±100 samples around cursor 1. Zooms 2 and 3 show ±150 around cursors 2 and
        /// 3.
        /// </summary>
        private void setZoomWaveformRanges()
        {
            SampleAxisZoom1.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100, _tdrFile.Cursor1x + 100);
            SampleAxisZoom2.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150, _tdrFile.Cursor2x + 150);
            SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150, _tdrFile.Cursor3x + 150);
            UpdateAllOverlayPositions_X();
        }


		/// <summary>
		/// A request inside minX..maxX is applied as given. If only one end spills over, the window
		/// is pinned to that edge using the current width, not the requested one. If both ends
		/// spill over, the full range is shown. For example, with 0..10000 data and width 1000, a
		/// request of 9500..10500 becomes 9000..10000.
		/// </summary>
		public void setXAxisPosition(int newMinX, int newMaxX)
		{
            SetModified();

            int visibleWidth = _tdrFile.xMax - _tdrFile.xMin;
            if (newMinX >= minX && newMaxX <= maxX)
            {
                _tdrFile.xMin = newMinX;
                _tdrFile.xMax = newMaxX;
            }
            else if (newMaxX > maxX && newMinX >= minX)
            {
                _tdrFile.xMax = maxX;
                _tdrFile.xMin = maxX - visibleWidth;
            }
            else if (newMinX < minX && newMaxX <= maxX)
            {
                _tdrFile.xMin = minX;
                _tdrFile.xMax = minX + visibleWidth;
            }
            else
            {
                _tdrFile.xMin = minX;
                _tdrFile.xMax = maxX;
            }
            SampleAxis.VisibleRange = new DoubleRange(_tdrFile.xMin, _tdrFile.xMax);
            foreach (OverlayListItem overlayFile in OverlayFiles)
            {
                overlayFile.TopXAsix.VisibleRange = new DoubleRange(_tdrFile.xMin + overlayFile.pulseEdgeOffset, _tdrFile.xMax + overlayFile.pulseEdgeOffset);
            }
            DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                                (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);
        }
        
        /// <summary>
        /// Rebinds all charts to the current pulse. That pulse's series is filled only when it is
        /// empty, so an already-built pulse series is reused as it stands.
        /// </summary>
        public void UpdateWaveforms()
        {
            SetModified();

            FindBaseLineValueAndPeak();
            updateZoomLabels(true);

            if (sampleDataSets[_tdrFile.currentPulse].Count == 0)
            {
                for (int i = 0; i < _tdrFile.waveformSamples.GetLength(1) - 1; i++)
                    sampleDataSets[_tdrFile.currentPulse].Append(i, _tdrFile.waveformSamples[_tdrFile.currentPulse, i] - _tdrFile.baseLine);
            }

            // Update overlay waveform dataset to the new Pulse Profile
            foreach (OverlayListItem overlayFile in OverlayFiles)
            {
                // Each overlay gets a fresh data series for the new pulse, and all four of its
                // charts share it.
                XyDataSeries<double, double> ds = getDataSetFromOverlayFile(overlayFile.tdrFile);
                // This can slow down the ui when we have a large number of overlay files
                overlayFile.renderSeriesTop.DataSeries = ds;
                overlayFile.renderSeriesZ1.DataSeries = ds;
                overlayFile.renderSeriesZ2.DataSeries = ds;
                overlayFile.renderSeriesZ3.DataSeries = ds;
            }

            // The main series is rebound last, after the overlays, to the same per-pulse series
            // used by all three zoom charts.
            lineRenderSeries.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            lineRenderSeriesZoom1.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            lineRenderSeriesZoom2.DataSeries = sampleDataSets[_tdrFile.currentPulse];
            lineRenderSeriesZoom3.DataSeries = sampleDataSets[_tdrFile.currentPulse];
        }
    }
}
