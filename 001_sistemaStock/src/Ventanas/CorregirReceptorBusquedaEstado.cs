namespace sistemaStock.Ventanas;

/// <summary>
/// Cómo terminó una búsqueda del receptor en el padrón de ARCA.
/// </summary>
internal enum CorregirReceptorBusquedaEstado
{
    Ocupada,
    NoDisponible,
    SinDocumento,
    SinResultados,
    Completada,
    Cancelada,
    ConError
}
