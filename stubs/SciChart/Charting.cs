// Stand-in for SciChart's ThemeManager: stores the theme name on the chart, styles nothing.
using System.Windows;

namespace SciChart.Charting
{
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.RegisterAttached("Theme", typeof(string), typeof(ThemeManager));

        public static void SetTheme(DependencyObject element, string themeName)
        {
            element.SetValue(ThemeProperty, themeName);
        }
    }
}
