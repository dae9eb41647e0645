/*
 * Imports products into the database and records what it touched so the import can be undone. For
 * a spreadsheet, LeerProductos turns each data row below the header into a Producto using the
 * field-to-column map. ImportAsync then resolves the supplier, looks for an existing product by
 * barcode, size and color, and creates it or asks onDuplicate whether to replace it, add to its
 * stock or skip it. Each write first registers the product in UndoLedger, and after the loop the
 * final state of every touched row is stored there. Replaced rows are also saved to a CSV, and
 * errors are written to a text log. ImportarProductosAsync follows the same path for products
 * built in memory, with no duplicate check.
 */
using System.Globalization;
using System.Text;
using NPOI.SS.UserModel;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;

namespace sistemaStock.Services
{
    /// <summary>
    /// Importa productos desde una hoja de Excel/CSV con los vínculos campo → columna que eligió la
    /// persona, y productos armados en memoria (catálogos por rubro). Lo que toca queda en
    /// <see cref="UndoLedger"/> para poder deshacerlo.
    /// </summary>
    public sealed class ImportarProductosService
    {
        /// <summary>
        /// A map key is parsed as text or as a number depending on which of these two arrays lists
        /// it. Keys in neither array are ignored by LeerProductos.
        /// </summary>
        private static readonly string[] CamposTexto =
        {
            "Articulo", "Marca", "CodigoBarra", "Categoria", "Dato", "UnidadMedida", "Talle", "Color", "Proveedor"
        };

        private static readonly string[] CamposNumero =
        {
            "Cantidad", "StockMinimo", "Precio", "PrecioUnitario", "PrecioVenta", "PrecioVenta2", "PrecioVenta3",
            "PrecioVenta4", "PrecioVenta5", "AlicuotaIva", "IvaGestionPorcentaje"
        };

        /// <summary>
        /// RevisarCodigosCortos counts every short code but keeps at most this many example lines.
        /// </summary>
        private const int MaximoEjemplos = 5;

        private readonly IDatabaseHelper _db;

