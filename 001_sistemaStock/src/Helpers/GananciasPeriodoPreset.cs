namespace sistemaStock.Helpers;

/// <summary>Atajos de período del tablero de Ganancias.</summary>
public enum GananciasPeriodoPreset
{
    /// <summary>
    /// Personalizado comes last and means dates picked by hand rather than a preset.
    /// </summary>
    Hoy,
    EstaSemana,
    EsteMes,
    MesPasado,
    EsteAnio,
    Personalizado,
}
