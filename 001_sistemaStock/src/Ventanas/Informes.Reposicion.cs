/*
 * Drives the restock (reposición) tab and the stock summary report of the Informes control.
 * Generating a restock report fetches it from the reposición service and caches it in
 * _reposicionReporte. ApplyReposicionView then filters that cached report by reason and supplier,
 * sorts it, binds it to the grid, writes a summary line and starts a background thumbnail preload;
 * the sort and reason handlers rerun only this view step, without fetching again. A reentrancy
 * flag and a busy mode that disables every input guard each generation, and export writes the rows
 * currently shown to Excel or PDF. The stock report loads a database summary, publishes its
 * figures through property-change notifications, fills charts and panels, and logs the totals.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using sistemaStock.Ventanas.Exportacion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects the reason-combo item whose Tag parses to the given filter and stops at the
        /// first match; if no item matches, the current selection is left unchanged.
        /// </summary>
        private void SelectReposicionFiltro(ReposicionFiltro filtro)
        {
            // The named combo can still be null before the control tree is built, and then nothing
            // is selected.
            if (cmbReposicionMotivo == null)
                return;

            foreach (var item in cmbReposicionMotivo.Items.OfType<ComboBoxItem>())
            {
                var tag = item.Tag?.ToString();
                // Tags are compared through an enum parse, so a tag that is not a ReposicionFiltro
                // name is skipped instead of throwing.
                if (Enum.TryParse(tag, out ReposicionFiltro parsed) && parsed == filtro)
                {
                    cmbReposicionMotivo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid from the cached report without calling the service again; it returns
        /// early when no report has been generated yet or the grid does not exist.
        /// </summary>
        private void ApplyReposicionView()
        {
            if (_reposicionReporte == null || dgBajoStock == null)
                return;

            // Steps run in a fixed order: reason filter, then supplier filter, then sort. The
            // recency dictionary set by OpenLowStockAsync is passed along so the recent-alerts
            // order can rank rows by it.
            var items = ReposicionCalculator.Ordenar(
                ReposicionCalculator.FiltrarPorProveedor(
                    ReposicionCalculator.Filtrar(_reposicionReporte.Items, GetSelectedReposicionFiltro()),
                    GetSelectedReposicionProveedor()),
                GetSelectedReposicionOrden(),
                _lowStockAlertRecencyOrder);
            dgBajoStock.ItemsSource = items;

            // The summary counts the whole report while items.Count is what survives the filters,
            // so with 40 rows in the report and 12 shown the text ends with "Mostrando 12."
            ShowReposicionResultSummary(_reposicionReporte, items.Count);
            UpdateReposicionSinGenerar();
            WarmGridThumbnails(dgBajoStock, items.Select(i => (i.ImagenUrl, i.ImagenPath)));
        }

        /// <summary>
        /// Preloads thumbnails for a grid in the background. Any warmup still running for the same
        /// grid is cancelled first, so only the latest row list gets loaded and triggers a refresh.
        /// </summary>
        private void WarmGridThumbnails(DataGrid grid, IEnumerable<(string ImagenUrl, string ImagenPath)> images)
        {
            if (grid == null) return;

            if (_thumbnailWarmups.TryGetValue(grid, out var previousWarmup))
            {
                previousWarmup.Cancel();
                _thumbnailWarmups.Remove(grid);
            }

            // Keeps only rows with a URL or a path that are not cached yet, capped at the first 60
            // in grid order.
            var pending = images
                .Where(i => !string.IsNullOrWhiteSpace(i.ImagenUrl) || !string.IsNullOrWhiteSpace(i.ImagenPath))
                .Where(i => !ProductThumbnailConverter.IsCached(i.ImagenUrl, i.ImagenPath))
                .Take(60)
                .ToList();

            // With nothing to load no new token is registered, and the previous one has already
            // been cancelled and removed.
            if (pending.Count == 0)
                return;

            var cts = new CancellationTokenSource();
            // Stored per grid so the next call for that grid can cancel this run.
            _thumbnailWarmups[grid] = cts;

            // Not awaited, so the UI thread returns at once; exceptions are caught inside the
            // async method.
            _ = WarmGridThumbnailsAsync(grid, pending, cts.Token);
        }

        /// <summary>
        /// Resolves the images one at a time, checking cancellation before each, then refreshes the
        /// grid once on the UI thread so its thumbnail converter can show the newly cached images.
        /// </summary>
        private async Task WarmGridThumbnailsAsync(
            DataGrid grid,
            IReadOnlyList<(string ImagenUrl, string ImagenPath)> images,
            CancellationToken token)
        {
            try
            {
                foreach (var image in images)
                {
                    token.ThrowIfCancellationRequested();
                    // ConfigureAwait(false) lets the loop continue off the UI thread; the grid is
                    // touched only inside the Dispatcher call below.
                    await ProductThumbnailConverter.ResolveAsync(image.ImagenUrl, image.ImagenPath).ConfigureAwait(false);
                }

                await Dispatcher.InvokeAsync(
                    () =>
                    {
                        // Cancellation can arrive after the refresh is queued and before it runs,
                        // so it is checked again to keep a superseded warmup from refreshing.
                        if (token.IsCancellationRequested) return;
                        // Items.Refresh rebuilds the rows and can drop the selection, so the
                        // selected item is captured and restored afterwards.
                        var selected = grid.SelectedItem;
                        grid.Items.Refresh();
                        if (selected != null)
                            grid.SelectedItem = selected;
                    },
                    DispatcherPriority.Background,
                    token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The header shows the sales window the report actually used, which callers pass from
        /// reporte.DiasVentas.
        /// </summary>
        private void ActualizarEncabezadosReposicion(int diasVentas)
        {
            if (colReposicionVendidas != null)
                colReposicionVendidas.Header = $"Vendidas ({diasVentas} días)";
        }

        /// <summary>
        /// Saves the normalized threshold to user settings only when it differs from the stored
        /// value, so regenerating with the same threshold writes nothing.
        /// </summary>
        private void PersistirUmbralBajoStock(int threshold)
        {
            var normalized = NormalizeLowStockThreshold(threshold);
            if (Settings.Default.UmbralBajoStock == normalized)
                return;

            Settings.Default.UmbralBajoStock = normalized;
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        /// <summary>
        /// Selects, scrolls to and focuses the row whose StableKey matches with an ordinal,
        /// case-sensitive comparison. A blank key, a grid source that is not ReposicionItem rows,
        /// or a key removed by the current filters leaves the grid as it is.
        /// </summary>
        private void SeleccionarItemBajoStock(string stableKey)
        {
            if (string.IsNullOrWhiteSpace(stableKey)
                || !(dgBajoStock.ItemsSource is IEnumerable<ReposicionItem> items))
                return;

            var item = items.FirstOrDefault(candidate =>
                string.Equals(candidate.StableKey, stableKey, StringComparison.Ordinal));
            if (item == null)
                return;

            dgBajoStock.SelectedItem = item;
            dgBajoStock.ScrollIntoView(item);
            dgBajoStock.Focus();
        }

        /// <summary>
        /// Fetches a fresh report and refreshes the tab. While a fetch is pending,
        /// _isLoadingLowStock makes further calls return at once instead of queueing, so a second
        /// click is dropped. With showValidationError false, errors are not shown to the user.
        /// </summary>
        private async Task GenerateLowStockAsync(int threshold, string stableKey = null, bool showValidationError = true)
        {
            if (_isLoadingLowStock)
                return;

            _isLoadingLowStock = true;
            SetLowStockBusy(true);
            var normalizedThreshold = NormalizeLowStockThreshold(threshold);
            try
            {
                PersistirUmbralBajoStock(normalizedThreshold);
                // The input boxes are rewritten with the values actually used, so the user sees
                // the normalized threshold and the resolved order-for days.
                txtThreshold.Text = normalizedThreshold.ToString(CultureInfo.InvariantCulture);
                // The click handler has already validated this box with messages on; here the
                // result is ignored and the out value is used as it comes.
                TryGetReposicionPedirPara(out var pedirPara, false);
                txtReposicionPedirPara.Text = pedirPara.ToString(CultureInfo.InvariantCulture);
                var diasVentas = GetReposicionDiasVentas();
                var reporte = await _reposicionService.GetReporteAsync(normalizedThreshold, diasVentas, pedirPara);
                // The report is cached before the view steps because ApplyReposicionView and the
                // export both read _reposicionReporte.
                _reposicionReporte = reporte;

                ActualizarEncabezadosReposicion(reporte.DiasVentas);
                // Suppliers are filled before the view is applied, so the supplier filter reads
                // the list that belongs to this report.
                PoblarProveedoresReposicion(reporte);
                ApplyReposicionView();
                // Runs after the grid source is set, because the lookup searches the rows the grid
                // currently shows.
                SeleccionarItemBajoStock(stableKey);
            }
            catch (Exception ex)
            {
                if (showValidationError)
                    CustomMessageBox.Show("Error al generar informe: " + ex.Message);
            }
            finally
            {
                // The busy state and the flag are reset even when the fetch fails, so the Generate
                // button comes back.
                SetLowStockBusy(false);
                _isLoadingLowStock = false;
            }
        }

        /// <summary>
        /// Toggles busy mode: disables the generate and export buttons and every filter input,
        /// swaps the button text and shows the busy panel. Nothing changes when the generate button
        /// does not exist yet.
        /// </summary>
        private void SetLowStockBusy(bool busy)
        {
            if (btnGenerarBajoStock == null) return;
            btnGenerarBajoStock.IsEnabled = !busy;
            btnGenerarBajoStock.Content = busy ? "Generando..." : "Generar";
            if (btnExportarBajoStock != null) btnExportarBajoStock.IsEnabled = !busy;
            if (txtThreshold != null) txtThreshold.IsEnabled = !busy;
            if (txtReposicionPedirPara != null) txtReposicionPedirPara.IsEnabled = !busy;
            if (cmbReposicionDias != null) cmbReposicionDias.IsEnabled = !busy;
            if (cmbReposicionProveedor != null) cmbReposicionProveedor.IsEnabled = !busy;
            if (cmbReposicionMotivo != null) cmbReposicionMotivo.IsEnabled = !busy;
            if (cmbOrdenBajoStock != null) cmbOrdenBajoStock.IsEnabled = !busy;
            if (panelBajoStockBusy != null)
                panelBajoStockBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // While busy, the not-generated hint is hidden so it does not sit beside the busy
            // panel.
            UpdateReposicionSinGenerar(busy);
        }

        /// <summary>
        /// The not-generated hint is visible only when idle and no report has been cached.
        /// </summary>
        private void UpdateReposicionSinGenerar(bool busy = false)
        {
            if (panelBajoStockSinGenerar != null)
                panelBajoStockSinGenerar.Visibility = !busy && _reposicionReporte == null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a Spanish sentence from counts over the full report. With bajoMinimo 3 and
        /// agotamientoComprometido 1 it starts "3 productos bajo el mínimo y 1 que se agota
        /// pronto." and then adds the sales and order windows; when both counts are 0 it says there
        /// is nothing to restock.
        /// </summary>
        private void ShowReposicionResultSummary(ReposicionReporte reporte, int mostrados)
        {
            if (txtBajoStockResumen == null) return;
            var (bajoMinimo, agotamientoComprometido) = ReposicionCalculator.Resumir(reporte.Items);
            var textoMinimo = bajoMinimo switch
            {
                0 => "Ningún producto bajo el mínimo",
                1 => "1 producto bajo el mínimo",
                _ => $"{bajoMinimo} productos bajo el mínimo"
            };
            var textoAgotamiento = agotamientoComprometido switch
            {
                0 => "ninguno que se agote pronto",
                1 => "1 que se agota pronto",
                _ => $"{agotamientoComprometido} que se agotan pronto"
            };
            var mensaje = bajoMinimo + agotamientoComprometido == 0
                ? "No hay productos para reponer con estos criterios."
                : $"{textoMinimo} y {textoAgotamiento}.";
            mensaje += $" Ventas de los últimos {reporte.DiasVentas} días; pedido para {reporte.PedirParaDias} días.";
            if (mostrados != reporte.Items.Count)
                mensaje += $" Mostrando {mostrados}.";

            txtBajoStockResumen.Text = mensaje;
            txtBajoStockResumen.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the restock tab with a threshold, optionally focusing one product and ordering by
        /// recent alerts. It moves to the UI thread, waits for the control to load, checks
        /// permission, and prepares the filters before generating.
        /// </summary>
        public async Task OpenLowStockAsync(
            int threshold,
            bool autoGenerate = true,
            string stableKey = null,
            IReadOnlyDictionary<string, long> alertRecencyOrder = null,
            bool usarAlertasRecientes = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                // InvokeAsync yields a DispatcherOperation<Task>; Unwrap makes the await wait for
                // the whole inner call rather than only its start.
                await Dispatcher.InvokeAsync(() => OpenLowStockAsync(
                    threshold, autoGenerate, stableKey, alertRecencyOrder, usarAlertasRecientes)).Task.Unwrap();
                return;
            }

            // Waits for the load so the named controls used below exist.
            if (!IsLoaded)
                await WaitForControlLoadedAsync();

            var normalizedThreshold = NormalizeLowStockThreshold(threshold);
            // Without the permission it returns quietly, before the tab is selected or any field
            // changes.
            if (!await _permissionService.HasPermissionAsync("Informes.BajoStock"))
                return;

            SeleccionarTabBajoStock();
            txtThreshold.Text = normalizedThreshold.ToString(CultureInfo.InvariantCulture);

            // Always overwritten, so a call without a dictionary clears the recency order used by
            // the sort.
            _lowStockAlertRecencyOrder = alertRecencyOrder;
            if (usarAlertasRecientes)
                SelectLowStockSortOrder(ReposicionOrden.AlertasRecientes);
            // Venir por el acceso directo de la alerta del Dashboard debe dejar visible
            // justo el producto: se muestran todos los motivos y se centra el detalle.
            if (usarAlertasRecientes || !string.IsNullOrWhiteSpace(stableKey))
                SelectReposicionFiltro(ReposicionFiltro.Todos);

            // Errors stay silent on this path, unlike a manual Generate click.
            if (autoGenerate)
                await GenerateLowStockAsync(normalizedThreshold, stableKey, showValidationError: false);
        }

        /// <summary>
        /// Both inputs are validated with messages on; invalid input stops here before any fetch.
        /// </summary>
        private async void BtnGenerarBajoStock_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetLowStockThreshold(out var threshold, true))
                return;
            if (!TryGetReposicionPedirPara(out _, true))
                return;

            await GenerateLowStockAsync(threshold);
        }
        /// <summary>
        /// Re-sorts the cached report; before any report exists ApplyReposicionView returns without
        /// doing anything.
        /// </summary>
        private void CmbOrdenBajoStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyReposicionView();
        }

        /// <summary>
        /// Re-filters the cached report by reason; before any report exists this does nothing.
        /// </summary>
        private void CmbReposicionMotivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyReposicionView();
        }


        /// <summary>
        /// Export flow: check there are rows, offer the columns and grouping, parse the choices,
        /// build the plan, choose and validate a path, then write Excel or PDF.
        /// </summary>
        private async void BtnExportarBajoStock_Click(object sender, RoutedEventArgs e)
        {
            // The grid source is checked as well as the report, because the export uses the
            // filtered and sorted rows, not the full report.
            if (_reposicionReporte == null || !(dgBajoStock.ItemsSource is IEnumerable<ReposicionItem> fuente))
            {
                CustomMessageBox.Show("No hay datos de reposición generados para exportar.", "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Lo que el usuario está viendo: con los filtros y el orden ya aplicados.
            var items = fuente.ToList();
            // Kept in a local so the report stays paired with these rows even if the field changes
            // during the awaits below.
            var reporte = _reposicionReporte;
            if (items.Count == 0)
            {
                CustomMessageBox.Show("No hay datos de reposición generados para exportar.", "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Cost columns are offered only when this permission check returns true.
            var puedeCosto = await ResolverPermisoGananciasAsync();
            var variantes = VariantModeHelper.AreVariantsEnabled();
            var etiqueta1 = VariantModeHelper.GetAttribute1Label();
            var etiqueta2 = VariantModeHelper.GetAttribute2Label();

            // Each available column becomes a selection row; its enum name is stored as
            // PropertyName so it can be parsed back after the dialog, and its header includes the
            // sales window and the variant attribute labels.
            var dialog = new ExportDialog(
                ReposicionExportPlan.Disponibles(variantes, puedeCosto)
                    .Select(c => new ColumnSelection
                    {
                        Header = ReposicionExportPlan.Titulo(c.Columna, reporte.DiasVentas, etiqueta1, etiqueta2),
                        PropertyName = c.Columna.ToString(),
                        IsSelected = c.Defecto
                    }).ToList(),
                mostrarFiltros: false,
                mostrarColumnas: true)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
                Title = "Exportar reposición"
            };
            // Each pair is a label and a value, and the value is parsed as a ReposicionAgrupacion
            // name once the dialog closes.
            dialog.MostrarOpcionesAgrupacion(
                "Agrupar por",
                "Cada grupo lleva un título y un subtotal de «Sugerido a pedir»; dentro del grupo se mantiene el orden de la pantalla.",
                ("Sin agrupar", "Ninguna"),
                ("Proveedor", "Proveedor"),
                ("Marca", "Marca"),
                ("Categoría", "Categoria"));

            if (dialog.ShowDialog() != true)
                return;

            // Only selected rows whose name parses back to a ReposicionColumna are kept; any other
            // name is dropped without a message.
            var columnas = dialog.ColumnasSeleccionadas
                .Where(c => c.IsSelected && Enum.TryParse(c.PropertyName, out ReposicionColumna _))
                .Select(c => Enum.Parse<ReposicionColumna>(c.PropertyName))
                .ToList();
            if (columnas.Count == 0)
            {
                CustomMessageBox.Show("Seleccioná al menos una columna para exportar.", "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing or unparseable grouping falls back to Ninguna.
            var agrupacion = Enum.TryParse(dialog.AgrupacionElegida, out ReposicionAgrupacion parsed)
                ? parsed
                : ReposicionAgrupacion.Ninguna;
            var plan = ReposicionExportPlan.Crear(items, columnas, agrupacion,
                variantes, reporte.DiasVentas, etiqueta1, etiqueta2, puedeCosto);

            var extension = dialog.ExportarAExcel ? "xlsx" : "pdf";
            // The suggested file name carries the current day, month and year and the extension
            // that matches the chosen format.
            var saveFileDialog = ExportPathHelper.CreateSaveDialog(
                "Guardar informe de reposición",
                dialog.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                extension,
                $"InformeReposicion_{DateTime.Now:dd-MM-yyyy}.{extension}",
                Environment.SpecialFolder.MyDocuments);

            if (saveFileDialog.ShowDialog() != true)
                return;

            // Later steps use the path returned by the validator, not the raw dialog file name.
            if (!ExportPathHelper.TryValidatePath(saveFileDialog.FileName, out var path, out var error))
            {
                CustomMessageBox.Show(error, "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (dialog.ExportarAExcel)
                ExportarReposicionExcelCore(path, plan);
            else
                ExportarReposicionPdfCore(path, plan, reporte, dialog.PdfEnVertical);
        }

        /// <summary>
        /// Writes the workbook and offers to open it only when writing succeeded; any exception is
        /// shown to the user.
        /// </summary>
        private void ExportarReposicionExcelCore(string path, ReposicionExportPlan plan)
        {
            try
            {
                ReposicionExcelExport.Generar(path, plan);
                OfferOpenFile(path);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al exportar a Excel: " + ex.Message, "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The PDF also gets a header that describes the current reason filter, sort order and
        /// supplier.
        /// </summary>
        private void ExportarReposicionPdfCore(string path, ReposicionExportPlan plan, ReposicionReporte reporte, bool vertical)
        {
            // The supplier combo value is turned into header text: an empty value gives null, the
            // sentinel value gives the label "Sin proveedor", and any other value is used as the
            // name.
            var proveedor = GetSelectedReposicionProveedor() switch
            {
                "" => null,
                "\u0001sin-proveedor" => "Sin proveedor",
                var nombre => nombre
            };
            var filtros = ReposicionPdfExport.ConstruirFiltros(
                reporte, plan, DescripcionFiltroReposicion(), DescripcionOrdenBajoStock(), proveedor,
                VariantModeHelper.AreVariantsEnabled());
            // As in the Excel path, PDF errors are caught here and shown to the user.
            try
            {
                ReposicionPdfExport.Generar(path, plan, filtros, ReposicionPdfExport.ConstruirKpis(plan), DateTime.Now, vertical);
                OfferOpenFile(path);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al exportar a PDF: " + ex.Message, "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string DescripcionFiltroReposicion()
        {
            return GetSelectedReposicionFiltro() switch
            {
                ReposicionFiltro.BajoElMinimo => "Bajo el mínimo",
                ReposicionFiltro.SeAgotaPronto => "Se agota pronto",
                _ => "Todos"
            };
        }

        /// <summary>
        /// Any order not listed, including the default, reads "Urgencia".
        /// </summary>
        private string DescripcionOrdenBajoStock()
        {
            return GetSelectedReposicionOrden() switch
            {
                ReposicionOrden.MayorCantidad => "Mayor cantidad",
                ReposicionOrden.AltaMasReciente => "Alta más reciente",
                ReposicionOrden.AltaMasAntigua => "Alta más antigua",
                ReposicionOrden.AlertasRecientes => "Alertas recientes",
                ReposicionOrden.MenorCantidad => "Menor cantidad",
                _ => "Urgencia"
            };
        }
        /// <summary>
        /// These setters raise no notification, so GenerarInformeStockAsync calls OnProp after
        /// assigning them.
        /// </summary>
        public int StockTotalProductos { get; set; }
        public decimal StockUnidadesTotales { get; set; }
        public decimal StockValorizacionCosto { get; set; }
        public decimal StockValorizacionVenta { get; set; }

        private async void BtnGenerarInformeStock_Click(object sender, RoutedEventArgs e)
        {
            await GenerarInformeStockAsync();
        }

        /// <summary>
        /// Disables its button for the run, loads a summary with below-cost rows limited to
        /// MaxFilasBajoCostoInforme, publishes the figures, fills the panels and logs the result;
        /// errors are logged and shown, and the button is re-enabled in finally.
        /// </summary>
        private async Task GenerarInformeStockAsync()
        {
            if (BtnGenerarInformeStock != null)
                BtnGenerarInformeStock.IsEnabled = false;

            try
            {
                var summary = await _dbHelper.GetStockReportSummaryAsync(limiteBajoCosto: MaxFilasBajoCostoInforme);
                _ultimoInformeStock = summary;

                StockTotalProductos = summary.TotalProductos;
                StockUnidadesTotales = summary.UnidadesTotales;
                StockValorizacionCosto = summary.ValorizacionCosto;
                StockValorizacionVenta = summary.ValorizacionVenta;
                // When margins cannot be calculated, both strings read "No calculable" instead of
                // a number.
                StockGananciaPotencial = summary.MargenesCalculables ? summary.GananciaPotencial.ToCurrencyClean(CulturaArs) : "No calculable";
                StockMargenPromedio = summary.MargenesCalculables ? summary.MargenPromedio.ToString("P1", CulturaArs) : "No calculable";

                OnProp(nameof(StockTotalProductos));
                OnProp(nameof(StockUnidadesTotales));
                OnProp(nameof(StockValorizacionCosto));
                OnProp(nameof(StockValorizacionVenta));
                OnProp(nameof(StockGananciaPotencial));
                OnProp(nameof(StockMargenPromedio));

                // Called after _ultimoInformeStock is set; the grouping handler only calls it when
                // that field is not null.
                VolcarGraficosInformeStock();

                txtInformeStockHint.Visibility = Visibility.Collapsed;
                panelInformeStock.Visibility = Visibility.Visible;
                VolcarPanelBajoCosto(summary);
                VolcarPanelInformeParcial(summary);

                // Log de resultado (en thread principal tras el await).
                var gananciaPotencialLog = summary.MargenesCalculables
                    ? summary.GananciaPotencial.ToString("0.##", CultureInfo.InvariantCulture)
                    : "No calculable";
                // The log margin goes through TryPorcentajeMargenStock, and if that conversion
                // fails the log reads "No calculable" even when the margins are calculable.
                var margenPromedioLog = !summary.MargenesCalculables
                    ? "No calculable"
                    : TryPorcentajeMargenStock(summary.MargenPromedio, out var margenPct)
                        ? margenPct.ToString("0.##", CultureInfo.InvariantCulture)
                        : "No calculable";
                // Adds up the below-cost differences and formats the total for the log.
                var diferenciaBajoCostoTotal = FormatearSumaStock(
                    summary.ProductosBajoCosto.Select(issue => issue.Diferencia),
                    "0.##");
                // Log values use the invariant culture, while the on-screen strings above use
                // CulturaArs.
                AppLog.Info("Informes", "GenerarInformeStock", "Informe de stock generado.", "OK", extra: new Dictionary<string, string>
                {
                    ["Productos"] = summary.TotalProductos.ToString(),
                    ["Categorias"] = summary.PorCategoria.Count.ToString(),
                    ["Marcas"] = summary.PorMarca.Count.ToString(),
                    ["Unidades"] = summary.UnidadesTotales.ToString("0.###", CultureInfo.InvariantCulture),
                    ["ValorCosto"] = summary.ValorizacionCosto.ToString("0.##", CultureInfo.InvariantCulture),
                    ["ValorVenta"] = summary.ValorizacionVenta.ToString("0.##", CultureInfo.InvariantCulture),
                    ["Ganancia"] = gananciaPotencialLog,
                    ["MargenPct"] = margenPromedioLog,
                    ["ProductosBajoCosto"] = summary.ProductosBajoCosto.Count.ToString(),
                    ["DiferenciaBajoCosto"] = diferenciaBajoCostoTotal,
                    ["ProductosSinPrecio"] = summary.ProductosSinPrecio.ToString(),
                    ["InformeParcial"] = summary.EsParcial ? "SI" : "NO",
                    ["ValoresExcluidos"] = summary.ValoresExcluidos.Count.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch (Exception ex)
            {
                AppLog.Error("Informes", "GenerarInformeStock", "Error generando informe de stock.", ex);
                CustomMessageBox.Show("No se pudo generar el informe de stock: " + ex.Message,
                    "Informe de Stock", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (BtnGenerarInformeStock != null)
                    BtnGenerarInformeStock.IsEnabled = true;
            }
        }

        /// <summary>
        /// Regrouping redraws the charts from the cached summary without querying again, and is
        /// ignored before the first report.
        /// </summary>
        private void CmbStockAgrupacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ultimoInformeStock == null)
                return;

            VolcarGraficosInformeStock();
        }

        /// <summary>
        /// True only when the selected item's Tag is the string "Marca", ignoring case; a null
        /// combo, no selection or a non-string tag all give false.
        /// </summary>
        private bool AgrupacionStockEsMarca()
        {
            var seleccion = cmbStockAgrupacion?.SelectedItem as ComboBoxItem;
            return seleccion != null && string.Equals(seleccion.Tag as string, "Marca", StringComparison.OrdinalIgnoreCase);
        }
    }
}
