using System;
using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>
/// Cierre seguro de ventanas de diálogo.
///
/// `DialogResult` es una API de diálogos modales: si se asigna cuando la
/// ventana no está colgada de ninguna fuente de presentación, o cuando no se
/// abrió como diálogo, WPF lanza una InvalidOperationException.
/// El helper centraliza la verificación de la fuente de presentación y deja un
/// fallback de `Close` para conservar la intención de cierre sin propagar
/// la excepción.
/// </summary>
internal static class DialogWindowHelper
{
    internal static bool CerrarConResultado(Window window, bool resultado)
    {
        ArgumentNullException.ThrowIfNull(window);

        // A window with no presentation source was never shown or is already closed. Setting
        // DialogResult there would throw, so it reports false without closing anything.
        if (PresentationSource.FromVisual(window) is null)
        {
            return false;
        }

        try
        {
            window.DialogResult = resultado;
            return true;
        }
        catch (InvalidOperationException)
        {
            window.Close();
            return false;
        }
    }
}
