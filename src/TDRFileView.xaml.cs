/*
 * Event handlers for a WPF view that shows a loaded TDR trace in a top chart and three zoom
 * charts. Edits to the comments box are written back to the loaded file. Toggle handlers hide and
 * restore a horizontal reference line and a set of dB cursor lines, and the dB setting is saved to
 * user settings. Opening an overlay reads a second .tdr file and gives it its own hidden axes and
 * line series on all four charts. It then aligns the overlay to the main trace's current pulse and
 * makes it the selected entry in OverlayFiles and the overlay combo box.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Printing;
using System.Windows.Controls.Primitives;
using TrackerView.Properties;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Windows.Media.Effects;



namespace TrackerView
{
    /// <summary>
    /// Interaction logic for TDRFileView.xaml
    /// </summary>
    public partial class TDRFileView : UserControl
    {
        int pulsePeak;
        int EventCount;
        /// <summary>
        /// The main trace. Overlay alignment reads its currentPulse and Pulse_Left_Edge, so a file
        /// must be loaded before an overlay is opened.
        /// </summary>
        TDRFile _tdrFile;
        Button TopMenuSelection = null;
        RepeatButton SubMenuSelection = null;
        private List<XyDataSeries<double, double>> sampleDataSets;

        private string inputFilePath;

        /// <summary>
        /// Runs on every text change and copies the whole box text into the file's Comments, so
        /// _tdrFile must be set whenever the box can be edited.
        /// </summary>
        private void CommentsBoxTextChanged(object sender, TextChangedEventArgs args)
        {
            _tdrFile.Comments = CommentsBox.Text;
        }

        private void OnToggleRef(object sender, RoutedEventArgs e)
        {
            // A negative Y1 is the hidden state. Hiding first saves Y1 in HRefLinePosition and
            // then moves the line to -0.5; showing puts the saved value back. For example, a line
            // at 0.3 is stored as 0.3 and set to -0.5, and the next click restores 0.3.
            if ((double)HReferenceLine.Y1 < 0) HReferenceLine.Y1 = HRefLinePosition; else
            {
                HRefLinePosition = (double)HReferenceLine.Y1;
                HReferenceLine.Y1 = -0.5;
            }

        }

        private void OnToggledBRef(object sender, RoutedEventArgs e)
        {
            // Turning off parks all four dB cursor lines at Y = -50000 across X 1 to 2. Turning on
            // only sets the flag and leaves updateZoomLabels(true) to place them.
            if (dBRefLinesActive)
            {
                dBRefLinesActive = false;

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
                dBRefLinesActive = true;
                updateZoomLabels(true);
            }
            // The new state is written to the user settings and saved, so the choice persists;
            // Reload then rereads the stored values.
            Properties.Settings.Default.dBRLRef = dBRefLinesActive;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
        }

        private void OnOpenOverlay(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "TDR Trace FIles (*.tdr)|*.tdr";
            bool? result = openFileDialog.ShowDialog();

            // ShowDialog returns a nullable bool, and only an explicit true (a file was chosen)
            // continues; cancelling does nothing.
            if (result == true)
            {
                string filename = openFileDialog.FileName;
                // The list name is the file name without its folder. The new overlay starts
                // selected.
                OverlayListItem item = new OverlayListItem
                {
                    Name = System.IO.Path.GetFileName(filename),
                    Selected = true,
                    tdrFile = new TDRFile()

                };
                // filepath must be set before readFile, which reads from it.
                item.tdrFile.filepath = filename;
                item.tdrFile.readFile();

                // Every overlay gets its own hidden X and Y axis on each chart, so it can be
                // shifted without moving the main axes. Ids are suffixed with the overlay count
                // before this item is added, so the first overlay uses 0 and the second 1. The X
                // ranges are copied from the matching main sample axis as they are at open time.
                var TopXAxis = new NumericAxis()
                {
                    Id = "OverlayTopXAxis"+OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                    VisibleRange = SampleAxis.VisibleRange
                };

                var Z1XAxis = new NumericAxis()
                {
                    Id = "OverlayZ1XAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                    VisibleRange = SampleAxisZoom1.VisibleRange

                };

                var Z2XAxis = new NumericAxis()
                {
                    Id = "OverlayZ2XAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                    VisibleRange = SampleAxisZoom2.VisibleRange

                };

                var Z3XAxis = new NumericAxis()
                {
                    Id = "OverlayZ3XAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                    VisibleRange = SampleAxisZoom3.VisibleRange

                };

                // The Y axes get no VisibleRange here, unlike the X axes.
                var TopYAxis = new NumericAxis()
                {
                    Id = "OverlayTopYAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                };

                var Z1YAxis = new NumericAxis()
                {
                    Id = "OverlayZ1YAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,
                };

                var Z2YAxis = new NumericAxis()
                {
                    Id = "OverlayZ2YAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,

                };
                var Z3YAxis = new NumericAxis()
                {
                    Id = "OverlayZ3YAxis" + OverlayFiles.Count.ToString(),
                    BorderThickness = new Thickness(0),
                    GrowBy = SampleAxis.GrowBy,
                    Visibility = Visibility.Hidden,

                };

                // One data series is shared by all four renderable series, and each series is tied
                // to its chart's overlay axes by Id.
                var SampleDataSeries = getDataSetFromOverlayFile(item.tdrFile);
                item.renderSeriesTop = new FastLineRenderableSeries
                {
                    Stroke = System.Windows.Media.Color.FromRgb(80, 80, 80),
                    DataSeries = SampleDataSeries,
                    StrokeThickness = 1,
                    XAxisId = TopXAxis.Id,
                    YAxisId = TopYAxis.Id,
                    AntiAliasing = true
                };
                item.renderSeriesZ1 = new FastLineRenderableSeries
                {
                    Stroke = System.Windows.Media.Color.FromRgb(80, 80, 80),
                    DataSeries = SampleDataSeries,
                    StrokeThickness = 1,
                    XAxisId = Z1XAxis.Id,
                    YAxisId = Z1YAxis.Id,
                    AntiAliasing = true
                };
                item.renderSeriesZ2 = new FastLineRenderableSeries
                {
                    Stroke = System.Windows.Media.Color.FromRgb(80, 80, 80),
                    DataSeries = SampleDataSeries,
                    StrokeThickness = 1,
                    XAxisId = Z2XAxis.Id,
                    YAxisId = Z2YAxis.Id,
                    AntiAliasing = true
                };
                item.renderSeriesZ3 = new FastLineRenderableSeries
                {
                    Stroke = System.Windows.Media.Color.FromRgb(80, 80, 80),
                    DataSeries = SampleDataSeries,
                    StrokeThickness = 1,
                    XAxisId = Z3XAxis.Id,
                    YAxisId = Z3YAxis.Id,
                    AntiAliasing = true
                };


                item.TopXAsix = TopXAxis;
                item.Zoom1XAsix = Z1XAxis;
                item.Zoom2XAsix = Z2XAxis;
                item.Zoom3XAsix = Z3XAxis;
                item.TopYAsix = TopYAxis;
                item.ZoomYAsix1 = Z1YAxis;
                item.ZoomYAsix2 = Z2YAxis;
                item.ZoomYAsix3 = Z3YAxis;
                // Offset between the main and overlay left pulse edges, both taken at the main
                // file's currentPulse index. For example, a main edge of 120 and an overlay edge
                // of 100 give 20. The overlay needs at least as many pulses as that index.
                item.pulseEdgeOffset = _tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse] - item.tdrFile.Pulse_Left_Edge[_tdrFile.currentPulse];
                UpdateOverlayPosition_X(item);
                // The vertical offset is reset to zero and applied with a shift of 0 before the
                // overlay is shown.
                item.WaveformVerticalOffset = 0;
                UpdateOverlayPosition_Y(item, 0);
                item.isMirrored = false;
                item.isVisible = true;
                item.color = System.Windows.Media.Color.FromRgb(80, 80, 80);

                // On each chart the overlay's axes are added before the series whose XAxisId and
                // YAxisId refer to them.
                TopWaveform.XAxes.Add(item.TopXAsix);
                TopWaveform.YAxes.Add(item.TopYAsix);
                TopWaveform.RenderableSeries.Add(item.renderSeriesTop);

                Zoom1Waveform.XAxes.Add(item.Zoom1XAsix);
                Zoom1Waveform.YAxes.Add(item.ZoomYAsix1);
                Zoom1Waveform.RenderableSeries.Add(item.renderSeriesZ1);

                Zoom2Waveform.XAxes.Add(item.Zoom2XAsix);
                Zoom2Waveform.YAxes.Add(item.ZoomYAsix2);
                Zoom2Waveform.RenderableSeries.Add(item.renderSeriesZ2);

                Zoom3Waveform.XAxes.Add(item.Zoom3XAsix);
                Zoom3Waveform.YAxes.Add(item.ZoomYAsix3);
                Zoom3Waveform.RenderableSeries.Add(item.renderSeriesZ3);

                // The item goes into both OverlayFiles and the combo box. OverlayIndex points at
                // the last entry, which is this newly appended item.
                OverlayFiles.Add(item);
                _Overlaycombo.Items.Add(item);
                _Overlaycombo.SelectedItem = item;

                OverlayIndex = OverlayFiles.Count - 1;
                // The overlay controls are enabled now that at least one overlay exists.
                OverlayCheckBoxVisibility.IsEnabled = true;
                OverlayCheckBoxVisibility.IsChecked = true;
                Overlay_ShiftUp_Button.IsEnabled = true;
                Overlay_ShiftDown_Button.IsEnabled = true;
                Overlay_MoveX_Button.IsEnabled = true;
                Overlay_Mirror_Button.IsEnabled = true;
                OverlayButtonPanel.Visibility = Visibility.Visible;
                // If pan mode is on, it is turned off and the move button gets its horizontal-move
                // image back.
                if (PanActive)
                {
                    var image = new Image();
                    image.Source = (ImageSource)FindResource("move-horiztontal-28x28_Source");
                    Overlay_MoveX_Button.Content = image;
                    PanActive = false;
                }
            }
        }
    }
}
