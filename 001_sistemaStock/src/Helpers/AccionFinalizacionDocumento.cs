namespace sistemaStock.Helpers;

/// <summary>
/// Qué hacer al terminar bien un documento (Ticket, ticket de servicio o remito), además de quedar
/// guardado. Lo elige el cajero/operador desde el diálogo y se recuerda en la sesión para ser el
/// valor sugerido la próxima vez.
/// </summary>
public enum AccionFinalizacionDocumento
{
    /// <summary>
    /// This is the enum's default value, meaning no choice has been remembered yet.
    /// </summary>
    Ninguna = 0,

    /// <summary>Solo guardar.</summary>
    Guardar = 1,

    /// <summary>Guardar e imprimir el papel.</summary>
    GuardarEImprimir = 2
}
