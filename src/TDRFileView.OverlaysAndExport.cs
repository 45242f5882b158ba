/*
 * Draws other traces as overlays on the main TDR trace and exports the view to the clipboard, a
 * PDF or a printer. Each overlay in OverlayFiles has its own X axis, Y axis and series on the top
 * chart and on the three zoom charts. OverlayIndex is the combo's selected index and picks the
 * overlay the buttons act on; it is -1 when there are none. Horizontal placement adds the
 * overlay's pulseEdgeOffset to the main file's ranges, and vertical placement uses its
 * WaveformVerticalOffset. Each export builds a print layout from chart bitmaps and labels, then
 * passes its PageGrid on to be captured, written or printed.
 */
using Microsoft.Win32;
using PdfSharp.Xps;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Printing;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;

namespace TrackerView
{
    public partial class TDRFileView : UserControl {

        private void OnCloseOverlay(object sender, RoutedEventArgs e)
        {
            // With no overlays OverlayIndex is -1, so this guard keeps the indexing below from
            // failing.
            if (OverlayFiles.Count > 0)
            {
                // An overlay has an axis pair and a series on each of the four charts, twelve
                // objects in all. They must all go, or the charts keep its empty axes.
                TopWaveform.XAxes.Remove(OverlayFiles[OverlayIndex].TopXAsix);
                TopWaveform.YAxes.Remove(OverlayFiles[OverlayIndex].TopYAsix);
                TopWaveform.RenderableSeries.Remove(OverlayFiles[OverlayIndex].renderSeriesTop);
                Zoom1Waveform.XAxes.Remove(OverlayFiles[OverlayIndex].Zoom1XAsix);
                Zoom1Waveform.YAxes.Remove(OverlayFiles[OverlayIndex].ZoomYAsix1);
                Zoom1Waveform.RenderableSeries.Remove(OverlayFiles[OverlayIndex].renderSeriesZ1);
                Zoom2Waveform.XAxes.Remove(OverlayFiles[OverlayIndex].Zoom2XAsix);
                Zoom2Waveform.YAxes.Remove(OverlayFiles[OverlayIndex].ZoomYAsix2);
                Zoom2Waveform.RenderableSeries.Remove(OverlayFiles[OverlayIndex].renderSeriesZ2);
                Zoom3Waveform.XAxes.Remove(OverlayFiles[OverlayIndex].Zoom3XAsix);
                Zoom3Waveform.YAxes.Remove(OverlayFiles[OverlayIndex].ZoomYAsix3);
                Zoom3Waveform.RenderableSeries.Remove(OverlayFiles[OverlayIndex].renderSeriesZ3);

                // The combo entry and the list entry go at the same index, so combo positions
                // still match OverlayFiles indices, which OverlaySelectionChanged uses.
                _Overlaycombo.Items.RemoveAt(OverlayIndex);
                OverlayFiles.RemoveAt(OverlayIndex);

                // Pan mode ends with the overlay, and the button gets back the plain icon, as the
                // off branch of OnOverlay_MoveX sets it.
                if (PanActive)
                {
                    Image image = new Image();
                    image.Source = (ImageSource)FindResource("move-horiztontal-28x28_Source");
                    this.Overlay_MoveX_Button.Content = image;
                    PanActive = false;
                }

                _Overlaycombo.SelectedIndex = 0;

                // Index 0 is the new current overlay when any remain. With none, -1 makes
                // OverlayChecked and OverlayUnchecked do nothing, and the controls that need an
                // overlay are switched off.
                if (OverlayFiles.Count > 0)
                {
                    OverlayIndex = 0;
                }
                else
                {
                    OverlayIndex = -1;
                    OverlayCheckBoxVisibility.IsEnabled = false;
                    OverlayCheckBoxVisibility.IsChecked = false;
                    Overlay_ShiftUp_Button.IsEnabled = false;
                    Overlay_ShiftDown_Button.IsEnabled = false;
                    Overlay_MoveX_Button.IsEnabled = false;
                    Overlay_Mirror_Button.IsEnabled = false;

                    OverlayButtonPanel.Visibility = Visibility.Collapsed;
                }

            }
        }

