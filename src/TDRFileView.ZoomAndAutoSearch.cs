/*
 * Drives the zoom-cursor panel and the automatic cable search for a TDR waveform view. Three
 * cursors share one selected index in _tdrFile.SelectedCusor: the mouse-up handlers restyle the
 * panes for the new choice, and the arrow handlers move that cursor one sample and recentre its
 * zoom axis and every overlay's axis. The hide-zoom handler switches between expanded and
 * minimized layouts, and the top-menu handler moves the menu highlight. Auto search calls
 * autoSearchendofCable, which uses largestReflection to put cursor 3 on the end of the cable and
 * pick a horizontal gain. findCableEventsWithSlopeDetection then fills EventMarker, and the button
 * handler copies those markers onto each chart's annotations.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using SciChart.Data.Model;
using SciChart.Charting.Visuals.Axes;

using Microsoft.Win32;
using System.IO; // for File i/o

namespace TrackerView
{
    /// <summary>
    /// Interaction logic for TDRFileView.xaml
    /// </summary>
    public partial class TDRFileView : UserControl
    {

        /// <summary>
        /// Does work only when cursor 1 is not already selected, so a repeat click does not mark
        /// the file modified; the border colors (red, green, blue) match each zoom's minimized
        /// label color.
        /// </summary>
        private void Zoom1MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_tdrFile.SelectedCusor != 1)
            {
                SetModified();
                _tdrFile.SelectedCusor = 1;
                Zoom1SelectedBoarder.BorderBrush = Brushes.Red;
                Zoom2SelectedBoarder.BorderBrush = Brushes.White;
                Zoom3SelectedBoarder.BorderBrush = Brushes.White;

                // Arrows are shown only while the zoom panes are expanded; onHideZoomButtonClicked
                // restores the selected cursor's arrows when the panes are expanded again.
                if (HideZoomActive == false)
                {
                    Zoom1LeftButton.Visibility = Visibility.Visible;
                    Zoom1RightButton.Visibility = Visibility.Visible;

                    Zoom2LeftButton.Visibility = Visibility.Hidden;
                    Zoom2RightButton.Visibility = Visibility.Hidden;

                    Zoom3LeftButton.Visibility = Visibility.Hidden;
                    Zoom3RightButton.Visibility = Visibility.Hidden;
                }

                // The selected zoom's minimized label is inverted (white text on its own color),
                // while the others show colored text on white.
                Zoom1Label_Minimized.Foreground = Brushes.White;
                Zoom1Label_Minimized.Background = Brushes.Red;
                Zoom2Label_Minimized.Foreground = Brushes.Green;
                Zoom2Label_Minimized.Background = Brushes.White;
                Zoom3Label_Minimized.Foreground = Brushes.Blue;
                Zoom3Label_Minimized.Background = Brushes.White;
            }
        }

        /// <summary>
        /// Same steps as Zoom1MouseUp, for cursor 2 and the color green.
        /// </summary>
        private void Zoom2MouseUp(object sender, MouseButtonEventArgs e)
        {

            if (_tdrFile.SelectedCusor != 2)
            {
                SetModified();
                _tdrFile.SelectedCusor = 2;
                Zoom1SelectedBoarder.BorderBrush = Brushes.White;
                Zoom2SelectedBoarder.BorderBrush = Brushes.Green;
                Zoom3SelectedBoarder.BorderBrush = Brushes.White;

                if (HideZoomActive == false)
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

        /// <summary>
        /// Same steps as Zoom1MouseUp, for cursor 3 and the color blue.
        /// </summary>
        private void Zoom3MouseUp(object sender, MouseButtonEventArgs e)
        {

            if (_tdrFile.SelectedCusor != 3)
            {
                SetModified();
                _tdrFile.SelectedCusor = 3;
                Zoom1SelectedBoarder.BorderBrush = Brushes.White;
                Zoom2SelectedBoarder.BorderBrush = Brushes.White;
                Zoom3SelectedBoarder.BorderBrush = Brushes.Blue;

                if (HideZoomActive == false)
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
        /// Moves the selected cursor one sample left and recentres its zoom pane; a SelectedCusor
        /// outside 1 to 3 matches no case, but the file is still marked modified and the labels
        /// refreshed.
        /// </summary>
        private void OnZoomLeftArrowClicked(object sender, RoutedEventArgs e)
        {
            switch (_tdrFile.SelectedCusor)
            {
                case 1:
                    _tdrFile.Cursor1x--;
                    // Keeps the cursor annotation on the chart at the stored sample position.
                    Cursor1.X1 = _tdrFile.Cursor1x;
                    // Cursor 1 is the distance zero point, so the distance axis is shifted by its
                    // position; for example, with xMin 0 and cursor 1 at 200, the axis starts at
                    // -200 * CurrentLightConstant * VOP.
                    DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                   (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP);  // feet
                    // Zoom 1 shows a 200-sample window (cursor ±100), while zooms 2 and 3 show 300
                    // samples (±150).
                    SampleAxisZoom1.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100, _tdrFile.Cursor1x + 100);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        // Each overlay's axis is shifted by its pulseEdgeOffset so its trace lines
                        // up with the main one; for example, cursor 500 with offset 12 gives 412
                        // to 612.
                        ol.Zoom1XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100 + ol.pulseEdgeOffset, _tdrFile.Cursor1x + 100 + ol.pulseEdgeOffset);
                    }

                    break;
                case 2:
                    _tdrFile.Cursor2x--;
                    Cursor2.X1 = _tdrFile.Cursor2x;
                    SampleAxisZoom2.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150, _tdrFile.Cursor2x + 150);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        ol.Zoom2XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150 + ol.pulseEdgeOffset, _tdrFile.Cursor2x + 150 + ol.pulseEdgeOffset);
                    }

                    break;
                case 3:
                    _tdrFile.Cursor3x--;
                    Cursor3.X1 = _tdrFile.Cursor3x;
                    SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150, _tdrFile.Cursor3x + 150);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        ol.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + ol.pulseEdgeOffset, _tdrFile.Cursor3x + 150 + ol.pulseEdgeOffset);
                    }

                    break;

            }

            SetModified();
            updateZoomLabels(false);
        }

        /// <summary>
        /// Mirror of OnZoomLeftArrowClicked, moving the selected cursor one sample right with the
        /// same window sizes.
        /// </summary>
        private void OnZoomRightArrowClicked(object sender, RoutedEventArgs e)
        {
            switch (_tdrFile.SelectedCusor)
            {
                case 1:
                    _tdrFile.Cursor1x++;
                    Cursor1.X1 = _tdrFile.Cursor1x;
                    // Recomputed on every step so that cursor 1 stays at distance zero.
                    DistanceAxis.VisibleRange = new DoubleRange((_tdrFile.xMin - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP,
                                                   (_tdrFile.xMax - _tdrFile.Cursor1x) * CurrentLightConstant * _tdrFile.VOP); // feet 
                    SampleAxisZoom1.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100, _tdrFile.Cursor1x + 100);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        ol.Zoom1XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100 + ol.pulseEdgeOffset, _tdrFile.Cursor1x + 100 + ol.pulseEdgeOffset);
                    }

                    break;
                case 2:
                    _tdrFile.Cursor2x++;
                    Cursor2.X1 = _tdrFile.Cursor2x;
                    SampleAxisZoom2.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150, _tdrFile.Cursor2x + 150);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        ol.Zoom2XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150 + ol.pulseEdgeOffset, _tdrFile.Cursor2x + 150 + ol.pulseEdgeOffset);
                    }

                    break;
                case 3:
                    _tdrFile.Cursor3x++;
                    Cursor3.X1 = _tdrFile.Cursor3x;
                    SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150, _tdrFile.Cursor3x + 150);
                    foreach (OverlayListItem ol in OverlayFiles)
                    {
                        ol.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + ol.pulseEdgeOffset, _tdrFile.Cursor3x + 150 + ol.pulseEdgeOffset);
                    }

                    break;

            }

            SetModified();
            updateZoomLabels(false);
        }

        /// <summary>
        /// Toggles the zoom panes between expanded and minimized; the branch is chosen by the state
        /// before it is flipped further down.
        /// </summary>
        private void onHideZoomButtonClicked(object sender, RoutedEventArgs e)
        {

            if (HideZoomActive == false)
            {
                TopHideZoom.Content = FindResource("ShowZoomLabel") as string;
                Zoom1MinimizedView.Visibility = Visibility.Visible;
                Zoom2MinimizedView.Visibility = Visibility.Visible;
                Zoom3MinimizedView.Visibility = Visibility.Visible;
                Zoom1SelectedBoarder.Visibility = Visibility.Hidden;
                Zoom2SelectedBoarder.Visibility = Visibility.Hidden;
                Zoom3SelectedBoarder.Visibility = Visibility.Hidden;

                // A 9:1 star ratio gives the main waveform most of the height while minimized; the
                // other branch restores an even 5:5 split.
                TopWaveform_HeightDefinition.Height = new GridLength(9, GridUnitType.Star);
                ZoomWaveform_HeightDefinition.Height = new GridLength(1, GridUnitType.Star);

                Zoom1Boarder.Background = Brushes.Red;
                Zoom2Boarder.Background = Brushes.Green;
                Zoom3Boarder.Background = Brushes.Blue;

                // While minimized, all arrow buttons are hidden whichever cursor is selected.
                Zoom1LeftButton.Visibility = Visibility.Hidden;
                Zoom1RightButton.Visibility = Visibility.Hidden;

                Zoom2LeftButton.Visibility = Visibility.Hidden;
                Zoom2RightButton.Visibility = Visibility.Hidden;

                Zoom3LeftButton.Visibility = Visibility.Hidden;
                Zoom3RightButton.Visibility = Visibility.Hidden;
            }
            else
            {
                TopHideZoom.Content = FindResource("HideZoomLabel") as string;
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

                // Only the selected cursor's arrows come back, matching what the Zoom*MouseUp
                // handlers show.
                if (_tdrFile.SelectedCusor == 1)
                {
                    Zoom1LeftButton.Visibility = Visibility.Visible;
                    Zoom1RightButton.Visibility = Visibility.Visible;
                }
                else if (_tdrFile.SelectedCusor == 2)
                {
                    Zoom2LeftButton.Visibility = Visibility.Visible;
                    Zoom2RightButton.Visibility = Visibility.Visible;
                }
                else if (_tdrFile.SelectedCusor == 3)
                {
                    Zoom3LeftButton.Visibility = Visibility.Visible;
                    Zoom3RightButton.Visibility = Visibility.Visible;
                }
            }

            // Flipped after both branches because they read the old state; the gain label set next
            // reads the new one, showing vGain/2 alone when minimized and also four times that
            // when the zooms are visible, for example vGain 8 gives "4x" or "4x/16x"; any other
            // vGain leaves the label unchanged.
            HideZoomActive = !HideZoomActive;

            // hack to make VGain menu label check for visible zooms

            if (_tdrFile.vGain == 2) TopVGainL2.Text = (HideZoomActive) ? "1x": "1x/4x";
            else if (_tdrFile.vGain == 4) TopVGainL2.Text = (HideZoomActive) ? "2x" : "2x/8x";
            else if (_tdrFile.vGain == 8) TopVGainL2.Text = (HideZoomActive) ? "4x" : "4x/16x";
            else if (_tdrFile.vGain == 16) TopVGainL2.Text = (HideZoomActive) ? "8x" : "8x/32x";
            else if (_tdrFile.vGain == 32) TopVGainL2.Text = (HideZoomActive) ? "16x" : "16x/64x";
            else if (_tdrFile.vGain == 64) TopVGainL2.Text = (HideZoomActive) ? "32x" : "32x/128x";
            else if (_tdrFile.vGain == 128) TopVGainL2.Text = (HideZoomActive) ? "64x" : "64x/256x";

            // The submenu text is redrawn only while the vertical gain menu is the open top menu.
            if (TopMenuSelection == TopVGain) setSubMenuText();
        }


        /// <summary>
        /// For pulse widths above 20 this only locates the end of the cable and clears the event
        /// markers; for shorter pulses each press alternates between finding events and erasing
        /// them.
        /// </summary>
        private void onAutoSearchButtonClicked(object sender, RoutedEventArgs e)
        {
            SetModified();

            RangeBarUpdate = false;

            // pulseValues is filled by createPulseValueList and indexed by the current pulse.
            if (pulseValues[_tdrFile.currentPulse] > 20)
            {
                // Cursor 3 and the gain are still set to the end of the cable, but no slope search
                // runs, so the markers left by an earlier search are parked.
                autoSearchendofCable();
                EventsActive = false;
                TopAutoSearch.Content = FindResource("AutoSearchLabel") as string;
                for (int i = 0; i < EventCount; i++)
                {
                    // Event annotations sit after a fixed number of non-event annotations in each
                    // chart, hence the offset; X1 = 0 parks a marker at sample 0, and EventCount
                    // still holds the count from the last search.
                    TopWaveform.Annotations[i + TopWaveformNonEventAnnotations].X1 = 0;
                    Zoom1Waveform.Annotations[i + Zoom1NonEventAnnotations].X1 = 0;
                    Zoom2Waveform.Annotations[i + Zoom2NonEventAnnotations].X1 = 0;
                    Zoom3Waveform.Annotations[i + Zoom3NonEventAnnotations].X1 = 0;
                }
            }
            else
            {
                if (EventsActive == false)
                {
                    // autoSearchendofCable runs first, setting cursor 3 and the gain, and its
                    // returned end sample bounds the slope search.
                    findCableEventsWithSlopeDetection(autoSearchendofCable());

                    for (int i = 0; i < EventCount; i++)
                    {
                        // The same marker positions are written to the top chart and all three
                        // zoom charts.
                        TopWaveform.Annotations[i + TopWaveformNonEventAnnotations].X1 = EventMarker[i];
                        Zoom1Waveform.Annotations[i + Zoom1NonEventAnnotations].X1 = EventMarker[i];
                        Zoom2Waveform.Annotations[i + Zoom2NonEventAnnotations].X1 = EventMarker[i];
                        Zoom3Waveform.Annotations[i + Zoom3NonEventAnnotations].X1 = EventMarker[i];
                    }
                    EventsActive = true;
                    AutoSearchActive = true;
                    TopAutoSearch.Content = FindResource("EraseEventsLabel") as string;
                }
                else
                {
                    // A second press erases the markers placed by the previous search and resets
                    // the button label.
                    for (int i = 0; i < EventCount; i++)
                    {
                        TopWaveform.Annotations[i + TopWaveformNonEventAnnotations].X1 = 0;
                        Zoom1Waveform.Annotations[i + Zoom1NonEventAnnotations].X1 = 0;
                        Zoom2Waveform.Annotations[i + Zoom2NonEventAnnotations].X1 = 0;
                        Zoom3Waveform.Annotations[i + Zoom3NonEventAnnotations].X1 = 0;
                    }
                    EventsActive = false;
                    AutoSearchActive = false;
                    TopAutoSearch.Content = FindResource("AutoSearchLabel") as string;
                }
            }

            // The zoom labels are refreshed with true after every path through this handler.
            updateZoomLabels(true);
        }


        /// <summary>
        /// Places cursor 3 on the detected end of the cable, chooses the smallest horizontal gain
        /// whose window from xMin contains it, and recentres zoom 3 and its overlays; it returns
        /// the end sample.
        /// </summary>
        private int autoSearchendofCable()
        {
            int largestReflect = 0;

            largestReflect = largestReflection();
            _tdrFile.Cursor3x = largestReflect;
            Cursor3.X1 = largestReflect;

            // xMin is reset to minX so that the window test below counts from the start of the
            // trace.
            _tdrFile.xMin = minX;
            int windowWidth;
            int j = 1;
            // start for hGain
            for (; j < 7; j++)
            {
                // j runs from 1 to 6, giving windows of 2048 to 65536 samples, and the first one
                // that fits wins; for example, with xMin 0 and cursor 3000, 2048 fails and 4096
                // fits, so hGain becomes 4. If none fits, hGain is left unchanged.
                windowWidth = (int)(1024 * Math.Pow(2, j));
                if (_tdrFile.Cursor3x < _tdrFile.xMin + windowWidth)
                {
                    _tdrFile.hGain = (int)Math.Pow(2, j);
                    setHorzGain(j);
                    break;
                }

            }

            // Zoom 3 is centred on the new cursor with the same ±150 window the arrow handlers
            // use.
            SampleAxisZoom3.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150, _tdrFile.Cursor3x + 150);

            foreach (OverlayListItem ol in OverlayFiles)
            {
                ol.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + ol.pulseEdgeOffset, _tdrFile.Cursor3x + 150 + ol.pulseEdgeOffset);
            }

            if (TopMenuSelection == TopRange)
            {
                // Moved only while the Range menu is open; the span is mapped logarithmically,
                // value = log(span - 100) / 175 to base 131072, times 131072, so a span of 275
                // gives 0.
                RangeSlider.Value = (Math.Log(Convert.ToDouble(_tdrFile.xMax - _tdrFile.xMin - 100) / 175) / Math.Log(131072)) * 65536 * 2;
            }

            return largestReflect;

        }

        /// <summary>
        /// Scans the current pulse's trace from a per-pulse start up to sample 60000 for its
        /// highest and lowest samples, compares each against the average baseline before it, and
        /// takes the larger deviation. It then walks back to where the trace comes within 25 of
        /// that baseline, which returns the edge where the reflection begins rather than its peak.
        /// </summary>
        private int largestReflection()
        {

            int[] RangesStart = new int[6];
            int startOfCable;

            // The start sample depends on the pulse index, and the table has six entries, so
            // currentPulse must be 0 to 5.
            RangesStart[0] = 1850;
            RangesStart[1] = 1850;
            RangesStart[2] = 1850;
            RangesStart[3] = 2100;
            RangesStart[4] = 2600;
            RangesStart[5] = 3100;

            startOfCable = RangesStart[_tdrFile.currentPulse];
            int endOfCable = startOfCable;

            int biggestReflection, LocalBaseLineAverage, endOfCableBaseLineAverage;
            int scanEnd = 60000;
            // Both extremes are seeded with the start sample, so a flat trace leaves both
            // positions there.
            biggestReflection = _tdrFile.waveformSamples[_tdrFile.currentPulse, startOfCable];
            int lowestSample = _tdrFile.waveformSamples[_tdrFile.currentPulse, startOfCable];
            int biggestReflectionPosision = startOfCable;
            int lowestSamplePosition = startOfCable;

            for (endOfCable++; endOfCable < scanEnd; endOfCable++)
            {

                // Because of the else-if, a sample that sets a new maximum is not also tested as a
                // new minimum in the same step.
                if (_tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable] > biggestReflection)
                {
                    biggestReflection = _tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable];
                    biggestReflectionPosision = endOfCable;
                }
                else if (_tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable] < lowestSample)
                {
                    lowestSample = _tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable];
                    lowestSamplePosition = endOfCable;
                }
                
            }

            // Each extreme gets its own baseline, averaged from the start up to, but not
            // including, that extreme.
            LocalBaseLineAverage = findLocalBaseLineAverage(RangesStart[_tdrFile.currentPulse], biggestReflectionPosision);
            endOfCableBaseLineAverage = findLocalBaseLineAverage(RangesStart[_tdrFile.currentPulse], lowestSamplePosition);
            // If neither extreme deviates by 15 or more, there is no clear reflection and the
            // start sample is returned; for pulses 0 to 2 that equals 1850, which makes the event
            // search end at once with no markers.
            if ((biggestReflection - LocalBaseLineAverage) < 15 && (endOfCableBaseLineAverage - lowestSample) < 15) return RangesStart[_tdrFile.currentPulse];

            // For example, a peak of 180 and a dip of 60 on a baseline of 100 give deviations of
            // 80 and 40, so the peak is used.
            if ((biggestReflection - LocalBaseLineAverage) > (endOfCableBaseLineAverage - lowestSample)) // bigger Reflections is above the line
            {
                // Steps back while the sample is still more than 25 above baseline, stopping at
                // the range start at the latest.
                endOfCable = biggestReflectionPosision;
                while (_tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable] > LocalBaseLineAverage + 25 && endOfCable > RangesStart[_tdrFile.currentPulse]) endOfCable--;
            }
            else //is under the line
            {
                // Same walk back for a dip, while the sample is more than 25 below its baseline.
                endOfCable = lowestSamplePosition;
                while (_tdrFile.waveformSamples[_tdrFile.currentPulse, endOfCable] < endOfCableBaseLineAverage - 25 && endOfCable > RangesStart[_tdrFile.currentPulse]) endOfCable--;
            }

            return endOfCable;
        }

        /// <summary>
        /// Clears the markers, then walks the trace from sample 1850 toward endOfCable, marking
        /// points where smoothed samples drop or rise more steeply than a threshold that eases with
        /// distance. The end of the cable is always added as the last marker, and EventCount holds
        /// how many markers were written, at most 20.
        /// </summary>
        private void findCableEventsWithSlopeDetection(int endOfCable)
        {
            int startOfCable = 1850; //sample
            int i = startOfCable;
            int eventPosition = 0;
            int[] Sample = new int[5];
            int[] SampleSpace = new int[4];
            int arraySize = 20;
            int thresholdLineY;
            int slopeThreshold, sampleInterval, skipAfterEvent;

            // Resets all 20 slots, so EventMarker must hold at least 20 entries.
            for (eventPosition = 0; eventPosition < arraySize; eventPosition++) EventMarker[eventPosition] = 0;
            eventPosition = 0;

            EventCount = 0;

            // An end at or before the start returns with EventCount 0 and every marker at zero.
            if (endOfCable <= startOfCable) return;

            // Pulse index 0 uses a shorter skip, a lower base threshold and a slower threshold
            // decay than the longer pulses.
            if (_tdrFile.currentPulse == 0)
            {
                skipAfterEvent = 15;
                thresholdLineY = 10;
                sampleInterval = 500;
            }
            else
            {
                skipAfterEvent = 60;
                thresholdLineY = 15;
                sampleInterval = 300;
            }


            // Stops 6 samples before the end so that i + 5 stays inside the range, and stops after
            // 19 markers so one slot is left for the end marker.
            for (; i < endOfCable - 6 && eventPosition < arraySize - 1; )
            {
                // Five overlapping three-sample averages spanning i - 1 to i + 5 smooth the noise
                // before the slope is measured.
                Sample[0] = (_tdrFile.waveformSamples[_tdrFile.currentPulse, i - 1] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 1]) / 3; //-1, 0, 1

                Sample[1] = (_tdrFile.waveformSamples[_tdrFile.currentPulse, i] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 1] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 2]) / 3; //0, 1, 2

                Sample[2] = (_tdrFile.waveformSamples[_tdrFile.currentPulse, i + 1] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 2] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 3]) / 3; //1, 2, 3

                Sample[3] = (_tdrFile.waveformSamples[_tdrFile.currentPulse, i + 2] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 3] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 4]) / 3; //2, 3, 4

                Sample[4] = (_tdrFile.waveformSamples[_tdrFile.currentPulse, i + 3] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 4] +
                            _tdrFile.waveformSamples[_tdrFile.currentPulse, i + 5]) / 3; //3, 4, 5


                // These differences telescope, so their sum below equals Sample[0] - Sample[4],
                // the change over four samples.
                SampleSpace[0] = Sample[0] - Sample[1];
                SampleSpace[1] = Sample[1] - Sample[2];
                SampleSpace[2] = Sample[2] - Sample[3];
                SampleSpace[3] = Sample[3] - Sample[4];

                // Falls by 1 for each sampleInterval samples past the start and rises by 2 per
                // sensitivity level, with a floor of 3; for example, 900 samples in at sensitivity
                // 0 gives 15 - 3 = 12 for longer pulses and 10 - 1 = 9 for pulse 0.
                slopeThreshold = thresholdLineY - (i - startOfCable) / sampleInterval + AutoSearchSensitivitylevel * 2;
                if (slopeThreshold < 3) slopeThreshold = 3;

                // A fall or a rise beyond the threshold both count as an event.
                if (SampleSpace[0] + SampleSpace[1] + SampleSpace[2] + SampleSpace[3] > slopeThreshold ||
                    SampleSpace[0] + SampleSpace[1] + SampleSpace[2] + SampleSpace[3] < slopeThreshold * -1)
                {
                    // The marker goes at i + 2, the middle of the averaged window.
                    EventMarker[eventPosition] = i + 2;
                    eventPosition++;
                    // Together with the i++ below, this skips skipAfterEvent + 1 samples, so one
                    // edge is not marked many times.
                    i += skipAfterEvent;
                }


                i++;
            }

            // The end of the cable is appended even when no slope events were found, so a
            // completed search gives an EventCount of at least 1.
            EventMarker[eventPosition] = endOfCable;
            eventPosition++;
            EventCount = eventPosition;
        }


        /// <summary>
        /// Returns the integer mean of samples from startOfCable up to endOfCable - 1; for example,
        /// 100, 102, 98 and 100 give 400 / 4 = 100. When the two are equal, the divisor is forced
        /// to 1 and the single start sample is returned.
        /// </summary>
        private int findLocalBaseLineAverage(int startOfCable, int endOfCable)
        {
            int sampleSum = 0;

            int sampleVolume, sampleStep = startOfCable;

            sampleVolume = endOfCable - sampleStep;
            if (sampleVolume == 0) sampleVolume = 1;

            for (sampleSum += _tdrFile.waveformSamples[_tdrFile.currentPulse, sampleStep], sampleStep++; sampleStep < endOfCable; sampleStep++)
                sampleSum = sampleSum + _tdrFile.waveformSamples[_tdrFile.currentPulse, sampleStep];

            return sampleSum / sampleVolume;
        }


        /// <summary>
        /// Each set bit i of the low 24 bits selects refPulseValues[i], and the chosen values are
        /// packed from pulseValues[0] in bit order; for example, mask 0b10110 gives 1, 2, 20. Bits
        /// past the 13 table entries are ignored, and slots past the last written one keep their
        /// old values.
        /// </summary>
        public void createPulseValueList(UInt32 AvailablePulseWidths)
        {
            int[] refPulseValues = { -1, 1, 2, 5, 20, 50, 100, 300, 500, 1000, 2000, 4000, 10000 };
            int pulseIndex = 0;
            for (int i = 0; i < refPulseValues.Length; i++)
            {
                if ((AvailablePulseWidths & (UInt32)0x00FFFFFF & (1 << i)) != 0)
                {
                    pulseValues[pulseIndex] = refPulseValues[i];
                    pulseIndex++;
                }
            }
        }


        /// <summary>
        /// Moves the highlight from the old top button and its submenu selection to the clicked
        /// button, then refreshes the submenu text and the selected submenu button.
        /// </summary>
        private void OnTopMenuButton(object sender, RoutedEventArgs e)
        {
            // The VOP menu highlights Sub1 to Sub3 itself, so those are reset to gray when leaving
            // it.
            if (TopMenuSelection == TopVOP)
            {
                Sub1.Background = Brushes.Gray;
                Sub2.Background = Brushes.Gray;
                Sub3.Background = Brushes.Gray;
            }
            TopMenuSelection.Background = Brushes.Gray;
            SubMenuSelection.Background = Brushes.Gray;

            // The clicked button is recorded before the submenu text and selection are refreshed
            // below.
            TopMenuSelection = (Button)sender;
            TopMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));


            setSubMenuText();

            SubMenuSelection = getCurrentSelectedSubMenuButton();


            // Most menus set Sub3 to Sub5 to a delay of 50000 and highlight SubMenuSelection,
            // while horizontal position uses 500.
            if ((TopMenuSelection != TopHPos) && (TopMenuSelection != TopVOP))
            {
                Sub3.Delay = 50000;
                Sub4.Delay = 50000;
                Sub5.Delay = 50000;
                SubMenuSelection.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }
            else if (TopMenuSelection == TopHPos)
            {
                Sub3.Delay = 500;
                Sub4.Delay = 500;
                Sub5.Delay = 500;
            }
            else if (TopMenuSelection == TopVOP)
            {
                // Under VOP only Sub4 and Sub5 get 500, and Sub3 keeps whatever delay it had
                // before.
                Sub4.Delay = 500;
                Sub5.Delay = 500;

                // hack to fix VOP menu but does not highlight the yellow selected button first time main menu is clicked

                int currentVOPFormat = Properties.Settings.Default.VOPFormat;

                // The highlighted VOP button follows the saved VOPFormat setting rather than
                // SubMenuSelection.
                if (currentVOPFormat == (int)VOPFormatType.VELFACT) Sub1.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                else if (currentVOPFormat == (int)VOPFormatType.PERCENTINT) Sub2.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                else if (currentVOPFormat == (int)VOPFormatType.PERCENTDEC) Sub3.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }
        }
    }
}
