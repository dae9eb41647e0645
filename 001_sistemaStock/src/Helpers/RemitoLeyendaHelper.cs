/*
 * Reads and stores the default remito legend in user settings, returning empty instead of null.
 */
namespace sistemaStock.Helpers;

public static class RemitoLeyendaHelper
{
    /// <summary>Valor seguro aunque una versión vieja/distribución parcial no tenga la propiedad.</summary>
    public static string ObtenerPredeterminada() => Settings.Default.RemitosLeyenda ?? string.Empty;

    /// <summary>
    /// Unless remembering with non-blank text, stores empty. Save is skipped when nothing changed,
    /// and save errors are swallowed.
    /// </summary>
    public static void PersistirPredeterminada(string texto, bool recordar)
    {
        var valor = recordar && !string.IsNullOrWhiteSpace(texto) ? texto.Trim() : string.Empty;
        if (string.Equals(Settings.Default.RemitosLeyenda, valor, StringComparison.Ordinal)) return;

        Settings.Default.RemitosLeyenda = valor;
        try { Settings.Default.Save(); } catch (Exception) { }
    }
}