        private void OnOverlay_MoveX(object sender, RoutedEventArgs e)
        {
            Image image = new Image();
            // The glowing icon shows that pan mode is on. The icon set here is the one for the
            // state after the toggle below.
            if (PanActive)
            {
                image.Source = (ImageSource)FindResource("move-horiztontal-28x28_Source");
                this.Overlay_MoveX_Button.Content = image;

            }
            else
            {
                image.Source = (ImageSource)FindResource("move-horiztontal-28x28-edgeglow_Source");
                this.Overlay_MoveX_Button.Content = image;
            }

            PanActive = !PanActive;

        }


        private void OnOverlay_ShiftUp(object sender, RoutedEventArgs e)
        {
            // A negative offset lowers the axis window, so the curve appears higher on the chart;
            // see UpdateOverlayPosition_Y.
            UpdateOverlayPosition_Y(OverlayFiles[OverlayIndex], -100);
        }

        private void OnOverlay_ShiftDown(object sender, RoutedEventArgs e)
        {
            UpdateOverlayPosition_Y(OverlayFiles[OverlayIndex], 100);
        }

        private void OnOverlay_Mirror(object sender, RoutedEventArgs e)
        {
            // Each branch swaps in one new data series that all four of the overlay's series
            // share, then places the axes again.
            if (OverlayFiles[OverlayIndex].isMirrored) 
            {
                OverlayFiles[OverlayIndex].isMirrored = false;
                XyDataSeries<double, double> ds = getDataSetFromOverlayFile(OverlayFiles[OverlayIndex].tdrFile);
                OverlayFiles[OverlayIndex].renderSeriesTop.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ1.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ2.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ3.DataSeries = ds;

                // The offset is the main file's left pulse edge minus the overlay's, both read at
                // the main file's currentPulse index. UpdateOverlayPosition_X then shifts every
                // axis of the overlay by it.
                OverlayFiles[OverlayIndex].pulseEdgeOffset = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse] - OverlayFiles[OverlayIndex].tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
                UpdateOverlayPosition_X(OverlayFiles[OverlayIndex]);
            }
            else
            {
                OverlayFiles[OverlayIndex].isMirrored = true;
                XyDataSeries<double, double> ds = getMirroredDataSetFromOverlayFile(OverlayFiles[OverlayIndex].tdrFile);
                OverlayFiles[OverlayIndex].renderSeriesTop.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ1.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ2.DataSeries = ds;
                OverlayFiles[OverlayIndex].renderSeriesZ3.DataSeries = ds;

                // The reversed series puts sample i at x = N-1-i, so the top window is reflected
                // about maxX. Example: with maxX 2000 and a window of 100..600, the new window is
                // 1400..1900.
                OverlayFiles[OverlayIndex].TopXAsix.VisibleRange = new DoubleRange(maxX - (double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Max,
                                                                      maxX - (double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Min);

                // Each zoom stays on its cursor's distance from the main xMin, counted from the
                // new window start, with the same half-widths as UpdateOverlayPosition_X. Example:
                // with xMin 50, Cursor1x 300 and start 1400, the centre is 1650 and Zoom1 shows
                // 1550..1750.
                double zoomCenter = (int)(_tdrFile.Cursor1x - _tdrFile.xMin + (double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Min);
                OverlayFiles[OverlayIndex].Zoom1XAsix.VisibleRange = new DoubleRange(zoomCenter - 100, zoomCenter + 100);

                zoomCenter = (int)(_tdrFile.Cursor2x - _tdrFile.xMin + (double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Min);
                OverlayFiles[OverlayIndex].Zoom2XAsix.VisibleRange = new DoubleRange(zoomCenter - 150, zoomCenter + 150);

                zoomCenter = (int)(_tdrFile.Cursor3x - _tdrFile.xMin + (double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Min);
                OverlayFiles[OverlayIndex].Zoom3XAsix.VisibleRange = new DoubleRange(zoomCenter - 150, zoomCenter + 150);

                // The offset is stored so that UpdateAllOverlayPositions_X, which computes xMin +
                // offset, gives back this mirrored window. In the example above the offset is 1400
                // - 50 = 1350.
                OverlayFiles[OverlayIndex].pulseEdgeOffset = (int)((double)OverlayFiles[OverlayIndex].TopXAsix.VisibleRange.Min - _tdrFile.xMin);
            }
        }

        private void OverlaySelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_Overlaycombo.SelectedIndex >= 0)
            {
                
                // OverlayIndex is set before the picker and the checkbox change, so anything they
                // trigger that reads OverlayIndex acts on the newly selected overlay.
                OverlayIndex = _Overlaycombo.SelectedIndex;
                _OverlayColorPicker.SelectedColor = OverlayFiles[OverlayIndex].color;

                // The checkbox shows the visibility stored for this overlay, which OverlayChecked
                // and OverlayUnchecked keep.
                if (OverlayFiles[OverlayIndex].isVisible)
                {
                    OverlayCheckBoxVisibility.IsChecked = true;
                }
                else
                {
                    OverlayCheckBoxVisibility.IsChecked = false;
                }
            }
        }



        private void UpdateAllOverlayPositions_X()
        {
            foreach (OverlayListItem overlayFileInfo in OverlayFiles)
            {
                // The top axis follows the main file's xMin..xMax. Each zoom axis follows the main
                // zoom chart's current visible range. All of them are shifted by the overlay's
                // offset.
                overlayFileInfo.TopXAsix.VisibleRange = new DoubleRange(_tdrFile.xMin + overlayFileInfo.pulseEdgeOffset, _tdrFile.xMax + overlayFileInfo.pulseEdgeOffset);
                overlayFileInfo.Zoom1XAsix.VisibleRange = new DoubleRange((double)SampleAxisZoom1.VisibleRange.Min + overlayFileInfo.pulseEdgeOffset, (double)SampleAxisZoom1.VisibleRange.Max + overlayFileInfo.pulseEdgeOffset);
                overlayFileInfo.Zoom2XAsix.VisibleRange = new DoubleRange((double)SampleAxisZoom2.VisibleRange.Min + overlayFileInfo.pulseEdgeOffset, (double)SampleAxisZoom2.VisibleRange.Max + overlayFileInfo.pulseEdgeOffset);
                overlayFileInfo.Zoom3XAsix.VisibleRange = new DoubleRange((double)SampleAxisZoom3.VisibleRange.Min + overlayFileInfo.pulseEdgeOffset, (double)SampleAxisZoom3.VisibleRange.Max + overlayFileInfo.pulseEdgeOffset);
            }
        }


        private void UpdateOverlayPosition_X(OverlayListItem overlayItem)
        {
            overlayItem.TopXAsix.VisibleRange = new DoubleRange(_tdrFile.xMin + overlayItem.pulseEdgeOffset, _tdrFile.xMax + overlayItem.pulseEdgeOffset);
            // Unlike UpdateAllOverlayPositions_X, this centres the zooms on the cursors with fixed
            // half-widths (100 samples for Zoom1, 150 for the others) and ignores the main zoom
            // charts' current ranges.
            overlayItem.Zoom1XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor1x - 100 + overlayItem.pulseEdgeOffset, _tdrFile.Cursor1x + 100 + overlayItem.pulseEdgeOffset);
            overlayItem.Zoom2XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor2x - 150 + overlayItem.pulseEdgeOffset, _tdrFile.Cursor2x + 150 + overlayItem.pulseEdgeOffset);
            overlayItem.Zoom3XAsix.VisibleRange = new DoubleRange(_tdrFile.Cursor3x - 150 + overlayItem.pulseEdgeOffset, _tdrFile.Cursor3x + 150 + overlayItem.pulseEdgeOffset);
        }

