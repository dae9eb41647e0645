using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>
/// Marco común (<c>PriratoWindowFrameTemplate</c>) de las ventanas sin borde de Windows que no
/// traen plantilla propia.
/// </summary>
public static class WindowFrameBehavior
{
    private const string FrameTemplateKey = "PriratoWindowFrameTemplate";
    private static int _registered;

    public static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window window) Apply(window); }));
    }

    /// <summary>Aplica el marco a una ventana sin borde que conserva la plantilla por defecto.</summary>
    public static void Apply(Window window)
    {
        if (window is null || window.WindowStyle != WindowStyle.None) return;
        if (window.ReadLocalValue(System.Windows.Controls.Control.TemplateProperty) != DependencyProperty.UnsetValue) return;
        if (Application.Current?.TryFindResource(FrameTemplateKey) is System.Windows.Controls.ControlTemplate template
            && template.TargetType?.IsAssignableFrom(window.GetType()) != false)
        {
            window.Template = template;
        }
    }
}
