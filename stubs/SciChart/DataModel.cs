// Stand-in for SciChart's SciChart.Data.Model ranges: a plain min/max pair.
using System;
using System.ComponentModel;
using System.Globalization;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; }
        IComparable Max { get; }
    }

    [TypeConverter(typeof(DoubleRangeConverter))]
    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Min and Max are fixed once the range is built here, whereas SciChart's DoubleRange lets
        /// both be set afterwards.
        /// </summary>
        public double Min { get; }
        public double Max { get; }
        public double Diff { get { return Max - Min; } }

        IComparable IRange.Min { get { return Min; } }
        IComparable IRange.Max { get { return Max; } }
    }

    // XAML writes a range as "min,max", e.g. VisibleRange="0,1".
    public class DoubleRangeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                string[] parts = text.Split(',');
                return new DoubleRange(double.Parse(parts[0], CultureInfo.InvariantCulture),
                                       double.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
