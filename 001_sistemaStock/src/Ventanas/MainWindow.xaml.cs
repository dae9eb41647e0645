/*
 * Manages several pieces of the main window: the notice about the end of full updates, a capture
 * of barcode scanner input across the whole window, the demo bar at the foot of the window, and
 * helpers that refresh the open Stock views. The updates notice runs on a background-priority
 * timer. Each tick asks ActualizacionesAvisoPolicy whether a bottom-bar line or a dialog is due,
 * and records which notices were seen in user settings. Scanner input is collected from text-input
 * and key events that already reached the window; Enter sends the collected text to
 * ProcessScannedBarcodeAsync, which routes it to a budget, a sale history or the open sales
 * screen. The low-stock and Stock-view helpers work on the current snapshot and on the views the
 * window holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using PdfiumViewer;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Services.Notifications;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in IniciarAvisoActualizaciones, and each tick runs
        /// ActualizarAvisoActualizaciones(false). It is stopped and set to null when the deadline
        /// disappears, when no notice is pending after the line was shown, or when the window
        /// closes.
        /// </summary>
        private DispatcherTimer? _actualizacionesAvisoTimer;
        /// <summary>
        /// True only while the updates dialog is on screen. It is passed to
        /// DemoAvisosPolicy.PuedeMostrarAviso so a tick that arrives during the modal dialog can
        /// see one is already open.
        /// </summary>
        private bool _actualizacionesAvisoAbierto;
        /// <summary>
        /// Set once the renewal line has been put in the bottom bar. It keeps the line from being
        /// reshown, lets RestaurarLineaActualizaciones put it back, and allows the timer to stop
        /// once no notice is pending.
        /// </summary>
        private bool _actualizacionesLineaMostrada;
        /// <summary>
        /// Guards the RenovarClick subscription so the handler is attached only once, however often
        /// EnlazarRenovacion runs.
        /// </summary>
        private bool _renovacionEnlazada;

        /// <summary>
        /// Maximum gap in milliseconds between characters that still counts as one scan. For
        /// example, characters arriving 30 ms apart join the same buffer, while one arriving 150 ms
        /// after the previous accepted character starts a new buffer.
        /// </summary>
        private const int GlobalScanThresholdMs = 100;
        /// <summary>
        /// The delegates are kept so DisposeBarcodeScanner can remove the exact instances that
        /// AddHandler registered.
        /// </summary>
        private KeyEventHandler? _barcodePreviewKeyDownHandler;
        private TextCompositionEventHandler? _barcodeTextInputHandler;

        // Demo: cartel y barra al pie mientras dura el plazo.
        private DispatcherTimer? _demoBarraTimer;
        /// <summary>
        /// The App whose DemoEstadoCambio event this window subscribed to. It is kept so
        /// DetenerBarraDemo can unsubscribe, because the App object lives longer than the window.
        /// </summary>
        private App? _demoApp;
        private bool _demoAvisoAbierto;
        private bool _demoActivando;
        /// <summary>
        /// While true, ActualizarAvisoActualizaciones returns at once, so the real updates notice
        /// stays out of the way of a simulated one.
        /// </summary>
        private bool _demoPruebaActiva;
        private bool _demoPruebaOcupada;

        private int _guiaRevision;
        private int _guiaUsuarioId;
        private bool _guiaAbierta;
        private bool _guiaEventosConectados;
        // Consejos contextuales: cuál tiene abierto (para no repetirlo), cuál se ofreció y si el vínculo está hecho.
        private GuiaSeccion? _consejoAbierto;
        private int _consejoUsuarioId;
        private bool _consejosConectados;
        private NotificationCenter? _notificationCenter;
        private LowStockNotificationProvider? _lowStockProvider;
        private ArcaNotificationProvider? _arcaProvider;
        private CierresDiferenciaNotificationProvider? _cierresProvider;
        private SharedBarcodeNotificationProvider? _sharedBarcodeProvider;
        private DispatcherTimer? _otherNotificationsTimer;
        private DispatcherTimer? _otherNotificationsDebounceTimer;
        private bool _notificationBellAvailable;
        private int _lowStockProviderThreshold;

        private readonly PermissionService _permissionService;
        private readonly IDatabaseHelper _dbHelper;
        private readonly ConnectionMonitor _connectionMonitor;
        private readonly LowStockSnapshotService _lowStockSnapshotService;
        private readonly DispatcherTimer _lowStockNotificationTimer;
        private readonly DispatcherTimer _lowStockThresholdDebounceTimer;
        private readonly DispatcherTimer _lowStockDeferredRefreshTimer;    // refresco del panel del usuario abierto
        private readonly DispatcherTimer _automaticUpdateCheckTimer;
        private Button? _currentHighlightedButton;
        /// <summary>
        /// Starts as an empty snapshot built with the default threshold, so it is not null before
        /// the first low-stock read. TryRememberLowStockItemRecency compares its Threshold with the
        /// caller's.
        /// </summary>
        private LowStockSnapshot _currentLowStockSnapshot = LowStockSnapshot.Empty(LowStockNotificationDefaults.Threshold);
        private string? _lowStockStatusMessage;
        private bool _lowStockStatusIsError;
        /// <summary>
        /// Only ever incremented. Each remembered item gets the next value, so a larger stamp means
        /// a more recent change.
        /// </summary>
        private long _lowStockPreviewRecencyCounter;
        private bool _layoutAdjustedToScreen;
        private string? _lastCompatibilityNoticeKey;
        private bool _compatibilityLimited;
        private bool _allowWindowClose;
        private bool _handlingWindowClose;
        private bool _isAutomaticUpdateCheckInProgress;
        private bool _lowStockNotificationsEnabled;
        private bool _sidebarVisible = true;
        private bool _sidebarCompact;
        private int _sidebarLogoRevision;
        private bool _sidebarLogoClosed;
        private bool _isLowStockRefreshInProgress;
        private bool _lowStockRefreshPending;
        private bool _lowStockRefreshPendingFromUser;  // pendiente de abrir, que debe refrescar la vista
        private bool _isUpdatingLowStockNotificationControls;
        private bool _notificacionesCerradoEnElGesto;

        private bool _pendingPreparedUpdateRestart;
        private string? _demoAvailableUpdateVersion;

        // Ancho del panel lateral (230–260 según diseño v2.0). Mínimo 190 en splitter.
        private const double SidebarDefaultWidth = 240;
        private const double SidebarMinimumWidth = 190;
        private const double SidebarMaximumWidth = 360;
        private const double SidebarCompactWidth = 64;
        private VerStock? _stockView;
        private bool _stockPreconstructionScheduled;
        private int _stockPreconstructionGeneration;
        private Task? _stockDependenciesWarmupTask;
        private Ventas? _ventasView;
        private BuscadorPrecios? _preciosView;
        private readonly ProductEventService _productEventService = new();
        private readonly CloudOfflineRuntimeService _cloudOfflineRuntime;
        private readonly AfipQueueService _afipQueueService;
        private readonly AfipHealthMonitorService _afipHealthMonitor;
        private CloudOfflineSnapshot _cloudOfflineSnapshot = CloudOfflineSnapshot.Empty;
        private const string MensajeBannerSinConexionPorDefecto =
            "El sistema sigue intentando reconectar cada 10 segundos. Las pantallas que dependen de la base quedan limitadas hasta que vuelva la conexión.";
        private bool _bannerSinConexionVisible;
        private static string? _navigationTraceOperationId;
        private static DateTime? _navigationTraceRequestedAtUtc;
        private const int NavigationSlowThresholdMs = 3000;

        private GeminiChatControl? _geminiView;
        private bool _changingSession;

        // Módulo de stock que muestra la pantalla principal y la última decisión de refresco que
        // tomó un cambio de producto.
        private TiposModuloStock _moduloStockPrincipalActivo = TiposModuloStock.Productos;
        private StockLevelRefreshPolicy? _lastRefreshPolicy;

        /// <summary>
        /// Runs only for a non-demo App that has a FullUpdatesUntilUtc deadline. Any failure here
        /// is logged as a warning and swallowed, so window startup continues without the notice.
        /// </summary>
        private void IniciarAvisoActualizaciones()
        {
            try
            {
                if (Application.Current is not App app || app.IsDemo || !app.FullUpdatesUntilUtc.HasValue)
                {
                    return;
                }

                // Hooks the renew button before anything can show the line, so a click on it
                // always opens WhatsApp.
                EnlazarRenovacion();
                Closed += (_, _) => DetenerAvisoActualizaciones();

                // Background priority lets ticks wait behind input and rendering work on the UI
                // thread.
                _actualizacionesAvisoTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = ActualizacionesAvisoIntervalo
                };
                _actualizacionesAvisoTimer.Tick += (_, _) => ActualizarAvisoActualizaciones(false);
                _actualizacionesAvisoTimer.Start();

                // Passing true at startup means only the bottom line can appear now. A pending
                // dialog waits for the first tick, one interval later.
                ActualizarAvisoActualizaciones(true);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "ActualizacionesAviso",
                    "IniciarFallo",
                    "No se pudo iniciar el aviso de actualizaciones.",
                    "FALLA",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        private void EnlazarRenovacion()
        {
            if (_renovacionEnlazada)
            {
                return;
            }

            DemoBarra.RenovarClick += AbrirWhatsAppRenovacion;
            _renovacionEnlazada = true;
        }

        /// <summary>
        /// Puts the renewal line back only if this window had already shown it and the App still
        /// has a deadline. The text is rebuilt from the current deadline.
        /// </summary>
        private void RestaurarLineaActualizaciones()
        {
            if (!_actualizacionesLineaMostrada
                || Application.Current is not App app
                || !app.FullUpdatesUntilUtc.HasValue)
            {
                return;
            }

            DemoBarra.MostrarRenovacion(ActualizacionesAvisoPolicy.TextoLinea(app.FullUpdatesUntilUtc.Value, null));
            DemoBarra.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows a simulated version of the notice for a trial option, computing a fake deadline
        /// from the option and the current time. If the option maps to no notice moment, only the
        /// line is shown. Unlike the real path, it does not record anything in
        /// ActualizacionesAvisosVistos.
        /// </summary>
        private void MostrarActualizacionesPrueba(DemoPruebaOpcion opcion, DateTimeOffset ahora)
        {
            DateTimeOffset hasta = DemoPruebaPolicy.ActualizacionesHastaSimulada(opcion, ahora);
            ActualizacionesAvisoMomento? momento = DemoPruebaPolicy.MomentoDeActualizaciones(opcion);

            if (!momento.HasValue)
            {
                DemoBarra.MostrarRenovacion(ActualizacionesAvisoPolicy.TextoLinea(hasta, null));
                DemoBarra.Visibility = Visibility.Visible;
                return;
            }

            int opcionElegida = CustomMessageBox.ShowOptions(
                ActualizacionesAvisoPolicy.TextoAviso(momento.Value, hasta, null),
                "Actualizaciones",
                190,
                new[] { "Renovar por WhatsApp", "Más tarde" });

            // The code treats index 0 as the first button, "Renovar por WhatsApp".
            if (opcionElegida == 0)
            {
                AbrirWhatsAppRenovacion();
            }
        }

        /// <summary>
        /// A second call does nothing, because the timer field is already null and the
        /// null-conditional call skips Stop.
        /// </summary>
        private void DetenerAvisoActualizaciones()
        {
            _actualizacionesAvisoTimer?.Stop();
            _actualizacionesAvisoTimer = null;
        }

        /// <summary>
        /// Steps in order: leave for the demo or a running trial simulation; stop when there is no
        /// deadline; show the line once if the policy says so; ask which notice is pending given
        /// the ones already seen; then, unless soloLinea is true or the window is busy, mark the
        /// notice seen, show the dialog and act on the answer. Any exception is logged and
        /// swallowed, so a failing tick does not stop the timer.
        /// </summary>
        private void ActualizarAvisoActualizaciones(bool soloLinea = false)
        {
            try
            {
                if (Application.Current is not App app || app.IsDemo || _demoPruebaActiva)
                {
                    return;
                }

                DateTimeOffset? hasta = app.FullUpdatesUntilUtc;
                if (!hasta.HasValue)
                {
                    // With no deadline there is nothing left to announce, so the timer is stopped
                    // rather than left ticking.
                    DetenerAvisoActualizaciones();
                    return;
                }

                DateTimeOffset ahora = DateTimeOffset.UtcNow;
                // _actualizacionesLineaMostrada is never reset in this method, so the line is
                // shown at most once per window through this path.
                if (!_actualizacionesLineaMostrada && ActualizacionesAvisoPolicy.DebeMostrarLinea(app.IsDemo, hasta, ahora))
                {
                    DemoBarra.MostrarRenovacion(ActualizacionesAvisoPolicy.TextoLinea(hasta.Value, null));
                    DemoBarra.Visibility = Visibility.Visible;
                    _actualizacionesLineaMostrada = true;
                    AppLog.Info(
                        "ActualizacionesAviso",
                        "LineaMostrada",
                        "Se muestra la línea de actualizaciones vencidas.",
                        "OK",
                        null, null, null, null, null);
                }

                ActualizacionesAvisoMomento? momento = ActualizacionesAvisoPolicy.AvisoPendiente(
                    hasta.Value, ahora, Settings.Default.ActualizacionesAvisosVistos);
                if (!momento.HasValue)
                {
                    // The timer stops only once the line is already shown. Otherwise it keeps
                    // ticking so the line can still appear when the policy allows it.
                    if (_actualizacionesLineaMostrada)
                    {
                        DetenerAvisoActualizaciones();
                    }
                    return;
                }

                // The startup call stops here, so a pending dialog is not shown while the window
                // is still opening.
                if (soloLinea)
                {
                    return;
                }

                // The window counts as busy when it is hidden, minimized, not active, showing the
                // guide, or while a sale-critical operation runs. In any of these cases the dialog
                // waits for a later tick.
                bool ocupado = !IsVisible
                    || WindowState == WindowState.Minimized
                    || !IsActive
                    || _guiaAbierta
                    || App.IsSaleCriticalOperationActive;
                // An open payment also blocks the dialog, as does a dialog that is already open.
                if (!DemoAvisosPolicy.PuedeMostrarAviso(HayCobroAbierto(), _actualizacionesAvisoAbierto, ocupado))
                {
                    return;
                }

                // The notice is marked seen and saved before the dialog opens. A later tick, or a
                // restart during the dialog, then finds it already recorded and does not pick the
                // same moment again.
                Settings.Default.ActualizacionesAvisosVistos = ActualizacionesAvisoPolicy.MarcarVisto(
                    Settings.Default.ActualizacionesAvisosVistos, hasta.Value, momento.Value);
                UserSettingsSaveHelper.TrySave("ActualizacionesAvisosVistos", false);

                int opcionElegida;
                // The flag is set before the dialog and cleared in finally, so an exception from
                // the dialog cannot leave it stuck at true.
                _actualizacionesAvisoAbierto = true;
                try
                {
                    AppLog.Info(
                        "ActualizacionesAviso",
                        "Mostrado",
                        "Se muestra el aviso de actualizaciones.",
                        "OK",
                        null, null, null, null,
                        new Dictionary<string, string> { ["Momento"] = momento.Value.ToString() });

                    opcionElegida = CustomMessageBox.ShowOptions(
                        ActualizacionesAvisoPolicy.TextoAviso(momento.Value, hasta.Value, null),
                        "Actualizaciones",
                        190,
                        new[] { "Renovar por WhatsApp", "Más tarde" });
                }
                finally
                {
                    _actualizacionesAvisoAbierto = false;
                }

                AppLog.Info(
                    "ActualizacionesAviso",
                    "Respuesta",
                    "El usuario respondió al aviso de actualizaciones.",
                    "OK",
                    null, null, null, null,
                    new Dictionary<string, string>
                    {
                        ["Momento"] = momento.Value.ToString(),
                        ["Renovar"] = opcionElegida == 0 ? "SI" : "NO"
                    });

                if (opcionElegida == 0)
                {
                    AbrirWhatsAppRenovacion();
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "ActualizacionesAviso",
                    "ActualizarFallo",
                    "No se pudo actualizar el aviso de actualizaciones.",
                    "FALLA",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        /// <summary>
        /// Logs the choice, then hands the renewal URL to the shell. If that fails, it logs the
        /// error and tells the user another way to reach the renewal contact.
        /// </summary>
        private void AbrirWhatsAppRenovacion()
        {
            AppLog.Info(
                "ActualizacionesAviso",
                "Renovar",
                "El usuario eligió renovar las actualizaciones por WhatsApp.",
                "OK",
                null, null, null, null, null);

            try
            {
                // UseShellExecute must be true for a URL. On .NET Core and later it defaults to
                // false, and Process.Start cannot launch a URL without the shell.
                Process.Start(new ProcessStartInfo(ActualizacionesAvisoPolicy.UrlWhatsApp) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "ActualizacionesAviso",
                    "WhatsAppFallo",
                    "No se pudo abrir WhatsApp.",
                    "FALLA",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                CustomMessageBox.ShowInfo(
                    "No pudimos abrir WhatsApp. Escribinos al 11-5555-0199 para renovar tus actualizaciones.",
                    "Actualizaciones");
            }
        }

        /// <summary>
        /// Passing true for handledEventsToo makes the window receive key and text events even
        /// after a child control marked them handled. Without it, text typed into a focused control
        /// would never reach the scanner logic.
        /// </summary>
        private void InitializeBarcodeScanner()
        {
            _barcodePreviewKeyDownHandler = GlobalScanner_PreviewKeyDown;
            _barcodeTextInputHandler = GlobalScanner_TextInput;
            AddHandler(UIElement.PreviewKeyDownEvent, _barcodePreviewKeyDownHandler, true);
            AddHandler(TextCompositionManager.TextInputEvent, _barcodeTextInputHandler, true);
        }

        /// <summary>
        /// Removes the handlers and empties the buffer, so leftover characters cannot join a later
        /// scan.
        /// </summary>
        private void DisposeBarcodeScanner()
        {
            if (_barcodePreviewKeyDownHandler != null)
            {
                RemoveHandler(UIElement.PreviewKeyDownEvent, _barcodePreviewKeyDownHandler);
                _barcodePreviewKeyDownHandler = null;
            }

            if (_barcodeTextInputHandler != null)
            {
                RemoveHandler(TextCompositionManager.TextInputEvent, _barcodeTextInputHandler);
                _barcodeTextInputHandler = null;
            }

            _barcodeScanBuffer.Clear();
        }

        /// <summary>
        /// Builds the scan buffer one text-input event at a time. Input from text boxes, password
        /// boxes and grid cells is not buffered; it only clears a buffer that has gone stale.
        /// Control characters are stripped, and a gap longer than GlobalScanThresholdMs starts
        /// over. For example, with buffer "12" and "3" arriving 40 ms later, the candidate is
        /// "123"; if "3" arrives 250 ms later, the buffer is cleared first and the candidate is
        /// "3".
        /// </summary>
        private void GlobalScanner_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (ShouldIgnoreScannerSource(e.OriginalSource) || string.IsNullOrEmpty(e.Text))
            {
                ResetScannerBufferIfStale();
                return;
            }

            string texto = new string(e.Text.Where(ch => !char.IsControl(ch)).ToArray());
            // Input made only of control characters changes neither the buffer nor its timestamp.
            if (texto.Length == 0)
            {
                return;
            }

            DateTime ahora = DateTime.UtcNow;
            if ((ahora - _barcodeLastInput).TotalMilliseconds > GlobalScanThresholdMs)
            {
                _barcodeScanBuffer.Clear();
            }

            string candidato = _barcodeScanBuffer.Length == 0 ? texto : _barcodeScanBuffer.ToString() + texto;
            // ScanPayloadPrefix decides whether the text can still be the start of a scan, and
            // through capturar whether the characters should be kept from the focused control.
            if (!ScanPayloadPrefix.EsCandidato(candidato, out bool capturar))
            {
                _barcodeScanBuffer.Clear();
                return;
            }

            // The timestamp moves only for accepted characters, so the gap is always measured from
            // the last character that went into the buffer.
            _barcodeLastInput = ahora;
            _barcodeScanBuffer.Append(texto);
            // When capturar is true, marking the event handled keeps the scanned characters out of
            // whatever control has focus.
            e.Handled = capturar;
        }

        /// <summary>
        /// An async void method is used because it is an event handler. The buffer is read and
        /// cleared before the await, so keys typed while the code is processed start a fresh
        /// buffer.
        /// </summary>
        private async void GlobalScanner_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ShouldIgnoreScannerSource(e.OriginalSource))
            {
                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                string codigo = _barcodeScanBuffer.ToString().Trim();
                _barcodeScanBuffer.Clear();
                // Enter is marked handled only when a code was collected, so an ordinary Enter
                // with an empty buffer still reaches the focused control.
                if (!string.IsNullOrEmpty(codigo))
                {
                    e.Handled = true;
                    await ProcessScannedBarcodeAsync(codigo);
                }
                return;
            }

            // These keys end any scan in progress. Other keys leave the buffer alone, and the
            // timing gap in GlobalScanner_TextInput takes care of them.
            if (e.Key == Key.Back || e.Key == Key.Tab || e.Key == Key.Escape)
            {
                _barcodeScanBuffer.Clear();
            }
        }

        private static bool ShouldIgnoreScannerSource(object source)
        {
            // TextBoxBase covers both TextBox and RichTextBox, so typing in any editable text
            // field is never treated as a scan.
            return source is TextBoxBase || source is PasswordBox || source is DataGridCell;
        }

        private void ResetScannerBufferIfStale()
        {
            if ((DateTime.UtcNow - _barcodeLastInput).TotalMilliseconds > GlobalScanThresholdMs)
            {
                _barcodeScanBuffer.Clear();
            }
        }

        /// <summary>
        /// Tries the formats in a fixed order: a budget payload first, then a sale-history payload,
        /// and otherwise the raw code goes to the sales screen if it is showing. A code that
        /// matches neither payload while Ventas is not displayed is dropped without a message.
        /// Exceptions are logged together with the code.
        /// </summary>
        private async Task ProcessScannedBarcodeAsync(string codigo)
        {
            try
            {
                if (PresupuestoBarcodeHelper.TryParsePayload(codigo, out long presupuestoId))
                {
                    // An open sales screen restores the budget in place. Otherwise
                    // MostrarPresupuestoDesdeCodigoAsync checks permission and opens the screen
                    // first.
                    if (MainContent.Content is Ventas ventasAbierta)
                    {
                        await ventasAbierta.RestaurarPresupuestoAsync(presupuestoId, false);
                    }
                    else
                    {
                        await MostrarPresupuestoDesdeCodigoAsync(presupuestoId);
                    }

                    AppLog.Info(
                        "Perifericos",
                        "ScannerPresupuesto",
                        "Se proceso un codigo de presupuesto.",
                        "OK",
                        null, null, null, null,
                        new Dictionary<string, string> { ["PresupuestoId"] = presupuestoId.ToString() });
                    return;
                }

                if (HistorialBarcodeHelper.TryParseVentaPayload(codigo, out long ventaId, out var numeroInterno))
                {
                    await MostrarHistorialVentaAsync(ventaId, numeroInterno, true);
                    AppLog.Info(
                        "Perifericos",
                        "ScannerHistorialVenta",
                        "Se proceso un codigo de historial de venta.",
                        "OK",
                        null, null, null, null,
                        new Dictionary<string, string>
                        {
                            ["VentaId"] = ventaId.ToString(),
                            ["NumeroInterno"] = numeroInterno
                        });
                    return;
                }

                if (MainContent.Content is Ventas ventas)
                {
                    await ventas.ProcesarCodigoExternoAsync(codigo);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Perifericos",
                    "Scanner",
                    "Error al procesar codigo escaneado.",
                    ex,
                    "FALLA",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Codigo"] = codigo });
            }
        }

        /// <summary>
        /// Checks the Ventas permission, reuses the displayed sales screen or creates one and puts
        /// it in MainContent, highlights the sales button, and only then restores the budget,
        /// passing true instead of the false used when the screen was already open.
        /// </summary>
        private async Task MostrarPresupuestoDesdeCodigoAsync(long presupuestoId)
        {
            if (!await _permissionService.HasPermissionAsync("Ventas"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para acceder a Ventas.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None);
                return;
            }

            if (MainContent.Content is not Ventas ventas)
            {
                ventas = new Ventas();
                MainContent.Content = ventas;
            }

            HighlightButton(btnVentasBarra);
            await ventas.RestaurarPresupuestoAsync(presupuestoId, true);
        }

        /// <summary>
        /// Runs only when DemoAvisosPolicy says the demo bar should show for this App. It
        /// subscribes to the bar's events and to the App's state change, arranges cleanup on
        /// Closed, and starts a background timer whose ticks pass true; the first immediate update
        /// passes false.
        /// </summary>
        private void IniciarBarraDemo()
        {
            try
            {
                if (Application.Current is not App app || !DemoAvisosPolicy.DebeMostrarBarra(app.IsDemo, app.DemoExpireAtUtc))
                {
                    return;
                }

                _demoApp = app;
                DemoBarra.LicenciaOpcionElegida += DemoBarra_LicenciaOpcion;
                DemoBarra.YaTengoClaveClick += DemoBarra_YaTengoClave;
                app.DemoEstadoCambio += App_DemoEstadoCambio;
                Closed += (_, _) => DetenerBarraDemo();

                _demoBarraTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = DemoBarraIntervalo
                };
                _demoBarraTimer.Tick += (_, _) => ActualizarBarraDemo(true);
                _demoBarraTimer.Start();

                AppLog.Info(
                    "DemoBarra",
                    "Mostrada",
                    "Se muestra la barra de la demo.",
                    "OK",
                    null, null, null, null, null);
                ActualizarBarraDemo(false);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "DemoBarra",
                    "IniciarFallo",
                    "No se pudo iniciar la barra de la demo.",
                    "FALLA",
                    null, null, null, null,
                    new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        /// <summary>
        /// Stops the timer and unsubscribes from the App. Without the unsubscription, the
        /// longer-lived App would keep calling into a closed window.
        /// </summary>
        private void DetenerBarraDemo()
        {
            if (_demoBarraTimer != null)
            {
                _demoBarraTimer.Stop();
                _demoBarraTimer = null;
            }

            if (_demoApp != null)
            {
                _demoApp.DemoEstadoCambio -= App_DemoEstadoCambio;
                _demoApp = null;
            }
        }

        private void App_DemoEstadoCambio()
        {
            try
            {
                // BeginInvoke queues the update on this window's dispatcher, so it runs on the UI
                // thread whatever thread raised the event, and after the raiser has returned. Any
                // exception from queuing is swallowed.
                Dispatcher.BeginInvoke(new Action(() => ActualizarBarraDemo(false)), DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        /// <summary>Tabla de stock que lista el módulo principal.</summary>
        private string TablaStock => _moduloStockPrincipalActivo == TiposModuloStock.StockPorSucursal
            ? "StockPorSucursal"
            : "Productos";

        /// <summary>El umbral general de bajo stock con que se evalúa la condición de mínimo.</summary>
        private int ParsearStockParaCondicionMinimo()
        {
            // The setting is read on every call, so a changed threshold applies the next time this
            // runs.
            return NormalizeLowStockThreshold(Settings.Default.UmbralBajoStock);
        }

        /// <summary>
        /// Si el producto cambiado está en la tarjeta de bajo stock (leída con ese umbral), lo pasa
        /// al frente de la vista previa como el cambio más reciente. Devuelve si lo encontró.
        /// </summary>
        private bool TryRememberLowStockItemRecency(string? descripcion, int umbral)
        {
            // The field is read once into a local, so every check below uses the same snapshot. A
            // snapshot read with a different threshold may hold different items, so it is
            // rejected.
            var snapshot = _currentLowStockSnapshot;
            if (string.IsNullOrWhiteSpace(descripcion) || snapshot is null || snapshot.Threshold != umbral)
            {
                return false;
            }

            var nombre = descripcion.Trim();
            // Matches the trimmed description against either the article or the display name,
            // ignoring case under the current culture. Several items can match.
            var items = snapshot.Items
                .Where(item => string.Equals(item.Articulo?.Trim(), nombre, StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(item.DisplayName?.Trim(), nombre, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            if (items.Count == 0)
            {
                return false;
            }

            // Every match gets its own new stamp. For example, with the counter at 7 and two
            // matches, they get 8 and 9, and the second becomes the newest.
            foreach (var item in items)
            {
                _lowStockPreviewRecencyOrder[item.StableKey] = ++_lowStockPreviewRecencyCounter;
            }
            return true;
        }

        /// <summary>Las vistas de Stock vivas: la guardada y la que esté a la vista si es otra.</summary>
        private IEnumerable<VerStock> VistasDeStockAbiertas()
        {
            if (_stockView != null)
            {
                yield return _stockView;
            }
            // Yields at most two views. The displayed one is skipped when it is the stored view,
            // so the same view is not processed twice.
            if (MainContent?.Content is VerStock actual && actual != _stockView)
            {
                yield return actual;
            }
        }

        /// <summary>
        /// Vuelve a medir las columnas de las grillas de Stock: un precio o una marca nuevos pueden
        /// pedir otro ancho.
        /// </summary>
        private void RecalcularTodosLosAnchos()
        {
            foreach (var vista in VistasDeStockAbiertas())
            {
                // Walks the whole visual tree of each view with an explicit stack instead of
                // recursion. Every DataGrid found, nested ones included, has its layout refreshed.
                var pendientes = new Stack<DependencyObject>();
                pendientes.Push(vista);
                while (pendientes.Count > 0)
                {
                    var nodo = pendientes.Pop();
                    if (nodo is DataGrid grilla)
                    {
                        DataGridLayoutBehavior.RefreshLayout(grilla);
                    }
                    for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(nodo); i++)
                    {
                        pendientes.Push(System.Windows.Media.VisualTreeHelper.GetChild(nodo, i));
                    }
                }
            }
        }

        /// <summary>
        /// Recarga los productos de las vistas de Stock; cada vista conserva sus filtros y su
        /// búsqueda al recargar.
        /// </summary>
        private void RecargarTablaPreservandoPosicion(string tabla)
        {
            foreach (var vista in VistasDeStockAbiertas())
            {
                // Each open Stock view is told about the change. The tabla argument is only used
                // in the log entry below.
                vista.NotifyExternalProductMutation(0);
            }
            AppLog.Info("Stock", "RecargarTablaPorCambioProducto", "Se recarga la tabla de stock por un cambio de producto.", "OK",
                extra: new Dictionary<string, string> { ["Tabla"] = tabla });
        }
    }
}
