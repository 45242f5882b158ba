// Stand-in for SciChart's line series: holds its data, colour and axis ids, draws nothing.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.RenderableSeries")]

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public class FastLineRenderableSeries : FrameworkElement
    {
        public IDataSeries DataSeries { get; set; }
        public Color Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public string XAxisId { get; set; }
        public string YAxisId { get; set; }
        public bool AntiAliasing { get; set; }

        // The series' own show/hide flag (UIElement.IsVisible is read-only).
        public new bool IsVisible { get; set; } = true;
    }
}
