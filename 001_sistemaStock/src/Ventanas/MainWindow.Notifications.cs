/*
 * Keeps the main window's notification popup in step with the notification center, and builds the
 * window's services, timers and event subscriptions. UpdateNotificationCenterUi reads one state
 * snapshot and derives from it the badge, tooltip, section list, empty state and summary. Keys
 * that are marked seen while the popup is open are also kept in _newNotificationKeys, so they can
 * still be shown as new. Refresh requests for the other sources go into _otherRefreshRequested,
 * wait on a debounce timer, and then run through a RefreshCoalescer off the UI thread. The
 * constructor subscribes handlers to services and static events, and the Closed handler removes
 * them again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Web.WebView2.Core;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Services.Notifications;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ThreadTimer = System.Threading.Timer;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana principal de la aplicación con navegación lateral entre secciones.
    /// </summary>
    public partial class MainWindow : Window
    {
        private void UpdateNotificationCenterUi()
        {
            // Every visual below comes from this one state object, so call this method again after
            // any mark, unmark or refresh. The null-forgiving operator means it throws if the
            // notification center has not been created yet.
            var state = _notificationCenter!.GetState();
            var highPriority = state.HasUnseenHighPriority;

            txtLowStockNotificationBadge.Text = state.BadgeText;
            // The badge text is always set, but the badge only shows when the bell is available
            // and at least one notice is unseen. With zero unseen notices it is collapsed whatever
            // the text says.
            bdgLowStockNotifications.Visibility = _notificationBellAvailable && state.UnseenCount > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // SetResourceReference keeps the brushes tied to theme resources, so a theme change
            // updates them. The background, border and text brushes all switch together when any
            // unseen notice is high priority.
            bdgLowStockNotifications.SetResourceReference(
                Border.BackgroundProperty,
                highPriority ? "AppDangerActionBrush" : "AppWarningBackgroundBrush");
            bdgLowStockNotifications.SetResourceReference(
                Border.BorderBrushProperty,
                highPriority ? "MaterialDesignPaper" : "AppWarningBorderBrush");
            txtLowStockNotificationBadge.SetResourceReference(
                TextBlock.ForegroundProperty,
                highPriority ? "AppDangerActionForegroundBrush" : "AppWarningForegroundBrush");

            // The same text is used as the automation name, so screen readers hear the count too.
            // For example, 3 unseen notices gives "Avisos: 3 sin ver", and 0 gives just "Avisos".
            var tooltip = state.UnseenCount > 0
                ? $"Avisos: {state.UnseenCount} sin ver"
                : "Avisos";
            btnLowStockNotifications.ToolTip = tooltip;
            System.Windows.Automation.AutomationProperties.SetName(btnLowStockNotifications, tooltip);

            // The "bajo-stock" section is left out here because it is drawn by
            // panelLowStockSection, which is controlled separately. _newNotificationKeys is passed
            // in so each section view can flag the notices it should show as new.
            var visibleSections = state.Sections
                .Where(s => s.IsVisible && !string.Equals(s.Section.Id, "bajo-stock", StringComparison.Ordinal))
                .Select(s => NotificacionSeccionVista.From(s, _newNotificationKeys))
                .ToList();
            itemsNotificationSections.ItemsSource = visibleSections;

            panelLowStockSection.Visibility = _lowStockNotificationsEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;

            // An empty section list means no data has loaded yet. The empty-state text shows only
            // when data exists, no other section is visible and the low-stock panel is hidden.
            var hasSnapshot = state.Sections.Count > 0;
            txtNotificationCenterEmptyState.Visibility = hasSnapshot &&
                visibleSections.Count == 0 &&
                !_lowStockNotificationsEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Worked examples: unseen 2 and total 5 gives "2 sin ver · 5 en total."; unseen 0 and
            // total 1 gives "1 aviso pendiente."; total 0 gives the all-clear text.
            txtNotificationCenterSummary.Text = !hasSnapshot
                ? "Sin datos todavía."
                : state.TotalCount == 0
                    ? "Todo en orden: no hay avisos pendientes."
                    : state.UnseenCount > 0
                        ? $"{state.UnseenCount} sin ver · {state.TotalCount} en total."
                        : state.TotalCount == 1
                            ? "1 aviso pendiente."
                            : $"{state.TotalCount} avisos pendientes.";

            // Marking as unread needs at least one notice to act on.
            btnMarkLowStockNotificationsUnread.IsEnabled = state.TotalCount > 0;
        }

        /// <summary>
        /// Al abrir el panel se recuerdan como nuevos los avisos aún no vistos de las otras
        /// fuentes y luego se dan todos por vistos.
        /// </summary>
        private void MarkAllNotificationsSeenOnOpen()
        {
            // Unseen keys are gathered before MarkSeen runs, so they are captured while still
            // unseen. Only the ids in _otherNotificationSectionIds are remembered this way.
            foreach (var sectionId in _otherNotificationSectionIds)
            {
                RememberNewKeys(sectionId);
            }
            // Passing null marks every section seen, not just one section.
            _notificationCenter!.MarkSeen(null);
            UpdateNotificationCenterUi();
        }

        private void RememberNewKeys(string sectionId)
        {
            // Because this is a HashSet with ordinal comparison, a key that is already remembered
            // is not stored twice.
            foreach (var key in _notificationCenter!.GetUnseenKeys(sectionId))
            {
                _newNotificationKeys.Add(key);
            }
        }

        private void ClearNewNotificationMarks()
        {
            // Returning early avoids rebuilding the popup when there are no marks to clear.
            if (_newNotificationKeys.Count == 0)
            {
                return;
            }
            _newNotificationKeys.Clear();
            UpdateNotificationCenterUi();
        }

        private void MarkAllNotificationsUnread()
        {
            // Once everything is unread again, the "new" marks have no meaning, so they are
            // cleared together.
            _notificationCenter!.MarkUnread(null);
            _newNotificationKeys.Clear();
            // When a low-stock snapshot exists, the redraw goes through the low-stock path,
            // reusing the stored status message and error flag.
            if (_currentLowStockSnapshot is not null)
            {
                UpdateLowStockNotificationUi(_currentLowStockSnapshot, _lowStockStatusMessage, _lowStockStatusIsError);
                return;
            }
            UpdateNotificationCenterUi();
        }

        /// <summary>
        /// Marca secciones de otras fuentes para refrescar y reinicia la espera antes de recalcularlas.
        /// </summary>
        internal void RequestNotificationRefresh(params string[] sectionIds)
        {
            // The request is sent back to the UI thread because it touches a timer and a HashSet
            // that are not guarded for other threads. Service events such as the AFIP queue update
            // call this method.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => RequestNotificationRefresh(sectionIds), DispatcherPriority.Background);
                return;
            }

            // With no ids, every known other section is targeted. Ids that are not in the known
            // list are skipped without any error.
            var targets = sectionIds.Length > 0 ? sectionIds : _otherNotificationSectionIds.ToArray();
            foreach (var sectionId in targets)
            {
                if (_otherNotificationSectionIds.Contains(sectionId))
                {
                    _otherRefreshRequested.Add(sectionId);
                }
            }

            // If no valid id was requested, the timer is not restarted.
            if (_otherRefreshRequested.Count == 0)
            {
                return;
            }

            // Stopping and then starting resets the interval, so a burst of requests produces one
            // refresh after the last request in the burst.
            _otherNotificationsDebounceTimer!.Stop();
            _otherNotificationsDebounceTimer.Start();
        }

        private void OtherNotificationsDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped so it fires only once per burst. Passing an empty array adds no
            // ids, so only the ids already requested get refreshed.
            _otherNotificationsDebounceTimer!.Stop();
            _ = RefreshOtherNotificationsAsync(Array.Empty<string>());
        }

        private void OtherNotificationsTimer_Tick(object? sender, EventArgs e)
        {
            // A periodic tick passes null, which queues every known other section.
            _ = RefreshOtherNotificationsAsync();
        }

        private void ControlCajaWindow_SesionCerrada()
        {
            // Closing a cash session can create a closure with a difference, so only that section
            // is refreshed.
            RequestNotificationRefresh("cierres-diferencia");
        }

        private async Task RefreshOtherNotificationsAsync(IEnumerable<string>? sectionIds = null)
        {
            // Ids are added to the shared set before entering the coalescer. The delegate empties
            // the set when it runs, so ids from overlapping calls are taken together by whichever
            // run empties it.
            foreach (var sectionId in sectionIds ?? _otherNotificationSectionIds)
            {
                _otherRefreshRequested.Add(sectionId);
            }

            // An exception is swallowed with no logging, so a failed pass leaves the popup as it
            // was until the next debounced or periodic tick.
            try
            {
                await _otherNotificationsRefresh!.RunAsync(async () =>
                {
                    // The ids are checked against the known list again, because callers that pass
                    // explicit ids can add unknown ones to the set.
                    var targets = _otherRefreshRequested
                        .Where(_otherNotificationSectionIds.Contains)
                        .ToArray();
                    _otherRefreshRequested.Clear();

                    if (targets.Length == 0)
                    {
                        return;
                    }

                    // The refresh runs on a pool thread. The continuation then updates UI
                    // controls, so it must come back on the dispatcher context it started on.
                    await Task.Run(() => _notificationCenter!.RefreshAsync(targets));
                    // While the popup is open, refreshed notices are shown as new but are marked
                    // seen at once, so the badge does not count notices the user is already
                    // looking at.
                    if (popupLowStockNotifications!.IsOpen)
                    {
                        foreach (var sectionId in targets)
                        {
                            RememberNewKeys(sectionId);
                            _notificationCenter!.MarkSeen(sectionId);
                        }
                    }
                    UpdateNotificationCenterUi();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Navega a la sección del aviso. El panel se cierra antes de navegar, aunque el destino
        /// no se pueda abrir, para que no quede tapando la pantalla.
        /// </summary>
        private async void NotificationItem_Click(object sender, RoutedEventArgs e)
        {
            // Only clicks whose DataContext is a notice item navigate; any other sender is
            // ignored.
            if (sender is FrameworkElement { DataContext: NotificacionItemVista item })
            {
                await NavigateFromNotificationAsync(item.Target);
            }
        }

        private async void NotificationSectionAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: NotificacionSeccionVista section })
            {
                // A section's action button uses the section-wide target instead of a single
                // item's target.
                await NavigateFromNotificationAsync(section.ViewAllTarget);
            }
        }

        private async Task NavigateFromNotificationAsync(NotificationTarget target)
        {
            // A target with no kind returns before the popup is closed, so clicking a notice that
            // cannot navigate leaves the popup open.
            if (target.Kind == NotificationTargetKind.None)
            {
                return;
            }
            // The popup is closed outside the try, so it stays closed even when navigation fails.
            popupLowStockNotifications.IsOpen = false;
            try
            {
                switch (target.Kind)
                {
                    case NotificationTargetKind.LowStock:
                        await OpenLowStockFromNotificationAsync(target.ItemKey);
                        break;
                    case NotificationTargetKind.StockSharedBarcode:
                        await AbrirDesdeInicioAsync(InicioDestino.Stock);
                        // The ItemKey is used as a barcode search only after the stock view has
                        // loaded and is the current content. A blank key just opens the stock
                        // view.
                        if (MainContent.Content is VerStock verStock && !string.IsNullOrWhiteSpace(target.ItemKey))
                        {
                            verStock.BuscarPorCodigo(target.ItemKey);
                        }
                        break;
                    case NotificationTargetKind.ArcaHistorialConProblemas:
                        // Va directo a la lista de solo comprobantes observados o con error fiscal.
                        await MostrarComprobantesConProblemaFiscalAsync();
                        break;
                    case NotificationTargetKind.CajaSesion:
                        // A specific session opens only when both the id and the opening time are
                        // known; the closing time may be missing. Otherwise the general cash
                        // reports open.
                        if (target.SessionId.HasValue && target.SessionOpenedAt.HasValue)
                        {
                            await AbrirDesdeInicioAsync(InicioDestino.InformesCaja, new InicioCajaSesion(
                                target.SessionId.Value, target.SessionOpenedAt.Value, target.SessionClosedAt));
                        }
                        else
                        {
                            await AbrirDesdeInicioAsync(InicioDestino.InformesCaja);
                        }
                        break;
                    case NotificationTargetKind.CajaCierresConDiferencia:
                        await AbrirDesdeInicioAsync(InicioDestino.InformesCaja);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and shown to the user instead of being rethrown, because
                // the callers are async void click handlers.
                AppLog.Error(
                    "Avisos",
                    "NavegarDesdeAviso",
                    $"No se pudo abrir el destino del aviso ({target.Kind}).",
                    ex,
                    "FALLA");
                CustomMessageBox.Show(
                    "No se pudo abrir esa sección. Vuelva a intentarlo desde el menú.",
                    "Avisos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private readonly StringBuilder _barcodeScanBuffer = new();
        private DateTime _barcodeLastInput = DateTime.MinValue;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on the
        /// thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource _visibilidadInicialAplicada =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Guía paso a paso manual.
        private IReadOnlyList<GuiaPaso> _guiaPasos = Array.Empty<GuiaPaso>();
        /// <summary>
        /// The index starts at -1, one below the first step index 0.
        /// </summary>
        private int _guiaIndice = -1;

        // Otras fuentes del centro de notificaciones.
        private readonly RefreshCoalescer _otherNotificationsRefresh = new();
        /// <summary>
        /// Ordinal comparison means section ids must match exactly, including letter case.
        /// </summary>
        private readonly HashSet<string> _otherRefreshRequested = new(StringComparer.Ordinal);
        private List<string> _otherNotificationSectionIds = new();

        /// <summary>
        /// Avisos que el popup muestra como nuevos aunque ya se hayan dado por vistos.
        /// </summary>
        private readonly HashSet<string> _newNotificationKeys = new(StringComparer.Ordinal);


        private readonly NavigationGate _navigationGate = new(null);

        /// <summary>Copia de los productos mostrados en el popup de bajo stock.</summary>
        private IReadOnlyList<LowStockPreviewEntry> _currentLowStockPreviewItems = Array.Empty<LowStockPreviewEntry>();

        /// <summary>
        /// Orden de recencia de los productos con bajo stock (solo en memoria, se reinicia con
        /// la aplicación).
        /// </summary>
        private readonly Dictionary<string, long> _lowStockPreviewRecencyOrder = new(StringComparer.Ordinal);

        /// <summary>
        /// This is the sidebar's starting expanded width in device-independent units.
        /// </summary>
        private double _sidebarExpandedWidth = 240;
        private DateTime _notificacionesCierreUtc = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();
            UiTransitions.AnimateContentChanges(MainContent);
            // handledEventsToo lets the window see clicks that inner controls have already marked
            // handled.
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(NavigationButton_PreviewMouseLeftButtonDown), handledEventsToo: true);
            LogoHelper.LogoChanged += SidebarLogo_Changed;
            RefreshSidebarBusinessLogoAsync();
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(CerrarPanelCuentaAlPulsarFuera), handledEventsToo: true);
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(SidebarAccountPopup_KeyDown), handledEventsToo: true);
            Deactivated += (_, _) => CerrarPanelCuenta();
            WindowChromeHelper.ApplySafeGlassFrame(this, new Thickness(1));
            try
            {
                // If PermissionService cannot be resolved, a fallback is built from the app
                // settings with a NullDatabaseHelper, so permission checks still have an instance.
                _permissionService = App.ServiceProvider.GetRequiredService<PermissionService>();
            }
            catch (Exception)
            {
                // Si no se pudo resolver desde DI, se crea uno sin base de datos.
                var accessSettings = AccessControlHelper.LoadFromAppSettings();
                _permissionService = new PermissionService(new NullDatabaseHelper(), Microsoft.Extensions.Options.Options.Create(accessSettings));
            }
            // GetService returns null when nothing is registered. The NullDatabaseHelper fallback
            // means _dbHelper and the snapshot service built from it always get an instance.
            _dbHelper = App.ServiceProvider.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper
                ?? new NullDatabaseHelper();
            _lowStockSnapshotService = new LowStockSnapshotService(_dbHelper);
            // The notification center is set up before the timers and event subscriptions that can
            // trigger refreshes.
            InitializeNotificationCenter();
            // The interval in the settings goes through NormalizeLowStockNotificationPeriodicity
            // before being used as minutes.
            _lowStockNotificationTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(NormalizeLowStockNotificationPeriodicity(
                    Settings.Default.PeriodicidadNotificacionBajoStockMinutos))
            };
            _lowStockNotificationTimer.Tick += LowStockNotificationTimer_Tick;
            // Threshold edits within 450 ms of each other are combined into one recalculation.
            _lowStockThresholdDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            _lowStockThresholdDebounceTimer.Tick += LowStockThresholdDebounceTimer_Tick;
            _lowStockDeferredRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _lowStockDeferredRefreshTimer.Tick += LowStockDeferredRefreshTimer_Tick;
            _automaticUpdateCheckTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(UpdateChecker.GetAutomaticUpdateCheckIntervalMinutes())
            };
            _automaticUpdateCheckTimer.Tick += AutomaticUpdateCheckTimer_Tick;
            ActualizacionesNegocioStore.PoliticaCambiada += OnPoliticaActualizacionesCambiada;

            // These services are optional and may be null; each later use checks for null.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _productEventService = App.ServiceProvider.GetService<ProductEventService>();
            _cloudOfflineRuntime = App.ServiceProvider.GetService<CloudOfflineRuntimeService>();
            _afipQueueService = App.ServiceProvider.GetService<AfipQueueService>();
            _afipHealthMonitor = App.ServiceProvider.GetService<AfipHealthMonitorService>();
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyButtonClickCancelPendingIngresoMultiple), handledEventsToo: true);
            StateChanged += MainWindow_StateChanged;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closing += (_, e) => { };
            // Every subscription made in the constructor is removed here. This matters most for
            // static events such as Settings.Default, LogoHelper, App and SucursalContextHelper,
            // which would otherwise keep the closed window reachable. The timers are stopped as
            // well.
            Closed += (_, _) =>
            {
                Settings.Default.PropertyChanged -= Settings_PropertyChanged;
                LogoHelper.LogoChanged -= SidebarLogo_Changed;
                _sidebarLogoClosed = true;
                _sidebarLogoRevision++;
                App.CompatibilityStatusChanged -= App_CompatibilityStatusChanged;
                App.StockLevelsChanged -= App_StockLevelsChanged;
                if (_connectionMonitor != null)
                {
                    _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                    _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
                }
                if (_cloudOfflineRuntime != null)
                {
                    _cloudOfflineRuntime.SnapshotChanged -= CloudOfflineRuntime_SnapshotChanged;
                }
                if (_afipQueueService != null)
                {
                    _afipQueueService.QueueUpdated -= AfipQueueService_QueueUpdated;
                }
                if (_afipHealthMonitor != null)
                {
                    _afipHealthMonitor.EstadoCambiado -= AfipHealthMonitor_EstadoCambiado;
                }
                if (_productEventService != null)
                {
                    _productEventService.ProductUpdated -= ProductEventService_ProductUpdated;
                }
                _automaticUpdateCheckTimer.Stop();
                _automaticUpdateCheckTimer.Tick -= AutomaticUpdateCheckTimer_Tick;
                ActualizacionesNegocioStore.PoliticaCambiada -= OnPoliticaActualizacionesCambiada;
                SucursalContextHelper.SucursalActivaChanged -= MainWindow_SucursalActivaChanged;
                _lowStockNotificationTimer.Stop();
                _lowStockNotificationTimer.Tick -= LowStockNotificationTimer_Tick;
                _lowStockThresholdDebounceTimer.Stop();
                _lowStockThresholdDebounceTimer.Tick -= LowStockThresholdDebounceTimer_Tick;
                _lowStockDeferredRefreshTimer.Stop();
                _lowStockDeferredRefreshTimer.Tick -= LowStockDeferredRefreshTimer_Tick;
                DisposeNotificationCenter();
                DisposeBarcodeScanner();
            };

            Settings.Default.PropertyChanged += Settings_PropertyChanged;

            if (_connectionMonitor != null)
            {
                // Removing before adding ensures each handler is attached only once.
                _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
                _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;
            }
            if (_cloudOfflineRuntime != null)
            {
                _cloudOfflineRuntime.SnapshotChanged -= CloudOfflineRuntime_SnapshotChanged;
                _cloudOfflineRuntime.SnapshotChanged += CloudOfflineRuntime_SnapshotChanged;
                _cloudOfflineSnapshot = _cloudOfflineRuntime.Snapshot;
            }
            if (_afipQueueService != null)
            {
                _afipQueueService.QueueUpdated -= AfipQueueService_QueueUpdated;
                _afipQueueService.QueueUpdated += AfipQueueService_QueueUpdated;
            }
            if (_afipHealthMonitor != null)
            {
                // La verificación periódica de ARCA publica el cambio de estado online/offline.
                _afipHealthMonitor.EstadoCambiado -= AfipHealthMonitor_EstadoCambiado;
                _afipHealthMonitor.EstadoCambiado += AfipHealthMonitor_EstadoCambiado;
            }
            InitializeBarcodeScanner();
            App.CompatibilityStatusChanged += App_CompatibilityStatusChanged;
            App.StockLevelsChanged += App_StockLevelsChanged;
            SucursalContextHelper.SucursalActivaChanged += MainWindow_SucursalActivaChanged;
            if (_productEventService != null)
            {
                _productEventService.ProductUpdated -= ProductEventService_ProductUpdated;
                _productEventService.ProductUpdated += ProductEventService_ProductUpdated;
            }
            // The current compatibility status is applied immediately instead of waiting for the
            // first change event.
            App_CompatibilityStatusChanged(App.CompatibilityStatus);
        }

        /// <summary>
        /// A click on any button outside the Ventas view cancels a pending "INGRESO MULTIPLE"
        /// opening. Because the handler is registered with handledEventsToo, it also sees clicks
        /// that were already handled.
        /// </summary>
        private void OnAnyButtonClickCancelPendingIngresoMultiple(object sender, RoutedEventArgs e)
        {
            if (MainContent?.Content is not Ventas ventas || !ventas.HasPendingIngresoMultipleOpen)
            {
                return; // no hay apertura pendiente de "INGRESO MULTIPLE" en la pestaña actual
            }

            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // The search starts at the original source, so a click on text or an icon inside a
            // button still finds the button. Buttons inside the Ventas view are excluded.
            var clickedButton = FindAncestor<ButtonBase>(source);
            if (clickedButton == null || IsDescendantOf(ventas, clickedButton))
            {
                return;
            }

            // The name of the clicked button goes into the reason string passed to the cancel
            // call.
            ventas.CancelPendingIngresoMultipleOpen("mainwindow_button:" + clickedButton.Name);
        }

        /// <summary>
        /// The walk goes up the visual tree and includes the starting element itself. It returns
        /// null when no ancestor of type T exists.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// This also returns true when current is the ancestor itself, which is why a click on the
        /// view counts as inside it.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject ancestor, DependencyObject? current)
        {
            while (current != null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void ProductEventService_ProductUpdated(object? sender, ProductUpdatedEventArgs e)
        {
            // Work is posted to the UI thread at background priority, because the handlers touch
            // the table and the timers.
            Dispatcher.InvokeAsync(() =>
            {
                var mustRefreshBrand = e.Campos.Any(campo => string.Equals(campo, "marca", StringComparison.OrdinalIgnoreCase));
                // When a changed field affects stock levels, or the brand changed, and the item's
                // recency could be recorded, the low-stock list is refreshed and the method stops.
                if ((e.Campos.Any(campo => StockLevelRefreshPolicy.Affects("productos", campo) != StockLevelChangeEffect.NoAffects) || mustRefreshBrand)
                    && TryRememberLowStockItemRecency(e.Descripcion, ParsearStockParaCondicionMinimo()))
                {
                    _lastRefreshPolicy = StockLevelRefreshPolicy.Decide(TiposModuloStock.Productos, _moduloStockPrincipalActivo, mustRefreshBrand);
                    _ = RefreshLowStockNotificationsAsync();
                    return;
                }
                // Otherwise the method continues only for price, precio_final or brand changes
                // that apply to all branches. For example, a "precio" change with
                // TodasLasSucursales false returns here.
                if ((!e.Campos.Any(campo =>
                        string.Equals(campo, "precio", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(campo, "precio_final", StringComparison.OrdinalIgnoreCase))
                    && !mustRefreshBrand)
                    || !e.TodasLasSucursales)
                {
                    return;
                }

                // Changes that come from a sale detail are skipped here.
                if (e.OrigenModulo?.StartsWith("DetalleVenta:", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return;
                }

                RecalcularTodosLosAnchos();
                var tabla = TablaStock;
                // The table reloads only when the policy says the current table or remembered row
                // needs it, and the scroll position is preserved.
                if (StockLevelRefreshPolicy.DebeRecargarTabla(tabla, e.RecordarRow))
                {
                    RecargarTablaPreservandoPosicion(tabla);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// The offline UI is active only in cloud mode with an enabled offline runtime.
        /// </summary>
        private bool IsCloudOfflineUiActive =>
            SucursalContextHelper.IsCloudMode &&
            _cloudOfflineRuntime?.Enabled == true;

        private bool ShouldApplyConnectionLimitedMode()
        {
            // If there is no monitor, the property pattern fails, so limited mode is off. It is
            // also off whenever the cloud offline UI is active.
            return _connectionMonitor is { IsConnected: false } &&
                !IsCloudOfflineUiActive;
        }

        private void CloudOfflineRuntime_SnapshotChanged(CloudOfflineSnapshot snapshot)
        {
            Dispatcher.InvokeAsync(() => ApplyCloudOfflineSnapshot(snapshot), DispatcherPriority.Background);
        }

        private void AfipQueueService_QueueUpdated()
        {
            // The ARCA section refresh is requested on every queue change, whatever the offline
            // state.
            RequestNotificationRefresh("arca");
            if (_cloudOfflineRuntime == null || !IsCloudOfflineUiActive)
            {
                return;
            }

            // The mirror refresh runs on a pool thread without being awaited, and its exceptions
            // are swallowed, so a queue event never waits for it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cloudOfflineRuntime.RefreshMirrorFromOnlineAfterAfipQueueChangeAsync()
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }
    }
}
