/*
 * Adds two features to the Informes window: a modal detail view for a product picked from a report
 * row, and an export of the sales report to an Excel workbook. The detail method checks the profit
 * permission, loads the stored product when an id is given, and fills a
 * ProductoDetalleInformeData. It takes totals either from a profit-ranking row or from a fresh
 * query, then shows the dialog. The export copies the report's fields and loaded data into locals
 * before any sheet is written, and builds every sheet inside the callback handed to
 * WriteChartExportAsync. After that it offers to open the file; cancellation ends silently, a busy
 * destination gets its own warning, and any other failure is shown and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;
using PdfiumViewer;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes
    {
        /// <summary>
        /// Opens the product detail dialog for a report row and returns only after the dialog
        /// closes. A non-null gananciaFila means the row comes from the profit ranking, so its
        /// totals are reused instead of querying the database.
        /// </summary>
        private async Task AbrirDetalleProductoAsync(
            int productoId,
            string articulo,
            string marca,
            string? talle,
            string? color,
            decimal? unidades,
            bool ventaPorPeso,
            GananciaGrupo? gananciaFila,
            string? ranking)
        {
            // Failures in the permission check, the product and profit loads, or the window's
            // construction all end in the warning below, so callers awaiting this method never see
            // a faulted task.
            try
            {
                // The permission is resolved once and gates every profit field below; when it is
                // false, GananciaPesos and GananciaPct keep their defaults.
                var verGanancias = await ResolverPermisoGananciasAsync();

                // An id of zero or less skips the lookup and leaves prod null, so the dialog shows
                // only the figures passed in and TieneProducto is never set.
                var prod = productoId > 0
                    ? await _dbHelper.GetProductoPorIdAsync(productoId)
                    : null;

                // Only profit-ranking rows have their descriptive values replaced by the stored
                // product's. Articulo keeps the caller's text when the stored one is null, but
                // marca, talle and color are taken as stored even when null.
                if (gananciaFila != null && prod != null)
                {
                    articulo = prod.Articulo ?? articulo;
                    marca = prod.Marca;
                    talle = prod.Talle;
                    color = prod.Color;
                    ventaPorPeso = prod.VentaPorPeso;
                }

                // The title is built from the values after any override above. The period comes
                // from _ventasDesde and _ventasHasta, so the detail covers the same range the
                // report was loaded for.
                var data = new ProductoDetalleInformeData
                {
                    Titulo = FormatearProductoConVariantes(articulo, marca, talle, color, true),
                    Ranking = ranking,
                    Desde = _ventasDesde,
                    Hasta = _ventasHasta,
                    UnidadesVendidas = unidades,
                    VentaPorPeso = ventaPorPeso,
                    MostrarCostoYGanancia = verGanancias,
                    EtiquetaBaseImportes = await ResolverEtiquetaBaseImportesAsync()
                };

                // Totals come from one of two sources: the ranking row already in memory, or a
                // query by name over the report period.
                if (gananciaFila != null)
                {
                    data.TotalFacturado = gananciaFila.Ventas;
                    if (verGanancias)
                    {
                        data.GananciaPesos = gananciaFila.Ganancia;
                        // Margen is scaled to a percentage, so a margin of 0.25 is shown as 25.
                        data.GananciaPct = gananciaFila.Margen * 100m;
                    }
                }
                else
                {
                    // The lookup matches on articulo and marca, not on productoId. This branch
                    // computes no percentage, so GananciaPct stays unset even when profits are
                    // visible.
                    var (total, ganancia) = await _dbHelper.GetGananciaProductoAsync(articulo, marca, _ventasDesde, _ventasHasta);
                    data.TotalFacturado = total;
                    if (verGanancias)
                    {
                        data.GananciaPesos = ganancia;
                    }
                }

                // Stock, barcode, category, image and the five sale prices are only available from
                // the stored product; without it, those fields keep their defaults.
                if (prod != null)
                {
                    data.TieneProducto = true;
                    data.CodigoBarra = prod.CodigoBarra;
                    data.Categoria = prod.Categoria;
                    data.ImagenPath = prod.ImagenPath;
                    data.StockActual = prod.Cantidad;
                    data.PrecioCosto = prod.Precio;
                    data.CostoUnitario = prod.PrecioUnitario;
                    data.PrecioVenta = prod.PrecioVenta;
                    data.PrecioVenta2 = prod.PrecioVenta2;
                    data.PrecioVenta3 = prod.PrecioVenta3;
                    data.PrecioVenta4 = prod.PrecioVenta4;
                    data.PrecioVenta5 = prod.PrecioVenta5;
                    data.UnidadMedida = prod.UnidadMedida;
                    // OR keeps weight-based selling if either the caller's row or the stored
                    // product says so.
                    data.VentaPorPeso = data.VentaPorPeso || prod.VentaPorPeso;
                }

                // Setting Owner to the window that hosts this control ties the modal dialog to it.
                // ShowDialog blocks here until the user closes it.
                var win = new ProductoDetalleInformeWindow(data)
                {
                    Owner = Window.GetWindow(this)
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    "No se pudo abrir el detalle del producto.\n" + ex.Message,
                    "Detalle de producto",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the sales report to path as an Excel workbook. opciones sets the ranking limit
        /// and whether unsold products get a sheet. token is passed to the data loads and checked
        /// on every written row.
        /// </summary>
        private async Task ExportarVentasExcelCore(string path, OpcionesExportVentas opciones, CancellationToken token = default)
        {
            // The context is captured before the first await and passed with the workbook
            // callback. The period is copied to locals so the queries and the sheets use the same
            // range even if the fields change while awaiting.
            var context = UiReadContext.Capture();
            var desde = _ventasDesde;
            var hasta = _ventasHasta;

            // The profit and client rankings pass through Recortar with opciones.LimiteRanking,
            // and the top-sold query receives the same limit.
            var topGananciaData = Recortar(_gananciaPositivaTodos, opciones.LimiteRanking);

            // ToList makes new lists, so the workbook callback reads these snapshots rather than
            // fields that may be reassigned while the export runs.
            var metodosPagoData = _metodosPagoData.ToList();
            var analyticsTendencia = _analyticsTendencia.ToList();
            var analyticsVendedores = _analyticsVendedores.ToList();
            var analyticsKpisActual = _analyticsKpisActual;
            var analyticsKpisVar = _analyticsKpisVar;
            var analyticsDiaSemana = _analyticsDiaSemana.ToList();
            var analyticsHoras = _analyticsHoras.ToList();
            var analyticsTopClientes = Recortar(_analyticsClientesTodos, opciones.LimiteRanking);
            var topVendidosData = await MasVendidosParaExportarAsync(desde, hasta, opciones.LimiteRanking, token);
            // Notes for the same period are loaded with the token; when the result is empty, the
            // Notas sheet is skipped.
            var notasExportadas = await ReadNotasParaGraficosAsync(desde, hasta, token);
            // Unsold products are queried through UiReadScheduler.RunAsync only when requested.
            // Otherwise an empty list is used, which skips the Sin ventas sheet.
            var productosSinVentasData = opciones.IncluirSinVentas
                ? await UiReadScheduler.RunAsync(
                    () => _dbHelper.GetProductosSinVentasAsync(desde, hasta, token),
                    "Graficos.ExportarSinVentas",
                    token)
                : new List<ProductoSinVentaRow>();
            // Read once. It decides whether the Top Ganancia sheet, the margin KPI row and the
            // Ganancia column of the trend table are written.
            var verGanancias = PuedeVerGanancias;

            // Variants are formatted with the last argument false, unlike the detail title. A null
            // marca becomes an empty string.
            var datosTopVendidos = topVendidosData
                .Select(d => (
                    Articulo: FormatearProductoConVariantes(d.Articulo, d.Marca, d.Talle, d.Color, false),
                    Marca: d.Marca?.Trim() ?? string.Empty,
                    Vendido: d.CantidadVendida))
                .ToList();

            // Producto falls back to Nombre when Articulo is null. A null margin counts as 0 and
            // is scaled to a percentage, so 0.125 becomes 12.5. Without permission the typed list
            // is empty, and it is never written because its sheet is skipped.
            var datosTopGanancia = verGanancias
                ? topGananciaData
                    .Select(g => (
                        Producto: g.Articulo ?? g.Nombre,
                        Marca: g.Marca ?? string.Empty,
                        Ventas: g.VentasConCosto,
                        Costo: g.Costo,
                        Ganancia: g.Ganancia,
                        Margen: (g.Margen ?? 0) * 100m))
                    .ToList()
                : new List<(string Producto, string Marca, decimal Ventas, decimal Costo, decimal Ganancia, decimal Margen)>();

            try
            {
                // Logs the start of the export with the destination path as a property, matching
                // the entries for the end and the failure below.
                AppLog.Info("Informes", "ExportarExcelVentas", "Inicio de exportacion a Excel.", "OK", null, null, null, null, new System.Collections.Generic.Dictionary<string, string> { { "Archivo", path } });
                // The workbook is built inside the callback, which receives the path to save to as
                // temporary and uses only the locals prepared above.
                await WriteChartExportAsync(path, temporary =>
                {
                    // The using disposes the workbook when the callback returns, after SaveAs has
                    // run.
                    using var workbook = new XLWorkbook();
                    // Top Ventas is always created; with no data it holds only the header row.
                    var ws = workbook.Worksheets.Add("Top Ventas");
                    ws.Cell(1, 1).Value = "Artículo";
                    ws.Cell(1, 2).Value = "Marca";
                    ws.Cell(1, 3).Value = "Unidades Vendidas";
                    ws.Range("A1:C1").Style.Font.Bold = true;
                    ws.Range("A1:C1").Style.Fill.BackgroundColor = XLColor.LightGray;
                    var row = 2;
                    foreach (var item in datosTopVendidos)
                    {
                        // Cancellation is checked per row. The exception leaves the callback
                        // before SaveAs and is swallowed by the first catch below.
                        token.ThrowIfCancellationRequested();
                        ws.Cell(row, 1).Value = item.Articulo;
                        ws.Cell(row, 2).Value = item.Marca;
                        // Numeric columns use SetValue with the typed value, while text columns
                        // assign Value.
                        ws.Cell(row, 3).SetValue(item.Vendido);
                        row++;
                    }
                    ws.Columns().AdjustToContents();

                    // Only users allowed to see profits get the Top Ganancia sheet.
                    if (verGanancias)
                    {
                        var wsGan = workbook.Worksheets.Add("Top Ganancia");
                        wsGan.Cell(1, 1).Value = "Producto";
                        wsGan.Cell(1, 2).Value = "Marca";
                        wsGan.Cell(1, 3).Value = "Ventas";
                        wsGan.Cell(1, 4).Value = "Costo";
                        wsGan.Cell(1, 5).Value = "Ganancia";
                        wsGan.Cell(1, 6).Value = "Margen %";
                        wsGan.Range("A1:F1").Style.Font.Bold = true;
                        wsGan.Range("A1:F1").Style.Fill.BackgroundColor = XLColor.LightGray;
                        row = 2;
                        foreach (var item in datosTopGanancia)
                        {
                            token.ThrowIfCancellationRequested();
                            wsGan.Cell(row, 1).Value = item.Producto;
                            wsGan.Cell(row, 2).Value = item.Marca;
                            wsGan.Cell(row, 3).SetValue(item.Ventas);
                            wsGan.Cell(row, 4).SetValue(item.Costo);
                            wsGan.Cell(row, 5).SetValue(item.Ganancia);
                            wsGan.Cell(row, 6).SetValue(item.Margen);
                            row++;
                        }
                        wsGan.Columns().AdjustToContents();
                    }

                    // The payment methods sheet is always added, even when it has no rows.
                    var wsPayments = workbook.Worksheets.Add("Métodos de Pago");
                    wsPayments.Cell(1, 1).Value = "Método";
                    wsPayments.Cell(1, 2).Value = "Cantidad";
                    wsPayments.Cell(1, 3).Value = "Total";
                    wsPayments.Range("A1:C1").Style.Font.Bold = true;
                    wsPayments.Range("A1:C1").Style.Fill.BackgroundColor = XLColor.LightGray;
                    row = 2;
                    foreach (var item in metodosPagoData)
                    {
                        token.ThrowIfCancellationRequested();
                        wsPayments.Cell(row, 1).Value = item.MetodoPago;
                        wsPayments.Cell(row, 2).SetValue(item.Cantidad);
                        wsPayments.Cell(row, 3).SetValue(item.Total);
                        row++;
                    }
                    wsPayments.Columns().AdjustToContents();

                    // The Notas sheet is added only when notes exist for the period.
                    if (notasExportadas.Count > 0)
                    {
                        var wsSales = workbook.Worksheets.Add("Notas");
                        wsSales.Cell(1, 1).Value = "Tipo";
                        wsSales.Cell(1, 2).Value = "Modo";
                        wsSales.Cell(1, 3).Value = "Número fiscal";
                        wsSales.Cell(1, 4).Value = "Número interno";
                        wsSales.Cell(1, 5).Value = "Fecha";
                        wsSales.Cell(1, 6).Value = "Cliente";
                        wsSales.Cell(1, 7).Value = "Estado";
                        wsSales.Cell(1, 8).Value = "Total (ARS)";
                        wsSales.Cell(1, 9).Value = "Moneda";
                        wsSales.Cell(1, 10).Value = "Cotización";
                        wsSales.Range("A1:J1").Style.Font.Bold = true;
                        wsSales.Range("A1:J1").Style.Fill.BackgroundColor = XLColor.LightGray;

                        var fila = 2;
                        foreach (var venta in notasExportadas)
                        {
                            token.ThrowIfCancellationRequested();
                            var modoFiscal = venta.NotaEsFiscal ? "Fiscal" : "No fiscal";
                            // The point of sale is padded to 4 digits and the voucher number to 8,
                            // with a missing point of sale written as 0; point 3 and number 1234
                            // give "0003-00001234". Without a voucher number the cell shows "-".
                            var numeroFiscal = venta.NotaNumeroComprobante.HasValue
                                ? $"{venta.NotaPuntoVenta ?? 0:D4}-{venta.NotaNumeroComprobante.Value:D8}"
                                : "-";
                            var numeroInterno = string.IsNullOrWhiteSpace(venta.NotaNumeroInterno)
                                ? "-"
                                : venta.NotaNumeroInterno;

                            wsSales.Cell(fila, 1).Value = venta.Tipo;
                            wsSales.Cell(fila, 2).Value = modoFiscal;
                            wsSales.Cell(fila, 3).Value = numeroFiscal;
                            wsSales.Cell(fila, 4).Value = numeroInterno;
                            wsSales.Cell(fila, 5).Value = venta.FechaHoraFormateada;
                            wsSales.Cell(fila, 6).Value = venta.Cliente;
                            wsSales.Cell(fila, 7).Value = venta.NotaEstado ?? string.Empty;
                            wsSales.Cell(fila, 8).SetValue(venta.TotalPesos);
                            wsSales.Cell(fila, 9).Value = venta.MonedaVenta;
                            wsSales.Cell(fila, 10).SetValue(venta.Cotizacion);
                            fila++;
                        }

                        wsSales.Columns().AdjustToContents();
                    }

                    // The Analítica sheet appears when there is trend or seller data. Once
                    // created, every section is written, even with empty tables. Sections are
                    // stacked down the sheet with a blank row between them, and r always points at
                    // the next free row.
                    if (analyticsTendencia.Count > 0 || analyticsVendedores.Count > 0)
                    {
                        var wsAn = workbook.Worksheets.Add("Analítica");
                        var r = 1;
                        wsAn.Cell(r, 1).Value = "KPIs del período";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        wsAn.Cell(r, 1).Value = "Facturación";
                        wsAn.Cell(r, 2).SetValue(analyticsKpisActual.Facturacion);
                        wsAn.Cell(r, 3).Value = analyticsKpisVar.Fact;
                        r++;
                        wsAn.Cell(r, 1).Value = "Ventas";
                        wsAn.Cell(r, 2).SetValue(analyticsKpisActual.Operaciones);
                        wsAn.Cell(r, 3).Value = analyticsKpisVar.Ops;
                        r++;
                        wsAn.Cell(r, 1).Value = "Ticket promedio";
                        wsAn.Cell(r, 2).SetValue(analyticsKpisActual.TicketPromedio);
                        wsAn.Cell(r, 3).Value = analyticsKpisVar.Ticket;
                        r++;
                        // The margin KPI row is written only with permission; every section below
                        // moves up one row without it.
                        if (verGanancias)
                        {
                            wsAn.Cell(r, 1).Value = "Margen comercial";
                            wsAn.Cell(r, 2).SetValue(analyticsKpisActual.Margen);
                            wsAn.Cell(r, 3).Value = analyticsKpisVar.Margen;
                            r++;
                        }
                        r++;
                        wsAn.Cell(r, 1).Value = "Evolución";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        // Hiding Ganancia moves Ventas to column 3 so no gap is left. With
                        // permission the columns are Fecha, Facturación, Ganancia, Ventas; without
                        // it they are Fecha, Facturación, Ventas.
                        var colUtil = verGanancias ? 4 : 3;
                        wsAn.Cell(r, 1).Value = "Fecha";
                        wsAn.Cell(r, 2).Value = "Facturación";
                        if (verGanancias) wsAn.Cell(r, 3).Value = "Ganancia";
                        wsAn.Cell(r, colUtil).Value = "Ventas";
                        wsAn.Range(r, 1, r, colUtil).Style.Font.Bold = true;
                        r++;
                        foreach (var t in analyticsTendencia)
                        {
                            token.ThrowIfCancellationRequested();
                            wsAn.Cell(r, 1).Value = t.Etiqueta;
                            wsAn.Cell(r, 2).SetValue(t.Facturacion);
                            if (verGanancias) wsAn.Cell(r, 3).SetValue(t.Ganancia);
                            wsAn.Cell(r, colUtil).SetValue(t.Ventas);
                            r++;
                        }
                        r++;
                        wsAn.Cell(r, 1).Value = "Por día de semana";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        wsAn.Cell(r, 1).Value = "Día";
                        wsAn.Cell(r, 2).Value = "Facturación";
                        wsAn.Cell(r, 3).Value = "Ventas";
                        wsAn.Range(r, 1, r, 3).Style.Font.Bold = true;
                        r++;
                        foreach (var d in analyticsDiaSemana)
                        {
                            token.ThrowIfCancellationRequested();
                            wsAn.Cell(r, 1).Value = d.Etiqueta;
                            wsAn.Cell(r, 2).SetValue(d.Monto);
                            wsAn.Cell(r, 3).SetValue(d.Cantidad);
                            r++;
                        }
                        r++;
                        wsAn.Cell(r, 1).Value = "Por hora";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        wsAn.Cell(r, 1).Value = "Hora";
                        wsAn.Cell(r, 2).Value = "Facturación";
                        wsAn.Cell(r, 3).Value = "Ventas";
                        wsAn.Range(r, 1, r, 3).Style.Font.Bold = true;
                        r++;
                        // Hours with no sales are skipped, and the hour is padded to two digits,
                        // so 9 is written as "09:00".
                        foreach (var h in analyticsHoras.Where(h => h.Cantidad > 0))
                        {
                            token.ThrowIfCancellationRequested();
                            wsAn.Cell(r, 1).Value = $"{h.Hora:00}:00";
                            wsAn.Cell(r, 2).SetValue(h.Monto);
                            wsAn.Cell(r, 3).SetValue(h.Cantidad);
                            r++;
                        }
                        r++;
                        wsAn.Cell(r, 1).Value = "Ventas por vendedor";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        wsAn.Cell(r, 1).Value = "Vendedor";
                        wsAn.Cell(r, 2).Value = "Monto";
                        wsAn.Cell(r, 3).Value = "Ventas";
                        wsAn.Range(r, 1, r, 3).Style.Font.Bold = true;
                        r++;
                        foreach (var v in analyticsVendedores)
                        {
                            token.ThrowIfCancellationRequested();
                            wsAn.Cell(r, 1).Value = v.Nombre;
                            wsAn.Cell(r, 2).SetValue(v.Monto);
                            wsAn.Cell(r, 3).SetValue(v.Cantidad);
                            r++;
                        }
                        r++;
                        wsAn.Cell(r, 1).Value = "Top clientes";
                        wsAn.Cell(r, 1).Style.Font.Bold = true;
                        r++;
                        wsAn.Cell(r, 1).Value = "Cliente";
                        wsAn.Cell(r, 2).Value = "Monto";
                        wsAn.Cell(r, 3).Value = "Ventas";
                        wsAn.Range(r, 1, r, 3).Style.Font.Bold = true;
                        r++;
                        // Uses the client list already passed through Recortar, so this table
                        // follows the same ranking limit.
                        foreach (var c in analyticsTopClientes)
                        {
                            token.ThrowIfCancellationRequested();
                            wsAn.Cell(r, 1).Value = c.Cliente;
                            wsAn.Cell(r, 2).SetValue(c.Monto);
                            wsAn.Cell(r, 3).SetValue(c.Cantidad);
                            r++;
                        }
                        wsAn.Columns().AdjustToContents();
                    }

                    // The list is empty either because the option was off or because every product
                    // sold, and either way the sheet is omitted.
                    if (productosSinVentasData.Count > 0)
                    {
                        var wsSinVentas = workbook.Worksheets.Add("Sin ventas");
                        wsSinVentas.Cell(1, 1).Value = "Código";
                        wsSinVentas.Cell(1, 2).Value = "Artículo";
                        wsSinVentas.Cell(1, 3).Value = "Marca";
                        wsSinVentas.Cell(1, 4).Value = "Categoría";
                        wsSinVentas.Cell(1, 5).Value = "Stock";
                        wsSinVentas.Cell(1, 6).Value = "Precio";
                        wsSinVentas.Range("A1:F1").Style.Font.Bold = true;
                        wsSinVentas.Range("A1:F1").Style.Fill.BackgroundColor = XLColor.LightGray;
                        var fila = 2;
                        foreach (var item in productosSinVentasData)
                        {
                            token.ThrowIfCancellationRequested();
                            wsSinVentas.Cell(fila, 1).Value = item.CodigoBarra;
                            wsSinVentas.Cell(fila, 2).Value = item.Articulo;
                            wsSinVentas.Cell(fila, 3).Value = item.Marca;
                            wsSinVentas.Cell(fila, 4).Value = item.Categoria;
                            wsSinVentas.Cell(fila, 5).SetValue(item.Stock);
                            wsSinVentas.Cell(fila, 6).SetValue(item.PrecioVenta);
                            fila++;
                        }
                        wsSinVentas.Columns().AdjustToContents();
                    }

                    // Saves to the path given to the callback; any exception or cancellation
                    // before this point means no save.
                    workbook.SaveAs(temporary);
                }, context, token);
                // Reached only when WriteChartExportAsync completes without throwing.
                OfferOpenFile(path);
                AppLog.Info("Informes", "ExportarExcelVentas", "Exportacion a Excel finalizada.", "OK", null, null, null, null, new System.Collections.Generic.Dictionary<string, string> { { "Archivo", path } });
            }
            catch (OperationCanceledException)
            {
            }
            catch (ExportDestinationInUseException ex)
            {
                // A destination held by another process is reported through AvisarArchivoEnUso
                // with the log source, operation, path and exception, not through the generic
                // error box.
                AvisarArchivoEnUso("Informes", "ExportarExcelVentas", path, ex);
            }
            catch (Exception ex)
            {
                // The user sees a generic message without the exception text; the exception and
                // the path go to the log right after.
                CustomMessageBox.Show(
                    "No se pudo exportar el informe. Revisá la conexión, el destino y el espacio disponible.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                AppLog.Error("Informes", "ExportarExcelVentas", "Error al exportar a Excel.", ex, "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string> { { "Archivo", path } });
            }
        }
    }
}
