/*
 * Shows and drives an online-store integration through a backend client. It decides whether the
 * control appears at all, fetches a status object and maps it onto panels, counters, summary texts
 * and price-list selectors. Refreshes use an atomic flag, so a call that overlaps a running
 * refresh is dropped, not queued. Connecting opens an authorization URL in the browser and polls
 * every two seconds, for up to two minutes, until the store reports connected. The initial-sync,
 * retry, review, disconnect and forget actions each call the client and then refresh, while
 * _showSyncConfig keeps the user's choice to show the configuration panel across status updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class TiendaNubeIntegrationControl : UserControl
    {
        /// <summary>
        /// Taken from the app's service provider when it is registered there, otherwise created
        /// directly; every backend call in this control goes through it, and it is also handed to
        /// the review window.
        /// </summary>
        private readonly TiendaNubeBackendClient _client;
        /// <summary>
        /// Token source for the running connect poll; it is replaced each time polling starts,
        /// carries a two-minute timeout, and is cancelled when the control unloads.
        /// </summary>
        private CancellationTokenSource? _connectPollingCts;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically by RefreshAsync; 1 means a refresh is underway,
        /// and any new call returns at once without updating anything.
        /// </summary>
        private int _refreshInProgress;
        /// <summary>
        /// User request to see the sync configuration panel; ApplyStatus shows the panel only when
        /// this is true and the store is connected, and resets it to false whenever the status is
        /// not connected.
        /// </summary>
        private bool _showSyncConfig;
        /// <summary>
        /// Last status passed to ApplyStatus, possibly null; the initial-sync handler reads it to
        /// check for remote variants without making another request.
        /// </summary>
        private TiendaNubeStatusDto? _currentStatus;

        /// <summary>
        /// The default false keeps the control collapsed; the host must set it to true before
        /// ShouldBeVisible lets the control show.
        /// </summary>
        public bool IsIntegrationAvailable { get; set; }

        public TiendaNubeIntegrationControl()
        {
            InitializeComponent();
            _client = App.ServiceProvider?.GetService(typeof(TiendaNubeBackendClient)) as TiendaNubeBackendClient
                ?? new TiendaNubeBackendClient();

            // Loaded can fire again each time the control is re-added to the visual tree, so each
            // appearance refreshes; Unloaded stops any connect poll so it does not keep calling
            // the backend.
            Loaded += async (_, _) => await RefreshAsync();
            Unloaded += (_, _) => CancelConnectPolling();
            // Sets the import and export pricing panels to match the radio buttons before any
            // status arrives.
            UpdateSyncModeUi();
        }

        /// <summary>
        /// A call made while another refresh is running completes at once with no update, so two
        /// quick presses of refresh produce only one status request. The token reaches only the
        /// status request.
        /// </summary>
        public async Task RefreshAsync(CancellationToken ct = default)
        {
            // Exchange returns the previous value, so 1 means another call owns the flag; this
            // early return sits outside the try, so it leaves the owner's flag untouched.
            if (Interlocked.Exchange(ref _refreshInProgress, 1) == 1)
                return;

            try
            {
                // While hidden, no request is made and the inner panels keep whatever they last
                // showed.
                if (!ShouldBeVisible())
                {
                    Visibility = Visibility.Collapsed;
                    return;
                }

                Visibility = Visibility.Visible;
                TiendaNubeStatusDto? status = null;
                try
                {
                    // The second argument is false here, whereas the connect poll passes true.
                    status = await _client.GetStatusAsync(ct, false);
                }
                catch (Exception ex)
                {
                    // A failed request is only logged; status stays null, and ApplyStatus renders
                    // null as not connected.
                    AppLog.Error("TiendaNube", "RefreshEstado", "Error consultando el estado de la integración TiendaNube.", ex);
                }

                ApplyStatus(status);
            }
            finally
            {
                // Reset in finally so an exception thrown from ApplyStatus cannot leave every
                // later refresh blocked.
                Interlocked.Exchange(ref _refreshInProgress, 0);
            }
        }

        /// <summary>
        /// All conditions must hold: integration flagged available, a configured region other than
        /// Uruguay, cloud mode, a MySql engine name (case-insensitive), and a non-blank cloud alias
        /// and signing API key. Failing any one of them collapses the control.
        /// </summary>
        private bool ShouldBeVisible()
        {
            if (!IsIntegrationAvailable)
                return false;

            if (!BusinessRegion.IsConfigured || BusinessRegion.IsUruguay)
                return false;

            if (!DbConfigHelper.IsCloudMode)
                return false;

            if (!string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase))
                return false;

            return !string.IsNullOrWhiteSpace(Settings.Default.CloudAlias) &&
                   !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetSignApiKey());
        }

        /// <summary>
        /// Treats a null status as not connected. It is called from RefreshAsync and, on a
        /// successful connect poll, twice in a row so that a changed _showSyncConfig takes effect.
        /// </summary>
        private void ApplyStatus(TiendaNubeStatusDto? status)
        {
            _currentStatus = status;
            bool isConnected = status?.IsConnected == true;
            bool initialSyncCompleted = status?.InitialSyncCompleted == true;
            bool showDisconnectedPanel = !isConnected;
            // Pending or errored items both reveal the retry button; review items have their own
            // button.
            bool hasPendingIssues = status != null && (status.PendingCount > 0 || status.ErrorCount > 0);
            bool hasManualReviews = status != null && status.ReviewPendingCount > 0;
            // Activity is offered only while connected and only when there is at least one log
            // entry.
            bool hasRecentLogs = isConnected && status != null && status.RecentLogs.Count > 0;
            // Warns only when the remote store reports variants and local variant support is off;
            // the same value also makes BuildRecommendation return the variant message.
            bool showVariantWarning = status?.RemoteHasVariants == true && !VariantModeHelper.AreVariantsEnabled();

            panelDisconnected.Visibility = showDisconnectedPanel ? Visibility.Visible : Visibility.Collapsed;
            panelConnected.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
            panelSyncConfig.Visibility = isConnected && _showSyncConfig ? Visibility.Visible : Visibility.Collapsed;
            btnRetryPending.Visibility = hasPendingIssues ? Visibility.Visible : Visibility.Collapsed;
            btnResolveReviews.Visibility = hasManualReviews ? Visibility.Visible : Visibility.Collapsed;
            btnToggleActivity.Visibility = hasRecentLogs ? Visibility.Visible : Visibility.Collapsed;
            expActivity.Visibility = hasRecentLogs ? Visibility.Visible : Visibility.Collapsed;
            panelVariantWarning.Visibility = showVariantWarning ? Visibility.Visible : Visibility.Collapsed;

            txtSubtitle.Text = isConnected
                ? "La integración ya está conectada. Elegí cómo sincronizar o revisá la actividad reciente."
                : "Conectá tu tienda online para sincronizar productos, stock y precios.";

            // The disconnected path hides the error and variant panels set above, collapses and
            // empties the activity list, and clears the config flag. It then returns before the
            // connected-only fields, which keep their previous texts.
            if (!isConnected)
            {
                panelErrorSummary.Visibility = Visibility.Collapsed;
                panelVariantWarning.Visibility = Visibility.Collapsed;
                expActivity.IsExpanded = false;
                lstActivity.ItemsSource = null;
                _showSyncConfig = false;
                return;
            }

            txtStoreName.Text = ResolveStoreName(status);
            // The null-forgiving operator holds because isConnected can only be true when status
            // is non-null.
            txtConnectedAt.Text = status!.CreatedAtUtc.HasValue
                ? $"Conectada el {ArgentinaTimeHelper.ToArgentinaTime(status.CreatedAtUtc.Value):dd/MM/yyyy HH:mm}"
                : "Conectada recientemente";
            // "N0" formats a whole number with the current culture's group separator, e.g. 1234
            // becomes 1,234 or 1.234 depending on culture.
            txtLocalProductCount.Text = (status.LocalProductCount).ToString("N0", CultureInfo.CurrentCulture);
            // A missing remote count shows as a dash, not zero, so an unknown count is not read as
            // an empty store.
            txtRemoteProductCount.Text = status.RemoteProductCount.HasValue
                ? status.RemoteProductCount.Value.ToString("N0", CultureInfo.CurrentCulture)
                : "-";
            txtPendingCount.Text = (status.PendingCount).ToString("N0", CultureInfo.CurrentCulture);
            txtErrorCount.Text = (status.ErrorCount).ToString("N0", CultureInfo.CurrentCulture);
            btnResolveReviews.Content = !hasManualReviews
                ? "Resolver revisiones"
                : $"Resolver revisiones ({status.ReviewPendingCount.ToString("N0", CultureInfo.CurrentCulture)})";

            txtStatusSummary.Text = BuildCatalogSummary(status);
            txtSyncRecommendation.Text = BuildRecommendation(status, showVariantWarning);
            txtLastSync.Text = status.LastSyncAtUtc.HasValue
                ? $"Última sincronización correcta: {ArgentinaTimeHelper.ToArgentinaTime(status.LastSyncAtUtc.Value):dd/MM/yyyy HH:mm}"
                : "Todavía no se sincronizó el catálogo.";

            // The initial-strategy line appears only after an initial sync has completed; before
            // that it is hidden and emptied.
            txtSyncModeSummary.Visibility = initialSyncCompleted ? Visibility.Visible : Visibility.Collapsed;
            txtSyncModeSummary.Text = initialSyncCompleted
                ? $"Estrategia inicial usada: {FormatMode(status?.LastInitialSyncMode)}."
                : string.Empty;

            txtVariantWarning.Text = showVariantWarning
                ? "Antes de importar productos con variantes desde TiendaNube, activá Soporte de variantes en PRIRATO. Si no, la importación inicial se bloqueará para evitar una edición local incompleta."
                : string.Empty;

            btnConfigureSync.Content = initialSyncCompleted
                ? "Sincronización inicial nuevamente"
                : "Configurar sincronización inicial";
            // Clears a leftover result message only while the panel is closed and no initial sync
            // has run; after a sync the summary text is kept.
            if (!_showSyncConfig && !initialSyncCompleted)
                txtSyncResult.Text = string.Empty;

            // The error panel also appears for a non-blank LastError even when both counts are
            // zero; pending items alone do not show it.
            bool hasErrors = status != null && (status.ErrorCount > 0 || status.ReviewPendingCount > 0 || !string.IsNullOrWhiteSpace(status.LastError));
            panelErrorSummary.Visibility = hasErrors ? Visibility.Visible : Visibility.Collapsed;
            txtErrorSummary.Text = BuildErrorSummary(status);
            // Writes the stored preferences into the combos, checkboxes and radios on every
            // connected refresh, replacing selections made in the open panel.
            ApplySyncPreferences(status);

            // A null log list becomes an empty list, so the list box never gets a null source
            // here.
            lstActivity.ItemsSource = (status?.RecentLogs ?? new List<TiendaNubeSyncLogDto>())
                .Select(FormatLogLine)
                .ToList();
            // Runs again because ApplySyncPreferences may have just checked a different mode
            // radio.
            UpdateSyncModeUi();
        }

        /// <summary>
        /// Falls back in order: the trimmed store name unless it is blank or the literal "[object
        /// Object]"; then "Tienda" plus the numeric id written with invariant digits; then a
        /// generic label.
        /// </summary>
        private static string ResolveStoreName(TiendaNubeStatusDto? status)
        {
            var storeName = status?.StoreName?.Trim();
            if (!string.IsNullOrWhiteSpace(storeName) &&
                !string.Equals(storeName, "[object Object]", StringComparison.OrdinalIgnoreCase))
            {
                return storeName;
            }

            if (status?.StoreId.HasValue == true)
                return $"Tienda {status.StoreId.Value.ToString(CultureInfo.InvariantCulture)}";

            return "Tienda conectada";
        }

        /// <summary>
        /// Before the initial sync, the advice depends on which side has products, counting a null
        /// remote count as 0; e.g. local 0 and remote 25 gives the import advice. After it, the
        /// checks run in priority order: pending, then reviews, then errors, then all clear.
        /// </summary>
        private static string BuildCatalogSummary(TiendaNubeStatusDto? status)
        {
            if (status == null)
                return "No se pudo obtener el estado de la integración.";

            var localCount = status.LocalProductCount;
            var remoteCount = status.RemoteProductCount ?? 0;

            if (!status.InitialSyncCompleted)
            {
                if (localCount == 0 && remoteCount > 0)
                    return "Tu tienda online ya tiene catálogo y PRIRATO todavía no. Conviene importar desde TiendaNube.";

                if (localCount > 0 && remoteCount == 0)
                    return "Tu catálogo principal está en PRIRATO. Conviene exportarlo a TiendaNube.";

                if (localCount > 0 && remoteCount > 0)
                    return "Hay productos en ambos lados. Elegí explícitamente si querés importar o exportar para evitar duplicados.";

                return "Todavía no hay productos para sincronizar.";
            }

            if (status.PendingCount > 0)
                return "La sincronización está operando en segundo plano y todavía quedan cambios pendientes.";

            if (status.ReviewPendingCount > 0)
                return "La integración está conectada, pero hay productos que requieren resolución manual antes de continuar.";

            if (status.ErrorCount > 0)
                return "La integración está conectada, pero algunos productos quedaron con error y requieren reintento.";

            return "La integración está operativa y los cambios se sincronizan en segundo plano.";
        }

        /// <summary>
        /// The variant warning overrides everything else. The count rules match BuildCatalogSummary
        /// but apply whether or not the initial sync has run; e.g. local 40 and remote 0 recommends
        /// exporting.
        /// </summary>
        private static string BuildRecommendation(TiendaNubeStatusDto? status, bool showVariantWarning)
        {
            if (status == null)
                return "No se pudo calcular una recomendación.";

            if (showVariantWarning)
                return "La tienda remota tiene productos con variantes. Activá Soporte de variantes antes de importar desde TiendaNube para poder gestionarlas correctamente en PRIRATO.";

            var localCount = status.LocalProductCount;
            var remoteCount = status.RemoteProductCount ?? 0;

            if (localCount == 0 && remoteCount > 0)
                return "Recomendado: importar desde TiendaNube para poblar PRIRATO con el catálogo existente.";
            if (localCount > 0 && remoteCount == 0)
                return "Recomendado: exportar desde PRIRATO para publicar el catálogo actual.";
            if (localCount > 0 && remoteCount > 0)
                return "Ambos lados tienen productos. Usá importar solo si querés que TiendaNube complete o actualice PRIRATO. Usá exportar si PRIRATO debe prevalecer.";

            return "Cuando tengas productos de un lado o del otro, elegí cómo querés arrancar la sincronización.";
        }

        /// <summary>
        /// Joins the parts with ". "; e.g. 3 reviews, 2 errors and no LastError gives the review
        /// phrase with 3, then the error phrase with 2. With no parts it returns a generic retry
        /// hint.
        /// </summary>
        private static string BuildErrorSummary(TiendaNubeStatusDto? status)
        {
            if (status == null)
                return "No se pudo obtener el detalle del estado de TiendaNube.";

            var parts = new List<string>();
            if (status.ReviewPendingCount > 0)
                parts.Add(status.ReviewPendingCount.ToString("N0", CultureInfo.CurrentCulture) + " revisión(es) manual(es) pendiente(s)");
            if (status.ErrorCount > 0)
                parts.Add(status.ErrorCount.ToString("N0", CultureInfo.CurrentCulture) + " item(s) con error");
            if (!string.IsNullOrWhiteSpace(status.LastError))
                parts.Add(status.LastError);

            return parts.Count == 0
                ? "Hay cambios pendientes de reintento. Podés revisar la actividad y volver a intentarlo."
                : string.Join(". ", parts);
        }

        /// <summary>
        /// A null status leaves every preference control as it was.
        /// </summary>
        private void ApplySyncPreferences(TiendaNubeStatusDto? status)
        {
            if (status == null)
                return;

            // Normalizes the main list to 1..5 (0 or negative becomes 1, 9 becomes 5) and selects
            // index id minus 1, so the combo is expected to hold lists 1 to 5 in that order.
            var priceListId = Math.Clamp(status.PriceListId <= 0 ? 1 : status.PriceListId, 1, 5);
            cmbPriceList.SelectedIndex = priceListId - 1;
            // Non-positive ids are passed as 0, which SetPriceListSelection looks for among the
            // item tags.
            SetPriceListSelection(cmbExportPromotionalPriceList, status.ImportPromotionalPriceListId <= 0 ? 0 : status.ImportPromotionalPriceListId);
            SetPriceListSelection(cmbImportNormalPriceList, status.ImportNormalPriceListId <= 0 ? 0 : status.ImportNormalPriceListId);
            SetPriceListSelection(cmbImportPromotionalPriceList, status.ImportPromotionalPriceListId <= 0 ? 0 : status.ImportPromotionalPriceListId);
            chkSyncImages.IsChecked = status.SyncImages;
            chkSyncCategories.IsChecked = status.SyncCategories;

            // A mode radio is preselected only when exactly one side has products; if both or
            // neither do, the current choice stays.
            var localCount = status.LocalProductCount;
            var remoteCount = status.RemoteProductCount ?? 0;
            if (localCount == 0 && remoteCount > 0)
                rbImport.IsChecked = true;
            else if (localCount > 0 && remoteCount == 0)
                rbExport.IsChecked = true;
        }

        /// <summary>
        /// First selects the item whose tag equals the id clamped to 0..5. If none matches, it
        /// falls back to an index: 0 for id 0, otherwise the id capped at the last index, e.g. id 5
        /// with 4 items selects index 3.
        /// </summary>
        private static void SetPriceListSelection(ComboBox comboBox, int targetListId)
        {
            var normalized = Math.Clamp(targetListId, 0, 5);
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (GetComboItemTagAsInt(item) != normalized)
                    continue;

                comboBox.SelectedItem = item;
                return;
            }

            comboBox.SelectedIndex = normalized == 0 ? 0 : Math.Min(normalized, comboBox.Items.Count - 1);
        }

        /// <summary>
        /// Returns the fallback when nothing is selected or the selected item's tag cannot be read
        /// as an integer.
        /// </summary>
        private static int GetSelectedPriceListId(ComboBox comboBox, int fallback)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
                return GetComboItemTagAsInt(item, fallback);

            return fallback;
        }

        /// <summary>
        /// Accepts an int tag, or a string tag parsed with invariant culture (e.g. "3" gives 3);
        /// any other tag, including null, returns the fallback.
        /// </summary>
        private static int GetComboItemTagAsInt(ComboBoxItem item, int fallback = 0)
        {
            if (item.Tag is int value)
                return value;
            if (item.Tag is string text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return fallback;
        }

        /// <summary>
        /// The null checks let this run even before the named elements are assigned, such as from a
        /// Checked event raised while the XAML is still loading.
        /// </summary>
        private void UpdateSyncModeUi()
        {
            // Any state other than import checked shows export pricing, including when neither
            // radio is checked.
            var isImportMode = rbImport?.IsChecked == true;
            if (panelImportPricing != null)
                panelImportPricing.Visibility = isImportMode ? Visibility.Visible : Visibility.Collapsed;
            if (panelExportPricing != null)
                panelExportPricing.Visibility = isImportMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Produces lines like "05/03 14:20 | sync | info - text". A missing time shows placeholder
        /// dashes, a blank action or result defaults to "sync" or "info", and a blank message adds
        /// no trailing separator.
        /// </summary>
        private static string FormatLogLine(TiendaNubeSyncLogDto log)
        {
            var timestamp = log.CreatedAtUtc.HasValue
                ? ArgentinaTimeHelper.ToArgentinaTime(log.CreatedAtUtc.Value).ToString("dd/MM HH:mm", CultureInfo.CurrentCulture)
                : "--/-- --:--";
            var action = string.IsNullOrWhiteSpace(log.ActionType) ? "sync" : log.ActionType;
            var result = string.IsNullOrWhiteSpace(log.Result) ? "info" : log.Result;
            var message = string.IsNullOrWhiteSpace(log.Message) ? string.Empty : " - " + log.Message;
            return $"{timestamp} | {action} | {result}{message}";
        }

        /// <summary>
        /// Matches "import" or "export" case-insensitively; null or any other value gives the
        /// undefined label.
        /// </summary>
        private static string FormatMode(string? mode)
        {
            if (string.Equals(mode, "import", StringComparison.OrdinalIgnoreCase))
                return "Importar desde TiendaNube";
            if (string.Equals(mode, "export", StringComparison.OrdinalIgnoreCase))
                return "Exportar desde PRIRATO";
            return "Sin definir";
        }

        /// <summary>
        /// Cancels, disposes and clears the current source; any exception raised while doing so is
        /// ignored, so unloading never throws from here.
        /// </summary>
        private void CancelConnectPolling()
        {
            try
            {
                _connectPollingCts?.Cancel();
                _connectPollingCts?.Dispose();
                _connectPollingCts = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels any earlier poll first so at most one loop runs. Each pass fetches the status,
        /// applies it, and either stops on connected or waits two seconds, so it makes roughly
        /// sixty attempts before the two-minute timeout.
        /// </summary>
        private async Task PollUntilConnectedAsync()
        {
            CancelConnectPolling();
            _connectPollingCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));

            try
            {
                while (!_connectPollingCts.IsCancellationRequested)
                {
                    var status = await _client.GetStatusAsync(_connectPollingCts.Token, true);
                    ApplyStatus(status);
                    if (status?.IsConnected == true)
                    {
                        // The config panel opens on its own only for a connected store whose
                        // initial sync is still pending; ApplyStatus runs again because the first
                        // call used the old flag.
                        _showSyncConfig = !status.InitialSyncCompleted;
                        ApplyStatus(status);
                        return;
                    }

                    // The delay shares the token, so a timeout or unload ends the wait at once and
                    // the resulting cancellation exception ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(2), _connectPollingCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disables the button, asks the backend for an authorization URI, opens it and starts
        /// polling; any failure is logged and shown, and the button is re-enabled in every case.
        /// </summary>
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppLog.Info("TiendaNube", "Conectar", "Se solicitó iniciar la conexión con TiendaNube.", "PENDIENTE");
                btnConnect.IsEnabled = false;
                var authorizeUri = await _client.StartConnectAsync();
                // A null URI means there is nothing to open, so the user is told and no polling
                // starts.
                if (authorizeUri == null)
                {
                    AppLog.Advertencia("TiendaNube", "Conectar", "No se recibió una URL de autorización para TiendaNube.");
                    CustomMessageBox.ShowInfo("No se pudo iniciar la conexión con TiendaNube.", "Integración TiendaNube");
                    return;
                }

                // Only the host of the URI is logged, not the full address.
                AppLog.Info("TiendaNube", "Conectar", "Se abrió el navegador para autorizar TiendaNube.", "OK", extra: new Dictionary<string, string?>
                {
                    ["AuthorizeHost"] = authorizeUri.Host
                });
                // UseShellExecute must be true so the shell opens the URL in the default browser
                // instead of trying to run it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = authorizeUri.AbsoluteUri,
                    UseShellExecute = true
                });

                _showSyncConfig = false;
                txtSubtitle.Text = "Esperando la autorización de TiendaNube. Completá el permiso en el navegador y luego esta pantalla se actualizará sola.";
                // Not awaited: the handler's finally re-enables the button right away, and the
                // poll updates the screen later through ApplyStatus.
                _ = PollUntilConnectedAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("TiendaNube", "Conectar", "No se pudo abrir la autorización de TiendaNube.", ex);
                CustomMessageBox.ShowInfo("No se pudo abrir la autorización de TiendaNube.\n\n" + ex.Message, "Integración TiendaNube");
            }
            finally
            {
                btnConnect.IsEnabled = true;
            }
        }

        /// <summary>
        /// Validation runs in this order: distinct normal and promotional lists, variant support
        /// for imports, and at least one import target. Only then is the request sent; the result
        /// is shown and the control refreshes.
        /// </summary>
        private async void BtnRunInitialSync_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var isImportMode = rbImport.IsChecked == true;
                // Read from the import combo with fallback 1 even in export mode, where it only
                // gates the conflict check below and is sent with the request.
                var importNormalPriceListId = GetSelectedPriceListId(cmbImportNormalPriceList, 1);
                // The promotional list comes from the import or export combo according to the
                // mode; 0, the fallback, means no promotional list.
                var importPromotionalPriceListId = isImportMode
                    ? GetSelectedPriceListId(cmbImportPromotionalPriceList, 0)
                    : GetSelectedPriceListId(cmbExportPromotionalPriceList, 0);

                // Checked only when both ids are positive. Import compares the import normal list
                // with the promotional one, while export compares the main list with it; e.g.
                // export with main 2 and promotional 2 is blocked, and promotional 0 skips the
                // check.
                if (importNormalPriceListId > 0 && importPromotionalPriceListId > 0)
                {
                    var conflictsWithNormal = isImportMode
                        ? importNormalPriceListId == importPromotionalPriceListId
                        : GetSelectedPriceListId(cmbPriceList, 1) == importPromotionalPriceListId;
                    if (conflictsWithNormal)
                    {
                        txtSyncResult.Text = "Elegí listas distintas para el precio normal y el promocional de TiendaNube.";
                        CustomMessageBox.ShowInfo("Elegí listas distintas para el precio normal y el promocional de TiendaNube.", "Integración TiendaNube");
                        return;
                    }
                }

                if (isImportMode)
                {
                    // Uses the cached status; if no status has been applied yet, the store is
                    // treated as having no variants.
                    var remoteHasVariants = _currentStatus?.RemoteHasVariants == true;
                    if (remoteHasVariants && !VariantModeHelper.AreVariantsEnabled())
                    {
                        txtSyncResult.Text = "No se pudo iniciar la importación: activá Soporte de variantes antes de traer productos con variantes desde TiendaNube.";
                        CustomMessageBox.ShowInfo(
                            "La tienda tiene productos con variantes. Activá Soporte de variantes en PRIRATO antes de importar desde TiendaNube.",
                            "Integración TiendaNube");
                        return;
                    }
                }
                // In import mode at least one target is required; e.g. normal 0 and promotional 0
                // stops here before any request.
                if (isImportMode && importNormalPriceListId == 0 && importPromotionalPriceListId == 0)
                {
                    txtSyncResult.Text = "Elegí al menos una lista de destino para importar precios desde TiendaNube.";
                    CustomMessageBox.ShowInfo("Elegí al menos una lista de destino para importar precios desde TiendaNube.", "Integración TiendaNube");
                    return;
                }

                btnRunInitialSync.IsEnabled = false;
                txtSyncResult.Text = "Sincronizando catálogo. Esto puede tardar unos minutos según la cantidad de productos.";

                var mode = isImportMode ? "import" : "export";
                // The main list defaults to 1 when nothing is selected.
                var priceListId = GetSelectedPriceListId(cmbPriceList, 1);

                var syncImages = chkSyncImages.IsChecked == true;
                var syncCategories = chkSyncCategories.IsChecked == true;

                AppLog.Info("TiendaNube", "SincronizacionInicial", "Se inició la sincronización inicial de TiendaNube.", "PENDIENTE", extra: new Dictionary<string, string?>
                {
                    ["Mode"] = mode,
                    ["PriceListId"] = priceListId.ToString(CultureInfo.InvariantCulture),
                    ["SyncImages"] = syncImages.ToString(),
                    ["SyncCategories"] = syncCategories.ToString(),
                    ["ImportNormalPriceListId"] = importNormalPriceListId.ToString(CultureInfo.InvariantCulture),
                    ["ImportPromotionalPriceListId"] = importPromotionalPriceListId.ToString(CultureInfo.InvariantCulture),
                    ["SoporteVariantes"] = VariantModeHelper.AreVariantsEnabled().ToString(),
                    ["ModoIndumentaria"] = Settings.Default.ModoIndumentaria.ToString()
                });

                // SucursalId is sent only when operational data is scoped by sucursal; otherwise
                // it stays null.
                var summary = await _client.StartInitialSyncAsync(new TiendaNubeInitialSyncRequest
                {
                    Mode = mode,
                    PriceListId = priceListId,
                    SyncImages = syncImages,
                    SyncCategories = syncCategories,
                    ImportNormalPriceListId = importNormalPriceListId,
                    ImportPromotionalPriceListId = importPromotionalPriceListId,
                    VariantSupportEnabled = VariantModeHelper.AreVariantsEnabled(),
                    ModoIndumentariaEnabled = Settings.Default.ModoIndumentaria,
                    SucursalId = SucursalContextHelper.ShouldScopeOperationalDataBySucursal()
                        ? SucursalContextHelper.GetScopedOperationalSucursalId()
                        : null
                });

                // A null summary is logged as a warning and reported in the result text, without
                // refreshing.
                if (summary == null)
                {
                    AppLog.Advertencia("TiendaNube", "SincronizacionInicial", "La sincronización inicial terminó sin respuesta útil.", extra: new Dictionary<string, string?>
                    {
                        ["Mode"] = mode
                    });
                    txtSyncResult.Text = "No se pudo obtener el resultado de la sincronización inicial.";
                    return;
                }

                // The log outcome is partial when any item errored, otherwise OK.
                AppLog.Info("TiendaNube", "SincronizacionInicial", "La sincronización inicial terminó.", summary.Errors > 0 ? "PARCIAL" : "OK", extra: new Dictionary<string, string?>
                {
                    ["Mode"] = summary.Mode,
                    ["Created"] = summary.Created.ToString(CultureInfo.InvariantCulture),
                    ["Updated"] = summary.Updated.ToString(CultureInfo.InvariantCulture),
                    ["ReviewRequired"] = summary.ReviewRequired.ToString(CultureInfo.InvariantCulture),
                    ["Errors"] = summary.Errors.ToString(CultureInfo.InvariantCulture)
                });

                txtSyncResult.Text = BuildInitialSyncResultText(summary);
                // Cleared before the refresh so ApplyStatus hides the panel and keeps the summary
                // text.
                _showSyncConfig = false;
                // Only imports change local data, so only they raise the app-wide stock-level and
                // variant-suggestion change notifications.
                if (isImportMode)
                {
                    App.RaiseStockLevelsChanged();
                    App.RaiseVariantSuggestionsChanged();
                }
                // This refresh is skipped if another one is already running.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                // The error is turned into user text before logging and shown in the panel, not in
                // a dialog.
                var detail = FormatSyncError(ex);
                AppLog.Error("TiendaNube", "SincronizacionInicial", "Falló la sincronización inicial de TiendaNube.", ex);
                txtSyncResult.Text = "No se pudo iniciar la sincronización inicial: " + detail;
            }
            finally
            {
                btnRunInitialSync.IsEnabled = true;
            }
        }

        /// <summary>
        /// Example: created 10, updated 2, review 1, errors 0 and background 1500 gives the counts
        /// sentence followed by "Los otros 1,500 productos ..." with culture grouping. The first
        /// four counts use plain interpolation, without grouping.
        /// </summary>
        internal static string BuildInitialSyncResultText(TiendaNubeSyncSummaryDto summary)
        {
            var text = $"Resultado: {summary.Created} creados, {summary.Updated} actualizados, {summary.ReviewRequired} para revisión y {summary.Errors} con error.";
            if (summary.ContinuesInBackground > 0)
            {
                text += " Los otros "
                    + summary.ContinuesInBackground.ToString("N0", CultureInfo.CurrentCulture)
                    + " productos se siguen subiendo solos en segundo plano: podés seguir usando PRIRATO.";
            }

            return text;
        }

        /// <summary>
        /// Shared by both mode radios, so switching mode swaps the pricing panels at once.
        /// </summary>
        private void SyncMode_Checked(object sender, RoutedEventArgs e)
        {
            UpdateSyncModeUi();
        }

        /// <summary>
        /// Shows the panel directly without a refresh; the flag keeps it visible through later
        /// status updates while connected.
        /// </summary>
        private void BtnConfigureSync_Click(object sender, RoutedEventArgs e)
        {
            _showSyncConfig = true;
            panelSyncConfig.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Also clears the result text, so a reopened panel starts without an old message.
        /// </summary>
        private void BtnCancelSyncConfig_Click(object sender, RoutedEventArgs e)
        {
            _showSyncConfig = false;
            panelSyncConfig.Visibility = Visibility.Collapsed;
            txtSyncResult.Text = string.Empty;
        }

        /// <summary>
        /// Disables the button while the client retries the queue, then refreshes; a failure is
        /// logged and shown, and the button is re-enabled either way.
        /// </summary>
        private async void BtnRetryPending_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppLog.Info("TiendaNube", "ReintentarPendientes", "Se solicitó reintentar la cola pendiente de TiendaNube.", "PENDIENTE");
                btnRetryPending.IsEnabled = false;
                await _client.RetryPendingAsync();
                AppLog.Info("TiendaNube", "ReintentarPendientes", "Se reintentó la cola pendiente de TiendaNube.", "OK");
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("TiendaNube", "ReintentarPendientes", "No se pudo reintentar la sincronización de TiendaNube.", ex);
                CustomMessageBox.ShowInfo("No se pudo reintentar la sincronización.\n\n" + ex.Message, "Integración TiendaNube");
            }
            finally
            {
                btnRetryPending.IsEnabled = true;
            }
        }

        private async void BtnResolveReviews_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The owner may be null if the control is not inside a window; the dialog opens
                // regardless.
                var owner = Window.GetWindow(this);
                var window = new TiendaNubeReviewWindow(_client)
                {
                    Owner = owner
                };

                // ShowDialog blocks until the review window closes, so the refresh picks up
                // whatever was resolved there.
                window.ShowDialog();
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("TiendaNube", "ResolverRevisiones", "No se pudo abrir la ventana de revisiones manuales de TiendaNube.", ex);
                CustomMessageBox.ShowInfo("No se pudo abrir la resolución manual de revisiones.\n\n" + ex.Message, "Integración TiendaNube");
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void BtnToggleActivity_Click(object sender, RoutedEventArgs e)
        {
            // The button text follows the expander state after each toggle.
            expActivity.IsExpanded = !expActivity.IsExpanded;
            btnToggleActivity.Content = expActivity.IsExpanded ? "Ocultar actividad" : "Ver actividad";
        }

        /// <summary>
        /// Nothing happens unless the user answers Yes; then the client disconnects, the config
        /// flag is cleared and the status is refreshed.
        /// </summary>
        private async void BtnDisconnectIntegration_Click(object sender, RoutedEventArgs e)
        {
            var confirm = CustomMessageBox.Show(
                "Se cortará la conexión con TiendaNube. Los productos no se borrarán en ninguno de los dos lados. Si reconectás la misma tienda más adelante, PRIRATO conservará las vinculaciones internas existentes.",
                "Desvincular TiendaNube",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                AppLog.Info("TiendaNube", "Desvincular", "Se confirmó la desvinculación de TiendaNube.", "PENDIENTE");
                btnDisconnectIntegration.IsEnabled = false;
                await _client.DisconnectAsync();
                _showSyncConfig = false;
                AppLog.Info("TiendaNube", "Desvincular", "La tienda fue desvinculada de TiendaNube.", "OK");
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("TiendaNube", "Desvincular", "No se pudo desvincular TiendaNube.", ex);
                CustomMessageBox.ShowInfo("No se pudo desvincular TiendaNube.\n\n" + ex.Message, "Integración TiendaNube");
            }
            finally
            {
                btnDisconnectIntegration.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same flow as disconnect, but both removal buttons stay disabled during the call so
        /// neither action can start while the other runs.
        /// </summary>
        private async void BtnForgetIntegration_Click(object sender, RoutedEventArgs e)
        {
            var confirm = CustomMessageBox.Show(
                "Se cortará la conexión con TiendaNube y se borrarán las vinculaciones internas, pendientes y revisiones de la integración. Los productos ya importados quedarán en PRIRATO como productos locales y no se borrarán de TiendaNube.\n\nUsá esta opción si sólo querías importar el catálogo una vez y dejar de sincronizar.",
                "Olvidar integración TiendaNube",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                AppLog.Info("TiendaNube", "OlvidarIntegracion", "Se confirmó olvidar la integración TiendaNube.", "PENDIENTE");
                btnForgetIntegration.IsEnabled = false;
                btnDisconnectIntegration.IsEnabled = false;
                await _client.ForgetIntegrationAsync();
                _showSyncConfig = false;
                AppLog.Info("TiendaNube", "OlvidarIntegracion", "La integración TiendaNube fue olvidada sin borrar productos.", "OK");
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("TiendaNube", "OlvidarIntegracion", "No se pudo olvidar la integración TiendaNube.", ex);
                CustomMessageBox.ShowInfo("No se pudo olvidar la integración TiendaNube.\n\n" + ex.Message, "Integración TiendaNube");
            }
            finally
            {
                btnForgetIntegration.IsEnabled = true;
                btnDisconnectIntegration.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns an exception into user text: a timeout adds a slow-local-API hint; an HTTP error
        /// adds its innermost message when that differs, otherwise a hint to check the local API is
        /// running; anything else gives its own message.
        /// </summary>
        private static string FormatSyncError(Exception ex)
        {
            if (ex is TimeoutException timeout)
                return timeout.Message + " La API local respondió demasiado lento. Si usás `prirato-api` en desarrollo, revisá la consola y probá de nuevo.";

            if (ex is HttpRequestException httpEx)
            {
                var inner = httpEx.GetBaseException().Message;
                if (!string.Equals(inner, httpEx.Message, StringComparison.Ordinal))
                    return httpEx.Message + " Detalle: " + inner + ".";

                return httpEx.Message + " Revisá que `prirato-api` siga levantado y escuchando en el endpoint local.";
            }

            return ex.Message;
        }
    }
}