        private void UpdateOverlayPosition_Y(OverlayListItem overlayItem, int newOffsetToAdd)
        {
            // The offset builds up over calls, one step of 100 per button press.
            overlayItem.WaveformVerticalOffset += newOffsetToAdd;
            // The zoom axes below divide by four times vGain, so the zoom charts show the overlay
            // at four times the top chart's vertical scale. Example: with minY -1000, maxY 1000,
            // vGain 2 and an offset of -100, the top range is -550..450 and each zoom range is
            // -137.5..112.5.
            double AxisMinimum = (minY + overlayItem.WaveformVerticalOffset) / _tdrFile.vGain;
            double AxisMaximum = (maxY + overlayItem.WaveformVerticalOffset) / _tdrFile.vGain;
            overlayItem.TopYAsix.VisibleRange = new DoubleRange(AxisMinimum, AxisMaximum);
            AxisMinimum = (minY + overlayItem.WaveformVerticalOffset) / (_tdrFile.vGain * 4);
            AxisMaximum = (maxY + overlayItem.WaveformVerticalOffset) / (_tdrFile.vGain * 4);
            overlayItem.ZoomYAsix1.VisibleRange = new DoubleRange(AxisMinimum, AxisMaximum);
            overlayItem.ZoomYAsix2.VisibleRange = new DoubleRange(AxisMinimum, AxisMaximum);
            overlayItem.ZoomYAsix3.VisibleRange = new DoubleRange(AxisMinimum, AxisMaximum);
        }

