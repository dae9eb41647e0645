/*
 * Handles the receiving customer when a sale is confirmed. GuardarClienteSiCorrespondeAsync
 * decides whether the customer must be stored. It checks the name and document, resolves conflicts
 * with stored records through ClienteVentaResolver, then saves and reselects the record in
 * ClientesDisponibles. FacturaValida checks the emitter settings and the receptor data before an
 * invoice is issued, showing a message at the first failure. BuscarConstancia_Click queries the
 * inscription service, cancelling any earlier query. AplicarDatosConstancia then writes the
 * returned data into the receptor fields. Small helpers map voucher letters and document types to
 * numeric codes.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using PdfiumViewer;
using sistemaStock.Models;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System.Diagnostics;
using System.Globalization;
using SkiaSharp;
using System.Net.Mail;
using System.Printing;
using System.Threading;

namespace sistemaStock.Ventanas
{
    public partial class ConfirmarVenta : Window, System.ComponentModel.INotifyPropertyChanged, sistemaStock.Helpers.IConfirmarVentaData
    {
        /// <summary>
        /// Returns true when the sale may continue as far as the customer is concerned: either
        /// nothing had to be stored, or the customer was saved and selected. Returns false after a
        /// warning, on cancellation, or on any exception. Saving is forced, even with
        /// GuardarCliente off, when a payment uses "Cuenta Corriente" and no customer with a
        /// positive Id is selected.
        /// </summary>
        private async Task<bool> GuardarClienteSiCorrespondeAsync()
        {
            var swTotal = Stopwatch.StartNew();
            // The method name is compared ignoring case, so "cuenta corriente" also forces a
            // customer.
            bool usaCuentaCorriente = Pagos.Any(p => p.Metodo.Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase));
            // A null ClienteSeleccionado makes the lifted comparison false, so no customer counts
            // as chosen.
            bool clienteElegido = ClienteSeleccionado?.Id > 0;
            bool obligaGuardarCliente = usaCuentaCorriente && !clienteElegido;
            // Early exit: the user did not ask to save and no current-account payment requires it.
            if (!GuardarCliente && !obligaGuardarCliente)
            {
                swTotal.Stop();
                return true;
            }

            var swCompletarDoc = Stopwatch.StartNew();
            // Runs before the name and document checks below so that they see whatever this call
            // fills in.
            CompletarDocumentoConsumidorFinalSiFalta();
            swCompletarDoc.Stop();

            // When saving is forced by a current-account payment, the specific current-account
            // notice replaces the generic missing-name message.
            if (string.IsNullOrWhiteSpace(RazonSocialReceptor))
            {
                if (obligaGuardarCliente)
                {
                    MostrarAvisoClienteCuentaCorrienteRequerido();
                    swTotal.Stop();
                    return false;
                }
                CustomMessageBox.Show("La razón social es obligatoria para guardar el cliente.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                swTotal.Stop();
                return false;
            }

            // The digits-only value is compared with "0" below, so a zero document is handled the
            // same as no document at all.
            string dni = SoloDigitos(NroDocReceptor);
            bool clienteDesdeLista = ClienteSeleccionado?.Id > 0;
            // A missing or zero document blocks only new customers; a customer already picked from
            // the list (Id > 0) may continue without one.
            if (string.IsNullOrWhiteSpace(dni) || dni == "0")
            {
                if (!clienteDesdeLista)
                {
                    if (obligaGuardarCliente)
                    {
                        MostrarAvisoClienteCuentaCorrienteRequerido();
                        swTotal.Stop();
                        return false;
                    }
                    CustomMessageBox.Show("El documento es obligatorio para guardar un cliente nuevo.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    swTotal.Stop();
                    return false;
                }
            }

            try
            {
                // Captured before the selection changes and restored after each
                // SeleccionarClienteDisponible call on the success paths. This puts back the
                // email-send setting the user had before saving.
                var emailSendState = CaptureEmailSendState();
                bool existe = false;
                Cliente? existente = null;

                var swResolve = Stopwatch.StartNew();
                // Only a chosen customer is passed; otherwise null lets the resolver work from the
                // document and name alone. PreguntarSiEsElMismoCliente is the callback used when a
                // stored name differs. No cancellation token is supplied.
                var resolucion = await ClienteVentaResolver.ResolverAsync(
                    _dbHelper,
                    clienteElegido ? ClienteSeleccionado : null,
                    dni,
                    RazonSocialReceptor,
                    PreguntarSiEsElMismoCliente,
                    CancellationToken.None);
                swResolve.Stop();

                // A decision exists only when the resolver had to ask. A name conflict is logged
                // with the stored Id, both names, the document and whether it came from the chosen
                // customer or a matching document.
                if (resolucion.Decision.HasValue)
                {
                    var decision = resolucion.Decision!.Value;
                    var conflicto = resolucion.Encontrado;
                    if (conflicto != null)
                    {
                        AppLog.Info("Clientes", "ClienteConOtroNombre",
                            "El nombre de la venta no es el del cliente encontrado.",
                            decision.ToString(),
                            extra: new Dictionary<string, string>
                            {
                                ["ClienteId"] = conflicto.Id.ToString(CultureInfo.InvariantCulture),
                                ["NombreGuardado"] = conflicto.RazonSocial,
                                ["NombreEscrito"] = RazonSocialReceptor,
                                ["NroDoc"] = dni,
                                ["Origen"] = clienteElegido ? "ClienteElegido" : "MismoDocumento"
                            });
                    }
                }

                // A cancelled question returns false with no further message, leaving the window
                // as it was.
                if (resolucion.Cancelado)
                {
                    swTotal.Stop();
                    return false;
                }

                // When the user says the data belongs to another person, two things block the
                // sale. A balance in favor tied to the current customer prevents switching, and
                // the new person must have a non-zero document.
                if (resolucion.Decision == ClienteExistenteDecision.OtraPersona)
                {
                    if (ClienteBloqueadoPorSaldoFavor)
                    {
                        CustomMessageBox.Show(
                            "El saldo a favor aplicado pertenece a un cliente específico. Para usar otro cliente, quitá el saldo a favor del carrito.",
                            "Cliente bloqueado",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        swTotal.Stop();
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(dni) || dni == "0")
                    {
                        // The wording depends on whether current account is used, matching the
                        // earlier checks.
                        if (usaCuentaCorriente)
                        {
                            MostrarAvisoClienteCuentaCorrienteRequerido();
                        }
                        else
                        {
                            CustomMessageBox.Show("El documento es obligatorio para guardar un cliente nuevo.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        swTotal.Stop();
                        return false;
                    }
                }

                // The resolved record decides whether SaveClienteAsync updates (existe true) or
                // inserts.
                existente = resolucion.Existente;
                existe = existente != null;

                // The typed document and type are the defaults and may be replaced by the stored
                // ones below.
                string documentoParaGuardar = dni;
                string documentoSeleccionado = TipoDocReceptorSeleccionado;
                string? correoParaGuardar = null;
                if (existente != null)
                {
                    string? docExistente = SoloDigitos(existente.NroDoc);
                    // Asks only when the stored customer has a real document and the sale carries
                    // none or 0. Any answer other than Yes keeps the stored document and type and
                    // writes the document back into NroDocReceptor. For example, stored "30111222"
                    // with sale "0" and No gives documentoParaGuardar "30111222".
                    if (!string.IsNullOrWhiteSpace(docExistente) &&
                        docExistente != "0" &&
                        (string.IsNullOrWhiteSpace(documentoParaGuardar) || documentoParaGuardar == "0") &&
                        CustomMessageBox.Show(
                            $"El cliente seleccionado ya tiene guardado el documento {docExistente}.\n\nLa venta quedó con documento 0 de Consumidor Final. ¿Querés reemplazar el documento guardado por 0?",
                            "Confirmar cambio de documento",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        documentoParaGuardar = docExistente;
                        // A blank stored type is inferred from the stored customer rather than
                        // taken from the form.
                        documentoSeleccionado = string.IsNullOrWhiteSpace(existente.TipoDoc)
                            ? InferirTipoDocumentoCliente(existente)
                            : existente.TipoDoc!;
                        NroDocReceptor = docExistente;
                    }

                    // The stored email is kept, trimmed, unless a valid email from the form
                    // overrides it just below.
                    correoParaGuardar = string.IsNullOrWhiteSpace(existente.Email) ? null : existente.Email!.Trim();
                }

                var emailDestino = NormalizarEmail(EmailDestinatario);
                // Only a normalized email that passes validation replaces the stored one, and only
                // with GuardarEmailEnCliente on. An invalid address leaves the stored email in
                // place.
                if (GuardarEmailEnCliente && EsEmailValido(emailDestino))
                {
                    correoParaGuardar = emailDestino;
                }

                // Joined with a space and trimmed, so a missing surname or first name leaves no
                // stray space.
                var nombreCompleto = (NombreReceptor + " " + ApellidoReceptor).Trim();
                // Blank optional fields are stored as null rather than empty strings.
                // LimiteCredito is carried over from the existing record (null for a new one)
                // because no field here sets it.
                var nuevo = new Cliente
                {
                    RazonSocial = RazonSocialReceptor.Trim(),
                    Nombre = nombreCompleto,
                    TipoDoc = documentoSeleccionado,
                    NroDoc = string.IsNullOrWhiteSpace(documentoParaGuardar) ? null : documentoParaGuardar,
                    CondicionIVA = CondicionIvaReceptorSeleccionada,
                    Domicilio = string.IsNullOrWhiteSpace(DomicilioReceptor) ? null : DomicilioReceptor.Trim(),
                    Observaciones = string.IsNullOrWhiteSpace(ObservacionesReceptor) ? null : ObservacionesReceptor.Trim(),
                    Email = string.IsNullOrWhiteSpace(correoParaGuardar) ? null : correoParaGuardar,
                    LimiteCredito = existente?.LimiteCredito
                };

                if (existente != null)
                {
                    // Copying the Id makes the save target the existing record instead of creating
                    // another.
                    nuevo.Id = existente.Id;
                }

                // An existing customer without a current-account payment is updated on a
                // thread-pool task that is not awaited; errors there are only logged. The locally
                // built object is selected at once. With current account, the code below awaits
                // the save and re-reads the record before returning.
                if (existe && !usaCuentaCorriente)
                {
                    // Locals are captured by the lambda, so the task works with these values and
                    // not the window's fields.
                    var clienteParaGuardar = nuevo;
                    var dbHelper = _dbHelper;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await dbHelper.SaveClienteAsync(clienteParaGuardar, true);
                        }
                        catch (Exception ex)
                        {
                            AppLog.Error("ConfirmarVenta", "GuardarClienteBackground", ex.Message, ex);
                        }
                    });
                    SeleccionarClienteDisponible(nuevo);
                    RestoreEmailSendState(emailSendState);
                    GuardarCliente = false;
                    swTotal.Stop();
                    return true;
                }

                var swSave = Stopwatch.StartNew();
                // The second argument tells the save whether to update an existing record or
                // insert a new one.
                await _dbHelper.SaveClienteAsync(nuevo, existe);
                swSave.Stop();

                var swFetch = Stopwatch.StartNew();
                // Re-reads by Id when the object has one; a new customer without an Id is looked
                // up by document. A blank document gives null.
                Cliente? actualizado = nuevo.Id > 0
                    ? await _dbHelper.GetClienteByIdAsync(nuevo.Id)
                    : (string.IsNullOrWhiteSpace(documentoParaGuardar) ? null : await _dbHelper.GetClientePorNroDocAsync(documentoParaGuardar));
                swFetch.Stop();
                if (actualizado != null)
                {
                    SeleccionarClienteDisponible(actualizado);
                    RestoreEmailSendState(emailSendState);
                }
                else if (nuevo.Id > 0)
                {
                    SeleccionarClienteDisponible(nuevo);
                    RestoreEmailSendState(emailSendState);
                }

                // Cleared so the save request does not carry over to a later confirmation.
                GuardarCliente = false;
                swTotal.Stop();
                return true;
            }
            catch (Exception ex)
            {
                swTotal.Stop();
                CustomMessageBox.Show("Error al guardar cliente: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>Decisión cuando el cliente elegido ya fue guardado con un nombre distinto (tests / composición).</summary>
        internal Func<Cliente, string, ClienteExistenteDecision>? PreguntarClienteExistente { get; set; }

        /// <summary>
        /// Uses the injected delegate when one is set. Otherwise shows a stacked-option dialog
        /// built by ClienteIdentidad and turns the chosen option back into a decision.
        /// </summary>
        private ClienteExistenteDecision PreguntarSiEsElMismoCliente(Cliente existente, string nombreEscrito)
        {
            if (PreguntarClienteExistente != null)
                return PreguntarClienteExistente(existente, nombreEscrito);

            var eleccion = CustomMessageBox.ShowStackedOptions(
                ClienteIdentidad.MensajeOtroNombre(existente, nombreEscrito),
                "¿Es el mismo cliente?",
                320,
                ClienteIdentidad.OpcionesOtroNombre(existente, nombreEscrito));
            return ClienteIdentidad.DecisionDeOpcion(eleccion);
        }

        /// <summary>
        /// Replaces the list entry with the same positive Id, keeping its position, or appends the
        /// customer, then selects it. Ids of 0 or less never match, so such a customer is always
        /// appended.
        /// </summary>
        private void SeleccionarClienteDisponible(Cliente cliente)
        {
            int indiceClienteExistente = -1;
            for (int i = 0; i < ClientesDisponibles.Count; i++)
            {
                if (ClientesDisponibles[i].Id == cliente.Id && cliente.Id > 0)
                {
                    indiceClienteExistente = i;
                    break;
                }
            }

            if (indiceClienteExistente >= 0)
            {
                ClientesDisponibles[indiceClienteExistente] = cliente;
            }
            else
            {
                ClientesDisponibles.Add(cliente);
            }

            ClienteSeleccionado = cliente;
        }

        // Solo valida AFIP si EmitirFactura está activo
        private bool FacturaValida()
        {
            var sw = Stopwatch.StartNew();
            // Runs before the EmitirFactura check, so the document completion applies to every
            // sale, invoiced or not.
            CompletarDocumentoConsumidorFinalSiFalta();

            if (!EmitirFactura)
            {
                sw.Stop();
                return true;
            }

            // Missing credentials lead to the certificate offer instead of a plain message, and
            // validation stops.
            if (!TieneCredencialesAfipConfiguradas())
            {
                sw.Stop();
                OfrecerCertificadoArca();
                return false;
            }

            string condicionIvaEmisor = CondicionIvaEmisorNormalizada;
            // Only these three emitter conditions are accepted; any other text, including empty,
            // fails.
            if (condicionIvaEmisor != "IVA Responsable Inscripto" &&
                condicionIvaEmisor != "Monotributo" &&
                condicionIvaEmisor != "Exento")
            {
                sw.Stop();
                CustomMessageBox.Show(
                    "Configurá una condición IVA válida para el emisor en Ajustes -> Datos ARCA.",
                    "Configuración fiscal inválida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The stored CUIT is converted with the invariant culture so the digit string has no
            // group separators.
            string cuitEmisorStr = Settings.Default.CuitEmisor.ToString(CultureInfo.InvariantCulture);
            if (!ValidarCUIT(cuitEmisorStr))
            {
                sw.Stop();
                CustomMessageBox.Show(
                    "Configurá un CUIT válido para el emisor en Ajustes -> Datos ARCA.",
                    "Configuración fiscal inválida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The point of sale must lie in 1–9999 inclusive; 0 or 10000 fail.
            if (PuntoVentaAfip < 1 || PuntoVentaAfip > 9999)
            {
                sw.Stop();
                CustomMessageBox.Show(
                    "Configurá un punto de venta válido entre 1 y 9999 en Ajustes -> Datos ARCA.",
                    "Configuración fiscal inválida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TipoCbte))
            {
                sw.Stop();
                ShowFieldError("Seleccioná un tipo de comprobante.", CmbTipoComp);
                return false;
            }

            // A code of 0 or less means the selected type mapped to no known voucher, and the
            // value must also be one of the offered types.
            if (TipoComprobanteAfipCodigo <= 0 || !TiposCbte.Contains(TipoCbte))
            {
                sw.Stop();
                ShowFieldError("El tipo de comprobante seleccionado no es válido.", CmbTipoComp);
                return false;
            }

            if (!CondicionesIvaReceptor.Contains(CondicionIvaReceptorSeleccionada))
            {
                sw.Stop();
                ShowFieldError("Seleccioná una condición IVA válida para el receptor.", CmbIvaReceptor);
                return false;
            }

            if (!TiposDocumentoReceptor.Contains(TipoDocReceptorSeleccionado) || TipoDocReceptorAfipCodigo <= 0)
            {
                sw.Stop();
                ShowFieldError("Seleccioná un tipo de documento válido para el receptor.", CmbTipoDocReceptor);
                return false;
            }

            // The "Cons. Final" document type skips every number check; all other types go through
            // them.
            if (TipoDocReceptorSeleccionado != "Cons. Final")
            {
                // Consumer final with DNI "0" is the one case allowed through without a positive
                // document number.
                bool consumidorFinalDni0 = CondicionIvaReceptorSeleccionada == "Consumidor Final" &&
                    TipoDocReceptorSeleccionado == "DNI" &&
                    SoloDigitos(NroDocReceptor) == "0";
                if (!consumidorFinalDni0 && NumeroDocumentoReceptorLong <= 0)
                {
                    sw.Stop();
                    ShowFieldError("Ingresá un número de documento válido.", TxtDocumentoFiscal);
                    return false;
                }

                if (TipoDocReceptorSeleccionado == "CUIT" || TipoDocReceptorSeleccionado == "CUIL")
                {
                    string cuit = SoloDigitos(NroDocReceptor);
                    // CUIT and CUIL need exactly CUIT_AUTOCOMPLETE_DIGITS digits and a valid check
                    // digit.
                    if (cuit.Length != CUIT_AUTOCOMPLETE_DIGITS || !ValidarCUIT(cuit))
                    {
                        sw.Stop();
                        ShowFieldError("El CUIT/CUIL debe tener 11 dígitos y un dígito verificador válido.", TxtDocumentoFiscal);
                        return false;
                    }

                    // A CUIT or CUIL receptor also requires a business name and an address.
                    if (string.IsNullOrWhiteSpace(RazonSocialReceptor))
                    {
                        sw.Stop();
                        ShowFieldError("La razón social es obligatoria.", TxtRazonSocialFiscal);
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(DomicilioReceptor))
                    {
                        sw.Stop();
                        ShowFieldError("El domicilio es obligatorio.", TxtDomicilioFiscal);
                        return false;
                    }
                }
            }
            else
            {
                // For an unidentified consumer on a B or C voucher, a total at or above 10,000,000
                // only shows a notice and does not fail. For example, 10,000,000 warns and
                // 9,999,999.99 does not.
                decimal limite = 10000000m;
                if (TipoCbte == "B" || TipoCbte == "C")
                {
                    if (Total >= limite)
                    {
                        CustomMessageBox.Show(
                            $"ARCA obliga identificar al Consumidor Final a partir de: $10.000.000",
                            "Identificación requerida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }

            // Factura A needs a Responsible Inscripto emitter and a receptor accepted by
            // AfipReceptorValidacion.ReceptorAdmiteFacturaA.
            if (TipoCbte == "A")
            {
                if (CondicionIvaEmisorNormalizada != "IVA Responsable Inscripto")
                {
                    CustomMessageBox.Show(
                        "Para Factura A: el emisor debe ser Responsable Inscripto.",
                        "Validación Factura A",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                if (!AfipReceptorValidacion.ReceptorAdmiteFacturaA(CondicionIvaReceptorSeleccionada, TipoDocReceptorSeleccionado))
                {
                    CustomMessageBox.Show(
                        "Para Factura A: el receptor debe ser Responsable Inscripto (con CUIT) o Monotributo (con CUIT).",
                        "Validación Factura A",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }

            sw.Stop();
            return true;
        }

        /// <summary>
        /// Event handlers must be async void. Requires a real constancia service and a document
        /// with at least one digit before querying.
        /// </summary>
        private async void BuscarConstancia_Click(object sender, RoutedEventArgs e)
        {
            if (_constanciaService is NullConstanciaInscripcionService)
            {
                CustomMessageBox.Show("Configura tus credenciales en Ajustes ? Datos ARCA para poder consultar ARCA.",
                                "Servicio no disponible", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string documento = SoloDigitos(NroDocReceptor);
            if (string.IsNullOrWhiteSpace(documento))
            {
                CustomMessageBox.Show("Ingresá un CUIT o DNI antes de realizar la búsqueda.", "Documento requerido", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The previous query's source is cancelled and disposed before a new one is stored.
            // The finally block compares sources to tell whether this call is still the latest.
            _constanciaCts?.Cancel();
            _constanciaCts?.Dispose();
            var cts = new CancellationTokenSource();
            _constanciaCts = cts;

            try
            {
                BuscandoConstancia = true;
                Mouse.OverrideCursor = Cursors.Wait;

                // A newer click cancels this await, which lands in the OperationCanceledException
                // branch.
                var persona = await _constanciaService.BuscarPersonaAsync(documento, _constanciaCts.Token);
                if (persona == null)
                {
                    CustomMessageBox.Show("No se encontraron datos para el documento ingresado.", "Sin resultados", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Prefers the document returned by the service and falls back to the typed one.
                var documentoBuscado = SoloDigitos(persona.Documento ?? documento);
                if (!string.IsNullOrEmpty(documentoBuscado))
                {
                    // The stored customer with that document is added to ClientesDisponibles if
                    // missing. AplicarDatosConstancia can then find it when matching by document.
                    var guardado = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetClientePorNroDocAsync(documentoBuscado, ct),
                        "ConfirmarVenta.ClienteDocumento",
                        _constanciaCts.Token);
                    if (guardado != null && !ClientesDisponibles.Any(c => c.Id == guardado.Id))
                        ClientesDisponibles.Add(guardado);
                }

                // Receives the typed document, not the returned one, so it can tell whether the
                // user typed a DNI-length number.
                AplicarDatosConstancia(persona, documento);
            }
            catch (OperationCanceledException)
            {
                // Ignorar, hubo una nueva consulta
            }
            catch (ConstanciaInscripcionException ex)
            {
                CustomMessageBox.Show(ex.Message, "Respuesta de ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("No se pudo obtener la constancia: " + ex.Message, "Error al consultar ARCA", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the latest query resets the cursor, the busy flag and the field. An older,
                // superseded call leaves them for the newer one but still disposes its own source.
                if (ReferenceEquals(_constanciaCts, cts))
                {
                    Mouse.OverrideCursor = null;
                    BuscandoConstancia = false;
                    _constanciaCts = null;
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Decides which document and type to apply and offers a stored customer that matches. It
        /// then clears the receptor fields and fills them from the service data, keeping a typed
        /// DNI for consumer-final sales when the service agrees.
        /// </summary>
        private void AplicarDatosConstancia(AfipConstanciaPersona persona, string documentoConsultado)
        {
            string? documentoDevuelto = persona.Documento?.TrimToNull();
            string documentoNormalizado = new string((documentoDevuelto ?? string.Empty).Where(char.IsDigit).ToArray());
            string digitosConsulta = new string(documentoConsultado.Where(char.IsDigit).ToArray());
            // Up to 8 digits counts as a DNI: "30111222" gives true, an 11-digit CUIT gives false,
            // an empty value gives false.
            bool docOriginalDni = digitosConsulta.Length > 0 && digitosConsulta.Length <= 8;

            bool esConsumidorFinal = TipoDocReceptorSeleccionado == "DNI" && CondicionIvaReceptorSeleccionada == "Consumidor Final";
            string? condicionAfip = persona.CondicionIva?.TrimToNull();
            // With no condition from the service, the current selection decides whether the person
            // counts as consumer final.
            bool afipEsConsumidorFinal = condicionAfip?.Equals("Consumidor Final", StringComparison.OrdinalIgnoreCase) ?? CondicionIvaReceptorSeleccionada == "Consumidor Final";

            // Keeps a DNI instead of the returned CUIT when all three hold: the typed value is DNI
            // length, the form is DNI with consumer final, and the service agrees.
            bool forzarDni =
                docOriginalDni &&
                esConsumidorFinal &&
                afipEsConsumidorFinal;

            string? documentoAplicado = !string.IsNullOrWhiteSpace(documentoDevuelto)
                ? documentoDevuelto
                : digitosConsulta;

            if (forzarDni && !string.IsNullOrWhiteSpace(digitosConsulta))
                documentoAplicado = digitosConsulta;

            // El tipo viene del documento devuelto por API/cache.
            // Tomamos dígitos por si la API trae guiones u otros caracteres aunque el tipo sea CUIT.
            int longitudDoc = documentoNormalizado.Length;
            // If the returned document has no digits, the length comes from the document that will
            // be applied.
            if (longitudDoc == 0) longitudDoc = new string(documentoAplicado!.Where(char.IsDigit).ToArray()).Length;
            string? tipoAutomatico = null;
            string? tipoDevuelto = persona.TipoClave?.TrimToNull();
            // Type priority: forced DNI first, then a returned key of CUIT, CUIL or CDI, all set
            // as "CUIT", then a length of 8 or less, then a DNI-length typed value. Otherwise the
            // type is left unchanged.
            if (forzarDni)
                tipoAutomatico = "DNI";
            else if (!string.IsNullOrWhiteSpace(tipoDevuelto) &&
                (tipoDevuelto.Equals("CUIT", StringComparison.OrdinalIgnoreCase)
                || tipoDevuelto.Equals("CUIL", StringComparison.OrdinalIgnoreCase)
                || tipoDevuelto.Equals("CDI", StringComparison.OrdinalIgnoreCase)))
                tipoAutomatico = "CUIT";
            else if (longitudDoc > 0 && longitudDoc <= 8)
                tipoAutomatico = "DNI";
            else if (docOriginalDni)
                tipoAutomatico = "DNI";

            Cliente? coincidencia = null;
            // Matching uses only the digits of the returned document, compared with the digits of
            // each stored document.
            if (!string.IsNullOrWhiteSpace(documentoNormalizado))
            {
                coincidencia = ClientesDisponibles.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.NroDoc) &&
                    new string(c.NroDoc.Where(char.IsDigit).ToArray()) == documentoNormalizado);
            }

            if (coincidencia != null)
            {
                var opcion = CustomMessageBox.Show(
                    "Se encontró un cliente guardado con este documento.\n\nSeleccioná \"Sí\" para completar los campos con los datos guardados.\nSeleccioná \"No\" para usar la información obtenida de ARCA.",
                    "Documento ya registrado",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Yes loads the stored customer and stops here. No goes on with the service data.
                // Any other result, such as closing the dialog, stops without changes.
                if (opcion == MessageBoxResult.Yes)
                {
                    SeleccionarClienteParaAutocompletar(coincidencia);
                    return;
                }

                if (opcion != MessageBoxResult.No)
                    return;
            }

            // Selects, in order, an entry with Id -1, then the match, then the first entry, before
            // the receptor fields are cleared.
            var clienteActual = ClientesDisponibles.FirstOrDefault(c => c.Id == -1) ??
            coincidencia ??
            ClientesDisponibles.FirstOrDefault();

            if (clienteActual != null)
                SeleccionarClienteParaAutocompletar(clienteActual);

            LimpiarCamposReceptorParaNuevaConsulta();

            // The flag holds the forced-DNI value only while these three properties are set. It is
            // restored in the finally block even if a setter throws.
            bool ocultarDniPrevio = _forzarDniConsumidorFinal;
            _forzarDniConsumidorFinal = forzarDni;
            try
            {
                if (!string.IsNullOrWhiteSpace(documentoAplicado))
                    NroDocReceptor = documentoAplicado!;

                if (!string.IsNullOrWhiteSpace(tipoAutomatico))
                    TipoDocReceptorSeleccionado = tipoAutomatico!;

                if (!string.IsNullOrWhiteSpace(condicionAfip) &&
                    !string.Equals(CondicionIvaReceptorSeleccionada, condicionAfip, StringComparison.OrdinalIgnoreCase))
                    CondicionIvaReceptorSeleccionada = condicionAfip!;
            }
            finally
            {
                _forzarDniConsumidorFinal = ocultarDniPrevio;
            }

            // Regla fiscal obligatoria: seleccionar Consumidor Final y aplicar DNI.
            if (forzarDni)
            {
                if (!string.IsNullOrWhiteSpace(digitosConsulta) && NroDocReceptor != digitosConsulta)
                    NroDocReceptor = digitosConsulta;
                if (TipoDocReceptorSeleccionado != "DNI")
                    TipoDocReceptorSeleccionado = "DNI";
            }
            string? domicilio = persona.DomicilioFiscal?.Formatear();
            if (!string.IsNullOrWhiteSpace(domicilio))
            {
                DomicilioReceptor = domicilio;
            }

            // For a legal entity, missing names become empty strings. For a person, missing values
            // keep what the form already had. In both cases the business name falls back to the
            // full name and then to the current value.
            if (persona.EsPersonaJuridica)
            {
                NombreReceptor = persona.Nombre?.TrimToNull() ?? string.Empty;
                ApellidoReceptor = persona.Apellido?.TrimToNull() ?? string.Empty;
                RazonSocialReceptor = persona.RazonSocial?.TrimToNull() ?? persona.NombreCompleto ?? RazonSocialReceptor;
            }
            else
            {
                NombreReceptor = persona.Nombre?.TrimToNull() ?? persona.NombreCompleto ?? NombreReceptor;
                ApellidoReceptor = persona.Apellido?.TrimToNull() ?? ApellidoReceptor;
                RazonSocialReceptor = persona.RazonSocial?.TrimToNull() ?? persona.NombreCompleto ?? RazonSocialReceptor;
            }

            // All warnings are shown together in one message, and only when there is at least one.
            IReadOnlyList<string> advertencias = ConstanciaReceptorMapper.Advertencias(persona);
            if (advertencias.Count > 0)
            {
                CustomMessageBox.Show(
                    ConstanciaReceptorMapper.MensajeAdvertencias(advertencias),
                    "Advertencias de ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Refreshes document visibility and recomputes dependent state after all receptor
            // fields change.
            ActualizarVisibilidadNroDoc();
            OnAnyRelevantChange();
        }

        private bool ValidarCUIT(string cuit)
        {
            return AfipReceptorValidacion.CuitValido(cuit);
        }

        /// <summary>
        /// Maps voucher letters case-insensitively to codes, so "nca" gives 3. A null or unknown
        /// letter gives 0.
        /// </summary>
        public int MapearTipoCbteAAfip(string letra) => letra?.ToUpperInvariant() switch
        {
            "A" => 1,
            "B" => 6,
            "C" => 11,
            "NCA" => 3,
            "NCB" => 8,
            "NCC" => 13,
            "NDA" => 2,
            "NDB" => 7,
            "NDC" => 12,
            _ => 0
        };

        private int MapearTipoDocAAfip(string doc) => AfipReceptorValidacion.CodigoTipoDocumento(doc);

        /// <summary>
        /// The shell opens the URL with the default handler. Any failure shows a notice instead of
        /// throwing to the caller.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                CustomMessageBox.Show("No se pudo abrir el enlace en el navegador predeterminado.",
                    "Confirmar venta",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
