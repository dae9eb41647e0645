/*
 * Handles the main window's session-ending paths (closing the window, changing user, logging out,
 * re-login after a branch change) and a few navigation handlers. Closing, changing user and
 * logging out all pass through ConfirmarSalidaConCajaAbiertaAsync. It looks up the open cash
 * session for the current user, branch and terminal, offers a quick close, and asks whether to
 * leave unverified when no lookup result is available. The flags _allowWindowClose,
 * _handlingWindowClose and _changingSession are shared: the Closing handler cancels every close
 * until a flow sets _allowWindowClose and calls RequestMainWindowClose, and each flow refuses to
 * start while the other runs. Navigation handlers take a gate token, log the request under an
 * operation id, and release the token in finally.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Services;


namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new NotasControl on every visit, unlike the chat view, which is cached. It then
        /// writes two info entries sharing the same perf data, runs the slow-navigation check and
        /// ends the navigation trace for this operation id.
        /// </summary>
        private void Notas(string navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            // Creation and display are timed separately, so the perf extra can tell a slow
            // constructor apart from a slow content swap.
            var createSw = Stopwatch.StartNew();
            var notasView = new NotasControl();
            createSw.Stop();
            var showSw = Stopwatch.StartNew();
            MainContent.Content = notasView;
            showSw.Stop();

            var perfExtra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, showSw.ElapsedMilliseconds, nameof(NotasControl));

            AppLog.Info(
                "Navegacion",
                "AbrirNotas",
                "Se abre Notas.",
                "OK",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Notas", requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra));

            // Both entries compute their duration from the same requestedAtUtc, so the two
            // durations differ only by the time spent between the calls.
            AppLog.Info(
                "Navegacion",
                "AbrirNotasVisible",
                "Notas visible en el contenedor principal.",
                "OK",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Notas", requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra));

            LogNavigationSlowIfNeeded("AbrirNotas", "Notas", navigationOperationId, requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra);
            // Ends the trace context registered by the click handler, so later log entries are not
            // attributed to this navigation.
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Reuses the control held in _geminiView across visits, so only the first visit pays for
        /// construction and later visits record a creation time near zero. The session-change paths
        /// call ResetGeminiView before switching users.
        /// </summary>
        private void IrAGemini(string navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var createSw = Stopwatch.StartNew();
            // A null check alone decides construction; nothing else here rebuilds the cached
            // instance.
            if (_geminiView == null)
                _geminiView = new GeminiChatControl();
            createSw.Stop();

            var showSw = Stopwatch.StartNew();
            MainContent.Content = _geminiView;
            showSw.Stop();

            var perfExtra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, showSw.ElapsedMilliseconds, nameof(GeminiChatControl));

            AppLog.Info(
                "Navegacion",
                "AbrirGemini",
                "Se abre Gemini.",
                "OK",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Gemini", requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra));

            AppLog.Info(
                "Navegacion",
                "AbrirGeminiVisible",
                "Gemini visible en el contenedor principal.",
                "OK",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Gemini", requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra));

            LogNavigationSlowIfNeeded("AbrirGemini", "Gemini", navigationOperationId, requestedAtUtc, MainContent.Content?.GetType().Name, extra: perfExtra);
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Returns null when there is no user or the user id is zero or negative. Otherwise it
        /// queries by user, effective branch and terminal, and rejects any session whose branch
        /// differs from the effective one. Example: user 7 on effective branch 3 receives a session
        /// with SucursalId 1, so a warning is logged and null is returned. Exceptions from the
        /// database call are not caught here and reach the caller.
        /// </summary>
        private async Task<CajaSesion> ObtenerCajaSesionActivaContextoActualAsync()
        {
            // The id is nullable, so a missing user and a non-positive id both count as having no
            // open session.
            var usuarioId = App.CurrentUser?.Id;
            if (usuarioId == null || usuarioId <= 0)
            {
                return null;
            }

            var sucursalId = SucursalContextHelper.GetCurrentSucursalId();
            var terminalId = SucursalContextHelper.GetCurrentTerminalId();
            var cloudBranchPreference = CloudSecretsConfig.GetCloudBranchPreference();

            // Logs the current branch next to the branch ids held in settings, in the cloud
            // secrets and on the user, so a mismatch between these sources can be traced when the
            // lookup picks an unexpected branch.
            AppLog.Info(
                "Caja",
                "CajaSesionContextoSalida",
                "Contexto usado para buscar caja abierta al salir.",
                "TRACE",
                extra: new Dictionary<string, string>
                {
                    ["CurrentSucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                    ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                    ["SettingsBranchId"] = Settings.Default.CloudBranchId.ToString(CultureInfo.InvariantCulture),
                    ["SettingsBranchName"] = Settings.Default.CloudBranchName,
                    ["SecretsBranchId"] = cloudBranchPreference.branchId.ToString(CultureInfo.InvariantCulture),
                    ["SecretsBranchName"] = cloudBranchPreference.branchName,
                    ["UserSucursalId"] = App.CurrentUser.SucursalId.ToString(CultureInfo.InvariantCulture),
                    ["TerminalId"] = terminalId
                });

            var cajaSesion = await _dbHelper.GetCajaSesionActivaAsync(usuarioId.Value, sucursalId, terminalId);
            // A session returned for another branch is dropped rather than offered for closing, so
            // a quick close can never act on a different branch's cash.
            if (cajaSesion != null && cajaSesion.SucursalId != sucursalId)
            {
                AppLog.Advertencia(
                    "Caja",
                    "CajaSesionContextMismatch",
                    "Se ignora una sesion de caja porque no coincide con la sucursal efectiva actual.",
                    "IGNORADO",
                    entidad: "CajaSesion",
                    entidadId: cajaSesion.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["SesionSucursalId"] = cajaSesion.SucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                        ["TerminalId"] = terminalId
                    });
                return null;
            }

            return cajaSesion;
        }

        /// <summary>
        /// Antes de salir de la aplicación o cambiar de usuario verifica si el usuario tiene una caja
        /// abierta en esta sucursal y este terminal. Si la tiene pregunta si la cierra al instante:
        /// el valor contado arranca sugerido desde la caja esperada del sistema y se puede corregir
        /// (ciego o con esperado visible como decida la configuración del sistema).
        ///
        /// Si la verificación FALLA (timeout / error de red), NO se asume que la caja está cerrada.
        /// En ese caso se informa y, con el consentimiento del usuario, se cierra igual.
        ///
        /// Devuelve true si se puede continuar con el salir (no había caja abierta, la caja se cerró
        /// o se dejó abierta a pedido del usuario, o la verificación falló y el usuario decidió seguir igual).
        /// Devuelve false si el usuario canceló (ya sea el diálogo de salir o el cierre de caja).
        ///
        /// El monto sugerido se calcula con <see cref="IDatabaseHelper.GetReporteCajaAsync"/> sobre
        /// la sesión exacta.
        /// </summary>
        private async Task<bool> ConfirmarSalidaConCajaAbiertaAsync(string accion)
        {
            // Passes three callbacks to the verifier: the session lookup, the confirm-and-close
            // step for a found session, and the notice to log when verification fails.
            var resultado = await SalidaConCajaAbierta.VerificarAsync(
                ObtenerCajaSesionActivaContextoActualAsync,
                sesion => ConfirmarYCerrarCajaAbiertaAsync(sesion, accion),
                ex => AvisarCajaSinVerificar(ex, accion));

            // No open session and a closed session both allow the exit, and Cancelado blocks it.
            // Any other result falls back to asking whether to leave without a verified cash
            // state.
            switch (resultado)
            {
                case SalidaConCajaAbierta.Resultado.SinCajaAbierta:
                    return true;
                case SalidaConCajaAbierta.Resultado.CajaCerrada:
                    return true;
                case SalidaConCajaAbierta.Resultado.Cancelado:
                    return false;
                default:
                    return PreguntarSalidaSinVerificarCaja();
            }
        }

        /// <summary>Deja traza del incidente de verificación SIN escribir un diálogo: quien llama decide.</summary>
        private void AvisarCajaSinVerificar(Exception ex, string accion)
        {
            // Records the incident id, the exception type name and whether the error was classed
            // as a client connectivity failure (SI/NO), so the log shows why the cash state stayed
            // unknown.
            AppLog.Advertencia(
                "Caja",
                "CajaSinVerificarAlSalir",
                $"No se pudo verificar si hay una caja abierta antes de {accion}; no se asume que esté cerrada.",
                "SIN_VERIFICAR",
                extra: new Dictionary<string, string>
                {
                    ["Incidente"] = AppLog.GetIncidentId(ex),
                    ["TipoError"] = ex.GetType().Name,
                    ["SinConexion"] = ErrorReportHelper.IsClientConnectivityError(ex) ? "SI" : "NO"
                });
        }

        /// <summary>
        /// Only an explicit true from the question dialog lets the caller continue; false or null
        /// keeps the user in the application.
        /// </summary>
        private bool PreguntarSalidaSinVerificarCaja()
            => CustomMessageBox.ShowQuestion(
                "No se pudo verificar si hay una caja abierta porque el servidor de datos no responde.\n\n" +
                "Si salís ahora, la sesión de caja (si estaba abierta) queda tal como está y vas a poder " +
                "cerrarla desde Control de caja cuando vuelva la conexión. No se modificó ninguna venta ni " +
                "ningún movimiento.\n\n¿Querés cerrar PRIRATO igualmente?",
                "Caja sin verificar") == true;

        /// <summary>
        /// Logs the pending session and resolves display names for the branch and terminal. It then
        /// computes the expected cash for this exact session and shows the quick-close dialog.
        /// Cancel returns false, Secondary leaves the cash open and returns true, and any other
        /// choice closes the session with the entered amount. If any step throws, it falls back to
        /// the manual Control de caja window and then re-checks.
        /// </summary>
        private async Task<bool> ConfirmarYCerrarCajaAbiertaAsync(CajaSesion sesion, string accion)
        {
            AppLog.Info(
                "Caja",
                "CajaAbiertaAlSalir",
                "Se detecto una caja abierta para la sucursal efectiva actual durante el cierre de la aplicacion.",
                "PENDIENTE",
                entidad: "CajaSesion",
                entidadId: sesion.Id.ToString(CultureInfo.InvariantCulture),
                extra: new Dictionary<string, string>
                {
                    ["SesionSucursalId"] = sesion.SucursalId.ToString(CultureInfo.InvariantCulture),
                    ["CurrentSucursalId"] = SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture),
                    ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                    ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode(),
                    ["TerminalId"] = SucursalContextHelper.GetCurrentTerminalId()
                });

            var sucursal = ResolveCajaSucursalDisplayName(sesion);
            // The session's own terminal name wins; the current terminal name is used only when
            // the stored one is blank.
            var terminal = string.IsNullOrWhiteSpace(sesion.TerminalNombre) ? SucursalContextHelper.GetCurrentTerminalNombre() : sesion.TerminalNombre;

            try
            {
                // An open session normally has no FechaCierre, so the report spans from opening
                // until the local current time. It is filtered by this session id and branch, so
                // other sessions in the same period do not affect the suggested amount.
                var reporte = await _dbHelper.GetReporteCajaAsync(
                    sesion.FechaApertura,
                    sesion.FechaCierre ?? DateTime.Now,
                    cajaSesionId: sesion.Id,
                    sucursalId: sesion.SucursalId);
                // Takes the blind-count policy from the service container when one is registered,
                // and otherwise builds one over the same _dbHelper.
                var blindPolicy = App.ServiceProvider?.GetService<CajaBlindCountPolicy>() ?? new CajaBlindCountPolicy(_dbHelper);
                var blindCount = await blindPolicy.IsActiveForCurrentUserAsync();
                // reporte.CajaEsperada becomes the suggested counted amount. The blindCount flag
                // is passed to the window, which decides whether the expected value stays visible.
                var cierreWindow = CajaSesionRapidaWindow.CreateForClosing(accion, sucursal, terminal, reporte.CajaEsperada, blindCount);
                cierreWindow.Owner = this;
                cierreWindow.ShowDialog();

                // Cancel returns false, which aborts the whole exit, logout or user change in the
                // callers.
                if (cierreWindow.SelectedAction == CajaSesionRapidaAction.Cancel) return false;
                if (cierreWindow.SelectedAction == CajaSesionRapidaAction.Secondary)
                {
                    // El funcionario eligio dejar la caja abierta. Se sale sin cerrarla.
                    return true;
                }

                // Reached only when the choice is neither Cancel nor Secondary. Closes the session
                // with the amount and observation entered in the dialog.
                await _dbHelper.CerrarCajaSesionAsync(sesion.Id, cierreWindow.MontoIngresado, cierreWindow.ObservacionIngresada);

                AppLog.Info(
                    "Caja",
                    "CierreRapidoDesdeSalida",
                    $"Caja {sesion.Id} cerrada desde el flujo de {accion} por el usuario {App.CurrentUser?.Username}.",
                    extra: new Dictionary<string, string>
                    {
                        ["MontoContado"] = cierreWindow.MontoIngresado.ToString(CultureInfo.InvariantCulture),
                        ["Sucursal"] = sucursal,
                        ["Terminal"] = terminal
                    });

                return true;
            }
            catch (Exception ex)
            {
                // Handles failures from the report, the policy, the dialog or the close call
                // alike. Each is logged, then the user is sent to finish the close manually.
                AppLog.Error(
                    "Caja",
                    "CierreRapidoDesdeSalida",
                    $"Error al cerrar caja desde {accion}: {ex.Message}",
                    ex);

                CustomMessageBox.Show(
                    this,
                    "No se pudo cerrar la caja desde esta ventana. Por favor, completá el cierre manualmente desde el Control de caja.",
                    "Error al cerrar caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Opened modally over this window, so execution resumes only after the user closes
                // Control de caja.
                var controlCaja = new ControlCajaWindow(_dbHelper, _permissionService)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                controlCaja.ShowDialog();

                try
                {
                    // Re-runs the lookup after the manual window. The exit proceeds only if no
                    // open session remains for the current context.
                    var cajaSesion = await ObtenerCajaSesionActivaContextoActualAsync();
                    return cajaSesion == null;
                }
                catch (Exception checkEx)
                {
                    // A failed re-check gets the same treatment as a failed first check: log the
                    // incident and ask whether to leave without verification.
                    AvisarCajaSinVerificar(checkEx, accion);
                    return PreguntarSalidaSinVerificarCaja();
                }
            }
        }

        /// <summary>
        /// Nombre visible de la sucursal de la sesión de caja. Si no está denormalizado,
        /// cae al nombre de la sucursal configurada y a "Sucursal {id}" como último recurso,
        /// en vez de dejar un campo vacío.
        /// </summary>
        private static string ResolveCajaSucursalDisplayName(CajaSesion sesion)
        {
            // When the branch must be hidden from the interface, an empty name is returned and no
            // fallback is tried.
            if (SucursalContextHelper.ShouldOmitSucursalFromUserInterface)
                return string.Empty;

            var nombre = sesion.SucursalNombre?.Trim() ?? string.Empty;
            var nombreEsPrincipalGenerico = string.Equals(nombre, "Sucursal principal", StringComparison.OrdinalIgnoreCase);
            // A blank or generic "Sucursal principal" name is replaced only for branch ids above
            // 1. Example: SucursalId 4 named "Sucursal principal" returns the cloud secrets name
            // if its branchId is 4, else the settings name if CloudBranchId is 4, else "Sucursal
            // 4". For id 1 the generic name is kept.
            if (sesion.SucursalId > 1 && (string.IsNullOrWhiteSpace(nombre) || nombreEsPrincipalGenerico))
            {
                var cloudBranchPreference = CloudSecretsConfig.GetCloudBranchPreference();
                if (cloudBranchPreference.branchId == sesion.SucursalId &&
                    !string.IsNullOrWhiteSpace(cloudBranchPreference.branchName))
                {
                    return cloudBranchPreference.branchName.Trim();
                }

                if (Settings.Default.CloudBranchId == sesion.SucursalId &&
                    !string.IsNullOrWhiteSpace(Settings.Default.CloudBranchName))
                {
                    return Settings.Default.CloudBranchName.Trim();
                }

                return $"Sucursal {sesion.SucursalId}";
            }

            if (!string.IsNullOrWhiteSpace(nombre))
            {
                return nombre;
            }

            // Reached only when the name is blank and the id is 1 or lower; the current branch
            // name is used instead.
            return SucursalContextHelper.GetCurrentSucursalNombre();
        }

        /// <summary>
        /// This is an async void handler, and e.Cancel is only read before the first await. So
        /// every close is cancelled here, and the real close is requested later after setting
        /// _allowWindowClose. The repeated Closing event then passes straight through the first
        /// check.
        /// </summary>
        private async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowWindowClose) return; // Allow programmatic close when requested

            // Rejects a close that arrives while a close confirmation or a session change is still
            // in progress, keeping the window open.
            if (_handlingWindowClose || _changingSession)
            {
                e.Cancel = true;
                AppLog.Info(
                    "Sistema",
                    "CierreVentanaReentranteCancelado",
                    "Se cancelo un cierre reentrante de MainWindow mientras ya se estaba confirmando el cierre.",
                    "CANCELADO");
                return;
            }

            e.Cancel = true; // Cancelar siempre el cierre por defecto
            _handlingWindowClose = true;

            try
            {
                // During a restart for a prepared update, the cash check is skipped entirely and
                // any open session is kept as it is.
                if (_pendingPreparedUpdateRestart)
                {
                    AppLog.Info(
                        "Actualizaciones",
                        "CajaConservadaDuranteActualizacion",
                        "Se conserva abierta la caja activa al reiniciar PRIRATO para instalar una actualización.",
                        "OK");
                    _allowWindowClose = true;
                    RequestMainWindowClose("PreparedInstallerRestartCajaConservada");
                    return;
                }

                // A false result returns with the close still cancelled; finally clears
                // _handlingWindowClose, so a later close attempt can start over.
                if (!await ConfirmarSalidaConCajaAbiertaAsync("salir del sistema")) return; // El usuario canceló

                // With a demo license no installer launch is scheduled; otherwise
                // PuedeInstalarAlCerrarAsync decides.
                var confirmarSalida = !IsDemoLicenseActive();
                if (confirmarSalida)
                {
                    confirmarSalida = await PuedeInstalarAlCerrarAsync();
                }
                // Short-circuit evaluation means TrySchedulePreparedInstallerLaunch is called only
                // when installing on close is allowed.
                if (confirmarSalida && UpdateChecker.TrySchedulePreparedInstallerLaunch())
                {
                    AppLog.Info(
                        "Actualizaciones",
                        "PreparedInstallerAutoScheduledOnExit",
                        "Se programó la instalación automática de la actualización preparada al cerrar PRIRATO.",
                        "PROGRAMADA");
                }

                _allowWindowClose = true;
                RequestMainWindowClose("MainWindowClosingConfirmed");
            }
            catch (Exception ex)
            {
                // Any failure in the pre-close checks still ends in closing the window, and no
                // data is changed on this path.
                Helpers.AppLog.Error(
                    "Sistema",
                    "CierreConError",
                    "Falló la verificación previa al cierre; se cierra sin modificar datos.",
                    ex,
                    "FALLA");

                // A failure while showing the warning is swallowed, so it cannot prevent the close
                // requested below.
                try
                {
                    Helpers.CustomMessageBox.Show(
                        this,
                        "No se pudo completar la verificación previa al cierre. PRIRATO se cerrará sin modificar datos.\n\nSi había una caja abierta o una operación pendiente, revisala al volver a iniciar.",
                        "Cierre de PRIRATO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch (Exception)
                {
                }

                _allowWindowClose = true;
                RequestMainWindowClose("CierreConError");
            }
            finally
            {
                // Runs on every path, including the early returns, so the re-entrancy guard never
                // stays set.
                _handlingWindowClose = false;
            }
        }

        private void BtnUpdateChip_Click(object sender, RoutedEventArgs e)
        {
            // A demo license blocks installing an update from the title-bar chip and shows a
            // message instead.
            if (IsDemoLicenseActive())
            {
                ShowDemoUpdateBlockedMessage();
                return;
            }

            TriggerPreparedUpdateInstallFromUi("chip_barra_titulo");
        }

        /// <summary>
        /// Does not set _allowWindowClose, so a close that reaches MainWindow_Closing goes through
        /// the full cash and update checks.
        /// </summary>
        private void Salir()
        {
            AppLog.Info("Sistema", "SalirAplicacion", "Se solicita cierre de la aplicacion.");
            RequestMainWindowClose("MenuSalir");
        }

        /// <summary>
        /// Closes the account panel before the session flow opens its dialogs.
        /// </summary>
        private async void CambiarUsuario_Click(object sender, RoutedEventArgs e)
        {
            CerrarPanelCuenta();
            await CambiarSesionAsync(cerrarSesion: false);
        }

        private async void CerrarSesion_Click(object sender, RoutedEventArgs e)
        {
            CerrarPanelCuenta();
            await CambiarSesionAsync(cerrarSesion: true);
        }

        /// <summary>
        /// Flujo único para cambiar de usuario o cerrar sesión. Cambiar de usuario convive con la
        /// sesión abierta: si se cancela, queda la actual. Cerrar sesión oculta la app y fuerza el
        /// ingreso de credenciales; si se cancela el login, el sistema no queda abierto.
        /// </summary>
        private async Task CambiarSesionAsync(bool cerrarSesion)
        {
            // Silently ignores the request while another session change or a window close is being
            // handled.
            if (_changingSession || _handlingWindowClose)
            {
                return;
            }

            _changingSession = true;
            // Set to true once the outgoing user has been dropped and no new session is fully in
            // place. The finally block then clears the user and closes the application.
            var sesionTerminada = false;
            try
            {
                // Pending work in Ventas blocks the change. The comparison to false means a null
                // _ventasView does not block.
                if (Ventanas.Ventas.HasPendingSessionWork || _ventasView?.CanReuseCachedInstance == false)
                {
                    CustomMessageBox.Show(
                        this,
                        "Hay una venta, una espera o una operación pendiente en Ventas. Finalizala o cancelala desde Ventas antes de cambiar de usuario o cerrar sesión. No se modificó el carrito ni el stock.",
                        "Operación pendiente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (cerrarSesion)
                {
                    // The default button is Cancel, so dismissing the dialog keeps the current
                    // session.
                    var confirmacion = CustomMessageBox.Show(
                        this,
                        "Vas a cerrar la sesión actual. Para volver a usar el sistema será necesario iniciar sesión; si cancelás ese acceso, el sistema se cerrará.",
                        "Cerrar sesión",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question,
                        MessageBoxResult.Cancel);
                    if (confirmacion != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                if (!await ConfirmarSalidaConCajaAbiertaAsync(cerrarSesion ? "cerrar sesión" : "cambiar de usuario"))
                {
                    return; // El usuario canceló: conservar la sesión actual.
                }

                CerrarGuiaInicial("CambioSesion");

                // Logging out clears the visible content and the user before the login window
                // opens. If login is then cancelled or fails, sesionTerminada makes finally close
                // the application.
                if (cerrarSesion)
                {
                    // Nada de los datos de la sesión saliente queda visible durante el relogin.
                    ResetGeminiView();
                    MainContent.Content = null;
                    App.SetCurrentUser(null);
                    sesionTerminada = true;
                    Hide();
                }

                // For a user change, login centers on the visible main window. For a logout it
                // centers on the screen, since the owner has just been hidden.
                var login = new LoginWindow
                {
                    Owner = this,
                    WindowStartupLocation = cerrarSesion ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
                };

                // Validar credenciales antes de cambiar la sesión activa.
                if (login.ShowDialog() == true && login.AuthenticatedUser != null)
                {
                    // Marked as ended while the window is rebuilt, so an exception partway through
                    // closes the application instead of leaving it half set up. The cached views
                    // are dropped so the next visit builds them for the new user. The stock
                    // preconstruction flag is reset and its generation counter bumped.
                    sesionTerminada = true;
                    Hide();
                    MainContent.Content = null;
                    ResetGeminiView();
                    _stockView = null;
                    _stockPreconstructionScheduled = false;
                    _stockPreconstructionGeneration++;
                    _ventasView = null;
                    _preciosView = null;

                    App.SetCurrentUser(login.AuthenticatedUser);
                    await AplicarVisibilidadInicialAsync();
                    RefreshPreparedUpdateChip();

                    MostrarInicio();
                    HighlightButton(btnInicioBarra);
                    Show();
                    // Cleared only after Show succeeds, so finally leaves the application running.
                    // If login is cancelled during a user change, this block is skipped and the
                    // current session stays untouched.
                    sesionTerminada = false;
                    AppLog.Info("Seguridad", "LoginExitoso", "Sesión autenticada y permisos actualizados.", "OK");
                    // Starts without awaiting, so the guide offer does not delay the end of the
                    // session change.
                    _ = OfrecerGuiaInicialSiCorrespondeAsync(instalacionNueva: false);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "CambiarSesion", "No se pudo completar el cambio de sesión.", ex);
                // Clears the user only when the old session had already ended; a failed user
                // change with the old session intact keeps it.
                if (sesionTerminada)
                {
                    App.SetCurrentUser(null);
                }

                CustomMessageBox.Show(
                    "No se pudo completar el acceso. No se descartaron ventas ni se repitieron operaciones. Volvé a iniciar el sistema si la sesión ya estaba cerrada.",
                    "Acceso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // The guard is released before any close request, so a later close is not rejected
                // as re-entrant.
                _changingSession = false;
                if (sesionTerminada)
                {
                    App.SetCurrentUser(null);
                    _allowWindowClose = true;
                    RequestMainWindowClose("SesionTerminadaSinAutenticacion");
                }
            }
        }


        /// <summary>
        /// Drops the current user and makes sure an initial admin exists for the new branch
        /// database, returning false if that setup fails. It then loops on the login window until a
        /// user authenticates or chooses to exit, which shuts the application down. Exceptions are
        /// logged and shown, and the method returns false.
        /// </summary>
        public async Task<bool> ReautenticarTrasCambioSucursalAsync()
        {
            try
            {
                AppLog.Info("Seguridad", "ReautenticarCambioSucursal", "Se cierra la sesión anterior para iniciar en la nueva sucursal.", "OK");
                CerrarGuiaInicial("CambioSesion");
                ResetGeminiView();
                App.SetCurrentUser(null);

                // Re-inicializar admin para la nueva BD de sucursal si hace falta
                if (System.Windows.Application.Current is App currentApp && _dbHelper != null)
                {
                    // When the setup reports false, the method returns without showing any login
                    // window.
                    var adminResult = await currentApp.EnsureInitialAdminSetupAsync(_dbHelper, false);
                    if (!adminResult)
                        return false;
                }

                do
                {
                    var loginWindow = new LoginWindow
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    // On success, permissions and the start view are refreshed for the new user
                    // before returning true.
                    if (loginWindow.ShowDialog() == true && loginWindow.AuthenticatedUser != null)
                    {
                        App.SetCurrentUser(loginWindow.AuthenticatedUser);
                        AppLog.Info(
                            "Seguridad",
                            "LoginExitosoTrasCambioSucursal",
                            $"Login exitoso para '{loginWindow.AuthenticatedUser.Username}' luego del cambio de sucursal.",
                            "OK");
                        await AplicarVisibilidadInicialAsync();
                        MostrarInicio();
                        HighlightButton(btnInicioBarra);
                        _ = OfrecerGuiaInicialSiCorrespondeAsync(instalacionNueva: false);
                        return true;
                    }

                    var cancelar = CustomMessageBox.Show(
                        this,
                        "Debe iniciar sesión para continuar.\n\n¿Salir?",
                        "Autenticación",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Yes, or any answer other than No, shuts down the application and returns
                    // false; No shows the login window again.
                    if (cancelar != MessageBoxResult.No)
                    {
                        AppLog.Advertencia(
                            "Seguridad",
                            "LoginCanceladoCambioSucursal",
                            "El usuario canceló el inicio de sesión tras cambiar de sucursal.",
                            "CANCELADO");
                        System.Windows.Application.Current.Shutdown();
                        return false;
                    }
                }
                while (true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "ReautenticarCambioSucursal", "No se pudo completar el relogin tras el cambio de sucursal.", ex, "FALLA");
                Helpers.ErrorReportHelper.ShowError(ex, "No se pudo completar el relogin tras el cambio de sucursal.", "Seguridad");
                return false;
            }
        }



        /// <summary>
        /// Takes a navigation token first; if the gate refuses it, the click is ignored. Inicio
        /// needs no permission check, and the token is released in finally.
        /// </summary>
        private void IrAInicio_Click(object s, RoutedEventArgs e)
        {
            if (!TryEnterNavigation("Inicio", out var navigationToken))
            {
                return;
            }

            try
            {
                RegisterNavigationTraceContext("NAV-INI", "AbrirInicio", "Inicio");
                var navigationOperationId = BuildNavigationOperationId("NAV-INI");
                var requestedAtUtc = DateTime.UtcNow;
                AppLog.Info(
                    "Navegacion",
                    "AbrirInicioSolicitado",
                    "El usuario hizo click en Inicio.",
                    "OK",
                    operacionId: navigationOperationId,
                    extra: BuildNavigationExtra("Inicio", requestedAtUtc, MainContent.Content?.GetType().Name, "MainWindowButton"));
                HighlightButton(s);
                MostrarInicio(navigationOperationId, requestedAtUtc);
            }
            finally
            {
                _navigationGate.Exit(navigationToken);
            }
        }

        /// <summary>
        /// The permission check runs before the operation id is built, so a denied click clears the
        /// trace without an id. The gate token is held across the permission await and released
        /// only in finally.
        /// </summary>
        private async void VerStock_Click(object sender, RoutedEventArgs e)
        {
            if (!TryEnterNavigation("Stock", out var navigationToken))
            {
                return;
            }

            try
            {
                RegisterNavigationTraceContext("STKOPEN", "AbrirStock", "Stock");
                // Access is checked against the "Stock" permission name; a denial shows a warning
                // and leaves the current view in place.
                bool hasAccess = await HasNavigationPermissionAsync("Stock");

                if (!hasAccess)
                {
                    CustomMessageBox.Show("No tenés permiso para acceder a esta sección.", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ClearNavigationTraceContext();
                    return;
                }

                var navigationOperationId = BuildNavigationOperationId("STKOPEN");
                var requestedAtUtc = DateTime.UtcNow;
                AppLog.Info(
                    "Navegacion",
                    "AbrirStockSolicitado",
                    "El usuario hizo click en Stock.",
                    "OK",
                    operacionId: navigationOperationId,
                    extra: new Dictionary<string, string>
                    {
                        ["Source"] = "MainWindowButton",
                        ["RequestedAtUtc"] = requestedAtUtc.ToString("O", CultureInfo.InvariantCulture)
                    });
                HighlightButton(sender);
                MostrarStockCore(false, navigationOperationId, requestedAtUtc);
            }
            finally
            {
                _navigationGate.Exit(navigationToken);
            }
        }

        /// <summary>
        /// Unlike Stock, the request is logged before the permission check. A denial is logged with
        /// its duration under the same operation id, and the trace for that id is cleared.
        /// </summary>
        private async void IrAContactos_Click(object sender, RoutedEventArgs e)
        {
            if (!TryEnterNavigation("Contactos", out var navigationToken))
            {
                return;
            }

            try
            {
                RegisterNavigationTraceContext("NAV-CON", "AbrirContactos", "Contactos");
                var navigationOperationId = BuildNavigationOperationId("NAV-CON");
                var requestedAtUtc = DateTime.UtcNow;
                AppLog.Info(
                    "Navegacion",
                    "AbrirContactosSolicitado",
                    "El usuario hizo click en Contactos.",
                    "OK",
                    operacionId: navigationOperationId,
                    extra: BuildNavigationExtra("Contactos", requestedAtUtc, MainContent.Content?.GetType().Name, "MainWindowButton"));

                if (!await HasNavigationPermissionAsync("Contactos"))
                {
                    AppLog.Advertencia(
                        "Navegacion",
                        "AbrirContactosCancelado",
                        "No se pudo abrir Contactos porque el usuario no tiene permiso.",
                        "DENEGADO",
                        operacionId: navigationOperationId,
                        duracionMs: GetNavigationDurationMs(requestedAtUtc),
                        extra: BuildNavigationExtra("Contactos", requestedAtUtc, MainContent.Content?.GetType().Name, "MainWindowButton"));
                    CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ClearNavigationTraceContext(navigationOperationId);
                    return;
                }

                HighlightButton(sender);
                // Reached only with permission granted; the operation id and request time are
                // passed on for the opening logs.
                Contactos(navigationOperationId, requestedAtUtc);
            }
            finally
            {
                _navigationGate.Exit(navigationToken);
            }
        }
    }
}
