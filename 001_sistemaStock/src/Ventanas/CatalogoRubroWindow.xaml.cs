using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Services.Catalogo;

namespace sistemaStock.Ventanas
{
    public partial class CatalogoRubroWindow : Window
    {
        private const string TodasLasCategorias = "Todas las categorías";

        /// <summary>Fotos que se traen en paralelo al abrir el catálogo. De a pocas para no castigar el
        /// ancho de banda de los locales con poca fibra: la grilla se arma por nombre y cada foto llega
        /// recién cuando se descargó, sin trabar el resto.</summary>
        private const int FotosEnParalelo = 4;

        /// <summary>Alto al que se recorta la miniatura (manteniendo la proporción). La tarjeta muestra
        /// la foto en 80×72: decodificarla a su tamaño original gasta memoria en cada tarjeta sin que
        /// se note, y en un catálogo de 20.000 productos entra en la RAM de cualquier PC.</summary>
        private const int AltoMiniatura = 150;

        private readonly CatalogoRubroInfo _rubro;
        private readonly IDatabaseHelper _db;
        private readonly CatalogoRubroService _service;
        private readonly ObservableCollection<CatalogoItem> _items = new();
        private readonly ICollectionView _vista;
        private CancellationTokenSource? _cargaCatalogoCts;
        private CancellationTokenSource? _agregarCts;
        private bool _agregando;

        internal IReadOnlyList<CatalogoItem> Items => _items;

        public CatalogoRubroWindow(CatalogoRubroInfo rubro, IDatabaseHelper db, CatalogoRubroService? service = null)
        {
            InitializeComponent();

            _rubro = rubro;
            _db = db;
            _service = service ?? new CatalogoRubroService();

            Title = "Catálogo de " + rubro.Nombre;
            TxtTitulo.Text = "Productos de " + rubro.Nombre;

            _vista = CollectionViewSource.GetDefaultView(_items);
            _vista.Filter = Filtrar;
            LstProductos.ItemsSource = _vista;

            CmbCategoria.ItemsSource = new[] { TodasLasCategorias };
            CmbCategoria.SelectedIndex = 0;

            Loaded += async (_, _) => await CargarAsync();
            Closing += Window_Closing;
            Closed += (_, _) =>
            {
                _cargaCatalogoCts?.Cancel();
            };
        }

