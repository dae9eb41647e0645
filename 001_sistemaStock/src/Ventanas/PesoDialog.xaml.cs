/*
 * Collects a weight in kilograms for a product, typed in grams or kilograms, typed as a money
 * amount turned into kilos through the price per kilo, or read from a serial scale. Each text or
 * unit change runs ActualizarResumen, which calls TryObtenerPesoKg and then shows either an error
 * or a price summary. It also enables Accept only when the input parses. Accept validates again,
 * stores PesoKg, saves the chosen unit and closes with DialogResult true. The currency id, rate
 * and label are read once from settings in the constructor. The money unit is recognised by
 * comparing the selected item's label with _currencyLabel.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class PesoDialog : Window
    {
        /// <summary>
        /// Null when the parameterless constructor is used; money mode then refuses to compute, and
        /// the stock bar is left untouched.
        /// </summary>
        private readonly Producto? _producto;
        /// <summary>
        /// Explicit price per kilo; null when it is not passed or is not positive, so PrecioPorKg
        /// falls back to the product's sale price.
        /// </summary>
        private readonly decimal? _precioPorKg;
        /// <summary>
        /// Upper-cased at construction, so a stored "usd" still matches the exact "USD" comparisons
        /// below.
        /// </summary>
        private readonly string _currencyId;
        /// <summary>
        /// Base-currency units per USD, since TryCalcularKilosPorMonto multiplies a USD amount by
        /// it; for any other currency it is fixed at 1.
        /// </summary>
        private readonly decimal _currencyRate;
        private readonly string _currencyLabel;

        /// <summary>
        /// Used to write scale readings with a comma decimal separator and to format base-currency
        /// amounts.
        /// </summary>
        private readonly CultureInfo _pesoCulture = CultureInfo.GetCultureInfo("es-AR");
        private readonly CultureInfo _usdCulture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Set only by Aceptar_Click after validation succeeds; it stays 0 when the dialog is
        /// cancelled.
        /// </summary>
        public decimal PesoKg { get; private set; }

        /// <summary>
        /// Saved instead of the money item's label, because that label is "$" or "USD" depending on
        /// the currency setting.
        /// </summary>
        private const string MoneyUnidadSettingValue = "__moneda__";
        private readonly ScaleService? _scaleService;
        private ScaleConfig? _scaleConfig;

        public PesoDialog()
        {
            InitializeComponent();

            _currencyId = Settings.Default.MonedaId?.Trim().ToUpperInvariant() ?? string.Empty;
            _currencyRate = _currencyId == "USD" ? Settings.Default.MonedaCotizacion : 1m;
            _currencyLabel = _currencyId == "USD" ? "USD" : "$";

            if (cmbUnidadMoneda != null)
            {
                cmbUnidadMoneda.Content = _currencyLabel;
            }

            // A missing setting or any unrecognised value selects grams.
            var unidadGuardada = Settings.Default.LastPesoUnidad ?? "g";
            if (unidadGuardada == MoneyUnidadSettingValue)
            {
                cmbUnidad.SelectedItem = cmbUnidadMoneda;
            }
            else if (string.Equals(unidadGuardada, "kg", StringComparison.OrdinalIgnoreCase))
            {
                cmbUnidad.SelectedItem = cmbUnidadKilo;
            }
            else
            {
                cmbUnidad.SelectedItem = cmbUnidadGramo;
            }
            // Sets the tooltip for the unit just restored.
            ActualizarHintUnidad();

            txtPeso.Focus();

            // Null when the service is not registered; LeerBalanza_Click checks for that before
            // reading.
            _scaleService = App.ServiceProvider.GetService<ScaleService>();
            CargarConfiguracionBalanza();
        }

        public PesoDialog(Producto producto) : this()
        {
            _producto = producto;
            lblArticulo.Text = producto.Articulo;
            lblMarca.Text = string.IsNullOrWhiteSpace(producto.Marca)
                ? string.Empty
                : "Marca: " + producto.Marca;
            lblCantidad.Text = "Cantidad disponible: " + PesoHelper.Format(producto.Cantidad, true, true);
            // The bar's maximum is the available stock, so its value shows how much of the stock
            // the entered weight uses.
            pbStock.Maximum = (double)producto.Cantidad;
            pbStock.Value = 0;

            // Carga la imagen del producto en la cabecera sin esperar a que termine,
            // para no bloquear la apertura del modal si la imagen es grande o lenta de bajar.
            _ = LoadProductImageAsync(producto.ImagenUrl, producto.ImagenPath);
        }

        public PesoDialog(Producto producto, decimal precioPorKg) : this(producto)
        {
            // A zero or negative price is ignored, not kept as a price of zero.
            _precioPorKg = precioPorKg > 0m ? precioPorKg : null;
        }

        /// <summary>
        /// Fallback chain: explicit price, then the product's sale price, then 0. A result of 0
        /// makes money mode fail and hides the price summary.
        /// </summary>
        private decimal PrecioPorKg => _precioPorKg ?? _producto?.PrecioVenta ?? 0m;

        /// <summary>
        /// Tries the URL first and the local file second. Every exception is swallowed because the
        /// constructor starts this task without awaiting it.
        /// </summary>
        private async System.Threading.Tasks.Task LoadProductImageAsync(string? imagenUrl, string? imagenPath)
        {
            try
            {
                System.Windows.Media.ImageSource? source = null;

                // Sólo intenta cargar la imagen remota si hay URL.
                if (!string.IsNullOrWhiteSpace(imagenUrl))
                {
                    source = await Helpers.ImageHelper.LoadImageFromUrlAsync(imagenUrl);
                }

                // Si la URL no se pudo cargar, probar con la imagen local.
                if (source == null)
                {
                    source = ResolveLocalImageSource(imagenPath);
                }

                if (source != null)
                {
                    imgProducto.Source = source;
                    imgProducto.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Silencioso: si falla la carga de imagen, no es bloqueante.
            }
        }

        /// <summary>
        /// Intenta cargar una imagen desde el path absoluto local del producto. Si la ruta
        /// configurada apunta a un archivo que no existe, prueba con la misma base +
        /// extensión .webp como fallback. Devuelve null si no se puede cargar nada.
        /// </summary>
        private static System.Windows.Media.ImageSource? ResolveLocalImageSource(string? imagenPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(imagenPath))
                {
                    var path = imagenPath;
                    if (!System.IO.File.Exists(path))
                    {
                        var alterno = System.IO.Path.ChangeExtension(path, ".webp");
                        if (System.IO.File.Exists(alterno))
                        {
                            path = alterno;
                        }
                    }
                    // This check covers both the configured path and the .webp alternate picked
                    // above.
                    if (System.IO.File.Exists(path))
                    {
                        return Helpers.ImageHelper.LoadBitmapImage(path);
                    }
                }
            }
            catch { /* ignorado */ }
            return null;
        }

        /// <summary>
        /// The scale button is enabled only when the scale is enabled and a port name is set.
        /// </summary>
        private void CargarConfiguracionBalanza()
        {
            _scaleConfig = ScaleConfigHelper.LoadFromSettings();
            if (_scaleConfig.Enabled && !string.IsNullOrWhiteSpace(_scaleConfig.PortName))
            {
                txtBalanzaEstado.Text = "Balanza: " + _scaleConfig.PortName;
                btnLeerBalanza.IsEnabled = true;
            }
            else
            {
                txtBalanzaEstado.Text = "Balanza: sin configurar";
                btnLeerBalanza.IsEnabled = false;
            }
        }

        /// <summary>
        /// Validates again instead of relying on the last summary, because the Enter handler also
        /// calls this method.
        /// </summary>
        private void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (!TryObtenerPesoKg(out var peso, out var error))
            {
                MostrarError(error);
                return;
            }

            PesoKg = peso;
            GuardarUnidadSeleccionada();
            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Blocks typed characters other than digits, dot and comma; deleting text is not affected,
        /// so TextChanged still revalidates.
        /// </summary>
        private void TxtPeso_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9.,]+$");
        }

        /// <summary>
        /// Rejects pastes that are not text, and text with any other character, spaces included.
        /// </summary>
        private void TxtPeso_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string text = (string)e.DataObject.GetData(DataFormats.Text);
                if (!Regex.IsMatch(text, "^[0-9.,]+$"))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void TxtPeso_TextChanged(object sender, TextChangedEventArgs e)
        {
            ActualizarResumen();
        }

        private void TxtPeso_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops further processing of the key; Accept runs only if
                // the last summary left the button enabled.
                e.Handled = true;
                if (btnAceptar.IsEnabled)
                {
                    Aceptar_Click(btnAceptar, new RoutedEventArgs());
                }
            }
        }

        private void CmbUnidad_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarHintUnidad();
            ActualizarResumen();
        }

        /// <summary>
        /// The button stays disabled while the read is awaited, so reads cannot overlap. It is
        /// enabled again before the result is checked, so every outcome leaves it usable.
        /// </summary>
        private async void LeerBalanza_Click(object sender, RoutedEventArgs e)
        {
            if (_scaleService == null || _scaleConfig == null || !_scaleConfig.Enabled)
            {
                txtBalanzaEstado.Text = "Balanza: sin configurar";
                return;
            }

            btnLeerBalanza.IsEnabled = false;
            txtBalanzaEstado.Text = "Balanza: leyendo...";

            var resultado = await _scaleService.ReadWeightDetailedAsync(_scaleConfig);
            var reading = resultado.Reading;
            btnLeerBalanza.IsEnabled = true;

            if (reading == null)
            {
                txtBalanzaEstado.Text = "Balanza: " + ScaleReadMessages.Status(resultado, _scaleConfig);
                return;
            }

            // When the configuration requires a stable weight, a reading not flagged stable is
            // shown as unstable and not used.
            if (_scaleConfig.RequireStable && !reading.IsStable)
            {
                txtBalanzaEstado.Text = "Balanza: peso inestable";
                return;
            }

            // The unit is switched to kilograms before the text is written, so the recompute that
            // TextChanged triggers already reads the value as kilos.
            cmbUnidad.SelectedItem = cmbUnidadKilo;
            // With es-AR and "0.###", a reading of 1.2347 kg becomes "1,235".
            txtPeso.Text = reading.WeightKg.ToString("0.###", _pesoCulture);
            txtBalanzaEstado.Text = "Balanza: " + PesoHelper.Format(reading.WeightKg, true, true);
        }

        private void ActualizarHintUnidad()
        {
            // The selected item's label decides the example: money, kilos or grams.
            var unidad = ObtenerUnidadSeleccionada();
            if (unidad == _currencyLabel)
            {
                txtPeso.ToolTip = $"Ej: 2000 {unidad}";
                return;
            }
            if (unidad.Equals("kg", StringComparison.OrdinalIgnoreCase))
            {
                txtPeso.ToolTip = "Ej: 0,500";
            }
            else
            {
                txtPeso.ToolTip = "Ej: 500";
            }
        }

        private string ObtenerUnidadSeleccionada()
        {
            // The item's label doubles as the unit key; with no selection the unit defaults to
            // "g".
            var item = cmbUnidad.SelectedItem as ComboBoxItem;
            return item?.Content?.ToString() ?? "g";
        }

        private bool EsUnidadMonedaSeleccionada()
        {
            return ObtenerUnidadSeleccionada() == _currencyLabel;
        }

        /// <summary>
        /// Static and free of UI state. It parses the amount, requires a positive price per kilo
        /// and, for USD, a positive rate. It then converts the amount to the base currency, rounded
        /// to 4 decimals, and passes it to PesoHelper to get kilos. For example, 10 USD at a rate
        /// of 1000 gives a base amount of 10000.
        /// </summary>
        internal static bool TryCalcularKilosPorMonto(string texto, decimal precioPorKg, string? monedaId, decimal cotizacion, out decimal pesoKg, out string? error)
        {
            pesoKg = 0m;
            error = null;

            if (!NumberParsingHelper.TryParseDecimalFlexible(texto, out var montoIngresado) || montoIngresado <= 0m)
            {
                error = "Valor inválido.";
                return false;
            }

            if (precioPorKg <= 0m)
            {
                error = "El producto no tiene un precio por kilogramo configurado.";
                return false;
            }

            // Only the exact id "USD" triggers conversion; any other id is treated as the base
            // currency with a factor of 1.
            var usaUsd = monedaId == "USD";
            if (usaUsd && cotizacion <= 0m)
            {
                error = "Configurá la cotización de USD antes de vender por monto.";
                return false;
            }

            // Very small amounts can round to zero here, for example 0.00001 at a factor of 1
            // becomes 0.0000, which is rejected just below.
            var montoBase = Math.Round(montoIngresado * (usaUsd ? cotizacion : 1m), 4);
            if (montoBase <= 0m)
            {
                error = "El monto ingresado es demasiado bajo.";
                return false;
            }

            pesoKg = PesoHelper.ConvertirMontoAKilos(montoBase, precioPorKg);
            // The converted weight is checked too, since the helper's result may not be positive.
            if (pesoKg <= 0m)
            {
                error = "El monto ingresado es demasiado bajo.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Money mode needs a product, because the price per kilo comes from it or from the
        /// explicit price. Any unit other than "kg" is treated as grams, so "500" g becomes 0.5 kg.
        /// </summary>
        private bool TryObtenerPesoKg(out decimal pesoKg, out string? error)
        {
            pesoKg = 0;
            error = null;

            var unidad = ObtenerUnidadSeleccionada();
            if (unidad == _currencyLabel)
            {
                if (_producto == null)
                {
                    error = "No se puede calcular el peso sin un producto.";
                    return false;
                }

                return TryCalcularKilosPorMonto(txtPeso.Text, PrecioPorKg, _currencyId, _currencyRate, out pesoKg, out error);
            }

            if (!NumberParsingHelper.TryParseCantidad(txtPeso.Text, out var valor) || valor <= 0)
            {
                error = "Valor inválido.";
                return false;
            }

            pesoKg = unidad.Equals("kg", StringComparison.OrdinalIgnoreCase)
                ? valor
                : valor / 1000m;

            // Guards against a gram value so small that dividing by 1000 leaves no positive
            // weight.
            if (pesoKg <= 0)
            {
                error = "Peso inválido.";
                return false;
            }

            return true;
        }

        private void GuardarUnidadSeleccionada()
        {
            var unidad = EsUnidadMonedaSeleccionada() ? MoneyUnidadSettingValue : ObtenerUnidadSeleccionada();
            Settings.Default.LastPesoUnidad = unidad;
            // The setting is assigned first and then written through the helper.
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        /// <summary>
        /// Converts a base-currency amount to the display currency. It returns null when USD is
        /// active without a positive rate, and ActualizarResumen shows that as a message instead of
        /// a price. For the base currency the amount is returned as is.
        /// </summary>
        private decimal? ConvertirDesdeBase(decimal montoBase)
        {
            if (_currencyId == "USD")
            {
                if (_currencyRate <= 0m) return null;
                return CurrencyHelper.ConvertAmount(montoBase, _currencyId, _currencyRate, 2);
            }

            return montoBase;
        }

        /// <summary>
        /// USD uses en-US grouping and a suffix, so 1234.5 becomes "1,234.50 USD"; otherwise the
        /// amount is formatted with the es-AR currency extension.
        /// </summary>
        private string FormatearMoneda(decimal monto)
        {
            if (_currencyId == "USD")
            {
                return monto.ToString("N2", _usdCulture) + " USD";
            }

            return monto.ToCurrencyClean(_pesoCulture);
        }

        private void MostrarError(string? mensaje)
        {
            // A null or blank message falls back to the generic invalid-value text.
            txtError.Text = string.IsNullOrWhiteSpace(mensaje) ? "Valor inválido." : mensaje;
            txtError.Visibility = Visibility.Visible;
            btnAceptar.IsEnabled = false;
            txtPrecio.Visibility = Visibility.Collapsed;
            if (_producto != null)
            {
                // The stock bar is reset only when a product is present, because only then is its
                // maximum set.
                pbStock.Value = 0;
            }
        }

        private void ActualizarResumen()
        {
            if (!TryObtenerPesoKg(out var pesoKg, out var error))
            {
                MostrarError(error);
                return;
            }

            txtError.Visibility = Visibility.Collapsed;
            btnAceptar.IsEnabled = true;

            if (_producto != null && PrecioPorKg > 0m)
            {
                // The price is computed in the base currency and rounded to cents before
                // conversion; for example, 0.5 kg at 3000 per kg gives 1500.00.
                var montoBase = Math.Round(pesoKg * PrecioPorKg, 2);
                var montoConvertido = ConvertirDesdeBase(montoBase);

                if (EsUnidadMonedaSeleccionada())
                {
                    if (montoConvertido.HasValue)
                    {
                        var monto = Math.Round(montoConvertido.Value, 2);
                        var montoFormateado = FormatearMoneda(monto);
                        var resumen = $"Equivale a {PesoHelper.Format(pesoKg, true, true)} (Se cobrarán {montoFormateado})";

                        // Compares the entered amount with the amount actually charged after the
                        // weight round trip. A gap of at least 0.01 is reported; for example,
                        // entering 1000 and being charged 999.99 reports "0,01 menos", because the
                        // charge is lower than the entry.
                        if (NumberParsingHelper.TryParseDecimalFlexible(txtPeso.Text, out var montoIngresado))
                        {
                            var montoCobradoRedondeado = Math.Round(monto, 2);
                            var montoIngresadoRedondeado = Math.Round(montoIngresado, 2);
                            var diferencia = Math.Round(montoIngresadoRedondeado - montoCobradoRedondeado, 2);
                            var umbralDiferenciaMonetaria = 0.01m;
                            if (Math.Abs(diferencia) >= umbralDiferenciaMonetaria)
                            {
                                var comparacion = diferencia > 0 ? "menos" : "más";
                                var diferenciaFormateada = FormatearMoneda(Math.Abs(diferencia));
                                resumen = $"Equivale a {PesoHelper.Format(pesoKg, true, true)} (Se cobrarán {montoFormateado}, {diferenciaFormateada} {comparacion} que lo ingresado)";
                            }
                            else
                            {
                                resumen = $"Equivale a {PesoHelper.Format(pesoKg, true, true)} (Se cobrará el monto ingresado)";
                            }
                        }

                        txtPrecio.Text = resumen;
                        txtPrecio.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtPrecio.Text = "No se pudo calcular el monto a cobrar.";
                        txtPrecio.Visibility = Visibility.Visible;
                    }
                }
                else if (montoConvertido.HasValue)
                {
                    var montoFormateado = FormatearMoneda(Math.Round(montoConvertido.Value, 2));
                    txtPrecio.Text = "Precio estimado: " + montoFormateado;
                    txtPrecio.Visibility = Visibility.Visible;
                }
                else
                {
                    txtPrecio.Text = "Configurá la cotización de USD para ver el monto.";
                    txtPrecio.Visibility = Visibility.Visible;
                }
                // The bar is clamped to the stock maximum, so a weight above the stock shows a
                // full bar.
                var consumo = Math.Min((double)pesoKg, pbStock.Maximum);
                pbStock.Value = consumo;
            }
            else if (_producto != null)
            {
                var consumo = Math.Min((double)pesoKg, pbStock.Maximum);
                pbStock.Value = consumo;
                txtPrecio.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtPrecio.Visibility = Visibility.Collapsed;
            }
        }
    }
}
