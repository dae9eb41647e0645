/*
 * Loads supplier purchase invoices from XML, PDF or image files, lets the user edit their lines,
 * and confirms them into product stock. Files arrive through the load button or by drag and drop,
 * are validated, parsed (XML locally, other formats through Gemini or as an empty invoice),
 * matched against the catalog and added to Facturas. Every add, removal or non-selection property
 * change on an invoice rewrites a local JSON history, which is read back on the first Loaded. The
 * checked invoice's lines are mirrored into SelectedFacturaItems for the detail grid. Confirmation
 * rechecks totals, duplicates, supplier and variants before saving products with stock and
 * recording the invoice in the duplicate registry.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class FacturasCompraControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved once in the constructor from the application's service provider; used for price
        /// lists, catalog matching, supplier lookups and the final stock save.
        /// </summary>
        private readonly sistemaStock.Helpers.IDatabaseHelper _db;
        private readonly sistemaStock.Services.PermissionService _permissionService;
        /// <summary>
        /// Source of the invoice grid. Its CollectionChanged handler, set in the constructor,
        /// subscribes each invoice's PropertyChanged and rewrites the history file on every add or
        /// removal unless a history restore is running.
        /// </summary>
        public ObservableCollection<sistemaStock.Models.FacturaCompra> Facturas { get; } = new();
        // Cancelled on Unloaded and replaced on the next Loaded, because the control can be
        // unloaded and shown again while lookups are still running.
        private CancellationTokenSource _associationLifetime = new();
        /// <summary>
        /// A separate collection that mirrors the selected invoice's Items. It is rebuilt in full
        /// on any change, so the detail grid keeps binding to one stable instance while the
        /// selected invoice changes underneath it.
        /// </summary>
        public ObservableCollection<sistemaStock.Models.FacturaCompraItem> SelectedFacturaItems { get; } = new();
        /// <summary>
        /// Default view over Facturas. FiltroFactura is its filter, and on the first load its sort
        /// is set to Fecha descending.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Token source of the file load that is currently running. BtnCancelar_Click cancels it,
        /// and ProcesarArchivoAsync compares it with its own source to learn whether a later load
        /// has replaced it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Computed once per control instance by a field initializer, so the account and branch
        /// used to scope the path are the ones in effect when the control is built.
        /// </summary>
        private readonly string _historialPath = BuildHistorialPath();
        /// <summary>
        /// The Items collection whose CollectionChanged is currently subscribed; kept so the
        /// handler can be detached when another invoice, or none, is selected.
        /// </summary>
        private ObservableCollection<sistemaStock.Models.FacturaCompraItem>? _selectedFacturaItemsSource;
        /// <summary>
        /// Set while RestoreFacturaSelection writes the grid's SelectedItem, so the
        /// SelectionChanged handler it triggers returns at once instead of trying to finalize edits
        /// again.
        /// </summary>
        private bool _restoringFacturaSelection;
        /// <summary>
        /// While true, the Facturas CollectionChanged handler and GuardarHistorial do nothing, so
        /// restoring N invoices does not rewrite the history file N times; CargarHistorialAsync
        /// notifies once in its finally.
        /// </summary>
        private bool _restoringHistory;
        private sistemaStock.Models.FacturaCompra? _selectedFactura;
        /// <summary>
        /// Reset at each Loaded so a load failure is shown in a message box at most once per load.
        /// </summary>
        private bool _cargarProductosErrorMostrado;
        /// <summary>
        /// Set while code changes cbMetodo, so CbMetodo_SelectionChanged skips its permission and
        /// key checks for that programmatic change.
        /// </summary>
        private bool _changingMetodo;
        public ObservableCollection<sistemaStock.Models.ListaPrecio> ListasPreciosActivas { get; } = new();
        /// <summary>
        /// Price list that the selling-price column edits and displays; starts at list 1 and is
        /// revalidated whenever the active lists are reloaded.
        /// </summary>
        private int _listaPrecioVentaId = 1;
        /// <summary>
        /// Set for the duration of FacturasCompraControl_Loaded so a second Loaded while the first
        /// is still awaiting returns immediately.
        /// </summary>
        private bool _loadingData;
        /// <summary>
        /// Marks that the one-time work (filter reset, method choice, history read, date sort) has
        /// run for this instance.
        /// </summary>
        private bool _hasInitializedData;
        // Confirmaciones registradas en esta PC (PDF + número + proveedor -> fecha).
        private readonly sistemaStock.Services.InvoiceDuplicateRegistry _duplicateRegistry
            = new(sistemaStock.Services.InvoiceDuplicateRegistry.DefaultPath());
        // Control de concurrencia de la grilla Completar: cancela la tanda en curso
        // y evita lanzar una nueva antes de que termine la anterior.
        private CancellationTokenSource? _completarCts;
        /// <summary>
        /// Holds every page path of invoices built from several files, keyed by the invoice
        /// instance. Entries disappear with the instance and are not part of the serialized
        /// history, so invoices read back from the file fall back to their single Archivo in
        /// ArchivosDe.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<sistemaStock.Models.FacturaCompra, IReadOnlyList<string>> _archivosPorFactura
            = new();
        /// <summary>
        /// Items whose PropertyChanged is subscribed to CompletarItem_PropertyChanged; kept so each
        /// rebuild can unsubscribe exactly those before subscribing the new set.
        /// </summary>
        private readonly List<sistemaStock.Models.FacturaCompraItem> _completarWatched = new();
        private const string CompletarNuevosTexto = "Completar nuevos";
        /// <summary>
        /// Upper bound on images combined into one multi-page invoice; BtnCargar_Click refuses
        /// larger selections before asking whether they are pages of the same invoice.
        /// </summary>
        private const int MaxImagenesPorFactura = 40;
        /// <summary>
        /// Coalesces bursts of item change notifications into one queued refresh of the completion
        /// button.
        /// </summary>
        private bool _completarRefreshPending;
        /// <summary>
        /// Incremented when a completion batch starts. Progress reports and the delayed text reset
        /// only touch the button when their captured version still matches, so an older batch
        /// cannot overwrite a newer one's text.
        /// </summary>
        private int _completarStatusVersion;
        // Cerrada la advertencia de recomendación de API Key de Gemini en esta sesión.
        // Es estático a propósito: persiste al navegar entre módulos mientras la app siga corriendo.
        private static bool _avisoApiKeyCerrado;
        /// <summary>
        /// Height of the products row saved when UpdateVisibilidades collapses it to zero, and
        /// restored when an invoice is selected again; starts at 2 star.
        /// </summary>
        private GridLength _alturaFilaProductos = new(2, GridUnitType.Star);
        /// <summary>
        /// Set while LimpiarFiltros_Click clears four filter controls, so each control's change
        /// event skips its own refresh and the view is refreshed once afterwards.
        /// </summary>
        private bool _clearingFilters;
        /// <summary>
        /// Written by the cancel button on the UI thread and read by the batch loop between files;
        /// a file already being processed is stopped through _cts instead.
        /// </summary>
        private volatile bool _cargaLoteCancelada;
        public IEnumerable<string> EstadosDisponibles => new[] { "Todos" }.Concat(_estados);
        public IEnumerable<string> EstadosFactura => _estados;
        private static readonly string[] _estados = new[] { "Pendiente", "Verificada", "Rechazada" };

        public FacturasCompraControl()
        {
            InitializeComponent();
            // Lets the purchase cards view veto a change of view or order when a pending grid edit
            // cannot be committed.
            purchaseCards.PrepareChange = () => TryFinalizeEdits("cambiar la vista o el orden");
            DataContext = this;
            // GetRequiredService throws if the service is not registered, so construction fails
            // rather than leaving the control half built.
            _db = App.ServiceProvider.GetRequiredService<sistemaStock.Helpers.IDatabaseHelper>();
            _permissionService = App.ServiceProvider.GetRequiredService<sistemaStock.Services.PermissionService>();
            Loaded += FacturasCompraControl_Loaded;
            // Cancels the lifetime token so price-list reads, barcode lookups and completion
            // batches started while shown stop when the control is unloaded; Loaded replaces the
            // source.
            Unloaded += (_, _) => _associationLifetime.Cancel();

            _view = CollectionViewSource.GetDefaultView(Facturas);
            // Filtering is evaluated per invoice only when the view is refreshed, which
            // SafeRefreshView does after each filter control change.
            _view.Filter = FiltroFactura;

            // Keeps invoice subscriptions in step with the collection. A Clear raises a Reset
            // event with no OldItems, which is why CargarHistorialAsync detaches handlers itself
            // before clearing.
            Facturas.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (sistemaStock.Models.FacturaCompra f in e.NewItems)
                        f.PropertyChanged += Factura_PropertyChanged;
                }

                if (e.OldItems != null)
                {
                    foreach (sistemaStock.Models.FacturaCompra f in e.OldItems)
                        f.PropertyChanged -= Factura_PropertyChanged;
                }

                // During a history restore the notifications and save below are deferred; the
                // restore's finally raises TieneFacturas and updates visibility once.
                if (_restoringHistory)
                    return;

                OnPropertyChanged(nameof(TieneFacturas));
                UpdateVisibilidades();
                // The whole collection is serialized on every add or removal, including each
                // removal made by BtnEliminar_Click.
                GuardarHistorial();
            };

            // Confirmation stays off until UpdateVisibilidades finds at least one checked invoice.
            BtnConfirmar.IsEnabled = false;
            UpdateVisibilidades();
        }

        /// <summary>
        /// The invoice whose lines are shown in the detail grid; set by selection handling, not by
        /// binding. Assigning the same reference does nothing; a new value rewires
        /// SelectedFacturaItems to its Items, and null empties them.
        /// </summary>
        public sistemaStock.Models.FacturaCompra? SelectedFactura
        {
            get => _selectedFactura;
            set
            {
                if (ReferenceEquals(_selectedFactura, value))
                    return;

                _selectedFactura = value;
                UpdateSelectedFacturaItemsSource(_selectedFactura?.Items);
                OnPropertyChanged(nameof(SelectedFactura));
            }
        }

        public bool TieneFacturas => Facturas.Count > 0;

        public bool MostrarSelectorListaPrecio => ListasPreciosActivas.Count > 1;

        public int ListaPrecioVentaId
        {
            // Solo una lista devuelta por la nube para este negocio; si vuelve
            // una clave ya quitada o todavía desconocida, se usa la lista 1.
            get => _listaPrecioVentaId;
            // Any id not among the active lists becomes 1. Example: active lists 1 and 3, value 2
            // gives next 1; if 1 is already stored, nothing changes and no notification is raised.
            set
            {
                int next = ListasPreciosActivas.Any(l => l.Id == value) ? value : 1;
                if (_listaPrecioVentaId == next)
                    return;

                _listaPrecioVentaId = next;
                ActualizarEncabezadoPrecioVenta();
                OnPropertyChanged(nameof(ListaPrecioVentaId));
            }
        }

        /// <summary>
        /// Returns early when the column is not available. The header names the chosen list only
        /// when more than one list is active; with a single list it stays plain.
        /// </summary>
        private void ActualizarEncabezadoPrecioVenta()
        {
            if (colPrecioUnitarioVenta == null)
                return;

            var lista = ListasPreciosActivas.FirstOrDefault(l => l.Id == _listaPrecioVentaId);
            colPrecioUnitarioVenta.Header = MostrarSelectorListaPrecio
                ? sistemaStock.Helpers.PrecioListaHelper.BuildPrecioHeader("Precio Unit. Venta", lista)
                : "Precio Unit. Venta";
        }

        /// <summary>
        /// Reloads the active price lists and revalidates the selected list. A read failure other
        /// than cancellation is logged and replaced by NormalizeListas(null), so the column keeps
        /// working with the default list.
        /// </summary>
        private async Task CargarListasPreciosAsync()
        {
            IReadOnlyList<sistemaStock.Models.ListaPrecio> listas;
            try
            {
                listas = sistemaStock.Helpers.PrecioListaHelper.NormalizeListas(
                    await sistemaStock.Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _db,
                        (db, ct) => db.GetListasPreciosAsync(ct),
                        "FacturasCompra.ListasPrecios",
                        _associationLifetime.Token));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ListasPrecios", "No se pudieron leer las listas de precios; se usa la lista 1.", "WARN", extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                listas = sistemaStock.Helpers.PrecioListaHelper.NormalizeListas(null);
            }

            // Only active lists are kept, ordered by Orden and then by Id for equal Orden values.
            ListasPreciosActivas.Clear();
            foreach (var lista in listas.Where(l => l.Activa).OrderBy(l => l.Orden).ThenBy(l => l.Id))
                ListasPreciosActivas.Add(lista);

            // The selector's visibility depends on the count, which just changed.
            OnPropertyChanged(nameof(MostrarSelectorListaPrecio));

            int anterior = ListaPrecioVentaId;
            // Zeroing the field forces the setter past its equality check, so the previous id is
            // revalidated against the new lists and notified. Example: previous 3, lists now 1 and
            // 2, so the setter receives 3, falls back to 1, and 1 differs from 0.
            _listaPrecioVentaId = 0;
            ListaPrecioVentaId = anterior;
            ActualizarEncabezadoPrecioVenta();
        }

        public event EventHandler? StockActualizado;
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// Page paths of an invoice: all registered pages for multi-page loads, otherwise its
        /// single Archivo, or an empty array when it has none; used to hash the files at
        /// confirmation.
        /// </summary>
        private IReadOnlyList<string> ArchivosDe(sistemaStock.Models.FacturaCompra factura)
            => _archivosPorFactura.TryGetValue(factura, out var archivos)
                ? archivos
                : string.IsNullOrWhiteSpace(factura.Archivo)
                    ? Array.Empty<string>()
                    : new[] { factura.Archivo };

        /// <summary>
        /// Two layouts: a single file under the local application-data folder when data is not
        /// scoped by branch, otherwise one file per account alias and branch. Example: alias
        /// "Mi:Cuenta", branch 2, gives
        /// .../facturas-compra/Mi_Cuenta/sucursal-2/facturascompra.json.
        /// </summary>
        private static string BuildHistorialPath()
        {
            string localRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen",
                "PRIRATO");

            if (!sistemaStock.Helpers.SucursalContextHelper.ShouldScopeOperationalDataBySucursal())
                return Path.Combine(localRoot, "facturascompra.json");

            string account = string.IsNullOrWhiteSpace(Settings.Default.CloudAlias)
                ? "cloud"
                : SanitizePathSegment(Settings.Default.CloudAlias.Trim());
            int sucursalId = sistemaStock.Helpers.SucursalContextHelper.GetScopedOperationalSucursalId();
            return Path.Combine(localRoot, "facturas-compra", account, $"sucursal-{sucursalId}", "facturascompra.json");
        }

        /// <summary>
        /// Replaces each character not allowed in a file name with '_', and uses "cloud" when the
        /// result is blank.
        /// </summary>
        private static string SanitizePathSegment(string value)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            return string.IsNullOrWhiteSpace(value) ? "cloud" : value;
        }

        /// <summary>
        /// Commits a pending new item and then a pending item edit on the view; a view that is not
        /// editable is ignored.
        /// </summary>
        private static void FinalizeEditableView(IEditableCollectionView? editable)
        {
            if (editable == null)
                return;

            if (editable.IsAddingNew)
                editable.CommitNew();

            if (editable.IsEditingItem)
                editable.CommitEdit();
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the previous Items collection to the new
        /// one, so line additions and removals on the selected invoice keep SelectedFacturaItems in
        /// step.
        /// </summary>
        private void UpdateSelectedFacturaItemsSource(ObservableCollection<sistemaStock.Models.FacturaCompraItem>? source)
        {
            if (ReferenceEquals(_selectedFacturaItemsSource, source))
                return;

            if (_selectedFacturaItemsSource != null)
            {
                _selectedFacturaItemsSource.CollectionChanged -= SelectedFacturaItemsSource_CollectionChanged;
            }

            _selectedFacturaItemsSource = source;

            if (_selectedFacturaItemsSource != null)
            {
                _selectedFacturaItemsSource.CollectionChanged += SelectedFacturaItemsSource_CollectionChanged;
            }

            RebuildSelectedFacturaItems();
        }

        /// <summary>
        /// Any change to the source, including a single added line, triggers a full rebuild rather
        /// than an incremental update.
        /// </summary>
        private void SelectedFacturaItemsSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildSelectedFacturaItems();
        }

        /// <summary>
        /// Rebuilds the mirror: unsubscribes every watched item, clears both lists, then re-adds
        /// and re-subscribes each source item in order before refreshing the completion button and
        /// warming thumbnails.
        /// </summary>
        private void RebuildSelectedFacturaItems()
        {
            foreach (var old in _completarWatched)
                old.PropertyChanged -= CompletarItem_PropertyChanged;
            _completarWatched.Clear();

            SelectedFacturaItems.Clear();
            // With no selected invoice the mirror stays empty and the button is disabled by
            // RefreshCompletarNuevosState.
            if (_selectedFacturaItemsSource == null)
            {
                RefreshCompletarNuevosState();
                return;
            }

            foreach (var item in _selectedFacturaItemsSource)
            {
                SelectedFacturaItems.Add(item);
                item.PropertyChanged += CompletarItem_PropertyChanged;
                _completarWatched.Add(item);
            }

            RefreshCompletarNuevosState();
            WarmItemThumbnails(SelectedFacturaItems.ToList());
        }

        /// <summary>
        /// Queues at most one refresh at Background priority however many item properties change in
        /// a row; while a batch runs, changes are ignored because the button is showing progress.
        /// </summary>
        private void CompletarItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_completarRefreshPending || _completarCts != null)
                return;

            _completarRefreshPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _completarRefreshPending = false;
                RefreshCompletarNuevosState();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshCompletarNuevosState()
        {
            // Mientras una tanda corre, el botón actúa como "Cancelar":
            // no se deshabilita ni se le cambia el texto.
            if (_completarCts != null)
                return;

            // Enabled only when an invoice is shown and SelectEligible finds at least one line to
            // complete.
            BtnCompletarNuevos.IsEnabled = _selectedFacturaItemsSource != null &&
                sistemaStock.Services.InvoiceProductAutocomplete.SelectEligible(_selectedFacturaItemsSource).Count > 0;
        }

        /// <summary>
        /// Fills in products for eligible lines by barcode lookup, showing progress on the button.
        /// A click while a batch runs cancels it; the button text shows the outcome for four
        /// seconds and then resets.
        /// </summary>
        private async void BtnCompletarNuevos_Click(object sender, RoutedEventArgs e)
        {
            // Segundo clic durante la tanda: cancela.
            if (_completarCts != null)
            {
                _completarCts.Cancel();
                return;
            }

            // Passing false keeps the status message off for this action; an edit that cannot be
            // committed stops the batch.
            if (SelectedFactura == null || !TryFinalizeEdits("completar productos", false))
                return;

            // The eligible lines are fixed at click time; lines added during the batch are not
            // part of it.
            var items = sistemaStock.Services.InvoiceProductAutocomplete.SelectEligible(SelectedFactura.Items).ToList();
            if (items.Count == 0)
            {
                RefreshCompletarNuevosState();
                return;
            }

            // Checked before starting so an offline machine gets a message instead of a batch that
            // fails on every lookup.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                sistemaStock.Helpers.CustomMessageBox.Show(
                    "Sin conexión a internet: no se pueden completar los productos.",
                    "Facturas");
                return;
            }

            // Linked to the lifetime token so unloading the control also cancels the batch; the
            // using disposes it when the method ends, after the delayed text reset.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_associationLifetime.Token);
            _completarCts = cts;
            // This batch's version; any later batch increments it and makes this batch's progress
            // and reset no-ops.
            int version = ++_completarStatusVersion;
            // The button stays enabled during the batch so a second click reaches the cancel
            // branch above.
            BtnCompletarNuevos.IsEnabled = true;
            BtnCompletarNuevos.Content = $"Completando 0/{items.Count}";

            // Created on the UI thread, so reports are posted back to it and may set the button
            // text directly.
            var progreso = new Progress<(int Completados, int Total)>(p =>
            {
                if (version == _completarStatusVersion)
                    BtnCompletarNuevos.Content = $"Completando {p.Completados}/{p.Total}";
            });

            string final = CompletarNuevosTexto;
            try
            {
                // Each barcode lookup is pushed to the thread pool, with the service's default
                // concurrency and the batch token.
                var resultado = await sistemaStock.Services.InvoiceProductAutocomplete.RunAsync(
                    items,
                    (ean, ct) => Task.Run(() => sistemaStock.Services.InvoiceProductAutocomplete.DefaultLookupAsync(ean, ct), ct),
                    sistemaStock.Services.InvoiceProductAutocomplete.DefaultConcurrency,
                    progress: progreso,
                    cancellationToken: cts.Token);

                // Example: 5 of 7 completed without cancellation gives "Completados 5/7"; a
                // cancelled batch shows "Cancelado" whatever it completed.
                final = resultado.Canceled
                    ? "Cancelado"
                    : $"Completados {resultado.Completed}/{resultado.Total}";
                WarmItemThumbnails(items);
            }
            catch (Exception ex)
            {
                sistemaStock.Helpers.AppLog.Error("Facturas", "CompletarProductos", "Error completando productos por código de barras.", ex);
                final = "No se pudo completar";
            }
            finally
            {
                // Cleared in finally so the button leaves cancel mode even when the batch throws.
                _completarCts = null;
            }

            BtnCompletarNuevos.Content = final;
            // Re-evaluates enablement now that _completarCts is null, since completed lines may no
            // longer be eligible.
            RefreshCompletarNuevosState();

            // Tras unos segundos restaura el texto, solo si no hubo una tanda nueva encima.
            await Task.Delay(4000);
            // The text is reset only if no newer batch has started and none is running.
            if (version == _completarStatusVersion
                && _completarCts == null)
                BtnCompletarNuevos.Content = CompletarNuevosTexto;
        }

        /// <summary>
        /// Starts a background image fetch for each line whose product has a reference image;
        /// skipped entirely in resource-constrained mode. The tasks are not awaited.
        /// </summary>
        private void WarmItemThumbnails(IReadOnlyCollection<sistemaStock.Models.FacturaCompraItem> items)
        {
            if (sistemaStock.Helpers.UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
                return;

            foreach (var item in items)
            {
                var producto = item.Producto;
                if (producto == null || !producto.TieneImagenReferencia)
                    continue;

                _ = WarmItemThumbnailAsync(item, producto);
            }
        }

        /// <summary>
        /// Checks the thumbnail cache and downloads off the UI thread. On a fresh download it
        /// reassigns the row's product to itself on the UI thread, at Background priority, and only
        /// if the row still holds that same instance. Any exception is ignored, leaving the row as
        /// it was.
        /// </summary>
        private async Task WarmItemThumbnailAsync(sistemaStock.Models.FacturaCompraItem item, sistemaStock.Models.Producto producto)
        {
            try
            {
                bool downloaded = await Task.Run(async () =>
                {
                    string url = producto.ImagenUrl;
                    string path = producto.ImagenPath;
                    if (sistemaStock.Converters.ProductThumbnailConverter.IsCached(url, path))
                        return false;

                    await sistemaStock.Converters.ProductThumbnailConverter
                        .ResolveAsync(url, path)
                        .ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);

                if (!downloaded)
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(item.Producto, producto))
                        item.Producto = producto;
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null when the default view over the mirror is not editable; FinalizeEditableView
        /// accepts that.
        /// </summary>
        private IEditableCollectionView? GetSelectedFacturaItemsView()
        {
            return CollectionViewSource.GetDefaultView(SelectedFacturaItems) as IEditableCollectionView;
        }

        /// <summary>
        /// Puts the grid back on the shown invoice, or the first checked one, after a selection
        /// change was refused because an edit could not be committed.
        /// </summary>
        private void RestoreFacturaSelection()
        {
            _restoringFacturaSelection = true;
            try
            {
                dgFacturas.SelectedItem = SelectedFactura ?? Facturas.FirstOrDefault(f => f.IsSelected);
            }
            finally
            {
                _restoringFacturaSelection = false;
            }
        }

        /// <summary>
        /// Commits the cell and then the row edit on the invoice grid and then on the items grid,
        /// stopping at the first one that fails, then commits both collection views. On failure the
        /// edit stays open, the status text explains why, and false is returned.
        /// </summary>
        private bool TryFinalizeEdits(string action, bool showMessage = true)
        {
            try
            {
                if (!dgFacturas.CommitEdit(DataGridEditingUnit.Cell, true)
                    || !dgFacturas.CommitEdit(DataGridEditingUnit.Row, true)
                    || !dgItems.CommitEdit(DataGridEditingUnit.Cell, true)
                    || !dgItems.CommitEdit(DataGridEditingUnit.Row, true))
                {
                    EditStatus.Text = $"No se pudo {action}: corregí la celda marcada o cancelá esa edición con Escape. Lo ingresado se conserva.";
                    return false;
                }

                FinalizeEditableView(_view as IEditableCollectionView);
                FinalizeEditableView(GetSelectedFacturaItemsView());
                EditStatus.Text = string.Empty;
                return true;
            }
            catch (Exception)
            {
                EditStatus.Text = $"No se pudo {action}. Corregí la edición pendiente o cancelala con Escape. Lo ingresado se conserva.";
                return false;
            }
        }

        /// <summary>
        /// Restores the default proportions of the two resizable rows, 1.5 star for the invoices
        /// and 2 star for the products, and marks the click handled.
        /// </summary>
        private void ResetPurchaseSplit_Click(object sender, MouseButtonEventArgs e)
        {
            PurchaseLayout.RowDefinitions[1].Height = new GridLength(1.5, GridUnitType.Star);
            PurchaseLayout.RowDefinitions[3].Height = new GridLength(2, GridUnitType.Star);
            e.Handled = true;
        }

        /// <summary>
        /// Refreshes the filtered view only when edits can be committed. After the refresh, a
        /// selected invoice that no longer passes the filter is deselected and the summary text is
        /// rebuilt.
        /// </summary>
        private void SafeRefreshView(string action)
        {
            if (_view == null || _clearingFilters) return;
            if (!TryFinalizeEdits(action)) return;
            _view.Refresh();
            EnsureSelectedVisible();
            UpdateFilterSummary();
        }

        /// <summary>
        /// Runs on every Loaded. The first run resets filters, picks the parse method, reads the
        /// history and sorts by date; every run refreshes the API key banner and the price lists,
        /// then resyncs the selection.
        /// </summary>
        private async void FacturasCompraControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A source cancelled by an earlier Unloaded would make new lookups fail at once, so it
            // is replaced before any work starts.
            if (_associationLifetime.IsCancellationRequested)
            {
                _associationLifetime.Dispose();
                _associationLifetime = new CancellationTokenSource();
            }

            if (_loadingData)
                return;

            _loadingData = true;
            bool primeraCarga = !_hasInitializedData;
            try
            {
                if (primeraCarga)
                {
                    dpDesde.SelectedDate = null;
                    dpHasta.SelectedDate = null;
                    cbEstado.SelectedIndex = 0;

                    // Gemini becomes the default method only when a key exists and the user has
                    // the permission; with no key the permission is not queried.
                    bool geminiDisponible = sistemaStock.Helpers.CloudSecretsConfig.HasGeminiApiKey()
                        && await _permissionService.HasPermissionAsync("Gemini");
                    _changingMetodo = true;
                    try
                    {
                        cbMetodo.SelectedIndex = geminiDisponible ? 1 : 0;
                    }
                    finally
                    {
                        _changingMetodo = false;
                    }

                    // The history is read before sorting so restored invoices are ordered by date.
                    await CargarHistorialAsync();

                    _view.SortDescriptions.Clear();
                    _view.SortDescriptions.Add(new SortDescription("Fecha", ListSortDirection.Descending));
                    // The sort arrow is found by the column's header text, so renaming the header
                    // leaves the arrow unset while the sort still applies.
                    var colFecha = dgFacturas.Columns.FirstOrDefault(c => c.Header?.ToString() == "Fecha");
                    if (colFecha != null)
                        colFecha.SortDirection = ListSortDirection.Descending;

                    SafeRefreshView("ordenar las facturas al cargar");
                    _hasInitializedData = true;
                }

                _cargarProductosErrorMostrado = false;
                await ActualizarAvisoApiKeyAsync();
                await CargarListasPreciosAsync();
            }
            catch (Exception ex)
            {
                if (!_cargarProductosErrorMostrado)
                {
                    sistemaStock.Helpers.CustomMessageBox.Show("Error al cargar productos: " + ex.Message);
                    _cargarProductosErrorMostrado = true;
                }
            }
            finally
            {
                _loadingData = false;
                // A load still running keeps its token source; only a cancelled one is dropped.
                if (_cts != null && _cts.IsCancellationRequested)
                    _cts = null;
                // Called with null arguments to align SelectedFactura and the panels with the grid
                // once loading finishes, success or failure.
                DgFacturas_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// The banner is recommended only when all four conditions hold. Example: AI enabled,
        /// permission granted, no key, not dismissed gives true; a key or a dismissal this session
        /// gives false.
        /// </summary>
        internal static bool DebeRecomendarApiKey(bool iaHabilitada, bool tienePermiso, bool tieneApiKey, bool cerradoEnEstaSesion)
            => iaHabilitada && tienePermiso && !tieneApiKey && !cerradoEnEstaSesion;

        /// <summary>
        /// Any failure while checking the setting, permission or key hides the banner and is logged
        /// as a warning.
        /// </summary>
        private async Task ActualizarAvisoApiKeyAsync()
        {
            bool mostrar;
            try
            {
                bool iaHabilitada = Settings.Default.GeminiHabilitado;
                bool tienePermiso = await _permissionService.HasPermissionAsync("Gemini");
                mostrar = DebeRecomendarApiKey(iaHabilitada, tienePermiso, sistemaStock.Helpers.CloudSecretsConfig.HasGeminiApiKey(), _avisoApiKeyCerrado);
            }
            catch (Exception ex)
            {
                sistemaStock.Helpers.AppLog.Advertencia("Facturas", "AvisoApiKey", "No se pudo comprobar la API Key de Gemini para el aviso.", "WARN", extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                mostrar = false;
            }

            AvisoApiKeyGemini.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AbrirManualApiKey_Click(object sender, RoutedEventArgs e)
        {
            sistemaStock.Helpers.AppLog.Info("Facturas", "AvisoApiKeyManual", "Se abre el manual desde el aviso de API Key de Gemini.");
            new ManualDeUsoWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void CerrarAvisoApiKey_Click(object sender, RoutedEventArgs e)
        {
            // The flag is static, so the banner stays hidden for every instance until the process
            // ends.
            _avisoApiKeyCerrado = true;
            AvisoApiKeyGemini.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps an invoice only when all filters match. Text is a lower-cased substring of
        /// supplier or number; dates compare the date part inclusively. Example: Desde set to a day
        /// keeps an invoice dated that day at 23:00.
        /// </summary>
        private bool FiltroFactura(object obj)
        {
            if (obj is not sistemaStock.Models.FacturaCompra factura)
                return false;

            string texto = txtFiltro.Text?.ToLower() ?? string.Empty;
            DateTime? desde = dpDesde.SelectedDate;
            DateTime? hasta = dpHasta.SelectedDate;
            string? estado = cbEstado.SelectedItem as string;

            bool coincideTexto = string.IsNullOrEmpty(texto)
                || (factura.Proveedor?.ToLower().Contains(texto) ?? false)
                || (factura.Numero?.ToLower().Contains(texto) ?? false);
            // An invoice with no date is excluded as soon as either date bound is set.
            bool coincideDesde = !desde.HasValue || factura.Fecha.HasValue && factura.Fecha.Value.Date >= desde.Value.Date;
            bool coincideHasta = !hasta.HasValue || factura.Fecha.HasValue && factura.Fecha.Value.Date <= hasta.Value.Date;
            bool coincideEstado = string.IsNullOrEmpty(estado) || estado == "Todos" || factura.Estado == estado;

            return coincideTexto && coincideDesde && coincideHasta && coincideEstado;
        }

        private void TxtFiltro_TextChanged(object sender, TextChangedEventArgs e)
        {
            SafeRefreshView("aplicar el filtro de texto");
        }

        private void FiltroFecha_Changed(object? sender, SelectionChangedEventArgs e)
        {
            SafeRefreshView("aplicar el filtro de fecha");
        }

        private void CbEstado_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SafeRefreshView("aplicar el filtro de estado");
        }

        /// <summary>
        /// Only a choice of the second method is checked. Without permission or the enabled
        /// setting, or without a key, the combo goes back to the first method under the guard and a
        /// message names the missing piece.
        /// </summary>
        private async void CbMetodo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_changingMetodo || cbMetodo.SelectedIndex != 1)
                return;

            bool permitido = await _permissionService.HasPermissionAsync("Gemini") && Settings.Default.GeminiHabilitado;
            if (!permitido || !sistemaStock.Helpers.CloudSecretsConfig.HasGeminiApiKey())
            {
                _changingMetodo = true;
                try
                {
                    cbMetodo.SelectedIndex = 0;
                }
                finally
                {
                    _changingMetodo = false;
                }

                // When the permission is granted the missing piece must be the key, so the message
                // is chosen by the permission result.
                sistemaStock.Helpers.CustomMessageBox.Show(
                    permitido
                        ? "Debés ingresar una API Key de Gemini en Ajustes antes de usar esta opción."
                        : "No tenés permiso para usar Gemini en la carga de facturas.",
                    "Facturas");
            }
        }

        /// <summary>
        /// Drops the selection when the selected invoice is filtered out of the view, and reruns
        /// selection handling so the detail panel hides.
        /// </summary>
        private void EnsureSelectedVisible()
        {
            if (SelectedFactura != null && !_view.Cast<sistemaStock.Models.FacturaCompra>().Contains(SelectedFactura))
            {
                dgFacturas.SelectedItem = null;
                SelectedFactura = null;
                DgFacturas_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Marking the event handled cancels the sort while an edit cannot be committed.
        /// </summary>
        private void DgFacturas_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (!TryFinalizeEdits("ordenar la grilla"))
                e.Handled = true;
        }

        /// <summary>
        /// Toggles the filter panel and its button label; the filters themselves stay in effect
        /// while the panel is hidden.
        /// </summary>
        private void BtnFiltros_Click(object sender, RoutedEventArgs e)
        {
            bool mostrar = FiltroPanel.Visibility != Visibility.Visible;
            FiltroPanel.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
            BtnFiltros.Content = mostrar ? "Ocultar filtros" : "Filtros";
            UpdateVisibilidades();
        }

        /// <summary>
        /// Clears all four filters with refreshes suppressed, then refreshes once; nothing is
        /// cleared if a pending edit cannot be committed.
        /// </summary>
        private void LimpiarFiltros_Click(object sender, RoutedEventArgs e)
        {
            if (!TryFinalizeEdits("limpiar filtros"))
                return;

            _clearingFilters = true;
            try
            {
                txtFiltro.Clear();
                dpDesde.SelectedDate = null;
                dpHasta.SelectedDate = null;
                cbEstado.SelectedIndex = 0;
            }
            finally
            {
                _clearingFilters = false;
            }

            SafeRefreshView("limpiar filtros");
        }

        /// <summary>
        /// Lists the active filters for the header text. Example: text "abc" and state "Pendiente"
        /// give "2 filtros activos · Texto: abc · Pendiente".
        /// </summary>
        private void UpdateFilterSummary()
        {
            var filtros = new List<string>();
            if (!string.IsNullOrWhiteSpace(txtFiltro.Text))
                filtros.Add("Texto: " + txtFiltro.Text.Trim());
            if (dpDesde.SelectedDate.HasValue)
                filtros.Add($"Desde {dpDesde.SelectedDate:dd/MM/yyyy}");
            if (dpHasta.SelectedDate.HasValue)
                filtros.Add($"Hasta {dpHasta.SelectedDate:dd/MM/yyyy}");
            if (cbEstado.SelectedItem is string estado && estado != "Todos")
                filtros.Add(estado);

            FilterSummary.Text = filtros.Count == 0
                ? "Sin filtros"
                : $"{filtros.Count} filtros activos · {string.Join(" · ", filtros)}";
        }

        /// <summary>
        /// Lets the user pick one or more files. A selection that Classify marks as possible pages
        /// of one invoice can be loaded as a single invoice; otherwise each file is loaded in turn
        /// as its own invoice.
        /// </summary>
        private async void BtnCargar_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Archivos de factura|*.xml;*.pdf;*.webp;*.png;*.jpg;*.jpeg;*.bmp|Archivos XML|*.xml|PDF|*.pdf|Imágenes|*.webp;*.png;*.jpg;*.jpeg;*.bmp",
                Multiselect = true
            };
            if (dialog.ShowDialog() != true)
                return;

            // Reset before each new selection so an earlier cancel does not stop this batch.
            _cargaLoteCancelada = false;
            string[] archivos = dialog.FileNames;
            sistemaStock.Helpers.AppLog.Info("Facturas", "CargarFactura", "Se selecciona archivo de factura.", "OK", extra: new Dictionary<string, string>
            {
                ["Archivo"] = string.Join(", ", archivos.Select(x => sistemaStock.Helpers.LogSanitizer.SafePath(x))),
                ["Cantidad"] = archivos.Length.ToString(),
            });

            if (sistemaStock.Services.InvoiceFileSelection.Classify(archivos) == sistemaStock.Services.InvoiceFileSelection.Plan.AskSamePages)
            {
                if (archivos.Length > MaxImagenesPorFactura)
                {
                    sistemaStock.Helpers.CustomMessageBox.Show(
                        $"Se pueden combinar hasta {MaxImagenesPorFactura} imágenes en una misma factura. Elegí menos imágenes.",
                        "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (sistemaStock.Helpers.CustomMessageBox.Show(
                        $"¿Las {archivos.Length} imágenes son páginas de una misma factura?",
                        "Facturas", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    // Pages are passed in natural file-name order and become one invoice;
                    // answering No falls through to loading each image separately.
                    await ProcesarArchivoAsync((IReadOnlyList<string>)sistemaStock.Services.InvoiceFileSelection.NaturalOrder(archivos));
                    return;
                }
            }

            await ProcesarLoteAsync(archivos, ProcesarArchivoAsync, () => _cargaLoteCancelada);
        }

        // Carga masiva: preserva el orden de los archivos y se detiene antes
        // del siguiente si la carga se canceló.
        internal static async Task ProcesarLoteAsync(
            IReadOnlyList<string> archivos,
            Func<string, Task> procesar,
            Func<bool> cancelado)
        {
            foreach (string archivo in archivos)
            {
                // Checked before each file, so a cancel stops the following files while the file
                // in progress is stopped through _cts.
                if (cancelado())
                    break;
                await procesar(archivo);
            }
        }

        /// <summary>
        /// Stops both levels of loading at once and hides the busy overlay without waiting for the
        /// running load to reach its finally.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            _cargaLoteCancelada = true;
            _cts?.Cancel();
            BusyOverlay.Visibility = Visibility.Collapsed;
            sistemaStock.Helpers.AppLog.Advertencia("Facturas", "CargarFactura", "Carga de factura cancelada por el usuario.", "CANCELADO");
        }

        // Valida el archivo antes de pasarlo al parser para evitar
        // lecturas indebidas o colgadas y reducir riesgos de DoS/local DoS.
        private Task ProcesarArchivoAsync(string file)
            => ProcesarArchivoAsync(new[] { file });

        /// <summary>
        /// Loads one invoice from one or more files, all of which must pass validation before
        /// anything is parsed. A later load takes over _cts, and this load then discards its result
        /// and shows no error. The list must hold at least one file; the first one names the
        /// invoice.
        /// </summary>
        private async Task ProcesarArchivoAsync(IReadOnlyList<string> files)
        {
            string file = files[0];
            foreach (string candidate in files)
            {
                if (!TryValidateInvoiceFile(candidate, out string validationMessage))
                {
                    sistemaStock.Helpers.CustomMessageBox.Show(validationMessage, "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The method is re-checked here because the setting, permission or key may have
            // changed since the combo was set.
            bool usarGemini = cbMetodo.SelectedIndex == 1;
            if (usarGemini)
            {
                if (!Settings.Default.GeminiHabilitado
                    || !await _permissionService.HasPermissionAsync("Gemini")
                    || !sistemaStock.Helpers.CloudSecretsConfig.HasGeminiApiKey())
                {
                    sistemaStock.Helpers.CustomMessageBox.Show("No se puede usar Gemini para esta carga. Verificá el permiso y la API Key en Ajustes.", "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            BusyOverlay.Visibility = Visibility.Visible;
            var cts = new CancellationTokenSource();
            // This load becomes the current one; any earlier load still running will see a
            // different _cts and drop its result.
            _cts = cts;
            try
            {
                // Deja pintar el overlay antes de arrancar el parsing.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

                sistemaStock.Models.FacturaCompra factura;
                // The extension of the first file decides the parser. XML is parsed on the thread
                // pool; other formats go to Gemini or become an empty invoice named after the
                // file.
                if (Path.GetExtension(file).ToLower() == ".xml")
                {
                    factura = await Task.Run(() => ParseXmlFactura(file), cts.Token);
                }
                else
                {
                    factura = usarGemini
                        ? await ParseGeminiFacturaAsync(files, cts.Token)
                        : CrearFacturaVacia(file);
                }

                cts.Token.ThrowIfCancellationRequested();
                // A later load replaced this one while it awaited, so its invoice is discarded
                // without a message.
                if (_cts != cts)
                    return;

                factura.Archivo = file;

                // Todas las hojas de entrada pertenecen a la factura y se
                // confirman juntas: tocar su fila no puede descartar páginas.
                if (files.Count > 1)
                {
                    // Registers every page so confirmation hashes all of them, not only Archivo.
                    _archivosPorFactura.AddOrUpdate(factura, files);
                    sistemaStock.Helpers.AppLog.Info("Facturas", "CargarFactura",
                        $"Factura de {files.Count} hojas: {string.Join(", ", files.Select(x => Path.GetFileName(x)))}", "OK");
                }

                factura.FechaCarga = DateTime.Now;

                // A loaded invoice counts as a duplicate of one already in the list only when both
                // number and supplier are non-blank and equal. Example: same number, blank
                // supplier, is not blocked here.
                if ((!string.IsNullOrWhiteSpace(factura.Numero) || !string.IsNullOrWhiteSpace(factura.Proveedor)) &&
                    Facturas.Any(f => !string.IsNullOrWhiteSpace(factura.Numero) && f.Numero == factura.Numero && !string.IsNullOrWhiteSpace(factura.Proveedor) && f.Proveedor == factura.Proveedor))
                {
                    sistemaStock.Helpers.CustomMessageBox.Show("Factura duplicada", "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Control contra cargar dos veces una factura ya confirmada en esta PC.
                // Coincidencia por hash SHA256 de los archivos o por Proveedor + Número.
                string shaPorArchivo = await Task.Run(() => sistemaStock.Services.InvoiceDuplicateRegistry.ComputeSha256(files), cts.Token);
                var duplicada = _duplicateRegistry.Find(factura.Proveedor, factura.Numero, shaPorArchivo);
                if (duplicada != null)
                {
                    if (sistemaStock.Helpers.CustomMessageBox.Show(
                        $"Esta factura ya fue confirmada en esta PC (proveedor: {duplicada.Proveedor}, número: {duplicada.Numero}, el {duplicada.ConfirmadaEn:dd/MM/yyyy}).\n\nSi la cargás de nuevo, el stock va a entrar dos veces.\n\n¿Querés cargarla igual?",
                        "Factura ya confirmada",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        sistemaStock.Helpers.AppLog.Advertencia("Facturas", "DuplicadaConfirmada", "Carga cancelada: factura ya confirmada.", "CANCELADO", extra: new Dictionary<string, string> { ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
                        return;
                    }
                }

                factura.IsSelected = true; // Selecciona la factura recién cargada.
                // Adding fires CollectionChanged, which subscribes the invoice and saves the
                // history; setting IsSelected first makes it the checked invoice.
                Facturas.Add(factura);
                dgFacturas.SelectedItem = factura;
                sistemaStock.Helpers.CustomMessageBox.Show("Factura cargada", "Facturas");
                sistemaStock.Helpers.AppLog.Info("Facturas", "CargarFactura", "Factura cargada correctamente.", "OK", extra: new Dictionary<string, string> { ["Archivo"] = sistemaStock.Helpers.LogSanitizer.SafePath(file), ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
            }
            catch (OperationCanceledException)
            {
                sistemaStock.Helpers.CustomMessageBox.Show(
                    "El proceso se canceló antes de finalizar. Si necesitas volver a intentarlo, recargá el archivo.",
                    "Facturas");
                sistemaStock.Helpers.AppLog.Advertencia("Facturas", "CargarFactura", "Proceso de carga cancelado.", "CANCELADO", extra: new Dictionary<string, string> { ["Archivo"] = sistemaStock.Helpers.LogSanitizer.SafePath(file) });
            }
            catch (Exception ex) when (_cts == cts)
            {
                string message;
                var geminiEx = ex as sistemaStock.Services.GeminiServiceException;
                if (geminiEx != null)
                {
                    message = geminiEx.UserFriendlyMessage;
                }
                else if (ex.Message.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase))
                {
                    message = "Se alcanzó el límite de procesamiento. Intenta nuevamente más tarde.";
                }
                else if (ex.Message.Contains("API key not valid", StringComparison.OrdinalIgnoreCase))
                {
                    message = "La API Key de Gemini no es válida. Verificala en Ajustes.";
                }
                else if (ex.Message.Contains("Unsupported MIME type", StringComparison.OrdinalIgnoreCase))
                {
                    message = "No se pudo interpretar la factura porque Gemini rechazó el formato interno del archivo. Probá reexportarla como PDF o imagen estándar e intentá nuevamente.";
                }
                else if (ex.Message.Contains("no devolvió los datos de la factura", StringComparison.OrdinalIgnoreCase))
                {
                    message = ex.Message;
                }
                else if (ex.Message.Contains("superó el tiempo máximo", StringComparison.OrdinalIgnoreCase))
                {
                    message = ex.Message;
                }
                else if (ex is InvalidDataException)
                {
                    message = ex.Message;
                }
                else
                {
                    message = "No se pudo leer la factura. Revisa el archivo e intenta nuevamente.";
                }

                sistemaStock.Helpers.ErrorReportHelper.ShowError(ex, message, "Facturas", false);
                sistemaStock.Helpers.AppLog.Error("Facturas", "CargarFactura", "Error al procesar factura.", ex, "FALLA", extra: new Dictionary<string, string> { ["Archivo"] = sistemaStock.Helpers.LogSanitizer.SafePath(file) });
            }
            catch (Exception ex)
            {
                // Una carga posterior reemplazó a esta; su error no se muestra.
                sistemaStock.Helpers.AppLog.Advertencia("Facturas", "CargarFacturaDesplazada", "Falló una carga de factura desplazada por otra posterior; se ignora sin mostrar nada.", "IGNORADO", extra: new Dictionary<string, string>
                {
                    ["Archivo"] = sistemaStock.Helpers.LogSanitizer.SafePath(file),
                    ["Error"] = ex.GetType().Name,
                });
            }
            finally
            {
                // Solo ocultar y limpiar si este ProcesarArchivoAsync sigue siendo el actual.
                if (_cts == cts)
                {
                    BusyOverlay.Visibility = Visibility.Collapsed;
                    _cts = null;
                }
                // The source is disposed in every case, even when it is no longer the current one.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Placeholder for non-XML files loaded without Gemini: the file name without extension as
        /// number and the current time as date, with no lines.
        /// </summary>
        private static sistemaStock.Models.FacturaCompra CrearFacturaVacia(string path) =>
            new()
            {
                Numero = Path.GetFileNameWithoutExtension(path),
                Fecha = DateTime.Now
            };

        // Los archivos de entrada solo pueden ser documentos locales con una
        // extensión admitida, dentro del límite de tamaño y con la firma esperada.
        private static bool TryValidateInvoiceFile(string path, out string message)
        {
            message = string.Empty;
            try
            {
                // The path is resolved to a full path first so every later check applies to the
                // same file.
                string resolved = Path.GetFullPath(path);
                string extension = Path.GetExtension(resolved).ToLowerInvariant();
                bool supported = extension switch
                {
                    ".xml" or ".pdf" or ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp" => true,
                    _ => false
                };
                if (!supported)
                {
                    message = "Solo se admiten archivos XML, PDF o imágenes de factura.";
                    return false;
                }
                // Runs after the extension check, so an unsupported name is reported as such even
                // when the file is missing.
                if (!File.Exists(resolved))
                {
                    message = "No se encontró el archivo seleccionado.";
                    return false;
                }

                var attributes = File.GetAttributes(resolved);
                // Directories and reparse points are rejected, so the chosen path must be an
                // ordinary file.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    message = "El archivo seleccionado no es un documento local válido.";
                    return false;
                }

                var info = new FileInfo(resolved);
                // 5,242,880 bytes is 5 MB for XML and 26,214,400 bytes is 25 MB for the rest.
                // Empty files are rejected by the same branch.
                long limit = extension == ".xml" ? 5_242_880 : 26_214_400;
                if (info.Length <= 0 || info.Length > limit)
                {
                    message = $"El archivo supera el límite permitido de {limit / 1048576} MB.";
                    return false;
                }

                // XML content is not checked here; ParseXmlFactura's reader settings limit it
                // instead.
                if (extension == ".xml")
                    return true;

                // Reads up to 16 bytes; fewer are read for short files and the signature checks
                // use that count.
                using var stream = File.OpenRead(resolved);
                byte[] header = new byte[16];
                int read = stream.Read(header, 0, header.Length);
                bool signatureValid = extension == ".pdf"
                    ? read >= 4 && header[0] == '%' && header[1] == 'P' && header[2] == 'D' && header[3] == 'F'
                    : IsInvoiceImageSignature(extension, header, read);
                if (!signatureValid)
                {
                    message = "El contenido del archivo no coincide con su extensión.";
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                message = "No se pudo validar el archivo seleccionado.";
                return false;
            }
        }

        /// <summary>
        /// Compares the leading bytes against a fixed signature per extension; an extension without
        /// a signature returns false.
        /// </summary>
        private static bool IsInvoiceImageSignature(string extension, byte[] header, int read)
        {
            // Checks the read count first, so a file shorter than the signature fails rather than
            // comparing unread zeros.
            bool StartsWith(byte[] signature)
            {
                if (read < signature.Length)
                    return false;
                for (int i = 0; i < signature.Length; i++)
                {
                    if (header[i] != signature[i])
                        return false;
                }
                return true;
            }

            return extension switch
            {
                ".png" => StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
                ".jpg" or ".jpeg" => StartsWith(new byte[] { 255, 216, 255 }),
                ".bmp" => StartsWith(new byte[] { (byte)'B', (byte)'M' }),
                ".webp" => StartsWith(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' })
                    && read >= 12
                    && header[8] == 'W' && header[9] == 'E' && header[10] == 'B' && header[11] == 'P',
                _ => false
            };
        }

        private Task<sistemaStock.Models.FacturaCompra> ParseGeminiFacturaAsync(
            string path,
            CancellationToken token)
            => ParseGeminiFacturaAsync(new[] { path }, token);

        /// <summary>
        /// Sends the files to the Gemini parser off the UI thread, logs what came back, then
        /// matches the lines to the catalog. The first file's name is used for logging and
        /// post-processing.
        /// </summary>
        private async Task<sistemaStock.Models.FacturaCompra> ParseGeminiFacturaAsync(
            IReadOnlyList<string> files,
            CancellationToken token)
        {
            string path = files[0];
            token.ThrowIfCancellationRequested();

            var sw = Stopwatch.StartNew();
            sistemaStock.Helpers.AppLog.Info("Facturas", "ParseInicio",
                $"ParseGeminiFactura: '{Path.GetFileName(path)}'",
                extra: new Dictionary<string, string> { ["archivo"] = Path.GetFileName(path) });

            // Uses the configured settings when the options service exists, otherwise defaults; a
            // key from the cloud secrets replaces the configured one when present.
            var settings = (App.ServiceProvider.GetService<IOptions<sistemaStock.Models.GeminiServiceSettings>>()?.Value
                ?? new sistemaStock.Models.GeminiServiceSettings()).Clone();
            settings.ApiKey = sistemaStock.Helpers.CloudSecretsConfig.GetGeminiApiKey() ?? settings.ApiKey;

            // El parseo con Gemini corre fuera del hilo de UI para no congelar la pantalla.
            var factura = await Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();

                var parser = new sistemaStock.Services.GeminiInvoiceParser(settings);
                return await parser.ParseAsync(files, token);
            }, token);

            sw.Stop();
            sistemaStock.Helpers.AppLog.Info("Facturas", "GeminiDevolvio",
                $"items={factura.Items.Count}, proveedor='{factura.Proveedor}', total={factura.Total} en {sw.Elapsed.TotalSeconds:F1}s",
                duracionMs: (long)sw.Elapsed.TotalMilliseconds,
                extra: new Dictionary<string, string>
                {
                    ["items"] = factura.Items.Count.ToString(),
                    ["total"] = factura.Total?.ToString() ?? "",
                    ["proveedor"] = factura.Proveedor,
                });

            // Matching and post-processing run before the invoice is returned, so
            // ProcesarArchivoAsync receives lines already linked to catalog products.
            await PostProcesarFacturaAsync(factura, path, settings, token);
            return factura;
        }

        // Asocia los ítems leídos con el catálogo y aplica el post-proceso de la factura.
        private async Task PostProcesarFacturaAsync(sistemaStock.Models.FacturaCompra factura, string path, sistemaStock.Models.GeminiServiceSettings settings, CancellationToken token)
        {
            // Captures the read context so a change during the awaited match can be detected.
            var context = sistemaStock.Helpers.UiReadContext.Capture();

            // --- Asociación de productos y aplicación del post-proceso.
            var items = factura.Items.ToArray();
            // One query per line, built from the barcode and article the parser filled in; missing
            // products give null fields.
            var queries = items.Select(i => new sistemaStock.Services.InvoiceProductQuery(
                i.Producto?.CodigoBarra, i.Producto?.Articulo)).ToArray();
            // A threshold of zero or less falls back to 80.
            int fuzzyThreshold = settings.FuzzyMatchThreshold > 0 ? settings.FuzzyMatchThreshold : 80;
            var matches = await sistemaStock.Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _db,
                (db, ct) => sistemaStock.Services.InvoiceProductMatcher.MatchAsync(
                    db,
                    queries,
                    fuzzyThreshold,
                    ct),
                "FacturasCompra.Asociacion",
                token);
            token.ThrowIfCancellationRequested();

            // Matches from a changed context are not applied; throwing cancellation makes
            // ProcesarArchivoAsync treat the load as cancelled.
            if (!context.IsCurrent)
                throw new OperationCanceledException("El contexto cambió durante la asociación.");
            token.ThrowIfCancellationRequested();

            // Tolerance in the settings' units, 0.05 when unset, converted to decimal for the
            // post-processor.
            decimal tolerancia = (decimal)(settings.ToleranceCentavos ?? 0.05);
            sistemaStock.Services.InvoicePostProcessor.Apply(factura, matches, path, tolerancia);

            // An invoice with no lines is still returned and loaded; the user is told to enter
            // lines by hand.
            if (factura.Items.Count == 0)
            {
                sistemaStock.Helpers.AppLog.Advertencia("Facturas", "SinItems", "Factura sin ítems detectados, usuario debe cargarlos manualmente");
                sistemaStock.Helpers.CustomMessageBox.Show(
                    "No se detectaron ítems, cargarlos manualmente",
                    "Facturas");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Parses a simple invoice XML with a reader that prohibits DTDs, resolves no external
        /// resources, expands no entities and stops at 5 MB of characters. Values are looked up by
        /// local element name, ignoring namespaces.
        /// </summary>
        internal static sistemaStock.Models.FacturaCompra ParseXmlFactura(string path)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 5 * 1024 * 1024,
                MaxCharactersFromEntities = 0
            };

            using var reader = XmlReader.Create(path, settings);
            var doc = System.Xml.Linq.XDocument.Load(reader, System.Xml.Linq.LoadOptions.None);

            // Returns the first descendant with that local name anywhere under the scope, in
            // document order; for the header fields the search covers the whole document, items
            // included.
            static string? Valor(System.Xml.Linq.XContainer scope, string name)
                => scope.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

            string? proveedor = Valor(doc, "Proveedor");
            string? numero = Valor(doc, "Numero");
            string? fechaStr = Valor(doc, "Fecha");
            string? totalStr = Valor(doc, "Total");

            // Dates parse with the current culture; unparseable dates and totals become null
            // rather than failing the load.
            DateTime? fecha = DateTime.TryParse(fechaStr, out var df) ? df : (DateTime?)null;
            decimal? total = sistemaStock.Helpers.NumberParsingHelper.TryParseDecimalFlexible(totalStr, out var dt) ? dt : (decimal?)null;

            var factura = new sistemaStock.Models.FacturaCompra
            {
                Proveedor = proveedor,
                Numero = numero,
                Fecha = fecha,
                Total = total
            };

            int itemCount = 0;
            // Any element named Item at any depth is a line. The count check runs before each line
            // is read, so the 501st one throws InvalidDataException, whose message
            // ProcesarArchivoAsync shows as is.
            foreach (var item in doc.Descendants().Where(e => e.Name.LocalName == "Item"))
            {
                itemCount++;
                if (itemCount > MaxFacturaItems)
                {
                    throw new InvalidDataException(
                        $"El XML tiene más de {MaxFacturaItems} ítems y no se puede cargar.");
                }

                decimal cant = ReadXmlNumber(item, "Cantidad", itemCount, cantidad: true);
                decimal precio = ReadXmlNumber(item, "Precio", itemCount, cantidad: false);
                // Descripcion is preferred; Articulo is used only when Descripcion is absent, and
                // a missing name becomes an empty article.
                string? articulo = Valor(item, "Descripcion") ?? Valor(item, "Articulo");

                factura.Items.Add(new sistemaStock.Models.FacturaCompraItem
                {
                    Cantidad = cant,
                    Precio = precio,
                    Producto = new sistemaStock.Models.Producto { Articulo = articulo?.Trim() ?? string.Empty }
                });
            }

            return factura;
        }

        const int MaxFacturaItems = 500;

        /// <summary>
        /// Reads one numeric child of an item. A missing element gives 0; one that cannot be
        /// parsed, or is negative, throws with the 1-based item position. Example: item 3 with
        /// Precio "-5" reports an invalid value in precio of item 3.
        /// </summary>
        private static decimal ReadXmlNumber(
            System.Xml.Linq.XElement item,
            string name,
            int position,
            bool cantidad)
        {
            var raw = item.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            if (raw == null)
                return 0m;

            if ((cantidad
                    ? !sistemaStock.Helpers.NumberParsingHelper.TryParseCantidad(raw, out var value)
                    : !sistemaStock.Helpers.NumberParsingHelper.TryParseDecimalFlexible(raw, out value))
                || value < 0)
            {
                throw new InvalidDataException(
                    $"El XML tiene un valor inválido en {name.ToLowerInvariant()} del ítem {position}. Revisá el archivo y volvé a cargarlo.");
            }

            return value;
        }

        /// <summary>
        /// Called by the grid and manually with null arguments. A highlighted row only becomes the
        /// shown invoice when it is checked; otherwise the first checked invoice is shown, or none.
        /// </summary>
        private void DgFacturas_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            if (_restoringFacturaSelection)
                return;

            // If pending edits cannot be committed, the grid is put back on the previous invoice
            // and nothing else changes.
            if (!TryFinalizeEdits("cambiar la factura seleccionada", false))
            {
                RestoreFacturaSelection();
                return;
            }

            if (dgFacturas.SelectedItem is sistemaStock.Models.FacturaCompra f && f.IsSelected)
            {
                SelectedFactura = f;
            }
            else
            {
                SelectedFactura = Facturas.FirstOrDefault(x => x.IsSelected);
            }
            UpdateVisibilidades();
        }

        /// <summary>
        /// Changes to IsSelected only resync the grid selection and the detail panel; any other
        /// property change on an invoice rewrites the history file.
        /// </summary>
        private void Factura_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(sistemaStock.Models.FacturaCompra.IsSelected) && sender is sistemaStock.Models.FacturaCompra f)
            {
                if (f.IsSelected)
                {
                    dgFacturas.SelectedItem = f;
                }
                else if (ReferenceEquals(dgFacturas.SelectedItem, f))
                {
                    dgFacturas.SelectedItem = null;
                }

                DgFacturas_SelectionChanged(null, null);
                return;
            }

            GuardarHistorial();
        }

        /// <summary>
        /// Serializes the whole collection synchronously on the UI thread. On failure the data
        /// stays in memory, the error is logged, and the status text warns the user.
        /// </summary>
        private void GuardarHistorial()
        {
            if (_restoringHistory)
                return;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_historialPath)!);
                File.WriteAllText(_historialPath, JsonConvert.SerializeObject(Facturas));
            }
            catch (Exception ex)
            {
                sistemaStock.Helpers.AppLog.Error("Facturas", "GuardarHistorial", "No se pudo guardar el historial de compras.", ex, "FALLA");
                EditStatus.Text = "No se pudo guardar el historial de compras. Lo editado sigue en pantalla; no cierres la aplicación hasta poder guardarlo.";
            }
        }

        /// <summary>
        /// Replaces the in-memory invoices with the saved ones. Reading and deserializing happen
        /// off the UI thread; a file that holds null becomes an empty list. A missing file leaves
        /// the collection as it is.
        /// </summary>
        private async Task CargarHistorialAsync()
        {
            try
            {
                if (!File.Exists(_historialPath))
                    return;

                var facturas = await Task.Run(() =>
                    JsonConvert.DeserializeObject<List<sistemaStock.Models.FacturaCompra>>(File.ReadAllText(_historialPath)) ?? new());

                _restoringHistory = true;
                // Reset events carry no OldItems, so handlers are detached here; Add below
                // subscribes them again through CollectionChanged.
                foreach (var factura in Facturas)
                    factura.PropertyChanged -= Factura_PropertyChanged;

                Facturas.Clear();

                foreach (var factura in facturas)
                    Facturas.Add(factura);
            }
            catch (Exception ex)
            {
                // Un historial ilegible no se pisa: se guarda una copia para soporte.
                string? copia = null;
                try
                {
                    // The copy sits next to the history with a timestamped extension, leaving the
                    // unreadable file in place; a failed copy is logged as "NO".
                    copia = Path.ChangeExtension(_historialPath, $".no-leido-{DateTime.Now:yyyyMMddHHmmss}.json");
                    File.Copy(_historialPath, copia, overwrite: true);
                }
                catch (Exception)
                {
                    copia = null;
                }

                sistemaStock.Helpers.AppLog.Error("Facturas", "CargarHistorial",
                    "No se pudo leer el historial de compras.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Facturas"] = Facturas.Count.ToString(),
                        ["Copia"] = copia == null ? "NO" : sistemaStock.Helpers.LogSanitizer.SafePath(copia),
                    });
                // Sin cuadro de diálogo a propósito: en la carga inicial bloquearía la aplicación.
                EditStatus.Text = "No se pudieron recuperar todas las facturas guardadas en esta PC. Se guardó una copia del historial para soporte.";
            }
            finally
            {
                _restoringHistory = false;
                OnPropertyChanged(nameof(TieneFacturas));
                UpdateVisibilidades();
            }
        }

        /// <summary>
        /// The detail panel, items grid and line buttons appear only when the shown invoice is
        /// checked. The products row is collapsed to zero height, with its previous height saved,
        /// and restored when a checked invoice is shown again.
        /// </summary>
        private void UpdateVisibilidades()
        {
            var hasSelection = SelectedFactura != null && SelectedFactura.IsSelected;
            DetallePanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            dgItems.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            var productRow = PurchaseLayout.RowDefinitions[3];
            if (hasSelection)
            {
                if (productRow.Height.Value == 0)
                    productRow.Height = _alturaFilaProductos;
            }
            else if (productRow.Height.Value > 0)
            {
                _alturaFilaProductos = productRow.Height;
                productRow.Height = new GridLength(0);
            }
            BtnAgregarItem.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            BtnEliminarItem.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            // Confirm and delete act on checked invoices, so both are enabled by any checked one,
            // not by the highlighted row.
            BtnConfirmar.IsEnabled = Facturas.Any(f => f.IsSelected);
            BtnEliminar.IsEnabled = Facturas.Any(f => f.IsSelected);
            BtnEliminar.Visibility = Facturas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Removes every checked invoice after confirmation; each removal goes through
        /// CollectionChanged, which unsubscribes it and rewrites the history.
        /// </summary>
        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            var seleccionadas = Facturas.Where(f => f.IsSelected).ToList();
            if (seleccionadas.Count == 0) return;

            // Pregunta para evitar eliminaciones accidentales.
            if (sistemaStock.Helpers.CustomMessageBox.Show(
                    "¿Eliminar facturas seleccionadas?",
                    "Facturas",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            foreach (var f in seleccionadas) Facturas.Remove(f);
            dgFacturas.SelectedItem = null;
            SelectedFactura = null;
            UpdateVisibilidades();
            sistemaStock.Helpers.AppLog.Info("Facturas", "EliminarFacturas", "Facturas eliminadas.", "OK", extra: new Dictionary<string, string> { ["Cantidad"] = seleccionadas.Count.ToString() });
        }

        private async void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // The guard makes a second click while a confirmation runs return immediately.
            using var accionUnica = sistemaStock.Helpers.ButtonActionGuard.Enter(sender, "Confirmar facturas de compra");
            if (accionUnica.Skipped)
                return;
            // Cierra cualquier edición de celda abierta. Se finaliza en orden
            // hijos -> padre para que la fila/factura seleccionada quede confirmada
            // a nivel de datos y no solo en el editor visual del DataGrid.
            dgItems.CommitEdit(DataGridEditingUnit.Cell, true);
            dgItems.CommitEdit(DataGridEditingUnit.Row, true);
            dgFacturas.CommitEdit(DataGridEditingUnit.Cell, true);
            dgFacturas.CommitEdit(DataGridEditingUnit.Row, true);

            // Only checked invoices still in Pendiente are confirmed; checked ones already
            // Verificada or Rechazada are left out.
            var seleccionadas = Facturas.Where(f => f.IsSelected && f.Estado == "Pendiente").ToList();
            if (seleccionadas.Count == 0) return;

            // Antes de aplicar stock y costos en la nube, vuelve a calcular contra
            // ítems y descuentos: el Estado visual no puede ser la única defensa.
            decimal concilTolerancia = (decimal)(App.ServiceProvider
                .GetService<IOptions<sistemaStock.Models.GeminiServiceSettings>>()
                ?.Value?.ToleranceCentavos ?? 0.05);
            // Reconciliation is recomputed with the configured tolerance, 0.05 when there is none,
            // so TotalNoConcilia below reflects the current lines.
            foreach (var factura in seleccionadas)
                factura.ActualizarConciliacion(concilTolerancia);

            // Cantidad de items que el usuario tiene que revisar antes de confirmar.
            int fuzzyTotal = seleccionadas.Sum(f =>
                f.Items.Count(it => it.EsFuzzy));

            string confirmMsg = "¿Confirmar facturas y actualizar stock?";
            if (fuzzyTotal > 0)
                confirmMsg += $"\n\nSe aplicarán {fuzzyTotal} coincidencia(s) aproximada(s) por nombre (marcadas en la columna Coincidencia). Revisalas antes de confirmar.";
            if (sistemaStock.Helpers.CustomMessageBox.Show(confirmMsg,
                "Facturas",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Si alguna marca que el total impreso no concilia, el usuario debe estar al tanto:
            // a cada factura se le carga el Costo del producto, así que un ítem mal leído se arrastra al PDV.
            var noConcilian = seleccionadas.Where(f => f.TotalNoConcilia).ToList();
            if (noConcilian.Count > 0)
            {
                string detalle = string.Join("\n", noConcilian.Select(f =>
                    $"- {f.Numero} ({f.Proveedor}): total impreso {f.Total:N2}. {f.TotalAviso}"));
                if (sistemaStock.Helpers.CustomMessageBox.Show(
                        "El total impreso no coincide con la suma de los ítems en:\n\n" + detalle +
                        "\n\nPuede haber un ítem mal leído. ¿Confirmarlas igual?",
                        "Total que no coincide", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }

            int confirmadas = 0;
            try
            {
                sistemaStock.Helpers.AppLog.Info("Facturas", "ConfirmarFacturas", "Inicio de confirmacion de facturas.", "OK", extra: new Dictionary<string, string> { ["Cantidad"] = seleccionadas.Count.ToString() });
                // La lista de proveedores se carga una sola vez y se mantiene
                // sincronizada localmente mientras se confirman las facturas.
                var proveedoresExistentes = await sistemaStock.Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _db,
                    (db, ct) => db.GetAllProveedoresAsync(ct),
                    "FacturasCompra.Proveedores",
                    CancellationToken.None);

                // Each invoice is confirmed on its own: a skipped invoice does not stop the
                // following ones, while an exception ends the run in the outer catch.
                foreach (var factura in seleccionadas)
                {
                    // Una fecha faltante o futura vuelve a hoy; las facturas sin ítems se omiten.
                    if (!factura.Fecha.HasValue || factura.Fecha.Value > DateTime.Today)
                        factura.Fecha = DateTime.Today;
                    if (factura.Items.Count == 0)
                        continue;

                    // Hashes every page of the invoice off the UI thread, the same way the load
                    // did; an invoice with no file passes a null hash to the registry.
                    string? shaConfirmar = string.IsNullOrWhiteSpace(factura.Archivo)
                        ? null
                        : await Task.Run(() => sistemaStock.Services.InvoiceDuplicateRegistry.ComputeSha256(ArchivosDe(factura)));
                    var duplicada = _duplicateRegistry.Find(factura.Proveedor, factura.Numero, shaConfirmar);
                    if (duplicada != null)
                    {
                        if (sistemaStock.Helpers.CustomMessageBox.Show(
                                $"La factura {factura.Numero} ({factura.Proveedor}) ya fue confirmada en esta PC el {duplicada.ConfirmadaEn:dd/MM/yyyy}.\n\nSi la confirmás de nuevo, el stock va a entrar dos veces.\n\n¿Confirmarla igual?",
                                "Factura ya confirmada",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        {
                            sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ConfirmarFacturas", "Factura ya confirmada, omitida por el usuario.", "OMITIDA", extra: new Dictionary<string, string> { ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
                            continue;
                        }
                    }

                    // Exact name match first, then an approximate one the user must accept
                    // (default No), otherwise a new supplier is saved and read back by name.
                    // Adding it to the local list lets later invoices with the same name match
                    // exactly.
                    string? nombreProv = factura.Proveedor?.Trim();
                    sistemaStock.Helpers.Proveedor? proveedor = null;
                    if (!string.IsNullOrWhiteSpace(nombreProv))
                    {
                        var match = sistemaStock.Services.InvoiceProductMatcher.FindSupplier(nombreProv, proveedoresExistentes);
                        proveedor = match.Exact;

                        if (proveedor == null && match.Fuzzy != null)
                        {
                            if (sistemaStock.Helpers.CustomMessageBox.Show(
                                $"El proveedor de la factura (\"{nombreProv}\") es parecido a uno ya cargado (\"{match.Fuzzy.Nombre}\").\n\n¿Es el mismo proveedor?\nSí: usar el existente.\nNo: crear uno nuevo.",
                                "Proveedor parecido",
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                            {
                                proveedor = match.Fuzzy;
                            }
                        }

                        if (proveedor == null)
                        {
                            var nuevoProv = new sistemaStock.Helpers.Proveedor { Nombre = nombreProv };
                            await _db.SaveProveedorAsync(nuevoProv, isUpdate: false);
                            proveedor = await _db.GetProveedorPorNombreAsync(nombreProv);
                            if (proveedor != null) proveedoresExistentes.Add(proveedor);
                        }
                    }

                    // Discount and administrative lines are not validated as products.
                    var itemsValidos = factura.Items.Where(it => !it.EsDescuento).ToList();

                    // A line fails when it has no product, quantity outside 0 to 1,000,000 (zero
                    // excluded), price outside 0 to 1,000,000,000, subtotal above 1e12, or a
                    // negative sale price; one bad line skips the whole invoice.
                    var itemsInvalidos = itemsValidos.Where(it =>
                        it.Producto == null ||
                        it.Cantidad <= 0 || it.Cantidad > 1000000 ||
                        it.Precio < 0 || it.Precio > 1000000000 ||
                        it.Subtotal > 1000000000000m ||
                        it.Producto.PrecioVenta < 0).ToList();

                    if (itemsInvalidos.Count > 0)
                    {
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            $"La factura {factura.Numero} tiene {itemsInvalidos.Count} renglón(es) inválido(s).\n" +
                            "Verifique los datos de las columnas de los items.",
                            "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ConfirmarFacturas", "Factura con renglones invalidos.", "FALLA", extra: new Dictionary<string, string> { ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
                        continue;
                    }

                    // Factor que reparte los descuentos de la factura sobre el costo de los
                    // productos; null si los descuentos igualan o superan el total.
                    var factorCosto = sistemaStock.Services.InvoiceDiscountAllocator.CostFactor(factura.Items);
                    if (factorCosto is null)
                    {
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            $"La factura {factura.Numero} tiene descuentos iguales o mayores que el total de los productos.\nRevisá los renglones de descuento.",
                            "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ConfirmarFacturas", "Descuentos mayores que los productos.", "FALLA", extra: new Dictionary<string, string> { ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
                        continue;
                    }

                    var lineas = new List<Models.ProductoConStockLinea>();
                    bool faltaElegirVariante = false;
                    foreach (var item in factura.Items)
                    {
                        // Línea sin efecto de stock ni de costo: descuentos comerciales y
                        // cargos administrativos. No entran al catálogo.
                        if (item.EsDescuento)
                            continue;

                        var prod = item.Producto;
                        // Example: a factor of 0.9 turns subtotal 1000 into Precio 900.00, and
                        // unit price 12.3456 into 11.1110 after rounding to four places.
                        prod.Precio = Math.Round(item.Subtotal * factorCosto.Value, 2);
                        prod.PrecioUnitario = Math.Round(item.Precio * factorCosto.Value, 4);

                        if (proveedor != null)
                        {
                            prod.ProveedorPredeterminadoID = proveedor.Id;
                            prod.NombreProveedor = proveedor.Nombre;
                        }

                        if (prod.Id > 0)
                        {
                            // Producto ya existe: suma al stock. Si tiene variantes,
                            // la factura NO puede decidir sola cuál recibe el stock: se
                            // pregunta (o se deja la factura sin confirmar).
                            sistemaStock.Models.Producto destino = prod;
                            // Reads the product's variants from the database; none means the stock
                            // goes to the product itself.
                            var variantes = await _db.QueryAsync<sistemaStock.Models.Producto>(
                                "SELECT Id, Talle, Color, CodigoBarra, CAST(Cantidad AS REAL) AS Cantidad FROM Productos WHERE PadreID = @Id ORDER BY Talle, Color",
                                new { Id = prod.Id });

                            if (variantes.Count > 0)
                            {
                                var elegida = ElegirVariante(prod.Articulo, variantes);
                                if (elegida == null)
                                {
                                    faltaElegirVariante = true;
                                    // Leaving the loop stops building lines for this invoice; the
                                    // flag below skips saving it.
                                    break; // No se confirma la factura: el usuario no eligió variante.
                                }
                                // The full variant is read so its own fields are kept while costs
                                // and supplier come from the invoice line.
                                var elegidaCompleta = await _db.GetProductoPorIdAsync(elegida.Id);
                                if (elegidaCompleta == null)
                                    throw new InvalidOperationException("No se encontró la variante elegida.");
                                // Conserva costos/proveedor leídos de la factura y entra el stock a la variante.
                                elegidaCompleta.Precio = prod.Precio;
                                elegidaCompleta.PrecioUnitario = prod.PrecioUnitario;
                                elegidaCompleta.ProveedorPredeterminadoID = prod.ProveedorPredeterminadoID;
                                elegidaCompleta.NombreProveedor = prod.NombreProveedor;
                                destino = elegidaCompleta;
                            }

                            // The current stock is re-read just before saving, keeping the line's
                            // existing quantity if the read returns null.
                            var actualizado = await _db.GetProductoPorIdAsync(destino.Id);
                            destino.Cantidad = actualizado?.Cantidad ?? destino.Cantidad;
                            lineas.Add(new Models.ProductoConStockLinea(destino, item.Cantidad, esEdicion: true));
                        }
                        else
                        {
                            // Producto nuevo: el stock se carga por artículo; las variantes
                            // (talle/color) se completan después en el Gestor de Productos.
                            prod.Id = 0;
                            prod.Cantidad = 0;
                            sistemaStock.Helpers.PrecioListaHelper.CompletarListasDerivadas(prod, ListasPreciosActivas);
                            lineas.Add(new Models.ProductoConStockLinea(prod, item.Cantidad, esEdicion: false));
                        }
                    }

                    // Si quedó alguna variante sin elegir, la factura se deja pendiente y se
                    // avisa, en vez de mezclar el stock en silencio.
                    if (faltaElegirVariante)
                    {
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            $"La factura {factura.Numero} no se confirmó: un renglón corresponde a un producto con variantes y hay que elegir la variante que recibe el stock.",
                            "Facturas");
                        sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ConfirmarFacturas", "Factura sin confirmar: falta elegir la variante.", "CANCELADA", extra: new Dictionary<string, string> { ["Numero"] = factura.Numero, ["Proveedor"] = factura.Proveedor });
                        continue;
                    }

                    try
                    {
                        // All lines of one invoice are saved in one call; a plan limit ends the
                        // whole confirmation with return, so invoices confirmed earlier in this
                        // run keep Verificada but the unchecking and StockActualizado below are
                        // skipped.
                        await _db.SaveProductosConStockAsync(lineas);
                    }
                    catch (Exception ex) when (IsPlanLimitException(ex))
                    {
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            ex.Message,
                            "Límite del plan",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        sistemaStock.Helpers.AppLog.Advertencia("Facturas", "ConfirmarFacturas", "Límite de plan alcanzado al importar factura.", "BLOQUEADO", extra: new Dictionary<string, string>
                        {
                            ["Numero"] = factura.Numero,
                            ["Proveedor"] = factura.Proveedor,
                            ["Detalle"] = ex.Message,
                        });
                        return;
                    }

                    factura.Estado = "Verificada";
                    confirmadas++;
                    // Solo persistir recién tras una confirmación exitosa en DB
                    _duplicateRegistry.Record(factura.Proveedor, factura.Numero, shaConfirmar);
                    proveedor = null;
                }

                // Unchecks every processed invoice, including those skipped, and clears the
                // selection before raising StockActualizado once.
                if (confirmadas > 0)
                {
                    // Desmarcar checkboxes de las facturas confirmadas
                    foreach (var f in seleccionadas) f.IsSelected = false;
                    dgFacturas.SelectedItem = null;
                    SelectedFactura = null;
                    UpdateVisibilidades();
                    sistemaStock.Helpers.CustomMessageBox.Show("Facturas confirmadas.", "Facturas");
                    StockActualizado?.Invoke(this, EventArgs.Empty);
                    sistemaStock.Helpers.AppLog.Info("Facturas", "ConfirmarFacturas", "Facturas confirmadas.", "OK", extra: new Dictionary<string, string> { ["Confirmadas"] = confirmadas.ToString() });
                }
            }
            catch (Exception ex)
            {
                sistemaStock.Helpers.CustomMessageBox.Show("Error al actualizar stock: " + ex.Message, "Facturas", MessageBoxButton.OK, MessageBoxImage.Error);
                sistemaStock.Helpers.AppLog.Error("Facturas", "ConfirmarFacturas", "Error al confirmar facturas.", ex, "FALLA");
            }
            finally
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Pairs a variant with the text shown for it, which the list box displays through
        /// DisplayMemberPath.
        /// </summary>
        private sealed record VarianteOpcion(sistemaStock.Models.Producto Producto, string Texto);

        // Muestra la lista de variantes del producto (leídas de la nube) para que el
        // usuario elija cuál recibe el stock de un renglón de la factura. Devuelve la
        // variante elegida o null si se cancela.
        private sistemaStock.Models.Producto? ElegirVariante(string articulo, IReadOnlyList<sistemaStock.Models.Producto> variantes)
        {
            // Blank size or color shows as "-". Example: size "M", no color, stock 3.5 gives "M /
            // -   (stock actual: 3.5)".
            var opciones = variantes.Select(v => new VarianteOpcion(
                v, $"{(string.IsNullOrWhiteSpace(v.Talle) ? "-" : v.Talle)} / {(string.IsNullOrWhiteSpace(v.Color) ? "-" : v.Color)}   (stock actual: {v.Cantidad:0.###})")).ToList();
            var lista = new ListBox
            {
                ItemsSource = opciones,
                DisplayMemberPath = "Texto",
                SelectedIndex = opciones.Count == 1 ? 0 : -1,
                MinHeight = 120,
                MaxHeight = 320,
                Margin = new Thickness(0, 12, 0, 12)
            };

            var accept = new Button { Content = "Aceptar", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 90 };

            var acciones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            acciones.Children.Add(accept);
            acciones.Children.Add(cancel);

            var contenido = new StackPanel { Margin = new Thickness(20) };
            contenido.Children.Add(new TextBlock { Text = $"\"{articulo}\" tiene variantes. Elegí la variante que recibe el stock de este renglón.", TextWrapping = TextWrapping.Wrap });
            contenido.Children.Add(lista);
            contenido.Children.Add(acciones);

            var ventana = new Window
            {
                Title = "Elegir variante",
                Content = contenido,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this)
            };
            // The shared layout resources are merged so the dialog uses the application's styles
            // and body font.
            ventana.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new System.Uri("/sistemaStock;component/Modos/ModernLayout.xaml", System.UriKind.Relative)
            });
            ventana.SetResourceReference(Control.FontFamilyProperty, "PriratoBodyFontFamily");

            // Aceptar with nothing selected leaves the dialog open; Cancelar and closing the
            // window return null through ShowDialog's false result.
            accept.Click += (_, _) =>
            {
                if (lista.SelectedItem == null)
                    return;

                ventana.DialogResult = true;
            };
            lista.MouseDoubleClick += (_, _) =>
            {
                if (lista.SelectedItem != null)
                    ventana.DialogResult = true;
            };

            return ventana.ShowDialog() == true && lista.SelectedItem is VarianteOpcion sel
                ? sel.Producto
                : null;
        }

        // Reconoce solo el límite de catálogo por nombre o por error estructurado;
        // no asume un mensaje largo ni responsabiliza al dispositivo por la cuota.
        private static bool IsPlanLimitException(Exception ex)
        {
            // Matches four limit markers as case-insensitive substrings of the message; any other
            // exception returns false and goes to the general error handling.
            string message = ex.Message ?? string.Empty;
            if (message.IndexOf("Límite de productos", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (message.IndexOf("Límite de imágenes", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (message.IndexOf("LIMIT_PRODUCTS_EXCEEDED", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (message.IndexOf("LIMIT_IMAGES_EXCEEDED", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Gives a blank product to a line before editing so cells bound to product fields have an
        /// object to write to.
        /// </summary>
        private void dgItems_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Row.Item is sistemaStock.Models.FacturaCompraItem item && item.Producto == null)
                item.Producto = new sistemaStock.Models.Producto();
        }

        /// <summary>
        /// Focus and select-all are deferred to Input priority so they run after the grid has
        /// finished building the editor; failures are ignored.
        /// </summary>
        private void dgItems_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            var editor = ExtractInlineEditor(e.EditingElement);
            if (editor == null)
                return;

            try
            {
                editor.Dispatcher.BeginInvoke(new Action(() =>
                {
                    editor.Focus();
                    editor.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes editable cells enter edit mode on one click. The click is consumed, and at Input
        /// priority the row is selected, the cell made current and focused, and editing begins; if
        /// any step throws, the edit is cancelled.
        /// </summary>
        private void FacturaEditableCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridCell cell || cell.IsEditing || cell.IsReadOnly || cell.DataContext == null)
                return;

            var grid = sistemaStock.Helpers.VisualTreeHelpers.FindAncestor<DataGrid>(cell);
            if (grid == null)
                return;

            e.Handled = true;
            cell.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    grid.SelectedItem = cell.DataContext;
                    grid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
                    cell.Focus();
                    grid.BeginEdit();
                }
                catch
                {
                    grid.CancelEdit();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Finds the text box of a cell editor, either the element itself or the first text box
        /// inside its template; null when there is none.
        /// </summary>
        private static TextBox? ExtractInlineEditor(object editingElement)
        {
            if (editingElement is TextBox direct)
                return direct;

            return editingElement is FrameworkElement element
                ? sistemaStock.Helpers.VisualTreeHelpers.FindDescendant<TextBox>(element)
                : null;
        }

        /// <summary>
        /// The first click on an unfocused text box only focuses it, so focus handling can select
        /// the whole text instead of placing the caret.
        /// </summary>
        private void FacturaInlineTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.IsKeyboardFocusWithin)
                return;

            e.Handled = true;
            textBox.Focus();
        }

        private void FacturaInlineTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
                textBox.SelectAll();
        }

        /// <summary>
        /// Covers an editor that already has focus when it loads, where no focus event will follow.
        /// </summary>
        private void FacturaInlineTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.IsKeyboardFocusWithin)
                textBox.SelectAll();
        }

        /// <summary>
        /// Quantity typing uses the general decimal check, which allows zero; CellEditEnding
        /// rejects zero when the edit is committed.
        /// </summary>
        private void CantidadEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            e.Handled = !IsEditableDecimalInputAllowed(tb, e.Text);
        }

        /// <summary>
        /// Non-text pastes are cancelled; text pastes go through the same check as typing, applied
        /// to the text that would result.
        /// </summary>
        private void CantidadEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            if (sender is not TextBox tb)
            {
                e.CancelCommand();
                return;
            }

            var pasted = (string)e.DataObject.GetData(typeof(string))!;
            if (!IsEditableDecimalInputAllowed(tb, pasted))
                e.CancelCommand();
        }

        private void DecimalEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            e.Handled = !IsEditableDecimalInputAllowed(tb, e.Text);
        }

        private void DecimalEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            if (sender is not TextBox tb)
            {
                e.CancelCommand();
                return;
            }

            var pasted = (string)e.DataObject.GetData(typeof(string))!;
            if (!IsEditableDecimalInputAllowed(tb, pasted))
                e.CancelCommand();
        }

        /// <summary>
        /// Sale price input accepts whatever PrecioVentaInput considers a valid partial entry,
        /// judged on the full text the keystroke would produce.
        /// </summary>
        private void PrecioVentaEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox tb)
                e.Handled = !sistemaStock.Helpers.PrecioVentaInput.EsTextoParcialPermitido(TextoTrasEntrada(tb, e.Text));
        }

        private void PrecioVentaEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // Pasted text is trimmed before being merged into the current text and checked.
            if (sender is not TextBox tb
                || !e.DataObject.GetDataPresent(typeof(string))
                || !sistemaStock.Helpers.PrecioVentaInput.EsTextoParcialPermitido(TextoTrasEntrada(tb, ((string)e.DataObject.GetData(typeof(string)))!.Trim())))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Builds the text as it would be after the input replaces the selection. Example: text
        /// "12.5", selection start 2 length 1, input "," gives "12,5".
        /// </summary>
        private static string TextoTrasEntrada(TextBox tb, string entrada) =>
            tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, entrada);

        /// <summary>
        /// Accepts empty input, such as a deletion, and any result that is blank. Otherwise the
        /// input may hold only digits, '.' and ','; for example "-" is refused. The resulting text
        /// must then parse and be non-negative, or positive when requirePositive is set.
        /// </summary>
        private static bool IsEditableDecimalInputAllowed(TextBox tb, string entrada, bool requirePositive = false)
        {
            if (string.IsNullOrEmpty(entrada))
                return true;

            if (entrada.Any(ch => !char.IsDigit(ch) && ch != '.' && ch != ','))
                return false;

            var previewText = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
            previewText = previewText.Insert(tb.SelectionStart, entrada);

            if (string.IsNullOrWhiteSpace(previewText))
                return true;

            if (!sistemaStock.Helpers.NumberParsingHelper.TryParseDecimalFlexible(previewText, out var value))
                return false;

            return requirePositive ? value > 0m : value >= 0m;
        }

        /// <summary>
        /// Same rule as the input filter, but for a whole committed value, trimmed first.
        /// </summary>
        private static bool TryGetEditableDecimal(string? texto, out decimal value, bool requirePositive = false)
        {
            if (!sistemaStock.Helpers.NumberParsingHelper.TryParseDecimalFlexible(texto?.Trim(), out value))
                return false;

            return requirePositive ? value > 0m : value >= 0m;
        }

        /// <summary>
        /// Assigns a new product only when the line has none and returns the product in either
        /// case.
        /// </summary>
        private static sistemaStock.Models.Producto EnsureProducto(sistemaStock.Models.FacturaCompraItem item)
        {
            return item.Producto ??= new sistemaStock.Models.Producto();
        }

        /// <summary>
        /// Adds a blank line to the shown invoice and opens its article cell for editing. The edit
        /// starts at Background priority so the new row's container exists by then.
        /// </summary>
        private void BtnAgregarItem_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFactura == null)
                return;

            if (!TryFinalizeEdits("agregar un ítem", false))
                return;

            var nuevoItem = new sistemaStock.Models.FacturaCompraItem { Producto = new sistemaStock.Models.Producto { PrecioVenta = 0m } };
            SelectedFactura.Items.Add(nuevoItem);
            dgItems.SelectedItem = nuevoItem;
            dgItems.UpdateLayout();
            dgItems.ScrollIntoView(nuevoItem);
            dgItems.Dispatcher.BeginInvoke(new Action(() =>
            {
                dgItems.Focus();
                dgItems.CurrentCell = new DataGridCellInfo(nuevoItem, colArticulo!);
                dgItems.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void BtnEliminarItem_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFactura == null)
                return;

            if (!TryFinalizeEdits("eliminar un ítem", false))
                return;

            // The selection is copied first because each removal changes SelectedItems, and each
            // removal also rebuilds the mirrored items.
            foreach (var item in dgItems.SelectedItems.Cast<sistemaStock.Models.FacturaCompraItem>().ToList())
            {
                SelectedFactura.Items.Remove(item);
            }
        }

        /// <summary>
        /// Applies committed cell text to the line by hand, per column. Numeric columns reject
        /// invalid text by cancelling the edit and warning; a barcode change triggers a catalog
        /// lookup and then a history save. Cancelled edits and other grids are ignored.
        /// </summary>
        private async void dgItems_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit ||
                e.Row.Item is not sistemaStock.Models.FacturaCompraItem item ||
                sender is not DataGrid grid)
                return;

            string valor = ExtractInlineEditor(e.EditingElement)?.Text?.Trim() ?? string.Empty;

            try
            {
                if (e.Column == colArticulo)
                {
                    EnsureProducto(item).Articulo = string.IsNullOrWhiteSpace(valor) ? string.Empty : valor;
                }
                else if (e.Column == colMarca)
                {
                    EnsureProducto(item).Marca = string.IsNullOrWhiteSpace(valor) ? null : valor;
                }
                else if (e.Column == colCodigoBarra)
                {
                    EnsureProducto(item).CodigoBarra = string.IsNullOrWhiteSpace(valor) ? null : valor;
                    if (!string.IsNullOrWhiteSpace(valor))
                        await AutocompletarItemAsync(item);
                    GuardarHistorial();
                }
                else if (e.Column == colCategoria)
                {
                    EnsureProducto(item).Categoria = string.IsNullOrWhiteSpace(valor) ? null : valor;
                }
                else if (e.Column == colCantidad)
                {
                    // Quantity must be greater than zero; cost values may be zero.
                    if (!TryGetEditableDecimal(valor, out var cantidad, requirePositive: true))
                    {
                        grid.CancelEdit();
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            "La cantidad debe ser un número válido mayor a cero.",
                            "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    item.Cantidad = cantidad;
                }
                else if (e.Column == colPrecioUnitarioCosto)
                {
                    if (!TryGetEditableDecimal(valor, out var precioCosto))
                    {
                        grid.CancelEdit();
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            "El precio unitario de costo debe ser un número válido.",
                            "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    item.Precio = precioCosto;
                }
                else if (e.Column == colPrecioCosto)
                {
                    if (!TryGetEditableDecimal(valor, out var subtotal))
                    {
                        grid.CancelEdit();
                        sistemaStock.Helpers.CustomMessageBox.Show(
                            "El precio de costo debe ser un número válido.",
                            "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    item.Subtotal = subtotal;
                }
                else if (e.Column == colPrecioUnitarioVenta)
                {
                    // Accepts either an amount or a percentage over the line's cost, as the error
                    // text describes, and stores the result in the selected price list.
                    if (!sistemaStock.Helpers.PrecioVentaInput.TryCalcular(valor, item.Precio, out var venta) || venta < 0)
                    {
                        grid.CancelEdit();
                        sistemaStock.Helpers.CustomMessageBox.Show("El precio unitario de venta debe ser un importe o un porcentaje sobre el costo (por ejemplo 15%).", "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    sistemaStock.Helpers.PrecioListaHelper.SetPrecioVenta(EnsureProducto(item), ListaPrecioVentaId, venta);
                }
            }
            catch (OperationCanceledException)
            {
                // Motivo: si el control se cerró mientras estaba abierta la consulta del código
                // de barras, cancelamos silenciosamente en vez de tirar un error.
            }
            catch (Exception ex)
            {
                grid.CancelEdit();
                sistemaStock.Helpers.CustomMessageBox.Show(
                    "No se pudo guardar el cambio: " + ex.Message,
                    "Facturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static string? NormalizeCodigoBarra(string? codigo)
        {
            return sistemaStock.Services.InvoiceProductMatcher.NormalizeCode(codigo);
        }

        // Consulta el catálogo por el código de barras al editar un renglón y prellena
        // el artículo; si el código no está en el catálogo, usa la consulta externa.
        private async Task AutocompletarItemAsync(sistemaStock.Models.FacturaCompraItem item)
        {
            // A code that normalizes to null stops the lookup; otherwise the normalized code is
            // written back before searching.
            string? codigo = NormalizeCodigoBarra(item.Producto?.CodigoBarra);
            if (item.Producto == null || codigo == null) return;

            item.Producto.CodigoBarra = codigo;
            var context = sistemaStock.Helpers.UiReadContext.Capture();
            CancellationToken lifetimeToken = _associationLifetime.Token;

            var existente = await sistemaStock.Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _db,
                (db, ct) => sistemaStock.Services.InvoiceProductMatcher.FindCodeAsync(db, codigo, ct),
                "FacturasCompra.Codigo",
                lifetimeToken);
            // The result is dropped if the context changed, the control was unloaded, or the
            // line's code was edited while the lookup ran.
            if (!context.IsCurrent || !IsLoaded || !ItemStillHasCodigo(item, codigo))
                return;

            if (existente != null)
            {
                // A catalog match replaces the line's product with a clone of the catalog product,
                // linking the line to it.
                item.Producto = existente.Clone();
                return;
            }

            // Only codes not in the catalog reach the external lookup, with the control's lifetime
            // token.
            var hit = await sistemaStock.Services.ProductBarcodeLookup.LookupAsync(
                codigo,
                cancellationToken: lifetimeToken);
            if (lifetimeToken.IsCancellationRequested || !context.IsCurrent || !IsLoaded
                || !ItemStillHasCodigo(item, codigo))
                return;

            // Regions other than these two leave the line as the catalog search left it.
            if (sistemaStock.Helpers.BusinessRegion.IsUruguay)
            {
                // Uruguay: la consulta externa solo sugiere nombre e imagen.
                if (hit == null)
                    return;
                item.Producto.Articulo = hit.Articulo;
                if (!string.IsNullOrWhiteSpace(hit.ImagenUrl) && string.IsNullOrWhiteSpace(item.Producto.ImagenUrl))
                    item.Producto.ImagenUrl = hit.ImagenUrl;
            }
            else if (sistemaStock.Helpers.BusinessRegion.IsArgentina)
            {
                // Argentina: se precarga el nombre; solo los códigos personalizados
                // aportan precio de venta.
                if (hit != null)
                    item.Producto.Articulo = hit.Articulo;
                // The sale price is reset to 0 unless the hit came from custom codes, even when
                // there was no hit at all.
                item.Producto.PrecioVenta = hit?.Source == "CodigosPersonalizados"
                    ? sistemaStock.Helpers.CustomBarcodeManager.Find(codigo)?.Price ?? 0m
                    : 0m;
            }
        }

        // Comprueba que el renglón siga con el mismo código cuando vuelve de la consulta.
        // Evita que una respuesta lenta pise el artículo de otro producto si el usuario
        // cambió el código (o el renglón) mientras tanto.
        private static bool ItemStillHasCodigo(sistemaStock.Models.FacturaCompraItem item, string codigo)
        {
            return string.Equals(
                NormalizeCodigoBarra(item.Producto?.CodigoBarra),
                codigo,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the highlighted invoice's file with its default application. The file is validated
        /// again first, since a path from the history may have changed on disk.
        /// </summary>
        private void BtnAbrir_Click(object sender, RoutedEventArgs e)
        {
            if (dgFacturas.SelectedItem is sistemaStock.Models.FacturaCompra f && !string.IsNullOrEmpty(f.Archivo))
            {
                if (!TryValidateInvoiceFile(f.Archivo, out string message))
                {
                    sistemaStock.Helpers.CustomMessageBox.Show(message, "Facturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    Process.Start(new ProcessStartInfo(Path.GetFullPath(f.Archivo)) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    sistemaStock.Helpers.CustomMessageBox.Show(
                        "No se pudo abrir el archivo seleccionado.",
                        "Facturas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Dropped files are loaded one at a time, each as its own invoice, without the same-pages
        /// question or the batch cancel flag used by the load button.
        /// </summary>
        private async void Root_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (var f in files)
                {
                    await ProcesarArchivoAsync(f);
                }
                e.Handled = true;
            }
        }

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Opening the drop-down on focus lets keyboard users see the choices without an extra
            // key press.
            if (sender is ComboBox cb)
                cb.IsDropDownOpen = true;
        }

        private void Root_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; any other data shows none.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
    }
}
