/*
 * A WPF dialog that records one current-account movement for a single client: either a payment
 * (Pago) or a manual adjustment (AjusteManual). The constructor builds the list of payment
 * methods, which may include a Mercado Pago QR option, and ConfigurarUI shapes the form for the
 * movement type. Typing an amount or picking a currency calls UpdateConversionDisplay, which
 * previews the USD conversion and caches the rate in _cotizacionUsd so saving can reuse it.
 * BtnGuardar_Click validates the input, converts and signs the amount, then either hands QR
 * payments to CobrarConQrAsync or writes the movement under the window's idempotency key, adding a
 * cash-box movement for cash payments. Callers read OperacionExitosa after the dialog closes, and
 * closing the window cancels any pending rate lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class RegistrarMovimientoCuentaCorrienteWindow : Window
    {
        /// <summary>
        /// Resolved from App.ServiceProvider in the constructor, and used for every read and write
        /// this dialog makes: idempotency checks, cash sessions, movements and checkout rows.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        private readonly int _clienteId;
        private readonly TipoMovimientoCuenta _tipoMovimiento;
        /// <summary>
        /// Holds the configured methods minus "Cuenta Corriente", falling back to Efectivo and
        /// Transferencia when that leaves nothing. For payments the QR option may be appended at
        /// the end. The list is bound directly as the combo's ItemsSource.
        /// </summary>
        private readonly List<string> _metodosPagoDisponibles;
        // Identificador estable de la carga: el reintento conserva la misma clave y evita duplicados.
        private readonly string _claveIdempotencia = Guid.NewGuid().ToString();

        /// <summary>
        /// Set to true only after a movement was written, after an existing movement with the same
        /// idempotency key was found, or after a QR payment completion was applied. Every other
        /// exit leaves it false.
        /// </summary>
        public bool OperacionExitosa { get; private set; }

        /// <summary>
        /// Stays Hidden unless the movement is a payment. Show decides whether the QR option is
        /// listed, Ready decides whether it may be selected, and Notice is the message shown when a
        /// selection is refused.
        /// </summary>
        private MpQrCheckoutOffer _ofertaQr = MpQrCheckoutOffer.Hidden;
        /// <summary>
        /// Each Uruguay rate lookup takes the next number, and a response is applied only if no
        /// newer lookup has started since. Example: typing "1" and then "12" starts lookups 1 and
        /// 2; if lookup 1 answers last, it is ignored.
        /// </summary>
        private int _cotizacionRequestVersion;
        /// <summary>
        /// Last USD rate shown in the preview. Saving in Uruguay reuses it when it is above 1. A
        /// failed lookup resets it to 0, which makes the save fetch the rate again.
        /// </summary>
        private decimal _cotizacionUsd;
        /// <summary>
        /// A single token source shared by every rate lookup in this window. It is cancelled once,
        /// when the window closes.
        /// </summary>
        private readonly CancellationTokenSource _cotizacionCts = new();

        public RegistrarMovimientoCuentaCorrienteWindow(int clienteId, TipoMovimientoCuenta tipo)
        {
            InitializeComponent();
            itemMonedaLocal.Content = BusinessRegion.IsUruguay
                ? "Pesos" : CurrencyFormatter.GetLocalDisplayCode();
            // Cancelling on close makes in-flight lookups end with OperationCanceledException,
            // which UpdateConversionDisplay swallows only when this source was the one cancelled.
            Closed += (_, _) => _cotizacionCts.Cancel();

            _clienteId = clienteId;
            _tipoMovimiento = tipo;
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            // The comparison is case-insensitive, so "Cuenta Corriente" in any casing never
            // appears as a way to pay a movement on the current account itself.
            _metodosPagoDisponibles = [.. PaymentMethodsSettingsHelper
                .LoadPaymentMethods(false)
                .Where(method => !string.Equals(method, "Cuenta Corriente", StringComparison.OrdinalIgnoreCase))];
            // Guarantees the list is never empty, so the default selection in ConfigurarUI always
            // finds an item.
            if (_metodosPagoDisponibles.Count == 0)
            {
                _metodosPagoDisponibles.Add("Efectivo");
                _metodosPagoDisponibles.Add("Transferencia");
            }

            // The QR offer is evaluated only for payments. The second argument is true when the
            // local config is ready to charge, and null otherwise.
            if (tipo == TipoMovimientoCuenta.Pago)
            {
                var config = MpQrLocalConfig.Load();
                _ofertaQr = MpQrCheckoutRules.DescribeOffer(config.ListoParaCobrar,
                    config.ListoParaCobrar ? true : null,
                    BusinessRegion.IsUruguay);
                // Added last, so the default selection (Efectivo, or else the first item) never
                // starts on QR, because the fallback keeps at least one other entry ahead of it.
                if (_ofertaQr.Show) _metodosPagoDisponibles.Add("QR Mercado Pago");
            }

            ConfigurarUI();
            Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// Focus is queued on the dispatcher at Input priority, so it runs after the Loaded
        /// processing has finished instead of inside it.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtImporte.Focus();
                Keyboard.Focus(txtImporte);
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Adapts labels, default text and visible panels to the movement type. Only payments get
        /// the method combo and its QR guard; only adjustments get the direction combo.
        /// </summary>
        private void ConfigurarUI()
        {
            // Only the date part matters here. ObtenerFechaMovimientoLocal adds the current clock
            // time when the movement is saved.
            dpFecha.SelectedDate = DateTime.Now;
            // The chosen text is captured below as hintOriginal, so it can be restored after the
            // QR hint has replaced it.
            txtMetodoPagoHint.Text = SucursalContextHelper.ShouldOmitSucursalFromUserInterface
                ? "Si elegís Efectivo, el pago también se registra en la caja abierta de esta terminal."
                : "Si elegís Efectivo, el pago también se registra en la caja abierta de esta sucursal y terminal.";

            if (_tipoMovimiento == TipoMovimientoCuenta.Pago)
            {
                Title = "Registrar Pago";
                txtDescripcion.Text = "Pago a cuenta";
                lblImporte.Text = "Importe Pagado:";
                PanelMetodoPago.Visibility = Visibility.Visible;

                cmbMetodoPago.ItemsSource = _metodosPagoDisponibles;
                // Prefers Efectivo in any casing, otherwise the first method.
                cmbMetodoPago.SelectedItem = _metodosPagoDisponibles.FirstOrDefault(m =>
                    string.Equals(m, "Efectivo", StringComparison.OrdinalIgnoreCase))
                    ?? _metodosPagoDisponibles.FirstOrDefault();

                var hintOriginal = txtMetodoPagoHint.Text;
                // When QR is selected but the offer is not Ready, the selection reverts to the
                // item just removed if that item was not QR, or else to the first non-QR method.
                // The Notice is then shown. Reassigning SelectedItem raises this handler again
                // with a non-QR item, and that second run restores the original hint.
                cmbMetodoPago.SelectionChanged += (_, e) =>
                {
                    if (MpQrCheckoutRules.EsMetodoPagoQr(cmbMetodoPago.SelectedItem as string)
                        && !_ofertaQr.Ready)
                    {
                        cmbMetodoPago.SelectedItem = e.RemovedItems.OfType<string>()
                            .FirstOrDefault(m => !MpQrCheckoutRules.EsMetodoPagoQr(m))
                            ?? _metodosPagoDisponibles.FirstOrDefault(
                                m => !MpQrCheckoutRules.EsMetodoPagoQr(m));
                        if (_ofertaQr.Notice is { } avisoOferta)
                            CustomMessageBox.Show(avisoOferta, "QR de Mercado Pago",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The QR hint depends on the regional currency; any other method shows the
                    // text captured before the handler was attached.
                    txtMetodoPagoHint.Text = MpQrCheckoutRules.EsMetodoPagoQr(
                        cmbMetodoPago.SelectedItem as string)
                            ? MpQrCheckoutRules.DescribePaymentHint(
                                MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay))
                            : hintOriginal;
                };
            }
            else if (_tipoMovimiento == TipoMovimientoCuenta.AjusteManual)
            {
                Title = "Registrar Ajuste Manual";
                txtDescripcion.Text = "Ajuste manual";
                lblImporte.Text = "Importe del Ajuste:";
                PanelSentidoAjuste.Visibility = Visibility.Visible;
                // No direction is preselected, so the user must choose whether the adjustment
                // raises or lowers the debt. Saving refuses to continue until one is chosen.
                cmbSentidoAjuste.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Rejects any typed text containing a character other than a digit or a comma. A minus
        /// sign or a period can therefore not be typed, which keeps entered amounts unsigned with a
        /// comma decimal separator.
        /// </summary>
        private void TxtImporte_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9,]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void CmbMoneda_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConversionDisplay();

        private void TxtImporte_TextChanged(object sender, TextChangedEventArgs e) => UpdateConversionDisplay();

        /// <summary>
        /// Runs on every amount or currency change as async void. The null guard covers events that
        /// fire while InitializeComponent is still creating the named controls.
        /// </summary>
        private async void UpdateConversionDisplay()
        {
            if (cmbMoneda == null || txtConversion == null || txtImporte == null) return;
            var selectedItem = cmbMoneda.SelectedItem as ComboBoxItem;
            // Only the item tagged "USD" shows a conversion; any other currency hides the line.
            if (selectedItem?.Tag?.ToString() != "USD")
            {
                txtConversion.Visibility = Visibility.Collapsed;
                return;
            }

            txtConversion.Visibility = Visibility.Visible;
            // Unparsable text is previewed as 0; the save step parses the text again and rejects
            // it.
            var importe = NumberParsingHelper.TryParseDecimalFlexible(txtImporte.Text, out var importeConvertir)
                ? importeConvertir
                : 0m;
            // Outside Uruguay the rate comes from the settings, and a value of 1 or less counts as
            // unset, matching the check on save. Example: 100 at a rate of 950 previews as ≈
            // 95000.
            if (!BusinessRegion.IsUruguay)
            {
                var cotiz = Properties.Settings.Default.MonedaCotizacion;
                _cotizacionUsd = cotiz;
                txtConversion.Text = cotiz > 1
                    ? $"≈ {(importe * cotiz).ToCurrencyClean(CurrencyFormatter.LocalCulture)} (Cotiz: {CurrencyFormatter.FormatNumber(cotiz, CurrencyFormatter.LocalCulture)})"
                    : "Configurá una cotización válida antes de registrar dólares.";
                return;
            }

            // Claims a version before awaiting, so a slower earlier request cannot overwrite a
            // newer one.
            var version = ++_cotizacionRequestVersion;
            txtConversion.Text = "Consultando cotización del BROU...";
            try
            {
                var dia = ArgentinaTimeHelper.Now.Date;
                var cotiz = await ExchangeService.ObtenerCotizacionVentaLocalAsync(dia, _cotizacionCts.Token);
                if (version != _cotizacionRequestVersion) return;
                _cotizacionUsd = cotiz.TasaVenta;
                txtConversion.Text = $"≈ {(importe * cotiz.TasaVenta).ToCurrencyClean(CurrencyFormatter.LocalCulture)} ({cotiz.Detalle}: {CurrencyFormatter.FormatNumber(cotiz.TasaVenta, CurrencyFormatter.LocalCulture)})";
            }
            catch (OperationCanceledException) when (_cotizacionCts.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // A failure from a stale request is ignored. A current failure clears the cached
                // rate so saving does not reuse an old one.
                if (version != _cotizacionRequestVersion) return;
                _cotizacionUsd = 0m;
                txtConversion.Text =
                    "No se pudo obtener la cotización del BROU. Revisá la conexión e intentá nuevamente.";
            }
        }

        /// <summary>
        /// The guard object is disposed at the end of the method through using. When it reports
        /// Skipped, the click does nothing.
        /// </summary>
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(
                sender,
                "Guardar movimiento de cuenta corriente");
            if (accionUnica.Skipped)
                return;

            try
            {
                if (dpFecha.SelectedDate == null)
                {
                    CustomMessageBox.Show("Seleccione una fecha válida.", "Error");
                    return;
                }
                if (string.IsNullOrWhiteSpace(txtDescripcion.Text))
                {
                    CustomMessageBox.Show("Ingrese una descripción.", "Error");
                    return;
                }
                // The amount must be strictly positive here; its final sign comes from the
                // movement type below.
                if (!NumberParsingHelper.TryParseDecimalFlexible(txtImporte.Text, out var importe) || importe <= 0)
                {
                    CustomMessageBox.Show("Ingrese un importe válido (distinto de 0).", "Error");
                    return;
                }

                var selectedItem = cmbMoneda.SelectedItem as ComboBoxItem;
                bool esUSD = selectedItem != null && selectedItem.Tag?.ToString() == "USD";
                decimal importeFinalPesos = importe;
                string monedaId = "PES";
                decimal? importeOriginal = null;
                decimal? cotizacion = null;

                // USD amounts are stored in local currency, keeping the original amount and the
                // rate. Example: 100 USD at a rate of 40 gives importeFinalPesos 4000,
                // importeOriginal 100 and cotizacion 40.
                if (esUSD)
                {
                    var cotiz = await ObtenerCotizacionUsdParaGuardarAsync();
                    // A rate of 1 or less (including the 0 returned on failure) throws. Unless the
                    // offline filter matches, the general catch shows the message prefixed with
                    // "Error al guardar el movimiento".
                    if (cotiz <= 1m)
                        throw new InvalidOperationException(
                            BusinessRegion.IsUruguay
                                ? "No hay una cotización vigente del BROU para registrar dólares."
                                : "Configurá una cotización válida antes de registrar dólares.");

                    monedaId = "USD";
                    importeOriginal = importe;
                    cotizacion = cotiz;
                    importeFinalPesos = importe * cotiz;
                }
                else
                {
                    // Non-USD movements use UYU in Uruguay and PES elsewhere.
                    monedaId = BusinessRegion.IsUruguay ? "UYU" : "PES";
                }

                if (_tipoMovimiento == TipoMovimientoCuenta.Pago)
                {
                    // Payments always lower the balance, so 4000 becomes -4000.
                    importeFinalPesos = Math.Abs(importeFinalPesos) * -1;
                }
                else if (_tipoMovimiento == TipoMovimientoCuenta.AjusteManual)
                {
                    // The chosen item's Tag must parse to exactly -1 or 1. A missing item, or a
                    // missing Tag (read as "0"), stops the save and moves focus back to the combo.
                    if (cmbSentidoAjuste.SelectedItem is not ComboBoxItem itemSentido
                        || !int.TryParse(itemSentido.Tag?.ToString() ?? "0", out int factorSentido)
                        || (factorSentido != -1 && factorSentido != 1))
                    {
                        CustomMessageBox.Show(
                            "Elegí si el ajuste reduce o aumenta la deuda.",
                            "Sentido del ajuste",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        cmbSentidoAjuste.Focus();
                        return;
                    }

                    importeFinalPesos = Math.Abs(importeFinalPesos) * factorSentido;
                }

                // The original USD amount takes the same sign as the local amount. Example: a 100
                // USD adjustment with direction -1 gives importeFinalPesos -4000 and
                // importeOriginal -100.
                if (esUSD && _tipoMovimiento == TipoMovimientoCuenta.Pago)
                    importeOriginal = Math.Abs(importe) * -1;
                else if (esUSD && _tipoMovimiento == TipoMovimientoCuenta.AjusteManual)
                    importeOriginal = Math.Abs(importe) * Math.Sign(importeFinalPesos);

                // Stays null for adjustments, so they never touch the cash box.
                string? metodoPago = null;
                if (_tipoMovimiento == TipoMovimientoCuenta.Pago)
                {
                    metodoPago = cmbMetodoPago.SelectedItem as string;
                    if (!PaymentMethodsSettingsHelper.TryNormalizePaymentMethod(metodoPago, out var metodoNormalizado))
                    {
                        CustomMessageBox.Show("Seleccione un método de pago válido.", "Error");
                        return;
                    }

                    metodoPago = metodoNormalizado;

                    // Los pagos con QR de Mercado Pago se confirman con el pago aprobado
                    // y recién ahí se registran en la cuenta corriente.
                    if (MpQrCheckoutRules.EsMetodoPagoQr(metodoPago))
                    {
                        // The QR path receives the unsigned amount typed by the user and returns
                        // whatever the outcome. CobrarConQrAsync decides whether the window closes
                        // and sets OperacionExitosa.
                        await CobrarConQrAsync(importe, esUSD);
                        return;
                    }
                }

                CajaSesion? sesionCajaActiva = null;
                // Only cash payments need an open cash session for the current user, branch and
                // terminal; without one nothing is written.
                if (DebeImpactarEnCaja(metodoPago))
                {
                    sesionCajaActiva = await ObtenerCajaSesionActivaContextoActualAsync();
                    if (sesionCajaActiva == null)
                    {
                        CustomMessageBox.Show(
                            "Para registrar un pago a cuenta en efectivo primero debe abrir la caja de "
                            + SucursalContextHelper.GetCajaSucursalTerminalParaMostrar() + ".",
                            "Caja requerida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                }

                // Evita registrar dos veces el mismo movimiento.
                if (await _dbHelper.ExisteMovimientoConIdempotencyKeyAsync(_claveIdempotencia, CancellationToken.None))
                {
                    // A movement already stored with this window's key (for example, from an
                    // earlier attempt whose write went through) is treated as success instead of
                    // being written again.
                    OperacionExitosa = true;
                    Close();
                    return;
                }

                // Importe is the signed local-currency amount. The USD amount and the rate travel
                // separately in ImporteOriginal and Cotizacion.
                var movimiento = new MovimientoCuentaCorriente
                {
                    ClienteId = _clienteId,
                    Fecha = ObtenerFechaMovimientoLocal(),
                    TipoMovimiento = _tipoMovimiento,
                    Importe = importeFinalPesos,
                    Descripcion = txtDescripcion.Text,
                    IdempotencyKey = _claveIdempotencia,
                    MonedaId = monedaId,
                    ImporteOriginal = importeOriginal,
                    Cotizacion = cotizacion,
                    MetodoPago = metodoPago
                };

                if (sesionCajaActiva != null)
                {
                    // The cash-box entry receives the unsigned amount in its own currency, the
                    // rate (or 1 for local currency) and the same idempotency key as its external
                    // reference.
                    var movimientoCaja = CrearMovimientoCaja(
                        sesionCajaActiva,
                        importe,
                        monedaId,
                        cotizacion ?? 1m,
                        metodoPago,
                        txtDescripcion.Text?.Trim(),
                        movimiento.IdempotencyKey);

                    // A single helper call writes both the account movement and the cash movement.
                    await _dbHelper.RegistrarPagoCuentaCorrienteConImpactoCajaAsync(movimiento, movimientoCaja);
                }
                else
                {
                    await _dbHelper.RegistrarMovimientoCuentaCorrienteAsync(movimiento);
                }

                OperacionExitosa = true;
                Close();
            }
            catch (InvalidOperationException ex) when (IsOfflineCloudWriteBlocked(ex))
            {
                // Offline write blocks get an informational message. Every other failure gets the
                // generic error text, and the window stays open so the user can retry with the
                // same key.
                CustomMessageBox.Show(ex.Message, "Escritura sin conexión", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al guardar el movimiento: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Charges a payment through Mercado Pago QR and records the account movement only after
        /// approval. Each early return leaves the window open, except the returns after the QR
        /// window or after completion, which close it.
        /// </summary>
        private async Task CobrarConQrAsync(decimal importe, bool esDolares)
        {
            var moneda = MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay);
            // QR charges only in local currency, so a USD amount is turned away before anything is
            // created.
            if (esDolares)
            {
                CustomMessageBox.Show(
                    MpQrCheckoutRules.DescribeLocalCurrencyOnly(moneda)
                    + " Elegí pesos o cambiá el método de pago.",
                    "QR Mercado Pago");
                return;
            }
            var validacion = MpQrCheckoutRules.ValidateAmount(importe, moneda);
            // Besides the rules of ValidateAmount, the amount may have at most two decimals.
            // Example: 10,005 rounds to 10,00, differs from the input, and is rejected; 10,5
            // passes.
            if (validacion != null || decimal.Round(importe, 2) != importe)
            {
                CustomMessageBox.Show(validacion ?? "El importe del QR admite hasta dos decimales.",
                    "QR Mercado Pago");
                return;
            }

            // Revalidación fresca del estado del backend antes de generar el QR.
            var config = MpQrLocalConfig.Load();
            PointStatusDto? estado;
            try
            {
                // The backend status is queried fresh on every charge. On failure the error is
                // logged and no checkout row or QR is created.
                estado = await PointIntegrationFactory.BackendClient.GetStatusAsync();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "CuentaCorriente", "QrEstado",
                    "No se pudo consultar el estado del QR de Mercado Pago.",
                    "FALLA",
                    extra: MpDiagnostics.BuildExtra(moneda, ex));
                CustomMessageBox.Show(
                    "No se pudo consultar a Mercado Pago (revisá la conexión). "
                    + "No se generó ningún QR ni se registró el pago.",
                    "QR Mercado Pago");
                return;
            }
            // Availability combines the local ready flag, the backend's QR switch, the region and
            // the account currency. A null status counts as QR disabled.
            if (!MpQrCheckoutRules.IsAvailable(
                    config.ListoParaCobrar,
                    estado?.QrEnabled ?? false,
                    BusinessRegion.IsUruguay,
                    estado?.AccountCurrency))
            {
                CustomMessageBox.Show(
                    Ventas.DescribirDiscrepanciaCuentaQr(estado?.AccountCurrency)
                    ?? "El QR de Mercado Pago no está listo para cobrar en esta PC. Revisá Ajustes → Integraciones.",
                    "QR Mercado Pago");
                return;
            }

            // Each charge attempt gets its own operation id, unlike _claveIdempotencia, which
            // stays the same for the whole window.
            var operationId = MpQrCheckoutRules.NewPagoCuentaOperationId();
            // This draft is serialized into the prepared checkout row as SaleDraftJson, together
            // with the client, amount, date, description and branch.
            var draft = new MpQrPagoCuentaDraft
            {
                OperationId = operationId,
                ClienteId = _clienteId,
                ImportePesos = importe,
                FechaLocal = ObtenerFechaMovimientoLocal(),
                Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text)
                    ? "Pago a cuenta"
                    : txtDescripcion.Text.Trim(),
                SucursalId = SucursalContextHelper.GetCurrentSucursalId()
            };
            var target = MpQrCheckoutRules.EncodeTarget(config.CajaExternalId);
            // The amount is formatted with invariant "0.##" so the hash does not depend on
            // culture. Example: 1500.5 becomes "1500.5" and 1500 becomes "1500".
            var draftHash = Ventas.CalcularSha256Hex(string.Join("|", "ccpago", operationId,
                _clienteId, importe.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                target));
            var request = new PointCheckoutRequest
            {
                OperationId = operationId,
                Amount = importe,
                Currency = moneda,
                TerminalId = target,
                DraftHash = draftHash
            };
            var coordinador = PointIntegrationFactory.Coordinator;

            // Disables the whole window while the charge runs; the finally block turns it back on
            // on every exit path.
            IsEnabled = false;
            try
            {
                // El registro de la operación queda preparado antes de crear la intención de cobro.
                await _dbHelper.TryInsertPointCheckoutAsync(new sistemaStock.Helpers.PointCheckoutDbRow
                {
                    OperationId = operationId,
                    OriginId = operationId,
                    Estado = "Prepared",
                    AttemptSequence = 1,
                    Amount = importe,
                    Currency = moneda,
                    TerminalId = target,
                    DraftHash = draftHash,
                    DraftHashEconomico = draftHash,
                    SaleDraftJson = draft.Serialize()
                }, CancellationToken.None);

                // Every state returned by the coordinator is persisted before it is acted on.
                var estadoPago = await coordinador.StartAsync(request);
                await PersistirEstadoOperacionAsync(operationId, estadoPago);
                // Rejected, canceled and expired charges reuse the sales wording with "la venta"
                // replaced by "el pago", and no movement is written.
                if (estadoPago.Phase is PointCheckoutPhase.Rejected or PointCheckoutPhase.Canceled
                    or PointCheckoutPhase.Expired)
                {
                    CustomMessageBox.Show(
                        Ventas.DescribirQrNegativo(estadoPago.Phase.ToString(), estadoPago)
                            .Replace("la venta", "el pago"),
                        "QR Mercado Pago");
                    return;
                }
                if (estadoPago.Phase == PointCheckoutPhase.Unknown)
                {
                    CustomMessageBox.Show(
                        "No se pudo confirmar el resultado del cobro con Mercado Pago. No se "
                        + "registró ningún pago: revisalo en Operaciones de Mercado Pago antes de repetir el cobro.",
                        "QR Mercado Pago");
                    return;
                }

                // Only non-final, non-failed phases open the waiting window. Approved or Persisted
                // go straight to completion.
                if (estadoPago.Phase is not (PointCheckoutPhase.Approved or PointCheckoutPhase.Persisted))
                {
                    // The boolean result is ignored, and any observed order only feeds the initial
                    // snapshot.
                    coordinador.TryGetObservedOrder(operationId, out var orden);
                    // The waiting window persists every state change it sees through the same
                    // PersistirEstadoOperacionAsync callback.
                    var ventanaQr = new MpQrCobroWindow(MpQrCobroWindowOptions.ForCoordinator(
                        coordinador, request, estadoActual => PersistirEstadoOperacionAsync(operationId, estadoActual), allowBackground: true))
                    {
                        Owner = this
                    };
                    ventanaQr.ApplySnapshot(MpQrCobroSnapshot.From(estadoPago, orden));
                    ventanaQr.ShowDialog();
                    // Choosing another method returns with this window still open, so the user can
                    // pick a different payment method.
                    if (ventanaQr.Outcome == MpQrCobroOutcome.OtherMethod)
                        return;
                    // Any outcome other than approval closes the dialog with OperacionExitosa
                    // false; a later payment is left to Mercado Pago Operations.
                    if (ventanaQr.Outcome != MpQrCobroOutcome.Approved)
                    {
                        CustomMessageBox.Show(
                            "El cobro con QR sigue pendiente. Si el cliente paga, el pago a cuenta se "
                            + "registra desde Operaciones de Mercado Pago (al abrir Ventas). No lo "
                            + "cobres de otra forma.",
                            "QR Mercado Pago");
                        OperacionExitosa = false;
                        Close();
                        return;
                    }
                }

                // Reached when the charge was already Approved or Persisted, or when the waiting
                // window reported approval. CompleteAsync reports whether the movement was
                // applied, along with an error text.
                var (aplicado, error) = await MpQrPagoCuentaCompletion.CompleteAsync(
                    _dbHelper, coordinador, operationId);
                // Even when completion fails the dialog closes, with OperacionExitosa left false,
                // and the message points to Mercado Pago Operations.
                if (!aplicado)
                {
                    CustomMessageBox.Show(
                        error + "\n\nEl pago quedó pendiente de registro: completalo desde Operaciones de "
                        + "Mercado Pago. No vuelvas a cobrar.",
                        "QR Mercado Pago");
                    Close();
                    return;
                }

                OperacionExitosa = true;
                Close();
            }
            catch (ArgumentException ex)
            {
                // Argument errors show only their message. Other exceptions are logged with
                // diagnostics before the user sees them.
                CustomMessageBox.Show(ex.Message, "QR Mercado Pago");
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "CuentaCorriente", "QrPagoCuenta",
                    "No se pudo completar el pago a cuenta con QR.",
                    ex,
                    "FALLA",
                    extra: MpDiagnostics.BuildExtra(moneda, ex));
                CustomMessageBox.Show(
                    "No se pudo completar el cobro con QR (" + ex.GetBaseException().Message
                    + "). Si el cliente llegó a pagar, el pago queda pendiente en Operaciones de Mercado Pago; "
                    + "no lo cobres de nuevo.",
                    "QR Mercado Pago");
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private static bool IsOfflineCloudWriteBlocked(InvalidOperationException ex)
        {
            return CloudOfflinePolicyHelper.EsBloqueoDeEscrituraOffline(ex);
        }

        /// <summary>
        /// Records the state through Ventas.RegistrarEstadoCobroMp and in the checkout row. Blank
        /// ids and details are stored as null, and an attempt sequence of 0 or less is stored as
        /// null.
        /// </summary>
        private Task PersistirEstadoOperacionAsync(string operationId, PointCheckoutState estado)
        {
            Ventas.RegistrarEstadoCobroMp(operationId, estado);
            return _dbHelper.UpdatePointCheckoutStateAsync(
                operationId,
                estado.Phase.ToString(),
                string.IsNullOrWhiteSpace(estado.OrderId) ? null : estado.OrderId,
                string.IsNullOrWhiteSpace(estado.PaymentId) ? null : estado.PaymentId,
                string.IsNullOrWhiteSpace(estado.StatusDetail) ? null : estado.StatusDetail,
                estado.AttemptSequence > 0 ? estado.AttemptSequence : null,
                estado.AckPending,
                null,
                CancellationToken.None,
                estado.PaymentNumber,
                estado.AuthorizationCode);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only "Efectivo", trimmed and compared case-insensitively, affects the cash box; null and
        /// every other method do not.
        /// </summary>
        private static bool DebeImpactarEnCaja(string? metodoPago)
        {
            return string.Equals(metodoPago?.Trim(), "Efectivo", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<CajaSesion?> ObtenerCajaSesionActivaContextoActualAsync()
        {
            // Without a logged-in user with an id above 0 there is no session to look up, and the
            // caller then reports that the cash box must be opened.
            var usuarioId = App.CurrentUser?.Id ?? 0;
            if (usuarioId <= 0)
                return null;

            var sucursalId = SucursalContextHelper.GetCurrentSucursalId();
            var terminalId = SucursalContextHelper.GetCurrentTerminalId();

            return await _dbHelper.GetCajaSesionActivaAsync(usuarioId, sucursalId, terminalId);
        }

        /// <summary>
        /// Combines the picked date with the current clock time. Example: picking the 3rd at 15:42
        /// gives the 3rd at 15:42, marked as local time.
        /// </summary>
        private DateTime ObtenerFechaMovimientoLocal()
        {
            var fecha = (dpFecha.SelectedDate ?? DateTime.Now).Date;
            var hora = DateTime.Now.TimeOfDay;
            return DateTime.SpecifyKind(fecha.Add(hora), DateTimeKind.Local);
        }

        /// <summary>
        /// Outside Uruguay this returns the configured rate as is. In Uruguay it reuses a cached
        /// rate above 1, or else fetches one. Any failure returns 0, which the caller rejects as
        /// invalid.
        /// </summary>
        private async Task<decimal> ObtenerCotizacionUsdParaGuardarAsync()
        {
            if (!BusinessRegion.IsUruguay)
                return Properties.Settings.Default.MonedaCotizacion;
            if (_cotizacionUsd > 1m) return _cotizacionUsd;

            var dia = ArgentinaTimeHelper.Now.Date;
            try
            {
                var cotiz = await ExchangeService.ObtenerCotizacionVentaLocalAsync(dia, _cotizacionCts.Token);
                return cotiz.TasaVenta;
            }
            catch (Exception)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Builds the cash-box income that goes with a cash payment. The caller passes the unsigned
        /// amount typed by the user and the window's idempotency key.
        /// </summary>
        private CajaMovimiento CrearMovimientoCaja(
            CajaSesion sesionCajaActiva,
            decimal importeOriginal,
            string monedaId,
            decimal cotizacion,
            string? metodoPago,
            string? descripcion,
            string idempotencyKey)
        {
            var descripcionNormalizada = string.IsNullOrWhiteSpace(descripcion) ? "Pago a cuenta" : descripcion.Trim();

            return new CajaMovimiento
            {
                CajaSesionId = sesionCajaActiva.Id,
                Tipo = "IngresoManual",
                CategoriaNombre = "Pago a cuenta de cliente",
                Monto = Math.Abs(importeOriginal),
                MonedaId = string.IsNullOrWhiteSpace(monedaId) ? "PES" : monedaId.Trim(),
                MonedaCotizacion = cotizacion > 0 ? cotizacion : 1m,
                Metodo = metodoPago,
                Fecha = ObtenerFechaMovimientoLocal(),
                Observacion = descripcionNormalizada,
                ReferenciaExterna = idempotencyKey,
                EntidadNombreLibre = "Cuenta corriente",
                CreadoPorUsuarioId = App.CurrentUser?.Id,
                CreadoPorUsuarioNombre = App.CurrentUser?.Username
            };
        }
    }
}
