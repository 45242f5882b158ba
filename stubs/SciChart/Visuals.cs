// Stand-in for SciChart's chart surface: holds the series, axes and annotations it is given and
// draws none of them. RootGrid and ModifierSurface are real elements so points translate.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
        public SciChartSurface()
        {
            XAxes = new AxisCollection(this, true);
            YAxes = new AxisCollection(this, false);
            ModifierSurface = new Canvas { Background = Brushes.Transparent };   // takes the mouse
            Grid root = new Grid();
            root.Children.Add(ModifierSurface);
            RootGrid = root;
            AddVisualChild(RootGrid);
        }

        public ObservableCollection<FastLineRenderableSeries> RenderableSeries { get; } = new ObservableCollection<FastLineRenderableSeries>();
        public AxisCollection XAxes { get; }
        public AxisCollection YAxes { get; }
        public ObservableCollection<AnnotationBase> Annotations { get; } = new ObservableCollection<AnnotationBase>();

        public UIElement RootGrid { get; }
        public UIElement ModifierSurface { get; }

        // The control as it stands on screen; at least 1x1.
        public BitmapSource ExportToBitmapSource()
        {
            int width = Math.Max(1, (int)Math.Ceiling(ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(ActualHeight));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            return bitmap;
        }

        protected override int VisualChildrenCount { get { return 1; } }

        protected override Visual GetVisualChild(int index) { return RootGrid; }

        protected override Size MeasureOverride(Size constraint)
        {
            RootGrid.Measure(constraint);
            return RootGrid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            RootGrid.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }

    // Tells each axis which chart it is on and whether it runs along X, for GetDataValue.
    public class AxisCollection : ObservableCollection<NumericAxis>
    {
        private readonly SciChartSurface surface;
        private readonly bool isXAxes;

        internal AxisCollection(SciChartSurface surface, bool isXAxes)
        {
            this.surface = surface;
            this.isXAxes = isXAxes;
        }

        protected override void InsertItem(int index, NumericAxis axis)
        {
            axis.ParentSurface = surface;
            axis.IsXAxis = isXAxes;
            base.InsertItem(index, axis);
        }
    }
}