        private void OverlayChecked(object sender, RoutedEventArgs e)
        {
            if (OverlayIndex >= 0) 
            {
                // The flag is stored with the overlay so OverlaySelectionChanged can set the
                // checkbox again when this overlay is selected later.
                OverlayFiles[OverlayIndex].isVisible = true;
                OverlayFiles[OverlayIndex].renderSeriesTop.IsVisible = true;
                OverlayFiles[OverlayIndex].renderSeriesZ1.IsVisible = true;
                OverlayFiles[OverlayIndex].renderSeriesZ2.IsVisible = true;
                OverlayFiles[OverlayIndex].renderSeriesZ3.IsVisible = true;
            }
        }

        private void OverlayUnchecked(object sender, RoutedEventArgs e)
        {
            if (OverlayIndex >= 0) 
            {
                OverlayFiles[OverlayIndex].isVisible = false;
                OverlayFiles[OverlayIndex].renderSeriesTop.IsVisible = false;
                OverlayFiles[OverlayIndex].renderSeriesZ1.IsVisible = false;
                OverlayFiles[OverlayIndex].renderSeriesZ2.IsVisible = false;
                OverlayFiles[OverlayIndex].renderSeriesZ3.IsVisible = false;
            }
        }

        private void OverlayColorChanged(object sender, EventArgs e)
        {
            // Make sure this event is not fired on initialization
            if (OverlayFiles.Count > 0)
            {
                // The colour is stored so that OverlaySelectionChanged can put it back in the
                // picker when this overlay is selected again.
                OverlayFiles[OverlayIndex].color = (Color)_OverlayColorPicker.SelectedColor;
                OverlayFiles[OverlayIndex].renderSeriesTop.Stroke = (Color)_OverlayColorPicker.SelectedColor;
                OverlayFiles[OverlayIndex].renderSeriesZ1.Stroke = (Color)_OverlayColorPicker.SelectedColor;
                OverlayFiles[OverlayIndex].renderSeriesZ2.Stroke = (Color)_OverlayColorPicker.SelectedColor;
                OverlayFiles[OverlayIndex].renderSeriesZ3.Stroke = (Color)_OverlayColorPicker.SelectedColor;
            }
        }

        /// <summary>
        /// Gets the data set from an overlay file.
        /// </summary>
        /// <returns>Return the XYDataSeries for the appropriate waveform data.</returns>
        /// <param name="overlayTDRFile">TDRFile from the overlay file.</param>
        private XyDataSeries<double, double> getDataSetFromOverlayFile(TDRFile overlayTDRFile)
        {
            // The match is on the pulse value in ns, not the index, because the overlay may hold a
            // different set of pulses.
            int currentPulseValue = _tdrFile.pulseValues[_tdrFile.currentPulse];
            int overlayPulseIndex = -1;
            for (int i = 0; i < overlayTDRFile.numberOfPulseWidths; i++)
            {
                if (currentPulseValue == overlayTDRFile.pulseValues[i])
                {
                    overlayPulseIndex = i;
                    break;
                }
            }

            // When the overlay has no pulse of the main trace's width, the result is null.
            if (overlayPulseIndex >= 0)
            {
                // XyDataSeries requires double inputs.  Therefore, cast integers as doubles
                XyDataSeries<double, double> ds = new XyDataSeries<double, double>();
                int sum = 0;

                // Compute the average value of the last 150 samples
                for (int i = 1500; i < 1650; i++)
                    sum += overlayTDRFile.waveformSamples[overlayPulseIndex, i];
                // Integer division truncates: a sum of 30150 gives 201. The baseline is written
                // into the overlay's own file.
                overlayTDRFile.baseLine = sum / 150;

                // Subtract the baseline from the waveform sample values
                for (int i = 0; i < overlayTDRFile.waveformSamples.GetLength(1) - 1; i++) {
                    // X is the sample index, so the overlay starts at x 0, and its axes place it
                    // under the main trace.
                    ds.Append(i, overlayTDRFile.waveformSamples[overlayPulseIndex, i] - overlayTDRFile.baseLine);
                }

                return ds;
            } 
            return null;

        }

