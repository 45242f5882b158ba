// Stand-in for Xceed's ColorPicker: keeps the selected colour and reports changes to it; shows no
// palette.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color?), typeof(ColorPicker),
                new PropertyMetadata(null, OnSelectedColorChanged));

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>
        /// A plain event raised on the picker only, whereas Xceed's is a routed event that bubbles
        /// to parent elements.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged;

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker picker = (ColorPicker)d;
            picker.SelectedColorChanged?.Invoke(picker, new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, (Color?)e.NewValue));
        }
    }
}
