/*
 * Imports products from an Excel or CSV file in a WPF window. The user picks or drops a file, and
 * NPOI reads its first sheet. A header row is detected among the first rows, and each database
 * field is linked to a sheet column by scoring header text against field aliases; links remembered
 * from earlier imports are then layered on top. On confirm, the field-to-letter dictionary, sheet
 * name and header row index go to the import service, which runs on a worker thread while progress
 * and duplicate decisions come back through the UI thread. Two busy flags gate drag/drop, sheet
 * changes and closing, and a close requested while busy is deferred until the window is idle.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Data;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Helpers;
using sistemaStock.Properties;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace sistemaStock.Ventanas
{
    public partial class ImportarProductosWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// PlantillaExcelUrl chooses between these two addresses on every read, so a change of
        /// variant mode while the window is open changes which template the hyperlink opens.
        /// </summary>
        private const string PlantillaExcelNormalUrl = "https://plantillas.example/modelo-excel";
        private const string PlantillaExcelVariantesUrl = "https://plantillas.example/modelo-excel-variantes";
        private readonly IDatabaseHelper _db;
        /// <summary>
        /// Created in the constructor over the same database helper. It runs the import and the
        /// short-barcode pre-check, deletes pre-import backups and exposes the undo ledger that is
        /// read after each import.
        /// </summary>
        private readonly ImportarProductosService _service;
        /// <summary>
        /// May be null when no service provider exists or the monitor is not registered; every use
        /// goes through a null-conditional call.
        /// </summary>
        private readonly ConnectionMonitor _connectionMonitor;
        /// <summary>
        /// Null or blank means no file is loaded; LoadFileAsync and the import both return early in
        /// that case.
        /// </summary>
        private string? _filePath;
        private string? _selectedSheet;
        private string? _backupPath;
        /// <summary>
        /// Zero-based sheet row holding the headers; set by LoadColumnsAndPreview and passed
        /// unchanged to the pre-check and the import so they read data below the same row.
        /// </summary>
        private int _headerRowIndex = 0;
        /// <summary>
        /// Field-to-letter links as they stood after auto-detection and remembered links, before
        /// any hand edits. RememberChangedLinks compares the final links against it so only changes
        /// the user made are learned; null before a sheet is loaded or after clearing, which turns
        /// learning off.
        /// </summary>
        private Dictionary<string, string> _shownMap;
        /// <summary>
        /// Bound to gridMap; InitializeMapping rebuilds it, so its rows always follow the order
        /// returned by GetDbFields.
        /// </summary>
        private readonly ObservableCollection<ColumnMapping> _map = new ObservableCollection<ColumnMapping>();
        /// <summary>
        /// The first entry is always a blank option, added in LoadColumnsAndPreview, so a field can
        /// be unlinked from the grid; the rest are one entry per header cell.
        /// </summary>
        private readonly ObservableCollection<ExcelColumnOption> _excelColumns = new ObservableCollection<ExcelColumnOption>();
        private bool _archivoCargando;
        /// <summary>
        /// Set while code rewrites the sheet combo's items or selection, so
        /// CmbSheets_SelectionChanged does not treat those changes as a user choice and reload the
        /// sheet.
        /// </summary>
        private bool _suppressSheetSelectionChanged;
        /// <summary>
        /// Keeps the closing notice from being raised again during the same busy period;
        /// OnBusyStateChanged resets it once the window is idle.
        /// </summary>
        private bool _closingNoticeShown;
        /// <summary>
        /// Remembers that a close was cancelled because the window was busy, so the close can be
        /// replayed once both busy flags clear.
        /// </summary>
        private bool _closeRequestedWhileBusy;
        private bool _closingNoticeVisible;
        public ObservableCollection<ExcelColumnOption> ExcelColumns => _excelColumns;

        private string _mapeoAviso = string.Empty;

        public string PlantillaExcelEtiqueta => UsaPlantillaVariantes
            ? "Ver modelo de Excel"
            : "Ver modelo de Excel";

        public string PlantillaExcelNota => UsaPlantillaVariantes
            ? "Si tenés indumentaria, calzado o soporte de variantes activo, seguí la lógica del archivo a detalle para evitar errores. Si preferís, también podés cargar productos de forma manual desde Nuevo."
            : "Si tu archivo no sigue esta estructura, la importación puede fallar. Si preferís, también podés cargar productos de forma manual desde Nuevo.";

        /// <summary>
        /// Re-evaluated on every access, so the hyperlink target and the note follow the current
        /// variant settings.
        /// </summary>
        private static bool UsaPlantillaVariantes =>
            VariantModeHelper.IsApparelMode() || VariantModeHelper.AreVariantsEnabled();

        private static string PlantillaExcelUrl => UsaPlantillaVariantes
            ? PlantillaExcelVariantesUrl
            : PlantillaExcelNormalUrl;

        /// <summary>
        /// Raising HayMapeoAviso together with MapeoAviso matters because that flag is derived from
        /// the same field and has no setter of its own to raise it.
        /// </summary>
        public string MapeoAviso
        {
            get => _mapeoAviso;
            set
            {
                if (_mapeoAviso == value) return;
                _mapeoAviso = value;
                OnPropertyChanged(nameof(MapeoAviso));
                OnPropertyChanged(nameof(HayMapeoAviso));
            }
        }

        /// <summary>
        /// Blank or whitespace-only text hides the notice bar; BuildMapeoAviso returns an empty
        /// string when there is nothing to report.
        /// </summary>
        public bool HayMapeoAviso => !string.IsNullOrWhiteSpace(_mapeoAviso);

        public bool ClosingNoticeVisible
        {
            get => _closingNoticeVisible;
            set
            {
                if (_closingNoticeVisible == value) return;
                _closingNoticeVisible = value;
                OnPropertyChanged(nameof(ClosingNoticeVisible));
            }
        }

        /// <summary>
        /// Like Importando, it also raises EstaOcupado and calls OnBusyStateChanged, because both
        /// flags feed the combined busy state.
        /// </summary>
        public bool ArchivoCargando
        {
            get => _archivoCargando;
            set
            {
                if (_archivoCargando == value) return;
                _archivoCargando = value;
                OnPropertyChanged(nameof(ArchivoCargando));
                OnPropertyChanged(nameof(EstaOcupado));
                OnBusyStateChanged(value);
            }
        }

        /// <summary>
        /// UseShellExecute is needed for the address to open in the system's default handler
        /// instead of being run as a program; any failure becomes a warning dialog and is not
        /// rethrown.
        /// </summary>
        private void ModeloExcelHyperlink_Click(object sender, WpfRoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = PlantillaExcelUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    $"No se pudo abrir el modelo de Excel: {ex.Message}",
                    "Modelo de Excel",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Warning);
            }
        }

        private bool _importando;
        public bool Importando
        {
            get => _importando;
            set
            {
                if (_importando == value) return;
                _importando = value;
                OnPropertyChanged(nameof(Importando));
                OnPropertyChanged(nameof(EstaOcupado));
                OnBusyStateChanged(value);
            }
        }

        /// <summary>
        /// True while either loading a file or running the import. Used to
        /// block drag/drop and closing of the window while the busy notice is shown.
        /// </summary>
        public bool EstaOcupado => ArchivoCargando || Importando;

        /// <summary>
        /// Receives the new value of whichever busy flag changed. Going busy needs no work. Going
        /// idle hides the closing notice and, if a close was attempted meanwhile, posts the close
        /// through the dispatcher so the current setter and its caller finish first. The posted
        /// callback checks EstaOcupado again, so the window does not close while the other flag is
        /// still set.
        /// </summary>
        private void OnBusyStateChanged(bool stillBusy)
        {
            if (stillBusy)
            {
                return;
            }

            _closingNoticeShown = false;
            ClosingNoticeVisible = false;

            if (_closeRequestedWhileBusy)
            {
                _closeRequestedWhileBusy = false;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (EstaOcupado)
                    {
                        return;
                    }
                    // Setting DialogResult to true before Close makes a close deferred this way
                    // report success to whoever opened the window.
                    DialogResult = true;
                    Close();
                }));
            }
        }

        /// <summary>
        /// The three progress properties raise a notification on every set without an equality
        /// check; UpdateImportProgress sets all three for each report.
        /// </summary>
        private double _importProgressValue;
        public double ImportProgressValue
        {
            get => _importProgressValue;
            set { _importProgressValue = value; OnPropertyChanged(nameof(ImportProgressValue)); }
        }

        private bool _importProgressIndeterminate;
        public bool ImportProgressIndeterminate
        {
            get => _importProgressIndeterminate;
            set { _importProgressIndeterminate = value; OnPropertyChanged(nameof(ImportProgressIndeterminate)); }
        }

        private string _importProgressText = string.Empty;
        public string ImportProgressText
        {
            get => _importProgressText;
            set { _importProgressText = value; OnPropertyChanged(nameof(ImportProgressText)); }
        }

        /// <summary>
        /// Order matters here: InitializeComponent creates gridMap before its ItemsSource is set,
        /// the mapping rows are built before DataContext points at the window, and the bindings
        /// then pick up the initial busy and progress values.
        /// </summary>
        public ImportarProductosWindow(IDatabaseHelper db)
        {
            InitializeComponent();
            // Re-centre on the owner once the content is rendered, still on screen.
            ContentRendered += (s, e) => WindowWorkAreaHelper.EnsureVisible(this, true);
            _db = db;
            _service = new ImportarProductosService(db);
            gridMap.ItemsSource = _map;
            InitializeMapping();
            DataContext = this;
            ArchivoCargando = false;
            Importando = false;
            ImportProgressIndeterminate = false;
            ImportProgressValue = 0;
            ImportProgressText = string.Empty;
            // Uses the app-wide service provider when one exists; if the monitor is not registered
            // GetService returns null and the window runs without it.
            _connectionMonitor = App.ServiceProvider?.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, so only an explicit true (the user confirmed a file)
        /// starts loading.
        /// </summary>
        private async void BtnSeleccionar_Click(object sender, WpfRoutedEventArgs e)
        {
            var openFileDialog = new WpfOpenFileDialog
            {
                Filter = "Archivos Excel y CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv",
                Title = "Seleccionar archivo"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                await SetFileFromPathAsync(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// The path is stored and shown before loading; if LoadFileAsync fails it clears both the
        /// path and the text box again.
        /// </summary>
        private async System.Threading.Tasks.Task SetFileFromPathAsync(string path)
        {
            _filePath = path;
            txtArchivo.Text = _filePath;
            AppLog.Info("Stock", "ImportarProductos", "Archivo seleccionado para importar.", "OK",
                extra: new Dictionary<string, string> { ["Archivo"] = _filePath });
            await LoadFileAsync();
        }

        /// <summary>
        /// DragEnter and DragLeave also fire as the pointer crosses child elements. Counting them
        /// keeps the hint visible while moving between children and hides it only when the count
        /// returns to zero.
        /// </summary>
        private int _dragCounter = 0;

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            _dragCounter++;
            UpdateDragDropHint(e);
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            UpdateDragDropHint(e);
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            // Clamped at zero so a DragLeave without a matching DragEnter cannot drive the counter
            // negative and leave the hint stuck.
            _dragCounter = Math.Max(0, _dragCounter - 1);
            if (_dragCounter == 0)
            {
                DragDropHint.Visibility = Visibility.Collapsed;
            }
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            // A drop ends the drag without a DragLeave, so the counter and the hint are reset here
            // before any check can return.
            _dragCounter = 0;
            DragDropHint.Visibility = Visibility.Collapsed;

            // Each rejection below sets Effects to None and marks the event handled; only the last
            // branch accepts the drop as a copy.
            if (EstaOcupado)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // The pattern test also covers GetData returning null or another type; a zero-length
            // array is rejected the same way.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] droppedPaths) || droppedPaths.Length == 0)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (droppedPaths.Length > 1)
            {
                CustomMessageBox.ShowInfo("Solo se puede importar un archivo a la vez.", "Importar productos");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var path = droppedPaths[0];
            if (Directory.Exists(path))
            {
                CustomMessageBox.ShowInfo("Solo se pueden importar archivos de Excel, no carpetas.", "Importar productos");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (!File.Exists(path))
            {
                CustomMessageBox.ShowInfo("El archivo seleccionado no existe.", "Importar productos");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // The extension test comes from the same reader that opens the file, so drops accept
            // exactly the formats that LoadFileAsync can read.
            if (!ImportWorkbookReader.IsSupportedExtension(Path.GetExtension(path)))
            {
                CustomMessageBox.ShowInfo("Solo se admiten archivos de Excel o CSV (.xls, .xlsx o .csv).", "Importar productos");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            await SetFileFromPathAsync(path);
        }

        /// <summary>
        /// Called on enter and on every drag-over. While the window is busy, or the data is not a
        /// file list, no hint is shown and the cursor shows a refused drop.
        /// </summary>
        private void UpdateDragDropHint(DragEventArgs e)
        {
            var canDrop = !EstaOcupado && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            DragDropHint.Visibility = canDrop ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The lock check runs before the busy flag is raised. Task.Yield lets the UI render the
        /// busy state before loading. Only opening the workbook runs on a worker thread; after the
        /// await, the sheet is read on the UI thread because that fills bound collections and the
        /// preview grid. The workbook is closed in the inner finally even when reading fails.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFileAsync()
        {
            if (string.IsNullOrWhiteSpace(_filePath))
            {
                return;
            }

            var path = _filePath!;
            if (IsFileLocked(path))
            {
                // A synthetic IOException stands for the lock so the service's friendly message
                // explains the file is in use; the whole file state, path included, is then
                // cleared.
                CustomMessageBox.ShowInfo(
                    ImportarProductosService.GetFriendlyFileErrorMessage(path, new IOException("being used")),
                    "Archivo en uso");
                ClearLoadedFileState(clearFile: true);
                return;
            }

            ArchivoCargando = true;
            await System.Threading.Tasks.Task.Yield();

            try
            {
                // Clearing before opening means a failed load never leaves columns or a preview
                // from the previous file on screen.
                ClearLoadedFileState(clearFile: false);
                var workbook = await System.Threading.Tasks.Task.Run(() => ImportWorkbookReader.Open(path));
                try
                {
                    var sheetNames = Enumerable.Range(0, workbook.NumberOfSheets)
                        .Select(i => workbook.GetSheetName(i))
                        .ToList();
                    if (sheetNames.Count == 0)
                    {
                        // Thrown inside this try so the outer catch shows it with the other read
                        // errors and clears the state.
                        throw new InvalidDataException("El archivo no contiene hojas.");
                    }

                    // A new file always starts on its first sheet; the combo change made here is
                    // suppressed so it does not reload the same sheet.
                    SetSheetSelection(sheetNames, sheetNames[0]);
                    var selectedSheet = _selectedSheet ?? sheetNames[0];
                    var sheet = workbook.GetSheet(selectedSheet);
                    if (sheet == null)
                    {
                        throw new InvalidDataException("No se pudo leer la hoja seleccionada.");
                    }

                    LoadColumnsAndPreview(sheet);
                }
                finally
                {
                    workbook.Close();
                }

                // _selectedSheet was set by SetSheetSelection, so the log records the sheet that
                // was actually read.
                AppLog.Info("Stock", "ImportarProductos", "Archivo cargado correctamente.", "OK",
                    extra: new Dictionary<string, string> { ["Archivo"] = path, ["Hoja"] = _selectedSheet });
            }
            catch (Exception ex)
            {
                // Any failure, from opening, a missing sheet or reading cells, ends here: the user
                // sees a friendly message, the error is logged with the path, and the window goes
                // back to having no file.
                CustomMessageBox.Show(
                    ImportarProductosService.GetFriendlyFileErrorMessage(path, ex),
                    "Error al leer archivo",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
                AppLog.Error("Stock", "ImportarProductos", "Error al leer archivo de importacion.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Archivo"] = path });
                ClearLoadedFileState(clearFile: true);
            }
            finally
            {
                ArchivoCargando = false;
            }
        }

        /// <summary>
        /// The suppression flag is reset in finally so an exception while setting the combo cannot
        /// leave sheet changes ignored for good.
        /// </summary>
        private void SetSheetSelection(IReadOnlyList<string> sheetNames, string? selectedSheet)
        {
            _suppressSheetSelectionChanged = true;
            try
            {
                cmbSheets.ItemsSource = sheetNames;
                _selectedSheet = selectedSheet;
                cmbSheets.SelectedItem = selectedSheet;
            }
            finally
            {
                _suppressSheetSelectionChanged = false;
            }
        }

        /// <summary>
        /// With clearFile false the path stays, which lets LoadFileAsync reload the same file; with
        /// true, the window returns to its empty state.
        /// </summary>
        private void ClearLoadedFileState(bool clearFile)
        {
            _suppressSheetSelectionChanged = true;
            try
            {
                cmbSheets.ItemsSource = null;
                cmbSheets.SelectedItem = null;
            }
            finally
            {
                _suppressSheetSelectionChanged = false;
            }

            _selectedSheet = null;
            _headerRowIndex = 0;
            _shownMap = null;
            MapeoAviso = string.Empty;
            _excelColumns.Clear();
            gridPreview.ItemsSource = null;
            // Rebuilding the mapping rows also drops every link to the old columns, since
            // _excelColumns was just emptied.
            InitializeMapping();

            if (clearFile)
            {
                _filePath = null;
                txtArchivo.Text = string.Empty;
            }
        }

        /// <summary>
        /// Changes made by code, and any change while loading or importing, are ignored. The chosen
        /// sheet is read synchronously on the UI thread, and the workbook is disposed when the try
        /// block ends.
        /// </summary>
        private void CmbSheets_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            if (_suppressSheetSelectionChanged || ArchivoCargando || Importando)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_filePath) || !(cmbSheets.SelectedItem is string sheetName))
            {
                return;
            }

            if (IsFileLocked(_filePath))
            {
                CustomMessageBox.ShowInfo(
                    ImportarProductosService.GetFriendlyFileErrorMessage(_filePath, new IOException("being used")),
                    "Archivo en uso");
                // If the file is locked, the combo goes back to the sheet still loaded, with
                // suppression set, so the list and the preview keep matching each other.
                SetSheetSelection(
                    (cmbSheets.ItemsSource as IEnumerable<string>)?.ToList() ?? new List<string>(),
                    _selectedSheet);
                return;
            }

            try
            {
                // The new sheet name is stored before reading, so the import later uses this sheet
                // as long as no other sheet is picked.
                _selectedSheet = sheetName;
                using var workbook = ImportWorkbookReader.Open(_filePath);
                var sheet = workbook.GetSheet(sheetName);
                if (sheet == null)
                {
                    throw new InvalidDataException($"Hoja '{sheetName}' no encontrada.");
                }
                LoadColumnsAndPreview(sheet);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(_filePath))
                {
                    CustomMessageBox.Show(
                        ImportarProductosService.GetFriendlyFileErrorMessage(_filePath, ex),
                        "Error al leer hoja",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Error);
                }
                else
                {
                    CustomMessageBox.Show("Error al leer hoja: " + ex.Message, "Error", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Converts a column letter to a one-based number, bijective base 26: "A" gives 1, "Z"
        /// gives 26, "AB" gives 1×26+2 = 28. Callers subtract one to get NPOI's zero-based cell
        /// index.
        /// </summary>
        private static int LetterToIndex(string letter)
        {
            int sum = 0;
            var up = letter.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                sum = sum * 26 + (c - 'A' + 1);
            }
            return sum;
        }

        /// <summary>
        /// Inverse of LetterToIndex for one-based numbers. For 28: 27 % 26 = 1 gives 'B', 27 / 26 =
        /// 1; then 0 % 26 gives 'A', so "AB". Zero or a negative number gives an empty string.
        /// </summary>
        private static string IndexToLetter(int index)
        {
            string letter = string.Empty;
            while (index > 0)
            {
                index--; // 0-based index
                letter = ((char)('A' + (index % 26))) + letter;
                index /= 26;
            }
            return letter;
        }

        /// <summary>
        /// Limits both how many leading rows are read and how far down a header row is searched.
        /// </summary>
        internal const int HeaderSearchRows = 30;

        /// <summary>
        /// Elige qué fila es la de encabezados. En la primera fila alcanza con que dos columnas se parezcan
        /// a algún campo; en las filas de abajo, dos columnas tienen que nombrar un campo.
        /// </summary>
        internal static int DetectHeaderRowIndex(
            IReadOnlyList<IReadOnlyList<string>> rows,
            IEnumerable<string> fields)
        {
            if (rows.Count == 0)
            {
                return 0;
            }

            // Built once per call, since the alias sets are rebuilt on every GetFieldHeaderAliases
            // call.
            var aliasSets = fields.Select(GetFieldHeaderAliases).ToList();

            // The loose test used for the first row: any positive score, which includes a single
            // shared word, is enough for a cell.
            bool LooksLikeHeaders(IEnumerable<string> row)
                => row.Select(NormalizeHeaderValue)
                      .Count(header => header.Length > 0
                                       && aliasSets.Any(aliases => CalculateHeaderMatchScore(header, aliases) > 0)) >= 2;

            // The strict test used for lower rows, so a title or note above the table is less
            // likely to be taken for the headers.
            bool LooksLikeHeaderRow(IEnumerable<string> row)
                => row.Select(NormalizeHeaderValue)
                      .Count(header => header.Length > 0
                                       && aliasSets.Any(aliases => NamesField(header, aliases))) >= 2;

            if (LooksLikeHeaders(rows[0]))
            {
                return 0;
            }

            // Starts at 1 because the first row was already tested with the looser rule.
            for (var r = 1; r < rows.Count && r < HeaderSearchRows; r++)
            {
                if (LooksLikeHeaderRow(rows[r]))
                {
                    return r;
                }
            }

            return 0;
        }

        /// <summary>
        /// El encabezado nombra un campo: aparece completo entre los textos de una columna, o todas sus
        /// palabras de peso están ahí.
        /// </summary>
        private static bool NamesField(string normalizedHeader, IReadOnlyCollection<string> aliases)
        {
            var headerTokens = normalizedHeader.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var alias in aliases)
            {
                if (string.Equals(normalizedHeader, alias, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var aliasTokens = alias
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(token => !HeaderMatchStopWords.Contains(token))
                    .ToArray();
                if (aliasTokens.Length > 0 && aliasTokens.All(token => headerTokens.Contains(token, StringComparer.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// El evaluator debe ser el del mismo workbook dueño de cada fila (caller lo pasa).
        /// </summary>
        private static List<IReadOnlyList<string>> ReadLeadingRows(ISheet sheet, IFormulaEvaluator? evaluator)
        {
            var rows = new List<IReadOnlyList<string>>();
            var lastRow = Math.Min(sheet.LastRowNum, HeaderSearchRows - 1);

            for (var rowIndex = 0; rowIndex <= lastRow; rowIndex++)
            {
                var row = sheet.GetRow(rowIndex);
                var values = new List<string>();

                // Values start at the row's first cell, so a row whose first cell is in column C
                // puts C at position 0; detection only counts matching cells, so the offset does
                // not change the result. Rows reporting a negative first cell are left empty.
                if (row != null && row.FirstCellNum >= 0)
                {
                    for (var cellIndex = row.FirstCellNum; cellIndex < row.LastCellNum; cellIndex++)
                    {
                        values.Add(GetCellDisplayValue(row.GetCell(cellIndex), evaluator));
                    }
                }

                rows.Add(values);
            }

            return rows;
        }

        /// <summary>
        /// Articles and prepositions ignored when comparing header and alias words,
        /// case-insensitively, so "precio de venta" and "precio venta" share the same meaningful
        /// tokens.
        /// </summary>
        private static readonly HashSet<string> HeaderMatchStopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "de", "del", "la", "el", "los", "las", "y", "o", "u", "a", "al", "en", "por", "para", "con"
        };

        /// <summary>
        /// The import checks that at least one of these fields is linked before continuing without
        /// asking.
        /// </summary>
        private static readonly string[] PrecioVentaCampos =
        {
            "PrecioVenta", "PrecioVenta2", "PrecioVenta3", "PrecioVenta4", "PrecioVenta5"
        };

        /// <summary>
        /// The list order becomes the row order of the mapping grid. Apparel mode drops Dato and
        /// UnidadMedida, active variants add Talle and Color, and the business region adds exactly
        /// one of the two VAT fields. The settings are read on every call.
        /// </summary>
        private static IEnumerable<string> GetDbFields()
        {
            var variantesActivas = VariantModeHelper.AreVariantsEnabled();
            var camposBase = new List<string>
            {
                "Articulo",
                "Marca",
                "CodigoBarra",
                "Categoria"
            };

            if (!VariantModeHelper.IsApparelMode())
            {
                camposBase.Add("Dato");
                camposBase.Add("UnidadMedida");
            }
            if (variantesActivas)
            {
                camposBase.Add("Talle");
                camposBase.Add("Color");
            }
            camposBase.AddRange(new[]
            {
                "Cantidad",
                "StockMinimo",
                "Precio",
                "PrecioUnitario",
                "PrecioVenta",
                "PrecioVenta2",
                "PrecioVenta3",
                "PrecioVenta4",
                "PrecioVenta5"
            });
            camposBase.Add(BusinessRegion.IsUruguay ? "IvaGestionPorcentaje" : "AlicuotaIva");
            camposBase.Add("Proveedor");

            return camposBase;
        }

        /// <summary>
        /// Gives the label shown in the mapping grid; Talle and Color use the configured attribute
        /// labels, and any field without its own case is shown by its own name.
        /// </summary>
        private static string TranslateField(string field)
        {
            return field switch
            {
                "Precio" => "Precio de costo",
                "PrecioUnitario" => "Precio unitario de costo",
                "PrecioVenta" => "Precio unitario de venta",
                "PrecioVenta2" => "Precio venta lista 2",
                "PrecioVenta3" => "Precio venta lista 3",
                "PrecioVenta4" => "Precio venta lista 4",
                "PrecioVenta5" => "Precio venta lista 5",
                "CodigoBarra" => "Codigo de barras",
                "StockMinimo" => "Stock minimo",
                "UnidadMedida" => "Unidad de medida",
                "AlicuotaIva" => "IVA (%)",
                "IvaGestionPorcentaje" => "IVA gestión",
                "Talle" => VariantModeHelper.GetAttribute1Label(),
                "Color" => VariantModeHelper.GetAttribute2Label(),
                "Proveedor" => "Proveedor",
                _ => field
            };
        }

        /// <summary>
        /// Folds header text for comparison. For "  Código de Barras (EAN) ": the text is trimmed,
        /// FormD splits "ó" into "o" plus a dropped combining mark, letters are lowercased, and
        /// each run of other characters becomes one space, giving "codigo de barras ean". Null or
        /// whitespace gives an empty string.
        /// </summary>
        private static string NormalizeHeaderValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim().Normalize(NormalizationForm.FormD);
            var chars = new StringBuilder(normalized.Length);
            var lastWasSeparator = false;

            foreach (var ch in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                var lowered = char.ToLowerInvariant(ch);
                if (char.IsLetterOrDigit(lowered))
                {
                    chars.Append(lowered);
                    lastWasSeparator = false;
                    continue;
                }

                if (!lastWasSeparator)
                {
                    chars.Append(' ');
                    lastWasSeparator = true;
                }
            }

            return chars.ToString().Trim();
        }

        /// <summary>
        /// Normalizes each value, drops those that normalize to empty and removes duplicates
        /// case-insensitively; it returns a mutable set so callers can add more aliases.
        /// </summary>
        private static HashSet<string> BuildAliasSet(params string[] values)
        {
            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                var normalized = NormalizeHeaderValue(value);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    aliases.Add(normalized);
                }
            }

            return aliases;
        }

        /// <summary>
        /// Builds fresh sets on each call and reads the current attribute labels, so custom labels
        /// for the two variant attributes also match as headers. A field without its own case falls
        /// back to its own name and its translated label.
        /// </summary>
        internal static IReadOnlyCollection<string> GetFieldHeaderAliases(string field)
        {
            var talleHeader = VariantModeHelper.GetAttribute1Label();
            var colorHeader = VariantModeHelper.GetAttribute2Label();
            var descripcionAliases = BuildAliasSet(
                "Articulo", "Artículo", "Producto", "Nombre", "Descripcion", "Descripción",
                "Descripcion producto", "Descripción producto", "Item", "Art");
            // En indumentaria el campo Dato se esconde en la UI; "Detalle" sigue siendo
            // un encabezado típico de la planilla y alimenta la descripción del producto.
            if (VariantModeHelper.IsApparelMode())
            {
                descripcionAliases.Add("Detalle");
            }

            return field switch
            {
                "Articulo" => descripcionAliases,
                "Marca" => BuildAliasSet("Marca", "Fabricante"),
                "CodigoBarra" => BuildAliasSet(
                    "Codigo", "Código", "Codigo de barras", "Código de barras", "Codigo barras", "Código barras", "Codigo barra", "Código barra", "Cod barra", "Cod barras",
                    "Cod. barra", "Barcode", "EAN", "GTIN"),
                "Categoria" => BuildAliasSet("Categoria", "Categoría", "Rubro", "Grupo", "Familia", "Linea", "Línea"),
                "Dato" => BuildAliasSet("Dato", "Detalle", "Descripcion adicional", "Descripción adicional", "Descripcion extra", "Descripción extra", "Observacion", "Observación"),
                "UnidadMedida" => BuildAliasSet("Unidad de medida", "Unidad", "Medida", "Unidad medida", "UM", "U M", "Presentacion", "Presentación"),
                "Talle" => BuildAliasSet("Talle", "Talla", "Numero", "Número", "Medida 1", talleHeader),
                "Color" => BuildAliasSet("Color", "Tono", "Medida 2", colorHeader),
                "Cantidad" => BuildAliasSet("Cantidad", "Stock", "Existencia", "Unidades", "Cant"),
                "StockMinimo" => BuildAliasSet(
                    "StockMinimo", "Stock minimo", "Stock mínimo", "Minimo", "Mínimo",
                    "Cantidad minima", "Cantidad mínima", "Punto de reposicion", "Punto de reposición",
                    "Minimo de stock", "Mínimo de stock", "Reposicion", "Reposición"),
                "Precio" => BuildAliasSet("Precio de costo", "Costo", "Precio costo", "Costo total", "Precio de compra", "Precio compra"),
                "PrecioUnitario" => BuildAliasSet("Precio unitario de costo", "Costo unitario", "Precio costo unitario", "Precio unitario costo", "Precio de costo unitario"),
                "PrecioVenta" => BuildAliasSet("Precio de venta", "Precio unitario de venta", "Precio venta", "Precio publico", "Precio público", "P venta", "PVP", "Lista 1"),
                "PrecioVenta2" => BuildAliasSet("Precio venta lista 2", "Precio de venta lista 2", "Lista 2", "Precio 2", "P venta 2"),
                "PrecioVenta3" => BuildAliasSet("Precio venta lista 3", "Precio de venta lista 3", "Lista 3", "Precio 3", "P venta 3"),
                "PrecioVenta4" => BuildAliasSet("Precio venta lista 4", "Precio de venta lista 4", "Lista 4", "Precio 4", "P venta 4"),
                "PrecioVenta5" => BuildAliasSet("Precio venta lista 5", "Precio de venta lista 5", "Lista 5", "Precio 5", "P venta 5"),
                "IvaGestionPorcentaje" => BuildAliasSet("IVA gestión", "IVA gestion", "IvaGestionPorcentaje", "IVA", "IVA %", "IVA (%)", "IVA Uruguay"),
                "AlicuotaIva" => BuildAliasSet("IVA", "IVA %", "IVA (%)", "Alicuota IVA", "Alícuota IVA", "Alicuota", "Alícuota"),
                "Proveedor" => BuildAliasSet("Proveedor", "Proveedores", "Prov", "Proveedor predeterminado"),
                _ => BuildAliasSet(field, TranslateField(field))
            };
        }

        /// <summary>
        /// Scores are tiered: an exact alias returns 10000 plus the alias length at once; an alias
        /// inside the header gives 5000 plus the length; otherwise 100 per meaningful alias word
        /// found, 1000 more if all were found, plus the length. int.MinValue means no match. For
        /// example, "costo por unidad" against "costo unitario" shares one word: 100 + 14 = 114.
        /// </summary>
        private static int CalculateHeaderMatchScore(string normalizedHeader, IReadOnlyCollection<string> aliases)
        {
            if (string.IsNullOrWhiteSpace(normalizedHeader) || aliases.Count == 0)
            {
                return int.MinValue;
            }

            var best = int.MinValue;
            var headerTokens = normalizedHeader.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var meaningfulHeaderTokens = headerTokens
                .Where(token => !HeaderMatchStopWords.Contains(token))
                .ToArray();

            foreach (var alias in aliases)
            {
                if (string.IsNullOrWhiteSpace(alias))
                {
                    continue;
                }

                if (string.Equals(normalizedHeader, alias, StringComparison.OrdinalIgnoreCase))
                {
                    return 10000 + alias.Length;
                }

                // This is a plain substring test on normalized text, and a hit skips the word
                // comparison for that alias.
                if (normalizedHeader.Contains(alias, StringComparison.OrdinalIgnoreCase))
                {
                    best = Math.Max(best, 5000 + alias.Length);
                    continue;
                }

                var aliasTokens = alias
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(token => !HeaderMatchStopWords.Contains(token))
                    .ToArray();
                if (aliasTokens.Length == 0)
                {
                    continue;
                }

                var matchedTokens = aliasTokens.Count(token => meaningfulHeaderTokens.Contains(token, StringComparer.OrdinalIgnoreCase));
                if (matchedTokens == 0)
                {
                    continue;
                }

                var fullTokenMatch = matchedTokens == aliasTokens.Length;
                var score = matchedTokens * 100;
                if (fullTokenMatch)
                {
                    score += 1000;
                }
                score += alias.Length;
                best = Math.Max(best, score);
            }

            return best;
        }

        /// <summary>
        /// Only columns that have a header are scored. The highest positive score wins, a tie goes
        /// to the shorter header, and null means no column fits. Two fields can pick the same
        /// column here; ResolveMappingConflicts settles that afterwards.
        /// </summary>
        private ExcelColumnOption FindBestExcelColumnForField(string field)
        {
            var candidates = _excelColumns
                .Where(c => !string.IsNullOrWhiteSpace(c.Letter) && !string.IsNullOrWhiteSpace(c.Header))
                .Select(c => new { Column = c, NormalizedHeader = NormalizeHeaderValue(c.Header) })
                .Where(x => !string.IsNullOrWhiteSpace(x.NormalizedHeader))
                .ToList();

            if (candidates.Count == 0)
            {
                return null;
            }

            var aliases = GetFieldHeaderAliases(field);
            return candidates
                .Select(x => new { x.Column, Score = CalculateHeaderMatchScore(x.NormalizedHeader, aliases) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => string.IsNullOrWhiteSpace(x.Column.Header) ? int.MaxValue : x.Column.Header.Length)
                .FirstOrDefault()
                ?.Column;
        }

        /// <summary>
        /// Required fields are Articulo, Cantidad and Precio; the import asks before going on
        /// without them. Rebuilding discards every existing link.
        /// </summary>
        private void InitializeMapping()
        {
            _map.Clear();
            foreach (var field in GetDbFields())
            {
                var isRequired = field == "Articulo" || field == "Cantidad" || field == "Precio";
                _map.Add(new ColumnMapping
                {
                    DbField = field,
                    DisplayName = TranslateField(field),
                    IsRequired = isRequired
                });
            }
        }

        /// <summary>
        /// The order of steps matters. Columns are listed from the detected header row, each field
        /// is auto-linked, variant columns are linked again in apparel mode, and shared columns are
        /// settled. Remembered links are then applied, the snapshot is taken, the notice is built,
        /// and finally the preview is filled.
        /// </summary>
        private void LoadColumnsAndPreview(ISheet sheet)
        {
            _excelColumns.Clear();
            _excelColumns.Add(new ExcelColumnOption());

            // One evaluator from the sheet's own workbook is shared by header detection, column
            // headers and the preview, as GetCellDisplayValue requires.
            var evaluator = sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator();
            var leadingRows = ReadLeadingRows(sheet, evaluator);
            _headerRowIndex = DetectHeaderRowIndex(leadingRows, GetDbFields());
            var headerRowIndex = _headerRowIndex;
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow != null)
            {
                for (int c = headerRow.FirstCellNum; c < headerRow.LastCellNum; c++)
                {
                    // Skips the negative first-cell value reported for a row with no cells, which
                    // would otherwise start the loop at -1.
                    if (c < 0) continue;
                    var cell = headerRow.GetCell(c);
                    var header = GetCellDisplayValue(cell, evaluator);
                    _excelColumns.Add(new ExcelColumnOption
                    {
                        Letter = IndexToLetter(c + 1),
                        Header = header
                    });
                }
            }

            InitializeMapping();
            foreach (var mapping in _map)
            {
                var bestColumn = FindBestExcelColumnForField(mapping.DbField);
                mapping.ExcelColumn = bestColumn;
            }
            // In apparel mode, Talle and Color are linked again only where a column scores;
            // existing links stay when nothing fits.
            EnsureVariantModeColumnsAreMapped();
            ResolveMappingConflicts();

            // Remembered links are applied after conflicts are settled, and their count feeds the
            // notice.
            var remembered = ApplyRememberedLinks();
            // Taken after remembered links are applied, so later learning records only the hand
            // edits made from here on.
            _shownMap = CurrentLinks();
            MapeoAviso = BuildMapeoAviso(headerRowIndex, remembered);

            // Preview: show up to 5 rows below the header
            var dataTable = new DataTable();
            // Each preview column is named by the option's string form, and the same name is used
            // when the rows are filled in below.
            foreach (var col in _excelColumns.Where(c => !string.IsNullOrEmpty(c.Letter)))
            {
                dataTable.Columns.Add(col.ToString());
            }

            // Scans upward from the last row to the last one that has a non-blank cell, stopping
            // at row 0. The limit below then keeps the header row plus at most five rows: with the
            // header at row 2 and data to row 40, rows 2 to 7 are shown.
            var lastRow = sheet.LastRowNum;
            for (; lastRow > 0; lastRow--)
            {
                var checkRow = sheet.GetRow(lastRow);
                if (checkRow != null && !checkRow.Cells.All(c => c == null || string.IsNullOrWhiteSpace(c.ToString())))
                    break;
            }
            lastRow = Math.Min(lastRow, headerRowIndex + 5);

            for (var r = headerRowIndex; r <= lastRow; r++)
            {
                var row = sheet.GetRow(r);
                var dr = dataTable.NewRow();
                foreach (var col in _excelColumns.Where(c => !string.IsNullOrEmpty(c.Letter)))
                {
                    // LetterToIndex is one-based, so one is subtracted to reach NPOI's zero-based
                    // cell index; a missing row gives null cells and empty strings.
                    var cell = row?.GetCell(LetterToIndex(col.Letter) - 1);
                    dr[col.ToString()] = GetCellDisplayValue(cell, evaluator);
                }
                dataTable.Rows.Add(dr);
            }

            gridPreview.ItemsSource = dataTable.DefaultView;
        }

        /// <summary>
        /// Every field gets a key, and an unlinked field maps to null, so the mapping memory sees
        /// explicit unlinking and not just the absence of a field.
        /// </summary>
        private Dictionary<string, string> CurrentLinks()
            => _map.ToDictionary(
                m => m.DbField,
                m => string.IsNullOrWhiteSpace(m.ExcelColumn?.Letter) ? null : m.ExcelColumn!.Letter);

        /// <summary>
        /// Maps each column letter to its normalized header, skipping blank headers; the mapping
        /// memory uses this text to recognize the same column in other files.
        /// </summary>
        private Dictionary<string, string> HeadersByLetter()
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in _excelColumns.Where(c => !string.IsNullOrWhiteSpace(c.Letter)))
            {
                var header = NormalizeHeaderValue(column.Header);
                if (header.Length > 0)
                {
                    headers[column.Letter] = header;
                }
            }

            return headers;
        }

        /// <summary>
        /// Precarga el archivo que está abierto con las elecciones recordadas, haciendo el alineado enfrente
        /// de quien va a confirmar. Devuelve cuántas columnas cambiaron respecto de lo que igual habría
        /// puesto el sistema: solo esas figuran en el aviso.
        /// </summary>
        private int ApplyRememberedLinks()
        {
            var memory = ImportMappingMemory.Parse(Settings.Default.ImportarProductosVinculosRecordados);
            if (memory.Count == 0)
            {
                return 0;
            }

            // After the memory is applied, a field missing from the result reads as null and
            // becomes unlinked. A returned letter not found among the current columns also leaves
            // the field unlinked.
            var remembered = memory.Apply(CurrentLinks(), HeadersByLetter());
            var corrected = 0;
            foreach (var mapping in _map)
            {
                remembered.TryGetValue(mapping.DbField, out var letter);
                var actual = string.IsNullOrWhiteSpace(mapping.ExcelColumn?.Letter) ? null : mapping.ExcelColumn.Letter;
                if (string.Equals(actual, letter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                mapping.ExcelColumn = letter == null
                    ? null
                    : _excelColumns.FirstOrDefault(c => string.Equals(c.Letter, letter, StringComparison.OrdinalIgnoreCase));
                corrected++;
            }

            return corrected;
        }

        /// <summary>
        /// Called only after every confirmation before the import has passed, so a cancelled import
        /// learns nothing. Settings are written and saved only when Learn reports that something
        /// changed.
        /// </summary>
        private void RememberChangedLinks()
        {
            if (_shownMap == null)
            {
                return;
            }

            var memory = ImportMappingMemory.Parse(Settings.Default.ImportarProductosVinculosRecordados);
            if (!memory.Learn(_shownMap, CurrentLinks(), HeadersByLetter()))
            {
                return;
            }

            Settings.Default.ImportarProductosVinculosRecordados = memory.Serialize();
            UserSettingsSaveHelper.TrySave("ImportarProductos.VinculosRecordados");
        }

        /// <summary>
        /// Lo que dice la barra amarilla cuando algo se adelantó: qué verificar y desde dónde se leyó.
        /// <paramref name="rememberedLinks"/> son los vínculos aplicados sin que el sistema los hubiera
        /// puesto. No menciona detección ni sugerencias ni faltantes: son vínculos que hay que confirmar,
        /// y quien importó sigue eligiendo cualquier columna a mano.
        /// </summary>
        private static string BuildMapeoAviso(int headerRowIndex, int rememberedLinks)
        {
            var partes = new List<string>();

            if (headerRowIndex > 0)
            {
                partes.Add(
                    $"Los encabezados se tomaron de la fila {headerRowIndex + 1}; " +
                    "las filas de arriba no se importan.");
            }

            if (rememberedLinks > 0)
            {
                partes.Add(rememberedLinks == 1
                    ? "Se aplicó 1 vínculo que elegiste en una importación anterior."
                    : $"Se aplicaron {rememberedLinks} vínculos que elegiste en importaciones anteriores.");
            }

            return string.Join(" ", partes);
        }

        /// <summary>
        /// Only apparel mode re-links Talle and Color; in other modes this does nothing.
        /// </summary>
        private void EnsureVariantModeColumnsAreMapped()
        {
            if (!VariantModeHelper.IsApparelMode())
            {
                return;
            }

            AutoMapFieldIfPossible("Talle");
            AutoMapFieldIfPossible("Color");
        }

        /// <summary>
        /// Does nothing when the field is not in the grid, for example when variants are off, and
        /// keeps the current link when no column scores.
        /// </summary>
        private void AutoMapFieldIfPossible(string dbField)
        {
            var mapping = _map.FirstOrDefault(m => m.DbField == dbField);
            if (mapping == null)
            {
                return;
            }

            var bestColumn = FindBestExcelColumnForField(dbField);
            if (bestColumn != null)
            {
                mapping.ExcelColumn = bestColumn;
            }
        }

        /// <summary>
        /// For each column linked to more than one field, the field whose aliases best match the
        /// header keeps it and the others are unlinked. For a "Precio venta" header, PrecioVenta
        /// scores 10012 on an exact alias, while PrecioVenta2 reaches only 220 through "precio
        /// venta lista 2", so PrecioVenta2 loses it. Equal scores keep grid order, since the sort
        /// is stable.
        /// </summary>
        private void ResolveMappingConflicts()
        {
            var conflicts = _map
                .Where(m => m.ExcelColumn != null && !string.IsNullOrWhiteSpace(m.ExcelColumn.Letter))
                .GroupBy(m => m.ExcelColumn!.Letter)
                .Where(g => g.Count() > 1)
                .ToList();

            foreach (var group in conflicts)
            {
                var descartados = group
                    .Select(m => new
                    {
                        Mapping = m,
                        Score = CalculateHeaderMatchScore(
                            NormalizeHeaderValue(m.ExcelColumn!.Header ?? string.Empty),
                            GetFieldHeaderAliases(m.DbField))
                    })
                    .OrderByDescending(x => x.Score)
                    .ToList()
                    .Skip(1);

                foreach (var descartado in descartados)
                {
                    descartado.Mapping.ExcelColumn = null;
                }
            }
        }

        // Lee la celda como la ve quien abre el archivo.
        // La fórmula se evalúa con el evaluador del mismo workbook dueño de la celda.
        private static string GetCellDisplayValue(ICell? cell, IFormulaEvaluator? evaluator = null)
        {
            if (cell == null)
            {
                return string.Empty;
            }

            var formatter = new DataFormatter(CultureInfo.CurrentCulture);
            try
            {
                if (cell.CellType == CellType.Formula)
                {
                    // When no evaluator is passed in, one is created from the cell's own workbook
                    // for this call.
                    evaluator ??= cell.Sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator();

                    var evaluated = formatter.FormatCellValue(cell, evaluator)?.Trim() ?? string.Empty;
                    if (!LooksLikeUnresolvedFormulaValue(evaluated))
                    {
                        // For example, a long code shown as "7,79123E+12" is replaced by the
                        // cached result written in full digits when the file holds one.
                        return LooksLikeScientificNotation(evaluated) && TryGetCachedFormulaDisplayValue(cell, out var exactValue)
                            ? exactValue
                            : evaluated;
                    }

                    // An unresolved evaluation falls back to the value stored in the file, and to
                    // an empty string when there is none.
                    if (TryGetCachedFormulaDisplayValue(cell, out var cachedValue))
                    {
                        return cachedValue;
                    }

                    return string.Empty;
                }

                if (cell.CellType == CellType.Numeric)
                {
                    var formatted = formatter.FormatCellValue(cell)?.Trim() ?? string.Empty;

                    // Long codes held as numbers may come out of the formatter in exponent form;
                    // FormatNumericCellValue writes every digit instead.
                    return LooksLikeScientificNotation(formatted)
                        ? FormatNumericCellValue(cell.NumericCellValue)
                        : formatted;
                }

                if (cell.CellType == CellType.Boolean)
                {
                    return cell.BooleanCellValue ? "VERDADERO" : "FALSO";
                }

                return formatter.FormatCellValue(cell)?.Trim() ?? string.Empty;
            }
            catch
            {
                if (cell.CellType == CellType.Formula && TryGetCachedFormulaDisplayValue(cell, out var cachedValue))
                {
                    return cachedValue;
                }

                if (cell.CellType == CellType.Numeric)
                {
                    return FormatNumericCellValue(cell.NumericCellValue);
                }

                return cell.ToString()?.Trim() ?? string.Empty;
            }
        }

        /// <summary>
        /// Only digits, E or e, signs, commas and periods are allowed, and both a digit and an
        /// exponent letter are needed: "1.5E+10" and "1,5e10" pass, "12,5" has no exponent, and
        /// "EAN" fails on 'A'.
        /// </summary>
        private static bool LooksLikeScientificNotation(string value)
        {
            // Separadores decimales de cualquier planilla, no formato de salida.
            if (value.Length == 0)
            {
                return false;
            }

            var hasDigit = false;
            var hasExponent = false;

            foreach (var character in value)
            {
                if (char.IsDigit(character)) { hasDigit = true; continue; }
                if (character is 'E' or 'e') { hasExponent = true; continue; }
                if (character is '+' or '-' or ',' or '.') { continue; }
                return false;
            }

            return hasDigit && hasExponent;
        }

        /// <summary>
        /// Blank text, text starting with '#' (spreadsheet error values) or text containing one of
        /// the listed function-name fragments means evaluation did not produce a usable value.
        /// </summary>
        private static bool LooksLikeUnresolvedFormulaValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            return value.StartsWith("#", StringComparison.Ordinal)
                || value.Contains("__xludf.DUMMYFUNCTION", StringComparison.OrdinalIgnoreCase)
                || value.Contains("REGEXEXTRACT", StringComparison.OrdinalIgnoreCase)
                || value.Contains("IFERROR(", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the result the file stored when it was last saved, without evaluating anything.
        /// Error and blank result types, and any exception while reading, return false.
        /// </summary>
        private static bool TryGetCachedFormulaDisplayValue(ICell cell, out string value)
        {
            value = string.Empty;

            try
            {
                switch (cell.CachedFormulaResultType)
                {
                    case CellType.Numeric:
                        value = FormatNumericCellValue(cell.NumericCellValue);
                        return true;
                    case CellType.String:
                        value = cell.StringCellValue?.Trim() ?? string.Empty;
                        return true;
                    case CellType.Boolean:
                        value = cell.BooleanCellValue ? "VERDADERO" : "FALSO";
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The custom format has up to 28 optional decimals, no grouping and no exponent, so 1E13
        /// becomes "10000000000000", and 1234.5 uses the current culture's decimal separator. NaN
        /// and infinity give an empty string.
        /// </summary>
        private static string FormatNumericCellValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return string.Empty;
            }

            return value.ToString("0.############################", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Opens the list as soon as the combo gets focus, so a column can be chosen with a single
        /// click or tab.
        /// </summary>
        private void ComboBox_GotFocus(object sender, WpfRoutedEventArgs e)
        {
            if (sender is WpfComboBox cb) cb.IsDropDownOpen = true;
        }

        /// <summary>
        /// Committing the cell and then the row writes the choice into the bound ColumnMapping at
        /// once, instead of when the row loses focus.
        /// </summary>
        private void ExcelColumnCombo_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            gridMap.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            gridMap.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// The checks run in order: single-click guard, file present, file not locked, committed
        /// edits, a sale price linked, required fields, short barcodes. Only then are links
        /// learned, the busy state raised and the service run on a worker thread. The result
        /// summary is shown afterwards, and the window closes only when there were no errors.
        /// </summary>
        private async void BtnImportar_Click(object sender, WpfRoutedEventArgs e)
        {
            // The guard is held until the method ends, which includes the awaited import, so
            // repeated clicks during the import are skipped.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Importar productos");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_filePath))
            {
                CustomMessageBox.Show("Seleccione un archivo primero");
                return;
            }
            if (IsFileLocked(_filePath))
            {
                CustomMessageBox.ShowInfo(
                    ImportarProductosService.GetFriendlyFileErrorMessage(_filePath, new IOException("being used")),
                    "Archivo en uso");
                return;
            }
            // Pending grid edits are committed before _map is read, so a column picked just before
            // clicking is included.
            gridMap.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            gridMap.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            // Only linked fields go to the service, keyed by field name and mapped to the column
            // letter.
            var map = _map
                .Where(m => m.ExcelColumn != null && !string.IsNullOrEmpty(m.ExcelColumn.Letter))
                .ToDictionary(m => m.DbField, m => m.ExcelColumn!.Letter);

            // Advertir si no se vincula ningún precio de venta: los productos se importarían sin precio de venta.
            var tienePrecioVenta = _map.Any(m =>
                PrecioVentaCampos.Contains(m.DbField)
                && m.ExcelColumn != null
                && !string.IsNullOrEmpty(m.ExcelColumn.Letter));
            if (!tienePrecioVenta && CustomMessageBox.Show(
                "Debe vincular al menos un precio de venta (Lista 1, 2, 3, 4 o 5).\n" +
                "¿Continuar igualmente sin precio de venta?",
                "Precio de venta faltante",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning) == WpfMessageBoxResult.No)
            {
                return;
            }
            Dictionary<string, string>? defaults = null;
            var required = _map.Where(m => m.IsRequired && (m.ExcelColumn == null || string.IsNullOrEmpty(m.ExcelColumn.Letter))).ToList();
            if (required.Any())
            {
                var missing = string.Join(", ", required.Select(m => m.DisplayName));
                if (CustomMessageBox.Show($"Faltan columnas requeridas: {missing}.\n¿Continuar igualmente?", "Columnas faltantes", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) == WpfMessageBoxResult.No)
                {
                    return;
                }
                // Unlinked required fields get fixed values for the service: "-" for Articulo and
                // "0" for the rest. With Cantidad and Precio unlinked, that is Cantidad=0 and
                // Precio=0.
                defaults = required.ToDictionary(m => m.DbField, m => m.DbField == "Articulo" ? "-" : "0");
            }
            // Runs synchronously on the UI thread with the same map, sheet and header row as the
            // import, so the rows it counts are the ones that will be imported.
            var preimportNotice = _service.RevisarCodigosCortos(
                _filePath!,
                map,
                _selectedSheet,
                _headerRowIndex);
            if (preimportNotice.HayCodigosCortos)
            {
                var ejemplos = preimportNotice.Ejemplos.Count > 0
                    ? "\n\nEjemplos:\n" + string.Join("\n", preimportNotice.Ejemplos)
                    : string.Empty;
                var mensaje =
                    $"Hay {preimportNotice.Filas} fila(s) con un código de barras de menos de {preimportNotice.MinimoRequerido} caracteres, " +
                    "que es el mínimo que pide el sistema.\n\n" +
                    $"Para poder importarlas se van a completar con ceros a la izquierda hasta llegar a {preimportNotice.MinimoRequerido} caracteres." +
                    ejemplos +
                    "\n\n¿Continuar con la importación?";
                // Anything other than Yes, including closing the dialog, cancels, and the
                // cancellation is logged with the row count.
                if (CustomMessageBox.Show(mensaje, "Código de barras corto", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
                {
                    AppLog.Info(
                        "Stock",
                        "ImportarProductosCodigosCortos",
                        "El usuario canceló la importación tras el aviso de códigos de barras cortos.",
                        "CANCELADO",
                        extra: new Dictionary<string, string>
                        {
                            ["Filas"] = preimportNotice.Filas.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["MinimoRequerido"] = preimportNotice.MinimoRequerido.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                    return;
                }

                AppLog.Info(
                    "Stock",
                    "ImportarProductosCodigosCortos",
                    "Se confirmó la importación completando códigos de barras cortos con ceros.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Filas"] = preimportNotice.Filas.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["MinimoRequerido"] = preimportNotice.MinimoRequerido.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }

            // Learned here, after every prompt, so only links from an import the user actually
            // started are remembered.
            RememberChangedLinks();
            AppLog.Info("Stock", "ImportarProductos", "Inicio de importacion.", "OK",
                extra: new Dictionary<string, string>
                {
                    ["Archivo"] = _filePath!,
                    ["Hoja"] = _selectedSheet,
                    ["FilaEncabezados"] = (_headerRowIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["ColumnasMapeadas"] = map.Count.ToString(),
                    ["Mapeo"] = string.Join(", ", map.OrderBy(item => item.Key).Select(item => $"{item.Key}={item.Value}"))
                });

            // Captured by the duplicate callback. Once a choice that applies to all is made, later
            // duplicates return it without showing the dialog again.
            DuplicateAction? globalChoice = null;

            Importando = true;
            ImportProgressIndeterminate = true;
            ImportProgressValue = 0;
            ImportProgressText = "Preparando importacion...";

            // Disposed in the outer finally, after the busy state and progress have been reset; a
            // null scope is tolerated.
            var mirrorScope = App.BeginMirrorSensitiveOperation("ImportarProductos");
            try {
            var importSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var progress = new Progress<ImportProgressInfo>(UpdateImportProgress);

                // The undo button is hidden and any earlier pre-import backup deleted before a new
                // import starts.
                btnDeshacer.Visibility = Visibility.Collapsed;
                CleanupCurrentPreimportBackup();
                // Task.Run unwraps the task returned by the service, so awaiting gives the result
                // itself. The Progress object was created on the UI thread, so each report runs
                // UpdateImportProgress there.
                var result = await Task.Run(() =>
                    _service.ImportAsync(
                        _filePath,
                        map,
                        async (excelProd, dbProd) =>
                        {
                            if (globalChoice != null) return globalChoice.Value;

                            // The duplicate dialog needs the UI thread, so it is shown through the
                            // dispatcher and the worker awaits the returned task.
                            return await Dispatcher.InvokeAsync(() =>
                            {
                                var dlg = new DuplicadoDialog(dbProd, excelProd) { Owner = this };
                                if (dlg.ShowDialog() == true)
                                {
                                    AppLog.Info("Importacion", "DuplicadoElegido", "Se eligió qué hacer con un producto que ya existe.", "OK",
                                        extra: new Dictionary<string, string>
                                        {
                                            ["Accion"] = dlg.Result.ToString(),
                                            ["CasillaPrecios"] = dlg.UpdatePrices ? "SI" : "NO",
                                            ["CodigoBarra"] = dbProd.CodigoBarra
                                        });
                                    // Only the four choices that apply to all duplicates are
                                    // stored; any other result applies to this product alone.
                                    if (dlg.Result is DuplicateAction.SkipAll or DuplicateAction.ReplaceAll
                                        or DuplicateAction.SumAll or DuplicateAction.SumAllAndUpdatePrices)
                                        globalChoice = dlg.Result;
                                    return dlg.Result;
                                }
                                // Closing the dialog without confirming skips this duplicate but
                                // stores nothing, so the next duplicate asks again.
                                return DuplicateAction.SkipAll;
                            }).Task;
                        },
                        _selectedSheet,
                        progress,
                        defaults,
                        _headerRowIndex));

                ImportProgressIndeterminate = true;
                ImportProgressText = "Finalizando importacion...";

                _backupPath = result.BackupPath;
                CleanupCurrentPreimportBackup();

                // An undo entry is kept only when the service produced a non-empty ledger.
                var hasUndoEntry = _service.UndoLedger is { IsEmpty: false };
                if (hasUndoEntry)
                {
                    ImportUndoStore.Push(_service.UndoLedger!);
                }

                var countersSummary = result.CountersSummary();
                // The first critical error about a plan limit is moved to the top of the summary
                // so it is seen before the counters.
                var planLimit = result.CriticalErrors.FirstOrDefault(IsPlanLimitMessage);
                if (!string.IsNullOrWhiteSpace(planLimit))
                {
                    countersSummary = planLimit + "\n\n" + countersSummary;
                }
                if (result.Errors.Any())
                {
                    countersSummary += $"\nErrores: {result.Errors.Count}";
                    if (result.HasValidationErrors) countersSummary += $"\n- Problemas de datos: {result.ValidationErrors.Count}";
                    if (result.HasWarnings) countersSummary += $"\n- Advertencias: {result.Warnings.Count}";
                    if (result.HasCriticalErrors) countersSummary += $"\n- Errores críticos: {result.CriticalErrors.Count}";
                    if (!string.IsNullOrEmpty(result.LogPath)) countersSummary += "\nLog: " + result.LogPath;

                    // Up to three error lines are listed, followed by "..." when there are more.
                    var samples = result.Errors.Take(3).ToList();
                    if (samples.Count > 0)
                    {
                        countersSummary += "\nDetalle:";
                        foreach (var sample in samples)
                        {
                            countersSummary += "\n- " + sample;
                        }
                        if (result.Errors.Count > samples.Count) countersSummary += "\n- ...";
                    }

                    if (result.HasCriticalErrors)
                    {
                        // Plan-limit messages are left out. The other critical errors are reported
                        // in the background without being awaited, and a failure to send is only
                        // logged.
                        var nonPlanCritical = result.CriticalErrors.Where(error => !IsPlanLimitMessage(error)).ToList();
                        if (nonPlanCritical.Any())
                        {
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await ErrorReportHelper.SendErrorReportAsync(
                                        new InvalidOperationException(string.Join("\n", nonPlanCritical)));
                                }
                                catch (Exception ex)
                                {
                                    AppLog.Error(
                                        "Stock",
                                        "ImportarProductosErrorReport",
                                        "No se pudo enviar el reporte automático de errores de importación.",
                                        ex,
                                        "FALLA");
                                }
                            });
                        }
                    }
                }

                AppLog.Info("Stock", "ImportarProductos", "Importacion finalizada.", result.Errors.Any() ? "FALLA" : "OK",
                    duracionMs: importSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Importados"] = result.Imported.ToString(),
                        ["Reemplazados"] = result.Replaced.ToString(),
                        ["Sumados"] = result.Added.ToString(),
                        ["Omitidos"] = result.Skipped.ToString(),
                        ["ImagenesVinculadas"] = result.ImagesLinked.ToString(),
                        ["Errores"] = result.Errors.Count.ToString()
                    });

                // The description of replaced products is appended only when the service returns
                // one.
                string replacedSnapshot = ImportarProductosService.DescribeReplacedSnapshot(result);
                if (replacedSnapshot != null)
                {
                    countersSummary += Environment.NewLine + Environment.NewLine + replacedSnapshot;
                }
                if (hasUndoEntry)
                {
                    countersSummary += Environment.NewLine + Environment.NewLine +
                                       "Si algo no quedó bien, podés deshacer esta importación desde Stock > Deshacer importación " +
                                       "mientras no cierres PRIRATO ni cambies de usuario (hasta 24 horas)." ;
                }

                CustomMessageBox.Show(countersSummary, "Resultado");

                // Without errors the window closes with a true result; with errors it stays open,
                // and the undo button is shown when an undo entry exists.
                if (result.Errors.Count == 0)
                {
                    DialogWindowHelper.CerrarConResultado(this, true);
                }
                else
                {
                    btnDeshacer.Visibility = hasUndoEntry ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // An exception from the import or from building the summary is shown and logged;
                // the window stays open and the finally below still clears the busy state.
                ErrorReportHelper.ShowError(ex, "Error al importar", "Importar");
                AppLog.Error("Stock", "ImportarProductos", "Error al importar productos.", ex, "FALLA",
                    duracionMs: importSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string> { ["Archivo"] = _filePath! });
            }
            finally
            {
                Importando = false;
                ImportProgressIndeterminate = false;
                ImportProgressValue = 0;
                ImportProgressText = string.Empty;
            }
            } finally { mirrorScope?.Dispose(); }
        }

        /// <summary>
        /// A non-positive total makes the bar indeterminate and shows only the stage name.
        /// Otherwise the percentage is capped at 100: 150 of 600 gives 25, shown as "stage: 150 /
        /// 600" with culture digit grouping.
        /// </summary>
        private void UpdateImportProgress(ImportProgressInfo info)
        {
            ImportProgressIndeterminate = info.Total <= 0;
            ImportProgressValue = info.Total > 0 ? Math.Min(100d, (info.Processed * 100d) / info.Total) : 0;
            ImportProgressText = info.Total > 0
                ? $"{info.Stage}: {info.Processed:N0} / {info.Total:N0}"
                : info.Stage;
        }

        /// <summary>
        /// Case-insensitive substring test for the two Spanish limit phrases or the two limit
        /// codes.
        /// </summary>
        private static bool IsPlanLimitMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.IndexOf("Límite de productos", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Límite de imágenes", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("LIMIT_PRODUCTS_EXCEEDED", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("LIMIT_IMAGES_EXCEEDED", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Opening for read with FileShare.None fails while any other handle is open, for example
        /// when a spreadsheet program holds the file. A missing file also raises an IOException and
        /// is treated as locked, and a lack of access counts the same way.
        /// </summary>
        private static bool IsFileLocked(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// After the undo flow finishes, the button stays visible only if the undo store still
        /// holds an entry for this connection string.
        /// </summary>
        private async void BtnDeshacer_Click(object sender, WpfRoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Deshacer importacion");
            if (accionUnica.Skipped)
            {
                return;
            }

            await ImportUndoUi.RunAsync(this, _db);

            btnDeshacer.Visibility = ImportUndoStore.Latest(_db.GetConnectionString()) != null
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// While busy, the close is cancelled, the request is remembered and the notice is raised
        /// once; OnBusyStateChanged completes the close when the window goes idle. When idle, the
        /// close goes ahead and the current pre-import backup is deleted.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (EstaOcupado)
            {
                e.Cancel = true;
                _closeRequestedWhileBusy = true;
                if (!_closingNoticeShown)
                {
                    _closingNoticeShown = true;
                    ClosingNoticeVisible = true;
                }
                return;
            }

            base.OnClosing(e);
            CleanupCurrentPreimportBackup();
        }

        /// <summary>
        /// Safe to call repeatedly: with no stored path it does nothing, and after deleting it
        /// clears the path and hides the undo button.
        /// </summary>
        private void CleanupCurrentPreimportBackup()
        {
            if (string.IsNullOrWhiteSpace(_backupPath))
            {
                return;
            }

            _service.DeletePreimportBackup(_backupPath);
            _backupPath = null;
            btnDeshacer.Visibility = Visibility.Collapsed;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name when no property name is passed; setters
        /// here pass nameof explicitly, which lets one setter raise several names.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
