using sistemaStock.Helpers;
using System;

namespace sistemaStock.Models;

/// <summary>
/// Representa un movimiento (DEBE/HABER) en la cuenta corriente de un cliente
/// </summary>
public class MovimientoCuentaCorriente
{
    public long Id { get; set; }

    /// <summary>
    /// Id del cliente al que pertenece este movimiento
    /// </summary>
    public int ClienteId { get; set; }

    /// <summary>
    /// Defaults to 1 when the creator does not set a branch.
    /// </summary>
    public int SucursalId { get; set; } = 1;

    /// <summary>
    /// Fecha del movimiento
    /// </summary>
    public DateTime Fecha { get; set; }

    public DateTime? CreatedUtc { get; set; }

    /// <summary>
    /// Tipo de movimiento (VENTA o PAGO)
    /// </summary>
    public TipoMovimientoCuenta TipoMovimiento { get; set; }

    /// <summary>
    /// Importe del movimiento en pesos.
    /// VENTA -> positivo (deuda)
    /// PAGO  -> positivo (reduce deuda)
    /// </summary>
    public decimal Importe { get; set; }

    /// <summary>
    /// Id de referencia opcional (por ejemplo Id de venta).
    /// Permite volver atrás en la UI a la venta original.
    /// </summary>
    public long? ReferenciaId { get; set; }

    /// <summary>
    /// Descripción breve para el listado
    /// </summary>
    public string Descripcion { get; set; }

    /// <summary>
    /// Saldo calculado en el momento de guardar el movimiento.
    /// No es imprescindible siempre (pero sirve para mostrar).
    /// </summary>
    public decimal SaldoHistorico { get; set; }

    /// <summary>
    /// Stored as given; nothing in this model enforces uniqueness.
    /// </summary>
    public string IdempotencyKey { get; set; }

    public string MonedaId { get; set; }

    /// <summary>
    /// Amount in the currency named by MonedaId; ImporteEnMonedaLocal multiplies it by Cotizacion
    /// for USD.
    /// </summary>
    public decimal? ImporteOriginal { get; set; }

    public decimal? Cotizacion { get; set; }

    public string MetodoPago { get; set; }

    /// <summary>
    /// Only a rate above 1 counts as a recorded historical rate; null, 0 or exactly 1 is treated as
    /// missing, so the dollar amount cannot be converted.
    /// </summary>
    public bool TieneCotizacionHistorica => Cotizacion.HasValue && Cotizacion.Value > 1m;

    public bool EsMonedaLocal => CurrencyFormatter.IsLocalCurrency(MonedaId);

    /// <summary>
    /// Local currency returns ImporteOriginal, falling back to Importe. USD needs both
    /// ImporteOriginal and a rate above 1, e.g. 12.345 × 1000 = 12345.00, rounded away from zero to
    /// 2 decimals. Any other case returns null rather than a guessed amount.
    /// </summary>
    public decimal? ImporteEnMonedaLocal => EsMonedaLocal
        ? ImporteOriginal ?? Importe
        : CurrencyFormatter.IsUsdCurrency(MonedaId) &&
          ImporteOriginal.HasValue &&
          TieneCotizacionHistorica
            ? Math.Round(ImporteOriginal.Value * Cotizacion!.Value, 2, MidpointRounding.AwayFromZero)
            : null;
}