        public ImportarProductosService(IDatabaseHelper db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>Lo que tocó la última importación; null antes de importar.</summary>
        public ImportUndoLedger? UndoLedger { get; private set; }

        /// <summary>Mensaje para la persona según por qué no se pudo leer el archivo.</summary>
        public static string GetFriendlyFileErrorMessage(string path, Exception ex)
        {
            // The order of checks matters. The "in use" text is tested first, in English and
            // Spanish, before the more specific IOException subclasses. A null exception has empty
            // text and falls through to the generic message.
            var nombre = Path.GetFileName(path);
            var texto = ex?.Message ?? string.Empty;
            if (ex is IOException && (texto.Contains("being used", StringComparison.OrdinalIgnoreCase)
                                      || texto.Contains("en uso", StringComparison.OrdinalIgnoreCase)))
                return $"El archivo «{nombre}» está abierto en otro programa (por ejemplo Excel). Cerralo y volvé a intentar.";
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                return $"No se encontró el archivo «{nombre}». Puede que se haya movido o borrado.";
            if (ex is UnauthorizedAccessException)
                return $"No hay permiso para leer el archivo «{nombre}».";
            if (ex is InvalidDataException)
                return $"No se pudo leer «{nombre}»: {texto}";
            return $"No se pudo leer «{nombre}». Verificá que sea un Excel (.xls o .xlsx) o un CSV válido y que no esté dañado.";
        }

        /// <summary>
        /// Cuenta las filas con un código de barras más corto que el mínimo, antes de escribir nada.
        /// </summary>
        public CodigosCortosPreimportacion RevisarCodigosCortos(
            string path,
            IReadOnlyDictionary<string, string> map,
            string? sheetName,
            int headerRowIndex)
        {
            // When no barcode column is mapped, the file is not opened and the result reports zero
            // rows together with the required minimum length.
            if (map == null || !map.TryGetValue("CodigoBarra", out var letra) || string.IsNullOrWhiteSpace(letra))
                return new CodigosCortosPreimportacion { MinimoRequerido = BarcodeLookupHelper.LargoMinimoCodigoBarra };

            using var workbook = ImportWorkbookReader.Open(path);
            var sheet = ObtenerHoja(workbook, sheetName);
            var evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            var columna = LetraAIndice(letra);
            int filas = 0;
            var ejemplos = new List<string>();
            // Data rows start right after the header row. r + 1 is the 1-based row number the user
            // sees in the spreadsheet.
            for (int r = headerRowIndex + 1; r <= sheet.LastRowNum; r++)
            {
                var codigo = LeerCelda(sheet.GetRow(r), columna, evaluator);
                if (!BarcodeLookupHelper.EsDemasiadoCorto(codigo))
                    continue;
                filas++;
                if (ejemplos.Count < MaximoEjemplos)
                    ejemplos.Add($"Fila {r + 1}: {codigo.Trim()} → {BarcodeLookupHelper.CompletarConCeros(codigo)}");
            }

            return new CodigosCortosPreimportacion
            {
                Filas = filas,
                MinimoRequerido = BarcodeLookupHelper.LargoMinimoCodigoBarra,
                Ejemplos = ejemplos
            };
        }

        /// <summary>
        /// Arma un producto por fila de datos (debajo de los encabezados) con los campos vinculados. Las
        /// filas sin ningún dato vinculado se saltan; una fila con un número ilegible o sin artículo queda
        /// como error de datos y no se importa. Un campo requerido sin columna toma su valor de
        /// <paramref name="defaults"/>.
        /// </summary>
        internal static List<(int Fila, Producto Producto)> LeerProductos(
            ISheet sheet,
            IReadOnlyDictionary<string, string> map,
            int headerRowIndex,
            IReadOnlyDictionary<string, string>? defaults,
            ImportResult result)
        {
            var productos = new List<(int, Producto)>();
            var evaluator = sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator();
            // Fields mapped to a blank letter are dropped here, so they read nothing from the
            // sheet and can only get a value from defaults.
            var columnas = map
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key, kv => LetraAIndice(kv.Value), StringComparer.Ordinal);

            for (int r = headerRowIndex + 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                var valores = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (campo, indice) in columnas)
                    valores[campo] = LeerCelda(row, indice, evaluator).Trim();

                // The empty-row check runs before defaults are applied, so a row whose only values
                // would come from defaults is still skipped.
                if (valores.Values.All(string.IsNullOrWhiteSpace))
                    continue;

                if (defaults != null)
                {
                    foreach (var (campo, valor) in defaults)
                    {
                        // A default fills a field only when the field has no column or its cell is
                        // blank; a value present in the sheet always wins.
                        if (!valores.TryGetValue(campo, out var actual) || string.IsNullOrWhiteSpace(actual))
                            valores[campo] = valor;
                    }
                }

                var fila = r + 1;
                var producto = new Producto();
                bool valida = true;
                foreach (var (campo, texto) in valores)
                {
                    // A blank number leaves the property at its default. The first unreadable
                    // number records one error and drops the whole row, and later fields of that
                    // row are not checked.
                    if (Array.IndexOf(CamposNumero, campo) >= 0)
                    {
                        if (string.IsNullOrWhiteSpace(texto))
                            continue;
                        if (!TryLeerNumero(texto, out var numero))
                        {
                            result.AddValidationError($"Fila {fila}: «{texto}» no es un número válido para {campo}.");
                            valida = false;
                            break;
                        }
                        AsignarNumero(producto, campo, numero);
                    }
                    else if (Array.IndexOf(CamposTexto, campo) >= 0)
                    {
                        AsignarTexto(producto, campo, texto);
                    }
                }

                if (!valida)
                    continue;

                // Articulo is the only required field. A row that has other data but no article
                // name is reported and not imported.
                if (string.IsNullOrWhiteSpace(producto.Articulo))
                {
                    result.AddValidationError($"Fila {fila}: falta el nombre del artículo.");
                    continue;
                }

                // A barcode shorter than the minimum is replaced with
                // BarcodeLookupHelper.CompletarConCeros, the same transformation whose examples
                // RevisarCodigosCortos shows before importing.
                if (BarcodeLookupHelper.EsDemasiadoCorto(producto.CodigoBarra))
                    producto.CodigoBarra = BarcodeLookupHelper.CompletarConCeros(producto.CodigoBarra);

                productos.Add((fila, producto));
            }

            return productos;
        }

