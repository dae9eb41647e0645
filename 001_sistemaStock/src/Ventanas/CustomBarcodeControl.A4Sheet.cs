/*
 * Holds the barcode label control's state, its constructor and its A4 sheet printing logic. The
 * constructor loads stored custom codes into Items with preview refreshes suppressed, wires timers
 * and checkbox handlers, converts stored label sizes into the size model, then syncs the design
 * controls under the _updating counter before binding the grid to a filtered, sorted view. A4
 * support reads the saved grid from Settings.Default, turns it into a SheetGeometry through
 * BarcodeSheetLayout, and writes new choices back through ApplyA4Choice, which also resizes the
 * label and refreshes the preview. The _syncingA4 counter makes the combo and text handlers ignore
 * changes made by code. RenderSheetPreview draws one cell per label, and clicks on first-sheet
 * cells feed SetA4StartCell.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Text.Json;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : UserControl
    {
        #region Constructor
        /// <summary>
        /// Backing rows of the codes grid; the grid is bound to the filtered and sorted view built
        /// over this collection, not to the collection itself.
        /// </summary>
        private ObservableCollection<BarcodeItemVM> Items { get; } = new();
        private readonly BarcodeSizeVM _barcodeSize = new();
        /// <summary>
        /// Keys are compared ordinally, so two codes that differ only in letter case count as
        /// different entries.
        /// </summary>
        private readonly Dictionary<string, BarcodeItemVM> _offPageSelected = new(StringComparer.Ordinal);
        private readonly HashSet<BarcodeItemVM> _attachedItems = new();
        private int _pageNumber = 1;
        private int _pageCount = 1;
        private bool _filterOptionsDirty = true;
        private IReadOnlyList<string> _catalogCategories = Array.Empty<string>();
        private IReadOnlyList<string> _catalogBrands = Array.Empty<string>();

        public ObservableCollection<ListaPrecio> ListasPreciosActivas { get; } = new();

        /// <summary>
        /// The first entry of each option list is the catch-all choice meaning no filter.
        /// </summary>
        private readonly ObservableCollection<string> _categoryOptions = new() { "Todas las categorías" };
        private readonly ObservableCollection<string> _brandOptions = new() { "Todas las marcas" };
        private readonly BarcodePrintService _printService = new();
        private ObservableCollection<BlockRowVM> BlockRows { get; } = new();
        private readonly List<CodigosColumnOption> _columnOptions = new();
        private readonly List<DesignCard> _designCards = new();
        /// <summary>
        /// One-based number of the first label to print on the first sheet; 1 means a fresh, unused
        /// sheet.
        /// </summary>
        private int _a4StartCell = 1;
        private readonly Dictionary<FitKey, IReadOnlyList<BarcodeFitIssue>> _fitCache = new();
        private string _fitCacheSignature = string.Empty;
        private string _fitShownSignature = string.Empty;

        /// <summary>
        /// By default the shortcut raises the button's Click routed event, so it runs the same
        /// handlers as a mouse click; the setter lets another invoker replace it.
        /// </summary>
        internal Action<Button> PrintShortcutInvoker { get; set; } =
            button => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        public CustomBarcodeControl()
        {
            InitializeComponent();
            // Bindings in the markup resolve against the control's own members, such as
            // ListasPreciosActivas.
            DataContext = this;
            // Size edits are persisted immediately, except while _updating is above zero, so bulk
            // syncs below do not save intermediate states.
            _barcodeSize.PropertyChanged += (_, _) =>
            {
                if (_updating > 0)
                    return;
                SavePrefs();
            };

            // EnsureInitialized returns true when it had to fill in settings; only then is a save
            // attempted, reporting any failure.
            if (BarcodePrintSettingsHelper.EnsureInitialized(Settings.Default))
                UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true);

            // If IDatabaseHelper cannot be resolved, the control falls back to NullDatabaseHelper,
            // and the product event service is not assigned by this block.
            try
            {
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                _productEventService = App.ServiceProvider.GetService<ProductEventService>();
            }
            catch
            {
                _dbHelper = new NullDatabaseHelper();
            }

            // GetService returns null when no monitor is registered; the null-conditional call
            // then skips binding.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);

            // Suppressing refreshes while stored codes are added avoids one preview rebuild per
            // item; the finally clears the flag even if loading throws.
            _suppressPreviewRefresh = true;
            try
            {
                foreach (var record in CustomBarcodeManager.GetAll())
                {
                    // Each stored custom code becomes an item from its code, name, price and
                    // VentaPorPeso; the remaining arguments are fixed values.
                    AddItem(new BarcodeItemVM(record.Code, record.Name, record.Price, 0m, true,
                        null, null, null, null, null, null, null, null, null, null,
                        record.VentaPorPeso, null, null, 0, true, null));
                }
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }

            dgCodes.SelectionChanged += DgCodes_SelectionChanged;
            dgCodes.LoadingRow += DgCodes_LoadingRow;

            // Search input is applied only after 200 ms without further typing.
            _searchDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _searchDebounce.Tick += SearchDebounce_Tick;

            // Thumbnail refreshes run at Background priority after an 180 ms pause, so they yield
            // to input and layout work.
            _thumbnailRefreshDebounce = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _thumbnailRefreshDebounce.Tick += ThumbnailRefreshDebounce_Tick;

            // Toggling either the size or the color checkbox recomputes the barcode width and
            // saves preferences.
            ChkShowTalle.Checked += (_, _) =>
            {
                UpdateBarcodeWidthForTalle();
                SavePrefs();
            };
            ChkShowTalle.Unchecked += (_, _) =>
            {
                UpdateBarcodeWidthForTalle();
                SavePrefs();
            };
            ChkShowColor.Checked += (_, _) =>
            {
                UpdateBarcodeWidthForTalle();
                SavePrefs();
            };
            ChkShowColor.Unchecked += (_, _) =>
            {
                UpdateBarcodeWidthForTalle();
                SavePrefs();
            };
            Loaded += CustomBarcodeControl_Loaded;
            IsVisibleChanged += CustomBarcodeControl_IsVisibleChanged;
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            Unloaded += CustomBarcodeControl_Unloaded;

            // With variants disabled, the paper width is taken from LabelPaperWidth and the image
            // width is rewritten from it; with variants enabled, the stored image width is divided
            // by PrintableRatio, falling back to LabelPaperWidth when the stored width converts to
            // zero or less.
            var widthMm = DiuToMm(Settings.Default.BarcodeLabelImageWidth);
            // Modo genérico: el ancho configurado ya es papel físico; revertir conversión legacy ×1.163.
            if (!VariantModeHelper.AreVariantsEnabled())
            {
                widthMm = Settings.Default.LabelPaperWidth;
                Settings.Default.BarcodeLabelImageWidth = MmToDiu(widthMm * PrintableRatio);
            }
            else
            {
                widthMm = widthMm > 0 ? widthMm / PrintableRatio : Settings.Default.LabelPaperWidth;
            }
            _barcodeSize.WidthText = FormatMm(widthMm);

            // A stored height that converts to zero or less falls back to 4 mm.
            var heightMm = DiuToMm(Settings.Default.BarcodeLabelImageHeight);
            heightMm = heightMm > 0 ? heightMm / PrintableRatio : 4.0;
            _barcodeSize.HeightText = FormatMm(heightMm);

            // Each font size is passed through ClampFontSize along with its own default (20, 11,
            // 12 and 9) before any control reads it.
            Settings.Default.BarcodeFontSizePrice = ClampFontSize(Settings.Default.BarcodeFontSizePrice, 20);
            Settings.Default.BarcodeFontSizeCode = ClampFontSize(Settings.Default.BarcodeFontSizeCode, 11);
            Settings.Default.BarcodeFontSizeName = ClampFontSize(Settings.Default.BarcodeFontSizeName, 12);
            Settings.Default.BarcodeFontSizeDetail = ClampFontSize(Settings.Default.BarcodeFontSizeDetail, 9);

            var divisor = Settings.Default.BarcodeTalleDivisor;
            // Divisor 5 selects the first entry, 4 the second, and any other value the third.
            if (divisor == 4) CmbTalleWidth.SelectedIndex = 1;
            else if (divisor == 5) CmbTalleWidth.SelectedIndex = 0;
            else CmbTalleWidth.SelectedIndex = 2;

            // Inicializar selección de tamaño de etiqueta
            var presets = ((IEnumerable<LabelSize>)Resources["LabelSizes"]).ToArray();
            // A preset matches only when it is not the custom entry and both width and height
            // equal the stored values exactly; otherwise the last preset is selected and the
            // custom fields show the stored numbers in invariant format.
            var lsW = Settings.Default.LabelPaperWidth;
            var lsH = Settings.Default.LabelPaperHeight;
            var match = presets.FirstOrDefault(x => !x.IsCustom && x.Width == lsW && x.Height == lsH);
            if (match != null)
            {
                CmbLabelSize.SelectedItem = match;
                PnlCustomLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                CmbLabelSize.SelectedItem = presets.Last();
                PnlCustomLabel.Visibility = Visibility.Visible;
                TxtCustomLabelWidth.Text = lsW.ToString(System.Globalization.CultureInfo.InvariantCulture);
                TxtCustomLabelHeight.Text = lsH.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            InitializeVariantDisplayPreferences();
            AplicarConfiguracionVariantes();
            BuildDesignCards();
            // While the counter is raised, the size handler and A4Custom_TextChanged ignore the
            // changes this block makes; the finally restores it even on failure.
            _updating++;
            try
            {
                LstBloques.ItemsSource = BlockRows;
                SyncDesignSelection();
                SyncTalleEstiloCombo();
                RebuildBlockRows();
                SyncLetteringControls();
            }
            finally
            {
                _updating--;
            }
            // Column options are prepared before the view is bound, and the A4 preset items are
            // built before SyncA4Grid, which returns early while the preset combo is empty.
            UpdateModelDependentVisibility();
            UpdateBarcodeWidthForTalle();
            InitializeColumnOptions();
            ApplyColumnPreferences();
            dgCodes.ItemsSource = Items;
            // Sorting on IsCustom ascending puts non-custom items first, then orders by ProductId
            // from highest to lowest.
            _view = CollectionViewSource.GetDefaultView(Items);
            _view.Filter = FilterItems;
            _view.SortDescriptions.Clear();
            _view.SortDescriptions.Add(new SortDescription(nameof(BarcodeItemVM.IsCustom), ListSortDirection.Ascending));
            _view.SortDescriptions.Add(new SortDescription(nameof(BarcodeItemVM.ProductId), ListSortDirection.Descending));
            dgCodes.ItemsSource = _view;
            InitializeFilterOptions();
            ConfigurePriceListColumns();
            BuildA4PresetItems();
            SyncA4Grid(true);
            UpdatePreview();
            UpdateThermalControlsState();
            UpdateLabelMediaSummary();
        }

        /// <summary>
        /// Summarises the current print medium, printer and saved grid name in one text line.
        /// </summary>
        private void UpdateLabelMediaSummary()
        {
            // The text block may be null when this runs before the markup has created it, in which
            // case nothing happens.
            if (TxtLabelMediaSummary == null)
                return;
            TxtLabelMediaSummary.Text = LabelMediaSummary(
                BarcodePrintSettingsHelper.UsesA4Media(Settings.Default),
                Settings.Default.LabelPaperWidth,
                Settings.Default.LabelPaperHeight,
                BarcodePrintSettingsHelper.GetPrinterName(Settings.Default),
                StoredGridName());
        }

        #endregion

        #region Impresión — A4

        /// <summary>Etiqueta de la hoja desde la que arranca la impresión. La marca la usuaria
        /// al clickear la grilla de la vista previa.</summary>
        internal int A4StartCell => _a4StartCell;

        /// <summary>
        /// Read from settings on every access, so it reflects changes made elsewhere at once.
        /// </summary>
        private static bool UsesA4 => BarcodePrintSettingsHelper.UsesA4Media(Settings.Default);

        /// <summary>Geometría de la hoja según lo guardado; sin ancho o alto guardado se usa
        /// 57 × 30 mm.</summary>
        private static SheetGeometry CurrentSheet()
        {
            // Stored width or height of zero or less falls back to 57 × 30 mm, and a negative gap
            // is treated as zero.
            var s = Settings.Default;
            return BarcodeSheetLayout.Resolve(
                s.BarcodeA4Grid,
                s.LabelPaperWidth > 0 ? s.LabelPaperWidth : 57,
                s.LabelPaperHeight > 0 ? s.LabelPaperHeight : 30,
                Math.Max(0, s.LabelGap));
        }

        /// <summary>Nombre de la grilla guardada para el resumen del soporte. null si no hay
        /// ninguna guardada.</summary>
        private static string? StoredGridName()
        {
            // A custom grid is named by its counts, such as "3×8 por hoja" for 3 columns and 8
            // rows; a preset uses its own name, and Single throws unless exactly one preset has
            // that id.
            var choice = BarcodeSheetLayout.ParseChoice(Settings.Default.BarcodeA4Grid);
            if (choice == null) return null;
            return choice.IsCustom
                ? $"{choice.Spec.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture)}×{choice.Spec.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture)} por hoja"
                : BarcodeSheetLayout.Presets.Single(p => p.Id == choice.PresetId).Name;
        }

        /// <summary>
        /// Fills the preset combo once, one item per preset plus a final "custom" item whose Tag is
        /// the id the other A4 methods compare against.
        /// </summary>
        private void BuildA4PresetItems()
        {
            // Skipped if the combo is missing or already filled, so repeated calls do not
            // duplicate items.
            if (CmbA4Preset == null || CmbA4Preset.Items.Count > 0)
                return;
            foreach (var p in BarcodeSheetLayout.Presets)
                CmbA4Preset.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = p.Name,
                    Tag = p.Id,
                    ToolTip = p.Use,
                });
            CmbA4Preset.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = "Personalizada",
                Tag = "custom",
                ToolTip = "Columnas, filas, márgenes y separaciones a medida."
            });
        }

        /// <summary>Muestra u oculta los controles de la grilla según el modo A4.
        /// <paramref name="refreshFields"/> recarga los números para que coincidan con la
        /// grilla guardada.</summary>
        private void SyncA4Grid(bool refreshFields = true)
        {
            if (PnlA4GridSlot == null || CmbA4Preset == null)
                return;
            bool a4 = UsesA4;
            // In A4 mode the grid controls replace the general layout options, and the reverse
            // outside it.
            PnlA4GridSlot.Visibility = a4 ? Visibility.Visible : Visibility.Collapsed;
            PnlLayoutOptions.Visibility = a4 ? Visibility.Collapsed : Visibility.Visible;
            if (!a4 || CmbA4Preset.Items.Count == 0)
                return;

            var choice = BarcodeSheetLayout.ParseChoice(Settings.Default.BarcodeA4Grid);
            var sheet = CurrentSheet();

            // Raising _syncingA4 keeps CmbA4Preset_SelectionChanged and A4Custom_TextChanged from
            // treating these code-driven changes as user input.
            _syncingA4++;
            try
            {
                // With no saved choice the "custom" item is selected; First needs an item whose
                // Tag equals the id.
                var id = choice?.PresetId ?? "custom";
                CmbA4Preset.SelectedItem = CmbA4Preset.Items
                    .OfType<System.Windows.Controls.ComboBoxItem>()
                    .First(i => (string?)i.Tag == id);
                PnlA4Custom.Visibility = id == "custom" ? Visibility.Visible : Visibility.Collapsed;

                if (refreshFields)
                {
                    // Fields show the saved spec, or, when none is saved, a spec derived from the
                    // current geometry.
                    var spec = choice?.Spec ?? BarcodeSheetLayout.SpecOf(sheet);
                    TxtA4Columns.Text = spec.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    TxtA4Rows.Text = spec.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    TxtA4MarginX.Text = FormatMm(spec.MarginXMm);
                    TxtA4MarginY.Text = FormatMm(spec.MarginYMm);
                    TxtA4GapX.Text = FormatMm(spec.GapXMm);
                    TxtA4GapY.Text = FormatMm(spec.GapYMm);
                    TxtA4Error.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                _syncingA4--;
            }

            // For example a 70 × 37 mm cell on a 3 × 8 grid reads "Cada etiqueta mide 70 × 37 mm ·
            // 24 por hoja", using FormatMm for the millimetres.
            var cell = $"{FormatMm(sheet.CellWidthMm)} × {FormatMm(sheet.CellHeightMm)} mm";
            TxtA4CellSize.Text = $"Cada etiqueta mide {cell} · {sheet.CellsPerSheet.ToString(System.Globalization.CultureInfo.InvariantCulture)} por hoja";
        }

        private void CmbA4Preset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Switching to "custom" seeds the custom spec from the current geometry, so the layout
            // on screen is kept until the fields are edited.
            if (_syncingA4 > 0)
                return;
            if (CmbA4Preset.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string id })
                return;
            ApplyA4Choice(id == "custom"
                ? SheetChoice.ForCustom(BarcodeSheetLayout.SpecOf(CurrentSheet()))
                : SheetChoice.ForPreset(id));
        }

        /// <summary>Cada cambio en las cajitas personalizadas valida la grilla y, si es válida,
        /// la aplica y recalcula la vista previa; si no, muestra el error.</summary>
        private void A4Custom_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores changes made by code and calls arriving while TxtA4Rows is still null.
            if (_syncingA4 > 0 || _updating > 0 || TxtA4Rows == null)
                return;
            // Columns and rows must be plain integers in invariant format; the millimetre fields
            // go through TryParseMm, where blank means zero.
            if (!int.TryParse(TxtA4Columns.Text, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var columns) ||
                !int.TryParse(TxtA4Rows.Text, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var rows) ||
                !TryParseMm(TxtA4MarginX.Text, out var mx) ||
                !TryParseMm(TxtA4MarginY.Text, out var my) ||
                !TryParseMm(TxtA4GapX.Text, out var gx) ||
                !TryParseMm(TxtA4GapY.Text, out var gy))
            {
                ShowA4Error("Completá las columnas y las filas con números enteros, y los milímetros con números.");
                return;
            }

            var choice = SheetChoice.ForCustom(new SheetSpec(columns, rows, mx, my, gx, gy));
            // When TryFromSpec rejects the spec, the error is shown and nothing is saved.
            if (!BarcodeSheetLayout.TryFromSpec(choice.Spec, out _))
            {
                ShowA4Error("Esa grilla no entra en la hoja: cada etiqueta tiene que medir al menos 5 mm. Revisá la cantidad, los márgenes y las separaciones.");
                return;
            }

            TxtA4Error.Visibility = Visibility.Collapsed;
            // The edit counter surrounds a deferred apply, so the preview refresh is queued
            // through RequestPreviewRefresh instead of rebuilt on each keystroke.
            _editingA4Custom++;
            try
            {
                ApplyA4Choice(choice, immediate: false);
            }
            finally
            {
                _editingA4Custom--;
            }
        }

        /// <summary>Un margen o una separación en blanco cuenta como cero.</summary>
        private static bool TryParseMm(string text, out double value)
        {
            // Preset to zero so blank text returns true with a zero value; otherwise the result of
            // TryParseFlexibleDouble decides.
            value = 0;
            return string.IsNullOrWhiteSpace(text) || TryParseFlexibleDouble(text, out value);
        }

        private void ShowA4Error(string message)
        {
            TxtA4Error.Text = message;
            TxtA4Error.Visibility = Visibility.Visible;
        }

        /// <summary>Aplica la grilla: la guarda, ajusta ancho/alto de la etiqueta al tamaño de
        /// la celda y refresca la vista previa, al instante o con demora.</summary>
        private void ApplyA4Choice(SheetChoice choice, bool immediate = true)
        {
            // An invalid spec is ignored without saving anything.
            if (!BarcodeSheetLayout.TryFromSpec(choice.Spec, out var sheet))
                return;
            // The previous geometry and text-field height are read before the new grid is saved,
            // because CurrentSheet reads settings. Example: a 10 mm field in a 30 mm cell becomes
            // 12 mm in a 36 mm cell, clamped between 1 and the new rounded cell height.
            var before = CurrentSheet();
            var currentHeightMm = DiuToMm(Settings.Default.BarcodeLabelImageHeight) / PrintableRatio;

            Settings.Default.BarcodeA4Grid = BarcodeSheetLayout.Serialize(choice);
            // Cell sizes are rounded to whole millimetres, so 70 × 36.4 mm is stored as 70 × 36;
            // each setting is assigned only when it differs from the stored value.
            var width = (int)Math.Round(sheet.CellWidthMm);
            var height = (int)Math.Round(sheet.CellHeightMm);
            if (Settings.Default.LabelPaperWidth != width)
                Settings.Default.LabelPaperWidth = width;
            if (Settings.Default.LabelPaperHeight != height)
                Settings.Default.LabelPaperHeight = height;
            // El alto del campo de texto dentro de la celda guarda su tamaño relativo: si la
            // celda cambia, el campo se agranda o achica para ocupar lo mismo que antes.
            if (currentHeightMm > 0 && before.CellHeightMm > 0)
                _barcodeSize.HeightText = FormatMm(Math.Clamp(currentHeightMm * sheet.CellHeightMm / before.CellHeightMm, 1, height));

            // A failed save does not stop the preview update; exceptions thrown here are
            // swallowed.
            try { UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true); }
            catch (Exception) { }

            // Typing in the custom fields uses the deferred path; preset changes refresh at once.
            if (immediate)
                UpdatePreview();
            else
                RequestPreviewRefresh();
        }

        /// <summary>Arranca la impresión en la etiqueta <paramref name="number"/> (1..N de la
        /// grilla) y actualiza la vista previa.</summary>
        internal void SetA4StartCell(int number)
        {
            // The number is clamped by ClampStart against the cells per sheet, and an unchanged
            // result skips the refresh.
            var clamped = BarcodeSheetLayout.ClampStart(number, CurrentSheet().CellsPerSheet);
            if (clamped == _a4StartCell)
                return;
            _a4StartCell = clamped;
            UpdatePreview();
        }

        /// <summary>Vuelve a la primera etiqueta (hoja nueva sin usar).</summary>
        private void BtnSheetStartReset_Click(object sender, RoutedEventArgs e) => SetA4StartCell(1);

        /// <summary>Después de imprimir, el arranque vuelve a la primera etiqueta.</summary>
        internal void ResetA4StartAfterPrint()
        {
            // Always refreshes, even when the start was already 1.
            _a4StartCell = 1;
            UpdatePreview();
        }

        private void SheetCell_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only preview cells tagged with a SheetCellState react; marking the event handled
            // stops it from bubbling further.
            if (sender is System.Windows.Controls.Border { Tag: SheetCellState state })
            {
                SetA4StartCell(state.Number);
                e.Handled = true;
            }
        }

        // --- Vista previa de la hoja --------------------------------------------------
        // Una celda por etiqueta de la grilla: marca cuáles se imprimen, dónde empieza y
        // resalta las que tienen problemas de espacio.

        private void RenderSheetPreview(SheetGeometry sheet, int labels, int sheetIndex)
        {
            // Cells are rebuilt from scratch on every render, so their click handlers go away with
            // the removed cells.
            SheetCanvas.Children.Clear();

            // FilledCells returns the first cell index and the count of printed cells for this
            // sheet, given the label count and start cell.
            var (first, take) = BarcodeSheetLayout.FilledCells(sheetIndex, labels, _a4StartCell, sheet.CellsPerSheet);

            // Two canvas pixels per millimetre: a 57 × 30 mm cell is drawn at 114 × 60 px.
            const double mmToCanvasPx = 2;
            var order = PrintOrder();
            // Cells before the start hold no item, so item indexes are shifted back by that
            // offset. With start 3 and 24 cells per sheet, cell 2 on sheet 0 is item 0, and cell 0
            // on sheet 1 is item 22.
            var marchaAtras = _a4StartCell - 1;
            for (int i = 0; i < sheet.CellsPerSheet; i++)
            {
                var willPrint = i >= first && i < first + take;
                // The start mark exists only on the first sheet.
                var isStart = sheetIndex == 0 && i == _a4StartCell - 1;
                var state = new SheetCellState(i + 1, willPrint, isStart);
                var itemIndex = sheetIndex * sheet.CellsPerSheet + i - marchaAtras;
                // The bounds check keeps cells without a matching item in the print order from
                // being looked up.
                var hasFitProblem = willPrint && itemIndex >= 0 && itemIndex < order.Count && HasFitProblems(order[itemIndex]);
                // The keyboard cursor is one-based, like the cell numbers.
                var isCursor = i + 1 == _sheetCursor;

                var cell = new System.Windows.Controls.Border
                {
                    Width = sheet.CellWidthMm * mmToCanvasPx,
                    Height = sheet.CellHeightMm * mmToCanvasPx,
                    BorderThickness = new Thickness(isStart || isCursor ? 4 : 1.5),
                    Background = Brushes.Transparent,
                    Tag = state
                };
                // Border colour priority is cursor, then fit problem, then start cell, then the
                // default border.
                cell.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty,
                    isCursor ? "InicioTitleBrush" : hasFitProblem ? "AppDangerBrush" : isStart ? "AppPrimaryButtonBackgroundBrush" : "BordeBorderBrush");
                if (willPrint)
                    cell.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "DataGridSelectedBrush");

                // The automation name lists the same states the colours show, for screen readers.
                System.Windows.Automation.AutomationProperties.SetName(cell,
                    $"Etiqueta {i + 1}{(willPrint ? ", se imprime" : string.Empty)}{(isStart ? ", empieza acá" : string.Empty)}{(hasFitProblem ? ", tiene problemas" : string.Empty)}{(isCursor ? ", cursor del teclado" : string.Empty)}");

                var shortSide = Math.Min(cell.Width, cell.Height);
                // Numbers appear only when the shorter side is at least 24 px (12 mm); font size
                // is 0.35 of that side within 9 to 60, so a 60 px side gives 21.
                if (shortSide >= 24)
                {
                    var label = new TextBlock
                    {
                        Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + (hasFitProblem ? " !" : string.Empty),
                        FontSize = Math.Clamp(shortSide * 0.35, 9, 60),
                        FontWeight = willPrint ? FontWeights.SemiBold : FontWeights.Normal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false
                    };
                    label.SetResourceReference(TextBlock.ForegroundProperty, willPrint ? "InicioTitleBrush" : "AppMutedTextBrush");
                    cell.Child = label;
                }

                // Only first-sheet cells are clickable, since the start cell always refers to the
                // first sheet.
                if (sheetIndex == 0)
                {
                    cell.Cursor = System.Windows.Input.Cursors.Hand;
                    cell.MouseLeftButtonUp += SheetCell_MouseLeftButtonUp;
                }

                // Cells fill rows left to right: with 3 columns, index 7 lands in column 1 of row
                // 2.
                System.Windows.Controls.Canvas.SetLeft(cell, sheet.CellLeftMm(i % sheet.Columns) * mmToCanvasPx);
                System.Windows.Controls.Canvas.SetTop(cell, sheet.CellTopMm(i / sheet.Columns) * mmToCanvasPx);
                SheetCanvas.Children.Add(cell);
            }

            TxtSheetStart.Text = "Empieza en la etiqueta " + _a4StartCell.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The reset button appears only when printing starts after the first label.
            BtnSheetStartReset.Visibility = _a4StartCell > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateThermalControlsState()
        {
            // A missing language counts as "None"; the note shows only for ZPL, ESC_POS or TSPL,
            // compared without regard to case.
            var lang = (Settings.Default.ThermalLanguage ?? "None").ToUpperInvariant();
            var isThermal = lang is "ZPL" or "ESC_POS" or "TSPL";
            if (TxtPreviewNote != null)
                TxtPreviewNote.Visibility = isThermal ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
