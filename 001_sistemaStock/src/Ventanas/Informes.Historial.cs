/*
 * Handles the history (Historial) view of the reports control: paging, sorting, filtering, totals
 * and row building. The paging buttons pass the first or last row of the current page, with a
 * direction, as the anchor for BuscarHistorialAsync. Resizing the page or sorting passes no
 * anchor. The fields _historialPage, _isLoadingHistorial, _historialExportCts and the sort key and
 * direction are shared by the computed Can* and summary properties, and NotifyHistorialPaging must
 * be called after they change so bindings refresh. HistorialTotals supplies the amounts that
 * CreateHistorialItem places on each row. HistorialAmount and MatchesHistorial then test those
 * rows against a HistorialFilter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Reads only the notas source for charts, with an empty filter and no snapshot, ordered by
        /// FechaHora, and reuses the export reader instead of the paged search.
        /// </summary>
        private async Task<List<VentaHistorialItem>> ReadNotasParaGraficosAsync(
            DateTime desde,
            DateTime hasta,
            CancellationToken token = default)
        {
            // The positional flag after "FechaHora" is passed through to HistorialQuery as given.
            var query = new HistorialQuery(
                desde,
                hasta,
                new HistorialFilter(),
                "FechaHora",
                true,
                Snapshot: null,
                Sources: HistorialSources.Notas);

            return await ReadHistorialExportAsync(query, token);
        }

        public int HistorialPageSize
        {
            get => _historialPageSize;
            set
            {
                // Clamps before notifying, so a binding reads the stored value: 0 becomes 1 and
                // 500 becomes 200.
                _historialPageSize = Math.Clamp(value, 1, 200);
                OnProp(nameof(HistorialPageSize));
            }
        }

        /// <summary>
        /// A running load or an export still holding its cancellation source blocks paging, sorting
        /// and page-size changes.
        /// </summary>
        public bool CanUseHistorial => !_isLoadingHistorial && _historialExportCts == null;

        /// <summary>
        /// FirstRow is the position of the first shown row, so any value above 1 means earlier rows
        /// exist. A null page lifts the comparison to null, which counts as false.
        /// </summary>
        public bool CanPreviousHistorialPage => CanUseHistorial && _historialPage?.FirstRow > 1;

        public bool CanNextHistorialPage => CanUseHistorial && HistorialTieneSiguiente(_historialPage);

        /// <summary>
        /// With FirstRow 51, 25 rows and TotalCount 100, the last shown position is 75, which is
        /// below 100, so a next page exists. An empty page always returns false, even when
        /// TotalCount is positive.
        /// </summary>
        internal static bool HistorialTieneSiguiente(HistorialPage? page)
        {
            return page is not null
                && page.Rows.Count > 0
                && page.FirstRow + page.Rows.Count - 1 < page.TotalCount;
        }

        /// <summary>
        /// With FirstRow 1, 50 rows and TotalCount 120 this shows "Mostrando 1–50 de 120". A null
        /// page or a zero total falls to "Sin documentos".
        /// </summary>
        public string HistorialPageSummary => _historialPage?.TotalCount > 0
            ? $"Mostrando {_historialPage.FirstRow:N0}–{_historialPage.FirstRow + _historialPage.Rows.Count - 1:N0} de {_historialPage.TotalCount:N0}"
            : "Sin documentos";

        /// <summary>
        /// The four properties are computed and have no setters, so they only refresh when this
        /// runs after the page, loading flag or export source changes.
        /// </summary>
        private void NotifyHistorialPaging()
        {
            OnProp(nameof(CanUseHistorial));
            OnProp(nameof(CanPreviousHistorialPage));
            OnProp(nameof(CanNextHistorialPage));
            OnProp(nameof(HistorialPageSummary));
        }

        private async void PreviousHistorialPage_Click(object sender, RoutedEventArgs e)
        {
            // The guard is checked again here because the handler can run before bindings have
            // re-evaluated the button state.
            if (!CanPreviousHistorialPage)
            {
                return;
            }

            // Anchors on the first row of the current page and asks for the rows before it,
            // keeping the current filter.
            await BuscarHistorialAsync(_historialPage!.Rows.First(), before: true, keepFilter: true, reason: "PreviousHistorialPage_Click");
        }

        private async void NextHistorialPage_Click(object sender, RoutedEventArgs e)
        {
            if (!CanNextHistorialPage)
            {
                return;
            }

            // CanNextHistorialPage already requires at least one row, so Last() has an element to
            // return. The last row is the anchor for the rows after it.
            await BuscarHistorialAsync(_historialPage!.Rows.Last(), before: false, keepFilter: true, reason: "NextHistorialPage_Click");
        }

        private async void HistorialPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the control is loaded, such as the initial
            // combo value, and any change made while a load or export runs.
            if (!IsLoaded || !CanUseHistorial)
            {
                return;
            }

            // A new page size restarts the search with no anchor.
            await BuscarHistorialAsync(null, reason: "HistorialPageSize_SelectionChanged");
        }

        private async void Historial_Sorting(object? sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid's built-in in-memory sort, because the
            // order is applied by a new query instead.
            e.Handled = true;
            // An ascending column turns descending, and any other state, including an unsorted
            // column, turns ascending, so the first click sorts ascending.
            await SortHistoryAsync(
                e.Column,
                e.Column.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending);
        }

        private async Task SortHistoryAsync(DataGridColumn column, ListSortDirection direction)
        {
            if (!CanUseHistorial)
            {
                return;
            }

            // Only columns with a layout key can be sorted, and that key is what is stored as the
            // sort key for the query.
            var key = DataGridLayoutBehavior.GetColumnLayoutKey(column);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Both sort fields are set before the search starts, so the query built inside
            // BuscarHistorialAsync sees the new order. Passing no anchor restarts from the first
            // page.
            _historialSortDescending = direction == ListSortDirection.Descending;
            _historialSortKey = key;
            await BuscarHistorialAsync(null, keepFilter: true, reason: "SortHistoryAsync");
        }

        /// <summary>
        /// Reports whether the query differs from the default state, for example to choose which
        /// empty-result message to show. Dates are compared by day only, so a different time on the
        /// same day does not count.
        /// </summary>
        internal static bool HistorialTieneFiltrosElegidos(HistorialQuery query, DateTime desdeDefault, DateTime hastaDefault)
        {
            if (query is null)
            {
                return false;
            }

            var filter = query.Filter;
            bool hayChecksOFiltrosFijos =
                query.Desde.Date != desdeDefault.Date ||
                query.Hasta.Date != hastaDefault.Date ||
                filter.VentaId.HasValue ||
                filter.VentaOrigenId.HasValue ||
                filter.RemitoOrigenId.HasValue ||
                EsFiltroElegido(filter.Metodo) ||
                EsFiltroElegido(filter.Fiscal) ||
                EsFiltroElegido(filter.Vendedor) ||
                !string.IsNullOrWhiteSpace(filter.Numero) ||
                !string.IsNullOrWhiteSpace(filter.Cliente) ||
                filter.Minimo.HasValue ||
                filter.Maximo.HasValue ||
                filter.SoloConProblemaAfip;

            // Moneda counts only when it is "ARS" or "USD", so any other value is treated as no
            // currency filter.
            if (!hayChecksOFiltrosFijos)
            {
                hayChecksOFiltrosFijos =
                    filter.Moneda is "ARS" or "USD";
            }

            // El combo de comprobante usa "Todas" como valor neutro, no como filtro.
            return hayChecksOFiltrosFijos || (!string.IsNullOrWhiteSpace(filter.TipoFactura) && filter.TipoFactura != "Todas");
        }

        private async void IrAVentasDesdeHistorialVacio_Click(object sender, RoutedEventArgs e)
        {
            // Prefers the window that hosts this control and falls back to the application main
            // window. Nothing happens when neither is a MainWindow.
            if ((Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow) is MainWindow mw)
                await mw.AbrirVentasAsync();
        }

        /// <summary>
        /// Takes a snapshot of the current controls and of the temporary id filters into a new
        /// filter object.
        /// </summary>
        private HistorialFilter CaptureHistorialFilter()
        {
            // Typed client text filters only when a real Cliente with Id above 0 is selected, so
            // free text without a selection is ignored. Amounts that do not parse become null,
            // which means no bound.
            return new HistorialFilter
            {
                VentaId = _ventaIdFiltroTemporal,
                VentaOrigenId = _ventaOrigenIdFiltroTemporal,
                RemitoOrigenId = _remitoOrigenIdFiltroTemporal,
                Moneda = _monedaActual,
                Metodo = cmbMetodoPagoHistorial.SelectedItem as string,
                Numero = txtBuscarNumero.Text.Trim(),
                Cliente = txtCliente.SelectedItem is Cliente { Id: > 0 } ? txtCliente.Text.Trim() : "",
                Fiscal = (cmbFiscal.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                TipoFactura = (cmbTipoFactura.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                Vendedor = (cmbVendedorHistorial.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                Minimo = NumberParsingHelper.TryParseDecimalFlexible(txtMontoMin.Text, out var min) ? min : null,
                Maximo = NumberParsingHelper.TryParseDecimalFlexible(txtMontoMax.Text, out var max) ? max : null,
                SoloConProblemaAfip = _soloComprobantesConProblema
            };
        }

        /// <summary>
        /// Any view other than "USD" returns TotalPesos whatever the sale currency. A USD view
        /// returns null for non-USD sales and for USD sales with no resolvable rate.
        /// MatchesHistorial drops such rows when a minimum or maximum is set.
        /// </summary>
        internal static decimal? HistorialAmount(VentaHistorialItem item, string moneda)
        {
            if (moneda != "USD")
            {
                return item.TotalPesos;
            }

            if (!SaleAmountsHelper.IsUsd(item.MonedaVenta))
            {
                return null;
            }

            var cotizacion = CotizacionHistoricaDocumento.TryResolver(item.MonedaVenta, item.Cotizacion);
            return cotizacion.HasValue
                ? CurrencyHelper.ConvertAmount(item.TotalPesos, "USD", cotizacion.Value)
                : null;
        }

        /// <summary>Compara el N° fiscal buscado ("1", "0001", "0001-00000001") con el display ("0001-00000001"). El punto de venta es opcional.</summary>
        internal static bool MatchesNumeroFiscal(string? display, string typed)
        {
            // Typed "1" matches display "0001-00000001" because the numbers are equal and no point
            // of sale was typed. Typed "2-1" fails because point of sale 2 is not 1.
            if (!TrySplitNumeroFiscal(display, out var ptoDisplay, out var numDisplay))
            {
                return false;
            }

            if (!TrySplitNumeroFiscal(typed, out var ptoTipeado, out var numTipeado))
            {
                return false;
            }

            if (numTipeado != numDisplay)
            {
                return false;
            }

            return !ptoTipeado.HasValue || ptoTipeado == ptoDisplay;
        }

        /// <summary>Separa el N° fiscal en punto de venta (null si no viene) y número. Falso si no es un N° válido.</summary>
        private static bool TrySplitNumeroFiscal(string? text, out int? puntoVenta, out long numero)
        {
            puntoVenta = null;
            numero = 0;
            // Spaces are removed and only the first hyphen splits. NumberStyles.None rejects signs
            // and separators, so "-5" fails on its empty left part.
            var t = (text ?? string.Empty).Replace(" ", string.Empty);
            int guion = t.IndexOf('-');
            string numStr;
            if (guion >= 0)
            {
                if (!int.TryParse(t[..guion], NumberStyles.None, CultureInfo.InvariantCulture, out var pv))
                {
                    return false;
                }
                puntoVenta = pv;
                numStr = t[(guion + 1)..];
            }
            else
            {
                numStr = t;
            }
            // A number must be above zero, so "0" and "0001-0" are not valid.
            return long.TryParse(numStr, NumberStyles.None, CultureInfo.InvariantCulture, out numero) && numero > 0;
        }

        /// <summary>
        /// Runs each check in turn and returns false at the first one that fails. True means the
        /// item passed every active filter.
        /// </summary>
        internal static bool MatchesHistorial(VentaHistorialItem item, HistorialFilter filter)
        {
            if (filter.SoloConProblemaAfip && !item.Pendiente)
            {
                return false;
            }

            // A venta-origin filter keeps only remitos tied to that venta, or remitos whose own id
            // equals RemitoOrigenId. The plain VentaId filter applies only when no origin filter
            // is set, and it excludes notas.
            if (filter.VentaOrigenId.HasValue)
            {
                if (!item.EsRemito || (item.VentaOrigenId != filter.VentaOrigenId && item.RemitoId != filter.RemitoOrigenId))
                {
                    return false;
                }
            }
            else if (filter.VentaId.HasValue && (item.VentaId != filter.VentaId.Value || item.EsNota))
            {
                return false;
            }

            if (filter.Moneda == "USD" && !item.MonedaVenta.Equals("USD", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The peso filter also accepts "PES" as a peso code. Any Moneda other than "USD" or
            // "ARS" applies no currency restriction.
            if (filter.Moneda == "ARS"
                && !item.MonedaVenta.Equals("ARS", StringComparison.OrdinalIgnoreCase)
                && !item.MonedaVenta.Equals("PES", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var metodo = filter.Metodo;
            var tipo = filter.Fiscal;
            var tipoFactura = filter.TipoFactura;
            var vendedor = filter.Vendedor;
            var num = filter.Numero;
            var cliente = filter.Cliente;

            // When Fiscal is "Presupuestos" it takes precedence, and the fiscal, no-fiscal and
            // remito flags stay false.
            var factura = string.Equals(tipoFactura, "Notas", StringComparison.OrdinalIgnoreCase);
            var presupuesto = string.Equals(tipo, "Presupuestos", StringComparison.OrdinalIgnoreCase);
            var fiscal = !presupuesto && string.Equals(tipo, "Fiscal", StringComparison.OrdinalIgnoreCase);
            var noFiscal = !presupuesto && string.Equals(tipo, "No Fiscal", StringComparison.OrdinalIgnoreCase);
            var remito = !presupuesto && string.Equals(tipo, "Remitos", StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(metodo) && metodo != "Todos")
            {
                if (string.IsNullOrWhiteSpace(item.MetodoPago))
                {
                    return false;
                }

                // MetodoPago can hold a JSON array of payments, and the item passes if any payment
                // has the chosen method. Malformed JSON excludes the item instead of throwing.
                if (item.MetodoPago.TrimStart().StartsWith("["))
                {
                    try
                    {
                        var pagos = JsonSerializer.Deserialize<List<PagoDetalle>>(item.MetodoPago);
                        if (pagos is null || !pagos.Any(p => string.Equals(p.Metodo, metodo, StringComparison.OrdinalIgnoreCase)))
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else if (!string.Equals(item.MetodoPago, metodo, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // The number matches as a substring of the internal number or as a fiscal number.
            // Otherwise only ventas listed in PointPaymentVentaIds are kept, never notas or
            // remitos.
            if (!string.IsNullOrWhiteSpace(num)
                && !item.NumeroInterno.Contains(num, StringComparison.OrdinalIgnoreCase)
                && !MatchesNumeroFiscal(item.NumeroFiscalDisplay, num))
            {
                // Venta vinculada al link de cobro para clientes: se localiza también por su N° (precarga desde "Links de pago QR").
                if (filter.PointPaymentVentaIds?.Contains(item.VentaId) != true || item.EsNota || item.EsRemito)
                    return false;
            }
            if (!string.IsNullOrWhiteSpace(cliente))
            {
                // Extraer parte textual y posible ID numérico si el string formatea "Nombre - ID"
                string clienteBusqueda = cliente;
                string? idStr = null;
                // Splits at the last hyphen: "Juan Perez - 20123" searches name "Juan Perez" and
                // document "20123". A name that itself contains a hyphen is split as well.
                int indexOfGuion = cliente.LastIndexOf('-');
                if (indexOfGuion >= 0)
                {
                    clienteBusqueda = cliente.Substring(0, indexOfGuion).Trim();
                    idStr = cliente.Substring(indexOfGuion + 1).Trim();
                }

                // Either a name hit or a document hit is enough to keep the item.
                bool encontradoCliente = false;

                // Buscar por Nombre / Razón Social
                if (!string.IsNullOrWhiteSpace(item.Cliente) && item.Cliente.Contains(clienteBusqueda, StringComparison.OrdinalIgnoreCase))
                {
                    encontradoCliente = true;
                }

                // Alternativamente buscar por Documento usando el ID extraído
                if (!string.IsNullOrWhiteSpace(idStr))
                {
                    if (item.NroDocReceptor?.ToString().Contains(idStr) == true)
                    {
                        encontradoCliente = true;
                    }
                }
                else
                {
                    // Fallback: buscar el string entero por si usaron exactamente el formato "xxx99999999" o CUIT/DNI puro
                    if (item.NroDocReceptor?.ToString().Contains(cliente) == true)
                    {
                        encontradoCliente = true;
                    }
                }

                if (!encontradoCliente)
                {
                    return false;
                }
            }

            var esFiscal = item.TipoCbteAfip is not null;
            var esPresup = item.EsPresupuesto;

            // "Remitos" keeps only remitos. "Presupuestos", "Fiscal" and "No Fiscal" exclude
            // remitos, and any other value leaves them in.
            if (remito)
            {
                if (!item.EsRemito)
                {
                    return false;
                }
            }
            else if (item.EsRemito && (presupuesto || fiscal || noFiscal))
            {
                return false;
            }

            // An item is fiscal when it has an AFIP voucher type, and presupuestos never count as
            // fiscal.
            if (presupuesto)
            {
                if (!esPresup)
                {
                    return false;
                }
            }
            else
            {
                if (fiscal && (!esFiscal || esPresup))
                {
                    return false;
                }

                if (noFiscal && esFiscal)
                {
                    return false;
                }
            }

            // Under "Fiscal", "Notas" keeps only items EsNotaCreditoODebito accepts, and any other
            // value except "Todas" must equal the fiscal letter.
            if (fiscal)
            {
                if (factura)
                {
                    if (!EsNotaCreditoODebito(item))
                    {
                        return false;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(tipoFactura)
                    && !string.Equals(tipoFactura, "Todas", StringComparison.OrdinalIgnoreCase))
                {
                    var letra = item.LetraFiscal;
                    if (string.IsNullOrWhiteSpace(letra)
                        || !string.Equals(letra, tipoFactura, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            else if (!presupuesto && !string.IsNullOrWhiteSpace(tipoFactura) && !string.Equals(tipoFactura, "Todas", StringComparison.OrdinalIgnoreCase))
            {
                // Outside the fiscal and presupuesto cases the letter comes from the nota first,
                // then from the fiscal letter, and an item with no letter is excluded.
                var letra = item.NotaLetra ?? item.LetraFiscal;
                if (string.IsNullOrWhiteSpace(letra)
                    || !string.Equals(letra, tipoFactura, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // The vendedor must equal the display name exactly, ignoring case, and not just
            // contain it.
            if (!string.IsNullOrWhiteSpace(vendedor)
                && vendedor != "Todos"
                && !string.Equals(item.VendedorDisplay, vendedor, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The amount is taken in the filter's currency. When a bound is set, a missing amount
            // excludes the item, and both bounds are inclusive.
            var montoFiltro = HistorialAmount(item, filter.Moneda);
            if ((filter.Minimo.HasValue || filter.Maximo.HasValue) && !montoFiltro.HasValue)
            {
                return false;
            }

            if (filter.Minimo.HasValue && montoFiltro!.Value < filter.Minimo.Value)
            {
                return false;
            }

            if (filter.Maximo.HasValue && montoFiltro!.Value > filter.Maximo.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the peso total net of saldo a favor, the amount in the document's own currency,
        /// and a flag for USD documents that have no usable rate.
        /// </summary>
        internal static (decimal Total, decimal Credito, bool SinCotizacionUsd) HistorialTotals(
            HistorialVentaDto r,
            HistorialImportesResumen? importes)
        {
            // Every intermediate figure uses two decimals rounded away from zero, so 0.125 becomes
            // 0.13.
            static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

            var esUsd = SaleAmountsHelper.IsUsd(r.MonedaId);
            decimal? cotizUsd = esUsd
                ? CotizacionHistoricaDocumento.TryResolver(r.MonedaId, r.MonedaCotizacion)
                : null;
            // A USD total is converted to pesos with the resolved rate. Without a rate the total
            // is 0 and the figures below fill it in.
            var total = Round2(esUsd
                ? (cotizUsd is { } cotizacion ? r.TotalFinal * cotizacion : 0m)
                : r.TotalFinal);
            var monedaNoEsPesos = !r.MonedaId.Equals("ARS", StringComparison.OrdinalIgnoreCase)
                && !r.MonedaId.Equals("PES", StringComparison.OrdinalIgnoreCase);
            // USD uses the resolved rate or 0. Other currencies use the stored rate, or 1 when
            // none is stored.
            var tcAplicable = esUsd
                ? cotizUsd.GetValueOrDefault()
                : (r.MonedaCotizacion > 0 ? r.MonedaCotizacion : 1m);

            var subtotal = importes?.Subtotal ?? 0m;
            var descuentos = importes?.Descuentos ?? 0m;
            var recargos = importes?.Recargos ?? 0m;

            subtotal = Round2(subtotal);
            var descuentosSubtotal = Round2(descuentos);
            var recargosSubtotal = Round2(recargos);
            var descuentoEncabezado = Round2(Math.Abs(r.Descuento));
            // The header discount is stored in the document's currency, so 10 with a rate of 1000
            // becomes 10000 pesos.
            if (monedaNoEsPesos && tcAplicable > 0m)
            {
                descuentoEncabezado = Round2(descuentoEncabezado * tcAplicable);
            }

            // Takes the larger of the line discounts and the header discount, not their sum.
            var descuentoAplicado = Math.Max(descuentosSubtotal, descuentoEncabezado);
            // With no recorded surcharge, any excess of the total over subtotal minus discount is
            // treated as a surcharge. For subtotal 1000, discount 100 and total 950, the expected
            // total is 900 and the residual is 50, above the tolerance of max(0.05, 9), so the
            // surcharge is 50.
            if (recargosSubtotal <= 0m && total > 0m && subtotal > 0m)
            {
                var expectedNoRecargoTotal = Round2(Math.Max(0m, subtotal - descuentoAplicado));
                var residual = Round2(total - expectedNoRecargoTotal);
                var residualTolerance =
                    Math.Max(0.05m, Math.Abs(expectedNoRecargoTotal) * 0.01m);
                if (residual > residualTolerance)
                {
                    recargosSubtotal = residual;
                }
            }
            var neto = 0m;
            // The net is computed only when some component is positive, and otherwise it stays 0.
            if (subtotal > 0m || descuentoAplicado > 0m || recargosSubtotal > 0m)
            {
                neto = Round2(Math.Max(0m, subtotal - descuentoAplicado + recargosSubtotal));
            }

            var totalCalculado = total;
            // A missing total takes the net. A stored total that differs from the net by more than
            // 1%, or at least 0.05, is replaced. For subtotal 1000 and total 800 the residual is
            // negative, the net is 1000 and the difference of 200 is over 10, so 1000 is used.
            if (neto > 0m)
            {
                if (totalCalculado <= 0m)
                {
                    totalCalculado = neto;
                }
                else
                {
                    var totalGuardado = Math.Abs(totalCalculado - neto);
                    var tolerance = Math.Max(0.05m, Math.Abs(neto) * 0.01m);
                    if (totalGuardado > tolerance)
                    {
                        totalCalculado = neto;
                    }
                }
            }
            // Notas carry no saldo a favor, and a negative saldo counts as zero. For USD or other
            // foreign documents the credit is divided by the rate into the document's currency.
            var creditoSaldoFavorPesos = r.EsNota ? 0m : Math.Max(0m, r.SaldoFavor);
            var creditoSaldoFavoraplicado = r.EsNota
                ? 0m
                : esUsd
                    ? tcAplicable > 0m ? Round2(creditoSaldoFavorPesos / tcAplicable) : 0m
                    : monedaNoEsPesos && tcAplicable > 0m
                        ? Round2(creditoSaldoFavorPesos / tcAplicable)
                        : creditoSaldoFavorPesos;
            var totalNetoCalculado = r.EsNota
                ? totalCalculado
                : Math.Max(0m, totalCalculado - creditoSaldoFavorPesos);
            var totalEnMoneda = esUsd
                ? tcAplicable > 0m
                    ? CurrencyHelper.ConvertAmount(totalNetoCalculado, "USD", tcAplicable)
                    : 0m
                : CurrencyHelper.ConvertAmount(totalNetoCalculado, r.MonedaId, r.MonedaCotizacion);
            // The stored TotalFinal minus the credit wins over the converted figure when that
            // figure is zero or off by more than 1%, or at least 0.05.
            var totalFinalRow = Math.Round(
                r.EsNota ? r.TotalFinal : Math.Max(0m, r.TotalFinal - creditoSaldoFavoraplicado),
                2,
                MidpointRounding.AwayFromZero);
            var totalFinalTolerance = Math.Max(0.05m, Math.Abs(totalFinalRow) * 0.01m);
            var totalEnMonedaAplicado = totalEnMoneda;
            if (totalFinalRow != 0m &&
                (totalEnMonedaAplicado == 0m || Math.Abs(totalEnMonedaAplicado - totalFinalRow) > totalFinalTolerance))
            {
                totalEnMonedaAplicado = totalFinalRow;
            }

            // True only for a USD document with no usable rate whose net peso total also ended at
            // zero or below.
            var sinCotizacionUsd = esUsd
                && tcAplicable <= 0m
                && totalNetoCalculado <= 0m;

            return (totalNetoCalculado, totalEnMonedaAplicado, sinCotizacionUsd);
        }

        /// <summary>Arma la fila mostrada en Historial a partir de un registro ya filtrado y paginado por SQLite.</summary>
        internal static VentaHistorialItem CreateHistorialItem(
            HistorialVentaDto r,
            HistorialImportesResumen? importes,
            bool comprobarPdf = true)
        {
            // TotalPesos gets the net peso total and TotalMoneda the amount in the document's
            // currency.
            var (total, credito, sinCotizacionUsd) = HistorialTotals(r, importes);

            // A missing or non-positive point of sale becomes null.
            int? puntoVentaFiscal(HistorialVentaDto row)
                => row.PuntoVentaAfip is > 0 ? row.PuntoVentaAfip : null;
            // Only a plain integer parses, so "0001-00000001" gives null.
            long? numeroFiscalValor(HistorialVentaDto row)
                => !string.IsNullOrWhiteSpace(row.NumeroFiscal)
                    && long.TryParse(row.NumeroFiscal.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                        ? value
                        : null;
            // A fiscal nota shows its origin invoice number when known and its own number
            // otherwise. A non-fiscal nota shows none, and a venta shows its own.
            string? facturaRelacionada(HistorialVentaDto row) => row.EsNota
                ? row.NotaEsFiscal
                    ? !string.IsNullOrWhiteSpace(row.FacturaOrigenNumero) ? row.FacturaOrigenNumero : row.NumeroFiscal
                    : null
                : row.NumeroFiscal;
            var creadorNota = string.IsNullOrWhiteSpace(r.NotaCreadaPor) ? null : r.NotaCreadaPor.Trim();
            var vendedorVenta = string.IsNullOrWhiteSpace(r.Vendedor) ? null : r.Vendedor.Trim();
            var numFiscalPuro = facturaRelacionada(r);

            // For notas the seller shown is the nota's creator, falling back to the sale seller.
            // EsPresupuesto is forced false for notas. The PDF file check touches the disk only
            // when comprobarPdf is true.
            return new VentaHistorialItem
            {
                VentaId = r.VentaId,
                OfflineSyncId = r.OfflineSyncId,
                IdentitySucursalId = r.SucursalId,
                EsNota = r.EsNota,
                NotaId = r.NotaId,
                NumeroInterno = r.EsNota
                    ? !string.IsNullOrWhiteSpace(r.NotaNumeroInterno)
                        ? r.NotaNumeroInterno
                        : string.IsNullOrWhiteSpace(r.NumeroInterno) ? "Nota" : r.NumeroInterno
                    : string.IsNullOrWhiteSpace(r.NumeroInterno) ? "Venta" : r.NumeroInterno,
                NumeroFiscal = string.IsNullOrWhiteSpace(numFiscalPuro) ? null : numFiscalPuro.Trim(),
                NumeroFiscalValor = numeroFiscalValor(r),
                PuntoVentaAfip = puntoVentaFiscal(r),
                NotaEstado = r.NotaEstado,
                NotaPdfPath = r.NotaPdfPath,
                FormatoTicket = r.FormatoTicket,
                TipoCbteAfip = r.TipoCbte,
                Cae = r.Cae,
                TotalPesos = total,
                TotalMoneda = credito,
                MonedaVenta = r.MonedaId,
                Cotizacion = SaleAmountsHelper.IsUsd(r.MonedaId)
                    ? CotizacionHistoricaDocumento.TryResolver(r.MonedaId, r.MonedaCotizacion) ?? 0m
                    : (r.MonedaCotizacion > 0 ? r.MonedaCotizacion : 1m),
                FechaHora = r.FechaHora,
                FechaOrden = r.FechaOrden,
                MetodoPago = r.MetodoPago,
                RazonSocialReceptor = ClienteNombreHelper.NormalizarNombrePersistido(
                    r.RazonSocialReceptor, r.MetodoPago, null, r.NroDocReceptor),
                NroDocReceptor = r.NroDocReceptor,
                AfipPendienteId = r.AfipPendienteId,
                EstadoAfip = r.EstadoAfip,
                FechaCreacionPendiente = r.FechaCreacionPendiente,
                UltimoIntentoPendiente = r.UltimoIntentoPendiente,
                UltimoErrorPendiente = r.UltimoErrorPendiente,
                VendedorNombre = r.EsNota ? creadorNota ?? vendedorVenta : vendedorVenta,
                VendedorRol = r.VendedorRol,
                EsPresupuesto = !r.EsNota && r.EsPresupuesto,
                EsRemito = r.EsRemito,
                RemitoId = r.RemitoId,
                VentaOrigenId = r.VentaOrigenId,
                OrigenRemito = r.OrigenRemito,
                EstadoRemito = r.EstadoRemito,
                RemitoImpactaStock = r.RemitoImpactaStock,
                NotaTipo = r.NotaTipo,
                NotaEsFiscal = r.NotaEsFiscal,
                NotaLetra = r.NotaLetra,
                NotaPuntoVenta = r.NotaPuntoVenta,
                NotaNumeroComprobante = r.NotaNumeroComprobante,
                NotaNumeroInterno = r.NotaNumeroInterno,
                NotaTienePdf = comprobarPdf
                    && !string.IsNullOrWhiteSpace(r.NotaPdfPath)
                    && File.Exists(r.NotaPdfPath),
                NotaCreadaPor = creadorNota,
            };
        }

        /// <summary>Convierte un número "xxxx-yyyyy" (solo dígitos a ambos lados del guion) en una clave para ordenar/paginar; cualquier otro valor devuelve 0.</summary>
        internal static long ParseHistoryNumber(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            var trimmed = value.AsSpan().Trim();
            var separatorIndex = trimmed.IndexOf('-');
            // The hyphen must have at least one character on each side, so "-123" and "123-" give
            // 0.
            if (separatorIndex <= 0 || separatorIndex >= trimmed.Length - 1)
            {
                return 0;
            }

            var left = trimmed[..separatorIndex].Trim();
            var right = trimmed[(separatorIndex + 1)..].Trim();

            // Any non-digit on either side, as in "12-ab", gives 0.
            foreach (var c in left)
            {
                if (!char.IsDigit(c))
                {
                    return 0;
                }
            }

            foreach (var c in right)
            {
                if (!char.IsDigit(c))
                {
                    return 0;
                }
            }

            // Runs too long for a long also fail here and give 0.
            if (!long.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var a) ||
                !long.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var b))
            {
                return 0;
            }

            // Packs point of sale and number into one sortable key by shifting the left part eight
            // decimal places. Example: "0001-00000123" gives 1 * 100000000 + 123 = 100000123. A
            // right part of up to eight digits stays within its point of sale's range.
            return (a * 100000000L) + b;
        }

        /// <summary>
        /// Genera el PDF A4 de una venta sin depender de que el módulo de Informes esté montado:
        /// instancia un <see cref="Informes"/> temporal, lo desarma y devuelve la ruta del archivo.
        /// </summary>
        internal static async Task<string> GenerarPdfDesdeInicioAsync(long ventaId)
        {
            // The temporary control never joins a visual tree, so Unloaded is raised by hand in
            // finally. Its unload handlers then run even when PDF generation throws.
            var informes = new Informes();
            try
            {
                return await informes.GenerarVentaPdfA4Async(ventaId);
            }
            finally
            {
                informes.RaiseEvent(new RoutedEventArgs(UnloadedEvent));
            }
        }
    }
}
