/*
 * Keeps the barcode label control's settings, on-screen fields and stored user settings in step
 * with each other, and runs the single-label test print and the ZPL preview. Changes to the shared
 * settings object arrive through Settings_PropertyChanged, which refreshes the label-size combo,
 * the barcode size fields, the A4 grid and the preview according to which property changed. User
 * edits go the other way through SavePrefs, which writes the boxes back into the settings, clamps
 * sizes and saves. The _updating counter is raised around programmatic writes so that change
 * handlers such as LayoutOptionChanged do not save again while the control is updating itself. The
 * test print and ZPL preview both commit pending grid edits, resolve one item and build the
 * current template before calling the print service.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : UserControl
    {
        /// <summary>
        /// Handles settings changes by property name; one change can fall into several of the
        /// groups below, and each matching group runs in order.
        /// </summary>
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Settings can be raised from a non-UI thread; the handler re-queues itself on the
            // dispatcher with the same arguments and returns, so every control access below
            // happens on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Settings_PropertyChanged(sender, e)));
                return;
            }

            // A change to apparel mode or variant support can change labels, columns and the
            // usable barcode width, so the whole variant-dependent UI is rebuilt and the preview
            // is redrawn last.
            if (e.PropertyName == nameof(Settings.ModoIndumentaria) ||
                e.PropertyName == nameof(Settings.SoporteVariantes))
            {
                AplicarConfiguracionVariantes();
                SyncDesignSelection();
                RebuildBlockRows();
                SyncLetteringControls();
                UpdateModelDependentVisibility();
                UpdateBarcodeWidthForTalle();
                ApplyColumnPreferences();
                UpdatePreview();
            }
            if (e.PropertyName == nameof(Settings.ThermalLanguage) ||
                e.PropertyName == nameof(Settings.BarcodeMediaMode))
            {
                UpdateLetteringState();
            }

            if (e.PropertyName == nameof(Settings.LabelPaperWidth) ||
                e.PropertyName == nameof(Settings.LabelPaperHeight))
            {
                // Raised so that control changes made here, such as setting the combo's selected
                // item, are seen as programmatic and do not trigger another SavePrefs from
                // LayoutOptionChanged.
                _updating++;
                try
                {
                    // Looks for a non-custom preset whose width and height both equal the stored
                    // paper size.
                    var labelSizes = ((IEnumerable<LabelSize>)Resources["LabelSizes"]).ToArray();

                    var match = labelSizes.FirstOrDefault(x =>
                        !x.IsCustom &&
                        x.Width == Settings.Default.LabelPaperWidth &&
                        x.Height == Settings.Default.LabelPaperHeight);

                    if (match != null)
                    {
                        CmbLabelSize.SelectedItem = match;
                        PnlCustomLabel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // With no matching preset, the last entry in the list is selected, the
                        // custom panel is shown and the stored millimetres are written with the
                        // invariant culture.
                        CmbLabelSize.SelectedItem = labelSizes.Last();
                        PnlCustomLabel.Visibility = Visibility.Visible;
                        TxtCustomLabelWidth.Text = Settings.Default.LabelPaperWidth.ToString(CultureInfo.InvariantCulture);
                        TxtCustomLabelHeight.Text = Settings.Default.LabelPaperHeight.ToString(CultureInfo.InvariantCulture);
                    }

                    _barcodeSize.WidthText = FormatMm(Settings.Default.LabelPaperWidth);
                    // The stored image height is converted from device-independent units back to
                    // millimetres and divided by PrintableRatio. For example, if that gives 40 mm
                    // on 30 mm paper, the height becomes 30; a result of zero or less becomes 4
                    // mm.
                    var printableHeight = DiuToMm(Settings.Default.BarcodeLabelImageHeight) / PrintableRatio;
                    var paperHeight = Settings.Default.LabelPaperHeight;
                    if (printableHeight <= 0)
                    {
                        printableHeight = 4;
                    }
                    else
                    {
                        printableHeight = Math.Min(printableHeight, paperHeight);
                    }

                    _barcodeSize.HeightText = FormatMm(printableHeight);
                    // The image size is written back in device-independent units with
                    // PrintableRatio reapplied. These two property names are not among the ones
                    // this handler reacts to, so writing them does not re-enter this block.
                    Settings.Default.BarcodeLabelImageWidth = MmToDiu(Settings.Default.LabelPaperWidth * PrintableRatio);
                    Settings.Default.BarcodeLabelImageHeight = MmToDiu(printableHeight * PrintableRatio);
                    UserSettingsSaveHelper.TrySaveFromCaller();
                }
                finally
                {
                    _updating--;
                }
            }

            if (e.PropertyName == nameof(Settings.BarcodePrinterName) ||
                e.PropertyName == nameof(Settings.BarcodeMediaMode) ||
                e.PropertyName == nameof(Settings.LabelPaperWidth) ||
                e.PropertyName == nameof(Settings.LabelPaperHeight) ||
                e.PropertyName == nameof(Settings.LabelGap) ||
                e.PropertyName == nameof(Settings.BarcodeA4Grid))
            {
                UpdateLabelMediaSummary();
            }

            if (e.PropertyName == nameof(Settings.BarcodeMediaMode) ||
                e.PropertyName == nameof(Settings.LabelPaperWidth) ||
                e.PropertyName == nameof(Settings.LabelPaperHeight) ||
                e.PropertyName == nameof(Settings.LabelGap) ||
                e.PropertyName == nameof(Settings.BarcodeA4Grid))
            {
                // While an A4 custom value is being edited, SyncA4Grid does not reload the boxes
                // from the stored grid, so what is being typed is not overwritten.
                SyncA4Grid(refreshFields: _editingA4Custom == 0);
                // A media mode change always redraws the preview. The other properties redraw it
                // only in A4 mode, and while an A4 value is being typed the request goes through
                // RequestPreviewRefresh instead of an immediate UpdatePreview.
                if (e.PropertyName == nameof(Settings.BarcodeMediaMode))
                {
                    UpdatePreview();
                }
                else if (UsesA4)
                {
                    if (_editingA4Custom > 0)
                    {
                        RequestPreviewRefresh();
                    }
                    else
                    {
                        UpdatePreview();
                    }
                }
            }
        }

        /// <summary>
        /// Turns an empty or whitespace-only numeric box into "0" when it loses focus, so later
        /// parsing of the box sees a number.
        /// </summary>
        private void NumericTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box && string.IsNullOrWhiteSpace(box.Text))
            {
                box.Text = "0";
            }
        }

        private void LayoutOptionChanged(object sender, RoutedEventArgs e)
        {
            // The talle-width combo recomputes the barcode width even during programmatic updates;
            // only the save is skipped while _updating is above zero.
            if (sender == CmbTalleWidth) UpdateBarcodeWidthForTalle();
            if (_updating > 0) return;
            SavePrefs();
        }

        /// <summary>
        /// Shows the usable barcode width in the width field. The roll width comes from the custom
        /// width box when the custom entry is selected and parses, from the preset otherwise, and
        /// falls back to the stored paper width.
        /// </summary>
        private void UpdateBarcodeWidthForTalle()
        {
            var rollWidth = Settings.Default.LabelPaperWidth;
            if (CmbLabelSize.SelectedItem is LabelSize labelSize)
            {
                if (labelSize.IsCustom &&
                    LabelPrinterSetupWindow.TryParseMillimeters(TxtCustomLabelWidth.Text, out var customWidth))
                    rollWidth = customWidth;
                else if (!labelSize.IsCustom)
                    rollWidth = labelSize.Width;
            }

            var ratio = 1d;
            // When a variant column is reserved, the combo Tag holds a divisor and one of its
            // parts is given to the variant. For example, divisor 4 on a 60 mm roll leaves 60 ×
            // 3/4 = 45 mm. A Tag that does not parse, or a divisor of 1 or less, keeps the full
            // width.
            if (ShouldReserveVariantWidth() &&
                CmbTalleWidth.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out var divisor) &&
                divisor > 1)
                ratio = (divisor - 1d) / divisor;

            var usableWidth = rollWidth * ratio;
            _barcodeSize.WidthText = FormatMm(usableWidth);
        }

        /// <summary>
        /// Makes sure the selected size is valid and stored before printing. It returns true with
        /// the stored size when nothing is selected. It returns false after showing a message when
        /// the size cannot be resolved, fails validation for the current media ("A4" or "ROLL"), or
        /// cannot be saved; in those cases the out values keep the stored size.
        /// </summary>
        private bool TryEnsureSelectedLabelSize(out int widthMm, out int heightMm)
        {
            widthMm = Settings.Default.LabelPaperWidth;
            heightMm = Settings.Default.LabelPaperHeight;

            if (CmbLabelSize.SelectedItem is not LabelSize selected)
                return true;

            if (!TryResolveLabelSize(selected, out var resolvedWidth, out var resolvedHeight))
                return false;

            var problem = LabelPrinterSetup.ValidateLabelSize(UsesA4 ? "A4" : "ROLL", resolvedWidth, resolvedHeight);
            if (problem != null)
            {
                CustomMessageBox.Show(problem, "Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var changed = false;
            // The counter is raised while the two settings are written, so the control changes
            // those writes cause are treated as programmatic.
            _updating++;
            try
            {
                if (Settings.Default.LabelPaperWidth != resolvedWidth)
                {
                    Settings.Default.LabelPaperWidth = resolvedWidth;
                    changed = true;
                }

                if (Settings.Default.LabelPaperHeight != resolvedHeight)
                {
                    Settings.Default.LabelPaperHeight = resolvedHeight;
                    changed = true;
                }
            }
            finally
            {
                _updating--;
            }

            // The settings are saved only if at least one dimension actually changed; a save
            // exception is reported to the user and makes the method return false.
            if (changed)
            {
                try
                {
                    UserSettingsSaveHelper.TrySaveFromCaller();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"No se pudo guardar el tamaño de la etiqueta. {ex.Message}", "Impresión", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            widthMm = resolvedWidth;
            heightMm = resolvedHeight;
            return true;
        }

        /// <summary>
        /// Custom sizes must parse from both text boxes and be above zero, otherwise a warning is
        /// shown and false is returned. Preset sizes are raised to at least 1 mm each, so a preset
        /// with a zero dimension still resolves.
        /// </summary>
        private bool TryResolveLabelSize(LabelSize labelSize, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;

            if (labelSize.IsCustom)
            {
                if (!LabelPrinterSetupWindow.TryParseMillimeters(TxtCustomLabelWidth.Text, out widthMm) ||
                    !LabelPrinterSetupWindow.TryParseMillimeters(TxtCustomLabelHeight.Text, out heightMm) ||
                    widthMm <= 0 || heightMm <= 0)
                {
                    CustomMessageBox.Show("Ingresá un tamaño válido para la etiqueta.", "Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else
            {
                widthMm = Math.Max(1, labelSize.Width);
                heightMm = Math.Max(1, labelSize.Height);
            }

            return true;
        }

        /// <summary>
        /// Copies the control's current choices into the settings, clamps sizes, and saves once.
        /// The counter is held for the whole write so the property notifications it causes do not
        /// start nested saves.
        /// </summary>
        private void SavePrefs()
        {
            _updating++;
            try
            {
                var showTalle = ChkShowTalle.IsChecked == true;
                var showColor = ChkShowColor.IsChecked == true;
                Settings.Default.BarcodePrintShowTalle = showTalle;
                Settings.Default.BarcodePrintShowColor = showColor;
                // The combined flag is kept equal to "either box ticked", so it matches the two
                // separate flags.
                Settings.Default.BarcodePrintShowTalleColor = showTalle || showColor;
                if (CmbTalleWidth.SelectedItem is ComboBoxItem talleItem &&
                    int.TryParse(talleItem.Tag?.ToString(), out var talleDivisor))
                    Settings.Default.BarcodeTalleDivisor = talleDivisor;

                // Ensure size matches the combo box
                if (CmbLabelSize.SelectedItem is LabelSize ls)
                {
                    if (ls.IsCustom)
                    {
                        if (LabelPrinterSetupWindow.TryParseMillimeters(TxtCustomLabelWidth.Text, out var w) && w > 0 && Settings.Default.LabelPaperWidth != w)
                            Settings.Default.LabelPaperWidth = w;
                        if (LabelPrinterSetupWindow.TryParseMillimeters(TxtCustomLabelHeight.Text, out var h) && h > 0 && Settings.Default.LabelPaperHeight != h)
                            Settings.Default.LabelPaperHeight = h;
                        UpdateBarcodeWidthForTalle();
                    }
                    else
                    {
                        if (Settings.Default.LabelPaperWidth != ls.Width) Settings.Default.LabelPaperWidth = ls.Width;
                        if (Settings.Default.LabelPaperHeight != ls.Height) Settings.Default.LabelPaperHeight = ls.Height;
                    }
                }

                var widthMm = Settings.Default.LabelPaperWidth;
                var heightMm = Settings.Default.LabelPaperHeight;
                var variantRatio = 1d;
                // Same reservation as UpdateBarcodeWidthForTalle, but the divisor comes from the
                // stored BarcodeTalleDivisor rather than from the combo.
                if (ShouldReserveVariantWidth())
                    variantRatio = (Settings.Default.BarcodeTalleDivisor - 1d) / Settings.Default.BarcodeTalleDivisor;
                var maxWidthMm = widthMm * variantRatio;
                double maxHeightMm = heightMm;

                // Both limits are at least 1 mm, so the Clamp calls below always have a minimum no
                // greater than the maximum.
                maxWidthMm = Math.Max(1, maxWidthMm);
                maxHeightMm = Math.Max(1, maxHeightMm);

                // A typed width larger than the limit is cut back and the box is rewritten. For
                // example, 50 mm paper with divisor 5 allows 40 mm, so a typed 45 becomes 40. A
                // value that does not parse leaves the stored image width unchanged.
                if (TryParseFlexibleDouble(_barcodeSize.WidthText, out var flexibleWidth))
                {
                    flexibleWidth = Math.Clamp(flexibleWidth, 1, maxWidthMm);
                    Settings.Default.BarcodeLabelImageWidth = MmToDiu(flexibleWidth * PrintableRatio);
                    _barcodeSize.WidthText = FormatMm(flexibleWidth);
                }

                if (TryParseFlexibleDouble(_barcodeSize.HeightText, out var flexibleHeight))
                {
                    flexibleHeight = Math.Clamp(flexibleHeight, 1, maxHeightMm);
                    Settings.Default.BarcodeLabelImageHeight = MmToDiu(flexibleHeight * PrintableRatio);
                    _barcodeSize.HeightText = FormatMm(flexibleHeight);
                }

                // Each font size is passed through ClampFontSize with its own per-field value
                // before the block rows are synced with these classic font settings.
                Settings.Default.BarcodeFontSizePrice = ClampFontSize(Settings.Default.BarcodeFontSizePrice, 20);
                Settings.Default.BarcodeFontSizeCode = ClampFontSize(Settings.Default.BarcodeFontSizeCode, 11);
                Settings.Default.BarcodeFontSizeName = ClampFontSize(Settings.Default.BarcodeFontSizeName, 12);
                Settings.Default.BarcodeFontSizeDetail = ClampFontSize(Settings.Default.BarcodeFontSizeDetail, 9);
                SyncBlockRowsWithClassicFonts();

                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            finally
            {
                _updating--;
            }

            // The preview refresh and media summary run after the counter is released and after
            // the save.
            RequestPreviewRefresh();
            UpdateLabelMediaSummary();
        }

        /// <summary>
        /// Shows or hides the variant checkboxes, the variant width label and the two attribute
        /// columns, and sets their text. Apparel mode uses fixed talle and color wording; other
        /// modes use the helper's attribute labels in lowercase.
        /// </summary>
        private void AplicarConfiguracionVariantes()
        {
            bool tieneVariantes = VariantModeHelper.AreVariantsEnabled();

            string txtTalle = VariantModeHelper.IsApparelMode() ? "Mostrar talle" : $"Mostrar {VariantModeHelper.GetAttribute1Label().ToLowerInvariant()}";
            string txtColor = VariantModeHelper.IsApparelMode() ? "Mostrar color" : $"Mostrar {VariantModeHelper.GetAttribute2Label().ToLowerInvariant()}";

            if (ChkShowTalle != null)
            {
                ChkShowTalle.Visibility = tieneVariantes ? Visibility.Visible : Visibility.Collapsed;
                ChkShowTalle.Content = txtTalle;
                // With variants off, each box is also unticked, so ShouldReserveVariantWidth
                // returns false and no width is kept for a hidden column.
                if (!tieneVariantes)
                    ChkShowTalle.IsChecked = false;
            }

            if (ChkShowColor != null)
            {
                ChkShowColor.Visibility = tieneVariantes ? Visibility.Visible : Visibility.Collapsed;
                ChkShowColor.Content = txtColor;
                if (!tieneVariantes)
                    ChkShowColor.IsChecked = false;
            }

            if (LblVariantWidth != null)
            {
                LblVariantWidth.Content = VariantModeHelper.IsApparelMode() ? "Tamaño talle" : "Tamaño " + VariantModeHelper.GetAttribute1Label().ToLowerInvariant();
            }

            if (colBarcodeAtributo1 != null)
            {
                colBarcodeAtributo1.Header = VariantModeHelper.GetAttribute1Label();
                colBarcodeAtributo1.Visibility = tieneVariantes ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colBarcodeAtributo2 != null)
            {
                colBarcodeAtributo2.Header = VariantModeHelper.GetAttribute2Label();
                colBarcodeAtributo2.Visibility = tieneVariantes ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Width is kept for the variant only when variants are enabled, the active label model is
        /// "Clasica" and the talle box is ticked; any other model uses the full width.
        /// </summary>
        private bool ShouldReserveVariantWidth() =>
            VariantModeHelper.AreVariantsEnabled() && ActiveLabelModel() == "Clasica" && ChkShowTalle?.IsChecked == true;

        private void InitializeVariantDisplayPreferences()
        {
            var showTalleColor = Settings.Default.BarcodePrintShowTalleColor;
            var showTalle = Settings.Default.BarcodePrintShowTalle;
            var showColor = Settings.Default.BarcodePrintShowColor;

            // When only the combined flag is set and neither separate flag is, both separate flags
            // are turned on, so the checkboxes show what the combined flag selects.
            if (showTalleColor && !showTalle && !showColor)
            {
                Settings.Default.BarcodePrintShowTalle = true;
                Settings.Default.BarcodePrintShowColor = true;
                showTalle = true;
                showColor = true;
            }

            ChkShowTalle.IsChecked = showTalle;
            ChkShowColor.IsChecked = showColor;
        }

        /// <summary>
        /// Shows the custom size panel only for the custom entry, then saves, which also writes a
        /// preset's size into the settings.
        /// </summary>
        private void CmbLabelSize_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = CmbLabelSize.SelectedItem as LabelSize;
            if (selected != null && selected.IsCustom)
            {
                PnlCustomLabel.Visibility = Visibility.Visible;
            }
            else
            {
                PnlCustomLabel.Visibility = Visibility.Collapsed;
            }
            SavePrefs();
        }

        private async void BtnTestPrint_Click(object sender, RoutedEventArgs e)
        {
            await PrintTestLabelAsync(allowDemoItem: false);
        }

        /// <summary>
        /// With allowDemoItem true, a fixed demo product is printed when no grid item is ticked or
        /// selected; with it false, the user is asked to pick one.
        /// </summary>
        private async Task PrintTestLabelAsync(bool allowDemoItem)
        {
            // Guardar el valor actual de la celda en edición antes de resolver el ítem
            dgCodes.CommitEdit(DataGridEditingUnit.Cell, true);
            // Committing the cell and then the row makes the grid push its pending edit into the
            // item before the item is chosen.
            dgCodes.CommitEdit(DataGridEditingUnit.Row, true);

            // With nothing ticked or selected, fall back to a demo item when allowed.
            var item = GetItemForSingleAction() ??
                       (allowDemoItem
                           ? new BarcodeItemVM("7791234567890", "Producto de prueba", 1000m, 21m, false)
                           : null);

            if (item == null)
            {
                CustomMessageBox.Show("Tildá o seleccioná un código para imprimir la prueba.", "Impresión de prueba", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A size that fails validation or cannot be saved has already shown its own message,
            // so the method just returns.
            if (!TryEnsureSelectedLabelSize(out _, out _))
                return;

            var template = BuildCurrentTemplate();
            try
            {
                // The button is disabled for the whole print and re-enabled in the finally block,
                // whether the print succeeds, is cancelled or throws.
                BtnTestPrint.IsEnabled = false;
                using var cts = new CancellationTokenSource();
                await _printService.PrintTestAsync(item, template, Settings.Default, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Usuario canceló; no es un error
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo imprimir la prueba. {ex.Message}", "Impresión de prueba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnTestPrint.IsEnabled = true;
            }
        }
        /// <summary>
        /// Renders the current label as it would print in ZPL by sending the generated ZPL, its
        /// size in millimetres and its dots per millimetre to the Labelary online service, then
        /// shows the returned PNG and the ZPL in a modal window.
        /// </summary>
        private async Task PreviewZplAsync(System.Windows.Window? owner)
        {
            // Guardar el valor actual de la celda en edición antes de resolver el ítem
            dgCodes.CommitEdit(DataGridEditingUnit.Cell, true);
            dgCodes.CommitEdit(DataGridEditingUnit.Row, true);

            // The preview is built only when the thermal language is ZPL, compared without regard
            // to case; any other language gets an information message.
            if (!string.Equals(Settings.Default.ThermalLanguage, "ZPL", StringComparison.OrdinalIgnoreCase))
            {
                CustomMessageBox.Show("La previsualización real solo está disponible en modo ZPL.", "Previsualizar ZPL", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var item = GetItemForSingleAction();
            if (item == null)
            {
                CustomMessageBox.Show("Tildá o seleccioná un código para previsualizar.", "Previsualizar ZPL", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var template = BuildCurrentTemplate();
            try
            {
                var (zpl, wMm, hMm, dpmm) = _printService.BuildZplPreview(item, template, Settings.Default);
                var png = await LabelaryClient.RenderZplToPngAsync(zpl, wMm, hMm, dpmm);
                // The dialog is owned by the given window, or by the window hosting this control
                // when none is passed.
                var preview = new ZplPreviewWindow(png, zpl)
                {
                    Owner = owner ?? Window.GetWindow(this)
                };
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure, including a network error from the online render, is shown with a
                // hint to check the internet connection.
                CustomMessageBox.Show($"No se pudo generar la previsualización ZPL. {ex.Message}\n\nVerificá tu conexión a internet (Labelary es un servicio online).", "Previsualizar ZPL", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCustomize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the advanced section and updates visibility; the preview is redrawn only
            // when the section is being shown.
            _advancedVisible = !_advancedVisible;
            UpdateModelDependentVisibility();

            if (_advancedVisible)
            {
                UpdatePreview();
            }
        }
    }
}
