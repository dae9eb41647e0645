/*
 * Loads one product, or the products sharing a barcode (optionally widened to a whole variant
 * group), into a grid and writes one new sale price for the selected price list to all of them. On
 * load, price lists are fetched and one is selected before products are queried, so each row can
 * show the price of that list. Every product query adds the same optional sucursal clause. Each
 * ProductoRow keeps all five list prices and exposes the one for the current list. Saving parses
 * the text box, updates the database, copies the value into the rows, raises a price-changed event
 * per barcode and closes the dialog with a true result.
 */
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class EditarPreciosWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Database access used by every query and by the price update on save.
        /// </summary>
        private readonly IDatabaseHelper _db;
        private readonly string _ean;
        /// <summary>
        /// Set only by the Producto constructor, and only for a positive id. When present it takes
        /// precedence over _ean in every lookup in CargarAsync.
        /// </summary>
        private readonly int? _productoIdInicial;
        /// <summary>
        /// When true, and variants are enabled, CargarAsync may widen the seed product to its
        /// parent plus all children. It is false in both simple-edit paths.
        /// </summary>
        private readonly bool _cargarGrupoPorVariantes;
        private readonly ConnectionMonitor? _connectionMonitor;
        private readonly CollectionViewSource _view;
        /// <summary>
        /// Fallback list id, already forced to at least 1, used whenever no list is selected.
        /// </summary>
        private readonly int _listaPrecioIdInicial;
        private readonly bool _modoEdicionSimple;
        /// <summary>
        /// Cancels the previous thumbnail warm-up when a new one starts and when the window closes.
        /// </summary>
        private CancellationTokenSource? _thumbnailWarmupCts;
        /// <summary>
        /// All normalized lists, active or not. The active subset is copied into
        /// ListasPreciosActivas.
        /// </summary>
        private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
        /// <summary>
        /// Product ids the save will update. It is rebuilt from the loaded rows, keeping positive
        /// ids only, once CargarAsync has added any rows.
        /// </summary>
        private readonly List<int> _productoIdsObjetivo = new List<int>();
        /// <summary>
        /// Trimmed search text read by the view filter. The filter reads this field rather than the
        /// text box.
        /// </summary>
        private string _textoFiltroBusqueda = string.Empty;
        /// <summary>
        /// Reentrancy flag for CargarListasPreciosAsync. It also stops ActualizarPreciosSegunLista
        /// from running while lists are being rebuilt.
        /// </summary>
        private bool _cargandoListas;
        private ListaPrecio? _listaPrecioSeleccionada;

        public ObservableCollection<ListaPrecio> ListasPreciosActivas { get; } = new();

        public ObservableCollection<ProductoRow> Productos { get; } = new();

        /// <summary>
        /// Bound to the list selector. Null and re-selecting the same Id are ignored, so rows are
        /// only recomputed on a real change of list.
        /// </summary>
        public ListaPrecio? ListaPrecioSeleccionada
        {
            get => _listaPrecioSeleccionada;
            set
            {
                if (value == null || _listaPrecioSeleccionada?.Id == value.Id) return;
                _listaPrecioSeleccionada = value;
                OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));
                ActualizarPreciosSegunLista();
            }
        }

        /// <summary>
        /// Falls back to the constructor's list id when nothing is selected, for example when
        /// loading the lists threw. Every price read and write goes through this value.
        /// </summary>
        public int ListaPrecioSeleccionadaId => _listaPrecioSeleccionada?.Id ?? _listaPrecioIdInicial;
        /// <summary>
        /// The selector is shown only when there are at least two active lists to choose between.
        /// </summary>
        public bool MostrarSelectorListaPrecio => ListasPreciosActivas.Count > 1;
        public bool MostrarControlesBusqueda => !_modoEdicionSimple;
        private static bool ShouldScopeProductosBySucursal()
            => SucursalContextHelper.ShouldScopeOperationalDataBySucursal();

        private static int GetScopedProductosSucursalId()
            => SucursalContextHelper.GetScopedOperationalSucursalId();

        private static string ProductosSucursalClause(string alias = "")
        {
            if (!ShouldScopeProductosBySucursal())
            {
                return string.Empty;
            }

            var prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias + ".";
            return $"COALESCE({prefix}SucursalId, 1) = @SucursalId";
        }

        public decimal? NuevoPrecioGuardado { get; private set; }

        /// <summary>
        /// Opens by barcode. Grouping by variants is allowed only outside simple-edit mode, and a
        /// null ean stays null after the null-conditional Trim.
        /// </summary>
        public EditarPreciosWindow(string ean, IDatabaseHelper db, int listaPrecioId = 1, bool modoEdicionSimple = false)
            : this(db, listaPrecioId)
        {
            _ean = ean?.Trim();
            _modoEdicionSimple = modoEdicionSimple;
            _cargarGrupoPorVariantes = !modoEdicionSimple;
            Title = string.IsNullOrWhiteSpace(_ean)
                ? "Ver o editar precio"
                : $"Ver o editar precio: {_ean}";
        }

        /// <summary>
        /// Opens for a known product. The id drives the lookup when it is positive; otherwise the
        /// barcode is used. It is always simple-edit mode, so no variant group is loaded.
        /// </summary>
        public EditarPreciosWindow(Producto producto, IDatabaseHelper db, int listaPrecioId = 1)
            : this(db, listaPrecioId)
        {
            ArgumentNullException.ThrowIfNull(producto);

            _productoIdInicial = producto.Id > 0 ? producto.Id : null;
            _ean = producto.CodigoBarra?.Trim();
            _modoEdicionSimple = true;
            _cargarGrupoPorVariantes = false;
            Title = BuildProductTitle(producto);
        }

        /// <summary>
        /// Shared setup, which runs before the public constructors assign their own fields. Loading
        /// is deferred to Loaded, by which time _ean and the mode flags are set.
        /// </summary>
        private EditarPreciosWindow(IDatabaseHelper db, int listaPrecioId)
        {
            InitializeComponent();
            DataContext = this;
            _db = db;
            // Any id of zero or below becomes list 1. For example, passing 0 or -3 selects list 1.
            _listaPrecioIdInicial = listaPrecioId <= 0 ? 1 : listaPrecioId;
            // The CollectionViewSource is declared as a XAML resource, and its filter is
            // ProductosView_Filter. Refresh re-runs that filter.
            _view = (CollectionViewSource)FindResource("ProductosView");
            // The cost column's visibility and the checkbox both start from the persisted setting.
            ColCosto.Visibility = Settings.Default.OcultarCostoEditarPrecio
                ? Visibility.Collapsed
                : Visibility.Visible;
            ChkOcultarCosto.IsChecked = Settings.Default.OcultarCostoEditarPrecio;
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
            Loaded += async (_, __) =>
            {
                try
                {
                    // Lists must be loaded first, because CargarAsync asks each row for the price
                    // of ListaPrecioSeleccionadaId.
                    await CargarListasPreciosAsync();
                    await CargarAsync();
                    _view.View?.Refresh();
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "No se pudieron cargar los productos:\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    AppLog.Error("Stock", "EditarPrecio", "Error al cargar productos.", ex, resultado: "FALLA", extra: new Dictionary<string,string?>{
                        ["CodigoBarra"] = _ean
                    });
                }
            };
        }

        /// <summary>
        /// Adds the compact variant summary in brackets unless the helper reports "Sin variantes".
        /// A blank article name is shown as "producto".
        /// </summary>
        private static string BuildProductTitle(Producto producto)
        {
            var nombre = string.IsNullOrWhiteSpace(producto.Articulo)
                ? "producto"
                : producto.Articulo.Trim();
            var variantes = VariantModeHelper.GetCompactVariantSummary(
                producto.VarianteAtributo1Nombre,
                producto.Talle,
                producto.VarianteAtributo2Nombre,
                producto.Color);

            if (!string.Equals(variantes, "Sin variantes", StringComparison.OrdinalIgnoreCase))
            {
                return $"Ver o editar precio: {nombre} [{variantes}]";
            }

            return $"Ver o editar precio: {nombre}";
        }

        private async Task CargarListasPreciosAsync()
        {
            // A second call while one is running returns at once without waiting for it.
            if (_cargandoListas) return;
            _cargandoListas = true;
            try
            {
                var listas = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _db,
                    static (db, ct) => db.GetListasPreciosAsync(ct),
                    "EditarPrecios.Listas",
                    CancellationToken.None);

                // Active lists are sorted by Orden, with Orden 0 replaced by the list's Id, and
                // ties are broken by Id. Example: lists Id1/Orden0, Id2/Orden0 and Id3/Orden1 get
                // keys 1, 2 and 1, giving the order Id1, Id3, Id2.
                _listasPrecios = PrecioListaHelper.NormalizeListas(listas).ToList();
                var visibles = _listasPrecios
                    .Where(l => l.Activa)
                    .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
                    .ThenBy(l => l.Id)
                    .ToList();

                // If no list is active, list 1 is shown alone, provided the normalized set
                // contains it; otherwise the selector stays empty.
                if (visibles.Count == 0)
                {
                    visibles = _listasPrecios.Where(l => l.Id == 1).ToList();
                }

                ListasPreciosActivas.Clear();
                foreach (var lista in visibles) ListasPreciosActivas.Add(lista);
                OnPropertyChanged(nameof(MostrarSelectorListaPrecio));
                OnPropertyChanged(nameof(MostrarControlesBusqueda));

                // Assigns the backing field directly, so the setter's recalculation is skipped.
                // The requested list is used if it is visible, otherwise the first visible list.
                _listaPrecioSeleccionada = visibles.FirstOrDefault(l => l.Id == _listaPrecioIdInicial)
                                           ?? visibles.FirstOrDefault();
                OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));
                ActualizarHeaderPrecioVenta();
            }
            catch (Exception ex)
            {Debug.WriteLine(ex); }
            finally
            {
                _cargandoListas = false;
            }
        }

        private void ActualizarHeaderPrecioVenta()
        {
            // The column may be null if this runs before the template is built, so the header
            // update is skipped in that case.
            if (ColPrecioVenta != null)
            {
                ColPrecioVenta.Header = PrecioListaHelper.BuildPrecioHeader(
                    "P. Unit. Venta",
                    _listaPrecioSeleccionada);
            }
        }

        private void ActualizarPreciosSegunLista()
        {
            // While lists are loading, rows are priced afterwards by CargarAsync instead.
            if (_cargandoListas) return;

            foreach (var producto in Productos)
            {
                producto.SetPrecioVentaDesdeLista(ListaPrecioSeleccionadaId);
            }

            if (Productos.Any())
            {
                // Resets the suggested price to the first row's price in the new list, formatted
                // es-AR with up to two decimals. For example, 1234.5 is shown as "1234,5".
                TxtNuevoPrecio.Text = Productos.First().PrecioVenta.ToString("0.##", new CultureInfo("es-AR"));
            }

            ActualizarHeaderPrecioVenta();
        }

        /// <summary>
        /// Runs three stages. First it finds seed rows by id or by barcode; then it decides whether
        /// to expand to a variant group; then it loads full rows and builds ProductoRow items. It
        /// returns early with an empty grid when no seed is found or there is neither an id nor a
        /// barcode.
        /// </summary>
        async Task CargarAsync()
        {
            Productos.Clear();
            _productoIdsObjetivo.Clear();
            var variantesHabilitadas = VariantModeHelper.AreVariantsEnabled();
            var ids = new List<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, int? PadreID, string Talle, string Color)>();

            if (_productoIdInicial is int productoId)
            {
                var productoSucursalClause = ProductosSucursalClause();
                // By id, at most one row is returned, so the seed always has a single entry.
                var seedSql = $@"
                    SELECT Id, NumeroSucursal, Articulo, Marca, Categoria, PadreID, Talle, Color
                      FROM Productos
                     WHERE Id = @Id{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}
                     LIMIT 1";

                var row = await _db.QueryAsync<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, int? PadreID, string Talle, string Color)>(
                    seedSql,
                    new { Id = productoId, SucursalId = GetScopedProductosSucursalId() });
                if (!row.Any()) return;
                ids.AddRange(row);
            }
            else if (!string.IsNullOrWhiteSpace(_ean))
            {
                var productoSucursalClause = ProductosSucursalClause();
                // By barcode, rows are ordered newest first, so ids.First() below is the most
                // recently registered match.
                var seedSql = $@"
                    SELECT Id, NumeroSucursal, Articulo, Marca, Categoria, PadreID, Talle, Color
                      FROM Productos
                     WHERE CodigoBarra = @Ean{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}
                  ORDER BY FechaRegistro DESC";

                var rows = await _db.QueryAsync<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, int? PadreID, string Talle, string Color)>(
                    seedSql,
                    new { Ean = _ean, SucursalId = GetScopedProductosSucursalId() });
                if (!rows.Any()) return;
                ids.AddRange(rows);
            }
            else
            {
                return;
            }

            // Each seed is mapped to its parent when PadreID is positive. Example: variant 10 with
            // PadreID 5 and product 7 without a parent give seeds {5, 7}.
            var seedIds = ids
                .Select(r => r.PadreID.HasValue && r.PadreID.Value > 0 ? r.PadreID.Value : r.Id)
                .Distinct()
                .ToList();
            int? rootId = null;

            if (variantesHabilitadas && _cargarGrupoPorVariantes)
            {
                // A single distinct seed becomes the root even if it has no children; the group
                // query then returns just that row.
                if (seedIds.Count == 1)
                {
                    rootId = seedIds[0];
                }
                else
                {
                    // With several seeds, only the newest row's parent-or-self is considered. It
                    // becomes the root only if at least one product has it as PadreID.
                    var seedRow = ids.First();
                    var candidato = seedRow.PadreID.HasValue && seedRow.PadreID.Value > 0
                        ? seedRow.PadreID.Value
                        : seedRow.Id;
                    var productoSucursalClause = ProductosSucursalClause();
                    var hasChildrenSql = $"SELECT COUNT(1) FROM Productos WHERE PadreID = @RootId{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}";
                    var hasChildren = await _db.ExecuteScalarAsync<long>(
                        hasChildrenSql,
                        new { RootId = candidato, SucursalId = GetScopedProductosSucursalId() });

                    if (hasChildren > 0)
                    {
                        rootId = candidato;
                    }
                }
            }

            IEnumerable<(int Id, long? NumeroSucursal, string Articulo, string Marca, string ImagenPath, string ImagenUrl, decimal Cantidad, decimal Costo, decimal PV1, decimal PV2, decimal PV3, decimal PV4, decimal PV5, bool VentaPorPeso)> list;

            // Group mode needs both a root and non-simple mode. Otherwise the rows come from the
            // single or barcode query below.
            if (rootId.HasValue && !_modoEdicionSimple)
            {
                var productoSucursalClause = ProductosSucursalClause();
                // The root row sorts first, then its variants newest first. The columns must
                // follow the tuple order, because PrecioUnitario feeds Costo and PrecioVenta
                // through PrecioVenta5 feed PV1 to PV5 despite their different names.
                var groupSql = $@"
                    SELECT Id, NumeroSucursal, Articulo, Marca, Categoria,
                           ImagenPath, ImagenUrl,
                           CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad,
                           PrecioUnitario,
                           PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                           VentaPorPeso
                      FROM Productos
                     WHERE (Id = @RootId OR PadreID = @RootId){(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}
                  ORDER BY CASE WHEN Id = @RootId THEN 0 ELSE 1 END, FechaRegistro DESC";

                var rows = await _db.QueryAsync<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, string ImagenPath, string ImagenUrl, decimal Cantidad, decimal Costo, decimal PV1, decimal PV2, decimal PV3, decimal PV4, decimal PV5, bool VentaPorPeso)>(
                    groupSql,
                    new { RootId = rootId.Value, SucursalId = GetScopedProductosSucursalId() });

                // An empty group leaves the grid empty, and StartThumbnailWarmup is not reached.
                if (!rows.Any()) return;

                _productoIdsObjetivo.AddRange(rows.Select(r => r.Id));

                // Categoria is selected but dropped here, so both branches produce the same tuple
                // shape.
                list = rows.Select(r => (
                    r.Id,
                    r.NumeroSucursal,
                    r.Articulo,
                    r.Marca,
                    r.ImagenPath,
                    r.ImagenUrl,
                    r.Cantidad,
                    r.Costo,
                    r.PV1,
                    r.PV2,
                    r.PV3,
                    r.PV4,
                    r.PV5,
                    r.VentaPorPeso));
            }
            else
            {
                IEnumerable<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, string ImagenPath, string ImagenUrl, decimal Cantidad, decimal Costo, decimal PV1, decimal PV2, decimal PV3, decimal PV4, decimal PV5, bool VentaPorPeso)> rows;

                if (_productoIdInicial is int id)
                {
                    var productoSucursalClause = ProductosSucursalClause();
                    var singleSql = $@"
                        SELECT Id,
                               NumeroSucursal,
                               Articulo,
                               Marca,
                               Categoria,
                               ImagenPath,
                               ImagenUrl,
                               CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad,
                               PrecioUnitario,
                               PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                               VentaPorPeso
                          FROM Productos
                         WHERE Id = @Id{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}
                         LIMIT 1";

                    rows = await _db.QueryAsync<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, string ImagenPath, string ImagenUrl, decimal Cantidad, decimal Costo, decimal PV1, decimal PV2, decimal PV3, decimal PV4, decimal PV5, bool VentaPorPeso)>(
                        singleSql,
                        new { Id = id, SucursalId = GetScopedProductosSucursalId() });
                }
                else
                {
                    var productoSucursalClause = ProductosSucursalClause();
                    // In simple mode only the newest row with this barcode is loaded. Otherwise
                    // every row with that barcode is loaded.
                    var barcodeSql = $@"
                        SELECT Id,
                               NumeroSucursal,
                               Articulo,
                               Marca,
                               Categoria,
                               ImagenPath,
                               ImagenUrl,
                               CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad,
                               PrecioUnitario,
                               PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                               VentaPorPeso
                          FROM Productos
                         WHERE CodigoBarra = @Ean{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}
                      ORDER BY FechaRegistro DESC{(_modoEdicionSimple ? "\n LIMIT 1" : string.Empty)}";

                    rows = await _db.QueryAsync<(int Id, long? NumeroSucursal, string Articulo, string Marca, string Categoria, string ImagenPath, string ImagenUrl, decimal Cantidad, decimal Costo, decimal PV1, decimal PV2, decimal PV3, decimal PV4, decimal PV5, bool VentaPorPeso)>(
                        barcodeSql,
                        new { Ean = _ean, SucursalId = GetScopedProductosSucursalId() });
                }

                list = rows.Select(r => (
                    r.Id,
                    r.NumeroSucursal,
                    r.Articulo,
                    r.Marca,
                    r.ImagenPath,
                    r.ImagenUrl,
                    r.Cantidad,
                    r.Costo,
                    r.PV1,
                    r.PV2,
                    r.PV3,
                    r.PV4,
                    r.PV5,
                    r.VentaPorPeso));
            }

            // Clon seguro: crear filas nuevas y enganchar PrecioVenta por lista.
            foreach (var row in list)
            {
                var p = new ProductoRow
                {
                    Id = row.Id,
                    NumeroSucursal = row.NumeroSucursal,
                    Articulo = row.Articulo,
                    Marca = row.Marca,
                    ImagenPath = row.ImagenPath,
                    ImagenUrl = row.ImagenUrl,
                    Cantidad = row.Cantidad,
                    PrecioUnitarioCosto = row.Costo,
                    PrecioVenta1 = row.PV1,
                    PrecioVenta2 = row.PV2,
                    PrecioVenta3 = row.PV3,
                    PrecioVenta4 = row.PV4,
                    PrecioVenta5 = row.PV5,
                    VentaPorPeso = row.VentaPorPeso
                };
                // Each row shows the price of the currently selected list as soon as it is added.
                p.SetPrecioVentaDesdeLista(ListaPrecioSeleccionadaId);
                Productos.Add(p);
            }

            if (Productos.Any())
            {
                // Replaces any group ids with the ids actually loaded, dropping non-positive and
                // duplicate ids.
                _productoIdsObjetivo.Clear();
                _productoIdsObjetivo.AddRange(
                    Productos
                        .Select(p => p.Id)
                        .Where(id => id > 0)
                        .Distinct());

                // sugerimos el precio del primero
                TxtNuevoPrecio.Text = Productos.First().PrecioVenta.ToString("0.##", new CultureInfo("es-AR"));
            }

            // Runs even when no rows were loaded; with no images pending it just refreshes the
            // grid.
            StartThumbnailWarmup();
        }

        /// <summary>
        /// Cancels any earlier warm-up, then queues up to 24 rows whose image, given by URL or
        /// path, is not yet in the converter cache. Errors from cancelling or disposing an already
        /// disposed source are ignored.
        /// </summary>
        private void StartThumbnailWarmup()
        {
            try
            {
                _thumbnailWarmupCts?.Cancel();
                _thumbnailWarmupCts?.Dispose();
            }
            catch
            {
            }

            var pendientes = Productos
                .Where(p => (!string.IsNullOrWhiteSpace(p.ImagenUrl) ||
                             !string.IsNullOrWhiteSpace(p.ImagenPath)) &&
                            !sistemaStock.Converters.ProductThumbnailConverter.IsCached(p.ImagenUrl, p.ImagenPath))
                .Take(24)
                .ToList();

            // Nothing to fetch, so the grid is redrawn right away to pick up cached thumbnails.
            if (pendientes.Count == 0)
            {
                gridEditarPrecios?.Items.Refresh();
                return;
            }

            var cts = new CancellationTokenSource();
            _thumbnailWarmupCts = cts;
            // Not awaited. The token lets a newer load or OnClosed stop it between images.
            _ = WarmThumbnailsAsync(pendientes, cts.Token);
        }

        /// <summary>
        /// Resolves images one by one so they reach the converter cache, then redraws the grid.
        /// Cancellation, or any exception, ends the warm-up silently and leaves the grid as it is.
        /// </summary>
        private async Task WarmThumbnailsAsync(IReadOnlyList<ProductoRow> productos, CancellationToken cancellationToken)
        {
            try
            {
                foreach (var producto in productos)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // ConfigureAwait(false) lets the loop continue off the UI thread, which is why
                    // the grid refresh below goes through the Dispatcher.
                    _ = await sistemaStock.Converters.ProductThumbnailConverter
                        .ResolveAsync(producto.ImagenUrl, producto.ImagenPath)
                        .ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Background priority lets pending input and rendering run first, and the token
                // drops the refresh if the warm-up was cancelled meanwhile.
                await Dispatcher.InvokeAsync(() =>
                {
                    gridEditarPrecios?.Items.Refresh();
                    gridEditarPrecios?.UpdateLayout();
                }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        // Filtra por “Marca” y “Articulo” mientras escribís
        private void ProductosView_Filter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is ProductoRow p))          // ← evita NRE principal
            {
                e.Accepted = false;
                return;
            }

            // A quantity of zero or below, including negative stock, is hidden when the checkbox
            // is ticked. This check runs before the text match.
            if (ChkOcultarSinStock.IsChecked == true && p.Cantidad <= 0)
            {
                e.Accepted = false;
                return;
            }

            // An empty search accepts every row. Otherwise the keyword helper decides using only
            // Articulo and Marca.
            e.Accepted = string.IsNullOrWhiteSpace(_textoFiltroBusqueda)
                || sistemaStock.Helpers.ProductKeywordSearchHelper.Matches(
                    _textoFiltroBusqueda,
                    p.Articulo,
                    p.Marca);
        }




        /// <summary>
        /// Re-runs the filter so the stock checkbox takes effect on rows already loaded.
        /// </summary>
        private void ChkOcultarSinStock_Changed(object s, RoutedEventArgs e)
            => _view.View?.Refresh();

        private void TxtBuscarProducto_TextChanged(object sender, TextChangedEventArgs e)
        {
            _textoFiltroBusqueda = TxtBuscarProducto.Text.Trim();
            _view.View?.Refresh();
        }

        /* =================== Ocultar / mostrar costo =================== */
        private void ChkOcultarCosto_Changed(object s, RoutedEventArgs e)
        {
            bool oculto = ChkOcultarCosto.IsChecked == true;
            // The column is collapsed rather than hidden, so it takes no space.
            ColCosto.Visibility = oculto ? Visibility.Collapsed : Visibility.Visible;

            // Guarda en Settings → lo recordará al próximo uso
            Settings.Default.OcultarCostoEditarPrecio = oculto;
            UserSettingsSaveHelper.TrySaveFromCaller();

            // The log records only the new visibility state.
            AppLog.Info("Stock", "EditarPrecio", "Cambio de visibilidad del costo.", extra: new Dictionary<string,string?>{
                ["OcultarCosto"] = oculto ? "SI" : "NO"
            });
        }

        // Caracteres permitidos: dígitos, %, coma y punto
        private static readonly Regex _allowed = new Regex(@"^[0-9%,.]$");
        private void TxtNuevoPrecio_PreviewTextInput(object s, TextCompositionEventArgs e)
        => e.Handled = !_allowed.IsMatch(e.Text);

        /// <summary>
        /// Save is enabled only while the whole text parses; with no rows loaded it is always
        /// disabled.
        /// </summary>
        private void TxtNuevoPrecio_TextChanged(object s, TextChangedEventArgs e)
        => BtnGuardar.IsEnabled = TryObtenerNuevoPrecio(out _);

        /// <summary>
        /// Enter triggers the same save path as the button, but only when the button is enabled,
        /// meaning the text currently parses.
        /// </summary>
        private void TxtNuevoPrecio_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && BtnGuardar.IsEnabled)
            {
                BtnGuardar_Click(s, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Parses against the first row's current price in the selected list; the interpretation of
        /// the text is left to PrecioRedondeo. It returns false with nuevo equal to 0 when the grid
        /// is empty.
        /// </summary>
        private bool TryObtenerNuevoPrecio(out decimal nuevo)
        {
            nuevo = 0m;
            if (!Productos.Any())
                return false;

            var precioActual = Productos.First().PrecioVenta;
            return PrecioRedondeo.TryParseNuevoPrecio(TxtNuevoPrecio.Text, precioActual, out nuevo);
        }

        /// <summary>
        /// Runs a permission check and validation, then one database update for all target ids. It
        /// then updates the rows and raises a notification per barcode, and closes with a true
        /// result. Only the failure paths re-enable the button; success closes the window.
        /// </summary>
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // A repeated trigger while this action is running is skipped by the guard.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Guardar precios");
            if (accionUnica.Skipped) return;
            if (!await PermissionGuard.RequireAsync("Precios", "editar precios")) return;

            // -------- Validar número / %
            if (!TryObtenerNuevoPrecio(out var precioNuevo))
            {
                CustomMessageBox.Show(
                    "Ingrese un precio válido (número o porcentaje).",
                    "Validación",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Deshabilitar el botón para evitar doble clic
            BtnGuardar.IsEnabled = false;

            try
            {
                var listaId = ListaPrecioSeleccionadaId;
                // Uses the ids gathered at load time, or else the positive ids of the grid rows,
                // without duplicates.
                var idsObjetivo = (_productoIdsObjetivo.Any()
                        ? _productoIdsObjetivo
                        : Productos
                            .Select(p => p.Id)
                            .Where(id => id > 0))
                    .Distinct()
                    .ToList();

                if (idsObjetivo.Count == 0)
                {
                    CustomMessageBox.Show(
                        "No se encontraron productos para actualizar.",
                        "Validación",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BtnGuardar.IsEnabled = true;
                    return;
                }

                // The returned ids may exceed the targets. That count is compared below to decide
                // whether to show the lots message.
                var idsActualizados = await _db.ActualizarPrecioVentaMismoProductoAsync(
                    idsObjetivo,
                    listaId,
                    precioNuevo);

                // Refresca la grilla
                foreach (var p in Productos) p.SetPrecioVentaEnLista(listaId, precioNuevo);

                // Exposed to the caller after the dialog closes so it can see which products
                // changed.
                ProductoIdsEditados = idsActualizados;
                // Barcodes are looked up for the updated ids rather than the targeted ones, so
                // extra updated products are notified too.
                var codigosBarraActualizados = await ObtenerCodigosBarraObjetivoAsync(idsActualizados);
                foreach (var codigoBarra in codigosBarraActualizados)
                {
                    App.RaiseProductPriceChanged(codigoBarra, precioNuevo, listaId);
                }
                NuevoPrecioGuardado = precioNuevo;
                AppLog.Info("Stock", "EditarPrecio", "Precio actualizado.", extra: new Dictionary<string,string?>{
                    ["CodigoBarra"] = _ean,
                    ["ProductoIds"] = string.Join(",", idsActualizados),
                    ["Lotes"] = idsActualizados.Count.ToString(CultureInfo.InvariantCulture),
                    ["Precio"] = precioNuevo.ToString(CultureInfo.InvariantCulture)
                });

                // Example: 2 ids targeted and 5 updated shows the message built for 5. A null
                // message shows nothing.
                if (idsActualizados.Count > idsObjetivo.Count)
                {
                    var mensajeLotes = LotesTextos.PrecioActualizado(idsActualizados.Count);
                    if (mensajeLotes != null)
                    {
                        CustomMessageBox.Show(
                            this,
                            mensajeLotes,
                            "Precio actualizado",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                // The dialog stays open with the button enabled again so the user can retry.
                CustomMessageBox.Show(
                    "No se pudo guardar el precio:\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                BtnGuardar.IsEnabled = true;
                AppLog.Error("Stock", "EditarPrecio", "Error al guardar precio.", ex, resultado: "FALLA", extra: new Dictionary<string,string?>{
                    ["CodigoBarra"] = _ean
                });
            }
        }

        /// <summary>
        /// Returns the distinct non-empty barcodes of the given ids, still respecting the sucursal
        /// clause. Null or empty input returns an empty list without querying.
        /// </summary>
        private async Task<IReadOnlyList<string>> ObtenerCodigosBarraObjetivoAsync(IReadOnlyCollection<int> idsObjetivo)
        {
            if (idsObjetivo == null || idsObjetivo.Count == 0)
                return Array.Empty<string>();

            var productoSucursalClause = ProductosSucursalClause();
            var sql = $@"
                SELECT DISTINCT CodigoBarra
                  FROM Productos
                 WHERE Id IN @Ids
                   AND CodigoBarra IS NOT NULL
                   AND CodigoBarra <> ''{(string.IsNullOrWhiteSpace(productoSucursalClause) ? string.Empty : $" AND {productoSucursalClause}")}";

            var codigos = await _db.QueryAsync<string>(
                sql,
                new { Ids = idsObjetivo, SucursalId = GetScopedProductosSucursalId() });

            // Barcodes are trimmed and de-duplicated ignoring case, so " ABC" and "abc" raise a
            // single event.
            return codigos
                .Where(codigo => !string.IsNullOrWhiteSpace(codigo))
                .Select(codigo => codigo.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ----------------- INotifyPropertyChanged ------------------
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // modelo interno para la grilla
        public class ProductoRow : INotifyPropertyChanged
        {
            public int Id { get; set; }
            public long? NumeroSucursal { get; set; }
            /// <summary>
            /// Shows the per-sucursal number when it is positive, otherwise the Id. For example,
            /// NumeroSucursal null or 0 with Id 42 shows 42.
            /// </summary>
            public long NumeroVisible => NumeroSucursal is > 0
                ? NumeroSucursal.Value
                : Id;

            public string Articulo { get; set; } = "";
            public string? Marca { get; set; }
            public string? ImagenPath { get; set; }
            public string? ImagenUrl { get; set; }
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitarioCosto
            {
                get => _precioUnitarioCosto;
                set { _precioUnitarioCosto = value; OnProp(nameof(PrecioUnitarioCosto)); }
            }
            private decimal _precioUnitarioCosto, _precioVenta;

            // Precios por lista (1..5) y venta efectiva segun selector.
            public decimal PrecioVenta1 { get; set; }
            public decimal PrecioVenta2 { get; set; }
            public decimal PrecioVenta3 { get; set; }
            public decimal PrecioVenta4 { get; set; }
            public decimal PrecioVenta5 { get; set; }
            public bool VentaPorPeso { get; set; }
            public decimal PrecioVenta { get => _precioVenta; set { _precioVenta = value; OnProp(nameof(PrecioVenta)); } }

            /// <summary>
            /// Copies the chosen list's price into PrecioVenta. Any id outside 2–5 reads list 1, so
            /// id 7 shows PrecioVenta1.
            /// </summary>
            public void SetPrecioVentaDesdeLista(int listaId)
            {
                PrecioVenta = listaId switch
                {
                    2 => PrecioVenta2,
                    3 => PrecioVenta3,
                    4 => PrecioVenta4,
                    5 => PrecioVenta5,
                    _ => PrecioVenta1
                };
            }

            /// <summary>
            /// Any id outside 2–5 stores the value in PrecioVenta1. PrecioVenta is updated only for
            /// ids 1 to 5, so for an id like 7 the displayed price stays as it was.
            /// </summary>
            public void SetPrecioVentaEnLista(int listaId, decimal nuevoPrecio)
            {
                switch (listaId)
                {
                    case 2: PrecioVenta2 = nuevoPrecio; break;
                    case 3: PrecioVenta3 = nuevoPrecio; break;
                    case 4: PrecioVenta4 = nuevoPrecio; break;
                    case 5: PrecioVenta5 = nuevoPrecio; break;
                    default: PrecioVenta1 = nuevoPrecio; break;
                }

                if (listaId is 1 or 2 or 3 or 4 or 5)
                {
                    PrecioVenta = nuevoPrecio;
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnProp(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        /// <summary>
        /// Empty until a save succeeds; afterwards it holds the ids the database reported as
        /// updated.
        /// </summary>
        public IReadOnlyList<int> ProductoIdsEditados { get; private set; } = Array.Empty<int>();
        /// <summary>
        /// Stops the thumbnail warm-up before base handling. Clearing the converter's static cache
        /// afterwards affects every view that shares it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _thumbnailWarmupCts?.Cancel();
                _thumbnailWarmupCts?.Dispose();
            }
            catch
            {
            }

            base.OnClosed(e);
            sistemaStock.Converters.ProductThumbnailConverter.ClearCache();
        }
    }
}
