using ClosedXML.Excel;
using SkiaSharp;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : UserControl
    {
        internal static string LabelMediaSummary(
            bool a4,
            int width,
            int height,
            string printer,
            string grid = null)
        {
            var medio = a4 ? "Hoja A4" : "Rollo";
            var impresora = string.IsNullOrWhiteSpace(printer)
                ? "predeterminada"
                : printer.Trim();
            // Zero or negative sizes fall back to 57×30; for example a4=false, width=0, height=40
            // gives "Rollo 57×40 · Impresora predeterminada".
            var ancho = width > 0 ? width : 57;
            var altura = height > 0 ? height : 30;
            // The grid text replaces the size only on A4; on a roll a grid value is ignored.
            var medidaONumero = a4 && !string.IsNullOrWhiteSpace(grid)
                ? $" · {grid}"
                : $" {ancho.ToString(CultureInfo.InvariantCulture)}×{altura.ToString(CultureInfo.InvariantCulture)}";
            return $"{medio}{medidaONumero} · Impresora {impresora}";
        }

        // Texto neutro para la barra de estado cuando hay más de una hoja: "Hoja n de m".
        internal static string SheetPositionText(int index, int sheets) =>
            sheets > 0 ? $"Hoja {ClampPreviewIndex(index, sheets) + 1} de {sheets}" : string.Empty;

        // Índice de vista previa acotado a la cantidad de etiquetas/hojas existentes.
        internal static int ClampPreviewIndex(int index, int count) =>
            count > 0
                ? Math.Clamp(index, 0, count - 1)
                : 0;

        // Texto neutro "n de m"; no implica hoja de una impresora térmica ni etiqueta de Excel.
        internal static string PreviewPositionText(int index, int count) =>
            count > 0
                ? $"{ClampPreviewIndex(index, count) + 1} de {count}"
                : string.Empty;

        // La lista está filtrada si hay búsqueda o algún filtro (categoría, marca, marcados, precio cambiado) activo.
        private bool IsListFiltered() =>
            !string.IsNullOrWhiteSpace(TxtSearch.Text)
            || _categoryFilter != null
            || _brandFilter != null
            || _onlyChecked
            || _priceChangedOnly;
        internal void RefreshFilterOptions()
        {
            // Options combine the catalog list with the values present in the loaded items, so a
            // category or brand used only by an item still appears.
            SyncFilterOptions(
                _categoryOptions, AllCategories,
                _catalogCategories.Concat(Items.Select(i => i.Categoria)),
                CmbCategoryFilter, ref _categoryFilter);
            SyncFilterOptions(
                _brandOptions, AllBrands,
                _catalogBrands.Concat(Items.Select(i => i.Marca)),
                CmbBrandFilter, ref _brandFilter);
        }

        // Reemplaza las opciones de un filtro manteniendo (cuando es posible) la elección actual; sólo
        // reestablece la selección cuando la opción anterior ya no existe.
        private void SyncFilterOptions(ObservableCollection<string> options, string all,
            IEnumerable<string> values, ComboBox combo, ref string? current)
        {
            // The "all" entry always sits at index 0; FilterCombo_SelectionChanged relies on that
            // by treating SelectedIndex 0 as no filter.
            var list = new List<string> { all };
            // Blank values are dropped, the rest are trimmed and made unique ignoring case; for
            // example "Nike ", "nike" and "NIKE" collapse to the first one seen, "Nike".
            list.AddRange(values.Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase));

            var chosen = current;
            // Null means "all" and is always kept; a chosen value is kept only if it still
            // appears, compared case-insensitively under the current culture.
            var keep = chosen == null || list.Contains(chosen, StringComparer.CurrentCultureIgnoreCase);

            // ya estaba al día y se puede conservar → nada que hacer
            if (list.SequenceEqual(options) && keep)
            {
                return;
            }

            // Clearing and refilling the options raises SelectionChanged several times; the flag
            // makes FilterCombo_SelectionChanged ignore those calls so the half-rebuilt combo
            // cannot overwrite the stored filters.
            _syncingFilters = true;
            try
            {
                options.Clear();
                foreach (var item in list)
                {
                    options.Add(item);
                }

                if (keep && chosen != null)
                {
                    // Picks the entry from the rebuilt list rather than reusing the stored value,
                    // so the combo receives an instance it contains even when the stored text
                    // differs only in case.
                    combo.SelectedItem = list.First(w =>
                        string.Equals(w, chosen, StringComparison.CurrentCultureIgnoreCase));
                    return;
                }

                // la selección se perdió → filtro restablecido
                current = null;
                combo.SelectedIndex = 0;
            }
            finally
            {
                _syncingFilters = false;
            }
        }

        private void FilterCombo_DropDownOpened(object? sender, EventArgs e)
        {
            RefreshFilterOptions();
        }

        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both combos are read together, so a change in either one also re-reads the other;
            // the null check covers events raised while the XAML is still loading.
            if (_syncingFilters || CmbCategoryFilter == null || CmbBrandFilter == null) return;
            _categoryFilter = CmbCategoryFilter.SelectedIndex > 0 ? CmbCategoryFilter.SelectedItem as string : null;
            _brandFilter = CmbBrandFilter.SelectedIndex > 0 ? CmbBrandFilter.SelectedItem as string : null;
            // Pending grid edits are committed before the view is refreshed; ReloadFromFirstPage
            // then restarts paging because the old page may not exist under the new filter.
            SafeRefreshCodes("aplicar los filtros", showMessage: false);
            ReloadFromFirstPage("aplicar los filtros");
        }

        private void ChkOnlyChecked_Changed(object sender, RoutedEventArgs e)
        {
            _onlyChecked = ChkOnlyChecked.IsChecked == true;
            SafeRefreshCodes("mostrar sólo los marcados", showMessage: false);
            ReloadFromFirstPage("mostrar sólo los marcados");
        }

        private void ChkPriceChanged_Changed(object sender, RoutedEventArgs e)
        {
            _priceChangedOnly = ChkPriceChanged.IsChecked == true;
            SafeRefreshCodes("mostrar sólo los de precio cambiado", showMessage: false);
            ReloadFromFirstPage("mostrar sólo los de precio cambiado");
        }

        internal LabelPrintHistoryStore? PrintHistory { get => _printService.HistoryStore; set => _printService.HistoryStore = value; }
        private void InitializeFilterOptions()
        {
            _syncingFilters = true;
            try
            {
                CmbCategoryFilter.ItemsSource = _categoryOptions;
                CmbCategoryFilter.SelectedIndex = 0;
                CmbBrandFilter.ItemsSource = _brandOptions;
                CmbBrandFilter.SelectedIndex = 0;
            }
            finally
            {
                _syncingFilters = false;
            }
        }

        private void SyncGlobalPriceList()
        {
            if (PnlGlobalPriceList == null) return;
            // el selector rápido aparece sólo cuando hay más de una lista activa
            PnlGlobalPriceList.Visibility = ListasPreciosActivas.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            var labeled = LabelItems;
            // A common list is shown only when every item to be labelled uses the same one; with
            // mixed lists or no items the combo is left blank (null).
            int? common = labeled.Count > 0 && labeled.Select(i => i.SelectedListaPrecioId).Distinct().Count() == 1
                ? labeled[0].SelectedListaPrecioId
                : (int?)null;
            // Setting SelectedValue in code raises SelectionChanged; the flag stops that from
            // being taken as a user choice that would rewrite every item's list.
            _syncingGlobalPriceList = true;
            try { CmbGlobalPriceList.SelectedValue = common; } finally { _syncingGlobalPriceList = false; }
        }

        private void CmbGlobalPriceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A blank selection (null from SyncGlobalPriceList) is not an int, so it never pushes
            // a list onto the items.
            if (_syncingGlobalPriceList || CmbGlobalPriceList.SelectedValue is not int id) return;
            // Each item change would otherwise ask for its own preview refresh; the preview is
            // updated once at the end instead.
            _suppressPreviewRefresh = true;
            try
            {
                foreach (var item in LabelItems)
                {
                    item.SelectedListaPrecioId = id;
                }
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }
            // Con el filtro "precio cambiado" activo, reaplicarlo al cambiar de lista.
            if (_priceChangedOnly)
            {
                SafeRefreshCodes("actualizar la lista", showMessage: false);
                ReloadFromFirstPage("actualizar la lista");
            }
            UpdatePreview();
        }

        private void BtnPreviewPrev_Click(object sender, RoutedEventArgs e)
        {
            // The index is not bounded here; UpdatePreview is expected to clamp it, for example
            // through ClampPreviewIndex.
            _previewIndex--;
            UpdatePreview();
        }

        private void BtnPreviewNext_Click(object sender, RoutedEventArgs e)
        {
            _previewIndex++;
            UpdatePreview();
        }

        private void BtnChangePrinter_Click(object sender, RoutedEventArgs e)
        {
            var window = new LabelPrinterSetupWindow(
                new LabelPrinterActions(
                    () => PrintTestLabelAsync(allowDemoItem: true),
                    () => CopyThermalCommands(),
                    PreviewZplAsync))
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            RefreshAfterPrinterSetup();
        }

        private void OpenPrinterWizard()
        {
            var window = new LabelPrinterWizardWindow(
                () => PrintTestLabelAsync(allowDemoItem: true))
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            RefreshAfterPrinterSetup();
        }

        /// <summary>
        /// Actualiza resumen del medio, controles y vista previa con lo que dejó guardado la ventana
        /// de configuración o el asistente.
        /// </summary>
        private void RefreshAfterPrinterSetup()
        {
            UpdateLabelMediaSummary();
            UpdateThermalControlsState();
            UpdateLetteringState();
            UpdatePreview();
        }

        // ±1 en las copias, con mínimo 1.
        internal static void ChangeCopies(BarcodeItemVM item, int delta)
        {
            // The count never drops below 1: with 1 copy, -1 still leaves 1.
            item.Copies = Math.Max(1, item.Copies + delta);
        }

        private void BtnCopiesMinus_Click(object sender, RoutedEventArgs e) => StepCopies(sender, -1);
        private void BtnCopiesPlus_Click(object sender, RoutedEventArgs e) => StepCopies(sender, 1);

        private static void StepCopies(object? sender, int delta)
        {
            if (sender is FrameworkElement fe && fe.DataContext is BarcodeItemVM item)
            {
                ChangeCopies(item, delta);
            }
        }

        // Al salir del campo de copias se vuelve a mostrar el valor vigente del ítem.
        private void TxtCopies_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Reloads the text from the bound value, so text that was never accepted is
                // replaced by the current count.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            }
        }

        // ---------- selección y acciones ----------

        private bool IsPrinting => _printCts != null;

        private void UpdateSelectionActions()
        {
            if (BtnPrint == null
                || SelectionBar == null
                || BtnSelectVisible == null)
            {
                // This method can run before the named controls exist, so it does nothing until
                // they are created.
                return; // se invoca durante la expansión XAML inicial
            }

            var willPrint = LabelItems;
            var labels = CountLabelsToPrint(willPrint);
            SelectionBar.SetCount(willPrint.Count(i => i.IsSelected));
            BtnPrint.Content = PrintButtonText(labels, CurrentFitProblems().Count > 0);
            // Printing is disabled while a print is running, which is when _printCts is set.
            BtnPrint.IsEnabled = labels > 0 && !IsPrinting;

            // Counts custom items in the view plus the products matching the filter, which are
            // kept in _matchingProducts.
            var visible = (_view?.Cast<BarcodeItemVM>().Count(i => i.IsCustom) ?? 0) + _matchingProducts;
            var listFiltered = IsListFiltered();
            BtnSelectVisible.Content = SelectVisibleText(visible, listFiltered);
            BtnSelectVisible.IsEnabled = visible > 0;
        }

        /// <summary>
        /// Confirma la edición pendiente de la grilla ANTES de Refresh(); si la edición no se pudo
        /// cerrar, no refresca.
        /// </summary>
        private void SafeRefreshCodes(string action, bool showMessage = true)
        {
            if (!TryFinalizeGridEdit(action, showMessage))
            {
                return;
            }
            _view?.Refresh();
            UpdateSelectionActions();
            RequestThumbnailGridRefresh();
        }

        /// <returns>
        /// <c>true</c> si no quedó ninguna edición pendiente de cerrar en la grilla (o no había nada
        /// en curso); <c>false</c> si el cierre de la edición lanzó una excepción; en ese caso se
        /// cancela la edición pendiente. Con <c>showMessage=false</c> no se muestra ningún aviso.
        /// </returns>
        private bool TryFinalizeGridEdit(string action, bool showMessage = true)
        {
            try
            {
                // The row is committed before the cell, and then the collection view, so that no
                // edit is left open before Refresh, which cannot run while one is.
                dgCodes.CommitEdit(DataGridEditingUnit.Row, true);
                dgCodes.CommitEdit(DataGridEditingUnit.Cell, true);
                IEditableCollectionView? ecv = _view as IEditableCollectionView;
                if (ecv != null)
                {
                    if (ecv.IsAddingNew) { ecv.CommitNew(); }
                    if (ecv.IsEditingItem) { ecv.CommitEdit(); }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (showMessage)
                {
                    CustomMessageBox.Show(
                        $"No se pudo {action} porque hay una edición pendiente. Guarda o cancela los cambios y vuelve a intentar.\nDetalle: {ex.Message}",
                        "Etiquetas", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Cancelling is best effort; a second failure is ignored so that the caller still
                // gets false.
                try
                {
                    IEditableCollectionView? ecv = _view as IEditableCollectionView;
                    if (ecv != null)
                    {
                        if (ecv.IsAddingNew) { ecv.CancelNew(); }
                        if (ecv.IsEditingItem) { ecv.CancelEdit(); }
                    }
                }
                catch { }
                return false;
            }
        }

        private static bool TryParseFlexibleDouble(string text, out double value)
        {
            value = 0;
            if (!NumberParsingHelper.TryParseDecimalFlexible(text, out var parsed))
            {
                return false;
            }
            // The decimal is turned into a double, and only finite results are accepted.
            value = (double)parsed;
            return double.IsFinite(value);
        }

        // Tamaño de fuente acotado entre 1 y el máximo; valores no finitos caen al de respaldo.
        private static double ClampFontSize(double value, double fallback)
        {
            // The fallback is checked again because it can also be non-finite; in that case 1 is
            // used. For example NaN with fallback 14 gives 14, and 500 is capped at MaxFontSize.
            if (!double.IsFinite(value))
            {
                value = fallback;
            }
            if (!double.IsFinite(value))
            {
                value = 1;
            }
            return Math.Clamp(value, 1, MaxFontSize);
        }

        private sistemaStock.Models.BarcodeLabelTemplate BuildCurrentTemplate() =>
            BuildTemplate(ActiveLabelModel());

        // La tipografía y la negrita configurables se aplican cuando la impresión pasa por la vista
        // previa o por hoja A4.
        internal static bool TypefaceAndBoldApply(Settings settings) =>
            LabelPrinterSetup.UsesPreview(settings) || BarcodePrintSettingsHelper.UsesA4Media(settings);

        /// <summary>
        /// Plantilla según el modelo dado: cada modelo usa sus propios bloques y su propia letra.
        /// </summary>
        private sistemaStock.Models.BarcodeLabelTemplate BuildTemplate(string modelo)
        {
            // las "terminales" del modelo: lo que muestra y cómo es cada bloque de la etiqueta
            var blocks = LoadBlocks(modelo);
            var lettering = LoadLettering(modelo);
            // When the typeface and bold are not used, the family stays null and each block keeps
            // its default bold, so only uppercase carries over.
            var weight = TypefaceAndBoldApply(Settings.Default);

            return new sistemaStock.Models.BarcodeLabelTemplate
            {
                Modelo = modelo,
                FontFamily = weight && lettering.Typeface.Length > 0
                    ? new System.Windows.Media.FontFamily(lettering.Typeface) : null,
                TextAlignment = lettering.AlignLeft ? TextAlignment.Left : TextAlignment.Center,
                FormatoBloques = blocks.ToDictionary(
                    b => b.Kind,
                    b => weight
                        ? new BarcodeBlockFormat(b.Bold, b.Uppercase)
                        : new BarcodeBlockFormat(BarcodeLabelLayouts.DefaultBold(b.Kind), b.Uppercase)),
                DigitosEspaciados = modelo == "Clasica",
                // CAMBIO 2026-05-28 v3.6.57: estilo del talle independiente, persistido en todos los modelos.
                TalleEstilo = BarcodeLabelLayouts.NormalizeTalleEstilo(Settings.Default.BarcodeTalleEstilo),
                ShowName = true,
                ShowPrice = true,
                ShowTalle = modelo == "Clasica" ? ChkShowTalle.IsChecked == true : blocks.Any(b => b.Kind == BarcodeBlockKind.Talle),
                ShowColor = modelo == "Clasica" ? ChkShowColor.IsChecked == true : blocks.Any(b => b.Kind == BarcodeBlockKind.Color),
                ShowMarca = blocks.Any(b => b.Kind == BarcodeBlockKind.Marca),
                // los bloques visibles y su orden son los que eligió el usuario
                OrdenBloques = blocks.Where(b => b.Visible).Select(b => b.Kind).ToList(),
                ImageWidth = Settings.Default.BarcodeLabelImageWidth,
                ImageHeight = Settings.Default.BarcodeLabelImageHeight,
                Spacing = Settings.Default.BarcodeLabelSpacing,
                MarcaFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Marca)?.Size ?? 14, 14),
                TalleFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Talle)?.Size ?? 24, 24),
                ColorFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Color)?.Size ?? 12, 12),
                PriceFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Precio)?.Size ?? 20, 20),
                CodeFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.CodigoBarras)?.Size ?? 11, 11),
                NameFontSize = ClampFontSize(blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Articulo)?.Size ?? 12, 12),
                DetailsFontSize = ClampFontSize(
                    blocks.FirstOrDefault(b => b.Kind == BarcodeBlockKind.Impuestos)?.Size
                    ?? 9, 9)
            };
        }

        /// <summary>
        /// Modelo de etiqueta activo: lo elegido por el usuario, resuelto según el modo indumentaria
        /// y las variantes.
        /// </summary>
        private string ActiveLabelModel() => BarcodeLabelLayouts.ResolveModelo(
            Settings.Default.BarcodeLabelModel,
            VariantModeHelper.IsApparelMode(),
            VariantModeHelper.AreVariantsEnabled());

        /// <summary>
        /// Any model other than the two named ones, "Clasica" included, reads and writes the
        /// Clasica settings; SaveActiveBlocks and SaveLettering use the same mapping.
        /// </summary>
        private static string StoredBlocks(string modelo) => modelo switch
        {
            "Indumentaria" => Settings.Default.BarcodeBloquesIndumentaria,
            "PrecioGrande" => Settings.Default.BarcodeBloquesPrecioGrande,
            _ => Settings.Default.BarcodeBloquesClasica
        };

        private List<BarcodeLabelBlock> LoadActiveBlocks() => LoadBlocks(ActiveLabelModel());

        /// <summary>
        /// Tipografía y alineación de un modelo (cada modelo guarda las suyas).
        /// </summary>
        private static BarcodeLabelLettering LoadLettering(string modelo) => BarcodeLabelLettering.Parse(modelo switch
        {
            "Indumentaria" => Settings.Default.BarcodeLetraIndumentaria,
            "PrecioGrande" => Settings.Default.BarcodeLetraPrecioGrande,
            _ => Settings.Default.BarcodeLetraClasica
        });

        private static void SaveLettering(string modelo, BarcodeLabelLettering lettering)
        {
            var stored = lettering.Serialize();
            switch (modelo)
            {
                case "Indumentaria": Settings.Default.BarcodeLetraIndumentaria = stored; break;
                case "PrecioGrande": Settings.Default.BarcodeLetraPrecioGrande = stored; break;
                default: Settings.Default.BarcodeLetraClasica = stored; break;
            }
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        /// <summary>
        /// Pone los combos de tipografía y alineación en los valores de la pestaña activa. Se llama al
        /// abrir Etiquetas y al cambiar de pestaña: la pestaña nueva muestra SU propia letra, no la
        /// última que usó otra.
        /// </summary>
        private void SyncLetteringControls()
        {
            if (CmbLetterTypeface == null || CmbLetterAlign == null) return;

            var lettering = LoadLettering(ActiveLabelModel());
            // Selecting items in code raises SelectionChanged; without the flag the controls being
            // set would be saved back to the settings.
            _syncingLettering = true;
            try
            {
                SelectByTag(CmbLetterTypeface, lettering.Typeface);
                SelectByTag(CmbLetterAlign, lettering.AlignLeft ? "L" : "C");
            }
            finally
            {
                _syncingLettering = false;
            }
            UpdateLetteringState();
        }

        private static void SelectByTag(ComboBox combo, string tag)
        {
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.Ordinal)) ?? combo.Items[0];
        }

        private void UpdateLetteringState()
        {
            if (CmbLetterTypeface == null || TxtLetteringNote == null) return;

            // La tipografía y la negrita sólo se aplican con vista previa o hoja A4; si no, se avisa.
            var effective = TypefaceAndBoldApply(Settings.Default);
            CmbLetterTypeface.IsEnabled = effective;
            TxtLetteringNote.Visibility = effective ? Visibility.Collapsed : Visibility.Visible;

            // la negrita de cada bloque se puede editar sólo cuando se aplica
            foreach (var row in BlockRows)
            {
                row.WeightEditable = effective;
            }
        }

        private void CmbLettering_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user changes are saved; changes made while syncing, updating or loading are
            // ignored.
            if (_syncingLettering || _updating > 0 || _loadingBlocks) return;
            if (CmbLetterTypeface?.SelectedItem is not ComboBoxItem typeface
                || CmbLetterAlign?.SelectedItem is not ComboBoxItem align) return;

            SaveLettering(ActiveLabelModel(), new BarcodeLabelLettering(
                typeface.Tag as string ?? string.Empty,
                (align.Tag as string) == "L"));
            UpdatePreview();
        }

        // Bloques guardados del modelo pedido.
        private List<BarcodeLabelBlock> LoadBlocks(string modelo)
        {
            var blocks = BarcodeLabelLayouts.Parse(StoredBlocks(modelo), modelo);

            // Compatibilidad con el modelo clásico: el tamaño de precio, código, artículo y detalle
            // sale de las opciones por campo, no del bloque guardado.
            if (modelo == "Clasica")
            {
                foreach (var block in blocks)
                {
                    block.Size = block.Kind switch
                    {
                        BarcodeBlockKind.Precio => Settings.Default.BarcodeFontSizePrice,
                        BarcodeBlockKind.CodigoBarras => Settings.Default.BarcodeFontSizeCode,
                        BarcodeBlockKind.Articulo => Settings.Default.BarcodeFontSizeName,
                        BarcodeBlockKind.Impuestos or BarcodeBlockKind.PrecioUnidad => Settings.Default.BarcodeFontSizeDetail,
                        _ => block.Size
                    };
                }
            }
            return blocks;
        }

        private List<BarcodeLabelBlock> RowsToBlocks() =>
            BlockRows.Select(r => new BarcodeLabelBlock(r.Kind, r.Visible, r.Tamano, r.Bold, r.Uppercase)).ToList();

        private void SaveActiveBlocks(List<BarcodeLabelBlock> blocks)
        {
            var stored = BarcodeLabelLayouts.Serialize(blocks);
            switch (ActiveLabelModel())
            {
                case "Indumentaria": Settings.Default.BarcodeBloquesIndumentaria = stored; break;
                case "PrecioGrande": Settings.Default.BarcodeBloquesPrecioGrande = stored; break;
                default: Settings.Default.BarcodeBloquesClasica = stored; break;
            }
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        private void RebuildBlockRows()
        {
            // Adding rows and subscribing to their events must not count as edits; the flag makes
            // BlockRow_Changed skip saving while the rows are built.
            _loadingBlocks = true;
            try
            {
                BlockRows.Clear();
                foreach (var block in LoadActiveBlocks())
                {
                    // A row's bold setting can be edited only when the typeface and bold are
                    // applied to the print.
                    var row = new BlockRowVM(block) { WeightEditable = TypefaceAndBoldApply(Settings.Default) };
                    if (block.Kind == BarcodeBlockKind.CodigoBarras)
                    {
                        row.BarcodeSize = _barcodeSize;
                    }
                    row.Changed += BlockRow_Changed;
                    BlockRows.Add(row);
                }
            }
            finally
            {
                _loadingBlocks = false;
            }

            UpdateBlockHeader();
        }

        private void BlockRow_Changed(object? sender, EventArgs e)
        {
            // Every real row change saves the whole list of rows, so the saved order follows the
            // order of BlockRows.
            if (_loadingBlocks || _updating > 0) return;

            // En el modelo clásico el tamaño de cada terminal sigue guardándose en las opciones por
            // campo; en los demás modelos el tamaño vive en el bloque.
            if (ActiveLabelModel() == "Clasica" && sender is BlockRowVM row)
            {
                ApplyClassicRowSizeToSettings(row);
            }

            SaveActiveBlocks(RowsToBlocks());
            RequestPreviewRefresh();
        }

        private void ApplyClassicRowSizeToSettings(BlockRowVM row)
        {
            switch (row.Kind)
            {
                // Each size is clamped, and a non-finite size keeps the value already stored.
                case BarcodeBlockKind.Precio: Settings.Default.BarcodeFontSizePrice = ClampFontSize(row.Tamano, Settings.Default.BarcodeFontSizePrice); break;
                case BarcodeBlockKind.CodigoBarras: Settings.Default.BarcodeFontSizeCode = ClampFontSize(row.Tamano, Settings.Default.BarcodeFontSizeCode); break;
                case BarcodeBlockKind.Articulo: Settings.Default.BarcodeFontSizeName = ClampFontSize(row.Tamano, Settings.Default.BarcodeFontSizeName); break;
                case BarcodeBlockKind.Impuestos:
                case BarcodeBlockKind.PrecioUnidad: Settings.Default.BarcodeFontSizeDetail = ClampFontSize(row.Tamano, Settings.Default.BarcodeFontSizeDetail); break;
            }
        }
    }
}
