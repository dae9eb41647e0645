/*
 * Lets an operator raise or lower the sale prices of many products at once, by a percentage or a
 * fixed amount, on one or more price lists. The catalog is either handed to the constructor or
 * read in the background on Loaded, then installed into in-memory lists, filtered by brand,
 * category, supplier and stock, and shown 100 rows per page through an observable collection. Row
 * selection is counted live through each row's PropertyChanged, while bulk changes bypass that
 * counter and recount. Aplicar_Click validates, confirms and builds per-list batches that
 * AplicarBatchAsync writes in one transaction before touching memory. Thumbnails are pre-resolved
 * with bounded parallelism, and the grid refresh that follows is debounced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class AjustarPreciosWindow : Window, INotifyPropertyChanged
    {
        // Tamaño de página del ajuste de precios: 100 filas.
        internal const int AjustePageSize = 100;

        private readonly IDatabaseHelper _db;

        /// <summary>
        /// Number of selected rows across the whole catalog, not just the filtered view.
        /// FilaSeleccionCambiada adjusts it by one per toggle, and CambiarSeleccion recomputes it
        /// from scratch.
        /// </summary>
        private int _selectedCount;
        /// <summary>
        /// True only while CambiarSeleccion is flipping rows, so that FilaSeleccionCambiada skips
        /// them and the count is not changed twice.
        /// </summary>
        private bool _bulkSelecting;
        /// <summary>
        /// Set by InstalarCatalogo. The Loaded handler reads it to decide whether the catalog still
        /// has to be read in the background.
        /// </summary>
        private bool _catalogoInstalado;
        /// <summary>
        /// Token for the background catalog read. It is cancelled by a new read or by closing the
        /// window, so a late result is not installed.
        /// </summary>
        private CancellationTokenSource? _catalogoCts;
        /// <summary>
        /// Kept as a single delegate instance so that the same handler is attached to every row's
        /// PropertyChanged.
        /// </summary>
        private readonly PropertyChangedEventHandler _seleccionCambiada;
        /// <summary>
        /// Null when no ConnectionMonitor is registered in the service provider, so every use goes
        /// through the null-conditional operator.
        /// </summary>
        private readonly ConnectionMonitor? _connectionMonitor;
        /// <summary>
        /// Each warmup pass replaces this source and cancels the previous one, so only the latest
        /// pass keeps resolving images.
        /// </summary>
        private CancellationTokenSource? _thumbnailWarmupCts;
        /// <summary>
        /// Single-shot timer of 180 ms that is restarted on every request. A burst of thumbnail
        /// completions therefore produces one grid refresh.
        /// </summary>
        private readonly DispatcherTimer _thumbnailRefreshDebounce;
        private bool _pendingThumbnailRefresh;
        /// <summary>
        /// Warmup resolves at most 2 images concurrently and takes at most 12 uncached rows per
        /// pass.
        /// </summary>
        private const int ThumbnailWarmupParallelism = 2;
        private const int ThumbnailWarmupBatchLimit = 12;

        // Fuente de elementos para la barra flotante de selección: todos los
        // productos del catálogo.
        public IEnumerable<AjusteProductoViewModel> SelectionSource => _todosLosViewModels;
        /// <summary>
        /// Raw products, their row view models, and the subset that passes the current filters.
        /// Paging and the select and deselect buttons work on _filtrados, while applying prices
        /// reads selection from _todosLosViewModels.
        /// </summary>
        private List<Producto> _todosLosProductos = new();
        private List<AjusteProductoViewModel> _todosLosViewModels = new();
        private List<AjusteProductoViewModel> _filtrados = new();

        // Paginador local sobre la lista ya filtrada (100 por página).
        private readonly ObservableCollection<AjusteProductoViewModel> _pagina = new();
        /// <summary>
        /// Starts as the empty catalog, so the filter options and filtering work before any product
        /// has loaded.
        /// </summary>
        private AjusteCatalogo _catalogo = AjusteCatalogo.Vacio;
        /// <summary>
        /// Page number (1-based) and page count, both taken from AjusteCatalogo.Pagina so they stay
        /// within range.
        /// </summary>
        private int _pageNumber = 1;
        private int _pageCount = 1;

        /// <summary>
        /// Every price list after normalization, including inactive ones. ActualizarColumnaPrecio
        /// falls back to it for headers.
        /// </summary>
        private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
        public ObservableCollection<ListaPrecioSeleccion> ListasSeleccion { get; } = new();
        /// <summary>
        /// Product ids written by the last successful apply, exposed to the caller after the dialog
        /// closes.
        /// </summary>
        private IReadOnlyList<int> _productosActualizadosIds = Array.Empty<int>();

        public IReadOnlyList<int> ProductosActualizadosIds => _productosActualizadosIds;

        /// <summary>
        /// The order must match the index switch in ActualizarValoresFiltro and
        /// AjusteCatalogo.Filtrar: 0 all, 1 brand, 2 category, 3 supplier.
        /// </summary>
        public ObservableCollection<string> FiltrosDisponibles { get; } =
            new ObservableCollection<string> { "Todos", "Marca", "Categoría", "Proveedor" };

        public ObservableCollection<string> ValoresFiltroDisponibles { get; } =
            new ObservableCollection<string>();

        public ICollectionView VistaProductosFiltrada { get; }

        public List<string> Operaciones { get; } = new List<string> { "Incrementar", "Decrementar" };

        private int _filtroTipoSeleccionadoIndex = 0;
        /// <summary>
        /// Changing the filter type only rebuilds the value list. The grid is re-filtered when the
        /// apply button is pressed.
        /// </summary>
        public int FiltroTipoSeleccionadoIndex
        {
            get => _filtroTipoSeleccionadoIndex;
            set
            {
                if (_filtroTipoSeleccionadoIndex != value)
                {
                    _filtroTipoSeleccionadoIndex = value;
                    OnPropertyChanged(nameof(FiltroTipoSeleccionadoIndex));
                    ActualizarValoresFiltro();
                }
            }
        }

        private string? _valorFiltroSeleccionado;
        /// <summary>
        /// Setting the value does not re-filter by itself. AplicarFiltrosVista reads it when the
        /// filter is applied.
        /// </summary>
        public string? ValorFiltroSeleccionado
        {
            get => _valorFiltroSeleccionado;
            set
            {
                if (_valorFiltroSeleccionado != value)
                {
                    _valorFiltroSeleccionado = value;
                    OnPropertyChanged(nameof(ValorFiltroSeleccionado));
                }
            }
        }

        /// <summary>
        /// Opens without products; the catalog is read in the background once the window loads.
        /// </summary>
        public AjustarPreciosWindow(IDatabaseHelper dbHelper)
            : this(dbHelper, null)
        {
        }

        /// <summary>
        /// Opens over a supplied product list and rejects null, so the background read never runs.
        /// </summary>
        public AjustarPreciosWindow(IEnumerable<Producto> productos, IDatabaseHelper dbHelper)
            : this(dbHelper, productos ?? throw new ArgumentNullException(nameof(productos)))
        {
        }

        /// <summary>
        /// Shared constructor for both public entry points. A null product sequence means "load it
        /// yourself".
        /// </summary>
        private AjustarPreciosWindow(IDatabaseHelper dbHelper, IEnumerable<Producto>? productos)
        {
            InitializeComponent();
            // Fits the size to the monitor once the native window exists, which is when
            // SourceInitialized fires.
            SourceInitialized += (_, _) => AjustarTamanioInicialAlMonitor();
            DataContext = this;
            // The timer is created before anything can call RequestThumbnailGridRefresh.
            _thumbnailRefreshDebounce = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _thumbnailRefreshDebounce.Tick += ThumbnailRefreshDebounce_Tick;
            _db = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);

            // Selección con suscripción por fila (IsSelected -> conteo en vivo) y
            // un único punto de "marcar/desmarcar varias filas": la barra flotante reutilizable.
            _seleccionCambiada = FilaSeleccionCambiada;
            // "Clear" in the floating bar deselects every selected row in the catalog, including
            // rows hidden by the filter or on other pages.
            barraSeleccion.ClearRequested += (_, _) =>
                CambiarSeleccion(_todosLosViewModels.Where(vm => vm.IsSelected).ToList(), false);

            // La vista se arma directo sobre la página actual; el ajuste masivo recorre
            // la lista completa filtrada.
            VistaProductosFiltrada = CollectionViewSource.GetDefaultView(_pagina);

            // With products supplied, the catalog is built synchronously here and
            // _catalogoInstalado becomes true before Loaded fires.
            if (productos != null)
            {
                InstalarCatalogo(AjusteCatalogo.Crear(productos.ToList(), VariantModeHelper.AreVariantsEnabled()));
            }
            else
            {
                // La apertura se queda liviana. Los productos se cargan en segundo plano
                // y, mientras tanto, la app sigue respondiendo.
                pnlFiltros.IsEnabled = false;
                // Filters and the apply button stay disabled until CargarCatalogoAsync installs
                // the catalog and enables them.
                btnAplicarSeleccionados.IsEnabled = false;
                // Fills the filter values from the empty catalog, so the value combo starts empty
                // and disabled.
                ActualizarValoresFiltro();
            }

            Loaded += AjustarPreciosWindow_Loaded;
            Closed += AjustarPreciosWindow_Closed;

            // Each realized row schedules its own thumbnail, which covers rows that come into view
            // after the initial pass.
            dgAjuste.LoadingRow += DgAjuste_LoadingRow;
        }

        /// <summary>
        /// The catalog read is fire-and-forget and handles its own errors, so only price-list
        /// failures reach the catch. The warmup in finally may find an empty page if the catalog is
        /// not in yet; CargarCatalogoAsync starts another pass after installing.
        /// </summary>
        private async void AjustarPreciosWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_catalogoInstalado)
                {
                    // El catálogo corre en segundo plano y no bloquea la ventana.
                    _ = CargarCatalogoAsync();
                }

                await CargarListasPreciosAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AjustarPreciosWindow] Error al cargar listas de precios: " + ex);
            }
            finally
            {
                IniciarCalentamientoMiniaturas();
            }
        }

        /// <summary>
        /// Reads products through the offline-capable read helper, builds the catalog on a worker
        /// thread, and installs it back on the UI thread.
        /// </summary>
        private async Task CargarCatalogoAsync()
        {
            _catalogoCts?.Cancel();
            // The local copy keeps this call checking its own token even if a later call replaces
            // _catalogoCts.
            var cts = _catalogoCts = new CancellationTokenSource();
            // The variant mode and the culture are captured on the UI thread, because the catalog
            // is built inside Task.Run.
            var variantes = VariantModeHelper.AreVariantsEnabled();
            var cultura = CultureInfo.CurrentCulture;

            try
            {
                // Lectura rápida con respaldo offline.
                var productos = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                        _db,
                        (db, ct) => db.GetAllProductosConProveedorAsync(null, null, null, ct),
                        "AjustarPrecios.Productos",
                        cts.Token);

                // El armado del catálogo corre fuera del hilo de UI.
                var catalogo = await Task.Run(() => AjusteCatalogo.Crear(productos, variantes, cultura), cts.Token);

                // Passing the token to Task.Run only stops the work from starting, so cancellation
                // during the build is checked here before anything is installed.
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // Runs on the UI thread, because the awaits resumed on the WPF dispatcher context.
                InstalarCatalogo(catalogo);
                pnlFiltros.IsEnabled = true;
                btnAplicarSeleccionados.IsEnabled = true;
                IniciarCalentamientoMiniaturas();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Stock",
                    "AjustarPrecios",
                    "No se pudieron leer los productos para ajustar precios.",
                    ex,
                    resultado: "FALLA");
                // After cancellation (the window closing) no dialog is shown and Close is not
                // called again.
                if (!cts.IsCancellationRequested)
                {
                    CustomMessageBox.Show(
                        "No se pudieron leer los productos. Cerrá esta ventana e intentá de nuevo.",
                        "Ajustar precios",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Close();
                }
            }
        }

        /// <summary>
        /// Subscribes the counter to every new row, resets the selection count, rebuilds the filter
        /// values and re-filters to page 1. It must run on the UI thread because it touches
        /// controls.
        /// </summary>
        private void InstalarCatalogo(AjusteCatalogo catalogo)
        {
            _catalogo = catalogo;
            _todosLosProductos = catalogo.Productos;
            _todosLosViewModels = catalogo.ViewModels;

            foreach (var vm in _todosLosViewModels)
            {
                vm.PropertyChanged += _seleccionCambiada;
            }

            _selectedCount = 0;
            barraSeleccion.SetCount(0);
            _catalogoInstalado = true;
            ActualizarValoresFiltro();
            AplicarFiltrosVista();
        }

        /// <summary>
        /// Stops all background work tied to the window: the catalog read, the thumbnail warmup and
        /// any pending refresh.
        /// </summary>
        private void AjustarPreciosWindow_Closed(object? sender, EventArgs e)
        {
            _catalogoCts?.Cancel();
            CancelarCalentamientoMiniaturas();
            _thumbnailRefreshDebounce.Stop();
            _pendingThumbnailRefresh = false;
        }

        /// <summary>
        /// Does nothing when the image column is hidden or the resource-constrained mode is on.
        /// Otherwise it cancels and disposes the previous pass before starting a new one.
        /// </summary>
        private void IniciarCalentamientoMiniaturas()
        {
            if (colImagen?.Visibility != Visibility.Visible || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
            {
                return;
            }

            if (_thumbnailWarmupCts != null)
            {
                _thumbnailWarmupCts.Cancel();
                _thumbnailWarmupCts.Dispose();
            }

            _thumbnailWarmupCts = new CancellationTokenSource();
            _ = CalentarMiniaturasAsync(_thumbnailWarmupCts.Token);
        }

        private void CancelarCalentamientoMiniaturas()
        {
            if (_thumbnailWarmupCts == null)
            {
                return;
            }

            _thumbnailWarmupCts.Cancel();
            _thumbnailWarmupCts.Dispose();
            _thumbnailWarmupCts = null;
        }

        /// <summary>
        /// Takes the rows of the current page that have an image URL or path and are not cached
        /// yet, up to 12, and resolves them two at a time. Afterwards it asks for a single grid
        /// refresh. Failures on individual images are swallowed so that one bad image does not stop
        /// the rest.
        /// </summary>
        private async Task CalentarMiniaturasAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The page items are read from the view before the first await, so this runs on
                // the calling UI thread.
                var paginaActual = (VistaProductosFiltrada as IEnumerable)?.Cast<object>()
                    .OfType<AjusteProductoViewModel>() ?? Enumerable.Empty<AjusteProductoViewModel>();
                var batch = paginaActual
                    .Where(vm => !string.IsNullOrWhiteSpace(vm.ImagenUrl) || !string.IsNullOrWhiteSpace(vm.ImagenPath))
                    .Where(vm => !ProductThumbnailConverter.IsCached(vm.ImagenUrl, vm.ImagenPath))
                    .Take(ThumbnailWarmupBatchLimit)
                    .ToList();

                if (batch.Count == 0)
                {
                    return;
                }

                using var throttler = new SemaphoreSlim(ThumbnailWarmupParallelism, ThumbnailWarmupParallelism);
                // Every item waits on the semaphore. With 12 items and a limit of 2, at most 2
                // ResolveAsync calls are in flight at any moment.
                await Task.WhenAll(batch.Select(async vm =>
                {
                    await throttler.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await ProductThumbnailConverter.ResolveAsync(vm.ImagenUrl, vm.ImagenPath)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that WhenAll ends and the outer catch drops
                        // the pass without asking for a refresh.
                        throw;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        throttler.Release();
                    }
                })).ConfigureAwait(false);

                if (!cancellationToken.IsCancellationRequested)
                {
                    // ConfigureAwait(false) left the UI thread, so the refresh request is
                    // marshalled back through the dispatcher.
                    await Dispatcher.InvokeAsync(RequestThumbnailGridRefresh, DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same guards as the page warmup, so rows realized while images are hidden start
        /// no work.
        /// </summary>
        private void DgAjuste_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            if (colImagen?.Visibility != Visibility.Visible || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
            {
                return;
            }

            if (e.Row?.Item is AjusteProductoViewModel vm)
            {
                _ = WarmThumbnailForRowAsync(vm);
            }
        }

        /// <summary>
        /// Resolves one row's thumbnail if it has an image and is not cached, then asks for a
        /// debounced refresh. All errors are swallowed because the call is fire-and-forget.
        /// </summary>
        private async Task WarmThumbnailForRowAsync(AjusteProductoViewModel vm)
        {
            try
            {
                if (vm == null
                    || colImagen?.Visibility != Visibility.Visible
                    || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(vm.ImagenUrl) && string.IsNullOrWhiteSpace(vm.ImagenPath))
                {
                    return;
                }

                if (ProductThumbnailConverter.IsCached(vm.ImagenUrl, vm.ImagenPath))
                {
                    return;
                }

                await ProductThumbnailConverter.ResolveAsync(vm.ImagenUrl, vm.ImagenPath).ConfigureAwait(false);
                // Runs after ConfigureAwait(false), so it returns to the dispatcher before
                // touching the timer.
                await Dispatcher.InvokeAsync(RequestThumbnailGridRefresh, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Las miniaturas viven en cache; refrescamos la grilla con debounce porque todas llegan
        /// casi al mismo tiempo y un refresh por miniatura repinta en cascada sobre el DataGrid.
        /// </summary>
        private void RequestThumbnailGridRefresh()
        {
            // Ignored before the window is loaded or once the grid is gone.
            if (!IsLoaded || dgAjuste == null)
            {
                return;
            }

            _pendingThumbnailRefresh = true;
            // Stopping and then starting restarts the 180 ms interval. Ten completions 50 ms apart
            // give one refresh 180 ms after the last of them.
            _thumbnailRefreshDebounce.Stop();
            _thumbnailRefreshDebounce.Start();
        }

        private void ThumbnailRefreshDebounce_Tick(object? sender, EventArgs e)
        {
            // Stopped first so that each scheduled refresh fires once.
            _thumbnailRefreshDebounce.Stop();
            if (!_pendingThumbnailRefresh || !IsLoaded || dgAjuste == null)
            {
                return;
            }

            _pendingThumbnailRefresh = false;
            try
            {
                // Regenerates the rows of the current page so the thumbnail converter runs again
                // against the now-filled cache.
                dgAjuste.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                // El control está re-renderizando; el siguiente debounce puede completar el refresh.
                RequestThumbnailGridRefresh();
            }
        }

        /// <summary>
        /// Only a window in the Normal state is adjusted. The max limits are lifted so that
        /// EnsureVisible can size the window to the work area.
        /// </summary>
        private void AjustarTamanioInicialAlMonitor()
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;

            try
            {
                WindowWorkAreaHelper.EnsureVisible(this, true);
            }
            catch (Exception)
            {
                // Ignorar errores de hook durante render/cierre
            }
        }

        /// <summary>
        /// Reads the price lists, keeps the active ones ordered for the checkbox list, preselects
        /// only list 1, and then syncs the price columns. Any failure leaves the existing selection
        /// and columns as they were.
        /// </summary>
        private async Task CargarListasPreciosAsync()
        {
            try
            {
                var listas = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _db,
                    (db, ct) => db.GetListasPreciosAsync(ct),
                    "AjustarPrecios.Listas",
                    CancellationToken.None);

                _listasPrecios = PrecioListaHelper.NormalizeListas(listas).ToList();

                // Orden 0 sorts by Id instead. Lists Id1/Orden0, Id2/Orden1 and Id3/Orden0 get
                // keys 1, 1 and 3, and the tie on 1 is broken by Id, giving 1, 2, 3.
                var listasActivas = _listasPrecios.Where(l => l.Activa).OrderBy(l => l.Orden == 0 ? l.Id : l.Orden).ThenBy(l => l.Id).ToList();
                if (listasActivas.Count == 0)
                {
                    // With no active list, only list 1 is offered; the result is empty if list 1
                    // does not exist.
                    listasActivas = _listasPrecios.Where(l => l.Id == 1).ToList();
                }

                // Old entries are unsubscribed before Clear, so a reload does not leave handlers
                // on discarded items.
                foreach (var existente in ListasSeleccion.ToList())
                {
                    existente.PropertyChanged -= ListaSeleccion_PropertyChanged;
                }

                ListasSeleccion.Clear();
                foreach (var lista in listasActivas)
                {
                    var seleccion = new ListaPrecioSeleccion(lista)
                    {
                        IsSelected = lista.Id == 1
                    };
                    seleccion.PropertyChanged += ListaSeleccion_PropertyChanged;
                    ListasSeleccion.Add(seleccion);
                }

                ActualizarColumnasPrecios();
            }
            catch (Exception ex)
            {
                // Fallback silencioso: si falla, el operador sigue viendo la columna de lista principal.
                Debug.WriteLine("[AjustarPreciosWindow] Error en CargarListasPreciosAsync: " + ex);
            }
        }

        private void ListaSeleccion_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(ListaPrecioSeleccion.IsSelected), StringComparison.Ordinal))
            {
                return;
            }

            ActualizarColumnasPrecios();
        }

        /// <summary>
        /// The grid has fixed columns for list ids 1 to 5 only. A list with another id can be
        /// chosen and adjusted but has no column.
        /// </summary>
        private void ActualizarColumnasPrecios()
        {
            ActualizarColumnaPrecio(colPrecioVentaLista1, 1);
            ActualizarColumnaPrecio(colPrecioVentaLista2, 2);
            ActualizarColumnaPrecio(colPrecioVentaLista3, 3);
            ActualizarColumnaPrecio(colPrecioVentaLista4, 4);
            ActualizarColumnaPrecio(colPrecioVentaLista5, 5);
        }

        /// <summary>
        /// The header comes from the selectable entry, or from the full set when the list is not
        /// active. The column is visible only while that list's checkbox is ticked.
        /// </summary>
        private void ActualizarColumnaPrecio(DataGridColumn? column, int listaId)
        {
            if (column == null)
            {
                return;
            }

            var selected = ListasSeleccion.FirstOrDefault(l => l.Id == listaId);
            var lista = selected?.Lista ?? _listasPrecios.FirstOrDefault(l => l.Id == listaId);
            column.Header = PrecioListaHelper.BuildPrecioHeader("P. Venta", lista);
            column.Visibility = selected?.IsSelected == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ActualizarValoresFiltro()
        {
            ValoresFiltroDisponibles.Clear();
            string? valorPrevio = ValorFiltroSeleccionado;
            cmbFiltroValor.IsEnabled = FiltroTipoSeleccionadoIndex != 0;

            // Reutiliza las listas distintas ya calculadas en el mismo pase sobre los
            // productos (AjusteCatalogo.Crear).
            var opciones = FiltroTipoSeleccionadoIndex switch
            {
                1 => _catalogo.Marcas,
                2 => _catalogo.Categorias,
                3 => _catalogo.Proveedores,
                _ => (IReadOnlyList<string>)Array.Empty<string>()
            };
            foreach (var opcion in opciones)
            {
                ValoresFiltroDisponibles.Add(opcion);
            }

            if (valorPrevio != null && ValoresFiltroDisponibles.Contains(valorPrevio))
            {
                ValorFiltroSeleccionado = valorPrevio;
            }
            else
            {
                ValorFiltroSeleccionado = ValoresFiltroDisponibles.FirstOrDefault();
            }
        }

        /// <summary>
        /// Recalcula la lista filtrada sobre la fuente completa en memoria y pasa a la página 1.
        /// </summary>
        private void AplicarFiltrosVista()
        {
            if (VistaProductosFiltrada is null)
            {
                return;
            }

            // The view flag hides rows without stock. The type index and value must follow the
            // FiltrosDisponibles order.
            _filtrados = AjusteCatalogo.Filtrar(
                _todosLosViewModels,
                chkOcultarSinStock?.IsChecked == true,
                FiltroTipoSeleccionadoIndex,
                ValorFiltroSeleccionado);
            MostrarPagina(1);
        }

        /// <summary>
        /// Muestra <paramref name="pagina"/> (ya acotada por AjusteCatalogo.Pagina) y refresca solo los
        /// items de la página actual. El origen vive entero en <c>_filtrados</c>: cambiar de página no
        /// toca el filtro, el orden ni los checkboxes tildados.
        /// </summary>
        private void MostrarPagina(int pagina)
        {
            try
            {
                if (dgAjuste != null && !dgAjuste.CommitEdit(DataGridEditingUnit.Cell, true))
                {
                    dgAjuste.CancelEdit(DataGridEditingUnit.Cell);
                }
            }
            catch (InvalidOperationException)
            {
                // Edición no disponible; el Refresh sobre la misma lista no pierde datos.
            }

            // Pagina returns the clamped page, the total pages and that page's slice. For 250
            // filtered rows there are 3 pages, and page 3 holds 50 rows.
            var corte = AjusteCatalogo.Pagina(_filtrados, pagina, AjustePageSize);
            _pageNumber = corte.Page;
            _pageCount = corte.Pages;

            _pagina.Clear();
            foreach (var vm in corte.Items)
            {
                _pagina.Add(vm);
            }

            ActualizarPaginador();
        }

        private void ActualizarPaginador()
        {
            if (TxtPageInfo == null)
            {
                return;
            }

            // Prev and Next are enabled only when a neighbouring page exists, so the click
            // handlers ask for an adjacent page.
            TxtPageInfo.Text = CustomBarcodeControl.PageInfoText(_pageNumber, _pageCount, _filtrados.Count);
            BtnPagePrev.IsEnabled = _pageNumber > 1;
            BtnPageNext.IsEnabled = _pageNumber < _pageCount;
        }

        private void BtnPagePrev_Click(object sender, RoutedEventArgs e)
        {
            MostrarPagina(_pageNumber - 1);
        }

        private void BtnPageNext_Click(object sender, RoutedEventArgs e)
        {
            MostrarPagina(_pageNumber + 1);
        }

        /// <summary>
        /// Mantiene el conteo de la barra flotante al día con cada tilde individual. Ignorado
        /// mientras se aplica una selección en bloque (allí se hace aparte con el total exacto).
        /// </summary>
        private void FilaSeleccionCambiada(object? sender, PropertyChangedEventArgs e)
        {
            if (_bulkSelecting
                || e.PropertyName != nameof(AjusteProductoViewModel.IsSelected)
                || sender is not AjusteProductoViewModel)
            {
                return;
            }

            _selectedCount += ((AjusteProductoViewModel)sender).IsSelected ? 1 : -1;
            barraSeleccion.SetCount(_selectedCount);
        }

        /// <summary>
        /// Marca o desmarca <paramref name="filas"/> en bloque sin disparar el actualizador por
        /// fila, y deja el conteo real de la barra flotante. Cero ida y vuelta a la base.
        /// </summary>
        private void CambiarSeleccion(IEnumerable<AjusteProductoViewModel> filas, bool marcadas)
        {
            _bulkSelecting = true;
            try
            {
                foreach (var vm in filas)
                {
                    vm.IsSelected = marcadas;
                }
            }
            finally
            {
                _bulkSelecting = false;
            }

            _selectedCount = _todosLosViewModels.Count(vm => vm.IsSelected);
            barraSeleccion.SetCount(_selectedCount);
        }

        // El XAML engancha este controlador a Checked/Unchecked de chkOcultarSinStock, así que el
        // nombre del método tiene que seguir siendo el mismo.
        private void FiltroCambiado_Handler(object? sender, RoutedEventArgs e)
        {
            AplicarFiltrosVista();
        }

        private void BtnAplicarFiltro_Click(object sender, RoutedEventArgs e)
        {
            // Con el catálogo ya en memoria "Aplicar filtros" refiltra al instante.
            AplicarFiltrosVista();
            AppLog.Info("Stock", "AjustarPrecios", "Filtro aplicado en ajustar precios.", resultado: "OK", extra: new Dictionary<string, string>
            {
                ["TipoFiltro"] = FiltroTipoSeleccionadoIndex.ToString(CultureInfo.InvariantCulture),
                ["ValorFiltro"] = ValorFiltroSeleccionado!
            });
        }

        /// <summary>
        /// Devuelve el filtro a su valor por defecto ("Todos").
        /// </summary>
        private void BtnLimpiarFiltro_Click(object sender, RoutedEventArgs e)
        {
            FiltroTipoSeleccionadoIndex = 0;
        }

        /// <summary>
        /// Runs the whole bulk adjustment: guard and permission checks, input parsing, a check that
        /// no price would drop to zero or below, a confirmation summary, batch building that adds
        /// related products, the write, and a result dialog. It closes the window with true only
        /// when nothing failed.
        /// </summary>
        private async void Aplicar_Click(object sender, RoutedEventArgs e)
        {
            // When Skipped is set, the click is dropped without doing anything.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Ajustar precios");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!await PermissionGuard.RequireAsync("Stock", "ajustar precios"))
            {
                return;
            }

            // Index 1 of the adjustment type means a fixed amount, and anything else a percentage.
            // pct holds either value. Negatives are rejected, while zero passes.
            bool esPorMonto = cmbTipoAjuste.SelectedIndex == 1;
            if (!PrecioRedondeo.TryParseValor(txtPorcentaje.Text, out var pct) || pct < 0m)
            {
                CustomMessageBox.Show(
                    esPorMonto
                        ? "Monto inválido. Use punto (.) o coma (,) como separador decimal."
                        : "Porcentaje inválido. Use punto (.) o coma (,) como separador decimal.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var listasElegidas = ListasSeleccion.Where(l => l.IsSelected).ToList();
            if (!listasElegidas.Any())
            {
                CustomMessageBox.Show("Seleccione al menos una lista de precios.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool incrementar = cmbOperacion.SelectedIndex == 0;
            // Selection is read from the whole catalog, so rows on other pages or hidden by the
            // filter are adjusted too.
            var productosSeleccionados = _todosLosViewModels.Where(vm => vm.IsSelected).ToList();

            if (!productosSeleccionados.Any())
            {
                CustomMessageBox.Show("No hay productos seleccionados para aplicar el ajuste.", "Selección Vacía", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // --- PRE-VALIDACIÓN: calcular cuáles precios quedarían en negativo S O 0 ---
            // Contempla todas las listas seleccionadas (Columnas independientes)
            int afectados = 0;
            // Every product and list pair that TryAjustar refuses is counted, before any
            // deduplication. With variants on, each product in the row's group is checked. Two
            // rows, three lists and no variants mean six checks.
            foreach (var vmPre in productosSeleccionados)
            {
                var gruposPre = VariantModeHelper.AreVariantsEnabled() ? vmPre.GrupoProductos : new[] { vmPre.Producto };
                foreach (var prodPre in gruposPre)
                {
                    foreach (var listaSel in listasElegidas)
                    {
                        if (!PrecioRedondeo.TryAjustar(
                                PrecioListaHelper.GetPrecioVenta(prodPre, listaSel.Id),
                                pct,
                                esPorMonto,
                                incrementar,
                                out _))
                        {
                            afectados++;
                        }
                    }
                }
            }
            if (afectados > 0)
            {
                CustomMessageBox.Show(esPorMonto
                    ? $"Con ese monto, {afectados} precio(s) quedarían en cero o negativos. Ingresá un monto menor; no se cambió nada."
                    : $"Con ese porcentaje, {afectados} precio(s) quedarían en cero o negativos. Ingresá un porcentaje menor a 100; no se cambió nada.",
                    "Ajustar precios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The preview shows only the first chosen list and the first five selected rows, each
            // using the row's main product.
            var primeraLista = listasElegidas.First();
            string headerPrecio = PrecioListaHelper.BuildPrecioHeader("Precio de venta", primeraLista.Lista);
            var resumen = new System.Text.StringBuilder($"Se ajustará {headerPrecio} de {productosSeleccionados.Count} producto(s):\n");
            int mostrar = 5;
            foreach (var vmPre in productosSeleccionados.Take(mostrar))
            {
                var antes = PrecioListaHelper.GetPrecioVenta(vmPre.Producto, primeraLista.Id);
                PrecioRedondeo.TryAjustar(antes, pct, esPorMonto, incrementar, out var calculado);
                resumen.AppendLine($"- {vmPre.Articulo}: {antes.ToCurrencyClean()} -> {calculado.ToCurrencyClean()}");
            }
            if (productosSeleccionados.Count > mostrar)
            {
                resumen.AppendLine("...y otros.");
            }
            if (listasElegidas.Count > 1)
            {
                resumen.AppendLine();
                resumen.AppendLine("Listas seleccionadas: " + string.Join(", ", listasElegidas.Select(l => l.Nombre)));
            }
            resumen.AppendLine("\n¿Continuar?");

            // --- CONFIRMACIÓN: mostrar resumen y pedir confirmación ANTES de ejecutar ---
            var resultado = CustomMessageBox.Show(
                resumen.ToString(),
                "Confirmar Ajuste Masivo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Only an explicit No cancels here; any other result continues to the write.
            if (resultado == MessageBoxResult.No)
            {
                AppLog.Advertencia("Stock", "AjustarPrecios", "Ajuste masivo cancelado por usuario.", resultado: "CANCELADO");
                return;
            }

            // --- EJECUTAR AJUSTE ---
            int actualizados = 0;
            int errores = 0;
            string erroresDetalle = "";

            Mouse.OverrideCursor = Cursors.Wait;

            // The key is "productId:listId". A product reached through two selected rows of the
            // same group is written once per list.
            var procesados = new HashSet<string>(); // Deduplica por (Productos.Id, Listas.Id)

            // Armamos los lotes por lista y, ANTES de abrir la transacción, sumamos
            // los productos hermanos de los seleccionados.
            var batchPorLista = new Dictionary<int, List<(Producto Producto, decimal PrecioCalculado)>>();
            foreach (var listaSel in listasElegidas)
            {
                batchPorLista[listaSel.Id] = new List<(Producto, decimal)>();
            }

            foreach (var vm in productosSeleccionados)
            {
                // Con variantes activas el ajuste se replica a todo el grupo (uno por variante).
                var grupo = VariantModeHelper.AreVariantsEnabled() ? vm.GrupoProductos : new[] { vm.Producto };

                foreach (var prod in grupo)
                {
                    foreach (var listaSel in listasElegidas)
                    {
                        var clave = $"{prod.Id}:{listaSel.Id}";
                        if (!procesados.Add(clave))
                        {
                            continue;
                        }

                        var precioActual = PrecioListaHelper.GetPrecioVenta(prod, listaSel.Id);
                        // The success flag is ignored because the pre-validation already rejected
                        // any pair that would fail.
                        PrecioRedondeo.TryAjustar(precioActual, pct, esPorMonto, incrementar, out var nuevoPrecio);
                        batchPorLista[listaSel.Id].Add((prod, nuevoPrecio));
                    }
                }
            }

            // Extra product and price pairs returned by PrecioLotes for each list are appended to
            // that list's batch. Their ids feed the "lotes agregados" note.
            var lotesAgregados = new HashSet<int>();
            foreach (var listaSel in listasElegidas)
            {
                foreach (var hermano in PrecioLotes.HermanosDeLosSeleccionados(
                             batchPorLista[listaSel.Id], _todosLosProductos, VariantModeHelper.AreVariantsEnabled()))
                {
                    batchPorLista[listaSel.Id].Add(hermano);
                    lotesAgregados.Add(hermano.Producto.Id);
                }
            }

            // Maps each product id to its grid row. TryAdd keeps the first row when an id repeats.
            var filaPorProductoId = new Dictionary<int, AjusteProductoViewModel>();
            foreach (var vmInforme in _todosLosViewModels)
            {
                filaPorProductoId.TryAdd(vmInforme.Producto.Id, vmInforme);
            }

            try
            {
                // The callback runs only after the commit, once per written item. Only list 1
                // updates the row's visible price, and only products with a barcode raise the
                // app-wide price event.
                _productosActualizadosIds = await AplicarBatchAsync(_db, batchPorLista, (prod, listaId, nuevoPrecioVenta) =>
                {
                    if (listaId == 1
                        && filaPorProductoId.TryGetValue(prod.Id, out var vm))
                    {
                        vm.PrecioVenta = nuevoPrecioVenta;
                    }

                    if (!string.IsNullOrEmpty(prod.CodigoBarra))
                    {
                        App.RaiseProductPriceChanged(prod.CodigoBarra, nuevoPrecioVenta, listaId);
                    }
                });

                // Counts written pairs, not distinct products. One product adjusted on two lists
                // adds 2.
                actualizados = batchPorLista.Sum(kvp => kvp.Value.Count);
            }
            catch (Exception ex)
            {
                // On failure, the deduplicated selected pairs are reported as errors, excluding
                // appended pairs. Nothing is counted as updated because the transaction was not
                // committed.
                errores = procesados.Count;
                actualizados = 0;
                erroresDetalle = "Error en transacción batch: " + ex.Message + "\n";
            }

            Mouse.OverrideCursor = null;

            string mensajeFinal = $"{actualizados} producto(s) actualizados exitosamente.";

            if (errores == 0 && lotesAgregados.Count > 0)
            {
                mensajeFinal += $"\nIncluye {lotesAgregados.Count} lote(s) de los mismos productos que no estaban seleccionados.";
            }

            if (errores > 0)
            {
                mensajeFinal += $"\n\n{errores} producto(s) no se pudieron actualizar:\n{erroresDetalle}";
                CustomMessageBox.Show(mensajeFinal, "Resultado del Ajuste (con errores)", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                CustomMessageBox.Show(mensajeFinal, "Resultado del Ajuste", MessageBoxButton.OK, MessageBoxImage.Information);

            }
            AppLog.Info(
                "Stock",
                "AjustarPrecios",
                "Ajuste masivo finalizado.",
                resultado: errores == 0 ? "OK" : "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Actualizados"] = actualizados.ToString(CultureInfo.InvariantCulture),
                    ["Errores"] = errores.ToString(CultureInfo.InvariantCulture),
                    ["Operacion"] = cmbOperacion.SelectedIndex == 0 ? "Incrementar" : "Decrementar",
                    ["TipoAjuste"] = esPorMonto ? "Monto" : "Porcentaje",
                    ["Valor"] = pct.ToString(CultureInfo.InvariantCulture)
                });
            // The dialog result is true only when the write succeeded.
            DialogWindowHelper.CerrarConResultado(this, errores == 0);
        }

        /// <summary>
        /// Aplica el ajuste con un `UPDATE ... WHERE Id IN (...)` multi-fila por par (lista, precio
        /// nuevo), dentro de una única transacción. `alActualizarEnMemoria` recibe
        /// cada valor efectivamente guardado.
        /// </summary>
        internal static async Task<IReadOnlyList<int>> AplicarBatchAsync(
            IDatabaseHelper db,
            IReadOnlyDictionary<int, List<(Producto Producto, decimal PrecioCalculado)>> batchPorLista,
            Action<Producto, int, decimal>? alActualizarEnMemoria = null)
        {
            using var conn = db.GetConnection();
            await conn.OpenAsync();

            using var trx = conn.BeginTransaction();
            foreach (var kvp in batchPorLista)
            {
                int listaId = kvp.Key;
                var items = kvp.Value;
                if (items.Count == 0)
                {
                    continue;
                }

                // The column name comes from the helper and is concatenated into the SQL. The
                // price and ids are passed as parameters.
                string columna = PrecioListaHelper.GetColumnName(listaId);

                // Agrupar por precio calculado para generar un UPDATE .In(...) por tanda.
                var grupos = items.GroupBy(i => i.PrecioCalculado);
                foreach (var grupo in grupos)
                {
                    var ids = grupo.Select(i => i.Producto.Id).ToList();
                    await conn.ExecuteAsync(
                        "UPDATE Productos SET " + columna + " = @pv WHERE Id IN @Ids",
                        new { pv = grupo.Key, Ids = ids }, trx);
                }

            }

            trx.Commit();

            // Reflejar en el modelo en memoria recién después del commit: si algo falla antes, la
            // excepción propaga y la memoria queda igual que la base.
            foreach (var kvp in batchPorLista)
            {
                int listaId = kvp.Key;
                foreach (var item in kvp.Value)
                {
                    var prod = item.Producto;
                    var nuevoPrecioVenta = item.PrecioCalculado;

                    PrecioListaHelper.SetPrecioVenta(prod, listaId, nuevoPrecioVenta);
                    alActualizarEnMemoria?.Invoke(prod, listaId, nuevoPrecioVenta);
                }
            }
            // Distinct ids across all lists, so a product changed on three lists appears once.
            var idsActualizados = batchPorLista.Values
                .SelectMany(items => items.Select(i => i.Producto.Id))
                .Distinct()
                .ToList();

            // The sync is queued on the thread pool and not awaited. Its errors are only written
            // to debug output, and this catch covers only a failure to schedule it.
            try
            {
                if (idsActualizados.Any())
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await db.QueueTiendaNubeSyncBatchAsync(idsActualizados, "upsert");
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("[Tienda Nube] Error al encolar sync de ajuste batch: " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[Tienda Nube] Excepción al disparar sync de ajuste batch: " + ex.Message);
            }

            return idsActualizados;
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Selects every row that passes the current filter on all pages, not just the visible one.
        /// </summary>
        private void BtnSeleccionarTodos_Click(object sender, RoutedEventArgs e)
        {
            // Aplica a toda la lista filtrada, no solo a la página visible. El conteo lo deja
            // CambiarSeleccion con el total exacto.
            CambiarSeleccion(_filtrados, true);
        }

        private void BtnDeseleccionarTodos_Click(object sender, RoutedEventArgs e)
        {
            CambiarSeleccion(_filtrados, false);
        }

        /// <summary>
        /// Toggles the row on mouse-down and marks the event handled, so the CheckBox does not
        /// toggle it a second time and a single click is enough even when the row is not selected.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is CheckBox checkbox && checkbox.DataContext is AjusteProductoViewModel vm)
            {
                vm.IsSelected = !vm.IsSelected;
                e.Handled = true;
            }
        }
    }
}
