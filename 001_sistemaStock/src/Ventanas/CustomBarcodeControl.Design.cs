/*
 * Drives the label-customization side of the barcode label control. It reorders and resizes label
 * blocks, builds a gallery of design cards in code as radio buttons, stores which product-grid
 * columns are shown, and scales blocks to fit the paper. Choices are written to Settings.Default
 * and saved through UserSettingsSaveHelper, and most actions end by rebuilding rows or syncing
 * controls and then calling UpdatePreview. The flags _loadingBlocks, _syncingDesign and _updating
 * are shared with the event handlers: while code changes controls, handlers that test these flags
 * return early instead of saving again.
 */
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Runs only for the "Clasica" model, where block sizes come from the per-kind font
        /// settings; other models keep their rows unchanged.
        /// </summary>
        private void SyncBlockRowsWithClassicFonts()
        {
            if (ActiveLabelModel() != "Clasica") return;

            _loadingBlocks = true;
            try
            {
                foreach (BlockRowVM row in BlockRows)
                {
                    // Precio, CodigoBarras, Articulo, and Impuestos/PrecioUnidad each read their
                    // own setting; any other kind keeps its current Tamano, so its size is
                    // rewritten with the same value.
                    double size = row.Kind switch
                    {
                        BarcodeBlockKind.Precio => Settings.Default.BarcodeFontSizePrice,
                        BarcodeBlockKind.CodigoBarras => Settings.Default.BarcodeFontSizeCode,
                        BarcodeBlockKind.Articulo => Settings.Default.BarcodeFontSizeName,
                        BarcodeBlockKind.Impuestos or BarcodeBlockKind.PrecioUnidad => Settings.Default.BarcodeFontSizeDetail,
                        _ => row.Tamano
                    };
                    row.SyncTamano(size);
                }
            }
            finally
            {
                // Reset in finally so an exception during the loop cannot leave handlers
                // permanently suppressed.
                _loadingBlocks = false;
            }
        }

        /// <summary>
        /// delta is -1 or +1 from the up/down buttons. With 4 rows, index 0 with -1 gives target -1
        /// and nothing happens; index 2 with +1 moves it to 3. A row not found gives old = -1 and
        /// is also rejected.
        /// </summary>
        private void MoveBlock(BlockRowVM row, int delta)
        {
            if (row == null) return;
            int old = BlockRows.IndexOf(row);
            int target = old + delta;
            if (old < 0 || target < 0 || target >= BlockRows.Count) return;

            _loadingBlocks = true;
            try
            {
                BlockRows.Move(old, target);
            }
            finally
            {
                _loadingBlocks = false;
            }

            // Saving and the preview run after the flag is cleared, so the new order is persisted
            // once from the final row list.
            SaveActiveBlocks(RowsToBlocks());
            UpdatePreview();
        }

        // ---------- Estado de la etiqueta ----------

        private void UpdateBlockHeader()
        {
            if (TxtBlockHeader == null) return;
            string model = ActiveLabelModel();
            // The plain title is shown only when variants are off and the model is "Clasica";
            // otherwise the design name, lowercased, is appended after a dash.
            TxtBlockHeader.Text = !VariantModeHelper.AreVariantsEnabled()
                && model == "Clasica"
                    ? "Bloques de la etiqueta"
                    : $"Bloques de la etiqueta — {BarcodeLabelDesigns.For(model).Nombre.ToLowerInvariant()}";
        }

        /// <summary>Opciones que solo aplican a algunos diseños (estilo y ancho del talle, talle y color).</summary>
        private void UpdateModelDependentVisibility()
        {
            if (PnlBlockOptions == null) return;
            bool hasVariants = VariantModeHelper.AreVariantsEnabled();
            string model = ActiveLabelModel();
            bool classic = model == "Clasica";
            bool apparel = model == "Indumentaria";

            // The block options panel follows only the advanced toggle; the panels below also
            // depend on the model and the variant mode.
            PnlBlockOptions.Visibility = _advancedVisible ? Visibility.Visible : Visibility.Collapsed;
            // The talle style picker is for "Indumentaria" with variants, and the talle width
            // option is for "Clasica" with variants.
            if (PnlTalleEstilo != null)
                PnlTalleEstilo.Visibility = hasVariants && apparel ? Visibility.Visible : Visibility.Collapsed;
            if (PnlTalleAncho != null)
                PnlTalleAncho.Visibility = hasVariants && classic ? Visibility.Visible : Visibility.Collapsed;
            // When variants are off, the talle and color checkboxes are not touched and keep
            // whatever visibility they already had.
            if (hasVariants)
            {
                if (ChkShowTalle != null) ChkShowTalle.Visibility = classic ? Visibility.Visible : Visibility.Collapsed;
                if (ChkShowColor != null) ChkShowColor.Visibility = classic ? Visibility.Visible : Visibility.Collapsed;
            }

            ApplyCustomizeMode();
        }

        /// <summary>Activar/desactivar la personalización ajusta la composición de la ventana: con ella
        /// abierta la vista previa se achica y la de bloques ocupa la altura disponible; sin ella,
        /// la vista previa ocupa la altura disponible.</summary>
        private void ApplyCustomizeMode()
        {
            if (PnlCustomize == null) return;
            bool editing = _advancedVisible;
            PnlCustomize.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            // Editing gives the star row to the customize area and lets the preview size to its
            // content; otherwise the preview row takes the remaining height.
            RowPreview.Height = editing ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            RowCustomize.Height = editing ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            // The 120 cap keeps both previews small while the block editor is open; infinity
            // removes the cap again.
            PnlPreviewBox.MaxHeight = editing ? 120 : double.PositiveInfinity;
            PnlSheetPreview.MaxHeight = editing ? 120 : double.PositiveInfinity;
            ApplyFitCardDetail();
        }

        // ---------- Preferencias del listado de productos ----------

        private void InitializeColumnOptions()
        {
            // Builds the list once; it also returns when the grid is not created yet, so callers
            // may try again later. Ids are the keys stored in the hidden-columns setting, and the
            // second text is what the dialog shows.
            if (_columnOptions.Count > 0 || dgCodes == null) return;
            AddColumnOption(colSeleccion, "Seleccion", "Selección", true, false);
            AddColumnOption(colImagen, "Imagen", "Imagen", true, false);
            AddColumnOption(colCodigo, "Codigo", "Código", true, false);
            AddColumnOption(colArticulo, "Articulo", "Artículo", true, false);
            AddColumnOption(colMarca, "Marca", "Marca", true, false);
            AddColumnOption(colCategoria, "Categoria", "Categoría", true, false);
            // The variant column titles come from the attribute labels asked with no product,
            // falling back to "Variante 1"/"Variante 2" when blank.
            AddColumnOption(colBarcodeAtributo1, "Variante1",
                string.IsNullOrWhiteSpace(VariantModeHelper.GetAttribute1Label((Producto)null)) ? "Variante 1" : VariantModeHelper.GetAttribute1Label((Producto)null),
                true, true);
            AddColumnOption(colBarcodeAtributo2, "Variante2",
                string.IsNullOrWhiteSpace(VariantModeHelper.GetAttribute2Label((Producto)null)) ? "Variante 2" : VariantModeHelper.GetAttribute2Label((Producto)null),
                true, true);
            AddColumnOption(colPrecioImpresion, "Precio", "Precio", true, false);
            AddColumnOption(colCopias, "Copias", "Copias", true, false);
        }

        /// <summary>
        /// Splits on comma or semicolon, trims entries and drops empty ones, comparing
        /// case-insensitively. Example: " Precio; codigo,,Marca" gives {Precio, codigo, Marca}, and
        /// Contains("Codigo") is true.
        /// </summary>
        private static HashSet<string> ParseHiddenColumns(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return new HashSet<string>(
                raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The inverse of ParseHiddenColumns: drops blank ids, trims, and removes case-insensitive
        /// duplicates keeping the first. Example: ["Precio", " precio ", "Marca"] gives
        /// "Precio,Marca".
        /// </summary>
        private static string SerializeHiddenColumns(IEnumerable<string> identifiers)
            => string.Join(",", identifiers
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Initializes lazily and returns if there are still no options, such as before the grid
        /// exists.
        /// </summary>
        private void ApplyColumnPreferences()
        {
            if (_columnOptions.Count == 0) InitializeColumnOptions();
            if (_columnOptions.Count == 0) return;

            bool includeVariants = VariantModeHelper.AreVariantsEnabled();
            var hidden = ParseHiddenColumns(Settings.Default.BarcodeColumnasOcultas);
            bool anyChanged = false;

            foreach (CodigosColumnOption option in _columnOptions)
            {
                try
                {
                    // A column is hidden when it needs variants and variants are off, or when its
                    // id is in the stored hidden set.
                    Visibility visibility = (option.RequiresVariants && !includeVariants) || hidden.Contains(option.Id)
                        ? Visibility.Collapsed : Visibility.Visible;
                    // Visibility is written only on change, so the thumbnail refresh below runs
                    // only when something really changed.
                    if (option.Column.Visibility != visibility)
                    {
                        option.Column.Visibility = visibility;
                        anyChanged = true;
                    }
                }
                catch (Exception) { }
            }

            if (anyChanged) RequestThumbnailGridRefresh();
        }

        private async void BtnConfigurarColumnasCodigos_Click(object sender, RoutedEventArgs e)
        {
            using var guard = ButtonActionGuard.Enter(sender, "Configurar columnas del listado");
            // Returns at once when the guard reports Skipped.
            if (guard.Skipped) return;

            try
            {
                InitializeColumnOptions();
                // Only columns that apply to the current variant mode are offered, each starting
                // from its current on-screen visibility.
                var selections = _columnOptions
                    .Where(c => !c.RequiresVariants || VariantModeHelper.AreVariantsEnabled())
                    .Select(c => new ColumnVisibilitySelection(
                        c.Id, c.DisplayName, c.DefaultVisible, c.Column.Visibility == Visibility.Visible))
                    .ToList();

                if (selections.Count == 0)
                {
                    CustomMessageBox.Show(
                        "No hay columnas configurables para este listado.",
                        "Columnas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var settingsWindow = new ColumnVisibilitySettingsWindow(
                    selections, "Elegí qué columnas ver en el listado de productos de la etiqueta.", "Columnas del listado", true);
                // Owner falls back to the main window when the control is not hosted in a window
                // yet.
                var owner = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow;
                if (owner != null) settingsWindow.Owner = owner;

                bool? result = settingsWindow.ShowDialog();
                // Cancel or close leaves the settings untouched.
                if (result != true) return;

                // The setting is replaced by the unchecked ids of the offered columns only, so ids
                // of columns not offered (variant columns while variants are off) drop out of it.
                Settings.Default.BarcodeColumnasOcultas = SerializeHiddenColumns(
                    settingsWindow.GetSelections().Where(s => !s.IsVisible).Select(s => s.ColumnId));
                UserSettingsSaveHelper.TrySaveFromCaller();
                ApplyColumnPreferences();

                // Widths are reset after visibility is applied, and only when the dialog asked for
                // it.
                if (settingsWindow.ResetWidthsRequested)
                    await DataGridLayoutBehavior.ResetPersistedLayoutAsync(dgCodes);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ocurrió un error al abrir la configuración de columnas: " + ex.Message,
                    "Columnas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------- Galería de diseño ----------

        private void BuildDesignCards()
        {
            // Builds the cards once; it also returns when the panel is not available yet. Each
            // design in BarcodeLabelDesigns.All gets the next grid column.
            if (PnlDesignCards == null || _designCards.Count > 0) return;
            var cardStyle = (Style)FindResource("DesignCardStyle");

            int column = 0;
            foreach (BarcodeLabelDesign design in BarcodeLabelDesigns.All)
            {
                // DownOnly with MaxHeight 72 lets large previews shrink to fit but never enlarges
                // small ones.
                var preview = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxHeight = 72
                };

                var check = new PackIcon
                {
                    Kind = PackIconKind.CheckCircle,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 2, 2, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };

                var name = new TextBlock
                {
                    Text = design.Nombre,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                // Preview and check icon share one grid cell, so the icon sits over the top-right
                // corner of the miniature.
                var previewGrid = new Grid();
                previewGrid.Children.Add(preview);
                previewGrid.Children.Add(check);

                var content = new StackPanel();
                content.Children.Add(previewGrid);
                content.Children.Add(name);

                // Tag holds the stored value of the design; DesignCard_Checked normalizes it into
                // the model name to save.
                var button = new RadioButton
                {
                    Style = cardStyle,
                    Content = content,
                    Tag = design.ValorGuardado,
                    ToolTip = design.Descripcion
                };
                AutomationProperties.SetName(button, "Diseño " + design.Nombre);
                AutomationProperties.SetHelpText(button, design.Descripcion);
                button.Checked += DesignCard_Checked;
                // Unchecking only refreshes the icons; the newly checked card does the actual
                // model change.
                button.Unchecked += (_, _) => UpdateDesignCheckIcons();
                Grid.SetColumn(button, column++);
                PnlDesignCards.Children.Add(button);

                // Kept so SyncDesignSelection and RefreshDesignGallery can reach each card's
                // button, preview and icon.
                _designCards.Add(new DesignCard(design, button, preview, check));
            }

            UpdateDesignCheckIcons();
        }

        private void SyncDesignSelection()
        {
            string current = ActiveLabelModel();
            // Checking cards from code raises Checked; the flag makes DesignCard_Checked only
            // refresh icons instead of saving and rebuilding.
            _syncingDesign = true;
            try
            {
                // Matches Design.Modelo against the active model, so at most the matching card is
                // left checked.
                foreach (DesignCard card in _designCards)
                    card.Button.IsChecked = card.Design.Modelo == current;
            }
            finally
            {
                _syncingDesign = false;
            }

            UpdateDesignCheckIcons();
        }

        private void UpdateDesignCheckIcons()
        {
            foreach (DesignCard card in _designCards)
            {
                bool selected = card.Button.IsChecked == true;
                card.Check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                if (selected)
                    card.Check.SetResourceReference(Control.ForegroundProperty, "AppPrimaryButtonBackgroundBrush");
            }
        }

        /// <summary>
        /// Demo item used when no real item is given; in apparel mode it carries talle "M" and a
        /// color so the talle and color blocks have content.
        /// </summary>
        private static BarcodeItemVM SampleItem()
        {
            if (!VariantModeHelper.IsApparelMode())
                return new BarcodeItemVM("7791234567890", "Yerba mate 500 g", 1500m, 21m, false, null, null, null, null, null, null, null, null, "Marca");
            return new BarcodeItemVM("2001000000123", "Remera básica", 12900m, 21m, false, null, null, null, null, null, null, "M", "Azul", "Marca");
        }

        /// <summary>Arma la miniatura de cada diseño con las medidas actuales del papel.</summary>
        private void RefreshDesignGallery(BarcodeItemVM item)
        {
            // Skipped while the customize area is closed or before the cards exist.
            if (!_advancedVisible || _designCards.Count == 0) return;

            int widthMm = Settings.Default.LabelPaperWidth;
            double heightMm = Settings.Default.LabelPaperHeight;
            // Non-positive paper sizes fall back to 57 x 30 mm.
            if (widthMm <= 0) widthMm = 57;
            if (heightMm <= 0) heightMm = 30;

            item ??= SampleItem();

            foreach (DesignCard card in _designCards)
            {
                try
                {
                    // Each card renders the same item with its own design's template, so the
                    // miniatures differ only in layout.
                    var sample = new CustomBarcode(item.Code, item.Articulo, item.Price, item.VentaPorPeso);
                    Border panel = BarcodeLabelRenderer.BuildBarcodePanel(
                        sample,
                        BuildTemplate(card.Design.Modelo),
                        widthMm,
                        heightMm,
                        item.Iva,
                        item.Dato,
                        item.UnidadMedida,
                        item.Talle,
                        item.Color,
                        item.Marca);
                    card.Preview.Child = WithOutline(panel);
                }
                catch (Exception)
                {
                    // A design that fails to render shows an empty miniature instead of stopping
                    // the others.
                    card.Preview.Child = null;
                }
            }
        }

        private void SyncTalleEstiloCombo()
        {
            if (CmbTalleEstilo == null) return;
            // Selects the item whose Tag matches the normalized setting, ignoring case. If none
            // matches, item 0 is selected, and the selection handler may then save that item's
            // style.
            string current = BarcodeLabelLayouts.NormalizeTalleEstilo(Settings.Default.BarcodeTalleEstilo);
            foreach (var obj in CmbTalleEstilo.Items)
            {
                if (obj is not ComboBoxItem item) continue;
                if (string.Equals(item.Tag?.ToString(), current, StringComparison.OrdinalIgnoreCase))
                {
                    CmbTalleEstilo.SelectedItem = item;
                    return;
                }
            }
            CmbTalleEstilo.SelectedIndex = 0;
        }

        // ---------- Eventos de la personalización ----------

        private void DesignCard_Checked(object sender, RoutedEventArgs e)
        {
            // Icons are updated before the early returns so the check mark follows the click even
            // when the rest is suppressed.
            UpdateDesignCheckIcons();
            if (_syncingDesign || _updating > 0 || _loadingBlocks) return;
            if (sender is not RadioButton { Tag: string value }) return;
            string model = BarcodeLabelLayouts.NormalizeModelo(value);
            // The model setting is saved only when it really differs, ignoring case.
            if (!string.Equals(Settings.Default.BarcodeLabelModel, model, StringComparison.OrdinalIgnoreCase))
            {
                Settings.Default.BarcodeLabelModel = model;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            // Rows are rebuilt for the new model before lettering, visibility and barcode width
            // are synced, and the preview comes last so it sees all of them.
            RebuildBlockRows();
            SyncLetteringControls();
            UpdateModelDependentVisibility();
            UpdateBarcodeWidthForTalle();
            UpdatePreview();
        }

        private void CmbTalleEstilo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made while code fills or syncs controls.
            if (_updating > 0 || _loadingBlocks) return;
            if ((CmbTalleEstilo?.SelectedItem as ComboBoxItem)?.Tag is not string value) return;
            string style = BarcodeLabelLayouts.NormalizeTalleEstilo(value);
            if (!string.Equals(Settings.Default.BarcodeTalleEstilo, style, StringComparison.OrdinalIgnoreCase))
            {
                Settings.Default.BarcodeTalleEstilo = style;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            UpdatePreview();
        }

        private void BtnResetBlocks_Click(object sender, RoutedEventArgs e)
        {
            string model = ActiveLabelModel();
            // Restores the default block layout and lettering of the active model only; other
            // models' stored layouts are untouched.
            SaveActiveBlocks(BarcodeLabelLayouts.DefaultFor(model));
            SaveLettering(model, BarcodeLabelLettering.Default);
            if (model == "Indumentaria")
            {
                // For apparel the talle style also goes back to "Recuadro", and the combo is moved
                // to match.
                Settings.Default.BarcodeTalleEstilo = "Recuadro";
                SyncTalleEstiloCombo();
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            else if (model == "Clasica")
            {
                // For the classic model the default block sizes are written into the per-kind font
                // settings first, so SyncBlockRowsWithClassicFonts after the rebuild copies them
                // back into the rows.
                foreach (var block in BarcodeLabelLayouts.DefaultClasica())
                    ApplyClassicRowSizeToSettings(new BlockRowVM(block));
                UserSettingsSaveHelper.TrySaveFromCaller();
            }

            RebuildBlockRows();
            SyncLetteringControls();
            if (model == "Clasica")
                SyncBlockRowsWithClassicFonts();
            UpdatePreview();
        }

        /// <summary>Escala los bloques para ajustarlos a la etiqueta, tomando como muestra los artículos
        /// seleccionados (o uno de ejemplo si no hay ninguno).</summary>
        private void BtnAutoFitBlocks_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selected items, one per FitKeyOf group, longest names first and at most 6.
            // If nothing is selected, the demo item is used.
            var samples = LabelItems
                .Where(i => i.IsSelected)
                .GroupBy(FitKeyOf).Select(g => g.First())
                .OrderByDescending(i => (i.Articulo ?? string.Empty).Length)
                .Take(6)
                .ToList();
            if (samples.Count == 0) samples.Add(SampleItem());

            var (widthMm, heightMm) = FitLabelSizeMm();
            // A non-positive DPI setting falls back to 203.
            int dpi = Settings.Default.BarcodeDpi > 0 ? Settings.Default.BarcodeDpi : 203;
            // El alto del código de barras se calcula sobre la parte imprimible del papel.
            int maxImageHeight = (int)Math.Round(MmToDiu(heightMm * PrintableRatio));

            var cursorPrevio = Mouse.OverrideCursor;
            // The search may render many times; the previous cursor is restored in finally even if
            // it throws.
            Mouse.OverrideCursor = Cursors.Wait;
            double? found;
            try
            {
                // FindScale is given a test that passes for a scale when GetWidthFit, with all
                // samples and the current rows, reports InkNeeded as false.
                found = BarcodeAutoFit.FindScale(scale => !sistemaStock.Services.BarcodeLabelRenderer.GetWidthFit(
                    samples, BlockRows, widthMm, heightMm, dpi, BuildTemplateWithHeight(scale, maxImageHeight)).InkNeeded);
            }
            finally
            {
                Mouse.OverrideCursor = cursorPrevio;
            }

            // When no scale is found, nothing is changed and only the preview is refreshed.
            if (found is not { } scale)
            {
                UpdatePreview();
                return;
            }

            // The template is rebuilt at the found scale to learn which block kinds the scale
            // applies to and the resulting image height.
            BarcodeLabelTemplate result = BuildTemplateWithHeight(scale, maxImageHeight);
            bool classic = ActiveLabelModel() == "Clasica";
            _loadingBlocks = true;
            try
            {
                foreach (BlockRowVM row in BlockRows)
                {
                    if (BarcodeAutoFit.Scales(result, row.Kind))
                    {
                        // Only the kinds that Scales accepts are resized; in the classic model the
                        // new size also goes to the font settings so both stay equal.
                        row.SyncTamano(BarcodeAutoFit.ScaledSize(row.Tamano, scale));
                        if (classic)
                            ApplyClassicRowSizeToSettings(row);
                    }
                }
            }
            finally
            {
                _loadingBlocks = false;
            }

            SaveActiveBlocks(RowsToBlocks());
            if (BarcodeAutoFit.Scales(result, BarcodeBlockKind.CodigoBarras))
                _barcodeSize.HeightText = FormatMm(DiuToMm(result.ImageHeight) / PrintableRatio);
            UpdatePreview();
        }

        /// <summary>
        /// The clicked button's DataContext is the row it belongs to; anything else becomes null
        /// and MoveBlock ignores it.
        /// </summary>
        private void BtnBlockUp_Click(object sender, RoutedEventArgs e)
            => MoveBlock((sender as Button)?.DataContext as BlockRowVM, -1);

        private void BtnBlockDown_Click(object sender, RoutedEventArgs e)
            => MoveBlock((sender as Button)?.DataContext as BlockRowVM, +1);
    }
}
