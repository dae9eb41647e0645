/*
 * Wraps one current-account movement for a ledger grid, passing model values through and deriving
 * display text. The movement type decides the amount's column: sales and debit notes go under
 * debit, payments and credit notes under credit, and manual adjustments follow the sign of
 * Importe. FormatAmount shows local-currency amounts directly and foreign ones from their original
 * amount. For USD with a historical rate it adds the local equivalent. Numero is the only writable
 * value and is not set here.
 */
using System;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public class MovimientoCuentaCorrienteViewModel
    {
        /// <summary>
        /// Properties read from this model on each access rather than copying values at
        /// construction.
        /// </summary>
        private readonly MovimientoCuentaCorriente _model;

        public MovimientoCuentaCorrienteViewModel(MovimientoCuentaCorriente model)
        {
            _model = model;
        }

        public long Id => _model.Id;
        public int Numero { get; set; }
        public DateTime Fecha => _model.Fecha.ToArgentinaTime();
        
        public string Descripcion
        {
            get
            {
                // Only payments with a method get it appended, e.g. "Cuota 3 | Metodo: Efectivo",
                // or just "Metodo: Efectivo" when the description is blank.
                if (_model.TipoMovimiento == TipoMovimientoCuenta.Pago && !string.IsNullOrWhiteSpace(_model.MetodoPago))
                {
                    return string.IsNullOrWhiteSpace(_model.Descripcion) 
                        ? $"Metodo: {_model.MetodoPago}" 
                        : $"{_model.Descripcion} | Metodo: {_model.MetodoPago}";
                }
                return _model.Descripcion;
            }
        }

        public decimal Importe => _model.Importe;
        public decimal SaldoHistorico => _model.SaldoHistorico;
        public string MonedaId => _model.MonedaId;
        public decimal? ImporteOriginal => _model.ImporteOriginal;
        public decimal? Cotizacion => _model.Cotizacion;
        public string? MetodoPago => _model.MetodoPago;
        public TipoMovimientoCuenta TipoMovimiento => _model.TipoMovimiento;
        
        /// <summary>
        /// Only sales expose ReferenciaId as a sale id; PuedeVerDetalle also needs it to be
        /// positive.
        /// </summary>
        public long? VentaId => _model.TipoMovimiento == TipoMovimientoCuenta.Venta ? _model.ReferenciaId : null;
        public bool PuedeVerDetalle => VentaId.HasValue && VentaId.Value > 0;
        public string VerDetalleTooltip => PuedeVerDetalle ? "Ver los productos de esta venta" : "Este movimiento no tiene productos asociados (no es una venta).";

        public string TipoMovimientoDisplay
        {
            get
            {
                // For manual adjustments, a negative Importe shows "Ajuste a favor" and zero or
                // positive shows "Ajuste contra", though zero then appears in neither amount
                // column.
                return _model.TipoMovimiento switch
                {
                    TipoMovimientoCuenta.Venta => "Venta",
                    TipoMovimientoCuenta.Pago => "Pago",
                    TipoMovimientoCuenta.NotaCredito => "Nota Crédito",
                    TipoMovimientoCuenta.NotaDebito => "Nota Débito",
                    TipoMovimientoCuenta.AjusteManual => _model.Importe < 0 ? "Ajuste a favor" : "Ajuste contra",
                    _ => "Otro"
                };
            }
        }
        
        /// <summary>
        /// Local-currency movements keep Importe's sign; foreign ones show the absolute original
        /// amount after the display code, or Importe formatted with that code when there is no
        /// original amount.
        /// </summary>
        private string FormatAmount(decimal amountInPesos)
        {
            if (_model.EsMonedaLocal)
            {
                return amountInPesos.ToCurrencyClean(CurrencyFormatter.LocalCulture);
            }

            var code = CurrencyFormatter.GetDisplayCode(MonedaId);
            if (!ImporteOriginal.HasValue)
            {
                return CurrencyFormatter.Format(amountInPesos, code);
            }

            var original = $"{code} {CurrencyFormatter.FormatNumber(Math.Abs(ImporteOriginal.Value), CurrencyFormatter.LocalCulture)}";
            // The local equivalent is added only for USD with a historical rate, e.g. original 100
            // gives the code and 100, then the local amount in parentheses on a second line.
            if (!CurrencyFormatter.IsUsdCurrency(MonedaId) || !_model.TieneCotizacionHistorica)
            {
                return original;
            }

            // Falls back to the absolute Importe when the model stores no local amount.
            var localAmount = _model.ImporteEnMonedaLocal ?? Math.Abs(amountInPesos);
            return $"{original}\n({localAmount.ToCurrencyClean(CurrencyFormatter.LocalCulture)})";
        }

        public string? ImporteDebeDisplay
        {
            get
            {
                // Sales and debit notes always go in the debit column, whatever Importe's sign.
                if (_model.TipoMovimiento == TipoMovimientoCuenta.Venta || _model.TipoMovimiento == TipoMovimientoCuenta.NotaDebito)
                {
                    return FormatAmount(_model.Importe);
                }
                else if (_model.TipoMovimiento == TipoMovimientoCuenta.AjusteManual && _model.Importe > 0)
                {
                    return FormatAmount(_model.Importe);
                }

                return null;
            }
        }

        public string? ImporteHaberDisplay
        {
            get
            {
                if (_model.TipoMovimiento == TipoMovimientoCuenta.Pago || _model.TipoMovimiento == TipoMovimientoCuenta.NotaCredito)
                {
                    return FormatAmount(_model.Importe);
                }
                else if (_model.TipoMovimiento == TipoMovimientoCuenta.AjusteManual && _model.Importe < 0)
                {
                    return FormatAmount(_model.Importe);
                }

                return null;
            }
        }
    }
}
