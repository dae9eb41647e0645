// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): HintAssist.Hint, the placeholder text
// that the MaterialDesignTextBox style shows while the field is empty.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
    }
}
