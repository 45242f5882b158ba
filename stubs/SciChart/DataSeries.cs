// Stand-in for SciChart's data series: keeps the appended points, nothing more.
using System.Collections.Generic;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        int Count { get; }
    }

    public class XyDataSeries<TX, TY> : IDataSeries
    {
        private readonly List<TX> xValues = new List<TX>();
        private readonly List<TY> yValues = new List<TY>();

        public int Count { get { return xValues.Count; } }

        /// <summary>
        /// Unlike SciChart, appends raise no DataSeriesChanged here.
        /// </summary>
        public void Append(TX x, TY y)
        {
            xValues.Add(x);
            yValues.Add(y);
        }

        public void Clear()
        {
            xValues.Clear();
            yValues.Clear();
        }
    }
}
