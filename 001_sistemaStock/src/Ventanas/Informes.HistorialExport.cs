/*
 * Builds the sales PDF report from a snapshot of the control's analytics fields plus awaited
 * database reads, and runs the sales history grid. For the grid it toggles a filter for receipts
 * with fiscal problems, lets the user choose visible columns persisted in settings, and exports
 * the current history query to Excel or PDF. These paths share several fields:
 * _soloComprobantesConProblema, _estadoArcaRestaurar, _historialColumnOptions (built once, lazily)
 * and _historialExportCts. Column options must exist before preferences are applied or export
 * columns are built, so every caller runs InitializeHistorialColumnOptions first.
 */
using LiveCharts;
using LiveCharts.Wpf;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Exportacion;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using IOPath = System.IO.Path;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        // 🔹 Exporta siempre a PDF
        private async Task ExportarVentasPdfCore(string path, OpcionesExportVentas opciones, CancellationToken token = default, bool vertical = false)
        {
            // The context is captured and the fields are read into locals before the first await.
            // The later awaits and the PDF therefore work from one consistent snapshot, even if
            // the fields change while the export runs.
            var context = UiReadContext.Capture();
            DateTime ventasDesde = _ventasDesde;
            DateTime ventasHasta = _ventasHasta;
            // Both rankings are trimmed with the same LimiteRanking value that the "Rankings"
            // filter row reports below.
            var topGananciaData = Recortar(_gananciaPositivaTodos, opciones.LimiteRanking);
            var metodosPagoData = _metodosPagoData.ToList();
            var analyticsVendedores = _analyticsVendedores.ToList();
            var analyticsKpisActual = _analyticsKpisActual;
            var analyticsKpisVar = _analyticsKpisVar;
            var analyticsTopClientes = Recortar(_analyticsClientesTodos, opciones.LimiteRanking);
            var analyticsTendencia = _analyticsTendencia.ToList();
            // These reads take the token, so a cancellation stops the export here, before any file
            // is written.
            var topVendidosData = await MasVendidosParaExportarAsync(ventasDesde, ventasHasta, opciones.LimiteRanking, token);
            var notasExportadas = await ReadNotasParaGraficosAsync(ventasDesde, ventasHasta, token);

            // Unsold products are queried only when the option is set. Otherwise this stays null
            // and is passed as null to SinVentas.
            List<ProductoSinVentaRow>? productosSinVenta = opciones.IncluirSinVentas
                ? await UiReadScheduler.RunAsync(
                    () => _dbHelper.GetProductosSinVentasAsync(ventasDesde, ventasHasta, token),
                    "Graficos.ExportarSinVentas",
                    token,
                    null)
                : null;

            // 🔹 Log: inicio de exportación a PDF
            AppLog.Info("Informes", "ExportarPdfVentas", "Inicio de exportacion a PDF.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Archivo"] = path });

            // El reporte ejecutivo incluye ganancias con la misma política visual del informe financiero.
            bool puedeVerGanancias = PuedeVerGanancias;
            // The dashboard flag is true as soon as either the trend series or the seller list has
            // at least one row.
            bool incluirDashboard = analyticsTendencia.Count > 0 || analyticsVendedores.Count > 0;

            // Filtros (usa tu helper de filtros + agrega Top N)
            var filtros = new List<InformePdfFiltro>
        {
            new("Período", $"{ventasDesde:dd/MM/yyyy} – {ventasHasta:dd/MM/yyyy}"),
            new("Importes", "ARS"),
            new("Variantes", VariantModeHelper.AreVariantsEnabled() ? "Activadas" : "Desactivadas"),
            new("Rankings", opciones.LimiteRanking.HasValue ? $"Top {opciones.LimiteRanking}" : "Todos")
        };

            // KPIs: toma los valores y variaciones del análisis del período
            var kpis = new List<InformePdfKpi>
        {
            new("Facturación", ReportPdfDesign.FormatMoney(analyticsKpisActual.Item1), FormatVariation(analyticsKpisVar.Item1)),
            new("Ventas", analyticsKpisActual.Item2.ToString("N0", CulturaArs), FormatVariation(analyticsKpisVar.Item2)),
            new("Ticket promedio", ReportPdfDesign.FormatMoney(analyticsKpisActual.Item3), FormatVariation(analyticsKpisVar.Item3))
        };
            // With the profit permission, the KPI list has four entries; without it, three. The
            // same permission decides whether the profitability ranking is built or left null.
            // That ranking's margin is multiplied by 100 (0.25 becomes 25), and a missing margin
            // counts as 0.
            if (puedeVerGanancias)
                kpis.Add(new InformePdfKpi("Margen comercial", ReportPdfDesign.FormatMoney(analyticsKpisActual.Item4), FormatVariation(analyticsKpisVar.Item4)));

            // The tuple's Item3 goes in the slot where clients pass Cantidad, and Item2 in the
            // slot where they pass Monto.
            var vendedores = analyticsVendedores
                .Select(v => new InformeVentasPdfFilaNombre(v.Item1, v.Item3, v.Item2))
                .ToList();
            var clientes = analyticsTopClientes
                .Select(c => new InformeVentasPdfFilaNombre(c.Cliente, c.Cantidad, c.Monto))
                .ToList();

            // Más vendidos (Top N controlado)
            var topVendidos = topVendidosData
                .Select(d => new InformeVentasPdfFilaProducto(
                    FormatearProductoConVariantes(d.Articulo, d.Marca, d.Talle, d.Color, false),
                    d.Marca?.Trim() ?? string.Empty,
                    d.CantidadVendida))
                .ToList();

            // Rentabilidad (solo si tiene permiso)
            var topGanancia = puedeVerGanancias
                ? topGananciaData
                    .Select(g => new InformeVentasPdfFilaGanancia(
                        g.Articulo ?? g.Nombre,
                        g.Marca ?? string.Empty,
                        g.VentasConCosto,
                        g.Costo,
                        g.Ganancia,
                        g.Margen.GetValueOrDefault() * 100m))
                    .ToList()
                : null;

            // Métodos de pago
            var metodos = metodosPagoData
                .Select(mp => new InformeVentasPdfFilaMetodoPago(
                    mp.MetodoPago,
                    mp.Cantidad,
                    mp.Total))
                .ToList();

            // Stays null when unsold products were not requested, so SinVentas receives null
            // rather than an empty list.
            List<InformeVentasPdfFilaSinVenta>? sinVentasDatos = null;
            if (productosSinVenta != null)
            {
                sinVentasDatos = productosSinVenta
                    .Select(p => new InformeVentasPdfFilaSinVenta(
                        FormatearProductoConVariantes(p.Articulo, p.Marca, p.Atributo1Valor, p.Atributo2Valor, false),
                        p.Marca ?? string.Empty,
                        p.CategoriaDisplay,
                        p.Stock,
                        p.VentaPorPeso,
                        p.PrecioVenta))
                    .ToList();
            }

            // Notes are ordered by FechaOrden, then by parsing FechaHora, and finally by
            // DateTime.MinValue, so notes with no usable date sort first. The fiscal number pads
            // the point of sale to 4 digits and the number to 8: point 3 and number 125 give
            // "0003-00000125". A missing point of sale prints as 0000. A blank internal number
            // shows "-" and a blank status shows "Emitida".
            var notas = notasExportadas
                .OrderBy(h => h.FechaOrden ?? TryParseFecha(h.FechaHora) ?? DateTime.MinValue)
                .Select(nota => new InformeVentasPdfFilaNota(
                        Fecha: nota.FechaHoraFormateada,
                        Tipo: nota.Tipo,
                        Modo: nota.NotaEsFiscal ? "Fiscal" : "No fiscal",
                        NumeroFiscal: nota.NotaNumeroComprobante.HasValue
                            ? $"{(nota.NotaPuntoVenta ?? 0):D4}-{nota.NotaNumeroComprobante.Value:D8}"
                            : "-",
                        NumeroInterno: string.IsNullOrWhiteSpace(nota.NotaNumeroInterno) ? "-" : nota.NotaNumeroInterno,
                        Estado: string.IsNullOrWhiteSpace(nota.NotaEstado) ? "Emitida" : nota.NotaEstado,
                        Total: nota.TotalPesos))
                .ToList();

            // Generado is stamped with the local time at the moment the data record is assembled,
            // not when the query ran.
            var datos = new InformeVentasPdfDatos(
                Desde: ventasDesde,
                Hasta: ventasHasta,
                TieneAnalitica: incluirDashboard,
                Filtros: filtros,
                Kpis: kpis,
                Vendedores: vendedores,
                Clientes: clientes,
                MasVendidos: topVendidos,
                Ganancias: topGanancia,
                MetodosPago: metodos,
                SinVentas: sinVentasDatos,
                Notas: notas,
                Generado: DateTime.Now
            );

            // The generator writes to the path handed in by WriteChartExportAsync, which also
            // receives the captured context and the token.
            await WriteChartExportAsync(path, temporary =>
                InformesExportPdfService.GenerarVentasPdf(temporary, datos, token, vertical),
                context,
                token);

            // This is reached only if the write returned without throwing. An exception propagates
            // to the caller, and neither the message nor the success log appears.
            CustomMessageBox.Show("Informe exportado a PDF.");

            // 🔹 Log: éxito de exportación a PDF
            AppLog.Info("Informes", "ExportarPdfVentas", "Exportacion a PDF finalizada.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Archivo"] = path });
        }

        /// <summary>
        /// Pressing Enter in the threshold box runs the same handler as the low-stock button.
        /// Marking the key handled stops it from being processed any further.
        /// </summary>
        private void TxtThreshold_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                BtnGenerarBajoStock_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Read from BusinessRegion.FiscalEnabled on every access, so each check below sees the
        /// current region setting.
        /// </summary>
        internal static bool ReprocesoAfipDisponible => BusinessRegion.FiscalEnabled;

        /// <summary>
        /// There are three outcomes. With fiscal features disabled, the filter is forced off and no
        /// search runs. When the history cannot be used, the current value is reapplied so the
        /// toggle's checked state matches the field again. Otherwise the filter flips and the
        /// history is searched again.
        /// </summary>
        private async void BtnHistorialProblemasAfip_Click(object sender, RoutedEventArgs e)
        {
            if (!ReprocesoAfipDisponible)
            {
                SincronizarFiltroComprobantesConProblema(false);
                return;
            }

            if (!CanUseHistorial)
            {
                SincronizarFiltroComprobantesConProblema(_soloComprobantesConProblema);
                return;
            }

            SincronizarFiltroComprobantesConProblema(!_soloComprobantesConProblema);
            await BuscarHistorialAsync(null, reason: "BtnHistorialProblemasAfip_Click");
        }

        /// <summary>
        /// Single place that keeps the field, the toggle's checked state, the help topic and the
        /// status column in step. The controls are null-checked because this can run before they
        /// exist.
        /// </summary>
        private void SincronizarFiltroComprobantesConProblema(bool activo)
        {
            _soloComprobantesConProblema = activo;
            if (btnHistorialProblemasAfip != null)
                btnHistorialProblemasAfip.IsChecked = activo;
            if (helpHistorial != null)
                helpHistorial.Topic = activo ? "arca.pendientes" : "informes.historial";
            AplicarVisibilidadEstadoArca();
        }

        /// <summary>
        /// Does nothing while the column is missing or fiscal features are off.
        /// </summary>
        private void AplicarVisibilidadEstadoArca()
        {
            if (colEstadoAfip == null || !ReprocesoAfipDisponible)
                return;

            if (_soloComprobantesConProblema)
            {
                if (colEstadoAfip.Visibility != Visibility.Visible)
                {
                    // ??= keeps only the first saved visibility, so repeated activations do not
                    // overwrite the original. Example: a Collapsed column is stored as Collapsed
                    // and shown; turning the filter off restores Collapsed. A column that was
                    // already visible is never stored or restored.
                    _estadoArcaRestaurar ??= colEstadoAfip.Visibility;
                    colEstadoAfip.Visibility = Visibility.Visible;
                }
            }
            else if (_estadoArcaRestaurar is { } visibilidad)
            {
                // Clearing the saved value before restoring it lets the next activation record a
                // fresh one.
                _estadoArcaRestaurar = null;
                colEstadoAfip.Visibility = visibilidad;
            }

            // Forces a layout pass so the grid resizes its columns after the visibility change.
            if (dgHistorialVentas != null)
            {
                dgHistorialVentas.UpdateLayout();
                DataGridLayoutBehavior.RefreshLayout(dgHistorialVentas);
            }
        }

        /// <summary>
        /// The setter raises a change notification so bindings pick up a newly assigned collection
        /// instance, not only changes inside it.
        /// </summary>
        public ObservableCollection<VentaHistorialItem> HistorialVentasList
        {
            get => _historialVentasList;
            set { _historialVentasList = value; OnProp(nameof(HistorialVentasList)); }
        }

        /// <summary>
        /// The order matters: the options must exist before the persisted preferences can be
        /// applied to them.
        /// </summary>
        private void DgHistorialVentas_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeHistorialColumnOptions();
            ApplyHistorialColumnPreferences();
        }

        /// <summary>
        /// async void handler, so every failure is caught here and shown to the user instead of
        /// escaping.
        /// </summary>
        private async void BtnConfigurarColumnasHistorial_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeHistorialColumnOptions();
                if (_historialColumnOptions.Count == 0)
                {
                    ShowHistorialMessage("No hay columnas configurables en el historial.", MessageBoxImage.Information);
                    return;
                }

                string? hiddenRaw = Settings.Default.HistorialColumnasOcultas;
                var hiddenColumns = ParseHiddenColumns(hiddenRaw);
                // A null setting or the default token means no custom choice was saved. In that
                // case each column's DefaultVisible wins over the parsed hidden list.
                bool useDefaultVisibility = hiddenRaw is null
                    || string.Equals(hiddenRaw, HistorialDefaultColumnsToken, StringComparison.Ordinal);

                var selections = _historialColumnOptions
                    .Select(c =>
                    {
                        bool isVisible = !hiddenColumns.Contains(c.Id);
                        if (useDefaultVisibility)
                            isVisible = c.DefaultVisible;
                        return c.CreateSelection(isVisible);
                    })
                    .ToList();

                var dialog = new ColumnVisibilitySettingsWindow(
                    selections,
                    "Elegí qué columnas querés ver en el historial.",
                    "Columnas del historial",
                    canResetWidths: true);

                // The dialog is owned by the containing window, or by the application's main
                // window when this control has none.
                Window? owner = Window.GetWindow(this);
                if (owner != null)
                    dialog.Owner = owner;
                else if (Application.Current?.MainWindow is Window fallbackOwner)
                    dialog.Owner = fallbackOwner;

                // The hidden IDs are saved before preferences are reapplied, so the grid reflects
                // the new choice. Widths are reset last, and only if the user asked for it.
                if (dialog.ShowDialog() == true)
                {
                    // Only columns the user left unchecked are saved, as hidden.
                    IEnumerable<string> hiddenIds = dialog.GetSelections()
                        .Where(s => !s.IsVisible)
                        .Select(s => s.ColumnId);
                    SaveHistorialHiddenColumns(hiddenIds);
                    ApplyHistorialColumnPreferences();
                    if (dialog.ResetWidthsRequested)
                        await DataGridLayoutBehavior.ResetPersistedLayoutAsync(dgHistorialVentas);
                }
            }
            catch (Exception ex)
            {
                ShowHistorialMessage($"No se pudo abrir la configuración de columnas: {ex.Message}", MessageBoxImage.Error);
            }
        }

        private void ShowHistorialMessage(string message, MessageBoxImage image = MessageBoxImage.Information)
        {
            // Falls back to the main window, and to an ownerless message box when neither window
            // exists.
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null)
                CustomMessageBox.Show(owner, message, "Historial", MessageBoxButton.OK, image);
            else
                CustomMessageBox.Show(message, "Historial", MessageBoxButton.OK, image);
        }

        private async void BtnExportarHistorial_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseHistorial)
                return;

            CancellationTokenSource? exportCts = null;
            try
            {
                var source = _historialQuery;
                // When _historialPage is null, TotalCount compares as null, which is not 0, so the
                // export continues with the query alone.
                if (source is null || _historialPage?.TotalCount == 0)
                {
                    ShowHistorialMessage("No hay filas visibles para exportar.", MessageBoxImage.Information);
                    return;
                }
                // The query must belong to the current session and branch. If it includes delivery
                // notes, the user must still have permission to see them.
                if (_historialQueryContext?.IsCurrent != true
                    || (source.Sources.HasFlag(Models.HistorialSources.Remitos) && !PuedeVerRemitos))
                {
                    ShowHistorialMessage(
                        "Actualizá el historial de la sesión y sucursal actuales antes de exportar.",
                        MessageBoxImage.Information);
                    return;
                }

                // Kept so that a result finishing after the session or branch changed can be
                // discarded.
                var queryContext = _historialQueryContext;
                var columnasDisponibles = BuildHistorialExportColumns();
                if (columnasDisponibles.Count == 0)
                {
                    ShowHistorialMessage("No hay columnas disponibles para exportar.", MessageBoxImage.Warning);
                    return;
                }

                var opcionesExport = new ExportDialog(columnasDisponibles, false, true, false, false)
                {
                    Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
                    Title = "Exportar historial"
                };

                if (opcionesExport.ShowDialog() != true)
                    return;

                // Only the columns checked in the dialog are exported; unchecking all of them
                // stops the export here.
                var columnasSeleccionadas = opcionesExport.ColumnasSeleccionadas.Where(c => c.IsSelected).ToList();
                if (columnasSeleccionadas.Count == 0)
                {
                    ShowHistorialMessage("Seleccioná al menos una columna para exportar.", MessageBoxImage.Warning);
                    return;
                }

                bool exportarAExcel = opcionesExport.ExportarAExcel;
                bool pdfVertical = opcionesExport.PdfEnVertical;
                string extension = exportarAExcel ? "xlsx" : "pdf";
                var dialog = ExportPathHelper.CreateSaveDialog(
                    "Guardar historial",
                    exportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                    extension,
                    $"historial_{DateTime.Now:yyyyMMdd_HHmm}.{extension}",
                    Environment.SpecialFolder.MyDocuments);

                if (dialog.ShowDialog(Window.GetWindow(this) ?? Application.Current?.MainWindow) != true)
                    return;

                // The wait cursor is cleared immediately on an invalid path, and the finally block
                // clears it again on every other exit.
                Mouse.OverrideCursor = Cursors.Wait;
                if (!ExportPathHelper.TryValidatePath(dialog.FileName, out string filePath, out string errorMessage))
                {
                    Mouse.OverrideCursor = null;
                    ShowHistorialMessage(errorMessage, MessageBoxImage.Warning);
                    return;
                }

                // The source is published in the field so other code can cancel this export. The
                // finally block clears the field only if it still holds this same instance.
                exportCts = new CancellationTokenSource();
                _historialExportCts = exportCts;
                var token = exportCts.Token;

                // Called here with the export token set, and again in finally after it is cleared.
                NotifyHistorialPaging();

                var filasVisibles = await ReadHistorialExportAsync(source, token);
                var service = new ExportacionService();
                if (exportarAExcel)
                {
                    // Excel is written on the thread pool. Passing the token to Task.Run only
                    // prevents a start that has not happened yet; the token is not given to the
                    // Excel writer itself.
                    await Task.Run(() => service.ExportarHistorialVentasAExcel(filePath, filasVisibles, columnasSeleccionadas), token);
                }
                else
                {
                    // The PDF goes through a temporary path, and the writer receives the context
                    // check so it can react to a stale query.
                    await ExportFileWriter.WriteAsync(filePath, temporary =>
                        service.ExportarHistorialVentasAPdf(temporary, filasVisibles, columnasSeleccionadas, pdfVertical),
                        token,
                        () => queryContext.IsCurrent);
                }

                // A cancelled export or a changed session ends silently, with no success message.
                if (token.IsCancellationRequested || !queryContext.IsCurrent)
                    return;

                ShowHistorialMessage("Exportación completada correctamente.", MessageBoxImage.Information);

                try
                {
                    // Opens the file with its associated program. Any failure is ignored, because
                    // the export itself has already succeeded.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is treated as a normal end and shows nothing.
                return;
            }
            catch (ExportDestinationInUseException ex)
            {
                // A destination that could not be replaced is logged as a warning, and the
                // exception's own message is shown.
                AppLog.Advertencia("Historial", "Exportar", "El archivo de destino no se pudo reemplazar.", "ARCHIVO_EN_USO");
                ShowHistorialMessage(ex.Message, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppLog.Error("Historial", "Exportar", "No se pudo exportar el historial.", ex);
                ShowHistorialMessage("No se pudo exportar el historial. Revisá la conexión, el destino y el espacio disponible; volvé a intentar.", MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Another export may have replaced the field meanwhile, so it is cleared only when
                // it still refers to this source.
                if (ReferenceEquals(_historialExportCts, exportCts))
                    _historialExportCts = null;

                exportCts?.Dispose();
                NotifyHistorialPaging();
                QueueHistoryTransition();
            }
        }

        /// <summary>
        /// Maps grid column IDs to VentaHistorialItem property names, case-insensitively. Options
        /// without a mapping, such as "Acciones", are left out. Each column is preselected when it
        /// is currently visible in the grid.
        /// </summary>
        private List<ColumnSelection> BuildHistorialExportColumns()
        {
            InitializeHistorialColumnOptions();

            var propertyByColumnId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["NumeroInterno"] = nameof(VentaHistorialItem.NumeroInterno),
                ["NumeroFiscal"] = nameof(VentaHistorialItem.NumeroFiscalDisplay),
                ["Cliente"] = nameof(VentaHistorialItem.Cliente),
                ["Vendedor"] = nameof(VentaHistorialItem.VendedorDisplay),
                ["FechaHora"] = nameof(VentaHistorialItem.FechaHoraFormateada),
                ["EstadoAfip"] = nameof(VentaHistorialItem.EstadoAfipDisplay),
                ["Creado"] = nameof(VentaHistorialItem.FechaCreacionPendienteFormateada),
                ["UltimoIntento"] = nameof(VentaHistorialItem.UltimoIntentoPendienteFormateada),
                ["Tipo"] = nameof(VentaHistorialItem.Tipo),
                ["MetodoPago"] = nameof(VentaHistorialItem.MetodoPagoDisplay),
                ["Total"] = nameof(VentaHistorialItem.TotalFormateado)
            };

            return _historialColumnOptions
                .Where(option => propertyByColumnId.ContainsKey(option.Id))
                .Select(option => new ColumnSelection
                {
                    Header = option.DisplayName,
                    PropertyName = propertyByColumnId[option.Id],
                    IsSelected = option.Column.Visibility == Visibility.Visible
                })
                .ToList();
        }

        /// <summary>
        /// Runs only once: later calls return as soon as any option exists. A null grid leaves the
        /// list empty so a later call can retry. Fiscal columns are added only if fiscal features
        /// are enabled at that first build, and the list is not rebuilt if the setting changes
        /// afterwards.
        /// </summary>
        private void InitializeHistorialColumnOptions()
        {
            if (_historialColumnOptions.Count > 0)
                return;

            if (dgHistorialVentas == null)
                return;

            AddHistorialColumnOption(colHistNumeroInterno, "NumeroInterno", "N° Interno");
            if (ReprocesoAfipDisponible)
                AddHistorialColumnOption(colHistNumeroFiscal, "NumeroFiscal", "N° Fiscal");
            AddHistorialColumnOption(colHistCliente, "Cliente", "Cliente");
            AddHistorialColumnOption(colHistVendedor, "Vendedor", "Vendedor");
            AddHistorialColumnOption(colHistFechaHora, "FechaHora", "Fecha / Hora");
            if (ReprocesoAfipDisponible)
                AddHistorialColumnOption(colEstadoAfip, "EstadoAfip", "Estado ARCA", defaultVisible: false);
            AddHistorialColumnOption(colCreado, "Creado", "Creado", defaultVisible: false);
            AddHistorialColumnOption(colUltimoIntento, "UltimoIntento", "Último intento", defaultVisible: false);
            AddHistorialColumnOption(colHistTipo, "Tipo", "Tipo");
            AddHistorialColumnOption(colHistMetodoPago, "MetodoPago", "Método de pago");
            AddHistorialColumnOption(colHistTotal, "Total", "Total");
            AddHistorialColumnOption(colHistAcciones, "Acciones", "Acciones");
        }
    }
}
