/*
 * Handles the payment step of the sale confirmation window: payment lines, the customer's credit
 * limit, cash change, a lookup hint on the document boxes and window sizing. Pagos is an
 * observable list of PagoDetalle. Its CollectionChanged handler and a PropertyChanged handler on
 * each line call UpdatePagosFlags, which decides which amounts are visible and fixes hidden ones
 * to the net total. They then call RecalcPagos, which raises change notifications so WPF re-reads
 * the computed getters. Before charging, PagosValidos parses and checks the lines and
 * ConfirmarExcesoDeLimiteCredito asks the operator about credit-limit overruns.
 * ScheduleScrollViewerUpdate batches the height fitting against the monitor work area.
 */
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MySqlConnector;
using sistemaStock.Models;


namespace sistemaStock.Ventanas


{
    public partial class ConfirmarVenta : Window, INotifyPropertyChanged, IConfirmarVentaData
    {
        /// <summary>
        /// A null or zero limit gives false here, while DisponibleCliente, LimiteCreditoTexto and
        /// ExcedeLimiteCredito only test the limit for null.
        /// </summary>
        public bool TieneLimiteCredito => LimiteCreditoCliente is > 0m;

        /// <summary>
        /// Null when the customer has no limit. For example, a limit of 10000 and a balance of 7500
        /// give 2500. A balance already above the limit gives a negative value.
        /// </summary>
        public decimal? DisponibleCliente =>
            LimiteCreditoCliente is { } limite ? limite - SaldoCliente : null;

        /// <summary>
        /// The method name is matched case-insensitively, and one matching line is enough.
        /// </summary>
        public bool UsaCuentaCorriente =>
            Pagos.Any(p => p.Metodo.Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase));

        public bool UsaPagoPoint =>
            Pagos.Any(p => EsMetodoPagoPoint(p.Metodo));

