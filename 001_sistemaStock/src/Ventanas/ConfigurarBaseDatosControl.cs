/*
 * Runs the server half of the LAN wizard on the PC that will host MySQL. It checks the schema and
 * app user names, runs the MySQL install or reuse with administrator rights, optionally copies
 * this PC's SQLite data into the new server, saves the connection locally, and builds a connection
 * code for the other PCs. The root password is stored in protected form as soon as the elevated
 * step returns, before its success is checked. Every early failure returns an outcome with
 * RequiresReset and no code, and the local connection is never saved on those paths. The classes
 * after it are data shapes for the cloud connection parameters, plan limits, capabilities and
 * branches.
 */
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// Crea el MySQL de esta PC, el usuario de la app y la base, y deja la conexión guardada.
        /// </summary>
        async Task<LanServerOutcome> IMySqlLanWizardHost.SetUpServerAsync(
            LanServerPlan plan,
            IProgress<CloudWizardProgress> progress)
        {
            // LanTarget supplies the schema, the app user and the previously saved app password,
            // which may be null. The install request, the connection string, the saved connection
            // and the connection code all use these same three values.
            var (schema, appUser, savedPassword) = LanTarget();

            // Names are checked before any elevation or install. A non-null result carries the
            // message to show, and the wizard has to start over.
            var nameCheck = MySqlLanGuard.ValidateNames(schema, appUser);
            if (nameCheck != null)
                return new LanServerOutcome(false, nameCheck.Message,
                    null, null, null, RequiresReset: true);

            // Reuse means an existing MySQL on this PC. Only in that case is the plan's root
            // password passed on and the saved app password kept.
            bool reuses = plan.Requirements.Kind == LanInstallKind.Reuse;

            // No se cambia la contraseña del usuario que ya existe: rotarle la clave a uno
            // en uso es lo que deja las dos PC afuera a la vez.
            string newAppPassword = reuses && _lanSavedPasswordWorks && savedPassword != null
                ? savedPassword
                : MySqlServerSetup.GeneratePassword();

            // PreferredPort is only the requested port; the port actually used comes back in
            // setup.Port. A null ExistingRootPassword asks for a fresh install.
            var request = new MySqlSetupRequest
            {
                PreferredPort = plan.Requirements.Port,
                DatabaseName = schema,
                AppUser = appUser,
                AppPassword = newAppPassword,
                ExistingRootPassword = reuses ? plan.RootPassword : null,
            };

            // This is reported before the elevated call, so the step is visible while Windows
            // shows its administrator prompt.
            progress.Report(new CloudWizardProgress("Pedir permiso de administrador a Windows", true));

            // SetupProgress wraps the wizard's reporter, so the elevated run reports its steps
            // through the same progress channel.
            var setup = await MySqlSetupElevation.RunElevatedAsync(
                request, new SetupProgress(progress));

            // Guardarla cuesta poco y evita volver a preguntarla la próxima vez aunque se
            // corte algo a la mitad.
            string? newRootPassword = setup.RootPassword ?? (reuses ? plan.RootPassword : null);
            // The fallback to the plan's root password applies only when reusing. When the result
            // is null or empty, nothing is written and the previously stored value stays.
            if (!string.IsNullOrEmpty(newRootPassword))
            {
                Settings.Default.DbServerRootPassword =
                    DbPasswordProtector.Protect(newRootPassword);
                // The password is saved whether or not setup.Ok is set, so a failed run still
                // keeps it.
                UserSettingsSaveHelper.TrySaveFromCaller();
            }

            // The log shows CANCELADO when setup.AdminDeclined is set and FALLA otherwise, with
            // the failed step or "-". The root password is still returned in the outcome.
            if (!setup.Ok)
            {
                AppLog.Advertencia(
                    "AsistenteRed", "Servidor", "La instalación de MySQL no terminó.",
                    resultado: setup.AdminDeclined ? "CANCELADO" : "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Paso"] = setup.FailedStep?.ToString() ?? "-",
                    });
                // When a title is present, it is placed above the message and separated by a blank
                // line.
                return new LanServerOutcome(
                    false,
                    string.IsNullOrWhiteSpace(setup.Title)
                        ? setup.Message
                        : $"{setup.Title}\n\n{setup.Message}",
                    null, setup.RootPassword, null, RequiresReset: true);
            }

            // A port of zero or less from setup falls back to the requested port. For example, 0
            // becomes plan.Requirements.Port.
            int port = setup.Port > 0 ? setup.Port : plan.Requirements.Port;

            // The connection string uses the loopback address because this PC is the server. The
            // other PCs get the LAN address through the code built further down.
            var connectionString = LanConnectionString(
                "127.0.0.1", port, schema, appUser, newAppPassword);

            // Whether local data is uploaded depends on the requirements, the local state and the
            // reuse info together.
            bool uploadsData = MySqlLanWizardWindow.UploadsLocalData(
                plan.Requirements, plan.Local, plan.Reuse);
            CloudMigrationVerdict? leftover = null;
            if (uploadsData)
            {
                progress.Report(new CloudWizardProgress("Pasar los datos de esta PC al servidor", true));
                // The field is set only while the migration runs, so the migration can report into
                // this wizard. The finally block clears it on both success and exception.
                _lanWizardProgress = progress;
                try
                {
                    // The verdict describes what happened to the local data; null means no local
                    // database was found.
                    leftover = await MigrateLocalSqliteToServerCoreAsync(connectionString);
                }
                catch (Exception ex)
                {
                    // MySQL quedó bien; solo falló la copia y esta PC sigue como estaba.
                    AppLog.Error(
                        "AsistenteRed", "Migrar",
                        "MySQL quedó instalado pero falló la copia de los datos.",
                        ex, extra: DatabaseMigrator.GetMigrationContextForLog());
                    // This return comes before the connection is saved, so this PC keeps working
                    // on its local database.
                    return new LanServerOutcome(
                        false,
                        "MySQL quedó instalado, pero no se pudieron pasar los datos de esta " +
                            "PC al servidor. Esta PC sigue con sus datos locales.\n\n" +
                            $"Detalle: {ex.Message}\n\nVolvé a abrir el asistente para reintentar.",
                        null, setup.RootPassword, null, RequiresReset: true);
                }
                finally
                {
                    _lanWizardProgress = null;
                }
            }

            // Maps the migration verdict to a note for the user. Any other verdict gives null and
            // aborts below. When nothing was uploaded, leftover stays null, and this note is
            // replaced further down.
            string? copyNote = leftover switch
            {
                null => "No se encontró la base local, así que el servidor empieza vacío.",
                CloudMigrationVerdict.CloudHasData =>
                    "El servidor ya tenía datos, así que no se pasaron los de esta PC: " +
                        "esta PC empieza a usar los del servidor.",
                CloudMigrationVerdict.Allowed => "Los datos de esta PC ya están en el servidor.",
                _ => null,
            };
            if (copyNote == null)
            {
                // leftover cannot be null here, because null already maps to a note. Describe
                // turns the verdict into the title and body shown to the user.
                var (stayTitle, stayBody) = MySqlLanGuard.Describe(leftover!.Value, schema);
                return new LanServerOutcome(
                    false,
                    $"MySQL quedó listo, pero no se pasaron los datos de esta PC.\n\n{stayTitle}: {stayBody}",
                    null, setup.RootPassword, null, RequiresReset: true);
            }

            // El servidor ya trae datos: antes de empezar a usarlos, una copia de los del
            // local (solo equipos que los tuvieron).
            string? safetyBackup = null;
            // Without an upload, the "no local base" note would mislead, so it is rewritten
            // according to whether the reused server already has data.
            if (!uploadsData)
            {
                copyNote = plan.Reuse?.ServerHasData == true
                    ? "El servidor ya tenía datos: esta PC empieza a usarlos."
                    : "El servidor empieza vacío: al reiniciar creás el usuario administrador.";

                // A backup is taken only when the server already has data and this PC was not on
                // MySQL, with local business data present or unknown. A PC with a known empty
                // local store skips it.
                if (plan.Reuse?.ServerHasData == true && plan.Local.IsMySql == false &&
                    (!plan.Local.Known || plan.Local.HasBusinessData))
                {
                    progress.Report(new CloudWizardProgress("Guardar un respaldo de esta PC", true));
                    // The backup result is passed back in the successful outcome; it stays null
                    // when no backup was taken.
                    safetyBackup = CreateLocalSafetyBackup("antes-de-usar-el-servidor");
                }
            }

            progress.Report(new CloudWizardProgress("Guardar la conexión en esta PC", true));
            // The connection is saved only after every failure check has passed, so no failed path
            // leaves this PC pointing at the server.
            SaveLanConnectionFromWizard(true, "127.0.0.1", port, schema, appUser,
                newAppPassword);

            // Only the first local address is used. With no address, the code is null and the
            // message sends the user to the settings page instead.
            var address = LanServerScanner.LocalAddresses().FirstOrDefault()?.ToString();
            string? code = address == null
                ? null
                : LanConnectionCode.Create(new LanConnectionInfo(
                    address, port, schema, appUser, newAppPassword));

            // The message opens by saying whether MySQL was reused or freshly installed, then adds
            // the copy note.
            string message = setup.ReusedExisting
                ? $"Esta PC quedó como principal con el MySQL que ya tenía (puerto {port})."
                : $"MySQL 8.0.45 quedó instalado en esta PC (puerto {port}).";
            message += $" {copyNote}";

            if (code == null)
            {
                message += "\n\nNo se encontró la dirección de esta PC en la red del local: " +
                           "el código para las demás PC se ve después en " +
                           "Ajustes › Base de datos.";
            }

            var firewall = setup.Firewall;
            // The firewall counts as opened only when the rule was opened on a non-public network.
            // A null Firewall counts as not opened.
            bool firewallOpened = firewall is { Opened: true, PublicNetwork: false };

            AppLog.Info(
                "AsistenteRed", "Servidor", "PC principal configurada.",
                resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["Puerto"] = port.ToString(),
                    ["Reutilizado"] = setup.ReusedExisting ? "1" : "0",
                    ["Firewall"] = firewallOpened ? "1" : "0",
                });
            // The success outcome carries the code, the root password, the firewall message, the
            // opened flag and the backup result.
            return new LanServerOutcome(
                true, message, code, setup.RootPassword, setup.Firewall?.Message,
                firewallOpened, safetyBackup);
        }
    }

    /// <summary>
    /// JSON shape of the cloud connection response. Port defaults to 3306 and SslMode to Required,
    /// and the plan, offline and version fields are nullable, so a field that is absent stays
    /// distinguishable from zero or false.
    /// </summary>
    public class CloudConnectionConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("host")] public string Host { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("port")] public int Port { get; set; } = 3306;
        [System.Text.Json.Serialization.JsonPropertyName("database")] public string Database { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("user")] public string User { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("password")] public string Password { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("sslMode")] public string SslMode { get; set; } = "Required";
        [System.Text.Json.Serialization.JsonPropertyName("sslCaPem")] public string? SslCaPem { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("signEndpoint")] public string? SignEndpoint { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("alias")] public string? Alias { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("nombre")] public string? Nombre { get; set; }

        // Plan contratado.
        [System.Text.Json.Serialization.JsonPropertyName("planCode")] public string? PlanCode { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planName")] public string? PlanName { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planMaxProducts")] public int? PlanMaxProducts { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planMaxImages")] public int? PlanMaxImages { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planMaxConnections")] public int? PlanMaxConnections { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planMaxDbSizeMb")] public int? PlanMaxDbSizeMb { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("planMaxBranches")] public int? PlanMaxBranches { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("catalogMode")] public string? CatalogMode { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("capabilities")] public CloudCapabilitiesDto? Capabilities { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("branches")] public List<CloudBranchInfo>? Branches { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("minDesktopVersion")] public string? MinDesktopVersion { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("recommendedDesktopVersion")] public string? RecommendedDesktopVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("offlineCriticalEnabled")] public bool? OfflineCriticalEnabled { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("offlineHistoryDays")] public int? OfflineHistoryDays { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("offlineWriterPolicy")] public string? OfflineWriterPolicy { get; set; }

        /// <summary>
        /// Error and Message share this shape with the connection data, so a single deserialization
        /// reads either one.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("error")] public string? Error { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Wraps the integrations block of the capabilities JSON.
    /// </summary>
    public class CloudCapabilitiesDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("integrations")]
        public CloudIntegrationsCapabilitiesDto? Integrations { get; set; }
    }

    public class CloudIntegrationsCapabilitiesDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<CloudIntegrationCapabilityDto>? Items { get; set; }
    }

    /// <summary>
    /// Item de integración habilitada por el plan del cliente, dentro de:
    ///   "integrations": { "enabled": bool, "items": [ { "code": ..., "name": ..., "enabled": bool } ] }
    /// </summary>
    public class CloudIntegrationCapabilityDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Defaults to true, so an item that has no enabled field deserializes as enabled.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Display data for one plan card; all text is preformatted, and the background is white unless
    /// it is set.
    /// </summary>
    public class CloudPlanDisplayViewModel
    {
        public string? Name { get; set; }
        public string? Price { get; set; }
        public bool IsBestSeller { get; set; }
        public string? FeaturesText { get; set; }
        public string? ProductLimitText { get; set; }
        public string? ImageLimitText { get; set; }
        public string? ConnectionLimitText { get; set; }
        public System.Windows.Media.Brush BackgroundBrush { get; set; } = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Carries the same connection and plan data as CloudConnectionConfig but has no JSON names.
    /// Port defaults to 0 instead of 3306, and SslMode is nullable.
    /// </summary>
    public class CloudParamsDto
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string Database { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string? SslCaPem { get; set; }
        public string? SslMode { get; set; }
        public string? SignEndpoint { get; set; }
        public string? Nombre { get; set; }

        // Plan contratado informado al desktop en la misma respuesta params.
        public string? PlanCode { get; set; }
        public string? PlanName { get; set; }
        public int? PlanMaxProducts { get; set; }
        public int? PlanMaxImages { get; set; }
        public int? PlanMaxConnections { get; set; }
        public int? PlanMaxDbSizeMb { get; set; }

        // Modo offline crítico del plan.
        public bool? OfflineCriticalEnabled { get; set; }
        public int? OfflineHistoryDays { get; set; }
        public string? OfflineWriterPolicy { get; set; }

        // Política de versión del backend.
        public string? MinDesktopVersion { get; set; }
        public string? RecommendedDesktopVersion { get; set; }

        // Límite de sucursales del plan y capacidades habilitadas.
        public int? PlanMaxBranches { get; set; }
        public string? CatalogMode { get; set; }
        public CloudCapabilitiesDto? Capabilities { get; set; }
        public List<CloudBranchInfo>? Branches { get; set; }
    }
}
