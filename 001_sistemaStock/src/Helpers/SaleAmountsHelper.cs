using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Reglas de importes de una venta según su moneda: tasa histórica, conversión de los
    /// importes guardados y reconstrucción de descuento/recargo global a partir del total real.
    /// Los items se guardan en moneda local; la cabecera (total, descuento, recargo) en la
    /// moneda de la venta.
    /// </summary>
    public static class SaleAmountsHelper
    {
        /// <summary>True para dólares, con el código propio (USD) o el de ARCA (DOL).</summary>
        public static bool IsUsd(string? monedaId)
        {
            var moneda = monedaId?.Trim();
            return string.Equals(moneda, "USD", StringComparison.OrdinalIgnoreCase)
                || string.Equals(moneda, "DOL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True para la moneda local del negocio: vacío o PES siempre; ARS solo en Argentina y
        /// UYU solo en Uruguay.
        /// </summary>
        public static bool IsLocal(string? monedaId)
        {
            if (string.IsNullOrWhiteSpace(monedaId)) return true;
            var moneda = monedaId.Trim().ToUpperInvariant();
            return moneda switch
            {
                "PES" => true,
                "ARS" => BusinessRegion.IsArgentina,
                "UYU" => BusinessRegion.IsUruguay,
                _ => false
            };
        }

        /// <summary>Tasa de venta con la precisión que se guarda: 2 decimales, redondeo comercial.</summary>
        public static decimal NormalizeSaleRate(decimal tasa)
            => Math.Round(tasa, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Tasa a la que vivió la operación. En moneda local es 1. En dólares es la cotización
        /// guardada en la venta y, si falta, la del comprobante fiscal; nunca la del día ni 1.
        /// Sin ninguna válida lanza <see cref="InvalidOperationException"/>.
        /// </summary>
        public static decimal HistoricalRate(string? monedaId, decimal cotizacionVenta, decimal cotizacionFiscal = 0m)
        {
            if (!IsUsd(monedaId)) return 1m;
            if (cotizacionVenta > 1m) return cotizacionVenta;
            if (cotizacionFiscal > 1m) return cotizacionFiscal;
            throw new InvalidOperationException(
                "La operación en dólares no tiene cotización histórica guardada (" +
                cotizacionVenta.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
        }

        /// <summary>
        /// Importe guardado en la moneda de la venta llevado a moneda local:
        /// en dólares se multiplica por la cotización y se redondea a centavos.
        /// </summary>
        public static decimal FromStored(decimal monto, bool esDolar, decimal cotizacion)
        {
            if (!esDolar) return monto;
            if (cotizacion <= 0m) return monto;
            return Math.Round(monto * cotizacion, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Neto que cubrieron los medios de pago, en moneda local: el total (convertido si la
        /// venta es en dólares) menos el saldo a favor aplicado, nunca negativo.
        /// </summary>
        public static decimal NetDueArs(decimal totalFinal, decimal saldoFavor, string? monedaId, decimal cotizacion)
        {
            var bruto = IsUsd(monedaId) ? totalFinal * cotizacion : totalFinal;
            return Math.Max(0m, Math.Round(bruto - Math.Max(0m, saldoFavor), 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Reconstruye, en moneda local (la de los items), el total de la venta y su descuento y
        /// recargo globales: el descuento guardado se toma como base y la diferencia entre el
        /// total real y los items menos ese descuento se vuelve recargo (si sobra) o más
        /// descuento (si falta). Diferencias de un centavo se descartan como redondeo.
        /// </summary>
        public static (decimal Total, decimal Descuento, decimal Recargo) HistoricalAdjustments(
            IEnumerable<VentaItem> items,
            decimal totalFinal,
            decimal descuento,
            string? monedaId,
            decimal cotizacion)
        {
            var esDolar = IsUsd(monedaId);
            var total = FromStored(totalFinal, esDolar, cotizacion);
            var descuentoLocal = FromStored(Math.Abs(descuento), esDolar, cotizacion);
            var subtotal = Math.Round(
                (items ?? Enumerable.Empty<VentaItem>()).Where(item => item != null).Sum(item => item.Total),
                2,
                MidpointRounding.AwayFromZero);

            var recargo = total - (subtotal - descuentoLocal);
            if (recargo < 0m)
            {
                descuentoLocal += -recargo;
                recargo = 0m;
            }

            if (descuentoLocal <= 0.01m) descuentoLocal = 0m;
            if (recargo <= 0.01m) recargo = 0m;
            return (total,
                Math.Round(descuentoLocal, 2, MidpointRounding.AwayFromZero),
                Math.Round(recargo, 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Desglose de IVA en la moneda del comprobante: con moneda extranjera, precios,
        /// descuento y recargo (en moneda local) se dividen por la tasa antes de calcular, salvo
        /// que los items ya estén en la moneda destino.
        /// </summary>
        public static IvaCalculationHelper.Resultado CalculateInCurrency(
            IEnumerable<IvaCalculationHelper.LineaInput> lineas,
            decimal descuento,
            decimal recargo,
            string? monedaId,
            decimal tasa,
            bool itemsEnMonedaDestino = false)
        {
            var lista = (lineas ?? Enumerable.Empty<IvaCalculationHelper.LineaInput>()).ToList();
            if (itemsEnMonedaDestino || IsLocal(monedaId) || tasa <= 0m || tasa == 1m)
                return IvaCalculationHelper.Calcular(lista, descuento, recargo);

            var convertidas = lista
                .Select(linea => linea with { PrecioUnitarioConIva = linea.PrecioUnitarioConIva / tasa })
                .ToList();
            return IvaCalculationHelper.Calcular(
                convertidas,
                Math.Round(descuento / tasa, 2, MidpointRounding.AwayFromZero),
                Math.Round(recargo / tasa, 2, MidpointRounding.AwayFromZero));
        }
    }
}
