/*
 * Carries one row of the sales history, which can be a sale, budget, remito or note. It holds the
 * fiscal data, AFIP pending state, seller, remito fields and note fields, mostly as nullable
 * values set by other code. The only logic is IdentificadorSucursal, which builds a display
 * identifier from the branch number and code. It falls back to the internal number and then to the
 * sale id.
 */
namespace sistemaStock.Models;

public class HistorialVentaDto
{
    public long VentaId { get; set; }
    public string? OfflineSyncId { get; set; }
    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }
    public long? TipoCbte { get; set; }
    public string? NumeroFiscal { get; set; }
    public int? PuntoVentaAfip { get; set; }
    public decimal TotalFinal { get; set; }
    public decimal SaldoFavor { get; set; }
    public decimal Descuento { get; set; }
    public DateTime? FechaOrden { get; set; }
    public string? FechaEmisionAfip { get; set; }
    public long? Cae { get; set; }
    public string? MetodoPago { get; set; }
    public string? RazonSocialReceptor { get; set; }
    public long? NroDocReceptor { get; set; }
    public string? FormatoTicket { get; set; }
    public string? Observaciones { get; set; }
    public long? AfipPendienteId { get; set; }
    public AfipPendienteEstado? EstadoAfip { get; set; }
    public DateTime? FechaCreacionPendiente { get; set; }
    public DateTime? UltimoIntentoPendiente { get; set; }
    public string? UltimoErrorPendiente { get; set; }
    public string? AfipPendienteRequestJson { get; set; }
    public string? Vendedor { get; set; }
    public string? VendedorRol { get; set; }
    public bool EsPresupuesto { get; set; }
    public bool EsRemito { get; set; }
    /// <summary>
    /// Unlike VentaOrigenId and NotaId, this id is not nullable, so a row without a remito reads 0
    /// here rather than null.
    /// </summary>
    public long RemitoId { get; set; }
    public long? VentaOrigenId { get; set; }
    public string? EstadoRemito { get; set; }
    public bool RemitoImpactaStock { get; set; }
    public bool EsNota { get; set; }
    public long? NotaId { get; set; }
    public string? NotaTipo { get; set; }
    public bool NotaEsFiscal { get; set; }
    public string? NotaLetra { get; set; }
    public int? NotaPuntoVenta { get; set; }
    public long? NotaNumeroComprobante { get; set; }
    public string? NotaNumeroInterno { get; set; }
    public string? NotaEstado { get; set; }
    public string? NotaPdfPath { get; set; }
    public string? FacturaOrigenNumero { get; set; }
    public string? NotaCreadaPor { get; set; }

    /// <summary>
    /// With NumeroSucursal 42 and SucursalCodigo " cen " this yields "CEN-000042". With a blank
    /// code it yields "000042". With a null, zero or negative number it yields NumeroInterno, or
    /// VentaId such as "15" when that is blank.
    /// </summary>
    public string IdentificadorSucursal
    {
        get
        {
            // GetValueOrDefault turns null into 0, so a missing number takes the same fallback as
            // a non-positive one.
            var numero = NumeroSucursal.GetValueOrDefault();
            if (numero <= 0)
                return !string.IsNullOrWhiteSpace(NumeroInterno) ? NumeroInterno : VentaId.ToString();

            // The "000000" format pads to at least six digits; a number above 999999 prints in
            // full and is never cut.
            var correlativo = numero.ToString("000000");
            return !string.IsNullOrWhiteSpace(SucursalCodigo)
                ? SucursalCodigo.Trim().ToUpperInvariant() + "-" + correlativo
                : correlativo;
        }
    }

    public int SucursalId { get; set; } = 1;
    /// <summary>
    /// Starts empty, so IdentificadorSucursal falls back to VentaId until a value is assigned.
    /// </summary>
    public string NumeroInterno { get; set; } = string.Empty;
    public string MonedaId { get; set; } = "ARS";
    public decimal MonedaCotizacion { get; set; } = 1.0m;
    public string FechaHora { get; set; } = string.Empty;
    public RemitoOrigen OrigenRemito { get; set; } = RemitoOrigen.Directo;
}
