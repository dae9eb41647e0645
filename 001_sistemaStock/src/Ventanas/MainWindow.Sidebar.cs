/*
 * Handles the main window's navigation chrome and its low-stock alert popup. Timer ticks and user
 * actions call RefreshLowStockNotificationsAsync, which lets only one refresh run at a time,
 * queues at most one follow-up, runs the notification-centre refresh off the UI thread, and then
 * redraws the popup. Threshold text typed in the popup is committed to Settings, either after a
 * debounce or explicitly. AplicarVisibilidadInicialAsync sets each module's quick-bar, menu and
 * sidebar button from permissions, then applies the navigation layout and configures
 * notifications. HighlightButton keeps a quick-bar button and its sidebar twin selected together,
 * and the layout and compact-mode methods re-apply the saved highlight after changing the shared
 * fields _sidebarVisible, _sidebarCompact and _sidebarExpandedWidth.
 */
using System.Net.Http;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using MaterialDesignThemes.Wpf;
using System.Linq;
using System.Collections.Generic;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Helpers;
using System.Text.Json;
using System.Globalization;
using System.Windows.Media.Effects;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QRCoder;
using System.Threading;
using sistemaStock.Ventanas.Controles;
using System.Windows.Automation;

namespace sistemaStock.Ventanas;

public partial class MainWindow
{
    /// <summary>
    /// Requests are coalesced: a call made while a refresh is running only records that another
    /// refresh is wanted. The user flag is OR-ed in, so a user request that arrives during an
    /// automatic refresh is still replayed as user-invoked.
    /// </summary>
    private async Task RefreshLowStockNotificationsAsync(bool invokedFromUser = false)
    {
        // While notifications are disabled, the call returns at once and records no pending
        // request.
        if (!_lowStockNotificationsEnabled)
        {
            return;
        }

        if (_isLowStockRefreshInProgress)
        {
            _lowStockRefreshPending = true;
            _lowStockRefreshPendingFromUser |= invokedFromUser;
            return;
        }

        // Only automatic refreshes can be deferred; a user-invoked call skips
        // ShouldDeferAutomaticLowStockRefresh and always runs now.
        if (!invokedFromUser && ShouldDeferAutomaticLowStockRefresh())
        {
            ScheduleDeferredLowStockRefresh();
            return;
        }

        // The flag is set before the first await, so a call that re-enters through the dispatcher
        // while this one is suspended takes the pending branch above.
        _isLowStockRefreshInProgress = true;
        try
        {
            // The "updating" status is shown only when the popup is visible, when the user asked
            // for the refresh, or when nothing has been shown yet, so background ticks with the
            // popup closed do not flash a status line.
            if (popupLowStockNotifications.IsOpen || invokedFromUser || _currentLowStockSnapshot is null)
            {
                UpdateLowStockNotificationUi(
                    _currentLowStockSnapshot,
                    "Actualizando estado de bajo stock...",
                    isError: false);
            }

            // The normalized threshold is published with Volatile.Write because the refresh below
            // starts on a thread-pool thread, and that thread must see the current value.
            Volatile.Write(
                ref _lowStockProviderThreshold,
                NormalizeLowStockThreshold(Settings.Default.UmbralBajoStock));

            // Task.Run keeps the refresh off the UI thread, and the await resumes on the WPF
            // dispatcher, so every UI update below runs on the UI thread.
            var notificationState = await Task.Run(
                () => _notificationCenter.RefreshAsync(new[] { "bajo-stock" }));
            var notificationSection = notificationState.Find("bajo-stock");
            // If notifications were turned off while the refresh was awaited, the result is
            // dropped without touching the UI.
            if (notificationSection is null || !_lowStockNotificationsEnabled)
            {
                return;
            }

            var snapshot = _lowStockProvider.LastSnapshot;
            // On failure the previously shown snapshot is kept; the message depends on whether any
            // valid state was ever shown.
            if (notificationSection.HasFailed || snapshot is null)
            {
                var failureMessage = _currentLowStockSnapshot is null
                    ? "No se pudo obtener el estado de bajo stock."
                    : "No se pudo actualizar ahora. Se mantiene el último estado válido.";
                UpdateLowStockNotificationUi(
                    _currentLowStockSnapshot,
                    failureMessage,
                    isError: true);
                return;
            }

            // The section is marked seen only while the popup is visible, so a refresh with the
            // popup closed keeps the unseen state.
            if (popupLowStockNotifications.IsOpen)
            {
                _notificationCenter.MarkSeen("bajo-stock");
            }

            UpdateLowStockNotificationUi(snapshot, statusMessage: null, isError: false);
        }
        catch (Exception)
        {
            var errorMessage = _currentLowStockSnapshot is null
                ? "No se pudo obtener el estado de bajo stock."
                : "No se pudo actualizar ahora. Se mantiene el último estado válido.";
            UpdateLowStockNotificationUi(
                _currentLowStockSnapshot,
                errorMessage,
                isError: true);
        }
        finally
        {
            // At most one queued refresh is replayed, with its user flag. It is posted at
            // Background priority so it runs after this call unwinds instead of recursing. Both
            // pending flags are cleared first, so requests made during the replay are recorded
            // again.
            _isLowStockRefreshInProgress = false;
            if (_lowStockRefreshPending && _lowStockNotificationsEnabled)
            {
                var refreshFromUser = _lowStockRefreshPendingFromUser;
                _lowStockRefreshPending = false;
                _lowStockRefreshPendingFromUser = false;
                _ = Dispatcher.InvokeAsync(
                    () => RefreshLowStockNotificationsAsync(refreshFromUser),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// revertOnInvalid is false for the debounce path, so a half-typed entry stays as typed; with
    /// true, the box is resynced from Settings and an error is shown.
    /// </summary>
    private void CommitLowStockThresholdFromPopup(bool revertOnInvalid)
    {
        // This returns while code is itself rewriting the text box, as in the rewrite below, so
        // programmatic text changes do not commit again.
        if (_isUpdatingLowStockNotificationControls)
        {
            return;
        }

        var thresholdText = txtLowStockNotificationThreshold.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(thresholdText))
        {
            if (revertOnInvalid)
            {
                SyncLowStockNotificationControlsFromSettings();
                UpdateLowStockNotificationUi(
                    _currentLowStockSnapshot,
                    "Ingresá un umbral válido.",
                    isError: true);
            }

            return;
        }

        // The text is parsed as an invariant-culture integer and negatives are rejected.
        // NumberStyles.Integer accepts a leading sign, so "-3" parses and is then rejected here.
        if (!int.TryParse(
            thresholdText,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var thresholdValue) ||
            thresholdValue < 0)
        {
            if (revertOnInvalid)
            {
                SyncLowStockNotificationControlsFromSettings();
                UpdateLowStockNotificationUi(
                    _currentLowStockSnapshot,
                    "Ingresá un umbral válido.",
                    isError: true);
            }

            return;
        }

        // When the normalized value's text differs from what was typed, the box is rewritten with
        // the caret at the end. For example, "007" or "+7" becomes "7", under the guard flag.
        thresholdValue = NormalizeLowStockThreshold(thresholdValue);
        if (!string.Equals(
            thresholdText,
            thresholdValue.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal))
        {
            _isUpdatingLowStockNotificationControls = true;
            try
            {
                txtLowStockNotificationThreshold.Text = thresholdValue.ToString(CultureInfo.InvariantCulture);
                txtLowStockNotificationThreshold.CaretIndex = txtLowStockNotificationThreshold.Text.Length;
            }
            finally
            {
                _isUpdatingLowStockNotificationControls = false;
            }
        }

        // A valid entry clears any earlier status or error message in the popup.
        if (_currentLowStockSnapshot is not null || !string.IsNullOrWhiteSpace(_lowStockStatusMessage))
        {
            UpdateLowStockNotificationUi(_currentLowStockSnapshot, statusMessage: null, isError: false);
        }

        // An unchanged value writes nothing to Settings; only the seen state is updated when the
        // popup is visible.
        if (Settings.Default.UmbralBajoStock == thresholdValue)
        {
            if (popupLowStockNotifications.IsOpen)
            {
                MarkCurrentLowStockSnapshotAsSeen();
            }

            return;
        }

        if (popupLowStockNotifications.IsOpen)
        {
            // The pending threshold will immediately replace the current snapshot;
            // avoid leaving an outdated count in the user-level seen state.
            MarkCurrentLowStockSnapshotAsSeen();
        }

        // Only the in-memory setting is assigned here; this method makes no save call.
        Settings.Default.UmbralBajoStock = thresholdValue;
    }

    /// <summary>
    /// The popup is closed and the snapshot marked seen before the permission check, so the alert
    /// is acknowledged even when access is denied.
    /// </summary>
    private async Task OpenLowStockFromNotificationAsync(string? stableKey = null)
    {
        popupLowStockNotifications.IsOpen = false;
        MarkCurrentLowStockSnapshotAsSeen();

        if (!await _permissionService.HasPermissionAsync("Informes.BajoStock"))
        {
            CustomMessageBox.Show(
                "No tenés permiso para acceder a esta sección.",
                "Acceso Denegado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        HighlightButton(btnInformesBarra);
        // The recency map is copied into a new ordinal-keyed dictionary, so the report keeps its
        // own copy and is unaffected by later changes to _lowStockPreviewRecencyOrder.
        await AbrirInformesControl().OpenLowStockAsync(
            Settings.Default.UmbralBajoStock,
            autoGenerate: true,
            stableKey: stableKey,
            alertRecencyOrder: new Dictionary<string, long>(
                _lowStockPreviewRecencyOrder,
                StringComparer.Ordinal),
            usarAlertasRecientes: true);
    }

    private void LowStockNotificationTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick is an automatic refresh (invokedFromUser false), so it may be deferred or
        // coalesced; its task is not awaited.
        _ = RefreshLowStockNotificationsAsync();
    }

    private void LowStockThresholdDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped first, so each pause in typing commits once; an invalid entry is
        // left as typed, without being reverted.
        _lowStockThresholdDebounceTimer.Stop();
        CommitLowStockThresholdFromPopup(revertOnInvalid: false);
    }

    // ── Visibilidad según permisos ───────────────────────────────
    private async Task AplicarVisibilidadInicialAsync()
    {
        // Without a logged-in user, no visibility changes and notifications are not configured.
        // For most modules the bar and menu entries each query the permission, and the sidebar
        // button copies the bar button.
        if (App.CurrentUser is null) return;

        btnStockBarra.Visibility = await _permissionService.HasPermissionAsync("Stock")
            ? Visibility.Visible : Visibility.Collapsed;
        mnuStock.Visibility = await _permissionService.HasPermissionAsync("Stock")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnStock.Visibility = btnStockBarra.Visibility;

        // Contactos
        btnContactosBarra.Visibility = await _permissionService.HasPermissionAsync("Contactos")
            ? Visibility.Visible : Visibility.Collapsed;
        mnuContactos.Visibility = await _permissionService.HasPermissionAsync("Contactos")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnContactos.Visibility = btnContactosBarra.Visibility;

        // Ventas
        btnVentasBarra.Visibility = await _permissionService.HasPermissionAsync("Ventas")
            ? Visibility.Visible : Visibility.Collapsed;
        mnuVentas.Visibility = await _permissionService.HasPermissionAsync("Ventas")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnVentas.Visibility = btnVentasBarra.Visibility;

        // Notas
        btnNotasBarra.Visibility = await _permissionService.HasPermissionAsync("Notas")
            ? Visibility.Visible : Visibility.Collapsed;
        mnuNotas.Visibility = await _permissionService.HasPermissionAsync("Notas")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnNotas.Visibility = btnNotasBarra.Visibility;

        // Informes
        var hasInformesPermission = await _permissionService.HasPermissionAsync("Informes");
        btnInformesBarra.Visibility = hasInformesPermission
            ? Visibility.Visible : Visibility.Collapsed;
        mnuInformes.Visibility = hasInformesPermission
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnInformes.Visibility = btnInformesBarra.Visibility;
        // The low-stock permission does not affect visibility here; it is passed only to
        // ConfigureNotificationsAsync.
        var hasBajoStockPermission = await _permissionService.HasPermissionAsync("Informes.BajoStock");

        // Precios locales — según rol + región configurada
        btnBuscarPrecios.Visibility = BusinessRegion.IsConfigured
            && await _permissionService.HasPermissionAsync("Precios")
            ? Visibility.Visible : Visibility.Collapsed;
        // The menu and sidebar entries copy the bar button, which is visible only when a region is
        // configured and Precios is granted. The && short-circuit skips the permission query when
        // no region is configured.
        mnuBuscarPrecios.Visibility = btnBuscarPrecios.Visibility;
        sbBtnPrecios.Visibility = btnBuscarPrecios.Visibility;

        // Ajustes (ARCA)
        btnArca.Visibility = await _permissionService.HasPermissionAsync("Ajustes")
            ? Visibility.Visible : Visibility.Collapsed;
        mnuArca.Visibility = await _permissionService.HasPermissionAsync("Ajustes")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnAjustes.Visibility = btnArca.Visibility;

        // Gemini
        if (!Settings.Default.GeminiHabilitado)
        {
            // With Gemini disabled in settings, all three Gemini entries stay collapsed whatever
            // the permissions say.
            btnGeminiBarra.Visibility = Visibility.Collapsed;
            mnuGemini.Visibility = Visibility.Collapsed;
            sbBtnGemini.Visibility = Visibility.Collapsed;
        }
        else
        {
            btnGeminiBarra.Visibility = await _permissionService.HasPermissionAsync("Gemini")
                ? Visibility.Visible : Visibility.Collapsed;
            mnuGemini.Visibility = await _permissionService.HasPermissionAsync("Gemini")
                ? Visibility.Visible : Visibility.Collapsed;
            sbBtnGemini.Visibility = btnGeminiBarra.Visibility;
        }

        // Menú Herramientas
        mnuHerramientas.Visibility = await _permissionService.HasPermissionAsync("MenuHerramientas")
            ? Visibility.Visible : Visibility.Collapsed;

        // Gestión de Usuarios
        mnuGestionUsuarios.Visibility = await _permissionService.HasPermissionAsync("GestionUsuarios")
            ? Visibility.Visible : Visibility.Collapsed;
        btnGestionUsuarios.Visibility = await _permissionService.HasPermissionAsync("GestionUsuarios")
            ? Visibility.Visible : Visibility.Collapsed;
        sbBtnUsuarios.Visibility = btnGestionUsuarios.Visibility;

        // This order matters: group visibility reads the sidebar buttons set above, the layout
        // step re-applies the highlight, and notifications are configured last.
        ActualizarVisibilidadGruposSidebar();
        AplicarLayoutNavegacion();
        await ConfigureNotificationsAsync(hasInformesPermission, hasBajoStockPermission);
    }

    /// <summary>
    /// A group shows if any of its buttons is visible. In compact mode its header is hidden while
    /// its items stay visible; for example, with only sbBtnVentas visible, group 1's items show but
    /// its header does not.
    /// </summary>
    private void ActualizarVisibilidadGruposSidebar()
    {
        var hasOperationButtons = new[] { sbBtnInicio, sbBtnStock, sbBtnVentas }
            .Any(button => button.Visibility == Visibility.Visible);
        var hasManagementButtons = new[] { sbBtnContactos, sbBtnNotas, sbBtnInformes, sbBtnPrecios }
            .Any(button => button.Visibility == Visibility.Visible);
        var hasAdministrationButtons = new[] { sbBtnUsuarios, sbBtnAjustes, sbBtnGemini }
            .Any(button => button.Visibility == Visibility.Visible);

        SidebarGroup1Header.Visibility = hasOperationButtons && !_sidebarCompact
            ? Visibility.Visible
            : Visibility.Collapsed;
        SidebarGroup1Items.Visibility = hasOperationButtons ? Visibility.Visible : Visibility.Collapsed;

        SidebarGroup2Header.Visibility = hasManagementButtons && !_sidebarCompact
            ? Visibility.Visible
            : Visibility.Collapsed;
        SidebarGroup2Items.Visibility = hasManagementButtons ? Visibility.Visible : Visibility.Collapsed;

        SidebarGroup3Header.Visibility = hasAdministrationButtons && !_sidebarCompact
            ? Visibility.Visible
            : Visibility.Collapsed;
        SidebarGroup3Items.Visibility = hasAdministrationButtons ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Efecto ModernBorder (Palette Update) ─────────────────────
    private void HighlightButton(Button btn)
    {
        // ClearValue drops the local values, so quick-bar buttons fall back to their style and
        // theme values instead of taking explicit ones.
        foreach (var child in EstiloStackPanelMainWindow.Children.OfType<Button>())
        {
            child.Effect = null;
            child.ClearValue(Control.BackgroundProperty);
            child.ClearValue(Control.ForegroundProperty);
            child.ClearValue(Control.FontWeightProperty);
        }

        // Sidebar buttons are reset to Medium weight, and Tag is set to false; Tag true marks the
        // selected sidebar button.
        foreach (var child in EnumerateSidebarButtons())
        {
            child.ClearValue(Control.BackgroundProperty);
            child.ClearValue(Control.ForegroundProperty);
            child.FontWeight = FontWeights.Medium;
            child.Effect = null;
            child.Tag = false;
        }

        // Either a bar button or a sidebar button maps by Name to both twins, so the selection
        // stays in sync whichever one was clicked.
        var barButton = ResolveBarButton(btn);
        var sidebarButton = ResolveSidebarButton(btn);

        // SetResourceReference keeps the colours linked to the resources, so they follow later
        // theme changes.
        if (FindResource("QuickBarSelectedBrush") is Brush && barButton is not null)
        {
            barButton.SetResourceReference(Control.BackgroundProperty, "QuickBarSelectedBrush");
            barButton.SetResourceReference(Control.ForegroundProperty, "AppPrimaryButtonForegroundBrush");
            barButton.FontWeight = FontWeights.SemiBold;
        }

        if (sidebarButton is not null)
        {
            sidebarButton.SetResourceReference(Control.BackgroundProperty, "QuickBarSelectedBrush");
            sidebarButton.SetResourceReference(Control.ForegroundProperty, "AppPrimaryButtonForegroundBrush");
            sidebarButton.FontWeight = FontWeights.SemiBold;
            sidebarButton.Tag = true;
        }

        // The shadow is skipped in resource-constrained mode. Otherwise it goes on the sidebar
        // button in sidebar layout, or else on the bar button, the sidebar button, or finally the
        // button passed in.
        if (!UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
        {
            var effectTarget = _sidebarVisible && sidebarButton is not null
                ? sidebarButton
                : barButton ?? sidebarButton ?? btn;
            effectTarget.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.50
            };
        }

        // The bar twin is stored when there is one, so later re-highlights after layout changes
        // start from one button name.
        _currentHighlightedButton = barButton ?? btn;
    }

    // ── Efecto ModernBorder (Stock - Palette Update) ─────────────
    public void ResaltarBotonStock()
    {
        HighlightButton(btnStockBarra);
    }

    private System.Collections.Generic.IEnumerable<Button> EnumerateSidebarButtons()
    {
        // Only buttons directly inside StackPanels that are direct children of SidebarNavPanel are
        // yielded; a null panel yields nothing.
        if (SidebarNavPanel is null)
            yield break;

        foreach (var group in SidebarNavPanel.Children.OfType<StackPanel>())
        {
            foreach (var button in group.Children.OfType<Button>())
                yield return button;
        }
    }

    /// <summary>
    /// Both maps send a button to its sidebar or bar twin; an unknown name gives null, and only the
    /// shadow fallback then applies.
    /// </summary>
    private Button? ResolveSidebarButton(Button button)
    {
        return button.Name switch
        {
            "btnInicioBarra" or "sbBtnInicio" => sbBtnInicio,
            "btnStockBarra" or "sbBtnStock" => sbBtnStock,
            "btnContactosBarra" or "sbBtnContactos" => sbBtnContactos,
            "btnVentasBarra" or "sbBtnVentas" => sbBtnVentas,
            "btnNotasBarra" or "sbBtnNotas" => sbBtnNotas,
            "btnInformesBarra" or "sbBtnInformes" => sbBtnInformes,
            "btnBuscarPrecios" or "sbBtnPrecios" => sbBtnPrecios,
            "btnGestionUsuarios" or "sbBtnUsuarios" => sbBtnUsuarios,
            "btnArca" or "sbBtnAjustes" => sbBtnAjustes,
            "btnGeminiBarra" or "sbBtnGemini" => sbBtnGemini,
            _ => null
        };
    }

    private Button? ResolveBarButton(Button button)
    {
        return button.Name switch
        {
            "btnInicioBarra" or "sbBtnInicio" => btnInicioBarra,
            "btnStockBarra" or "sbBtnStock" => btnStockBarra,
            "btnContactosBarra" or "sbBtnContactos" => btnContactosBarra,
            "btnVentasBarra" or "sbBtnVentas" => btnVentasBarra,
            "btnNotasBarra" or "sbBtnNotas" => btnNotasBarra,
            "btnInformesBarra" or "sbBtnInformes" => btnInformesBarra,
            "btnBuscarPrecios" or "sbBtnPrecios" => btnBuscarPrecios,
            "btnGestionUsuarios" or "sbBtnUsuarios" => btnGestionUsuarios,
            "btnArca" or "sbBtnAjustes" => btnArca,
            "btnGeminiBarra" or "sbBtnGemini" => btnGeminiBarra,
            _ => null
        };
    }

    private void AplicarLayoutNavegacion()
    {
        // Any setting value other than "Sidebar" (compared ignoring case) selects the quick bar.
        var usarSidebar = string.Equals(
            Settings.Default.LayoutNavegacion,
            "Sidebar",
            StringComparison.OrdinalIgnoreCase);
        _sidebarVisible = usarSidebar;
        _sidebarExpandedWidth = NormalizarAnchoSidebar(Settings.Default.SidebarWidth);
        _sidebarCompact = Settings.Default.SidebarCompacto;

        if (QuickBarHost is not null)
        {
            QuickBarHost.Visibility = usarSidebar ? Visibility.Collapsed : Visibility.Visible;
        }

        if (SidebarHost is not null)
        {
            SidebarHost.Visibility = usarSidebar ? Visibility.Visible : Visibility.Collapsed;
        }

        AplicarEstadoSidebar(usarSidebar);

        // The profile texts are filled only in sidebar mode; the crown shows for the role
        // "Administrador", ignoring case.
        if (usarSidebar)
        {
            SidebarUserText.Text = App.CurrentUser?.Username ?? string.Empty;
            SidebarRoleText.Text = App.CurrentUser?.Role ?? string.Empty;
            SidebarProfileBorder.ToolTip = $"{SidebarUserText.Text} · {SidebarRoleText.Text}";
            SidebarProfileAdminCrown.Visibility = string.Equals(
                App.CurrentUser?.Role,
                "Administrador",
                StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // The highlight is re-applied so its shadow moves to the button of the layout now shown.
        if (_currentHighlightedButton is not null)
        {
            HighlightButton(_currentHighlightedButton);
        }
    }

    /// <summary>
    /// NaN, infinity, zero and negatives give the default width; other values are clamped to the
    /// allowed range, so 5000 becomes SidebarMaximumWidth.
    /// </summary>
    private static double NormalizarAnchoSidebar(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            return SidebarDefaultWidth;

        return Math.Clamp(width, SidebarMinimumWidth, SidebarMaximumWidth);
    }

    private void AplicarEstadoSidebar(bool usarSidebar)
    {
        if (SidebarColumn is null)
            return;

        // In quick-bar mode the column is pinned to zero by its min, max and width, and the
        // splitter is hidden.
        if (!usarSidebar)
        {
            SidebarColumn.MinWidth = 0;
            SidebarColumn.MaxWidth = 0;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitter.Visibility = Visibility.Collapsed;
            return;
        }

        // In compact mode min, max and width all equal the compact width and the splitter is
        // hidden, so the column cannot be resized; in expanded mode it can range between the
        // limits.
        var targetWidth = _sidebarCompact ? SidebarCompactWidth : _sidebarExpandedWidth;
        SidebarColumn.MinWidth = _sidebarCompact ? SidebarCompactWidth : SidebarMinimumWidth;
        SidebarColumn.MaxWidth = _sidebarCompact ? SidebarCompactWidth : SidebarMaximumWidth;
        SidebarColumn.Width = new GridLength(targetWidth);
        SidebarSplitter.Visibility = _sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        SidebarBrandPanel.Visibility = _sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        SidebarUserInfoPanel.Visibility = _sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        SidebarNavPanel.Margin = _sidebarCompact
            ? new Thickness(6, 4, 6, 8)
            : new Thickness(8, 4, 8, 8);

        // In compact mode the toggle button spans both columns and is centred.
        Grid.SetColumn(SidebarCompactButton, _sidebarCompact ? 0 : 1);
        Grid.SetColumnSpan(SidebarCompactButton, _sidebarCompact ? 2 : 1);
        SidebarCompactButton.HorizontalAlignment = _sidebarCompact
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Right;
        SidebarCompactButton.ToolTip = _sidebarCompact
            ? "Expandir menú lateral"
            : "Compactar menú lateral";
        // The automation name mirrors the tooltip, so screen readers announce the current action.
        AutomationProperties.SetName(SidebarCompactButton, SidebarCompactButton.ToolTip as string);
        SidebarCompactIcon.Kind = _sidebarCompact
            ? MaterialDesignThemes.Wpf.PackIconKind.ChevronRight
            : MaterialDesignThemes.Wpf.PackIconKind.ChevronLeft;

        foreach (var button in EnumerateSidebarButtons())
        {
            button.Padding = _sidebarCompact
                ? new Thickness(0)
                : new Thickness(14, 0, 14, 0);
            button.HorizontalContentAlignment = _sidebarCompact
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;

            // The label is the first TextBlock in the button's StackPanel content. In compact mode
            // it is hidden and its text becomes the tooltip, and the automation name is always set
            // to it, so icon-only buttons still have a name.
            if (button.Content is StackPanel panel)
            {
                var label = panel.Children.OfType<TextBlock>().FirstOrDefault();
                if (label is not null)
                {
                    label.Visibility = _sidebarCompact ? Visibility.Collapsed : Visibility.Visible;
                    button.ToolTip = _sidebarCompact ? label.Text : null;
                    AutomationProperties.SetName(button, label.Text);
                }
            }
        }

        SidebarProfileBorder.Padding = _sidebarCompact
            ? new Thickness(0, 8, 0, 8)
            : new Thickness(10, 8, 10, 8);
        if (SidebarProfileBorder.Child is Grid profileGrid)
        {
            profileGrid.HorizontalAlignment = _sidebarCompact
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Stretch;
        }

        // Group headers depend on compact mode, so they are recomputed after every change.
        ActualizarVisibilidadGruposSidebar();
    }

    private void SidebarCompactButton_Click(object sender, RoutedEventArgs e)
    {
        _sidebarCompact = !_sidebarCompact;
        // The toggle is saved at once, then the sidebar state is applied and the highlight
        // refreshed so its style fits the new width.
        Settings.Default.SidebarCompacto = _sidebarCompact;
        UserSettingsSaveHelper.TrySaveFromCaller();
        AplicarEstadoSidebar(true);

        if (_currentHighlightedButton is not null)
        {
            HighlightButton(_currentHighlightedButton);
        }
    }

    private void SidebarSplitter_DragCompleted(
        object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // A cancelled drag saves nothing.
        if (!e.Canceled)
            GuardarAnchoSidebar();
    }

    private void GuardarAnchoSidebar()
    {
        // In compact mode the column holds the compact width, and saving it would overwrite the
        // remembered expanded width, so nothing is saved.
        if (!_sidebarVisible || _sidebarCompact)
            return;

        // The width is normalized and written back to the column, so the visible width and the
        // saved setting agree.
        _sidebarExpandedWidth = NormalizarAnchoSidebar(SidebarColumn.Width.Value);
        SidebarColumn.Width = new GridLength(_sidebarExpandedWidth);
        Settings.Default.SidebarWidth = _sidebarExpandedWidth;
        UserSettingsSaveHelper.TrySaveFromCaller();
    }

    // El drag del splitter ya persiste al soltar; estas teclas cubren su foco de teclado.
    private void SidebarSplitter_KeyUp(object sender, KeyEventArgs e)
    {
        // Only the arrow keys that move the splitter trigger a save.
        if (e.Key is Key.Left or Key.Right)
            GuardarAnchoSidebar();
    }

    private void SidebarSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click in expanded sidebar mode resets the width to the default and
        // saves it; Handled stops further processing of the click.
        if (!_sidebarVisible || _sidebarCompact || e.ChangedButton is not MouseButton.Left)
            return;

        SidebarColumn.Width = new GridLength(SidebarDefaultWidth);
        GuardarAnchoSidebar();
        e.Handled = true;
    }
}
