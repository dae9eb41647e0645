/*
 * Builds the per-product sales report of the reports view and formats the receptor data shown with
 * sales. Typing in the product box queries products live and lists them in a popup. Picking one by
 * mouse, arrows, Tab or Enter stores it in _productoSeleccionadoReporte and starts
 * BuscarReporteProductoAsync. That method loads the sales of every id tied to the product within
 * the picked dates and gets one historical rate per sale. It then rescales each line for currency
 * and totals adjustments, sums units and income, adds profit when permitted, and draws a daily
 * units chart. _isSelectingProduct keeps the box's own text change from starting a new search
 * while a selection is written.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2013.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Vml;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static sistemaStock.Helpers.SaleAmountsHelper;
using static sistemaStock.Models.VentaItem;
using Clipboard = System.Windows.Clipboard;
using Window = System.Windows.Window;
using static System.Linq.Enumerable;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null or whitespace-only input becomes an empty string; anything else is only trimmed.
        /// </summary>
        private static string NormalizarTextoCliente(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? string.Empty : valor.Trim();
        }

        /// <summary>
        /// Collapses spelling variants of a few IVA conditions into one label each. For example,
        /// "Monotributista Social" gives "Monotributista" and "iva exento" gives "IVA Sujeto
        /// Exento". Text that matches no rule, such as "Consumidor Final", comes back trimmed but
        /// otherwise unchanged.
        /// </summary>
        private static string NormalizarCondicionIva(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

            string condicion = valor.Trim();
            if (condicion.Equals("RESPONSABLE MONOTRIBUTO", StringComparison.OrdinalIgnoreCase))
                return "Monotributo";
            if (condicion.Contains("MONOTRIBUTISTA", StringComparison.OrdinalIgnoreCase))
                return "Monotributista";
            if (condicion.Contains("MONOTRIBUTO", StringComparison.OrdinalIgnoreCase))
                return "Monotributo";
            if (condicion.Equals("IVA SUJETO EXENTO", StringComparison.OrdinalIgnoreCase)
                || condicion.Equals("IVA EXENTO", StringComparison.OrdinalIgnoreCase)
                || condicion.Equals("Exento", StringComparison.OrdinalIgnoreCase))
                return "IVA Sujeto Exento";

            return condicion;
        }

        /// <summary>
        /// Prefers the description picked for the sale, then the stored description, and only then
        /// maps the numeric code, so code 96 yields "DNI" only when both texts are blank. A null
        /// sale or an unmapped code gives "Cons. Final".
        /// </summary>
        private static string ObtenerTipoDocDesdeVenta(Venta? venta)
        {
            if (venta == null) return "Cons. Final";

            if (!string.IsNullOrWhiteSpace(venta.TipoDocReceptorSeleccionado))
                return venta.TipoDocReceptorSeleccionado;
            if (!string.IsNullOrWhiteSpace(venta.TipoDocReceptorDesc))
                return venta.TipoDocReceptorDesc;

            return venta.TipoDocReceptor switch
            {
                80 => "CUIT",
                86 => "CUIL",
                87 => "CI",
                89 => "LE",
                90 => "LC",
                91 => "Pasaporte",
                96 => "DNI",
                _ => "Cons. Final"
            };
        }

        /// <summary>
        /// Uses the same precedence as the document type: selected condition, then stored
        /// condition, then "Consumidor Final". Every path passes through NormalizarCondicionIva,
        /// and that default passes through it unchanged.
        /// </summary>
        private static string ObtenerCondicionIvaDesdeVenta(Venta? venta)
        {
            if (venta == null)
                return NormalizarCondicionIva("Consumidor Final");
            if (!string.IsNullOrWhiteSpace(venta.CondicionIvaReceptorSeleccionada))
                return NormalizarCondicionIva(venta.CondicionIvaReceptorSeleccionada);
            if (!string.IsNullOrWhiteSpace(venta.CondicionIvaReceptor))
                return NormalizarCondicionIva(venta.CondicionIvaReceptor);
            return NormalizarCondicionIva("Consumidor Final");
        }

        /// <summary>
        /// Only a positive number is shown, formatted with the invariant culture so no group
        /// separators appear; null, zero or negative gives an empty string.
        /// </summary>
        private static string ObtenerNumeroDocumentoDesdeVenta(Venta? venta)
        {
            if (venta != null && venta.NroDocReceptor.HasValue && venta.NroDocReceptor.Value > 0)
                return venta.NroDocReceptor.Value.ToString(CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>
        /// Tries an exact document-number match first and falls back to the normalized business
        /// name only when that finds nothing. Any exception from either lookup is swallowed and
        /// returns null, so a caller cannot tell a failed lookup from a missing client.
        /// </summary>
        private async Task<Cliente?> BuscarClienteRelacionadoAsync(Venta? venta)
        {
            if (venta == null) return null;

            try
            {
                Cliente? cliente = null;
                if (venta.NroDocReceptor.HasValue && venta.NroDocReceptor.Value > 0)
                {
                    string nroDoc = venta.NroDocReceptor.Value.ToString(CultureInfo.InvariantCulture);
                    cliente = await _dbHelper.GetClientePorNroDocAsync(nroDoc);
                }

                string razonSocial = ClienteNombreHelper.NormalizarNombrePersistido(venta.RazonSocialReceptor, venta.MetodoPago, venta.ClienteId, venta.NroDocReceptor);
                if (cliente == null && !string.IsNullOrWhiteSpace(razonSocial))
                    cliente = await _dbHelper.GetClientePorRazonSocialAsync(razonSocial);

                return cliente;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Translates a numeric IVA condition code into its text; null or any code outside 1 to 16
        /// gives an empty string.
        /// </summary>
        private static string MapCondicionIvaDesdeCodigo(int? codigo)
        {
            return codigo switch
            {
                1 => "IVA Responsable Inscripto",
                2 => "IVA Responsable no Inscripto",
                3 => "IVA No Responsable",
                4 => "IVA Sujeto Exento",
                5 => "Consumidor Final",
                6 => "Responsable Monotributo",
                7 => "Sujeto no Categorizado",
                8 => "Proveedor del Exterior",
                9 => "Cliente del Exterior",
                10 => "IVA Liberado – Ley Nº 19.640",
                11 => "IVA Responsable Inscripto – Agente de Percepción",
                12 => "Pequeño Contribuyente Eventual",
                13 => "Monotributista Social",
                14 => "Pequeño Contribuyente Eventual Social",
                15 => "IVA No Alcanzado",
                16 => "Monotributo Trabajador Independiente Promovido",
                _ => string.Empty
            };
        }

        /// <summary>
        /// The IsLoaded guard keeps selection events raised while the control is still initializing
        /// from recomputing anything.
        /// </summary>
        private void CmbMoneda_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item)
            {
                // A missing Tag counts as "ALL". Only "USD" takes the configured rate, and every
                // other choice uses a factor of 1.
                _monedaActual = item.Tag?.ToString() ?? "ALL";
                if (_monedaActual == "USD")
                    _cotizacionActual = Settings.Default.MonedaCotizacion;
                else
                    _cotizacionActual = 1;

                OnProp(nameof(_monedaActual));

                // The sales report is regenerated only if it was already drawn, which is shown by
                // its series being non-empty. The call is not awaited.
                if (TopVendidosSeries.Any())
                    GenerarInformeVentasAsync();

                // History filters are reapplied on every currency change, whether or not the sales
                // report exists.
                ApplyHistorialFilters();
            }
        }

        /// <summary>
        /// Each setter below raises its change notification on every assignment, even when the
        /// value is the same.
        /// </summary>
        public ObservableCollection<VentaItem> ReporteVentasList
        {
            get => _reporteVentasList;
            set { _reporteVentasList = value; OnProp(nameof(ReporteVentasList)); }
        }

        public decimal ReporteUnidades
        {
            get => _reporteUnidades;
            set { _reporteUnidades = value; OnProp(nameof(ReporteUnidades)); }
        }

        public decimal ReporteIngresos
        {
            get => _reporteIngresos;
            set { _reporteIngresos = value; OnProp(nameof(ReporteIngresos)); }
        }

        public decimal ReporteGanancia
        {
            get => _reporteGanancia;
            set { _reporteGanancia = value; OnProp(nameof(ReporteGanancia)); }
        }

        public double ReporteMargen
        {
            get => _reporteMargen;
            set { _reporteMargen = value; OnProp(nameof(ReporteMargen)); }
        }

        public IReadOnlyList<IvaGestionSummaryHelper.FilaInformativa> IvaGestionInformativoFilas
        {
            get => _ivaGestionInformativoFilas;
            set { _ivaGestionInformativoFilas = value; OnProp(nameof(IvaGestionInformativoFilas)); }
        }

        public string IvaGestionInformativoCobertura
        {
            get => _ivaGestionInformativoCobertura;
            set
            {
                _ivaGestionInformativoCobertura = value;
                OnProp(nameof(IvaGestionInformativoCobertura));
                // The visibility flag is computed from this field, so it must be notified here as
                // well or bound UI would keep the old state.
                OnProp(nameof(MostrarIvaGestionInformativoCobertura));
            }
        }

        public bool MostrarIvaGestionInformativoCobertura => !string.IsNullOrWhiteSpace(_ivaGestionInformativoCobertura);

        public bool MostrarIvaGestionInformativo
        {
            get => _mostrarIvaGestionInformativo;
            set { _mostrarIvaGestionInformativo = value; OnProp(nameof(MostrarIvaGestionInformativo)); }
        }

        /// <summary>
        /// Runs on every keystroke as an async void handler.
        /// </summary>
        private async void TxtBuscarProductoReporte_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Set while SeleccionarProductoReporte writes the chosen name into the box, so that
            // write does not start another search.
            if (_isSelectingProduct) return;

            string query = txtBuscarProductoReporte.Text;
            // Fewer than two characters closes the popup instead of querying.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            {
                popupProductosReporte.IsOpen = false;
                return;
            }

            // **Consultar en vivo**
            var productos = await _dbHelper.SearchProductosAsync(query);
            // The user may have kept typing during the await. If the text changed, these results
            // are stale and are dropped, so a slow earlier query cannot overwrite a newer one.
            if (!string.Equals(txtBuscarProductoReporte.Text, query, StringComparison.Ordinal))
                return;

            // SeleccionarProductoReporte reads the Data member through dynamic. Renaming it would
            // only fail at runtime.
            var items = productos
                .Select(p => new
                {
                    Display = FormatearProductoConVariantes(p.Articulo, p.Marca, p.Talle, p.Color, false),
                    Data = p
                })
                .ToList();

            lstProductosReporteSugerencias.ItemsSource = items;
            // Nothing is preselected, so Enter on an untouched list falls back to the first item
            // in SeleccionarProductoReporte.
            lstProductosReporteSugerencias.SelectedIndex = -1;
            popupProductosReporte.IsOpen = items.Any();
        }

        private void LstProductosReporteSugerencias_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Resolves the item under the pointer instead of relying on SelectedItem.
            var clickedItem = GetClickedListItem(lstProductosReporteSugerencias, e);
            if (clickedItem != null)
            {
                SeleccionarProductoReporte(clickedItem);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Handles keys when focus is inside the suggestion list itself.
        /// </summary>
        private void LstProductosReporteSugerencias_KeyDown(object sender, KeyEventArgs e)
        {
            if (lstProductosReporteSugerencias.Items.Count == 0) return;

            switch (e.Key)
            {
                case Key.Up:
                    MoverSeleccionLista(lstProductosReporteSugerencias, -1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoverSeleccionLista(lstProductosReporteSugerencias, 1);
                    e.Handled = true;
                    break;
                // Tab and Enter both confirm, using the highlighted item or else the first one.
                case Key.Tab:
                case Key.Enter:
                    SeleccionarProductoReporte();
                    e.Handled = true;
                    break;
                // Escape closes the popup and returns focus to the search box so typing can
                // continue.
                case Key.Escape:
                    popupProductosReporte.IsOpen = false;
                    txtBuscarProductoReporte.Focus();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The preview handler lets the arrow keys move through the suggestions while focus stays
        /// in the text box. It acts only while the popup is open and has items.
        /// </summary>
        private void TxtBuscarProductoReporte_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!popupProductosReporte.IsOpen || lstProductosReporteSugerencias.Items.Count == 0) return;

            switch (e.Key)
            {
                case Key.Up:
                    MoverSeleccionLista(lstProductosReporteSugerencias, -1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoverSeleccionLista(lstProductosReporteSugerencias, 1);
                    e.Handled = true;
                    break;
                case Key.Tab:
                case Key.Enter:
                    SeleccionarProductoReporte();
                    e.Handled = true;
                    break;
                // Focus is already in the box here, so Escape only closes the popup.
                case Key.Escape:
                    popupProductosReporte.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }


        /// <summary>
        /// Accepts an explicitly clicked item or falls back to the list's current selection.
        /// </summary>
        private void SeleccionarProductoReporte(object? clickedItem = null)
        {
            var itemSeleccionado = clickedItem ?? lstProductosReporteSugerencias.SelectedItem;
            // With no selection, the first suggestion is chosen, matching what Enter on a fresh
            // list does.
            if (itemSeleccionado == null && lstProductosReporteSugerencias.Items.Count > 0)
            {
                lstProductosReporteSugerencias.SelectedIndex = 0;
                itemSeleccionado = lstProductosReporteSugerencias.SelectedItem;
            }
            if (itemSeleccionado == null) return;

            // The item is the anonymous object built in the text-change handler, so it is accessed
            // as dynamic to reach Data.
            var selectedItem = itemSeleccionado as dynamic;
            Producto? p = selectedItem.Data;

            if (p != null)
            {
                // The flag brackets the text assignment because TextChanged fires synchronously
                // during it. Clearing the flag any earlier would reopen the popup with a new
                // search.
                _isSelectingProduct = true;
                _productoSeleccionadoReporte = p;
                txtBuscarProductoReporte.Text = p.Articulo;

                popupProductosReporte.IsOpen = false;
                // The dashboard stays hidden until the new report succeeds.
                gridDashboardProducto.Visibility = Visibility.Collapsed;

                _isSelectingProduct = false;
                // Not awaited; BuscarReporteProductoAsync catches its own failures after the
                // initial checks.
                BuscarReporteProductoAsync();
            }
        }

        private async void BtnBuscarReporteProducto_Click(object sender, RoutedEventArgs e)
        {
            await BuscarReporteProductoAsync();
        }

        private async Task BuscarReporteProductoAsync()
        {
            if (_productoSeleccionadoReporte == null)
            {
                CustomMessageBox.Show("Por favor seleccione un producto primero.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Without both dates the method returns silently, with no message.
            if (!dpProdDesde.SelectedDate.HasValue || !dpProdHasta.SelectedDate.HasValue) return;

            DateTime desde = dpProdDesde.SelectedDate.Value.Date;
            // Extends the end date to its last tick so the whole day is included. For example, a
            // pick of 10/03 becomes 10/03 23:59:59.9999999.
            DateTime hasta = dpProdHasta.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);

            int productoReporteId = _productoSeleccionadoReporte.Id;

            try
            {
                var verGanancias = await ResolverPermisoGananciasAsync();

                // Every id returned here is reported together as one product, so related records
                // share one set of totals.
                var idsDelProducto = await _dbHelper.GetProductoIdsMismoProductoAsync(productoReporteId);

                var ventasRaw = await _dbHelper.GetVentasPorProductosAsync(idsDelProducto, desde, hasta);
                var ventas = ventasRaw.ToList();

                decimal ingresos = 0, unidades = 0;

                // tasasHc is index-aligned with ventas, one rate per sale. Any period without a
                // valid rate aborts the whole report with a warning instead of showing partial
                // figures.
                var tasasHc = CotizacionHistoricaDocumento.ResolverTasasDelReporte(ventas, out var periodosInvalidos);
                if (periodosInvalidos.Count > 0)
                {
                    CustomMessageBox.Show(
                        CotizacionHistoricaDocumento.ConstruirMensajeRechazo(periodosInvalidos),
                        "Cotización histórica",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    gridDashboardProducto.Visibility = Visibility.Collapsed;
                    return;
                }

                for (int i = 0; i < ventas.Count; i++)
                {
                    var v = ventas[i];
                    decimal tasaHcUsada = tasasHc[i];

                    // For USD sales, the code guesses which currency the stored final total is in.
                    // For example, with rate 1000, final 10 and original 10000, the ARS gap is 0
                    // against a USD gap of 9990, so it counts as historical. With final 10000 and
                    // original 10000, the ARS gap is far larger and 10000 is not above 20000, so
                    // it does not. For non-USD sales the initial true is never read.
                    bool isHistorical = true;
                    if (IsUsd(v.MonedaId))
                    {
                        decimal finalUsd = v.VentaTotalFinal;
                        decimal finalArs = finalUsd * tasaHcUsada;
                        decimal originalArs = v.VentaTotalOriginal;
                        decimal diffUsd = Math.Abs(originalArs - finalUsd);

                        if (Math.Abs(originalArs - finalArs) < diffUsd || originalArs > (finalUsd * 2))
                            isHistorical = true; // Final es USD (Caso Efectivo) o tiene ajustes masivos
                        else
                            isHistorical = false;    // Final es ARS (Caso Otros/Legacy)
                    }

                    if (IsUsd(v.MonedaId))
                    {
                        // Line amounts are treated as ARS here. Dividing by the rate recovers the
                        // USD figures, and a zero rate leaves them unchanged. The adjustment
                        // compares the converted final total with the original total and ignores
                        // gaps of one unit or less. For example, rate 1000, final 11 and original
                        // 10000 give a gap of 1000, so pct is 0.1, shown as +10%, and prices scale
                        // by 1.1.
                        if (isHistorical)
                        {
                            v.PrecioOriginal = tasaHcUsada > 0 ? v.PrecioVenta / tasaHcUsada : v.PrecioVenta;
                            v.ImporteOriginal = tasaHcUsada > 0 ? v.Importe / tasaHcUsada : v.Importe;

                            decimal diffTotal = (v.VentaTotalFinal * tasaHcUsada) - v.VentaTotalOriginal;
                            if (v.VentaTotalOriginal != 0 && Math.Abs(diffTotal) > 1)
                            {
                                decimal pct = diffTotal / v.VentaTotalOriginal;
                                v.AjusteDisplay = pct > 0 ? $"+{pct:P0}" : $"{pct:P0}";
                                v.PrecioVenta *= (1 + pct);
                                v.Importe *= (1 + pct);
                            }
                            else
                            {
                                v.AjusteDisplay = "-";
                            }
                        }
                        else
                        {
                            // Line amounts are treated as USD here, so they are kept as the
                            // original values and converted to ARS with the historical rate before
                            // the adjustment is applied.
                            v.PrecioOriginal = v.PrecioVenta;
                            v.ImporteOriginal = v.Importe;

                            v.PrecioVenta *= tasaHcUsada;
                            v.Importe *= tasaHcUsada;

                            // Both totals are in the same currency in this branch, so they are
                            // compared directly, with a tolerance of half a cent.
                            decimal diffTotal = (v.VentaTotalFinal - v.VentaTotalOriginal);
                            if (v.VentaTotalOriginal != 0 && Math.Abs(diffTotal) > 0.005m)
                            {
                                decimal pct = diffTotal / v.VentaTotalOriginal;
                                v.AjusteDisplay = pct > 0 ? $"+{pct:P0}" : $"{pct:P0}";
                                v.PrecioVenta *= (1 + pct);
                                v.Importe *= (1 + pct);
                            }
                            else
                            {
                                v.AjusteDisplay = "-";
                            }
                        }
                    }
                    else
                    {
                        // Non-USD sales need no conversion. Only the adjustment between original
                        // and final totals is spread proportionally over price and amount.
                        v.PrecioOriginal = v.PrecioVenta;
                        v.ImporteOriginal = v.Importe;

                        decimal diffTotal = v.VentaTotalFinal - v.VentaTotalOriginal;
                        if (v.VentaTotalOriginal != 0 && Math.Abs(diffTotal) > 0.005m)
                        {
                            decimal pct = diffTotal / v.VentaTotalOriginal;
                            v.AjusteDisplay = pct > 0 ? $"+{pct:P0}" : $"{pct:P0}";
                            v.PrecioVenta *= (1 + pct);
                            v.Importe *= (1 + pct);
                        }
                        else
                        {
                            v.AjusteDisplay = "-";
                        }
                    }

                    // Totals use the adjusted, ARS-converted amounts, so income reflects
                    // adjustments rather than list prices.
                    decimal cant = v.Cantidad;
                    ingresos += v.Importe;
                    unidades += cant;
                }

                // Runs after rescaling so the IVA breakdown works on the final amounts.
                AplicarIvaGestionInformativo(ventas);

                ReporteVentasList = new ObservableCollection<VentaItem>(ventas);

                ReporteUnidades = unidades;
                ReporteIngresos = ingresos;

                decimal ganancia = 0;
                double margen = 0;

                if (verGanancias)
                {
                    // Profit is queried for the whole date range, grouped by month, and then
                    // filtered to this product's ids. Without permission, profit and margin stay
                    // at 0.
                    var ganResult = await _dbHelper.GetGananciaReporteAsync(new GananciaConsulta
                    {
                        Desde = desde,
                        Hasta = hasta,
                        Agrupacion = GananciaAgrupacion.Mes
                    });
                    var agregados = ganResult.PorProducto
                        .Where(g => g.ProductoId != null && idsDelProducto.Contains(g.ProductoId.Value))
                        .ToList();
                    ganancia = agregados.Sum(g => g.Ganancia);
                    decimal ventasConCosto = agregados.Sum(g => g.VentasConCosto);

                    // A single aggregate keeps its own margin, with null becoming 0. Several
                    // aggregates get a weighted margin: profits of 30 and 20 on costed sales of
                    // 100 and 150 give 50 / 250 = 0.2. Zero costed sales gives 0.
                    margen = agregados.Count == 1
                        ? (double)(agregados[0].Margen ?? 0m)
                        : (ventasConCosto == 0 ? 0d : (double)(ganancia / ventasConCosto));
                }
                ReporteGanancia = ganancia;
                ReporteMargen = margen;

                // Pintar Charts
                var trend = ventas
                    .GroupBy(v => v.FechaVenta.Date)
                    .OrderBy(g => g.Key)
                    .Select(g => new { Fecha = g.Key, Cantidad = g.Sum(x => x.Cantidad) })
                    .ToList();

                ReporteTrendLabels = trend.Select(x => x.Fecha.ToString("dd/MM")).ToList();

                // The series collection is cleared and refilled in place.
                ReporteTrendSeries.Clear();
                var brush = GetChartSeriesBrush(0);
                // The clone gets the low opacity so the shared palette brush used for the line
                // stroke stays opaque.
                var brushTransparente = brush.Clone();
                brushTransparente.Opacity = 0.15;

                ReporteTrendSeries.Add(new LineSeries
                {
                    Title = "Unidades",
                    Values = new ChartValues<decimal>(trend.Select(x => x.Cantidad)),
                    PointGeometry = DefaultGeometries.Circle,
                    PointGeometrySize = 10,
                    Stroke = brush,
                    Fill = brushTransparente
                });

                // Raised explicitly once labels and series are both ready, so the chart redraws
                // from a consistent pair.
                OnProp(nameof(ReporteTrendLabels));
                OnProp(nameof(ReporteTrendSeries));
                ActualizarColoresGraficos();

                // The dashboard is shown only when every step above succeeded.
                gridDashboardProducto.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Any failure, including the profit query, only shows the message. The dashboard
                // keeps whatever visibility it had, so it stays hidden when the report was started
                // by selecting a product.
                CustomMessageBox.Show("Error al cargar reporte: " + ex.Message);
            }
        }
    }
}
