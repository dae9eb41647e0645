/*
 * Keeps the main window's update chip, the automatic update-check timer and the low-stock
 * notification panel in step with user settings and the shared business update policy.
 * Settings_PropertyChanged is the entry point for setting changes: it moves itself onto the UI
 * thread, saves the settings, and then resyncs controls, restarts a timer or starts a refresh. The
 * automatic check reads the business policy before anything is downloaded, and
 * RefreshPreparedUpdateChip then picks between the demo chip and the prepared-update chip. The
 * low-stock half builds a preview list of at most five items ordered by recency, using a
 * key-to-order map and a counter that persist across snapshots, and it postpones automatic
 * refreshes while the stock view is open.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Wpf;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;
using sistemaStock.Services;
using sistemaStock.Services.Notifications;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Bibliography;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Net.WebSockets;
using QRCoder;
using PdfiumViewer;
using System.Runtime.Versioning;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        /// <summary>Las configuraciones de usuario impactando a la interfaz de usuario podrian ser guardadas aqui</summary>
        private async void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property notifications can arrive from a background thread. The handler posts itself
            // back onto the dispatcher so that every branch below touches controls and timers on
            // the UI thread. The early return keeps the body from running twice.
            if (!Dispatcher.CheckAccess())
            {
                // The posted call is not awaited. When it runs, CheckAccess is true, so it goes
                // straight to the branches.
                _ = Dispatcher.InvokeAsync(() => Settings_PropertyChanged(sender, e));
                return;
            }

            // Only the property names tested below are handled. Any other name falls through
            // without saving or refreshing anything.
            if (e.PropertyName == nameof(Settings.Default.BusinessLogoPath))
            {
                // The logo refresh is started but not awaited. Unlike the other branches, this one
                // does not save the settings.
                _ = RefreshSidebarBusinessLogoAsync();
            }
            else if (e.PropertyName == nameof(Settings.Default.GeminiHabilitado))
            {
                // The save happens before the permission lookup is awaited, so the stored flag
                // does not depend on that lookup finishing.
                UserSettingsSaveHelper.TrySaveFromCaller();
                if (Settings.Default.GeminiHabilitado)
                {
                    // Turning the flag on is not enough to show the controls. The permission check
                    // must also pass, or the toolbar button and the menu item both stay collapsed.
                    var hasPermission = await _permissionService.HasPermissionAsync("Gemini");
                    var isVisible = hasPermission ? Visibility.Visible : Visibility.Collapsed;
                    // Both controls get the same visibility in a single dispatcher call, so they
                    // never disagree.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        btnGeminiBarra.Visibility = isVisible;
                        mnuGemini.Visibility = isVisible;
                    });
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        btnGeminiBarra.Visibility = Visibility.Collapsed;
                        mnuGemini.Visibility = Visibility.Collapsed;
                    });
                }
            }
            else if (e.PropertyName == nameof(Settings.Default.UmbralBajoStock))
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
                // Controls are resynced first because the sync clamps the stored threshold. A
                // negative value is written back as 0, and that write can raise this handler again
                // for the same property; the second pass finds the value already in range.
                await Dispatcher.InvokeAsync(SyncLowStockNotificationControlsFromSettings);
                await RefreshLowStockNotificationsAsync(invokedFromUser: false);
            }
            else if (e.PropertyName == nameof(Settings.Default.PeriodicidadNotificacionBajoStockMinutos))
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
                await Dispatcher.InvokeAsync(SyncLowStockNotificationControlsFromSettings);
                // Restarting the timer makes the new period count from now rather than from the
                // old schedule. A refresh also runs at once, without waiting for the first tick.
                RestartLowStockNotificationTimer();
                await RefreshLowStockNotificationsAsync(invokedFromUser: false);
            }
            else if (e.PropertyName == nameof(Settings.Default.AutomaticUpdateCheckIntervalMinutes))
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
                // The restart takes its interval from UpdateChecker, not from the event arguments.
                await Dispatcher.InvokeAsync(RestartAutomaticUpdateCheckTimer);
            }
        }

        /// <summary>
        /// Values below zero become 0 and all others are kept. For example, -3 gives 0 and 4 gives
        /// 4.
        /// </summary>
        private static int NormalizeLowStockThreshold(int threshold)
        {
            return Math.Max(0, threshold);
        }

        /// <summary>
        /// Only 0, 5, 15, 30 and 60 minutes are accepted; any other value falls back to 15 (for
        /// example, 10 or -5 both give 15). A result of 0 keeps the low-stock timer stopped in
        /// RestartLowStockNotificationTimer.
        /// </summary>
        private static int NormalizeLowStockNotificationPeriodicity(int minutes)
        {
            return minutes switch
            {
                0 => 0,
                5 => 5,
                15 => 15,
                30 => 30,
                60 => 60,
                _ => 15
            };
        }

        /// <summary>
        /// Stopping before changing Interval and then starting again makes the countdown begin from
        /// the new interval.
        /// </summary>
        private void RestartAutomaticUpdateCheckTimer()
        {
            _automaticUpdateCheckTimer.Stop();
            _automaticUpdateCheckTimer.Interval = TimeSpan.FromMinutes(UpdateChecker.GetAutomaticUpdateCheckIntervalMinutes());
            _automaticUpdateCheckTimer.Start();
        }

        /// <summary>
        /// The business policy frequency can override the interval that
        /// RestartAutomaticUpdateCheckTimer set from the settings. The comparison leaves Interval
        /// alone when nothing changed; for example, a policy of 60 minutes on a timer already at 60
        /// minutes does nothing.
        /// </summary>
        private void ApplyAutomaticUpdateCheckFrequency(ActualizacionesNegocioPolitica politica)
        {
            var interval = TimeSpan.FromMinutes(politica.FrecuenciaMinutos);
            if (_automaticUpdateCheckTimer.Interval != interval)
            {
                _automaticUpdateCheckTimer.Interval = interval;
            }
        }

        /// <summary>
        /// Timer ticks ask for the announcement, so a ready update can prompt the user right away.
        /// </summary>
        private async void AutomaticUpdateCheckTimer_Tick(object? sender, EventArgs e)
        {
            await RunAutomaticUpdateCheckAsync(announceIfReady: true);
        }

        private async Task RunAutomaticUpdateCheckAsync(bool announceIfReady)
        {
            // This is a re-entrancy guard. A tick that arrives while an earlier check is still
            // awaiting returns at once, instead of starting a second download or prompt.
            if (_isAutomaticUpdateCheckInProgress)
            {
                return;
            }

            _isAutomaticUpdateCheckInProgress = true;
            try
            {
                // With a demo license, the code only checks whether an update exists. It skips the
                // business policy, preparation and installation.
                if (IsDemoLicenseActive())
                {
                    var demoResult = await UpdateChecker.CheckForUpdatesAsync();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // There are three outcomes. If an update is available, its version is
                        // shown. If there is no update but a latest version was reported, the
                        // stored demo version is cleared. If no version came back at all, the chip
                        // is redrawn with whatever demo version it already had.
                        if (demoResult.IsAvailable)
                        {
                            SetDemoUpdateAvailability(demoResult.LatestVersion);
                        }
                        else if (!string.IsNullOrWhiteSpace(demoResult.LatestVersion))
                        {
                            SetDemoUpdateAvailability(null);
                        }
                        else
                        {
                            RefreshPreparedUpdateChip();
                        }
                    });
                    return;
                }

                // Aplicar la política ANTES de la descarga: si las actualizaciones del
                // negocio están pausadas o la búsqueda está desactivada, no se analiza ni se
                // prepara ninguna actualización nueva (no se reanuda en segundo plano).
                var lectura = await ActualizacionesNegocioStore.LeerAmbienteAsync(_dbHelper, ActualizacionesNegocioStore.EsperaCorta);
                // The policy frequency is applied before the pause test, so the timer follows the
                // business setting even while searching is paused.
                var politica = ActualizacionesNegocioStore.ParaInstalar(lectura.Politica);
                ApplyAutomaticUpdateCheckFrequency(politica);
                if (!ActualizacionesNegocioPolicy.DebeBuscarAutomaticamente(politica, DateTime.UtcNow))
                {
                    AppLog.Info("Actualizaciones", "AutomaticCheckPaused",
                        "Se omitió la búsqueda automática porque las actualizaciones del negocio están en pausa.", "PAUSA_NEGOCIO");
                    RefreshPreparedUpdateChip();
                    return;
                }

                // Preparation is reached only when the policy allows automatic searching.
                var result = await UpdateChecker.CheckAndPrepareUpdateInBackgroundAsync();
                // Permission is evaluated after preparation. A user who cannot install still gets
                // the update prepared and shown by the chip logic, but is never prompted.
                var puedeInstalar = ActualizacionesNegocioPolicy.PuedeInstalar(
                    politica, ActualizacionesNegocioStore.UsuarioActualEsAdministrador);
                // The confirmation prompt appears only when all four conditions hold. In every
                // other case, control falls through to the chip refresh below.
                if (announceIfReady && result.IsReady && puedeInstalar &&
                    UpdateChecker.RequiresInnoBridgeFromState())
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // If the user declines, the prepared update state is cleared, so the chip
                        // refresh that follows hides the chip.
                        if (UpdateChecker.PromptInnoBridgeConfirmation(this))
                        {
                            UpdateChecker.TryRequestPreparedInstallerLaunch(this);
                        }
                        else
                        {
                            UpdateChecker.ClearPreparedUpdateState();
                            RefreshPreparedUpdateChip();
                        }
                    });
                    return;
                }

                RefreshPreparedUpdateChip();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The flag is cleared in finally, so early returns and swallowed exceptions still
                // let the next tick run a check.
                _isAutomaticUpdateCheckInProgress = false;
            }
        }

        /// <summary>Refresca el chip de actualización a pedido.</summary>
        internal void RefrescarChipActualizacion()
        {
            RefreshPreparedUpdateChip();
        }

        /// <summary>
        /// Reacciona a un cambio de la política de actualizaciones del negocio (multi-PC):
        /// actualiza la frecuencia de la búsqueda automática y recalcula el chip de actualización.
        /// </summary>
        private void OnPoliticaActualizacionesCambiada(ActualizacionesNegocioPolitica politica)
        {
            // No work is queued once the dispatcher is shutting down. Background priority lets
            // input and rendering go first.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyAutomaticUpdateCheckFrequency(politica);
                RefreshPreparedUpdateChip();
            }), DispatcherPriority.Background);
        }

        private void RefreshPreparedUpdateChip()
        {
            // In demo mode the chip shows only the availability version and never prepared-update
            // info.
            if (IsDemoLicenseActive())
            {
                SetDemoUpdateChip();
                return;
            }

            // Any demo version left from an earlier demo state is dropped whenever the license is
            // not demo.
            _demoAvailableUpdateVersion = null;
            // Prepared-update info is fetched only when the policy says the ready chip should
            // show. Otherwise null is passed, which hides the chip.
            var prepared = ActualizacionesNegocioPolicy.DebeMostrarActualizacionLista(
                ActualizacionesNegocioStore.ActualParaInstalar,
                DateTime.UtcNow,
                ActualizacionesNegocioStore.UsuarioActualEsAdministrador)
                ? UpdateChecker.GetPreparedUpdateInfo()
                : null;
            SetUpdateChip(prepared);
        }

        internal void SetDemoUpdateAvailability(string? latestVersion)
        {
            // Calls made outside demo mode are ignored, so the demo version is never set for a
            // full license.
            if (!IsDemoLicenseActive())
            {
                return;
            }

            // Null or whitespace-only input clears the version, which hides the chip. Other input
            // is trimmed; for example, " 2.1 " is stored as "2.1".
            _demoAvailableUpdateVersion = string.IsNullOrWhiteSpace(latestVersion)
                ? null
                : latestVersion.Trim();
            RefreshPreparedUpdateChip();
        }

        private void SetDemoUpdateChip()
        {
            if (string.IsNullOrWhiteSpace(_demoAvailableUpdateVersion))
            {
                btnUpdateChip.Visibility = Visibility.Collapsed;
                return;
            }

            // The demo chip is visible but only informs the user, as its tooltip says.
            txtUpdateChip.Text = "Actualizar " + _demoAvailableUpdateVersion;
            btnUpdateChip.ToolTip = "Hay una actualización disponible. Para instalarla necesitás una licencia Full.";
            btnUpdateChip.Visibility = Visibility.Visible;
        }

        private void SetUpdateChip(UpdateChecker.PreparedUpdateInfo? prepared)
        {
            // A null prepared update hides the chip and leaves its old text in place.
            if (prepared is null)
            {
                btnUpdateChip.Visibility = Visibility.Collapsed;
                return;
            }

            txtUpdateChip.Text = "Actualizar " + prepared.LatestVersion;
            btnUpdateChip.ToolTip = "Actualizar ahora. Si no lo hacés, se instalará al cerrar PRIRATO.";
            btnUpdateChip.Visibility = Visibility.Visible;
        }

        private bool IsDemoLicenseActive()
        {
            // If Application.Current is not an App (for example, it is null), the license counts
            // as non-demo.
            return Application.Current is App app && app.IsDemo;
        }

        private void ShowDemoUpdateBlockedMessage()
        {
            CustomMessageBox.ShowInfo(
                "Tu licencia actual es Demo.\n\nPara actualizar PRIRATO necesitás una licencia Full. La actualización no se instalará mientras uses la demo.",
                "Actualización no disponible");
            AppLog.Info("Actualizaciones", "DemoUpdateBlocked",
                "El usuario demo intentó instalar una actualización, pero se requiere una licencia full.", "LICENCIA_DEMO");
        }

        public void RequestRestartForPreparedUpdate()
        {
            // The flag is set before the close is queued, so any closing logic that runs can see
            // that a restart was requested.
            _pendingPreparedUpdateRestart = true;
            AppLog.Info("Actualizaciones", "PreparedInstallerRestartRequested",
                "El usuario acepto reiniciar PRIRATO para instalar la actualización preparada.");
            RequestMainWindowClose("PreparedInstallerRestartRequested");
        }

        private void RequestMainWindowClose(string source)
        {
            // Once the dispatcher is shutting down, nothing is queued and the request is silently
            // dropped.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // BeginInvoke defers Close until the current handler has returned, instead of closing
            // from inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Close();
                }
                catch (InvalidOperationException ex) when (IsWindowAlreadyClosingException(ex))
                {
                    AppLog.Info("Sistema", "CierreVentanaYaEnProceso",
                        "Se ignoro una solicitud de cierre porque MainWindow ya estaba cerrandose.", "IGNORADO",
                        extra: new Dictionary<string, string>
                        {
                            ["Origen"] = source,
                            ["Mensaje"] = ex.Message
                        });
                }
            }), DispatcherPriority.Normal);
        }

        private static bool IsWindowAlreadyClosingException(InvalidOperationException ex)
        {
            // The closing state is detected from the message text, in Spanish with or without the
            // accent or in English, or from the VerifyNotClosing frame in the stack trace. A null
            // message is treated as empty.
            var message = ex.Message ?? string.Empty;
            return message.Contains("se está cerrando", StringComparison.OrdinalIgnoreCase)
                || message.Contains("se esta cerrando", StringComparison.OrdinalIgnoreCase)
                || message.Contains("is closing", StringComparison.OrdinalIgnoreCase)
                || (ex.StackTrace?.Contains("VerifyNotClosing", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private async void TriggerPreparedUpdateInstallFromUi(string source)
        {
            AppLog.Info("Actualizaciones", "PreparedInstallerUiAction",
                "El usuario eligio instalar la actualización desde " + source + ".");
            // The policy is read again at click time rather than reused from the last automatic
            // check. The checks then run in order: pause first, then permission, then launch.
            var politica = ActualizacionesNegocioStore.ParaInstalar(
                (await ActualizacionesNegocioStore.LeerAmbienteAsync(_dbHelper, ActualizacionesNegocioStore.EsperaCorta)).Politica);
            var ahora = DateTime.UtcNow;
            // The pattern matches only when a pause end time is returned. It binds that time for
            // the message text.
            if (ActualizacionesNegocioPolicy.PausaEfectivaHastaUtc(politica, ahora) is { } pausaActiva)
            {
                CustomMessageBox.ShowInfo(
                    ActualizacionesNegocioPolicy.TextoPausaHasta(pausaActiva),
                    "Actualización");
                AppLog.Info("Actualizaciones", "PreparedInstallerPaused",
                    "Se intentó instalar la actualización con las actualizaciones del negocio en pausa.", "PAUSA_NEGOCIO");
                // The chip is recalculated because an active pause may mean it should no longer
                // show.
                RefreshPreparedUpdateChip();
                return;
            }

            if (!ActualizacionesNegocioPolicy.PuedeInstalar(
                politica, ActualizacionesNegocioStore.UsuarioActualEsAdministrador))
            {
                CustomMessageBox.ShowInfo(
                    "Pedile a un administrador que instale la actualización.", "Actualización");
                AppLog.Info("Actualizaciones", "PreparedInstallerNoPermission",
                    "Un usuario sin permiso intentó instalar la actualización.", "SIN_PERMISO");
                return;
            }

            // A false result means no downloaded installer was ready. The chip is refreshed so it
            // stops offering an update that is not there.
            if (!UpdateChecker.TryRequestPreparedInstallerLaunch(this))
            {
                CustomMessageBox.ShowInfo("No hay una actualización descargada lista para instalar.", "Actualización");
                RefreshPreparedUpdateChip();
            }
        }

        /// <summary>
        /// ¿Se debe instalar la actualización preparada al cerrar PRIRATO? Respeta la
        /// pausa, los permisos de negocio y la identidad del usuario. Si se omite, el
        /// instalador se DEJA preparado para la próxima ocasión (no se borra).
        /// </summary>
        private async Task<bool> PuedeInstalarAlCerrarAsync()
        {
            // This reads the same policy as the click path. Skipping only logs the decision; the
            // prepared installer is left in place.
            var politica = ActualizacionesNegocioStore.ParaInstalar(
                (await ActualizacionesNegocioStore.LeerAmbienteAsync(_dbHelper, ActualizacionesNegocioStore.EsperaCorta)).Politica);
            var permitido = ActualizacionesNegocioPolicy.DebeInstalarAlCerrar(
                politica, DateTime.UtcNow, ActualizacionesNegocioStore.UsuarioActualEsAdministrador);
            if (!permitido)
            {
                AppLog.Info("Actualizaciones", "PreparedInstallerSkippedOnExit",
                    "No se instala la actualización preparada al cerrar: las actualizaciones del negocio están en pausa o este usuario no puede instalar.", "POLITICA_NEGOCIO");
            }

            return permitido;
        }

        private void MarkCurrentLowStockSnapshotAsSeen()
        {
            // Without a snapshot there is nothing to mark.
            if (_currentLowStockSnapshot is null)
            {
                return;
            }

            // Marking the category as seen drops its unseen count. The UI is then redrawn with the
            // same snapshot and the stored status, so the preview entries lose their "new" marks
            // while their order stays the same.
            _notificationCenter.MarkSeen("bajo-stock");
            UpdateLowStockNotificationUi(_currentLowStockSnapshot, _lowStockStatusMessage, _lowStockStatusIsError);
        }

        private void SetLowStockNotificationSettingsExpanded(bool isExpanded)
        {
            // The controls may still be null, for example before the window's XAML has been
            // loaded. In that case the method does nothing.
            if (bdLowStockNotificationSettings is null || btnLowStockNotificationSettings is null)
            {
                return;
            }

            bdLowStockNotificationSettings.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
            btnLowStockNotificationSettings.ToolTip = isExpanded ? "Ocultar configuración" : "Configurar umbral y periodicidad";
        }

        /// <summary>
        /// Items are ranked by when they first appeared. Items that join after a previous snapshot
        /// existed get increasing counter values; items from the first snapshot get 0. For example,
        /// A and B first get 0 each; a later snapshot with A, B and C gives C the value 1; a next
        /// one with A, C and D drops B and gives D the value 2. The order is then D, C, then A and
        /// B by CantidadTotal ascending, then Articulo and then Marca case-insensitively, and only
        /// five items are kept.
        /// </summary>
        private IReadOnlyList<LowStockPreviewEntry> BuildLowStockPreviewItems(
            LowStockSnapshot? snapshot,
            LowStockSnapshot? previousSnapshot)
        {
            if (snapshot is null)
            {
                // A null snapshot resets all recency, so the next snapshot is ranked as if it were
                // the first.
                _lowStockPreviewRecencyOrder.Clear();
                return Array.Empty<LowStockPreviewEntry>();
            }

            var currentKeys = snapshot.StableKeys.ToHashSet(StringComparer.Ordinal);
            // Keys missing from the current snapshot are removed. An item that later drops below
            // the threshold again is then ranked as newly arrived.
            foreach (var removedKey in _lowStockPreviewRecencyOrder.Keys
                         .Where(key => !currentKeys.Contains(key))
                         .ToList())
            {
                _lowStockPreviewRecencyOrder.Remove(removedKey);
            }

            var previousKeys = previousSnapshot?.StableKeys
                .ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>(StringComparer.Ordinal);
            // When there is no previous snapshot, nothing counts as new and every untracked key
            // gets 0.
            var hasPreviousSnapshot = previousSnapshot is not null;

            foreach (var item in snapshot.Items)
            {
                var wasPresentBefore = previousKeys.Contains(item.StableKey);
                if (!_lowStockPreviewRecencyOrder.ContainsKey(item.StableKey))
                {
                    _lowStockPreviewRecencyOrder[item.StableKey] = hasPreviousSnapshot
                        ? ++_lowStockPreviewRecencyCounter
                        : 0;
                    continue;
                }

                // A key that is still tracked but was missing from the previous snapshot moves to
                // the top again with a fresh counter value.
                if (hasPreviousSnapshot && !wasPresentBefore)
                {
                    _lowStockPreviewRecencyOrder[item.StableKey] = ++_lowStockPreviewRecencyCounter;
                }
            }

            // IsNew compares with the previous snapshot only, independent of the recency counter.
            // On a first snapshot it is always false.
            return snapshot.Items
                .Select(item => new LowStockPreviewEntry
                {
                    Item = item,
                    IsNew = hasPreviousSnapshot && !previousKeys.Contains(item.StableKey)
                })
                .OrderByDescending(item => _lowStockPreviewRecencyOrder.TryGetValue(item.StableKey, out var order) ? order : 0)
                .ThenBy(item => item.Item.CantidadTotal)
                .ThenBy(item => item.Item.Articulo, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Item.Marca, StringComparer.CurrentCultureIgnoreCase)
                .Take(5)
                .ToList();
        }

        private void SyncLowStockNotificationControlsFromSettings()
        {
            if (txtLowStockNotificationThreshold is null || cmbLowStockNotificationPeriodicity is null)
            {
                return;
            }

            // The flag stays true while the controls are written. The finally block clears it even
            // if a step throws.
            _isUpdatingLowStockNotificationControls = true;
            try
            {
                var threshold = NormalizeLowStockThreshold(Settings.Default.UmbralBajoStock);
                // The normalized value is written back only when it differs, so settings that are
                // already valid do not raise a change.
                if (Settings.Default.UmbralBajoStock != threshold)
                {
                    Settings.Default.UmbralBajoStock = threshold;
                }

                txtLowStockNotificationThreshold.Text = threshold.ToString(CultureInfo.InvariantCulture);

                var periodicity = NormalizeLowStockNotificationPeriodicity(Settings.Default.PeriodicidadNotificacionBajoStockMinutos);
                if (Settings.Default.PeriodicidadNotificacionBajoStockMinutos != periodicity)
                {
                    Settings.Default.PeriodicidadNotificacionBajoStockMinutos = periodicity;
                }

                // The matching item is found by comparing its Tag text; for example, a periodicity
                // of 30 selects the item whose Tag is "30". If no item matches, the first item is
                // selected.
                var selected = cmbLowStockNotificationPeriodicity.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(item => string.Equals(
                        item.Tag?.ToString(),
                        periodicity.ToString(CultureInfo.InvariantCulture),
                        StringComparison.Ordinal));
                cmbLowStockNotificationPeriodicity.SelectedItem = selected
                    ?? cmbLowStockNotificationPeriodicity.Items.OfType<ComboBoxItem>().FirstOrDefault();
            }
            finally
            {
                _isUpdatingLowStockNotificationControls = false;
            }
        }

        private void RestartLowStockNotificationTimer()
        {
            // The timer is always stopped first. It stays stopped when notifications are disabled
            // or the periodicity is 0.
            _lowStockNotificationTimer.Stop();
            if (!_lowStockNotificationsEnabled)
            {
                return;
            }

            var periodicity = NormalizeLowStockNotificationPeriodicity(Settings.Default.PeriodicidadNotificacionBajoStockMinutos);
            if (periodicity <= 0)
            {
                return;
            }

            _lowStockNotificationTimer.Interval = TimeSpan.FromMinutes(periodicity);
            _lowStockNotificationTimer.Start();
        }

        private void UpdateLowStockNotificationUi(LowStockSnapshot? snapshot, string statusMessage, bool isError)
        {
            // The preview is built before the current snapshot is replaced, because
            // BuildLowStockPreviewItems needs the old snapshot as the previous one.
            var previousSnapshot = _currentLowStockSnapshot;
            _currentLowStockPreviewItems = BuildLowStockPreviewItems(snapshot, previousSnapshot);
            _currentLowStockSnapshot = snapshot;
            _lowStockStatusMessage = statusMessage;
            _lowStockStatusIsError = isError;

            var totalCount = snapshot?.TotalCount ?? 0;
            // The new count comes from the notification center's unseen count for the "bajo-stock"
            // entry. It is 0 when there is no snapshot or no such entry.
            var newCount = snapshot is null
                ? 0
                : _notificationCenter.GetState().Find("bajo-stock")?.UnseenCount ?? 0;
            txtLowStockNotificationTotal.Text = totalCount.ToString(CultureInfo.InvariantCulture);

            // One of four summaries is chosen. For example, 7 current items, 2 unseen and a
            // threshold of 3 produce "2 nuevas de 7 actuales (umbral general 3)."
            if (snapshot is null)
            {
                txtLowStockNotificationSummary.Text = "Sin datos todavía.";
            }
            else if (totalCount == 0)
            {
                txtLowStockNotificationSummary.Text = $"Sin productos críticos (umbral general {snapshot.Threshold}).";
            }
            else if (newCount > 0)
            {
                txtLowStockNotificationSummary.Text = $"{newCount} nuevas de {totalCount} actuales (umbral general {snapshot.Threshold}).";
            }
            else
            {
                txtLowStockNotificationSummary.Text = $"{totalCount} actuales (umbral general {snapshot.Threshold}).";
            }

            itemsLowStockPreview.ItemsSource = _currentLowStockPreviewItems;
            // The empty-state text appears only when a snapshot exists and has no items. A missing
            // snapshot shows the "Sin datos todavía." summary instead.
            txtLowStockNotificationEmptyState.Visibility = snapshot is not null && totalCount == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            btnOpenLowStockNotifications.IsEnabled = snapshot is not null;

            if (string.IsNullOrWhiteSpace(statusMessage))
            {
                txtLowStockNotificationStatus.Visibility = Visibility.Collapsed;
                txtLowStockNotificationStatus.Text = string.Empty;
            }
            else
            {
                txtLowStockNotificationStatus.Visibility = Visibility.Visible;
                txtLowStockNotificationStatus.Text = statusMessage;
                // A resource reference, rather than a fixed brush, keeps the status color in step
                // with later changes to the brush resources.
                txtLowStockNotificationStatus.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    isError ? "AppDangerBrush" : "DialogForegroundBrush");
            }

            // The notification center UI is updated last, after the fields above hold the new
            // snapshot and status.
            UpdateNotificationCenterUi();
        }

        private bool ShouldDeferAutomaticLowStockRefresh()
        {
            // Automatic refreshes wait while the stock view is the main content.
            return MainContent?.Content is VerStock;
        }

        private void ScheduleDeferredLowStockRefresh()
        {
            if (!_lowStockNotificationsEnabled)
            {
                return;
            }

            // Stopping and starting again resets the countdown, so repeated calls merge into a
            // single pending tick.
            _lowStockDeferredRefreshTimer.Stop();
            _lowStockDeferredRefreshTimer.Start();
        }

        private void LowStockDeferredRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // The deferred timer fires once per schedule and stops itself on each tick.
            _lowStockDeferredRefreshTimer.Stop();

            if (!_lowStockNotificationsEnabled)
            {
                return;
            }

            // While the stock view is still open, the refresh is postponed by another full
            // interval, and this repeats until the view changes.
            if (ShouldDeferAutomaticLowStockRefresh())
            {
                ScheduleDeferredLowStockRefresh();
                return;
            }

            // The refresh is started and not awaited, and it is marked as not requested by the
            // user.
            _ = RefreshLowStockNotificationsAsync(invokedFromUser: false);
        }
    }
}
