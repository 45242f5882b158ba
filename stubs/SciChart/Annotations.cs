// Stand-in for SciChart's annotations: each keeps its coordinates, axis ids and look; none is
// drawn or dragged here.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Annotations")]

namespace SciChart.Charting.Visuals.Annotations
{
    public abstract class AnnotationBase : Control
    {
        /// <summary>
        /// These are plain properties, unlike SciChart's dependency properties, so a XAML binding
        /// cannot target them.
        /// </summary>
        [TypeConverter(typeof(AnnotationCoordinateConverter))]
        public IComparable X1 { get; set; }
        [TypeConverter(typeof(AnnotationCoordinateConverter))]
        public IComparable X2 { get; set; }
        [TypeConverter(typeof(AnnotationCoordinateConverter))]
        public IComparable Y1 { get; set; }
        [TypeConverter(typeof(AnnotationCoordinateConverter))]
        public IComparable Y2 { get; set; }

        public string XAxisId { get; set; }
        public string YAxisId { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public bool IsEditable { get; set; }

#pragma warning disable CS0067 // nothing is dragged in the stand-in
        public event EventHandler DragStarted;
        public event EventHandler DragEnded;
#pragma warning restore CS0067
    }

    public class VerticalLineAnnotation : AnnotationBase { }

    public class HorizontalLineAnnotation : AnnotationBase { }

    public class LineAnnotation : AnnotationBase { }

    public class TextAnnotation : AnnotationBase
    {
        public string Text { get; set; }
    }

    // A coordinate written in XAML as text (X1="0.5") becomes a double, so it reads back with (double).
    public class AnnotationCoordinateConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
                return double.Parse(text, CultureInfo.InvariantCulture);
            return base.ConvertFrom(context, culture, value);
        }
    }
}