        /// <summary>Descarga el catálogo y lo muestra. Varias veces al día los rubros agregan productos:
        /// cada vez se trae todo de cero, sin recordar qué se bajó antes.</summary>
        internal async Task CargarAsync()
        {
            // A retry or a second Loaded cancels the previous load first. Each load keeps its own
            // cts in a local, so a stale load's catch and photo loop check their own token, not
            // the field.
            _cargaCatalogoCts?.Cancel();
            var cts = new CancellationTokenSource();
            _cargaCatalogoCts = cts;

            MostrarEstado(cargando: true);
            try
            {
                var carga = new CatalogoRubroCarga(_db,
                    (p, ct) => _service.ObtenerImagenAsync(_rubro, p, ct),
                    ProductImageStore.SaveCatalogImageAsync);

                // La lista de internet y la de productos ya cargados arrancan juntas: son dos lecturas
                // independientes (red y base) y esperar una por una sólo sumaría segundos en la carga.
                var productosTask = Task.Run(() => _service.CargarAsync(_rubro, cts.Token));
                var cargadosTask = Task.Run(() => carga.GetNombresCargadosAsync(cts.Token));
                await Task.WhenAll(productosTask, cargadosTask);

                MostrarProductos(productosTask.Result, cargadosTask.Result);

                // Las fotos aparecen de a poco: cada tarjeta muestra el nombre enseguida y su imagen
                // llega cuando se descargó.
                _ = CargarFotosAsync(cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // La ventana se cerró antes de terminar la carga: no hay nada que mostrar.
            }
            catch (CatalogoRubroException ex)
            {
                MostrarEstado(cargando: false, error: ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Error("Catalogo", "AbrirCatalogo", "No se pudo abrir el catálogo del rubro.", ex, resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Rubro"] = _rubro.Clave });
                MostrarEstado(cargando: false, error: "No se pudo abrir el catálogo. Intentá de nuevo.");
            }
        }

        internal void MostrarProductos(IReadOnlyList<CatalogoProducto> productos, ISet<string> nombresCargados)
        {
            // Handlers are detached before clearing so items from a previous load stop updating
            // the summary; without it a retry would leave old items subscribed.
            foreach (var anterior in _items)
                anterior.PropertyChanged -= Item_PropertyChanged;
            _items.Clear();

            foreach (var p in productos)
            {
                // Stock names are compared after the same normalisation as the set built by
                // GetNombresCargadosAsync; comparing raw names would miss items that differ only
                // in the way NormalizarNombre evens out.
                var ya = nombresCargados.Contains(CatalogoManifest.NormalizarNombre(p.Nombre));
                var item = new CatalogoItem(p, ya);
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }

            // Categories that differ only by case collapse to one entry, matching the
            // case-insensitive comparison in Filtrar.
            var categorias = productos.Select(p => p.Categoria).Distinct(StringComparer.CurrentCultureIgnoreCase)
                                      .OrderBy(c => c, StringComparer.CurrentCulture).ToList();
            categorias.Insert(0, TodasLasCategorias);
            CmbCategoria.ItemsSource = categorias;
            // Resetting to index 0 raises SelectionChanged, which refreshes the filter, so a
            // category left over from a previous load cannot hide every item.
            CmbCategoria.SelectedIndex = 0;

            MostrarEstado(cargando: false);
            ActualizarResumen();
        }

        /// <summary>Baja las fotos de a <see cref="FotosEnParalelo"/> y las va colocando en cada tarjeta.
        /// Si fallan o faltan, la tarjeta queda con su ícono: el catálogo nunca se rompe por una foto.</summary>
        private async Task CargarFotosAsync(CancellationToken ct)
        {
            using var limite = new SemaphoreSlim(FotosEnParalelo);

            // ToList starts every task at once; the semaphore lets only FotosEnParalelo of them
            // download and decode at the same time.
            var tareas = _items.Select(async item =>
            {
                await limite.WaitAsync(ct);
                try
                {
                    // La decodificación es CPU pura: va a un hilo del pool en vez de trabar el de la UI,
                    // que tiene que seguir moviendo el cursor y los clicks mientras llegan las fotos.
                    var thumb = await Task.Run(async () =>
                    {
                        var bytes = await _service.ObtenerImagenAsync(_rubro, item.Producto, ct);
                        return ProductThumbnailConverter.DecodeThumbnail(bytes, AltoMiniatura);
                    }, ct);
                    // Back on the captured UI context after the await, so setting Imagen here is
                    // on the UI thread.
                    item.Imagen = thumb;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    // Foto rota o inalcanzable: la tarjeta queda sin imagen y el resto sigue.
                }
                finally
                {
                    // Released in finally so a failed or cancelled photo never holds a slot. A
                    // WaitAsync that was cancelled throws before the try, so this line never
                    // releases a slot that was not taken.
                    limite.Release();
                }
            }).ToList();

            try
            {
                await Task.WhenAll(tareas);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        private void MostrarEstado(bool cargando, string? error = null)
        {
            PanelCargando.Visibility = cargando ? Visibility.Visible : Visibility.Collapsed;
            PanelError.Visibility = error != null ? Visibility.Visible : Visibility.Collapsed;
            TxtError.Text = error ?? string.Empty;

            var mostrarLista = !cargando && error == null;
            ScrollProductos.Visibility = mostrarLista ? Visibility.Visible : Visibility.Collapsed;
            PanelHerramientas.IsEnabled = mostrarLista && !_agregando;
            ActualizarSinResultados();
        }

        private bool Filtrar(object obj)
        {
            if (obj is not CatalogoItem item)
                return false;

            var categoria = CmbCategoria.SelectedItem as string;
            if (categoria != null && categoria != TodasLasCategorias &&
                !string.Equals(item.Categoria, categoria, StringComparison.CurrentCultureIgnoreCase))
                return false;

            var buscado = CatalogoManifest.NormalizarNombre(TxtBuscar.Text);
            // An empty or blank search shows everything. Both sides are normalised, so matching is
            // an ordinal substring test on normalised text.
            return buscado.Length == 0 ||
                   CatalogoManifest.NormalizarNombre(item.Nombre).Contains(buscado, StringComparison.Ordinal);
        }

        private void RefrescarFiltro()
        {
            _vista.Refresh();
            ActualizarSinResultados();
        }

        private void ActualizarSinResultados()
        {
            var hayListado = ScrollProductos.Visibility == Visibility.Visible;
            // Counting the view gives the filtered items, not _items, so "no results" appears only
            // when filters hide everything.
            var hayVisibles = _vista.Cast<object>().Any();
            TxtSinResultados.Visibility = hayListado && !hayVisibles ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) => RefrescarFiltro();

        private void CmbCategoria_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefrescarFiltro();

        /// <summary>Marca o desmarca todos los productos que se ven según los filtros: "Todos" y
        /// "Ninguno" actúan sobre lo visible, así se eligen todas las Verduras sin tildar nada del resto.</summary>
        private void BtnElegirTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _vista.Cast<CatalogoItem>().Where(i => i.Disponible))
                item.Seleccionado = true;
        }

        private void BtnNinguno_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _vista.Cast<CatalogoItem>())
                item.Seleccionado = false;
        }

        private async void BtnReintentar_Click(object sender, RoutedEventArgs e) => await CargarAsync();

        /// <summary>Tocar la foto marca la tarjeta. El row size de la grilla descontando mucho padding
        /// dejaba zonas muertas entre tarjetas: el click se maneja en la imagen, que es la parte más
        /// grande de cada una.</summary>
        private void Imagen_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_agregando)
                return;

