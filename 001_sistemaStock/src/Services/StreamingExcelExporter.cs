/*
 * Writes any sequence of objects to one sheet of an .xlsx file. Each item's values are read by
 * reflection from the property named in each ColumnSelection. Row 0 holds the headers and data
 * starts at row 1. The file on disk is opened only after every row has been built, so cancellation
 * or a failure while enumerating the items leaves no file. The workbook is released in the finally
 * block whether writing succeeds or throws.
 */
using System.Reflection;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;
using sistemaStock.Ventanas.Exportacion;

namespace sistemaStock.Services
{
    /// <summary>
    /// Escribe un .xlsx fila por fila con un libro de NPOI en modo streaming, así listados grandes no
    /// quedan enteros en memoria. Una columna por <see cref="ColumnSelection"/>, en el orden dado.
    /// </summary>
    internal static class StreamingExcelExporter
    {
        /// <summary>Filas que NPOI mantiene en memoria; las anteriores van a un archivo temporal.</summary>
        private const int FilasEnMemoria = 200;

        /// <summary>
        /// Cancellation is checked once per item, before its row is created. A cancelled export
        /// throws OperationCanceledException out of this method.
        /// </summary>
        public static void Write<T>(IEnumerable<T> items, List<ColumnSelection> columnas, string filePath, string sheetName, CancellationToken cancellationToken = default)
        {
            // Null columns are treated as an empty list. The result is then an empty header row
            // and empty data rows, one per item.
            var columns = columnas ?? new List<ColumnSelection>();
            var workbook = new SXSSFWorkbook(FilasEnMemoria);
            try
            {
                var sheet = workbook.CreateSheet(sheetName);
                var bold = workbook.CreateFont();
                bold.IsBold = true;
                var headerStyle = workbook.CreateCellStyle();
                headerStyle.SetFont(bold);
                var numberStyle = workbook.CreateCellStyle();
                // Thousands separator and at most two decimals: 1234.567 shows as 1,234.57 and 5
                // shows as 5.
                numberStyle.DataFormat = workbook.CreateDataFormat().GetFormat("#,##0.##");

                var header = sheet.CreateRow(0);
                for (int c = 0; c < columns.Count; c++)
                {
                    var cell = header.CreateCell(c);
                    cell.SetCellValue(columns[c].Header);
                    cell.CellStyle = headerStyle;
                }

                // Keyed by runtime type and property name. A missing property is cached as null,
                // so it is looked up only once.
                var properties = new Dictionary<(Type, string), PropertyInfo?>();
                int r = 1;
                foreach (var item in items ?? Enumerable.Empty<T>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = sheet.CreateRow(r++);
                    for (int c = 0; c < columns.Count; c++)
                    {
                        var name = columns[c].PropertyName;
                        var value = Leer(item, name, properties);
                        var cell = row.CreateCell(c);
                        // IVA columns are checked before the numeric case, so even numeric IVA
                        // values become the text ExportacionService formats.
                        if (ExportacionService.IsIvaColumn(name))
                        {
                            cell.SetCellValue(ExportacionService.FormatIvaCell(name, value));
                        }
                        else if (value is decimal or double or float or int or long or short or byte)
                        {
                            // Every numeric type becomes a double cell with the number style, so
                            // Excel can sum it. An int 5 is written as 5.0.
                            cell.SetCellValue(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                            cell.CellStyle = numberStyle;
                        }
                        else if (value is bool b)
                        {
                            cell.SetCellValue(b ? "Sí" : "No");
                        }
                        else
                        {
                            // Null becomes an empty cell. Any other type, such as a date, is
                            // written as its ToString text.
                            cell.SetCellValue(value?.ToString() ?? string.Empty);
                        }
                    }
                }

                // Creates the destination folder if it is missing. A relative path is resolved
                // against the current directory.
                var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                // FileMode.Create overwrites an existing file, and FileShare.None blocks other
                // readers while the workbook is written.
                using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                workbook.Write(fs);
            }
            finally
            {
                workbook.Dispose();
            }
        }

        /// <summary>La propiedad se busca en el tipo real del ítem; un nombre desconocido da null (celda vacía).</summary>
        private static object? Leer<T>(T item, string propertyName, Dictionary<(Type, string), PropertyInfo?> cache)
        {
            if (item == null || string.IsNullOrEmpty(propertyName))
                return null;
            // Uses the item's real type, so items of a derived type expose their own properties.
            var key = (item.GetType(), propertyName);
            if (!cache.TryGetValue(key, out var prop))
            {
                // Only public instance properties match, and the name is compared
                // case-sensitively.
                prop = key.Item1.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                cache[key] = prop;
            }

            return prop?.GetValue(item);
        }
    }
}
