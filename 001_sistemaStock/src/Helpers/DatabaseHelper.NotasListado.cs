/*
 * Works out figures for credit and debit notes: net sold quantities after returns, the vouchers
 * linked to a note, a cash summary of notes over a date range, and note listings. The cash summary
 * reads the notes in the range, then loads their items and their stored PDF snapshots in two
 * batched queries keyed by the note ids. It then folds every qualifying note into fiscal and
 * non-fiscal totals and into per-method and per-currency deltas. The two listing methods share one
 * reader and differ only in whether a page request is passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Models;
using sistemaStock.Services;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Une los ajustes de NC (devoluciones) a lo vendido por producto para calcular vendido neto.
        ///
        /// Las NC no siempre coinciden exactamente con una fila vendida, por eso aplicamos un
        /// matching en cascada: artículo/marca/talle/color -> artículo/marca -> artículo base.
        /// Una NC solo puede imputar lo que hay vendido (nunca vendido negativo aunque una
        /// devolución supere lo que quedaba en el rango consultado).
        /// </summary>
        private static List<VentaResumenDto> AplicarDevolucionesAVendidos(List<VentaResumenDto> vendidos, List<NotaCreditoItemAjuste> ajustes)
        {
            // When there is nothing to subtract, the same list instance is returned unchanged
            // rather than a copy.
            if (vendidos.Count == 0 || ajustes.Count == 0 || ajustes.All(a => a.Cantidad <= 0m))
            {
                return vendidos;
            }

            // Holds the quantity still available for each sold row, at the same index as in
            // vendidos. It is shared across all notes, so a row reduced by one note has less left
            // for the notes after it.
            var restante = vendidos.Select(v => v.CantidadVendida).ToArray();
            // Keeps each key's indices in the order of vendidos, so returns use up earlier rows
            // first.
            static void AddIndex(Dictionary<string, List<int>> map, string key, int index)
            {
                if (!map.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    map[key] = list;
                }

                list.Add(index);
            }

            // Ordinal comparison means two rows match only when the normalization helpers produce
            // identical keys.
            var porArtefacto = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var porProductoMarca = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var porProducto = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < vendidos.Count; i++)
            {
                var v = vendidos[i];
                AddIndex(porArtefacto, NormalizeModelKey(v.Articulo, v.Marca, v.Talle, v.Color), i);
                AddIndex(porProductoMarca, NormalizeParentKey(v.Articulo, v.Marca), i);
                AddIndex(porProducto, NormalizeText(v.Articulo), i);
            }

            foreach (var aj in ajustes)
            {
                var restadoNota = aj.Cantidad;
                if (restadoNota <= 0m)
                {
                    continue;
                }

                List<int>? indices = null;
                // A broader key is tried only when the narrower key has no entry at all. If the
                // exact key exists but its rows are used up, the rest of the note is dropped.
                // Example: 3 sold of A/M/42/red and 2 of A/M/40/blue, with a note of 4 for
                // A/M/42/red. The note takes 3 from the first row, the remaining 1 is discarded,
                // and the blue row is untouched.
                if (!porArtefacto.TryGetValue(NormalizeModelKey(aj.Articulo, aj.Marca, aj.Talle, aj.Color), out indices)
                    && !porProductoMarca.TryGetValue(NormalizeParentKey(aj.Articulo, aj.Marca), out indices))
                {
                    porProducto.TryGetValue(NormalizeText(aj.Articulo), out indices);
                }

                // A note whose article matches no sold row at any level is ignored.
                if (indices is null)
                {
                    continue;
                }

                foreach (var idx in indices)
                {
                    if (restadoNota <= 0m)
                    {
                        break;
                    }

                    // Taking the minimum keeps every row at zero or above and moves the note's
                    // remainder on to the next matching row.
                    var descontar = Math.Min(restante[idx], restadoNota);
                    if (descontar <= 0m)
                    {
                        continue;
                    }

                    restante[idx] -= descontar;
                    restadoNota -= descontar;
                }
            }

            var final = new List<VentaResumenDto>(vendidos.Count);
            for (var i = 0; i < vendidos.Count; i++)
            {
                // Rows left at or below 0.0005 count as fully returned and are left out, so they
                // don't appear with a near-zero quantity.
                if (restante[i] <= 0.0005m)
                {
                    continue;
                }

                // The with expression builds a new record with the reduced quantity, leaving the
                // input rows as they were.
                final.Add(vendidos[i] with { CantidadVendida = restante[i] });
            }

            return final;
        }

        public async Task<List<NotaComprobanteAsociado>> GetNotaComprobantesAsociadosAsync(long notaId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            // Returns the linked vouchers in insertion order by Id.
            return await QueryReadAsync<NotaComprobanteAsociado>(
                @"SELECT * FROM NotaComprobantesAsociados WHERE NotaId = @NotaId ORDER BY Id;",
                new { NotaId = notaId },
                cancellationToken,
                nameof(GetNotaComprobantesAsociadosAsync));
        }
        public async Task<NotasCajaResumen> GetNotasResumenCajaAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int? vendedorId = null,
            CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            // Both bounds are normalized first and swapped if they come reversed, so a backwards
            // range still gives results.
            var desde = NormalizeDateForSaldosLocal(fechaDesde);
            var hasta = NormalizeDateForSaldosLocal(fechaHasta);
            if (hasta < desde)
            {
                (desde, hasta) = (hasta, desde);
            }

            var desdeUtc = desde.ToUniversalTime();
            var hastaUtc = hasta.ToUniversalTime();
            // The bounds go to SQL as fixed-width text, a layout in which string order matches
            // time order for the range comparison on CreatedUtc.
            var desdeUtcStr = desdeUtc.ToString("yyyy-MM-dd HH:mm:ss");
            var hastaUtcStr = hastaUtc.ToString("yyyy-MM-dd HH:mm:ss");
            // Supplies the emitter's VAT condition when the linked sale is missing or has it
            // empty, through COALESCE and NULLIF.
            var condicionIvaEmisorFallback = GetCondicionIvaEmisorFallback();

            // Because of the LEFT JOIN, notes without a sale are included unless a seller filter
            // is given; then v.VendedorId is null and such notes are excluded.
            var filas = await QueryReadAsync<NotaCajaRaw>(
                @"SELECT
                        n.Id,
                        n.TipoNota,
                        n.EsFiscal AS EsFiscalFlag,
                        n.Letra,
                        n.TipoCbte,
                        n.Total,
                        n.MonedaId,
                        n.MonedaCotizacion,
                        n.MetodoPago,
                        n.ModalidadCredito,
                        n.SaldoAFavorEnVentaId,
                        COALESCE(NULLIF(v.EmisorCondicionIva, ''), @CondicionIvaEmisorFallback) AS EmisorCondicionIva
                    FROM NotasAfip n
                    LEFT JOIN Ventas v ON v.Id = n.VentaId
                    WHERE n.CreatedUtc IS NOT NULL
                      AND n.CreatedUtc >= @DesdeUtc
                      AND n.CreatedUtc <= @HastaUtc
                      AND (@VendedorId IS NULL OR v.VendedorId = @VendedorId);",
                new
                {
                    DesdeUtc = desdeUtcStr,
                    HastaUtc = hastaUtcStr,
                    VendedorId = vendedorId,
                    CondicionIvaEmisorFallback = condicionIvaEmisorFallback
                },
                cancellationToken,
                nameof(GetNotasResumenCajaAsync));

            // An empty range yields an all-zero summary without running the item and snapshot
            // queries.
            if (filas.Count == 0)
            {
                return new NotasCajaResumen(0m, 0m, 0m, 0m);
            }

            // The distinct ids drive both batched lookups below, avoiding one query per note.
            var notaIds = filas.Select(f => f.Id).Distinct().ToArray();

            var itemsRaw = await QueryReadAsync<NotaItemDetalleRaw>(
                @"SELECT NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva, CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida
                  FROM NotaItems
                  WHERE NotaId IN @Ids
                  ORDER BY Id;",
                new { Ids = notaIds },
                cancellationToken,
                nameof(GetNotasResumenCajaAsync));

            // Groups items per note and turns the integer flags into booleans, where any nonzero
            // value is true.
            var itemsPorNota = itemsRaw
                .GroupBy(i => i.NotaId)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<NotaItemDetalle>)g.Select(item => new NotaItemDetalle
                    {
                        NotaId = item.NotaId,
                        ProductoId = item.ProductoId,
                        Articulo = item.Articulo,
                        Cantidad = item.Cantidad,
                        PrecioUnitario = item.PrecioUnitario,
                        Importe = item.Importe,
                        AlicuotaIva = item.AlicuotaIva,
                        CostoUnitario = item.CostoUnitario,
                        ReingresarAlStock = item.ReingresarAlStock != 0,
                        VentaPorPeso = item.VentaPorPeso != 0,
                        UnidadMedida = item.UnidadMedida
                    }).ToList());

            await EnsureNotaPdfSnapshotsTableAsync(cancellationToken);
            var snapshotsRaw = await QueryReadAsync<NotaSnapshotRaw>(
                "SELECT NotaId, SnapshotJson FROM NotaPdfSnapshots WHERE NotaId IN @Ids;",
                new { Ids = notaIds },
                cancellationToken,
                nameof(GetNotasResumenCajaAsync));

            var snapshotsPorNota = new Dictionary<long, NotaPdfSnapshot>();
            foreach (var snap in snapshotsRaw)
            {
                // Blank snapshots are skipped, so the note is handled as if it had none.
                if (string.IsNullOrWhiteSpace(snap.SnapshotJson))
                {
                    continue;
                }

                // Malformed JSON is swallowed and that note continues without a snapshot. If a
                // note has several rows, the last valid one wins.
                try
                {
                    var deserialized = JsonSerializer.Deserialize<NotaPdfSnapshot>(snap.SnapshotJson);
                    if (deserialized is not null)
                    {
                        snapshotsPorNota[snap.NotaId] = deserialized;
                    }
                }
                catch
                {
                }
            }

            var impactosPorMetodo = new Dictionary<string, MetodoPagoImpactoCaja>(StringComparer.OrdinalIgnoreCase);
            var impactosPorMoneda = new Dictionary<string, MonedaImpactoCaja>(StringComparer.OrdinalIgnoreCase);
            decimal totalCreditoFiscalArs = 0m;
            decimal totalCreditoNoFiscalArs = 0m;
            decimal totalDebitoFiscalArs = 0m;
            decimal totalDebitoNoFiscalArs = 0m;
            decimal totalCreditoIvaFiscalArs = 0m;
            decimal totalCreditoIvaNoFiscalArs = 0m;
            decimal totalDebitoIvaFiscalArs = 0m;
            decimal totalDebitoIvaNoFiscalArs = 0m;
            decimal totalCostoMercaderiaDeltaArs = 0m;

            foreach (var f in filas)
            {
                // Notes whose converted total is zero or negative add nothing to any total or
                // delta.
                var totalNotaArs = ToArsMovimiento(f.MonedaId, f.MonedaCotizacion, f.Total);
                if (totalNotaArs <= 0m)
                {
                    continue;
                }

                // Only notes that return stock or are informal balance credits count; every other
                // note is skipped.
                var devolverStock = EsNotaDevolucionStock(f);
                var creditoInformalSaldoAFavor = EsNotaCreditoInformalPorSaldo(f);
                if (!devolverStock && !creditoInformalSaldoAFavor)
                {
                    continue;
                }

                var esFiscal = f.EsFiscalFlag != 0;
                snapshotsPorNota.TryGetValue(f.Id, out var snapshot);
                itemsPorNota.TryGetValue(f.Id, out var items);
                var creditoIvaNotaArs = ResolverCreditoIvaItemsFiscalesArs(f, snapshot, items);
                var costoMercaderiaDeltaNotaArs = ResolverCostoMercaderiaDeltaArs(f, items);
                totalCostoMercaderiaDeltaArs += costoMercaderiaDeltaNotaArs;

                // A blank currency is treated as PES, and codes are trimmed and uppercased so they
                // match the case-insensitive keys.
                var monedaKey = string.IsNullOrWhiteSpace(f.MonedaId) ? "PES" : f.MonedaId.Trim().ToUpperInvariant();
                // Peso codes or a missing rate use 1. Example: a USD note at rate 1000 with a 50
                // payment adds 50000 to its method.
                var cotizacionNota = string.Equals(monedaKey, "ARS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(monedaKey, "PES", StringComparison.OrdinalIgnoreCase)
                    || f.MonedaCotizacion <= 0m
                    ? 1m
                    : f.MonedaCotizacion;

                // Stock returns enter the currency delta as negative and balance credits as
                // positive, using the note's Total in its own currency.
                var montoFirmadoArs = devolverStock ? -f.Total : f.Total;
                AddMonedaDelta(impactosPorMoneda, monedaKey, montoFirmadoArs);

                if (creditoInformalSaldoAFavor)
                {
                    // Each payment parsed from the note row adds its ARS amount to its method,
                    // rounded per payment.
                    foreach (var pago in ParsePagosReporteRow(f))
                    {
                        AddMetodoDelta(impactosPorMetodo, pago.Metodo, RoundCaja(pago.Monto * cotizacionNota));
                    }
                }
                else if (EsNotaDebitoInformal(f))
                {
                    // Reached only for notes that are not informal balance credits; an informal
                    // debit subtracts its payments from each method.
                    foreach (var pago in ParsePagosReporteRow(f))
                    {
                        AddMetodoDelta(impactosPorMetodo, pago.Metodo, RoundCaja(-pago.Monto * cotizacionNota));
                    }
                }

                // Stock-returning notes feed the credit totals and the remaining balance credits
                // feed the debit totals, each split by the fiscal flag. The VAT figure from the
                // item resolver goes into the matching bucket.
                if (devolverStock)
                {
                    if (esFiscal)
                    {
                        totalCreditoFiscalArs += totalNotaArs;
                        totalCreditoIvaFiscalArs += creditoIvaNotaArs;
                    }
                    else
                    {
                        totalCreditoNoFiscalArs += totalNotaArs;
                        totalCreditoIvaNoFiscalArs += creditoIvaNotaArs;
                    }
                }
                else
                {
                    if (esFiscal)
                    {
                        totalDebitoFiscalArs += totalNotaArs;
                        totalDebitoIvaFiscalArs += creditoIvaNotaArs;
                    }
                    else
                    {
                        totalDebitoNoFiscalArs += totalNotaArs;
                        totalDebitoIvaNoFiscalArs += creditoIvaNotaArs;
                    }
                }
            }

            // Rounding is applied once to the sums rather than per note, and both lists are sorted
            // case-insensitively so the order is stable.
            return new NotasCajaResumen(
                RoundCaja(totalCreditoFiscalArs),
                RoundCaja(totalCreditoNoFiscalArs),
                RoundCaja(totalDebitoFiscalArs),
                RoundCaja(totalDebitoNoFiscalArs))
            {
                CreditoIvaFiscalArs = RoundCaja(totalCreditoIvaFiscalArs),
                CreditoIvaNoFiscalArs = RoundCaja(totalCreditoIvaNoFiscalArs),
                DebitoIvaFiscalArs = RoundCaja(totalDebitoIvaFiscalArs),
                DebitoIvaNoFiscalArs = RoundCaja(totalDebitoIvaNoFiscalArs),
                CostoMercaderiaDeltaArs = RoundCaja(totalCostoMercaderiaDeltaArs),
                ImpactosPorMetodoPago = impactosPorMetodo.Values.OrderBy(x => x.MetodoPago, StringComparer.OrdinalIgnoreCase).ToList(),
                ImpactosPorMoneda = impactosPorMoneda.Values.OrderBy(x => x.Moneda, StringComparer.OrdinalIgnoreCase).ToList()
            };
        }
        /// <summary>
        /// Passes no page request, so every matching note is returned as a list.
        /// </summary>
        public async Task<List<NotaAfipResumen>> GetNotasAfipAsync(
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            AfipNotaTipo? tipoNota = null,
            IReadOnlyCollection<string>? estados = null,
            string? textoLibre = null,
            long? ventaId = null,
            CancellationToken cancellationToken = default)
            => (await ReadNotasAsync(fechaDesde, fechaHasta, tipoNota, estados, textoLibre, ventaId, null, cancellationToken)).Items.ToList();
        public Task<ListPage<NotaAfipResumen>> GetNotasPageAsync(NotasPageRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The task is returned without await, so a null request throws at the call itself
            // rather than inside the returned task.
            return ReadNotasAsync(request.Desde, request.Hasta, request.Tipo, request.Estados, request.Texto, request.VentaId, request, cancellationToken);
        }
    }
}
