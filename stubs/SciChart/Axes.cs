// Stand-in for SciChart's numeric axis: keeps its id and ranges and maps a pixel to a data
// value through VisibleRange; draws no ticks or labels.
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Markup;
using SciChart.Data.Model;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]

namespace SciChart.Charting.Visuals.Axes
{
    public enum AutoRange { Never }

    public enum AxisAlignment { Left, Bottom }

    public class NumericAxis : Control
    {
        public string Id { get; set; }

        // An axis always has a range.
        [TypeConverter(typeof(DoubleRangeConverter))]
        public IRange VisibleRange { get; set; } = new DoubleRange(0, 10);

        // Nothing is animated here: the range is set at once.
        public IRange AnimatedVisibleRange
        {
            get { return VisibleRange; }
            set { VisibleRange = value; }
        }

        public IRange GrowBy { get; set; }
        public AutoRange AutoRange { get; set; }
        public AxisAlignment AxisAlignment { get; set; }
        public string TextFormatting { get; set; }

        // Set by the chart's XAxes/YAxes collection the axis is put in.
        internal SciChartSurface ParentSurface;
        internal bool IsXAxis;

        // pixel runs left to right on an X axis, bottom to top on a Y axis (screen Y is inverted).
        public IComparable GetDataValue(double pixel)
        {
            double min = Convert.ToDouble(VisibleRange.Min);
            double max = Convert.ToDouble(VisibleRange.Max);
            double size = IsXAxis ? ActualWidth : ActualHeight;
            if (size == 0 && ParentSurface != null)
                size = IsXAxis ? ParentSurface.ActualWidth : ParentSurface.ActualHeight;
            if (size == 0)
                return min;
            if (IsXAxis)
                return min + pixel / size * (max - min);
            return max - pixel / size * (max - min);
        }
    }
}
