/*
 * Drives the cloud and local sides of the database setup control. UpdateFields switches the engine
 * and role controls between a locked cloud setup and the local setup. The cloud plan catalog is
 * fetched once into _cloudPlanCatalog, which both the plan cards and plan detection read, with a
 * built-in list used when nothing is fetched. The offline-writer combo and the branch panel are
 * filled from the offline runtime, from a cloud connection config or straight from the Sucursales
 * table. Settings for the plan code and name and, through SucursalContextHelper, the branch are
 * written as a side effect.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using MySqlConnector;
using Dapper;
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Models;
using sistemaStock.Services;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// Re-applies the engine and role radio buttons and the connection fields for the current
        /// mode, then recomputes panel enablement; it runs on every mode or role change, so each
        /// step must tolerate being repeated.
        /// </summary>
        private void UpdateFields()
        {
            var isCloud = IsCloudMode;
            // Read before the mode block forces rbCliente on, so the cmbHost rule further down
            // uses the role as it was on entry to this call.
            var isClient = rbCliente.IsChecked == true;
            // Local fields are cached only on the call that moves from a recorded local mode into
            // cloud, before ApplyCloudFieldsToUi overwrites the shared text boxes; later cloud
            // calls would otherwise cache cloud values as local ones.
            if (_lastIsCloudMode == false && isCloud)
            {
                // Guardar credenciales locales antes de sobreescribir
                CacheLocalMySqlFieldsFromUi(false);
            }
            if (isCloud)
            {
                // Cloud es multi-cliente -> siempre MySQL/MariaDB + Cliente
                rbMotorMySql.IsChecked = true;
                // Both engine and both role buttons are disabled so the user cannot leave MySQL
                // plus Cliente while cloud is selected.
                rbMotorLocal.IsEnabled = false;
                rbMotorMySql.IsEnabled = false;
                rbHost.IsChecked = false;
                rbHost.IsEnabled = false;
                rbCliente.IsChecked = true;
                rbCliente.IsEnabled = false;
                ApplyCloudFieldsToUi();
            }
            else
            {
                rbMotorLocal.IsEnabled = true;
                rbMotorMySql.IsEnabled = true;
                rbHost.IsEnabled = true;
                rbCliente.IsEnabled = true;
                // _skipRoleSyncOnce lets one call keep the role the user just picked instead of
                // reloading it from Settings; it is cleared at the end of this method.
                if (!_skipRoleSyncOnce)
                {
                    // Any stored role other than "Host" (case-insensitive), including an empty
                    // one, selects Cliente, so exactly one of the two buttons ends up checked.
                    rbHost.IsChecked = string.Equals(Properties.Settings.Default.LocalDbRole, "Host", StringComparison.OrdinalIgnoreCase);
                    rbCliente.IsChecked = !string.Equals(Properties.Settings.Default.LocalDbRole, "Host", StringComparison.OrdinalIgnoreCase);
                }
                ApplyLocalMySqlFieldsToUi();
            }

            // A local host serves its own database, so the server field is forced to the loopback
            // address.
            if (rbHost.IsChecked == true && !isCloud)
                cmbHost.Text = "127.0.0.1";
            // The host field is editable only for the MySQL engine in the client role.
            cmbHost.IsEnabled = rbMotorMySql.IsChecked == true && isClient;

            // Recalcular enabled de paneles según motor/rol actual
            RbMotor_Checked(null, null);
            ApplyCloudEnvironmentVisibility();
            // Stored for the next call's local-to-cloud transition check.
            _lastIsCloudMode = isCloud;
            _skipRoleSyncOnce = false;
        }

        /// <summary>
        /// Paired with HideLoading; the overlay stays visible until HideLoading is called.
        /// </summary>
        private void ShowLoading(string message)
        {
            txtOverlay.Text = message;
            loadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the message as well, so a later ShowLoading never shows stale text.
        /// </summary>
        private void HideLoading()
        {
            loadingOverlay.Visibility = Visibility.Collapsed;
            txtOverlay.Text = string.Empty;
        }

        // ---------------- Cloud Helpers ----------------
        private async void LoadCloudPlans()
        {
            // async void, so every failure is caught and logged here; nothing reaches the caller.
            try
            {
                // The items control is looked up by name at run time; if it is absent or no plan
                // service is registered the method returns without touching the cache.
                var icCloudPlans = this.FindName("icCloudPlans") as ItemsControl;
                if (icCloudPlans == null) return;
                var service = App.ServiceProvider?.GetService<ICloudPlanService>();
                if (service is null) return;
                var plans = await service.FetchPlansAsync();
                // Caching here lets GetPlanCatalogAsync reuse this list instead of fetching again.
                _cloudPlanCatalog = plans;
                // Features become one line each prefixed with a check mark, e.g.
                // ["Soporte","Backups"] gives "✓ Soporte\n✓ Backups"; a missing limit shows "N/A".
                var viewModels = plans.Select(p => new CloudPlanDisplayViewModel
                {
                    Name = p.Name,
                    Price = p.Price,
                    IsBestSeller = p.Recommended == true,
                    FeaturesText = string.Join("\n", (p.Features ?? new List<string>()).Select(f => "✓ " + f)),
                    ProductLimitText = p.Limits?.Prod ?? "N/A",
                    ImageLimitText = p.Limits?.Img ?? "N/A",
                    ConnectionLimitText = p.Limits?.Conn ?? "N/A"
                }).ToList();
                icCloudPlans.ItemsSource = viewModels;
            }
            catch (Exception ex) { AppLog.Error("ConfigurarBD", "LoadCloudPlans", "Error cargando planes cloud.", ex); }
        }

        private void BtnCheckPlan_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog owned by the window that hosts this control, so it stays in front of
            // it.
            var dialog = new PlanRecommendationDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the detected plan and stores its code and name in Settings. When no limit is
        /// positive it shows "Plan desconocido" and returns before writing any setting.
        /// </summary>
        private async Task UpdateDetectedPlanAsync(CloudParamsDto cloudConfig)
        {
            if (!HasAnyPlanLimit(cloudConfig))
            {
                SetPlanInfo("Plan desconocido", "Límites no disponibles.");
                return;
            }

            var catalog = await GetPlanCatalogAsync();
            var matchName = MatchPlanName(catalog, cloudConfig);
            // Name precedence: the name sent in the config, then a catalog match on limits, then
            // "Personalizado"; planName is therefore never blank.
            var planName = !string.IsNullOrWhiteSpace(cloudConfig.PlanName)
                ? cloudConfig.PlanName
                : (!string.IsNullOrWhiteSpace(matchName) ? matchName : "Personalizado");
            var limitsText = BuildPlanLimitsText(cloudConfig);

            SetPlanInfo(planName, limitsText);

            // Persistir el plan detectado en Settings locales
            var planCode = PlanGatingHelper.NormalizePlanCode(cloudConfig.PlanCode);
            if (string.IsNullOrWhiteSpace(planCode))
            {
                // Fallback: inferir por límites
                planCode = InferPlanCodeFromLimits(cloudConfig);
            }
            if (!string.IsNullOrWhiteSpace(planCode))
            {
                Properties.Settings.Default.CloudPlanCode = planCode;
            }
            if (!string.IsNullOrWhiteSpace(planName))
            {
                Properties.Settings.Default.CloudPlanName = planName;
            }
        }

        /// <summary>
        /// Copies only the plan limits, catalog mode, capabilities and branches, which is all the
        /// plan and branch helpers here read.
        /// </summary>
        private static CloudParamsDto MapToCloudParamsDto(CloudConnectionConfig config)
        {
            return new CloudParamsDto
            {
                PlanCode = config.PlanCode,
                PlanName = config.PlanName,
                PlanMaxProducts = config.PlanMaxProducts,
                PlanMaxImages = config.PlanMaxImages,
                PlanMaxConnections = config.PlanMaxConnections,
                PlanMaxDbSizeMb = config.PlanMaxDbSizeMb,
                PlanMaxBranches = config.PlanMaxBranches,
                CatalogMode = config.CatalogMode,
                Capabilities = config.Capabilities,
                Branches = config.Branches
            };
        }

        /// <summary>
        /// A non-empty cached list is returned as is and never refreshed. An empty cache triggers a
        /// fetch, and if the service is missing or returns nothing, the built-in plans are cached
        /// and returned.
        /// </summary>
        private async Task<List<CloudPlanDto>> GetPlanCatalogAsync()
        {
            if (_cloudPlanCatalog != null && _cloudPlanCatalog.Count > 0)
                return _cloudPlanCatalog;

            var service = App.ServiceProvider?.GetService<ICloudPlanService>();
            if (service != null)
            {
                _cloudPlanCatalog = await service.FetchPlansAsync();
                if (_cloudPlanCatalog.Count > 0)
                    return _cloudPlanCatalog;
            }

            _cloudPlanCatalog = BuildFallbackPlans();
            return _cloudPlanCatalog;
        }

        /// <summary>
        /// Three built-in plans with display text for limits only; they carry no price or features.
        /// </summary>
        private static List<CloudPlanDto> BuildFallbackPlans()
        {
            return new List<CloudPlanDto>
            {
                new CloudPlanDto
                {
                    Name = "Plan Emprendedor",
                    Limits = new PlanLimitsDto { Prod = "1.000 Productos", Img = "500 Imágenes", Conn = "2 Conexiones" }
                },
                new CloudPlanDto
                {
                    Name = "Plan Profesional",
                    Limits = new PlanLimitsDto { Prod = "5.000 Productos", Img = "2.000 Imágenes", Conn = "5 Conexiones" }
                },
                new CloudPlanDto
                {
                    Name = "Plan Corporativo",
                    Limits = new PlanLimitsDto { Prod = "15.000 Productos", Img = "5.000 Imágenes", Conn = "10 Conexiones" }
                }
            };
        }

        /// <summary>
        /// Returns the first plan whose ProductLimit, ImageLimit and ConnectionLimit all equal the
        /// config's limits, or null. Database size and branch limits are not compared. Because the
        /// values are nullable, a limit missing on both sides also counts as equal.
        /// </summary>
        private static string? MatchPlanName(IEnumerable<CloudPlanDto> plans, CloudParamsDto cloudConfig)
        {
            var products = cloudConfig.PlanMaxProducts;
            var images = cloudConfig.PlanMaxImages;
            var connections = cloudConfig.PlanMaxConnections;

            foreach (var plan in plans)
            {
                var limits = plan.Limits;
                // Plans without limits can never match and are skipped.
                if (limits == null)
                    continue;

                if (products == limits.ProductLimit && images == limits.ImageLimit && connections == limits.ConnectionLimit)
                    return plan.Name;
            }

            return null;
        }

        private static bool HasAnyPlanLimit(CloudParamsDto cloudConfig)
        {
            // A null limit counts as 0, so the result is true as soon as any one of the four
            // limits is positive.
            return (cloudConfig.PlanMaxProducts ?? 0) > 0
                || (cloudConfig.PlanMaxImages ?? 0) > 0
                || (cloudConfig.PlanMaxConnections ?? 0) > 0
                || (cloudConfig.PlanMaxDbSizeMb ?? 0) > 0;
        }

        /// <summary>
        /// Example: products 5000, images null, connections 5 gives "Productos: 5.000 | Imágenes:
        /// N/D | Conexiones: 5" under a culture that groups with dots; the separator follows the
        /// current culture.
        /// </summary>
        private static string BuildPlanLimitsText(CloudParamsDto cloudConfig)
        {
            var products = $"Productos: {FormatLimit(cloudConfig.PlanMaxProducts)}";
            var images = $"Imágenes: {FormatLimit(cloudConfig.PlanMaxImages)}";
            var connections = $"Conexiones: {FormatLimit(cloudConfig.PlanMaxConnections)}";
            return $"{products} | {images} | {connections}";
        }

        private static string FormatLimit(int? value)
        {
            // Zero, negative and null all show "N/D"; positive values get thousands grouping and
            // no decimals.
            return value.HasValue && value.Value > 0 ? value.Value.ToString("N0") : "N/D";
        }

        /// <summary>
        /// Stores the name and limits text in fields and then refreshes the plan display through
        /// UpdatePlanUi; ClearPlanInfo is the same call with both set to null.
        /// </summary>
        private void SetPlanInfo(string? name, string? limits)
        {
            _detectedPlanName = name;
            _detectedPlanLimitsText = limits;
            UpdatePlanUi();
        }

        private void UpdateCloudBranchPanelVisibility(bool isVisible)
        {
            // The panel element may be absent, so visibility is set only when it exists.
            if (panelCloudBranchConnected != null)
                panelCloudBranchConnected.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the offline-writer combo. It exits without changes if a control is missing, and
        /// hides the panel when offline mode is off or the offline runtime is missing.
        /// </summary>
        private async Task RefreshOfflineWriterPanelAsync(CancellationToken cancellationToken)
        {
            if (panelCloudOfflineWriter == null || cmbCloudOfflineWriter == null || txtCloudOfflineWriterCurrent == null)
                return;

            if (_cloudOfflineRuntime == null || !_cloudOfflineRuntime.Enabled)
            {
                panelCloudOfflineWriter.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
                // updates below require.
                var devices = await _cloudOfflineRuntime.GetKnownDevicesAsync(cancellationToken).ConfigureAwait(true);
                var preferred = await _cloudOfflineRuntime.GetPreferredWriterLabelAsync(cancellationToken).ConfigureAwait(true);
                var machineName = Environment.MachineName;
                // The first option, with an empty label, means automatic; the selection handler
                // saves an empty label as null.
                var options = new List<OfflineWriterOption>
                {
                    new OfflineWriterOption(string.Empty, "Automático (recomendado)")
                };

                // Example: devices "caja2 ", "CAJA2" and "" on machine CAJA1 give names [caja2],
                // then CAJA1 is appended, producing Automático, caja2, "CAJA1 (esta PC)".
                var names = devices
                    .Select(device => device.DeviceName?.Trim() ?? string.Empty)
                    .Where(nombre => nombre.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(nombre => nombre, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // This PC is appended after sorting, so when no device record lists it, it appears
                // last.
                if (!names.Contains(machineName, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(machineName);
                }

                foreach (string nombre in names)
                {
                    bool esEstaPc = string.Equals(nombre, machineName, StringComparison.OrdinalIgnoreCase);
                    options.Add(new OfflineWriterOption(nombre, esEstaPc ? $"{nombre} (esta PC)" : nombre));
                }

                // The flag makes CmbCloudOfflineWriter_SelectionChanged ignore the selection
                // changes caused by filling the combo, so nothing is written back to the runtime.
                _loadingOfflineWriterSelection = true;
                cmbCloudOfflineWriter.ItemsSource = options;
                // Picks the option whose label matches the stored preference case-insensitively;
                // no preference or an unknown one falls back to Automático.
                cmbCloudOfflineWriter.SelectedItem = options.FirstOrDefault(opcion =>
                    string.Equals(opcion.Label, preferred ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? options[0];
                _loadingOfflineWriterSelection = false;

                string texto = string.IsNullOrWhiteSpace(preferred)
                    ? "Automático: escribe la PC que tenga el permiso vigente."
                    : $"Designada: {preferred}. Si está apagada, otra PC puede escribir.";
                txtCloudOfflineWriterCurrent.Text = texto;
                panelCloudOfflineWriter.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it; other errors are absorbed below.
                throw;
            }
            catch (Exception)
            {
                // Resets the guard in case the failure came after it was set; otherwise every
                // later user selection would be ignored.
                _loadingOfflineWriterSelection = false;
                panelCloudOfflineWriter.Visibility = Visibility.Visible;
            }
        }

        private async void CmbCloudOfflineWriter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made while the combo is being filled and does nothing while offline
            // mode is off.
            if (_loadingOfflineWriterSelection || _cloudOfflineRuntime == null || !_cloudOfflineRuntime.Enabled)
                return;

            if (cmbCloudOfflineWriter?.SelectedItem is not OfflineWriterOption opcion)
                return;

            try
            {
                // The Automático option stores null, which means no designated PC.
                var valor = string.IsNullOrWhiteSpace(opcion.Label) ? null : opcion.Label;
                await _cloudOfflineRuntime.SetPreferredWriterLabelAsync(valor).ConfigureAwait(true);
                txtCloudOfflineWriterCurrent.Text = string.IsNullOrWhiteSpace(valor)
                    ? "Automático: escribe la PC que tenga el permiso vigente."
                    : $"Designada: {valor}. Si está apagada, otra PC puede escribir.";

                // Logs the chosen PC, or "AUTOMATICO" when none is designated.
                AppLog.Info(
                    "CloudOffline",
                    "EscrituraOfflineDesignada",
                    string.IsNullOrWhiteSpace(valor)
                        ? "La escritura sin conexión quedó en modo automático."
                        : "Se designó la PC que puede escribir sin conexión.",
                    "OK",
                    extra: new Dictionary<string, string> { ["Equipo"] = valor ?? "AUTOMATICO" });
            }
            catch (Exception ex)
            {
                // async void handler, so every failure is shown in the panel and logged as a
                // warning, never thrown.
                txtCloudOfflineWriterCurrent.Text = "No se pudo guardar la designación. Revisá la conexión y reintentá.";
                AppLog.Advertencia(
                    "CloudOffline",
                    "EscrituraOfflineDesignada",
                    "No se pudo guardar la designación de escritura sin conexión.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        /// <summary>
        /// Fills the branch panel from the branch chosen during cloud validation. Any catalog mode
        /// other than "shared", including null, becomes "separate".
        /// </summary>
        private void SyncCloudBranchSelectionToPanel(
            CloudParamsDto config,
            sistemaStock.Models.CloudBranchSelectionResult branchSelection,
            string reason)
        {
            if (cmbCloudBranchConnected == null || txtCloudBranchCurrent == null || txtCloudCatalogModeConnected == null)
                return;

            _connectedCloudBranches = GetActiveCloudBranches(config);
            _connectedCloudCatalogMode = string.Equals(branchSelection.CatalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";

            cmbCloudBranchConnected.ItemsSource = _connectedCloudBranches;
            // Selects the branch with the chosen id, otherwise the first one; the displayed name
            // falls back to the selection's name and then to the current branch context.
            var currentBranch = _connectedCloudBranches.FirstOrDefault(b => b.Id == branchSelection.BranchId)
                                ?? _connectedCloudBranches.FirstOrDefault();
            if (currentBranch != null)
            {
                cmbCloudBranchConnected.SelectedItem = currentBranch;
                txtCloudBranchCurrent.Text = "Sucursal actual: " + (currentBranch.Name ?? branchSelection.BranchName ?? SucursalContextHelper.GetCurrentSucursalNombre());
            }
            else
            {
                txtCloudBranchCurrent.Text = "Sucursal actual: " + (branchSelection.BranchName ?? SucursalContextHelper.GetCurrentSucursalNombre());
            }
            txtCloudCatalogModeConnected.Text = "Modo catálogo: " + TranslateCatalogMode(_connectedCloudCatalogMode);
            if (txtCloudBranchHint != null)
            {
                // The hint depends on whether there is more than one active branch to choose from.
                txtCloudBranchHint.Text = _connectedCloudBranches.Count > 1
                    ? "Esta instalación queda fija a la sucursal que selecciones y se aplica al guardar."
                    : "Tu negocio sólo tiene una sucursal activa para esta instalación.";
            }
            // The panel is shown only when at least one active branch exists.
            UpdateCloudBranchPanelVisibility(_connectedCloudBranches.Count > 0);
            AppLog.Info(
                "ConfigurarBD",
                "CloudBranchUiSync",
                "Se sincronizo el panel con la sucursal elegida en la validacion cloud.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Reason"] = reason,
                    ["BranchId"] = branchSelection.BranchId.ToString(),
                    ["BranchName"] = branchSelection.BranchName,
                    ["CatalogMode"] = _connectedCloudCatalogMode
                });
        }

        /// <summary>
        /// Saves the branch and catalog mode through SucursalContextHelper unless nothing changed;
        /// a null branch is ignored.
        /// </summary>
        private static void PersistCloudBranchSelectionIfNeeded(sistemaStock.Models.CloudBranchInfo? selectedBranch, string catalogMode, string reason)
        {
            if (selectedBranch == null)
                return;

            string normalizedMode = string.Equals(catalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";
            string currentMode = SucursalContextHelper.GetCurrentCatalogMode();
            string previousBranchName = Properties.Settings.Default.CloudBranchName ?? string.Empty;

            // Unchanged means the same id, the exact same name (ordinal, case-sensitive) and the
            // same mode ignoring case; a rename alone therefore triggers a save.
            if (Properties.Settings.Default.CloudBranchId == selectedBranch.Id &&
                string.Equals(previousBranchName, selectedBranch.Name ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(currentMode, normalizedMode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The previous values are captured before SaveCloudBranch overwrites them, so the log
            // shows the before and after state.
            int previousBranchId = Properties.Settings.Default.CloudBranchId;
            string previousCatalogMode = currentMode;

            SucursalContextHelper.SaveCloudBranch(selectedBranch.Id, selectedBranch.Name, normalizedMode);
            AppLog.Info(
                "ConfigurarBD",
                "CloudBranchAutoSync",
                "Se sincronizo la sucursal cloud local con la configuracion del tenant.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Reason"] = reason,
                    ["PreviousBranchId"] = previousBranchId.ToString(),
                    ["PreviousBranchName"] = previousBranchName,
                    ["PreviousCatalogMode"] = previousCatalogMode,
                    ["BranchId"] = selectedBranch.Id.ToString(),
                    ["BranchName"] = selectedBranch.Name,
                    ["CatalogMode"] = normalizedMode
                });
        }

        /// <summary>
        /// Fills the branch panel from a cloud connection config. Unlike the validation path, it
        /// selects the branch stored in Settings and neither persists nor logs anything.
        /// </summary>
        private void UpdateCloudBranchPanel(CloudConnectionConfig? cloudConfig)
        {
            if (cmbCloudBranchConnected == null || txtCloudBranchCurrent == null || txtCloudCatalogModeConnected == null)
                return;

            // With no config the list is emptied, the mode comes from the current branch context
            // and the panel is hidden.
            if (cloudConfig == null)
            {
                _connectedCloudBranches = new List<CloudBranchInfo>();
                _connectedCloudCatalogMode = SucursalContextHelper.GetCurrentCatalogMode();
                cmbCloudBranchConnected.ItemsSource = null;
                txtCloudBranchCurrent.Text = "Sucursal actual: " + SucursalContextHelper.GetCurrentSucursalNombre();
                txtCloudCatalogModeConnected.Text = "Modo catálogo: " + TranslateCatalogMode(_connectedCloudCatalogMode);
                UpdateCloudBranchPanelVisibility(false);
                return;
            }

            var cloudParams = MapToCloudParamsDto(cloudConfig);
            _connectedCloudBranches = GetActiveCloudBranches(cloudParams);
            _connectedCloudCatalogMode = string.Equals(cloudParams.CatalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";

            cmbCloudBranchConnected.ItemsSource = _connectedCloudBranches;

            // A stored id of zero or less is treated as branch 1; if that id is not in the list,
            // the first branch is selected.
            int currentBranchId = Properties.Settings.Default.CloudBranchId;
            if (currentBranchId <= 0)
                currentBranchId = 1;

            var match = _connectedCloudBranches.FirstOrDefault(b => b.Id == currentBranchId) ?? _connectedCloudBranches.FirstOrDefault();
            cmbCloudBranchConnected.SelectedItem = match;

            txtCloudBranchCurrent.Text = "Sucursal actual: " + (match?.Name ?? SucursalContextHelper.GetCurrentSucursalNombre());
            txtCloudCatalogModeConnected.Text = "Modo catálogo: " + TranslateCatalogMode(_connectedCloudCatalogMode);
            if (txtCloudBranchHint != null)
            {
                txtCloudBranchHint.Text = _connectedCloudBranches.Count > 1
                    ? "Esta instalación queda fija a la sucursal que selecciones y se aplica al guardar."
                    : "Tu negocio sólo tiene una sucursal activa para esta instalación.";
            }
            UpdateCloudBranchPanelVisibility(_connectedCloudBranches.Count > 0);
        }

        /// <summary>
        /// Fallback that reads branches straight from the cloud database. It returns false when the
        /// cloud config is unavailable, the password is blank, no rows come back or anything
        /// throws; the bare catch swallows every error.
        /// </summary>
        private async Task<bool> TryLoadCloudBranchesFromCurrentDbAsync()
        {
            try
            {
                if (!TryGetCloudDbConfig(out var server, out var port, out var database, out var user, out var pass) ||
                    string.IsNullOrWhiteSpace(pass))
                {
                    return false;
                }

                var connectionString = BuildMySqlConnectionStringFromCloudSecrets(server, port, database, user, pass);
                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync();

                // Branch 1 is included even when inactive; rows are ordered by name.
                const string sql = @"SELECT Id, Nombre, Codigo, Activa, EsPrincipal, PuntoVentaAfip, Domicilio, CondicionFiscal
                      FROM Sucursales
                      WHERE Activa = 1 OR Id = 1
                      ORDER BY Nombre;";

                // The table's Spanish columns are mapped by hand to the branch fields.
                var branches = (await conn.QueryAsync(sql))
                    .Select(row => new CloudBranchInfo
                    {
                        Id = Convert.ToInt32(row.Id),
                        Name = (string?)row.Nombre ?? string.Empty,
                        Alias = (string?)row.Codigo ?? string.Empty,
                        IsPrimary = row.EsPrincipal != null && Convert.ToBoolean(row.EsPrincipal)
                    })
                    .ToList();
                // An empty result counts as failure, so the caller can keep its own fallback.
                if (branches.Count == 0)
                    return false;

                _connectedCloudBranches = branches;
                // The catalog mode is not read from the database; it comes from the current branch
                // context.
                _connectedCloudCatalogMode = SucursalContextHelper.GetCurrentCatalogMode();

                if (cmbCloudBranchConnected != null)
                    cmbCloudBranchConnected.ItemsSource = _connectedCloudBranches;

                // Same selection rule as UpdateCloudBranchPanel: an id of zero or less becomes 1,
                // and an unknown id falls back to the first row.
                int currentBranchId = Properties.Settings.Default.CloudBranchId;
                if (currentBranchId <= 0)
                    currentBranchId = 1;

                var match = _connectedCloudBranches.FirstOrDefault(b => b.Id == currentBranchId)
                            ?? _connectedCloudBranches.FirstOrDefault();

                if (cmbCloudBranchConnected != null)
                    cmbCloudBranchConnected.SelectedItem = match;

                if (txtCloudBranchCurrent != null)
                    txtCloudBranchCurrent.Text = "Sucursal actual: " + (match?.Name ?? SucursalContextHelper.GetCurrentSucursalNombre());

                if (txtCloudCatalogModeConnected != null)
                    txtCloudCatalogModeConnected.Text = "Modo catálogo: " + TranslateCatalogMode(_connectedCloudCatalogMode);

                if (txtCloudBranchHint != null)
                {
                    // The hint tells the user the list came from the database and not from the
                    // panel config.
                    txtCloudBranchHint.Text = "No se pudo leer la configuración del panel, pero la lista de sucursales se recuperó desde la base cloud.";
                }

                // Shown unconditionally because at least one branch was loaded.
                UpdateCloudBranchPanelVisibility(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string TranslateCatalogMode(string? mode)
        {
            // Blank gives "-", the two known modes get readable labels, and any other value is
            // returned unchanged.
            if (string.IsNullOrWhiteSpace(mode))
                return "-";
            if (string.Equals(mode, "shared", StringComparison.OrdinalIgnoreCase))
                return "Compartido (entre sucursales)";
            if (string.Equals(mode, "separate", StringComparison.OrdinalIgnoreCase))
                return "Independiente (por sucursal)";
            return mode;
        }

        private static DatabaseMigrator.MigrationScopeOptions? BuildCloudImportScopeOptions()
        {
            // Only "separate" mode yields scoping options; in any other mode null is returned and
            // the import is not scoped by branch.
            if (!string.Equals(Properties.Settings.Default.CloudCatalogMode, "separate", StringComparison.OrdinalIgnoreCase))
                return null;

            // A stored branch id of zero or less falls back to branch 1.
            int branchId = Properties.Settings.Default.CloudBranchId > 0
                ? Properties.Settings.Default.CloudBranchId
                : 1;

            return new DatabaseMigrator.MigrationScopeOptions(
                ScopeBySucursal: true,
                SucursalId: branchId);
        }

        /// <summary>
        /// Resets the detected plan and refreshes the display. Settings written by
        /// UpdateDetectedPlanAsync keep their values.
        /// </summary>
        private void ClearPlanInfo()
        {
            _detectedPlanName = null;
            _detectedPlanLimitsText = null;
            UpdatePlanUi();
        }
    }
}
