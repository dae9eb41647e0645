/*
 * Computes a sale adjustment in pesos, either from a typed amount or percentage or from a selected
 * credit note, and exposes it through Ajuste and NotaCreditoSeleccionada once DialogResult is set
 * to true. The constructor normalizes the currency and rate, picks the initial mode, and starts
 * loading credit notes without awaiting them; the load's finally block clears the loading flag and
 * refreshes the preview. Every text, radio or selection change goes through ActualizarResumen,
 * which previews the new total and any error, while Aceptar_Click repeats the same calculation and
 * checks before closing. Amounts are kept in pesos internally, and USD values are derived by
 * multiplying or dividing by _saleRate, rounding to two decimals, with overflow-guarded helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

/// <summary>
/// Ventana que permite ingresar un ajuste (descuento, recargo o saldo a favor de una nota de crédito) calculado sobre el total de la venta.
/// </summary>
public partial class AjusteVentana : Window
{
    /// <summary>
    /// Sale total in pesos; every computed adjustment is expressed against this value, whatever the
    /// sale currency.
    /// </summary>
    private readonly decimal _totalActualArs;
    /// <summary>
    /// Only used for display; for non-USD sales it mirrors the peso total, so the sale-currency
    /// total passed in is ignored.
    /// </summary>
    private readonly decimal _totalActualMonedaVenta;
    private readonly string _saleCurrency;
    /// <summary>
    /// Pesos per unit of sale currency, normalized to 1 when zero or negative so later conversions
    /// do not divide by zero.
    /// </summary>
    private readonly decimal _saleRate;
    private static readonly CultureInfo ArsCulture = CultureInfo.GetCultureInfo("es-AR");
    /// <summary>
    /// Set only when loading credit notes throws; it replaces the generic "no notes" message in the
    /// preview.
    /// </summary>
    private string? _errorCargaNotasCredito;

    public AjusteVentana(decimal totalActualArs, decimal totalActualEnMonedaVenta, string saleCurrency, decimal saleRate)
    {
        InitializeComponent();

        // A blank currency defaults to "ARS", and upper-casing makes the later comparisons against
        // "USD" exact.
        _saleCurrency = string.IsNullOrWhiteSpace(saleCurrency) ? "ARS" : saleCurrency.ToUpperInvariant();
        _saleRate = saleRate <= 0m ? 1m : saleRate;
        _totalActualArs = totalActualArs;
        _totalActualMonedaVenta = _saleCurrency == "USD" ? totalActualEnMonedaVenta : totalActualArs;

        // With a zero or negative total, discount and surcharge are disabled and credit-note mode
        // is forced.
        if (_totalActualArs <= 0m)
        {
            rbNotaCredito.IsChecked = true;
            rbDescuento.IsEnabled = false;
            rbRecargo.IsEnabled = false;
        }

        ConfigurarTextos();
        ActualizarResumen();

        // Fire-and-forget load: every exception is caught inside, and until it finishes
        // _notasCreditoCargando keeps the credit-note preview showing only the current total.
        _ = CargarNotasCreditoAsync();

        // Focus is requested on both events; each request is deferred through the dispatcher at
        // Input priority so it runs after the window is laid out.
        Loaded += (_, _) => EnfocarCampoInicial();
        ContentRendered += (_, _) => EnfocarCampoInicial();
    }

    /// <summary>
    /// Signed amount in pesos: negative for a discount or credit note, positive for a surcharge,
    /// zero until the user accepts.
    /// </summary>
    public decimal Ajuste { get; private set; }

    /// <summary>
    /// Derived only from the sign of Ajuste, so it is false for both discounts and credit notes.
    /// </summary>
    public bool EsRecargo => Ajuste > 0m;

    public Models.NotaAfip? NotaCreditoSeleccionada { get; private set; }

    public bool EsSaldoAFavor => NotaCreditoSeleccionada != null;

    private void EnfocarCampoInicial()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_totalActualArs <= 0m)
            {
                autocompleteNC.Focus();
                Keyboard.Focus(autocompleteNC);
            }
            else
            {
                txtValor.Focus();
                Keyboard.Focus(txtValor);
                txtValor.SelectAll();
                txtValor.CaretIndex = txtValor.Text.Length;
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Fetches available credit notes from the registered database helper, wraps each one for
    /// display and preselects the first; on any failure both lists are emptied and an error text is
    /// stored.
    /// </summary>
    private async Task CargarNotasCreditoAsync()
    {
        try
        {
            var dbHelper = App.ServiceProvider.GetRequiredService<Helpers.IDatabaseHelper>();
            var notas = await dbHelper.GetNotasCreditoDisponiblesAsync();
            _notasDisponibles = notas;
            _notasCompletas = notas.Select(n => new NotaCreditoItem(n)).ToList();

            autocompleteNC.SetItemsWithoutFiltering(_notasCompletas);

            if (_notasCompletas.Count > 0)
            {
                autocompleteNC.SelectedItem = _notasCompletas[0];
            }
        }
        catch (Exception)
        {
            _errorCargaNotasCredito = "No se pudieron cargar las notas de crédito.";
            _notasDisponibles = new List<Models.NotaAfip>();
            _notasCompletas = new List<NotaCreditoItem>();
        }
        finally
        {
            // Runs on success and on failure, so the preview always leaves its loading state and
            // shows the preselected note or the error.
            _notasCreditoCargando = false;
            ActualizarResumen();
        }
    }

    /// <summary>
    /// The raw list drives the "no notes" check, while the wrapped list is what the autocomplete
    /// displays and returns as SelectedItem.
    /// </summary>
    private List<Models.NotaAfip> _notasDisponibles = new List<Models.NotaAfip>();
    private List<NotaCreditoItem> _notasCompletas = new List<NotaCreditoItem>();
    /// <summary>
    /// Starts true so the credit-note preview does not report "no notes" before the load has
    /// finished.
    /// </summary>
    private bool _notasCreditoCargando = true;

    /// <summary>
    /// Sets the currency-dependent labels; txtDetalle is overwritten afterwards by each preview
    /// refresh.
    /// </summary>
    private void ConfigurarTextos()
    {
        lblValorTitulo.Text = _saleCurrency == "USD"
            ? "Importe en USD o porcentaje (%):"
            : "Importe o porcentaje (%):";

        lblHintMoneda.Text = _saleCurrency == "USD"
            ? "Podés ingresar un importe en dólares (ej.: 1000) o un porcentaje (ej.: 15%)."
            : "Podés ingresar un importe en pesos argentinos (ej.: 1000) o un porcentaje (ej.: 15%).";

        txtDetalle.Text = $"Aplicando descuento general ({DisplayCurrencyLabel})";
    }

    private void TxtValor_TextChanged(object sender, TextChangedEventArgs e)
    {
        ActualizarResumen();
    }

    /// <summary>
    /// Shared by the three radio buttons; it refreshes the preview, moves focus to the value box
    /// and swaps the visible panel.
    /// </summary>
    private void TipoAjuste_Checked(object sender, RoutedEventArgs e)
    {
        ActualizarResumen();

        // These null checks let the handler run before every named control has been created.
        if (txtValor == null)
            return;

        txtValor.Dispatcher.BeginInvoke(new Action(() =>
        {
            txtValor.Focus();
            txtValor.SelectAll();
        }));

        if (pnlNotaCredito != null && pnlValorManual != null)
        {
            var esNotaCredito = TipoSeleccionado == TipoAjuste.NotaCredito;
            pnlNotaCredito.Visibility = esNotaCredito ? Visibility.Visible : Visibility.Collapsed;
            pnlValorManual.Visibility = esNotaCredito ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void AutocompleteNC_SelectionChanged(object? sender, EventArgs e)
    {
        ActualizarResumen();
    }

    /// <summary>
    /// Checked in order Recargo, then NotaCredito, so Descuento is the fallback even when no radio
    /// is checked.
    /// </summary>
    private TipoAjuste TipoSeleccionado
    {
        get
        {
            if (rbRecargo?.IsChecked == true)
                return TipoAjuste.Recargo;
            if (rbNotaCredito?.IsChecked == true)
                return TipoAjuste.NotaCredito;
            return TipoAjuste.Descuento;
        }
    }

    /// <summary>
    /// Returns early while controls are still null, delegates credit-note mode, and otherwise
    /// parses the value box to preview the new total.
    /// </summary>
    private void ActualizarResumen()
    {
        if (txtValor == null || lblError == null || txtResumen == null || txtDetalle == null)
            return;

        if (TipoSeleccionado == TipoAjuste.NotaCredito)
        {
            ActualizarResumenNotaCredito();
            return;
        }

        txtDetalle.Text = TipoSeleccionado == TipoAjuste.Descuento
            ? $"Aplicando descuento general ({DisplayCurrencyLabel})"
            : $"Aplicando recargo general ({DisplayCurrencyLabel})";

        // Empty input is not an error; the preview just shows the current total.
        var text = txtValor.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            lblError.Text = string.Empty;
            txtResumen.Text = $"Total actual: {FormatTotalActual()}";
            return;
        }

        if (TryCalcularAjuste(text, out decimal ajusteArs, out bool esPorcentaje, out decimal valorIngresado, out string errorMessage))
        {
            lblError.Text = string.Empty;

            var prefix = TipoSeleccionado == TipoAjuste.Descuento ? "descuento" : "recargo";
            string ajusteDetalle = _saleCurrency == "USD"
                ? $"{FormatEnMonedaVenta(ajusteArs)} — {FormatEnPesos(ajusteArs)}"
                : FormatEnPesos(ajusteArs);

            string ajustePresentacion = esPorcentaje
                ? $"{valorIngresado:N2}% ({ajusteDetalle})"
                : ajusteDetalle;

            // Example: total 10000 ARS, discount "15%" gives ajusteArs -1500 and a preview total
            // of 8500.
            var totalConAjuste = _totalActualArs + ajusteArs;
            string totalConPresentacion = FormatResumenTotal(totalConAjuste);

            txtResumen.Text = $"Total con {prefix}: {totalConPresentacion} — Ajuste: {ajustePresentacion}";
        }
        else
        {
            lblError.Text = string.IsNullOrEmpty(errorMessage) ? "Valor inválido" : errorMessage;
            txtResumen.Text = $"Total actual: {FormatTotalActual()}";
        }
    }

    /// <summary>
    /// Preview for credit-note mode: converts the selected note to pesos, rejects notes above the
    /// sale total and shows the reduced total.
    /// </summary>
    private void ActualizarResumenNotaCredito()
    {
        txtDetalle.Text = "Aplicando saldo a favor (Nota de crédito)";

        if (_notasCreditoCargando)
        {
            lblErrorNC.Text = string.Empty;
            txtResumen.Text = $"Total actual: {FormatTotalActual()}";
            return;
        }

        if (autocompleteNC?.SelectedItem is not NotaCreditoItem selectedItem)
        {
            // With no notes loaded, the load error takes precedence over the generic message; with
            // notes present it prompts for a selection.
            lblErrorNC.Text = _notasDisponibles.Count == 0
                ? _errorCargaNotasCredito ?? "No hay notas de crédito disponibles."
                : "Seleccionó una nota de crédito.";
            txtResumen.Text = $"Total actual: {FormatTotalActual()}";
            return;
        }

        Models.NotaAfip nota = selectedItem.Nota;

        // Convertir el total de la NC de su moneda original a pesos
        decimal montoNcArs = ConvertNotaTotalToArs(nota);

        // Mostrar en la moneda de venta actual si es USD
        decimal montoNcEnMonedaVenta = ConvertArsToSaleOrArs(montoNcArs);
        string montoNcDisplay = _saleCurrency == "USD"
            ? $"{montoNcEnMonedaVenta:N2} USD — {FormatEnPesos(montoNcArs)}"
            : FormatEnPesos(montoNcArs);

        // Validar que la NC no supere el total de la venta
        if (_totalActualArs > 0m && montoNcArs > _totalActualArs)
        {
            lblErrorNC.Text = $"El monto de la NC ({montoNcDisplay}) excede el total de la venta ({FormatTotalActual()}).";
            txtResumen.Text = $"Total actual: {FormatTotalActual()}";
            return;
        }

        lblErrorNC.Text = string.Empty;

        // Example: total 10000 ARS and a 4000 ARS note give a preview total of 6000.
        decimal totalConNC = _totalActualArs - montoNcArs;
        string totalPresentacion = FormatResumenTotal(totalConNC);

        txtResumen.Text = $"Total con saldo a favor: {totalPresentacion} — Saldo a favor: -{montoNcDisplay}";
    }

    /// <summary>
    /// Only notes whose display code is USD are converted; all others are taken as pesos. A USD
    /// note uses the sale rate in USD sales and otherwise its own quotation, falling back to 1.
    /// Example: a 100 USD note at 1000 gives 100000 ARS; on overflow the unconverted total is
    /// returned.
    /// </summary>
    private decimal ConvertNotaTotalToArs(Models.NotaAfip nota)
    {
        string displayCur = CurrencyFormatter.GetDisplayCode(nota.MonedaId);
        decimal notaRate = nota.MonedaCotizacion > 0 ? nota.MonedaCotizacion : 1m;

        if (displayCur == "USD")
        {
            decimal rateUsado = _saleCurrency == "USD"
                ? (_saleRate > 0 ? _saleRate : 1m)
                : notaRate;

            if (!TrySafeMultiply(nota.Total, rateUsado, out decimal result))
                return nota.Total;

            return Math.Round(result, 2);
        }

        return nota.Total;
    }

    /// <summary>
    /// Non-USD sales get the amount unchanged, and a failed division also falls back to the peso
    /// amount.
    /// </summary>
    private decimal ConvertArsToSaleOrArs(decimal amountInArs)
    {
        if (_saleCurrency != "USD")
            return amountInArs;

        if (_saleRate <= 0 || !TrySafeDivide(amountInArs, _saleRate, out decimal result))
            return amountInArs;

        return Math.Round(result, 2);
    }

    /// <summary>
    /// Strips '%' and, in USD sales, dollar markers, then requires a positive number. A percentage
    /// is taken from the peso total; a plain amount is converted from sale currency to pesos. The
    /// sign comes last from the selected type. Example: a USD sale at rate 1000 with input "u$s 5"
    /// as a discount gives -5000.
    /// </summary>
    private bool TryCalcularAjuste(string src, out decimal ajusteArs, out bool esPorcentaje, out decimal valorIngresado, out string errorMessage)
    {
        ajusteArs = 0m;
        valorIngresado = 0m;
        // A '%' anywhere in the text selects percentage mode, whatever its position.
        esPorcentaje = src.Contains('%');
        errorMessage = string.Empty;

        var sinPorcentaje = src.Replace("%", string.Empty).Trim();

        // Remover sufijos de moneda USD si la moneda de venta es USD
        if (_saleCurrency == "USD" && sinPorcentaje.Length > 0)
        {
            // The multi-character markers are removed case-insensitively before any bare "$", so
            // "us$" and similar forms disappear whole.
            sinPorcentaje = Regex.Replace(sinPorcentaje, @"(?i)(usd|us\$|u\$d|u\$s)", string.Empty);
            sinPorcentaje = sinPorcentaje.Replace("$", string.Empty);
            sinPorcentaje = sinPorcentaje.Trim();
        }

        if (!NumberParsingHelper.TryParseDecimalFlexible(sinPorcentaje, out decimal valorAbsoluto) || valorAbsoluto <= 0)
        {
            errorMessage = "Ingresá un valor numérico mayor a cero.";
            return false;
        }

        valorIngresado = valorAbsoluto;

        decimal ajusteMagnitudArs;
        if (esPorcentaje)
        {
            // The percentage base is the peso total even in USD sales; the result is converted
            // back only for display.
            if (!TrySafeMultiply(_totalActualArs, valorAbsoluto, out decimal amountCalc))
            {
                errorMessage = "El valor ingresado es demasiado grande.";
                return false;
            }
            if (!TrySafeDivide(amountCalc, 100m, out decimal amountInArs))
            {
                errorMessage = "El valor ingresado es demasiado grande.";
                return false;
            }
            ajusteMagnitudArs = Math.Round(amountInArs, 2);
        }
        else
        {
            if (!TryConvertSaleToArs(valorAbsoluto, out ajusteMagnitudArs))
            {
                errorMessage = "El valor ingresado es demasiado grande.";
                return false;
            }
        }

        // Descuento yields a negative value and Recargo a positive one; credit notes never reach
        // this method from the shown callers.
        ajusteArs = TipoSeleccionado == TipoAjuste.Descuento ? -ajusteMagnitudArs : ajusteMagnitudArs;
        return true;
    }

    /// <summary>
    /// Accepts either the selected credit note or the typed value, sets Ajuste and closes with
    /// DialogResult true; invalid input shows a warning and keeps the dialog open.
    /// </summary>
    private void Aceptar_Click(object sender, RoutedEventArgs e)
    {
        if (TipoSeleccionado == TipoAjuste.NotaCredito)
        {
            var selectedItem = autocompleteNC?.SelectedItem as NotaCreditoItem;
            if (selectedItem == null)
            {
                CustomMessageBox.Show(
                    "Seleccionó una nota de crédito.",
                    "Nota requerida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Models.NotaAfip nota = selectedItem.Nota;
            decimal montoNcArs = ConvertNotaTotalToArs(nota);

            // Validar nuevamente que no supere el total en el momento del OK
            if (_totalActualArs > 0m && montoNcArs > _totalActualArs)
            {
                string montoNcDisplay = _saleCurrency == "USD"
                    ? $"{ConvertArsToSaleOrArs(montoNcArs):N2} USD — {FormatEnPesos(montoNcArs)}"
                    : FormatEnPesos(montoNcArs);

                CustomMessageBox.Show(
                    $"El monto de la nota de crédito ({montoNcDisplay}) excede el total de la venta ({FormatTotalActual()}).\nNo se puede aplicar un saldo a favor mayor al total.",
                    "Monto excedido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            NotaCreditoSeleccionada = nota;
            // Negative, matching the sign used for discounts.
            Ajuste = -montoNcArs;
            DialogResult = true;
            return;
        }

        // The text is parsed again rather than reusing preview state, so the accepted value always
        // matches the current text.
        var text = txtValor.Text.Trim();
        if (!TryCalcularAjuste(text, out decimal ajusteArs, out _, out _, out string errorMessage))
        {
            CustomMessageBox.Show(
                string.IsNullOrEmpty(errorMessage) ? "Ingresá un importe o porcentaje válido." : errorMessage,
                "Ajuste inválido",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        Ajuste = ajusteArs;
        DialogResult = true;
    }

    /// <summary>
    /// Lets a caller switch the dialog to surcharge mode after construction.
    /// </summary>
    public void SeleccionarRecargo()
    {
        if (rbRecargo != null)
        {
            rbRecargo.IsChecked = true;
        }
    }

    /// <summary>
    /// Enter in the value box behaves like the OK button, passing the key event as the routed
    /// arguments.
    /// </summary>
    private void txtValor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Aceptar_Click(sender, e);
        }
    }

    private string DisplayCurrencyLabel => _saleCurrency == "USD" ? "USD" : "ARS";
    /// <summary>
    /// In USD sales it shows the sale-currency total passed in next to the peso total; otherwise it
    /// shows pesos only.
    /// </summary>
    private string FormatTotalActual() =>
        _saleCurrency == "USD"
            ? $"{CurrencyFormatter.FormatNumber(_totalActualMonedaVenta)} USD — {FormatEnPesos(_totalActualArs)}"
            : FormatEnPesos(_totalActualArs);

    /// <summary>
    /// In USD sales it shows the converted amount next to the pesos, falling back to pesos alone if
    /// conversion fails.
    /// </summary>
    private string FormatResumenTotal(decimal montoArs)
    {
        if (_saleCurrency == "USD")
        {
            return TryConvertArsToSale(montoArs, out decimal valorUsd)
                ? $"{CurrencyFormatter.FormatNumber(valorUsd)} USD — {FormatEnPesos(montoArs)}"
                : FormatEnPesos(montoArs);
        }

        return FormatEnPesos(montoArs);
    }

    private static string FormatEnPesos(decimal montoArs) => montoArs.ToCurrencyClean(ArsCulture);

    private string FormatEnMonedaVenta(decimal montoArs)
    {
        if (_saleCurrency == "USD")
        {
            return TryConvertArsToSale(montoArs, out decimal valorUsd)
                ? $"{CurrencyFormatter.FormatNumber(valorUsd)} USD"
                : FormatEnPesos(montoArs);
        }

        return FormatEnPesos(montoArs);
    }

    /// <summary>
    /// Multiplies by the sale rate and rounds to two decimals; for example, 12.5 USD at 1000 gives
    /// 12500. Non-USD amounts pass through unchanged.
    /// </summary>
    private bool TryConvertSaleToArs(decimal amountInSaleCurrency, out decimal amountInArs)
    {
        if (_saleCurrency == "USD")
        {
            if (!TrySafeMultiply(amountInSaleCurrency, _saleRate, out decimal result))
            {
                amountInArs = 0m;
                return false;
            }

            amountInArs = Math.Round(result, 2);
            return true;
        }

        amountInArs = amountInSaleCurrency;
        return true;
    }

    /// <summary>
    /// Divides by the sale rate and rounds to two decimals; it returns false with 0 when the rate
    /// is zero or the division overflows.
    /// </summary>
    private bool TryConvertArsToSale(decimal amountInArs, out decimal amountInSaleCurrency)
    {
        if (_saleCurrency == "USD")
        {
            if (_saleRate == 0 || !TrySafeDivide(amountInArs, _saleRate, out decimal result))
            {
                amountInSaleCurrency = 0m;
                return false;
            }

            amountInSaleCurrency = Math.Round(result, 2);
            return true;
        }

        amountInSaleCurrency = amountInArs;
        return true;
    }

    /// <summary>
    /// A zero operand returns 0 without multiplying; a decimal overflow becomes false with result 0
    /// instead of an exception.
    /// </summary>
    private static bool TrySafeMultiply(decimal left, decimal right, out decimal result)
    {
        result = 0m;
        if (left == 0m || right == 0m)
        {
            return true;
        }

        try
        {
            result = left * right;
            return true;
        }
        catch (OverflowException)
        {
            result = 0m;
            return false;
        }
    }

    /// <summary>
    /// A zero divisor returns false instead of throwing, and a zero dividend returns 0 directly.
    /// </summary>
    private static bool TrySafeDivide(decimal dividend, decimal divisor, out decimal result)
    {
        result = 0m;
        if (divisor == 0m)
        {
            return false;
        }

        if (dividend == 0m)
        {
            return true;
        }

        try
        {
            result = dividend / divisor;
            return true;
        }
        catch (OverflowException)
        {
            result = 0m;
            return false;
        }
    }

    /// <summary>
    /// Autocomplete entry that keeps the note and its label. Fiscal notes render as, for example,
    /// Letra "B", PuntoVenta 3 and number 45 giving "NC B0003-00000045"; the others use the
    /// internal number or the id.
    /// </summary>
    private class NotaCreditoItem
    {
        public Models.NotaAfip Nota { get; }
        public string DisplayText { get; }

        public NotaCreditoItem(Models.NotaAfip nota)
        {
            Nota = nota;
            string numero = nota.NumeroComprobante != null
                ? $"NC {nota.Letra ?? ""}{nota.PuntoVenta:D4}-{nota.NumeroComprobante:D8}"
                : $"NC Int. {nota.NumeroInterno ?? nota.Id.ToString()}";
            // A blank receiver name is shown as "S/N".
            string cliente = string.IsNullOrWhiteSpace(nota.NombreReceptor)
                ? "S/N"
                : nota.NombreReceptor;
            DisplayText = $"{numero} - {CurrencyFormatter.Format(nota.Total, nota.MonedaId)} - {cliente}";
        }
    }

    /// <summary>
    /// Mode of the dialog as chosen by the radio buttons, read through TipoSeleccionado.
    /// </summary>
    private enum TipoAjuste
    {
        Descuento,
        Recargo,
        NotaCredito
    }
}
