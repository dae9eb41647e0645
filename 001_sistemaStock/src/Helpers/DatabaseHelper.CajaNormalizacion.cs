/*
 * Static helpers for cash-register reporting that keep no state of their own: they seed default
 * categories, normalize dates and text keys, accumulate totals per payment method, and compute
 * amounts, IVA and cost impact for notes. Accumulators write into a dictionary or a ref total
 * passed in by the caller. Money results pass through RoundCajaMonto, either directly or through
 * NormalizeMontoNotaCaja, which also converts foreign-currency totals with the quoted rate.
 * CalcularIvaNotaCredito picks its line source (PDF snapshot first, then stored items) and then
 * applies that same currency conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Builds a new array on each call holding sixteen system categories (EsSistema true), all
        /// active, grouped by TipoMovimiento. Orden runs from 10 to 160 in steps of 10, so sorting
        /// by Orden reproduces the listed order.
        /// </summary>
        internal static IEnumerable<CajaCategoria> CreateDefaultCategorias()
        {
            return new[]
            {
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Servicios", Activo = true, EsSistema = true, Orden = 10 },
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Impuestos", Activo = true, EsSistema = true, Orden = 20 },
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Fletes", Activo = true, EsSistema = true, Orden = 30 },
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Alquiler", Activo = true, EsSistema = true, Orden = 40 },
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Mantenimiento", Activo = true, EsSistema = true, Orden = 50 },
                new CajaCategoria { TipoMovimiento = "Gasto", Nombre = "Insumos", Activo = true, EsSistema = true, Orden = 60 },
                new CajaCategoria { TipoMovimiento = "Pago", Nombre = "Sueldos", Activo = true, EsSistema = true, Orden = 70 },
                new CajaCategoria { TipoMovimiento = "Pago", Nombre = "Comisiones", Activo = true, EsSistema = true, Orden = 80 },
                new CajaCategoria { TipoMovimiento = "Retiro", Nombre = "Retiro de caja", Activo = true, EsSistema = true, Orden = 90 },
                new CajaCategoria { TipoMovimiento = "Aporte", Nombre = "Aporte de caja", Activo = true, EsSistema = true, Orden = 100 },
                new CajaCategoria { TipoMovimiento = "IngresoManual", Nombre = "Ingreso manual", Activo = true, EsSistema = true, Orden = 110 },
                new CajaCategoria { TipoMovimiento = "AjusteCaja", Nombre = "Ajuste de caja", Activo = true, EsSistema = true, Orden = 120 },
                new CajaCategoria { TipoMovimiento = "Desperdicio", Nombre = "Vencido", Activo = true, EsSistema = true, Orden = 130 },
                new CajaCategoria { TipoMovimiento = "Desperdicio", Nombre = "Roto", Activo = true, EsSistema = true, Orden = 140 },
                new CajaCategoria { TipoMovimiento = "Desperdicio", Nombre = "Merma", Activo = true, EsSistema = true, Orden = 150 },
                new CajaCategoria { TipoMovimiento = "Desperdicio", Nombre = "Consumo interno", Activo = true, EsSistema = true, Orden = 160 }
            };
        }

        /// <summary>
        /// An unset value (default) is replaced by the current UTC time before normalizing.
        /// </summary>
        internal static DateTime NormalizeCajaMovimientoFechaHora(DateTime value)
        {
            if (value == default)
                return DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);

            // An Unspecified kind is read as local time, so 14:00 with no kind is treated as 14:00
            // local, not 14:00 UTC.
            if (value.Kind == DateTimeKind.Unspecified)
                value = DateTime.SpecifyKind(value, DateTimeKind.Local);

            return DateTimeUtcHandler.NormalizeDateTime(value);
        }

        /// <summary>
        /// Groups amounts by method name, using the dictionary's own key comparer.
        /// </summary>
        private static void AddMetodoTotal(string metodo, decimal monto, Dictionary<string, MetodoPagoTotal> dict)
        {
            // Amounts within 0.0005 of zero and blank method names are dropped, so they neither
            // create an entry nor raise Cantidad.
            if (Math.Abs(monto) <= 0.0005m || string.IsNullOrWhiteSpace(metodo))
                return;

            if (!dict.TryGetValue(metodo, out var total))
            {
                dict[metodo] = new MetodoPagoTotal
                {
                    MetodoPago = metodo,
                    Cantidad = 1,
                    Total = monto
                };
                return;
            }

            // An existing entry is a reference held by the dictionary, so mutating it updates the
            // stored total. For example, "Efectivo" 100 then -30 gives Cantidad 2 and Total 70.
            total.Cantidad++;
            total.Total += monto;
        }

        /// <summary>
        /// Adds to the caller's running cash total only for methods EsMetodoCajaFisica accepts,
        /// with the same near-zero cutoff as AddMetodoTotal.
        /// </summary>
        private static void AddEfectivoFisicoVentas(string metodo, decimal monto, ref decimal efectivoVentas)
        {
            if (Math.Abs(monto) <= 0.0005m || !EsMetodoCajaFisica(metodo))
                return;

            efectivoVentas += monto;
        }

        private static bool HasColumn(string name, IEnumerable<(string name, string expr)> cols)
            => cols.Any(c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Column names match case-insensitively; when the name is absent, FirstOrDefault yields a
        /// default tuple, so the result is null.
        /// </summary>
        private static string Col(string name, IEnumerable<(string name, string expr)> cols)
            => cols.FirstOrDefault(c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase)).expr;

        internal static string NormalizeText(string? s)
            => (s ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Example: (" Remera ", "Lisa", null, "Rojo") becomes "remera|lisa||rojo"; a null part
        /// still keeps its slot between separators.
        /// </summary>
        internal static string NormalizeModelKey(string? art, string? marca, string? talle, string? color)
            => $"{NormalizeText(art)}|{NormalizeText(marca)}|{NormalizeText(talle)}|{NormalizeText(color)}";

        internal static string NormalizeParentKey(string? art, string? marca)
            => NormalizeText(art) + "|" + NormalizeText(marca);

        internal static DateTime NormalizeDateForSaldosLocal(DateTime value)
        {
            // Unspecified is taken as local, UTC is converted to local, and Local passes through
            // unchanged.
            return value.Kind switch
            {
                DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Local),
                DateTimeKind.Utc => value.ToLocalTime(),
                _ => value
            };
        }

        /// <summary>
        /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where
        /// banker's rounding would give 2.34.
        /// </summary>
        internal static decimal RoundCajaMonto(decimal value)
            => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        private static bool IsCreditNoteCanonico(NotaCajaRaw fila)
            => string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase);

        private static bool IsDebitNoteCanonico(NotaCajaRaw fila)
            => string.Equals(fila.TipoNota, "Debito", StringComparison.OrdinalIgnoreCase);

        internal static decimal NormalizeMontoNotaCaja(
            string? monedaId,
            decimal cotizacion,
            decimal total)
        {
            // Zero or negative totals give 0, so callers never get a negative note amount.
            if (total <= 0m)
                return 0m;

            var factor = 1m;
            if (!string.IsNullOrWhiteSpace(monedaId))
            {
                var moneda = monedaId.Trim().ToUpperInvariant();
                // The quote is applied only for a non-blank currency other than ARS or PES with a
                // positive quote. Example: USD, quote 1000, total 12.345 gives 12345.00. ARS with
                // quote 1000 leaves the total unchanged.
                if (!string.Equals(moneda, "ARS", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(moneda, "PES", StringComparison.OrdinalIgnoreCase) &&
                    cotizacion > 0m)
                {
                    factor = cotizacion;
                }
            }

            return RoundCajaMonto(total * factor);
        }

        /// <summary>
        /// IVA para panel y egreso fiscal.
        /// Factura «C» o emisor sin crédito fiscal: aunque el ítem traiga % &gt; 0, no hay crédito
        /// fiscal IVA a favor del emisor → 0 en panel y en el egreso fiscal.
        /// </summary>
        private static decimal CalcularIvaNotaCredito(
            NotaCajaRaw fila,
            NotaPdfSnapshot? snapshot,
            IReadOnlyList<NotaItemDetalle>? itemsNota)
        {
            // For fiscal notes, an issuer whose IVA condition yields no tax credit gets 0 no
            // matter what rates the items carry.
            if (fila.EsFiscalFlag != 0 &&
                !EmisorGeneraCreditoFiscal(fila.EmisorCondicionIva))
            {
                return 0m;
            }

            // Fiscal receipt types without tax credit, or letter C (trimmed, any case), also give
            // 0.
            if (fila.EsFiscalFlag != 0 &&
                (TipoComprobanteSinCreditoFiscal(fila.TipoCbte)
                 || string.Equals(fila.Letra?.Trim(), "C", StringComparison.OrdinalIgnoreCase)))
            {
                return 0m;
            }

            IReadOnlyList<IvaCalculationHelper.LineaInput> lineas;
            decimal descuento = 0m;
            decimal recargo = 0m;

            // Snapshot lines take precedence and bring the global discount and surcharge. Stored
            // items are used only when the snapshot is missing or empty, and then with no discount
            // or surcharge.
            if (snapshot is not null && snapshot.Items.Count > 0)
            {
                lineas = snapshot.Items
                    .Select(i => new IvaCalculationHelper.LineaInput(i.Cantidad, i.PrecioUnitario, i.AlicuotaIva))
                    .ToList();
                descuento = snapshot.Context.DescuentoGlobal;
                recargo = snapshot.Context.RecargoGlobal;
            }
            else if (itemsNota is not null && itemsNota.Count > 0)
            {
                lineas = itemsNota
                    .Select(i => new IvaCalculationHelper.LineaInput(i.Cantidad, i.PrecioUnitario, i.AlicuotaIva))
                    .ToList();
            }
            else
            {
                // With no lines from either source, the IVA is 0 rather than an error.
                return 0m;
            }

            var calculo = IvaCalculationHelper.Calcular(lineas, descuento, recargo);
            // Currency comes from the snapshot context when there is a snapshot, else from the
            // row. The quote comes from the snapshot only if it is positive, otherwise from the
            // row.
            return NormalizeMontoNotaCaja(
                snapshot?.Context.MonedaId ?? fila.MonedaId,
                snapshot is not null && snapshot.Context.Cotizacion > 0m
                    ? snapshot.Context.Cotizacion
                    : fila.MonedaCotizacion,
                calculo.IvaTotal);
        }

        /// <summary>
        /// Costo agregado (débito) o costo que vuelve al stock (crédito) para el informe de caja.
        /// </summary>
        private static decimal CalcularCostoImpactoNotaCaja(
            NotaCajaRaw fila,
            IReadOnlyList<NotaItemDetalle>? itemsNota)
        {
            // Debit notes add item cost; credit notes subtract cost only for items flagged
            // ReingresarAlStock; any other note type adds up to 0.
            if (itemsNota is null || itemsNota.Count == 0)
                return 0m;

            var total = 0m;
            foreach (var item in itemsNota)
            {
                // Items without a positive unit cost or a positive quantity are skipped.
                if (item.CostoUnitario is null || item.CostoUnitario.Value <= 0m || item.Cantidad <= 0m)
                    continue;

                // Each line is rounded before summing. For example, 3 × 1.335 = 4.005 becomes
                // 4.01.
                var lineaCosto = RoundCajaMonto(item.Cantidad * item.CostoUnitario.Value);
                if (IsDebitNoteCanonico(fila))
                    total += lineaCosto;
                else if (IsCreditNoteCanonico(fila) && item.ReingresarAlStock)
                    total -= lineaCosto;
            }

            return RoundCajaMonto(total);
        }
    }
}
