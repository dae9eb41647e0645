namespace sistemaStock.Helpers;

/// <summary>
/// Qué mostraría el panel de IVA mientras no existe la lectura multi-comercio
/// (<c>GananciasIvaLiquidado.Banner</c>).
/// </summary>
public enum GananciasPasoIva
{
    /// <summary>Sin banner.</summary>
    Ninguno,

    /// <summary>
    /// Each value stands for one banner variant; Ninguno is the first and shows none.
    /// </summary>
    ArCostos,
    UySinIva,
    UyCostos,
}
