/*
 * Defines the data carriers and the per-line model behind a sale screen. Two init-only job classes
 * hold everything needed to render a non-fiscal or a fiscal sale PDF. CobroVentaDataSnapshot
 * copies and trims the values of an IConfirmarVentaData source into an object of its own.
 * PresupuestoVentaData builds the same interface from a request and reports the comprobante type
 * "Presupuesto" with no payments. VentaItemViewModel holds one sale line: when quantity or unit
 * price changes, it validates the range, splits the VAT-inclusive line total into net and VAT, and
 * raises change notifications for the bound values, including the currency-converted text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PdfiumViewer;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveCharts;
using LiveCharts.Wpf;
using Newtonsoft.Json;
using sistemaStock.Helpers;
using sistemaStock.Converters;
using sistemaStock.Models;
using PdfSharp.Pdf;
using sistemaStock.Services;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfVisibility = System.Windows.Visibility;
using WpfButton = System.Windows.Controls.Button;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using SkiaSharp;
using QRCoder;
using MailAttachment = System.Net.Mail.Attachment;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        private sealed partial class CobroNoFiscalPdfJob
        {
            /// <summary>
            /// Init-only values are fixed once the object initializer runs. When not set, Moneda
            /// stays "PES", Tasa stays 1, Copias stays 1 and FormatoTicket stays "80", while
            /// VendedorNombre and OperacionId stay null.
            /// </summary>
            public string PathPdf { get; init; } = string.Empty;
            public string TicketId { get; init; } = string.Empty;
            public long VentaId { get; init; }
            /// <summary>
            /// Defaults to an empty array, so a job built without items can still be enumerated
            /// without a null check.
            /// </summary>
            public IReadOnlyList<VentaItem> Items { get; init; } = Array.Empty<VentaItem>();
            public DateTime FechaVenta { get; init; }
            public string Moneda { get; init; } = "PES";
            public decimal Tasa { get; init; } = 1m;
            public string VendedorNombre { get; init; }
            public bool MostrarVendedor { get; init; }
            public string OperacionId { get; init; }
            public int ItemsCount { get; init; }
            public int Copias { get; init; } = 1;
            public bool ImprimirDespuesDeGenerar { get; init; }
            public string FormatoTicket { get; init; } = "80";
        }

        /// <summary>
        /// Carries the same ticket values as the non-fiscal job plus the AFIP response, the
        /// confirmation data, the total, the global discount and surcharge, and the PdfHelper
        /// format and comprobante type. Afip and DatosVenta stay null unless set.
        /// </summary>
        private sealed class CobroFiscalPdfJob
        {
            public sistemaStock.Models.AfipFacturaResponse Afip { get; init; }
            public IConfirmarVentaData DatosVenta { get; init; }
            public IReadOnlyList<VentaItem> Items { get; init; } = Array.Empty<VentaItem>();
            public decimal Total { get; init; }
            public string PathPdf { get; init; } = string.Empty;
            public string CarpetaDestino { get; init; }
            public sistemaStock.Helpers.PdfHelper.TicketFormato FormatoPdf { get; init; }
            public sistemaStock.Helpers.PdfHelper.TipoCbte TipoCbte { get; init; }
            public decimal DescuentoGlobal { get; init; }
            public decimal RecargoGlobal { get; init; }
            public string TicketId { get; init; } = string.Empty;
            public bool GenerarTicketCambio { get; init; }
            public string Moneda { get; init; } = "PES";
            public decimal Tasa { get; init; } = 1m;
            public int Copias { get; init; } = 1;
            public long VentaId { get; init; }
            public DateTime FechaVenta { get; init; }
            public string VendedorNombre { get; init; }
            public bool MostrarVendedor { get; init; }
            public string OperacionId { get; init; }
            public int ItemsCount { get; init; }
            public string NumeroFiscal { get; init; }
            public string TipoComprobante { get; init; }
            public bool ImprimirDespuesDeGenerar { get; init; }
            public string FormatoTicket { get; init; } = "80";
        }

        /// <summary>
        /// Freezes an IConfirmarVentaData source into get-only values at construction, so later
        /// changes to the source's strings or payment entries do not reach this object.
        /// </summary>
        private sealed class CobroVentaDataSnapshot : IConfirmarVentaData
        {
            /// <summary>
            /// Built only in the constructor and exposed read-only through PagosDetalle as
            /// IEnumerable.
            /// </summary>
            private readonly IReadOnlyList<PagoDetalle> _pagosDetalle;

            public CobroVentaDataSnapshot(
                IConfirmarVentaData source,
                string numeroInterno,
                bool imprimirAhora,
                int cantCopias,
                string vendedorNombre,
                bool mostrarVendedorEnComprobante,
                decimal saldoFavor)
            {
                // Only source is required. The other string arguments may be null and fall back to
                // the source's value or to an empty string.
                if (source == null) throw new ArgumentNullException(nameof(source));

                // Every copied string is trimmed and turned into an empty string when null, so
                // consumers of the snapshot never get null text from these properties.
                TipoCbte = source.TipoCbte?.Trim() ?? string.Empty;
                RazonSocialReceptor = source.RazonSocialReceptor?.Trim() ?? string.Empty;
                CondicionIvaReceptorSeleccionada = source.CondicionIvaReceptorSeleccionada?.Trim() ?? string.Empty;
                TipoDocReceptorSeleccionado = source.TipoDocReceptorSeleccionado?.Trim() ?? string.Empty;
                NroDocReceptor = source.NroDocReceptor?.Trim() ?? string.Empty;
                MetodoPago = source.MetodoPago?.Trim() ?? string.Empty;
                // Null entries are dropped and each remaining entry is rebuilt as a new
                // PagoDetalle holding only Metodo and Monto. A null PagosDetalle on the source
                // becomes an empty list.
                _pagosDetalle = source.PagosDetalle?
                    .Where(p => p != null)
                    .Select(p => new PagoDetalle
                    {
                        Metodo = p.Metodo,
                        Monto = p.Monto
                    })
                    .ToList() ?? new List<PagoDetalle>();
                MontoPagadoText = source.MontoPagadoText?.Trim() ?? string.Empty;
                MontoPagadoFormateado = source.MontoPagadoFormateado?.Trim() ?? string.Empty;
                Vuelto = source.Vuelto;
                VueltoFormateado = source.VueltoFormateado?.Trim() ?? string.Empty;
                DomicilioReceptor = source.DomicilioReceptor?.Trim() ?? string.Empty;
                ImprimirAhora = imprimirAhora;
                // The copy count is forced to at least one, so 0 or -2 both become 1.
                CantCopias = Math.Max(1, cantCopias);
                // The explicit argument wins whenever it is not null, even when blank: "  " trims
                // to "" and the source's VendedorNombre is not used, because ?? tests only for
                // null.
                VendedorNombre = vendedorNombre?.Trim() ?? source.VendedorNombre?.Trim() ?? string.Empty;
                MostrarVendedorEnComprobante = mostrarVendedorEnComprobante;
                TipoDocReceptorAfipCodigo = source.TipoDocReceptorAfipCodigo;
                NumeroDocumentoReceptorLong = source.NumeroDocumentoReceptorLong;
                CondIvaRecCodigo = source.CondIvaRecCodigo;
                // Same precedence as VendedorNombre: a non-null numeroInterno, even a blank one,
                // replaces the source's NumeroInterno.
                NumeroInterno = numeroInterno?.Trim() ?? source.NumeroInterno?.Trim() ?? string.Empty;
                EmisorRazonSocial = source.EmisorRazonSocial?.Trim() ?? string.Empty;
                EmisorDomicilio = source.EmisorDomicilio?.Trim() ?? string.Empty;
                EmisorCondicionIva = source.EmisorCondicionIva?.Trim() ?? string.Empty;
                EmisorBusinessName = source.EmisorBusinessName?.Trim() ?? string.Empty;
                EmisorBusinessAddress = source.EmisorBusinessAddress?.Trim() ?? string.Empty;
                EmisorIngresosBrutos = source.EmisorIngresosBrutos?.Trim() ?? string.Empty;
                EmisorProvincia = source.EmisorProvincia?.Trim() ?? string.Empty;
                EmisorCuit = source.EmisorCuit?.Trim() ?? string.Empty;
                EmisorFechaInicioActividades = source.EmisorFechaInicioActividades;
                PuntoVentaAfip = source.PuntoVentaAfip;
                // SaldoFavor comes from the argument, not from the source object.
                SaldoFavor = saldoFavor;
                EsPresupuesto = source.EsPresupuesto;
            }

            public string TipoCbte { get; }
            public string RazonSocialReceptor { get; }
            public string CondicionIvaReceptorSeleccionada { get; }
            public string TipoDocReceptorSeleccionado { get; }
            public string NroDocReceptor { get; }
            public string MetodoPago { get; }
            public IEnumerable<PagoDetalle> PagosDetalle => _pagosDetalle;
            public string MontoPagadoText { get; }
            public string MontoPagadoFormateado { get; }
            public decimal Vuelto { get; }
            public string VueltoFormateado { get; }
            public string DomicilioReceptor { get; }
            public bool ImprimirAhora { get; }
            public int CantCopias { get; }
            public string VendedorNombre { get; }
            public bool MostrarVendedorEnComprobante { get; }

            /// <summary>
            /// Numeric codes and the start date are copied as they are, with no trimming or
            /// defaulting.
            /// </summary>
            public int TipoDocReceptorAfipCodigo { get; }
            public long NumeroDocumentoReceptorLong { get; }
            public int CondIvaRecCodigo { get; }
            public string NumeroInterno { get; }
            public string EmisorRazonSocial { get; }
            public string EmisorDomicilio { get; }
            public string EmisorCondicionIva { get; }
            public string EmisorBusinessName { get; }
            public string EmisorBusinessAddress { get; }
            public string EmisorIngresosBrutos { get; }
            public string EmisorProvincia { get; }
            public string EmisorCuit { get; }
            public DateTime? EmisorFechaInicioActividades { get; }
            public int PuntoVentaAfip { get; }
            public decimal SaldoFavor { get; }
            public bool EsPresupuesto { get; }
        }

        private sealed partial class PresupuestoVentaData : IConfirmarVentaData
        {
            /// <summary>
            /// Values captured once by the constructor. The properties below return them unchanged
            /// or return fixed values.
            /// </summary>
            private readonly string _numeroInterno;
            private readonly string _metodoPago;
            private readonly bool _imprimir;
            private readonly int _copias;
            private readonly string _razonSocialReceptor;
            private readonly string _condicionIva;
            private readonly string _tipoDocSeleccionado;
            private readonly string _nroDocTexto;
            private readonly long _nroDocLong;
            private readonly string _vendedorNombre;
            private readonly bool _mostrarVendedor;
            private readonly string _emisorRazonSocial;
            private readonly string _emisorDomicilio;
            private readonly string _emisorCondicionIva;
            private readonly string _emisorBusinessName;
            private readonly string _emisorBusinessAddress;
            private readonly string _emisorIngresosBrutos;
            private readonly string _emisorProvincia;
            private readonly string _emisorCuit;
            private readonly DateTime? _emisorFechaInicio;
            private readonly int _puntoVentaAfip;
            private readonly string _domicilioReceptor;

            /// <summary>
            /// solicitud must not be null, and solicitud.Cliente must not be null when
            /// IdentificarCliente is true, because both are read without checks.
            /// </summary>
            public PresupuestoVentaData(
                string numeroInterno,
                string metodoPago,
                CrearPresupuestoWindow.PresupuestoSolicitud solicitud,
                string razonSocialDb,
                string documentoTexto,
                string domicilioManual,
                string vendedorNombre,
                bool mostrarVendedor,
                string emisorRazonSocial,
                string emisorDomicilio,
                string emisorCondicionIva,
                string emisorBusinessName,
                string emisorBusinessAddress,
                string emisorIngresosBrutos,
                string emisorProvincia,
                string emisorCuit,
                int puntoVentaAfip,
                DateTime? emisorFechaInicio)
            {
                _numeroInterno = numeroInterno;
                _metodoPago = metodoPago;
                _imprimir = solicitud.Imprimir;
                _copias = solicitud.Copias;
                // Uses the trimmed razonSocialDb only when the client is identified and the name
                // is not blank. Otherwise the receiver is "Consumidor Final".
                _razonSocialReceptor = solicitud.IdentificarCliente && !string.IsNullOrWhiteSpace(razonSocialDb)
                    ? razonSocialDb.Trim() : "Consumidor Final";
                // Without client identification, the VAT condition and document type get fixed
                // labels instead of the normalized client values.
                _condicionIva = solicitud.IdentificarCliente
                    ? NormalizarCondicionIva(solicitud.Cliente.CondicionIva)
                    : "Consumidor Final";
                _tipoDocSeleccionado = solicitud.IdentificarCliente
                    ? NormalizarTipoDocumento(solicitud.Cliente.TipoDocumento)
                    : "Cons. Final";
                // The document text is kept only for identified clients. Otherwise it is empty,
                // and so is _nroDocLong below.
                _nroDocTexto = solicitud.IdentificarCliente ? (documentoTexto ?? string.Empty).Trim() : string.Empty;
                // Keeps only the digits before parsing: "20-12345678-9" becomes "20123456789" and
                // parses to 20123456789. No digits, or a number too large for long, gives 0.
                _nroDocLong = long.TryParse(
                    new string(_nroDocTexto.Where(char.IsDigit).ToArray()),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var doc) ? doc : 0;
                // The manually entered address is kept only for identified clients, trimmed, and
                // with null treated as empty.
                _domicilioReceptor = solicitud.IdentificarCliente ? (domicilioManual ?? string.Empty).Trim() : string.Empty;
                // A null seller name becomes empty. The emisor values below are stored exactly as
                // passed, without the trimming the snapshot class applies.
                _vendedorNombre = vendedorNombre ?? string.Empty;
                _mostrarVendedor = mostrarVendedor;
                _emisorRazonSocial = emisorRazonSocial;
                _emisorDomicilio = emisorDomicilio;
                _emisorCondicionIva = emisorCondicionIva;
                _emisorBusinessName = emisorBusinessName;
                _emisorBusinessAddress = emisorBusinessAddress;
                _emisorIngresosBrutos = emisorIngresosBrutos;
                _emisorProvincia = emisorProvincia;
                _emisorCuit = emisorCuit;
                _emisorFechaInicio = emisorFechaInicio;
                _puntoVentaAfip = puntoVentaAfip;
            }

            /// <summary>
            /// The comprobante type is fixed. No payment details, no saldo a favor and no
            /// paid-amount text are reported.
            /// </summary>
            public string TipoCbte => "Presupuesto";
            public string RazonSocialReceptor => _razonSocialReceptor;
            public string CondicionIvaReceptorSeleccionada => _condicionIva;
            public string TipoDocReceptorSeleccionado => _tipoDocSeleccionado;
            public string NroDocReceptor => _nroDocTexto;
            public string MetodoPago => _metodoPago;
            public IEnumerable<PagoDetalle> PagosDetalle => PagosVacios;
            public decimal SaldoFavor => decimal.Zero;
            public string MontoPagadoText => string.Empty;
        }
        
        /// <summary>
        /// One sale line bound to the grid. Its totals always derive from PrecioVentaUnitario ×
        /// Cantidad, with the price taken as VAT-inclusive.
        /// </summary>
        public class VentaItemViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Most display properties read straight through this product. The catalog constructor
            /// dereferences it, so it must not be null there.
            /// </summary>
            public Producto ProductoOriginal { get; }

            public int VentaItemProductoId => ProductoOriginal.Id;
            public string Articulo => ProductoOriginal.Articulo;
            public string CodigoBarra => ProductoOriginal.CodigoBarra;
            /// <summary>
            /// The formatted weight is appended only for products sold by weight when
            /// ModoIndumentaria is off, which is why the Cantidad setter also notifies
            /// ArticuloDisplay.
            /// </summary>
            public string ArticuloDisplay => ProductoOriginal.VentaPorPeso && !Settings.Default.ModoIndumentaria
                ? ProductoOriginal.Articulo + " " + PesoHelper.Format(Cantidad, true, true)
                : ProductoOriginal.Articulo;
            // Mostrar la cantidad al lado del artículo, en lugar de junto al precio.
            public string Marca => ProductoOriginal.Marca;
            public string Categoria => ProductoOriginal.Categoria;
            public string Talle => ProductoOriginal.Talle;
            public string Color => ProductoOriginal.Color;
            public string ImagenPath => ProductoOriginal.ImagenPath;
            public string ImagenUrl => ProductoOriginal.ImagenUrl;
            /// <summary>
            /// Set only by the constructors. It selects the saldo-a-favor icon for lines with no
            /// product id.
            /// </summary>
            public bool EsSaldoAFavor { get; private set; }

            private BitmapSource _thumbnailSource;
            /// <summary>
            /// The getter prefers the special icon for adjustment lines, then the loaded thumbnail,
            /// then the shared placeholder. The setter ignores the same reference so it raises no
            /// change.
            /// </summary>
            public BitmapSource ThumbnailSource
            {
                get => SpecialThumbnailSource ?? _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;
                private set
                {
                    if (ReferenceEquals(_thumbnailSource, value))
                        return;

                    _thumbnailSource = value;
                    OnPropertyChanged(nameof(ThumbnailSource));
                }
            }

            /// <summary>
            /// Loaded once for the type. If a resource cannot be loaded, the field holds the
            /// placeholder image instead.
            /// </summary>
            private static readonly BitmapSource DescuentoIconSource = LoadStaticThumbnail("descuento-icono.png");
            private static readonly BitmapSource RecargoIconSource = LoadStaticThumbnail("recargo-icono.png");
            private static readonly BitmapSource SaldoFavorIconSource = LoadStaticThumbnail("saldofavor-icono.png");

            /// <summary>
            /// Applies only to lines whose product id is not positive. Descuento is checked before
            /// Recargo and both before saldo a favor, and the label matches ignore case.
            /// </summary>
            private BitmapSource SpecialThumbnailSource
            {
                get
                {
                    if (VentaItemProductoId > 0)
                        return null;

                    if (string.Equals(Articulo, AjusteDescuentoLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Articulo, "Descuento", StringComparison.OrdinalIgnoreCase))
                        return DescuentoIconSource;

                    if (string.Equals(Articulo, AjusteRecargoLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Articulo, "Recargo", StringComparison.OrdinalIgnoreCase))
                        return RecargoIconSource;

                    if (EsSaldoAFavor)
                        return SaldoFavorIconSource;

                    return null;
                }
            }

            /// <summary>
            /// Loads an embedded image from the Imagenes folder of the application. OnLoad reads
            /// the whole image immediately and Freeze lets it be used from any thread. Any
            /// exception falls back to the placeholder.
            /// </summary>
            private static BitmapSource LoadStaticThumbnail(string fileName)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("pack://application:,,,/Imagenes/" + fileName, UriKind.Absolute);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    image.EndInit();
                    if (image.CanFreeze) image.Freeze();
                    return image;
                }
                catch (Exception)
                {
                    return ProductThumbnailConverter.PlaceholderImage;
                }
            }

            /// <summary>
            /// async void, so the caller does not wait. Any exception is swallowed and the
            /// placeholder stays visible. Lines that already have a special icon skip the lookup.
            /// </summary>
            private async void LoadThumbnailAsync()
            {
                try
                {
                    if (SpecialThumbnailSource != null)
                        return;

                    // Resolution may finish off the UI thread, so the assignment is posted to the
                    // dispatcher without blocking. When already on the UI thread, or with no
                    // application, it is assigned directly.
                    var result = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath);
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.BeginInvoke(new Action(() => ThumbnailSource = result));
                    else
                        ThumbnailSource = result;
                }
                catch (Exception)
                {
                    // Keep placeholder
                }
            }
            /// <summary>
            /// The backing field is written directly by the constructors, which skips the weight
            /// adjustment and range check that the setter applies.
            /// </summary>
            private decimal _cantidad;
            public decimal Cantidad
            {
                get => _cantidad;
                set
                {
                    // The incoming value is normalized first, so a value that normalizes to the
                    // current quantity does nothing and raises no notification.
                    var normalizedCantidad = PesoHelper.AjustarAPeso(value);
                    if (_cantidad == normalizedCantidad) return;

                    // The range check runs before assignment, so an OverflowException leaves the
                    // previous quantity and totals unchanged.
                    EnsureTotalesDentroDeRango(normalizedCantidad, _precioVentaUnitario);
                    _cantidad = normalizedCantidad;
                    OnPropertyChanged(nameof(Cantidad));
                    OnPropertyChanged(nameof(ArticuloDisplay));
                    RecalcularTotales();
                }
            }

            /// <summary>
            /// The unit price is VAT-inclusive and in the base currency. Conversion happens only in
            /// the derived Moneda properties.
            /// </summary>
            private decimal _precioVentaUnitario;
            public decimal PrecioVentaUnitario
            {
                get => _precioVentaUnitario;
                // Same order as Cantidad: validate the new price against the current quantity,
                // then store it, notify and recompute. An overflow keeps the old price.
                set { if (_precioVentaUnitario != value) { EnsureTotalesDentroDeRango(_cantidad, value); _precioVentaUnitario = value; OnPropertyChanged(nameof(PrecioVentaUnitario)); RecalcularTotales(); } }
            }

            /// <summary>
            /// Non-positive ids are stored as 1, and the getter also guards the field, so
            /// ListaPrecioId is never below 1.
            /// </summary>
            private int _listaPrecioId = 1;
            public int ListaPrecioId
            {
                get => _listaPrecioId > 0 ? _listaPrecioId : 1;
                private set
                {
                    var normalized = value <= 0 ? 1 : value;
                    if (_listaPrecioId == normalized) return;
                    _listaPrecioId = normalized;
                    OnPropertyChanged(nameof(ListaPrecioId));
                }
            }

            /// <summary>
            /// A blank name is replaced using the current id. With id 3 and name "" the result is
            /// "Lista 3", so the id must be set before the name, as SetListaPrecio does.
            /// </summary>
            private string _listaPrecioNombre = "Lista 1";
            public string ListaPrecioNombre
            {
                get => _listaPrecioNombre;
                private set
                {
                    value = string.IsNullOrWhiteSpace(value) ? $"Lista {ListaPrecioId}" : value.Trim();
                    if (_listaPrecioNombre == value) return;
                    _listaPrecioNombre = value;
                    OnPropertyChanged(nameof(ListaPrecioNombre));
                }
            }

            /// <summary>
            /// Filled and replaced only through SetListasPreciosDisponibles. The checkout snapshot
            /// copies the same ListaPrecio instances.
            /// </summary>
            public ObservableCollection<ListaPrecio> ListasPreciosDisponibles { get; } = new();

            /// <summary>
            /// Only lines backed by a real product (positive id) may switch price list. Adjustment
            /// lines cannot.
            /// </summary>
            public bool PuedeCambiarListaPrecio => VentaItemProductoId > 0;

            public decimal AlicuotaIvaPct { get; }

            /// <summary>
            /// Carried only when BusinessRegion.IsUruguay. Elsewhere it is always null.
            /// </summary>
            public decimal? IvaGestionPorcentaje { get; }

            // internos
            public decimal CostoUnitarioAlVender { get; }

            // NUEVO: totales derivados respetando IVA
            public decimal SubtotalNeto { get; private set; }   // sin IVA
            public decimal MontoIva { get; private set; }   // monto IVA
            public decimal SubtotalConIva { get; private set; }   // con IVA = total línea

            /// <summary>
            /// Taken from the settings when the line is created and changed only through
            /// UpdateCurrency.
            /// </summary>
            public string SaleCurrency { get; private set; } = Settings.Default.MonedaId;
            public decimal SaleRate { get; private set; } = Settings.Default.MonedaCotizacion;

            /// <summary>
            /// Derived on each read from the base-currency values, rounded to two decimals by
            /// CurrencyHelper.
            /// </summary>
            public decimal PrecioEnVentaCurrency =>
                CurrencyHelper.ConvertAmount(PrecioVentaUnitario, SaleCurrency, SaleRate, 2);

            public decimal SubtotalEnVentaCurrency =>
                CurrencyHelper.ConvertAmount(SubtotalConIva, SaleCurrency, SaleRate, 2);

            /// <summary>
            /// False when ProductoOriginal is null, or when ModoIndumentaria is on, even for
            /// weight-sold products.
            /// </summary>
            public bool VentaPorPeso => (ProductoOriginal?.VentaPorPeso ?? false) && !Settings.Default.ModoIndumentaria;

            /// <summary>
            /// Only the exact, case-sensitive code "USD" switches to the converted amount with a "
            /// USD" tag. Any other currency shows the base-currency price. Weight-sold lines add
            /// "/kg".
            /// </summary>
            public string FormattedPrecio
            {
                get
                {
                    var suffix = VentaPorPeso ? "/kg" : string.Empty;
                    if (SaleCurrency == "USD")
                        return CurrencyFormatter.FormatNumber(PrecioEnVentaCurrency, null) + " USD" + suffix;
                    else
                        return PrecioVentaUnitario.ToCurrencyClean() + suffix;
                }
            }

            /// <summary>
            /// Same currency rule as FormattedPrecio, applied to the line total and without the
            /// per-kg suffix.
            /// </summary>
            public string FormattedTotal
            {
                get
                {
                    if (SaleCurrency == "USD")
                        return CurrencyFormatter.FormatNumber(SubtotalEnVentaCurrency, null) + " USD";
                    else
                        return SubtotalConIva.ToCurrencyClean();
                }
            }

            /// <summary>
            /// Builds a line for a catalog product. The price defaults to producto.PrecioVenta, and
            /// the VAT rate is the product's AlicuotaIva used as is.
            /// </summary>
            public VentaItemViewModel(
                Producto producto,
                decimal cantidad,
                decimal costoUnitarioAlVender,
                int listaPrecioId = 1,
                string listaPrecioNombre = null,
                decimal? precioVentaUnitario = null)
            {
                ProductoOriginal = producto;
                // Stored without PesoHelper adjustment or range validation. An oversized product
                // of quantity and price makes RecalcularTotales throw OverflowException from the
                // constructor.
                _cantidad = cantidad;
                _listaPrecioId = listaPrecioId <= 0 ? 1 : listaPrecioId;
                _listaPrecioNombre = string.IsNullOrWhiteSpace(listaPrecioNombre)
                    ? $"Lista {_listaPrecioId}"
                    : listaPrecioNombre.Trim();
                _precioVentaUnitario = precioVentaUnitario ?? producto.PrecioVenta;

                AlicuotaIvaPct = producto.AlicuotaIva;
                IvaGestionPorcentaje = BusinessRegion.IsUruguay
                    ? producto.IvaGestionPorcentaje
                    : null;
                CostoUnitarioAlVender = costoUnitarioAlVender;

                RecalcularTotales();
                // Starts the thumbnail lookup in the background. The placeholder is shown until it
                // completes.
                LoadThumbnailAsync();
            }

            /// <summary>
            /// Used at checkout to get a copy that later edits to this line do not change.
            /// </summary>
            internal VentaItemViewModel CreateCheckoutSnapshot() => new(this);

            /// <summary>
            /// Copies state field by field without recomputing totals or reloading the thumbnail.
            /// Event subscribers are not copied, and the product is cloned so edits to the original
            /// product object do not reach the copy.
            /// </summary>
            private VentaItemViewModel(VentaItemViewModel source)
            {
                ProductoOriginal = source.ProductoOriginal.Clone();
                _cantidad = source._cantidad;
                _precioVentaUnitario = source._precioVentaUnitario;
                _listaPrecioId = source._listaPrecioId;
                _listaPrecioNombre = source._listaPrecioNombre;
                AlicuotaIvaPct = source.AlicuotaIvaPct;
                IvaGestionPorcentaje = source.IvaGestionPorcentaje;
                CostoUnitarioAlVender = source.CostoUnitarioAlVender;
                EsSaldoAFavor = source.EsSaldoAFavor;
                SubtotalNeto = source.SubtotalNeto;
                MontoIva = source.MontoIva;
                SubtotalConIva = source.SubtotalConIva;
                SaleCurrency = source.SaleCurrency;
                SaleRate = source.SaleRate;

                // Snapshot is frozen at checkout time, so it can keep the current thumbnail.
                _thumbnailSource = source._thumbnailSource;

                foreach (var lp in source.ListasPreciosDisponibles)
                    ListasPreciosDisponibles.Add(lp);
            }
            /// <summary>
            /// Builds a line not tied to a catalog product, such as a discount, surcharge or
            /// saldo-a-favor entry. No thumbnail is loaded, so only the special icon or the
            /// placeholder can show.
            /// </summary>
            public VentaItemViewModel(
                string articulo,
                decimal precioUnitario,
                decimal cantidad,
                decimal alicuotaIvaPct,
                bool esSaldoAFavor = false,
                decimal? ivaGestionPorcentaje = null)
            {
                ProductoOriginal = new Producto
                {
                    Articulo = articulo,
                    PrecioVenta = precioUnitario,
                    AlicuotaIva = alicuotaIvaPct
                };
                // In Uruguay the management VAT percentage is checked by
                // IvaGestionUyPolicy.Validate, which can stop construction. In other regions it is
                // discarded as null.
                IvaGestionPorcentaje = BusinessRegion.IsUruguay ? ivaGestionPorcentaje : null;
                if (BusinessRegion.IsUruguay)
                {
                    IvaGestionUyPolicy.Validate(IvaGestionPorcentaje);
                }
                ProductoOriginal.IvaGestionPorcentaje = IvaGestionPorcentaje;
                _cantidad = cantidad;
                _precioVentaUnitario = precioUnitario;
                // The rate passes through BusinessRegion.EffectiveIva, while
                // ProductoOriginal.AlicuotaIva keeps the raw value given by the caller.
                AlicuotaIvaPct = BusinessRegion.EffectiveIva(alicuotaIvaPct);
                CostoUnitarioAlVender = 0m; // Sin costo para items especiales
                EsSaldoAFavor = esSaldoAFavor;
                RecalcularTotales();
            }

            /// <summary>
            /// Sets id, then name, then price, in that order. If the price setter throws
            /// OverflowException, the id and name have already changed.
            /// </summary>
            public void SetListaPrecio(int listaPrecioId, string listaPrecioNombre, decimal precioVentaUnitario)
            {
                ListaPrecioId = listaPrecioId;
                ListaPrecioNombre = listaPrecioNombre ?? string.Empty;
                PrecioVentaUnitario = precioVentaUnitario;
            }

            /// <summary>
            /// A null input is treated as an empty list. If the current list is missing from a
            /// non-empty set, the line moves to list 1, or to the first entry when there is no list
            /// 1: current 3 with available {1,2} becomes 1.
            /// </summary>
            public void SetListasPreciosDisponibles(IEnumerable<ListaPrecio> listas)
            {
                ListasPreciosDisponibles.Clear();
                foreach (var lp in listas ?? Enumerable.Empty<ListaPrecio>())
                    ListasPreciosDisponibles.Add(lp);

                // Si la lista actual no existe en las disponibles, volver a la lista 1
                if (ListasPreciosDisponibles.Count > 0 &&
                    !ListasPreciosDisponibles.Any(l => l.Id == ListaPrecioId))
                {
                    var fallback = ListasPreciosDisponibles.FirstOrDefault(l => l.Id == 1) ?? ListasPreciosDisponibles[0];
                    ListaPrecioId = fallback.Id;
                    ListaPrecioNombre = fallback.Nombre;
                    if (ProductoOriginal != null)
                    {
                        // The fallback list's price replaces the current one only when it is
                        // positive. Otherwise the previous unit price is kept while the id and
                        // name change.
                        var precio = PrecioListaHelper.GetPrecioVenta(ProductoOriginal, fallback.Id);
                        if (precio > 0)
                            PrecioVentaUnitario = precio;
                    }
                }
                else
                {
                    // Even when the list does not change, the id and name are re-notified so bound
                    // selectors pick up the refreshed collection.
                    OnPropertyChanged(nameof(ListaPrecioId));
                    OnPropertyChanged(nameof(ListaPrecioNombre));
                }

                OnPropertyChanged(nameof(ListasPreciosDisponibles));
            }

            /// <summary>
            /// Lets the UI check a quantity without throwing. It applies the same weight
            /// normalization as the setter, against the current price.
            /// </summary>
            public bool TryValidateCantidad(decimal value, out string errorMessage)
            {
                return TryValidateTotales(PesoHelper.AjustarAPeso(value), _precioVentaUnitario, out errorMessage);
            }

            /// <summary>
            /// Rounds the line to two decimals, then backs VAT out of the inclusive amount. Price
            /// 100 × 1.5 at 21% gives 150.00, net 150/1.21 = 123.97, VAT 26.03. VAT is the
            /// remainder, so net plus VAT always equals the line total.
            /// </summary>
            private void RecalcularTotales()
            {
                // When TrySafeMultiply reports that the product does not fit, the line cannot be
                // computed and an OverflowException is thrown.
                if (!TrySafeMultiply(_precioVentaUnitario, _cantidad, out var lineBase))
                    throw new OverflowException("La cantidad ingresada genera un total demasiado grande para este item.");

                lineBase = Math.Round(lineBase, 2, MidpointRounding.AwayFromZero);

                // A rate of zero or below puts the whole line into the net amount with no VAT.
                if (AlicuotaIvaPct > 0m)
                {
                    var factor = 1m + AlicuotaIvaPct / 100m;

                    SubtotalNeto = Math.Round(lineBase / factor, 2, MidpointRounding.AwayFromZero);
                    MontoIva = lineBase - SubtotalNeto;
                }
                else
                {
                    SubtotalNeto = lineBase;
                    MontoIva = 0m;
                }

                SubtotalConIva = lineBase;

                // The converted and formatted values depend on SubtotalConIva and the price, so
                // they are re-notified along with the raw totals.
                OnPropertyChanged(nameof(SubtotalNeto));
                OnPropertyChanged(nameof(MontoIva));
                OnPropertyChanged(nameof(SubtotalConIva));
                OnPropertyChanged(nameof(PrecioEnVentaCurrency));
                OnPropertyChanged(nameof(SubtotalEnVentaCurrency));
                OnPropertyChanged(nameof(FormattedPrecio));
                OnPropertyChanged(nameof(FormattedTotal));
            }

            /// <summary>
            /// Turns a failed validation into an OverflowException carrying the specific message.
            /// The setters call it before storing anything.
            /// </summary>
            private void EnsureTotalesDentroDeRango(decimal cantidad, decimal precioVentaUnitario)
            {
                if (!TryValidateTotales(cantidad, precioVentaUnitario, out var errorMessage))
                    throw new OverflowException(errorMessage ?? "La cantidad ingresada genera un total demasiado grande para este item.");
            }

            /// <summary>
            /// Repeats the multiplication and VAT division from RecalcularTotales only to detect
            /// overflow. The rounded quotient is discarded.
            /// </summary>
            private bool TryValidateTotales(decimal cantidad, decimal precioVentaUnitario, out string errorMessage)
            {
                errorMessage = null;

                if (!TrySafeMultiply(precioVentaUnitario, cantidad, out var lineBase))
                {
                    errorMessage = "La cantidad ingresada es demasiado grande para el precio de este item.";
                    return false;
                }

                if (AlicuotaIvaPct > 0m)
                {
                    try
                    {
                        var factor = 1m + AlicuotaIvaPct / 100m;
                        Math.Round(lineBase / factor, 2, MidpointRounding.ToEven);
                    }
                    catch (OverflowException)
                    {
                        errorMessage = "La cantidad ingresada genera un total fuera de rango para este item.";
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Only the display currency changes. SubtotalConIva and the price stay in the base
            /// currency, so totals are not recalculated and only the converted and formatted values
            /// are notified.
            /// </summary>
            public void UpdateCurrency(string newCurrency, decimal newRate)
            {
                SaleCurrency = newCurrency;
                SaleRate = newRate;
                OnPropertyChanged(nameof(SaleCurrency));
                OnPropertyChanged(nameof(SaleRate));
                OnPropertyChanged(nameof(PrecioEnVentaCurrency));
                OnPropertyChanged(nameof(SubtotalEnVentaCurrency));
                OnPropertyChanged(nameof(FormattedPrecio));
                OnPropertyChanged(nameof(FormattedTotal));
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Public so that code outside the line can raise notifications for its properties.
            /// </summary>
            public void OnPropertyChanged(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
