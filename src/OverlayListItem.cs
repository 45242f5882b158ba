/*
 * Holds one trace's entry in an overlay: the TDR trace and its name, whether it is selected,
 * visible or mirrored, and its color. It also keeps a line series plus X and Y axes for each of
 * the top chart and the three zoom charts.
 */
using System;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Windows.Media;

namespace TrackerView
{
    public class OverlayListItem
    {
        public bool Selected { get; set; }
        public String Name { get; set; }
        public TDRFile tdrFile { get; set; }
        public bool isVisible { get; set; }
        public bool isMirrored { get; set; }
        public Color color { get; set; }
        public FastLineRenderableSeries renderSeriesTop { get; set; }
        public FastLineRenderableSeries renderSeriesZ1 { get; set; }
        public FastLineRenderableSeries renderSeriesZ2 { get; set; }
        public FastLineRenderableSeries renderSeriesZ3 { get; set; }
        public NumericAxis TopXAsix { get; set; }
        public NumericAxis Zoom1XAsix { get; set; }
        public NumericAxis Zoom2XAsix { get; set; }
        public NumericAxis Zoom3XAsix { get; set; }
        public NumericAxis TopYAsix { get; set; }
        public NumericAxis ZoomYAsix1 { get; set; }
        public NumericAxis ZoomYAsix2 { get; set; }
        public NumericAxis ZoomYAsix3 { get; set; }
        /// <summary>
        /// Both offsets start at zero and are plain fields, unlike the other members, which are
        /// properties.
        /// </summary>
        public int pulseEdgeOffset = 0;
        public int WaveformVerticalOffset = 0;
    }
}
