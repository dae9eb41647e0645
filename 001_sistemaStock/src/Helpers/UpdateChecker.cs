/*
 * Checks a signed update manifest, then downloads and verifies the matching installer and hands it
 * either to the installer process or to the app's restart path. GetUpdateInfoAsync fetches the
 * manifest and its detached signature and verifies them against pinned keys and the build channel.
 * It turns the outcome into an UpdateCheckResult, which the manual prompt, the required-update
 * flow and the background preparer all consume. Installers are written to a partial file unique to
 * each download in the Updates folder, checked for exact size and SHA-256, and only then moved
 * into place. The background path stores the result as JSON in user settings so later calls can
 * reuse it. Two semaphores serialize background preparation and installer downloads within the
 * process, and a prepared installer is re-hashed before it is reused or launched.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers
{
    public static class UpdateChecker
    {
        internal sealed record UpdateManifest(
            string Version,
            string Channel,
            string InstallerUrl,
            string Sha256,
            long SizeBytes,
            string PublishedAt,
            string ReleaseNotesUrl,
            string RequiredInstallerChannel);

        /// <summary>
        /// Outcome of one manifest check combined with local install facts. IsAvailable is true
        /// when the manifest version is newer or when an Inno bridge is required.
        /// UntrustedManifestReason is set only when signature or channel verification rejected the
        /// manifest, which lets callers tell "could not verify" apart from "nothing new".
        /// </summary>
        internal sealed record UpdateCheckResult(
            bool IsAvailable,
            string CurrentVersion,
            string LatestVersion,
            string InstallerUrl,
            string Sha256,
            long SizeBytes,
            string PublishedAt,
            string ReleaseNotesUrl,
            string RequiredInstallerChannel,
            InstallationChannel InstallationChannel,
            string BuildChannel,
            bool RequiresInnoBridge,
            string? UntrustedManifestReason = null)
        {
            /// <summary>
            /// Builds the "nothing to install" result with an empty LatestVersion. The manual
            /// prompt reads that empty version as "the check itself failed" and shows a warning
            /// instead of "up to date".
            /// </summary>
            public static UpdateCheckResult NoUpdate(string currentVersion, InstallationChannel installationChannel, string buildChannel, string? untrustedManifestReason = null)
                => new(false, currentVersion, string.Empty, string.Empty, string.Empty, 0, string.Empty, string.Empty, string.Empty, installationChannel, buildChannel, false, untrustedManifestReason);
        }

        /// <summary>
        /// Public description of an installer that was already downloaded and hash-checked,
        /// produced by CreatePreparedUpdateInfo from the persisted state. Sha256 travels along so
        /// the launch step can re-check the file against the same hash.
        /// </summary>
        public sealed record PreparedUpdateInfo(
            string CurrentVersion,
            string LatestVersion,
            string InstallerPath,
            string InstallerUrl,
            string ReleaseNotesUrl,
            string PublishedAt,
            string? LastReadyNoticeUtc,
            string? Sha256 = null);

        /// <summary>
        /// Result of one background preparation pass. IsReady means a verified installer is on
        /// disk, and DownloadedNow separates a fresh download (Downloaded) from reuse of an earlier
        /// one (AlreadyPrepared). NoUpdate and Failed carry the same values; the log entry written
        /// beside each one records which case happened.
        /// </summary>
        public sealed record BackgroundUpdatePreparationResult(
            bool IsReady,
            bool DownloadedNow,
            PreparedUpdateInfo? PreparedUpdate)
        {
            public static BackgroundUpdatePreparationResult NoUpdate()
                => new(false, false, null);

            public static BackgroundUpdatePreparationResult Failed()
                => new(false, false, null);

            public static BackgroundUpdatePreparationResult Downloaded(PreparedUpdateInfo prepared)
                => new(true, true, prepared);

            public static BackgroundUpdatePreparationResult AlreadyPrepared(PreparedUpdateInfo prepared)
                => new(true, false, prepared);
        }

        /// <summary>
        /// Injection point for GetUpdateInfoAsync. Each property defaults to the real network,
        /// pinned keys, network probe and audit log, and a caller can replace any of them to run
        /// the check against fixed bytes or a fixed channel and URL.
        /// </summary>
        internal sealed class ManifestSource
        {
            public string? ManifestUrl { get; set; }
            public string? BuildChannel { get; set; }
            /// <summary>
            /// Called as (uri, optional, maxBytes). The default returns null only for an optional
            /// request that got a 4xx; GetManifestAsync treats null as "no signature" for the .sig
            /// file and as an error for the manifest.
            /// </summary>
            public Func<Uri, bool, int, Task<byte[]?>> Download { get; set; } = DownloadManifestBytesAsync;
            /// <summary>
            /// Public keys the manifest signature is checked against; UpdateManifestTrust.Verify
            /// receives this list as given.
            /// </summary>
            public IReadOnlyList<string> PinnedKeys { get; set; } = UpdateManifestTrust.PinnedPublicKeys;
            /// <summary>
            /// Checked once before any request. False short-circuits the check to a NoUpdate result
            /// without touching the network.
            /// </summary>
            public Func<bool> IsNetworkAvailable { get; set; } = NetworkInterface.GetIsNetworkAvailable;
            /// <summary>
            /// Receives each step of the check as a one-line text entry; the default writes it to
            /// the application log under AuditoriaUpdate.
            /// </summary>
            public Action<string> Audit { get; set; } = WriteUpdateAudit;
        }

        /// <summary>
        /// Name of the environment variable whose value is appended to manifest, signature and
        /// installer requests on the Test channel only. SanitizeUpdateUrl masks that value before
        /// any URL is logged.
        /// </summary>
        const string TestUpdatesTokenEnvironmentVariable = "PRIRATO_TEST_UPDATES_TOKEN";
        /// <summary>
        /// Null properties are left out of the persisted prepared-state JSON. A state with
        /// LastReadyNoticeUtc = null therefore stores no such key and reads back as null.
        /// </summary>
        private static readonly JsonSerializerOptions PreparedUpdateJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        /// <summary>
        /// Serializes CheckAndPrepareUpdateInBackgroundAsync so that two background passes cannot
        /// read, download and overwrite the prepared state at the same time.
        /// </summary>
        private static readonly SemaphoreSlim PreparedUpdateLock = new(1, 1);
        /// <summary>
        /// Single shared client created by the static constructor. Installer downloads use it
        /// directly, and manifest downloads reach it through DownloadManifestBytesAsync.
        /// </summary>
        private static readonly HttpClient httpClient;

        /// <summary>
        /// Reason code raised when a correctly signed manifest names a different channel than this
        /// build, so a Stable build never acts on a Test manifest and vice versa.
        /// </summary>
        internal const string ChannelMismatchReason = "CHANNEL_MISMATCH";
        /// <summary>
        /// Upper bound of 64 KiB for the manifest body. DownloadBoundedAsync enforces it from
        /// Content-Length and while reading, and GetManifestAsync checks it again after download.
        /// </summary>
        internal const int MaxManifestBytes = 65536;
        /// <summary>
        /// Upper bound of 4 KiB for the detached signature file, enforced the same way as the
        /// manifest limit.
        /// </summary>
        internal const int MaxSignatureBytes = 4096;

        /// <summary>
        /// Shown by DownloadRequiredUpdateWithProgressAsync when the manifest fails verification.
        /// That method then returns true, so the caller treats the required update as handled for
        /// this attempt.
        /// </summary>
        internal const string UnverifiedRequiredUpdateMessage = "No se pudo verificar la actualización de PRIRATO, así que no se descargó ni se instaló nada.\n\nTodavía necesitás actualizar: hasta entonces el sistema sigue habilitado solo en 'Inicio'. Contactá a soporte de PRIRATO para que te ayudemos.";
        // Tope por lectura del stream: salta cuando el servidor deja de mandar datos a
        // mitad del archivo y el cliente se quedaría colgado para siempre. El tope total
        // cubre la velocidad mínima esperable y se combina con el CancellationToken del
        // botón Cancelar del progreso.
        internal static readonly TimeSpan InstallerReadTimeout = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan InstallerTotalTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Serializes installer downloads inside DownloadAndValidateInstallerAsync. Stale-partial
        /// cleanup runs only while this lock is held.
        /// </summary>
        private static readonly SemaphoreSlim InstallerDownloadLock = new(1, 1);

        // El archivo final nunca queda incompleto: el parcial siempre lleva este sufijo
        // y se renombra solo al final.
        private const string PartialDownloadMarker = ".descarga-";

        /// <summary>
        /// File name looked for next to the executable by IsRunningFromInnoSetup. If the file
        /// exists and its text contains "InnoSetup", the install counts as Inno.
        /// </summary>
        private const string InstallerChannelMarkerFile = "installer-channel.json";
        /// <summary>
        /// Text for ShowInstallInProgressNotice. Its OK button closes the app so the running
        /// installer can finish; Cancel leaves the app open.
        /// </summary>
        internal static readonly string InstallInProgressMessage =
            "PRIRATO ya se está actualizando en esta PC, pero el instalador no puede terminar " +
            "mientras el programa está abierto." + Environment.NewLine + Environment.NewLine +
            "Al aceptar, PRIRATO se va a cerrar para terminar la actualización y se abre solo " +
            "cuando termina (uno o dos minutos). No hace falta volver a intentarlo." + Environment.NewLine + Environment.NewLine +
            "Si estás en medio de una venta, elegí Cancelar, terminala y cerrá PRIRATO.";
        //this fixes the error sending the request to the server
        static UpdateChecker()
        {
            // Uses the proxy configured in Windows and authenticates to it as the signed-in user.
            // Responses in any supported compression are decompressed transparently.
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = WebRequest.GetSystemWebProxy(),
                UseDefaultCredentials = true,
                AutomaticDecompression = DecompressionMethods.All
            };

            // Only Windows versions below 10 get TLS 1.2 forced and certificate revocation lists
            // skipped; Windows 10 and later keep the runtime defaults.
            if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                handler.SslProtocols = SslProtocols.Tls12;
                handler.CheckCertificateRevocationList = false; // importante en Win7
            }

            // The 90-second client timeout ends once headers are read when ResponseHeadersRead is
            // used. Installer bodies are therefore guarded separately by InstallerReadTimeout and
            // InstallerTotalTimeout.
            httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
            // Fixed User-Agent sent with every manifest, signature and installer request made
            // through this client.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PriratoUpdateChecker/1.5");
        }

        /// <summary>
        /// Verifica manualmente si hay una nueva versión disponible.
        /// </summary>
        public static async Task<(bool IsAvailable, string LatestVersion, string InstallerUrl, string CurrentVersion)> CheckForUpdatesAsync()
        {
            // Silent check: failures are only logged. A failed check comes back as IsAvailable
            // false with an empty LatestVersion.
            var result = await GetUpdateInfoAsync(showUserErrors: false);
            return (result.IsAvailable, result.LatestVersion, result.InstallerUrl, result.CurrentVersion);
        }

        /// <summary>
        /// Demo state comes from the running App instance. When Application.Current is not an App,
        /// this reports false.
        /// </summary>
        private static bool IsDemoLicenseActive()
        {
            return Application.Current is App app && app.IsDemo;
        }
        /// <summary>
        /// Uses the main window as the dialog owner. The manual variant falls back to the same
        /// window when passed null.
        /// </summary>
        public static async Task PromptIfUpdateAvailableAsync()
        {
            await PromptIfUpdateAvailableManualAsync(Application.Current?.MainWindow);
        }

        /// <summary>
        /// User-triggered flow: check, then branch on demo licence, business policy, an installer
        /// already prepared for the same version, and the user's confirmation, and finally download
        /// with a progress window. A failed check does not throw here because GetUpdateInfoAsync
        /// catches its own manifest errors.
        /// </summary>
        public static async Task PromptIfUpdateAvailableManualAsync(Window? owner = null)
        {
            owner ??= Application.Current?.MainWindow;

            // The wait cursor is restored in finally, so even an exception from the check leaves
            // the previous cursor in place.
            var previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateCheckResult result;
            try
            {
                result = await GetUpdateInfoAsync(showUserErrors: false);
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }

            if (!result.IsAvailable)
            {
                // A demo licence with a known latest version that is not newer clears the update
                // marker on the main window, which a previous check may have set.
                if (IsDemoLicenseActive() && !string.IsNullOrWhiteSpace(result.LatestVersion))
                {
                    if (Application.Current?.MainWindow is MainWindow main)
                    {
                        main.SetDemoUpdateAvailability(null);
                    }
                }

                // GetUpdateInfoAsync nunca lanza: cuando el manifiesto no se puede obtener o
                // verificar devuelve "no hay actualización" sin versión y solo deja el motivo
                // en la bitácora. Decirle a quien pidió buscar manualmente "estás al día"
                // cuando en realidad NO se pudo comprobar sería un falso positivo.
                if (string.IsNullOrWhiteSpace(result.LatestVersion))
                {
                    ShowMessage(owner, "No se pudo comprobar si hay actualizaciones. Verifica tu conexion e intenta nuevamente.", "Buscar actualizaciones", MessageBoxImage.Warning);
                    AppLog.Advertencia("Actualizaciones", "PromptIfUpdateAvailableManual",
                        "No se pudo comprobar si hay actualizaciones.", resultado: "FALLA");
                    return;
                }

                ShowMessage(owner, $"PRIRATO esta actualizado.\n\nVersion actual: {result.CurrentVersion}", "Buscar actualizaciones", MessageBoxImage.Information);
                AppLog.Info("Actualizaciones", "PromptIfUpdateAvailableManual",
                    "No se encontraron actualizaciones disponibles.", resultado: "SIN_CAMBIOS");
                return;
            }

            // Demo licences only get the version shown and the main-window marker set. Nothing is
            // downloaded and the flow stops here.
            if (IsDemoLicenseActive())
            {
                if (Application.Current?.MainWindow is MainWindow main)
                {
                    main.SetDemoUpdateAvailability(result.LatestVersion);
                }

                ShowMessage(owner, $"Se detectó una nueva versión de PRIRATO ({result.LatestVersion}).\n\nTu licencia actual es Demo. Para instalar esta actualización necesitás una licencia Full.\nLa actualización no se descargará automáticamente.", "Actualización disponible", MessageBoxImage.Information);
                AppLog.Info("Actualizaciones", "DemoUpdateAvailable",
                    "Se informó una actualización disponible para una licencia demo sin descargar el instalador.",
                    resultado: "CHIP_DEMO",
                    extra: new Dictionary<string, string>
                    {
                        ["LatestVersion"] = result.LatestVersion,
                        ["CurrentVersion"] = result.CurrentVersion,
                    });
                return;
            }

            // Business policy may pause updates or reserve them for administrators. When it does,
            // the user gets an explanation and no download happens.
            if (await TryShowBusinessPolicyNoticeAsync(owner, result.LatestVersion))
            {
                return;
            }

            var prepared = GetPreparedUpdateInfo();
            if (prepared is not null && string.Equals(prepared.LatestVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
            {
                // The bridge confirmation needs an owner window. An Inno bridge update with no
                // owner gets the ordinary "ready to install" question instead.
                var resultado = result.RequiresInnoBridge && owner is not null
                    ? PromptInnoBridgeConfirmation(owner)
                        ? MessageBoxResult.Yes
                        : MessageBoxResult.No
                    : owner is not null
                        ? CustomMessageBox.Show(
                            owner,
                            $"La versión {prepared.LatestVersion} ya está descargada y lista para instalar.\n\n¿Querés reiniciar PRIRATO para instalarla ahora?",
                            "Actualización lista",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information)
                        : CustomMessageBox.Show(
                            $"La versión {prepared.LatestVersion} ya está descargada y lista para instalar.\n\n¿Querés reiniciar PRIRATO para instalarla ahora?",
                            "Actualización lista",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                // TryRequestPreparedInstallerLaunch returns false only when nothing could be
                // scheduled, such as a prepared file that vanished. That is the only outcome
                // reported back to the user here.
                if (resultado == MessageBoxResult.Yes && !TryRequestPreparedInstallerLaunch(owner))
                {
                    ShowMessage(owner, "No se pudo iniciar la instalación preparada. Intentá buscar actualizaciones nuevamente.", "Actualización no disponible", MessageBoxImage.Warning);
                }

                return;
            }

            // Declining the Yes/No question is logged as postponed, and nothing is downloaded.
            if (!ShouldDownloadUpdate(result))
            {
                AppLog.Advertencia("Actualizaciones", "PromptIfUpdateAvailableManual",
                    "El usuario pospuso la descarga de la actualizacion.", resultado: "POSPUESTA");
                return;
            }

            // A verified manifest can still carry no installer URL under any accepted key. This
            // stops before new Uri would throw on an empty string.
            if (string.IsNullOrWhiteSpace(result.InstallerUrl))
            {
                ShowMessage(owner, "No se pudo obtener la direccion de descarga de la actualizacion. Intenta nuevamente mas tarde.", "Descarga no disponible", MessageBoxImage.Warning);
                return;
            }

            // owner may still be null here if there is no main window; the progress window then
            // opens without an owner.
            await DownloadWithProgressWindowAsync(result, owner);
        }

        /// <summary>
        /// Returns true when a policy message was shown and the caller must stop; false lets the
        /// normal install flow continue.
        /// </summary>
        private static async Task<bool> TryShowBusinessPolicyNoticeAsync(Window? owner, string latestVersion)
        {
            var policy = ActualizacionesNegocioStore.ParaInstalar(
                (await ActualizacionesNegocioStore.LeerAmbienteAsync(ActualizacionesNegocioStore.EsperaCorta)).Politica);
            var now = DateTime.UtcNow;
            var administrador = ActualizacionesNegocioPolicy.EsAdministrador(App.CurrentUser?.Role);
            switch (ActualizacionesNegocioPolicy.ModoBusquedaManual(policy, now, administrador))
            {
                case ActualizacionesBusquedaManual.InformarPausa:
                    // If the policy reports no end for the pause, the message uses the current
                    // time as the end rather than leaving it out.
                    var hasta = ActualizacionesNegocioPolicy.PausaEfectivaHastaUtc(policy, now) ?? now;
                    ShowMessage(
                        owner,
                        ActualizacionesNegocioPolicy.TextoVersionDisponible(latestVersion)
                        + Environment.NewLine + Environment.NewLine
                        + ActualizacionesNegocioPolicy.TextoPausaHasta(hasta),
                        "Buscar actualizaciones",
                        MessageBoxImage.Information);
                    AppLog.Info("Actualizaciones", "ManualSearchPaused",
                        "La búsqueda manual encontró una versión, pero las actualizaciones del negocio están en pausa.",
                        resultado: "PAUSA_NEGOCIO",
                        extra: new Dictionary<string, string> { ["LatestVersion"] = latestVersion });
                    return true;

                // The user may see the available version but lacks permission to install it, so
                // the message points to an administrator and no download happens.
                case ActualizacionesBusquedaManual.InformarSinPermiso:
                    ShowMessage(
                        owner,
                        ActualizacionesNegocioPolicy.TextoVersionDisponible(latestVersion)
                        + Environment.NewLine + Environment.NewLine
                        + "Pedile a un administrador que instale la actualización.",
                        "Buscar actualizaciones",
                        MessageBoxImage.Information);
                    AppLog.Info("Actualizaciones", "ManualSearchNoPermission",
                        "La búsqueda manual encontró una versión, pero este usuario no puede instalarla.",
                        resultado: "SIN_PERMISO",
                        extra: new Dictionary<string, string> { ["LatestVersion"] = latestVersion });
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Return value means "the required update was dealt with". It is true after a download
        /// attempt, after a declined Inno bridge and after the unverified-manifest message. For an
        /// installer already prepared it is whatever TryRequestPreparedInstallerLaunch reports. It
        /// is false for a demo licence, a failed check, a missing installer, or a needed bridge
        /// with no owner to ask.
        /// </summary>
        public static async Task<bool> DownloadRequiredUpdateWithProgressAsync(Window owner, string contextStatus, string contextDetail)
        {
            if (IsDemoLicenseActive())
            {
                AppLog.Info("Actualizaciones", "DemoRequiredUpdateBlocked",
                    "Se bloqueó la descarga de una actualización requerida para una licencia demo.",
                    resultado: "LICENCIA_DEMO");
                return false;
            }

            // owner is declared non-nullable, but a null passed at run time is replaced by the
            // main window.
            owner ??= Application.Current?.MainWindow;

            UpdateCheckResult result;
            // Anything that still escapes GetUpdateInfoAsync becomes false instead of propagating
            // to the caller.
            try
            {
                result = await GetUpdateInfoAsync(showUserErrors: false);
            }
            catch
            {
                return false;
            }

            // A rejected manifest is reported before IsAvailable is read. NoUpdate results carry
            // IsAvailable false, so the rejection would otherwise look like "no update needed".
            if (result.UntrustedManifestReason is not null)
            {
                AppLog.Advertencia("Actualizaciones", "RequiredUpdateUnverified",
                    "La actualización requerida no se descargó porque no se pudo verificar su manifiesto.",
                    resultado: "MANIFIESTO_NO_VERIFICADO",
                    extra: new Dictionary<string, string> { ["Reason"] = result.UntrustedManifestReason });
                ShowMessage(owner, UnverifiedRequiredUpdateMessage, "Actualización requerida", MessageBoxImage.Warning);
                return true;
            }

            if (!result.IsAvailable || string.IsNullOrWhiteSpace(result.InstallerUrl))
            {
                return false;
            }

            // Same reuse rule as the manual flow: an exact version match sends the prepared
            // installer to the restart path instead of downloading again.
            var prepared = GetPreparedUpdateInfo();
            if (prepared is not null && string.Equals(prepared.LatestVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
            {
                return TryRequestPreparedInstallerLaunch(owner);
            }

            // Declining the bridge returns true, so the caller does not treat the required update
            // as unhandled.
            if (result.RequiresInnoBridge)
            {
                if (owner is null)
                {
                    return false;
                }

                if (!PromptInnoBridgeConfirmation(owner))
                {
                    return true;
                }
            }

            // The window starts indeterminate with the caller's context text. The download later
            // replaces it with real progress once the response size is known.
            var progressWindow = new UpdateDownloadWindow
            {
                Owner = owner
            };
            progressWindow.SetStatus("Descargando actualización", contextStatus, contextDetail, indeterminate: true);
            progressWindow.Show();

            try
            {
                await DownloadValidateAndOpenInstallerAsync(result, progressWindow);
            }
            finally
            {
                // Closed only if still visible, so a window the flow already closed is not touched
                // again.
                if (progressWindow.IsVisible)
                {
                    progressWindow.AllowClose();
                    progressWindow.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// The interval comes from the business settings currently loaded in
        /// ActualizacionesNegocioStore, without any network access.
        /// </summary>
        public static int GetAutomaticUpdateCheckIntervalMinutes()
        {
            return ActualizacionesNegocioStore.Actual.FrecuenciaMinutos;
        }

        /// <summary>
        /// Background pass: checks the manifest, reuses an existing verified installer while it is
        /// still the newest, and otherwise downloads, validates and persists a new prepared state.
        /// Errors raised after the lock is taken are logged and turned into Failed.
        /// </summary>
        public static async Task<BackgroundUpdatePreparationResult> CheckAndPrepareUpdateInBackgroundAsync(CancellationToken cancellationToken = default)
        {
            if (IsDemoLicenseActive())
            {
                AppLog.Info("Actualizaciones", "DemoBackgroundPreparationSkipped",
                    "Se omitió la preparación en segundo plano porque la licencia activa es demo.",
                    resultado: "SOLO_MANIFIESTO");
                return BackgroundUpdatePreparationResult.NoUpdate();
            }

            if (!ActualizacionesNegocioPolicy.DebeBuscarAutomaticamente(ActualizacionesNegocioStore.ActualParaInstalar, DateTime.UtcNow))
            {
                AppLog.Info("Actualizaciones", "BackgroundCheckPaused",
                    "Se omitió la búsqueda automática porque las actualizaciones del negocio están en pausa.",
                    resultado: "PAUSA_NEGOCIO");
                return BackgroundUpdatePreparationResult.NoUpdate();
            }

            // WaitAsync sits outside the try so that finally only releases a lock that was
            // actually taken. A cancellation while waiting therefore reaches the caller as
            // OperationCanceledException instead of a Failed result.
            await PreparedUpdateLock.WaitAsync(cancellationToken);
            try
            {
                // GetPreparedUpdateInfo already re-hashes the prepared file, and it clears the
                // state when the file is broken or no longer newer than the running version.
                var prepared = GetPreparedUpdateInfo();
                var result = await GetUpdateInfoAsync(showUserErrors: false);
                // A prepared installer is kept unless the manifest offers something strictly
                // newer. With 2.1 prepared over a running 2.0, a manifest saying 2.1 or a failed
                // check keeps 2.1, while a manifest saying 2.2 falls through to download 2.2.
                if (prepared is not null && IsVersionNewer(prepared.LatestVersion, prepared.CurrentVersion))
                {
                    if (!result.IsAvailable || !IsVersionNewer(result.LatestVersion, prepared.LatestVersion))
                    {
                        AppLog.Info("Actualizaciones", "BackgroundCheck",
                            "Ya hay una actualización lista para instalar y no hay una más nueva en el manifiesto.",
                            resultado: "YA_PREPARADA",
                            extra: new Dictionary<string, string>
                            {
                                ["LatestVersion"] = prepared.LatestVersion,
                                ["CurrentVersion"] = prepared.CurrentVersion,
                            });
                        return BackgroundUpdatePreparationResult.AlreadyPrepared(prepared);
                    }
                }

                // The raw state is reloaded here so the last-check timestamp can be updated even
                // when no valid installer is prepared.
                var state = LoadPreparedUpdateState();
                var nowUtc = DateTime.UtcNow.ToString("O");

                // A failed check also lands here, because NoUpdate covers both "nothing new" and
                // "could not check"; the last-check time is written in either case.
                if (!result.IsAvailable)
                {
                    if (state is not null)
                    {
                        state.LastBackgroundCheckUtc = nowUtc;
                        SavePreparedUpdateState(state);
                    }

                    AppLog.Info("Actualizaciones", "BackgroundCheck",
                        "No se encontraron actualizaciones nuevas durante el chequeo automatico.",
                        resultado: "SIN_CAMBIOS");
                    return BackgroundUpdatePreparationResult.NoUpdate();
                }

                // Preparation needs a URL, a hash and a positive size, because the installer is
                // accepted only by exact size and SHA-256. Without them nothing could be verified.
                if (string.IsNullOrWhiteSpace(result.InstallerUrl)
                    || string.IsNullOrWhiteSpace(result.Sha256)
                    || result.SizeBytes <= 0)
                {
                    AppLog.Advertencia("Actualizaciones", "BackgroundCheck",
                        "La actualización disponible no pudo prepararse porque el manifiesto está incompleto.",
                        resultado: "MANIFIESTO_INVALIDO",
                        extra: new Dictionary<string, string>
                        {
                            ["LatestVersion"] = result.LatestVersion,
                            ["HasInstallerUrl"] = (!string.IsNullOrWhiteSpace(result.InstallerUrl)).ToString(),
                            ["HasSha256"] = (!string.IsNullOrWhiteSpace(result.Sha256)).ToString(),
                            ["SizeBytes"] = result.SizeBytes.ToString(),
                        });
                    return BackgroundUpdatePreparationResult.Failed();
                }

                // The persisted installer is reused when it is for exactly this manifest version
                // and still matches the manifest's hash, size and file contents. A bridge-only
                // installer, which the newer-version check above does not keep, is one example.
                if (state is not null
                    && string.Equals(state.LatestVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase)
                    && ValidatePreparedUpdateState(state, result, out var validPreparedPath))
                {
                    state.LastBackgroundCheckUtc = nowUtc;
                    SavePreparedUpdateState(state);
                    return BackgroundUpdatePreparationResult.AlreadyPrepared(
                        CreatePreparedUpdateInfo(state, result.CurrentVersion, validPreparedPath!));
                }

                // Downloads the installer, or reuses a valid file already at the destination.
                // Exceptions go to the catch blocks below and leave the saved state unchanged.
                var installerPath = await DownloadAndValidateInstallerAsync(result, cancellationToken);
                // ManifestVerified is set because result came from GetUpdateInfoAsync, which
                // reports an available update only after the signature and channel checks.
                // LoadPreparedUpdateState discards states without this flag.
                var refreshedState = new UpdatePreparedState
                {
                    LatestVersion = result.LatestVersion,
                    InstallerPath = installerPath,
                    InstallerUrl = result.InstallerUrl,
                    Sha256 = result.Sha256,
                    SizeBytes = result.SizeBytes,
                    ReleaseNotesUrl = result.ReleaseNotesUrl,
                    PublishedAt = result.PublishedAt,
                    RequiredInstallerChannel = result.RequiredInstallerChannel,
                    BuildChannel = result.BuildChannel,
                    DownloadedAtUtc = nowUtc,
                    LastBackgroundCheckUtc = nowUtc,
                    LastReadyNoticeUtc = null,
                    ManifestVerified = true
                };

                SavePreparedUpdateState(refreshedState);
                var preparedInfo = CreatePreparedUpdateInfo(refreshedState, result.CurrentVersion, installerPath);
                AppLog.Info("Actualizaciones", "BackgroundCheck",
                    "La actualización se descargó y validó en segundo plano.",
                    resultado: "PREPARADA",
                    extra: new Dictionary<string, string>
                    {
                        ["LatestVersion"] = result.LatestVersion,
                        ["InstallerPath"] = installerPath
                    });
                return BackgroundUpdatePreparationResult.Downloaded(preparedInfo);
            }
            catch (OperationCanceledException)
            {
                // Cancellation after the lock is held is reported as Failed, not rethrown.
                AppLog.Advertencia("Actualizaciones", "BackgroundCheck", "El chequeo automatico fue cancelado.", resultado: "CANCELADO");
                return BackgroundUpdatePreparationResult.Failed();
            }
            catch (Exception ex)
            {
                AppLog.Error("Actualizaciones", "BackgroundCheck", "No se pudo preparar la actualización en segundo plano.", ex: ex, resultado: "FALLA");
                return BackgroundUpdatePreparationResult.Failed();
            }
            finally
            {
                PreparedUpdateLock.Release();
            }
        }

        /// <summary>
        /// Returns the persisted state only if the installer file still matches its recorded size
        /// and hash and is worth installing. Otherwise the state is cleared and null returned, so
        /// callers never receive a broken prepared update.
        /// </summary>
        public static PreparedUpdateInfo? GetPreparedUpdateInfo()
        {
            var state = LoadPreparedUpdateState();
            if (state is null)
            {
                return null;
            }

            // The result is built from the state itself, so the hash and size comparison inside
            // ValidatePreparedUpdateState matches by construction. The real check is re-hashing
            // the file on disk against the recorded values.
            var result = new UpdateCheckResult(
                true,
                GetCurrentVersion(),
                state.LatestVersion ?? string.Empty,
                state.InstallerUrl ?? string.Empty,
                state.Sha256 ?? string.Empty,
                state.SizeBytes,
                state.PublishedAt ?? string.Empty,
                state.ReleaseNotesUrl ?? string.Empty,
                state.RequiredInstallerChannel ?? string.Empty,
                GetInstallationChannel(),
                state.BuildChannel ?? GetBuildUpdateChannel(),
                RequiresInnoBridgeFromPreparedState(state));

            if (!ValidatePreparedUpdateState(state, result, out var installerPath))
            {
                ClearPreparedUpdateState();
                return null;
            }

            // A prepared version that is not newer than the running one is dropped, for example
            // 2.1 prepared after 2.1 was already installed. An Inno bridge installer is kept even
            // at the same version.
            if (!IsVersionNewer(state.LatestVersion ?? string.Empty, result.CurrentVersion)
                && !result.RequiresInnoBridge)
            {
                ClearPreparedUpdateState();
                return null;
            }

            return CreatePreparedUpdateInfo(state, result.CurrentVersion, installerPath!);
        }

        /// <summary>
        /// A reminder is due only if policy allows it, a valid prepared update exists, and either
        /// no reminder was recorded or the last one is at least cooldown old. With a 4 h cooldown,
        /// a notice 3 h ago gives false and one 5 h ago gives true. An unparseable timestamp counts
        /// as due.
        /// </summary>
        public static bool ShouldShowPreparedUpdateReminder(TimeSpan cooldown)
        {
            if (!ActualizacionesNegocioPolicy.DebeMostrarActualizacionLista(
                    ActualizacionesNegocioStore.ActualParaInstalar,
                    DateTime.UtcNow,
                    ActualizacionesNegocioStore.UsuarioActualEsAdministrador))
            {
                return false;
            }

            var info = GetPreparedUpdateInfo();
            if (info is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(info.LastReadyNoticeUtc))
            {
                return true;
            }

            return !DateTimeOffset.TryParse(info.LastReadyNoticeUtc, out var lastNotice)
                || DateTimeOffset.UtcNow - lastNotice >= cooldown;
        }

        /// <summary>
        /// Stores the reminder time as a round-trip ("O") string, which
        /// ShouldShowPreparedUpdateReminder parses back for the cooldown.
        /// </summary>
        public static void MarkPreparedUpdateReminderShown()
        {
            var state = LoadPreparedUpdateState();
            if (state is null)
            {
                return;
            }

            state.LastReadyNoticeUtc = DateTime.UtcNow.ToString("O");
            SavePreparedUpdateState(state);
        }

        /// <summary>
        /// Empties and saves the setting, which LoadPreparedUpdateState then reads as "nothing
        /// prepared". The installer file itself stays on disk.
        /// </summary>
        public static void ClearPreparedUpdateState()
        {
            Settings.Default.PreparedUpdateStateJson = string.Empty;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        /// <summary>
        /// Hands a verified prepared installer to the App to run at exit. The file-exists check is
        /// repeated because the file can disappear after validation. Sha256 is non-null here
        /// because ValidatePreparedUpdateState rejects states without it.
        /// </summary>
        public static bool TrySchedulePreparedInstallerLaunch()
        {
            if (IsDemoLicenseActive())
            {
                return false;
            }

            var info = GetPreparedUpdateInfo();
            if (info is null)
            {
                return false;
            }

            if (!File.Exists(info.InstallerPath))
            {
                ClearPreparedUpdateState();
                return false;
            }

            if (Application.Current is not App app)
            {
                return false;
            }

            app.ScheduleInstallerLaunchOnExit(info.InstallerPath, info.LatestVersion, info.Sha256!);
            return true;
        }

        /// <summary>
        /// True only when this install is not Inno and the persisted state names Inno as the
        /// required installer. No file or hash check is made here.
        /// </summary>
        public static bool RequiresInnoBridgeFromState()
        {
            if (GetInstallationChannel() == InstallationChannel.InnoSetup)
            {
                return false;
            }

            var state = LoadPreparedUpdateState();
            if (state is null || string.IsNullOrWhiteSpace(state.RequiredInstallerChannel))
            {
                return false;
            }

            return IsInnoRequired(state.RequiredInstallerChannel);
        }

        /// <summary>
        /// The versions shown come from the prepared state, falling back to the running version and
        /// to a dash when nothing is prepared.
        /// </summary>
        public static bool PromptInnoBridgeConfirmation(Window owner)
        {
            var state = LoadPreparedUpdateState();
            var currentVersion = GetPreparedUpdateInfo()?.CurrentVersion ?? GetCurrentVersion();
            var targetVersion = state?.LatestVersion ?? "—";

            // Same neutral message used by ShouldDownloadUpdate: don't confuse users with
            // implementation details about installers, AppInstaller, MSIX, etc.
            var message = new StringBuilder()
                .AppendLine("PRIRATO cambió su instalador para seguir recibiendo actualizaciones.")
                .AppendLine()
                .AppendLine("Tu versión actual puede seguir funcionando, pero las próximas actualizaciones se instalarán con el nuevo instalador.")
                .AppendLine()
                .AppendLine($"Versión actual: {currentVersion}")
                .AppendLine($"Instalador disponible: {targetVersion}")
                .AppendLine()
                .Append("El nuevo instalador ya está descargado. ¿Querés reiniciar PRIRATO para instalarlo ahora?")
                .ToString();

            return CustomMessageBox.Show(
                       owner,
                       message,
                       "Nuevo instalador disponible",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Information)
                   == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Returns true when the request was handled, including the case where an install is
        /// already running and the notice was shown. Returns false only when no prepared installer
        /// could be scheduled. The restart goes through a MainWindow when one is available;
        /// otherwise the application shuts down directly.
        /// </summary>
        public static bool TryRequestPreparedInstallerLaunch(Window? owner = null)
        {
            if (UpdateAttemptTracker.IsInstallInProgress())
            {
                ShowInstallInProgressNotice(owner);
                return true;
            }

            if (!TrySchedulePreparedInstallerLaunch())
            {
                return false;
            }

            if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                mainWindow.RequestRestartForPreparedUpdate();
                return true;
            }

            if (owner is MainWindow ownerMainWindow)
            {
                ownerMainWindow.RequestRestartForPreparedUpdate();
                return true;
            }

            Application.Current?.Shutdown();
            return true;
        }

        /// <summary>
        /// Manual download path: the window's own cancellation token drives the download, and the
        /// window is closed at the end unless the flow already closed it.
        /// </summary>
        private static async Task DownloadWithProgressWindowAsync(UpdateCheckResult result, Window owner)
        {
            var progressWindow = new UpdateDownloadWindow
            {
                Owner = owner
            };

            progressWindow.Show();

            try
            {
                await DownloadValidateAndOpenInstallerAsync(result, progressWindow);
            }
            finally
            {
                if (progressWindow.IsVisible)
                {
                    progressWindow.AllowClose();
                    progressWindow.Close();
                }
            }
        }

        /// <summary>
        /// Shows an OK box owned by owner when one is given, otherwise a box with no owner.
        /// </summary>
        private static void ShowMessage(Window? owner, string message, string title, MessageBoxImage icon)
        {
            if (owner is not null)
            {
                CustomMessageBox.Show(owner, message, title, MessageBoxButton.OK, icon);
            }
            else
            {
                CustomMessageBox.Show(message, title, MessageBoxButton.OK, icon);
            }
        }

        /// <summary>
        /// Failures while fetching or reading the manifest are logged to the audit sink and the app
        /// log, optionally shown to the user, and mapped to NoUpdate. Only a verification failure
        /// sets UntrustedManifestReason; the others leave it null, which is how callers separate
        /// "unverified" from "unreachable".
        /// </summary>
        internal static async Task<UpdateCheckResult> GetUpdateInfoAsync(bool showUserErrors, ManifestSource? source = null)
        {
            source ??= new ManifestSource();
            var audit = source.Audit;
            var currentVersion = GetCurrentVersion();
            var installationChannel = GetInstallationChannel();
            // Source values take precedence over the build defaults, so a test can force the
            // channel and URL without environment variables.
            var buildChannel = source.BuildChannel ?? GetBuildUpdateChannel();
            var manifestUrl = source.ManifestUrl ?? GetManifestUrl(buildChannel);
            var updateCheckSw = Stopwatch.StartNew();
            audit($"Inicio chequeo. CurrentVersion={currentVersion}; BuildChannel={buildChannel}; InstallationChannel={installationChannel}; ManifestUrl={manifestUrl}; ShowUserErrors={showUserErrors}");

            // Without a network interface the check returns at once with no user message, even
            // when showUserErrors is true.
            if (!source.IsNetworkAvailable())
            {
                audit("No hay red disponible. Decision=NO_CHECK");
                AppLog.Advertencia("Actualizaciones", "CheckForUpdates",
                    "No hay conexión de red disponible para chequear actualizaciones.",
                    resultado: "SIN_RED");
                return UpdateCheckResult.NoUpdate(currentVersion, installationChannel, buildChannel);
            }

            try
            {
                var manifest = await GetManifestAsync(manifestUrl, buildChannel, source);

                // El servidor respondió con el manifiesto correcto: el contador de fallos
                // consecutivos vuelve a cero.
                ActualizacionesNegocioStore.RegistrarBusquedaExitosa();

                // The comparison ignores a leading "v", and a manifest version that does not parse
                // counts as not newer.
                var isNewVersion = IsVersionNewer(manifest.Version, currentVersion);
                // An update is also offered for the move to the Inno installer when the version
                // rule in UpdateVersionPolicy.AllowsInnoBridgeVersion allows it, even if the
                // version is not newer.
                var requiresInnoBridge = RequiresInnoBridge(manifest, installationChannel, currentVersion);
                var hasUpdate = isNewVersion || requiresInnoBridge;
                audit($"Manifiesto OK. ManifestVersion={manifest.Version}; ManifestChannel={manifest.Channel}; InstallerUrl={SanitizeUpdateUrl(manifest.InstallerUrl)}; " +
                      $"Sha256Present={!string.IsNullOrWhiteSpace(manifest.Sha256)}; SizeBytes={manifest.SizeBytes}; PublishedAt={manifest.PublishedAt}; " +
                      $"RequiredInstallerChannel={manifest.RequiredInstallerChannel}; VersionIsNewer={isNewVersion}; RequiresInnoBridge={requiresInnoBridge}; " +
                      $"Decision={(hasUpdate ? "UPDATE_AVAILABLE" : "NO_UPDATE")}");
                AppLog.Info("Actualizaciones", "CheckForUpdates", "Chequeo de actualización realizado vía manifiesto.",
                    resultado: hasUpdate ? "DISPONIBLE" : "ACTUALIZADO",
                    extra: new Dictionary<string, string>
                    {
                        ["CurrentVersion"] = currentVersion,
                        ["LatestVersion"] = manifest.Version,
                        ["BuildChannel"] = buildChannel,
                        ["InstallationChannel"] = installationChannel.ToString(),
                        ["RequiredInstallerChannel"] = manifest.RequiredInstallerChannel,
                        ["ManifestUrl"] = manifestUrl,
                    });

                return new UpdateCheckResult(
                    hasUpdate,
                    currentVersion,
                    manifest.Version,
                    manifest.InstallerUrl,
                    manifest.Sha256,
                    manifest.SizeBytes,
                    manifest.PublishedAt,
                    manifest.ReleaseNotesUrl,
                    manifest.RequiredInstallerChannel,
                    installationChannel,
                    buildChannel,
                    requiresInnoBridge);
            }
            catch (UpdateManifestUntrustedException ex)
            {
                // A rejected manifest returns here with its reason attached, instead of falling
                // through to the generic NoUpdate at the end.
                audit($"Manifiesto rechazado: no se pudo verificar su firma. ManifestUrl={SanitizeUpdateUrl(manifestUrl)}; Reason={ex.Reason}; Decision=MANIFEST_REJECTED");
                AppLog.Advertencia("Actualizaciones", "CheckForUpdates",
                    $"El manifiesto de actualización no pasó la verificación de firma ({ex.Reason}); no se usó.",
                    resultado: "MANIFIESTO_NO_VERIFICADO",
                    extra: new Dictionary<string, string>
                    {
                        ["Reason"] = ex.Reason,
                        ["ManifestUrl"] = manifestUrl,
                    },
                    duracionMs: updateCheckSw.ElapsedMilliseconds);
                if (showUserErrors)
                {
                    ShowUpdateError("No se pudo verificar la actualización. Intentá nuevamente más tarde.");
                }

                audit("No se pudo obtener un manifiesto valido. Decision=NO_UPDATE_FALLBACK");
                return UpdateCheckResult.NoUpdate(currentVersion, installationChannel, buildChannel, ex.Reason);
            }
            catch (HttpRequestException ex)
            {
                // This branch also receives over-size responses, because EnsureWithinLimit throws
                // HttpRequestException.
                audit($"Fallo HTTP consultando manifiesto. ManifestUrl={manifestUrl}; Error={ex.Message}; Decision=CHECK_FAILED");
                AppLog.Advertencia("Actualizaciones", "CheckForUpdates", "Error de red al chequear actualizaciones: " + ex.Message,
                    resultado: "FALLA",
                    duracionMs: updateCheckSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["TipoError"] = nameof(HttpRequestException),
                        ["ManifestUrl"] = manifestUrl,
                    });
                if (showUserErrors)
                {
                    ShowUpdateError("No se pudo consultar si hay actualizaciones. Verificá tu conexión e intentá nuevamente.");
                }
            }
            catch (OperationCanceledException)
            {
                // Timeouts arrive as OperationCanceledException, either from the 90-second token
                // in DownloadBoundedAsync or from the client timeout.
                audit("Timeout consultando manifiesto. ManifestUrl=" + manifestUrl + "; Decision=CHECK_TIMEOUT");
                AppLog.Advertencia("Actualizaciones", "CheckForUpdates", "Timeout al chequear actualizaciones.",
                    resultado: "TIMEOUT",
                    duracionMs: updateCheckSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["TipoError"] = nameof(OperationCanceledException),
                        ["ManifestUrl"] = manifestUrl,
                    });
                if (showUserErrors)
                {
                    ShowUpdateError("La consulta de actualizaciones tardó demasiado. Intentá nuevamente más tarde.");
                }
            }
            catch (Exception ex)
            {
                audit($"Fallo inesperado consultando manifiesto. ManifestUrl={manifestUrl}; Error={ex.Message}; Decision=CHECK_FAILED");
                AppLog.Error("Actualizaciones", "CheckForUpdates", "Error inesperado al chequear actualizaciones.", ex: ex,
                    resultado: "FALLA",
                    duracionMs: updateCheckSw.ElapsedMilliseconds);
                if (showUserErrors)
                {
                    ShowUpdateError("No se pudo verificar la actualización. Intentá nuevamente más tarde.");
                }
            }

            // Reached only from the HTTP, timeout and unexpected-error branches; the verification
            // branch returns earlier with its reason.
            audit("No se pudo obtener un manifiesto valido. Decision=NO_UPDATE_FALLBACK");
            return UpdateCheckResult.NoUpdate(currentVersion, installationChannel, buildChannel);
        }

        /// <summary>
        /// A bridge is needed only when this install is not Inno, the manifest requires Inno, and
        /// the version policy allows the jump.
        /// </summary>
        private static bool RequiresInnoBridge(
            UpdateManifest manifest,
            InstallationChannel installationChannel,
            string currentVersion)
        {
            if (installationChannel == InstallationChannel.InnoSetup)
            {
                return false;
            }

            if (!IsInnoRequired(manifest.RequiredInstallerChannel))
            {
                return false;
            }

            return UpdateVersionPolicy.AllowsInnoBridgeVersion(manifest.Version, currentVersion);
        }

        /// <summary>
        /// Returns true only for Yes. The title and text change depending on whether the update is
        /// an Inno bridge.
        /// </summary>
        private static bool ShouldDownloadUpdate(UpdateCheckResult result)
        {
            var message = new StringBuilder();

            if (result.RequiresInnoBridge)
            {
                message
                    .AppendLine("PRIRATO cambió su instalador para seguir recibiendo actualizaciones.")
                    .AppendLine()
                    .AppendLine("Tu versión actual puede seguir funcionando, pero las próximas actualizaciones se instalarán con el nuevo instalador.")
                    .AppendLine()
                    .AppendLine($"Versión actual: {result.CurrentVersion}")
                    .AppendLine($"Instalador disponible: {result.LatestVersion}")
                    .AppendLine()
                    .Append("¿Querés descargar el nuevo instalador ahora?");
            }
            else
            {
                message
                    .AppendLine("Se detectó una nueva versión de PRIRATO.")
                    .AppendLine()
                    .AppendLine($"Versión actual: {result.CurrentVersion}")
                    .AppendLine($"Versión disponible: {result.LatestVersion}")
                    .AppendLine()
                    .Append("¿Querés descargarla ahora?");
            }

            var resultado = CustomMessageBox.Show(
                message.ToString(),
                result.RequiresInnoBridge ? "Nuevo instalador disponible" : "Actualización disponible",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            return resultado == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// Reached when UpdateAttemptTracker reports a running install. OK closes the main window
        /// through its normal Close, or shuts the app down if there is no main window.
        /// </summary>
        internal static void ShowInstallInProgressNotice(Window? owner = null)
        {
            AppLog.Info(
                "Actualizaciones",
                "InstallInProgress",
                "Se omitió el lanzamiento del instalador porque ya hay una instalación en curso.",
                resultado: "INSTALANDO");

            var resultado = owner is null
                ? CustomMessageBox.Show(InstallInProgressMessage, "Instalando actualización", MessageBoxButton.OKCancel, MessageBoxImage.Information)
                : CustomMessageBox.Show(owner, InstallInProgressMessage, "Instalando actualización", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (resultado != MessageBoxResult.OK)
            {
                AppLog.Info(
                    "Actualizaciones",
                    "InstallInProgress",
                    "El usuario eligió no cerrar PRIRATO durante la instalación.",
                    resultado: "CANCELADO");
                return;
            }

            AppLog.Info(
                "Actualizaciones",
                "InstallInProgress",
                "PRIRATO se cierra para que el instalador en curso termine.",
                resultado: "CERRANDO");

            // BeginInvoke queues the close until after the message box has returned, so the
            // caller's current work finishes first.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    var ventanaPrincipal = Application.Current?.MainWindow;
                    if (ventanaPrincipal is not null)
                    {
                        ventanaPrincipal.Close();
                    }
                    else
                    {
                        Application.Current?.Shutdown();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Ya se está cerrando el proceso por otro motivo: no hay más que hacer.
                }
            }));
        }

        /// <summary>
        /// Manual and required install path: download and verify, prepare the launch copy, start
        /// the installer silently with tracking, then queue an application shutdown. Each listed
        /// failure is caught here and turned into a log entry plus a specific message rather than
        /// propagating.
        /// </summary>
        private static async Task DownloadValidateAndOpenInstallerAsync(UpdateCheckResult result, UpdateDownloadWindow progressWindow)
        {
            // Set only after a successful download, so the integrity handler below deletes a file
            // only when one was actually produced.
            string? destinationForCleanup = null;

            try
            {
                // Checked before downloading so that a second install is not started while one is
                // running.
                if (UpdateAttemptTracker.IsInstallInProgress())
                {
                    ShowInstallInProgressNotice(progressWindow.Owner);
                    return;
                }

                var cancellationToken = progressWindow.CancellationToken;
                var destination = await DownloadAndValidateInstallerAsync(result, cancellationToken, progressWindow);
                destinationForCleanup = destination;

                progressWindow.SetStatus(
                    "Abriendo instalador",
                    "La descarga terminó correctamente. Se iniciará la instalación automática.",
                    "Si Windows solicita confirmación, aceptá para continuar.",
                    true);

                // The returned path is the file actually launched, and the expected hash is passed
                // along. The handler below treats InstallerLaunchIntegrityException from this step
                // as a hash mismatch.
                var launchDestination = InstallerLaunchPathHelper.PrepareForExternalLaunch(
                    destination,
                    WriteUpdateAudit,
                    result.Sha256);

                // Log de la instalación con fecha y hora en el mismo directorio del
                // instalador, para que cada actualización deje su propio rastro.
                var installerLogPath = Path.Combine(
                    Path.GetDirectoryName(launchDestination) ?? Path.GetTempPath(),
                    $"installer-run-{DateTime.Now:yyyyMMdd-HHmmss}.log");

                // LaunchInstallerWithTracking marks the attempt before Process.Start and clears
                // the mark if the start throws. /SILENT, /NORESTART and /LOG are Inno Setup
                // switches for an unattended run without reboot that writes its log to
                // installerLogPath.
                LaunchInstallerWithTracking(result.LatestVersion, result.CurrentVersion, () =>
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launchDestination,
                        UseShellExecute = true,
                        Arguments = "/SILENT /NORESTART /LOG=\"" + installerLogPath + "\""
                    }));

                // Shutdown is queued rather than called inline, so the rest of this method,
                // including the log entry below, runs before the app starts closing.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Advertencia("Actualizaciones", "DownloadInstaller", "No se pudo cerrar PRIRATO después de abrir el instalador.",
                            resultado: "PENDIENTE", extra: new Dictionary<string, string>
                            {
                                ["ExceptionType"] = ex.GetType().Name
                            });
                    }
                }));

                AppLog.Info("Actualizaciones", "DownloadInstaller", "Instalador descargado, validado y abierto.", resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Path"] = destination,
                        ["Version"] = result.LatestVersion,
                        ["Channel"] = result.BuildChannel,
                    });
            }
            catch (OperationCanceledException)
            {
                // Cancel from the progress window ends here quietly;
                // DownloadAndValidateInstallerAsync has already deleted the partial file.
                AppLog.Info("Actualizaciones", "DownloadInstaller", "El usuario cancelo la descarga de la actualizacion.", resultado: "CANCELADA");
            }
            catch (InstallerLaunchIntegrityException ex)
            {
                // El archivo que se iba a lanzar no coincide con el hash validado: no se lanza
                // y, como lo que hay en disco ya no es confiable, se descarta para que el
                // próximo intento lo vuelva a bajar y validar limpio.
                AppLog.Error("Actualizaciones", "DownloadInstaller", "El instalador a lanzar no coincide con el hash validado; no se lanzó.", ex: ex, resultado: "HASH_LANZAMIENTO");
                DiscardPreparedInstaller(destinationForCleanup);
                CustomMessageBox.Show("No se pudo completar la actualización. Intentá nuevamente.", "Error al actualizar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Win32Exception)
            {
                // Win32Exception comes from Process.Start failing to open the file, for example
                // when the elevation prompt is declined. The user is then offered the manifest URL
                // to download by hand.
                ShowDownloadFailure(result.InstallerUrl);
            }
            catch (UpdateDiskFullException ex)
            {
                // No es un problema de red: no tiene sentido ofrecer "abrir el navegador".
                AppLog.Advertencia("Actualizaciones", "DownloadInstaller", "No hay espacio en disco para descargar el instalador.", resultado: "DISCO_LLENO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                CustomMessageBox.Show("No hay espacio suficiente en el disco para descargar la actualización. Liberá espacio e intentá nuevamente.", "Error al actualizar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (TimeoutException ex)
            {
                AppLog.Advertencia("Actualizaciones", "DownloadInstaller", "La descarga del instalador se detuvo sin respuesta del servidor.", resultado: "TIMEOUT",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                CustomMessageBox.Show("La descarga de la actualización se detuvo porque el servidor dejó de responder. Revisá tu conexión e intentá nuevamente.", "Error al actualizar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppLog.Error("Actualizaciones", "DownloadInstaller", "No se pudo completar la descarga o apertura del instalador.", ex: ex, resultado: "FALLA");
                CustomMessageBox.Show("No se pudo completar la actualización. Intentá nuevamente.", "Error al actualizar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the file at installerPath, whatever its name, and clears the prepared state so
        /// the next attempt downloads and validates from scratch. A failure to clear the state is
        /// ignored.
        /// </summary>
        internal static void DiscardPreparedInstaller(string? installerPath)
        {
            TryDeletePartialDownload(installerPath);

            try
            {
                ClearPreparedUpdateState();
            }
            catch
            {
                // El estado es secundario: si no se puede escribir, el recupero lo deja tal cual.
            }
        }

        /// <summary>
        /// recordAttempt and clearLaunchMark let callers replace the tracker. With the defaults,
        /// the launch mark is set before launch and cleared on failure. If only recordAttempt is
        /// replaced, no clear action runs on failure, so a custom recorder is never paired with the
        /// real tracker's clear.
        /// </summary>
        internal static void LaunchInstallerWithTracking(
            string targetVersion,
            string currentVersion,
            Action launch,
            Action<string, string>? recordAttempt = null,
            Action? clearLaunchMark = null)
        {
            (recordAttempt ?? UpdateAttemptTracker.TryMarkInstallerLaunching)(targetVersion, currentVersion);

            try
            {
                launch();
            }
            catch
            {
                (clearLaunchMark ?? (recordAttempt is null ? new Action(UpdateAttemptTracker.TryClearInstallerLaunched) : null))?.Invoke();
                throw;
            }
        }

        /// <summary>
        /// Returns the path of an installer whose size and SHA-256 match the manifest. Order:
        /// reject a manifest without hash or size, reuse a cached valid file, then under
        /// InstallerDownloadLock clean old partials, check the cache again, download to a unique
        /// partial file and validate and move it. Failures delete the partial and are rethrown,
        /// with disk-full and file-in-use cases converted to their own exception types.
        /// </summary>
        private static async Task<string> DownloadAndValidateInstallerAsync(
            UpdateCheckResult result,
            CancellationToken cancellationToken,
            UpdateDownloadWindow? progressWindow = null)
        {
            progressWindow?.SetStatus("Preparando actualización", "Validando la información de descarga.", "Esto puede tardar unos segundos.", true);
            if (string.IsNullOrWhiteSpace(result.Sha256) || result.SizeBytes <= 0)
            {
                throw new InvalidOperationException("El manifiesto de actualización no contiene hash o tamaño válido.");
            }

            // The cache check runs before the lock, so an already valid installer is returned
            // without waiting behind a running download.
            if (TryResolvePreparedInstallerPath(result, out var preparedInstallerPath))
            {
                WriteUpdateAudit($"Instalador ya preparado en cache. LatestVersion={result.LatestVersion}; Path={preparedInstallerPath}; Decision=USE_CACHED_INSTALLER");
                progressWindow?.SetStatus("Actualización lista", "Ya había un instalador válido descargado.", "No fue necesario volver a descargarlo.", false, 100);
                return preparedInstallerPath!;
            }

            var updatesDir = GetUpdatesDirectory();
            Directory.CreateDirectory(updatesDir);

            // The destination name comes from the installer URL's last path segment, so builds
            // with the same file name replace the same destination. For example,
            // "…\Updates\Setup.exe" gets a partial named "…\Updates\Setup.exe.descarga-" followed
            // by 32 hex digits.
            var destination = BuildInstallerDestinationPath(result, updatesDir);
            // Cada descarga escribe a su propio archivo temporal: si dos compartieran el
            // mismo parcial, una borraría el que la otra está escribiendo.
            var temporaryPath = destination + PartialDownloadMarker + Guid.NewGuid().ToString("N");

            // Una sola descarga del instalador a la vez en este proceso: Descargar y el
            // bot en segundo plano conviven dentro de la misma sesión.
            await InstallerDownloadLock.WaitAsync(cancellationToken);
            try
            {
                // Parciales huérfanos de una descarga anterior que terminó de mala manera (el
                // archivo final, ése sí, NUNCA se borra acá: podría ser el instalador bueno que
                // el recupero salvó y todavía no se abrió).
                DeleteStalePartialDownloads(updatesDir);

                // Otro llamador pudo dejar listo el instalador mientras esperábamos el turno.
                if (TryResolvePreparedInstallerPath(result, out var alreadyPreparedPath))
                {
                    WriteUpdateAudit($"Instalador ya preparado por otra descarga. LatestVersion={result.LatestVersion}; Path={alreadyPreparedPath}; Decision=USE_CACHED_INSTALLER");
                    return alreadyPreparedPath!;
                }

                // The content key is added first and the test token second, so both end up in the
                // query; the audit line below masks only the token.
                var downloadUri = AddTestUpdatesToken(
                    AddInstallerContentKey(new Uri(result.InstallerUrl), result.Sha256),
                    result.BuildChannel);
                WriteUpdateAudit($"Inicio descarga instalador. LatestVersion={result.LatestVersion}; BuildChannel={result.BuildChannel}; Url={SanitizeUpdateUrl(downloadUri.ToString())}; ExpectedBytes={result.SizeBytes}; Sha256Present={!string.IsNullOrWhiteSpace(result.Sha256)}");

                // progressWindow is null for the background pass, which then copies without UI
                // updates.
                await DownloadToTemporaryFileAsync(downloadUri, temporaryPath, result.SizeBytes, progressWindow, cancellationToken);

                progressWindow?.SetStatus("Validando actualización", "Verificando que el instalador descargado sea correcto.", "Comprobando tamaño y firma de integridad.", true);
                // Validation runs on the partial file before it is moved, so the destination only
                // receives a verified installer.
                return await CompleteDownloadedInstallerAsync(temporaryPath, destination, result.SizeBytes, result.Sha256, updatesDir, result.LatestVersion);
            }
            catch (Exception ex)
            {
                WriteUpdateAudit($"Fallo descarga/validacion instalador. LatestVersion={result.LatestVersion}; Destination={destination}; Error={ex.Message}; Decision=DOWNLOAD_FAILED");

                // The partial is deleted on every failure, including cancellation; the destination
                // file is not deleted here.
                TryDeletePartialDownload(temporaryPath);

                // La que le sirve al usuario: "no se pudo completar" no explica en qué tiene
                // que actuar.
                var classified = ClassifyDownloadFailure(ex);
                if (classified is not null)
                {
                    // The classified exception keeps the original as InnerException, so the
                    // underlying IOException stays available in the log.
                    throw classified;
                }

                // Unclassified errors, including cancellation and TimeoutException, keep their
                // original type so the callers' specific catch blocks still match.
                throw;
            }
            finally
            {
                InstallerDownloadLock.Release();
            }
        }

        /// <summary>
        /// Streams the installer body into temporaryPath under three limits: the caller's token,
        /// the 30-minute total from InstallerTotalTimeout, and InstallerReadTimeout on each read
        /// inside CopyWithStallGuardAsync.
        /// </summary>
        private static async Task DownloadToTemporaryFileAsync(
            Uri installerUri,
            string temporaryPath,
            long manifestSizeBytes,
            UpdateDownloadWindow? progressWindow,
            CancellationToken cancellationToken)
        {
            // El botón Cancelar y el tope total disparan el mismo token: el helper solo
            // cancela por su tiempo de inactividad y traduce ese caso a TimeoutException.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(InstallerTotalTimeout);
            var ct = timeoutCts.Token;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, installerUri);
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk instead of buffered in memory.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                WriteUpdateAudit($"Respuesta descarga instalador. StatusCode={(int)response.StatusCode} {response.StatusCode}; ContentLength={response.Content.Headers.ContentLength?.ToString() ?? "null"}");
                response.EnsureSuccessStatusCode();

                // Content-Length is preferred over the manifest size for progress display only.
                // Acceptance still depends on the manifest size, checked later in
                // ValidateInstallerFile.
                var totalBytes = response.Content.Headers.ContentLength ?? manifestSizeBytes;
                var hasKnownSize = totalBytes > 0;

                // Mostrar el tamaño conocido desde el inicio evita la barra en 0 % indefinida.
                progressWindow?.SetStatus(
                    "Descargando actualización",
                    "Descargando el instalador de PRIRATO.",
                    hasKnownSize ? $"0% de {FormatBytes(totalBytes)}" : "Tamaño de descarga no disponible.",
                    !hasKnownSize,
                    hasKnownSize ? 0 : null);

                await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
                // File.Create truncates any file already at this path; the GUID suffix keeps each
                // download on its own file.
                await using var fileStream = File.Create(temporaryPath);
                if (progressWindow is not null)
                {
                    await CopyToWithProgressAsync(responseStream, fileStream, totalBytes, progressWindow, ct);
                }
                else
                {
                    // Background downloads get the same stall guard, only without a progress
                    // callback.
                    await CopyWithStallGuardAsync(responseStream, fileStream, InstallerReadTimeout, null, ct);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // El token vinculado se canceló sin que el usuario tocara Cancelar: es el
                // tope total, no el botón -> tiempo máximo excedido.
                throw new TimeoutException("La descarga del instalador no respondió dentro del tiempo permitido.");
            }
        }

        /// <summary>
        /// Copia el cuerpo de la respuesta al destino cortando si no llega nada
        /// durante <paramref name="readTimeout"/>. <c>HttpClient.Timeout</c> no cubre
        /// la lectura del cuerpo de una descarga leída por stream.
        /// </summary>
        internal static async Task CopyWithStallGuardAsync(
            Stream source,
            Stream target,
            TimeSpan readTimeout,
            Action<long>? onBytesCopied,
            CancellationToken cancellationToken)
        {
            // A 128 KiB buffer means a 100 MiB installer takes about 800 reads.
            var buffer = new byte[128 * 1024];
            long totalRead = 0;
            while (true)
            {
                // WaitAsync en vez de un CancellationTokenSource por lectura: la descarga
                // entera son miles de lecturas.
                int read;
                try
                {
                    // If a single read takes longer than readTimeout, WaitAsync throws
                    // TimeoutException. A cancelled token throws OperationCanceledException
                    // instead, which passes through untouched.
                    read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .AsTask()
                        .WaitAsync(readTimeout, cancellationToken);
                }
                catch (System.TimeoutException)
                {
                    // Rethrown with the limit in whole seconds, e.g. "60 s" for the default
                    // InstallerReadTimeout.
                    throw new System.TimeoutException($"No llegaron datos durante {readTimeout.TotalSeconds:0} s.");
                }

                // A zero-byte read marks the end of the stream. The copy has no length check of
                // its own; the size is validated later.
                if (read <= 0)
                {
                    break;
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                totalRead += read;
                // Reports the running total, not the size of this chunk.
                onBytesCopied?.Invoke(totalRead);
            }
        }

        /// <summary>Devuelve true cuando el error vino del espacio en disco, en cualquier nivel de InnerException.</summary>
        internal static bool IsDiskFull(Exception ex)
        {
            // Walks the whole InnerException chain, so a disk-full IOException wrapped inside
            // other exceptions still counts.
            for (var current = ex; current is not null; current = current.InnerException)
            {
                if (current is IOException io)
                {
                    const int ERROR_DISK_FULL = 0x70;
                    const int ERROR_HANDLE_DISK_FULL = 0x27;
                    // The low 16 bits of an HRESULT built from a Win32 error hold that error code;
                    // for example, HResult 0x80070070 masks to 0x70.
                    var code = io.HResult & 0xFFFF;
                    if (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Clasifica una excepción de descarga/validación en una versión tipada; null si no es de ese tipo.</summary>
        internal static Exception? ClassifyDownloadFailure(Exception ex)
        {
            // Exceptions that are already typed return null, so the caller rethrows them unchanged
            // rather than wrapping them twice.
            if (ex is UpdateInstallerInUseException or UpdateDiskFullException)
            {
                return null; // ya tipado, no se re-envuelve
            }

            // Disk-full is tested before EsDestinoOcupado because a disk-full error is also an
            // IOException and would otherwise be reported as a busy file.
            if (IsDiskFull(ex))
            {
                return new UpdateDiskFullException("No hay espacio suficiente en el disco para descargar el instalador.", ex);
            }

            // Any other IOException or UnauthorizedAccessException is reported as "file in use",
            // since EsDestinoOcupado matches both types in general.
            if (EsDestinoOcupado(ex))
            {
                return new UpdateInstallerInUseException("No se pudo escribir el instalador porque otro proceso lo tiene abierto.", ex);
            }

            return null;
        }

        /// <summary>
        /// Borra los parciales de descargas anteriores. Corre a demanda y bajo el lock de
        /// descarga para no llevarse por delante una descarga viva de este proceso.
        /// </summary>
        internal static int DeleteStalePartialDownloads(string updatesDir)
        {
            var eliminados = 0;
            try
            {
                if (!Directory.Exists(updatesDir))
                {
                    return 0;
                }

                // The pattern "*.descarga-*" matches only partial files; a finished installer name
                // has no marker and is never touched here.
                foreach (var path in Directory.GetFiles(updatesDir, "*" + PartialDownloadMarker + "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        File.Delete(path);
                        // Counts only files actually deleted; locked ones are skipped and left for
                        // the next download.
                        eliminados++;
                    }
                    catch
                    {
                        // Ocupado por otro proceso: mejor intentarlo en la próxima.
                    }
                }
            }
            catch
            {
                // Mejor esfuerzo: un Updates ilegible no debe impedir descargar.
            }

            return eliminados;
        }

        /// <summary>
        /// Valida el parcial ya descargado y lo deja en su sitio. Todo lo que comprueba
        /// INTEGRIDAD corre ANTES del Move: el destino final nunca recibe un instalador
        /// cuya integridad no pasó por esta validación.
        /// </summary>
        internal static async Task<string> CompleteDownloadedInstallerAsync(
            string temporaryPath,
            string destination,
            long sizeBytes,
            string sha256,
            string updatesDir,
            string version,
            Action<string>? audit = null,
            Func<string, InstallerSignatureInfo>? signatureInspector = null,
            TimeSpan? signatureCap = null)
        {
            audit ??= WriteUpdateAudit;

            // Throws InvalidOperationException on a size or hash mismatch. The partial then stays
            // in place, and the caller's catch deletes it.
            ValidateInstallerFile(temporaryPath, sizeBytes, sha256);

            // The returned path may be an existing destination that another holder left with valid
            // contents.
            var finalPath = await MoveInstallerIntoPlaceAsync(temporaryPath, destination, sizeBytes, sha256);

            // Solo bitácora: la firma digital del exe es diagnóstico de soporte, no un
            // criterio de aceptación. La aceptación la decide el hash validado arriba.
            await InstallerSignature.InspectAndLogAsync(finalPath, version, audit, signatureInspector, signatureCap);

            // Old installers are removed only after the new one is in place, so a failure before
            // this point keeps the previous files.
            CleanupOldInstallers(updatesDir, finalPath);
            audit($"Instalador validado OK. Destination={destination}; LatestVersion={version}; Decision=INSTALLER_READY");
            return finalPath;
        }

        /// <summary>
        /// Mueve la descarga al destino final reintentando unas veces: con el antivirus o
        /// la bitácora leyendo la carpeta, un único <c>File.Move(overwrite:true)</c>
        /// fallaba ante la primera "sharing violation". Si el destino ya quedó con el
        /// contenido válido, se acepta. Si otro proceso sigue teniendo el archivo, se
        /// clasifica como ocupado para que el mensaje oriente al usuario.
        /// </summary>
        internal static async Task<string> MoveInstallerIntoPlaceAsync(
            string temporaryPath,
            string destination,
            long expectedSizeBytes,
            string expectedSha256)
        {
            // Up to four attempts with 250 ms between them, about 750 ms of waiting in total
            // before the file is reported as in use.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Overwrite replaces an older installer of the same name. Exceptions that are
                    // not IOException or UnauthorizedAccessException, and disk-full errors, skip
                    // the retry filter and propagate at once.
                    File.Move(temporaryPath, destination, overwrite: true);
                    return destination;
                }
                catch (Exception ex) when (EsDestinoOcupado(ex) && !IsDiskFull(ex))
                {
                    // If the destination is held but already contains the expected bytes, that
                    // copy is accepted and the new partial deleted.
                    if (InstallerFileIsValid(destination, expectedSizeBytes, expectedSha256))
                    {
                        TryDeletePartialDownload(temporaryPath); // el destino ya tiene el contenido válido
                        return destination;
                    }

                    // After the fourth failure the busy file is reported as
                    // UpdateInstallerInUseException, which ClassifyDownloadFailure passes through
                    // unchanged.
                    if (attempt >= 4)
                    {
                        throw new UpdateInstallerInUseException(
                            "No se pudo reemplazar el instalador porque otro proceso lo tiene abierto.",
                            ex);
                    }

                    await Task.Delay(250);
                }
            }
        }

        /// <summary>
        /// Turns ValidateInstallerFile into a true/false answer; any read, size or hash failure
        /// gives false.
        /// </summary>
        internal static bool InstallerFileIsValid(string path, long expectedSizeBytes, string expectedSha256)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                ValidateInstallerFile(path, expectedSizeBytes, expectedSha256);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches every IOException, not only locked-file errors; callers rule out disk-full
        /// separately.
        /// </summary>
        internal static bool EsDestinoOcupado(Exception ex)
            => ex is IOException || ex is UnauthorizedAccessException;

        private static async Task CopyToWithProgressAsync(
            Stream source,
            Stream target,
            long expectedBytes,
            UpdateDownloadWindow? progressWindow,
            CancellationToken cancellationToken)
        {
            // Starting at DateTime.MinValue guarantees that the first chunk updates the UI.
            var lastUiUpdate = DateTime.MinValue;
            var hasKnownSize = expectedBytes > 0;

            await CopyWithStallGuardAsync(source, target, InstallerReadTimeout, totalRead =>
            {
                // Limitar a 6-7 actualizaciones por segundo evita saturar el Dispatcher y deja
                // menos trabajo pendiente durante el cierre de la aplicación.
                var now = DateTime.UtcNow;
                // Updates are skipped only within 150 ms of the previous one and only before the
                // expected size is reached, so the final chunk always reports its total.
                if ((now - lastUiUpdate).TotalMilliseconds < 150 && (!hasKnownSize || totalRead < expectedBytes))
                {
                    return;
                }

                lastUiUpdate = now;
                // Con tamaño desconocido (sin Content-Length) la barra queda
                // indeterminada en vez de calcular 100*total/0.
                var percentage = hasKnownSize ? totalRead * 100.0 / expectedBytes : (double?)null;
                // Math.Min caps the text at 100% if the server sends more bytes than expected; the
                // percentage value passed to the window is not capped.
                var detail = hasKnownSize
                    ? $"{Math.Min(100, percentage ?? 0):0}% de {FormatBytes(expectedBytes)}"
                    : $"{FormatBytes(totalRead)} descargados";
                progressWindow?.SetStatus("Descargando actualización", "Descargando el instalador de PRIRATO.", detail, !hasKnownSize, percentage);
            }, cancellationToken);
        }

        /// <summary>
        /// Elimina instaladores viejos de PRIRATO en la carpeta Updates, conservando el actual.
        /// </summary>
        private static void CleanupOldInstallers(string updatesDir, string keepPath)
        {
            try
            {
                string[] files;
                try
                {
                    // Every .exe in the folder is a candidate, not only installers downloaded
                    // here; only the kept file survives.
                    files = Directory.GetFiles(updatesDir, "*.exe", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    return;
                }

                var keepName = Path.GetFileName(keepPath);
                var deleted = new List<string>();

                foreach (var file in files)
                {
                    // Both the full path and the file name are compared, so the kept file is
                    // spared even if keepPath is written differently from the enumerated path.
                    if (string.Equals(file, keepPath, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(file), keepName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                        deleted.Add(Path.GetFileName(file));
                    }
                    catch
                    {
                        // File may be in use or locked; skip it silently.
                    }
                }

                if (deleted.Count > 0)
                {
                    AppLog.Info(
                        "Actualizaciones",
                        "DownloadInstaller",
                        $"Se eliminaron {deleted.Count} instaladores viejos de la carpeta Updates.",
                        "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Carpeta"] = updatesDir,
                            ["ArchivoConservado"] = keepName,
                            ["Eliminados"] = string.Join("; ", deleted)
                        });
                }
            }
            catch
            {
                // Cleanup is best-effort; never fail the download flow because of it.
            }
        }

        /// <summary>
        /// Deletes any file at path, not only partials. Failures are logged and swallowed, so
        /// cleanup never replaces the original error.
        /// </summary>
        private static void TryDeletePartialDownload(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Actualizaciones", "DownloadInstaller", "No se pudo borrar la descarga parcial: " + ex.Message, resultado: "LIMPIEZA_FALLIDA");
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is GB. For example, 1023 gives
        /// "1023 B", 1536 gives "1.5 KB" and 5,368,709,120 gives "5.0 GB", with the decimal
        /// separator of the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = new[] { "B", "KB", "MB", "GB" };

            double value = bytes;
            int unitIndex = 0;

            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            return unitIndex == 0
                ? $"{value:0} {units[unitIndex]}"
                : $"{value:0.0} {units[unitIndex]}";
        }

        /// <summary>
        /// Shows the URL exactly as the manifest gave it, without the content key or test token
        /// that were added to the download URL.
        /// </summary>
        private static void ShowDownloadFailure(string downloadUri)
        {
            var message = new StringBuilder()
                .AppendLine("No se pudo abrir el instalador automáticamente.")
                .AppendLine()
                .AppendLine("Podés intentar abrir el siguiente enlace desde tu navegador:")
                .AppendLine()
                .Append(downloadUri);

            CustomMessageBox.Show(
                message.ToString(),
                "Error al iniciar la descarga",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }

        /// <summary>
        /// Fetches the manifest, then the signature, both with a cache-busting timestamp and, on
        /// Test, the token. The manifest is required. A signature that returns 4xx arrives as null
        /// and is passed to verification as such.
        /// </summary>
        private static async Task<UpdateManifest> GetManifestAsync(string manifestUrl, string buildChannel, ManifestSource source)
        {
            var requestUri = AddTestUpdatesToken(BuildNoCacheUri(manifestUrl), buildChannel);
            // The .sig suffix is added to the bare manifest URL before the no-cache query, so the
            // signature path mirrors the manifest path.
            var signatureUri = AddTestUpdatesToken(BuildNoCacheUri(BuildSignatureUrl(manifestUrl)), buildChannel);
            source.Audit($"Request manifiesto. BuildChannel={buildChannel}; Url={SanitizeUpdateUrl(requestUri.ToString())}; TestTokenConfigured={IsTestUpdatesTokenConfigured()}");

            var manifestBytes = await source.Download(requestUri, false, MaxManifestBytes);
            if (manifestBytes is null)
            {
                throw new InvalidOperationException("El servidor no devolvió el manifiesto.");
            }

            // Checked again here because a replaced Download delegate may not enforce the limit
            // itself.
            EnsureWithinLimit(manifestBytes.Length, MaxManifestBytes, "El manifiesto");

            source.Audit("Request firma del manifiesto. Url=" + SanitizeUpdateUrl(signatureUri.ToString()));
            var signatureBytes = await source.Download(signatureUri, true, MaxSignatureBytes);
            if (signatureBytes is not null)
            {
                EnsureWithinLimit(signatureBytes.Length, MaxSignatureBytes, "La firma del manifiesto");
            }

            var signatureText = signatureBytes is null ? null : DecodeSignatureText(signatureBytes);
            // Pinned keys and audit come from the source, so a caller can verify against its own
            // keys.
            return ReadVerifiedManifest(manifestBytes, signatureText, buildChannel, source.PinnedKeys, source.Audit);
        }

        /// <summary>
        /// Signature verification runs on the raw bytes before any JSON parsing, so an unverified
        /// body is never interpreted. After that, the manifest's channel must equal the build
        /// channel, ignoring case; a missing channel also fails.
        /// </summary>
        internal static UpdateManifest ReadVerifiedManifest(
            byte[] manifestBytes,
            string? signatureText,
            string buildChannel,
            IReadOnlyList<string> pinnedKeys,
            Action<string> audit)
        {
            var verification = UpdateManifestTrust.Verify(manifestBytes, signatureText, pinnedKeys);
            if (!verification.Trusted)
            {
                throw new UpdateManifestUntrustedException(verification.Code);
            }

            audit("Firma del manifiesto verificada. Decision=MANIFEST_SIGNATURE_OK");

            // A leading BOM is stripped only for parsing; verification above was done on the bytes
            // including it.
            var manifestJson = Encoding.UTF8.GetString(manifestBytes).TrimStart('\uFEFF');
            using var document = JsonDocument.Parse(manifestJson);
            var root = document.RootElement;

            var manifestChannel = GetString(root, "channel");
            if (!string.Equals(manifestChannel, buildChannel, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateManifestUntrustedException(ChannelMismatchReason);
            }

            return new UpdateManifest(
                Version: GetString(root, "version") ?? "0.0.0.0",
                Channel: manifestChannel!,
                InstallerUrl: GetString(root, "installerUrl") ?? GetString(root, "downloadUrl") ?? GetString(root, "url") ?? string.Empty,
                Sha256: GetString(root, "sha256") ?? string.Empty,
                SizeBytes: GetLong(root, "sizeBytes") ?? GetLong(root, "size") ?? 0,
                PublishedAt: GetString(root, "publishedAt") ?? string.Empty,
                ReleaseNotesUrl: GetString(root, "releaseNotesUrl") ?? string.Empty,
                RequiredInstallerChannel: GetString(root, "requiredInstallerChannel") ?? string.Empty);
        }

        /// <summary>
        /// La firma se publica al lado del manifiesto como <c>&lt;manifest&gt;.sig</c>: mismo
        /// query string anti-caché, así que basta con agregar el sufijo al path.
        /// </summary>
        internal static string BuildSignatureUrl(string manifestUrl)
        {
            // Example: the path "/stable/latest.json" becomes "/stable/latest.json.sig", and any
            // existing query is kept.
            var builder = new UriBuilder(manifestUrl);
            builder.Path = builder.Path + ".sig";
            return builder.Uri.ToString();
        }

        /// <summary>
        /// La firma se publica como texto ASCII, pero igual se quita un BOM UTF-8 si el
        /// editor del pipeline agrega uno: si no, el Base64 quedaría precedido de U+FEFF.
        /// </summary>
        internal static string DecodeSignatureText(byte[] bytes)
            => Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

        /// <summary>
        /// Throws HttpRequestException so that over-size bodies take the network-error branch of
        /// GetUpdateInfoAsync. With a 65,536 limit, 65,537 bytes fail and exactly 65,536 pass.
        /// </summary>
        private static void EnsureWithinLimit(long length, int maxBytes, string what)
        {
            if (length > maxBytes)
            {
                throw new HttpRequestException($"{what} supera el tamaño máximo permitido ({maxBytes} bytes).");
            }
        }

        /// <summary>
        /// The default ManifestSource.Download, using the shared client and auditing to the app
        /// log.
        /// </summary>
        private static Task<byte[]?> DownloadManifestBytesAsync(Uri requestUri, bool optional, int maxBytes)
            => DownloadBoundedAsync(httpClient, requestUri, optional, maxBytes, WriteUpdateAudit);

        /// <summary>
        /// Descarga <paramref name="requestUri"/> cortando la lectura al superar
        /// <paramref name="maxBytes"/>, por Content-Length y mientras se lee. Con
        /// <paramref name="optional"/> el 4xx devuelve null en vez de lanzar.
        /// </summary>
        internal static async Task<byte[]?> DownloadBoundedAsync(
            HttpClient client,
            Uri requestUri,
            bool optional,
            int maxBytes,
            Action<string> audit)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
            request.Headers.Pragma.ParseAdd("no-cache");

            // One 90-second budget covers headers and body together. Its cancellation surfaces as
            // OperationCanceledException, which GetUpdateInfoAsync logs as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            audit($"Respuesta {(optional ? "firma del manifiesto" : "manifiesto")}. StatusCode={(int)response.StatusCode} {response.StatusCode}; Url={SanitizeUpdateUrl(requestUri.ToString())}");

            // Only optional requests get the 4xx pass. A 5xx, or any error status for the
            // manifest, throws in EnsureSuccessStatusCode.
            if (optional && (int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            // A missing Content-Length counts as zero and passes, leaving the read loop below as
            // the only guard.
            EnsureWithinLimit(response.Content.Headers.ContentLength ?? 0, maxBytes, "La respuesta");

            await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await body.ReadAsync(chunk, timeout.Token)) > 0)
            {
                // El tope se controla mientras se lee: con Content-Length ausente el control
                // de arriba no alcanza y el cuerpo crecería sin límite hasta agotar memoria.
                EnsureWithinLimit(buffer.Length + read, maxBytes, "La respuesta");
                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Adds prirato_test_token to the query on the Test channel when the environment variable
        /// is set. Stable URIs, or a missing token, return the URI unchanged.
        /// </summary>
        private static Uri AddTestUpdatesToken(Uri uri, string buildChannel)
        {
            if (!string.Equals(buildChannel, "Test", StringComparison.OrdinalIgnoreCase))
            {
                return uri;
            }

            var token = Environment.GetEnvironmentVariable(TestUpdatesTokenEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(token))
            {
                WriteUpdateAudit($"Canal Test sin {TestUpdatesTokenEnvironmentVariable}. El servidor probablemente respondera 403.");
                return uri;
            }

            var builder = new UriBuilder(uri);
            var existingQuery = builder.Query.TrimStart('?');
            var tokenQuery = "prirato_test_token=" + WebUtility.UrlEncode(token);
            // Existing parameters are kept: "?_=123" becomes "_=123&prirato_test_token=…", with
            // the token URL-encoded.
            builder.Query = string.IsNullOrWhiteSpace(existingQuery)
                ? tokenQuery
                : $"{existingQuery}&{tokenQuery}";
            return builder.Uri;
        }

        private static bool IsTestUpdatesTokenConfigured()
            => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TestUpdatesTokenEnvironmentVariable));

        /// <summary>
        /// URLs are passed through here before they are logged, so the test token is not written in
        /// clear text.
        /// </summary>
        private static string SanitizeUpdateUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            try
            {
                var builder = new UriBuilder(url);
                // Enmascara el token de prueba en cada parámetro del query.
                if (!string.IsNullOrWhiteSpace(builder.Query))
                {
                    var parameters = builder.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Matching is by parameter-name prefix, ignoring case. Other parameters,
                        // such as the no-cache stamp, stay visible.
                        if (parameters[i].StartsWith("prirato_test_token=", StringComparison.OrdinalIgnoreCase))
                        {
                            parameters[i] = "prirato_test_token=***";
                        }
                    }

                    builder.Query = string.Join("&", parameters);
                }

                return builder.Uri.ToString();
            }
            catch
            {
                // If the URL cannot be parsed, the raw token text is replaced wherever it occurs.
                // With no token configured, the URL is returned as is.
                var token = Environment.GetEnvironmentVariable(TestUpdatesTokenEnvironmentVariable);
                return string.IsNullOrEmpty(token) ? url : url.Replace(token, "***", StringComparison.Ordinal);
            }
        }

        private static void WriteUpdateAudit(string message)
        {
            // Cualquier rama del chequeo de actualizaciones debe terminar en la bitácora, no en consola.
            AppLog.Info("Actualizaciones", "AuditoriaUpdate", message, resultado: "AUDIT");
        }

        /// <summary>
        /// Appends "v=" plus the first 16 hex characters of the hash, lowercased; a hash starting
        /// "ABCDEF0123456789" yields "v=abcdef0123456789". Hashes shorter than 16 characters, or
        /// containing non-hex characters, leave the URI unchanged.
        /// </summary>
        internal static Uri AddInstallerContentKey(Uri installerUri, string sha256)
        {
            var content = (sha256 ?? string.Empty).Trim();
            if (content.Length < 16 || !content.All(Uri.IsHexDigit))
            {
                return installerUri;
            }

            // El nombre del exe no cambia entre builds: sin esta marca de contenido un
            // edge intermedio (o la caché HTTP del runtime) puede entregar el instalador
            // VIEJO detrás de un latest.json nuevo y la validación del SHA falla. Una URL
            // distinta por hash evita esa caché.
            var pair = "v=" + content.Substring(0, 16).ToLowerInvariant();
            var builder = new UriBuilder(installerUri);
            builder.Query = string.IsNullOrWhiteSpace(builder.Query)
                ? pair
                : builder.Query.TrimStart('?') + "&" + pair;
            return builder.Uri;
        }

        /// <summary>
        /// Appends "_=" with the current Unix time in milliseconds, giving each request a distinct
        /// URL.
        /// </summary>
        private static Uri BuildNoCacheUri(string manifestUrl)
        {
            var builder = new UriBuilder(manifestUrl);
            var noCacheQuery = $"_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            builder.Query = string.IsNullOrWhiteSpace(builder.Query)
                ? noCacheQuery
                : builder.Query.TrimStart('?') + "&" + noCacheQuery;

            return builder.Uri;
        }

        /// <summary>
        /// Returns null for a missing property or a non-string value; "version": 2, for example, is
        /// treated as absent.
        /// </summary>
        private static string? GetString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var element))
            {
                return null;
            }

            if (element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return element.GetString();
        }

        /// <summary>
        /// Accepts a JSON integer or a numeric string: 1234 and "1234" both give 1234. Values such
        /// as 12.5, "abc" or one beyond long range give null.
        /// </summary>
        private static long? GetLong(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var element))
            {
                return null;
            }

            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number))
            {
                return number;
            }

            if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), out number))
            {
                return number;
            }

            return null;
        }

        /// <summary>
        /// Reads the whole file and returns 64 lowercase hex characters, compared to the manifest
        /// hash ignoring case.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// The folder lives under the writable local app-data root chosen by
        /// InstallerLaunchPathHelper; DownloadAndValidateInstallerAsync creates it on demand.
        /// </summary>
        internal static string GetUpdatesDirectory()
        {
            var baseDir = InstallerLaunchPathHelper.GetWritableLocalAppDataRoot();
            var updatesDir = Path.Combine(baseDir, "JalraFen", "PRIRATO", "Updates");
            return updatesDir;
        }

        /// <summary>
        /// A URL ending in "/" gives an empty file name. The fallback name then uses the version
        /// without a leading "v"; for example, "v3.2.0" yields a name ending "-3.2.0.exe".
        /// </summary>
        private static string BuildInstallerDestinationPath(UpdateCheckResult result, string updatesDir)
        {
            var installerUri = new Uri(result.InstallerUrl);
            var fileName = Path.GetFileName(installerUri.LocalPath);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"PRIRATO-Setup-{NormalizeVersion(result.LatestVersion)}.exe";
            }

            return Path.Combine(updatesDir, fileName);
        }

        private static void ValidateInstallerFile(string path, UpdateCheckResult result)
            => ValidateInstallerFile(path, result.SizeBytes, result.Sha256);

        /// <summary>
        /// Size is checked before hashing, so a truncated download fails without the file being
        /// read. FileInfo.Length throws FileNotFoundException for a missing file, which callers
        /// treat as invalid.
        /// </summary>
        internal static void ValidateInstallerFile(string path, long expectedSizeBytes, string expectedSha256)
        {
            var fileInfo = new FileInfo(path);

            if (fileInfo.Length != expectedSizeBytes)
            {
                throw new InvalidOperationException($"Tamaño inesperado. Esperado={expectedSizeBytes}, real={fileInfo.Length}.");
            }

            var actualSha256 = ComputeSha256(path);
            if (!actualSha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("El hash SHA256 del instalador no coincide con el manifiesto.");
            }
        }

        private static void ShowUpdateError(string message)
        {
            CustomMessageBox.Show(
                message,
                "Actualizaciones",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Any override or build value other than "Test", ignoring case, maps to "Stable", so the
        /// result is always one of the two.
        /// </summary>
        public static string GetBuildUpdateChannel()
        {
            var channel = GetRuntimeUpdateChannelOverride() ?? GetBuildMetadata("PriratoUpdateChannel", "Stable");
            return string.Equals(channel, "Test", StringComparison.OrdinalIgnoreCase)
                ? "Test"
                : "Stable";
        }

        /// <summary>
        /// Override order: environment variable, then AppContext data, then the package installer
        /// URI. An invalid value at one level falls through to the next.
        /// </summary>
        private static string? GetRuntimeUpdateChannelOverride()
        {
            var environmentChannel = Environment.GetEnvironmentVariable("PRIRATO_UPDATE_CHANNEL");
            if (IsValidUpdateChannel(environmentChannel))
            {
                return environmentChannel;
            }

            var appDomainChannel = AppContext.GetData("PRIRATO_UPDATE_CHANNEL") as string;
            if (IsValidUpdateChannel(appDomainChannel))
            {
                return appDomainChannel;
            }

            var appInstallerChannel = GetAppInstallerChannelOverride();
            if (IsValidUpdateChannel(appInstallerChannel))
            {
                return appInstallerChannel;
            }

            return null;
        }

        /// <summary>
        /// The Test channel is chosen when the package's installer URI contains one of the listed
        /// test locations. Any other URI, or none, gives no override.
        /// </summary>
        private static string? GetAppInstallerChannelOverride()
        {
            try
            {
                var appInstallerUri = GetAppInstallerUri();
                if (appInstallerUri is null)
                {
                    return null;
                }

                var uri = appInstallerUri.ToString();
                if (uri.Contains("ixlevan.github.io/1125", StringComparison.OrdinalIgnoreCase) ||
                    uri.Contains("github.com/ixlevan/1125", StringComparison.OrdinalIgnoreCase) ||
                    uri.Contains("raw.githubusercontent.com/ixlevan/1125", StringComparison.OrdinalIgnoreCase) ||
                    uri.Contains("updates.example/test/", StringComparison.OrdinalIgnoreCase))
                {
                    return "Test";
                }
            }
            catch
            {
                // Package.Current is unavailable outside packaged contexts.
            }

            return null;
        }

        /// <summary>
        /// Reflection keeps this code running when the WinRT Package type is absent; a missing type
        /// or Package.Current gives null, and a throwing call is caught by the caller.
        /// </summary>
        private static Uri? GetAppInstallerUri()
        {
            var packageType = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime");
            var current = packageType?.GetProperty("Current")?.GetValue(null);
            if (current is null)
            {
                return null;
            }

            var appInstallerInfo = current.GetType().GetMethod("GetAppInstallerInfo", Type.EmptyTypes)?.Invoke(current, null);
            return appInstallerInfo?.GetType().GetProperty("Uri")?.GetValue(appInstallerInfo) as Uri;
        }

        private static bool IsValidUpdateChannel(string? channel)
            => string.Equals(channel, "Test", StringComparison.OrdinalIgnoreCase)
               || string.Equals(channel, "Stable", StringComparison.OrdinalIgnoreCase);

        public static string GetManifestUrl()
        {
            return GetManifestUrl(GetBuildUpdateChannel());
        }

        /// <summary>
        /// Per channel, a valid absolute http or https environment override comes first, then
        /// assembly metadata, then the built-in default.
        /// </summary>
        private static string GetManifestUrl(string buildChannel)
        {
            if (string.Equals(buildChannel, "Test", StringComparison.OrdinalIgnoreCase))
            {
                return GetRuntimeUrlOverride("PRIRATO_TEST_MANIFEST_URL")
                    ?? GetBuildMetadata("PriratoTestManifestUrl", "https://updates.example/test/latest.json");
            }

            return GetRuntimeUrlOverride("PRIRATO_STABLE_MANIFEST_URL")
                ?? GetBuildMetadata("PriratoStableManifestUrl", "https://updates.example/stable/latest.json");
        }

        /// <summary>
        /// Looks up AssemblyMetadata entries of this assembly by exact key. A missing, blank or
        /// unreadable value gives fallback.
        /// </summary>
        private static string GetBuildMetadata(string key, string fallback)
        {
            try
            {
                var value = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
                    ?.Value;

                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Values that are not absolute URLs, or whose scheme is not http or https, are ignored; a
        /// file: path, for example, gives null.
        /// </summary>
        private static string? GetRuntimeUrlOverride(string variableName)
        {
            var value = Environment.GetEnvironmentVariable(variableName);
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? value
                : null;
        }

        // Versión del paquete si la app corre empaquetada; si no, o si alguna propiedad
        // falta, termina siempre en la versión del assembly.
        public static string GetCurrentVersion()
        {
            var packageType = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime");
            if (packageType is not null)
            {
                try
                {
                    var current = packageType.GetProperty("Current")?.GetValue(null);
                    if (current is not null)
                    {
                        var packageId = current.GetType().GetProperty("Id")?.GetValue(current);
                        if (packageId is not null)
                        {
                            var version = packageId.GetType().GetProperty("Version")?.GetValue(packageId);
                            if (version is not null)
                            {
                                // Any version part that is missing or not a ushort becomes 0
                                // instead of failing the lookup.
                                ushort major = version.GetType().GetProperty("Major")?.GetValue(version) is ushort m ? m : (ushort)0;
                                ushort minor = version.GetType().GetProperty("Minor")?.GetValue(version) is ushort mi ? mi : (ushort)0;
                                ushort build = version.GetType().GetProperty("Build")?.GetValue(version) is ushort b ? b : (ushort)0;
                                ushort revision = version.GetType().GetProperty("Revision")?.GetValue(version) is ushort r ? r : (ushort)0;
                                return $"{major}.{minor}.{build}.{revision}";
                            }
                        }
                    }
                }
                catch
                {
                    // Si no está disponible el contexto de Package, devolvemos la versión del ensamblado.
                }
            }

            return GetAssemblyVersion();
        }

        /// <summary>
        /// True when the WinRT package has a current instance or, failing that, when the executable
        /// path contains \WindowsApps\.
        /// </summary>
        public static bool IsRunningFromAppInstaller()
        {
            try
            {
                var packageType = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime");
                if (packageType is null)
                {
                    return IsPackagedPathHeuristic();
                }

                var currentProperty = packageType.GetProperty("Current");
                var currentValue = currentProperty?.GetValue(null);
                return currentValue is not null || IsPackagedPathHeuristic();
            }
            catch
            {
                return IsPackagedPathHeuristic();
            }
        }

        /// <summary>
        /// Uses Environment.ProcessPath first, then the main module's file name. Any error means
        /// "not packaged".
        /// </summary>
        private static bool IsPackagedPathHeuristic()
        {
            try
            {
                var processPath = Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? string.Empty;

                return !string.IsNullOrWhiteSpace(processPath)
                       && processPath.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsRunningFromInnoSetup()
        {
            try
            {
                var processPath = Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? string.Empty;

                // The Programs\PRIRATO path or a marker file containing InnoSetup identifies an
                // Inno installation; read errors count as not Inno.
                if (!string.IsNullOrWhiteSpace(processPath)
                    && processPath.IndexOf("\\Programs\\PRIRATO\\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                var markerPath = Path.Combine(AppContext.BaseDirectory, InstallerChannelMarkerFile);
                if (File.Exists(markerPath))
                {
                    var content = File.ReadAllText(markerPath);
                    return content.IndexOf("InnoSetup", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Order matters: a packaged install is reported as AppInstaller even if it would also
        /// match the Inno checks.
        /// </summary>
        public static InstallationChannel GetInstallationChannel()
        {
            if (IsRunningFromAppInstaller())
            {
                return InstallationChannel.AppInstaller;
            }

            if (IsRunningFromInnoSetup())
            {
                return InstallationChannel.InnoSetup;
            }

            return InstallationChannel.StandaloneExe;
        }

        /// <summary>
        /// Indica si la instalación actual soporta actualizaciones automáticas en segundo plano.
        /// Standalone EXE (per-user), AppInstaller (MSIX) e Inno reciben actualizaciones automáticas.
        /// </summary>
        public static bool UsesAutomaticBackgroundUpdates() => true;

        public static string GetAssemblyVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Only strictly newer counts. "v2.1" against "2.0.9" is true, and "2.1" against "2.1" is
        /// false. "2.1.0" against "2.1" is true, because new Version("2.1") leaves Build undefined,
        /// which compares below 0. An unparseable side gives false.
        /// </summary>
        private static bool IsVersionNewer(string latest, string current)
        {
            try
            {
                var latestVersion = new Version(NormalizeVersion(latest));
                var currentVersion = new Version(NormalizeVersion(current));
                return latestVersion.CompareTo(currentVersion) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts "InnoSetup" or "Inno" in any case. Callers pass a non-null string, turning null
        /// into empty first.
        /// </summary>
        private static bool IsInnoRequired(string requiredInstallerChannel)
        {
            return requiredInstallerChannel.Equals("InnoSetup", StringComparison.OrdinalIgnoreCase)
                   || requiredInstallerChannel.Equals("Inno", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return "0.0.0.0";
            }

            version = version.Trim();
            if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                version = version[1..];
            }

            return version;
        }

        /// <summary>
        /// Corrupt JSON yields null without clearing the setting. A parsed state without
        /// ManifestVerified is discarded by RequireVerifiedManifest.
        /// </summary>
        private static UpdatePreparedState? LoadPreparedUpdateState()
        {
            var json = Settings.Default.PreparedUpdateStateJson;
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            UpdatePreparedState? state;
            try
            {
                state = JsonSerializer.Deserialize<UpdatePreparedState>(json, PreparedUpdateJsonOptions);
            }
            catch
            {
                return null;
            }

            return RequireVerifiedManifest(state, GetUpdatesDirectory(), WriteUpdateAudit, ClearPreparedUpdateState);
        }

        /// <summary>
        /// Estado preparado por el bot en una versión anterior a la firma del manifiesto: su
        /// URL/sha/tamaño pudieron provenir de un manifiesto no verificado, así que queda
        /// descartado (y se borra el instalador si está dentro de Updates). El próximo ciclo
        /// vuelve a descargar y preparar desde cero, verificado.
        /// Solo se borra un archivo dentro de <paramref name="updatesDirectory"/>: nunca uno
        /// arbitrario elegido por un estado viejo.
        /// </summary>
        internal static UpdatePreparedState? RequireVerifiedManifest(
            UpdatePreparedState? state,
            string updatesDirectory,
            Action<string>? audit,
            Action clearState)
        {
            if (state is null || state.ManifestVerified)
            {
                return state;
            }

            audit?.Invoke(
                $"Instalador preparado sin manifiesto verificado (estado de una versión anterior a la firma del manifiesto): se descarta y se vuelve a descargar. " +
                $"LatestVersion={state.LatestVersion}; Path={state.InstallerPath}; Decision=DISCARD_UNVERIFIED_PREPARED");

            // Deletion is limited to files inside the Updates folder, so a path from old settings
            // pointing elsewhere is left alone.
            if (IsInsideDirectory(updatesDirectory, state.InstallerPath))
            {
                TryDeletePartialDownload(state.InstallerPath);
            }

            try
            {
                clearState();
            }
            catch
            {
                // Si no se puede guardar la configuración, simplemente no prepara nada este ciclo.
            }

            return null;
        }

        /// <summary>
        /// The separator added to the directory prevents prefix matches on sibling folders.
        /// "…\Updates" does not contain "…\UpdatesOld\a.exe", while "…\Updates\a.exe" matches.
        /// GetFullPath resolves parts such as ".." first.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string? path)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the state as JSON in the user settings, the only place the prepared state is kept,
        /// and then saves those settings.
        /// </summary>
        private static void SavePreparedUpdateState(UpdatePreparedState state)
        {
            Settings.Default.PreparedUpdateStateJson = JsonSerializer.Serialize(state, PreparedUpdateJsonOptions);
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        /// <summary>
        /// A reusable installer can come from the persisted state or, failing that, from the
        /// expected destination file. A destination that fails validation is deleted, except on
        /// IOException, when another process may be holding it.
        /// </summary>
        private static bool TryResolvePreparedInstallerPath(UpdateCheckResult result, out string? path)
        {
            path = null;

            var state = LoadPreparedUpdateState();
            if (state is not null && ValidatePreparedUpdateState(state, result, out var validPath))
            {
                path = validPath;
                return true;
            }

            var destination = BuildInstallerDestinationPath(result, GetUpdatesDirectory());
            if (File.Exists(destination))
            {
                try
                {
                    ValidateInstallerFile(destination, result);
                    path = destination;
                    return true;
                }
                catch (IOException)
                {
                    // El archivo existe pero está bloqueado por otro proceso.
                    // No lo borramos: podría estar siendo usado por el instalador.
                }
                catch
                {
                    TryDeletePartialDownload(destination);
                }
            }

            return false;
        }

        /// <summary>
        /// Valid only when every check passes: state fields present and verified; the same version
        /// as result when result names one; the file present; the same hash and size as result; and
        /// the file's own size and SHA-256 matching. Any exception counts as invalid.
        /// </summary>
        internal static bool ValidatePreparedUpdateState(UpdatePreparedState state, UpdateCheckResult result, out string? validPath)
        {
            validPath = null;

            if (state is null
                // Solo confiamos en el estado preparado si vino de un manifiesto firmado: así
                // queda acreditado que la URL/sha del instalador vienen de la fuente de
                // confianza, no de un manifiesto que los atacantes hayan podido falsificar.
                || !state.ManifestVerified
                || string.IsNullOrWhiteSpace(state.LatestVersion)
                || string.IsNullOrWhiteSpace(state.InstallerPath)
                || string.IsNullOrWhiteSpace(state.Sha256)
                || state.SizeBytes <= 0)
            {
                return false;
            }

            // An empty result version skips this match. The synthetic result built by
            // GetPreparedUpdateInfo always carries the state's own version.
            if (!string.IsNullOrWhiteSpace(result.LatestVersion)
                && !string.Equals(state.LatestVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!File.Exists(state.InstallerPath))
            {
                return false;
            }

            try
            {
                if (!string.Equals(state.Sha256, result.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (state.SizeBytes != result.SizeBytes)
                {
                    return false;
                }

                ValidateInstallerFile(state.InstallerPath, result);
                validPath = state.InstallerPath;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule as RequiresInnoBridgeFromState, applied to a state that is already loaded.
        /// </summary>
        private static bool RequiresInnoBridgeFromPreparedState(UpdatePreparedState state)
        {
            if (GetInstallationChannel() == InstallationChannel.InnoSetup)
            {
                return false;
            }

            return IsInnoRequired(state.RequiredInstallerChannel ?? string.Empty);
        }

        private static PreparedUpdateInfo CreatePreparedUpdateInfo(UpdatePreparedState state, string currentVersion, string installerPath)
        {
            return new PreparedUpdateInfo(
                currentVersion,
                state.LatestVersion ?? "0.0.0.0",
                installerPath,
                state.InstallerUrl ?? string.Empty,
                state.ReleaseNotesUrl ?? string.Empty,
                state.PublishedAt ?? string.Empty,
                state.LastReadyNoticeUtc,
                state.Sha256);
        }

        /// <summary>
        /// Shape persisted as JSON in Settings.Default.PreparedUpdateStateJson. Timestamps are UTC
        /// round-trip ("O") strings. JSON without the ManifestVerified key deserializes it as
        /// false, and such states are discarded on load.
        /// </summary>
        internal sealed class UpdatePreparedState
        {
            public string? LatestVersion { get; set; }
            public string? InstallerPath { get; set; }
            public string? InstallerUrl { get; set; }
            public string? Sha256 { get; set; }
            public long SizeBytes { get; set; }
            public string? ReleaseNotesUrl { get; set; }
            public string? PublishedAt { get; set; }
            public string? RequiredInstallerChannel { get; set; }
            public string? BuildChannel { get; set; }
            public string? DownloadedAtUtc { get; set; }
            public string? LastBackgroundCheckUtc { get; set; }
            public string? LastReadyNoticeUtc { get; set; }
            public bool ManifestVerified { get; set; }
        }

        /// <summary>
        /// How the running copy was installed, as detected by GetInstallationChannel. Within this
        /// class only InnoSetup changes behaviour, by turning off the Inno bridge.
        /// </summary>
        public enum InstallationChannel
        {
            AppInstaller,
            StandaloneExe,
            InnoSetup
        }
    }
}
