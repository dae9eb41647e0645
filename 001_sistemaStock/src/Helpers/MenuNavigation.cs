using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>
/// Indica que un botón de navegación abre una pantalla real, diferenciándolo visualmente de una
/// acción inmediata o de un modo activado en el mismo panel.
/// </summary>
public static class MenuNavigation
{
    /// <summary>
    /// Attached flag, false by default, so buttons that never set it are treated as immediate
    /// actions rather than screen openers.
    /// </summary>
    public static readonly DependencyProperty OpensViewProperty =
        DependencyProperty.RegisterAttached("OpensView", typeof(bool), typeof(MenuNavigation), new PropertyMetadata(false));

    public static bool GetOpensView(DependencyObject target) => (bool)target.GetValue(OpensViewProperty);

    public static void SetOpensView(DependencyObject target, bool value) => target.SetValue(OpensViewProperty, value);
}
