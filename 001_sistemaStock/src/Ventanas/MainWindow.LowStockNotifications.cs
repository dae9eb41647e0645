/*
 * Routes the main window's menu buttons to their views and runs the low-stock notifications popup.
 * Each navigation handler follows the same sequence: take the navigation gate, register a trace
 * context and build an operation id, log the request, check permission, then highlight the button
 * and delegate to the view method. The gate is released in a finally block. The notification
 * handlers share gesture-suppression state (`_notificacionesCerradoEnElGesto` and
 * `_notificacionesCierreUtc`), so a click that closed the popup does not immediately reopen it.
 * The threshold box accepts only digits and commits through a debounce timer, on Enter, or on
 * focus loss. The settings tab default is picked from the user's section permissions.
 */
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace sistemaStock.Ventanas;

public partial class MainWindow : Window
{
    /// <summary>
    /// Async void click handler. The gate taken at the top stays held across the awaited permission
    /// check and is released only in the finally block, so a second navigation click during the
    /// check is rejected.
    /// </summary>
    private async void Ventas_Click(object s, RoutedEventArgs e)
    {
        // If another navigation already holds the gate, the click is dropped silently, with no log
        // entry and no message.
        if (!TryEnterNavigation(nameof(Ventas), out var navigationToken))
        {
            return;
        }

        try
        {
            // The same "NAV-VTA" prefix is passed to the trace context and to the operation id,
            // and the trace context is registered before the id is built.
            RegisterNavigationTraceContext("NAV-VTA", "AbrirVentas", "Ventas");
            var operationId = BuildNavigationOperationId("NAV-VTA");
            // This timestamp is the starting point for every duracionMs written later for this
            // navigation, including the one in the denial log.
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirVentasSolicitado", "El usuario hizo click en Ventas.", "OK", operationId, extra: BuildNavigationExtra(
                nameof(Ventas),
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            // The permission name is the view name itself ("Ventas"); the user is only shown a
            // message after the denial has been logged.
            if (!await HasNavigationPermissionAsync(nameof(Ventas)))
            {
                AppLog.Advertencia("Navegacion", "AbrirVentasCancelado", "No se pudo abrir Ventas porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    nameof(Ventas),
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On denial the trace context is cleared here because no view will be opened. On
                // success it stays registered, and the operation id and timestamp are handed to
                // Ventas.
                ClearNavigationTraceContext(operationId);
                return;
            }
            HighlightButton(s);
            Ventas(operationId, requestedAtUtc);
        }
        finally
        {
            // Runs on every path, including denial and exceptions from logging, the permission
            // check or Ventas, so the gate is never left held.
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// Same sequence as Ventas_Click, using the "NAV-NOT" prefix and the "Notas" permission.
    /// </summary>
    private async void Notas_Click(object s, RoutedEventArgs e)
    {
        if (!TryEnterNavigation(nameof(Notas), out var navigationToken))
        {
            return;
        }

        try
        {
            RegisterNavigationTraceContext("NAV-NOT", "AbrirNotas", "Notas");
            var operationId = BuildNavigationOperationId("NAV-NOT");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirNotasSolicitado", "El usuario hizo click en Notas.", "OK", operationId, extra: BuildNavigationExtra(
                nameof(Notas),
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            if (!await HasNavigationPermissionAsync(nameof(Notas)))
            {
                AppLog.Advertencia("Navegacion", "AbrirNotasCancelado", "No se pudo abrir Notas porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    nameof(Notas),
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearNavigationTraceContext(operationId);
                return;
            }
            HighlightButton(s);
            Notas(operationId, requestedAtUtc);
        }
        finally
        {
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// Same sequence as Ventas_Click, using the "NAV-INF" prefix and the "Informes" permission.
    /// </summary>
    private async void Informes_Click(object s, RoutedEventArgs e)
    {
        if (!TryEnterNavigation(nameof(Informes), out var navigationToken))
        {
            return;
        }

        try
        {
            RegisterNavigationTraceContext("NAV-INF", "AbrirInformes", "Informes");
            var operationId = BuildNavigationOperationId("NAV-INF");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirInformesSolicitado", "El usuario hizo click en Informes.", "OK", operationId, extra: BuildNavigationExtra(
                nameof(Informes),
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            if (!await HasNavigationPermissionAsync(nameof(Informes)))
            {
                AppLog.Advertencia("Navegacion", "AbrirInformesCancelado", "No se pudo abrir Informes porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    nameof(Informes),
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearNavigationTraceContext(operationId);
                return;
            }
            HighlightButton(s);
            Informes(operationId, requestedAtUtc);
        }
        finally
        {
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// The click is ignored only when the popup was closed during this same gesture and less than
    /// SupresionPorGesto has passed. Otherwise, an open popup has its current snapshot marked as
    /// seen. A closed popup marks everything seen and starts both refreshes.
    /// </summary>
    private async void BtnLowStockNotifications_Click(object sender, RoutedEventArgs e)
    {
        // Example: the popup closed by the press on this button sets the flag with the current
        // time; the Click that follows within SupresionPorGesto fails this test and does nothing,
        // while a later click passes it.
        if (!_notificacionesCerradoEnElGesto ||
            DateTime.UtcNow - _notificacionesCierreUtc >= SupresionPorGesto)
        {
            // Cleared before acting so the suppression applies to at most one click.
            _notificacionesCerradoEnElGesto = false;
            if (popupLowStockNotifications.IsOpen)
            {
                MarkCurrentLowStockSnapshotAsSeen();
            }
            else
            {
                MarkAllNotificationsSeenOnOpen();
                // Both refreshes are started and not awaited (fire-and-forget), so this handler
                // returns at once; their exceptions are not observed here.
                _ = RefreshLowStockNotificationsAsync(invokedFromUser: true);
                _ = RefreshOtherNotificationsAsync();
            }
        }
    }

    /// <summary>
    /// Queued at Background priority instead of called directly. It runs after the current mouse-up
    /// processing, including the button's Click, has read the suppression flag, and only then
    /// clears it for the next gesture.
    /// </summary>
    private void BtnLowStockNotifications_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _ = Dispatcher.BeginInvoke(new Action(MarcarFinDeGestoNotificaciones), DispatcherPriority.Background);
    }

    /// <summary>
    /// DateTime.MinValue makes the elapsed time huge, so any later "less than SupresionPorGesto"
    /// test fails even if the flag were set again without a timestamp.
    /// </summary>
    internal void MarcarFinDeGestoNotificaciones()
    {
        _notificacionesCerradoEnElGesto = false;
        _notificacionesCierreUtc = DateTime.MinValue;
    }

    /// <summary>
    /// A close time is only recorded when the close happened with the cursor over the button; any
    /// other close clears the timestamp so no click is suppressed.
    /// </summary>
    internal void NotificarCierreNotificaciones(bool cerradoEnElGesto)
    {
        _notificacionesCerradoEnElGesto = cerradoEnElGesto;
        _notificacionesCierreUtc = cerradoEnElGesto ? DateTime.UtcNow : DateTime.MinValue;
    }

    /// <summary>
    /// One-shot check. It reads the suppression state, always resets it via
    /// MarcarFinDeGestoNotificaciones, and reports true only if the close was recent and the popup
    /// is still closed.
    /// </summary>
    internal bool EsCierreDelMismoGesto(Popup popup)
    {
        var supresion = _notificacionesCerradoEnElGesto &&
                        (DateTime.UtcNow - _notificacionesCierreUtc) < SupresionPorGesto;
        MarcarFinDeGestoNotificaciones();
        return supresion && !popup.IsOpen;
    }

    /// <summary>
    /// Toggles the settings panel: a visible panel is collapsed, and any other visibility expands
    /// it.
    /// </summary>
    private void BtnLowStockNotificationSettings_Click(object sender, RoutedEventArgs e)
    {
        SetLowStockNotificationSettingsExpanded(bdLowStockNotificationSettings.Visibility != Visibility.Visible);
    }

    /// <summary>
    /// Both refreshes run concurrently and are awaited together, so an exception from either
    /// surfaces in this async void handler.
    /// </summary>
    private async void BtnRefreshLowStockNotifications_Click(object sender, RoutedEventArgs e)
    {
        await Task.WhenAll(
            RefreshLowStockNotificationsAsync(invokedFromUser: true),
            RefreshOtherNotificationsAsync());
    }

    private async void BtnOpenLowStockNotifications_Click(object sender, RoutedEventArgs e)
    {
        await OpenLowStockFromNotificationAsync();
    }

    private void BtnMarkLowStockNotificationsUnread_Click(object sender, RoutedEventArgs e)
    {
        MarkAllNotificationsUnread();
        popupLowStockNotifications.IsOpen = false;
    }

    /// <summary>
    /// Preview entries and stock item cards both carry a StableKey, which selects the item to open;
    /// a sender without a FrameworkElement DataContext of either type does nothing.
    /// </summary>
    private async void LowStockPreviewItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is LowStockPreviewEntry entry)
        {
            await OpenLowStockFromNotificationAsync(entry.StableKey);
        }
        else if (sender is FrameworkElement ficha &&
                 ficha.DataContext is LowStockItem item)
        {
            await OpenLowStockFromNotificationAsync(item.StableKey);
        }
    }

    /// <summary>
    /// Order matters. The gesture close is recorded first, from whether the cursor is over the
    /// button, then the toggle is unchecked. The debounce timer is stopped so a pending threshold
    /// commit does not fire after the popup is gone. The controls are then resynchronized from
    /// settings and the new-item marks are cleared.
    /// </summary>
    private void PopupLowStockNotifications_Closed(object sender, EventArgs e)
    {
        NotificarCierreNotificaciones(CursorSobre(btnLowStockNotifications));
        SincronizarBotonNotificaciones(activo: false);
        _lowStockThresholdDebounceTimer.Stop();
        SetLowStockNotificationSettingsExpanded(false);
        SyncLowStockNotificationControlsFromSettings();
        ClearNewNotificationMarks();
    }

    private void PopupLowStockNotifications_Opened(object sender, EventArgs e)
    {
        // Opening by any route leaves the toggle checked.
        SincronizarBotonNotificaciones(activo: true);
    }

    /// <summary>
    /// Mantiene el botón de la barra en sincronía con el estado real del popup, también cuando
    /// el panel se abre o se cierra por fuera del botón (por ejemplo, clic afuera).
    /// </summary>
    private void SincronizarBotonNotificaciones(bool activo)
    {
        // The null check covers calls before the named button exists, and writing only on change
        // avoids re-raising the toggle's checked events.
        if (btnLowStockNotifications is not null &&
            btnLowStockNotifications.IsChecked != activo)
        {
            btnLowStockNotifications.IsChecked = activo;
        }
    }

    /// <summary>
    /// Programmatic updates to the box set `_isUpdatingLowStockNotificationControls` and must not
    /// schedule a commit.
    /// </summary>
    private void TxtLowStockNotificationThreshold_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingLowStockNotificationControls)
        {
            return;
        }

        // Stop followed by Start restarts the interval, so the commit happens only once typing
        // pauses for the full debounce period.
        _lowStockThresholdDebounceTimer.Stop();
        _lowStockThresholdDebounceTimer.Start();
    }

    /// <summary>
    /// Losing focus commits at once; the timer is stopped first so the same value is not committed
    /// a second time when it fires.
    /// </summary>
    private void TxtLowStockNotificationThreshold_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        _lowStockThresholdDebounceTimer.Stop();
        CommitLowStockThresholdFromPopup(true);
    }

    private void TxtLowStockNotificationThreshold_PreviewTextInput(
        object sender,
        TextCompositionEventArgs e)
    {
        // Rejects any typed composition containing a non-digit, so signs, separators and spaces
        // cannot be entered. char.IsDigit also accepts Unicode decimal digits from other scripts.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// Non-text pastes are cancelled, and text pastes are cancelled if any character is not a
    /// digit; an empty string passes.
    /// </summary>
    private void TxtLowStockNotificationThreshold_Paste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var text = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;
        if (!text.All(char.IsDigit))
        {
            e.CancelCommand();
        }
    }

    private void TxtLowStockNotificationThreshold_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter commits immediately like focus loss, and marks the key handled so it goes no
        // further.
        _lowStockThresholdDebounceTimer.Stop();
        CommitLowStockThresholdFromPopup(true);
        e.Handled = true;
    }

    private void CmbLowStockNotificationPeriodicity_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by the control being refreshed from settings and items
        // whose Tag does not parse as an invariant-culture integer of minutes.
        if (_isUpdatingLowStockNotificationControls ||
            cmbLowStockNotificationPeriodicity.SelectedItem is not ComboBoxItem item ||
            !int.TryParse(
                item.Tag?.ToString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var minutos))
        {
            return;
        }

        // The parsed minutes are normalized before use, so the value stored is the normalized one,
        // not necessarily the Tag.
        minutos = NormalizeLowStockNotificationPeriodicity(minutos);
        if (popupLowStockNotifications.IsOpen)
        {
            // Changing the periodicity while the popup is open counts as having seen the current
            // snapshot.
            MarkCurrentLowStockSnapshotAsSeen();
        }

        // The setting is written only when it actually changes, so re-selecting the same value
        // leaves Settings untouched.
        if (Settings.Default.PeriodicidadNotificacionBajoStockMinutos != minutos)
        {
            Settings.Default.PeriodicidadNotificacionBajoStockMinutos = minutos;
        }
    }

    private async void BuscarPrecios_Click(object sender, RoutedEventArgs e)
    {
        // The region check runs before the gate is taken, so this info message never holds the
        // navigation gate.
        if (!BusinessRegion.IsConfigured)
        {
            CustomMessageBox.ShowInfo(
                "Configurá el país del negocio antes de consultar precios.",
                "Comparador de precios");
            return;
        }

        if (!TryEnterNavigation("BuscadorPrecios", out var navigationToken))
        {
            return;
        }

        try
        {
            RegisterNavigationTraceContext("NAV-PRE", "AbrirBuscadorPrecios", "Buscador de precios");
            var operationId = BuildNavigationOperationId("NAV-PRE");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirBuscadorPreciosSolicitado", "El usuario hizo click en Buscador de precios.", "OK", operationId, extra: BuildNavigationExtra(
                "BuscadorPrecios",
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            // The gate and logs use "BuscadorPrecios", but the permission checked is "Precios".
            if (!await HasNavigationPermissionAsync("Precios"))
            {
                AppLog.Advertencia("Navegacion", "AbrirBuscadorPreciosCancelado", "No se pudo abrir Buscador de precios porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    "BuscadorPrecios",
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearNavigationTraceContext(operationId);
                return;
            }
            HighlightButton(sender);
            BuscarPrecios(operationId, requestedAtUtc);
        }
        finally
        {
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// Returns the position in this array of the first section the user may open, and
    /// AbrirAjustesAsync passes it to AjustesControl as the tab index. The array order therefore
    /// decides which tab opens. Example: without DatosArca and DatosNoFiscales but with Impresora,
    /// the result is 2. If nothing is allowed, the result is 0.
    /// </summary>
    private async Task<int> GetDefaultAjustesTabIndexAsync()
    {
        var secciones = new[]
        {
            "Ajustes.DatosArca",
            "Ajustes.DatosNoFiscales",
            "Ajustes.Impresora",
            "Ajustes.ClaveApiGemini",
            "Ajustes.BaseDeDatos",
            "Ajustes.Respaldo",
            "Ajustes.Extra",
            "Ajustes.Integraciones"
        };
        // All section checks start at once and are awaited together; results keep the array order.
        var permisos = await Task.WhenAll(secciones.Select(s => _permissionService.HasPermissionAsync(s)));
        // With the MySql engine on any role other than "Host", the Respaldo section is treated as
        // hidden.
        var respaldoOculto = Settings.Default.DbEngine == "MySql" && Settings.Default.DbRole != "Host";

        for (var i = 0; i < secciones.Length; i++)
        {
            // Respaldo is only chosen when permitted and not hidden; otherwise the loop moves on
            // to the next section.
            if (secciones[i] == "Ajustes.Respaldo")
            {
                if (permisos[i] && !respaldoOculto)
                {
                    return i;
                }

                continue;
            }

            if (permisos[i])
            {
                return i;
            }
        }

        return 0;
    }

    private async void Arca_Click(object sender, RoutedEventArgs e)
    {
        await AbrirAjustesAsync(sender, null);
    }

    /// <summary>
    /// Opens Settings at a specific destination, highlighting the Arca button as if it had been
    /// clicked.
    /// </summary>
    internal Task AbrirAjustesEnAsync(AjustesDestino destino)
    {
        return AbrirAjustesAsync(btnArca, destino);
    }

    // Cada destino exige además el permiso de su propia sección, no solo el genérico "Ajustes" de entrada.
    private static string PermisoDeDestinoAjustes(AjustesDestino destino)
    {
        return destino switch
        {
            AjustesDestino.DatosNoFiscales => "Ajustes.DatosNoFiscales",
            AjustesDestino.Impresora => "Ajustes.Impresora",
            AjustesDestino.Integraciones => "Ajustes.Integraciones",
            AjustesDestino.ListasPrecios => "Ajustes.Extra",
            AjustesDestino.NubeConexion => "Ajustes.BaseDeDatos",
            _ => "Ajustes"
        };
    }

    /// <summary>
    /// Unlike the other handlers, the trace context is cleared in finally on every path.
    /// operationId is declared outside the try so finally can read it even when the method returns
    /// before it is set.
    /// </summary>
    private async Task AbrirAjustesAsync(object? sender, AjustesDestino? destino)
    {
        if (!TryEnterNavigation("Ajustes", out var navigationToken))
        {
            return;
        }

        string? operationId = null;
        try
        {
            // Runs before any trace context exists, so this denial is logged without an operation
            // id. The section permission is only checked once "Ajustes" itself is allowed.
            if (destino != null &&
                (!await HasNavigationPermissionAsync("Ajustes") ||
                 !await HasNavigationPermissionAsync(PermisoDeDestinoAjustes(destino.Value))))
            {
                AppLog.Advertencia(
                    "Navegacion",
                    "AbrirAjustesCancelado",
                    "No se pudo abrir la sección de Ajustes solicitada porque el usuario no tiene permiso.",
                    "DENEGADO",
                    extra: new Dictionary<string, string> { ["Destino"] = destino.Value.ToString() });
                CustomMessageBox.Show(
                    "No tenés permiso para abrir esta sección de Ajustes. Pedile a un administrador que la configure.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            RegisterNavigationTraceContext("NAV-AJS", "AbrirAjustes", "Ajustes");
            operationId = BuildNavigationOperationId("NAV-AJS");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirAjustesSolicitado", "El usuario hizo click en Ajustes.", "OK", operationId, extra: BuildNavigationExtra(
                "Ajustes",
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            HighlightButton(sender);

            // The current view is removed and the dispatcher is given a short delay before the
            // permission check. A denial below therefore has to restore a view with MostrarInicio.
            MainContent.Content = null;
            await Task.Delay(15);

            // Checked again on every path, including after the destination checks above.
            if (!await HasNavigationPermissionAsync("Ajustes"))
            {
                AppLog.Advertencia("Navegacion", "AbrirAjustesCancelado", "No se pudo abrir Ajustes porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    "Ajustes",
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                MostrarInicio(null);
                return;
            }

            // The tab index is only computed without a destination; with one, AjustesControl is
            // built from the destination, and the log note records the destination instead.
            var tabIndex = destino == null ? await GetDefaultAjustesTabIndexAsync() : -1;
            MainContent.Content = destino != null ? new AjustesControl(destino.Value) : new AjustesControl(tabIndex);
            AppLog.Info("Navegacion", "AbrirAjustesVisible", "Ajustes visible en el contenedor principal.", "OK", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                "Ajustes",
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                note: destino == null ? $"TabIndex={tabIndex}" : $"Destino={destino}"));
            LogNavigationSlowIfNeeded("AbrirAjustes", "Ajustes", operationId, requestedAtUtc, MainContent.Content?.GetType().Name, note: destino == null ? $"TabIndex={tabIndex}" : $"Destino={destino}");
        }
        finally
        {
            ClearNavigationTraceContext(operationId);
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// Reuses the Gemini click handler with the bar button as sender, so the same gate, feature
    /// flag and permission checks apply.
    /// </summary>
    internal void AbrirCentroConsultasIa()
    {
        IrAGemini_Click(btnGeminiBarra, new RoutedEventArgs());
    }

    /// <summary>
    /// Opens Stock through the home navigation, then shows purchase invoices only if the content
    /// actually ended up as VerStock.
    /// </summary>
    internal async Task AbrirFacturasCompraAsync()
    {
        await AbrirDesdeInicioAsync(InicioDestino.Stock);
        if (MainContent.Content is VerStock verStock)
        {
            verStock.MostrarFacturasCompra();
        }
    }

    /// <summary>
    /// Returns false when the stock view could not be shown or the content is not VerStock; true
    /// once the ids have been handed to it.
    /// </summary>
    internal async Task<bool> AbrirEtiquetasAsync(IReadOnlyCollection<int> productIds, string? origen, bool forceRefresh = false)
    {
        if (!await MostrarStockAsync(forceRefresh))
        {
            return false;
        }

        if (MainContent.Content is not VerStock verStock)
        {
            return false;
        }

        verStock.MostrarEtiquetas(productIds, origen, forceRefresh);
        return true;
    }

    private async void IrAGemini_Click(object s, RoutedEventArgs e)
    {
        if (!TryEnterNavigation("Gemini", out var navigationToken))
        {
            return;
        }

        try
        {
            RegisterNavigationTraceContext("NAV-GEM", "AbrirGemini", "Gemini");
            var operationId = BuildNavigationOperationId("NAV-GEM");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirGeminiSolicitado", "El usuario hizo click en Gemini.", "OK", operationId, extra: BuildNavigationExtra(
                "Gemini",
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));

            // The feature flag is checked before permission, so a disabled feature shows the info
            // message whatever the user's permissions.
            if (!Settings.Default.GeminiHabilitado)
            {
                AppLog.Advertencia("Navegacion", "AbrirGeminiCancelado", "No se pudo abrir Gemini porque la funcionalidad esta deshabilitada.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    "Gemini",
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show(
                    "La funcionalidad de Gemini esta deshabilitada.",
                    "Funcion desactivada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                ClearNavigationTraceContext(operationId);
                return;
            }

            if (!await HasNavigationPermissionAsync("Gemini"))
            {
                AppLog.Advertencia("Navegacion", "AbrirGeminiCancelado", "No se pudo abrir Gemini porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    "Gemini",
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearNavigationTraceContext(operationId);
                return;
            }

            HighlightButton(s);
            IrAGemini(operationId, requestedAtUtc);
        }
        finally
        {
            _navigationGate.Exit(navigationToken);
        }
    }

    private void Salir_Click(object s, RoutedEventArgs e)
    {
        Salir();
    }

    private async void GestionUsuarios_Click(object sender, RoutedEventArgs e)
    {
        if (!TryEnterNavigation(nameof(GestionUsuarios), out var navigationToken))
        {
            return;
        }

        try
        {
            RegisterNavigationTraceContext("NAV-USR", "AbrirUsuarios", "Gestion de usuarios");
            var operationId = BuildNavigationOperationId("NAV-USR");
            var requestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", "AbrirUsuariosSolicitado", "El usuario hizo click en Gestion de usuarios.", "OK", operationId, extra: BuildNavigationExtra(
                nameof(GestionUsuarios),
                requestedAtUtc,
                MainContent.Content?.GetType().Name,
                "MainWindowButton"));
            if (!await HasNavigationPermissionAsync(nameof(GestionUsuarios)))
            {
                AppLog.Advertencia("Navegacion", "AbrirUsuariosCancelado", "No se pudo abrir Gestion de usuarios porque el usuario no tiene permiso.", "DENEGADO", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                    nameof(GestionUsuarios),
                    requestedAtUtc,
                    MainContent.Content?.GetType().Name,
                    "MainWindowButton"));
                CustomMessageBox.Show("No tenés permiso...", "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearNavigationTraceContext(operationId);
                return;
            }
            HighlightButton(sender);

            // The view is built inline here instead of through a separate view method, and the
            // visible log is written immediately after.
            MainContent.Content = new GestionUsuarios();
            AppLog.Info("Navegacion", "AbrirUsuariosVisible", "Gestion de usuarios visible en el contenedor principal.", "OK", operationId, duracionMs: GetNavigationDurationMs(requestedAtUtc), extra: BuildNavigationExtra(
                nameof(GestionUsuarios),
                requestedAtUtc,
                MainContent.Content?.GetType().Name));
        }
        finally
        {
            _navigationGate.Exit(navigationToken);
        }
    }

    /// <summary>
    /// Wraps a UserControl in a fixed-size tool window centred on this window and blocks until it
    /// closes, returning the ShowDialog result.
    /// </summary>
    private bool? ShowUserControlDialog(UserControl control, string title)
    {
        var dlg = new Window
        {
            Title = title,
            Content = control,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false
        };
        // A resource reference, not a fixed brush, so the background follows the
        // MaterialDesignPaper resource if it changes.
        dlg.SetResourceReference(BackgroundProperty, "MaterialDesignPaper");
        return dlg.ShowDialog();
    }

    private void BarraSuperior_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is not pressed, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
