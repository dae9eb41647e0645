// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): Card, a rounded panel around its content.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// No code here reads Elevation, so this card draws no shadow; the library's Card does draw
    /// one.
    /// </summary>
    public class Card : ContentControl
    {
        public static readonly DependencyProperty UniformCornerRadiusProperty = DependencyProperty.Register(
            nameof(UniformCornerRadius), typeof(double), typeof(Card), new FrameworkPropertyMetadata(2d));

        public static readonly DependencyProperty ElevationProperty = DependencyProperty.Register(
            nameof(Elevation), typeof(double), typeof(Card), new FrameworkPropertyMetadata(0d));

        public Card()
        {
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetBinding(Border.CornerRadiusProperty, new Binding(nameof(UniformCornerRadius))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new CornerRadiusConverter()
            });
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(Card)) { VisualTree = border };
            SetResourceReference(BackgroundProperty, "MaterialDesignCardBackground");
        }

        public double UniformCornerRadius
        {
            get => (double)GetValue(UniformCornerRadiusProperty);
            set => SetValue(UniformCornerRadiusProperty, value);
        }

        public double Elevation
        {
            get => (double)GetValue(ElevationProperty);
            set => SetValue(ElevationProperty, value);
        }

        private sealed class CornerRadiusConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                => new CornerRadius(value is double radius ? radius : 0);

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => value is CornerRadius corner ? corner.TopLeft : 0d;
        }
    }
}
