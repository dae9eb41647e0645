/*
 * Builds the sales analytics dashboard of the reports module, exports the sales report and opens
 * product detail from the ranking charts. BuildAnalytics turns current and previous period
 * summaries, note amounts and profit reports into KPI texts, variation texts with brushes, and
 * chart series, and keeps the intermediate tuples in the _analytics* fields. The best-sellers
 * ranking comes from CargarMasVendidosAsync, either per variant and limited by the query or
 * grouped by article in memory and then trimmed. ExportarVentasAsync counts products with stock
 * and no sales, shows the options and save dialogs, validates the path, then runs the Excel or PDF
 * export while _chartsExportCts marks an export as running and blocks a second one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using PdfiumViewer;
using LiveCharts;
using LiveCharts.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas.Exportacion;


namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Módulo de informes.
    /// </summary>
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The "Actual" arguments feed every display, while the "Previo" ones are used only as
        /// baselines for the variation texts. rowsActual and rowsPrevio are dereferenced directly,
        /// but either profit report may be null.
        /// </summary>
        private void BuildAnalytics(
            VentasAnalyticsResumen rowsActual, VentasAnalyticsResumen rowsPrevio,
            (decimal boleta, decimal agregados) notasActual, (decimal boleta, decimal agregados) notasPrevio,
            GananciaReporte gananciaActual, GananciaReporte gananciaPrevio,
            DateTime desde, DateTime hasta)
        {
            // Revenue is the sales total plus both note amounts, and the average ticket divides
            // that whole revenue, notes included, by the sale count alone. Example: TotalArs 9000,
            // boleta 500, agregados 500, Cantidad 4 gives rango 10000 and ticket 2500. Zero sales
            // gives a ticket of 0 instead of a division by zero, and a missing report or Totales
            // gives a profit of 0.
            var kpisActual = (
                rango: rowsActual.TotalArs + notasActual.boleta + notasActual.agregados,
                ventas: rowsActual.Cantidad,
                ticket: (rowsActual.Cantidad > 0)
                    ? (rowsActual.TotalArs + notasActual.boleta + notasActual.agregados)
                    / rowsActual.Cantidad
                    : 0m,
                ganancia: gananciaActual != null
                    ? (gananciaActual.Totales?.Ganancia ?? 0)
                    : 0m);

            // Same formulas as the current period. A null previous profit report makes the
            // previous profit 0, so the profit variation is then measured against zero.
            var kpisPrevio = (
                rango: rowsPrevio.TotalArs + notasPrevio.boleta + notasPrevio.agregados,
                ventas: rowsPrevio.Cantidad,
                ticket: (rowsPrevio.Cantidad > 0)
                    ? (rowsPrevio.TotalArs + notasPrevio.boleta + notasPrevio.agregados)
                    / rowsPrevio.Cantidad
                    : 0m,
                ganancia: gananciaPrevio != null
                    ? (gananciaPrevio.Totales?.Ganancia ?? 0)
                    : 0m);

            // Only the current report decides whether profit is shown at all.
            bool hayGanancia = gananciaActual != null;

            _analyticsKpisActual = kpisActual;
            KpiFacturacion = kpisActual.rango.ToCurrencyClean(CulturaArs);
            KpiVentas = kpisActual.ventas.ToString("N0", CulturaArs);
            KpiTicketPromedio = kpisActual.ticket.ToCurrencyClean(CulturaArs);
            // A dash instead of a formatted zero keeps "no profit data" distinguishable from a
            // real profit of 0.
            KpiGanancia = hayGanancia ? kpisActual.ganancia.ToCurrencyClean(CulturaArs) : "—";

            (string text, Brush brush) tuple;

            // Each CalcVar pair is computed once and split into the bound text and brush
            // properties.
            tuple = CalcVar(kpisActual.rango, kpisPrevio.rango);
            KpiFacturacionVar = tuple.text; KpiFacturacionVarBrush = tuple.brush;
            tuple = CalcVar(kpisActual.ventas, kpisPrevio.ventas);
            KpiVentasVar = tuple.text; KpiVentasVarBrush = tuple.brush;
            tuple = CalcVar(kpisActual.ticket, kpisPrevio.ticket);
            KpiTicketPromedioVar = tuple.text; KpiTicketPromedioVarBrush = tuple.brush;
            if (hayGanancia)
            {
                tuple = CalcVar(kpisActual.ganancia, kpisPrevio.ganancia);
                KpiGananciaVar = tuple.text; KpiGananciaVarBrush = tuple.brush;
            }
            else { KpiGananciaVar = string.Empty; KpiGananciaVarBrush = ThemeBrush("AppNeutralBrush"); }

            // Captured only after all four variation texts are set, so the snapshot includes the
            // blank profit text when it applies.
            _analyticsKpisVar = (KpiFacturacionVar, KpiVentasVar, KpiTicketPromedioVar, KpiGananciaVar);

            // Only the label format depends on this, since the trend points themselves come from
            // rowsActual. Times are dropped, so a 90-day span keeps "dd MMM" labels and a 91-day
            // span switches to "MMM yyyy".
            bool porMes = (hasta.Date - desde.Date).TotalDays > 90;

            // Profit is keyed by each period's start date, and periods starting on the same day
            // are summed. Without a current report the dictionary is empty and every trend point
            // gets profit 0.
            var gananciaPorDia = gananciaActual?.Periodos
                .GroupBy(p => p.Desde.Date)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Ganancia))
                ?? new Dictionary<DateTime, decimal>();

            // A trend point gets profit only when some period starts on exactly its date;
            // otherwise it shows 0.
            _analyticsTendencia = rowsActual.Tendencia
                .Select(t => (
                    Etiqueta: porMes ? t.Fecha.ToString("MMM yyyy", CulturaArs) : t.Fecha.ToString("dd MMM", CulturaArs),
                    Facturacion: t.TotalArs,
                    Ganancia: gananciaPorDia.TryGetValue(t.Fecha.Date, out var g) ? g : 0m,
                    Ventas: t.Cantidad))
                .ToList();

            TendenciaLabels = _analyticsTendencia.Select(t => t.Etiqueta).ToList();
            // The series collection is cleared and refilled in place so repeated builds don't
            // stack lines. The profit line is added only when a profit report exists.
            TendenciaSeries.Clear();
            TendenciaSeries.Add(new LineSeries { Title = "Facturación", Values = new ChartValues<decimal>(_analyticsTendencia.Select(t => t.Facturacion)), PointGeometrySize = 6 });
            if (hayGanancia)
                TendenciaSeries.Add(new LineSeries { Title = "Ganancia", Values = new ChartValues<decimal>(_analyticsTendencia.Select(t => t.Ganancia)), PointGeometrySize = 6 });
            OnProp(nameof(TendenciaLabels)); OnProp(nameof(TendenciaSeries));

            // Names are matched to the DayOfWeek array below by position, so the chart starts on
            // Monday even though DayOfWeek.Sunday is 0.
            string[] nombresDias = { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };
            // Each weekday may appear at most once in rowsActual.Dias, because ToDictionary throws
            // on a duplicate key. Weekdays with no row are shown as 0.
            var porDia = rowsActual.Dias.ToDictionary(d => d.Dia, d => (Total: d.TotalArs, Ventas: d.Cantidad));
            _analyticsDiaSemana = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
                .Select((dow, i) => (
                    Etiqueta: nombresDias[i],
                    Monto: porDia.TryGetValue(dow, out var t) ? t.Total : 0m,
                    Cantidad: porDia.TryGetValue(dow, out t) ? t.Ventas : 0))
                .ToList();

            DiaSemanaLabels = _analyticsDiaSemana.Select(d => d.Etiqueta).ToList();
            DiaSemanaSeries.Clear();
            DiaSemanaSeries.Add(new ColumnSeries { Title = "Facturación", Values = new ChartValues<decimal>(_analyticsDiaSemana.Select(d => d.Monto)) });
            OnProp(nameof(DiaSemanaLabels)); OnProp(nameof(DiaSemanaSeries));

            // The same one-row-per-key rule applies to hours. Only keys 0 to 23 are read, so other
            // hour values are ignored and missing hours become 0.
            var porHora = rowsActual.Horas.ToDictionary(h => h.Hora, h => (Total: h.TotalArs, Ventas: h.Cantidad));
            _analyticsHoras = Enumerable.Range(0, 24)
                .Select(h => (Hora: h,
                    Monto: porHora.TryGetValue(h, out var t) ? t.Total : 0m,
                    Cantidad: porHora.TryGetValue(h, out t) ? t.Ventas : 0))
                .ToList();

            // Hours are labelled with two digits, for example "07". This chart plots sale counts,
            // unlike the weekday chart, which plots amounts.
            HorasLabels = _analyticsHoras.Select(h => $"{h.Hora:00}").ToList();
            HorasSeries.Clear();
            HorasSeries.Add(new ColumnSeries { Title = "Ventas", Values = new ChartValues<int>(_analyticsHoras.Select(h => h.Cantidad)) });
            OnProp(nameof(HorasLabels)); OnProp(nameof(HorasSeries));

            // The sellers keep the order of rowsActual.Vendedores, and the featured seller is
            // simply the first entry. Pie values are rounded to two decimals, and their labels use
            // the PDF report's money format.
            _analyticsVendedores = rowsActual.Vendedores.Select(g => (Nombre: g.Vendedor, Monto: g.TotalArs, Cantidad: g.Cantidad)).ToList();
            VendedoresSeries.Clear();
            foreach (var v in _analyticsVendedores)
                VendedoresSeries.Add(new PieSeries { Title = v.Nombre, Values = new ChartValues<decimal> { Math.Round(v.Monto, 2) }, DataLabels = true, LabelPoint = point => ReportPdfDesign.FormatMoney((decimal)point.Y) });
            VendedorDestacado = _analyticsVendedores.Count > 0
                ? $"Vendedor destacado: {_analyticsVendedores[0].Nombre} — {_analyticsVendedores[0].Monto.ToCurrencyClean(CulturaArs)} ({_analyticsVendedores[0].Cantidad} ventas)"
                : "Sin ventas en el período.";
            OnProp(nameof(VendedoresSeries)); OnProp(nameof(VendedorDestacado));

            _analyticsClientesTodos = rowsActual.Clientes
                .Select(g => new TopClienteVm { Cliente = g.Cliente, Cantidad = g.Cantidad, Monto = g.TotalArs })
                .ToList();

            // Every client stays in _analyticsClientesTodos, while the screen list keeps only the
            // first TopRankingPantalla entries in their incoming order.
            _analyticsTopClientes = _analyticsClientesTodos.Take(TopRankingPantalla).ToList();

            // The bound list is cleared and refilled in place rather than replaced.
            TopClientesList.Clear();
            foreach (var tc in _analyticsTopClientes)
                TopClientesList.Add(tc);

            // KPI notifications are raised last, after every value they depend on is set.
            OnProp(nameof(KpiFacturacion)); OnProp(nameof(KpiVentas)); OnProp(nameof(KpiTicketPromedio)); OnProp(nameof(KpiGanancia));
            OnProp(nameof(KpiFacturacionVar)); OnProp(nameof(KpiVentasVar)); OnProp(nameof(KpiTicketPromedioVar)); OnProp(nameof(KpiGananciaVar));
            OnProp(nameof(KpiFacturacionVarBrush)); OnProp(nameof(KpiVentasVarBrush)); OnProp(nameof(KpiTicketPromedioVarBrush)); OnProp(nameof(KpiGananciaVarBrush));

            // Colors are applied after the series are recreated, because the new series objects
            // carry no theme colors yet.
            ActualizarColoresGraficos();
        }

        /// <summary>
        /// A null limit keeps every row; otherwise only the first N in the given order are kept.
        /// </summary>
        internal static List<T> Recortar<T>(IEnumerable<T> filas, int? limite) =>
            limite == null ? filas.ToList() : filas.Take(limite.Value).ToList();

        /// <summary>
        /// Variants collapse into one row per Articulo and Marca, with Talle and Color cleared.
        /// Example: the same article in size S with 3 sold and size M with 5 sold becomes one row
        /// with 8. VentaPorPeso is true if any variant is sold by weight, and the highest
        /// ProductoId stands for the group.
        /// </summary>
        internal static List<VentaResumenDto> AgruparMasVendidosPorArticulo(
            IEnumerable<VentaResumenDto> filas, int? limite)
        {
            var porArticulo = filas
                .GroupBy(v => new { v.Articulo, v.Marca })
                .Select(g => new VentaResumenDto(
                    Articulo: g.Key.Articulo,
                    Marca: g.Key.Marca,
                    Talle: null,
                    Color: null,
                    CantidadVendida: g.Sum(x => x.CantidadVendida),
                    VentaPorPeso: g.Any(x => x.VentaPorPeso))
                {
                    ProductoId = g.Max(x => x.ProductoId)
                })
                .OrderByDescending(g => g.CantidadVendida);
            // Rows are sorted by quantity before trimming, so the limit keeps the best sellers.
            return Recortar(porArticulo, limite);
        }

        private async Task<List<VentaResumenDto>> CargarMasVendidosAsync(
            DateTime desde, DateTime hasta, int? limite, CancellationToken token)
        {
            // With variants off, the query must return every row. Limiting it first would cut
            // variants before their quantities are summed per article.
            bool variantes = VariantModeHelper.AreVariantsEnabled();

            // Con variantes activadas el ranking se muestra por variante y se pide ya limitado;
            // sin variantes se trae todo y se agrupa por artículo antes de recortar.
            int topN = variantes && limite.HasValue ? limite.Value : int.MaxValue;
            var filas = await UiReadScheduler.RunAsync(
                () => _dbHelper.GetTopVendidosAsync(desde, hasta, topN, cancellationToken: token),
                "Graficos.Ranking", token);
            return variantes ? filas : AgruparMasVendidosPorArticulo(filas, limite);
        }

        /// <summary>
        /// ToList hands the caller a copy, so the export never shares the list behind the screen
        /// chart.
        /// </summary>
        private Task<List<VentaResumenDto>> MasVendidosParaExportarAsync(
            DateTime desde, DateTime hasta, int? limite, CancellationToken token)
        {
            // El Top de la pantalla ya está cargado en memoria: se reutiliza en vez de repetir la consulta.
            // Para cualquier otro límite (Top 50 o Todos) se vuelve a consultar.
            if (limite == TopRankingPantalla)
                return Task.FromResult(_topVendidosData.ToList());

            return CargarMasVendidosAsync(desde, hasta, limite, token);
        }

        /// <summary>
        /// Cuenta cuántos productos con stock no tuvieron ventas en el período, pidiendo una página de una sola fila y
        /// leyendo solo su total. Si la consulta falla devuelve null y deja una advertencia en el log.
        /// </summary>
        private async Task<int?> ContarProductosSinVentasAsync(DateTime desde, DateTime hasta)
        {
            try
            {
                // A one-row page keeps the transfer minimal, since only TotalCount is used.
                var r = await UiReadScheduler.RunAsync(() =>
                    _dbHelper.GetProductosSinVentasPageAsync(new ProductosSinVentasPageRequest
                    {
                        Desde = desde,
                        Hasta = hasta,
                        PageSize = 1
                    }), "Graficos.ContarSinVentas");
                return r.TotalCount;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Advertencia("Informes", "ContarSinVentas",
                    $"No se pudo contar los productos sin ventas: {ex.GetType().Name}.");
                return null;
            }
        }

        /// <summary>Texto de la opción "incluir los productos sin ventas en el período": con su cantidad si
        /// <paramref name="total"/> se pudo contar, o el mismo enunciado sin cantidad si no.</summary>
        internal static string TextoIncluirSinVentas(int? total) =>
            total == null
                ? "Incluir los productos con stock sin ventas en el período"
                : $"Incluir los productos con stock sin ventas en el período ({total.Value.ToString("N0", CulturaArs)})";

        private async Task ExportarVentasAsync()
        {
            // A non-null token source means an export is already running, so a second request
            // returns silently.
            if (_chartsExportCts != null) return;

            if (!CanExportCharts)
            {
                CustomMessageBox.Show(
                    "No hay datos generados para exportar. Por favor, generá el informe primero.",
                    "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The count is read before the dialog opens so the option text can show it. On failure
            // the option text appears without a number.
            var totalSinVentas = await ContarProductosSinVentasAsync(_ventasDesde, _ventasHasta);

            // The owner falls back to the main window when this control is not hosted in a window.
            var opciones = new ExportDialog(null, false, false, false, true) { Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow, Title = "Exportar ventas" };
            opciones.MostrarOpcionesRanking(
                "Rankings",
                PuedeVerGanancias
                    ? "Más vendidos, mayor ganancia y top clientes."
                    : "Más vendidos y top clientes.",
                new (string, int?)[]
                {
                    ("Top 10, como en pantalla", TopRankingPantalla),
                    ("Top 50", 50),
                    ("Todos", null)
                }
                );
            opciones.MostrarSeccionOpcional(TextoIncluirSinVentas(totalSinVentas), false);
            // Cancelling either dialog ends the method before any export state is touched.
            if (!opciones.ShowDialog().GetValueOrDefault()) return;

            var opciones_export = new OpcionesExportVentas(opciones.LimiteRanking, opciones.IncluirSeccionOpcional);

            // The extension follows the chosen format, and the default file name carries the
            // current date as dd-MM-yyyy.
            string ext = opciones.ExportarAExcel ? "xlsx" : "pdf";
            var save = ExportPathHelper.CreateSaveDialog(
                "Guardar informe de ventas",
                opciones.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                ext,
                $"InformeVentas_{DateTime.Now:dd-MM-yyyy}.{ext}",
                Environment.SpecialFolder.MyDocuments);

            if (!save.ShowDialog().GetValueOrDefault()) return;

            // Se valida la ruta antes de marcar la exportación en curso, para que el error salga de inmediato.
            if (!ExportPathHelper.TryValidatePath(save.FileName, out var path, out var validaMsg))
            {
                CustomMessageBox.Show(validaMsg, "Exportar",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The token source is created outside the inner try, so the outer finally disposes it
            // only after the inner finally has cleared the field. The field therefore never points
            // at a disposed source.
            var exportCts = new CancellationTokenSource();
            try
            {
                // The notification makes bindings re-read CanExportCharts while the export runs,
                // and again in the finally block once it ends.
                _chartsExportCts = exportCts;
                OnProp(nameof(CanExportCharts));

                try
                {
                    if (opciones.ExportarAExcel)
                        await ExportarVentasExcelCore(path, opciones_export, exportCts.Token);
                    else
                        await ExportarVentasPdfCore(path, opciones_export, exportCts.Token, opciones.PdfEnVertical);
                }
                catch (OperationCanceledException) { }
                catch (sistemaStock.Helpers.ExportDestinationInUseException ex)
                {
                    // A destination file in use gets its own warning, while any other failure is
                    // logged and shown as a generic message.
                    AvisarArchivoEnUso("Informes", "ExportarGraficos", path, ex);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Informes", "ExportarGraficos", "No se pudo exportar el informe.", ex);
                    CustomMessageBox.Show("No se pudo exportar el informe. Revisá la conexión, el destino y el espacio disponible.");
                }
                finally
                {
                    _chartsExportCts = null;
                    OnProp(nameof(CanExportCharts));
                }
            }
            finally
            {
                exportCts?.Dispose();
            }
        }

        private static Task WriteChartExportAsync(string path, Action<string> build, UiReadContext context, CancellationToken token)
        {
            // The writer receives a callback that reports whether the given read context is still
            // current.
            return ExportFileWriter.WriteAsync(path, build, token, () => context.IsCurrent);
        }

        /// <summary>
        /// Only the file name goes into the log metadata, not the full path.
        /// </summary>
        private static void AvisarArchivoEnUso(string modulo, string accion, string path, ExportDestinationInUseException ex)
        {
            // Metadato estructurado con el nombre del archivo que está en uso, en vez de interpolarlo en el texto.
            AppLog.Advertencia(modulo, accion, "El archivo de destino no se pudo reemplazar.", "ARCHIVO_EN_USO", extra: new Dictionary<string, string> { ["Archivo"] = Path.GetFileName(path) });
            CustomMessageBox.Show(ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void TopVendidosChart_DataClick(object sender, LiveCharts.ChartPoint point)
        {
            // The point key is used as an index into the ranking data, and clicks outside its
            // range are ignored. The rank shown is the index plus one, so the first bar reads
            // "#1".
            int index = point.Key;
            if (index < 0 || index >= _topVendidosData.Count)
                return;

            var item = _topVendidosData[index];
            AbrirDetalleProductoAsync(item.ProductoId, item.Articulo, item.Marca,
                item.Talle, item.Color, item.CantidadVendida,
                item.VentaPorPeso, null, $"#{index + 1} en Más vendidos");
        }

        private void TopGananciaChart_DataClick(object sender, LiveCharts.ChartPoint point)
        {
            int index = point.Key;
            if (index < 0 || index >= _topGananciaData.Count)
                return;

            var item = _topGananciaData[index];
            // A missing ProductoId is passed as 0, weight selling is assumed false, and the
            // ranking item itself is passed along.
            AbrirDetalleProductoAsync(item.ProductoId ?? 0, item.Nombre, null, null, null,
                item.Unidades, false, item,
                $"#{index + 1} en ganancia");
        }

        /// <summary>Base de los importes del detalle de producto, leída la primera vez que se pide
        /// sobre el rango actual del informe (agrupación por mes, sin rankings) y guardada para las
        /// siguientes. Si la lectura falla devuelve null y se vuelve a intentar la próxima vez.</summary>
        internal async Task<string> ResolverEtiquetaBaseImportesAsync()
        {
            // The flag is kept separately from the value, so a null label from EtiquetaBase is
            // cached too. A failed read leaves the flag unset, so the next call tries again.
            if (_etiquetaBaseResuelta) return _etiquetaBaseImportes;

            try
            {
                var r = await _dbHelper.GetGananciaReporteAsync(new GananciaConsulta
                {
                    Desde = _ventasDesde,
                    Hasta = _ventasHasta,
                    Agrupacion = GananciaAgrupacion.Mes,
                    IncluirRankings = false
                });
                _etiquetaBaseImportes = GananciasPresentacion.EtiquetaBase(r);
                _etiquetaBaseResuelta = true;
                return _etiquetaBaseImportes;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Informes", "EtiquetaBaseDetalleProducto",
                    $"No se pudo leer la base de los importes del detalle de producto: {ex.Message}");
                return null;
            }
        }
    }
}
