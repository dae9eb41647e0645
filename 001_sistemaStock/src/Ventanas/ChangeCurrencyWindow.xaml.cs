/*
 * Lets the user choose local pesos or USD for receipts and holds the resulting exchange rate.
 * Picking USD starts an async fetch of today's sale rate from ExchangeService, which keeps the OK
 * button disabled until a rate above 1 arrives. A request counter plus a re-check of the selected
 * currency discard responses that arrive after the user has switched again. The first fetch runs
 * on Loaded, and closing the window cancels the shared token. Callers read SelectedCurrency and
 * EnteredRate once the dialog returns true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana para seleccionar la moneda y la cotización para los comprobantes.
    /// </summary>
    public partial class ChangeCurrencyWindow : Window
    {
        /// <summary>
        /// The constructor sets it only to "USD" or "PES", but a selection change later copies the
        /// chosen item's Tag as it is.
        /// </summary>
        public string SelectedCurrency { get; private set; }
        public decimal EnteredRate { get; private set; }

        /// <summary>
        /// One source is shared by every fetch and is cancelled on Closed, so requests still in
        /// flight get a cancelled token.
        /// </summary>
        private readonly CancellationTokenSource _rateRequestCts = new CancellationTokenSource();
        /// <summary>
        /// Each refresh takes the next number, and a response is applied only if its number is
        /// still the latest.
        /// </summary>
        private int _rateRequestVersion;
        /// <summary>
        /// Setting SelectedItem in the constructor raises SelectionChanged before Loaded, and this
        /// flag stops that event from starting a second fetch.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Constructor: recibe la moneda actual y la cotización por defecto.
        /// </summary>
        public ChangeCurrencyWindow(string currentCurrency, decimal currentRate)
        {
            InitializeComponent();
            itemMonedaLocal.Content = BusinessRegion.IsUruguay
                ? "Pesos"
                : "Pesos (" + CurrencyFormatter.GetLocalDisplayCode() + ")";
            lblRateCaption.Content = BusinessRegion.IsUruguay
                ? "Cotización en pesos por unidad"
                : "Cotización en pesos por unidad";
            lblRate.ToolTip = BusinessRegion.IsUruguay
                ? "Cotización de venta del dólar del BROU (tradicional) para el negocio en Uruguay. No se usa eBROU, ni compra, ni la cotización del BCU."
                : "Segun ARCA, el tipo de cambio en dólares corresponde al valor vendedor divisa informado por el Banco Nación correspondiente al dia habil anterior al de la emisión de la factura.";
            // Any value other than "USD" in any casing, including null, maps to "PES". A rate of
            // zero or less falls back to 1.
            SelectedCurrency = string.Equals(currentCurrency, "USD", StringComparison.OrdinalIgnoreCase) ? "USD" : "PES";
            EnteredRate = currentRate > 0 ? currentRate : 1m;

            Loaded += ChangeCurrencyWindow_Loaded;
            Closed += (_, __) => _rateRequestCts.Cancel();

            // Seleccionamos el item correspondiente en el ComboBox
            foreach (ComboBoxItem item in cmbCurrency.Items)
            {
                // If no item's Tag matches, the combo is left without a selection.
                if (string.Equals((string)item.Tag, this.SelectedCurrency, StringComparison.OrdinalIgnoreCase))
                {
                    cmbCurrency.SelectedItem = item;
                    break;
                }
            }
        }

        private async void ChangeCurrencyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            await RefreshRateAsync();
        }

        /// <summary>
        /// Evento que se dispara cuando cambia la selección en el ComboBox.
        /// </summary>
        private async void cmbCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoaded)
                return;

            if (cmbCurrency.SelectedItem is not ComboBoxItem item)
                return;

            SelectedCurrency = (string)item.Tag;
            await RefreshRateAsync();
        }

        private async Task RefreshRateAsync()
        {
            string currency = this.SelectedCurrency;
            // For example, choosing USD makes request 1 and then choosing pesos makes request 2.
            // When request 1's response arrives, 1 no longer equals 2, so it returns without
            // touching the rate or the label.
            int requestVersion = ++_rateRequestVersion;

            if (string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase))
            {
                string fuente = BusinessRegion.IsUruguay ? "BROU" : "BNA";
                // The button stays disabled during the fetch so a rate for the other currency
                // cannot be accepted.
                btnOk.IsEnabled = false;
                lblRate.Text = $"Consultando cotización del {fuente}...";

                try
                {
                    var cotizacion = await ExchangeService.ObtenerCotizacionVentaLocalAsync(ArgentinaTimeHelper.Now.Date, _rateRequestCts.Token);
                    if (requestVersion != _rateRequestVersion ||
                        !string.Equals(SelectedCurrency, currency, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // A rate of 1 or less is thrown so that it takes the same error path as a
                    // failed request.
                    if (cotizacion.TasaVenta <= 1m)
                        throw new InvalidOperationException("La cotización recibida no es válida.");

                    EnteredRate = cotizacion.TasaVenta;
                    btnOk.IsEnabled = true;
                    lblRate.Text = cotizacion.Detalle + ": " +
                        EnteredRate.ToCurrencyClean(CurrencyFormatter.LocalCulture);
                }
                catch (OperationCanceledException) when (_rateRequestCts.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    if (requestVersion != _rateRequestVersion ||
                        !string.Equals(SelectedCurrency, currency, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // A rate of zero also makes the check in BtnOk_Click reject the value.
                    EnteredRate = 0m;
                    btnOk.IsEnabled = false;
                    lblRate.Text = $"No se pudo obtener la cotización del {fuente}. Revisá la conexión e intentá nuevamente.";
                }
            }
            else
            {
                // Pesos need no network call. Because the counter was still incremented, any
                // pending USD response is discarded.
                EnteredRate = 1m;
                lblRate.Text = BusinessRegion.IsUruguay
                    ? "Pesos: $1"
                    : "Pesos (" + CurrencyFormatter.GetLocalDisplayCode() + "): $1";
                btnOk.IsEnabled = true;
            }
        }

        /// <summary>
        /// Evento click del botón Aceptar.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the rate check in case the button became enabled while the USD rate is
            // invalid.
            if (string.Equals(this.SelectedCurrency, "USD", StringComparison.OrdinalIgnoreCase)
                && this.EnteredRate <= 1m)
            {
                CustomMessageBox.Show(
                    "No hay una cotización USD válida para continuar.",
                    "Cotización no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // In WPF, setting DialogResult closes the window and makes ShowDialog return true.
            this.DialogResult = true; // Cerramos la ventana devolviendo "true"
        }
    }
}
