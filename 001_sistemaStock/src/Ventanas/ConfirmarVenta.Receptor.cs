/*
 * Handles the customer (receptor) side of the sale-confirmation window. It picks the invoice
 * letter and the allowed document types from the issuer's and the customer's IVA condition, keeps
 * the email-sending options in step with each other, and runs the Print and Save handlers that
 * validate the sale and close the dialog as accepted. Property setters call into one another: the
 * IVA condition setter rebuilds the invoice types, the invoice-type setter resyncs the document,
 * and the document setter rebuilds the document list. Equality guards in the setters stop these
 * loops once the values settle. Both accept handlers run the same checks in a fixed order before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System.Windows.Controls.Primitives;

namespace sistemaStock.Ventanas
{
    public partial class ConfirmarVenta : Window, System.ComponentModel.INotifyPropertyChanged, IConfirmarVentaData
    {
        /// <summary>
        /// Puts the form into new-customer entry mode. It turns on non-fiscal identification, marks
        /// the customer to be saved, and moves away from "Cons. Final", which would otherwise keep
        /// the document fields hidden. It only turns flags on and never resets them.
        /// </summary>
        private void PrepararCargaClienteParaCuentaCorriente()
        {
            if (!IdentificarClienteNoFiscal)
            {
                IdentificarClienteNoFiscal = true;
            }

            GuardarCliente = true;

            // CC exige identificación: el combo "Cons. Final" no alcanza, hay que pasar a DNI
            // (u otro documento) para que se habiliten los campos de carga.
            if (TipoDocReceptorSeleccionado == "Cons. Final")
            {
                // Going through the property rather than the field runs the full document-type
                // cascade: the number field becomes visible, the allowed-type list is rebuilt, and
                // the save-customer visibility is recomputed.
                TipoDocReceptorSeleccionado = "DNI";
            }
        }

        private void MostrarAvisoClienteCuentaCorrienteRequerido()
        {
            // The form is switched to entry mode before the warning is shown, so the fields the
            // message asks for are already set up when the user reads it.
            PrepararCargaClienteParaCuentaCorriente();

            CustomMessageBox.Show(
                "Para cobrar con Cuenta Corriente seleccioná un cliente registrado o cargá uno nuevo. Si lo vas a crear ahora, cambiá la condición frente al IVA o el tipo de documento si corresponde y completá razón social y documento.",
                "Cliente requerido",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Completa el documento 0 para el consumidor final argentino sin documento.
        /// No aplica fuera de Argentina.
        /// </summary>
        private void CompletarDocumentoConsumidorFinalSiFalta()
        {
            // Handles two cases, both only for an unregistered Argentine consumidor final. With
            // "Cons. Final", a typed number such as "30123456" promotes the type to DNI, while
            // blank or "0" is stored as "0". With an empty DNI, the type falls back to "Cons.
            // Final" and the number becomes "0". For a registered customer nothing changes.
            if (!BusinessRegion.IsArgentina)
            {
                return;
            }

            if (CondicionIvaReceptorSeleccionada != "Consumidor Final")
            {
                return;
            }

            // Computed once and used by both branches below. The checks look at this value, not at
            // the raw text the user typed.
            var digitos = SoloDigitos(NroDocReceptor);

            if (TipoDocReceptorSeleccionado == "Cons. Final")
            {
                if (ClienteRegistradoSeleccionado)
                {
                    return;
                }

                // "0" counts as no document. Any other non-blank value is treated as a real
                // document, so it is kept and the type becomes DNI instead of the number being
                // overwritten.
                if (!string.IsNullOrWhiteSpace(digitos) && digitos != "0")
                {
                    TipoDocReceptorSeleccionado = "DNI";
                    return;
                }

                if (NroDocReceptor != "0")
                {
                    NroDocReceptor = "0";
                }

                return;
            }

            // CUIT and other document types are left exactly as entered.
            if (TipoDocReceptorSeleccionado != "DNI")
            {
                return;
            }

            if (ClienteRegistradoSeleccionado)
            {
                return;
            }

            // A DNI that has any digits is kept. Only an empty DNI falls back to the anonymous
            // consumer.
            if (!string.IsNullOrWhiteSpace(digitos))
            {
                return;
            }

            // The type is changed first, so its setter cascade hides the number field. The number
            // is then set to "0", the same value NumeroDocumentoReceptorLong reports for "Cons.
            // Final".
            TipoDocReceptorSeleccionado = "Cons. Final";
            if (NroDocReceptor != "0")
            {
                NroDocReceptor = "0";
            }
        }

        /// <summary>
        /// Indica si el usuario puede enviar la factura por email (según su PlanProfile).
        /// </summary>
        public bool PuedeEnviarFacturaEmail => Helpers.PlanGatingHelper.PuedeEnviarFacturasEmail();

        /// <summary>
        /// Every property in the notifications below is computed from this flag and the email
        /// fields, so all of them are re-announced when it flips.
        /// </summary>
        public bool EnviarFacturaPorEmail
        {
            get => _enviarFacturaPorEmail;
            set
            {
                if (_enviarFacturaPorEmail == value) return;
                _enviarFacturaPorEmail = value;
                OnProp(nameof(EnviarFacturaPorEmail));
                OnProp(nameof(MostrarCheckboxGuardarEmail));
                OnProp(nameof(GuardarEmailTexto));
                OnProp(nameof(EmailAyudaTexto));
                OnProp(nameof(MostrarAyudaEmail));
            }
        }

        /// <summary>
        /// Email al que se va a mandar el PDF. Si está vacío, no se intenta el envío.
        /// </summary>
        public string EmailDestinatario
        {
            get => _emailDestinatario;
            set
            {
                if (_emailDestinatario == value) return;
                // A null value is stored as an empty string. The equality check runs before that
                // conversion, so setting null while the field already holds "" still reassigns it
                // and notifies.
                _emailDestinatario = value ?? string.Empty;
                OnProp(nameof(EmailDestinatario));
                if (!MostrarCheckboxGuardarEmail && GuardarEmailEnCliente)
                {
                    GuardarEmailEnCliente = false;
                }
                OnProp(nameof(MostrarCheckboxGuardarEmail));
                OnProp(nameof(GuardarEmailTexto));
                OnProp(nameof(EmailAyudaTexto));
                OnProp(nameof(MostrarAyudaEmail));
            }
        }

        /// <summary>
        /// Si el cliente no tenia email guardado o el usuario cambio el email, guardarlo en la ficha del cliente.
        /// </summary>
        public bool GuardarEmailEnCliente
        {
            get => _guardarEmailEnCliente;
            set
            {
                // Unlike EmailDestinatario, nothing else depends on this flag, so only its own
                // notification is raised.
                if (_guardarEmailEnCliente != value)
                {
                    _guardarEmailEnCliente = value;
                    OnProp(nameof(GuardarEmailEnCliente));
                }
            }
        }

        /// <summary>
        /// True only while sending is on and either the customer had no stored email, or the
        /// trimmed destination differs from the stored one ignoring case.
        /// </summary>
        public bool MostrarCheckboxGuardarEmail =>
            EnviarFacturaPorEmail &&
            (!_clienteTeniaEmail || !string.Equals(NormalizarEmail(EmailDestinatario), _emailClienteOriginal, StringComparison.OrdinalIgnoreCase));

        public bool MostrarAyudaEmail => EnviarFacturaPorEmail;

        public string GuardarEmailTexto => _clienteTeniaEmail
            ? "Actualizar el email guardado en la ficha del cliente"
            : "Guardar este email en la ficha del cliente";

        public string EmailAyudaTexto
        {
            get
            {
                // The three texts are checked in order: no stored email, then a different email
                // typed, then sending to the stored email.
                if (!EnviarFacturaPorEmail)
                {
                    return string.Empty;
                }

                if (!_clienteTeniaEmail)
                {
                    return "La factura se enviará en formato A4. Este cliente no tiene un email guardado; si querés, podés dejarlo guardado para la próxima.";
                }

                if (MostrarCheckboxGuardarEmail)
                {
                    return "La factura se enviará en formato A4. Estás usando un email distinto al guardado; marcá la casilla si querés actualizarlo en la ficha del cliente.";
                }

                return "La factura se enviará en formato A4 al email ya guardado del cliente.";
            }
        }

        private static string NormalizarEmail(string email) => (email ?? string.Empty).Trim();

        /// <summary>
        /// Takes a snapshot of the five backing fields, bypassing the setters. It pairs with
        /// RestoreEmailSendState to return the email options to an earlier state.
        /// </summary>
        private EmailSendState CaptureEmailSendState() => new(
            _enviarFacturaPorEmail,
            _emailDestinatario,
            _guardarEmailEnCliente,
            _clienteTeniaEmail,
            _emailClienteOriginal);

        /// <summary>
        /// Writes the fields directly, so the EmailDestinatario rule that clears
        /// GuardarEmailEnCliente does not run during a restore. All seven dependent properties are
        /// then notified so the bindings show the restored values.
        /// </summary>
        private void RestoreEmailSendState(EmailSendState state)
        {
            _enviarFacturaPorEmail = state.Enviar;
            _emailDestinatario = state.EmailDestinatario;
            _guardarEmailEnCliente = state.GuardarEnCliente;
            _clienteTeniaEmail = state.ClienteTeniaEmail;
            _emailClienteOriginal = state.EmailClienteOriginal;

            OnProp(nameof(EnviarFacturaPorEmail));
            OnProp(nameof(EmailDestinatario));
            OnProp(nameof(GuardarEmailEnCliente));
            OnProp(nameof(MostrarCheckboxGuardarEmail));
            OnProp(nameof(GuardarEmailTexto));
            OnProp(nameof(EmailAyudaTexto));
            OnProp(nameof(MostrarAyudaEmail));
        }

        /// <summary>
        /// An address is accepted only if MailAddress can parse it and it also contains both '@'
        /// and '.'. "user@host" parses but has no '.', so it returns false. Null becomes an empty
        /// string, which MailAddress rejects, so the catch returns false.
        /// </summary>
        private static bool EsEmailValido(string? email)
        {
            try
            {
                _ = new System.Net.Mail.MailAddress(email ?? string.Empty);
                return (email ?? string.Empty).Contains('@') && (email ?? string.Empty).Contains('.');
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Si el operador marca esta opcion y el receptor no es beneficiario de saldo,
        /// se registra en la tabla Clientes para futuras ventas.
        /// </summary>
        public bool GuardarCliente
        {
            get => _guardarCliente;
            set
            {
                // There is no equality guard, so every assignment notifies, even when the value is
                // unchanged.
                _guardarCliente = value;
                OnProp(nameof(GuardarCliente));
            }
        }

        /// <summary>Número interno local de la venta (secuencia por negocio).</summary>
        public string NumeroInterno => _numeroInterno;

        /// <summary>
        /// A blank value is ignored, so a later empty value cannot erase an assigned number.
        /// Notification fires only when the text differs by ordinal comparison.
        /// </summary>
        public void ActualizarNumeroInterno(string numeroInterno)
        {
            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                return;
            }

            if (!string.Equals(_numeroInterno, numeroInterno, StringComparison.Ordinal))
            {
                _numeroInterno = numeroInterno;
                OnProp(nameof(NumeroInterno));
            }
        }

        /// <summary>
        /// ActualizarTiposCbteDisponibles assigns a new list on every call. Replacing the instance
        /// is what makes bound lists refresh.
        /// </summary>
        public List<string> TiposCbte { get => _tiposCbte; set { _tiposCbte = value; OnProp(nameof(TiposCbte)); } }

        public string TipoCbte
        {
            get => _tipoCbte;
            set
            {
                // Si el valor viene vacío (p.ej. cuando el ItemsSource de TiposCbte se limpia al
                // cambiar de comprobante), ignorá.
                if (string.IsNullOrWhiteSpace(value)) return;
                // Stored trimmed and in upper case, so " b " becomes "B". This is the form the
                // comparisons against "A", "B" and "C" elsewhere rely on.
                var normalizado = value.Trim().ToUpperInvariant();
                bool cambioComprobante = _tipoCbte != normalizado;
                _tipoCbte = normalizado;
                // Forzar notificación incluso si el valor es igual (para limpieza bidireccional)
                OnProp(nameof(ShowCamposReceptor));
                OnProp(nameof(ShowPanelDatosCliente));
                OnProp(nameof(TipoCbte));
                // The notifications and the identification check run on every non-blank
                // assignment. The AFIP number prefetch runs only when the letter actually changed.
                OnAnyRelevantChange();
                AjustarIdentificacionConsumidor();
                if (cambioComprobante) DispararPrefetchAfip();
            }
        }

        public string TipoDocReceptorSeleccionado
        {
            get => _tipoDocReceptor;
            set
            {
                // Must be captured before normalizing, because normalizing may turn a blank into
                // the current type and make the empty value look like "no change".
                bool veniaVacio = string.IsNullOrWhiteSpace(value);
                var normalizado = NormalizarTipoDocumentoReceptor(value);
                if (_tipoDocReceptor == normalizado)
                {
                    if (veniaVacio)
                    {
                        // El combo se limpia brevemente cuando tiene ItemsSource enlazado y se
                        // repobla; se vuelve a avisar para que recupere la selección.
                        OnProp(nameof(TipoDocReceptorSeleccionado));
                    }
                    return;
                }
                // Order matters here. The number field's visibility and the panel update first,
                // then the consumer threshold may force DNI, and the allowed list is rebuilt last.
                // That rebuild may call this setter again, and the call stops at the equality
                // guard once the value is allowed.
                _tipoDocReceptor = normalizado;
                OnProp(nameof(TipoDocReceptorSeleccionado));
                OnProp(nameof(EsReceptorNoFinal));
                ActualizarVisibilidadNroDoc();
                OnAnyRelevantChange();
                UpdateDetallePanel();
                AjustarIdentificacionConsumidor();
                ActualizarVisibilidadGuardarCliente();
                ActualizarTiposDocumentoReceptorDisponibles();
            }
        }

        public string NroDocReceptor
        {
            get => _nroDocReceptor;
            set
            {
                // Null is stored as empty before comparing, so null and "" count as the same value
                // and do not renotify.
                if (value == null) value = string.Empty;
                if (_nroDocReceptor == value) return;

                _nroDocReceptor = value;
                OnProp(nameof(NroDocReceptor));
                // Whether the AFIP lookup can be shown or used depends on the number, so both are
                // re-announced with it.
                OnProp(nameof(PuedeMostrarBusquedaAfip));
                OnProp(nameof(PuedeUsarBusquedaAfip));
                ActualizarVisibilidadGuardarCliente();
            }
        }

        public string RazonSocialReceptor
        {
            get => _razonSocialReceptor;
            // These three setters have no equality guard. Each assignment notifies and recomputes
            // whether the save-customer option is visible.
            set { _razonSocialReceptor = value; OnProp(nameof(RazonSocialReceptor)); ActualizarVisibilidadGuardarCliente(); }
        }
        public string DomicilioReceptor
        {
            get => _domicilioReceptor;
            set { _domicilioReceptor = value; OnProp(nameof(DomicilioReceptor)); ActualizarVisibilidadGuardarCliente(); }
        }
        public string ObservacionesReceptor
        {
            get => _observacionesReceptor;
            set { _observacionesReceptor = value; OnProp(nameof(ObservacionesReceptor)); ActualizarVisibilidadGuardarCliente(); }
        }

        public string NombreReceptor
        {
            get => _nombreReceptor;
            set
            {
                _nombreReceptor = value;
                OnProp(nameof(NombreReceptor));
                // Editing the name or surname rebuilds RazonSocialReceptor. That setter runs its
                // own visibility update, so the visibility is computed twice per keystroke.
                ActualizarRazonSocialDesdeNombreApellido();
                ActualizarVisibilidadGuardarCliente();
            }
        }

        public string ApellidoReceptor
        {
            get => _apellidoReceptor;
            set
            {
                _apellidoReceptor = value;
                OnProp(nameof(ApellidoReceptor));
                ActualizarRazonSocialDesdeNombreApellido();
                ActualizarVisibilidadGuardarCliente();
            }
        }

        public string CondicionIvaReceptorSeleccionada
        {
            get => _condIvaReceptor;
            set
            {
                // Blank values are ignored, so a combo that is briefly cleared does not wipe the
                // condition.
                if (string.IsNullOrWhiteSpace(value)) return;
                var normalizado = NormalizarCondicionIvaCliente(value);
                if (_condIvaReceptor == normalizado) return;
                var anterior = _condIvaReceptor;
                _condIvaReceptor = normalizado;
                OnProp(nameof(CondicionIvaReceptorSeleccionada));
                OnProp(nameof(ShowCamposReceptor));
                OnProp(nameof(ShowPanelDatosCliente));
                // The invoice types are rebuilt first, so the sync below picks the document type
                // for a letter that is already valid. The consumer threshold and the save-customer
                // visibility are evaluated afterwards, against the final document type.
                ActualizarTiposCbteDisponibles();
                SincronizarComprobanteYDoc();
                OnAnyRelevantChange();
                UpdateDetallePanel();
                AjustarIdentificacionConsumidor();
                ActualizarVisibilidadGuardarCliente();
                // Runs after the sync, which keeps a DNI for Exento. On entering Exento this still
                // forces CUIT. Example: Consumidor Final with DNI changed to Exento ends with
                // CUIT. Later, while staying Exento, a DNI chosen by the user is kept.
                if (normalizado == "Exento" && anterior != "Exento" &&
                    TipoDocReceptorSeleccionado != "CUIT")
                {
                    TipoDocReceptorSeleccionado = "CUIT";
                }
            }
        }

        public int CondIvaRecCodigo => AfipReceptorValidacion.CodigoCondicionIva(CondicionIvaReceptorSeleccionada);

        public int TipoComprobanteAfipCodigo => MapearTipoCbteAAfip(TipoCbte);

        /// <summary>
        /// Dispara en background la solicitud del próximo número de comprobante a AFIP, para que
        /// el número ya esté listo cuando el usuario pulse Imprimir/Guardar. Se llama al cambiar
        /// de comprobante, no al abrir la ventana.
        /// </summary>
        private void DispararPrefetchAfip()
        {
            // Nothing to prefetch unless fiscal emission is enabled, an invoice will be issued and
            // the letter maps to a positive AFIP code.
            try
            {
                if (!BusinessRegion.FiscalEnabled)
                {
                    return;
                }
                if (!EmitirFactura)
                {
                    return;
                }

                int tipoAfip = TipoComprobanteAfipCodigo;
                if (tipoAfip <= 0)
                {
                    return;
                }

                // Dedup a nivel UI: si el mismo tipo ya estaba solicitado, no encolamos otra
                // pre-reserva.
                if (TienePrefetchSolicitado(tipoAfip))
                {
                    return;
                }

                var afip = App.ServiceProvider?.GetService<IAfipService>();
                if (afip != null)
                {
                    // The type is recorded before the request, and only if the service exists.
                    // Only one type is remembered, so A then B then A requests A again.
                    RegistrarPrefetchSolicitado(tipoAfip);
                    // The returned task is discarded, so the catch below only sees exceptions
                    // raised before the call returns.
                    _ = afip.PrefetchProximoComprobanteAsync(tipoAfip);
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to debug output so that changing the invoice letter is
                // never interrupted.
                Debug.WriteLine(ex);
            }
        }
        internal bool TienePrefetchSolicitado(int tipoCbteAfip)
        {
            // Zero or negative codes never count as requested.
            return tipoCbteAfip > 0 && _ultimoTipoCbtePrefetch == tipoCbteAfip;
        }

        internal void RegistrarPrefetchSolicitado(int tipoCbteAfip)
        {
            if (tipoCbteAfip > 0)
            {
                _ultimoTipoCbtePrefetch = tipoCbteAfip;
            }
        }

        public int TipoDocReceptorAfipCodigo => MapearTipoDocAAfip(TipoDocReceptorSeleccionado);

        public long NumeroDocumentoReceptorLong
        {
            get
            {
                // Returns 0 for "Cons. Final" and for anything that does not parse as a long. More
                // than 19 digits overflows TryParse and also gives 0.
                if (TipoDocReceptorSeleccionado == "Cons. Final") return 0L;
                if (!long.TryParse(SoloDigitos(NroDocReceptor), out var doc)) return 0L;
                return doc;
            }
        }

        public bool EsReceptorNoFinal => TipoDocReceptorSeleccionado != "Cons. Final";

        public Visibility NroDocVisibility { get => _nroDocVis; set { _nroDocVis = value; OnProp(nameof(NroDocVisibility)); } }

        private void ActualizarVisibilidadNroDoc()
        {
            // Si es Consumidor Final genérico, ocultar campo numérico (es anónimo inherentemente)
            NroDocVisibility = TipoDocReceptorSeleccionado == "Cons. Final"
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Picks the document type for a consumer receptor in three cases. The explicit
        /// consumer-final button forces DNI. A DNI already chosen is kept. Otherwise up to 8 digits
        /// suggests DNI, so "12345678" gives DNI, while an 11-digit number or an empty field falls
        /// back to "Cons. Final".
        /// </summary>
        private void AjustarTipoDocParaConsumidorFinal()
        {
            // Si el usuario apretó el botón explícito de "Consumidor Final" (flag persistente),
            // respetamos siempre DNI, ignorando lo que haya en NroDocReceptor.
            if (_forzarDniConsumidorFinal)
            {
                if (TipoDocReceptorSeleccionado != "DNI")
                {
                    TipoDocReceptorSeleccionado = "DNI";
                }
                return;
            }

            // Si ya eligió explícitamente un DNI, respetar su selección (no forzar nada).
            if (TipoDocReceptorSeleccionado == "DNI") return;

            // Para consumidor final: si el doc ingresado tiene ≤ 8 dígitos, sugerir DNI;
            // si no, caer a Cons. Final (doc 0).
            string? digitos = SoloDigitos(NroDocReceptor);
            if (!string.IsNullOrWhiteSpace(digitos) && digitos.Length <= 8)
            {
                TipoDocReceptorSeleccionado = "DNI";
            }
            else
            {
                TipoDocReceptorSeleccionado = "Cons. Final";
            }
        }

        private void ActualizarRazonSocialDesdeNombreApellido()
        {
            // While a stored customer is being loaded, its saved razón social must not be replaced
            // by the one built from the name and surname.
            if (_cargandoClienteDesdeSeleccion)
                return;

            // Solo aplica para el flujo de consumidor final / exento con DNI.
            if (CondicionIvaReceptorSeleccionada == "Consumidor Final" || CondicionIvaReceptorSeleccionada == "Exento")
            {
                if (TipoDocReceptorSeleccionado == "DNI")
                {
                    // Trimmed so a missing part leaves no stray space: "Ana" with an empty surname
                    // becomes "Ana".
                    RazonSocialReceptor = (NombreReceptor + " " + ApellidoReceptor).Trim();
                }
            }
        }

        private void UpdateDetallePanel()
        {
            // Sets the panel control's visibility directly, in addition to the
            // ShowPanelDatosCliente notification.
            PanelDatosReceptor.Visibility = ShowPanelDatosCliente ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Outside Argentina this only refreshes the document list and re-notifies. In Argentina a
        /// Monotributo or Exento issuer gives C. An RI issuer gives A for RI or Monotributo
        /// customers and B otherwise, and any other issuer gives B. The allowed document list is
        /// refreshed before the rules so they start from a list that fits the customer, and again
        /// at the end so the final choice is in the list.
        /// </summary>
        private void SincronizarComprobanteYDoc()
        {
            if (!BusinessRegion.IsArgentina)
            {
                ActualizarTiposDocumentoReceptorDisponibles();
                OnProp(nameof(TipoCbte));
                OnProp(nameof(TipoDocReceptorSeleccionado));
                return;
            }

            string emisor = CondicionIvaEmisorNormalizada;
            var receptor = CondicionIvaReceptorSeleccionada;
            ActualizarTiposDocumentoReceptorDisponibles();

            if (emisor == "Monotributo")
            {
                // Each letter assignment goes through the TipoCbte setter, which renotifies,
                // checks the identification threshold and may start an AFIP prefetch.
                TipoCbte = "C";
                if (receptor == "IVA Responsable Inscripto")
                {
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Monotributo")
                {
                    // Monotributo → Monotributo: Factura C con CUIT.
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Exento")
                {
                    // For an Exento customer either CUIT or DNI is accepted as chosen. Any other
                    // type is moved to CUIT.
                    if (TipoDocReceptorSeleccionado != "CUIT" && TipoDocReceptorSeleccionado != "DNI")
                        TipoDocReceptorSeleccionado = "CUIT";
                }
                else
                {
                    AjustarTipoDocParaConsumidorFinal();
                }
            }
            else if (emisor == "Exento")
            {
                TipoCbte = "C";
                if (receptor == "IVA Responsable Inscripto")
                {
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Monotributo")
                {
                    // Exento → Monotributo: Factura C con CUIT.
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Exento")
                {
                    if (TipoDocReceptorSeleccionado != "CUIT" && TipoDocReceptorSeleccionado != "DNI")
                        TipoDocReceptorSeleccionado = "CUIT";
                }
                else
                {
                    AjustarTipoDocParaConsumidorFinal();
                }
            }
            else if (emisor == "IVA Responsable Inscripto")
            {
                if (receptor == "IVA Responsable Inscripto")
                {
                    TipoCbte = "A";
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Monotributo")
                {
                    // RI → Monotributo: Factura A con CUIT.
                    TipoCbte = "A";
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else
                {
                    // Factura B covers consumidor final, Exento and any other customer condition.
                    // The last of these gets DNI by default.
                    TipoCbte = "B";
                    if (receptor == "Consumidor Final")
                    {
                        AjustarTipoDocParaConsumidorFinal();
                    }
                    else if (receptor == "Exento")
                    {
                        if (TipoDocReceptorSeleccionado != "CUIT" && TipoDocReceptorSeleccionado != "DNI")
                            TipoDocReceptorSeleccionado = "CUIT";
                    }
                    else
                    {
                        // Para Factura B, default DNI.
                        TipoDocReceptorSeleccionado = "DNI";
                    }
                }
            }
            else
            {
                // Fallback para otras condiciones del emisor
                TipoCbte = "B";
                if (receptor == "IVA Responsable Inscripto")
                {
                    TipoDocReceptorSeleccionado = "CUIT";
                }
                else if (receptor == "Monotributo")
                {
                    // Receptor Monotributo con Factura B: default DNI.
                    TipoDocReceptorSeleccionado = "DNI";
                }
                else if (receptor == "Exento")
                {
                    if (TipoDocReceptorSeleccionado != "CUIT" && TipoDocReceptorSeleccionado != "DNI")
                        TipoDocReceptorSeleccionado = "CUIT";
                }
                else
                {
                    AjustarTipoDocParaConsumidorFinal();
                }
            }

            OnProp(nameof(TipoCbte));
            OnProp(nameof(TipoDocReceptorSeleccionado));
            ActualizarTiposDocumentoReceptorDisponibles();
        }

        /// <summary>
        /// Edits the bound collection in place instead of replacing it. The target type is the
        /// current one if it is allowed, otherwise one inferred from the number in Uruguay,
        /// otherwise the first allowed type. Example: [CUIT, DNI, Cons. Final] with allowed [DNI,
        /// CUIT]: DNI moves to 0, CUIT already sits at 1, and Cons. Final is removed at the end.
        /// </summary>
        private void ActualizarTiposDocumentoReceptorDisponibles()
        {
            var tiposPermitidos = BusinessRegion.IsUruguay
                ? new List<string>(DocumentosUruguay.Tipos)
                : new List<string>(AfipReceptorValidacion.TiposDocumentoPara(CondicionIvaReceptorSeleccionada));

            var tipoObjetivo = tiposPermitidos.Contains(TipoDocReceptorSeleccionado)
                ? TipoDocReceptorSeleccionado
                : BusinessRegion.IsUruguay
                    ? DocumentosUruguay.InferirTipo(NroDocReceptor)
                    : tiposPermitidos[0];

            for (var i = 0; i < tiposPermitidos.Count; i++)
            {
                var idxActual = TiposDocumentoReceptor.IndexOf(tiposPermitidos[i]);
                // Earlier positions already hold earlier allowed items, so an item is either found
                // at a later index and moved into place, or is absent and inserted.
                if (idxActual != i)
                {
                    if (idxActual > 0)
                    {
                        TiposDocumentoReceptor.Move(idxActual, i);
                    }
                    else
                    {
                        TiposDocumentoReceptor.Insert(i, tiposPermitidos[i]);
                    }
                }
            }

            // The setter calls back into this method. On that second pass the type is allowed, so
            // the target equals it and the recursion ends.
            if (!string.Equals(TipoDocReceptorSeleccionado, tipoObjetivo, StringComparison.Ordinal))
            {
                TipoDocReceptorSeleccionado = tipoObjetivo;
            }

            if (CmbTipoDocReceptor is not null &&
                !string.Equals(CmbTipoDocReceptor.SelectedItem as string, tipoObjetivo, StringComparison.Ordinal))
            {
                // SetCurrentValue changes the combo's selection without removing its binding.
                CmbTipoDocReceptor.SetCurrentValue(Selector.SelectedItemProperty, tipoObjetivo);
            }

            // Extra items are removed only after the allowed target is selected. Going backwards
            // keeps the remaining indexes valid while removing.
            for (var i = TiposDocumentoReceptor.Count - 1; i >= 0; i--)
            {
                if (!tiposPermitidos.Contains(TiposDocumentoReceptor[i]))
                {
                    TiposDocumentoReceptor.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Cuando se deben solicitar datos del cliente y el total alcanza $10.000.000,
        /// forzamos DNI si el tipo de doc quedó en "Consumidor Final".
        /// </summary>
        private void AjustarIdentificacionConsumidor()
        {
            // Only Uruguay is skipped. The check is inclusive: with DebeSolicitarDatosCliente
            // true, a total of exactly 10,000,000 with "Cons. Final" becomes DNI, while
            // 9,999,999.99 is left unchanged.
            if (BusinessRegion.IsUruguay)
            {
                // En Uruguay no se aplica este umbral de identificación.
                return;
            }
            if (!DebeSolicitarDatosCliente) return;
            const decimal UmbralIdentificacionFacturaB = 10_000_000m;
            if (Total >= UmbralIdentificacionFacturaB && TipoDocReceptorSeleccionado == "Cons. Final")
            {
                TipoDocReceptorSeleccionado = "DNI";
            }
        }

        /// <summary>
        /// Builds a one-item list of letters. Example: RI issuer with an Exento customer gives
        /// ["B"]. Outside Argentina TiposCbte is left untouched and only the document list is
        /// refreshed.
        /// </summary>
        private void ActualizarTiposCbteDisponibles()
        {
            if (!BusinessRegion.IsArgentina)
            {
                // Los tipos A/B/C de AFIP solo aplican en Argentina.
                ActualizarTiposDocumentoReceptorDisponibles();
                return;
            }

            string condicionEmisor = CondicionIvaEmisorNormalizada;
            string condicionReceptor = CondicionIvaReceptorSeleccionada ?? "";

            var tiposHabilitados = new List<string>();

            if (condicionEmisor == "IVA Responsable Inscripto")
            {
                if (condicionReceptor == "IVA Responsable Inscripto" ||
                    condicionReceptor == "Monotributo")
                {
                    tiposHabilitados.Add("A");
                }
                else
                {
                    tiposHabilitados.Add("B");
                }
            }
            else if (condicionEmisor == "Monotributo" || condicionEmisor == "Exento")
            {
                tiposHabilitados.Add("C");
            }
            else
            {
                tiposHabilitados.Add("B");
            }

            TiposCbte = tiposHabilitados;

            // When the previous letter is no longer offered, the only allowed one is taken through
            // the setter, so the prefetch and the dependent notifications follow.
            if (!TiposCbte.Contains(TipoCbte))
            {
                TipoCbte = TiposCbte.First();
            }

            SincronizarComprobanteYDoc();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The current multiline-field focus is passed in, so the resolver can take it into
            // account when mapping the key to an action.
            var accion = AtajosFinalizacionDocumento.Resolver(
                e.Key,
                Keyboard.Modifiers,
                AtajosFinalizacionDocumento.CampoMultilineaEnFoco());
            if (accion == AccionFinalizacionDocumento.Ninguna) return;

            // Un popup de ComboBox abierto (p.ej. la lista de clientes) capturaría Enter/Esc; dejarlo
            // cerrar el desplegable en vez de confirmar o cerrar la ventana.
            if (AtajosFinalizacionDocumento.HaySelectorAbierto()) return;

            // Any action other than Guardar maps to Print. Raising Click sends the shortcut
            // through the same handler, so every validation below applies.
            var boton = accion == AccionFinalizacionDocumento.Guardar ? BtnGuardar : BtnImprimir;
            // If the button is disabled the key is left unhandled, so it keeps its normal effect.
            if (!boton.IsEnabled) return;
            e.Handled = true;
            boton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Runs the checks in this order: consumer document completion, invoice validation,
        /// payments, saving the customer, payments again with the customer, and credit-limit
        /// confirmation. Then it saves the print preferences and closes with ImprimirAhora set.
        /// </summary>
        private async void Imprimir_Click(object? sender, RoutedEventArgs e)
        {
            // Limpiar mensaje de validación previo
            ValidationMessage = string.Empty;
            RemoveFieldFeedback();
            ForzarEmisionFiscalDeshabilitada();
            var swTotal = Stopwatch.StartNew();

            if (!PuedeConfirmar)
            {
                // No aceptar si no cumple requisitos (ej: Due Diligence).
                e.Handled = true; // Evitar que se cierre la ventana automáticamente
                return;
            }
            if (!ValidarCotizacionMoneda())
            {
                e.Handled = true;
                return;
            }
            // Pushes any value still being edited into its source, so the checks below see what is
            // on screen.
            CommitFocusedBinding();
            // Raised before the first await and re-announced through PuedeConfirmar. Every failing
            // exit after this point clears it again through CancelarAceptacion.
            _aceptandoDialogo = true;
            OnProp(nameof(PuedeConfirmar));
            try
            {
                var sw = Stopwatch.StartNew();
                // Runs before FacturaValida, so a blank anonymous-consumer document has already
                // become "0" when the invoice is validated.
                CompletarDocumentoConsumidorFinalSiFalta();
                sw.Stop();
                // Validación de factura antes de guardar y de aceptar
                if (EmitirFactura && !FacturaValida())
                {
                    e.Handled = true; // Evitar que se cierre la ventana automáticamente
                    CancelarAceptacion();
                    return; // No cerrar la ventana si faltan datos requeridos
                }

                if (!PagosValidos())
                {
                    e.Handled = true; // Evitar que se cierre la ventana automáticamente
                    CancelarAceptacion();
                    return;
                }

                var swCliente = Stopwatch.StartNew();
                var guardoClienteExitoso = await GuardarClienteSiCorrespondeAsync();
                swCliente.Stop();
                if (!guardoClienteExitoso)
                {
                    e.Handled = true; // Evitar que se cierre la ventana automáticamente
                    CancelarAceptacion();
                    return;
                }

                var swFinanciero = Stopwatch.StartNew();
                // The payment check is repeated with the customer included, after
                // GuardarClienteSiCorrespondeAsync has run.
                if (!PagosValidos(validarCliente: true))
                {
                    e.Handled = true;
                    CancelarAceptacion();
                    swFinanciero.Stop();
                    return;
                }
                swFinanciero.Stop();

                if (!ConfirmarExcesoDeLimiteCredito())
                {
                    e.Handled = true;
                    CancelarAceptacion();
                    return;
                }

                var swConfig = Stopwatch.StartNew();
                PersistirPreferenciasImpresion();
                swConfig.Stop();

                ImprimirAhora = true;
                CloseAsAccepted();
                return;
            }
            catch (Exception)
            {
                // The accept flag is cleared before rethrowing, so the buttons recover. The
                // exception then leaves this async void handler.
                CancelarAceptacion();
                throw;
            }
            finally
            {
                swTotal.Stop();
            }
        }

        /// <summary>
        /// Same order as Imprimir_Click, with one extra check for a locked credit balance, and it
        /// closes with ImprimirAhora false.
        /// </summary>
        private async void Guardar_Click(object? sender, RoutedEventArgs e)
        {
            // Limpiar mensaje de validación previo
            ValidationMessage = string.Empty;
            RemoveFieldFeedback();
            ForzarEmisionFiscalDeshabilitada();
            var swTotal = Stopwatch.StartNew();

            if (!PuedeConfirmar)
            {
                // No aceptar si no cumple requisitos (ej: Due Diligence).
                e.Handled = true; // Evitar que se cierre la ventana automáticamente
                return;
            }
            if (!ValidarCotizacionMoneda())
            {
                e.Handled = true;
                return;
            }
            CommitFocusedBinding();
            _aceptandoDialogo = true;
            OnProp(nameof(PuedeConfirmar));
            try
            {
                var sw = Stopwatch.StartNew();
                CompletarDocumentoConsumidorFinalSiFalta();
                sw.Stop();
                // Blocks the save when a customer-specific credit balance is applied and the
                // selected customer's Id differs. This includes having no customer selected: with
                // locked Id 7 and nothing selected, null differs from 7, so the save is blocked.
                if (ClienteBloqueadoPorSaldoFavor && ClienteSeleccionado?.Id != _clienteBloqueadoPorSaldoFavorId)
                {
                    CustomMessageBox.Show(
                        "El saldo a favor aplicado pertenece a un cliente específico. Para usar otro cliente, quitá el saldo a favor del carrito.",
                        "Cliente bloqueado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    CancelarAceptacion();
                    return;
                }

                // Validación de factura antes de guardar y de aceptar
                if (EmitirFactura && !FacturaValida())
                {
                    CancelarAceptacion();
                    return; // No cerrar la ventana si faltan datos requeridos
                }

                if (!PagosValidos())
                {
                    CancelarAceptacion();
                    return;
                }

                var swCliente = Stopwatch.StartNew();
                var guardoClienteExitoso = await GuardarClienteSiCorrespondeAsync();
                swCliente.Stop();
                if (!guardoClienteExitoso)
                {
                    CancelarAceptacion();
                    return;
                }

                var swFinanciero = Stopwatch.StartNew();
                if (!PagosValidos(validarCliente: true))
                {
                    CancelarAceptacion();
                    swFinanciero.Stop();
                    return;
                }
                swFinanciero.Stop();

                if (!ConfirmarExcesoDeLimiteCredito())
                {
                    CancelarAceptacion();
                    return;
                }

                var swConfig = Stopwatch.StartNew();
                PersistirPreferenciasImpresion();
                swConfig.Stop();

                ImprimirAhora = false;
                CloseAsAccepted();
                return;
            }
            catch (Exception)
            {
                CancelarAceptacion();
                throw;
            }
            finally
            {
                swTotal.Stop();
            }
        }

        /// <summary>
        /// Reverses the accept flag set before validation and re-announces PuedeConfirmar.
        /// </summary>
        private void CancelarAceptacion()
        {
            _aceptandoDialogo = false;
            OnProp(nameof(PuedeConfirmar));
        }

        private bool ValidarCotizacionMoneda()
        {
            if (CotizacionMonedaValida)
            {
                return true;
            }

            CustomMessageBox.Show(
                "No hay una cotización USD válida para esta venta. Actualizá la cotización y volvé a intentar.",
                "Cotización inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Commits the focused binding once more and records the accepted customer. A missing
        /// customer or an Id of 0 or less is stored as null.
        /// </summary>
        private void CloseAsAccepted()
        {
            var swFinalize = Stopwatch.StartNew();
            // Forzar actualización de bindings pendientes antes de cerrar
            CommitFocusedBinding();

            // Persistir identificador estable del cliente aceptado.
            ClienteAceptadoId = ClienteSeleccionado?.Id > 0 ? ClienteSeleccionado.Id : null;
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // shown as a dialog. In that case the window is simply closed.
                DialogResult = true;
                swFinalize.Stop();
            }
            catch (InvalidOperationException)
            {
                Close();
                swFinalize.Stop();
            }
        }

        private static void CommitFocusedBinding()
        {
            // Only a focused FrameworkElement is handled. Its text, selected-item and
            // selected-value bindings are each pushed to their sources if present, since a
            // keyboard shortcut triggers Click without moving focus.
            if (Keyboard.FocusedElement is not FrameworkElement fe) return;
            var be = fe.GetBindingExpression(TextBox.TextProperty);
            be?.UpdateSource();
            var be2 = fe.GetBindingExpression(Selector.SelectedItemProperty);
            be2?.UpdateSource();
            var be3 = fe.GetBindingExpression(Selector.SelectedValueProperty);
            be3?.UpdateSource();
        }
    }
}
