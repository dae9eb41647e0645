/*
 * Builds the cash-register summaries for a date range, optionally narrowed by seller or user, cash
 * session and branch. GetNotasResumenCajaInternalAsync loads credit and debit note headers,
 * fetches all their items in one batched query, and folds each note into fiscal and non-fiscal
 * credit and debit totals, matching tax totals, a merchandise-cost delta, and per-payment-method
 * and per-currency impact lists. GetCajaMovimientoResumenesAsync reads manual cash movements
 * joined with session, user, category and supplier data, converts each amount to ARS, and attaches
 * a text line of items to "Desperdicio" movements through the two formatting helpers. The two
 * merge helpers combine sale totals with those note impacts, keyed case-insensitively by method
 * name or currency display code.
 */
using System.Collections.Concurrent;
using sistemaStock.Models;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Headers come first and items second, so the item query can use one IN list; each note is
        /// then classified once and added to exactly one amount bucket, unless it is pending. Notes
        /// whose type is neither "Credito" nor "Debito", or whose net amount is zero, contribute
        /// nothing at all, not even to the method or currency lists.
        /// </summary>
        private async Task<NotasCajaResumen> GetNotasResumenCajaInternalAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int? vendedorId,
            long? cajaSesionId,
            int? sucursalId,
            CancellationToken cancellationToken)
        {
            // The same filters are passed through unchanged, so this summary covers exactly the
            // notes that GetNotasCabecerasFinancierasAsync returns for the period.
            var notasParaCalculo = await GetNotasCabecerasFinancierasAsync(
                fechaDesde,
                fechaHasta,
                vendedorId,
                cajaSesionId,
                sucursalId,
                cancellationToken);

            // With no notes, only the four constructor totals are supplied, all zero; the tax,
            // cost and impact properties are not set here.
            if (notasParaCalculo.Count == 0)
            {
                return new NotasCajaResumen(0m, 0m, 0m, 0m);
            }

            // Ids are de-duplicated before they become the IN list. The rows come back ordered by
            // Id, and grouping keeps that order inside each note. The two flags arrive as
            // integers, and any nonzero value maps to true.
            var notaIds = notasParaCalculo.Select(f => f.Id).Distinct().ToArray();
            var itemsPorNota = (await QueryReadAsync<NotaItemDetalleRaw>(
                @"SELECT NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva, CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida
                  FROM NotaItems
                  WHERE NotaId IN @Ids
                  ORDER BY Id;",
                new { Ids = notaIds },
                cancellationToken,
                nameof(GetNotasResumenCajaInternalAsync)))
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

            // Amounts are split two ways, credit or debit and fiscal or non-fiscal, and each of
            // the four buckets has a tax counterpart. The cost delta is signed: positive for goods
            // going out, negative for goods coming back.
            decimal debitoNotas = 0m;
            decimal creditoNotasEmpresa = 0m;
            decimal creditoNotasFinancieroEmpresa = 0m;
            decimal debitoNotasFinancieroEmpresa = 0m;
            decimal creditoIvaFiscalArs = 0m;
            decimal creditoIvaNoFiscalArs = 0m;
            decimal debitoIvaFiscalArs = 0m;
            decimal debitoIvaNoFiscalArs = 0m;
            decimal costoMercaderiaDeltaArs = 0m;
            // Both maps ignore case, so "Efectivo" and "efectivo" share one entry, and the
            // spelling seen first is kept.
            var impactoPorMetodo = new Dictionary<string, MetodoPagoImpactoCaja>(StringComparer.OrdinalIgnoreCase);
            var impactoPorMoneda = new Dictionary<string, MonedaImpactoCaja>(StringComparer.OrdinalIgnoreCase);

            foreach (var fila in notasParaCalculo)
            {
                // Both comparisons ignore case. A null or unknown TipoNota matches neither and the
                // note is skipped.
                var esCredito = string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase);
                var esDebito = string.Equals(fila.TipoNota, "Debito", StringComparison.OrdinalIgnoreCase);
                if (!esCredito && !esDebito)
                {
                    continue;
                }

                // The absolute value keeps every bucket nonnegative; the sign is given by which
                // bucket receives the amount, not by the value itself.
                var montoArs = Math.Abs(GetNotaCreditoNetoArs(fila));
                if (montoArs <= 0m)
                {
                    continue;
                }

                // Pending notes are left out of the totals, the cost delta and the currency
                // impact. They still reach the payment-method block further down, because that
                // block does not check this flag.
                var esPendienteCaja = EsNotaPendienteCaja(fila.Estado);

                // A note with no item rows leaves itemsNota null, so both item-based steps skip
                // it.
                itemsPorNota.TryGetValue(fila.Id, out var itemsNota);
                // Tax stays zero unless one of the item branches sets it. For example, an item
                // with Importe 121 at AlicuotaIva 21 gives 121 - 121 / 1.21 = 21.
                decimal ivaNota = 0m;
                // Non-fiscal notes always reach the item calculation. A fiscal note reaches it
                // only when EmisorGeneraCreditoFiscal accepts the issuer's tax condition.
                if (fila.EsFiscalFlag == 0 || EmisorGeneraCreditoFiscal(fila.EmisorCondicionIva))
                {
                    if (fila.EsFiscalFlag != 0 &&
                        (TipoComprobanteSinCreditoFiscal(fila.TipoCbte) ||
                         string.Equals(fila.Letra?.Trim(), "C", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Fiscal notes whose voucher type gives no tax credit, or whose trimmed
                        // letter is "C" in any case, carry no tax. A null letter never matches.
                        ivaNota = 0m;
                    }
                    else if (itemsNota != null && itemsNota.Count > 0)
                    {
                        // Each item's tax is taken out of a tax-included Importe as Importe -
                        // Importe / (1 + AlicuotaIva / 100). Each item is
                        // rounded before summing, so the note total can differ by a few cents from
                        // rounding the sum once. The result is then converted to ARS with the
                        // note's own currency and rate.
                        ivaNota = ToArsMovimiento(
                            fila.MonedaId,
                            fila.MonedaCotizacion,
                            itemsNota.Sum(i => RoundCaja(i.Importe - (i.Importe / (1m + (i.AlicuotaIva / 100m))))));
                    }
                }

                // The cost is built from the stored item costs and is not scaled by the note's
                // currency rate.
                if (!esPendienteCaja && itemsNota != null && itemsNota.Count > 0)
                {
                    foreach (var item in itemsNota)
                    {
                        // Items with a null or nonpositive unit cost, or a nonpositive quantity,
                        // are skipped. For example, quantity 2 at cost 15.50 adds a rounded 31.00.
                        if (item.CostoUnitario is not > 0m || item.Cantidad <= 0m)
                        {
                            continue;
                        }

                        var costoMercaderiaItem = RoundCaja(item.Cantidad * item.CostoUnitario.Value);
                        // A debit note always adds cost. A credit note subtracts cost only for
                        // items marked to go back into stock.
                        if (esDebito)
                        {
                            costoMercaderiaDeltaArs += costoMercaderiaItem;
                        }
                        else if (item.ReingresarAlStock)
                        {
                            costoMercaderiaDeltaArs -= costoMercaderiaItem;
                        }
                    }
                }

                if (!esPendienteCaja)
                {
                    // The currency delta uses the note's Total in its own currency, not montoArs,
                    // and credit notes count whatever their credit mode. For example, a 500 USD
                    // credit note adds -500 under the USD display code.
                    var monedaNotaResumen = NormalizeCajaMoneda(fila.MonedaId);
                    var monedaNotaCodigo = CurrencyFormatter.GetDisplayCode(monedaNotaResumen);
                    if (!impactoPorMoneda.TryGetValue(monedaNotaCodigo, out var resumenMonedaNota))
                    {
                        resumenMonedaNota = new MonedaImpactoCaja
                        {
                            Moneda = monedaNotaCodigo,
                            TotalDelta = 0m
                        };
                        impactoPorMoneda[monedaNotaCodigo] = resumenMonedaNota;
                    }

                    resumenMonedaNota.TotalDelta = RoundCaja(resumenMonedaNota.TotalDelta + (esCredito ? -fila.Total : fila.Total));
                }

                // A credit note moves cash only when it was not applied to a sale as balance in
                // favour and its mode is neither "SaldoAFavor" nor "CuentaCorriente", both
                // compared without case.
                var afectaCajaPorCreditoNota =
                    esCredito &&
                    fila.SaldoAFavorEnVentaId == null &&
                    !string.Equals(fila.ModalidadCredito, "SaldoAFavor", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fila.ModalidadCredito, "CuentaCorriente", StringComparison.OrdinalIgnoreCase);

                // If the parser yields no payments but the text is not blank, the whole trimmed
                // text becomes one payment for the note's full Total.
                var pagosNota = MetodoPagoParser.Parse(fila.MetodoPago);
                if (pagosNota.Count == 0 &&
                    !string.IsNullOrWhiteSpace(fila.MetodoPago))
                {
                    pagosNota = new List<PagoDetalle>
                    {
                        new PagoDetalle { Metodo = fila.MetodoPago.Trim(), Monto = fila.Total }
                    };
                }

                // Debit notes always reach this loop, but credit notes only when they move cash.
                // Each payment is converted with the note's own currency and rate, and credits are
                // negated. For example, a 1000 ARS cash refund adds one movement and -1000 to that
                // method.
                if (esDebito || afectaCajaPorCreditoNota)
                {
                    foreach (var pago in pagosNota)
                    {
                        if (string.IsNullOrWhiteSpace(pago.Metodo))
                        {
                            continue;
                        }

                        var deltaMetodo = ToArsMovimiento(fila.MonedaId, fila.MonedaCotizacion, pago.Monto);
                        if (afectaCajaPorCreditoNota)
                        {
                            deltaMetodo = -deltaMetodo;
                        }
                        // The key is the trimmed method name, so payments that differ only in
                        // spacing or case land in one entry.
                        if (!impactoPorMetodo.TryGetValue(pago.Metodo.Trim(), out var resumenMetodo))
                        {
                            resumenMetodo = new MetodoPagoImpactoCaja
                            {
                                MetodoPago = pago.Metodo.Trim(),
                                CantidadMovimientos = 0,
                                TotalDelta = 0m
                            };
                            impactoPorMetodo[resumenMetodo.MetodoPago] = resumenMetodo;
                        }

                        // The count rises once per payment line, not once per note, so a note
                        // split over two methods adds one to each of them.
                        resumenMetodo.CantidadMovimientos++;
                        resumenMetodo.TotalDelta = RoundCaja(resumenMetodo.TotalDelta + deltaMetodo);
                    }
                }

                // Only notes that are not pending reach the four buckets, and EsFiscalFlag decides
                // whether each goes to the fiscal or the non-fiscal side.
                if (!esPendienteCaja)
                {
                    var notaEsFiscal = fila.EsFiscalFlag != 0;
                    if (esCredito)
                    {
                        if (notaEsFiscal)
                        {
                            creditoNotasFinancieroEmpresa += montoArs;
                            creditoIvaFiscalArs += ivaNota;
                        }
                        else
                        {
                            creditoNotasEmpresa += montoArs;
                            creditoIvaNoFiscalArs += ivaNota;
                        }
                    }
                    else if (notaEsFiscal)
                    {
                        debitoNotasFinancieroEmpresa += montoArs;
                        debitoIvaFiscalArs += ivaNota;
                    }
                    else
                    {
                        debitoNotas += montoArs;
                        debitoIvaNoFiscalArs += ivaNota;
                    }
                }
            }

            // Every total is rounded once more at the end. The method list is sorted by name. A
            // currency whose delta lies within 0.0005 of zero is dropped; for example, a 100 USD
            // debit and a 100 USD credit cancel out and USD is omitted.
            return new NotasCajaResumen(
                RoundCaja(creditoNotasFinancieroEmpresa),
                RoundCaja(creditoNotasEmpresa),
                RoundCaja(debitoNotasFinancieroEmpresa),
                RoundCaja(debitoNotas))
            {
                CreditoIvaFiscalArs = RoundCaja(creditoIvaFiscalArs),
                CreditoIvaNoFiscalArs = RoundCaja(creditoIvaNoFiscalArs),
                DebitoIvaFiscalArs = RoundCaja(debitoIvaFiscalArs),
                DebitoIvaNoFiscalArs = RoundCaja(debitoIvaNoFiscalArs),
                CostoMercaderiaDeltaArs = RoundCaja(costoMercaderiaDeltaArs),
                ImpactosPorMetodoPago = impactoPorMetodo.Values
                    .Where(x => Math.Abs(x.TotalDelta) > 0.0005m || x.CantidadMovimientos > 0)
                    .OrderBy(x => x.MetodoPago, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ImpactosPorMoneda = impactoPorMoneda.Values
                    .Where(x => Math.Abs(x.TotalDelta) > 0.0005m)
                    .OrderBy(x => x.Moneda, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }
        /// <summary>
        /// Movements are returned newest first, with display-ready dates and, for "Desperdicio"
        /// movements only, a joined item description. The returned list holds only the ids, names
        /// and amounts selected here.
        /// </summary>
        private async Task<List<CajaMovimientoResumen>> GetCajaMovimientoResumenesAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int? usuarioId,
            long? cajaSesionId,
            int? sucursalId,
            CancellationToken cancellationToken)
        {
            // This schema step runs before any query on the caja tables.
            await EnsureCajaSchemaAsync(cancellationToken);
            var (fechaDesdeSql, fechaHastaSql) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);

            // The engine name is compared without case. Under SQLite, both sides go through
            // julianday so the values are compared as points in time rather than as text; other
            // engines compare the column directly.
            var condicionFecha = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "julianday(cm.Fecha) BETWEEN julianday(@Desde) AND julianday(@Hasta)"
                : "cm.Fecha BETWEEN @Desde AND @Hasta";

            // A given session id turns off the date filter, so every movement of that session is
            // returned whatever its date, and each null filter is ignored. The inner join drops
            // movements that have no matching session. The branch falls back from movement to
            // session and then to 1; the entity name falls back from free text to employee to
            // supplier.
            var sql = $@"
                SELECT
                    cm.Id,
                    cm.CajaSesionId,
                    COALESCE(cs.UsuarioId, 0) AS UsuarioCajaId,
                    COALESCE(u.Username, '') AS UsuarioCajaNombre,
                    COALESCE(cm.SucursalId, cs.SucursalId, 1) AS SucursalId,
                    COALESCE(cm.SucursalNombre, cs.SucursalNombre, '') AS SucursalNombre,
                    COALESCE(cs.TerminalId, '') AS TerminalId,
                    COALESCE(cs.TerminalNombre, '') AS TerminalNombre,
                    cm.Fecha,
                    cm.Tipo,
                    COALESCE(cm.CategoriaNombre, cc.Nombre, '') AS CategoriaNombre,
                    cm.Metodo,
                    cm.MonedaId,
                    cm.MonedaCotizacion,
                    cm.Monto,
                    cm.Observacion,
                    cm.ReferenciaExterna,
                    cm.CreadoPorUsuarioId,
                    cm.CreadoPorUsuarioNombre,
                    COALESCE(cm.EntidadNombreLibre, cm.EmpleadoNombre, p.Nombre, '') AS EntidadNombre,
                    (SELECT COUNT(1) FROM CajaMovimientoItems cmi WHERE cmi.CajaMovimientoId = cm.Id) AS CantidadItems
                FROM CajaMovimientos cm
                JOIN CajaSesiones cs ON cs.Id = cm.CajaSesionId
                LEFT JOIN Usuarios u ON u.Id = cs.UsuarioId
                LEFT JOIN CajaCategorias cc ON cc.Id = cm.CategoriaId
                LEFT JOIN Proveedores p ON p.Id = cm.ProveedorId
                WHERE (@CajaSesionId IS NOT NULL OR {condicionFecha})
                  AND (@UsuarioId IS NULL OR cs.UsuarioId = @UsuarioId)
                  AND (@SucursalId IS NULL OR COALESCE(cm.SucursalId, cs.SucursalId, 1) = @SucursalId)
                  AND (@CajaSesionId IS NULL OR cm.CajaSesionId = @CajaSesionId)
                ORDER BY cm.Fecha DESC, cm.Id DESC;";

            var raws = await QueryReadAsync<CajaMovimientoResumenRaw>(
                sql,
                new
                {
                    Desde = fechaDesdeSql,
                    Hasta = fechaHastaSql,
                    UsuarioId = usuarioId,
                    SucursalId = sucursalId,
                    CajaSesionId = cajaSesionId
                },
                cancellationToken,
                nameof(GetCajaMovimientoResumenesAsync));
            // MonedaId is normalized for display, but MontoArs is computed from the raw currency
            // and rate. A blank entity name becomes null.
            var movimientos = raws.Select(r => new CajaMovimientoResumen
            {
                Id = r.Id,
                CajaSesionId = r.CajaSesionId,
                UsuarioCajaId = r.UsuarioCajaId,
                UsuarioCajaNombre = r.UsuarioCajaNombre,
                SucursalId = r.SucursalId,
                SucursalNombre = r.SucursalNombre,
                TerminalId = r.TerminalId,
                TerminalNombre = r.TerminalNombre,
                Fecha = r.Fecha,
                Tipo = r.Tipo,
                CategoriaNombre = r.CategoriaNombre,
                Metodo = r.Metodo,
                MonedaId = NormalizeCajaMoneda(r.MonedaId),
                Monto = r.Monto,
                MontoArs = ToArsMovimiento(r.MonedaId, r.MonedaCotizacion, r.Monto),
                Observacion = r.Observacion,
                EntidadNombre = string.IsNullOrWhiteSpace(r.EntidadNombre) ? null : r.EntidadNombre,
                ReferenciaExterna = r.ReferenciaExterna,
                CreadoPorUsuarioId = r.CreadoPorUsuarioId,
                CreadoPorUsuarioNombre = r.CreadoPorUsuarioNombre,
                CantidadItems = r.CantidadItems
            }).ToList();

            foreach (var mov in movimientos)
            {
                // Dates are replaced with their display form only after every row has been mapped.
                mov.Fecha = NormalizeCajaDateForDisplay(mov.Fecha);
            }

            // Only "Desperdicio" movements get item details, and their items are read in one query
            // for all of them.
            var desperdicioMovimientoIds = movimientos
                .Where(m => string.Equals(m.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Id)
                .Distinct()
                .ToArray();

            if (desperdicioMovimientoIds.Length > 0)
            {
                var itemsRaw = await QueryReadAsync<CajaMovimientoItem>(
                    @"SELECT cmi.Id,
                             cmi.CajaMovimientoId,
                             cmi.ProductoId,
                             p.NumeroSucursal AS ProductoNumeroSucursal,
                             cmi.Articulo,
                             cmi.Variante1,
                             cmi.Variante2,
                             cmi.Cantidad,
                             cmi.CostoUnitarioSnapshot,
                             cmi.CostoTotal,
                             cmi.VentaPorPeso,
                             cmi.UnidadMedida
                      FROM CajaMovimientoItems cmi
                      LEFT JOIN Productos p ON p.Id = cmi.ProductoId
                      WHERE cmi.CajaMovimientoId IN @Ids
                      ORDER BY cmi.Id;",
                    new { Ids = desperdicioMovimientoIds },
                    cancellationToken,
                    nameof(GetCajaMovimientoResumenesAsync));
                // The items of each movement are formatted in Id order and joined with " | ".
                var itemsPorMovimiento = itemsRaw
                    .GroupBy(i => i.CajaMovimientoId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(" | ", g.Select(FormatearDetalleMovimientoItem)));

                foreach (var mov in movimientos)
                {
                    // Movements with no items, or only blank details, keep whatever DetalleItems
                    // value they already had.
                    if (itemsPorMovimiento.TryGetValue(mov.Id, out var detalles) &&
                        !string.IsNullOrWhiteSpace(detalles))
                    {
                        mov.DetalleItems = detalles;
                    }
                }
            }

            return movimientos;
        }


        /// <summary>
        /// The text is the article name, or "Producto" when the name is blank, then the quantity,
        /// then " - N° n". The variant summary is added only when variants are enabled and the
        /// summary is not "Sin variantes"; its labels are requested with no product. The branch
        /// product number is preferred when positive, otherwise ProductoId is used, and the number
        /// is shown only if it is positive. The final Trim removes the space left before an empty
        /// quantity.
        /// </summary>
        private static string FormatearDetalleMovimientoItem(CajaMovimientoItem item)
        {
            var detalle = string.IsNullOrWhiteSpace(item.Articulo) ? "Producto" : item.Articulo.Trim();
            var varianteResumen = VariantModeHelper.GetVariantSummary(
                VariantModeHelper.GetAttribute1Label((Producto?)null),
                item.Variante1,
                VariantModeHelper.GetAttribute2Label((Producto?)null),
                item.Variante2);
            if (VariantModeHelper.AreVariantsEnabled() &&
                !string.Equals(varianteResumen, "Sin variantes", StringComparison.OrdinalIgnoreCase))
            {
                detalle = $"{detalle} - {varianteResumen}";
            }

            var cantidad = FormatearCantidadMovimientoItem(item);
            var productoNumero = item.ProductoNumeroSucursal.GetValueOrDefault() > 0
                ? item.ProductoNumeroSucursal
                : (item.ProductoId.HasValue ? item.ProductoId.Value : (long?)null);
            var numeroProductoResumen = productoNumero.GetValueOrDefault() > 0 ? $" - N° {productoNumero}" : string.Empty;
            return $"{detalle} {cantidad}{numeroProductoResumen}".Trim();
        }

        /// <summary>
        /// Weighed items use PesoHelper's own suffix. Other items get the number without a suffix,
        /// followed by the trimmed unit, or "u" when the unit is blank.
        /// </summary>
        private static string FormatearCantidadMovimientoItem(CajaMovimientoItem item)
        {
            if (item.VentaPorPeso)
            {
                return PesoHelper.Format(item.Cantidad, ventaPorPeso: true, incluirSufijo: true);
            }

            var numero = PesoHelper.Format(item.Cantidad, ventaPorPeso: false, incluirSufijo: false);
            var unidad = string.IsNullOrWhiteSpace(item.UnidadMedida) ? "u" : item.UnidadMedida.Trim();
            return $"{numero}{unidad}";
        }

        /// <summary>
        /// Sale totals are the starting point, and note deltas are added onto them by trimmed
        /// method name, compared without regard to case. Two sales rows whose names differ only in
        /// case or spacing are added into one line.
        /// </summary>
        private static List<MetodoPagoTotal> MergeMetodoPagoTotalesCaja(
            IReadOnlyCollection<MetodoPagoTotal> ventas,
            IReadOnlyCollection<MetodoPagoImpactoCaja> notas)
        {
            // Every entry is a new object built here, so adding to it never changes the caller's
            // sales rows.
            var totales = new Dictionary<string, MetodoPagoTotal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in ventas)
            {
                if (string.IsNullOrWhiteSpace(venta.MetodoPago))
                {
                    continue;
                }

                var metodo = venta.MetodoPago.Trim();
                if (totales.TryGetValue(metodo, out var existente))
                {
                    existente.Total += venta.Total;
                    existente.Cantidad += venta.Cantidad;
                    continue;
                }

                totales[metodo] = new MetodoPagoTotal
                {
                    MetodoPago = metodo,
                    Total = venta.Total,
                    Cantidad = venta.Cantidad
                };
            }

            // A note can create a line for a method that had no sales. For example, sales of
            // Efectivo 1000 in 3 operations plus a note delta of -200 in one movement give 800 and
            // 4.
            foreach (var notaImpacto in notas)
            {
                if (string.IsNullOrWhiteSpace(notaImpacto.MetodoPago))
                {
                    continue;
                }

                var metodo = notaImpacto.MetodoPago.Trim();
                if (!totales.TryGetValue(metodo, out var resumenMetodo))
                {
                    resumenMetodo = new MetodoPagoTotal
                    {
                        MetodoPago = metodo,
                        Total = 0m,
                        Cantidad = 0
                    };
                    totales[metodo] = resumenMetodo;
                }

                resumenMetodo.Total += notaImpacto.TotalDelta;
                resumenMetodo.Cantidad += notaImpacto.CantidadMovimientos;
            }

            // A line is kept when its total is not near zero or its count is positive. Lines are
            // sorted by size of total, largest first, so a large refund ranks as high as a large
            // sale; ties are broken by name.
            return totales.Values
                .Where(v => Math.Abs(v.Total) > 0.0005m || v.Cantidad > 0)
                .OrderByDescending(v => Math.Abs(v.Total))
                .ThenBy(v => v.MetodoPago, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sales and note impacts are keyed by CurrencyFormatter.GetDisplayCode, so two spellings
        /// that map to the same code are added into one line. Each line is a new object, so the
        /// inputs are not changed.
        /// </summary>
        private static List<MonedaTotal> MergeMonedaTotalesCaja(
            IReadOnlyCollection<MonedaTotal> ventas,
            IReadOnlyCollection<MonedaImpactoCaja> notas)
        {
            var totales = new Dictionary<string, MonedaTotal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in ventas)
            {
                var moneda = CurrencyFormatter.GetDisplayCode(venta.Moneda);
                if (totales.TryGetValue(moneda, out var existente))
                {
                    existente.Total += venta.Total;
                    continue;
                }

                totales[moneda] = new MonedaTotal
                {
                    Moneda = moneda,
                    Total = venta.Total
                };
            }

            // A note currency with no sales gets a new line starting at zero before its delta is
            // added.
            foreach (var notaImpacto in notas)
            {
                var moneda = CurrencyFormatter.GetDisplayCode(notaImpacto.Moneda);
                if (!totales.TryGetValue(moneda, out var resumenMoneda))
                {
                    resumenMoneda = new MonedaTotal
                    {
                        Moneda = moneda,
                        Total = 0m
                    };
                    totales[moneda] = resumenMoneda;
                }

                resumenMoneda.Total += notaImpacto.TotalDelta;
            }

            // Unlike the method merge, a line is dropped whenever its total is within 0.0005 of
            // zero, even if it had sales; lines are sorted alphabetically by currency code.
            return totales.Values
                .Where(v => Math.Abs(v.Total) > 0.0005m)
                .OrderBy(v => v.Moneda, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
