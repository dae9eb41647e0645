/*
 * Groups the data describing one note into a single immutable positional record: numbering,
 * authorization code, amounts and currency, and receptor and issuer details.
 */
using System;

namespace sistemaStock.Models;

/// <summary>
/// The trailing parameters default to null or zero, so callers may omit payment method, global
/// discount, surcharge and every issuer field; record equality compares all members by value.
/// </summary>
public sealed record NotaPdfSnapshotContext(
    bool EsFiscal,
    int TipoComprobanteAfip,
    int PuntoVenta,
    long? NumeroComprobante,
    string? NumeroInterno,
    string? Letra,
    AfipNotaTipo TipoNota,
    decimal Total,
    string MonedaId,
    decimal Cotizacion,
    bool ImportesEnMonedaDestino,
    DateTime? FechaEmision,
    long? Cae,
    string? VencimientoCae,
    string Estado,
    int? DocTipoReceptor,
    long? DocNroReceptor,
    string? NombreReceptor,
    int? CondicionIvaReceptor,
    string? DomicilioReceptor,
    string? MetodoPago = null,
    decimal DescuentoGlobal = 0,
    decimal RecargoGlobal = 0,
    string? EmisorRazonSocial = null,
    string? EmisorDomicilio = null,
    string? EmisorCondicionIva = null,
    string? EmisorBusinessName = null,
    string? EmisorBusinessAddress = null,
    string? EmisorIngresosBrutos = null,
    string? EmisorProvincia = null,
    string? EmisorCuit = null,
    DateTime? EmisorFechaInicioActividades = null)
{
    /// <summary>
    /// Returns TipoNota unchanged, with no adjustment applied.
    /// </summary>
    public AfipNotaTipo TipoNotaEfectivo => TipoNota;
}
