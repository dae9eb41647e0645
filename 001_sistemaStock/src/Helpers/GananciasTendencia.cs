namespace sistemaStock.Helpers;

/// <summary>
/// Tendencia de un indicador contra el período anterior.
/// </summary>
public enum GananciasTendencia
{
    /// <summary>
    /// Igual is for when there is no change from the previous period.
    /// </summary>
    Sube,
    Baja,
    Igual,
}
