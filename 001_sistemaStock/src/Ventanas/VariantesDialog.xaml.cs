/*
 * Edits a caller-owned list of product variants in a WPF window. A grid shows the rows, and a side
 * panel holds the selected row's cost and sale-price exceptions; images are assigned through a
 * file dialog or by dropping a file. The constructor prepares each incoming Variante: it stamps
 * the attribute names, subscribes to PropertyChanged and sets a preview. When Talle, Color or
 * CodigoBarra changes, a database lookup may autofill an image from an existing product. Chosen
 * images are resized to WebP and either uploaded in cloud mode or written locally; local files
 * created in the session are tracked so they can be deleted. Aceptar validates in a fixed order
 * before setting DialogResult, and closing without that result deletes every tracked file.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class VariantesDialog : Window
    {
        /// <summary>
        /// The caller's collection, edited in place. Rows added or removed here are what the caller
        /// sees after the dialog closes.
        /// </summary>
        public ObservableCollection<Variante> Variantes { get; }
        /// <summary>
        /// Suggestion lists loaded from settings for the attribute combos. They are saved back when
        /// the user removes an entry or accepts the dialog.
        /// </summary>
        public ObservableCollection<string> TallesSugeridos { get; }
        public ObservableCollection<string> ColoresSugeridos { get; }
        /// <summary>
        /// Local image files written during this session that are still tracked.
        /// BorrarArchivosCreados drops each entry as it deletes the file.
        /// </summary>
        internal IReadOnlyList<string> ArchivosCreados => _archivosCreados;
        /// <summary>
        /// Trimmed attribute name, or null when the caller passed a blank one. The constructor and
        /// BtnAgregarVariante_Click copy it onto every variant.
        /// </summary>
        public string Atributo1Nombre { get; }
        public string Atributo2Nombre { get; }

        /// <summary>
        /// Drives the side panel. It is set both from grid selection changes and directly through
        /// SeleccionarVariante.
        /// </summary>
        public Variante? SelectedVariante
        {
            get => _selectedVariante;
            set
            {
                // Setting the same instance again is ignored. SeleccionarVariante triggers the
                // setter twice (directly and through the grid's SelectionChanged), and this keeps
                // the second call from rebinding the panel.
                if (ReferenceEquals(_selectedVariante, value))
                {
                    return;
                }

                _selectedVariante = value;
                ActualizarPanelVarianteSeleccionada();
            }
        }

        /// <summary>
        /// Template for new rows. Its costs and sale prices are also copied back when a
        /// custom-price checkbox is turned on, and its image path and URL are the fallback preview.
        /// </summary>
        private readonly Variante _defaultVariantValues;
        /// <summary>
        /// Active price lists keyed by Id. Only Ids 1 to 5 have a header and panel in
        /// ConfigurarListasPrecioActivas.
        /// </summary>
        private readonly IReadOnlyDictionary<int, ListaPrecio> _listasActivas;
        private readonly string _atributo1Label;
        private readonly string _atributo2Label;
        /// <summary>
        /// In cloud mode images are uploaded through _cloudImageService instead of being written
        /// under _imagenesDir.
        /// </summary>
        private readonly bool _isCloudMode;
        private readonly CloudImageService? _cloudImageService;
        /// <summary>
        /// When null, image autofill from existing products is skipped entirely.
        /// </summary>
        private readonly IDatabaseHelper? _dbHelper;
        /// <summary>
        /// Parent barcode, trimmed, or null when blank. It feeds barcode validation and the child
        /// code used for image lookups.
        /// </summary>
        private readonly string? _codigoBarra;
        /// <summary>
        /// Suggestions the user deleted in this session. AddNewSuggestions skips them so accepting
        /// does not bring them back.
        /// </summary>
        private readonly HashSet<string> removedTalles = new();
        private readonly HashSet<string> removedColores = new();
        /// <summary>
        /// Destination folder for images saved in local mode.
        /// </summary>
        private readonly string _imagenesDir = sistemaStock.Models.Producto.ImgDir;
        private readonly string _defaultImagePath;
        private readonly string _defaultImageUrl;
        /// <summary>
        /// Variants whose current image was copied from the database rather than chosen by the
        /// user. Later lookups may replace or clear only these; user-chosen images are never
        /// touched by autofill.
        /// </summary>
        private readonly HashSet<Variante> _autoFilledVariantImages = new();

        //codigoBarra para identificar la variante
        private readonly HashSet<string> _codigosPropiosIniciales = new(StringComparer.Ordinal);

        //Rutas de archivos de imagen creados en esta sesión.
        private readonly List<string> _archivosCreados = new();

        // NUEVO: diccionario con referencias a los textos del header y paneles visibles
        private Dictionary<int, ListaPrecioUi>? _listasPrecioUi;
        /// <summary>
        /// True while the side panel is being rebound. The checkbox Changed handlers then ignore
        /// events raised by the binding itself instead of copying default prices into the variant.
        /// </summary>
        private bool _updatingSelectionUi;
        /// <summary>
        /// Value captured when a Cantidad cell starts editing and restored if the edit is rejected.
        /// A single field is enough because only one cell edits at a time.
        /// </summary>
        private decimal _cantidadOriginal = 1m;
        /// <summary>
        /// Same role as _cantidadOriginal for the StockMinimo column. Null is a legitimate value
        /// here and means no minimum.
        /// </summary>
        private decimal? _stockMinimoOriginal;
        private string? _lastDragDebugKey;
        private Variante? _selectedVariante;

        /// <summary>
        /// Takes the variants to edit plus optional defaults, price lists, attribute names, cloud
        /// settings, database access and the parent barcode. All of them except the collection may
        /// be omitted.
        /// </summary>
        public VariantesDialog(
            ObservableCollection<Variante> variantes,
            Variante? defaultVariantValues = null,
            IReadOnlyList<ListaPrecio>? listasActivas = null,
            string? atributo1Nombre = null,
            string? atributo2Nombre = null,
            bool isCloudMode = false,
            CloudImageService? cloudImageService = null,
            IDatabaseHelper? dbHelper = null,
            string? codigoBarra = null)
        {
            // Must run first so the named grid, columns and panels exist before handlers and
            // headers are set.
            InitializeComponent();

            // The trailing true registers for handled events too. The grid still receives drag
            // events that inner cell controls have already marked handled.
            gridVariantes.AddHandler(DragDrop.DragEnterEvent, new DragEventHandler(GridVariantes_DragEnter), true);
            gridVariantes.AddHandler(DragDrop.DragOverEvent, new DragEventHandler(GridVariantes_DragOver), true);
            gridVariantes.AddHandler(DragDrop.DropEvent, new DragEventHandler(GridVariantes_Drop), true);
            Variantes = variantes;
            // A missing template becomes an empty Variante, so later reads of its prices and image
            // never need a null check.
            _defaultVariantValues = defaultVariantValues ?? new Variante();
            _isCloudMode = isCloudMode;
            _cloudImageService = cloudImageService;
            _defaultImagePath = _defaultVariantValues.ImagenPath;
            _defaultImageUrl = _defaultVariantValues.ImagenUrl;
            // Without caller lists, the defaults from PrecioListaHelper are used. Both sources are
            // then filtered by Activa, so an inactive list never gets a UI slot. Two active lists
            // with the same Id make ToDictionary throw.
            var listasDisponibles = listasActivas ?? PrecioListaHelper.BuildDefaultListas().Where(l => l.Activa).ToList();
            _listasActivas = listasDisponibles.Where(l => l.Activa).ToDictionary(l => l.Id, l => l);
            Atributo1Nombre = string.IsNullOrWhiteSpace(atributo1Nombre) ? null : atributo1Nombre.Trim();
            Atributo2Nombre = string.IsNullOrWhiteSpace(atributo2Nombre) ? null : atributo2Nombre.Trim();
            // The labels are used for column headers, the selected-variant summary and validation
            // messages, so the grid and the messages name the attributes the same way.
            _atributo1Label = VariantModeHelper.GetAttribute1Label(Atributo1Nombre);
            _atributo2Label = VariantModeHelper.GetAttribute2Label(Atributo2Nombre);
            var isApparelMode = VariantModeHelper.IsApparelMode();
            _dbHelper = dbHelper;
            // Whitespace-only codes become null, which VariantBarcodeRules receives as the parent
            // code.
            _codigoBarra = string.IsNullOrWhiteSpace(codigoBarra) ? null : codigoBarra.Trim();

             // Cargar las sugerencias guardadas de talles y colores
            TallesSugeridos = new ObservableCollection<string>(VariantSuggestionSettingsHelper.LoadTalles(isApparelMode));
            // Both lists depend on whether the helper reports apparel mode.
            ColoresSugeridos = new ObservableCollection<string>(VariantSuggestionSettingsHelper.LoadColores(isApparelMode));

            // Each incoming row is stamped with the dialog's attribute names, hooked for autofill
            // and given a synchronous preview before the window shows.
            foreach (var v in Variantes)
            {
                // Codes are recorded before any editing. The canKeepShortCode check in
                // Aceptar_Click therefore accepts only codes that existed when the dialog opened,
                // not ones typed later.
                if (!string.IsNullOrWhiteSpace(v.CodigoBarra))
                    _codigosPropiosIniciales.Add(v.CodigoBarra.Trim());

                v.Atributo1Nombre = Atributo1Nombre;
                v.Atributo2Nombre = Atributo2Nombre;
                // EliminarVariante_Click removes this subscription, so a deleted row stops
                // triggering image lookups.
                v.PropertyChanged += Variante_PropertyChanged;
                ActualizarPreviewImagenVariante(v);
            }

            // The window itself is the binding source for Variantes, the suggestion lists and the
            // attribute names.
            DataContext = this;

            // NUEVO: guardar referencias a los headers y paneles de listas de precio
            InicializarListasPrecioUi();
            // Must follow InicializarListasPrecioUi, because it returns without doing anything
            // while _listasPrecioUi is still null.
            ConfigurarListasPrecioActivas();

            colAtributo1.Header = _atributo1Label;
            colAtributo2.Header = _atributo2Label;
        }

        /// <summary>
        /// An empty list gets one new row through the same path as the Add button. Otherwise the
        /// first row is selected if nothing is.
        /// </summary>
        private async void VariantesDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!Variantes.Any())
            {
                BtnAgregarVariante_Click(btnAgregarVariante, new RoutedEventArgs());
            }
            else if (gridVariantes.SelectedItem is not Variante)
            {
                gridVariantes.SelectedItem = Variantes.FirstOrDefault();
            }

            // Called explicitly so the panel shows the current selection even when setting
            // SelectedItem raised no change.
            ActualizarPanelVarianteSeleccionada();
            // Runs last, so the window is already usable while the remote or file previews load.
            await CargarPreviewsImagenesAsync();
        }

        /// <summary>
        /// Carga ImagenPreviewSource de forma asíncrona
        /// para cada variante que ya tiene ruta o URL de imagen.
        /// Se hace una sola vez al abrir el diálogo.
        /// </summary>
        private async Task CargarPreviewsImagenesAsync()
        {
            // Variants are processed one after another. Each awaited result replaces the
            // synchronous preview that the constructor set.
            foreach (var v in Variantes)
            {
                if (!string.IsNullOrWhiteSpace(v.ImagenPreviewUrl) || !string.IsNullOrWhiteSpace(v.ImagenPreviewPath))
                {
                    var source = await ProductThumbnailConverter.ResolveAsync(v.ImagenPreviewUrl, v.ImagenPreviewPath);
                    v.ImagenPreviewSource = source;
                }
            }
        }

        /// <summary>
        /// Validates everything and, only if all checks pass, saves suggestions, deletes unused
        /// images and closes with DialogResult true. Any failure shows one warning and keeps the
        /// dialog open.
        /// </summary>
        private void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell and row being edited so the last typed value reaches the model
            // before validation reads it.
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var v in Variantes)
            {
                // The second argument tells the rule whether the row is already saved (Id > 0).
                // The message changes with it: saved rows may not go negative, new rows must be
                // positive.
                if (!VariantesDialogRules.CantidadEsValida(v.Cantidad, v.Id > 0))
                {
                    CustomMessageBox.Show(
                        v.Id > 0
                            ? "La cantidad no puede ser negativa."
                            : "La cantidad debe ser positiva",
                        "Variantes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Null StockMinimo means no minimum and passes. Only an explicit negative value is
                // rejected.
                if (v.StockMinimo.HasValue && v.StockMinimo.Value < 0)
                {
                    CustomMessageBox.Show(
                        "El stock mínimo por variante no puede ser negativo.",
                        "Variantes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Costs are checked only on rows that override them. Rows using the defaults are
                // not validated here.
                if (v.TieneCostoPersonalizado &&
                    (v.Precio < 0m || v.PrecioUnitario < 0m))
                {
                    CustomMessageBox.Show(
                        "Los costos personalizados por variante no pueden ser negativos.",
                        "Variantes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // All five sale-price slots are checked, even those whose price list is hidden.
                if (v.TienePrecioVentaPersonalizado &&
                    (v.PrecioVenta < 0m ||
                     v.PrecioVenta2 < 0m ||
                     v.PrecioVenta3 < 0m ||
                     v.PrecioVenta4 < 0m ||
                     v.PrecioVenta5 < 0m))
                {
                    CustomMessageBox.Show(
                        "Los precios de venta personalizados por variante no pueden ser negativos.",
                        "Variantes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // The result carries the index of the offending row, which is then selected and
            // scrolled into view so the user can fix it.
            var duplicatedIdentity = VariantesDialogRules.FindIdentityProblem(Variantes.ToList(), _atributo1Label, _atributo2Label);
            if (duplicatedIdentity != null)
            {
                CustomMessageBox.Show(
                    duplicatedIdentity.Message,
                    "Variantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                gridVariantes.SelectedItem = Variantes[duplicatedIdentity.Index];
                gridVariantes.ScrollIntoView(Variantes[duplicatedIdentity.Index]);
                return;
            }

            // Codes are kept in row order, so issue.Index and issue.OtherIndex map straight back
            // into Variantes.
            List<string?> codigosAtributos = Variantes.Select(v => v.CodigoBarra).ToList();
            // The minimum barcode length here must match the minLength given to Describe below, or
            // the message will not match the check.
            var issue = VariantBarcodeRules.Validate(
                _codigoBarra,                                        
                codigosAtributos,
                minLength: 5,
                canKeepShortCode: codigo => _codigosPropiosIniciales.Contains(codigo));

            if (issue != null)
            {
                // OtherIndex is negative when the problem involves a single row, in which case no
                // second description is passed.
                CustomMessageBox.Show(
                    VariantBarcodeRules.Describe(
                        issue,
                        VariantBarcodeRules.DescribeVariant(Variantes[issue.Index]),
                        issue.OtherIndex >= 0 ? VariantBarcodeRules.DescribeVariant(Variantes[issue.OtherIndex]) : null,
                        minLength: 5),
                    "Variantes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Puts the offending row's barcode cell into edit mode.
                EditarCodigoBarra(Variantes[issue.Index]);
                return;
            }

            // Suggestions are stored only after every check has passed, so a rejected accept does
            // not grow the lists.
            AddNewSuggestions();

            // Borrar archivos de imagen que finalmente no quedaron en uso.
            // Ante duda, se mantienen (comparación case-insensitive).
            var enUso = new HashSet<string>(
                Variantes.Select(v => v.ImagenPath ?? string.Empty).Where(p => p.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            // Example: a user loads two images onto the same row. The first file is no longer
            // referenced by any ImagenPath and is deleted; the second stays. Files of deleted rows
            // are also unreferenced and go here. A copy of the list is passed because the delete
            // method mutates _archivosCreados.
            BorrarArchivosCreados(_archivosCreados.Where(a => !enUso.Contains(a)).ToList());
            // Setting DialogResult closes the window, and OnClosed then sees true and keeps the
            // remaining files.
            DialogResult = true;
        }

        /// <summary>
        /// Each path is removed from tracking before its delete is attempted. A file that cannot be
        /// deleted stays on disk but is no longer tracked. Callers pass a separate collection,
        /// since this mutates _archivosCreados.
        /// </summary>
        private void BorrarArchivosCreados(IReadOnlyCollection<string> archivos)
        {
            foreach (var ruta in archivos)
            {
                _archivosCreados.Remove(ruta);
                try { if (File.Exists(ruta)) File.Delete(ruta); }
                catch (Exception) { }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // DialogResult is true only when Aceptar_Click reached its last line. Escape, Cancel
            // and the close button all leave it false or null.
            base.OnClosed(e);
            if (DialogResult != true)
            {
                // Cerrar sin guardar (Escape, Cancelar o X): CUALQUIER archivo
                // creado en esta sesión es basura, incluido uno que pudo haber
                // quedado asignado a la variante y en pantalla.
                BorrarArchivosCreados(_archivosCreados.ToList());
            }
        }

        /// <summary>
        /// Selects the row, scrolls to the barcode column, makes that cell current and opens its
        /// editor, in that order, so BeginEdit acts on the right cell.
        /// </summary>
        private void EditarCodigoBarra(Variante variante)
        {
            gridVariantes.SelectedItem = variante;
            gridVariantes.ScrollIntoView(variante, colCodigoBarra);
            gridVariantes.CurrentCell = new DataGridCellInfo(variante, colCodigoBarra);
            gridVariantes.BeginEdit();
        }

        /// <summary>
        /// Pushes a combo pick into the Variante at once. The PropertyChanged lookup and other
        /// bindings then see the new Talle or Color without waiting for the row to lose focus.
        /// </summary>
        private void Autocomplete_SelectionChanged(object sender, EventArgs e)
        {
            // Guardar el valor editado de inmediato en el modelo
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void GridVariantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A non-Variante selection, such as the grid's new-item placeholder, sets null and
            // collapses the side panel.
            SelectedVariante = gridVariantes.SelectedItem as Variante;
        }

        private void GridVariantes_DragEnter(object sender, DragEventArgs e)
        {
            // Resolves the row under the pointer and the first usable image file, then sets the
            // drop effect.
            var variante = ObtenerVarianteDesdeDrop(e);
            var hasImage = TryObtenerRutaImagenDesdeDrop(e, out var sourcePath);
            var currentKey = $"{variante?.Id}:{sourcePath}";
            if (!string.Equals(_lastDragDebugKey, currentKey, StringComparison.Ordinal))
            {
                _lastDragDebugKey = currentKey;
            }
            AplicarEfectoDrop(e, variante, hasImage);
        }

        private void GridVariantes_DragOver(object sender, DragEventArgs e)
        {
            // Runs on every pointer move during the drag, so the cursor tracks whether the current
            // row can accept the file.
            var variante = ObtenerVarianteDesdeDrop(e);
            var hasImage = TryObtenerRutaImagenDesdeDrop(e, out _);
            AplicarEfectoDrop(e, variante, hasImage);
        }

        private static void AplicarEfectoDrop(DragEventArgs e, Variante? variante, bool hasImage)
        {
            // Copy is offered only when the pointer is over a variant row and the data holds an
            // existing file with an accepted image extension.
            e.Effects = variante != null && hasImage ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handled is set first so no inner control also processes the drop. The target row is
        /// selected before the image is saved.
        /// </summary>
        private async void GridVariantes_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Clears the drag key so a new drag of the same file over the same row counts as new.
            _lastDragDebugKey = null;

            var variante = ObtenerVarianteDesdeDrop(e);
            var hasImage = TryObtenerRutaImagenDesdeDrop(e, out var sourcePath);
            if (variante == null || !hasImage)
            {
                return;
            }

            SeleccionarVariante(variante);
            await GuardarImagenVarianteAsync(variante, sourcePath);
        }

        /// <summary>
        /// Finds the row under a drop in up to three ways. First it hit-tests at the pointer, then
        /// it walks up from the event's original source, and finally it checks the pointer against
        /// the bounds of each realized row.
        /// </summary>
        private Variante? ObtenerVarianteDesdeDrop(DragEventArgs e)
        {
            var point = e.GetPosition(gridVariantes);
            var rowFromHitTest = (gridVariantes.InputHitTest(point) as DependencyObject)?.FindAncestor<DataGridRow>();
            if (rowFromHitTest?.Item is Variante hitTestVariant)
            {
                return hitTestVariant;
            }

            var rowFromOriginalSource = (e.OriginalSource as DependencyObject)?.FindAncestor<DataGridRow>();
            if (rowFromOriginalSource?.Item is Variante originalVariant)
            {
                return originalVariant;
            }

            // Fallback scan. Rows without a generated container, such as virtualized ones off
            // screen, are skipped because ContainerFromItem gives no DataGridRow for them.
            foreach (var item in gridVariantes.Items)
            {
                if (gridVariantes.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row)
                    continue;

                var rowPoint = e.GetPosition(row);
                // The pointer is measured in each row's own coordinates, so any point with 0 ≤ X ≤
                // width and 0 ≤ Y ≤ height lies inside that row.
                if (rowPoint.X >= 0 && rowPoint.X <= row.ActualWidth && rowPoint.Y >= 0 && rowPoint.Y <= row.ActualHeight)
                    return row.Item as Variante;
            }

            return null;
        }

        /// <summary>
        /// Adds a row that starts with quantity 1 and the template's costs and sale prices, but
        /// with both custom flags off. It then opens the first column's combo for typing.
        /// </summary>
        private void BtnAgregarVariante_Click(object sender, RoutedEventArgs e)
        {
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
            var nuevaVariante = new Variante
            {
                Atributo1Nombre = Atributo1Nombre,
                Atributo2Nombre = Atributo2Nombre,
                Cantidad = 1m,
                Precio = _defaultVariantValues.Precio,
                PrecioUnitario = _defaultVariantValues.PrecioUnitario,
                PrecioVenta = _defaultVariantValues.PrecioVenta,
                PrecioVenta2 = _defaultVariantValues.PrecioVenta2,
                PrecioVenta3 = _defaultVariantValues.PrecioVenta3,
                PrecioVenta4 = _defaultVariantValues.PrecioVenta4,
                PrecioVenta5 = _defaultVariantValues.PrecioVenta5,
                TieneCostoPersonalizado = false,
                TienePrecioVentaPersonalizado = false
            };
            // Subscribed before insertion so the first Talle or Color edit already triggers the
            // image lookup.
            nuevaVariante.PropertyChanged += Variante_PropertyChanged;
            ActualizarPreviewImagenVariante(nuevaVariante);
            Variantes.Add(nuevaVariante);
            gridVariantes.SelectedItem = nuevaVariante;
            gridVariantes.ScrollIntoView(nuevaVariante, gridVariantes.Columns[0]);
            // Forces layout so the new row's cell content exists. Without it GetCellContent can
            // return nothing and the focus step is skipped.
            gridVariantes.UpdateLayout();

            // Foco en Talle + abrir dropdown
            var cellContent = gridVariantes.Columns[0].GetCellContent(nuevaVariante);
            // Focus only happens when the first column's content is a ComboBox. Any other content
            // is left alone.
            if (cellContent is ComboBox combo)
            {
                combo.Focus();
                combo.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Removes the row whose button was clicked. The row's tracked image file is not deleted
        /// here; Aceptar_Click deletes it as unreferenced, and OnClosed deletes it on cancel.
        /// </summary>
        private void EliminarVariante_Click(object sender, RoutedEventArgs e)
        {
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
            if (sender is FrameworkElement btn && btn.DataContext is Variante variante)
            {
                // The index is taken before removal so the row that slides into that position can
                // be selected next.
                var index = Variantes.IndexOf(variante);
                variante.PropertyChanged -= Variante_PropertyChanged;
                // Forgets the autofill mark so the set does not hold on to a removed row.
                _autoFilledVariantImages.Remove(variante);
                Variantes.Remove(variante);

                if (ReferenceEquals(SelectedVariante, variante))
                {
                    // Example with three rows: deleting index 0 selects the former second row, now
                    // at index 0. Deleting index 2 finds nothing at 2 and falls back to the last
                    // row. Deleting the only row selects null.
                    SelectedVariante = Variantes.ElementAtOrDefault(index) ?? Variantes.LastOrDefault();
                    gridVariantes.SelectedItem = SelectedVariante;
                }
            }
        }

        private void ChkCostoPersonalizado_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes raised while the panel is being rebound, and clicks with no selected
            // row.
            if (_updatingSelectionUi || SelectedVariante == null)
            {
                return;
            }

            // Turning the override on resets the variant's cost and unit cost to the template,
            // discarding any earlier custom values. Turning it off keeps the numbers but clears
            // the flag.
            SelectedVariante.TieneCostoPersonalizado = chkCostoPersonalizado.IsChecked == true;
            if (chkCostoPersonalizado.IsChecked == true)
            {
                SelectedVariante.Precio = _defaultVariantValues.Precio;
                SelectedVariante.PrecioUnitario = _defaultVariantValues.PrecioUnitario;
            }

            ActualizarVisibilidadPersonalizaciones();
        }

        /// <summary>
        /// Same pattern as ChkCostoPersonalizado_Changed for the five sale-price slots.
        /// </summary>
        private void ChkVentaPersonalizada_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingSelectionUi || SelectedVariante == null)
            {
                return;
            }

            SelectedVariante.TienePrecioVentaPersonalizado = chkVentaPersonalizada.IsChecked == true;
            if (chkVentaPersonalizada.IsChecked == true)
            {
                SelectedVariante.PrecioVenta = _defaultVariantValues.PrecioVenta;
                SelectedVariante.PrecioVenta2 = _defaultVariantValues.PrecioVenta2;
                SelectedVariante.PrecioVenta3 = _defaultVariantValues.PrecioVenta3;
                SelectedVariante.PrecioVenta4 = _defaultVariantValues.PrecioVenta4;
                SelectedVariante.PrecioVenta5 = _defaultVariantValues.PrecioVenta5;
            }

            ActualizarVisibilidadPersonalizaciones();
        }

        /// <summary>
        /// Checks a keystroke against the text the box would hold after typing. Example: text "12"
        /// with "2" selected and "5" typed gives candidate "15". The key is blocked unless that
        /// candidate parses and is at least zero.
        /// </summary>
        private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            // The character filter runs first, so a minus sign or a letter is rejected before any
            // parsing.
            if (!EsEntradaDecimalPermitida(e.Text))
            {
                e.Handled = true;
                return;
            }

            // The selection is replaced before inserting, matching what the TextBox itself does
            // with typed text.
            var candidato = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
            candidato = candidato.Insert(tb.SelectionStart, e.Text);
            var permitido = NumberParsingHelper.TryParseDecimalFlexible(candidato, out var valor) && valor >= 0;
            e.Handled = !permitido;
        }

        /// <summary>
        /// Applies the PreviewTextInput rule to pasted text. Any non-text data and any text with
        /// other characters cancel the paste.
        /// </summary>
        private void Decimal_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                e.CancelCommand();
                return;
            }

            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var texto = (string)e.DataObject.GetData(typeof(string));
            if (!EsEntradaDecimalPermitida(texto))
            {
                e.CancelCommand();
                return;
            }

            var candidato = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
            candidato = candidato.Insert(tb.SelectionStart, texto);

            var permitido = NumberParsingHelper.TryParseDecimalFlexible(candidato, out var valor) && valor >= 0;
            if (!permitido)
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Accepts empty input and input made only of digits, '.' and ','. char.IsDigit also
        /// accepts non-ASCII Unicode digits.
        /// </summary>
        private static bool EsEntradaDecimalPermitida(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return true;
            }

            return texto.All(ch => char.IsDigit(ch) || ch == '.' || ch == ',');
        }

        /// <summary>
        /// Enables single-click editing: the first click on an editable cell selects the row, makes
        /// the cell current and starts editing. Cells already editing or read-only keep the normal
        /// click behavior.
        /// </summary>
        private void VariantesEditableCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridCell cell || cell.IsEditing || cell.IsReadOnly)
            {
                return;
            }

            if (cell.DataContext == null)
            {
                return;
            }

            var itemsControl = ItemsControl.ItemsControlFromItemContainer(cell);
            if (itemsControl is not DataGrid grid)
            {
                return;
            }

            // The click is marked handled, and the editing steps are queued at Background priority
            // so they run after the current input processing finishes.
            e.Handled = true;
            cell.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    grid.SelectedItem = cell.DataContext;
                    grid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
                    cell.Focus();
                    grid.BeginEdit();
                }
                catch (System.Exception)
                {
                    // If any step throws, the edit is cancelled so the grid is not left half in
                    // edit mode.
                    grid.CancelEdit();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void VariantesInlineTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click into an unfocused inline box only focuses it, so GotKeyboardFocus
            // can select all the text rather than the click placing the caret.
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        private void VariantesInlineTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Covers a box that already holds focus when it is created, so its text is selected as
        /// well.
        /// </summary>
        private void VariantesInlineTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.IsKeyboardFocusWithin)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Stores the value being edited so CellEditEnding can restore it when the new input is
        /// rejected. Other columns are not tracked.
        /// </summary>
        private void GridVariantes_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Guardar el valor original de cantidad o stock mínimo para revertir si la edición es inválida
            if (e.Column == colCantidad)
            {
                if (e.Row.Item is Variante variante)
                {
                    _cantidadOriginal = variante.Cantidad;
                }
            }
            else if (e.Column == colStockMinimo)
            {
                if (e.Row.Item is Variante variante)
                {
                    _stockMinimoOriginal = variante.StockMinimo;
                }
            }
        }

        /// <summary>
        /// Both numeric columns use the same TextBox finder. Focus and select-all are deferred to
        /// Background priority so they run after the grid has finished building the editor.
        /// </summary>
        private void GridVariantes_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            var campoTexto = e.Column == colCantidad ? FindCantidadEditor(e.EditingElement) :
                              e.Column == colStockMinimo ? FindCantidadEditor(e.EditingElement) : null;
            if (campoTexto == null)
            {
                return;
            }

            campoTexto.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                campoTexto.Focus();
                campoTexto.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Parses and stores Cantidad or StockMinimo from the editor. A cancelled edit or a
        /// non-Variante row is ignored.
        /// </summary>
        private void GridVariantes_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel || e.Row.Item is not Variante variante)
            {
                return;
            }

            if (e.Column == colCantidad)
            {
                var editor = FindCantidadEditor(e.EditingElement);
                if (!TryObtenerCantidadEditada(variante, editor, out var cantidad))
                {
                    // Setting e.Cancel keeps the cell in edit mode after the helper has already
                    // restored the original value and warned.
                    e.Cancel = true;
                    return;
                }

                // The parsed quantity goes through PesoHelper.AjustarAPeso before it is stored.
                // The editor is then rewritten in the display format, so the user sees the stored
                // value.
                cantidad = PesoHelper.AjustarAPeso(cantidad);
                variante.Cantidad = cantidad;
                if (editor != null)
                {
                    editor.Text = FormatearCantidadEditable(cantidad);
                }
            }
            else if (e.Column == colStockMinimo)
            {
                var editor = FindCantidadEditor(e.EditingElement);
                if (!TryObtenerStockMinimoEditado(variante, editor, out var stockMinimo))
                {
                    e.Cancel = true;
                    return;
                }

                // An empty editor stores null, meaning no minimum stock.
                variante.StockMinimo = stockMinimo;
                if (editor != null)
                {
                    editor.Text = stockMinimo.HasValue ? FormatearCantidadEditable(stockMinimo.Value) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Reuses the quantity rule, so minimum stock accepts the same characters and must stay at
        /// least zero.
        /// </summary>
        private void StockMinimoEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            e.Handled = !EsEntradaCantidadPermitida(tb, e.Text);
        }

        private void StockMinimoEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb || !e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var texto = (string)e.DataObject.GetData(typeof(string));
            if (!EsEntradaCantidadPermitida(tb, texto))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Leaving the box commits the edit, which runs CellEditEnding validation right away.
        /// </summary>
        private void StockMinimoEditTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Reads the minimum stock from the editor. Empty text yields null and succeeds; unparsable
        /// or negative text restores the original, warns and fails.
        /// </summary>
        private bool TryObtenerStockMinimoEditado(Variante variante, TextBox? tb, out decimal? stockMinimo)
        {
            stockMinimo = variante.StockMinimo;
            // Without a located editor, only the value already on the variant is checked.
            if (tb == null)
            {
                if (stockMinimo.HasValue && stockMinimo.Value < 0)
                {
                    RestaurarStockMinimoOriginal(variante, tb);
                    CustomMessageBox.Show("Stock mínimo inválido.", "Edición inválida",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                return true;
            }

            var texto = tb.Text;
            if (string.IsNullOrWhiteSpace(texto))
            {
                stockMinimo = null;
                return true;
            }

            if (!NumberParsingHelper.TryParseCantidad(texto, out var value) || value < 0)
            {
                RestaurarStockMinimoOriginal(variante, tb);
                CustomMessageBox.Show("Stock mínimo inválido. Usá un número mayor o igual a cero o dejalo vacío.", "Edición inválida",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            stockMinimo = value;
            return true;
        }

        /// <summary>
        /// Writes back the value captured at BeginningEdit, to both the model and the visible text.
        /// </summary>
        private void RestaurarStockMinimoOriginal(Variante variante, TextBox? tb)
        {
            variante.StockMinimo = _stockMinimoOriginal;
            if (tb != null)
            {
                tb.Text = _stockMinimoOriginal.HasValue
                    ? FormatearCantidadEditable(_stockMinimoOriginal.Value)
                    : string.Empty;
            }
        }

        /// <summary>
        /// Blocks keystrokes that would turn the quantity text into something non-numeric or
        /// negative.
        /// </summary>
        private void CantidadEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            e.Handled = !EsEntradaCantidadPermitida(tb, e.Text);
        }

        private void CantidadEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb || !e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            string texto = (string)e.DataObject.GetData(typeof(string));
            if (!EsEntradaCantidadPermitida(tb, texto))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Leaving the quantity box commits the cell and row, so validation runs without pressing
        /// Enter.
        /// </summary>
        private void CantidadEditTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            gridVariantes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridVariantes.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Unlike minimum stock, an empty quantity is rejected. The validity rule depends on
        /// whether the row is already saved, as in Aceptar_Click.
        /// </summary>
        private bool TryObtenerCantidadEditada(Variante variante, TextBox? tb, out decimal cantidad)
        {
            cantidad = variante.Cantidad;
            if (tb == null)
            {
                // Without an editor, the value already on the variant is checked with the same
                // rule.
                if (!VariantesDialogRules.CantidadEsValida(cantidad, variante.Id > 0))
                {
                    RestaurarCantidadOriginal(variante, tb);
                    CustomMessageBox.Show("Cantidad inválida.", "Edición inválida",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                return true;
            }

            var texto = tb.Text;
            if (string.IsNullOrWhiteSpace(texto))
            {
                RestaurarCantidadOriginal(variante, tb);
                CustomMessageBox.Show("Ingresá una cantidad.", "Edición inválida",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!NumberParsingHelper.TryParseCantidad(texto, out var value) ||
                !VariantesDialogRules.CantidadEsValida(value, variante.Id > 0))
            {
                RestaurarCantidadOriginal(variante, tb);
                CustomMessageBox.Show("Cantidad inválida.", "Edición inválida",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            cantidad = value;
            return true;
        }

        /// <summary>
        /// Restores both the model and the editor text to the value captured when editing began.
        /// </summary>
        private void RestaurarCantidadOriginal(Variante variante, TextBox? tb)
        {
            variante.Cantidad = _cantidadOriginal;
            if (tb != null)
            {
                tb.Text = FormatearCantidadEditable(_cantidadOriginal);
            }
        }

        /// <summary>
        /// Checks the text as it would read after inserting the input over the selection.
        /// Whitespace-only results are allowed so the user can clear the box and retype. Example:
        /// "1.5" fully selected and "2" typed gives "2", which is accepted.
        /// </summary>
        private static bool EsEntradaCantidadPermitida(TextBox tb, string entrada)
        {
            if (string.IsNullOrEmpty(entrada))
            {
                return true;
            }

            if (entrada.Any(ch => !char.IsDigit(ch) && ch != '.' && ch != ','))
            {
                return false;
            }

            var candidataTexto = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
            candidataTexto = candidataTexto.Insert(tb.SelectionStart, entrada);
            if (string.IsNullOrWhiteSpace(candidataTexto))
            {
                return true;
            }

            return NumberParsingHelper.TryParseCantidad(candidataTexto, out var valor) && valor >= 0;
        }

        /// <summary>
        /// Groups thousands and keeps at most three decimals. Example: 1234.5678 becomes
        /// "1,234.568" under en-US, and 5 becomes "5". The current culture picks the separators.
        /// </summary>
        private static string FormatearCantidadEditable(decimal cantidad, CultureInfo? culture = null)
            => cantidad.ToString("#,##0.###", culture ?? CultureInfo.CurrentCulture);

        /// <summary>
        /// The editing element is either the TextBox itself or a template root that contains one.
        /// In the second case the first TextBox descendant is used.
        /// </summary>
        private static TextBox? FindCantidadEditor(object editingElement)
        {
            if (editingElement is TextBox textBox)
            {
                return textBox;
            }

            return editingElement is FrameworkElement root
                ? VisualTreeHelpers.FindDescendant<TextBox>(root)
                : null;
        }

        /// <summary>
        /// Runs from a context menu on a combo item. It walks from MenuItem to ContextMenu to
        /// ComboBoxItem to ComboBox, and the combo's Tag decides which list loses the value.
        /// Nothing happens if the combo cannot be found.
        /// </summary>
        private void EliminarSugerencia_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.DataContext is string value)
            {
                var cm = mi.Parent as ContextMenu;
                var cbi = cm?.PlacementTarget as ComboBoxItem;
                var combo = cbi != null
                                ? ItemsControl.ItemsControlFromItemContainer(cbi) as ComboBox
                                : null;

                if (combo != null)
                {
                    // El combo tiene Tag = "Talle" o Tag = "Color" en el XAML
                    if ((combo.Tag as string) == "Talle")
                    {
                        // The value is recorded as removed only if it was actually in the list.
                        // The change is saved at once, whether or not the dialog is accepted.
                        if (TallesSugeridos.Remove(value))
                            removedTalles.Add(value);
                    }
                    else if ((combo.Tag as string) == "Color")
                    {
                        if (ColoresSugeridos.Remove(value))
                            removedColores.Add(value);
                    }

                    // No hace falta Items.Refresh(), la colección es ObservableCollection
                    SaveSuggestionLists();
                }
            }
        }

        /// <summary>
        /// Adds every non-blank Talle and Color in use that is not already listed and was not
        /// removed in this session. Matching is exact and case-sensitive, so "M" and "m" count as
        /// two entries.
        /// </summary>
        private void AddNewSuggestions()
        {
            foreach (var v in Variantes)
            {
                if (!string.IsNullOrWhiteSpace(v.Talle) &&
                    !TallesSugeridos.Contains(v.Talle) &&
                    !removedTalles.Contains(v.Talle))
                {
                    TallesSugeridos.Add(v.Talle);
                }

                if (!string.IsNullOrWhiteSpace(v.Color) &&
                    !ColoresSugeridos.Contains(v.Color) &&
                    !removedColores.Contains(v.Color))
                {
                    ColoresSugeridos.Add(v.Color);
                }
            }

            SaveSuggestionLists();
        }

        private void SaveSuggestionLists()
        {
            VariantSuggestionSettingsHelper.SaveTalles(TallesSugeridos);
            VariantSuggestionSettingsHelper.SaveColores(ColoresSugeridos);
        }

        // NUEVO MÉTODO: guardar las referencias a cada TextBlock y Panel de headers/listas de precio
        private void InicializarListasPrecioUi()
        {
            // Maps price-list Ids 1 to 5 to their header text and panel. Lists with any other Id
            // have no slot and are never shown.
            _listasPrecioUi = new Dictionary<int, ListaPrecioUi>
            {
                [1] = new ListaPrecioUi { Header = txtListaPrecio1Header, Panel = panelListaPrecio1 },
                [2] = new ListaPrecioUi { Header = txtListaPrecio2Header, Panel = panelListaPrecio2 },
                [3] = new ListaPrecioUi { Header = txtListaPrecio3Header, Panel = panelListaPrecio3 },
                [4] = new ListaPrecioUi { Header = txtListaPrecio4Header, Panel = panelListaPrecio4 },
                [5] = new ListaPrecioUi { Header = txtListaPrecio5Header, Panel = panelListaPrecio5 }
            };
        }

        /// <summary>
        /// Each slot is shown only when its Id is among the active lists. Its header is built from
        /// that list, and slots without an active list are collapsed.
        /// </summary>
        private void ConfigurarListasPrecioActivas()
        {
            if (_listasPrecioUi == null)
            {
                return;
            }

            foreach (var kvp in _listasPrecioUi)
            {
                var esVisible = _listasActivas.TryGetValue(kvp.Key, out var lista) && lista.Activa;
                kvp.Value.Panel.Visibility = esVisible ? Visibility.Visible : Visibility.Collapsed;

                if (esVisible && lista != null)
                {
                    kvp.Value.Header.Text = PrecioListaHelper.BuildPrecioHeader("Precio Unit. Venta", lista);
                }
            }
        }

        /// <summary>
        /// Rebinds the side panel to the selected variant. The flag stays set throughout, so
        /// checkbox events raised by the new binding do not copy template prices. It is cleared on
        /// both exit paths.
        /// </summary>
        private void ActualizarPanelVarianteSeleccionada()
        {
            _updatingSelectionUi = true;
            panelVariantEditors.DataContext = SelectedVariante;

            if (SelectedVariante == null)
            {
                panelConfiguracionVariante.Visibility = Visibility.Collapsed;
                txtVarianteSeleccionada.Text = "Seleccioná una variante para configurar excepciones.";
                _updatingSelectionUi = false;
                return;
            }

            panelConfiguracionVariante.Visibility = Visibility.Visible;
            // The summary combines the attribute labels with the row's Talle and Color.
            txtVarianteSeleccionada.Text = "Variante seleccionada: " + VariantModeHelper.GetVariantSummary(_atributo1Label, SelectedVariante.Talle, _atributo2Label, SelectedVariante.Color);
            ActualizarVisibilidadPersonalizaciones();
            _updatingSelectionUi = false;
        }

        /// <summary>
        /// Each override panel is visible only when the selected variant has that override enabled.
        /// With no selection, both collapse.
        /// </summary>
        private void ActualizarVisibilidadPersonalizaciones()
        {
            panelCostoPersonalizado.Visibility = SelectedVariante?.TieneCostoPersonalizado == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            panelVentaPersonalizada.Visibility = SelectedVariante?.TienePrecioVentaPersonalizado == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Takes the variant from the button's row, or the current selection if the sender has
        /// none. It selects that variant and saves the chosen file as its image.
        /// </summary>
        private async void BtnCargarImagenVariante_Click(object sender, RoutedEventArgs e)
        {
            var variante = ObtenerVarianteDesdeSender(sender);
            if (variante == null)
            {
                return;
            }

            SeleccionarVariante(variante);

            // The allowed extensions match EsArchivoImagenValido, so picked and dropped files
            // follow the same rule.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imagen|*.webp;*.png;*.jpg;*.jpeg;*.bmp"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            await GuardarImagenVarianteAsync(variante, dlg.FileName);
        }

        /// <summary>
        /// Converts the source to a WebP at most 600 pixels wide. In cloud mode it uploads that
        /// file and stores its URL and key; otherwise it stores a local path. Either way the image
        /// counts as user-chosen, so autofill will not replace it.
        /// </summary>
        private async Task GuardarImagenVarianteAsync(Variante variante, string sourcePath)
        {
            try
            {
                string uploadName;
                if (_isCloudMode)
                {
                    // Cloud mode without a configured service only warns, and the variant keeps
                    // its previous image.
                    if (_cloudImageService == null || !_cloudImageService.IsConfigured)
                    {
                        CustomMessageBox.Show("Configurá el endpoint de firma para subir imágenes en modo Nube.",
                            "Imagen de variante", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // A unique temporary name keeps concurrent or repeated conversions from
                    // sharing a file.
                    var tempFile = Path.Combine(Path.GetTempPath(), $"prirato_variante_{Guid.NewGuid():N}.webp");
                    uploadName = BuildVariantImageFileName(variante, sourcePath);
                    await ImageHelper.SaveResizedImageAsync(sourcePath, tempFile, maxWidth: 600);
                    // A missing output file becomes an exception whose message mentions WebP,
                    // which the second catch branch turns into a friendlier warning.
                    if (!File.Exists(tempFile))
                    {
                        throw new InvalidOperationException("No se pudo convertir la imagen a WebP.");
                    }

                    var uploadResult = await _cloudImageService.UploadImageAsync(tempFile, uploadName);
                    // The temporary file is deleted once the upload returns, and any error during
                    // that cleanup is ignored.
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }

                    // A null upload result leaves the variant's image unchanged, with no message
                    // shown.
                    if (uploadResult != null)
                    {
                        variante.ImagenUrl = uploadResult.FileUrl;
                        variante.ImagenKey = uploadResult.Key;
                        variante.ImagenPath = null;
                        variante.ImagenEliminadaManual = false;
                        _autoFilledVariantImages.Remove(variante);
                    }
                }
                else
                {
                    uploadName = GenerarPathImagenVariante(variante, sourcePath);
                    // The file is tracked only if it did not exist before the conversion, so a
                    // pre-existing file is never deleted by session cleanup.
                    var destExistia = File.Exists(uploadName);
                    await ImageHelper.SaveResizedImageAsync(sourcePath, uploadName, maxWidth: 600);
                    if (!File.Exists(uploadName))
                    {
                        throw new InvalidOperationException("No se pudo convertir la imagen a WebP.");
                    }

                    if (!destExistia && !_archivosCreados.Contains(uploadName, StringComparer.OrdinalIgnoreCase))
                        _archivosCreados.Add(uploadName);

                    variante.ImagenPath = uploadName;
                    variante.ImagenUrl = null;
                    variante.ImagenKey = null;
                    variante.ImagenEliminadaManual = false;
                    _autoFilledVariantImages.Remove(variante);
                }

                // The final bitmap is loaded first. Refrescar then sets the synchronous preview,
                // and the loaded bitmap replaces its image.
                var bitmap = await ProductThumbnailConverter.ResolveAsync(variante.ImagenUrl, variante.ImagenPath);
                RefrescarPreviewImagenVariante(variante);
                variante.ImagenPreviewSource = bitmap;
            }
            catch (Exception ex)
            {
                // Decode errors show their own message, WebP conversion failures a fixed hint, and
                // anything else a generic error that includes the exception text.
                if (ex is ImageDecodeException)
                {
                    CustomMessageBox.Show(ex.Message, "Imagen de variante", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (ex is InvalidOperationException && ex.Message.IndexOf("webp", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    CustomMessageBox.Show(
                        "No se pudo convertir la imagen a formato WebP. Probá con otra imagen (JPG o PNG) o reducí el tamaño.",
                        "Imagen de variante", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    CustomMessageBox.Show(
                        "Error al guardar la imagen de la variante: " + ex.Message,
                        "Imagen de variante", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Only file drops are considered, and only the first existing file with an accepted
        /// extension is used. Example: dropping a.txt, b.png and c.jpg picks b.png.
        /// </summary>
        private static bool TryObtenerRutaImagenDesdeDrop(DragEventArgs e, out string sourcePath)
        {
            sourcePath = string.Empty;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
                e.Data.GetData(DataFormats.FileDrop) is not string[] files)
            {
                return false;
            }

            sourcePath = files.FirstOrDefault(EsArchivoImagenValido) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(sourcePath);
        }

        /// <summary>
        /// The file must exist and end in .webp, .png, .jpg, .jpeg or .bmp, compared
        /// case-insensitively.
        /// </summary>
        private static bool EsArchivoImagenValido(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            var extension = Path.GetExtension(path);
            return extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the row's image and marks it as manually removed. That mark stops autofill and
        /// makes the preview show the placeholder instead of the product's default image.
        /// </summary>
        private void BtnQuitarImagenVariante_Click(object sender, RoutedEventArgs e)
        {
            var variante = ObtenerVarianteDesdeSender(sender);
            if (variante == null)
            {
                return;
            }

            SeleccionarVariante(variante);

            // Si la imagen fue copiada en esta sesión y nunca se guardó, se puede borrar.
            var previa = variante.ImagenPath;
            variante.ImagenPath = null;
            variante.ImagenUrl = null;
            variante.ImagenKey = null;
            variante.ImagenEliminadaManual = true;

            // Only a file this session created is deleted. Images that existed before are left on
            // disk.
            if (!string.IsNullOrWhiteSpace(previa) && _archivosCreados.Contains(previa, StringComparer.OrdinalIgnoreCase))
                BorrarArchivosCreados(new[] { previa });

            _autoFilledVariantImages.Remove(variante);
            RefrescarPreviewImagenVariante(variante);
        }

        /// <summary>
        /// Falls back to the selected variant when the sender is not bound to a row, for example a
        /// button in the side panel.
        /// </summary>
        private Variante? ObtenerVarianteDesdeSender(object sender)
        {
            if (sender is FrameworkElement element && element.DataContext is Variante variante)
            {
                return variante;
            }

            return SelectedVariante;
        }

        /// <summary>
        /// Sets the property and the grid selection. The grid's SelectionChanged then sets the same
        /// instance again, which the setter ignores.
        /// </summary>
        private void SeleccionarVariante(Variante variante)
        {
            SelectedVariante = variante;
            gridVariantes.SelectedItem = variante;
        }

        /// <summary>
        /// Picks the preview in priority order. A manual removal shows the placeholder; otherwise
        /// the variant's URL wins over its path, and failing both the product's default image is
        /// used. For the default image, the URL also wins and the path is used only when the URL is
        /// blank.
        /// </summary>
        private void ActualizarPreviewImagenVariante(Variante variante)
        {
            if (variante.ImagenEliminadaManual)
            {
                variante.ImagenPreviewUrl = null;
                variante.ImagenPreviewPath = null;
                variante.ImagenPreviewSource = ProductThumbnailConverter.PlaceholderImage;
                return;
            }

            if (!string.IsNullOrWhiteSpace(variante.ImagenUrl))
            {
                variante.ImagenPreviewUrl = variante.ImagenUrl;
                variante.ImagenPreviewPath = null;
                variante.ImagenPreviewSource = ProductThumbnailConverter.ResolveSync(variante.ImagenPreviewUrl, null);
                return;
            }

            if (!string.IsNullOrWhiteSpace(variante.ImagenPath))
            {
                variante.ImagenPreviewUrl = null;
                variante.ImagenPreviewPath = variante.ImagenPath;
                variante.ImagenPreviewSource = ProductThumbnailConverter.ResolveSync(null, variante.ImagenPreviewPath);
                return;
            }

            variante.ImagenPreviewUrl = _defaultImageUrl;
            variante.ImagenPreviewPath = string.IsNullOrWhiteSpace(_defaultImageUrl) ? _defaultImagePath : null;
            variante.ImagenPreviewSource = ProductThumbnailConverter.ResolveSync(variante.ImagenPreviewUrl, variante.ImagenPreviewPath);
        }

        /// <summary>
        /// Clears the three preview properties, then recomputes them from the variant's current
        /// image fields.
        /// </summary>
        private void RefrescarPreviewImagenVariante(Variante variante)
        {
            variante.ImagenPreviewUrl = null;
            variante.ImagenPreviewPath = null;
            variante.ImagenPreviewSource = null;
            ActualizarPreviewImagenVariante(variante);
        }

        /// <summary>
        /// Only changes to Talle, Color or CodigoBarra trigger a lookup. Each such change starts
        /// its own lookup, and earlier ones are not cancelled.
        /// </summary>
        private async void Variante_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not Variante variante)
            {
                return;
            }

            if (!string.Equals(e.PropertyName, nameof(Variante.Talle), StringComparison.Ordinal)
                && !string.Equals(e.PropertyName, nameof(Variante.Color), StringComparison.Ordinal)
                && !string.Equals(e.PropertyName, nameof(Variante.CodigoBarra), StringComparison.Ordinal))
            {
                return;
            }

            await TryAutocompletarImagenExistenteAsync(variante);
        }

        /// <summary>
        /// Si en la base ya hay un producto con el mismo código de barras y los mismos
        /// atributos que la variante (talle/color), copia su imagen a la variante. Solo
        /// se aplica cuando la variante no tiene imagen propia (o la que tiene fue
        /// autocompletada) y no fue retirada manualmente. Si no hay coincidencia, quita
        /// la imagen autocompletada.
        /// </summary>
        private async System.Threading.Tasks.Task TryAutocompletarImagenExistenteAsync(Variante variante)
        {
            // The lookup code comes from VariantBarcodeRules, which combines the variant's code
            // with the parent code. Nothing is looked up without a database, without a code, or
            // after a manual removal.
            var codigo = VariantBarcodeRules.ResolveChildCode(variante.CodigoBarra, _codigoBarra);
            if (_dbHelper == null || string.IsNullOrWhiteSpace(codigo) || variante.ImagenEliminadaManual)
            {
                return;
            }

            var talle = (variante.Talle ?? string.Empty).Trim();
            var color = (variante.Color ?? string.Empty).Trim();
            var tieneImagenPropia = !string.IsNullOrWhiteSpace(variante.ImagenUrl) || !string.IsNullOrWhiteSpace(variante.ImagenPath);
            // A user-chosen image is never overwritten. Only rows with no image or an autofilled
            // one continue.
            if (!_autoFilledVariantImages.Contains(variante) && tieneImagenPropia)
            {
                return;
            }

            // Both attributes must be non-blank before matching. Clearing either one also drops an
            // earlier autofilled image.
            if (string.IsNullOrWhiteSpace(talle) || string.IsNullOrWhiteSpace(color))
            {
                // Sin talle y color completos no se busca coincidencia: se quita
                // la imagen que se hubiera autocompletado antes.
                if (_autoFilledVariantImages.Contains(variante))
                {
                    variante.ImagenPath = null;
                    variante.ImagenUrl = null;
                    variante.ImagenKey = null;
                    _autoFilledVariantImages.Remove(variante);
                    RefrescarPreviewImagenVariante(variante);
                }
                return;
            }

            // Finds the newest product (highest Id) with the same barcode, Talle and Color that
            // has a path or a URL. Null attributes in the table compare as empty strings, and the
            // values are passed as parameters.
            var filas = await _dbHelper.QueryAsync<(string? ImagenPath, string? ImagenUrl, string? ImagenKey)>(
                @"SELECT ImagenPath, ImagenUrl, ImagenKey
                                 FROM Productos
                                 WHERE CodigoBarra = @CodigoBarra
                                   AND COALESCE(Talle,'') = @Talle
                                   AND COALESCE(Color,'') = @Color
                                   AND (COALESCE(ImagenPath,'') <> '' OR COALESCE(ImagenUrl,'') <> '')
                                 ORDER BY Id DESC
                                 LIMIT 1",
                new { CodigoBarra = codigo, Talle = talle, Color = color });

            // With no row, FirstOrDefault returns the all-null default tuple. Both that case and a
            // row with blank path and URL count as no match.
            var hit = filas.FirstOrDefault();
            if ((hit.ImagenPath == null && hit.ImagenUrl == null && hit.ImagenKey == null)
                || (string.IsNullOrWhiteSpace(hit.ImagenPath) && string.IsNullOrWhiteSpace(hit.ImagenUrl)))
            {
                if (_autoFilledVariantImages.Contains(variante))
                {
                    variante.ImagenPath = null;
                    variante.ImagenUrl = null;
                    variante.ImagenKey = null;
                    _autoFilledVariantImages.Remove(variante);
                    RefrescarPreviewImagenVariante(variante);
                }
                return;
            }

            // A URL is preferred; the path is kept only when the match has no URL. The key is
            // copied as found.
            var imagenPath = ResolveImagenPath(hit.ImagenPath);
            variante.ImagenUrl = string.IsNullOrWhiteSpace(hit.ImagenUrl) ? null : hit.ImagenUrl;
            variante.ImagenPath = string.IsNullOrWhiteSpace(variante.ImagenUrl) ? imagenPath : null;
            variante.ImagenKey = hit.ImagenKey;
            variante.ImagenEliminadaManual = false;
            // Marks the image as autofilled, so a later change to Talle, Color or CodigoBarra may
            // replace or clear it.
            _autoFilledVariantImages.Add(variante);

            var bitmap = await ProductThumbnailConverter.ResolveAsync(variante.ImagenUrl, variante.ImagenPath);
            RefrescarPreviewImagenVariante(variante);
            variante.ImagenPreviewSource = bitmap;
        }

        /// <summary>
        /// Returns what Producto's ImagenPath property yields after being assigned the raw value
        /// from the database, or null for blank input.
        /// </summary>
        private static string? ResolveImagenPath(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return null;
            }

            var producto = new Producto { ImagenPath = rawPath };
            return producto.ImagenPath;
        }

        /// <summary>
        /// Local destination under the product image folder, named by BuildVariantImageFileName.
        /// </summary>
        private string GenerarPathImagenVariante(Variante variante, string sourcePath)
        {
            var fileName = BuildVariantImageFileName(variante, sourcePath);
            return Path.Combine(_imagenesDir, fileName);
        }

        /// <summary>
        /// Builds source name, attributes and a random suffix. Example: source "remera.jpg" with
        /// Talle "M" and Color "Rojo" gives "remera_M_Rojo_" followed by 32 hex digits and ".webp".
        /// Blank attributes are left out, and the extension is always .webp whatever the source.
        /// </summary>
        private static string BuildVariantImageFileName(Variante variante, string sourcePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(sourcePath);
            var sufijo = string.Join("_", new[] { variante.Talle, variante.Color }
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim()));

            if (!string.IsNullOrWhiteSpace(sufijo))
            {
                fileName = $"{fileName}_{sufijo}";
            }

            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters. If nothing is left, the name falls back to "variante".
            fileName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "variante";

            return $"{fileName}_{Guid.NewGuid():N}.webp";
        }

        /// <summary>
        /// Header and panel for one price-list slot. Both are required at construction, as
        /// InicializarListasPrecioUi does.
        /// </summary>
        private sealed class ListaPrecioUi
        {
            public TextBlock Header { get; init; } = null!;
            public FrameworkElement Panel { get; init; } = null!;
        }
    }
}
