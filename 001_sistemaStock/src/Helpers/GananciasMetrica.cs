namespace sistemaStock.Helpers;

/// <summary>Métrica que se ordena y que pinta las barras y el porcentaje de cobertura.</summary>
public enum GananciasMetrica
{
    /// <summary>
    /// This sets which value is sorted and which one the bars draw.
    /// </summary>
    Ventas,
    Costo,
    Ganancia,
    Margen,
    Unidades,
    CantidadVentas,
}
