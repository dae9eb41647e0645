/*
 * Fills a WPF dialog with a read-only view of one remito and lets the user hand a direct, issued
 * remito to the main window for conversion into a sale. Window_Loaded first fills the header,
 * issuer, receiver, logistics, totals and item grid, then queries the database for the numbers of
 * related sales, then loads every row's thumbnail. Only after that does it request a work-area
 * check. Size changes are merged into one pass queued on the dispatcher, with two flags that
 * prevent duplicate and re-entrant passes. Each ItemFila formats one item's quantity and price and
 * raises PropertyChanged when its thumbnail arrives.
 */
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace sistemaStock.Ventanas
{
    public partial class RemitoDetalleWindow : Window
    {
        private readonly Remito _remito;
        private readonly IDatabaseHelper _dbHelper;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// True while a pass is queued on the dispatcher, so further size changes add no second
        /// pass.
        /// </summary>
        private bool _pendingWorkAreaUpdate;
        /// <summary>
        /// True while ApplyWorkAreaConstraints is running; it stops a re-entrant call from starting
        /// a nested pass.
        /// </summary>
        private bool _applyingWorkArea;

        public RemitoDetalleWindow(Remito remito, IDatabaseHelper dbHelper, PermissionService permissionService)
        {
            InitializeComponent();
            _remito = remito ?? throw new ArgumentNullException(nameof(remito));
            // The field keeps the value that DocumentOriginScope.Bind returns, not the argument,
            // and every later query in this window goes through it.
            _dbHelper = DocumentOriginScope.Bind(dbHelper ?? throw new ArgumentNullException(nameof(dbHelper)));
            DocumentOriginScope.Stamp(remito);
            _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
            // Convertir_Click checks the same condition again, so the button stays hidden for
            // remitos that come from a sale or that are converted or annulled.
            btnConvertir.Visibility = _remito.Origen == RemitoOrigen.Directo && _remito.Estado == RemitoEstado.Emitido
                ? Visibility.Visible : Visibility.Collapsed;
            // Sets the first height at SourceInitialized, before Loaded, so the window opens at a
            // size that fits before any data is shown.
            SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Data and thumbnails are loaded first, so the constraint pass measures the filled
            // layout.
            await CargarDatosAsync();
            RequestWorkAreaUpdate();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged || e.WidthChanged)
            {
                RequestWorkAreaUpdate();
            }
        }

        /// <summary>
        /// With immediate the pass runs at once and clears any pending flag. Otherwise several
        /// calls merge into one: three SizeChanged events before the dispatcher runs give a single
        /// ApplyWorkAreaConstraints.
        /// </summary>
        private void RequestWorkAreaUpdate(bool immediate = false)
        {
            if (immediate)
            {
                _pendingWorkAreaUpdate = false;
                ApplyWorkAreaConstraints();
                return;
            }

            if (_pendingWorkAreaUpdate)
            {
                return;
            }

            _pendingWorkAreaUpdate = true;
            // Loaded priority is lower than Render, so the queued pass runs after the pending
            // layout and render work.
            Dispatcher.BeginInvoke(new Action(ApplyWorkAreaConstraints), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ApplyWorkAreaConstraints()
        {
            if (_applyingWorkArea)
            {
                return;
            }

            // The flag is cleared before EnsureVisible, so a size change raised by this pass can
            // queue one follow-up pass.
            _pendingWorkAreaUpdate = false;
            _applyingWorkArea = true;
            try
            {
                WindowWorkAreaHelper.EnsureVisible(
                    this,
                    ShouldExpandToWorkAreaHeight());
            }
            finally
            {
                _applyingWorkArea = false;
            }
        }

        /// <summary>
        /// Expands to the work-area height when the content overflows. A ScrollableHeight above 1
        /// pixel counts as overflow, so rounding noise is ignored. A visible vertical scrollbar
        /// also counts. Without a ScrollViewer the answer is false.
        /// </summary>
        private bool ShouldExpandToWorkAreaHeight()
        {
            if (RootScrollViewer == null)
            {
                return false;
            }

            if (RootScrollViewer.ScrollableHeight > 1)
            {
                return true;
            }

            return RootScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        private async Task CargarDatosAsync()
        {
            txtNumero.Text = _remito.NumeroInterno;
            txtEstado.Text = "Estado: " + TraducirEstado(_remito.Estado);
            txtFechaEmision.Text = $"Emitido: {_remito.FechaHora:dd/MM/yyyy HH:mm}";

            if (_remito.Estado == RemitoEstado.Anulado)
            {
                // Uses the application's AppDangerBrush resource, and Firebrick when there is no
                // application or no such resource.
                txtEstado.Foreground = Application.Current?.TryFindResource("AppDangerBrush") as Brush ?? Brushes.Firebrick;
            }

            // Emisor
            txtEmisorRazonSocial.Text = SeleccionarNombreEmisor(_remito.EmisorRazonSocial, _remito.EmisorBusinessName);
            // Combinar drops blank parts, so an address with a blank province shows just the
            // address with no trailing ", ".
            txtEmisorDomicilio.Text = Combinar(", ", _remito.EmisorDomicilio, _remito.EmisorProvincia);
            // The "CUIT " prefix is added only when a CUIT exists. Otherwise the line shows only
            // the VAT condition, or nothing.
            txtEmisorFiscal.Text = Combinar(" · ",
                string.IsNullOrWhiteSpace(_remito.EmisorCuit) ? null : "CUIT " + _remito.EmisorCuit,
                _remito.EmisorCondicionIva);

            // Receptor y entrega
            txtCliente.Text = string.IsNullOrWhiteSpace(_remito.RazonSocialReceptor) ? "Consumidor Final" : _remito.RazonSocialReceptor;
            txtDomicilioEntrega.Text = string.IsNullOrWhiteSpace(_remito.DomicilioEntrega) ? null : "Entrega en: " + _remito.DomicilioEntrega;
            txtFechaEntrega.Text = _remito.FechaEntrega.HasValue ? $"Fecha de entrega: {_remito.FechaEntrega:dd/MM/yyyy}" : null;

            // Logística (solo líneas con datos)
            var lineas = new[]
            {
                ("Recibe", _remito.ReceptorNombre),
                ("Documento", _remito.ReceptorDocumento),
                ("Transportista", _remito.Transportista),
                ("Vehículo", Combinar(" ", _remito.Vehiculo, _remito.Patente)),
                ("Bultos", _remito.CantidadBultos?.ToString(CultureInfo.InvariantCulture)),
                ("O/C", _remito.OrdenCompra)
            };
            // Only pairs with a value become lines. For example, only Transportista and 3 bultos
            // give "Transportista: …" and "Bultos: 3" on separate lines. Vehículo joins the
            // vehicle and the plate with a space.
            txtLogistica.Text = string.Join(Environment.NewLine,
                lineas.Where(l => !string.IsNullOrWhiteSpace(l.Item2)).Select(l => l.Item1 + ": " + l.Item2));
            // The block is collapsed when no logistics line remains.
            txtLogistica.Visibility = string.IsNullOrWhiteSpace(txtLogistica.Text) ? Visibility.Collapsed : Visibility.Visible;

            // Observaciones and Leyenda have their visibility set only when they have text;
            // otherwise the XAML value stands.
            if (!string.IsNullOrWhiteSpace(_remito.Observaciones))
            {
                txtObservaciones.Text = "Observaciones: " + _remito.Observaciones.Trim();
                txtObservaciones.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(_remito.Leyenda))
            {
                txtLeyenda.Text = "Leyenda: " + _remito.Leyenda.Trim();
                txtLeyenda.Visibility = Visibility.Visible;
            }

            // Importes: respetan la exposición comercial de precios.
            var exponerPrecios = _remito.MostrarPrecios;
            colPrecio.Visibility = exponerPrecios ? Visibility.Visible : Visibility.Collapsed;
            // A quote of zero or less is replaced by 1, so conversion never multiplies by zero or
            // by a negative. For example, 0 becomes 1.
            var tasa = _remito.MonedaCotizacion <= 0 ? 1m : _remito.MonedaCotizacion;
            // Each row keeps the currency and the rate so it can format its own price.
            var filas = _remito.Items.Select(i => new ItemFila(i, _remito.MonedaId, tasa)).ToList();
            dgItems.ItemsSource = filas;

            if (exponerPrecios)
            {
                bool usd = _remito.MonedaId.Equals("USD", StringComparison.OrdinalIgnoreCase);
                // USD amounts are shown as a plain number with a " USD" suffix; any other currency
                // uses es-AR currency format. The totals are formatted from the stored values,
                // while each item's price in ItemFila goes through CurrencyHelper.ConvertAmount.
                string F(decimal importe) => usd
                    ? CurrencyFormatter.FormatNumber(importe) + " USD"
                    : importe.ToCurrencyClean(new CultureInfo("es-AR"));
                // Discount and surcharge appear only when they are not zero. The discount always
                // shows a minus before its absolute value, so either 50 or -50 prints as
                // "Descuento: -" followed by the formatted 50.
                var lineasTotal = new[]
                {
                    "Subtotal: " + F(_remito.Subtotal),
                    _remito.Descuento != 0 ? "Descuento: -" + F(Math.Abs(_remito.Descuento)) : null,
                    _remito.Recargo != 0 ? "Recargo: " + F(_remito.Recargo) : null,
                    "TOTAL: " + F(_remito.TotalFinal)
                };
                // Null entries are removed before the lines are joined with the pipe separator.
                txtTotales.Text = string.Join("   |   ", lineasTotal.Where(l => l != null));
            }
            else
            {
                txtTotales.Text = "Importes no visibles en este remito.";
            }

            string ventaOrigenNumero = null;
            string ventaConvertidaNumero = null;
            // Any failure in these lookups is swallowed. The reference text then falls back to the
            // raw id or to the bare phrase.
            try
            {
                if (_remito.VentaOrigenId.HasValue)
                {
                    var origen = await _dbHelper.GetVentaCabeceraAsync(_remito.VentaOrigenId.Value);
                    ventaOrigenNumero = origen?.NumeroInterno;
                }
                if (_remito.Estado == RemitoEstado.Convertido)
                {
                    // Takes the number of the first sale whose RemitoOrigenId is this remito.
                    ventaConvertidaNumero = await _dbHelper.ExecuteScalarAsync<string>(
                        "SELECT NumeroInterno FROM Ventas WHERE RemitoOrigenId = @RemitoId LIMIT 1",
                        new { RemitoId = _remito.Id });
                }
            }
            catch { }

            // For example, VentaOrigenId 42 with a failed lookup gives "Originado en venta 42.",
            // and a converted remito with no sale number found gives "Convertido en venta.".
            var referencias = new[]
            {
                _remito.VentaOrigenId.HasValue ? "Originado en venta " + (ventaOrigenNumero ?? _remito.VentaOrigenId.Value.ToString(CultureInfo.InvariantCulture)) + "." : null,
                _remito.Estado == RemitoEstado.Convertido ? "Convertido en venta" + (string.IsNullOrWhiteSpace(ventaConvertidaNumero) ? string.Empty : " " + ventaConvertidaNumero) + "." : null
            };
            var refsTexto = string.Join("  ", referencias.Where(r => r != null));
            if (!string.IsNullOrWhiteSpace(refsTexto))
            {
                txtReferencias.Text = refsTexto;
                txtReferencias.Visibility = Visibility.Visible;
            }

            if (_remito.Estado == RemitoEstado.Anulado)
            {
                txtAnulacion.Text = $"ANULADO el {_remito.AnuladoEn:dd/MM/yyyy HH:mm}. Motivo: {_remito.MotivoAnulacion}";
                txtAnulacion.Visibility = Visibility.Visible;
            }
            // Thumbnails load in parallel. Each row swallows its own errors, so WhenAll does not
            // fault because of them.
            await Task.WhenAll(filas.Select(fila => fila.CargarMiniaturaAsync()));
        }

        private static string Combinar(string separador, params string[] partes)
            => string.Join(separador, partes.Where(p => !string.IsNullOrWhiteSpace(p)));

        /// <summary>
        /// Prefers the trimmed razón social, then the trimmed business name, and returns null when
        /// both are blank.
        /// </summary>
        private static string SeleccionarNombreEmisor(string razonSocial, string businessName)
        {
            if (string.IsNullOrWhiteSpace(razonSocial))
            {
                return string.IsNullOrWhiteSpace(businessName) ? null : businessName.Trim();
            }

            return razonSocial.Trim();
        }

        /// <summary>
        /// Every state other than Convertido and Anulado, Emitido included, is shown as "Emitido".
        /// </summary>
        private static string TraducirEstado(RemitoEstado estado) => estado switch
        {
            RemitoEstado.Convertido => "Convertido en venta",
            RemitoEstado.Anulado => "Anulado",
            _ => "Emitido"
        };

        private void Cerrar_Click(object sender, RoutedEventArgs e)
        {
            CerrarConResultado(false);
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not opened
        /// with ShowDialog; Close is used in that case.
        /// </summary>
        private void CerrarConResultado(bool resultado)
        {
            try
            {
                DialogResult = resultado;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private async void Convertir_Click(object sender, RoutedEventArgs e)
        {
            // The scope lasts to the end of the method, across every await.
            using var origin = DocumentOriginScope.Use(_remito);
            if (_remito.Origen != RemitoOrigen.Directo || _remito.Estado != RemitoEstado.Emitido)
            {
                CustomMessageBox.Show("Solo un remito directo emitido puede convertirse en venta.", "Conversión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The content is saved so the finally block can put it back after the temporary
            // "Abriendo..." label.
            var contenidoOriginal = btnConvertir.Content;
            btnConvertir.IsEnabled = false;
            btnConvertir.Content = "Abriendo...";

            try
            {
                // The button is already disabled during this await, so repeated clicks cannot
                // start a second conversion.
                if (!await _permissionService.HasPermissionAsync("Ventas.ConvertirRemito"))
                {
                    CustomMessageBox.Show("No tenés permiso para convertir remitos en ventas.", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Looks for the host window through GetWindow first, then through the
                // application's MainWindow.
                var mainWindow = Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow;
                if (mainWindow == null)
                {
                    CustomMessageBox.Show("No se encontró la ventana principal para abrir Ventas.", "Conversión", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The dialog stays hidden while the main window handles the conversion. It is
                // shown again only if nothing was sent and the window is still loaded.
                Hide();
                var enviada = await mainWindow.ConvertirRemitoEnVentasAsync(_remito);
                if (enviada)
                {
                    CerrarConResultado(true);
                }
                else
                {
                    if (IsLoaded)
                    {
                        Show();
                    }
                }
            }
            catch (Exception ex)
            {
                // The window is shown again before the error box, so the message is not left
                // without a visible dialog.
                if (IsLoaded)
                {
                    Show();
                }
                CustomMessageBox.Show("No se pudo abrir la conversión: " + ex.Message, "Conversión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // After a successful close IsLoaded is false, so the button is restored only when
                // the window is still open.
                if (IsLoaded)
                {
                    btnConvertir.Content = contenidoOriginal;
                    btnConvertir.IsEnabled = true;
                }
            }
        }

        // Fila de ítems: miniatura + resumen + cantidad y precio formateados.
        private sealed class ItemFila : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly RemitoItem _item;
            private readonly string _monedaId;
            private readonly decimal _cotizacion;
            private BitmapSource _thumbnailSource;

            public ItemFila(RemitoItem item, string monedaId, decimal cotizacion)
            {
                _item = item;
                _monedaId = monedaId;
                _cotizacion = cotizacion;
                ImagenPath = ResolverImagenPath(item.ImagenPath);
                ImagenUrl = item.ImagenUrl;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string CodigoBarra => _item.CodigoBarra ?? string.Empty;
            public string DescripcionCompleta => _item.DescripcionCompleta;
            public string ImagenPath { get; }
            public string ImagenUrl { get; }
            /// <summary>
            /// Shows the placeholder until CargarMiniaturaAsync stores a resolved image.
            /// </summary>
            public BitmapSource ThumbnailSource => _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;

            /// <summary>
            /// Whole quantities print with no decimals and others with up to three: 2.000 prints
            /// "2" and 1.2500 prints "1.25".
            /// </summary>
            public string CantidadTexto => _item.Cantidad == Math.Truncate(_item.Cantidad)
                ? _item.Cantidad.ToString("0", CultureInfo.InvariantCulture)
                : _item.Cantidad.ToString("0.###", CultureInfo.InvariantCulture);

            /// <summary>
            /// USD prices are converted with the row's rate to 2 decimals before formatting.
            /// </summary>
            public string PrecioTexto => _monedaId.Equals("USD", StringComparison.OrdinalIgnoreCase)
                ? CurrencyFormatter.FormatNumber(CurrencyHelper.ConvertAmount(_item.PrecioUnitario, _monedaId, _cotizacion, 2)) + " USD"
                : _item.PrecioUnitario.ToCurrencyClean(new CultureInfo("es-AR"));

            internal async Task CargarMiniaturaAsync()
            {
                // With neither a URL nor a path, the placeholder stays and no change is raised.
                if (string.IsNullOrWhiteSpace(ImagenUrl) && string.IsNullOrWhiteSpace(ImagenPath))
                {
                    return;
                }

                try
                {
                    _thumbnailSource = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath);
                    // The notification makes the grid read ThumbnailSource again and replace the
                    // placeholder.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ThumbnailSource)));
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// The raw path goes into a new Producto and is read back through ImagenPath, so any
            /// change made by that property applies here. A blank path gives null.
            /// </summary>
            private static string ResolverImagenPath(string rawPath)
            {
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    return null;
                }

                var producto = new Producto { ImagenPath = rawPath };
                return producto.ImagenPath;
            }
        }
    }
}
