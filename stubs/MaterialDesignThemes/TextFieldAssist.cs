// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): TextFieldAssist.HasClearButton, which
// the MaterialDesignTextBox style turns into a PART_ClearButton beside the text.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class TextFieldAssist
    {
        public static readonly DependencyProperty HasClearButtonProperty = DependencyProperty.RegisterAttached(
            "HasClearButton", typeof(bool), typeof(TextFieldAssist), new FrameworkPropertyMetadata(false));

        public static bool GetHasClearButton(DependencyObject element) => (bool)element.GetValue(HasClearButtonProperty);

        public static void SetHasClearButton(DependencyObject element, bool value) => element.SetValue(HasClearButtonProperty, value);
    }
}
