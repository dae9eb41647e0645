/*
 * Exports a stock summary to an Excel workbook or a PDF and builds the rotation report shown on
 * its own tab. Both exports catch every exception, show it in a message box, and offer to open the
 * file only after a successful write. The rotation report reads the two date pickers and a sales
 * threshold, then awaits a database query and a second lookup. It stores the results and query
 * parameters in fields, rebuilds the KPIs and charts, and then raises change notifications. The
 * shared flags _generandoRotacion and _rotacionNeedsRefresh block overlapping runs and mark a
 * report that must be regenerated later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MySqlConnector;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Windows.Shapes;
using Path = System.IO.Path;
using ClosedXML.Excel;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpPage = PdfSharp.Pdf.PdfPage;
using PdfSharpPageOrientation = PdfSharp.PageOrientation;
using PdfSharpPageSize = PdfSharp.PageSize;
using LiveCharts;
using LiveCharts.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The workbook is built in memory and written only at SaveAs. Sheets are added in this
        /// order: Resumen, Por categoría, Por marca, Venta bajo costo, Valores excluidos. The last
        /// two appear only when they have rows. Any exception is shown to the user and not
        /// rethrown, so callers get no failure signal.
        /// </summary>
        private void ExportarInformeStockExcelCore(string path, StockReportSummary summary)
        {
            try
            {
                // The using declaration disposes the workbook when the method exits, whether the
                // save succeeds or an exception goes to the catch block.
                using var workbook = new XLWorkbook();

                // Una hoja por cada desglose.
                void AgregarHojaGrupos(string nombreHoja, string etiqueta, List<StockReportGroup> grupos)
                {
                    // The header row is always row 1 with six fixed columns. Each group sheet is
                    // added even when the list is empty, in which case it holds only the header.
                    var sheet = workbook.Worksheets.Add(nombreHoja);
                    sheet.Cell(1, 1).Value = etiqueta;
                    sheet.Cell(1, 2).Value = "Productos";
                    sheet.Cell(1, 3).Value = "Unidades";
                    sheet.Cell(1, 4).Value = "Valor a costo";
                    sheet.Cell(1, 5).Value = "Valor a venta";
                    sheet.Cell(1, 6).Value = "Estado";
                    var headerRange = sheet.Range(1, 1, 1, 6);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

                    // Data starts at row 2, directly under the header, and each group takes one
                    // row.
                    var fila = 2;
                    foreach (var g in grupos)
                    {
                        sheet.Cell(fila, 1).Value = g.Nombre;
                        sheet.Cell(fila, 2).SetValue(g.Productos);
                        sheet.Cell(fila, 3).SetValue(g.Unidades);
                        sheet.Cell(fila, 4).SetValue(g.ValorCosto);
                        sheet.Cell(fila, 4).Style.NumberFormat.Format = "#,##0.00";
                        sheet.Cell(fila, 5).SetValue(g.ValorVenta);
                        sheet.Cell(fila, 5).Style.NumberFormat.Format = "#,##0.00";
                        // The status column lists partial metrics through
                        // DescribirMetricaParcialStock, joined with commas. For example, a group
                        // with two partial metrics A and B shows "Parcial: A, B". A null or empty
                        // list shows "Completo".
                        sheet.Cell(fila, 6).Value = g.MetricasParciales is { Count: > 0 }
                            ? $"Parcial: {string.Join(", ", g.MetricasParciales.Select(DescribirMetricaParcialStock))}"
                            : "Completo";
                        fila++;
                    }

                    // Widths are adjusted after all rows are written, so they fit the longest data
                    // as well as the header.
                    sheet.Columns().AdjustToContents();
                }

                void AgregarHojaValoresExcluidos(StockReportSummary resumen)
                {
                    // A null list is treated as empty, and an empty list adds no sheet at all.
                    var excluidos = resumen.ValoresExcluidos ?? new List<StockReportExcludedValue>();
                    if (excluidos.Count == 0)
                    {
                        return;
                    }

                    var sheet = workbook.Worksheets.Add("Valores excluidos");
                    string[] headers = { "N°", "Artículo", "Detalle" };
                    for (int c = 0; c < headers.Length; c++)
                    {
                        sheet.Cell(1, c + 1).Value = headers[c];
                    }
                    sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
                    sheet.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.LightGray;

                    int fila = 2;
                    foreach (var e in excluidos)
                    {
                        // The Id is cast to double so the cell holds a number rather than text.
                        sheet.Cell(fila, 1).SetValue((double)e.Id);
                        sheet.Cell(fila, 2).Value = e.Articulo;
                        sheet.Cell(fila, 3).Value = e.Detalle;
                        fila++;
                    }

                    sheet.Columns().AdjustToContents();
                }
                void AgregarHojaBajoCosto(StockReportSummary resumen)
                {
                    var bajoCosto = resumen.ProductosBajoCosto;
                    // A null or empty list skips the sheet, the same as for excluded values.
                    if (bajoCosto == null || bajoCosto.Count == 0)
                    {
                        return;
                    }

                    var sheet = workbook.Worksheets.Add("Venta bajo costo");
                    string[] headers = { "Artículo", "Marca", "Categoría", "Cantidad", "Costo unitario", "Precio de venta", "Diferencia" };
                    for (int col = 0; col < headers.Length; col++)
                    {
                        sheet.Cell(1, col + 1).Value = headers[col];
                    }
                    sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
                    sheet.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.LightGray;

                    int fila = 2;
                    foreach (var p in bajoCosto)
                    {
                        sheet.Cell(fila, 1).Value = p.Articulo;
                        // Missing brand or category is written as empty text so the cell is never
                        // left unset.
                        sheet.Cell(fila, 2).Value = p.Marca ?? "";
                        sheet.Cell(fila, 3).Value = p.Categoria ?? "";
                        sheet.Cell(fila, 4).SetValue(p.Cantidad);
                        sheet.Cell(fila, 5).SetValue(p.PrecioUnitario);
                        sheet.Cell(fila, 6).SetValue(p.PrecioVenta);
                        sheet.Cell(fila, 7).SetValue(p.Diferencia);
                        // Columns 5 to 7 (unit cost, sale price and difference) get two decimals.
                        // Column 4, the quantity, keeps the default format.
                        for (int c = 5; c <= 7; c++)
                        {
                            sheet.Cell(fila, c).Style.NumberFormat.Format = "#,##0.00";
                        }
                        fila++;
                    }

                    sheet.Columns().AdjustToContents();
                }

                var wsResumen = workbook.Worksheets.Add("Resumen");
                wsResumen.Cell(1, 1).Value = "Informe de Stock";
                wsResumen.Cell(1, 1).Style.Font.Bold = true;
                // The timestamp comes from UTC converted by ArgentinaTimeHelper, so it does not
                // depend on the machine's time zone. The PDF path passes DateTime.Now instead.
                wsResumen.Cell(2, 1).Value = $"Generado: {ArgentinaTimeHelper.ToArgentinaTime(DateTime.UtcNow):dd/MM/yyyy HH:mm}";

                // Boxing to object lets the same slot hold either the decimal amount or the text
                // "No calculable" when margins cannot be computed.
                var gananciaPotencial = summary.MargenesCalculables
                    ? (object)summary.GananciaPotencial
                    : "No calculable";
                // The margin is shown only when margins are calculable and
                // TryPorcentajeMargenStock succeeds. If either check fails, the cell shows "No
                // calculable".
                var margenPromedio = summary.MargenesCalculables && TryPorcentajeMargenStock(summary.MargenPromedio, out var margenPorcentual)
                    ? (object)margenPorcentual
                    : "No calculable";

                // Each tuple gives the label, the value and whether to apply money format. Array
                // order is the order of rows on the sheet.
                var filasResumen = new (string Etiqueta, object Valor, bool EsMoneda)[]
                {
                    ("Productos", summary.TotalProductos, false),
                    ("Unidades totales", summary.UnidadesTotales, false),
                    ("Valorización a costo", summary.ValorizacionCosto, true),
                    ("Valorización a venta", summary.ValorizacionVenta, true),
                    ("Ganancia potencial", gananciaPotencial, true),
                    ("Margen promedio (%)", margenPromedio, false),
                    ("Productos con venta bajo costo", TotalBajoCosto(summary), false),
                    ("Productos sin precio en la lista", summary.ProductosSinPrecio, false)
                };

                // Rows start at 4, which leaves row 3 blank under the title and timestamp.
                var filaResumen = 4;
                foreach (var (etiqueta, valor, esMoneda) in filasResumen)
                {
                    wsResumen.Cell(filaResumen, 1).Value = etiqueta;
                    wsResumen.Cell(filaResumen, 1).Style.Font.Bold = true;
                    // Only boxed decimals become numeric cells. Values of any other type,
                    // including the "No calculable" text, are written as text through ToString.
                    // The margin row is numeric but unformatted because its flag is false.
                    if (valor is decimal decimalValor)
                    {
                        wsResumen.Cell(filaResumen, 2).SetValue(decimalValor);
                        if (esMoneda)
                        {
                            wsResumen.Cell(filaResumen, 2).Style.NumberFormat.Format = "#,##0.00";
                        }
                    }
                    else
                    {
                        // A null value is written as an empty string.
                        wsResumen.Cell(filaResumen, 2).Value = valor?.ToString() ?? string.Empty;
                    }

                    filaResumen++;
                }

                if (summary.EsParcial)
                {
                    // The notice goes one row below the last summary row, leaving a gap. With the
                    // eight rows at 4 to 11, filaResumen ends at 12 and the notice lands on row
                    // 13.
                    wsResumen.Cell(filaResumen + 1, 1).Value = "INFORME PARCIAL";
                    wsResumen.Cell(filaResumen + 1, 1).Style.Font.Bold = true;
                    wsResumen.Cell(filaResumen + 1, 2).Value =
                        $"{summary.ValoresExcluidos.Count} valores fuera del rango representable quedaron excluidos de los subtotales; ver la hoja \"Valores excluidos\".";
                }

                // The summary columns are sized before the other sheets are added. Each sheet is
                // sized on its own.
                wsResumen.Columns().AdjustToContents();
                AgregarHojaGrupos("Por categoría", "Categoría", summary.PorCategoria);
                AgregarHojaGrupos("Por marca", "Marca", summary.PorMarca);
                AgregarHojaBajoCosto(summary);
                AgregarHojaValoresExcluidos(summary);

                // OfferOpenFile runs only if SaveAs returns normally. A failed save goes straight
                // to the message box.
                workbook.SaveAs(path);
                OfferOpenFile(path);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Error al exportar a Excel: {ex.Message}", "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The KPI values are formatted to strings here with CulturaArs before being handed to the
        /// PDF service. The filter list is passed empty. Profit and average margin are formatted
        /// from the summary directly, without the MargenesCalculables check the Excel path applies.
        /// </summary>
        private void ExportarInformeStockPdfCore(string path, StockReportSummary summary, bool vertical)
        {
            try
            {
                var filtros = new List<InformePdfFiltro>();
                var kpis = new List<InformePdfKpi>
                {
                    new InformePdfKpi("Productos", summary.TotalProductos.ToString("N0", CulturaArs)),
                    new InformePdfKpi("Unidades totales", InformesExportPdfService.FormatearCantidad(summary.UnidadesTotales)),
                    new InformePdfKpi("Valorización a costo", ReportPdfDesign.FormatMoney(summary.ValorizacionCosto)),
                    new InformePdfKpi("Valorización a venta", ReportPdfDesign.FormatMoney(summary.ValorizacionVenta)),
                    new InformePdfKpi("Ganancia potencial", ReportPdfDesign.FormatMoney(summary.GananciaPotencial)),
                    new InformePdfKpi("Margen promedio", summary.MargenPromedio.ToString("P1", CulturaArs)),
                    new InformePdfKpi("Venta bajo costo", TotalBajoCosto(summary).ToString("N0", CulturaArs), "Productos con precio de venta menor al costo"),
                    new InformePdfKpi("Sin precio en la lista", summary.ProductosSinPrecio.ToString("N0", CulturaArs), "Suman costo y cero venta")
                };

                // The local DateTime.Now is passed as the generation time, and the vertical flag
                // is passed through unchanged.
                InformesExportPdfService.GenerarInformeStockPdf(path, summary, filtros, kpis, DateTime.Now, vertical);
                OfferOpenFile(path);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Error al exportar a PDF: {ex.Message}", "Error de Exportación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnGenerarRotacion_Click(object sender, RoutedEventArgs e)
        {
            // This is an async void handler, but GenerarInformeRotacionAsync catches its own
            // exceptions, so none escape to the dispatcher.
            await GenerarInformeRotacionAsync();
        }

        private int GetRotacionUmbralVentas()
        {
            // The threshold is the Tag of the selected item, parsed with the invariant culture. No
            // selection, a missing or non-numeric Tag, or a negative number all fall back to 2.
            // For example, Tag "5" gives 5 and Tag "-1" gives 2.
            if (cmbRotacionUmbral?.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var umbral)
                && umbral >= 0)
            {
                return umbral;
            }

            return 2;
        }

        private void DpRotacionFecha_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Any date change marks the report stale, even if it is not regenerated now.
            _rotacionNeedsRefresh = true;
            if (sender is DatePicker dp && dp.SelectedDate.HasValue)
            {
                // Rewriting Text as dd/MM/yyyy is queued at Background priority, so it runs after
                // the picker has finished its own selection processing.
                Dispatcher.BeginInvoke(new Action(() => dp.Text = dp.SelectedDate.Value.ToString("dd/MM/yyyy", CulturaArs)), DispatcherPriority.Background);
            }
            ActualizarPeriodoBotonSeleccionado();
        }

        private void ActualizarPeriodoBotonSeleccionado()
        {
            // If either date is missing, the period is 0.
            if (dpRotDesde?.SelectedDate == null || dpRotHasta?.SelectedDate == null)
            {
                RotacionPeriodoDias = 0;
                return;
            }

            // The day count is inclusive of both ends. For example, the 1st to the 30th gives 29 +
            // 1 = 30, which maps to 30. A 45-day range maps to 0 because only 30, 60, 90 and 180
            // are kept.
            var dias = (dpRotHasta.SelectedDate.Value.Date - dpRotDesde.SelectedDate.Value.Date).Days + 1;
            RotacionPeriodoDias = dias switch
            {
                30 => 30,
                60 => 60,
                90 => 90,
                180 => 180,
                _ => 0
            };
        }

        private async void CmbRotacionUmbral_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Every early exit sets _rotacionNeedsRefresh, so the threshold change is applied on a
            // later run rather than lost.
            if (!IsLoaded || !IsRotacionTabSelected())
            {
                _rotacionNeedsRefresh = true;
                return;
            }

            // While a run is in progress, the change is only recorded, because
            // GenerarInformeRotacionAsync would return immediately anyway.
            if (_generandoRotacion)
            {
                _rotacionNeedsRefresh = true;
                return;
            }

            if (!dpRotDesde.SelectedDate.HasValue || !dpRotHasta.SelectedDate.HasValue)
            {
                _rotacionNeedsRefresh = true;
                return;
            }

            // The report regenerates immediately only when the control is loaded, the rotation tab
            // is selected, no run is active and both dates are set.
            await GenerarInformeRotacionAsync();
        }

        private bool IsRotacionTabSelected()
        {
            // The check compares object references, so it holds only when the exact tabRotacion
            // item is selected.
            return ReferenceEquals(tabInformes?.SelectedItem, tabRotacion);
        }


        private async Task GenerarInformeRotacionAsync()
        {
            // This guard stops re-entry. Unlike the combo handler, it returns without setting
            // _rotacionNeedsRefresh.
            if (_generandoRotacion)
            {
                return;
            }

            if (!dpRotDesde.SelectedDate.HasValue || !dpRotHasta.SelectedDate.HasValue)
            {
                CustomMessageBox.Show("Seleccioná un rango de fechas válido.", "Rotación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dates are cut to midnight so the range is compared and queried by whole days.
            var desdeRot = dpRotDesde.SelectedDate.Value.Date;
            var hastaRot = dpRotHasta.SelectedDate.Value.Date;
            if (hastaRot < desdeRot)
            {
                CustomMessageBox.Show("La fecha 'Hasta' no puede ser anterior a 'Desde'.", "Rotación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (BtnGenerarRotacion != null)
            {
                // The button is disabled and the busy flag is set before the first await, so
                // clicks and threshold changes during the query do not start a second run.
                BtnGenerarRotacion.IsEnabled = false;
            }

            _generandoRotacion = true;

            try
            {
                var totalSw = Stopwatch.StartNew();
                var dbSw = Stopwatch.StartNew();
                var umbralVentas = GetRotacionUmbralVentas();
                // A missing _dbHelper is replaced by NullDatabaseHelper. The upper bound is one
                // tick before the next midnight, so the whole Hasta day is included. For example,
                // a Hasta of day 10 queries up to 23:59:59.9999999 of day 10. No cancellation
                // token is used.
                var consulta = (_dbHelper ?? new NullDatabaseHelper()).GetRotacionReporteAsync(
                    desdeRot,
                    hastaRot.AddDays(1).AddTicks(-1),
                    umbralVentas,
                    CancellationToken.None);
                // A null task is turned into an exception so it reaches the catch block and the
                // error message instead of failing at the await.
                if (consulta == null)
                {
                    throw new InvalidOperationException("No se pudo inicializar la consulta del informe de rotación.");
                }
                // A null result becomes an empty report, and a null item list becomes an empty
                // list below. The DB stopwatch stops only after the await, so it measures the full
                // query time.
                var reporte = await consulta ?? new RotacionReporte();
                dbSw.Stop();
                var (desdeRotacion, hastaRotacion) = (desdeRot, hastaRot);
                var items = reporte.Items ?? new List<ProductoRotacionRow>();
                AppLog.Info("Informes", "RotacionTiming", "Rotacion: consulta DB finalizada.", "TRACE", null, null, null, dbSw.ElapsedMilliseconds, new Dictionary<string, string>
                {
                    ["Stage"] = "DB",
                    ["Desde"] = desdeRot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["Hasta"] = hastaRot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["UmbralVentas"] = umbralVentas.ToString(CultureInfo.InvariantCulture),
                    ["Items"] = items.Count.ToString(CultureInfo.InvariantCulture)
                });

                // This lookup is awaited before any fields change. If it throws, the previously
                // stored data, dates, threshold and page stay as they were.
                await BuscarSinVentasRotacionAsync(desdeRotacion, hastaRotacion);
                // The stored dates and threshold record which parameters produced the current
                // data, and the page resets to 1 for the new result.
                _productosRotacionData = items;
                _rotacionConsultadaDesde = desdeRotacion;
                _rotacionConsultadaHasta = hastaRotacion;
                _rotacionConsultadaUmbral = umbralVentas;
                _rotacionCurrentPage = 1;

                var uiSw = Stopwatch.StartNew();
                // The UI parts are rebuilt from the same report in sequence. The log below reads
                // _productosRotacionPageData after RefrescarVistaAgrupadaRotacion has run.
                ActualizarResumenRotacion(reporte);
                ActualizarGraficosRotacion(items, reporte.PorCategoria);
                ActualizarTendenciaRotacion(reporte.Tendencia);
                ActualizarSegmentacionRotacion(reporte.Segmentacion);
                RefrescarVistaAgrupadaRotacion();
                uiSw.Stop();
                // The stale flag is cleared only after a successful rebuild. On an exception it
                // keeps whatever value it had.
                _rotacionNeedsRefresh = false;
                // Notifications are raised only after every field and collection is updated, so
                // bindings read a consistent report.
                OnProp(nameof(RotacionKpiProductos));
                OnProp(nameof(RotacionKpiUnidades));
                OnProp(nameof(RotacionKpiCosto));
                OnProp(nameof(RotacionKpiVenta));
                OnProp(nameof(RotacionKpiPorcentaje));
                OnProp(nameof(RotacionKpiMargen));
                OnProp(nameof(RotacionInmovilizadoLabels));
                OnProp(nameof(RotacionInmovilizadoSeries));
                OnProp(nameof(RotacionCategoriaSeries));
                OnProp(nameof(RotacionProductosViewSource));
                OnProp(nameof(RotacionSegmentoFiltro));
                OnProp(nameof(RotacionSegmentoFiltroLabel));
                OnProp(nameof(RotacionTendenciaSubtitulo));
                NotificarBindingsRotacionSegmentacion();
                NotificarBindingsRotacionTendencia();

                totalSw.Stop();
                // The UI stage logs its own elapsed time plus the total time from before the
                // query.
                AppLog.Info("Informes", "RotacionTiming", "Rotacion: UI actualizada.", "OK", null, null, null, uiSw.ElapsedMilliseconds, new Dictionary<string, string>
                {
                    ["Stage"] = "UI",
                    ["Items"] = items.Count.ToString(CultureInfo.InvariantCulture),
                    ["PageItems"] = _productosRotacionPageData.Count.ToString(CultureInfo.InvariantCulture),
                    ["TotalMs"] = totalSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch (Exception ex)
            {
                // The threshold in this log is read again from the combo at this point, so it can
                // differ from the value used for the query if the selection changed meanwhile.
                AppLog.Error("Informes", "GenerarRotacion", "No se pudo generar el informe de rotación.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["Desde"] = desdeRot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["Hasta"] = hastaRot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["UmbralVentas"] = GetRotacionUmbralVentas().ToString(CultureInfo.InvariantCulture)
                });
                CustomMessageBox.Show($"No se pudo generar el informe de rotación: {ex.Message}", "Rotación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block re-enables the button and clears the busy flag on both success
                // and failure. Without it, one failed run would block every later run.
                if (BtnGenerarRotacion != null)
                {
                    BtnGenerarRotacion.IsEnabled = true;
                }
                _generandoRotacion = false;
            }
        }

        private void ActualizarResumenRotacion(RotacionReporte reporte)
        {
            // Cada métrica fuera de rango se muestra como "No disponible".
            var productosConStockSinControl = reporte.ProductosStockSinControl;
            // The low-rotation product count is always shown with N0. Only the four quantity and
            // money KPIs below can be replaced by "No disponible".
            RotacionKpiProductos = reporte.ProductosBajaRotacion.ToString("N0", CulturaArs);
            RotacionKpiUnidades = RotacionMetricaFueraDeRango(reporte, nameof(RotacionReporte.UnidadesParadas))
                ? "No disponible"
                : FormatearCantidadRotacion(reporte.UnidadesParadas);
            RotacionKpiCosto = RotacionMetricaFueraDeRango(reporte, nameof(RotacionReporte.ValorInmovilizadoCosto))
                ? "No disponible"
                : reporte.ValorInmovilizadoCosto.ToCurrencyClean(CulturaArs);
            RotacionKpiVenta = RotacionMetricaFueraDeRango(reporte, nameof(RotacionReporte.ValorInmovilizadoVenta))
                ? "No disponible"
                : reporte.ValorInmovilizadoVenta.ToCurrencyClean(CulturaArs);
            // The catalog percentage is always shown, rounded to one decimal. For example, 12.345
            // becomes 12.3 with CulturaArs separators.
            RotacionKpiPorcentaje = $"{reporte.PorcentajeCatalogo.ToString("N1", CulturaArs)}% del catálogo";
            RotacionKpiMargen = RotacionMetricaFueraDeRango(reporte, nameof(RotacionReporte.MargenInmovilizado))
                ? "No disponible"
                : reporte.MargenInmovilizado.ToCurrencyClean(CulturaArs);

            // The warning shows if any metric is out of range or if some products have
            // uncontrolled stock. Only the non-null sentences are joined with a space.
            var extremoDetectado = reporte.MetricasFueraDeRango.Count > 0;
            var hayStockSinControl = productosConStockSinControl > 0;
            bool mostrarAviso = extremoDetectado || hayStockSinControl;
            RotacionNumericWarning.Visibility = mostrarAviso ? Visibility.Visible : Visibility.Collapsed;
            RotacionNumericWarningText.Text = mostrarAviso
                ? string.Join(" ", new[]
                {
                    extremoDetectado ? "Algunos totales superan el rango numérico disponible; revisá cantidades o precios excepcionalmente altos." : null,
                    hayStockSinControl ? $"{productosConStockSinControl} producto(s) tienen stock sin control (cantidades usadas como “ilimitado”) y quedaron fuera de los totales de valorización." : null
                }.Where(texto => !string.IsNullOrWhiteSpace(texto)))
                : string.Empty;
        }

        /// <summary>
        /// Metric names are matched by ordinal comparison against nameof values, so entries in
        /// MetricasFueraDeRango must equal the property names exactly.
        /// </summary>
        private static bool RotacionMetricaFueraDeRango(RotacionReporte reporte, string metric) =>
            reporte.MetricasFueraDeRango.Contains(metric, StringComparer.Ordinal);

        private static string FormatearCantidadRotacion(decimal valor)
        {
            // Up to three decimals are kept, and trailing zeros are dropped. For example, 10.000
            // shows as 10 and 1234.5 shows as 1234.5 with CulturaArs group separators.
            return valor.ToString("#,##0.###", CulturaArs);
        }

        private void ActualizarGraficosRotacion(List<ProductoRotacionRow> items, List<RotacionCategoriaRow> porCategoria)
        {
            // Labels and column values both take the first 12 items of the same list, so each
            // label lines up with its column. Labels are wrapped at 18 characters.
            RotacionInmovilizadoLabels = items
                .Take(12)
                .Select(item => WrapLabel(FormatearProductoConVariantes(item.Articulo, item.Marca, null, null, incluirMarcaSiSimple: true), 18))
                .ToList();
            RotacionInmovilizadoSeries.Clear();
            // Column values are rounded to two decimals before charting.
            RotacionInmovilizadoSeries.Add(new ColumnSeries
            {
                Title = "Inmovilizado",
                Values = new ChartValues<decimal>(items.Take(12).Select(item => Math.Round(item.ValorInmovilizadoVenta, 2)))
            });

            // Each of the first 8 categories becomes its own pie series with a single value. Fewer
            // categories give fewer slices, and clearing first stops old slices from piling up.
            RotacionCategoriaSeries.Clear();
            var categoriasTop = porCategoria.Take(8).ToList();
            for (int i = 0; i < categoriasTop.Count; i++)
            {
                var categoria = categoriasTop[i];
                var pieSeries = new PieSeries
                {
                    Title = categoria.Categoria,
                    Values = new ChartValues<decimal> { Math.Round(categoria.InmovilizadoVenta, 2) },
                    DataLabels = false
                };
                RotacionCategoriaSeries.Add(pieSeries);
            }

            // Colors are applied after the series are recreated, because the new series objects do
            // not carry the earlier colors.
            ActualizarColoresGraficos();
        }
    }
}
