/*
 * Drives the sale confirmation window's totals, price list choice, printer and ticket format
 * preferences, copy counts, error display next to the field at fault, invoice toggles and which
 * payment methods are offered. ConfigurarListasPrecios fills the active price lists and picks one
 * without recomputing totals; a later change of list asks _totalsProvider for new totals and
 * passes them to ActualizarTotales, which rounds them and refreshes the amounts derived from them.
 * The printer combo is first seeded by PrepararImpresorasIniciales and then completed by
 * CargarImpresorasAsync, which merges the discovered printers and picks the selection. Paper
 * width, printer, A4 copies and several toggles are written to Settings.Default, and a failed save
 * is ignored so the value stays in memory. The amount due is the gross total minus the favour
 * balance, floored at zero, and the pending amount is that net minus what has been paid.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Helpers;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;

namespace sistemaStock.Ventanas;

public partial class ConfirmarVenta : Window, INotifyPropertyChanged, sistemaStock.Helpers.IConfirmarVentaData
{
    /// <summary>
    /// Normalizes the incoming lists, keeps the active ones sorted, then selects the requested id
    /// or the first active list, with _cargandoListasPrecios raised so the selection does not
    /// trigger a totals recalculation.
    /// </summary>
    private void ConfigurarListasPrecios(IReadOnlyList<ListaPrecio> listasPrecios, int listaPrecioId)
    {
        _listasPrecios = PrecioListaHelper.NormalizeListas(listasPrecios).ToList();

        var activas = _listasPrecios
            .Where(l => l.Activa)
            .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
            .ThenBy(l => l.Id)
            .ToList();

        if (activas.Count == 0)
        {
            // With no active list, only the list with Id 1 is offered; if that list is missing
            // too, activas is empty, the selection becomes null and ListaPrecioSeleccionadaId
            // falls back to 1.
            activas = _listasPrecios.Where(l => l.Id == 1).ToList();
        }

        ListasPreciosActivas.Clear();
        foreach (var lista in activas)
        {
            ListasPreciosActivas.Add(lista);
        }

        OnProp(nameof(MostrarSelectorListaPrecio));

        // While this flag is true, the setter of ListaPrecioSeleccionada skips _totalsProvider, so
        // a binding that writes the value back during these notifications does not recompute
        // totals.
        _cargandoListasPrecios = true;
        _listaPrecioSeleccionada = activas.FirstOrDefault(l => l.Id == listaPrecioId)
            ?? activas.FirstOrDefault();
        OnProp(nameof(ListaPrecioSeleccionada));
        OnProp(nameof(ListaPrecioSeleccionadaId));
        _cargandoListasPrecios = false;
    }

    /// <summary>
    /// A negative Total is reported as 0, so nothing below zero is invoiced.
    /// </summary>
    public decimal TotalFacturable => Total > 0m ? Total : 0m;

    private CultureInfo DisplayCurrencyCulture => CultureInfo.GetCultureInfo("es-AR");

    private decimal GetTotalInDisplayCurrency()
    {
        // In USD mode the converted amount is used; otherwise the local invoiceable total.
        return _monedaId == "USD" ? _totalEnMoneda : TotalFacturable;
    }

    /// <summary>
    /// Both amounts are rounded to 2 decimals away from zero, so 10.005 becomes 10.01. Outside USD
    /// the currency total simply mirrors Total. The notifications and the payment recalculation run
    /// after the fields are set so that they read the new values.
    /// </summary>
    private void ActualizarTotales(decimal total, decimal totalConvertido)
    {
        Total = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        _totalEnMoneda = _monedaId == "USD"
            ? Math.Round(totalConvertido, 2, MidpointRounding.AwayFromZero)
            : Total;

        OnProp(nameof(TotalEnMoneda));
        OnProp(nameof(HasSaldoFavor));
        OnProp(nameof(SaldoFavorEnMoneda));
        OnProp(nameof(BrutoEnMoneda));
        OnProp(nameof(BrutoEnMonedaFormateado));
        OnProp(nameof(SaldoFavorEnMonedaFormateado));
        OnProp(nameof(TotalLabel));
        OnProp(nameof(MontoPendiente));
        OnProp(nameof(MontoPendienteFormateado));
        OnProp(nameof(TienePendiente));
        UpdatePagosFlags();
        RecalcPagos();
    }

    /// <summary>
    /// Splits the formatted net total at the last es-AR decimal separator so the view can style the
    /// integer and decimal parts separately; for a text like 1.234,50 the parts are 1.234 and ,50,
    /// and without a separator the decimal part is empty.
    /// </summary>
    private (string Entero, string Decimal) GetFormattedTotalParts()
    {
        var formatted = FormatNumberClean(TotalNetoEnMoneda, DisplayCurrencyCulture);
        var separator = DisplayCurrencyCulture.NumberFormat.NumberDecimalSeparator;
        var separatorIndex = formatted.LastIndexOf(separator, StringComparison.Ordinal);

        return separatorIndex >= 0
            ? (formatted[..separatorIndex], formatted[separatorIndex..])
            : (formatted, string.Empty);
    }

    /// <summary>
    /// The peso sign goes before the amount in local currency, and the USD code goes after it in
    /// dollar mode, never both.
    /// </summary>
    public string TotalFormateadoPrefijo => _monedaId == "USD" ? string.Empty : "$";
    public string TotalFormateadoParteEntera => GetFormattedTotalParts().Entero;
    public string TotalFormateadoParteDecimal => GetFormattedTotalParts().Decimal;
    public string TotalFormateadoSufijo => _monedaId == "USD" ? " USD" : string.Empty;
    public string TotalFormateado => $"{TotalFormateadoPrefijo}{TotalFormateadoParteEntera}{TotalFormateadoParteDecimal}{TotalFormateadoSufijo}";

    /// <summary>
    /// Null and a list with the same Id as the current one are ignored. During loading the setter
    /// only updates and notifies; otherwise it fetches fresh totals for the new list.
    /// </summary>
    public ListaPrecio? ListaPrecioSeleccionada
    {
        get => _listaPrecioSeleccionada;
        set
        {
            if (value == null || _listaPrecioSeleccionada?.Id == value.Id) return;
            _listaPrecioSeleccionada = value;
            OnProp(nameof(ListaPrecioSeleccionada));
            OnProp(nameof(ListaPrecioSeleccionadaId));

            if (_cargandoListasPrecios) return;

            if (_totalsProvider != null)
            {
                // The provider receives the selected list id and returns the local total and the
                // total converted to the sale currency.
                var (totalNuevo, totalConvertido) = _totalsProvider(ListaPrecioSeleccionadaId);
                ActualizarTotales(totalNuevo, totalConvertido);
            }
        }
    }

    /// <summary>
    /// Falls back to list 1 when no list is selected.
    /// </summary>
    public int ListaPrecioSeleccionadaId => _listaPrecioSeleccionada?.Id ?? 1;

    /// <summary>
    /// The selector is shown only when there are at least two active lists to choose from.
    /// </summary>
    public bool MostrarSelectorListaPrecio => ListasPreciosActivas.Count > 1;

    public string TipoCambioDisplay
    {
        get
        {
            if (_monedaId != "USD")
            {
                return string.Empty;
            }

            // Shown only for USD sales, as the rate of one dollar expressed in the local currency
            // code.
            return $"1 USD = {CurrencyFormatter.FormatNumber(_monedaCotizacion, null)} {CurrencyFormatter.GetLocalDisplayCode()}";
        }
    }

    public string? ImpresoraSeleccionada
    {
        get => _impresoraSeleccionada;
        set
        {
            // Blank input becomes null and names are trimmed; the comparison is ordinal, so a
            // change only in letter case still counts as a new value.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            if (string.Equals(_impresoraSeleccionada, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _impresoraSeleccionada = normalized;
            OnProp(nameof(ImpresoraSeleccionada));
        }
    }

    public TicketFormatoOption FormatoSeleccionado
    {
        // When no format has been chosen yet, the first available option is reported.
        get => _formatoSeleccionado ?? FormatosDisponibles.First();
        set
        {
            if (value == null || ReferenceEquals(_formatoSeleccionado, value))
            {
                return;
            }

            // Holds the A4 flag from before the change, used below to detect leaving A4.
            var previousCompactState = _usaFormatoA4;
            _formatoSeleccionado = value;
            _usaFormatoA4 = value.EsA4;

            OnProp(nameof(FormatoSeleccionado));
            OnProp(nameof(ShowManualCopias));
            OnProp(nameof(ShowA4CopyOptions));

            if (_usaFormatoA4)
            {
                // Entering A4 restores the saved copy count clamped to 1..3 (a saved 5 becomes 3)
                // without saving it again; the flag keeps the preset setter from persisting if a
                // binding writes it during this step.
                _inicializandoCopiasA4 = true;
                var copiasGuardadas = Math.Clamp(Settings.Default.UltimoA4Copias, 1, 3);
                _selectedA4CopyPreset = (A4CopyPreset)copiasGuardadas;
                ActualizarCopiasA4(copiasGuardadas, persistir: false);
                _inicializandoCopiasA4 = false;
                OnProp(nameof(SelectedA4CopyPreset));
            }
            else if (previousCompactState)
            {
                // Leaving A4 for a ticket format keeps the current count but at least 1 and
                // resynchronizes its text.
                _cantCopias = Math.Max(1, _cantCopias);
                _cantCopiasText = _cantCopias.ToString(CultureInfo.InvariantCulture);
                OnProp(nameof(CantCopias));
                OnProp(nameof(CantCopiasText));
            }
        }
    }

    /// <summary>
    /// Seeds the combo with the default-printer option plus the saved printer name, when not
    /// already present ignoring case, so the saved choice is visible before discovery finishes.
    /// </summary>
    private void PrepararImpresorasIniciales()
    {
        Impresoras.Clear();
        Impresoras.Add(ImpresoraPredeterminadaOpcion);

        var impresoraGuardada = string.IsNullOrWhiteSpace(Settings.Default.PrinterName)
            ? null
            : Settings.Default.PrinterName.Trim();

        if (!string.IsNullOrWhiteSpace(impresoraGuardada)
            && !Impresoras.Contains(impresoraGuardada, StringComparer.OrdinalIgnoreCase))
        {
            Impresoras.Add(impresoraGuardada);
        }
    }

    private async Task CargarImpresorasAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so when called from the UI thread
        // the combo is changed on that thread. Cancellation through _viewReadCts returns silently;
        // any other exception is logged with its duration and leaves the seeded list as it is.
        var sw = Stopwatch.StartNew();
        PrinterDiscoveryHelper.PrinterDiscoveryResult discovery;

        try
        {
            discovery = await PrinterDiscoveryHelper.GetInstalledPrintersAsync(_viewReadCts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_viewReadCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            sw.Stop();
            AppLog.Error(
                "Ventas",
                "ConfirmarVentaCargarImpresoras",
                "Error en la carga diferida de impresoras.",
                ex,
                duracionMs: sw.ElapsedMilliseconds);
            return;
        }

        // The set starts with the seeded entries, so discovered names already present, ignoring
        // case, are not added twice and the seeded order is kept.
        var vistas = new HashSet<string>(Impresoras, StringComparer.OrdinalIgnoreCase);
        foreach (var impresora in discovery.Printers)
        {
            if (vistas.Add(impresora))
            {
                Impresoras.Add(impresora);
            }
        }

        // Assigned through the property so that the value is normalized and notified.
        ImpresoraSeleccionada = ElegirImpresoraTrasCarga();

        sw.Stop();
        // The summary is logged even when discovery failed, with result WARN in that case.
        AppLog.Info(
            modulo: "Ventas",
            accion: "ConfirmarVentaCargarImpresoras",
            descripcion: "Carga diferida de impresoras para ConfirmarVenta completada.",
            resultado: discovery.Success ? "OK" : "WARN",
            duracionMs: sw.ElapsedMilliseconds,
            extra: new Dictionary<string, string>
            {
                ["Success"] = discovery.Success ? "SI" : "NO",
                ["Codigo"] = discovery.ErrorCode,
                ["ImpresorasDetectadas"] = discovery.Printers.Count.ToString(CultureInfo.InvariantCulture),
                ["ImpresorasCombo"] = Impresoras.Count.ToString(CultureInfo.InvariantCulture),
                ["Seleccionada"] = ImpresoraSeleccionada,
                ["Impresoras"] = discovery.PrinterListSummary
            });

        // RPC-unavailable and transient failures are logged as warnings; other failures are logged
        // as errors only when they carry an exception, and the rest appear only in the summary
        // above.
        if (!discovery.Success)
        {
            if (discovery.IsRpcUnavailable || discovery.IsTransient)
            {
                AppLog.Advertencia(
                    "Ventas",
                    "CargarImpresoras",
                    discovery.UserMessage ?? "No se pudieron consultar las impresoras.",
                    resultado: "WARN",
                    extra: new Dictionary<string, string>
                    {
                        ["Codigo"] = discovery.ErrorCode,
                        ["Impresoras"] = discovery.PrinterListSummary
                    });
            }
            else if (discovery.Exception is not null)
            {
                AppLog.Error(
                    "Ventas",
                    "CargarImpresoras",
                    discovery.UserMessage ?? "No se pudieron consultar las impresoras.",
                    discovery.Exception,
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Codigo"] = discovery.ErrorCode,
                        ["Impresoras"] = discovery.PrinterListSummary
                    });
            }
        }
    }

    private string ElegirImpresoraTrasCarga()
    {
        // A printer restored earlier takes precedence over the saved preference.
        return _impresoraRestaurada ?? SeleccionarImpresoraPreferida();
    }

    /// <summary>
    /// Returns the combo's own spelling of the saved printer when it matches ignoring case;
    /// otherwise the first combo entry, or the default option if the combo is empty.
    /// </summary>
    private string SeleccionarImpresoraPreferida()
    {
        var impresoraGuardada = string.IsNullOrWhiteSpace(Settings.Default.PrinterName)
            ? null
            : Settings.Default.PrinterName.Trim();

        if (!string.IsNullOrWhiteSpace(impresoraGuardada))
        {
            var impresoraGuardadaDetectada = Impresoras.FirstOrDefault(i =>
                string.Equals(i, impresoraGuardada, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(impresoraGuardadaDetectada))
            {
                return impresoraGuardadaDetectada;
            }
        }

        return Impresoras.FirstOrDefault() ?? ImpresoraPredeterminadaOpcion;
    }

    /// <summary>
    /// Maps the saved paper width to a format: 200 or more gives 210 mm, 1 to 60 gives 58 mm,
    /// anything else, including 0 and 61 to 199, gives 80 mm. FormatosDisponibles must contain
    /// these widths, since First throws when none matches.
    /// </summary>
    private TicketFormatoOption ElegirFormatoPredeterminado()
    {
        var ultimoAnchoPapel = Settings.Default.PaperWidth;
        if (ultimoAnchoPapel >= 200)
        {
            return FormatosDisponibles.First(o => o.PaperWidthMm == 210);
        }

        if (ultimoAnchoPapel > 0 && ultimoAnchoPapel <= 60)
        {
            return FormatosDisponibles.First(o => o.PaperWidthMm == 58);
        }

        return FormatosDisponibles.First(o => o.PaperWidthMm == 80);
    }

    /// <summary>
    /// The default-printer option and blank values map to null, which is stored as an empty name.
    /// </summary>
    private string? ObtenerImpresoraSeleccionadaParaPersistencia()
    {
        if (string.IsNullOrWhiteSpace(ImpresoraSeleccionada))
        {
            return null;
        }

        if (!string.Equals(ImpresoraSeleccionada, ImpresoraPredeterminadaOpcion, StringComparison.OrdinalIgnoreCase))
        {
            return ImpresoraSeleccionada;
        }

        return null;
    }

    /// <summary>
    /// Writes only the settings that differ from the stored ones and saves once; a width of 0 is
    /// never stored. The stored name is trimmed before the ordinal comparison, so stored
    /// surrounding spaces alone do not cause a rewrite.
    /// </summary>
    private void PersistirPreferenciasImpresion()
    {
        var sw = Stopwatch.StartNew();
        var cambios = false;
        var anchoSeleccionado = FormatoSeleccionado.PaperWidthMm;
        if (anchoSeleccionado > 0 && Settings.Default.PaperWidth != anchoSeleccionado)
        {
            Settings.Default.PaperWidth = anchoSeleccionado;
            cambios = true;
        }

        var impresoraAGuardar = ObtenerImpresoraSeleccionadaParaPersistencia() ?? string.Empty;
        var impresoraActualGuardada = (Settings.Default.PrinterName ?? string.Empty).Trim();

        if (!string.Equals(impresoraActualGuardada, impresoraAGuardar, StringComparison.Ordinal))
        {
            Settings.Default.PrinterName = impresoraAGuardar;
            cambios = true;
        }

        if (!cambios)
        {
            sw.Stop();
            return;
        }

        try
        {
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            sw.Stop();
        }
        catch (Exception)
        {
            sw.Stop();
            // Si no se puede guardar, al menos dejamos actualizada la preferencia en memoria para esta sesion.
        }
    }

    public bool ShowManualCopias => !_usaFormatoA4;
    public bool ShowA4CopyOptions => _usaFormatoA4;

    /// <summary>
    /// The typed text is kept as entered. A number is floored at 1, so 0 or -2 become 1; blank text
    /// gives 1; text that does not parse, such as abc, leaves the previous count untouched.
    /// </summary>
    public string CantCopiasText
    {
        get => _cantCopiasText;
        set
        {
            _cantCopiasText = value;
            if (int.TryParse(value, out var c))
            {
                _cantCopias = Math.Max(1, c);
            }
            else if (string.IsNullOrWhiteSpace(value))
            {
                _cantCopias = 1; // Default a 1 si está vacío
            }
            OnProp(nameof(CantCopiasText));
            OnProp(nameof(CantCopias));
        }
    }

    /// <summary>
    /// A new preset is applied only in A4 mode, and it is saved unless the A4 copies are being
    /// initialized.
    /// </summary>
    public A4CopyPreset SelectedA4CopyPreset
    {
        get => _selectedA4CopyPreset;
        set
        {
            if (_selectedA4CopyPreset == value)
            {
                return;
            }

            _selectedA4CopyPreset = value;
            OnProp(nameof(SelectedA4CopyPreset));

            if (_usaFormatoA4)
            {
                ActualizarCopiasA4((int)value, persistir: !_inicializandoCopiasA4);
            }
        }
    }

    public int CantCopias => _cantCopias;

    public bool EsPresupuesto
    {
        get => _esPresupuesto;
        // There is no equality check: each assignment refreshes the labels and sets the window
        // title.
        set
        {
            _esPresupuesto = value;
            OnProp(nameof(ConfirmationTitle));
            OnProp(nameof(ConfirmActionLabel));
            OnProp(nameof(ConfirmPrintActionLabel));
            Title = ConfirmationTitle;
        }
    }

    public string ConfirmationTitle => EsPresupuesto ? "Guardar presupuesto" : "Cobrar venta";
    public string ConfirmActionLabel => EsPresupuesto ? "Guardar presupuesto" : "Cobrar";
    public string ConfirmPrintActionLabel => EsPresupuesto ? "Guardar e imprimir" : "Cobrar e imprimir";

    public string ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            _validationMessage = value;
            OnProp(nameof(ValidationMessage));
        }
    }

    /// <summary>
    /// Sets the summary text, replaces any earlier inline message with a new one placed right after
    /// the field in its parent panel, then scrolls to and focuses the field, or the summary when no
    /// field is given.
    /// </summary>
    private void ShowFieldError(string message, FrameworkElement? field = null)
    {
        // El resumen global queda como red de seguridad, pero el mensaje principal
        // se presenta cerca del dato que el usuario debe corregir.
        ValidationMessage = message + " Lo ingresado se conserva.";
        RemoveFieldFeedback();
        if (field?.Parent is Panel panel)
        {
            _fieldFeedback = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
                FontWeight = FontWeights.Medium
            };
            _fieldFeedback.SetResourceReference(TextBlock.ForegroundProperty, "AppDangerForegroundBrush");
            if (panel is Grid grid)
            {
                // Las filas de los formularios tienen alturas bloqueadas; el mensaje se
                // agrega como fila transitoria para no alterar la composición permanente.
                if (grid.RowDefinitions.Count == 0)
                {
                    // A grid with no explicit rows gets one for its existing content first, so
                    // that the message row added next becomes a separate second row.
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                _feedbackRow = new RowDefinition { Height = GridLength.Auto };
                grid.RowDefinitions.Add(_feedbackRow);
                Grid.SetRow(_fieldFeedback, grid.RowDefinitions.Count - 1);
                // The message spans every column, and at least one when the grid defines none.
                Grid.SetColumnSpan(_fieldFeedback, Math.Max(1, grid.ColumnDefinitions.Count));
            }
            panel.Children.Insert(panel.Children.IndexOf(field) + 1, _fieldFeedback);
        }

        var target = field ?? ValidationSummary;
        target.BringIntoView();
        if (target is Control control)
        {
            control.Focus();
        }

        // El monto no vive en TextBox fijos: se busca dentro de la plantilla de cada fila.
        if (target == PagosControl)
        {
            // Targets the first payment whose amount does not parse or is negative, falling back
            // to the first payment; with amounts 100 and abc, the second row is focused and its
            // text selected.
            var pago = Pagos.FirstOrDefault(p => !NumberParsingHelper.TryParseDecimalFlexible(p.MontoText, out var monto) || monto < 0)
                ?? Pagos.FirstOrDefault();
            if (pago is not null
                && PagosControl.ItemContainerGenerator.ContainerFromItem(pago) is ContentPresenter presenter
                && presenter.ContentTemplate?.FindName("PagoMonto", presenter) is TextBox montoTextBox)
            {
                montoTextBox.BringIntoView();
                montoTextBox.Focus();
                montoTextBox.SelectAll();
            }
        }
    }

    /// <summary>
    /// Detaches the message and its grid row only while the message is still in a panel, but always
    /// clears both references so the next error starts fresh.
    /// </summary>
    private void RemoveFieldFeedback()
    {
        if (_fieldFeedback?.Parent is Panel panel)
        {
            panel.Children.Remove(_fieldFeedback);
            if (panel is Grid grid && _feedbackRow is not null)
            {
                grid.RowDefinitions.Remove(_feedbackRow);
            }
        }

        _fieldFeedback = null;
        _feedbackRow = null;
    }

    /// <summary>
    /// Clamps to 1..3 (0 becomes 1, 5 becomes 3) and updates both count and text; only when asked
    /// to persist is the value stored, and a failed save keeps it for this ticket.
    /// </summary>
    private void ActualizarCopiasA4(int copias, bool persistir)
    {
        var valor = Math.Clamp(copias, 1, 3);
        _cantCopias = valor;
        _cantCopiasText = valor.ToString(CultureInfo.InvariantCulture);
        OnProp(nameof(CantCopias));
        OnProp(nameof(CantCopiasText));

        if (!persistir)
        {
            return;
        }

        Settings.Default.UltimoA4Copias = valor;
        try
        {
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }
        catch (Exception)
        {
            // Si falla el guardado, mantenemos el valor en memoria para este ticket.
        }
    }

    /// <summary>
    /// Each real change is saved immediately as the preference for the next sale.
    /// </summary>
    public bool ImprimirTicketCambio
    {
        get => _imprimirTicketCambio;
        set
        {
            if (_imprimirTicketCambio == value)
            {
                return;
            }

            _imprimirTicketCambio = value;
            OnProp(nameof(ImprimirTicketCambio));
            Settings.Default.UltimoImprimirTicketCambio = value;
            try
            {
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            catch (Exception)
            {
                // Si no se puede guardar, al menos dejamos actualizada la preferencia en memoria para esta sesion.
            }
        }
    }

    public bool EmitirFactura
    {
        get => _emitirFactura;
        set
        {
            // With fiscal features disabled, invoicing cannot be turned on. Turning it on clears
            // the non-fiscal identification, so at most one of the two stays on. The preference is
            // stored only while fiscal features are enabled. The setter has no equality check, so
            // assigning the same value reruns the whole refresh.
            if (value && !sistemaStock.Helpers.BusinessRegion.FiscalEnabled)
            {
                value = false;
            }

            _emitirFactura = value;
            OnProp(nameof(EmitirFactura));
            if (value && _identificarClienteNoFiscal)
            {
                _identificarClienteNoFiscal = false;
                OnProp(nameof(IdentificarClienteNoFiscal));
            }
            if (sistemaStock.Helpers.BusinessRegion.FiscalEnabled)
            {
                Settings.Default.UltimoEmitirFactura = value;
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            SincronizarComprobanteYDoc();
            ActualizarTiposCbteDisponibles();
            OnAnyRelevantChange();
            UpdateDetallePanel();
            AjustarIdentificacionConsumidor();
            OnProp(nameof(DebeSolicitarDatosCliente));
        }
    }

    public bool IdentificarClienteNoFiscal
    {
        get => _identificarClienteNoFiscal;
        set
        {
            // Unlike EmitirFactura, repeated assignments of the same value are ignored.
            if (_identificarClienteNoFiscal == value)
            {
                return;
            }

            _identificarClienteNoFiscal = value;
            OnProp(nameof(IdentificarClienteNoFiscal));
            OnProp(nameof(DebeSolicitarDatosCliente));
            SincronizarComprobanteYDoc();
            OnAnyRelevantChange();
            UpdateDetallePanel();
            AjustarIdentificacionConsumidor();
        }
    }

    /// <summary>
    /// Customer data is required when invoicing or when identifying the customer outside an
    /// invoice.
    /// </summary>
    public bool DebeSolicitarDatosCliente => EmitirFactura || IdentificarClienteNoFiscal;

    /// <summary>
    /// Agrega o quita el método de pago QR según la oferta recibida. Se aplica en vivo,
    /// así que no depende del momento en que llega la oferta.
    /// </summary>
    public void HabilitarPagoQr(MpQrCheckoutOffer oferta)
    {
        // A null offer is treated as hidden. The QR method is added only if absent, and removal
        // takes the entry matched by the QR rules rather than the constant.
        _ofertaQr = oferta ?? MpQrCheckoutOffer.Hidden;
        var metodoQr = MetodosPago.FirstOrDefault(MpQrCheckoutRules.EsMetodoPagoQr);

        if (_ofertaQr.Show)
        {
            if (metodoQr is null)
            {
                MetodosPago.Add(MetodoPagoQr);
            }
        }
        else if (metodoQr is not null)
        {
            MetodosPago.Remove(metodoQr);
        }
    }

    /// <summary>
    /// Indica si alguno de los pagos de la venta es por QR.
    /// </summary>
    public bool UsaPagoQr => Pagos.Any(p => MpQrCheckoutRules.EsMetodoPagoQr(p.Metodo));

    /// <summary>
    /// Agrega o quita el método de pago Point. Se aplica en vivo, así que no depende
    /// del momento en que se decide la habilitación.
    /// </summary>
    public void HabilitarPagoPoint(bool habilitado)
    {
        // The Point method is matched ignoring case, added only when missing and removed when
        // disabled.
        var metodoPoint = MetodosPago.FirstOrDefault(EsMetodoPagoPoint);

        if (habilitado)
        {
            if (metodoPoint is null)
            {
                MetodosPago.Add(MetodoPagoPoint);
            }
        }
        else if (metodoPoint is not null)
        {
            MetodosPago.Remove(metodoPoint);
        }
    }

    private static bool EsMetodoPagoPoint(string metodo)
    {
        return string.Equals(metodo, MetodoPagoPoint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each payment appears as its method, a space and its formatted amount, joined with plus
    /// signs.
    /// </summary>
    public string MetodoPago => string.Join(" + ", Pagos.Select(p => $"{p.Metodo} {FormatMonto(p.Monto)}"));
    public IEnumerable<PagoDetalle> PagosDetalle => Pagos;
    /// <summary>
    /// Builds a new list, so later edits to Pagos do not change the returned pairs.
    /// </summary>
    public IReadOnlyList<(string Metodo, decimal Monto)> PagosParaCobro => Pagos.Select(p => (p.Metodo, p.Monto)).ToList();

    public decimal MontoPagado => Pagos.Sum(p => p.Monto);
    public bool HasSaldoFavor => SaldoFavor > 0m;
    /// <summary>
    /// Non-USD sales are always valid; USD sales need a rate strictly above 1.
    /// </summary>
    private bool CotizacionMonedaValida => !string.Equals(_monedaId, "USD", StringComparison.OrdinalIgnoreCase)
        || _monedaCotizacion > 1m;

    public decimal SaldoFavorEnMoneda
    {
        get
        {
            if (!string.Equals(_monedaId, "USD", StringComparison.OrdinalIgnoreCase))
            {
                return SaldoFavor;
            }

            // The favour balance is converted by dividing by the rate, so 500 at a rate of 1000
            // gives 0.50; a zero or negative rate yields 0.
            return _monedaCotizacion > 0m
                ? Math.Round(SaldoFavor / _monedaCotizacion, 2, MidpointRounding.AwayFromZero)
                : 0m;
        }
    }

    public decimal BrutoEnMoneda => TotalEnMoneda;
    /// <summary>
    /// Never negative: a gross of 100 with a favour balance of 30 gives 70, and a favour balance of
    /// 150 gives 0.
    /// </summary>
    public decimal TotalNetoEnMoneda => Math.Max(0m, BrutoEnMoneda - SaldoFavorEnMoneda);
    public string SaldoFavorEnMonedaFormateado => FormatMonto(SaldoFavorEnMoneda);
    public string BrutoEnMonedaFormateado => FormatMonto(BrutoEnMoneda);
    public string TotalLabel => HasSaldoFavor ? "Neto a cobrar:" : "Total a cobrar:";
    /// <summary>
    /// With a net of 70 and 50 paid, 20 is pending; overpayment yields 0.
    /// </summary>
    public decimal MontoPendiente => Math.Max(0m, TotalNetoEnMoneda - MontoPagado);
    public string MontoPendienteFormateado => FormatMonto(MontoPendiente);
    /// <summary>
    /// The 0.001 threshold keeps tiny rounding residues from counting as a pending amount.
    /// </summary>
    public bool TienePendiente => MontoPendiente > 0.001m;
    /// <summary>
    /// Without a selected customer the balance is 0 and the credit limit null.
    /// </summary>
    public decimal SaldoCliente => ClienteSeleccionado?.Saldo ?? 0m;
    public decimal? LimiteCreditoCliente => ClienteSeleccionado?.LimiteCredito;
}
