using System;

namespace sistemaStock.Models;

/// <summary>
/// Parámetros utilizados para consultar remitos asociados a una venta específica.
/// </summary>
public sealed record VentaRemitosFiltro(
    long VentaId,
    string? NumeroInterno,
    string? Cliente,
    DateTime? FechaVenta = null,
    long? RemitoOrigenId = null);
