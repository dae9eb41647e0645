using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>Ventanas modales abiertas desde código que no es de interfaz.</summary>
internal static class UI
{
    /// <summary>
    /// Crea la ventana y la muestra como diálogo en el hilo de la interfaz, sobre la ventana indicada
    /// o la activa. Devuelve true solo si cerró con resultado true. Con
    /// <paramref name="liberarCriticoSeFalla"/> una falla al abrirla se registra como crítica y
    /// devuelve false en lugar de propagarse.
    /// </summary>
    internal static async Task<bool> ActiveWindow<T>(
        string modulo,
        string accion,
        Window? owner,
        Func<T> crear,
        bool liberarCriticoSeFalla = false) where T : Window
    {
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("No hay aplicación para abrir la ventana.");
        try
        {
            return await dispatcher.InvokeAsync(() =>
            {
                var ventana = crear();
                var duenio = owner ?? Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, ventana));
                if (duenio is { IsVisible: true })
                {
                    ventana.Owner = duenio;
                    ventana.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                return ventana.ShowDialog() == true;
            });
        }
        catch (Exception ex) when (liberarCriticoSeFalla)
        {
            AppLog.Critico(modulo, accion, $"No se pudo abrir la ventana {typeof(T).Name}.", ex, "FALLA");
            return false;
        }
    }
}