        public async Task<ImportResult> ImportAsync(
            string path,
            IReadOnlyDictionary<string, string> map,
            Func<Producto, Producto, Task<DuplicateAction>> onDuplicate,
            string? sheetName,
            IProgress<ImportProgressInfo>? progress,
            IReadOnlyDictionary<string, string>? defaults,
            int headerRowIndex,
            CancellationToken cancellationToken = default)
        {
            var result = new ImportResult();
            // The ledger keeps the connection string, the current user, the start time and the
            // file name, for use when undoing.
            UndoLedger = new ImportUndoLedger(_db.GetConnectionString(), ImportUndoStore.CurrentUserId(), ImportUndoStore.UtcNow(), Path.GetFileName(path));

            progress?.Report(new ImportProgressInfo("Leyendo archivo...", 0, 0));
            List<(int Fila, Producto Producto)> filas;
            // The workbook is disposed before any database write, so the file is not held open
            // during the import.
            using (var workbook = ImportWorkbookReader.Open(path))
            {
                filas = LeerProductos(ObtenerHoja(workbook, sheetName), map, headerRowIndex, defaults, result);
            }

            var undo = new ImportUndoService(_db);
            var reemplazados = new List<IReadOnlyDictionary<string, object?>>();
            // Supplier lookups are cached by name, ignoring case, for this import only. A name
            // that is not found is cached as null, so it is looked up only once.
            var proveedores = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            int procesados = 0;
            foreach (var (fila, producto) in filas)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await ResolverProveedorAsync(producto, proveedores, cancellationToken);
                    // Without a barcode, a row is never matched to an existing product and is
                    // always created.
                    var existente = string.IsNullOrWhiteSpace(producto.CodigoBarra)
                        ? null
                        : await _db.BuscarProductoExistentePorCodigoAsync(producto.CodigoBarra, producto.Talle, producto.Color, cancellationToken);
                    if (existente == null)
                    {
                        await CrearAsync(producto, cancellationToken);
                        result.Imported++;
                    }
                    else
                    {
                        // If the full product cannot be loaded, the callback still receives a
                        // minimal product with the existing Id and article name.
                        var enBase = await _db.GetProductoPorIdAsync(existente.Id, cancellationToken) ?? new Producto { Id = existente.Id, Articulo = existente.Articulo };
                        var accion = await onDuplicate(producto, enBase);
                        await AplicarDuplicadoAsync(accion, producto, existente, undo, reemplazados, result, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the import at once. The final-state step and the
                    // replaced-rows and error files below are not reached, while other row
                    // failures are recorded and the loop continues.
                    throw;
                }
                catch (Exception ex)
                {
                    result.AddCriticalError($"Fila {fila} ({producto.Articulo}): {ex.Message}");
                }

                // Progress counts every processed row, whether it succeeded or failed.
                procesados++;
                progress?.Report(new ImportProgressInfo("Importando productos...", procesados, filas.Count));
            }

            // Must run after every write, so the ledger holds each row's state after this import.
            await RegistrarEstadoFinalAsync(undo, cancellationToken);
            GuardarReemplazados(reemplazados, result);
            GuardarLogDeErrores(path, result);
            return result;
        }

        /// <summary>
        /// Guarda productos armados en memoria (catálogo por rubro). <paramref name="antesDeGuardar"/>
        /// corre antes de guardar cada uno (por ejemplo para adjuntarle la foto).
        /// </summary>
        public async Task<ImportResult> ImportarProductosAsync(
            IReadOnlyList<Producto> productos,
            Func<Producto, Task>? antesDeGuardar,
            IProgress<ImportProgressInfo>? progress,
            CancellationToken cancellationToken = default)
        {
            var result = new ImportResult();
            // No file name is recorded here, since these products do not come from a file.
            UndoLedger = new ImportUndoLedger(_db.GetConnectionString(), ImportUndoStore.CurrentUserId(), ImportUndoStore.UtcNow());
            var undo = new ImportUndoService(_db);
            int procesados = 0;
            // A null list is treated as empty, so the loop does not run and productos is never
            // read while null.
            foreach (var producto in productos ?? Array.Empty<Producto>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (antesDeGuardar != null)
                        await antesDeGuardar(producto);
                    await CrearAsync(producto, cancellationToken);
                    result.Imported++;
                    // A product counts as having an image if antesDeGuardar or the caller set an
                    // image path or URL.
                    if (!string.IsNullOrWhiteSpace(producto.ImagenPath) || !string.IsNullOrWhiteSpace(producto.ImagenUrl))
                        result.ImagesLinked++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    result.AddCriticalError($"{producto.Articulo}: {ex.Message}");
                }

                procesados++;
                progress?.Report(new ImportProgressInfo("Agregando productos...", procesados, productos!.Count));
            }

