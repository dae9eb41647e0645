namespace sistemaStock.Models;

/// <summary>
/// Versiones de las tablas del historial que valida cada etapa asíncrona
/// (carga, filtros y exportación). Un cambio en cualquiera de las tres obliga a
/// descartar los resultados de la etapa.
/// </summary>
/// <param name="VentaId">Última Venta.Id.</param>
/// <param name="NotaId">Última NotaCreditoDebito.Id.</param>
/// <param name="RemitoId">Último Remito.Id.</param>
public sealed record HistorialReadSnapshot(
    long VentaId,
    long NotaId,
    long RemitoId);
