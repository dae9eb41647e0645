/*
 * Validates and prepares a credit or debit note issued against an invoice, and backs the form's
 * bindable options for copies, printing, email, current-account customer and fiscal or non-fiscal
 * mode. TryConstruirComprobantes checks each associated voucher row, then the overall totals, and
 * fills ErroresComprobantes and ErrorMessage. ValidarComprobantes wraps it for checks that only
 * need a pass or fail. The accepted rows are then turned into stored records by
 * CrearComprobantesParaGuardar and into PDF references by CrearReferenciasPdf. Validation and
 * building share _tipoNota, _totalFactura, _factura and _fechaFactura. The credited-amount cap
 * applies only after CargarAcreditadoPrevioAsync has set _acreditadoPrevio.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Decomposes the text to FormD, keeps every character that is not a non-spacing mark, and
        /// recomposes to FormC, so "Acción" becomes "Accion".
        /// </summary>
        private static string RemoveDiacritics(string texto)
        {
            var normalizado = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalizado.Length);
            foreach (var c in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Each row is checked in this order: parse, type (fiscal mode only), negative amount,
        /// duplicate, required amount. The first failing check rejects the row and moves on to the
        /// next, so one pass collects the errors of every row. Only if every row passes are the
        /// credit cap and the sum of amounts checked. On failure, asociados keeps only the rows
        /// that passed, which is partial.
        /// </summary>
        private bool TryConstruirComprobantes(out List<AsociadoParsed> asociados, bool setMessage)
        {
            asociados = new List<AsociadoParsed>();
            // Holds the "tipo|punto|numero" keys of rows already accepted, so a repeated voucher
            // is caught whatever its position in the list.
            var mensajesVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Removes repeated messages, so a problem shared by several rows is listed once in
            // ErroresComprobantes while each row still gets its own SetError.
            var errores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Cleared first so the list reflects only this run, never leftovers from an earlier
            // validation.
            ErroresComprobantes.Clear();
            // Holds the first distinct error found; it becomes ErrorMessage when setMessage is
            // true.
            string errorPrincipal = null;
            bool validarImportes = DebeValidarMontosAsociados();

            // An empty list fails at once with a fixed message, and no row or total checks run.
            if (ComprobantesAsociados.Count == 0)
            {
                ErroresComprobantes.Add("Agregá al menos un comprobante asociado.");
                if (setMessage)
                {
                    ErrorMessage = "Agregá al menos un comprobante asociado.";
                }
                return false;
            }

            foreach (var asociado in ComprobantesAsociados)
            {
                // A row that cannot be parsed is skipped. Its message is added only if it is
                // non-blank and not already listed.
                if (!asociado.TryParse(out var parsed, out var error))
                {
                    if (!string.IsNullOrWhiteSpace(error) && errores.Add(error))
                    {
                        ErroresComprobantes.Add(error);
                        if (errorPrincipal == null)
                        {
                            errorPrincipal = error;
                        }
                    }
                    continue;
                }

                // A type of zero or less is rejected only in fiscal mode; non-fiscal notes accept
                // rows without a type.
                if (!_emitirComoNoFiscal && parsed.Tipo <= 0)
                {
                    const string mensajeTipo = "Seleccioná un tipo de comprobante válido para informar a ARCA.";
                    if (errores.Add(mensajeTipo))
                    {
                        ErroresComprobantes.Add(mensajeTipo);
                        if (errorPrincipal == null)
                        {
                            errorPrincipal = mensajeTipo;
                        }
                    }
                    asociado.SetError(mensajeTipo);
                    continue;
                }

                if (parsed.Importe.HasValue && parsed.Importe.Value < 0m)
                {
                    const string mensajeImporte = "El importe del comprobante asociado no puede ser negativo.";
                    if (errores.Add(mensajeImporte))
                    {
                        ErroresComprobantes.Add(mensajeImporte);
                        if (errorPrincipal == null)
                        {
                            errorPrincipal = mensajeImporte;
                        }
                    }
                    asociado.SetError(mensajeImporte);
                    continue;
                }

                // Two rows with type 1, point of sale 3 and number 125 both give "1|3|125". The
                // second one is rejected and the first stays accepted.
                var clave = $"{parsed.Tipo}|{parsed.PuntoVenta}|{parsed.Numero}";
                if (!mensajesVistos.Add(clave))
                {
                    const string mensajeDuplicado = "El mismo comprobante se cargó más de una vez.";
                    if (errores.Add(mensajeDuplicado))
                    {
                        ErroresComprobantes.Add(mensajeDuplicado);
                        if (errorPrincipal == null)
                        {
                            errorPrincipal = mensajeDuplicado;
                        }
                    }
                    asociado.SetError(mensajeDuplicado);
                    continue;
                }

                // Effective amount: the principal row of a debit note always uses _totalFactura. A
                // principal row with no amount also uses it. Any other row uses its own amount, so
                // a non-principal row without an amount normalizes to 0 and is rejected.
                if (validarImportes)
                {
                    decimal? importeEfectivo = parsed.Importe;
                    if (parsed.EsPrincipal && _tipoNota == AfipNotaTipo.Debito)
                    {
                        importeEfectivo = _totalFactura;
                    }
                    else if (!importeEfectivo.HasValue && parsed.EsPrincipal)
                    {
                        importeEfectivo = _totalFactura;
                    }

                    // The absolute value is rounded to two decimals half away from zero, so 0.004
                    // becomes 0.00 and is rejected, while 0.005 becomes 0.01 and passes.
                    var normalizado = importeEfectivo.HasValue
                        ? decimal.Round(Math.Abs(importeEfectivo.Value), 2, MidpointRounding.AwayFromZero)
                        : 0m;
                    if (normalizado <= 0m)
                    {
                        var descripcion = FormatearDescripcionComprobante(parsed);
                        var mensajeImporteRequerido = $"Ingresá un importe mayor a cero para el comprobante {descripcion}.";
                        if (errores.Add(mensajeImporteRequerido))
                        {
                            ErroresComprobantes.Add(mensajeImporteRequerido);
                            if (errorPrincipal == null)
                            {
                                errorPrincipal = mensajeImporteRequerido;
                            }
                        }
                        // The row gets a short message, while the shared list gets a message
                        // naming the voucher so it can be told apart.
                        asociado.SetError("Ingresá un importe mayor a cero.");
                        continue;
                    }
                }

                // Clears any error left on the row from an earlier run once it passes every check.
                asociado.SetError(null);
                asociados.Add(parsed);
            }

            // A single rejected row fails the whole validation; the cap and sum checks below run
            // only when every row was accepted.
            if (asociados.Count != ComprobantesAsociados.Count)
            {
                if (setMessage && !string.IsNullOrWhiteSpace(errorPrincipal))
                {
                    ErrorMessage = errorPrincipal;
                }
                return false;
            }

            // Adds the effective amounts with the same principal and debit rule as above. If any
            // row has no amount, the sum is marked unknown and the sum check is skipped.
            var sumaConocida = true;
            var suma = 0m;
            foreach (var parsed in asociados)
            {
                decimal? importe = parsed.Importe;
                if (parsed.EsPrincipal && _tipoNota == AfipNotaTipo.Debito)
                {
                    importe = _totalFactura;
                }
                else if (!importe.HasValue && parsed.EsPrincipal)
                {
                    importe = _totalFactura;
                }

                if (importe.HasValue)
                {
                    suma += decimal.Round(Math.Abs(importe.Value), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    sumaConocida = false;
                }
            }

            // The credit cap is checked before the sum and takes priority. It never sets
            // errorPrincipal, so its message goes straight to ErrorMessage.
            if (SuperaTopeAcreditableDeLaFactura(out var mensajeTopeAcreditable))
            {
                if (errores.Add(mensajeTopeAcreditable))
                {
                    ErroresComprobantes.Add(mensajeTopeAcreditable);
                }
                if (setMessage)
                {
                    ErrorMessage = mensajeTopeAcreditable;
                }
                return false;
            }

            // Example: a selected total of 150.00 against vouchers adding up to 120.00 fails here.
            if (sumaConocida && SuperaSumaComprobantes(TotalSeleccionado, suma))
            {
                const string mensajeSuma = "El total seleccionado supera la suma de los comprobantes asociados.";
                if (errores.Add(mensajeSuma))
                {
                    ErroresComprobantes.Add(mensajeSuma);
                }
                if (setMessage)
                {
                    ErrorMessage = mensajeSuma;
                }
                return false;
            }

            return true;
        }

        private bool DebeValidarMontosAsociados() => true;

        /// <summary>
        /// Reads the notes already issued for _ventaId and computes the amount previously credited.
        /// On any exception it sets _acreditadoPrevio to null and logs a warning, which makes
        /// SuperaTopeAcreditableDeLaFactura skip the cap.
        /// </summary>
        private async Task CargarAcreditadoPrevioAsync()
        {
            try
            {
                var notasPrevias = await _dbHelper.GetNotasAfipPorVentaAsync(_ventaId);
                _acreditadoPrevio = AfipNotaHelper.CalcularAcreditadoPrevio(notasPrevias);
            }
            catch (Exception ex)
            {
                _acreditadoPrevio = null;
                AppLog.Advertencia("Notas", "TopeAcreditable", "No se pudieron leer las notas previas de la factura.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["Error"] = ex.Message
                });
            }
        }

        /// <summary>
        /// Applies only to credit notes with a known prior credited amount; debit notes and failed
        /// loads return false with an empty message. The helper derives the available amount from
        /// the invoice total and the prior credits. The message shows the selected, available,
        /// already credited and invoice amounts, each in the invoice currency.
        /// </summary>
        private bool SuperaTopeAcreditableDeLaFactura(out string mensaje)
        {
            mensaje = string.Empty;

            if (_tipoNota != AfipNotaTipo.Credito || !_acreditadoPrevio.HasValue)
            {
                return false;
            }

            var acreditado = _acreditadoPrevio.Value;
            var disponible = AfipNotaHelper.CalcularDisponibleAcreditable(_totalFactura, acreditado);

            if (!AfipNotaHelper.SuperaTopeAcreditable(TotalSeleccionado, disponible))
            {
                return false;
            }

            mensaje = AfipNotaHelper.ConstruirMensajeTopeAcreditable(
                CurrencyFormatter.Format(TotalSeleccionado, _monedaFacturaDisplay),
                CurrencyFormatter.Format(disponible, _monedaFacturaDisplay),
                CurrencyFormatter.Format(acreditado, _monedaFacturaDisplay),
                CurrencyFormatter.Format(_totalFactura, _monedaFacturaDisplay));
            return true;
        }

        /// <summary>
        /// Type 1, point of sale 3 and number 125 give "1-0003-00000125". A type of zero or less
        /// drops the prefix, giving "0003-00000125".
        /// </summary>
        private static string FormatearDescripcionComprobante(AsociadoParsed asociado)
        {
            var tipo = asociado.Tipo > 0 ? $"{asociado.Tipo}-" : string.Empty;
            return $"{tipo}{asociado.PuntoVenta:D4}-{asociado.Numero:D8}";
        }

        /// <summary>
        /// Both values are rounded to two decimals before comparing. A total of 100.00 against a
        /// sum of 99.99 leaves an excess of 0.01 and returns true. A total of 100.004 against
        /// 100.00 rounds to equal values and returns false.
        /// </summary>
        private static bool SuperaSumaComprobantes(decimal totalSeleccionado, decimal sumaImportes)
        {
            var total = decimal.Round(totalSeleccionado, 2, MidpointRounding.AwayFromZero);
            var suma = decimal.Round(sumaImportes, 2, MidpointRounding.AwayFromZero);
            var exceso = total - suma;
            if (exceso <= 0m)
            {
                return false;
            }

            return exceso > 0.005m;
        }

        /// <summary>
        /// Throws away the built list. If validation fails without recording a reason, it adds a
        /// generic message so the error list is never empty on failure.
        /// </summary>
        private bool ValidarComprobantes(bool setMessage)
        {
            var valido = TryConstruirComprobantes(out _, setMessage);
            if (!valido && ErroresComprobantes.Count == 0)
            {
                ErroresComprobantes.Add("Verificá los comprobantes asociados.");
            }
            return valido;
        }

        /// <summary>
        /// Uses the same effective-amount rule as validation, but here negatives are set to 0
        /// instead of taking the absolute value. Dates are written as invariant "yyyy-MM-dd", and
        /// the invoice date is used when a row has none.
        /// </summary>
        private List<NotaComprobanteAsociado> CrearComprobantesParaGuardar(List<AsociadoParsed> asociadosParsed, AfipFacturaRequest request)
        {
            var comprobantes = new List<NotaComprobanteAsociado>(asociadosParsed.Count);
            foreach (var asociado in asociadosParsed)
            {
                decimal? importe = asociado.Importe;
                if (asociado.EsPrincipal && _tipoNota == AfipNotaTipo.Debito)
                {
                    importe = _totalFactura;
                }
                else if (!importe.HasValue && asociado.EsPrincipal)
                {
                    importe = _totalFactura;
                }

                if (importe.HasValue)
                {
                    importe = decimal.Round(Math.Max(0m, importe.Value), 2, MidpointRounding.AwayFromZero);
                }

                comprobantes.Add(new NotaComprobanteAsociado
                {
                    TipoCbte = asociado.Tipo,
                    PuntoVenta = asociado.PuntoVenta,
                    NumeroComprobante = asociado.Numero,
                    CuitContraparte = ObtenerCuitContraparte(asociado.Cuit),
                    FechaComprobante = (asociado.Fecha ?? _fechaFactura)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    MonedaId = request.MonedaId,
                    Importe = importe
                });
            }

            // With no parsed rows, one record is built from the invoice itself, with the request
            // supplying missing type and point of sale, number 0 if unknown, and TotalSeleccionado
            // as the amount.
            if (comprobantes.Count == 0)
            {
                comprobantes.Add(new NotaComprobanteAsociado
                {
                    TipoCbte = _factura.TipoCbte ?? request.TipoComprobanteAfip,
                    PuntoVenta = _factura.PtoVta ?? request.PuntoVenta,
                    NumeroComprobante = _factura.NroCbte ?? 0,
                    CuitContraparte = ObtenerCuitContraparte(null),
                    FechaComprobante = _fechaFactura?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    MonedaId = request.MonedaId,
                    Importe = TotalSeleccionado
                });
            }

            return comprobantes;
        }

        /// <summary>
        /// Returns true only for document type codes 80, 86 and 87; null and any other code return
        /// false.
        /// </summary>
        private static bool EsDocumentoTipoCuit(int? tipoDocumento)
        {
            return tipoDocumento is 80 or 86 or 87;
        }

        /// <summary>
        /// A positive number with exactly 11 digits is returned unchanged. Any other positive
        /// number returns null unless the receptor's document type passes EsDocumentoTipoCuit. In
        /// that case, and whenever the argument is null or not positive, the receptor's document
        /// number is returned if its type passes and the number is positive; otherwise the result
        /// is null.
        /// </summary>
        private long? ObtenerCuitContraparte(long? cuitAsociado)
        {
            if (cuitAsociado.HasValue && cuitAsociado.Value > 0)
            {
                var digits = Math.Abs(cuitAsociado.Value).ToString(CultureInfo.InvariantCulture);
                if (digits.Length == 11)
                {
                    return cuitAsociado;
                }

                if (!EsDocumentoTipoCuit(_factura.DocTipoReceptor))
                {
                    return null;
                }
            }

            if (EsDocumentoTipoCuit(_factura.DocTipoReceptor)
                && _factura.DocNroReceptor.HasValue
                && _factura.DocNroReceptor.Value > 0)
            {
                return _factura.DocNroReceptor;
            }

            return null;
        }

        /// <summary>
        /// Builds one PDF reference per accepted row, using the same counterpart and date fallbacks
        /// as the stored records. It always adds the receptor's name and document from the invoice.
        /// </summary>
        private List<NotaPdfComprobanteReferencia> CrearReferenciasPdf(List<AsociadoParsed> asociadosParsed, AfipFacturaRequest request)
        {
            var referencias = new List<NotaPdfComprobanteReferencia>(asociadosParsed.Count);
            foreach (var asociado in asociadosParsed)
            {
                referencias.Add(new NotaPdfComprobanteReferencia(
                    asociado.Tipo,
                    AfipNotaHelper.ObtenerDescripcionComprobante(asociado.Tipo),
                    asociado.PuntoVenta,
                    asociado.Numero,
                    asociado.Fecha ?? _fechaFactura,
                    ObtenerCuitContraparte(asociado.Cuit),
                    _factura.NombreReceptor,
                    _factura.DocTipoReceptor,
                    _factura.DocNroReceptor));
            }

            // Same fallback as for stored records: with no rows, the invoice itself becomes the
            // single reference.
            if (referencias.Count == 0)
            {
                referencias.Add(new NotaPdfComprobanteReferencia(
                    _factura.TipoCbte ?? request.TipoComprobanteAfip,
                    AfipNotaHelper.ObtenerDescripcionComprobante(_factura.TipoCbte ?? request.TipoComprobanteAfip),
                    _factura.PtoVta ?? request.PuntoVenta,
                    _factura.NroCbte ?? 0,
                    _fechaFactura,
                    ObtenerCuitContraparte(null),
                    _factura.NombreReceptor,
                    _factura.DocTipoReceptor,
                    _factura.DocNroReceptor));
            }

            return referencias;
        }

        /// <summary>
        /// In A4 mode, a value not among OpcionesCopiasA4 snaps to the first option. Otherwise the
        /// value is clamped to 1..5, so 9 becomes 5 and 0 becomes 1. Even when the value does not
        /// change, the A4 selection is resynced so the selector stays on the stored option.
        /// </summary>
        public int CantidadCopias
        {
            get => _cantidadCopias;
            set
            {
                var nuevoValor = value;
                if (UsaOpcionesCopiasA4)
                {
                    nuevoValor = OpcionesCopiasA4.FirstOrDefault(o => o.Cantidad == nuevoValor)?.Cantidad
                        ?? OpcionesCopiasA4.First().Cantidad;
                }
                else
                {
                    nuevoValor = Math.Clamp(nuevoValor, 1, 5);
                }

                if (_cantidadCopias == nuevoValor)
                {
                    if (UsaOpcionesCopiasA4)
                    {
                        SincronizarOpcionCopiasA4(nuevoValor);
                    }
                    return;
                }
                _cantidadCopias = nuevoValor;
                if (UsaOpcionesCopiasA4)
                {
                    SincronizarOpcionCopiasA4(nuevoValor);
                }
                OnPropertyChanged(nameof(CantidadCopias));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
            }
        }

        public bool ImprimirNota
        {
            get => _imprimirNota;
            set
            {
                if (_imprimirNota == value)
                {
                    return;
                }

                _imprimirNota = value;
                OnPropertyChanged(nameof(ImprimirNota));
            }
        }

        /// <summary>
        /// Fiscal issuing needs the fiscal service to be available and the original invoice to be
        /// fiscal.
        /// </summary>
        public bool PuedeEmitirFiscalmente => _afipDisponible && _facturaEsFiscal;
        public bool PuedeEnviarNotaEmail => PlanGatingHelper.PuedeEnviarFacturasEmail();

        /// <summary>
        /// Several email hints depend on this flag, so all of them are re-raised with it.
        /// </summary>
        public bool EnviarNotaPorEmail
        {
            get => _enviarNotaPorEmail;
            set
            {
                if (_enviarNotaPorEmail == value)
                {
                    return;
                }

                _enviarNotaPorEmail = value;
                OnPropertyChanged(nameof(EnviarNotaPorEmail));
                OnPropertyChanged(nameof(MostrarCheckboxGuardarEmail));
                OnPropertyChanged(nameof(GuardarEmailTexto));
                OnPropertyChanged(nameof(EmailAyudaTexto));
                OnPropertyChanged(nameof(MostrarAyudaEmail));
            }
        }

        public bool GuardarEmailEnCliente
        {
            get => _guardarEmailEnCliente;
            set
            {
                if (_guardarEmailEnCliente != value)
                {
                    _guardarEmailEnCliente = value;
                    OnPropertyChanged(nameof(GuardarEmailEnCliente));
                }
            }
        }

        /// <summary>
        /// The selector appears only when a current-account credit is chosen and the sale had no
        /// customer assigned.
        /// </summary>
        public bool MostrarSelectorClienteCuentaCorriente => EsCreditoCuentaCorrienteSeleccionado && !_clienteOriginalAsignado;

        /// <summary>
        /// Compared by reference, so a different instance of the same customer still counts as a
        /// change. A customer with a positive Id becomes the receptor, using RazonSocial when
        /// Nombre is blank. That customer's email fills EmailDestinatario only if the field is
        /// empty. Clearing the selection resets the receptor only when no original customer was
        /// assigned.
        /// </summary>
        public Cliente? ClienteCuentaCorrienteSeleccionado
        {
            get => _clienteCuentaCorrienteSeleccionado;
            set
            {
                if (ReferenceEquals(_clienteCuentaCorrienteSeleccionado, value))
                {
                    return;
                }

                _clienteCuentaCorrienteSeleccionado = value;

                if (value != null && value.Id > 0)
                {
                    _clienteIdReceptor = value.Id;
                    _nombreClienteReceptor = string.IsNullOrWhiteSpace(value.Nombre) ? value.RazonSocial : value.Nombre;
                    _clienteTeniaEmail = !string.IsNullOrWhiteSpace(value.Email);
                    _emailClienteOriginal = NormalizarEmail(value.Email);

                    if (string.IsNullOrWhiteSpace(EmailDestinatario) && !string.IsNullOrWhiteSpace(value.Email))
                    {
                        EmailDestinatario = value.Email.Trim();
                    }
                }
                else if (!_clienteOriginalAsignado)
                {
                    _clienteIdReceptor = null;
                    _nombreClienteReceptor = null;
                    _clienteTeniaEmail = false;
                    _emailClienteOriginal = string.Empty;
                }

                OnPropertyChanged(nameof(ClienteCuentaCorrienteSeleccionado));
                OnPropertyChanged(nameof(PuedeAplicarACuentaCorriente));
                OnPropertyChanged(nameof(EsCreditoCuentaCorrienteSeleccionado));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(MostrarCheckboxGuardarEmail));
                OnPropertyChanged(nameof(GuardarEmailTexto));
                OnPropertyChanged(nameof(EmailAyudaTexto));
                OnPropertyChanged(nameof(MostrarAyudaEmail));
            }
        }

        public bool MostrarCheckboxGuardarEmail =>
            EnviarNotaPorEmail &&
            (!_clienteTeniaEmail || !string.Equals(NormalizarEmail(EmailDestinatario), _emailClienteOriginal, StringComparison.OrdinalIgnoreCase));

        public bool MostrarAyudaEmail => EnviarNotaPorEmail;

        public string GuardarEmailTexto => _clienteTeniaEmail
            ? "Actualizar el email guardado en la ficha del cliente"
            : "Guardar este email en la ficha del cliente";

        /// <summary>
        /// Picks the hint that matches the checkbox state: empty when email is off, a save prompt
        /// when no email is stored, and an update or confirmation text otherwise.
        /// </summary>
        public string EmailAyudaTexto
        {
            get
            {
                if (!EnviarNotaPorEmail)
                {
                    return string.Empty;
                }

                if (!_clienteTeniaEmail)
                {
                    return "La nota se enviará en formato A4. Este cliente no tiene un email guardado; si querés, podés dejarlo guardado para la próxima.";
                }

                return MostrarCheckboxGuardarEmail
                    ? "La nota se enviará en formato A4. Estás usando un email distinto al guardado; marcá la casilla si querés actualizarlo en la ficha del cliente."
                    : "La nota se enviará en formato A4 al email ya guardado del cliente.";
            }
        }

        /// <summary>
        /// A null value is stored as empty. If the new address matches the saved one and the
        /// checkbox hides, a pending "save email" choice is cleared so it cannot apply unseen.
        /// </summary>
        public string EmailDestinatario
        {
            get => _emailDestinatario;
            set
            {
                if (_emailDestinatario != value)
                {
                    _emailDestinatario = value ?? string.Empty;
                    OnPropertyChanged(nameof(EmailDestinatario));

                    if (!MostrarCheckboxGuardarEmail && GuardarEmailEnCliente)
                    {
                        GuardarEmailEnCliente = false;
                    }

                    OnPropertyChanged(nameof(MostrarCheckboxGuardarEmail));
                    OnPropertyChanged(nameof(GuardarEmailTexto));
                    OnPropertyChanged(nameof(EmailAyudaTexto));
                    OnPropertyChanged(nameof(MostrarAyudaEmail));
                }
            }
        }

        private static string NormalizarEmail(string? email)
            => (email ?? string.Empty).Trim();

        public bool MostrarAvisoAfipNoDisponible => !_afipDisponible;

        /// <summary>
        /// With the fiscal service unavailable, the getter always reports true and the setter
        /// stores true whatever value it receives.
        /// </summary>
        public bool EmitirComoNoFiscal
        {
            get => !_afipDisponible || _emitirComoNoFiscal;
            set
            {
                var nuevoValor = !_afipDisponible || value;
                if (_emitirComoNoFiscal == nuevoValor)
                {
                    return;
                }

                _emitirComoNoFiscal = nuevoValor;
                OnPropertyChanged(nameof(EmitirComoNoFiscal));
                OnPropertyChanged(nameof(EmitirComoFiscal));
                OnPropertyChanged(nameof(MostrarAvisoModoEmision));
                OnPropertyChanged(nameof(MensajeModoEmision));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
            }
        }

        /// <summary>
        /// Setting true switches the mode only when fiscal issuing is possible and non-fiscal is
        /// currently on. Setting false while fiscal issuing is impossible re-raises the change so a
        /// bound control reverts to the computed value. Setting false otherwise changes nothing.
        /// </summary>
        public bool EmitirComoFiscal
        {
            get => !_emitirComoNoFiscal && _afipDisponible && _facturaEsFiscal;
            set
            {
                if (value && _afipDisponible && _facturaEsFiscal && _emitirComoNoFiscal)
                {
                    EmitirComoNoFiscal = false;
                    return;
                }

                if (!value)
                {
                    if (!_afipDisponible || !_facturaEsFiscal)
                    {
                        OnPropertyChanged(nameof(EmitirComoFiscal));
                    }
                }
            }
        }

        public bool MostrarAvisoModoEmision => EmitirComoNoFiscal;

        /// <summary>
        /// Returns the internal-numbering notice only in non-fiscal mode, and an empty string in
        /// fiscal mode.
        /// </summary>
        public string MensajeModoEmision
        {
            get
            {
                if (!EmitirComoNoFiscal)
                {
                    return string.Empty;
                }

                return "Se utilizará numeración interna y el comprobante quedará registrado como nota no fiscal.";
            }
        }
    }
}