        private XyDataSeries<double, double> getMirroredDataSetFromOverlayFile(TDRFile overlayTDRFile)
        {
            // This uses the same pulse lookup and baseline as getDataSetFromOverlayFile; only the
            // order of the samples differs.
            int currentPulseValue = _tdrFile.pulseValues[_tdrFile.currentPulse];
            int overlayPulseIndex = -1;
            for (int i = 0; i < overlayTDRFile.numberOfPulseWidths; i++)
            {
                if (currentPulseValue == overlayTDRFile.pulseValues[i])
                {
                    overlayPulseIndex = i;
                    break;
                }
            }

            if (overlayPulseIndex >= 0)
            {
                // XyDataSeries requires double inputs.  Therefore, cast integers as doubles
                XyDataSeries<double, double> ds = new XyDataSeries<double, double>();
                int sum = 0;

                // Compute the average value of the last 150 samples
                for (int i = 1500; i < 1650; i++)
                    sum += overlayTDRFile.waveformSamples[overlayPulseIndex, i];
                overlayTDRFile.baseLine = sum / 150;

                // Subtract the baseline from the waveform sample values
                for (int i = 0; i < overlayTDRFile.waveformSamples.GetLength(1) - 1; i++)
                {
                    // The order of samples is reversed. With 2000 columns, x 0 takes column 1999
                    // and x 1 takes column 1998.
                    ds.Append(i, overlayTDRFile.waveformSamples[overlayPulseIndex, overlayTDRFile.waveformSamples.GetLength(1) - 1 - i] - overlayTDRFile.baseLine);
                }

                return ds;
            }
            return null;

        }

        /// <summary>
        /// Gets the data set from IFD event.
        /// </summary>
        /// <returns>The data set from IFD event.</returns>
        /// <param name="ifdEvent">Ifd event.</param>
        private XyDataSeries<double, double> getDataSetFromIFDEvent(IFD_Event ifdEvent)
        {
            XyDataSeries<double, double> ds = new XyDataSeries<double, double>();
            for (int i = 0; i < 126; i++)
            {
                // The 126 samples start at the event's own position, so an event at 700 covers x
                // 700..825. The main file's baseline puts the event at the same level as the
                // trace.
                ds.Append(i + ifdEvent.eventStartPosition, ifdEvent.eventSamples[i] - _tdrFile.baseLine);
            }
            return ds;
        }

        /// <summary>
        /// Handles the 'Export BMP/PNG... -> Clipboard' menu click
        /// </summary>
        private void OnCopyBMPtoClipboard(object sender, RoutedEventArgs e)
        {
            Grid PageGrid = null;

            // The page size is fixed, so the bitmap comes out at 1400 by 762 pixels whichever
            // layout is used.
            if (HideZoomActive)
            {
                var printLayout = createPrintLayout_ZoomHidden();
                printLayout.PageGrid.Width = 1400;
                printLayout.PageGrid.Height = 762;
                printLayout.PageGrid.UpdateLayout();
                // The page lets go of the grid so that the host window can take it.
                printLayout.Content = null;
                PageGrid = printLayout.PageGrid;
                

            }
            else
            {
                var printLayout = createPrintLayout();
                printLayout.PageGrid.Width = 1400;
                printLayout.PageGrid.Height = 762;
                printLayout.PageGrid.UpdateLayout();
                printLayout.Content = null;
                PageGrid = printLayout.PageGrid;   
            }

            // The window is invisible, so the grid gets a live visual tree and is rendered without
            // anything showing on screen.
            var hostWindow = new Window
            {
                Width = PageGrid.Width, 
                Height = PageGrid.Height,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Opacity = 0,
                Content = PageGrid
            };

            // The capture waits for Loaded, when the grid has been laid out. Closing the window
            // here ends the ShowDialog call below.
            hostWindow.Loaded += (s, args) =>
            {
                var bmp = CaptureWpfControl(PageGrid);
                CopyToClipboard(bmp);
                hostWindow.Close();
            };

            hostWindow.ShowDialog();            
         
        }