            if (sender is FrameworkElement fe && fe.DataContext is CatalogoItem item && item.Disponible)
                item.Seleccionado = !item.Seleccionado;
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CatalogoItem.Seleccionado))
                ActualizarResumen();
        }

        private void ActualizarResumen()
        {
            // Only items that are both selected and available count, matching what
            // BtnAgregar_Click will send.
            var elegidos = _items.Count(i => i.Seleccionado && i.Disponible);
            var cargados = _items.Count(i => i.YaCargado);

            TxtResumen.Text = TextoResumen(elegidos, cargados, _items.Count);
            BtnAgregar.Content = elegidos switch
            {
                0 => "Agregar",
                1 => "Agregar 1 producto",
                _ => $"Agregar {elegidos} productos"
            };
            BtnAgregar.IsEnabled = elegidos > 0 && !_agregando;
        }

        internal static string TextoResumen(int elegidos, int cargados, int total)
        {
            var resumen = elegidos == 1 ? "1 elegido" : $"{elegidos} elegidos";
            // The "already loaded" part is left out when none are loaded, e.g. (2, 0, 50) gives "2
            // elegidos".
            if (cargados <= 0)
                return resumen;
            return $"{resumen} · {cargados} de {total} ya cargados";
        }

        private async void BtnAgregar_Click(object sender, RoutedEventArgs e)
        {
            if (_agregando)
                return;

            var elegidos = _items.Where(i => i.Seleccionado && i.Disponible).ToList();
            if (elegidos.Count == 0)
                return;

            var seleccion = new List<CatalogoSeleccion>(elegidos.Count);
            foreach (var item in elegidos)
            {
                // All prices are checked before anything is added; a single bad price stops the
                // whole batch with nothing written.
                if (!item.TryGetPrecio(out var precio))
                {
                    CustomMessageBox.ShowInfo(
                        "Revisá el precio de " + item.Nombre + ": escribí sólo el número, por ejemplo 1500 o 1500,50. " +
                        "También podés dejarlo vacío y cargarlo después.",
                        "Precio");
                    return;
                }
                seleccion.Add(new CatalogoSeleccion(item.Producto, item.PorPeso, precio));
            }

            // The token is captured in a local so the catch filter still works after the finally
            // clears and disposes _agregarCts.
            _agregarCts = new CancellationTokenSource();
            SetAgregando(true);

            var progress = new Progress<ImportProgressInfo>(p =>
            {
                // Progress is a fraction because the bar's Maximum is 1; e.g. 30 of 120 gives
                // 0.25. A zero total shows 0 instead of dividing by zero.
                PbAgregar.Value = p.Total > 0 ? (double)p.Processed / p.Total : 0;
                TxtProgreso.Text = $"Agregando {p.Processed} de {p.Total}…";
            });

            var generarCodigos = ChkGenerarCodigos.IsChecked == true;
            var token = _agregarCts.Token;

            CatalogoCargaResultado? resultado = null;
            try
            {
                var carga = new CatalogoRubroCarga(_db,
                    (p, ct) => _service.ObtenerImagenAsync(_rubro, p, ct),
                    ProductImageStore.SaveCatalogImageAsync);
                // Progress<T> was created on the UI thread, so reports from the pool thread are
                // posted back to it.
                resultado = await Task.Run(() => carga.AgregarAsync(seleccion, generarCodigos, progress, token));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                CustomMessageBox.ShowInfo("Se canceló antes de agregar productos.", "Catálogo");
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("Catalogo", "Agregar", "No se pudieron agregar los productos del catálogo.", ex, resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Rubro"] = _rubro.Clave,
                        ["Elegidos"] = seleccion.Count.ToString(CultureInfo.InvariantCulture)
                    });
                CustomMessageBox.ShowInfo("No se pudieron agregar los productos. Revisá la conexión e intentá de nuevo.", "Catálogo");
                return;
            }
            finally
            {
                // Runs on every path, including cancel and error returns, so the window is never
                // left locked in adding mode.
                SetAgregando(false);
                _agregarCts.Dispose();
                _agregarCts = null;
            }

            if (resultado == null)
                return;

            if (resultado.Agregados > 0)
                App.ServiceProvider?.GetService<ProductEventService>()?.NotifyProductUpdated(0, isNewProduct: true);

            CustomMessageBox.ShowInfo(TextoResultado(resultado), "Catálogo");

            if (!resultado.Cancelado && resultado.Errores.Count == 0)
            {
                DialogWindowHelper.CerrarConResultado(this, true);
                return;
            }

            // Quedaron pendientes (cancelación o errores): que se vea cuáles ya están cargados.
            await RefrescarCargadosAsync();
        }

        /// <summary>El veredicto honesto de lo que pasó: se agregó, ya estaban, o no se pudo.</summary>
        internal static string TextoResultado(CatalogoCargaResultado r)
        {
            var mensaje = new StringBuilder(r.Agregados == 1
                ? "Se agregó 1 producto a Stock."
                : $"Se agregaron {r.Agregados} productos a Stock.");

            if (r.YaCargados > 0)
                mensaje.Append(r.YaCargados == 1 ? "\n1 ya estaba cargado." : $"\n{r.YaCargados} ya estaban cargados.");
            if (r.SinPrecio > 0)
                mensaje.Append(r.SinPrecio == 1
                    ? "\n1 quedó sin precio: completalo desde Stock antes de venderlo."
                    : $"\n{r.SinPrecio} quedaron sin precio: completalos desde Stock antes de venderlos.");
            if (r.SinFoto > 0)
                mensaje.Append(r.SinFoto == 1
                    ? "\n1 quedó sin foto; podés agregarla desde Stock."
                    : $"\n{r.SinFoto} quedaron sin foto; podés agregarla desde Stock.");

            if (r.Cancelado)
            {
                mensaje.Append("\nSe canceló antes de terminar: los productos agregados hasta ese momento quedaron en Stock.");
            }
            else if (r.Errores.Count > 0)
            {
                // Only the first error is shown, to keep the message short.
                mensaje.Append("\nNo se pudieron agregar todos: ").Append(r.Errores[0]);
            }

            return mensaje.ToString();
        }

        private async Task RefrescarCargadosAsync()
        {
            try
            {
                var carga = new CatalogoRubroCarga(_db,
                    (p, ct) => _service.ObtenerImagenAsync(_rubro, p, ct),
                    ProductImageStore.SaveCatalogImageAsync);
                // No token is passed here: this refresh runs after the batch ends and is
                // independent of the closed load's cancellation.
                var ya = await Task.Run(() => carga.GetNombresCargadosAsync(CancellationToken.None));
                foreach (var item in _items)
                {
                    if (ya.Contains(CatalogoManifest.NormalizarNombre(item.Nombre)))
                        item.MarcarCargado();
                }

                ActualizarResumen();
            }
            catch (Exception)
            {
                // Sólo afecta las tildes de "ya cargados": el resultado ya se mostró.
            }
        }

        private void SetAgregando(bool agregando)
        {
            _agregando = agregando;
            PanelProgreso.Visibility = agregando ? Visibility.Visible : Visibility.Collapsed;
            PbAgregar.Value = 0;
            TxtProgreso.Text = agregando ? "Preparando los productos…" : string.Empty;

            PanelHerramientas.IsEnabled = !agregando;
            LstProductos.IsEnabled = !agregando;
            ChkGenerarCodigos.IsEnabled = !agregando;
            BtnCerrar.Content = agregando ? "Cancelar" : "Cerrar";
            ActualizarResumen();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            if (_agregando)
            {
                _agregarCts?.Cancel();
                TxtProgreso.Text = "Cancelando…";
                return;
            }

            Close();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Closing is cancelled only while adding; the batch is cancelled instead, and the user
            // gets the partial result before closing.
            if (!_agregando)
                return;

            // Sin esto, cerrar la ventana con la X de la barra mientras se agregan deja a medias el
            // lote (el CancellationTokenSource en cero) y el resultado se pierde en silencio.
            e.Cancel = true;
            _agregarCts?.Cancel();
            TxtProgreso.Text = "Cancelando…";
        }
    }
}
