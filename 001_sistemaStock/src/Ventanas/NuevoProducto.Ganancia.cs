/*
 * Sets up the product editor form and keeps the cost, sale price and profit percentage in step
 * with one another. The constructor resolves services from the application container and falls
 * back to null helpers if that fails. It then wires the text box events and builds the profit
 * block. Cost is always entered per unit: txtPrecioUnitario is editable, and its text is copied
 * into the read-only txtPrecio. In the profit block, _gananciaManda picks the direction. A
 * non-blank percentage computes the sale price from the cost and the chosen rounding; otherwise
 * the percentage is derived from the typed price. _actualizandoGanancia marks text written by
 * code, so handlers don't treat it as a user edit. Price lists are compared with a cache before
 * the selection is rebuilt, and the bindable properties re-announce every variant-dependent flag
 * together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Globalization;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        private readonly StringBuilder _scanBuffer = new();
        /// <summary>
        /// Used to format the profit percentage, so it shows with a comma as the decimal separator.
        /// </summary>
        private readonly CultureInfo _c = new("es-AR");
        // Ruta principal de imágenes
        private readonly string _imagenesDir = Producto.ImgDir;
        private readonly BitmapImage _placeholder = new BitmapImage(new Uri(PlaceholderUri));
        /// <summary>
        /// Once started, raises BarcodeIdleTimer_Tick after three seconds.
        /// </summary>
        private readonly DispatcherTimer _barcodeIdleTimer = new()
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        private List<string> _categoriasBase = new();
        private List<string> _articulosBase = new();
        private List<string> _marcasBase = new();
        /// <summary>
        /// VAT rates offered in the selector, from highest to lowest, with zero included.
        /// </summary>
        private readonly ObservableCollection<decimal> _alicuotasIva = new(new[] { 27m, 21m, 10.5m, 5m, 2.5m, 0m });
        private readonly ObservableCollection<IvaGestionUyPolicy.Option> _opcionesIvaGestionUy =
            new(IvaGestionUyPolicy.Options);
        /// <summary>
        /// Starts as an empty list rather than null, so lookups made before any list loads simply
        /// find nothing.
        /// </summary>
        private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
        private ObservableCollection<ListaPrecioSeleccion> _listasPreciosSeleccion = new();
        private bool _seleccionarTodasListas = true;
        private readonly Dictionary<int, bool> _listaPrecioManual = new();
        private readonly HashSet<int> _listasRecalculoPedido = new();
        private readonly Dictionary<int, Button> _botonesRecalcularLista = new();
        private readonly List<string> _archivosImagenSesion = new();
        /// <summary>
        /// Case-insensitive, so keys that differ only in letter case count as one entry.
        /// </summary>
        private readonly HashSet<string> _clavesNubeSesion = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _archivosPendientesDeBorrado = new();
        private readonly Dictionary<int, (string Path, string Url, string Key)> _imagenesVariantesOriginales = new();
        /// <summary>
        /// Ordinal comparer: codes match only when they are identical, case included.
        /// </summary>
        private readonly HashSet<string> _codigosPropiosCargados = new(StringComparer.Ordinal);
        private List<DetallePrecioMarket> _ultimosPreciosDetalle = new();

        /// <summary>
        /// Order matters here. DataContext is set before AlicuotasIva is announced so the binding
        /// sees it, and handlers are attached before the setup calls that write into the text
        /// boxes.
        /// </summary>
        public NuevoProducto()
        {
            InitializeComponent();
            imgProducto.Source = _placeholder;
            DataContext = this;
            OnPropertyChanged(nameof(AlicuotasIva));
            AplicarVisibilidadIvaRegional();
            _messageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(3));
            snackNuevoProducto.MessageQueue = _messageQueue;
            Autocompletando = false;
            ImagenCargando = false;
            RestablecerIvaPredeterminadaDeAlta();
            try
            {
                // GetRequiredService throws when a service is not registered, which sends control
                // to the catch. The GetService calls return null instead, so those fields may be
                // null later.
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                _geminiService = App.ServiceProvider.GetRequiredService<IGeminiService>();
                _scaleService = App.ServiceProvider.GetService<ScaleService>();
                _cloudImageService = App.ServiceProvider.GetService<CloudImageService>();
                _productEventService = App.ServiceProvider.GetService<ProductEventService>();
            }
            catch (Exception)
            {
                // On failure the whole control is disabled, and null implementations stand in for
                // the database and AI services so later calls don't hit null references.
                MessageBox.Show("Ocurrió un problema al cargar esta sección. Intente cerrar y volver a abrir la aplicación.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = false;
                _dbHelper = new NullDatabaseHelper();
                _geminiService = new NullGeminiService();
                _cloudImageService = null;
            }
            // Resolved outside the try block; GetService yields null when no monitor is
            // registered, hence the null-conditional call.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);
            _lockPU = ProductoId.HasValue;
            KeyDown += UserControl_KeyDown;
            txtCantidad.TextChanged += TextBox_ValueChanged;
            txtPrecio.TextChanged += TextBox_ValueChanged;
            // Attached before ActualizarModoIngresoCosto, so the text it may copy into the unit
            // cost raises this handler. AlCambiarCostoUnitario still returns early, because
            // _gananciaListo is not yet true.
            txtPrecioUnitario.TextChanged += TxtPrecioUnitario_TextChanged;
            txtCodigoBarra.KeyDown += CodigoBarra_KeyDown;
            txtCodigoBarra.GotFocus += CodigoBarra_GotFocus;
            _barcodeIdleTimer.Tick += BarcodeIdleTimer_Tick;
            Unloaded += NuevoProducto_Unloaded;
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            NotificarEstadoVariantes();
            ActualizarModoIngresoCosto();
            // Runs after the cost fields are synchronized, so its first result calculation reads
            // the current unit cost.
            InicializarBloqueGanancia();
            CargarConfiguracionBalanza();
            // When an earlier load already cached the lists, they are applied at once instead of
            // waiting for a fresh load.
            if (_cachedListasPrecios != null)
            {
                _listasPrecios = _cachedListasPrecios;
                InicializarListasSeleccion();
                ActualizarVisibilidadListasPrecios();
                ActualizarLabelsPrecioVenta();
            }
        }

        private void CargarConfiguracionBalanza()
        {
            _scaleConfig = ScaleConfigHelper.LoadFromSettings();
        }

        private void ActualizarModoIngresoCosto()
        {
            // Returns early if the named controls are not yet available.
            if (txtPrecio == null || txtPrecioUnitario == null) return;
            txtPrecio.IsEnabled = false;
            txtPrecio.IsReadOnly = true;
            txtPrecio.IsTabStop = false;
            txtPrecioUnitario.IsReadOnly = false;
            txtPrecioUnitario.IsEnabled = true;
            // When the unit cost is blank or shows a formatted zero while txtPrecio holds a value,
            // that value is carried over so it isn't lost when txtPrecio becomes read-only.
            if ((string.IsNullOrWhiteSpace(txtPrecioUnitario.Text) || txtPrecioUnitario.Text == FormatMoneda(0m))
                && !string.IsNullOrWhiteSpace(txtPrecio.Text))
                txtPrecioUnitario.Text = txtPrecio.Text;
            SincronizarCostosDesdeUnitario();
        }

        private void TxtPrecioUnitario_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cost is mirrored first, so the variant sync and the profit recalculation after
            // it read the updated value.
            SincronizarCostosDesdeUnitario();
            SincronizarVariantesConPreciosPadreActuales();
            AlCambiarCostoUnitario();
        }

        private void SincronizarCostosDesdeUnitario()
        {
            if (txtPrecioUnitario == null || txtPrecio == null) return;
            // Writing txtPrecio.Text raises that box's TextChanged. The flag stops any path from
            // there from re-entering this copy, and finally clears it even if the write throws.
            if (_sincronizandoCostos) return;
            try
            {
                _sincronizandoCostos = true;
                txtPrecio.Text = txtPrecioUnitario.Text;
            }
            finally
            {
                _sincronizandoCostos = false;
            }
        }

        private void InicializarBloqueGanancia()
        {
            // Raised while the saved rounding is restored, so this programmatic selection is not
            // persisted again or applied. The selection handler also returns early while
            // _gananciaListo is still false.
            _actualizandoGanancia = true;
            try
            {
                // Maps the saved rounding to an index in the combo box: A10 gives 1, A100 gives 2,
                // and anything else (including an unknown value) gives 0.
                cmbRedondeo.SelectedIndex = GananciaPrecio.ParseRedondeo(Settings.Default.UltimoRedondeoPrecio) switch
                {
                    RedondeoPrecio.A10 => 1,
                    RedondeoPrecio.A100 => 2,
                    _ => 0
                };
            }
            finally
            {
                _actualizandoGanancia = false;
            }
            txtPrecioVenta.TextChanged += TxtPrecioVenta_GananciaChanged;
            txtPrecioVenta2.TextChanged += (_, _) => ActualizarResumenListas();
            txtPrecioVenta3.TextChanged += (_, _) => ActualizarResumenListas();
            txtPrecioVenta4.TextChanged += (_, _) => ActualizarResumenListas();
            txtPrecioVenta5.TextChanged += (_, _) => ActualizarResumenListas();
            // Leaving the percentage box, or pressing Enter in it, snaps the percentage to the
            // rounded price.
            txtGananciaPct.LostFocus += (_, _) => AjustarPorcentajeAlPrecioRedondeado();
            txtPrecioUnitario.LostFocus += (_, _) => FormatearCostoUnitario();
            txtGananciaPct.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                    AjustarPorcentajeAlPrecioRedondeado();
            };
            // Set only after every handler is attached, so events raised during wiring are ignored
            // by the profit handlers.
            _gananciaListo = true;
            ActualizarTextosCostoPorUnidad();
            ActualizarResultadoGanancia();
            ActualizarResumenListas();
            CargarPermisoListasAsync();
        }

        private RedondeoPrecio RedondeoActual()
        {
            // Reads the rounding from the selected item's Tag, parsed as an int. A missing item, a
            // non-string tag or non-numeric text all give Ninguno.
            if (cmbRedondeo?.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out var valor))
                return GananciaPrecio.ParseRedondeo(valor);
            return RedondeoPrecio.Ninguno;
        }

        private void CmbRedondeo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_gananciaListo || _actualizandoGanancia) return;
            try
            {
                // The save is attempted, but any exception is swallowed so a failed settings write
                // doesn't interrupt editing.
                Settings.Default.UltimoRedondeoPrecio = (int)RedondeoActual();
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            catch (Exception)
            {
            }
            // Only when the percentage drives the price is the price recomputed with the new
            // rounding; a hand-typed price is left alone.
            if (_gananciaManda)
                AplicarPorcentajeAPrecio();
        }

        private void TxtGananciaPct_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_gananciaListo || _actualizandoGanancia) return;
            // Any non-blank percentage puts the block in percentage-drives mode. Clearing the box
            // returns to price-drives mode and only refreshes the result.
            _gananciaManda = !string.IsNullOrWhiteSpace(txtGananciaPct.Text);
            if (_gananciaManda)
            {
                AplicarPorcentajeAPrecio();
                return;
            }
            ActualizarResultadoGanancia();
        }

        private void TxtPrecioVenta_GananciaChanged(object sender, TextChangedEventArgs e)
        {
            if (!_gananciaListo) return;
            // A user edit of the price switches to price-drives mode and derives the percentage
            // from it. Writes made by AplicarPorcentajeAPrecio skip this step, so they keep
            // percentage mode.
            if (!_actualizandoGanancia)
            {
                _gananciaManda = false;
                RefrescarPorcentajeDesdePrecio();
            }
            ActualizarResultadoGanancia();
        }

        private void AlCambiarCostoUnitario()
        {
            if (!_gananciaListo) return;
            if (_gananciaManda)
                AplicarPorcentajeAPrecio();
            else
                RefrescarPorcentajeDesdePrecio();
            ActualizarResultadoGanancia();
            ActualizarResumenListas();
        }

        private void AplicarPorcentajeAPrecio()
        {
            // An unparsable or negative percentage leaves the price untouched; only the result
            // display is refreshed.
            if (!GananciaPrecio.TryParseImporte(txtGananciaPct.Text, out var porcentaje) || porcentaje < 0m)
            {
                ActualizarResultadoGanancia();
                return;
            }
            var costo = GetCostoUnitarioActual();
            // With a zero or negative cost there is no base to apply a percentage to, so the price
            // is kept as it is.
            if (costo <= 0m)
            {
                ActualizarResultadoGanancia();
                return;
            }
            var precio = GananciaPrecio.PrecioDesdePorcentaje(costo, porcentaje, RedondeoActual());
            // Marks this write as programmatic so TxtPrecioVenta_GananciaChanged doesn't switch
            // the mode to price-drives.
            _actualizandoGanancia = true;
            try
            {
                txtPrecioVenta.Text = FormatMoneda(precio);
            }
            finally
            {
                _actualizandoGanancia = false;
            }
            ActualizarResultadoGanancia();
        }

        private void RefrescarPorcentajeDesdePrecio()
        {
            if (!_gananciaListo || _gananciaManda) return;
            var texto = string.Empty;
            var costo = GetCostoUnitarioActual();
            // The text stays empty when the price can't be read, is not positive, or
            // PorcentajeSobreCosto returns null. Otherwise it is rounded to two decimals: for
            // example 33.333 becomes "33,33" and 25 becomes "25".
            if (TryCalcularPrecioVenta(txtPrecioVenta.Text, costo, out var precio) && precio > 0m
                && GananciaPrecio.PorcentajeSobreCosto(precio, costo) is decimal pct)
                texto = Math.Round(pct, 2).ToString("0.##", _c);
            // Skipping identical text avoids a needless TextChanged on the percentage box.
            if (txtGananciaPct.Text == texto) return;
            _actualizandoGanancia = true;
            try
            {
                txtGananciaPct.Text = texto;
            }
            finally
            {
                _actualizandoGanancia = false;
            }
        }

        /// <summary>
        /// Rebuilds which lists are selected from the prices already typed. A list counts as
        /// selected only when its box parses to a positive price.
        /// </summary>
        private void ActualizarSeleccionDesdeTextos()
        {
            if (ListasPreciosSeleccion.Count == 0) return;
            var costo = GetCostoUnitarioActual();
            // Raised while IsSelected is written for each list, and lowered before the combined
            // refresh calls that follow.
            _suppressSeleccionUpdate = true;
            foreach (var item in ListasPreciosSeleccion)
            {
                var textBox = GetPrecioTextBox(item.Id);
                if (textBox == null) continue;
                var leido = TryLeerPrecioLista(textBox, costo, out var precio, out var tieneValor);
                item.IsSelected = leido && tieneValor && precio > 0m;
            }
            SeleccionarListaBaseSiNingunaTienePrecio();
            _suppressSeleccionUpdate = false;
            ActualizarSeleccionarTodas();
            ActualizarVisibilidadListasPrecios();
        }

        private void SeleccionarListaBaseSiNingunaTienePrecio()
        {
            // Ensures at least one list stays selected. If none has a price, the list with Id 1 is
            // selected, when it exists.
            if (ListasPreciosSeleccion.Any(item => item.IsSelected)) return;
            var listaBase = ListasPreciosSeleccion.FirstOrDefault(item => item.Id == 1);
            if (listaBase != null)
                listaBase.IsSelected = true;
        }

        private void ActualizarVisibilidadListasPrecios()
        {
            // List 1 has no panel of its own; its selection only enables or disables the main
            // price box.
            var listaBase = IsListaSeleccionada(1);
            if (txtPrecioVenta != null)
                txtPrecioVenta.IsEnabled = listaBase;

            // Panels 2 to 5 show only when their list exists, is active and is selected. A missing
            // list collapses its panel.
            var lista2 = GetListaPrecio(2);
            SetPanelVisibility(panelPrecioVenta2, lista2?.Activa == true && IsListaSeleccionada(2));
            var lista3 = GetListaPrecio(3);
            SetPanelVisibility(panelPrecioVenta3, lista3?.Activa == true && IsListaSeleccionada(3));
            var lista4 = GetListaPrecio(4);
            SetPanelVisibility(panelPrecioVenta4, lista4?.Activa == true && IsListaSeleccionada(4));
            var lista5 = GetListaPrecio(5);
            SetPanelVisibility(panelPrecioVenta5, lista5?.Activa == true && IsListaSeleccionada(5));
            ActualizarResumenListas();
        }

        private static void SetPanelVisibility(UIElement? panel, bool visible)
        {
            if (panel == null) return;
            panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Carga las listas de precios. Si la carga falla y no hay listas
        /// cacheadas, se usan ListasPreciosDefault.
        /// </summary>
        private async Task CargarListasPreciosAsync()
        {
            IReadOnlyList<ListaPrecio> listas;
            try
            {
                // Runs with CancellationToken.None, so the load is never cancelled from here, and
                // the result is normalized before it is compared or stored.
                listas = PrecioListaHelper.NormalizeListas(await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetListasPreciosAsync(ct),
                    "NuevoProducto.ListasPrecios",
                    CancellationToken.None));
            }
            catch (Exception)
            {
                // When a cache already exists, a failed load keeps it unchanged. Whatever the
                // path, the exception is not rethrown.
                if (_cachedListasPrecios == null)
                {
                    _cachedListasPrecios = ListasPreciosDefault;
                    _listasPrecios = _cachedListasPrecios;
                    InicializarListasSeleccion();
                    OnPropertyChanged(nameof(MostrarSelectorListasProducto));
                    // When editing, the selection follows the prices the product already has.
                    if (EsEdicion) ActualizarSeleccionDesdeTextos();
                }
                return;
            }
            // The form is rebuilt only when the loaded lists differ from the cache, so a reload
            // with the same data keeps the user's current selection.
            if (!ListasSonIguales(_cachedListasPrecios, listas))
            {
                _cachedListasPrecios = listas;
                _listasPrecios = listas;
                InicializarListasSeleccion();
                ActualizarVisibilidadListasPrecios();
                ActualizarLabelsPrecioVenta();
                OnPropertyChanged(nameof(ListaPrecio1Nombre));
                OnPropertyChanged(nameof(MostrarSelectorListasProducto));
                // When editing, the selection comes from the existing prices; for a new product,
                // the list prices are recalculated from the base instead.
                if (EsEdicion) ActualizarSeleccionDesdeTextos();
                else RecalcularListasPrecios();
            }
        }

        private bool ListasSonIguales(IReadOnlyList<ListaPrecio>? a, IReadOnlyList<ListaPrecio> b)
        {
            // Compares by position: the same count, then Id, Activa, Nombre, Porcentaje and
            // BaseListId index by index. The same lists in another order count as different, and a
            // null cache always differs.
            if (a == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Id != b[i].Id || a[i].Activa != b[i].Activa || a[i].Nombre != b[i].Nombre
                    || a[i].Porcentaje != b[i].Porcentaje || a[i].BaseListId != b[i].BaseListId)
                    return false;
            }
            return true;
        }

        #region Propiedades
        public int? ProductoId
        {
            get => _productoId;
            // Clearing the id, as for a new product, resets the product to a parent, and EsEdicion
            // is announced with it.
            set { _productoId = value; OnPropertyChanged(); OnPropertyChanged(nameof(EsEdicion)); if (!value.HasValue) EsProductoPadre = true; NotificarEstadoVariantes(); }
        }
        public bool EsEdicion => ProductoId.HasValue;
        private bool _esProductoPadre = true;

        public bool EsProductoPadre
        {
            get => _esProductoPadre;
            private set { _esProductoPadre = value; OnPropertyChanged(); NotificarEstadoVariantes(); }
        }

        // Stock mínimo solo es editable en productos simples:
        // en modo variantes el mínimo se gestiona por variante, no por producto padre.
        public bool PuedeEditarStockMinimo =>
            !VariantesHabilitadas || !EsProductoPadre || Variantes.Count == 0;

        // Con variantes habilitadas, el stock del producto padre es de solo lectura.
        public bool CantidadReadOnly => VariantesHabilitadas && EsProductoPadre;

        /// <summary>
        /// Size and color editors show when editing a single variant (an id that is not a parent),
        /// or for a new product marked as a single variant.
        /// </summary>
        public bool MostrarTalleColorEdicion =>
            VariantesHabilitadas && ((ProductoId.HasValue && !EsProductoPadre) || (!ProductoId.HasValue && UnicaVariante));

        /// <summary>
        /// The variants button shows when editing a parent, or for a new product that will have
        /// several variants.
        /// </summary>
        public bool MostrarBotonVariantes =>
            VariantesHabilitadas && ((ProductoId.HasValue && EsProductoPadre) || (!ProductoId.HasValue && !UnicaVariante));

        public bool UnicaVariante
        {
            get => _unicaVariante;
            set
            {
                _unicaVariante = value;
                // Only a new product flips between parent and single variant; in edit mode the
                // loaded EsProductoPadre is kept.
                if (!ProductoId.HasValue)
                    EsProductoPadre = !value;
                OnPropertyChanged();
                NotificarEstadoVariantes();
            }
        }

        public bool MostrarCheckUnicaVariante => VariantesHabilitadas && (!ProductoId.HasValue || _esUnicaVarianteEdicion);

        public bool PuedeEditarUnicaVariante => !ProductoId.HasValue;
        public string? PrecargarEan { get; set; }
        public string? PrecargarNombre { get; set; }
        // Imagen precargada para productos nuevos.
        public string? PrecargarImagenUrl { get; set; }
        // Precios de referencia para el alta.
        public decimal PrecioPromedioComparado { get; set; }
        public IReadOnlyList<DetallePrecioMarket>? PrecargarPreciosDetalle { get; set; }

        public bool Autocompletando
        {
            get => _autocompletando;
            set { _autocompletando = value; OnPropertyChanged(nameof(Autocompletando)); }
        }

        private void CancelarAutocompletado()
        {
            // With no source, or one already cancelled, only the busy flag is cleared.
            if (_autocompleteCts == null || _autocompleteCts.IsCancellationRequested)
            {
                Autocompletando = false;
                return;
            }
            _autocompleteCts.Cancel();
            Autocompletando = false;
        }

        // Ejecuta un autocompletado cancelando el que esté en curso.
        private async Task RunAutocompleteAsync(Func<CancellationToken, Task> work)
        {
            // Any run already in progress is cancelled first, so at most one autocomplete writes
            // to the form at a time.
            CancelarAutocompletado();
            var cts = new CancellationTokenSource();
            _autocompleteCts = cts;
            Autocompletando = true;
            try
            {
                await work(cts.Token);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The field is cleared only if it still holds this run's source. A newer run that
                // replaced it keeps its own source, which this run's Dispose does not touch.
                if (ReferenceEquals(_autocompleteCts, cts))
                    _autocompleteCts = null;
                Autocompletando = false;
                cts.Dispose();
            }
        }

        public bool ImagenCargando
        {
            get => _imagenCargando;
            set { _imagenCargando = value; OnPropertyChanged(nameof(ImagenCargando)); }
        }

        public bool VentaPorPeso
        {
            get => _ventaPorPeso;
            set
            {
                // Setting true again with a null tolerance still fills it with zero; otherwise a
                // repeated value changes nothing.
                if (_ventaPorPeso == value)
                {
                    if (value && ToleranciaPeso == null)
                        ToleranciaPeso = 0m;
                    return;
                }

                _ventaPorPeso = value;
                // Selling by weight always needs a tolerance, so null becomes 0. The labels are
                // refreshed only on a real change.
                if (_ventaPorPeso && ToleranciaPeso == null)
                    ToleranciaPeso = 0m;
                OnPropertyChanged();
                ActualizarLabelsPrecioVenta();
            }
        }

        private decimal? _toleranciaPeso = 0m;
        public bool IngresoPorPrecioUnitario => true;

        public decimal? ToleranciaPeso
        {
            get => _toleranciaPeso;
            set
            {
                // Negative values are clamped to 0 before PesoHelper.AjustarAPeso, so -5 is stored
                // as AjustarAPeso(0). Null stays null.
                decimal? normalized = value.HasValue ? PesoHelper.AjustarAPeso(Math.Max(0m, value.Value)) : null;
                // Both properties are announced only when the normalized value actually changes.
                if (_toleranciaPeso != normalized)
                {
                    _toleranciaPeso = normalized;
                    OnPropertyChanged(nameof(ToleranciaPeso));
                    OnPropertyChanged(nameof(ToleranciaPesoTexto));
                }
            }
        }

        public string ToleranciaPesoTexto
        {
            get => FormatDecimalInput(ToleranciaPeso ?? 0m);
            set
            {
                // A blank box means zero. The text property is announced here because, if the
                // tolerance is already 0, the ToleranciaPeso setter announces nothing, and the box
                // would otherwise stay blank.
                if (string.IsNullOrWhiteSpace(value))
                {
                    ToleranciaPeso = 0m;
                    OnPropertyChanged(nameof(ToleranciaPesoTexto));
                    return;
                }

                // Unparsable or negative text is ignored, and the previous tolerance is kept.
                if (NumberParsingHelper.TryParseCantidad(value, out var result) && result >= 0m)
                    ToleranciaPeso = result;
            }
        }

        private ObservableCollection<Proveedor> _listaProveedores = new();
        public ObservableCollection<Proveedor> ListaProveedores
        {
            get => _listaProveedores;
            set { _listaProveedores = value; OnPropertyChanged(nameof(ListaProveedores)); }
        }

        private ObservableCollection<Models.Variante> _variantes = new();
        public ObservableCollection<Models.Variante> Variantes
        {
            get => _variantes;
            set
            {
                // The current attribute names are stamped onto every variant in the new collection
                // before bindings are told it changed.
                _variantes = value;
                ActualizarNombresAtributosVariantes();
                OnPropertyChanged(nameof(Variantes));
                OnPropertyChanged(nameof(PuedeEditarStockMinimo));
            }
        }

        /// <summary>
        /// The computed properties have no setters of their own, so each state change announces
        /// every one of them that depends on the variant flags.
        /// </summary>
        private void NotificarEstadoVariantes()
        {
            OnPropertyChanged(nameof(VariantesHabilitadas));
            OnPropertyChanged(nameof(EsModoIndumentaria));
            OnPropertyChanged(nameof(EsModoVariantesGenericas));
            OnPropertyChanged(nameof(MostrarControlesVariantes));
            OnPropertyChanged(nameof(MostrarEditoresNombreAtributos));
            OnPropertyChanged(nameof(MostrarTalleColorEdicion));
            OnPropertyChanged(nameof(MostrarBotonVariantes));
            OnPropertyChanged(nameof(CantidadReadOnly));
            OnPropertyChanged(nameof(PuedeEditarStockMinimo));
            OnPropertyChanged(nameof(MostrarCheckUnicaVariante));
            OnPropertyChanged(nameof(PuedeEditarUnicaVariante));
            OnPropertyChanged(nameof(EtiquetaVariantes));
            OnPropertyChanged(nameof(EtiquetaAtributo1Actual));
            OnPropertyChanged(nameof(EtiquetaAtributo2Actual));
        }

        private void ActualizarNombresAtributosVariantes()
        {
            foreach (var v in Variantes)
            {
                v.Atributo1Nombre = VarianteAtributo1Nombre;
                v.Atributo2Nombre = VarianteAtributo2Nombre;
            }
        }

        private string GetVarianteAtributo1NombreParaGuardar()
        {
            // In clothing mode the saved names are fixed to "Talle" and "Color"; in generic mode
            // the helper supplies the label; otherwise the name typed by the user is saved
            // unchanged.
            if (EsModoIndumentaria && VariantesHabilitadas)
                return "Talle";
            if (EsModoVariantesGenericas && VariantesHabilitadas)
                return VariantModeHelper.GetAttribute1Label(VarianteAtributo1Nombre);
            return VarianteAtributo1Nombre;
        }

        private string GetVarianteAtributo2NombreParaGuardar()
        {
            if (EsModoIndumentaria && VariantesHabilitadas)
                return "Color";
            if (EsModoVariantesGenericas && VariantesHabilitadas)
                return VariantModeHelper.GetAttribute2Label(VarianteAtributo2Nombre);
            return VarianteAtributo2Nombre;
        }

        public int? ProveedorSeleccionadoId
        {
            get => _proveedorSeleccionadoId;
            set
            {
                _proveedorSeleccionadoId = value;
                OnPropertyChanged(nameof(ProveedorSeleccionadoId));
            }
        }
        #endregion
    }
}
