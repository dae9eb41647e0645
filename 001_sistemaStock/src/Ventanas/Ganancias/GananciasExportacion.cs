using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas.Ganancias
{
    /// <summary>
    /// Exportación a planilla y a PDF del informe de Ganancias.
    /// </summary>
    internal static class GananciasExportacion
    {
        /// <summary>Ítems por ranking en el PDF — el resto queda en el Excel, completo.</summary>
        internal const int MaxFilasRanking = 10;

        // ---------- Excel ----------

        /// <summary>Escribe el informe en el libro indicado: una hoja con el período por período, la fila de total
        /// y las notas al pie.</summary>
        internal static void GuardarExcel(string path, GananciaReporte reporte, CultureInfo cultura)
        {
            // Only the report is checked; a null path or culture is left for ClosedXML or the
            // caller to fail on. The culture is not used in the spreadsheet, whose numbers are
            // stored as decimals and formatted by Excel itself.
            ArgumentNullException.ThrowIfNull(reporte);

            using var workbook = new XLWorkbook();
            var hoja = workbook.Worksheets.Add("Ganancias");

            string[] encabezados = ["Período", "Ventas", "Costo", "Ganancia", "Margen %", "Sin costo"];
            for (var c = 0; c < encabezados.Length; c++)
                hoja.Cell(1, c + 1).Value = encabezados[c];

            hoja.Range(1, 1, 1, encabezados.Length).Style.Font.Bold = true;
            hoja.Range(1, 1, 1, encabezados.Length).Style.Fill.BackgroundColor = XLColor.LightGray;

            // Row 1 holds the headers, so periods start at row 2 and each one takes the next row;
            // with no periods the total lands directly on row 2.
            var fila = 2;
            foreach (var periodo in reporte.Periodos)
                EscribirFila(hoja, fila++, periodo.Etiqueta, periodo.Ventas, periodo.Costo,
                    periodo.Ganancia, periodo.Margen, periodo.VentasSinCosto);

            var total = reporte.Totales;
            // The total is written right after the last period, with no blank row between, so it
            // reads as the foot of the same table.
            EscribirFila(hoja, fila, "Total", total.Ventas, total.Costo, total.Ganancia, total.Margen, total.VentasSinCosto);
            hoja.Range(fila, 1, fila, encabezados.Length).Style.Font.Bold = true;
            // Skipping two rows leaves one empty row between the table and the notes below it.
            fila += 2;

            hoja.Cell(fila, 1).Value = $"Del {reporte.Desde:dd/MM/yyyy} al {reporte.Hasta:dd/MM/yyyy}";
            fila++;
            var baseLabel = GananciasPresentacion.EtiquetaBase(reporte);
            // The base label is optional; when it is null no row is used, so the closing note
            // moves up one row.
            if (baseLabel != null)
            {
                hoja.Cell(fila, 1).Value = baseLabel;
                fila++;
            }
            hoja.Cell(fila, 1).Value = "No es un balance contable.";

            // Column widths are fitted after every cell, notes included, is written, so the long
            // notes in column A also widen that column.
            hoja.Columns().AdjustToContents();
            workbook.SaveAs(path);
        }

        private static void EscribirFila(IXLWorksheet hoja, int fila, string etiqueta,
            decimal ventas, decimal costo, decimal ganancia, decimal? margen, decimal sinCosto)
        {
            hoja.Cell(fila, 1).Value = etiqueta;
            hoja.Cell(fila, 2).SetValue(ventas);
            hoja.Cell(fila, 3).SetValue(costo);
            hoja.Cell(fila, 4).SetValue(ganancia);
            // A period without margin leaves column 5 empty rather than writing zero, so "no
            // margin" and "0%" stay different in the sheet.
            if (margen.HasValue)
                hoja.Cell(fila, 5).SetValue(margen.Value);
            hoja.Cell(fila, 6).SetValue(sinCosto);

            foreach (var columna in new[] { 2, 3, 4, 6 })
                hoja.Cell(fila, columna).Style.NumberFormat.Format = "#,##0.00";
            // The margin is a fraction, not a percent: 0.253 shows as "25.3%". The format is set
            // even on an empty cell.
            hoja.Cell(fila, 5).Style.NumberFormat.Format = "0.0%";
        }

        // ---------- PDF ----------

        /// <summary>Arma los datos del PDF: los filtros, los indicadores, el período por período — con su fila de total
        /// al pie — y los rankings. Decimales a texto con la cultura de la caja, como el Excel.</summary>
        internal static InformeGananciasPdfDatos ArmarDatosPdf(GananciaReporte reporte, CultureInfo cultura,
            GananciaAgrupacion agrupacion, string? sucursal, DateTime generado)
        {
            ArgumentNullException.ThrowIfNull(reporte);

            var totales = reporte.Totales;

            var filtros = new List<InformePdfFiltro>
            {
                new("Período", $"{reporte.Desde:dd/MM/yyyy} – {reporte.Hasta:dd/MM/yyyy}"),
            };
            // Any grouping other than Week or Month is labelled "Día", including values added to
            // the enum later.
            filtros.Add(new InformePdfFiltro("Ver por", agrupacion switch
            {
                GananciaAgrupacion.Semana => "Semana",
                GananciaAgrupacion.Mes => "Mes",
                _ => "Día",
            }));
            // A blank or whitespace branch name means no branch filter, so the row is left out
            // rather than shown empty.
            if (!string.IsNullOrWhiteSpace(sucursal))
                filtros.Add(new InformePdfFiltro("Sucursal", sucursal));

            var kpis = new List<InformePdfKpi>
            {
                new("Vendiste", totales.Ventas.ToCurrencyClean(cultura),
                    Detalle(GananciasPresentacion.EtiquetaBase(reporte), reporte, GananciasMetrica.Ventas, cultura)),
                new("Te costó", totales.Costo.ToCurrencyClean(cultura),
                    Detalle(null, reporte, GananciasMetrica.Costo, cultura)),
                new("Ganaste", totales.Ganancia.ToCurrencyClean(cultura),
                    Detalle(null, reporte, GananciasMetrica.Ganancia, cultura)),
                new("Margen", GananciasPresentacion.Porcentaje(totales.Margen, cultura),
                    Detalle(null, reporte, GananciasMetrica.Margen, cultura)),
                new("Unidades vendidas", GananciasPresentacion.Cantidad(totales.Unidades, cultura),
                    Detalle(null, reporte, GananciasMetrica.Unidades, cultura)),
                new("Ventas realizadas", totales.CantidadVentas.ToString("N0", cultura),
                    Detalle(null, reporte, GananciasMetrica.CantidadVentas, cultura)),
            };

            var filas = GananciasPresentacion.Filas(reporte, cultura)
                .Select(p => new InformeGananciasPdfFila(p.Etiqueta, p.Ventas, p.Costo,
                    p.Ganancia, p.MargenTexto, p.SinCosto))
                .ToList();

            // La fila "Total" al pie del período por período, con el margen ya en texto.
            var totalFila = new InformeGananciasPdfFila("Total", totales.Ventas, totales.Costo,
                totales.Ganancia, GananciasPresentacion.Porcentaje(totales.Margen, cultura), totales.VentasSinCosto);

            return new InformeGananciasPdfDatos(reporte.Desde, reporte.Hasta, filtros, kpis,
                GananciasPresentacion.AvisoSinCosto(reporte, cultura), filas, totalFila,
                "No es un balance contable.", generado, ArmarRankings(reporte, cultura), cultura,
                GananciasPresentacion.FraseComparacion(reporte));
        }

        /// <summary>Las líneas de detalle de un indicador: la base de los importes, si la hay, y las comparaciones con
        /// el período anterior y con el año anterior. Null si no queda ninguna.</summary>
        private static string? Detalle(string? baseImportes, GananciaReporte reporte, GananciasMetrica metrica, CultureInfo cultura)
        {
            var chips = GananciasPresentacion.Chips(reporte, metrica, cultura);
            // Blank lines are dropped, so a missing comparison never leaves an empty line in the
            // detail.
            var lineas = new[] { baseImportes, chips.Anterior?.Texto, chips.AnioAnterior?.Texto }
                .Where(l => !string.IsNullOrWhiteSpace(l));
            var texto = string.Join("\n", lineas);
            // With no base label and no comparisons the result is null instead of an empty string,
            // so the PDF can tell "no detail" apart.
            return texto.Length == 0 ? null : texto;
        }

        /// <summary>Los rankings por categoría, por producto y por vendedor, y de último "Sucursales", salvo que haya
        /// una sola sucursal (no hay nada por comparar). Ninguno si no hubo ventas por agrupar.</summary>
        private static List<InformeGananciasPdfRanking> ArmarRankings(GananciaReporte reporte, CultureInfo cultura)
        {
            var rankings = new List<InformeGananciasPdfRanking>();
            // Branches are not part of this test: with no categories, products or sellers there
            // are no rankings at all, even if there are branch rows.
            if (reporte.PorCategoria.Count == 0 && reporte.PorProducto.Count == 0 && reporte.PorVendedor.Count == 0)
                return rankings;

            rankings.Add(Ranking("Categorías", "Categoría", reporte.PorCategoria, cultura,
                "Sin ventas con categoría en el período."));
            rankings.Add(Ranking("Productos", "Producto", reporte.PorProducto, cultura,
                "Sin productos vendidos en el período."));
            rankings.Add(Ranking("Vendedores", "Vendedor", reporte.PorVendedor, cultura,
                "Sin ventas atribuidas a vendedores en el período."));

            // Branches only rank when there are two or more; a single branch has nothing to
            // compare against.
            if (reporte.PorSucursal.Count > 1)
                rankings.Add(Ranking("Sucursales", "Sucursal", reporte.PorSucursal, cultura,
                    "Sin ventas por sucursal en el período."));

            return rankings;
        }

        /// <summary>Un ranking con sus primeras filas — nombre, ganancia, margen y ventas — hasta el tope, y la cantidad
        /// total de filas; el resto queda en el Excel.</summary>
        private static InformeGananciasPdfRanking Ranking(string nombre, string encabezado,
            IEnumerable<GananciaGrupo> grupos, CultureInfo cultura, string mensajeVacio)
        {
            var filas = GananciasPresentacion.Ranking(grupos, cultura);
            // Only the first MaxFilasRanking rows reach the PDF, but the full count is passed so
            // the PDF can say how many were left out.
            var items = filas.Take(MaxFilasRanking)
                .Select(f => new InformeGananciasPdfFilaRanking(f.Nombre, f.Ganancia, f.MargenTexto, f.Ventas))
                .ToList();
            return new InformeGananciasPdfRanking("¿De dónde salió? · " + nombre, encabezado,
                items, filas.Count, mensajeVacio);
        }

        internal static void GuardarPdf(string path, GananciaReporte reporte, CultureInfo cultura,
            GananciaAgrupacion agrupacion, string? sucursal, bool vertical)
        {
            // The generation time is taken here, at save time, so ArmarDatosPdf stays free of the
            // clock and can be called with a fixed date.
            var datos = ArmarDatosPdf(reporte, cultura, agrupacion, sucursal, DateTime.Now);
            InformesExportPdfService.GenerarGananciasPdf(path, datos, vertical);
        }

        // ---------- Guardado y apertura ----------

        /// <summary>Avisa que el informe quedó guardado y ofrece abrirlo: el PDF abre en el visor propio y la planilla
        /// con su programa por defecto.</summary>
        internal static void OfrecerAbrir(string path)
        {
            // The file type is decided only by the extension, case-insensitive; anything not
            // ".pdf" is treated as a spreadsheet.
            var esPdf = string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
            var mensaje = esPdf
                ? "Informe exportado a PDF.\n¿Desea abrirlo?"
                : "Informe exportado a Excel exitosamente.\n¿Desea abrirlo?";
            if (CustomMessageBox.Show(mensaje, "Exportación Completa", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
                return;

            if (esPdf)
            {
                new PdfPreviewWindow(path).ShowDialog();
                return;
            }

            // UseShellExecute is needed on .NET 6 to open a document through its associated
            // program rather than trying to run it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