        /// <summary>
        /// Adds every Cuenta Corriente line, so two such lines of 1000 and 500 give 1500. Gives 0
        /// when there are none.
        /// </summary>
        public decimal MontoCuentaCorriente => Pagos
            .Where(p => p.Metodo.Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase))
            .Sum(p => p.Monto);

        public string SaldoClienteTexto => $"Saldo actual: {FormatMonto(SaldoCliente)}";

        public string LimiteCreditoTexto =>
            LimiteCreditoCliente is { } limite
                ? $"Límite: {FormatMonto(limite)}"
                : "Sin límite de crédito";

        public string DisponibleClienteTexto =>
            DisponibleCliente is { } disponible
                ? $"Disponible: {FormatMonto(disponible)}"
                : string.Empty;

        public bool MostrarDisponibleCliente => DisponibleCliente.HasValue;

        /// <summary>
        /// All three conditions must hold. Example: a balance of 8000 plus 3000 on account is
        /// 11000, which is above a limit of 10000, so this is true. Reaching exactly 10000 does not
        /// count as exceeding.
        /// </summary>
        public bool ExcedeLimiteCredito =>
            LimiteCreditoCliente is { } limite
            && UsaCuentaCorriente
            && SaldoCliente + MontoCuentaCorriente > limite;

        /// <summary>
        /// Continuing the example, 11000 - 10000 gives 1000. The null-forgiving access holds
        /// because ExcedeLimiteCredito already required a non-null limit.
        /// </summary>
        public decimal? ExcesoLimiteCredito =>
            ExcedeLimiteCredito
                ? (SaldoCliente + MontoCuentaCorriente) - LimiteCreditoCliente!.Value
                : null;

        /// <summary>
        /// Returns true when there is no overrun or the operator accepts it, and false when the
        /// operator declines, so callers can stop the charge on false.
        /// </summary>
        private bool ConfirmarExcesoDeLimiteCredito()
        {
            if (!ExcedeLimiteCredito)
                return true;

            // The fallback to zero is only for the type; when ExcedeLimiteCredito is true the
            // excess always has a value.
            var exceso = ExcesoLimiteCredito ?? 0m;
            var mensaje =
                "Este cliente supera su límite de crédito.\n\n" +
                $"Saldo actual: {FormatMonto(SaldoCliente)}\n" +
                $"Se fía ahora: {FormatMonto(MontoCuentaCorriente)}\n" +
                $"Límite: {FormatMonto(LimiteCreditoCliente ?? 0m)}\n" +
                $"Excede por: {FormatMonto(exceso)}\n\n" +
                "¿Querés cobrar la venta igual?";

            // No is passed as the default result, so accepting the overrun needs an explicit Yes.
            var autorizado = CustomMessageBox.Show(
                mensaje,
                "Límite de crédito superado",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;

            if (!autorizado)
            {
                // The declined case is logged without the Exceso entry. Amounts use the invariant
                // culture so the log text does not depend on the machine's locale.
                AppLog.Advertencia(
                    "Ventas",
                    "CobroExcedeLimiteCredito",
                    "El usuario canceló el cobro porque el cliente supera su límite de crédito.",
                    resultado: "CANCELADO",
                    entidad: "Cliente",
                    entidadId: ClienteSeleccionado?.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["Limite"] = (LimiteCreditoCliente ?? 0m).ToString(CultureInfo.InvariantCulture),
                        ["Saldo"] = SaldoCliente.ToString(CultureInfo.InvariantCulture),
                        ["MontoFiado"] = MontoCuentaCorriente.ToString(CultureInfo.InvariantCulture),
                    });
                // A false return tells the caller not to complete the sale.
                return false;
            }

            // The accepted overrun is also logged, this time including the computed excess.
            AppLog.Advertencia(
                "Ventas",
                "CobroExcedeLimiteCredito",
                "El usuario confirmó cobrar una venta que supera el límite de crédito del cliente.",
                resultado: "AUTORIZADO",
                entidad: "Cliente",
                entidadId: ClienteSeleccionado?.Id.ToString(CultureInfo.InvariantCulture),
                extra: new Dictionary<string, string>
                {
                    ["Limite"] = (LimiteCreditoCliente ?? 0m).ToString(CultureInfo.InvariantCulture),
                    ["Saldo"] = SaldoCliente.ToString(CultureInfo.InvariantCulture),
                    ["MontoFiado"] = MontoCuentaCorriente.ToString(CultureInfo.InvariantCulture),
                    ["Exceso"] = exceso.ToString(CultureInfo.InvariantCulture),
                });

            return true;
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal separator is always a dot, unlike the
        /// formatted text below.
        /// </summary>
        public string MontoPagadoText => MontoPagado.ToString(CultureInfo.InvariantCulture);

        public string MontoPagadoFormateado => FormatMonto(MontoPagado);

        /// <summary>
        /// Uses the same total as the display currency chosen for formatting.
        /// </summary>
        private decimal TotalEnMoneda => GetTotalInDisplayCurrency();

        /// <summary>
        /// Change is only computed for a single cash line. Split payments or a non-cash method
        /// always give 0.
        /// </summary>
        private decimal VueltoCalc
        {
            get
            {
                if (Pagos.Count != 1 || !Pagos[0].Metodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase))
                    return 0m;
                // Example: a net total of 9500 and 10000 paid gives 500. Underpaying gives a
                // negative value, which TieneVuelto filters out.
                return MontoPagado - TotalNetoEnMoneda;
            }
        }

        public decimal Vuelto => VueltoCalc;
        public string VueltoFormateado => FormatMonto(VueltoCalc);
        /// <summary>
        /// The 0.001 threshold hides negative values and tiny rounding remainders.
        /// </summary>
        public bool TieneVuelto => VueltoCalc > 0.001m;

        /// <summary>
        /// Stores the lines as a JSON array of objects with Metodo and Monto, one element per
        /// payment line, in list order.
        /// </summary>
        public string MetodoPagoDb => JsonSerializer.Serialize(Pagos.Select(p => new { Metodo = p.Metodo, Monto = p.Monto }));

        /// <summary>
        /// USD amounts use the display culture's number format followed by " USD". Any other
        /// currency id falls back to the es-AR currency format.
        /// </summary>
        private string FormatMonto(decimal monto)
        {
            if (_monedaId == "USD")
                return FormatNumberClean(monto, DisplayCurrencyCulture) + " USD";
            return monto.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
        }

        /// <summary>
        /// Formats with two decimals and then drops a trailing all-zero fraction. In a culture
        /// using a dot as separator, 1234 becomes "1,234.00" and then "1,234", while 1234.5 stays
        /// "1,234.50".
        /// </summary>
        private static string FormatNumberClean(decimal monto, CultureInfo culture)
        {
            var s = monto.ToString("N2", culture);
            var zeroSuffix = culture.NumberFormat.NumberDecimalSeparator + "00";
            if (s.EndsWith(zeroSuffix, StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - zeroSuffix.Length);
            }

            return s;
        }

        private void Pagos_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // New lines are hooked and removed ones unhooked, so a deleted line no longer triggers
            // recalculation.
            if (e.NewItems != null) foreach (PagoDetalle p in e.NewItems) p.PropertyChanged += Pago_PropertyChanged;
            if (e.OldItems != null) foreach (PagoDetalle p in e.OldItems) p.PropertyChanged -= Pago_PropertyChanged;
            // Flags go first because they can overwrite amounts, and the notifications must see
            // the final values.
            UpdatePagosFlags();
            RecalcPagos();
        }

        /// <summary>
        /// Only Monto and Metodo changes matter. A method change also needs the flags again,
        /// because ShowMonto depends on whether the line is cash.
        /// </summary>
        private void Pago_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Monto" || e.PropertyName == "Metodo")
                RecalcPagos();

            if (e.PropertyName == "Metodo")
            {
                UpdatePagosFlags();
                RecalcPagos();
                // Choosing Cuenta Corriente turns on customer identification, because PagosValidos
                // rejects account sales without a real customer.
                if (sender is PagoDetalle pago &&
                    pago.Metodo.Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase) &&
                    !IdentificarClienteNoFiscal)
                {
                    IdentificarClienteNoFiscal = true;
                }
            }
            else if (e.PropertyName == "Monto") RecalcPagos();
        }

        /// <summary>
        /// The first line can never be removed. An amount is hidden only for a single non-cash
        /// line, and that line is set to the full net total. For example, a single card line with a
        /// total of 9500 gets Monto 9500 and MontoText "9500". A single cash line stays editable so
        /// change can be entered.
        /// </summary>
        private void UpdatePagosFlags()
        {
            var multi = Pagos.Count > 1;
            for (int i = 0; i < Pagos.Count; i++)
            {
                var p = Pagos[i];
                p.IsFirst = (i == 0);
                p.ShowRemove = (i > 0);
                p.ShowMonto = multi || p.Metodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase);
                if (!p.ShowMonto)
                {
                    p.Monto = TotalNetoEnMoneda;
                    p.MontoText = TotalNetoEnMoneda.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Computes nothing itself; the listed properties are computed getters, so raising their
        /// names is what refreshes the bindings.
        /// </summary>
        private void RecalcPagos()
        {
            OnProp(nameof(MetodoPago)); OnProp(nameof(PagosDetalle));
            OnProp(nameof(MontoPagado)); OnProp(nameof(MontoPagadoText));
            OnProp(nameof(MontoPagadoFormateado));
            OnProp(nameof(Vuelto)); OnProp(nameof(VueltoFormateado)); OnProp(nameof(TieneVuelto));
            OnProp(nameof(MontoPendiente)); OnProp(nameof(MontoPendienteFormateado)); OnProp(nameof(TienePendiente));
            OnProp(nameof(UsaPagoPoint));
            OnProp(nameof(UsaPagoQr));
            OnProp(nameof(UsaCuentaCorriente));
            OnProp(nameof(MontoCuentaCorriente));
            OnProp(nameof(SaldoCliente));
            OnProp(nameof(LimiteCreditoCliente));
            OnProp(nameof(TieneLimiteCredito));
            OnProp(nameof(DisponibleCliente));
            OnProp(nameof(MostrarDisponibleCliente));
            OnProp(nameof(SaldoClienteTexto));
            OnProp(nameof(LimiteCreditoTexto));
            OnProp(nameof(DisponibleClienteTexto));
            OnProp(nameof(ExcedeLimiteCredito));
            OnProp(nameof(ExcesoLimiteCredito));
        }

        private void AddPago_Click(object sender, RoutedEventArgs e)
        {
            // A new line starts at zero with the first configured method, or the helper's default
            // when none are configured. Adding it makes the list multi-line, so every amount
            // becomes editable.
            var metodo = MetodosPago.FirstOrDefault() ?? PaymentMethodsSettingsHelper.GetDefaultPaymentMethod();
            Pagos.Add(new PagoDetalle { Metodo = metodo, Monto = 0m, MontoText = "0" });
        }

        private void RemovePago_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's DataContext is the row's PagoDetalle; removal also unhooks its
            // handler through CollectionChanged.
            if (sender is FrameworkElement fe && fe.DataContext is PagoDetalle p) Pagos.Remove(p);
        }

        /// <summary>
        /// Returns a notice only for a QR method whose offer is not ready. Non-QR methods, and QR
        /// when ready, get null.
        /// </summary>
        internal string? AvisoMetodoNoDisponible(string? metodo)
        {
            if (!MpQrCheckoutRules.EsMetodoPagoQr(metodo) || _ofertaQr.Ready)
                return null;
            return _ofertaQr.Notice;
        }

        private void Metodo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                if (AvisoMetodoNoDisponible(combo.SelectedItem as string) is { } aviso)
                {
                    // Reverts to the previously selected non-QR method, or else the first non-QR
                    // configured method.
                    var revertMethod = e.RemovedItems.OfType<string>()
                        .FirstOrDefault(m => !MpQrCheckoutRules.EsMetodoPagoQr(m))
                        ?? MetodosPago.FirstOrDefault(m => !MpQrCheckoutRules.EsMetodoPagoQr(m));
                    // Setting SelectedItem raises this handler again with a non-QR value, and that
                    // nested call updates flags and notifications. So the outer call just returns.
                    combo.SelectedItem = revertMethod;
                    CustomMessageBox.Show(aviso, "QR de Mercado Pago", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            UpdatePagosFlags();
            RecalcPagos();
        }

        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes to the certificate path or password affect the lookup availability.
            if (e.PropertyName == "RutaCertificadoPfx" || e.PropertyName == "PasswordCertificado")
            {
                // Runs the tooltip and notification updates on the window's dispatcher thread,
                // which WPF requires for touching its controls.
                Dispatcher.Invoke(() =>
                {
                    OcultarTooltipCuit();
                    OnProp(nameof(DebeMostrarAvisoCertificadoArca));
                    OnProp(nameof(DebeMostrarIconoCertificadoArca));
                    OnProp(nameof(PuedeMostrarBusquedaAfip));
                    OnProp(nameof(PuedeUsarBusquedaAfip));
                });
            }
        }

        private Cliente? ObtenerClienteNuevo()
        {
            // Returns the entry whose Id is -1, or null when the list has none.
            return ClientesDisponibles.FirstOrDefault(c => c.Id == -1);
        }

        private void DocumentoTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Evita que el tooltip aparezca cuando el texto cambia desde código.
            // Solo reacciona a tipeo real del operador.
            if (!textBox.IsKeyboardFocused)
            {
                OcultarTooltipCuit();
                return;
            }

            // Separators are ignored in the count, so "20-12345678-9" counts as 11 digits.
            var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
            // Para DNI bastan 8 dígitos; para CUIT se usa CUIT_AUTOCOMPLETE_DIGITS.
            var digitsNecesarios = textBox == TxtDniReceptor ? 8 : CUIT_AUTOCOMPLETE_DIGITS;

            // Below the digit threshold, or when lookup is unavailable, the hint is closed
            // instead.
            if (PuedeMostrarBusquedaAfip && digits.Length >= digitsNecesarios)
            {
                MostrarTooltipCuit(textBox);
            }
            else
            {
                OcultarTooltipCuit();
            }
        }

        private void DocumentoTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key handled stops Enter from routing further once the lookup has been
            // started here.
            e.Handled = true;
            OcultarTooltipCuit();
            LanzarBusquedaConstancia();
        }

        private void DocumentoTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only a hint already flagged as shown gets re-targeted. EnsureCuitTooltip attaches it
            // to the box but does not open it.
            if (!_cuitTooltipShown || !PuedeMostrarBusquedaAfip)
            {
                return;
            }

            if (sender is TextBox textBox)
            {
                EnsureCuitTooltip(textBox);
            }
        }

        private void DocumentoTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box resets the hint, so typing in it again can show it anew.
            OcultarTooltipCuit();
        }

        private void MostrarTooltipCuit(TextBox target)
        {
            if (!PuedeMostrarBusquedaAfip)
            {
                return;
            }

            // Skipping the same box keeps each keystroke from restarting the five-second
            // countdown.
            if (_cuitTooltipShown && _documentoTooltipTarget == target)
            {
                return;
            }

            EnsureCuitTooltip(target);

            if (_cuitTooltip == null)
            {
                return;
            }

            _cuitTooltip.IsOpen = true;
            _cuitTooltipShown = true;
            // Stop then Start restarts the countdown from zero.
            _cuitTooltipTimer?.Stop();
            _cuitTooltipTimer?.Start();
        }

        private void OcultarTooltipCuit()
        {
            _cuitTooltipTimer?.Stop();

            if (_cuitTooltip != null)
            {
                _cuitTooltip.IsOpen = false;
            }

            // Clearing the flag and target is what lets the next qualifying keystroke reopen the
            // hint.
            _cuitTooltipShown = false;
            _documentoTooltipTarget = null;
        }

        /// <summary>
        /// One ToolTip and one timer are created on first use and reused afterwards; later calls
        /// only move the tooltip to the new box. The Tick handler is therefore attached only once.
        /// </summary>
        private void EnsureCuitTooltip(TextBox target)
        {
            if (_cuitTooltip != null)
            {
                _cuitTooltip.PlacementTarget = target;
                _documentoTooltipTarget = target;
            }
            else
            {
                _documentoTooltipTarget = target;
                _cuitTooltip = new ToolTip
                {
                    Content = "Presione ENTER para autocompletar los datos con ARCA",
                    Placement = PlacementMode.Bottom,
                    PlacementTarget = target,
                    StaysOpen = false
                };

                _cuitTooltipTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _cuitTooltipTimer.Tick += CuitTooltipTimer_Tick;
            }

            // The delay and duration are set on each target box every time, because the shared
            // tooltip may move between boxes.
            ToolTipService.SetInitialShowDelay(target, 0);
            ToolTipService.SetShowDuration(target, (int)TimeSpan.FromSeconds(5).TotalMilliseconds);
        }

        /// <summary>
        /// Closes the hint but leaves _cuitTooltipShown and the target set, so more typing in the
        /// same box does not reopen it until OcultarTooltipCuit resets them.
        /// </summary>
        private void CuitTooltipTimer_Tick(object? sender, EventArgs e)
        {
            _cuitTooltipTimer?.Stop();
            if (_cuitTooltip != null)
            {
                _cuitTooltip.IsOpen = false;
            }
        }

        private void LanzarBusquedaConstancia()
        {
            // The fiscal button is checked first. A button that is hidden or disabled is never
            // clicked.
            Button? target = null;

            // Preferir el botón visible y habilitado del documento activo.
            if (BtnBuscarConstanciaFiscal.Visibility == Visibility.Visible && BtnBuscarConstanciaFiscal.IsEnabled)
            {
                target = BtnBuscarConstanciaFiscal;
            }
            else if (BtnBuscarConstanciaNoFiscal.Visibility == Visibility.Visible && BtnBuscarConstanciaNoFiscal.IsEnabled)
            {
                target = BtnBuscarConstanciaNoFiscal;
            }

            if (target != null)
            {
                // Raising ClickEvent runs the button's own Click handlers as a real press would.
                target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                return;
            }

            // Fallback: llamar directamente el handler de búsqueda.
            BuscarConstancia_Click(this, new RoutedEventArgs());
        }

        private void ScheduleScrollViewerUpdate()
        {
            // The pending flag merges repeated requests into one deferred pass.
            if (_scrollViewerUpdatePending)
            {
                return;
            }

            _scrollViewerUpdatePending = true;
            // Background priority runs after pending layout and render work, so ActualHeight and
            // the row heights are current when read.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _scrollViewerUpdatePending = false;
                UpdateWindowHeightConstraints();
                // Always false here, so EnsureVisible only expands the window when it is taller
                // than the work area.
                bool expandToWorkAreaHeight = false;
                UpdateScrollViewerMaxHeight();
                EnsureVisibleIfVerticalOverflow(expandToWorkAreaHeight);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Mantiene alto mínimo usable sin superar el área de trabajo del monitor.
        /// El área de trabajo se obtiene en DIPs para compararla con Width/Height de WPF.
        /// </summary>
        private void UpdateWindowHeightConstraints()
        {
            // Se consulta el área de trabajo del monitor donde está/aparecerá el cobro.
            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            // An unmeasured work area leaves the constraints unchanged.
            if (workArea.Height <= 0)
            {
                return;
            }

            // For a work area 1040 DIPs high, the maximum is 1040 minus the safety margin.
            var maxAllowedHeight = workArea.Height - WindowVerticalSafetyMargin;
            if (maxAllowedHeight <= 0)
            {
                return;
            }

            // Se respeta el MinHeight declarado solo hasta el límite físico disponible
            // para que la ventana no aparezca fuera de pantalla.
            if (MinHeight > maxAllowedHeight)
            {
                MinHeight = maxAllowedHeight;
            }

            // Reaplica el máximo cuando cambia el monitor o la escala DPI.
            if (double.IsNaN(MaxHeight) || MaxHeight <= 0 || Math.Abs(MaxHeight - maxAllowedHeight) > 0.5)
            {
                MaxHeight = maxAllowedHeight;
            }

            // Si ya quedó demasiado alta, se ajusta al máximo.
            if (ActualHeight > MaxHeight + 0.5)
            {
                Height = MaxHeight;
            }
        }

        /// <summary>
        /// Recoloca la ventana solo si realmente excede el área de trabajo.
        /// Esto evita "saltos" visuales al primer Show cuando WPF todavía está estabilizando layout/DPI.
        /// </summary>
        private void EnsureVisibleIfVerticalOverflow(bool expandToWorkAreaHeight)
        {
            // Before loading, Top and ActualHeight are not yet meaningful.
            if (!IsLoaded)
            {
                return;
            }

            // Área de trabajo del monitor actual, en DIPs.
            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workArea.Width <= 0 || workArea.Height <= 0)
            {
                return;
            }

            // Falls back to an explicit Height before the first layout. An automatic (NaN) Height
            // gives 0, and the method returns.
            var measuredHeight = ActualHeight > 0
                ? ActualHeight
                : (!double.IsNaN(Height) && Height > 0 ? Height : 0);

            if (measuredHeight <= 0)
            {
                return;
            }

            // Detecta desbordes verticales, incluyendo ventanas aún mayores que el área de trabajo.
            var exceedsHeight = measuredHeight > workArea.Height + 1.5;
            var beyondTop = Top < workArea.Top - 1.5;
            var beyondBottom = Top + measuredHeight > workArea.Bottom + 1.5;

            if (!exceedsHeight && !beyondTop && !beyondBottom)
            {
                return;
            }

            // Moving or resizing can change the height, so the scroll area is sized again
            // afterwards.
            WindowWorkAreaHelper.EnsureVisible(this, expandToWorkAreaHeight || exceedsHeight);
            UpdateScrollViewerMaxHeight();
        }

        private void UpdateScrollViewerMaxHeight()
        {
            if (ContentScrollViewer == null || FooterButtonsPanel == null || LayoutRoot == null)
            {
                return;
            }

            // The height comes from ActualHeight, then an explicit Height, then MaxHeight.
            var windowHeight = ActualHeight > 0 ? ActualHeight : (!double.IsNaN(Height) && Height > 0 ? Height : MaxHeight);
            if (windowHeight <= 0)
            {
                return;
            }

            if (MaxHeight > 0 && windowHeight > MaxHeight)
            {
                Height = MaxHeight;
                windowHeight = MaxHeight;
            }

            var availableForScrollViewer = GetAvailableScrollViewerHeight(windowHeight);
            if (double.IsNaN(availableForScrollViewer) || double.IsInfinity(availableForScrollViewer))
            {
                return;
            }

            // A 150 DIP floor keeps the content area usable even when the fixed rows take most of
            // the window, or when the helper returned 0.
            if (availableForScrollViewer < 150)
            {
                availableForScrollViewer = 150;
            }

            ContentScrollViewer.MaxHeight = availableForScrollViewer;

            // After a resize the open hint is re-attached to its box so its placement follows the
            // new layout.
            if (_documentoTooltipTarget != null && _cuitTooltipShown)
            {
                EnsureCuitTooltip(_documentoTooltipTarget);
            }
        }

        /// <summary>
        /// Rows 0, 1 and 3 are fixed in height, and whatever remains goes to the scrollable row 2.
        /// Returns 0 when the grid has fewer than four rows.
        /// </summary>
        private double GetAvailableScrollViewerHeight(double windowHeight)
        {
            if (LayoutRoot == null || LayoutRoot.RowDefinitions.Count < 4 || windowHeight <= 0)
            {
                return 0;
            }

            var margin = LayoutRoot.Margin;
            var verticalMargins = margin.Top + margin.Bottom;

            // The chrome is measured when LayoutRoot has been laid out. Otherwise it is estimated
            // as the caption plus two resize borders.
            var chromeHeight = LayoutRoot.ActualHeight > 0
                ? Math.Max(0, windowHeight - LayoutRoot.ActualHeight - verticalMargins)
                : SystemParameters.WindowCaptionHeight + SystemParameters.ResizeFrameHorizontalBorderHeight * 2;

            var layoutHeight = windowHeight - chromeHeight - verticalMargins;

            var headerHeight = LayoutRoot.RowDefinitions[0].ActualHeight;
            var totalHeight = LayoutRoot.RowDefinitions[1].ActualHeight;
            var footerButtonsHeight = LayoutRoot.RowDefinitions[3].ActualHeight;

            var fixedHeight = headerHeight + totalHeight + footerButtonsHeight;

            // Example: a window of 800 with LayoutRoot at 760 and margins of 10 and 10 gives
            // chrome 20 and a layout height of 760. Rows of 60, 80 and 70 then leave 550.
            return layoutHeight - fixedHeight;
        }

        /// <summary>
        /// Parsea los importes de los pagos (escribe Monto desde MontoText).
        /// Los inválidos muestran error y el cobro no avanza.
        /// </summary>
        private bool ValidarImportesPagos()
        {
            // Stops at the first invalid line. A negative amount counts as invalid.
            foreach (var pago in Pagos)
            {
                if (!NumberParsingHelper.TryParseDecimalFlexible(pago.MontoText, out var monto) || monto < 0m)
                {
                    ShowFieldError("Cada importe de pago debe ser un número válido mayor o igual a cero.", PagosControl);
                    return false;
                }

                // The parsed text wins: MontoText "1500" with Monto 0 sets Monto to 1500.
                // Differences within 0.001 are left as they are.
                if (Math.Abs(pago.Monto - monto) > 0.001m)
                    pago.Monto = monto;
            }

            return true;
        }

        /// <summary>
        /// The checks run in this order: parse the amounts, pin a single non-cash line to the
        /// total, apply the Point rules, check that the total is covered, then check for
        /// overpayment. validarCliente false skips the customer requirement for account sales.
        /// </summary>
        private bool PagosValidos(bool validarCliente = true)
        {
            var sw = Stopwatch.StartNew();
            if (!ValidarImportesPagos())
            {
                sw.Stop();
                return false;
            }

            if (Pagos.Count == 1 && !Pagos[0].Metodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase))
            {
                // A single non-cash line always charges exactly the net total, whatever was typed.
                var totalProp = TotalNetoEnMoneda;
                if (Math.Abs(Pagos[0].Monto - totalProp) > 0.001m)
                {
                    Pagos[0].Monto = totalProp;
                    Pagos[0].MontoText = totalProp.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Reglas de Mercado Pago Point.
            var errorPago = ValidarPagosPoint(PagosParaCobro, TotalNetoEnMoneda, MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay));
            if (errorPago != null)
            {
                sw.Stop();
                ShowFieldError(errorPago, PagosControl);
                return false;
            }

            // The 0.001 tolerance absorbs rounding, so 9499.9995 against 9500 still passes.
            if (MontoPagado < TotalNetoEnMoneda - 0.001m)
            {
                sw.Stop();
                ShowFieldError("Los pagos no cubren el total. Resta pagar " + MontoPendienteFormateado + ".", PagosControl);
                return false;
            }

            // Split payments may not exceed the total, since only a single cash line produces
            // change.
            if (Pagos.Count > 1 && MontoPagado > TotalNetoEnMoneda + 0.001m)
            {
                sw.Stop();
                ShowFieldError("La suma de los pagos supera el total a cobrar. Revisá los importes de cada método.", PagosControl);
                return false;
            }

            if (Pagos.Count == 1 && !Pagos[0].Metodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase) && MontoPagado > TotalNetoEnMoneda + 0.001m)
            {
                sw.Stop();
                ShowFieldError("El importe ingresado supera el total a cobrar.", PagosControl);
                return false;
            }

            if (validarCliente && Pagos.Any(p => p.Metodo.Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase)))
            {
                // An Id of zero or below, including the -1 entry, is rejected for Cuenta
                // Corriente.
                if (ClienteSeleccionado == null || ClienteSeleccionado.Id <= 0)
                {
                    sw.Stop();
                    MostrarAvisoClienteCuentaCorrienteRequerido();
                    return false;
                }
            }

            sw.Stop();
            return true;
        }

        /// <summary>
        /// Reglas de Point independientes de UI: a lo sumo un cobro Point e importe > 0,
        /// además de las validaciones de líneas de Mercado Pago.
        /// </summary>
        internal static string? ValidarPagosPoint(
            IReadOnlyList<(string Metodo, decimal Monto)> pagos,
            decimal totalNeto,
            string monedaQr = "ARS")
        {
            // Counts Point lines first, so two of them fail before any Mercado Pago line rule
            // runs.
            var cantidadPoint = pagos.Count(p => EsMetodoPagoPoint(p.Metodo));
            if (cantidadPoint > 1)
                return "Sólo se admite un cobro con Mercado Pago Point por venta.";

            var mpError = MpQrCheckoutRules.ValidateMercadoPagoLines(pagos, MetodoPagoPoint, monedaQr);
            if (mpError != null)
                return mpError;

            // Without Point lines, only the Mercado Pago line rules apply.
            if (cantidadPoint == 0)
                return null;

            var importePoint = pagos
                .Where(p => EsMetodoPagoPoint(p.Metodo))
                .Sum(p => p.Monto);
            // The amounts of the Point lines are added up. A single Point line of 0 therefore
            // fails with this message.
            if (importePoint <= 0)
                return "El importe de Mercado Pago Point debe ser mayor a cero.";

            return null;
        }

        /// <summary>
        /// A null value becomes an empty string. "20-1234-5" becomes "2012345".
        /// </summary>
        private static string SoloDigitos(string? valor) =>
            new((valor ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
