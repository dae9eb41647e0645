using System.Windows;
using System.Windows.Shell;

namespace sistemaStock.Helpers;

/// <summary>Marco propio de las ventanas sin barra de Windows, conservando el borde redimensionable.</summary>
public static class WindowChromeHelper
{
    /// <summary>
    /// Barra de título propia (sin botones de Windows) con el borde de vidrio indicado; si el
    /// sistema no lo permite la ventana queda con su marco normal.
    /// </summary>
    public static void ApplySafeGlassFrame(Window window, Thickness glassFrameThickness)
    {
        if (window is null) return;
        try
        {
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = glassFrameThickness,
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            AppLog.Advertencia("UI", "MarcoVentana", "No se pudo aplicar el marco de la ventana.",
                resultado: "FALLA", extra: new Dictionary<string, string> { ["Ventana"] = window.GetType().Name });
        }
    }
}
