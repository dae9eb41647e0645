using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    // Control de "Integraciones" que permite al usuario vincular su negocio a Mercado Pago Point,
    // elegir la terminal (lector) y activar los cobros. No ofrece cobrar manualmente ni ninguna
    // salida alternativa: si el lector no está en modo integrado o la vinculación no existe, el
    // control lo explica de forma clara y no deja cobrar.
    public partial class PointIntegrationControl : UserControl
    {
        // Instrucciones para activar el PDV: la API de Mercado Pago no permite hacerlo de forma
        // remota, así que el control las muestra en cada punto donde el lector no sirve todavía
        // en vez de proponer ningún cobro alternativo.
        private const string PasosParaModoIntegrado =
            "Desde una PC, ingresá a Mercado Pago web: Lectores Point → tu lector → Vincular punto de venta.";

        /// <summary>
        /// Lifetime token of the control: every backend call uses it, and Unloaded cancels it.
        /// </summary>
        private CancellationTokenSource _vidaCts = new CancellationTokenSource();
        // Espera la autorización de MP en segundo plano (el usuario autoriza en el navegador y el
        // control se actualiza solo). Solo puede haber una a la vez; nunca impide cerrar el control
        // (el token cancelado la corta).
        private CancellationTokenSource _esperaVinculacionCts;
        // Evita solapadas: si el botón o la ventana disparan un refresco mientras ya hay otro en
        // curso, el segundo se descarta. Se toma con Interlocked.Exchange.
        private int _refrescoEnCurso;
        // Evita revisar dos veces a la vez cuando la ventana disparó Activated varias veces en
        // ráfaga: RevisarVinculacionAlVolverAsync es idempotente pero hace una llamada de red,
        // así que serializamos las revisiones igual que con _refrescoEnCurso.
        private int _revisionAlVolverEnCurso;
        /// <summary>
        /// The window is kept so Activated is unhooked from the same window it was hooked to.
        /// </summary>
        private Window _ventana;
        /// <summary>
        /// Plain UI-thread flag, not interlocked. It keeps link, terminal selection, assignment and
        /// unlink from overlapping, and blocks the check on window activation.
        /// </summary>
        private bool _operacionEnCurso;
        // Último estado de vinculación conocido, para detectar el cambio (vinculó o desvinculó)
        // sin comparar el texto (traducible). Null hasta que se leyó por primera vez el estado.
        private bool? _vinculadoConocido;
        // Huella de la sesión (usuario + conexión) en el momento de abrir la vinculación:
        // delata un cambio de sesión durante la espera sin exponer ni guardar nada de la sesión.
        private string _sesionVinculacion;
        /// <summary>
        /// Holds only an option with PuedeAsignarse true. It is cleared on unlink, on cancel and
        /// when the list reloads.
        /// </summary>
        private TerminalOpcion _terminalSeleccionada;

        // Disparado cuando cambia si el negocio está vinculado a Mercado Pago (se vinculó o se
        // desvinculó), para que la ventana contenedora refresque los atajos que dependen de eso.
        public event EventHandler VinculoCambiado;

        // Disparado cuando el usuario pide un chequeo manual del estado. La ventana contenedora se
        // suscribe y ejecuta su sondeo central, de modo que cualquier cambio (vincular, desvincular,
        // elegir terminal) se vea al instante en todo el panel y no solo en la pestaña abierta.
        public event EventHandler ActualizacionSolicitada;

        public PointIntegrationControl()
        {
            InitializeComponent();
            // Loaded can fire again when the control is re-added to the tree.
            Loaded += async (_, __) =>
            {
                // A cancelled CancellationTokenSource cannot be reset. After an Unloaded/Loaded
                // cycle a fresh one is created, or every call made after reloading would be
                // cancelled at once.
                if (_vidaCts.IsCancellationRequested)
                    _vidaCts = new CancellationTokenSource();
                // Re-hooked on every Loaded because the hosting window may be a different one.
                EngancharVentana();
                await RefrescarAsync();
            };
            // Order: unhook the window first so no activation check starts, then stop the wait,
            // then cancel the remaining calls.
            Unloaded += (_, __) =>
            {
                DesengancharVentana();
                CancelarEsperaDeVinculacion();
                _vidaCts.Cancel();
            };
        }

        // Señala que el usuario pidió un chequeo manual (la ventana contenedora reacciona sondeando
        // el estado) y refresca también este control.
        private async void BtnComprobar_Click(object sender, RoutedEventArgs e)
        {
            // Raised before refreshing. If the container also calls RefrescarAsync, the
            // overlapping call is dropped by the flag.
            ActualizacionSolicitada?.Invoke(this, EventArgs.Empty);
            await RefrescarAsync();
        }

        // Carga el estado de la integración con Mercado Pago Point y refresca la pantalla.
        public async Task RefrescarAsync(CancellationToken ct = default)
        {
            // Exchange returns the previous value, so 1 means another refresh holds the flag. The
            // call is dropped, not queued. A caller that awaits this (such as after assigning a
            // terminal or unlinking) may get back before any new status was read, and the running
            // refresh then updates the screen.
            if (Interlocked.Exchange(ref _refrescoEnCurso, 1) == 1) return;

            // Cancels when either the caller's token or the control's lifetime token does.
            using var vida = CancellationTokenSource.CreateLinkedTokenSource(ct, _vidaCts.Token);
            try
            {
                var token = vida.Token;
                try
                {
                    if (!PaisHabilitado())
                    {
                        MostrarAvisoDePais();
                        return;
                    }

                    // Restores the panels in case the country notice was shown by an earlier
                    // refresh.
                    panelAvisoPais.Visibility = Visibility.Collapsed;
                    panelPrincipal.Visibility = Visibility.Visible;
                    var cliente = TryGetCliente();
                    if (cliente == null)
                    {
                        AplicarEstado(null, error: "La integración con Mercado Pago Point todavía no está disponible en esta instalación.", mensajeEsError: false);
                        return;
                    }

                    btnComprobar.IsEnabled = false;
                    // Aviso neutro mientras llega la respuesta del backend (que consulta a Mercado Pago).
                    AplicarMensaje("Consultando el estado de la integración…", error: false);

                    PointStatusDto estado;
                    try
                    {
                        // AplicarEstado runs inside this try, so an exception it throws also ends
                        // in the warning branch below.
                        estado = await cliente.GetStatusAsync(token);
                        AplicarEstado(estado, error: null);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Detalle para diagnosticar; el mensaje al usuario queda amistoso abajo.
                        AppLog.Advertencia("MercadoPagoPoint", "ConsultarEstado", "No se pudo consultar el estado de Mercado Pago Point.", "FALLA", extra: MpDiagnostics.BuildExtra(null, ex: ex));
                        // Mensaje amistoso: el detalle técnico no ayuda al usuario.
                        AplicarEstado(null, error: "No se pudo consultar el estado de Mercado Pago Point. Revisá tu conexión a Internet e intentá de nuevo.", mensajeEsError: true);
                        return;
                    }
                    finally
                    {
                        // Re-enabled in finally so cancellation and errors also give the button
                        // back.
                        btnComprobar.IsEnabled = true;
                    }
                }
                catch
                {
                    // El refresco nunca debe tumbar la ventana (ni a la app): aunque un control interno
                    // aún no esté listo o haya un error de UI, se omite este chequeo y el siguiente
                    // reintenta solo.
                }
            }
            finally
            {
                // The flag is released in the outer finally so every exit frees it, including the
                // early returns for country, missing client and cancellation. Otherwise later
                // refreshes would never run again.
                Interlocked.Exchange(ref _refrescoEnCurso, 0);
            }
        }

        // En ventanas angostas el panel de la derecha tapaba los títulos del encabezado: el logo
        // está diseñado para compartir altura con ellos. Por debajo del umbral el logo pasa ARRIBA
        // y la cuenta + botones quedan debajo.
        // Es reversible (sin fijar anchos) y se decide una sola vez por cambio de modo para no
        // re-disparar la medida.
        private const double AnchoEncabezadoEnLinea = 640;
        /// <summary>
        /// Null until the first measure, so the first call always applies one of the two layouts.
        /// </summary>
        private bool? _encabezadoEnLinea;

        protected override Size MeasureOverride(Size constraint)
        {
            // The dock is adjusted before the base measure so the change is used in this same
            // pass.
            AjustarEncabezado(constraint.Width);
            return base.MeasureOverride(constraint);
        }

        private void AjustarEncabezado(double ancho)
        {
            // An infinite width (measured inside an unconstrained container) counts as wide.
            // Example: 639.9 stacks the header, while 640 or more keeps it in one line.
            bool enLinea = double.IsInfinity(ancho) || ancho >= AnchoEncabezadoEnLinea;
            // Changing Dock and Margin invalidates measure. Applying them only on a mode switch
            // avoids re-triggering layout on every pass.
            if (_encabezadoEnLinea == enLinea) return;
            _encabezadoEnLinea = enLinea;

            if (enLinea)
            {
                DockPanel.SetDock(imgMercadoPago, Dock.Left);
                imgMercadoPago.HorizontalAlignment = HorizontalAlignment.Left;
                imgMercadoPago.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(panelAccionesCuenta, Dock.Right);
                panelAccionesCuenta.Margin = new Thickness(12, 0, 0, 0);
            }
            else
            {
                DockPanel.SetDock(imgMercadoPago, Dock.Top);
                imgMercadoPago.HorizontalAlignment = HorizontalAlignment.Left;
                imgMercadoPago.Margin = new Thickness(0, 0, 0, 8);
                DockPanel.SetDock(panelAccionesCuenta, Dock.Bottom);
                panelAccionesCuenta.Margin = new Thickness(0, 10, 0, 0);
            }
        }

        // Mercado Pago está disponible solo en el país configurado del negocio (igual que las
        // otras integraciones): si el país todavía no está configurado, los controles se bloquean.
        private static bool PaisHabilitado() => BusinessRegion.IsConfigured;

        private void MostrarAvisoDePais()
        {
            panelPrincipal.Visibility = Visibility.Collapsed;
            panelAvisoPais.Visibility = Visibility.Visible;
            txtAvisoPais.Text = $"Todavía no configuramos el país del negocio. Completá el asistente inicial para ver las integraciones disponibles.";
        }

        // Si la cuenta vinculada corresponde a otro país que el configurado (p. ej. las credenciales
        // siguen siendo de la cuenta anterior tras cambiar el país), devuelve un mensaje explicando el
        // cruce; si no, nulo. Se deriva de la moneda de la cuenta de Mercado Pago, que el backend ya
        // expone en el estado.
        private static string DescribirCuentaDeOtroPais(PointStatusDto estado)
        {
            // A null status or an unlinked account never produces a mismatch message.
            if (estado?.Linked != true) return null;
            if (!MpQrCheckoutRules.IsAccountCurrencyMismatch(estado.AccountCurrency, MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay)))
                return null;
            return MpQrCheckoutRules.DescribeAccountCurrencyMismatch(
                estado.AccountCurrency.Trim().ToUpperInvariant(),
                MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay));
        }

        private void AplicarEstado(PointStatusDto estado, string error, bool mensajeEsError = true)
        {
            // A linked account with the integration not enabled still shows the chip, with "No
            // habilitado".
            bool enabled = estado?.Enabled ?? false;   // la cuenta de PRIRATO soporta Point en este entorno
            bool linked = estado?.Linked ?? false;     // el negocio ya vinculó su cuenta de Mercado Pago
            string cuentaOtroPais = DescribirCuentaDeOtroPais(estado);
            // Sólo se considera "listo para cobrar" si la cuenta es del país configurado: si apunta a
            // otro país el cobro sería rechazado, así que el control no lo presenta como listo ni lo
            // deja seleccionar (el aviso de arriba explica el cruce).
            bool canCharge = (estado?.CanCharge ?? false) && cuentaOtroPais == null;

            // Detecta el cambio de vinculación (tanto "recién vinculó" como "acaba de desvincular") y
            // avisa a la ventana contenedora para que refresque los atajos que dependen de eso.
            if (estado != null)
            {
                // Only a transition raises VinculoCambiado. The first status read sets the
                // baseline without raising it. A failed read (estado null) never touches the
                // baseline, so a network error is not taken for an unlink.
                var anterior = _vinculadoConocido;
                _vinculadoConocido = linked;
                if (anterior.HasValue && anterior.Value != linked)
                    VinculoCambiado?.Invoke(this, EventArgs.Empty);
            }
            txtCuenta.Text = linked
                // El alias se muestra tal cual lo informó el servicio: no se adivina su código de país
                // (llevar "_ARG"/"_URU" a la base estaría mal para este modelo multipaís).
                ? (string.IsNullOrWhiteSpace(estado?.AccountLabel) ? "Vinculada" : estado.AccountLabel)
                : "Sin vincular";

            // Terminal activa de esta PC (repetida de forma discreta, para no ocupar el chip de estado).
            bool hayTerminal = linked && !string.IsNullOrWhiteSpace(estado?.TerminalId);
            txtTerminal.Text = hayTerminal ? "Terminal de esta PC: " + estado.TerminalId.Trim() : string.Empty;
            txtTerminal.Visibility = hayTerminal ? Visibility.Visible : Visibility.Collapsed;

            // Chip de estado: color y texto breve (el detalle queda en el subtexto y el mensaje).
            string chipTexto, chipFondo, chipBorde, chipTexto2;
            // Priority order: ready, then linked without terminal, then linked with another
            // problem, and finally not linked or not enabled.
            if (canCharge) { chipTexto = "Listo para cobrar"; chipFondo = "AppSuccessBackgroundBrush"; chipBorde = "AppSuccessBorderBrush"; chipTexto2 = "AppSuccessForegroundBrush"; }
            else if (enabled && linked && string.IsNullOrWhiteSpace(estado?.TerminalId)) { chipTexto = "Elegí una terminal"; chipFondo = "AppInfoBackgroundBrush"; chipBorde = "AppInfoBorderBrush"; chipTexto2 = "AppInfoForegroundBrush"; }
            else if (enabled && linked) { chipTexto = "Requiere atención"; chipFondo = "AppWarningBackgroundBrush"; chipBorde = "AppWarningBorderBrush"; chipTexto2 = "AppWarningForegroundBrush"; }
            else { chipTexto = enabled ? "Sin vincular" : "No habilitado"; chipFondo = "AppInfoBackgroundBrush"; chipBorde = "AppInfoBorderBrush"; chipTexto2 = "AppInfoForegroundBrush"; }

            txtEstadoValor.Text = chipTexto;
            // SetResourceReference keeps the brushes tied to the resource keys, so a theme change
            // updates the chip without re-applying the state.
            chipEstado.SetResourceReference(Border.BackgroundProperty, chipFondo);
            chipEstado.SetResourceReference(Border.BorderBrushProperty, chipBorde);
            txtEstadoValor.SetResourceReference(TextBlock.ForegroundProperty, chipTexto2);

            // El chip es el indicador principal: sólo es visible cuando hay un vínculo que mostrar.
            chipEstado.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;

            string motivoTraducido = TraducirMotivo(estado?.Reason);
            bool hayMotivo = !string.IsNullOrWhiteSpace(motivoTraducido);

            // Subtexto del chip: aviso de cobros de prueba (simulador o pruebas).
            string subtexto = DescribirModoDeCobro(estado?.ChargeMode);
            // Real charges return null, and the subtext is then emptied and hidden.
            txtEstadoDetalle.Text = subtexto ?? string.Empty;
            txtEstadoDetalle.Visibility = string.IsNullOrEmpty(subtexto) ? Visibility.Collapsed : Visibility.Visible;

            // Sin vincular: el único camino es el botón "Vincular cuenta de Mercado Pago" (abre el
            // navegador). Vinculado: se permite desvincular. Esconder el que no corresponde mejora la
            // claridad de la pantalla; el botón de vincular solo puede estar habilitado cuando la integración
            // está habilitada (PointEnabled).
            btnVincular.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
            // While the background wait runs, "Vincular" stays disabled even when visible.
            btnVincular.IsEnabled = enabled && !EsperaDeVinculacionActiva;
            btnDesvincular.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            btnDesvincular.IsEnabled = enabled;

            // Selección de terminal: sólo si hay vínculo activo. Si se desvinculó, ocultar también el panel abierto.
            btnSeleccionarTerminal.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            // On unlink the selection is cleared and the picker closed, so a terminal from the
            // previous account cannot be assigned.
            if (!linked)
            {
                _terminalSeleccionada = null;
                panelTerminales.Visibility = Visibility.Collapsed;
            }
            btnSeleccionarTerminal.IsEnabled = enabled;
            btnPendientes.IsEnabled = enabled;

            // El aviso de modo integrado se muestra solo cuando se sabe que la terminal
            // asignada no está en PDV; si no se conoce el modo, no se muestra para no
            // levantar falsas alarmas sobre un lector que sí alcanza.
            AplicarAvisoDeModo(estado?.TerminalId);

            // Message priority: explicit error, not enabled, not linked, account from another
            // country, cannot charge, and otherwise empty (which hides the message).
            if (!string.IsNullOrWhiteSpace(error))
                AplicarMensaje(error, mensajeEsError);
            else if (!enabled)
                AplicarMensaje(hayMotivo ? motivoTraducido : "La integración todavía no está habilitada para esta instalación.");
            else if (!linked)
                AplicarMensaje(hayMotivo ? motivoTraducido : "Vinculá tu cuenta de Mercado Pago para empezar a cobrar con Point desde PRIRATO.");
            else if (cuentaOtroPais != null)
                AplicarMensaje(cuentaOtroPais, error: true);
            else if (!canCharge)
                AplicarMensaje(hayMotivo ? motivoTraducido : "La cuenta está vinculada, pero falta completar la configuración para cobrar.");
            else
                AplicarMensaje(string.Empty);
        }

        // Estado de modo integrado (PDV) por terminal de la cuenta, informado por el
        // backend. Alimenta tanto el selector de terminales como el aviso de esta PC.
        private readonly Dictionary<string, bool> _terminalesEnModoIntegrado =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // El aviso del lector se muestra cuando la terminal asignada está confirmada fuera
        // del modo integrado (PDV): ahí los cobros desde PRIRATO no inician y conviene
        // explicar los pasos sin esperar a que falle un cobro. Si no hay terminal asignada,
        // el mensaje de arriba ya informa; si no se conoce el modo, no se muestra nada para
        // no levantar falsas alarmas.
        private void AplicarAvisoDeModo(string terminalId)
        {
            // Only a terminal known to be outside PDV shows the warning. A terminal missing from
            // the map shows nothing.
            if (!string.IsNullOrWhiteSpace(terminalId)
                && _terminalesEnModoIntegrado.TryGetValue(terminalId, out bool integrado)
                && !integrado)
            {
                txtAvisoModo.Text = "La terminal asignada no está en modo integrado (PDV) y los cobros desde PRIRATO no van a iniciar. " +
                    PasosParaModoIntegrado + " Después volvé a esta pantalla y elegí «Seleccionar terminal».";
                panelAvisoModo.Visibility = Visibility.Visible;
            }
            else
            {
                panelAvisoModo.Visibility = Visibility.Collapsed;
            }
        }

        // El mensaje usa el color de "muted" o el de "danger" según corresponda.
        private void AplicarMensaje(string texto, bool error = false)
        {
            txtMensaje.Text = texto;
            // Whitespace-only text also hides the message.
            txtMensaje.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
            txtMensaje.SetResourceReference(TextBlock.ForegroundProperty, error ? "AppDangerForegroundBrush" : "AppMutedTextBrush");
        }

        // Traduce el motivo (un código en inglés que devuelve el backend) a un mensaje claro en
        // castellano para el usuario, en vez de mostrar el código crudo.
        private static string TraducirMotivo(string motivo)
        {
            // Null or blank gives an empty result, so the caller falls back to its own default
            // text. Example: " Terminal_Busy " matches "terminal_busy".
            string codigo = (motivo ?? string.Empty).Trim();
            return codigo.ToLowerInvariant() switch
            {
                "" => string.Empty,
                "not_configured" => "La cuenta de Mercado Pago todavía no está vinculada para esta instalación.",
                "not_linked" => "Vinculá la cuenta del negocio para continuar.",
                "membership_required" => "Vinculá esta PC con la cuenta del negocio para continuar.",
                "terminal_not_assigned" => "Elegí el lector que va a recibir los cobros de esta PC.",
                "terminal_not_pdv" => "Activá el modo punto de venta del lector. " + PasosParaModoIntegrado,
                "live_not_allowed" => "Los cobros integrados con Point no están habilitados para esta cuenta por el momento.",
                "terminal_busy" => "La terminal está ocupada con otro cobro. Esperá unos segundos y volvé a intentar.",
                _ => DescribirMotivoDesconocido(codigo),
            };
        }

        // Si el backend devolvió un código que desconocemos, no se lo mostramos al usuario (es
        // jerga); se muestra un mensaje genérico.
        private static string DescribirMotivoDesconocido(string codigo)
        {
            return "La integración necesita una revisión antes de poder cobrar.";
        }

        // Subtexto del chip de estado sobre si los cobros son reales o de prueba.
        private static string DescribirModoDeCobro(string chargeMode) => (chargeMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "simulator" => "Modo simulador: los cobros de prueba no mueven dinero real.",
            "test" => "Modo de pruebas: la cuenta está configurada para pruebas.",
            _ => null,
        };

        // ---------- Vinculación de cuenta ----------

        // Motivos que devuelve el asistente de vinculación cuando el usuario no aprueba o se vence.
        private static string TraducirMotivoDeVinculo(string motivo)
        {
            // Null or unknown reasons get the generic retry text.
            return (motivo ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "denied" or "rejected" => "La autorización se rechazó en Mercado Pago. Podés intentar de nuevo cuando quieras.",
                "expired" => "La vinculación expiró antes de completarse. Probá de nuevo.",
                "state_mismatch" or "invalid_state" => "La verificación de seguridad de la vinculación no coincidió. Volvé a intentar desde PRIRATO.",
                _ => "No se pudo completar la vinculación con Mercado Pago. Podés intentar de nuevo.",
            };
        }

        // Tope de la espera en segundo plano (10 minutos); pasado eso conviene reabrir el flujo.
        private static readonly TimeSpan EsperaVinculacionTotal = TimeSpan.FromMinutes(10);
        // Cada cuánto se consulta el estado mientras se espera (un request al backend, liviano).
        private static readonly TimeSpan EsperaVinculacionIntervalo = TimeSpan.FromSeconds(2);

        // Hay una espera de vinculación en curso (el usuario autorizó o está por autorizar en su
        // navegador y el control se actualiza solo). Mientras dura, "Vincular" no abre otro navegador
        // ni vuelve a consultar en un bucle: si el usuario pulsa, no hace nada.
        private bool EsperaDeVinculacionActiva =>
            _esperaVinculacionCts is { IsCancellationRequested: false };

        private async void BtnVincular_Click(object sender, RoutedEventArgs e)
        {
            // Mientras hay una espera en curso no se abre otro intento de vinculación.
            if (_operacionEnCurso || EsperaDeVinculacionActiva) return;

            var cliente = TryGetCliente();
            if (cliente == null)
            {
                AplicarMensaje("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            // The flag and the disabled button are set before the first await, so repeated clicks
            // during StartLinkAsync return at the guard above.
            _operacionEnCurso = true;
            btnVincular.IsEnabled = false;
            try
            {
                // Vinculación por navegador: el usuario autoriza en Mercado Pago y el backend deja
                // la cuenta vinculada.
                PointLinkDto link;
                string url;
                try
                {
                    link = await cliente.StartLinkAsync(_vidaCts.Token);
                    url = link?.AuthorizationUrl;
                    // Defensa contra open-redirect: sólo se abren URLs del dominio oficial de
                    // Mercado Pago.
                    if (string.IsNullOrWhiteSpace(url) || !EsUrlDeVinculacionOficial(url))
                    {
                        AppLog.Advertencia("MercadoPagoPoint", "Vincular", "Se recibió una dirección de vinculación no válida.", "FALLA", extra: MpDiagnostics.BuildExtra(null));
                        AplicarMensaje("No recibimos una dirección de vinculación válida de Mercado Pago. Intentá de nuevo.", error: true);
                        return;
                    }
                    // Se toma la huella de la sesión para detectar un cambio de sesión durante la espera.
                    _sesionVinculacion = HuellaDeSesion();
                    // Habilita el auto-chequeo inmediato al volver del navegador.
                    _autoseleccionTerminalIntentada = false;
                    // With UseShellExecute true the URL opens in the default browser. Without it,
                    // Process.Start would try to run the URL as an executable and throw, which
                    // ends in the general catch below.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    AppLog.Info("MercadoPagoPoint", "Vincular", "Se abrió el navegador para vincular la cuenta de Mercado Pago.");
                    AplicarMensaje("Se abrió el navegador. Autorizá tu cuenta de Mercado Pago y volvé: esta pantalla se actualizará sola.");
                    // linkId may be null. The wait then relies only on the periodic general status
                    // read.
                    IniciarEsperaDeVinculacion(link?.LinkId);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Error("MercadoPagoPoint", "Vincular", "No se pudo iniciar la vinculación con Mercado Pago.", ex, "FALLA", extra: MpDiagnostics.BuildExtra(null, ex: ex));
                    AplicarMensaje("No se pudo abrir la vinculación de Mercado Pago. Intentá de nuevo en unos segundos.", error: true);
                    return;
                }
            }
            finally
            {
                // The wait has just started at this point, so the button normally stays disabled
                // until the wait finishes.
                _operacionEnCurso = false;
                // Se rehabilita sólo si no hay espera en curso y el botón está visible.
                btnVincular.IsEnabled = !EsperaDeVinculacionActiva && btnVincular.Visibility == Visibility.Visible;
            }
        }

        // Arranca la espera en segundo plano (una sola a la vez) y limitada en el tiempo: consulta
        // el estado por `link_id` y, cuando está vinculada, completa la vinculación del lector sola.
        // `cts` se anula solo si sigue siendo el actual al terminar; el cierre del control lo cancela
        // también, así que nunca queda colgada ni impide salir.
        private void IniciarEsperaDeVinculacion(string linkId)
        {
            // Only one wait runs at a time: any previous one is cancelled before the new source is
            // stored.
            CancelarEsperaDeVinculacion();
            // Linked to the lifetime token so unloading the control also stops the wait.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_vidaCts.Token);
            // After 10 minutes the token cancels by itself, which ends the loop.
            cts.CancelAfter(EsperaVinculacionTotal);
            _esperaVinculacionCts = cts;
            // Fire and forget: the task handles its own exceptions and cleanup, so nothing awaits
            // it here.
            _ = EsperarVinculacionAsync(linkId, cts);
        }

        private async Task EsperarVinculacionAsync(string linkId, CancellationTokenSource cts)
        {
            try
            {
                // ciclo is incremented after each 2 s delay, so the first pass is cycle 1. The
                // general status is read on cycles 1, 6, 11 and so on, that is about 2 s, 12 s and
                // 22 s after start, plus request time.
                int ciclo = 0;
                while (!cts.IsCancellationRequested)
                {
                    // Task.Delay throws OperationCanceledException when the timeout, an unload or
                    // a newer wait cancels cts. That exception is caught by the outer catch, not
                    // by the inner one.
                    await Task.Delay(EsperaVinculacionIntervalo, cts.Token);
                    ciclo++;

                    // Si durante la espera cambió el usuario/institución logueado en PRIRATO, la
                    // vinculación en curso pertenece a la sesión anterior: no se sigue consultando
                    // ni se confirma nada.
                    if (!string.Equals(_sesionVinculacion, HuellaDeSesion(), StringComparison.Ordinal))
                    {
                        // The return still goes through the finally below, which clears the wait
                        // if it is the current one.
                        AplicarMensaje("La sesión cambió durante la vinculación. Volvé a abrir Integraciones para continuar.", error: true);
                        return;
                    }

                    var cliente = TryGetCliente();
                    // Without a client the cycle is skipped and the next one retries, still
                    // bounded by the 10-minute cap.
                    if (cliente == null) continue;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(linkId))
                        {
                            var ls = await cliente.GetLinkStatusAsync(linkId, cts.Token);
                            var estadoVinculo = (ls?.Status ?? string.Empty).Trim().ToLowerInvariant();
                            // Statuses are compared trimmed and lowercased. Anything that is
                            // neither success nor failure, such as a pending state, keeps the loop
                            // polling.
                            bool exito = estadoVinculo == "linked" || estadoVinculo == "completed" || estadoVinculo == "authorized" || estadoVinculo == "approved";
                            if (exito) { await ConfirmarVinculacionAsync(cliente, cts.Token); return; }
                            bool fracaso = estadoVinculo == "failed" || estadoVinculo == "denied" || estadoVinculo == "rejected" || estadoVinculo == "canceled" || estadoVinculo == "cancelled" || estadoVinculo == "expired" || estadoVinculo == "error";
                            if (fracaso) { AplicarMensaje(TraducirMotivoDeVinculo(ls?.Reason), error: true); return; }
                        }

                        // Cada ~10 s refresca con el estado general (p. ej. si el completado lo
                        // actualiza un bucle del backend antes que el endpoint del vínculo).
                        if (ciclo % 5 == 1)
                        {
                            var st = await cliente.GetStatusAsync(cts.Token);
                            if (st?.Linked ?? false) { await ConfirmarVinculacionAsync(cliente, cts.Token); return; }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // Falla transitoria de red o del backend: se sigue consultando.
                    }
                }

                // Se agotó el tiempo de espera sin confirmar (o el control se cerró): se invita a
                // reintentar sin sondear más.
                if (IsLoaded && IsVisible)
                    AplicarMensaje("Todavía no detectamos la vinculación. Podés intentar de nuevo.");
            }
            catch (OperationCanceledException)
            {
                // La vinculación se completó, se agotó el tiempo o el control se cerró.
            }
            finally
            {
                // A newer wait may already have replaced the field, and
                // CancelarEsperaDeVinculacion nulls it before this finally runs. So only the wait
                // that is still current clears the field and re-enables the button. An older wait
                // leaves both alone.
                if (ReferenceEquals(_esperaVinculacionCts, cts))
                {
                    _esperaVinculacionCts = null;
                    // Only IsEnabled changes. Visibility stays as AplicarEstado left it.
                    btnVincular.IsEnabled = true;
                }
            }
        }

        // El navegador confirmó (o el backend marcó) la vinculación: se relee el estado para
        // refrescar la pantalla y, si falta, se arranca la selección de terminal de la PC.
        private async Task ConfirmarVinculacionAsync(IPointBackendClient cliente, CancellationToken ct)
        {
            // It starts as null so that a failed status read falls into the "could not confirm"
            // message below.
            PointStatusDto estado = null;
            try
            {
                estado = await cliente.GetStatusAsync(ct);
                // AplicarEstado also raises VinculoCambiado here if the link state changed.
                AplicarEstado(estado, error: null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* el aviso de abajo guía al usuario */ }

            // This is reached both when the request failed and when the backend still reports the
            // account as not linked.
            if (estado?.Linked != true)
            {
                AplicarMensaje("La autorización terminó, pero no pudimos confirmar el estado de la cuenta. Usá «Actualizar estado» antes de seleccionar la terminal.", error: true);
                return;
            }
            // Cuenta vinculada de otro país que el configurado: se explica como error y NO se abre
            // el selector de terminal, que de todos modos no tendría terminales de este país.
            var cuentaOtroPais = DescribirCuentaDeOtroPais(estado);
            if (cuentaOtroPais != null)
            {
                AplicarMensaje(cuentaOtroPais, error: true);
                return;
            }
            if (!string.IsNullOrWhiteSpace(estado.TerminalId))
                AplicarMensaje("Tu cuenta de Mercado Pago quedó vinculada.");
            else
            {
                AplicarMensaje("Tu cuenta de Mercado Pago quedó vinculada. Esta PC todavía no tiene una terminal asignada: elegí una con «Seleccionar terminal».");
                // The selector opens only when no terminal is assigned yet. With one already
                // assigned, the confirmation text is enough.
                await AbrirSelectorTrasVincularAsync(ct);
            }
        }

        // Auto-chequeo post-autorización (solo UNA vez por vinculación): cuando la cuenta queda
        // vinculada pero la PC no tiene terminal, abre el selector de inmediato para que el
        // usuario no tenga que buscarlo. La bandera se arma al abrir el navegador de vinculación
        // y se consume acá. Si el usuario desiste, "Seleccionar terminal" reabre el mismo
        // selector. Se omite si el control ya no está visible (ventana cerrándose).
        private async Task AbrirSelectorTrasVincularAsync(CancellationToken ct)
        {
            if (_autoseleccionTerminalIntentada || !IsLoaded || !IsVisible || ct.IsCancellationRequested)
                return;
            // The flag is set before the await so a second confirmation arriving meanwhile (wait
            // loop and window activation) does not open the selector twice.
            _autoseleccionTerminalIntentada = true;
            await MostrarSelectorDeTerminalAsync(
                "Tu cuenta quedó vinculada. Elegí la terminal en modo integrado (PDV) que va a cobrar " +
                "en esta PC y confirmá con «Usar esta terminal».");
        }

        // Marca que ya se abrió el selector para esta vinculación (ver AbrirSelectorTrasVincularAsync).
        private bool _autoseleccionTerminalIntentada;

        // Se conecta a la Activated de la ventana que aloja el control (sus pestañas cierran la
        // ventana en vez de ocultarla, así que VisibilityProperty no sirve para detectarlo).
        private void EngancharVentana()
        {
            // Unhooked first so a repeated Loaded never subscribes twice.
            DesengancharVentana();
            // GetWindow returns null when the control is not hosted in a window; no handler is
            // attached then.
            _ventana = Window.GetWindow(this);
            if (_ventana != null)
                _ventana.Activated += VentanaActivada;
        }

        private void DesengancharVentana()
        {
            if (_ventana != null)
            {
                _ventana.Activated -= VentanaActivada;
                _ventana = null;
            }
        }

        /// <summary>
        /// An exception escaping an async void handler would reach the dispatcher, so everything is
        /// swallowed here.
        /// </summary>
        private async void VentanaActivada(object sender, EventArgs e)
        {
            try { await RevisarVinculacionAlVolverAsync(); }
            catch (Exception) { }
        }

        // Marca que se abrió el navegador de vinculación: a partir de acá, si el usuario vuelve
        // a la ventana y la cuenta resulta vinculada, el control confirma "Mercado Pago vinculado"
        // y abre el selector de terminal sin necesidad de apretar "Comprobar".
        internal void MarcarVinculacionIniciada() => _sesionVinculacion = HuellaDeSesion();

        // Al volver a la ventana, si hay una vinculación en curso (la del botón o la de una
        // tarjeta de ayuda en Inicio) y el estado ya muestra la cuenta vinculada, se confirma y
        // se arranca la selección de terminal sin que el usuario tenga que apretar "Comprobar".
        internal async Task RevisarVinculacionAlVolverAsync()
        {
            // Nothing is confirmed here when the link is already known, when no link was started
            // in this session, when the background wait is running (it confirms by itself), or
            // while another operation is in progress.
            if (_vinculadoConocido == true || _sesionVinculacion == null || EsperaDeVinculacionActiva || _operacionEnCurso)
                return;
            if (!string.Equals(_sesionVinculacion, HuellaDeSesion(), StringComparison.Ordinal))
                return; // el usuario cambió durante la vinculación: no se confirma sobre la sesión nueva

            var cliente = TryGetCliente();
            // The client is checked before the flag is taken, so a missing client returns without
            // leaving _revisionAlVolverEnCurso stuck at 1.
            if (cliente == null || Interlocked.Exchange(ref _revisionAlVolverEnCurso, 1) == 1)
                return;

            try
            {
                var estado = await cliente.GetStatusAsync(_vidaCts.Token);
                if (estado?.Linked ?? false)
                    await ConfirmarVinculacionAsync(cliente, _vidaCts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            finally
            {
                Interlocked.Exchange(ref _revisionAlVolverEnCurso, 0);
            }
        }

        private void CancelarEsperaDeVinculacion()
        {
            // Cancel and Dispose errors are ignored. The field always ends null.
            try { _esperaVinculacionCts?.Cancel(); _esperaVinculacionCts?.Dispose(); } catch (Exception) { }
            finally { _esperaVinculacionCts = null; }
        }

        // Hosts oficiales de Mercado Pago aceptados para la URL de vinculación: si un día el
        // backend rutea mal o un MITM la inyecta, no se la abre a ciegas desde el navegador del
        // usuario. Cubre .com, .com.ar y .com.uy (y sus subdominios), sólo por HTTPS.
        private static bool EsUrlDeVinculacionOficial(string url)
        {
            // Relative or malformed addresses fail here.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // Plain HTTP is rejected even on an official host.
            if (uri.Scheme != Uri.UriSchemeHttps) return false;
            var host = uri.Host;
            return host.Equals("mercadopago.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".mercadopago.com", StringComparison.OrdinalIgnoreCase)
                || host.Equals("mercadopago.com.ar", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".mercadopago.com.ar", StringComparison.OrdinalIgnoreCase)
                || host.Equals("mercadopago.com.uy", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".mercadopago.com.uy", StringComparison.OrdinalIgnoreCase);
        }

        // Huella de la sesión (usuario + institución/alias + motor): {UserId}|{Role}|
        // {CloudAlias}|{DbEngine} sin tocar secretos. Se compara durante la espera y al volver a
        // la ventana para no confirmar la cuenta sobre una sesión distinta a la que la inició.
        private static string HuellaDeSesion()
        {
            try
            {
                var user = App.CurrentUser;
                // Without a user the fingerprint still forms, with Id 0 and an empty role.
                int userId = user?.Id ?? 0;
                string role = user?.Role ?? string.Empty;
                string alias = Settings.Default.CloudAlias ?? string.Empty;
                string engine = Settings.Default.DbEngine ?? string.Empty;
                // Example: user 7 with role "Cajero" gives "7|Cajero|<alias>|<motor>". Any change
                // in one part counts as another session.
                return string.Join('|', userId.ToString(), role, alias, engine);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // ---------- Selección de terminal ----------

        // Opción del selector de terminales: conserva el Id y el estado de modo integrado
        // que vienen del backend para que el selector pueda recuadrarlos y NO permitir
        // elegir lectores standalone. El ID técnico queda privado en `Id`; `Nombre` se muestra al usuario.
        private sealed class TerminalOpcion
        {
            public TerminalOpcion(PointTerminalDto dto)
            {
                // A null Id becomes an empty string, and a blank name falls back to the Id.
                Id = dto.Id ?? string.Empty;
                Nombre = string.IsNullOrWhiteSpace(dto.Name) ? Id : dto.Name;
                var partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(dto.StoreId)) partes.Add("Sucursal " + dto.StoreId);
                if (!string.IsNullOrWhiteSpace(dto.PosId)) partes.Add("Caja " + dto.PosId);
                Detalle = partes.Count > 0 ? string.Join(" · ", partes) : "Sin sucursal ni caja informadas";
                // Only an operating mode equal to "PDV" (trimmed, case-insensitive) counts as
                // integrated. A missing or different mode makes the terminal non-assignable.
                ModoIntegrado = string.Equals(dto.OperatingMode?.Trim(), "PDV", StringComparison.OrdinalIgnoreCase);
                PuedeAsignarse = ModoIntegrado;
                string modo = string.IsNullOrWhiteSpace(dto.OperatingMode) ? "desconocido" : dto.OperatingMode.Trim();
                EtiquetaModo = ModoIntegrado
                    ? "Modo integrado (PDV)"
                    : "Modo " + modo + ": no se puede asignar hasta activar el punto de venta en Mercado Pago web.";
            }

            public string Id { get; }
            public string Nombre { get; }
            public string Detalle { get; }
            public bool ModoIntegrado { get; }
            public bool PuedeAsignarse { get; }
            public string EtiquetaModo { get; }
        }

        private async void BtnSeleccionarTerminal_Click(object sender, RoutedEventArgs e)
        {
            await MostrarSelectorDeTerminalAsync("Elegí la terminal que va a cobrar en esta PC y confirmá con «Usar esta terminal».");
        }

        private async Task MostrarSelectorDeTerminalAsync(string mensajeAlElegir)
        {
            if (_operacionEnCurso) return;

            var cliente = TryGetCliente();
            if (cliente == null)
            {
                AplicarMensaje("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            // The flag also blocks the other operations while the list loads.
            _operacionEnCurso = true;
            btnSeleccionarTerminal.IsEnabled = false;
            try
            {
                IReadOnlyList<PointTerminalDto> terminales;
                try
                {
                    terminales = await cliente.GetTerminalsAsync(_vidaCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Error("MercadoPagoPoint", "Terminales", "No se pudieron consultar las terminales de Mercado Pago.", ex, "FALLA", extra: MpDiagnostics.BuildExtra(null, ex: ex));
                    AplicarMensaje("No se pudieron consultar las terminales de la cuenta. Intentá de nuevo.", error: true);
                    return;
                }

                // Selection and the PDV map are reset before repopulating, so the map reflects
                // only the list just received. With a repeated Id the indexer keeps the last one
                // instead of throwing.
                _terminalSeleccionada = null;
                _terminalesEnModoIntegrado.Clear();

                var opciones = terminales.Select(terminal => new TerminalOpcion(terminal)).ToList();
                foreach (var opcion in opciones)
                    _terminalesEnModoIntegrado[opcion.Id] = opcion.ModoIntegrado;
                // A new ItemsSource drops any checked option, which is why "Usar esta terminal"
                // starts disabled.
                lstTerminales.ItemsSource = opciones;
                btnUsarTerminal.IsEnabled = false;
                txtSinTerminales.Visibility = opciones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Guía de cómo activar el PDV en el lector: se oculta solo cuando hay terminales
                // y todas están en modo integrado.
                panelGuiaLector.Visibility = opciones.Count > 0 && !opciones.Any(opcion => !opcion.ModoIntegrado)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                panelTerminales.Visibility = Visibility.Visible;
                AplicarMensaje(opciones.Count == 0
                    ? "No encontramos terminales asociadas a la cuenta vinculada."
                    : mensajeAlElegir);
            }
            finally
            {
                _operacionEnCurso = false;
                btnSeleccionarTerminal.IsEnabled = true;
            }
        }

        private void TerminalOpcion_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is TerminalOpcion opcion)
            {
                // Las terminales en modo standalone quedan deshabilitadas en el XAML: no se
                // pueden elegir, para no asignar a esta PC un lector que no va a poder cobrar integrado.
                _terminalSeleccionada = opcion.PuedeAsignarse ? opcion : null;
                btnUsarTerminal.IsEnabled = _terminalSeleccionada != null;
            }
        }

        private async void BtnUsarTerminal_Click(object sender, RoutedEventArgs e)
        {
            if (_operacionEnCurso || _terminalSeleccionada == null) return;
            var opcionElegida = _terminalSeleccionada;
            // Assignability is checked again at click time, before any network call.
            if (!opcionElegida.PuedeAsignarse)
            {
                _terminalSeleccionada = null;
                btnUsarTerminal.IsEnabled = false;
                AplicarMensaje(
                    $"«{opcionElegida.Nombre}» no está en modo integrado (PDV) y no se puede asignar a esta PC. " +
                    $"{PasosParaModoIntegrado} Después volvé a elegir «Seleccionar terminal».",
                    error: true);
                return;
            }

            var cliente = TryGetCliente();
            if (cliente == null)
            {
                AplicarMensaje("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            _operacionEnCurso = true;
            btnUsarTerminal.IsEnabled = false;
            try
            {
                PointTerminalDto terminal;
                try
                {
                    terminal = await cliente.SelectTerminalAsync(opcionElegida.Id, _vidaCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Error("MercadoPagoPoint", "AsignarTerminal", "No se pudo asignar la terminal de Mercado Pago.", ex, "FALLA", extra: MpDiagnostics.BuildExtra(null, ex: ex));
                    AplicarMensaje("No se pudo asignar la terminal. Intentá de nuevo.", error: true);
                    return;
                }

                if (terminal == null)
                {
                    AplicarMensaje("No se pudo asignar la terminal. Intentá de nuevo.", error: true);
                    return;
                }

                // The map is updated from the assignment response, so the PDV warning after the
                // refresh uses the mode the backend returned for this terminal.
                _terminalesEnModoIntegrado[terminal.Id] =
                    string.Equals(terminal.OperatingMode?.Trim(), "PDV", StringComparison.OrdinalIgnoreCase);
                panelTerminales.Visibility = Visibility.Collapsed;
                // If another refresh is already running this one is dropped, and that other
                // refresh applies the new state.
                await RefrescarAsync();
                // The success text is set after the refresh because AplicarEstado rewrites
                // txtMensaje. In the other order the confirmation would be overwritten.
                AplicarMensaje("La terminal quedó asignada a esta PC.");
            }
            finally
            {
                _operacionEnCurso = false;
                // Re-habilitar solo si sigue habiendo una opción elegida; el texto final ya se mostró.
                btnUsarTerminal.IsEnabled = _terminalSeleccionada != null;
            }
        }

        private void BtnCancelarTerminales_Click(object sender, RoutedEventArgs e)
        {
            _terminalSeleccionada = null;
            lstTerminales.ItemsSource = null;
            panelTerminales.Visibility = Visibility.Collapsed;
        }

        // ---------- Auxiliares ----------

        // Abre la ventana de ventas pendientes (en modo seguimiento) para revisar y cancelar
        // cobros quedados en curso. No inicia cobros; es solo el listado de pendientes.
        private void BtnPendientes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ventana = new PointPendingWindow();
                ventana.Owner = Window.GetWindow(this);
                // ShowDialog blocks until the window closes, so the refresh below runs after the
                // user is done.
                ventana.ShowDialog();
                // Al cerrar, refrescar por si quedó algo pendiente reciente.
                _ = RefrescarAsync();
            }
            catch (Exception)
            {
                AplicarMensaje("No se pudo abrir el listado de operaciones pendientes.", error: true);
            }
        }

        private async void BtnDesvincular_Click(object sender, RoutedEventArgs e)
        {
            if (_operacionEnCurso) return;

            // Only an explicit Yes proceeds. Closing the dialog counts as declining.
            if (CustomMessageBox.Show(
                    "Se cortará la vinculación con Mercado Pago. Los cobros ya realizados y las operaciones pendientes no se borran, y vas a poder volver a vincular la cuenta cuando quieras.",
                    "Desvincular Mercado Pago",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var cliente = TryGetCliente();
            if (cliente == null)
            {
                AplicarMensaje("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            _operacionEnCurso = true;
            btnDesvincular.IsEnabled = false;
            try
            {
                // A false result means the backend refused. It is reported without logging an
                // exception.
                if (!await cliente.UnlinkAsync(_vidaCts.Token))
                {
                    AplicarMensaje("No se pudo desvincular la cuenta. Intentá de nuevo.", error: true);
                    return;
                }
                AppLog.Info("MercadoPagoPoint", "Desvincular", "La cuenta de Mercado Pago quedó desvinculada.");
                await RefrescarAsync();
                // Same order as in assignment: the refresh rewrites the message, so the result
                // text goes last.
                AplicarMensaje("La cuenta quedó desvinculada. Las operaciones pendientes siguen disponibles para consulta.");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("MercadoPagoPoint", "Desvincular", "No se pudo desvincular la cuenta de Mercado Pago.", ex, "FALLA");
                AplicarMensaje("No se pudo desvincular la cuenta. Intentá de nuevo.", error: true);
            }
            finally
            {
                _operacionEnCurso = false;
                btnDesvincular.IsEnabled = true;
            }
        }

        private static IPointBackendClient TryGetCliente()
        {
            // A missing provider, an unregistered service or a resolution error all give null,
            // which callers show as "not available".
            try { return App.ServiceProvider?.GetService<IPointBackendClient>(); }
            catch (Exception) { return null; }
        }
    }
}