        private System.Drawing.Bitmap CaptureWpfControl(FrameworkElement element)
        {
            // Measuring with no limit and then arranging at the desired size sets ActualWidth and
            // ActualHeight, which size the bitmap.
            element.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
            element.Arrange(new System.Windows.Rect(new System.Windows.Size(element.DesiredSize.Width, element.DesiredSize.Height)));
            
            
            // At 96 dpi one pixel matches one device-independent unit, so 1400 units give 1400
            // pixels.
            var rtb = new RenderTargetBitmap(
                (int)element.ActualWidth,
                (int)element.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            rtb.Render(element);

            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            // A Bitmap made from a stream needs that stream open for as long as the bitmap exists,
            // so the stream is not disposed here.
            var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            return new System.Drawing.Bitmap(stream);
        }

        private void CopyToClipboard(System.Drawing.Bitmap bmp, params string[] strings)
        {
            var combinedData = new System.Windows.DataObject();
            combinedData.SetData(System.Windows.DataFormats.Bitmap, bmp);
            // Passing true keeps the data on the clipboard after the program exits.
            System.Windows.Clipboard.SetDataObject(combinedData, true);  
        }


        /// <summary>
        /// Handles the menu click to output to PDF 
        /// </summary>
        private void OnExportPDF(object sender, RoutedEventArgs e)
        {
            // Show the file dialog box
            Microsoft.Win32.SaveFileDialog saveFileDialogBox = new Microsoft.Win32.SaveFileDialog();
            saveFileDialogBox.Filter = "PDF File (*.pdf)|*.pdf";
            bool? result = saveFileDialogBox.ShowDialog();

            if (result == true)
            {
                if (HideZoomActive)
                {
                    var printLayout = createPrintLayout_ZoomHidden();
                    // The layout lets go of its grid so the exporter receives the grid on its own,
                    // as the clipboard copy does.
                    printLayout.Content = null;            

                    pdfExporter2.exportPDF(printLayout.PageGrid, saveFileDialogBox.FileName);


                        
                }
                else
                {
                    var printLayout = createPrintLayout();
                    printLayout.Content = null;            

                    pdfExporter2.exportPDF(printLayout.PageGrid, saveFileDialogBox.FileName);

                }

            }
        }

        /// <summary>
        /// Called when "Print" is clicked
        /// </summary>
        private void OnPrint(object sender, RoutedEventArgs e)
        {
            // This value is in WPF device-independent units (1/96 inch), so 24 gives a
            // quarter-inch margin.
            const int marginSide = 24;

            // Create print dialog and configure print attributes
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            // The default queue and a landscape ticket are set before the dialog opens, so the
            // dialog starts with them.
            printDialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();
            printDialog.PrintTicket = printDialog.PrintQueue.DefaultPrintTicket;
            printDialog.PrintTicket.PageOrientation = PageOrientation.Landscape;

            // Show print dialog and send to printer
            if (printDialog.ShowDialog() == true)
            {

                // For a trace downloaded from an instrument, filepath holds the instrument's name
                // for the trace rather than a path.
                string fileName = System.IO.Path.GetFileName(this._tdrFile.filepath);
                if (HideZoomActive)
                {
                    PrintLayout_ZoomHidden printLayout = createPrintLayout_ZoomHidden();

                    var printSize = new System.Windows.Size(printDialog.PrintableAreaWidth,
                                                printDialog.PrintableAreaHeight);

                    // Outside a window nothing lays out the grid, so it is measured and arranged
                    // to the printable area before PrintVisual.
                    printLayout.PageGrid.Margin = new Thickness(marginSide);
                    printLayout.PageGrid.Measure(printSize);
                    printLayout.PageGrid.Arrange(new Rect(printSize));

                    // Print the Grid, using the file name without its extension as the job description
                    printDialog.PrintVisual(printLayout.PageGrid, fileName.Substring(0, fileName.Length - 4));


                }
                else
                {
                    PrintLayout printLayout = createPrintLayout();

                    var printSize = new System.Windows.Size(printDialog.PrintableAreaWidth,
                                                printDialog.PrintableAreaHeight);

                    printLayout.PageGrid.Margin = new Thickness(marginSide);
                    printLayout.PageGrid.Measure(printSize);
                    printLayout.PageGrid.Arrange(new Rect(printSize));

                    // Print the Grid, using the file name without its extension as the job description
                    printDialog.PrintVisual(printLayout.PageGrid, fileName.Substring(0, fileName.Length - 4));
                }
            }
        }


        private PrintLayout_ZoomHidden createPrintLayout_ZoomHidden()
        {
            var result = new PrintLayout_ZoomHidden();
            var image1 = this.TopWaveform.ExportToBitmapSource();
            var image2 = this.Zoom1Waveform.ExportToBitmapSource();
            var image3 = this.Zoom2Waveform.ExportToBitmapSource();
            var image4 = this.Zoom3Waveform.ExportToBitmapSource();
            // Only the top chart's bitmap goes on this page.
            result.Image_TopWaveform.Source = image1;
            result.Zoom1Distance.Text = Zoom1DistanceLabel.Text;
            result.Zoom2Distance.Text = Zoom2DistanceLabel.Text;
            result.Zoom3Distance.Text = Zoom3DistanceLabel.Text;
            result.Zoom2DB.Text = Zoom2dBLabel.Text;
            result.Zoom3DB.Text = Zoom3dBLabel.Text;

            result.FileInfoLabel.Text = FindResource("FileInfoText") as string;
            // Only the file part of the path is shown.
            result.FileNameLabel.Text = (FindResource("FileNameText") as string) + ": " + System.IO.Path.GetFileName(this._tdrFile.filepath);
            result.PulseLabel.Text = (FindResource("PulseLabel") as string) + string.Format(": {0} ns", this._tdrFile.pulseValues[this._tdrFile.currentPulse]);

            int vopFormat = TrackerView.Properties.Settings.Default.VOPFormat;

            // Value is 2 when V/2 is selected
            if (  vopFormat == (int)VOPFormatType.VELFACT )
            {
                // VOP is a percentage, so V/2 is VOP × c × 0.5 / 100. For 66% this gives about
                // 98.93 in metres ("V/2: 99") or 324.58 in feet ("V/2: 325"). The result is also
                // stored in the file's vOver2.
                if (CurrentUnits) this._tdrFile.vOver2 = this._tdrFile.VOP * 299.792458 * .5 / 100d; // the speed of light is 299,792,458 m/sec
                else this._tdrFile.vOver2 = this._tdrFile.VOP * 983.57105643 * .5 / 100d; // the speed of light is 983,571,056 ft/sec
                result.VOPLabel.Text = string.Format("V/2: {0:0}", this._tdrFile.vOver2);
            }
            else if ( vopFormat == (int)VOPFormatType.PERCENTINT )
            {
                // These formats print VOP directly, for example "VOP: 66%" or "VOP: 66.0%". With
                // any other VOPFormat value, the label keeps the layout's own text.
                result.VOPLabel.Text = string.Format("VOP: {0:0}%", this._tdrFile.VOP);
            }
            else if ( vopFormat == (int)VOPFormatType.PERCENTDEC )
            {
                result.VOPLabel.Text = string.Format("VOP: {0:0.0}%", this._tdrFile.VOP);
            }

            result.VGainLabel.Text = (FindResource("VGainLabel") as string) + ": " + this.TopVGainL2.Text;


            result.FilterLabel.Text = FilterLabel.Text;
            // These labels are copied from the view as shown, so they match what is on screen.
            result.SerialLabel.Text = SerialNumberLabel.Text;
            result.StoredLabel.Text = StoreDateLabel.Text;

            result.CommentsLabel.Text = FindResource("CommentsText") as string;
            result.CommentsText.Text = _tdrFile.Comments;

            return result;
        }

    }
}