            await RegistrarEstadoFinalAsync(undo, cancellationToken);
            return result;
        }

        /// <summary>Artículos de todos los productos cargados (para no repetirlos).</summary>
        public async Task<List<string>> GetNombresDeProductosAsync(CancellationToken cancellationToken = default)
        {
            // Only the Id and Articulo columns are requested, because only names are returned.
            var productos = await _db.GetAllProductosAsync(new[] { "Id", "Articulo" }, cancellationToken: cancellationToken);
            return productos
                .Select(p => p.Articulo)
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .ToList();
        }

        /// <summary>Dónde quedaron los datos anteriores de los productos reemplazados; null si no hubo.</summary>
        public static string? DescribeReplacedSnapshot(ImportResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.ReplacedSnapshotPath))
                return null;
            var texto = "Los datos que tenían los productos reemplazados quedaron guardados en:" + Environment.NewLine + result.ReplacedSnapshotPath;
            return result.ReplacedSnapshotUsedFallback
                ? texto + Environment.NewLine + "(no se pudo usar la carpeta habitual; se guardó en la carpeta temporal)"
                : texto;
        }

        public void DeletePreimportBackup(string? backupPath)
        {
            if (string.IsNullOrWhiteSpace(backupPath))
                return;
            try
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLog.Advertencia("Stock", "ImportarProductosRespaldo", "No se pudo borrar el respaldo previo a la importación.", "WARN",
                    extra: new Dictionary<string, string> { ["Ruta"] = backupPath, ["Error"] = ex.Message });
            }
        }

        private async Task CrearAsync(Producto producto, CancellationToken cancellationToken)
        {
            // A positive returned id is copied to the product. Otherwise the product keeps the Id
            // it had, and that Id is what the ledger records as created.
            var id = await _db.SaveProductoForImportAsync(producto, false, cancellationToken);
            if (id > 0)
                producto.Id = id;
            UndoLedger!.AddCreated(producto.Id);
        }

        private async Task AplicarDuplicadoAsync(
            DuplicateAction accion,
            Producto producto,
            ProductoExistenteLote existente,
            ImportUndoService undo,
            List<IReadOnlyDictionary<string, object?>> reemplazados,
            ImportResult result,
            CancellationToken cancellationToken)
        {
            // The "All" variants are handled exactly like their single-row versions here. Any
            // action not listed, such as skipping, only increments Skipped.
            switch (accion)
            {
                case DuplicateAction.Replace:
                case DuplicateAction.ReplaceAll:
                {
                    // The row as it was before the change is recorded in the ledger and kept for
                    // the replaced-rows CSV. Passing true to the save call writes over the
                    // existing Id.
                    var antes = await RegistrarAntesAsync(existente.Id, undo, cancellationToken);
                    if (antes != null)
                        reemplazados.Add(antes);
                    producto.Id = existente.Id;
                    await _db.SaveProductoForImportAsync(producto, true, cancellationToken);
                    result.Replaced++;
                    break;
                }
                case DuplicateAction.Sum:
                case DuplicateAction.SumAll:
                case DuplicateAction.SumAndUpdatePrices:
                case DuplicateAction.SumAllAndUpdatePrices:
                {
                    // Stock addition also records the previous row for undo, but that row is not
                    // added to the replaced-rows CSV. Prices from the file are passed on, and
                    // actualizarPrecios decides whether they are applied.
                    bool actualizarPrecios = accion is DuplicateAction.SumAndUpdatePrices or DuplicateAction.SumAllAndUpdatePrices;
                    await RegistrarAntesAsync(existente.Id, undo, cancellationToken);
                    var precios = SumarStockPrecios.Desde(actualizarPrecios, producto.PrecioUnitario, producto.Precio,
                        producto.PrecioVenta, producto.PrecioVenta2, producto.PrecioVenta3, producto.PrecioVenta4, producto.PrecioVenta5);
                    await _db.SumarStockAProductoExistenteAsync(existente.Id, producto.Cantidad, precios, cancellationToken);
                    // The added quantity is recorded beside the snapshot taken before the change.
                    UndoLedger!.AddSummedStock(existente.Id, producto.Cantidad);
                    result.Added++;
                    if (actualizarPrecios)
                        result.AddedWithPriceUpdate++;
                    break;
                }
                default:
                    result.Skipped++;
                    break;
            }
        }

        private async Task<IReadOnlyDictionary<string, object?>?> RegistrarAntesAsync(int productoId, ImportUndoService undo, CancellationToken cancellationToken)
        {
            var filas = await undo.ReadRowsAsync(new[] { productoId }, cancellationToken);
            // If the row is not found, null is recorded as its previous state.
            filas.TryGetValue(productoId, out var antes);
            UndoLedger!.AddExisting(productoId, antes);
            return antes;
        }

        /// <summary>Cómo quedó cada producto tocado: el deshacer solo revierte lo que nadie cambió después.</summary>
        private async Task RegistrarEstadoFinalAsync(ImportUndoService undo, CancellationToken cancellationToken)
        {
            if (UndoLedger == null || UndoLedger.IsEmpty)
                return;
            var despues = await undo.ReadRowsAsync(UndoLedger.Entries.Select(e => e.ProductoId), cancellationToken);
            foreach (var (id, fila) in despues)
                UndoLedger.SetAfter(id, fila);
        }

        private async Task ResolverProveedorAsync(Producto producto, Dictionary<string, int?> cache, CancellationToken cancellationToken)
        {
            // The supplier name comes from the "Proveedor" column through AsignarTexto. A blank
            // name leaves ProveedorPredeterminadoID unchanged.
            var nombre = producto.NombreProveedor?.Trim();
            if (string.IsNullOrEmpty(nombre))
                return;
            if (!cache.TryGetValue(nombre, out var id))
            {
                id = (await _db.GetProveedorPorNombreAsync(nombre, cancellationToken))?.Id;
                cache[nombre] = id;
            }

            // If no supplier has that name, the product's supplier is set to null.
            producto.ProveedorPredeterminadoID = id;
        }

        /// <summary>CSV (punto y coma) con los datos anteriores de los productos reemplazados.</summary>
        private static void GuardarReemplazados(List<IReadOnlyDictionary<string, object?>> reemplazados, ImportResult result)
        {
            if (reemplazados.Count == 0)
                return;

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", ImportUndoService.AllColumns));
            foreach (var fila in reemplazados)
            {
                // Values are written in invariant culture, and any ';' inside a value is changed
                // to ',' so columns stay aligned with the header.
                sb.AppendLine(string.Join(";", ImportUndoService.AllColumns.Select(c =>
                    Convert.ToString(fila.GetValueOrDefault(c), CultureInfo.InvariantCulture)?.Replace(";", ",") ?? string.Empty)));
            }

            var nombre = $"reemplazados-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            try
            {
                var carpeta = CarpetaImportaciones();
                Directory.CreateDirectory(carpeta);
                result.ReplacedSnapshotPath = Path.Combine(carpeta, nombre);
                File.WriteAllText(result.ReplacedSnapshotPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // If the usual folder cannot be used, the file goes to the temp folder and the
                // flag is set for DescribeReplacedSnapshot. An error in this second write is not
                // caught.
                result.ReplacedSnapshotPath = Path.Combine(Path.GetTempPath(), nombre);
                result.ReplacedSnapshotUsedFallback = true;
                File.WriteAllText(result.ReplacedSnapshotPath, sb.ToString(), Encoding.UTF8);
            }
        }

        private static void GuardarLogDeErrores(string path, ImportResult result)
        {
            if (result.Errors.Count == 0)
                return;
            try
            {
                var carpeta = CarpetaImportaciones();
                Directory.CreateDirectory(carpeta);
                result.LogPath = Path.Combine(carpeta, $"errores-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                // The first line names the source file, followed by one line per error.
                File.WriteAllLines(result.LogPath, new[] { "Archivo: " + path }.Concat(result.Errors), Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // If the log cannot be written, LogPath stays null and the import result is
                // returned as usual.
                result.LogPath = null;
            }
        }

        private static string CarpetaImportaciones()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen", "PRIRATO", "importaciones");

        private static ISheet ObtenerHoja(IWorkbook workbook, string? sheetName)
        {
            // A blank sheet name selects the first sheet. A name that does not exist raises
            // InvalidDataException, whose message GetFriendlyFileErrorMessage shows.
            var sheet = string.IsNullOrWhiteSpace(sheetName) ? workbook.GetSheetAt(0) : workbook.GetSheet(sheetName);
            return sheet ?? throw new InvalidDataException($"Hoja '{sheetName}' no encontrada.");
        }

        /// <summary>"A" es 0, "Z" 25, "AA" 26.</summary>
        internal static int LetraAIndice(string letra)
        {
            int suma = 0;
            foreach (var c in letra.Trim().ToUpperInvariant())
                suma = suma * 26 + (c - 'A' + 1);
            return suma - 1;
        }

        private static string LeerCelda(IRow? row, int indice, IFormulaEvaluator evaluator)
        {
            // A negative index or a missing row or cell reads as an empty string.
            var cell = indice >= 0 ? row?.GetCell(indice) : null;
            if (cell == null)
                return string.Empty;
            var tipo = cell.CellType == CellType.Formula ? evaluator.Evaluate(cell)?.CellType ?? CellType.Blank : cell.CellType;
            // Plain numbers, including formula results, are written in invariant format, so 1234.5
            // becomes "1234.5" whatever the cell's display format is. Dates and other cell types
            // are formatted the way the sheet shows them.
            if (tipo == CellType.Numeric && !DateUtil.IsCellDateFormatted(cell))
            {
                var numero = cell.CellType == CellType.Formula ? evaluator.Evaluate(cell).NumberValue : cell.NumericCellValue;
                return ((decimal)numero).ToString(CultureInfo.InvariantCulture);
            }

            return new DataFormatter(CultureInfo.InvariantCulture).FormatCellValue(cell, evaluator) ?? string.Empty;
        }

        private static bool TryLeerNumero(string texto, out decimal valor)
        {
            // Currency and percent signs are removed first, so "$ 1500" reads as 1500 and "21%" as
            // 21. Invariant parsing is tried before the flexible helper.
            var limpio = texto.Replace("$", string.Empty).Replace("%", string.Empty).Trim();
            return decimal.TryParse(limpio, NumberStyles.Number, CultureInfo.InvariantCulture, out valor)
                   || NumberParsingHelper.TryParseDecimalFlexible(limpio, out valor);
        }

        private static void AsignarTexto(Producto p, string campo, string valor)
        {
            // Blank text becomes null, except Articulo, which becomes an empty string and is
            // rejected later as a missing article.
            var texto = string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
            switch (campo)
            {
                case "Articulo": p.Articulo = texto ?? string.Empty; break;
                case "Marca": p.Marca = texto; break;
                case "CodigoBarra": p.CodigoBarra = texto; break;
                case "Categoria": p.Categoria = texto; break;
                case "Dato": p.Dato = texto; break;
                case "UnidadMedida": p.UnidadMedida = texto; break;
                case "Talle": p.Talle = texto; break;
                case "Color": p.Color = texto; break;
                // The supplier is stored only by name here; ResolverProveedorAsync turns it into
                // an id during the import.
                case "Proveedor": p.NombreProveedor = texto; break;
            }
        }

        private static void AsignarNumero(Producto p, string campo, decimal valor)
        {
            switch (campo)
            {
                case "Cantidad": p.Cantidad = valor; break;
                case "StockMinimo": p.StockMinimo = valor; break;
                case "Precio": p.Precio = valor; break;
                case "PrecioUnitario": p.PrecioUnitario = valor; break;
                case "PrecioVenta": p.PrecioVenta = valor; break;
                case "PrecioVenta2": p.PrecioVenta2 = valor; break;
                case "PrecioVenta3": p.PrecioVenta3 = valor; break;
                case "PrecioVenta4": p.PrecioVenta4 = valor; break;
                case "PrecioVenta5": p.PrecioVenta5 = valor; break;
                case "AlicuotaIva": p.AlicuotaIva = valor; break;
                case "IvaGestionPorcentaje": p.IvaGestionPorcentaje = valor; break;
            }
        }
    }
}
