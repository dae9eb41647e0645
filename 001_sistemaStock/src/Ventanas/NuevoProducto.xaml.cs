/*
 * Backs a WPF product editor control, keeping image, price-list, VAT and variant-label state and
 * raising PropertyChanged so bound labels and panels refresh. An image is shown from the first
 * source that works: a local preview file, then the remote URL, then the stored path (with a .webp
 * fallback), else the placeholder. When a barcode is shared, an existing image is taken from the
 * best-stocked product or variant row with that barcode. Price-list checkboxes are rebuilt from
 * the active lists, and suppression flags keep the select-all box and the per-item handlers from
 * re-triggering each other during bulk changes.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so one value is shared by every instance of this control.
        /// </summary>
        private static IReadOnlyList<ListaPrecio>? _cachedListasPrecios;

        private decimal? _puCostoPersistido;
        private decimal? _precioLotePersistido;
        private string? _imagenPath;
        private string? _imagenUrl;
        private string? _imagenKey;
        private string? _imagenOriginal;
        private string? _imagenUrlOriginal;
        private string? _imagenKeyOriginal;
        private int? _padreIdActual;
        private ToolTip? _barcodeToolTip;
        /// <summary>
        /// Checked first by MostrarImagenSeleccionadaAsync: an existing preview file wins over both
        /// the URL and the stored path.
        /// </summary>
        private string? _imagenPreviewPath;
        private bool _imagenPersistenciaFallida;
        private string? _imagenPersistenciaError;
        private bool _imagenEliminadaManual;
        /// <summary>
        /// The single out-of-policy option currently added to the Uruguay VAT combo, or null;
        /// SeleccionarIvaGestionUy adds and replaces it, and QuitarOpcionIvaGestionUyInvalida
        /// removes it.
        /// </summary>
        private IvaGestionUyPolicy.Option? _opcionIvaGestionUyInvalida;
        /// <summary>
        /// Raised by SetTextoSilencioso only while it writes a TextBox, so handlers that read it
        /// during that write can tell a program-made change from typing.
        /// </summary>
        private bool _bloquearSugerencias;
        private CancellationTokenSource? _autocompleteCts;
        /// <summary>
        /// Set by ActualizarSeleccionarTodas while it reflects the item state into
        /// SeleccionarTodasListas, so the setter does not push that value back onto every item.
        /// </summary>
        private bool _suppressSeleccionarTodas;
        /// <summary>
        /// Set during bulk IsSelected writes so ListaSeleccion_PropertyChanged ignores each
        /// per-item change; the caller then clears or recalculates once.
        /// </summary>
        private bool _suppressSeleccionUpdate;
        /// <summary>
        /// Set while list 1's price box is blanked, so that change does not start an automatic
        /// recalculation.
        /// </summary>
        private bool _suppressListaPrecioAutoCalc;
        private Dictionary<int, decimal>? _preciosListaOriginales;
        private bool _initialLoadStarted;
        private bool _isSaving;
        private decimal _precioVenta2;
        private decimal _precioVenta3;
        private decimal _precioVenta4;
        private decimal _precioVenta5;

        private readonly IDatabaseHelper _dbHelper;
        private readonly IGeminiService _geminiService;
        private readonly ConnectionMonitor _connectionMonitor;
        private readonly ScaleService _scaleService;
        private readonly CloudImageService _cloudImageService;
        private readonly ProductEventService _productEventService;
        private ScaleConfig? _scaleConfig;
        private bool _cargarErrorMostrado;
        private int? _productoId;
        private bool _unicaVariante;
        private bool _esUnicaVarianteEdicion;
        private CancellationTokenSource? _comparadorCts;
        private string? _ultimoEanComparado;
        private string? _codigoBarraOriginalCargado;
        private decimal? _cantidadCargada;
        private string? _cantidadTextoCargada;
        private MarketPriceSearchService? _marketSearchService;
        private bool _lockPU;
        private bool _sincronizandoCostos;
        private bool _gananciaListo;
        private bool _actualizandoGanancia;
        private bool _gananciaManda;
        private bool _listasExtraExpandidas;
        private decimal _costoPaquete;
        private readonly SnackbarMessageQueue _messageQueue;
        private string? _lastCheckedBarcode;
        private CancellationTokenSource? _articuloSugerenciasCts;
        private CancellationTokenSource? _marcaSugerenciasCts;
        private CancellationTokenSource? _categoriaSugerenciasCts;
        private const int SuggestionDebounceMs = 120;
        private const int SuggestionMaxResults = 12;
        private bool _autocompletando;
        private bool _imagenCargando;
        private bool _ventaPorPeso;
        private int? _proveedorSeleccionadoId;
        private bool _puedeConfigurarListas;
        internal const int LargoMinimoCodigoBarra = 5;

        private string? _varianteAtributo1Nombre;
        private string? _varianteAtributo2Nombre;
        private static string PlaceholderUri => AssetPathHelper.PlaceholderUri;

        public ObservableCollection<decimal> AlicuotasIva => _alicuotasIva;
        public ObservableCollection<IvaGestionUyPolicy.Option> OpcionesIvaGestionUy => _opcionesIvaGestionUy;

        public string ListaPrecio1Nombre => GetListaPrecio(1)?.Nombre ?? "Lista 1";

        /// <summary>
        /// True only when two or more lists are active; InicializarListasSeleccion raises its
        /// change after it rebuilds the items.
        /// </summary>
        public bool MostrarSelectorListasProducto =>
            _listasPrecios.Count(l => l.Activa) >= 2;

        public ObservableCollection<ListaPrecioSeleccion> ListasPreciosSeleccion
        {
            get => _listasPreciosSeleccion;
            private set
            {
                _listasPreciosSeleccion = value;
                OnPropertyChanged(nameof(ListasPreciosSeleccion));
            }
        }

        /// <summary>
        /// Changing this from the UI applies the value to every list item, unless the change comes
        /// from ActualizarSeleccionarTodas syncing a partial selection back, which would otherwise
        /// clear or recalculate every list.
        /// </summary>
        public bool SeleccionarTodasListas
        {
            get => _seleccionarTodasListas;
            set
            {
                if (_seleccionarTodasListas == value)
                    return;
                _seleccionarTodasListas = value;
                OnPropertyChanged(nameof(SeleccionarTodasListas));
                if (_suppressSeleccionarTodas)
                    return;
                AplicarSeleccionarTodas(value);
            }
        }

        public string VarianteAtributo1Nombre
        {
            get => _varianteAtributo1Nombre;
            set
            {
                // A blank value becomes null and text is trimmed, so "  Talle " and "Talle"
                // compare equal and raise no notification; the ordinal comparison means a change
                // of case alone still counts as a change.
                var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (string.Equals(_varianteAtributo1Nombre, normalized, StringComparison.Ordinal))
                    return;

                _varianteAtributo1Nombre = normalized;
                ActualizarNombresAtributosVariantes();
                OnPropertyChanged(nameof(VarianteAtributo1Nombre));
                // The combined and per-attribute labels are computed from these names, so they are
                // re-announced as well.
                OnPropertyChanged(nameof(EtiquetaVariantes));
                OnPropertyChanged(nameof(EtiquetaAtributo1Actual));
            }
        }

        public string VarianteAtributo2Nombre
        {
            get => _varianteAtributo2Nombre;
            set
            {
                // Same normalisation as attribute 1: blank becomes null, trimmed text is compared
                // ordinally.
                var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (string.Equals(_varianteAtributo2Nombre, normalized, StringComparison.Ordinal))
                    return;

                _varianteAtributo2Nombre = normalized;
                ActualizarNombresAtributosVariantes();
                OnPropertyChanged(nameof(VarianteAtributo2Nombre));
                OnPropertyChanged(nameof(EtiquetaVariantes));
                OnPropertyChanged(nameof(EtiquetaAtributo2Actual));
            }
        }

        public bool VariantesHabilitadas => VariantModeHelper.AreVariantsEnabled();
        public bool EsModoIndumentaria => VariantModeHelper.IsApparelMode();
        public bool EsModoVariantesGenericas => VariantModeHelper.IsGenericVariantMode();
        public bool MostrarControlesVariantes => VariantesHabilitadas;
        /// <summary>
        /// Name editors appear only in generic variant mode, for a parent product that is not a
        /// single variant.
        /// </summary>
        public bool MostrarEditoresNombreAtributos => EsModoVariantesGenericas && EsProductoPadre && !UnicaVariante;
        public string EtiquetaAtributo1Actual => VariantModeHelper.GetAttribute1Label(VarianteAtributo1Nombre);
        public string EtiquetaAtributo2Actual => VariantModeHelper.GetAttribute2Label(VarianteAtributo2Nombre);
        public string EtiquetaVariantes => $"{EtiquetaAtributo1Actual} y {EtiquetaAtributo2Actual}:";

        private static BitmapSource? LoadImage(string? path)
        {
            return ImageHelper.LoadBitmapImage(path);
        }
        /// <summary>
        /// Case-insensitive match of the AppMode setting against "Nube".
        /// </summary>
        private bool IsCloudMode => string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tries each image source in a fixed order and returns at the first that yields an image;
        /// any exception, or no usable source, leaves the placeholder.
        /// </summary>
        private async Task MostrarImagenSeleccionadaAsync()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_imagenPreviewPath) && File.Exists(_imagenPreviewPath))
                {
                    imgProducto.Source = LoadImage(_imagenPreviewPath);
                    return;
                }

                // A URL that fails to load (null result) does not stop the search; it falls
                // through to the stored path.
                if (!string.IsNullOrWhiteSpace(_imagenUrl))
                {
                    var remote = await ImageHelper.LoadImageFromUrlAsync(_imagenUrl);
                    if (remote != null)
                    {
                        imgProducto.Source = remote;
                        return;
                    }
                }

                if (!string.IsNullOrWhiteSpace(_imagenPath))
                {
                    // The raw path goes through the model's resolution first; if that returns
                    // null, the raw value is used unchanged.
                    var resolvedPath = ResolveImagenPath(_imagenPath) ?? _imagenPath;
                    if (!File.Exists(resolvedPath))
                    {
                        // A missing file is retried under the same name with a .webp extension,
                        // e.g. "img/123.jpg" becomes "img/123.webp".
                        var webpCandidate = Path.ChangeExtension(resolvedPath, ".webp");
                        if (File.Exists(webpCandidate))
                        {
                            resolvedPath = webpCandidate;
                        }
                    }

                    if (File.Exists(resolvedPath))
                    {
                        imgProducto.Source = LoadImage(resolvedPath);
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no source produced an image or when loading threw.
            imgProducto.Source = _placeholder;
        }

        private void MostrarImagenSeleccionada()
        {
            // The task is discarded without awaiting; failures inside its try block end as the
            // placeholder rather than surfacing here.
            _ = MostrarImagenSeleccionadaAsync();
        }

        /// <summary>
        /// Clears the current source fields and the persistence-error flags, but leaves the
        /// *Original fields and _imagenEliminadaManual as they are.
        /// </summary>
        private void LimpiarImagenSeleccionada()
        {
            _imagenPath = null;
            _imagenUrl = null;
            _imagenKey = null;
            _imagenPreviewPath = null;
            _imagenPersistenciaFallida = false;
            _imagenPersistenciaError = null;
            imgProducto.Source = _placeholder;
        }

        private static string? ResolveImagenPath(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                return null;

            // Round-trips the value through Producto.ImagenPath, so the same path resolution the
            // model applies is reused here; the result is whatever that getter returns.
            var producto = new Producto { ImagenPath = rawPath };
            return producto.ImagenPath;
        }

        /// <summary>
        /// Looks for an image already stored under the same barcode; on success it overwrites the
        /// current image fields, and on no match it leaves them untouched.
        /// </summary>
        private async Task<bool> TryResolverImagenCompartidaAsync(string codigoBarra, string? talle, string? color, int excludeId, CancellationToken cancellationToken = default)
        {
            if (_dbHelper == null || string.IsNullOrWhiteSpace(codigoBarra))
                return false;

            async Task<bool> TryResolve(bool includeVariant)
            {
                // Unions products and variants with this barcode that have any image field. The
                // product with this Id is always excluded. In the variant pass, the variant of
                // this product with the same size and colour is also skipped, with blanks compared
                // as "-". Rows rank by highest stock (a product uses CantidadStock, or
                // CantidadInventario when that is 0; a variant uses Stock, null as 0), then key
                // over URL over path, then products before variants, then lowest Id.
                var cmd = _dbHelper.CreateCommand(@"
SELECT ImagenUrl, ImagenKey, ImagenPath
FROM (
    SELECT ImagenUrl, ImagenKey, ImagenPath, 0 AS Prioridad, COALESCE(NULLIF(CantidadStock, 0), CantidadInventario) AS StockComparable, Id
    FROM Productos
    WHERE CodigoBarra = @Codigo
      AND (ImagenUrl IS NOT NULL AND TRIM(ImagenUrl) <> '' OR ImagenKey IS NOT NULL AND TRIM(ImagenKey) <> '' OR ImagenPath IS NOT NULL AND TRIM(ImagenPath) <> '')
      AND Id <> @Id
    UNION ALL
    SELECT v.ImagenUrl, v.ImagenKey, v.ImagenPath, 1 AS Prioridad, COALESCE(v.Stock, 0) AS StockComparable, v.Id
    FROM Variantes v
    WHERE v.CodigoBarra = @Codigo
      AND (v.ImagenUrl IS NOT NULL AND TRIM(v.ImagenUrl) <> '' OR v.ImagenKey IS NOT NULL AND TRIM(v.ImagenKey) <> '' OR v.ImagenPath IS NOT NULL AND TRIM(v.ImagenPath) <> '')
      AND NOT (@IncludeVariant = 1 AND v.ProductoId = @Id AND COALESCE(NULLIF(TRIM(@Talle), ''), '-') = COALESCE(NULLIF(TRIM(v.Talle), ''), '-') AND COALESCE(NULLIF(TRIM(@Color), ''), '-') = COALESCE(NULLIF(TRIM(v.Color), ''), '-'))
)
WHERE COALESCE(ImagenUrl, '') <> '' OR COALESCE(ImagenKey, '') <> '' OR COALESCE(ImagenPath, '') <> ''
ORDER BY StockComparable DESC,
         CASE WHEN COALESCE(ImagenKey, '') <> '' THEN 0 WHEN COALESCE(ImagenUrl, '') <> '' THEN 1 ELSE 2 END,
         Prioridad ASC,
         Id ASC
LIMIT 1");
                cmd.Parameters.AddWithValue("@Codigo", codigoBarra.Trim());
                cmd.Parameters.AddWithValue("@Id", excludeId);
                cmd.Parameters.AddWithValue("@IncludeVariant", includeVariant ? 1 : 0);
                // Blank size or colour is sent as "-", matching the SQL's COALESCE fallback, so a
                // blank on either side compares equal.
                cmd.Parameters.AddWithValue("@Talle", string.IsNullOrWhiteSpace(talle) ? "-" : talle.Trim());
                cmd.Parameters.AddWithValue("@Color", string.IsNullOrWhiteSpace(color) ? "-" : color.Trim());

                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                // No row means nothing is changed and this pass reports false.
                if (!await reader.ReadAsync()) return false;

                // Fields are overwritten before the cloud check, and any manual-delete or error
                // state is reset, since a found image replaces the current one.
                _imagenUrl = NormalizarImagenUrl(reader.IsDBNull(0) ? null : reader.GetString(0));
                _imagenKey = NormalizeImageKey(reader.IsDBNull(1) ? null : reader.GetString(1));
                _imagenPath = reader.IsDBNull(2) ? null : reader.GetString(2);
                _imagenPreviewPath = null;
                _imagenPersistenciaFallida = false;
                _imagenPersistenciaError = null;
                _imagenEliminadaManual = false;
                // In cloud mode, a URL the cloud service does not approve discards all image state
                // and the pass reports false.
                if (IsCloudMode && !string.IsNullOrWhiteSpace(_imagenUrl) && !_cloudImageService.IsApprovedImageUri(_imagenUrl, _imagenKey))
                {
                    LimpiarImagenSeleccionada();
                    return false;
                }
                // Success needs a URL or a path; a row that yields only a key still sets the
                // fields but reports false.
                return !string.IsNullOrWhiteSpace(_imagenUrl) || !string.IsNullOrWhiteSpace(_imagenPath);
            }

            // When a size or colour is given, the variant pass runs first. If it finds nothing
            // usable, the general pass runs, and there this product's own variants can match too.
            var includeVariant = !string.IsNullOrWhiteSpace(talle) || !string.IsNullOrWhiteSpace(color);
            if (includeVariant && await TryResolve(true))
                return true;

            return await TryResolve(false);
        }

        /// <summary>
        /// Builds a unique .webp path from the barcode (or a GUID when it is empty), an optional
        /// size_colour part, and a fresh GUID, e.g. barcode 7790001, M, Rojo gives
        /// "7790001_M_Rojo_&lt;32 hex&gt;.webp".
        /// </summary>
        private string GenerarPathImagen(Variante? v = null)
        {
            var codigoBarra = !string.IsNullOrWhiteSpace(txtCodigoBarra.Text) ? txtCodigoBarra.Text.Trim() : Guid.NewGuid().ToString();

            // The variant part is added for an explicit variant, or for a non-parent product using
            // the edit boxes' size and colour.
            if (v != null || !EsProductoPadre)
            {
                // Incluir variante
                var varianteStr = v != null ? $"{v.Talle}_{v.Color}" : $"{txtTalleEdit.Text}_{txtColorEdit.Text}";
                // Characters invalid in file names are removed by splitting on them and joining
                // the pieces back together.
                varianteStr = string.Join("", varianteStr.Trim().Split(Path.GetInvalidFileNameChars()));
                if (!string.IsNullOrWhiteSpace(varianteStr))
                {
                    codigoBarra += $"_{varianteStr}";
                }
            }

            // Agregamos un identificador único para evitar caché y conflictos
            codigoBarra += $"_{Guid.NewGuid():N}";

            return Path.Combine(_imagenesDir, $"{codigoBarra}.webp");
        }

        /// <summary>
        /// WPF raises TextChanged synchronously during the assignment, so the flag is set for
        /// exactly that change and cleared right after.
        /// </summary>
        private void SetTextoSilencioso(TextBox tb, string texto)
        {
            _bloquearSugerencias = true;
            tb.Text = texto;
            _bloquearSugerencias = false;
        }

        /// <summary>
        /// Whitespace-only counts as empty, so the secondary value is returned.
        /// </summary>
        private static string? PreferNonEmpty(string? primary, string? secondary)
        {
            return !string.IsNullOrWhiteSpace(primary) ? primary : secondary;
        }

        /// <summary>
        /// A rate not in the list is inserted before the first smaller value, keeping a descending
        /// order: with [21, 10.5, 0] and 5, the index stops at 2, giving [21, 10.5, 5, 0]; an
        /// existing rate is just selected.
        /// </summary>
        private void EstablecerAlicuotaSeleccionada(decimal valor)
        {
            if (cmbAlicuota == null)
                return;

            if (!_alicuotasIva.Contains(valor))
            {
                var index = 0;
                while (index < _alicuotasIva.Count && _alicuotasIva[index] > valor)
                    index++;

                _alicuotasIva.Insert(index, valor);
            }

            cmbAlicuota.SelectedItem = valor;
        }

        /// <summary>
        /// A percentage outside the policy options is still displayed through one extra option. A
        /// different invalid value replaces that option, and selecting a valid value removes it, so
        /// at most one extra entry exists.
        /// </summary>
        internal void SeleccionarIvaGestionUy(decimal? porcentaje)
        {
            if (cmbIvaGestionUy == null)
                return;

            var opcion = IvaGestionUyPolicy.Options.FirstOrDefault(o => o.Percentage == porcentaje);
            if (opcion == null)
            {
                // The same invalid percentage reuses the existing extra option instead of adding
                // another.
                if (_opcionIvaGestionUyInvalida?.Percentage != porcentaje)
                {
                    QuitarOpcionIvaGestionUyInvalida();
                    _opcionIvaGestionUyInvalida = new IvaGestionUyPolicy.Option(porcentaje, IvaGestionUyPolicy.Format(porcentaje));
                    _opcionesIvaGestionUy.Add(_opcionIvaGestionUyInvalida);
                }

                opcion = _opcionIvaGestionUyInvalida;
            }
            else
            {
                QuitarOpcionIvaGestionUyInvalida();
            }

            cmbIvaGestionUy.SelectedItem = opcion;
        }

        private void QuitarOpcionIvaGestionUyInvalida()
        {
            if (_opcionIvaGestionUyInvalida == null)
                return;

            _opcionesIvaGestionUy.Remove(_opcionIvaGestionUyInvalida);
            _opcionIvaGestionUyInvalida = null;
        }

        /// <summary>
        /// Null when the combo is absent or its selection is not a policy option object.
        /// </summary>
        internal IvaGestionUyPolicy.Option? ObtenerIvaGestionUySeleccionado()
            => cmbIvaGestionUy?.SelectedItem as IvaGestionUyPolicy.Option;

        /// <summary>
        /// The extra out-of-policy option can be selected but fails IsValid here, so callers can
        /// refuse it.
        /// </summary>
        internal bool IvaGestionUySeleccionadoEsValido()
        {
            var opcion = ObtenerIvaGestionUySeleccionado();
            return opcion != null && IvaGestionUyPolicy.IsValid(opcion.Percentage);
        }

        /// <summary>
        /// The outer panel shows for either region, and each inner panel only for its own region;
        /// both inner panels are null-checked.
        /// </summary>
        private void AplicarVisibilidadIvaRegional()
        {
            var esArgentina = BusinessRegion.IsArgentina;
            var esUruguay = BusinessRegion.IsUruguay;
            PanelAlicuotaRegional.Visibility = esArgentina || esUruguay ? Visibility.Visible : Visibility.Collapsed;
            if (PanelAlicuotaAr != null)
                PanelAlicuotaAr.Visibility = esArgentina ? Visibility.Visible : Visibility.Collapsed;
            if (PanelIvaGestionUy != null)
                PanelIvaGestionUy.Visibility = esUruguay ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Uruguay defaults to 22%; other regions take the last default VAT from settings through
        /// EffectiveIva.
        /// </summary>
        private void RestablecerIvaPredeterminadaDeAlta()
        {
            if (BusinessRegion.IsUruguay)
            {
                SeleccionarIvaGestionUy(22m);
                return;
            }

            EstablecerAlicuotaSeleccionada(BusinessRegion.EffectiveIva(Settings.Default.UltimoIvaPredeterminado));
        }

        /// <summary>
        /// Configured lists come first, then the defaults, so a label still has a name when the
        /// list is not configured.
        /// </summary>
        private ListaPrecio? GetListaPrecio(int listaId)
        {
            return _listasPrecios.FirstOrDefault(l => l.Id == listaId)
                   ?? ListasPreciosDefault.FirstOrDefault(l => l.Id == listaId);
        }

        /// <summary>
        /// Selling by weight switches the base text, e.g. "Precio Venta /kg", before the list name
        /// is added by the helper.
        /// </summary>
        private string BuildPrecioVentaLabel(int listaId)
        {
            var baseLabel = VentaPorPeso ? "Precio Venta /kg" : "Precio Unit. Venta";
            var header = PrecioListaHelper.BuildPrecioHeader(baseLabel, GetListaPrecio(listaId));
            return $"{header}:";
        }

        private void ActualizarLabelsPrecioVenta()
        {
            if (lblPrecioVenta != null) lblPrecioVenta.Text = BuildPrecioVentaLabel(1);
            if (lblPrecioVenta2 != null) lblPrecioVenta2.Text = BuildPrecioVentaLabel(2);
            if (lblPrecioVenta3 != null) lblPrecioVenta3.Text = BuildPrecioVentaLabel(3);
            if (lblPrecioVenta4 != null) lblPrecioVenta4.Text = BuildPrecioVentaLabel(4);
            if (lblPrecioVenta5 != null) lblPrecioVenta5.Text = BuildPrecioVentaLabel(5);
            ActualizarTextosCostoPorUnidad();
            ActualizarResumenListas();
        }

        /// <summary>
        /// Rebuilds the checkbox items from active lists ordered by Id, keeping earlier choices by
        /// Id: previous {1: on, 2: off} with active lists 1, 2, 3 gives 1 on, 2 off, 3 on. Handlers
        /// come off the old items first so they stop calling back.
        /// </summary>
        private void InicializarListasSeleccion()
        {
            var previos = ListasPreciosSeleccion.ToDictionary(i => i.Id, i => i.IsSelected);
            foreach (var item in ListasPreciosSeleccion)
            {
                item.PropertyChanged -= ListaSeleccion_PropertyChanged;
            }

            var items = new ObservableCollection<ListaPrecioSeleccion>();
            foreach (var lista in _listasPrecios.Where(l => l.Activa).OrderBy(l => l.Id))
            {
                var nombre = string.IsNullOrWhiteSpace(lista.Nombre) ? $"Lista {lista.Id}" : lista.Nombre.Trim();
                bool isSelected;
                // En cualquier caso es true por defecto si la lista no existía en previos.
                isSelected = !previos.TryGetValue(lista.Id, out var prev) || prev;
                var item = new ListaPrecioSeleccion(lista.Id, nombre, isSelected);
                item.PropertyChanged += ListaSeleccion_PropertyChanged;
                items.Add(item);
            }
            ListasPreciosSeleccion = items;
            OnPropertyChanged(nameof(MostrarSelectorListasProducto));
            ActualizarSeleccionarTodas();
        }

        private bool IsListaSeleccionada(int listaId)
        {
            // With no items yet, every list counts as selected.
            if (ListasPreciosSeleccion.Count == 0)
                return true;
            var item = ListasPreciosSeleccion.FirstOrDefault(i => i.Id == listaId);
            return item?.IsSelected == true;
        }

        private void ActualizarSeleccionarTodas()
        {
            // An empty collection yields false.
            var allSelected = ListasPreciosSeleccion.Count > 0 && ListasPreciosSeleccion.All(i => i.IsSelected);
            // The backing field is written directly, and the flag stays set while notifying, so a
            // binding that writes the value back is not applied to every item.
            _suppressSeleccionarTodas = true;
            _seleccionarTodasListas = allSelected;
            OnPropertyChanged(nameof(SeleccionarTodasListas));
            _suppressSeleccionarTodas = false;
        }

        /// <summary>
        /// Per-item handling is muted while all items change; afterwards deselecting clears every
        /// list's price, while selecting recalculates once, and only for a new product so an edited
        /// product keeps its stored prices.
        /// </summary>
        private void AplicarSeleccionarTodas(bool seleccionar)
        {
            if (ListasPreciosSeleccion.Count == 0)
                return;

            _suppressSeleccionUpdate = true;
            foreach (var item in ListasPreciosSeleccion)
                item.IsSelected = seleccionar;
            _suppressSeleccionUpdate = false;

            if (!seleccionar)
            {
                foreach (var item in ListasPreciosSeleccion)
                    LimpiarPrecioLista(item.Id);
            }
            else if (!EsEdicion)
            {
                RecalcularListasPrecios();
            }

            ActualizarVisibilidadListasPrecios();
            ActualizarSeleccionarTodas();
        }

        /// <summary>
        /// One checkbox toggled: unchecking clears that list's price; checking recalculates only
        /// for a new product.
        /// </summary>
        private void ListaSeleccion_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ListaPrecioSeleccion.IsSelected))
                return;
            if (_suppressSeleccionUpdate)
                return;
            if (sender is not ListaPrecioSeleccion item)
                return;

            if (!item.IsSelected)
            {
                LimpiarPrecioLista(item.Id);
            }
            else if (!EsEdicion)
            {
                RecalcularListasPrecios();
            }

            ActualizarVisibilidadListasPrecios();
            ActualizarSeleccionarTodas();
        }

        /// <summary>
        /// Checks every item without clearing or recalculating any price, unlike
        /// AplicarSeleccionarTodas.
        /// </summary>
        private void SeleccionarTodasListasActivas()
        {
            if (ListasPreciosSeleccion.Count == 0)
                return;
            _suppressSeleccionUpdate = true;
            foreach (var item in ListasPreciosSeleccion)
                item.IsSelected = true;
            _suppressSeleccionUpdate = false;
            ActualizarSeleccionarTodas();
            ActualizarVisibilidadListasPrecios();
        }

        /// <summary>
        /// Marks the list as not manually priced, so later automatic calculation may fill it again.
        /// </summary>
        private void LimpiarPrecioLista(int listaId)
        {
            _listaPrecioManual[listaId] = false;
            // List 1 lives in the main price box and is blanked with auto-calculation muted; other
            // lists are set to 0 through SetPrecioLista.
            if (listaId == 1)
            {
                if (txtPrecioVenta != null)
                {
                    _suppressListaPrecioAutoCalc = true;
                    txtPrecioVenta.Text = string.Empty;
                    _suppressListaPrecioAutoCalc = false;
                }
                return;
            }

            SetPrecioLista(listaId, 0m);
        }

        /// <summary>
        /// After loading a product, a list is checked only if it has a positive price: list 1 at
        /// 100 and list 2 at 0 leaves only list 1 checked.
        /// </summary>
        private void ActualizarSeleccionDesdePrecios(Producto producto)
        {
            if (ListasPreciosSeleccion.Count == 0)
                return;

            _suppressSeleccionUpdate = true;
            foreach (var item in ListasPreciosSeleccion)
            {
                var precio = PrecioListaHelper.GetPrecioVenta(producto, item.Id);
                item.IsSelected = precio > 0;
            }

            // Runs while per-item handling is still muted, so its selection change clears or
            // recalculates nothing.
            SeleccionarListaBaseSiNingunaTienePrecio();
            _suppressSeleccionUpdate = false;

            ActualizarSeleccionarTodas();
            ActualizarVisibilidadListasPrecios();
        }

        /// <summary>URL de imagen sin espacios alrededor; vacía cuenta como sin URL.</summary>
        private static string? NormalizarImagenUrl(string? url)
            => string.IsNullOrWhiteSpace(url) ? null : url.Trim();

        /// <summary>Clave del objeto en la nube sin espacios ni barra inicial; vacía cuenta como sin clave.</summary>
        private static string? NormalizeImageKey(string? key)
        {
            // Example: " /productos/a.webp " becomes "productos/a.webp", and "/" alone becomes
            // null.
            var limpia = key?.Trim().TrimStart('/');
            return string.IsNullOrEmpty(limpia) ? null : limpia;
        }

        /// <summary>
        /// Carga el valor encontrado en el campo según <see cref="DebeRellenarCampo"/>: con
        /// <paramref name="soloVacios"/> solo completa campos vacíos.
        /// </summary>
        private static void SetCampoSiVacio(TextBox campo, string valor, bool soloVacios)
        {
            // A null field is skipped silently.
            if (campo != null && DebeRellenarCampo(campo.Text, valor, soloVacios))
            {
                campo.Text = valor;
            }
        }

        /// <summary>Igual que <see cref="SetCampoSiVacio"/>, para la unidad de medida.</summary>
        private void SetCampoSiVacioUnidad(string valor, bool soloVacios)
        {
            // Skipped when the unit combo is not available.
            if (cmbUnidadMedida != null && DebeRellenarCampo(cmbUnidadMedida.Text, valor, soloVacios))
            {
                cmbUnidadMedida.Text = valor;
            }
        }
    }
}
