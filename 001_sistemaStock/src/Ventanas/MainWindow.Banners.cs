/*
 * Drives the main window's status banners and how much of the window stays usable. It builds the
 * cloud-offline banner text from a snapshot, shows and dismisses the ARCA health banner, and shows
 * or hides the local database connection banner as connection events arrive. It turns limited mode
 * on or off, reacts to version-compatibility changes, resets cached views when the active branch
 * changes, and reloads the sidebar logo. Handlers raised by monitors or the app are passed to the
 * Dispatcher before they touch controls. These parts share several fields:
 * `_cloudOfflineSnapshot`, `_bannerSinConexionVisible`, `_compatibilityLimited`,
 * `_lastCompatibilityNoticeKey` and `_sidebarLogoRevision`.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses whether the cloud-offline banner is visible, and fills its title, body, counters
        /// and detail button from the snapshot.
        /// </summary>
        private void ApplyCloudOfflineSnapshot(CloudOfflineSnapshot? snapshot)
        {
            // The snapshot is stored before the control check, so it is kept even if the banner
            // controls do not exist yet. The connection handlers fall back to this field when the
            // runtime has no snapshot.
            _cloudOfflineSnapshot = snapshot;
            // If any of the six banner controls is missing, the method returns without changing
            // visibility. `SetCloudOfflineBannerVisible` relies on this check.
            if (bdCloudOfflineBanner == null || txtCloudOfflineBannerTitle == null || txtCloudOfflineBannerBody == null
                || txtCloudOfflineBannerPending == null || txtCloudOfflineBannerAfip == null || btnCloudOfflineVerDetalle == null)
            {
                return;
            }

            if (!IsCloudOfflineUiActive || snapshot == null || !snapshot.Enabled)
            {
                SetCloudOfflineBannerVisible(false);
                return;
            }

            // A non-blank `LastError` counts as pending work even when every counter is zero.
            bool hayPendientes = snapshot.PendingCommands > 0 || snapshot.BlockedCommands > 0 || snapshot.PendingAfip > 0
                || !string.IsNullOrWhiteSpace(snapshot.LastError);
            bool reconectando = snapshot.IsSynchronizing && snapshot.Mode != CloudOfflineMode.Online;
            // The banner stays only when the mode is offline, a reconnect is running, or something
            // is pending. For example, Online and synchronizing with zero counts and no error
            // hides it, because `reconectando` requires a non-Online mode.
            if (!(snapshot.Mode != CloudOfflineMode.Online || reconectando || hayPendientes))
            {
                SetCloudOfflineBannerVisible(false);
                return;
            }

            // Both timestamps are converted to Argentina time as dd/MM/yyyy HH:mm. A missing value
            // becomes placeholder text, and that text is spliced into the sentences below.
            string ultimaSync = snapshot.LastSyncUtc.HasValue
                ? ArgentinaTimeHelper.ToArgentinaTime(snapshot.LastSyncUtc.Value).ToString("dd/MM/yyyy HH:mm")
                : "sin sincronización todavía";
            string ultimaCopia = snapshot.LastMirrorSeedUtc.HasValue
                ? ArgentinaTimeHelper.ToArgentinaTime(snapshot.LastMirrorSeedUtc.Value).ToString("dd/MM/yyyy HH:mm")
                : "sin copia local";

            string titulo;
            string cuerpo;
            // The reconnecting case is checked first, so an offline mode that is synchronizing
            // gets the reconnect wording, not the offline wording. The final branch covers Online
            // and any mode not matched above.
            if (snapshot.IsSynchronizing && snapshot.Mode != CloudOfflineMode.Online)
            {
                titulo = "Reconectando con PRIRATO Nube";
                cuerpo = "Sincronizando pendientes y refrescando la copia local. Última sincronización completa: " + ultimaSync + ".";
            }
            else if (snapshot.Mode == CloudOfflineMode.OfflineWritable)
            {
                titulo = "Sin conexión a PRIRATO Nube";
                cuerpo = "Trabajando con copia local. Escritura offline habilitada para esta sucursal. Copia local actualizada: " + ultimaCopia + ".";
            }
            else if (snapshot.Mode == CloudOfflineMode.OfflineReadOnly)
            {
                titulo = "Sin conexión a PRIRATO Nube";
                cuerpo = "Trabajando con copia local en solo lectura. Esta PC no tiene permiso de escritura offline para esta sucursal. Copia local actualizada: " + ultimaCopia + ".";
            }
            else
            {
                // Both flags are true when only blocked commands remain, so `soloBloqueadas` is
                // tested first. Pending 0, ARCA 0, blocked 2 gives "con bloqueos". Pending 1,
                // blocked 2 gives "con pendientes".
                bool quedanOperaciones = snapshot.PendingCommands > 0 || snapshot.PendingAfip > 0 || snapshot.BlockedCommands > 0;
                bool soloBloqueadas = snapshot.PendingCommands <= 0 && snapshot.PendingAfip <= 0 && snapshot.BlockedCommands > 0;
                if (snapshot.IsSynchronizing)
                {
                    titulo = "PRIRATO Nube sincronizando";
                    cuerpo = "La conexión está activa. Se están sincronizando pendientes y refrescando la copia local. Copia local actualizada: " + ultimaCopia + ".";
                }
                else if (soloBloqueadas)
                {
                    titulo = "PRIRATO Nube con bloqueos";
                    cuerpo = "La conexión volvió, pero quedaron operaciones offline bloqueadas por inconsistencias que ya no pueden reintentarse automáticamente. Copia local actualizada: " + ultimaCopia + ".";
                }
                else if (quedanOperaciones)
                {
                    titulo = "PRIRATO Nube con pendientes";
                    cuerpo = "La conexión volvió, pero todavía quedan operaciones por sincronizar o revisar. Copia local actualizada: " + ultimaCopia + ".";
                }
                else
                {
                    titulo = "PRIRATO Nube sincronizado";
                    cuerpo = "La conexión volvió y la copia local quedó preparada. Copia local actualizada: " + ultimaCopia + ".";
                }
            }

            // The error or status text is added only when nothing is blocked, because a blocked
            // count replaces the whole body below. A status message is skipped if the body already
            // contains it, ignoring case.
            if (snapshot.BlockedCommands == 0 && !string.IsNullOrWhiteSpace(snapshot.LastError))
            {
                cuerpo = cuerpo + " Último problema: " + snapshot.LastError + ".";
            }
            else if (snapshot.BlockedCommands == 0 && !string.IsNullOrWhiteSpace(snapshot.StatusMessage)
                && !cuerpo.Contains(snapshot.StatusMessage, StringComparison.OrdinalIgnoreCase))
            {
                cuerpo = cuerpo + " " + snapshot.StatusMessage;
            }

            // A blocked count overrides every body built above. The stale-copy warning is passed
            // along only when the mode is Online.
            if (snapshot.BlockedCommands > 0)
            {
                cuerpo = BlockedOperationsBannerBody(snapshot.BlockedCommands,
                    snapshot.MirrorStale && snapshot.Mode == CloudOfflineMode.Online, ultimaCopia);
            }
            else if (snapshot.MirrorStale && snapshot.Mode == CloudOfflineMode.Online)
            {
                cuerpo += " La copia local está pendiente de actualizar.";
            }

            txtCloudOfflineBannerTitle.Text = titulo;
            // The last sync time is appended to every body, whichever branch built it.
            txtCloudOfflineBannerBody.Text = cuerpo + " Última sincronización de pendientes: " + ultimaSync + ".";
            txtCloudOfflineBannerPending.Text = snapshot.BlockedCommands > 0
                ? $"Pendientes: {snapshot.PendingCommands} | Bloqueados: {snapshot.BlockedCommands}"
                : $"Pendientes: {snapshot.PendingCommands}";
            txtCloudOfflineBannerAfip.Text = $"ARCA pendientes: {snapshot.PendingAfip}";
            // The detail button appears only with blocked commands. Its handler opens the dialog
            // listing them.
            btnCloudOfflineVerDetalle.Visibility = snapshot.BlockedCommands > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetCloudOfflineBannerVisible(true);
        }

        /// <summary>
        /// Builds the blocked-operations text from the count alone. For example, (3, false, label)
        /// returns only the "Hay 3 operaciones…" sentence, while (3, true, label) adds a sentence
        /// that names the label as the date of the offline copy.
        /// </summary>
        internal static string BlockedOperationsBannerBody(int blockedCommands, bool mirrorStale, string lastSeedLabel)
        {
            string texto = $"Hay {blockedCommands} operaciones que requieren revisión. Abrí Ver detalle para ver sus opciones; "
                + "si no tienen ninguna, contactá a soporte.";
            if (!mirrorStale)
            {
                return texto;
            }

            return texto + " La copia para trabajar sin internet es del " + lastSeedLabel + " y no se actualiza hasta resolverlas.";
        }

        /// <summary>
        /// Opens the blocked-operations window as a modal dialog owned by this window. It does
        /// nothing when no cloud-offline runtime exists.
        /// </summary>
        private void BtnCloudOfflineVerDetalle_Click(object sender, RoutedEventArgs e)
        {
            if (_cloudOfflineRuntime == null)
            {
                return;
            }

            new BloqueosContinuidadWindow(_cloudOfflineRuntime) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Assumes `bdCloudOfflineBanner` is not null, which `ApplyCloudOfflineSnapshot` checks
        /// before calling. The host element is optional.
        /// </summary>
        private void SetCloudOfflineBannerVisible(bool visible)
        {
            bdCloudOfflineBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (CloudOfflineBannerHost != null)
            {
                CloudOfflineBannerHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The health monitor may raise this off the UI thread. The banner update is queued at
        /// Background priority, so the handler returns at once.
        /// </summary>
        private void AfipHealthMonitor_EstadoCambiado(bool caido)
        {
            Dispatcher.InvokeAsync(() => MostrarAfipHealthBanner(caido), DispatcherPriority.Background);
        }

        /// <summary>
        /// Both states show the banner, with different icons and text. In this file only the
        /// dismiss button hides it again. Nothing happens when the fiscal features are disabled or
        /// the banner controls are absent.
        /// </summary>
        private void MostrarAfipHealthBanner(bool caido)
        {
            if (!BusinessRegion.FiscalEnabled)
            {
                return;
            }

            if (bdAfipHealthBanner == null || txtAfipHealthBannerTitle == null || txtAfipHealthBannerBody == null || icoAfipHealthBanner == null)
            {
                return;
            }

            if (caido)
            {
                icoAfipHealthBanner.Kind = PackIconKind.CloudAlert;
                txtAfipHealthBannerTitle.Text = "ARCA no está respondiendo";
                txtAfipHealthBannerBody.Text = "Los servicios de facturación de ARCA presentan una demora o una caída, ajena a este equipo. Las ventas se registran igual y las facturas pendientes se reenvían automáticamente cuando el servicio se restablezca. No es necesario reintentar ni volver a emitir el comprobante.";
            }
            else
            {
                icoAfipHealthBanner.Kind = PackIconKind.CloudCheck;
                txtAfipHealthBannerTitle.Text = "ARCA volvió a responder";
                txtAfipHealthBannerBody.Text = "Los servicios de facturación se restablecieron. Las facturas que quedaron pendientes se reenvían automáticamente; podés continuar con normalidad.";
            }

            SetAfipHealthBannerVisible(true);
        }

        private void SetAfipHealthBannerVisible(bool visible)
        {
            if (bdAfipHealthBanner == null)
            {
                return;
            }

            bdAfipHealthBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (AfipHealthBannerHost != null)
            {
                AfipHealthBannerHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolves the ARCA service from the app container and asks it directly for service
        /// status. It returns null when there is no provider or no registered service, and it
        /// cannot be cancelled.
        /// </summary>
        private async Task<AfipHealthStatus?> ConsultarEstadoArcaDirectoAsync()
        {
            IAfipService? afipService = App.ServiceProvider?.GetService<IAfipService>();
            if (afipService == null)
            {
                return null;
            }

            return await afipService.ConsultarEstadoServiciosAsync(CancellationToken.None);
        }

        /// <summary>
        /// Any exception from showing the notice is swallowed, so the notice never fails the
        /// caller.
        /// </summary>
        private void MostrarSnackbarAfip(string mensaje)
        {
            try
            {
                CustomMessageBox.ShowPassiveNotice(mensaje, "Servicios de ARCA", null);
            }
            catch (Exception)
            {
            }
        }

        private void BtnAfipHealthDismiss_Click(object sender, RoutedEventArgs e)
        {
            SetAfipHealthBannerVisible(false);
        }

        /// <summary>
        /// The effective restriction is the argument OR `_compatibilityLimited`. A connection
        /// restore therefore cannot lift a version restriction. The Inicio buttons in the top bar
        /// and sidebar always stay enabled.
        /// </summary>
        private void UpdateLimitedMode(bool limited)
        {
            bool limitado = limited || _compatibilityLimited;

            foreach (Button boton in EstiloStackPanelMainWindow.Children.OfType<Button>())
            {
                if (boton != btnInicioBarra)
                {
                    boton.IsEnabled = !limitado;
                }
            }

            foreach (Button boton in EnumerateSidebarButtons())
            {
                if (boton != sbBtnInicio)
                {
                    boton.IsEnabled = !limitado;
                }
            }

            mnuStock.IsEnabled = mnuContactos.IsEnabled = mnuVentas.IsEnabled = mnuNotas.IsEnabled =
                mnuInformes.IsEnabled = mnuBuscarPrecios.IsEnabled = mnuGestionUsuarios.IsEnabled =
                mnuArca.IsEnabled = mnuGemini.IsEnabled = mnuHerramientas.IsEnabled = !limitado;

            if (btnLowStockNotifications != null)
            {
                btnLowStockNotifications.IsEnabled = !limitado;
            }

            // Closes the low-stock popup so it does not stay open above the button that was just
            // disabled.
            if (limitado && (popupLowStockNotifications?.IsOpen ?? false))
            {
                popupLowStockNotifications.IsOpen = false;
            }
        }

        /// <summary>
        /// Queued on the Dispatcher, and skipped entirely while the suspension flow is active. With
        /// the cloud-offline UI active, the window is not limited and the cloud banner is shown
        /// instead of the local one. Otherwise the window is limited and the local banner shows its
        /// default text.
        /// </summary>
        private void ConnectionMonitor_ConnectionLost()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CloudSuspensionRuntimeGuard.IsSuspensionFlowActive)
                {
                    return;
                }

                if (IsCloudOfflineUiActive)
                {
                    UpdateLimitedMode(false);
                    ApplyCloudOfflineSnapshot(_cloudOfflineRuntime?.Snapshot ?? _cloudOfflineSnapshot);
                    ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionLost();
                    return;
                }

                UpdateLimitedMode(true);
                MostrarBannerSinConexion(null);
            }));
        }

        private void ConnectionMonitor_ConnectionRestored()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The limit is recomputed instead of simply cleared, so `UpdateLimitedMode` still
                // keeps any compatibility restriction.
                UpdateLimitedMode(ShouldApplyConnectionLimitedMode());
                OcultarBannerSinConexion();
                ConnectivityOutageTracker.Restablecer();
                // The cloud banner is refreshed from the live runtime snapshot, or from the last
                // stored one, so its texts match the restored connection.
                ApplyCloudOfflineSnapshot(_cloudOfflineRuntime?.Snapshot ?? _cloudOfflineSnapshot);
                if (IsCloudOfflineUiActive)
                {
                    ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionRestored();
                    return;
                }

                // The info box is shown only when the cloud-offline UI is inactive, because that
                // path returned above.
                CustomMessageBox.ShowInfo("Conexión a la base de datos restaurada. Podés reintentar la operación que quedó pendiente.", "Conexión en red");
            }));
        }

        /// <summary>
        /// An explicit detail always replaces the body text, and a blank one gives the default
        /// text. A null detail writes the default only when the banner was hidden. This keeps a
        /// custom message: after the retry button sets one, a later `ConnectionLost` with null
        /// leaves it in place.
        /// </summary>
        private void MostrarBannerSinConexion(string? detalle = null)
        {
            if (LocalConnectionBannerHost == null || bdLocalConnectionBanner == null)
            {
                return;
            }

            if (txtLocalConnectionBody != null && (detalle != null || !_bannerSinConexionVisible))
            {
                txtLocalConnectionBody.Text = string.IsNullOrWhiteSpace(detalle) ? MensajeBannerSinConexionPorDefecto : detalle;
            }

            bdLocalConnectionBanner.Visibility = Visibility.Visible;
            LocalConnectionBannerHost.Visibility = Visibility.Visible;
            _bannerSinConexionVisible = true;
        }

        /// <summary>
        /// Clearing `_bannerSinConexionVisible` means the next null-detail show writes the default
        /// text again.
        /// </summary>
        private void OcultarBannerSinConexion()
        {
            if (LocalConnectionBannerHost == null || bdLocalConnectionBanner == null)
            {
                return;
            }

            bdLocalConnectionBanner.Visibility = Visibility.Collapsed;
            LocalConnectionBannerHost.Visibility = Visibility.Collapsed;
            _bannerSinConexionVisible = false;
        }

        /// <summary>
        /// Matches the local banner to the monitor's current state. It is hidden when there is no
        /// monitor, when the monitor is connected, or when the cloud-offline UI handles the outage.
        /// </summary>
        private void ActualizarBannerConexionLocal()
        {
            ConnectionMonitor monitor = _connectionMonitor;
            if (monitor != null && !monitor.IsConnected && !IsCloudOfflineUiActive)
            {
                MostrarBannerSinConexion(null);
                return;
            }

            OcultarBannerSinConexion();
        }

        /// <summary>
        /// The retry button is disabled during the check. `IsConnected` is read right after the
        /// request: if it reports connected the banner hides, otherwise it gets the waiting text.
        /// </summary>
        private void BtnLocalConnectionRetry_Click(object sender, RoutedEventArgs e)
        {
            if (_connectionMonitor == null)
            {
                return;
            }

            try
            {
                if (btnLocalConnectionRetry != null)
                {
                    btnLocalConnectionRetry.IsEnabled = false;
                }

                _connectionMonitor.RequestImmediateCheck("MainWindow.ReintentarConexion");
                if (_connectionMonitor.IsConnected)
                {
                    OcultarBannerSinConexion();
                    return;
                }

                MostrarBannerSinConexion("Todavía no hay respuesta del servidor. El sistema reintenta solo y este aviso desaparece cuando vuelve la conexión.");
            }
            finally
            {
                // Runs in `finally`, so the button is enabled again even if the check throws.
                if (btnLocalConnectionRetry != null)
                {
                    btnLocalConnectionRetry.IsEnabled = true;
                }
            }
        }

        private void App_CompatibilityStatusChanged(ClientCompatibilityStatus status)
        {
            // `Dispatcher.Invoke` is synchronous, so the thread raising the event waits until the
            // restrictions are applied.
            Dispatcher.Invoke(() => ApplyCompatibilityRestrictionsIfNeeded(status));
        }

        /// <summary>
        /// Notifies the cached stock view, and also the displayed one if it is a different
        /// instance, both with argument 0. It then refreshes low-stock notifications only when they
        /// are enabled.
        /// </summary>
        private void App_StockLevelsChanged()
        {
            Dispatcher.InvokeAsync(async () =>
            {
                _stockView?.NotifyExternalProductMutation(0);
                if (MainContent?.Content is VerStock vistaActual && vistaActual != _stockView)
                {
                    vistaActual.NotifyExternalProductMutation(0);
                }

                if (!_lowStockNotificationsEnabled)
                {
                    return;
                }

                await RefreshLowStockNotificationsAsync(false);
            });
        }

        private void MainWindow_SucursalActivaChanged(object sender, SucursalActivaChangedEventArgs e)
        {
            // The Gemini view is reset on the calling thread before the rest of the branch refresh
            // is queued on the Dispatcher.
            ResetGeminiView();
            Dispatcher.InvokeAsync(() => RefrescarContextoTrasCambioSucursal(e));
        }

        /// <summary>
        /// Drops the Gemini view after resetting its session and removing it from the content area
        /// if shown. The next visit then builds a new instance.
        /// </summary>
        private void ResetGeminiView()
        {
            if (_geminiView == null)
            {
                return;
            }

            _geminiView.ResetSession();
            if (MainContent.Content == _geminiView)
            {
                MainContent.Content = null;
            }

            _geminiView = null;
        }

        /// <summary>
        /// Each step has its own error handling. A failure to invalidate the permission cache is
        /// logged as a warning, and the reset still continues.
        /// </summary>
        public void RefrescarContextoTrasCambioSucursal(SucursalActivaChangedEventArgs? args = null)
        {
            try
            {
                App.ServiceProvider?.GetService<PermissionService>()?.InvalidateCache("MainWindow.CambioSucursal", false);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("MainWindow", "InvalidarCachePermisosCambioSucursal",
                    "No se pudo invalidar el cache de permisos al cambiar la sucursal.", "WARN",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Error"] = ex.Message });
            }

            // The cached stock, sales and price views are dropped, together with the stock
            // preconstruction flag and generation counter. Views are then built again under the
            // new branch.
            _stockView = null;
            _stockPreconstructionScheduled = false;
            _stockPreconstructionGeneration++;
            _ventasView = null;
            _preciosView = null;

            try
            {
                MostrarInicio(null, null);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow", "RefrescarContextoTrasCambioSucursal",
                    "No se pudo refrescar la vista principal tras un cambio de sucursal.", ex, "FALLA",
                    null, null, null, null, null);
            }

            // Notifications are refreshed after navigating to Inicio, so they follow the new
            // branch.
            RequestNotificationRefresh();

            try
            {
                // Any exception from highlighting the button is ignored.
                HighlightButton(btnInicioBarra);
            }
            catch
            {
            }

            if (_cloudOfflineRuntime != null)
            {
                try
                {
                    // The returned task is discarded, so this catch only sees exceptions thrown
                    // before the refresh first yields.
                    _ = _cloudOfflineRuntime.RefreshSnapshotFromExternalStateChangeAsync("MainWindow.CambioSucursal", CancellationToken.None);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("MainWindow", "ForceRefreshCloudOffline",
                        "No se pudo forzar el refresh del runtime cloud tras un cambio de sucursal.", "WARN",
                        null, null, null, null,
                        new Dictionary<string, string> { ["Error"] = ex.Message });
                }
            }

            // Without event args the log records ids 0 and empty names.
            AppLog.Info("MainWindow", "RefrescarContextoTrasCambioSucursal",
                "La vista principal se reinicio al cambiar la sucursal activa.", "OK",
                null, null, null, null,
                new Dictionary<string, string>
                {
                    ["PreviousBranchId"] = (args?.PreviousBranchId ?? 0).ToString(CultureInfo.InvariantCulture),
                    ["PreviousBranchName"] = args?.PreviousBranchName ?? string.Empty,
                    ["NewBranchId"] = (args?.NewBranchId ?? 0).ToString(CultureInfo.InvariantCulture),
                    ["NewBranchName"] = args?.NewBranchName ?? string.Empty,
                    ["CatalogMode"] = args?.NewCatalogMode ?? string.Empty
                });
        }

        /// <summary>
        /// Joins five status fields with "|". Two statuses that match on all five give the same
        /// key, so the notice is shown once per distinct restriction.
        /// </summary>
        private static string BuildCompatibilityNoticeKey(ClientCompatibilityStatus status)
        {
            return string.Join("|", new[]
            {
                status.Source.ToString(),
                status.CurrentAppVersion.ToString(),
                status.LatestKnownVersion.ToString(),
                status.LatestDeviceName ?? string.Empty,
                status.UserMessage ?? string.Empty
            });
        }

        /// <summary>
        /// When no update is needed, the flag and notice key are cleared and the limit follows the
        /// connection state alone. Otherwise the window is limited, shown on Inicio and
        /// highlighted, and the notice is raised unless its key matches the last one.
        /// </summary>
        private void ApplyCompatibilityRestrictionsIfNeeded(ClientCompatibilityStatus? statusOverride = null)
        {
            ClientCompatibilityStatus status = statusOverride ?? App.CompatibilityStatus;
            if (!status.RequiresUpdate)
            {
                _compatibilityLimited = false;
                _lastCompatibilityNoticeKey = null;
                UpdateLimitedMode(ShouldApplyConnectionLimitedMode());
                return;
            }

            _compatibilityLimited = true;
            UpdateLimitedMode(true);
            if (!(MainContent?.Content is Inicio))
            {
                MostrarInicio(null, null);
            }

            HighlightButton(btnInicioBarra);

            string noticeKey = BuildCompatibilityNoticeKey(status);
            // A repeat call with the same status keeps the restrictions but does not show the
            // notice again.
            if (string.Equals(_lastCompatibilityNoticeKey, noticeKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastCompatibilityNoticeKey = noticeKey;
            // This message becomes the fallback that is shown only if the required download fails.
            string mensaje = string.IsNullOrWhiteSpace(status.UserMessage)
                ? "Se requiere actualizar PRIRATO para continuar."
                : status.UserMessage;
            string etiquetaVersion = status.Source == CompatibilityRestrictionSource.CloudMinVersion
                ? "Versión mínima requerida"
                : "Última versión detectada en otra PC";
            mensaje += $"\n\nVersión actual: {status.CurrentAppVersion}\n{etiquetaVersion}: {status.LatestKnownVersion}";
            // The updated device name is added only for the `MySqlFloor` source.
            if (status.Source == CompatibilityRestrictionSource.MySqlFloor && !string.IsNullOrWhiteSpace(status.LatestDeviceName))
            {
                mensaje = mensaje + "\nEquipo actualizado: " + status.LatestDeviceName;
            }

            MostrarAvisoVersionRequeridaConDescarga(status, mensaje);
        }

        /// <summary>
        /// Starts the download flow without awaiting it, so the caller returns straight away.
        /// </summary>
        private void MostrarAvisoVersionRequeridaConDescarga(ClientCompatibilityStatus status, string fallbackMessage)
        {
            _ = DescargarActualizacionRequeridaAsync(status, fallbackMessage);
        }

        private async Task DescargarActualizacionRequeridaAsync(ClientCompatibilityStatus status, string fallbackMessage)
        {
            // When called off the UI thread, the method runs itself again through the Dispatcher
            // and returns.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => DescargarActualizacionRequeridaAsync(status, fallbackMessage));
                return;
            }

            // Under a demo license the download is blocked and only the demo message appears.
            if (IsDemoLicenseActive())
            {
                ShowDemoUpdateBlockedMessage();
                return;
            }

            string etiquetaVersion = status.Source == CompatibilityRestrictionSource.CloudMinVersion
                ? "Versión mínima requerida"
                : "Última versión detectada en otra PC";
            string mensaje = status.Source == CompatibilityRestrictionSource.CloudMinVersion
                ? "Se requiere actualizar PRIRATO para seguir usando la nube."
                : "Se detectó que esta base de datos ya fue abierta con una versión más reciente de PRIRATO.";
            mensaje += "\n\nVamos a descargar la actualización ahora para que puedas seguir trabajando.";
            mensaje += $"\n\nVersión actual: {status.CurrentAppVersion}\n{etiquetaVersion}: {status.LatestKnownVersion}";
            if (status.Source == CompatibilityRestrictionSource.MySqlFloor && !string.IsNullOrWhiteSpace(status.LatestDeviceName))
            {
                mensaje = mensaje + "\nEquipo actualizado: " + status.LatestDeviceName;
            }

            mensaje += "\n\nEl sistema quedará habilitado solo en 'Inicio' hasta actualizar.";
            CustomMessageBox.ShowInfo(mensaje, "Actualización requerida");

            string detalleVersiones = $"Versión actual: {status.CurrentAppVersion} · Disponible: {status.LatestKnownVersion}";
            // The first line of the message becomes the progress headline. For `CloudMinVersion`
            // that is "Se requiere actualizar … nube." When the download returns false, the
            // fallback message is shown.
            if (!await UpdateChecker.DownloadRequiredUpdateWithProgressAsync(this, mensaje.Split('\n')[0], detalleVersiones))
            {
                CustomMessageBox.ShowInfo(fallbackMessage, "Actualización requerida");
            }
        }

        /// <summary>
        /// Ignored during shutdown or after the logo handling is closed. Otherwise the refresh is
        /// started on the UI thread, directly or through the Dispatcher.
        /// </summary>
        private void SidebarLogo_Changed(object? sender, EventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || _sidebarLogoClosed)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                _ = RefreshSidebarBusinessLogoAsync();
                return;
            }

            Dispatcher.InvokeAsync(() => { _ = RefreshSidebarBusinessLogoAsync(); });
        }

        /// <summary>
        /// Each call takes a new revision number and loads the image on the thread pool. The result
        /// is applied only if it is still the latest. For example, call A takes 5 and call B takes
        /// 6. If A finishes last, then 5 ≠ 6 and A's image is discarded.
        /// </summary>
        private async Task RefreshSidebarBusinessLogoAsync()
        {
            if (_sidebarLogoClosed)
            {
                return;
            }

            int revision = ++_sidebarLogoRevision;
            string path = Settings.Default.BusinessLogoPath;
            BitmapSource? logo = await Task.Run(() =>
            {
                try
                {
                    // A load exception gives null, which shows the app logo instead.
                    return ImageHelper.LoadBitmapImage(path);
                }
                catch
                {
                    return null;
                }
            });

            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                if (_sidebarLogoClosed || revision != _sidebarLogoRevision)
                {
                    return;
                }

                ApplySidebarBusinessLogo(logo);
            });
        }

        /// <summary>
        /// A null logo shows the app logo with corner radius 19 and the quick-bar brush. A real
        /// logo shows the business image with radius 8 and the logo-circle brush. The brush is set
        /// as a resource reference, so it follows later resource changes.
        /// </summary>
        private void ApplySidebarBusinessLogo(BitmapSource? logo)
        {
            SidebarBusinessLogo.Source = logo;
            SidebarBusinessLogo.Visibility = logo == null ? Visibility.Collapsed : Visibility.Visible;
            SidebarAppLogo.Visibility = logo == null ? Visibility.Visible : Visibility.Collapsed;
            SidebarLogoSurface.CornerRadius = new CornerRadius(logo == null ? 19 : 8);
            SidebarLogoSurface.SetResourceReference(Border.BackgroundProperty,
                logo == null ? "QuickBarBackgroundBrush" : "BuscadorPreciosMarketLogoCircleBackgroundBrush");
        }
    }
}
