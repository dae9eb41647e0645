/*
 * Runs the startup and post-login checks of the application. When the user count is zero it forces
 * creation of a first administrator, then may offer an administrator a recovery email and a backup
 * password, and warns about low disk space or leftover installations. It also keeps the local
 * version-compatibility status in step with the floor stored in the database. The compatibility
 * methods share static state: last write, last refresh, retry backoff, and the paused-promotion
 * hold with its confirmation and dialog flags. RefreshCompatibilityStatusAsync asks
 * EvaluatePausedPromotionAsync whether it may write this PC's version or must only read the floor.
 * ResolvePausedPromotionAfterLoginAsync must finish before ShowHeldPausedPromotionIfNeeded can
 * show anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using sistemaStock.Helpers; // Para DatabaseHelper y SecurityHelper
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Threading.Tasks; // Asegúrate de que este namespace esté incluido
using MySqlConnector;

namespace sistemaStock
{
    public partial class App : Application
    {
        /// <summary>
        /// Returns true when users already exist or an administrator was created. Returns false
        /// when the database error handler gives up or the user cancels, and in that second case
        /// the application has already been asked to shut down. useGlobalUserCount picks which
        /// count decides whether setup is needed.
        /// </summary>
        public async Task<bool> EnsureInitialAdminSetupAsync(IDatabaseHelper dbHelper, bool useGlobalUserCount)
        {
            int userCount;
            try
            {
                userCount = useGlobalUserCount
                    ? await dbHelper.GetGlobalUserCountAsync()
                    : await dbHelper.GetUserCountAsync();
            }
            catch (MySqlException ex)
            {
                // The count is retried only once after the handler succeeds. A second
                // MySqlException is not caught here and reaches the caller.
                if (!await HandleDatabaseErrorAsync(dbHelper, ex)) return false;
                userCount = useGlobalUserCount
                    ? await dbHelper.GetGlobalUserCountAsync()
                    : await dbHelper.GetUserCountAsync();
            }

            // Any nonzero count skips the setup. Only an exact zero leads to the welcome message
            // and the creation loop.
            if (userCount != 0) return true;

            // No hay usuarios (o el contador cloud dice 0): forzar creación del Admin
            CustomMessageBox.Show(
                (!useGlobalUserCount ||
                 (SucursalContextHelper.IsCloudMode &&
                  string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "separate", StringComparison.OrdinalIgnoreCase))) &&
                !SucursalContextHelper.ShouldOmitSucursalFromUserInterface
                    ? $"Bienvenido. Debe crear una cuenta de administrador para la sucursal {SucursalContextHelper.GetCurrentSucursalNombreParaMostrar()}."
                    : "Bienvenido. Debe crear una cuenta de administrador para continuar.",
                "Configuración Inicial", MessageBoxButton.OK, MessageBoxImage.Information);

            // The loop repeats only when the username is a duplicate. Any other exception from
            // hashing, inserting or the recovery code steps leaves this method.
            while (true)
            {
                // A new dialog is built on each pass, so a retry after a duplicate starts from a
                // fresh window.
                var userDlg = new AgregarUsuario("Administrador")
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // A cancelled dialog, or one that closed without building a user, ends setup. The
                // application cannot run without an administrator.
                if (userDlg.ShowDialog() != true || userDlg.NuevoUsuario is null)
                {
                    CustomMessageBox.Show("La configuración del usuario administrador fue cancelada.\nLa aplicación se cerrará.",
                        "Configuración incompleta", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Shutdown is requested first, and false is returned so the caller stops its
                    // own startup sequence.
                    Shutdown(-1);
                    return false;
                }

                try
                {
                    // Only the hash is stored on the user object. The password typed in the dialog
                    // is never assigned to NuevoUsuario.
                    var hashedPassword = SecurityHelper.HashPassword(userDlg.PasswordIngresada);
                    userDlg.NuevoUsuario.PasswordHash = hashedPassword;
                    await dbHelper.AddUserAsync(userDlg.NuevoUsuario);

                    // Crear códigos de recuperación para el admin recién creado
                    var adminCreated = await dbHelper.GetUserByUsernameAsync(userDlg.NuevoUsuario.Username);
                    // The user is read back by username to get its database Id. If nothing is
                    // found, no recovery codes are created, but setup still counts as complete.
                    if (adminCreated != null)
                    {
                        var codes = SecurityHelper.GenerarCodigosRecuperacion();
                        // Each code is hashed separately with BCrypt. Select is lazy, so the
                        // hashing runs when the insert enumerates the sequence.
                        var hashedCodes = codes.Select(c => BCrypt.Net.BCrypt.HashPassword(c));
                        await dbHelper.InsertarCodigosRecuperacionAsync(adminCreated.Id, hashedCodes);
                        // The plain codes are saved locally and then shown once in a modal window.
                        // The database holds only their hashes.
                        AlmacenamientoCodigosRecuperacionHelper.GuardarCodigos(codes);
                        new MostrarCodigosRecuperacion(codes) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
                    }

                    break; // Usuario creado exitosamente, salimos del bucle
                }
                catch (Exception ex) when (IsDuplicateUsernameException(ex))
                {
                    // The wording mentions other branches or installations only when branch
                    // details are not hidden from the interface.
                    CustomMessageBox.Show(
                        SucursalContextHelper.ShouldOmitSucursalFromUserInterface
                            ? "Ese nombre de usuario ya existe. Ingresá un nombre distinto."
                            : "Ese nombre de usuario ya existe en otra sucursal o instalación. Ingresá un nombre distinto para esta sucursal.",
                        "Usuario existente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Goes back to the top of the loop so the user can enter a different name in a
                    // new dialog.
                    continue;
                }
            }

            return true;
        }

        /// <summary>
        /// Offers an administrator a recovery email at most once per installation, after the
        /// RecoveryEmailPromptShown setting is saved. Every exception is swallowed, so if a failure
        /// happens before the setting is saved, the offer comes back on the next login.
        /// </summary>
        private static async Task MaybeOfferRecoveryEmailForAdminAsync(Window owner)
        {
            try
            {
                if (CurrentUser == null) return;
                if (!string.Equals(CurrentUser.Role, "Administrador", StringComparison.OrdinalIgnoreCase)) return;
                // Once the flag is set, the offer is never repeated, whatever the user answered
                // before.
                if (Settings.Default.RecoveryEmailPromptShown) return;
                // Mientras el tutorial inicial del panel no se haya completado o tocado el boton X,
                // no abrimos cuadros encima: el proceso de activacion del panel es el prioritario al
                // ingresar por primera vez. La oferta de email se intentara recien en el proximo login.
                if (AppearanceWelcomePolicy.NeedsInitialSetup(
                        Settings.Default.RubrosConfigurados,
                        Settings.Default.Design155WelcomeCompleted,
                        Settings.Default.LastExecutedVersion))
                    return;

                var dbHelper = ServiceProvider.GetRequiredService<IDatabaseHelper>();
                var info = await dbHelper.ObtenerRecuperacionEmailAsync();
                // An email that is already verified marks the offer as done without showing any
                // window.
                if (info != null && info.Verificado)
                {
                    Settings.Default.RecoveryEmailPromptShown = true;
                    Settings.Default.Save();
                    return;
                }

                var ofrecer = new OfrecerEmailRecuperacionWindow { Owner = owner };
                // Only an explicit acceptance opens the configuration window. Declining or closing
                // the window skips it.
                var acepta = ofrecer.ShowDialog() == true;
                if (acepta)
                {
                    var config = new ConfigurarEmailRecuperacionWindow { Owner = owner };
                    config.ShowDialog();
                }

                // The flag is saved after any outcome of the dialogs, so declining also stops
                // future offers.
                Settings.Default.RecoveryEmailPromptShown = true;
                Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Si la sucursal tiene respaldos automaticos activos y nunca se guardo la contrasena de respaldo,
        /// la pregunta al administrador apenas se loguea.
        /// </summary>
        private static async Task MaybeOfferAutomaticBackupPasswordForAdminAsync(Window owner)
        {
            // Yielding returns control to the caller before any check or dialog runs. The rest
            // continues later on the captured context.
            await Task.Yield();

            try
            {
                if (CurrentUser == null) return;
                if (!string.Equals(CurrentUser.Role?.Trim(), "Administrador", StringComparison.OrdinalIgnoreCase)) return;
                // The prompt applies only to a non-MySql engine on the Host role with an automatic
                // backup folder set.
                if (string.Equals(Settings.Default.DbEngine?.Trim(), "MySql", StringComparison.OrdinalIgnoreCase)) return;
                if (!string.Equals(Settings.Default.DbRole?.Trim(), "Host", StringComparison.OrdinalIgnoreCase)) return;
                if (string.IsNullOrWhiteSpace(Settings.Default.AutoBackupFolder)) return;

                var freq = Settings.Default.AutoBackupFrequency?.Trim() ?? string.Empty;
                // A missing frequency or the value "Nunca" means automatic backups are off, so no
                // password is needed.
                if (string.IsNullOrWhiteSpace(freq) || string.Equals(freq, "Nunca", StringComparison.OrdinalIgnoreCase)) return;

                // Once a backup password is stored, this prompt never appears again.
                if (CloudSecretsConfig.HasBackupPassword()) return;

                var dialog = new BackupPasswordWindow("Contraseña de respaldos automáticos",
                    "Esta instalación ya tenía respaldos automáticos activos.\n\nIngresá ahora la contraseña que se usará para esos respaldos automáticos. Será necesaria para restaurarlos en esta u otra PC.",
                    requireConfirmation: true) { Owner = owner };
                // A blank password counts the same as a cancel. The warning log records that
                // automatic backups stay paused until a password exists.
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Password))
                {
                    CloudSecretsConfig.SetBackupPassword(dialog.Password);
                    AppLog.Info("Respaldo", "ConfigurarRespaldoAutoPassword", "Se configuró la contraseña de respaldos automáticos después del login.");
                }
                else
                {
                    AppLog.Advertencia("Respaldo", "ConfigurarRespaldoAutoPassword", "El usuario canceló la configuración de la contraseña de respaldos automáticos; los respaldos quedan en pausa.", "CANCELADO");
                }
            }
            catch (Exception ex)
            {
                // A failure is logged but not rethrown, so the login flow goes on.
                AppLog.Error("Respaldo", "ConfigurarRespaldoAutoPassword", "No se pudo ofrecer la configuración de contraseña para respaldos automáticos.", ex: ex, resultado: "FALLA");
            }
        }

        /// <summary>
        /// Warns without blocking when any of the listed folders has less free space than the
        /// threshold. 524288000 bytes is 500 × 1048576, which is 500 MiB.
        /// </summary>
        private static void WarnIfLowDiskSpace()
        {
            try
            {
                var message = DiskSpaceHelper.LowSpaceMessage(
                    new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        Settings.Default.NoFiscalPdfFolder,
                        Settings.Default.FiscalPdfFolder
                    },
                    DiskSpaceHelper.TryGetFreeBytes,
                    524288000L);
                // A null message means no folder fell below the threshold, so nothing is logged or
                // shown.
                if (message == null)
                    return;

                AppLog.Advertencia("Startup", "PocoEspacioEnDisco", message, "AVISO");
                // The notice is passive and closes after 20 seconds, so startup does not wait for
                // the user.
                CustomMessageBox.ShowPassiveNotice(message, "Poco espacio en disco", TimeSpan.FromSeconds(20));
            }
            catch (Exception)
            {
                // El aviso de espacio es informativo; nunca debe bloquear el inicio.
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. The static flag limits the
        /// warning to at most one per process.
        /// </summary>
        private static Task MaybeWarnAboutDuplicateInstallationsAsync(Window owner)
        {
            // Aviso informativo sobre restos de instalaciones anteriores; no impide el login.
            try
            {
                if (_duplicateInstallationsPromptShown)
                    return Task.CompletedTask;
                var dispatcher = Application.Current?.Dispatcher;
                // Skips the check once the dispatcher is shutting down, because a modal dialog
                // could not be shown then.
                if (dispatcher is not null && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
                    return Task.CompletedTask;

                var report = DuplicateInstallationDetector.DetectForCurrentSession();
                if (!report.HasDuplicates)
                    return Task.CompletedTask;

                // The flag is set before the dialog opens, so an exception or a later call cannot
                // show the warning a second time.
                _duplicateInstallationsPromptShown = true;

                AppLog.Advertencia(
                    "Instalacion",
                    "DetectarInstalacionesDuplicadas",
                    "Se detectaron restos de una instalación anterior de PRIRATO en una instalación InnoSetup.",
                    resultado: "DETECTADO",
                    extra: new Dictionary<string, string>
                    {
                        ["CurrentExecutablePath"] = report.CurrentExecutablePath,
                        ["Duplicates"] = string.Join(" | ", report.Installations.Select(i => $"{i.Channel}:{i.Path}"))
                    });

                // The dialog is centered on the owner and attached to it only if the owner window
                // is already loaded. Otherwise it is centered on the screen.
                var dlg = new DuplicateInstallationsWarningWindow(report.Installations)
                {
                    WindowStartupLocation = owner.IsLoaded
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen
                };
                if (owner.IsLoaded)
                    dlg.Owner = owner;
                // A true result is logged as ACK. Any other result, such as closing the window, is
                // logged as CERRADO.
                var result = dlg.ShowDialog();

                AppLog.Info(
                    "Instalacion",
                    "DetectarInstalacionesDuplicadas",
                    "El usuario confirmó que entiende que debe desinstalar o eliminar las instalaciones anteriores detectadas.",
                    resultado: result == true ? "ACK" : "CERRADO",
                    extra: new Dictionary<string, string>
                    {
                        ["CurrentExecutablePath"] = report.CurrentExecutablePath,
                        ["Duplicates"] = string.Join(" | ", report.Installations.Select(i => $"{i.Channel}:{i.Path}"))
                    });
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Instalacion",
                    "DetectarInstalacionesDuplicadas",
                    "No se pudo completar el aviso de instalaciones duplicadas.",
                    ex,
                    resultado: "FALLA");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads or updates the version floor and returns the resulting CompatibilityStatus. For a
        /// non-MySql engine the floor is cleared. In offline cloud mode the cached status is
        /// returned without contacting the backend.
        /// </summary>
        public static async Task<ClientCompatibilityStatus> RefreshCompatibilityStatusAsync(
            IDatabaseHelper dbHelper,
            bool recordCurrentDeviceVersion = true,
            CancellationToken cancellationToken = default)
        {
            if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                SetMySqlVersionFloor(null);
                return CompatibilityStatus;
            }

            // When cloud offline mode is on but disconnected, the backend cannot be reached, so
            // the last known status stays in effect.
            if (ServiceProvider?.GetService<CloudOfflineRuntimeService>() is { Enabled: true, IsConnected: false })
                return CompatibilityStatus;

            // The lock makes concurrent refreshes run one after another. If cancellation happens
            // while waiting, it throws before the try block, so no release is owed.
            await CompatibilityRefreshLock.WaitAsync(cancellationToken);
            try
            {
            var mySqlCompatibilityVersion = GetCurrentMySqlCompatibilityVersionString();
            var appVersion = UpdateChecker.GetAssemblyVersion();
            var deviceName = DeviceFingerprint.GetDeviceLabel();

            // No escribir en cada login evita actualizar la fecha de dispositivo en cada reingreso.
            var shouldWriteDeviceVersion = recordCurrentDeviceVersion;
            // Skips the write when the same device name, app version and compatibility version
            // were written less than CompatibilityDeviceWriteInterval ago. For example, two calls
            // made seconds apart with unchanged values write once, and the second call only reads
            // the floor.
            if (shouldWriteDeviceVersion &&
                string.Equals(_lastCompatibilityDeviceWriteName, deviceName, StringComparison.Ordinal) &&
                string.Equals(_lastCompatibilityDeviceWriteVersion, appVersion, StringComparison.Ordinal) &&
                string.Equals(_lastCompatibilityRequiredVersion, mySqlCompatibilityVersion, StringComparison.Ordinal) &&
                DateTime.UtcNow - _lastCompatibilityDeviceWriteUtc < CompatibilityDeviceWriteInterval)
            {
                shouldWriteDeviceVersion = false;
            }

            // Doctrina Fase F: con las actualizaciones en pausa, esta PC nunca sube el piso sola;
            // en el próximo login una persona confirma o cierra la app. El estado se cachea: no
            // se vuelve a consultar el backend más de una vez por intervalo.
            if (shouldWriteDeviceVersion && (await EvaluatePausedPromotionAsync(dbHelper, force: false, cancellationToken)).Held)
            {
                // A held promotion means this newer PC must not raise the floor during a pause, so
                // the floor is only read.
                shouldWriteDeviceVersion = false;
            }

            // Mantiene al backend como única fuente de verdad del piso de versión
            // compatible.
            var floor = shouldWriteDeviceVersion
                ? await dbHelper.UpdateDeviceVersionAndPromoteFloorAsync(deviceName, appVersion, cancellationToken, mySqlCompatibilityVersion)
                : await dbHelper.GetDatabaseVersionFloorAsync(cancellationToken);
            // The throttle values are updated only after an actual write. A read-only refresh
            // leaves them as they were.
            if (recordCurrentDeviceVersion && shouldWriteDeviceVersion)
            {
                _lastCompatibilityDeviceWriteUtc = DateTime.UtcNow;
                _lastCompatibilityDeviceWriteName = deviceName;
                _lastCompatibilityDeviceWriteVersion = appVersion;
                _lastCompatibilityRequiredVersion = mySqlCompatibilityVersion;
            }
            // The refresh time is recorded even when the floor could not be read. This also delays
            // the next interval-based refresh in EnsureCompatibilityForDatabaseWriteAsync.
            _lastCompatibilityRefreshUtc = DateTime.UtcNow;
            SetMySqlVersionFloor(floor);
            // A null floor also sets a backoff time. Until it passes, write checks reuse the
            // cached status instead of querying again.
            if (floor is null)
            {
                // No se pudo leer el piso: se espera un tiempo antes de reintentar.
                _nextCompatibilityRefreshAttemptUtc = DateTime.UtcNow.Add(CompatibilityRefreshFailureBackoff);
            }
            return CompatibilityStatus;
            }
            finally
            {
                CompatibilityRefreshLock.Release();
            }
        }

        /// <summary>
        /// Decides whether a write of this PC's version must wait for the update pause. It returns
        /// default (not held) when the promotion was already confirmed, the settings do not come
        /// from the database, no pause is active, no floor exists, or the policy does not require a
        /// hold.
        /// </summary>
        private static async Task<PausedPromotionEvaluation> EvaluatePausedPromotionAsync(
            IDatabaseHelper dbHelper,
            bool force,
            CancellationToken cancellationToken)
        {
            if (_pausedPromotionConfirmed)
                return default;

            var now = DateTime.UtcNow;
            // Within the interval, an existing hold is reused without a backend query and without
            // a floor. Setting force to true always re-reads.
            if (!force && _pausedPromotionHold is not null && now - _pausedPromotionEvaluatedUtc < CompatibilityDeviceWriteInterval)
                return new PausedPromotionEvaluation(true, null);

            try
            {
                    var ambiente = await ActualizacionesNegocioStore.LeerAmbienteAsync(
                        dbHelper,
                        ActualizacionesNegocioStore.EsperaCorta,
                        cancellationToken);
                if (ambiente.Origen != ActualizacionesOrigen.Base)
                {
                    // Control no disponible (sin nube, error de lectura o legado): nunca retener una
                    // promoción por falta de certeza sobre la pausa.
                    _pausedPromotionHold = null;
                    return default;
                }

                // A null date from the policy means there is no active pause at this moment.
                var pausaHasta = ActualizacionesNegocioPolicy.PausaEfectivaHastaUtc(ambiente.Politica, now);
                if (pausaHasta is null)
                {
                    _pausedPromotionHold = null;
                    return default;
                }

                var floor = await dbHelper.GetDatabaseVersionFloorAsync(cancellationToken);
                var estaPc = GetCurrentMySqlCompatibilityVersion();
                // A missing floor or a policy answer of no hold clears any earlier hold. Only a
                // newer PC during a pause is held.
                if (!floor.HasValue
                    || !ActualizacionesNegocioPolicy.DebeRetenerPromocion(true, floor.Value.RequiredVersion, estaPc))
                {
                    _pausedPromotionHold = null;
                    return default;
                }

                // The informational log is written only when a hold begins, not on every
                // re-evaluation that keeps it.
                if (_pausedPromotionHold is null)
                {
                    AppLog.Info(
                        "Compatibilidad",
                        "PromocionRetenidaPorPausa",
                        "Esta PC tiene una versión más nueva que el resto y las actualizaciones del negocio están en pausa: no se sube el piso de versión hasta que se confirme.",
                        "RETENIDA",
                        extra: new Dictionary<string, string>
                        {
                            ["EstaPc"] = estaPc.ToString(3),
                            ["Piso"] = floor.Value.RequiredVersion.ToString(3),
                            ["PausaHastaUtc"] = pausaHasta.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                        });
                }

                // Stores everything the dialog needs to show: pause end, this PC's version,
                // current floor and the policy. It also timestamps the evaluation for the cache
                // check.
                _pausedPromotionHold = new PausedPromotionHold(pausaHasta.Value, estaPc, floor.Value.RequiredVersion, ambiente.Politica);
                _pausedPromotionEvaluatedUtc = now;
                return new PausedPromotionEvaluation(true, floor);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, unlike other failures, so callers with timeouts see
                // it. The refresh lock is still released by the caller's finally block.
                throw;
            }
            catch (Exception ex)
            {
                // Sin certeza sobre la pausa se sigue como antes (elevar el piso), para no dejar
                // el parque sin control de versión.
                _pausedPromotionHold = null;
                AppLog.Advertencia(
                    "Compatibilidad",
                    "PromocionRetenidaLecturaFalla",
                    "No se pudo evaluar si la promoción de versión debe esperar por la pausa de actualizaciones; se sigue como siempre.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                return default;
            }
        }

        /// <summary>
        /// Tras el login, si la sesión se levantó sobre un piso subido por una PC más nueva durante
        /// una pausa, se muestra el cuadro de decisión antes de seguir. Devuelve false si la sesión
        /// debe cerrarse.
        /// </summary>
        private static async Task<bool> ResolvePausedPromotionAfterLoginAsync()
        {
            // Returns false only when the user must not continue or chooses to close. Every
            // failure, including the 6 second timeout, is logged and returns true.
            try
            {
                if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (ServiceProvider?.GetService<CloudOfflineRuntimeService>() is { Enabled: true, IsConnected: false })
                    return true;
                var dbHelper = ServiceProvider?.GetService<IDatabaseHelper>();
                if (dbHelper is null)
                    return true;

                // A forced evaluation ignores the cache, so the decision after login uses fresh
                // backend data.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                {
                    await EvaluatePausedPromotionAsync(dbHelper, force: true, cts.Token);
                }
                // With no hold present, PresentHeldPausedPromotionAsync returns true straight
                // away.
                return await PresentHeldPausedPromotionAsync(dbHelper);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Compatibilidad",
                    "PromocionRetenidaInicio",
                    "No se pudo completar la verificación de promoción de versión tras el login; se sigue como siempre.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                return true;
            }
            finally
            {
                // Set on every exit path. Until then, periodic checks never show the promotion
                // dialog.
                _pausedPromotionStartupGateCompleted = true;
            }
        }

        /// <summary>
        /// Shows the held-promotion decision. It returns false when the session must end, and true
        /// when there is nothing held or the user confirms.
        /// </summary>
        private static async Task<bool> PresentHeldPausedPromotionAsync(IDatabaseHelper dbHelper)
        {
            var hold = _pausedPromotionHold;
            if (hold is null || _pausedPromotionConfirmed)
                return true;

                // Users without permission to install cannot confirm. They get an informational
                // message and the session is closed.
                var puedeInstalar = ActualizacionesNegocioPolicy.PuedeInstalar(
                    hold.Politica,
                    ActualizacionesNegocioStore.UsuarioActualEsAdministrador);
                if (!puedeInstalar)
                {
                    CustomMessageBox.ShowInfo(
                        "Pedile a un administrador que inicie sesión en esta PC o que reanude las actualizaciones.",
                        "Actualizaciones en pausa");
                    AppLog.Info(
                        "Compatibilidad",
                        "PromocionRetenidaSinPermiso",
                        "Un usuario sin permiso para instalar abrió una PC más nueva en un negocio con actualizaciones en pausa; se cierra PRIRATO.",
                        "CERRADO");
                    return false;
                }

                // Option 0 is "Continuar". Any other value from the options box is treated as a
                // request to close PRIRATO.
                var eleccion = CustomMessageBox.ShowOptions(
                    ActualizacionesNegocioPolicy.TextoPromocionRetenida(hold.PausaHastaUtc, hold.EstaPc, hold.Suelo),
                    "Actualizaciones en pausa",
                    options: new[] { "Continuar", "Cerrar PRIRATO" });
                if (eleccion != 0)
                {
                    AppLog.Info(
                        "Compatibilidad",
                        "PromocionRetenidaRechazada",
                        "El usuario eligió cerrar PRIRATO en lugar de subir el piso de versión con las actualizaciones en pausa.",
                        "CERRADO");
                    return false;
                }

                // Once confirmed, EvaluatePausedPromotionAsync returns default right away, so no
                // hold can come back for the rest of the process.
                _pausedPromotionConfirmed = true;
                _pausedPromotionHold = null;
                AppLog.Info(
                    "Compatibilidad",
                    "PromocionRetenidaConfirmada",
                    "Un usuario con permiso confirmó subir el piso de versión con las actualizaciones en pausa.",
                    "CONFIRMADA",
                    extra: new Dictionary<string, string> { ["Usuario"] = CurrentUser?.Username });
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    // Now that there is no hold, this refresh writes the device version and can
                    // raise the floor. It is limited to 8 seconds, and a failure is only logged
                    // because the next check retries.
                    await RefreshCompatibilityStatusAsync(dbHelper, recordCurrentDeviceVersion: true, cts.Token);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "Compatibilidad",
                        "PromocionConfirmadaEscrituraFalla",
                        "No se pudo registrar la versión de esta PC apenas se confirmó; se reintenta en el próximo chequeo.",
                        "FALLA",
                        extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                }

                return true;
        }

        /// <summary>
        /// El chequeo periódico de compatibilidad detectó que el piso vigente es más nuevo que esta
        /// PC durante una pausa de actualizaciones: el mismo aviso de promoción con opción de cierre,
        /// fuera del contexto del login. Es no bloqueante; al confirmar se registra la versión de
        /// esta PC y ya no sigue avisando.
        /// </summary>
        private static void ShowHeldPausedPromotionIfNeeded(IDatabaseHelper dbHelper)
        {
            // Nothing to show without a hold, after confirmation, or before the login gate has
            // finished.
            if (_pausedPromotionHold is null || _pausedPromotionConfirmed || !_pausedPromotionStartupGateCompleted)
                return;

            // El chequeo periódico puede repetirse mientras el cuadro sigue abierto. Contar los
            // BeginInvoke ya pendientes haría que, al cerrar el primero, los demás reaparezcan uno
            // por uno. Un gate reentrante permite un único diálogo a la vez y descarta duplicados.
            if (Interlocked.Exchange(ref _pausedPromotionDialogOpen, 1) == 1)
                return;

            // With no dispatcher, or one that is shutting down, the dialog flag is reset so a
            // later check can try again.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                Interlocked.Exchange(ref _pausedPromotionDialogOpen, 0);
                return;
            }

            // The async lambda runs as a fire-and-forget action on the UI thread. Its try/catch
            // keeps exceptions from escaping into the dispatcher.
            dispatcher.BeginInvoke(new Action(async () =>
            {
                var keepRunning = true;
                try
                {
                    keepRunning = await PresentHeldPausedPromotionAsync(dbHelper);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "Compatibilidad",
                        "PromocionRetenidaDialogoFalla",
                        "No se pudo mostrar el aviso de promoción de versión retenida.",
                        "FALLA",
                        extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                }
                finally
                {
                    // When the user chose to close, the flag stays set, so no further dialog is
                    // queued while the app shuts down.
                    if (keepRunning)
                        Interlocked.Exchange(ref _pausedPromotionDialogOpen, 0); // si no se cerró la app, queda disponible para un próximo chequeo
                }

                // Closing the main window ends the session when the user has no permission or did
                // not confirm.
                if (!keepRunning)
                    Application.Current?.MainWindow?.Close();
            }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Guard to call before a database write on MySql. It refreshes or re-evaluates the
        /// compatibility status and throws VersionCompatibilityException while restrictions apply.
        /// </summary>
        public static async Task EnsureCompatibilityForDatabaseWriteAsync(
            IDatabaseHelper dbHelper,
            CancellationToken cancellationToken = default)
        {
            if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                return;

            var now = DateTime.UtcNow;
            // DateTime.MinValue means no refresh has happened yet in this process, so the first
            // write always queries the backend.
            var needsRefresh = _lastCompatibilityRefreshUtc == DateTime.MinValue ||
                               now - _lastCompatibilityRefreshUtc >= CompatibilityRefreshInterval;
            // Si la última consulta falló, no se reintenta en cada verificación hasta que pase la espera.
            if (needsRefresh && now < _nextCompatibilityRefreshAttemptUtc)
                needsRefresh = false;

            // A refresh here also records this device's version, subject to the same throttle and
            // pause hold.
            if (needsRefresh)
            {
                await RefreshCompatibilityStatusAsync(dbHelper, recordCurrentDeviceVersion: true, cancellationToken);
            }
            else
            {
                // Between refreshes the cached floor is re-evaluated locally without contacting
                // the backend.
                ReevaluateCompatibilityStatus();
            }

            // The exception carries the status's user message, so the write is stopped with a
            // reason the user can read.
            if (HasCompatibilityRestrictions)
                throw new VersionCompatibilityException(CompatibilityStatus.UserMessage);
        }
    }
}
