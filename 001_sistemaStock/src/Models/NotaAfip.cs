/*
 * Holds one credit or debit note with its receiver data, currency, state and linked vouchers, and
 * adds computed flags and a display label on top. The three credit-mode flags each need TipoNota
 * to equal "Credito" and ModalidadCredito to match one of the class constants, both compared
 * ignoring case. IdentificadorSucursal builds a branch-scoped label from NumeroSucursal and
 * SucursalCodigo, falling back to NumeroInterno or Id.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

public class NotaAfip
{
    /// <summary>
    /// Values that ModalidadCredito is compared against; any other string, or null, leaves all
    /// three Es... credit flags false.
    /// </summary>
    public const string ModalidadCreditoSaldoAFavor = "SaldoAFavor";
    public const string ModalidadCreditoReintegro = "Reintegro";
    public const string ModalidadCreditoCuentaCorriente = "CuentaCorriente";

    public long Id { get; set; }
    public int SucursalId { get; set; } = 1;
    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }
    public long? VentaId { get; set; }
    public long? CajaSesionId { get; set; }
    public long? FacturaOrigenId { get; set; }
    public string? FacturaOrigenNumero { get; set; }
    public string TipoNota { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
    public int TipoCbte { get; set; }
    public int PuntoVenta { get; set; }
    public long? NumeroComprobante { get; set; }
    public string? NumeroInterno { get; set; }
    public long? Cae { get; set; }
    public string? VencimientoCae { get; set; }
    public string? FechaEmision { get; set; }
    public string? Motivo { get; set; }
    public string? Observaciones { get; set; }
    public decimal Total { get; set; }
    public string? PdfPath { get; set; }
    public int? DocTipoReceptor { get; set; }
    public long? DocNroReceptor { get; set; }
    public string? NombreReceptor { get; set; }
    public int? CondicionIvaReceptor { get; set; }
    public string? DomicilioReceptor { get; set; }
    public bool EsFiscal { get; set; } = true;
    /// <summary>
    /// A new note starts paired as "PES" with a cotización of 1m until real currency data is
    /// assigned.
    /// </summary>
    public string MonedaId { get; set; } = "PES";
    public decimal MonedaCotizacion { get; set; } = 1m;
    public string? MetodoPago { get; set; }
    public string? ModalidadCredito { get; set; }
    public string? CreadaPorUsuario { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    public string Estado { get; set; } = "Emitida";
    /// <summary>
    /// EstaConsumida checks only whether this has a value, so any sale Id, even zero, marks the
    /// note as consumed.
    /// </summary>
    public long? SaldoAFavorEnVentaId { get; set; }
    public List<NotaComprobanteAsociado> ComprobantesAsociados { get; set; } = new();

    public bool EstaConsumida => SaldoAFavorEnVentaId.HasValue;
    public bool EsCreditoSaldoAFavor =>
        string.Equals(TipoNota, "Credito", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ModalidadCredito, ModalidadCreditoSaldoAFavor, StringComparison.OrdinalIgnoreCase);
    public bool EsCreditoReintegro =>
        string.Equals(TipoNota, "Credito", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ModalidadCredito, ModalidadCreditoReintegro, StringComparison.OrdinalIgnoreCase);
    public bool EsCreditoCuentaCorriente =>
        string.Equals(TipoNota, "Credito", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ModalidadCredito, ModalidadCreditoCuentaCorriente, StringComparison.OrdinalIgnoreCase);
    public string IdentificadorSucursal
    {
        get
        {
            // A missing, zero or negative branch number falls back to NumeroInterno when it has
            // non-blank text, otherwise to Id as text; for example, Id 42 with no NumeroInterno
            // gives "42".
            if (NumeroSucursal.GetValueOrDefault() <= 0)
                return !string.IsNullOrWhiteSpace(NumeroInterno) ? NumeroInterno! : Id.ToString();

            // Pads to at least six digits: NumeroSucursal 57 with SucursalCodigo " ab " gives
            // "AB-000057", while a blank code gives just "000057".
            var numero = NumeroSucursal.GetValueOrDefault().ToString("000000");
            return string.IsNullOrWhiteSpace(SucursalCodigo)
                ? numero
                : $"{SucursalCodigo!.Trim().ToUpperInvariant()}-{numero}";
        }
    }
}
