/*
 * Turns a sequence of objects into either a spreadsheet or a PDF table, using a list of column
 * selections to choose which public properties to read and what header each gets. The Excel path
 * cleans the worksheet name and hands the work to StreamingExcelExporter. The PDF path is built
 * here with QuestPDF. It loads the rows once, picks a font size and page size from the column
 * count, and reads each cell by reflection. Decimals and the two tax-rate columns get special
 * formatting, and other numbers are right-aligned. The Producto and sales-history overloads only
 * fix the sheet name or the report title.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas.Exportacion;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace sistemaStock.Services
{
    public class ExportacionService
    {
        public ExportacionService()
        {
            // This QuestPDF setting is static and process-wide. Setting it in the constructor
            // means it is in place before any instance reaches Document.Create.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        public void ExportarExcel(IEnumerable<Producto> productos, List<ColumnSelection> columnas, string filePath)
        {
            ExportarExcel<Producto>(productos, columnas, filePath, "Stock");
        }

        public void ExportarExcel<T>(IEnumerable<T> items, List<ColumnSelection> columnas, string filePath, string sheetName = "Datos", CancellationToken cancellationToken = default)
        {
            // The sheet name is cleaned before the exporter sees it. The cancellation token is
            // passed through unchanged.
            StreamingExcelExporter.Write(items, columnas, filePath, SanitizeWorksheetName(sheetName), cancellationToken);
        }

        public void ExportarHistorialVentasAExcel(string filePath, IEnumerable<sistemaStock.Ventanas.Informes.VentaHistorialItem> filas, List<ColumnSelection> columnas)
        {
            ExportarExcel(filas, columnas, filePath, "Historial de ventas");
        }

        public void ExportarHistorialVentasAPdf(string filePath, IEnumerable<sistemaStock.Ventanas.Informes.VentaHistorialItem> filas, List<ColumnSelection> columnas, bool vertical = false)
        {
            ExportarPdf(filas, columnas, filePath, "Historial de ventas", vertical);
        }

        public void ExportarPdf(IEnumerable<Producto> productos, List<ColumnSelection> columnas, string filePath)
        {
            ExportarPdf<Producto>(productos, columnas, filePath, "Reporte de Stock");
        }

        public void ExportarPdf<T>(IEnumerable<T> items, List<ColumnSelection> columnas, string filePath, string titulo = "Reporte", bool vertical = false)
        {
            // The items are enumerated exactly once. The summary count, the empty check and the
            // indexed loop below all read this same list.
            var rows = items.ToList();
            var reportColumns = columnas.ToList();
            // An empty column list is rejected before any file is written, because the table would
            // have no column definitions.
            if (reportColumns.Count == 0)
            {
                throw new System.ArgumentException("El informe necesita al menos una columna.", nameof(columnas));
            }

            // es-AR formatting is used for the record count, so 1234 rows prints as "1.234".
            var culture = CultureInfo.GetCultureInfo("es-AR");
            // The timestamp is taken once and captured by the header lambda, so every page shows
            // the same moment.
            var generatedAt = System.DateTime.Now;
            // The font shrinks as columns are added: 15 or more columns gives 7.5, 11 to 14 gives
            // 8, 8 to 10 gives 8.5, and 7 or fewer gives 9.
            var textSize = reportColumns.Count > 14 ? 7.5f
                : reportColumns.Count > 10 ? 8f
                : reportColumns.Count > 7 ? 8.5f
                : 9f;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(ReportPdfDesign.ReportPageSize(reportColumns.Count, vertical));
                    page.Margin(12, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(textSize).FontColor("#183153"));
                    
                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informe exportado", titulo, generatedAt));

                    page.Content().PaddingTop(14).Column(column =>
                    {
                        column.Item().Background("#F3F7F9").Padding(10).Row(summary =>
                        {
                            summary.RelativeItem(1).Text("REGISTROS EXPORTADOS").FontSize(8).SemiBold().FontColor("#64748B");
                            summary.AutoItem().Text(rows.Count.ToString("N0", culture)).FontSize(15).SemiBold().FontColor("#117C83");
                        });

                        // With no rows, the summary still shows 0 and a message replaces the
                        // table. The return only leaves this column lambda; the footer is still
                        // added.
                        if (rows.Count == 0)
                        {
                            column.Item().PaddingTop(24).AlignCenter()
                                .Text("No hay registros para los criterios seleccionados.")
                                .FontSize(10).FontColor("#64748B");
                            return;
                        }

                        column.Item().PaddingTop(14).Table(table =>
                        {
                            table.ColumnsDefinition(definition =>
                            {
                                // Widths are relative. For example, Codigo, Nombre and Precio in
                                // landscape get weights 1, 1.8 and 1, so Nombre takes 1.8/3.8 of
                                // the width.
                                foreach (var column in reportColumns)
                                    definition.RelativeColumn(ColumnWeight(column, vertical));
                            });

                            table.Header(header =>
                            {
                                foreach (var column in reportColumns)
                                    header.Cell().Element(ReportPdfDesign.TableHeader)
                                        .Text(column.Header).FontSize(textSize).SemiBold().FontColor("#FFFFFF");
                            });

                            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                            {
                                // The index is copied into a local so the cell lambda captures
                                // this row's number rather than the loop variable.
                                var currentRow = rowIndex;
                                foreach (var column in reportColumns)
                                {
                                    // A property that does not exist on the row yields null, which
                                    // becomes an empty cell.
                                    var value = GetValue(rows[rowIndex], column.PropertyName);
                                    var isIva = IsIvaColumn(column.PropertyName);
                                    // IVA columns always go through FormatIvaCell whatever their
                                    // type. Other decimals go through FormatQuantity, and anything
                                    // else uses ToString, or an empty string for null.
                                    var text = !isIva
                                        ? value is decimal d ? FormatQuantity(d) : value?.ToString() ?? ""
                                        : FormatIvaCell(column.PropertyName, value);
                                    var cell = table.Cell().Element(x => ReportPdfDesign.TableCell(x, currentRow));
                                    // Alignment is decided from the raw value, so numeric IVA
                                    // values stay left-aligned while every other numeric value is
                                    // right-aligned.
                                    if (IsNumber(value) && !isIva)
                                        cell.AlignRight().Text(text).FontSize(textSize);
                                    else
                                        cell.Text(text).FontSize(textSize);
                                }
                            }
                        });
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, titulo));
                });
            }).GeneratePdf(filePath);
        }

        private static float ColumnWeight(ColumnSelection column, bool vertical)
        {
            var name = column.PropertyName;
            // The match is a case-insensitive substring test, so names such as "NombreCliente" or
            // "ProductoDescripcion" also count as long.
            var isLong = name.Contains("Nombre", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Producto", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Articulo", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Descripcion", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Detalle", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Observacion", System.StringComparison.OrdinalIgnoreCase);
            // Long text columns get a weight of 2.2 when vertical is true and 1.8 otherwise; all
            // other columns get 1.
            return isLong ? (vertical ? 2.2f : 1.8f) : 1f;
        }

        private static bool IsNumber(object? value)
        {
            // Only boxed built-in numeric types count. Null, strings holding digits and other
            // types return false and stay left-aligned.
            return value
                is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
        }

        internal static string FormatQuantity(decimal value)
        {
            // Groups thousands and keeps up to 28 decimals while dropping trailing zeros, so
            // 1234.500m gives "1.234,5" and 3m gives "3".
            return value.ToString("#,##0.############################", CultureInfo.GetCultureInfo("es-AR"));
        }

        internal static string FormatIvaGestionUyCell(object? value)
        {
            // The `as decimal?` conversion passes null for null and for any value that is not a
            // decimal.
            return IvaGestionUyPolicy.Format(value as decimal?);
        }

        internal static bool IsIvaColumn(string propertyName) =>
            propertyName is "IvaGestionPorcentaje" or "AlicuotaIva";

        /// <summary>
        /// Any name other than IvaGestionPorcentaje falls to the fiscal formatter, so callers test
        /// IsIvaColumn first.
        /// </summary>
        internal static string FormatIvaCell(string propertyName, object? value) =>
            propertyName == "IvaGestionPorcentaje"
                ? FormatIvaGestionUyCell(value)
                : FormatAlicuotaFiscalCell(value);

        internal static string FormatAlicuotaFiscalCell(object? value)
        {
            // Null shows "Sin configurar", and any non-decimal value is shown with its own
            // ToString.
            if (value is not decimal dec)
                return value == null ? "Sin configurar" : value.ToString() ?? "";

            // The "0.##" pattern drops unneeded decimals, so 21m gives "21%" and 10.5m gives
            // "10,5%".
            var text = dec.ToString("0.##", CultureInfo.GetCultureInfo("es-AR"));
            return text + "%";
        }

        private object? GetValue<T>(T item, string propertyName)
        {
            if (item == null) return null;
            // The lookup uses the runtime type rather than T and is case-sensitive on the property
            // name.
            var prop = item.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            return prop != null ? prop.GetValue(item) : null;
        }

        private static string SanitizeWorksheetName(string value)
        {
            // A blank name becomes "Datos". The characters Excel forbids in sheet names become
            // '-', and the result is cut to Excel's 31-character limit, so "Ventas 01/02" becomes
            // "Ventas 01-02".
            var sanitized = string.IsNullOrWhiteSpace(value) ? "Datos" : value.Trim();
            foreach (var invalid in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                sanitized = sanitized.Replace(invalid, '-');
            return sanitized.Length <= 31 ? sanitized : sanitized[..31];
        }
    }
}
