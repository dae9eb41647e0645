/*
 * Part of the main window, with three pieces: a retry handler that re-checks the ARCA service and
 * reports the outcome through the banner and a snackbar, a handler that opens the low-stock
 * notification popup from the bell button, and a request object that builds the stock view ahead
 * of time. The retry path uses the health monitor when one exists and otherwise queries the
 * service directly. The preconstruction request compares the generation, user, role, branch and
 * scoping it captured against their live values, and builds nothing if any of them changed.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LiveCharts;
using LiveCharts.Wpf;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        private async void Afip_HealthRetry_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the check so a second click cannot start an
            // overlapping one, and finally re-enables it even when the check throws.
            if (btnAfipHealthRetry != null)
                btnAfipHealthRetry.IsEnabled = false;

            try
            {
                // The outage state is read before checking, from the monitor if present or else
                // from whether the banner is showing. It decides whether a healthy result is
                // announced as a recovery.
                bool huboCaidaPrevia = _afipHealthMonitor != null
                    ? _afipHealthMonitor.ServicioCaido
                    : bdAfipHealthBanner?.Visibility == Visibility.Visible;

                AfipHealthStatus estado = null;
                bool seguiraCaido;

                if (_afipHealthMonitor != null)
                {
                    await _afipHealthMonitor.VerificarUnaVezAsync();
                    seguiraCaido = _afipHealthMonitor.ServicioCaido;
                }
                else
                {
                    estado = await ConsultarEstadoArcaDirectoAsync();
                    // A null status means the direct query got no answer. That case is not treated
                    // as down; the first branch below reports it as a connection problem.
                    seguiraCaido = estado != null && !estado.Operativo;
                }

                if (_afipHealthMonitor == null && estado == null)
                {
                    MostrarSnackbarAfip("No se pudo consultar ARCA. Verificá la conexión a Internet.");
                }
                else if (seguiraCaido)
                {
                    MostrarAfipHealthBanner(true);
                    MostrarSnackbarAfip("ARCA sigue sin responder correctamente.");
                }
                else if (huboCaidaPrevia)
                {
                    MostrarAfipHealthBanner(false);
                    MostrarSnackbarAfip("ARCA volvió a responder con normalidad.");
                }
                else
                {
                    MostrarSnackbarAfip("Los servicios de ARCA responden con normalidad.");
                }
            }
            catch (Exception)
            {
                MostrarSnackbarAfip("No se pudo consultar ARCA. Verificá la conexión a Internet.");
            }
            finally
            {
                if (btnAfipHealthRetry != null)
                    btnAfipHealthRetry.IsEnabled = true;
            }
        }


        private async void LowStockNotifications_Click(object sender, RoutedEventArgs e)
        {
            // When EsCierreDelMismoGesto returns true, the button is resynced to the popup's
            // IsOpen and the handler stops without reopening the popup.
            if (EsCierreDelMismoGesto(popupLowStockNotifications))
            {
                SincronizarBotonNotificaciones(popupLowStockNotifications.IsOpen);
                return;
            }

            if (btnLowStockNotifications?.IsChecked != true)
            {
                popupLowStockNotifications.IsOpen = false;
                return;
            }

            // With limited compatibility, a disabled button or no bell available, the button is
            // synced to closed instead of opening the popup.
            if (_compatibilityLimited || btnLowStockNotifications?.IsEnabled == false || !_notificationBellAvailable)
            {
                SincronizarBotonNotificaciones(false);
                return;
            }

            // Al abrir desde la campana, los cambios deben leerse desde la configuración real.
            // Esto evita que un estado visual viejo o una copia no persistida distorsione la necesidad.
            SyncLowStockNotificationControlsFromSettings();
            SetLowStockNotificationSettingsExpanded(false);
            popupLowStockNotifications.IsOpen = true;
            MarkAllNotificationsSeenOnOpen();

            if (_currentLowStockSnapshot != null)
                MarkCurrentLowStockSnapshotAsSeen();

            // Both refreshes start together after the popup is already open, and the handler
            // awaits both.
            await Task.WhenAll(
                RefreshLowStockNotificationsAsync(invokedFromUser: true),
                RefreshOtherNotificationsAsync());
        }

        /// <summary>
        /// Captures the context at scheduling time. Run builds VerStock only if nothing in that
        /// context has changed since.
        /// </summary>
        private sealed class StockPreconstructionRequest
        {
            public int generation;
            public MainWindow owner;
            public Models.User user;
            public string role;
            public int branch;
            public bool @scoped;
            public Inicio inicio;

            internal bool CanStart()
            {
                // Every captured value must still match: an unchanged generation counter, the same
                // user instance with the same role, the same branch and scoping mode, a loaded,
                // visible and enabled window, Inicio still shown, and no stock view yet. For
                // example, a branch switch or a new login makes Run return without building
                // anything.
                return generation == owner._stockPreconstructionGeneration &&
                       user != null &&
                       ReferenceEquals(App.CurrentUser, user) &&
                       App.CurrentUser.Role == role &&
                       branch == SucursalContextHelper.GetCurrentSucursalId() &&
                       @scoped == SucursalContextHelper.ShouldScopeOperationalDataBySucursal() &&
                       owner.IsLoaded &&
                       owner.IsVisible &&
                       owner.IsEnabled &&
                       ReferenceEquals(owner.MainContent.Content, inicio) &&
                       owner._stockView == null;
            }

            internal void Run()
            {
                if (!CanStart())
                    return;

                // The stopwatch times only the VerStock constructor, for the log entry.
                var stopwatch = Stopwatch.StartNew();
                // Construcción UI-only: no toca ADO.NET.
                owner._stockView = new VerStock();
                AppLog.Info(
                    "Stock",
                    "StockPreconstruido",
                    "Vista de Stock preparada después de Inicio.",
                    resultado: "OK",
                    duracionMs: stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
