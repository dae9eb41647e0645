/*
 * Opens an import file as an NPOI workbook. Open checks the extension first. .xls files are loaded
 * with HSSF and .xlsx files with XSSF, both from an in-memory copy of the bytes. A .csv file is
 * rebuilt as a new one-sheet XSSF workbook. For CSV, the encoding is detected from the raw bytes,
 * the separator is taken from the first non-blank line, each line is split with double-quote
 * handling, and every value is written as a string cell.
 */
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace sistemaStock.Services
{
    /// <summary>
    /// Abre el archivo a importar como libro de NPOI: .xlsx y .xls tal cual; un .csv se pasa a un libro
    /// de una hoja, con el separador que use el archivo (punto y coma, coma o tabulación).
    /// </summary>
    public static class ImportWorkbookReader
    {
        /// <summary>
        /// Matching is case-insensitive after trimming, so ".XLSX" is accepted.
        /// </summary>
        private static readonly string[] Extensiones = { ".xls", ".xlsx", ".csv" };

        public static bool IsSupportedExtension(string? extension)
            => !string.IsNullOrWhiteSpace(extension)
               && Extensiones.Contains(extension.Trim(), StringComparer.OrdinalIgnoreCase);

        public static IWorkbook Open(string path)
        {
            var extension = Path.GetExtension(path);
            // The message of this InvalidDataException is shown to the user as is by
            // ImportarProductosService.GetFriendlyFileErrorMessage.
            if (!IsSupportedExtension(extension))
                throw new InvalidDataException("Solo se admiten archivos de Excel o CSV (.xls, .xlsx o .csv).");

            if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))
                return OpenCsv(path);

            // El archivo se lee entero a memoria para no dejarlo bloqueado mientras la hoja está abierta.
            var bytes = File.ReadAllBytes(path);
            using var ms = new MemoryStream(bytes);
            // Any extension other than .xls that reaches this point is .xlsx, because .csv already
            // returned and everything else was rejected.
            return string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase)
                ? new HSSFWorkbook(ms)
                : new XSSFWorkbook(ms);
        }

        private static IWorkbook OpenCsv(string path)
        {
            var lines = File.ReadAllLines(path, DetectEncoding(path));
            var separator = DetectSeparator(lines);
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(SheetName(path));
            // The sheet row index equals the file line index, and empty lines create no row. Later
            // lines keep their positions, so a header row index and the "Fila r + 1" numbers in
            // messages match the line numbers in the file.
            for (int r = 0; r < lines.Length; r++)
            {
                var values = SplitCsvLine(lines[r], separator);
                if (values.Count == 0)
                    continue;
                var row = sheet.CreateRow(r);
                for (int c = 0; c < values.Count; c++)
                    row.CreateCell(c).SetCellValue(values[c]);
            }

            return workbook;
        }

        /// <summary>UTF-8 si el archivo lo es (con o sin BOM); si no, la página de códigos de Excel en español.</summary>
        private static Encoding DetectEncoding(string path)
        {
            var bytes = File.ReadAllBytes(path);
            try
            {
                // The strict decoder throws on any invalid UTF-8 sequence. A pure ASCII file
                // decodes cleanly and is read as UTF-8.
                new UTF8Encoding(false, true).GetString(bytes);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1;
            }
        }

        private static char DetectSeparator(IReadOnlyList<string> lines)
        {
            var first = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;
            var candidates = new[] { ';', ',', '\t' };
            // The separator that appears most often in the first non-blank line wins, for example
            // "a,b;c,d" gives ','. On a tie, including zero of each, the earlier candidate is
            // kept, so ';' is the default.
            return candidates.OrderByDescending(c => first.Count(ch => ch == c)).First();
        }

        /// <summary>Separa una línea respetando comillas dobles ("a;b" queda en una celda, "" es una comilla).</summary>
        internal static List<string> SplitCsvLine(string line, char separator)
        {
            // An empty line yields no values, and OpenCsv skips it. Any other line yields at least
            // one value.
            var values = new List<string>();
            if (string.IsNullOrEmpty(line))
                return values;

            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote adds one literal quote, and a single quote
                    // closes the quoted part. For example, "x""y";z split on ';' gives x"y and z.
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else if (ch == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    quoted = true;
                }
                else if (ch == separator)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last field is always added, so a trailing separator produces a final empty
            // value: "a;" gives "a" and "".
            values.Add(current.ToString());
            return values;
        }

        private static string SheetName(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            foreach (var invalid in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(invalid, '_');
            name = string.IsNullOrWhiteSpace(name) ? "Hoja1" : name;
            // The name is cut to 31 characters, the sheet name limit; characters not allowed in
            // sheet names were replaced with '_' above.
            return name.Length > 31 ? name.Substring(0, 31) : name;
        }
    }
}
