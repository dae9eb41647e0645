namespace sistemaStock.Helpers;

/// <summary>El veredicto humano de abrir el cierre de la demo: salir a una pantalla final o diferirlo.</summary>
internal enum DemoCierre
{
    /// <summary>
    /// Cerrar is 0, so it is the default verdict.
    /// </summary>
    Cerrar = 0,
    Diferir = 1,
}
