/*
 * Builds MySQL connection strings and runs the checks that come before moving data into a cloud
 * MySQL database. Both validators show a message box before returning false on rejection, so
 * callers only need to stop. Product and image counts come from SQLite or MySQL through one shared
 * counter that finds image columns in each engine's own way. PassCloudMigrationGuardAsync compares
 * cloud and source row counts before a migration that may overwrite data goes ahead. The
 * connection-string builders turn SSL off for LAN hosts outside cloud mode; otherwise they apply a
 * parsed SSL mode plus optional CA, certificate and key paths.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using MySqlConnector;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// Returns true at once when both a cloud alias and an API key exist, and then skips every
        /// host, credential and SSL check. The alias falls back to the stored setting only when the
        /// text box or its text is null, so an empty box gives an empty alias. Without that
        /// identity, the method needs a non-local host, a user, a password, a database name and an
        /// SSL mode other than None.
        /// </summary>
        private bool ValidateCloudMode(string host)
        {
            var alias = (txtCloudAlias?.Text?.Trim() ?? Settings.Default.CloudAlias ?? "");
            var existingApiKey = GetCloudApiKeyFromUiOrStored() ?? string.Empty;

            // Both values must be non-blank, so an alias with no key, or a key with no alias, goes
            // on to the manual host checks below.
            var hasCloudIdentity = !string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(existingApiKey);

            if (hasCloudIdentity)
                return true;

            // En modo Nube, no permitir localhost
            if (string.IsNullOrWhiteSpace(host) || IsLocalHost(host))
            {
                // The log records only whether a key exists, never its value, and the alias passes
                // through MaskAlias first.
                AppLog.Advertencia(
                    "ConfigurarBD",
                    nameof(ValidateCloudMode),
                    "Validación rechazada: modo Nube sin credenciales cloud y host local.",
                    "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string?>
                    {
                        ["Alias"] = LogSanitizer.MaskAlias(alias),
                        ["HasApiKey"] = string.IsNullOrWhiteSpace(existingApiKey) ? "false" : "true",
                        ["Host"] = host,
                        ["DbSslMode"] = GetSslModeRaw(),
                        ["CloudSignEndpoint"] = CloudSecretsConfig.GetSignEndpoint(),
                        ["CloudDbHost"] = CloudSecretsConfig.GetDbHost()
                    });
                CustomMessageBox.ShowInfo(
                    "En modo Nube el host debe ser remoto (no localhost).",
                    "Validación");
                return false;
            }

            // Reached only without a cloud identity, and all three manual fields must be
            // non-blank.
            if (string.IsNullOrWhiteSpace(txtUser.Text) || string.IsNullOrWhiteSpace(txtPassword.Password) || string.IsNullOrWhiteSpace(txtDb.Text))
            {
                CustomMessageBox.ShowInfo(
                    "Complete el Alias y la Clave de Activación.",
                    "Validación");
                return false;
            }

            // The mode is parsed without regard to case: "none" parses to None and is rejected,
            // "Required" passes, and text that matches no member name, such as "abc", fails to
            // parse and is rejected too.
            var sslRequested = GetSslModeRaw();
            if (string.IsNullOrWhiteSpace(sslRequested) ||
                !Enum.TryParse<MySqlSslMode>(sslRequested, true, out var sslMode) ||
                sslMode == MySqlSslMode.None)
            {
                AppLog.Advertencia(
                    "ConfigurarBD",
                    nameof(ValidateCloudMode),
                    "Validación rechazada: modo Nube sin SSL/TLS válido.",
                    "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string?>
                    {
                        ["Alias"] = LogSanitizer.MaskAlias(alias),
                        ["HasApiKey"] = string.IsNullOrWhiteSpace(existingApiKey) ? "false" : "true",
                        ["Host"] = host,
                        ["SslModeRaw"] = sslRequested,
                        ["CloudSignEndpoint"] = CloudSecretsConfig.GetSignEndpoint(),
                        ["CloudDbHost"] = CloudSecretsConfig.GetDbHost(),
                        ["DbSslCa"] = LogSanitizer.SafePath(CloudSecretsConfig.GetDbSslCa())
                    });
                CustomMessageBox.ShowInfo(
                    "En modo Nube se requiere SSL/TLS. Configure el modo SSL o PRIRATO_DB_SSLMODE.",
                    "Validación");
                return false;
            }

            // Preferred is accepted but shows a notice; in cloud mode, off the testing endpoint,
            // BuildMySqlConnectionString raises it to Required.
            if (sslMode == MySqlSslMode.Preferred)
            {
                CustomMessageBox.ShowInfo(
                    "En modo Nube se forzará SSL/TLS requerido. Ajuste el modo SSL si desea otro modo.",
                    "Validación");
            }

            return true;
        }

        /// <summary>
        /// Opens the SQLite file with Read Only=True. The 6-second limit covers only the count
        /// queries, not the open call.
        /// </summary>
        private static async Task<(int ProductCount, int ImageCount)> GetLocalProductImageCountsAsync(string sqlitePath)
        {
            using var sqlite = new SQLiteConnection($"Data Source={sqlitePath};Version=3;Read Only=True;");
            await sqlite.OpenAsync();

            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            return await GetProductImageCountsFromOpenConnectionAsync(sqlite, cts.Token);
        }

        /// <summary>
        /// MySQL counterpart of the SQLite reader. The open call takes no token, so only the
        /// queries are bound by the 6-second source.
        /// </summary>
        private static async Task<(int ProductCount, int ImageCount)> GetMySqlProductImageCountsAsync(string connectionString)
        {
            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync();

            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            return await GetProductImageCountsFromOpenConnectionAsync(conn, cts.Token);
        }

        /// <summary>
        /// Lee los conteos de antipérdida de cada lado (cloud / origen). Devuelve si puede pasar
        /// el guard; si no, ya mostró el mensaje de bloqueo. Un fallo al leer no bloquea: solo
        /// registra el aviso.
        /// </summary>
        private async Task<bool> PassCloudMigrationGuardAsync(
            string alias, string cloudConnectionString,
            sistemaStock.Models.CloudBranchSelectionResult branchSelection, bool useBranchMerge,
            string? sqliteSourcePath, string? mySqlSourceConnectionString)
        {
            // Fallback branch id when the selection has none: a BranchId of 0 or less resolves to
            // 1, while a BranchId of 4 stays 4.
            const int AdminSucursalIdLocal = 1;
            int resolvedSucursal = branchSelection.BranchId > 0
                ? branchSelection.BranchId
                : AdminSucursalIdLocal;
            // The count filter is set only for a branch merge; a full migration passes null as the
            // filter.
            int? branchFilter = useBranchMerge ? resolvedSucursal : null;

            // Both sides start with all counts null, so if reading fails or no source is given,
            // Decide gets unknown counts rather than zeros.
            var cloud = new CloudMigrationSide(null, null, null);
            var source = new CloudMigrationSide(null, null, null);

            try
            {
                // One 15-second budget covers opening and reading both the cloud connection and
                // the source connection.
                using var guardCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));

                await using (var cloudConn = new MySqlConnection(cloudConnectionString))
                {
                    await cloudConn.OpenAsync(guardCts.Token);
                    cloud = await CloudMigrationGuard.ReadSideAsync(cloudConn, branchFilter, guardCts.Token);
                }

                // When both a SQLite path and a MySQL string are given, the SQLite source is used;
                // with neither, the source side stays all-null.
                if (!string.IsNullOrWhiteSpace(sqliteSourcePath))
                {
                    using var sqlite = new SQLiteConnection(
                        $"Data Source={sqliteSourcePath};Version=3;Read Only=True;");
                    await sqlite.OpenAsync(guardCts.Token);
                    source = await CloudMigrationGuard.ReadSideAsync(sqlite, branchFilter, guardCts.Token);
                }
                else if (!string.IsNullOrWhiteSpace(mySqlSourceConnectionString))
                {
                    await using var mySqlSource = new MySqlConnection(mySqlSourceConnectionString);
                    await mySqlSource.OpenAsync(guardCts.Token);
                    source = await CloudMigrationGuard.ReadSideAsync(mySqlSource, branchFilter, guardCts.Token);
                }
            }
            catch (Exception guardEx)
            {
                // Any failure, the 15-second timeout included, only logs the exception type. A
                // side that was already read keeps its counts, the other side stays null, and the
                // decision below still runs.
                AppLog.Advertencia(
                    "ConfigurarBD",
                    "MigrarNube",
                    "No se pudieron leer los conteos de la protección anti-pérdida.",
                    "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string?>
                    {
                        ["ExceptionType"] = guardEx.GetType().Name
                    });
            }

            // The argument order mixes the two sides: merge flag, cloud users, cloud business
            // rows, source users, source branch rows, then cloud branch rows.
            var guardCounts = new CloudMigrationCounts(
                useBranchMerge,
                cloud.Users,
                cloud.BusinessRows,
                source.Users,
                source.BranchRows,
                cloud.BranchRows);

            var verdict = CloudMigrationGuard.Decide(guardCounts);
            // Null counts show as "?" for totals and "-" for branch counts, so the log tells an
            // unread value apart from zero.
            var guardCtx = new System.Collections.Generic.Dictionary<string, string?>
            {
                ["Alias"] = LogSanitizer.MaskAlias(alias),
                ["Verdict"] = verdict.ToString(),
                ["BranchMerge"] = useBranchMerge.ToString(),
                ["CloudUsers"] = guardCounts.CloudUsers?.ToString() ?? "?",
                ["CloudBusinessRows"] = guardCounts.CloudBusinessRows?.ToString() ?? "?",
                ["SourceUsers"] = guardCounts.SourceUsers?.ToString() ?? "?",
                ["SourceBranchRows"] = guardCounts.SourceBranchRows?.ToString() ?? "-",
                ["CloudBranchRows"] = guardCounts.CloudBranchRows?.ToString() ?? "-"
            };

            // Any verdict other than Allowed blocks the migration. The loading overlay is hidden
            // before the message, and Describe receives CloudBranchRows with null taken as 0.
            if (verdict != CloudMigrationVerdict.Allowed)
            {
                AppLog.Advertencia(
                    "ConfigurarBD",
                    "MigrarNube",
                    "Migración a Nube bloqueada por la protección anti-pérdida.",
                    "BLOQUEADO",
                    extra: guardCtx);
                HideLoading();
                var (guardTitle, guardMessage) = CloudMigrationGuard.Describe(
                    verdict,
                    alias,
                    branchSelection.BranchName,
                    guardCounts.CloudBranchRows ?? 0);
                CustomMessageBox.ShowInfo(guardMessage, guardTitle);
                return false;
            }

            // Even when the verdict is Allowed, a merge into a branch that already has cloud rows
            // needs explicit consent. For example, 120 cloud rows and 80 local rows give a prompt
            // saying the 120 will be replaced by the 80.
            if (useBranchMerge && (guardCounts.CloudBranchRows ?? 0) > 0)
            {
                HideLoading();
                var confirmFusion = CustomMessageBox.Show(
                    $"En la nube, la sucursal '{branchSelection.BranchName}' ya tiene {guardCounts.CloudBranchRows:N0} registros " +
                    $"(productos, ventas, clientes, proveedores y caja). Se van a reemplazar por los {guardCounts.SourceBranchRows:N0} de esta PC; " +
                    "las demás sucursales no se tocan.\n\nNo se puede deshacer. ¿Continuar?",
                    "Reemplazar la sucursal en la nube",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Any answer other than Yes cancels, and on this path the overlay is not shown
                // again.
                if (confirmFusion != MessageBoxResult.Yes)
                {
                    AppLog.Info(
                        "ConfigurarBD",
                        "MigrarNube",
                        "El usuario canceló el reemplazo de su sucursal en la nube.",
                        "CANCELADO",
                        extra: guardCtx);
                    return false;
                }
                // Shows the overlay again, since it was hidden for the prompt, so the migration
                // goes on with a visible progress state.
                ShowLoading("Migrando a PRIRATO Cloud...");
            }

            AppLog.Info(
                "ConfigurarBD",
                "MigrarNube",
                "Protección anti-pérdida superada.",
                "OK",
                extra: guardCtx);
            return true;
        }

        /// <summary>Conteos de productos e imágenes del origen actual (SQLite o MySQL). Timeout 6 s.</summary>
        private static async Task<(int ProductCount, int ImageCount)> GetCurrentDatabaseProductImageCountsAsync(
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Gets the active IDatabaseHelper from the app's service provider. A missing provider
            // or registration throws rather than returning zero counts.
            var db = App.ServiceProvider?.GetService<IDatabaseHelper>();
            if (db == null)
                throw new InvalidOperationException("No hay helper de base de datos activo.");
            return await GetDatabaseProductImageCountsAsync(db, cancellationToken);
        }

        /// <summary>
        /// Conteos de productos y productos-con-imagen del origen activo.
        /// Aborta en 6 s vía timeout linkado al <paramref name="cancellationToken"/>.
        /// </summary>
        private static async Task<(int ProductCount, int ImageCount)> GetDatabaseProductImageCountsAsync(
            IDatabaseHelper db,
            System.Threading.CancellationToken cancellationToken)
        {
            // The linked source ends after 6 seconds or when the caller cancels, whichever comes
            // first, and it bounds both the open call and the queries.
            await using var conn = db.GetConnection();
            using (var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(6));
                await conn.OpenAsync(cts.Token);
                return await GetProductImageCountsFromOpenConnectionAsync(conn, cts.Token);
            }
        }

        /// <summary>
        /// Works on an already open connection of either engine. The product count always runs,
        /// while the image count needs at least one known image column. For example, with
        /// ImagenPath and ImagenUrl present, the WHERE clause joins two predicates with OR, so a
        /// product with both columns filled counts once.
        /// </summary>
        private static async Task<(int ProductCount, int ImageCount)> GetProductImageCountsFromOpenConnectionAsync(
            System.Data.Common.DbConnection conn,
            System.Threading.CancellationToken cancellationToken)
        {
            var productCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM Productos;",
                cancellationToken: cancellationToken));

            // Column names come from metadata and are compared without regard to case, so
            // "imagenpath" also matches ImagenPath.
            var columns = await GetProductosColumnsAsync(conn, cancellationToken);
            var availableImagePredicates = new System.Collections.Generic.List<string>();
            // Only these five fixed names can be added, so every backtick-quoted identifier built
            // below comes from this list and not from database text.
            if (columns.Contains("ImagenPath")) availableImagePredicates.Add("ImagenPath");
            if (columns.Contains("ImagenUrl")) availableImagePredicates.Add("ImagenUrl");
            if (columns.Contains("Imagen")) availableImagePredicates.Add("Imagen");
            if (columns.Contains("ImagenProducto")) availableImagePredicates.Add("ImagenProducto");
            if (columns.Contains("ImagenKey")) availableImagePredicates.Add("ImagenKey");

            // With no image column, the image count is 0 and no second query runs.
            if (availableImagePredicates.Count == 0)
                return (productCount, 0);

            // Backticks quote identifiers in MySQL, and SQLite accepts them as well. NULL fails
            // the first test, and TRIM plus LENGTH rejects values made only of spaces.
            var predicates = availableImagePredicates
                .Select(col => $"(`{col}` IS NOT NULL AND LENGTH(TRIM(`{col}`)) > 0)")
                .ToList();

            var whereImages = string.Join(" OR ", predicates);
            var imageCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM Productos WHERE " + whereImages + ";",
                cancellationToken: cancellationToken));
            return (productCount, imageCount);
        }

        private static async Task<System.Collections.Generic.HashSet<string>> GetProductosColumnsAsync(
            System.Data.Common.DbConnection conn,
            System.Threading.CancellationToken cancellationToken)
        {
            // SQLite is detected by the concrete type of either provider; any other connection is
            // treated as MySQL.
            if (conn is System.Data.SQLite.SQLiteConnection || conn is Microsoft.Data.Sqlite.SqliteConnection)
            {
                return (await conn.QueryAsync<string>(new CommandDefinition("SELECT name FROM pragma_table_info('Productos');", cancellationToken: cancellationToken))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // DATABASE() limits the lookup to the connection's default schema. With no default
            // database it yields NULL, the comparison matches nothing, and the caller then reports
            // an image count of 0.
            return (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT column_name FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'Productos';",
                cancellationToken: cancellationToken))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A SQLite-only image count with no timeout or token. It checks four columns, without
        /// ImagenKey, and counts any value that is not empty after COALESCE, so values made only of
        /// spaces count here, unlike in the shared counter.
        /// </summary>
        private static async Task<int> CountImagesAsync(SQLiteConnection sqlite)
        {
            // Verificar qué columnas existen
            var columns = await sqlite.QueryAsync<string>(
                "SELECT name FROM pragma_table_info('Productos');");
            var columnSet = columns.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Construir condición basada en columnas disponibles
            var availableImagePredicates = new System.Collections.Generic.List<string>();
            if (columnSet.Contains("ImagenPath")) availableImagePredicates.Add("ImagenPath");
            if (columnSet.Contains("ImagenUrl")) availableImagePredicates.Add("ImagenUrl");
            if (columnSet.Contains("Imagen")) availableImagePredicates.Add("Imagen");
            if (columnSet.Contains("ImagenProducto")) availableImagePredicates.Add("ImagenProducto");

            if (availableImagePredicates.Count == 0)
                return 0;

            // For ImagenPath and Imagen, the query ends WHERE COALESCE(ImagenPath, '') <> '' OR
            // COALESCE(Imagen, '') <> ''.
            var predicates = availableImagePredicates
                .Select(c => $"COALESCE({c}, '') <> ''")
                .ToList();

            var whereImages = string.Join(" OR ", predicates);
            var sql = $"SELECT COUNT(*) FROM Productos WHERE {whereImages};";
            return await sqlite.ExecuteScalarAsync<int>(sql);
        }

        /// <summary>
        /// A null or non-positive limit means no limit for that item. The comparison is strict, so
        /// 500 products against a limit of 500 pass and 501 fail. Both violations are gathered so
        /// that one message lists them together, and the log then records the counts and limits.
        /// </summary>
        private bool ValidatePlanLimits(CloudParamsDto cloudConfig, int productCount, int imageCount)
        {
            var maxProducts = cloudConfig.PlanMaxProducts;
            var maxImages = cloudConfig.PlanMaxImages;

            var violations = new System.Collections.Generic.List<string>();

            if (maxProducts is > 0 && productCount > maxProducts.Value)
                violations.Add($"Productos: {productCount:N0} / Límite {maxProducts.Value:N0}");

            if (maxImages is > 0 && imageCount > maxImages.Value)
                violations.Add($"Imágenes: {imageCount:N0} / Límite {maxImages.Value:N0}");

            if (violations.Count == 0)
                return true;

            var message = string.Join(Environment.NewLine, violations);
            CustomMessageBox.ShowInfo(
                $"Tu plan actual no permite migrar la cantidad de datos detectada.\n\n{message}\n\nReducí la cantidad de productos/imágenes o actualizá el plan para continuar.",
                "Límites del plan");

            AppLog.Advertencia(
                "ConfigurarBD",
                "MigrarNube",
                "Límites de plan excedidos al migrar.",
                "FALLA",
                extra: new System.Collections.Generic.Dictionary<string, string?>
                {
                    ["Productos"] = productCount.ToString(),
                    ["Imagenes"] = imageCount.ToString(),
                    ["MaxProductos"] = maxProducts?.ToString(),
                    ["MaxImagenes"] = maxImages?.ToString()
                });
            return false;
        }
        private static bool IsLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return true;

            var normalized = host.Trim();
            return normalized.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("::1", StringComparison.OrdinalIgnoreCase);
        }

        private string BuildMySqlConnectionString(string host, int port)
        {
            // Database and user are trimmed, but the password is used exactly as typed.
            var dbName = txtDb.Text.Trim();
            var user = txtUser.Text.Trim();
            var pass = txtPassword.Password;

            // TreatTinyAsBoolean=false keeps TINYINT columns as numbers instead of booleans; the
            // timeout and keepalive values are in seconds.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)port,
                Database = dbName,
                UserID = user,
                Password = pass,
                TreatTinyAsBoolean = false,
                AllowPublicKeyRetrieval = true,
                ConnectionTimeout = 10,
                MinimumPoolSize = 1,
                MaximumPoolSize = 20,
                ConnectionIdleTimeout = 300,
                Keepalive = 30
            };

            // Outside cloud mode, a LAN host gets SSL None and skips every SSL file. In cloud
            // mode, even a LAN host goes through the SSL path.
            var isLocalLan = !IsCloudMode && NetworkHostHelper.IsLocalNetworkHost(host);
            if (isLocalLan)
            {
                builder.SslMode = MySqlSslMode.None;
                return builder.ConnectionString;
            }

            // A blank or unparsable mode becomes Required. Preferred becomes Required only in
            // cloud mode off the testing endpoint; otherwise it stays Preferred.
            var sslModeRaw = GetSslModeRaw();
            if (string.IsNullOrWhiteSpace(sslModeRaw))
                sslModeRaw = "Required";

            if (!Enum.TryParse<MySqlSslMode>(sslModeRaw, true, out var sslMode))
                sslMode = MySqlSslMode.Required;

            var cloudTestingMode = IsCloudMode && App.IsTestingCloudEndpoint();
            if (IsCloudMode && !cloudTestingMode && sslMode == MySqlSslMode.Preferred)
                sslMode = MySqlSslMode.Required;

            builder.SslMode = sslMode;

            // An explicit None returns without any CA, certificate or key path.
            if (builder.SslMode == MySqlSslMode.None)
                return builder.ConnectionString;

            var sslCa = GetSslCa();
            var sslCert = GetSslCert();
            var sslKey = GetSslKey();

            // Each file path is applied only when it is non-blank; otherwise the builder keeps its
            // default.
            if (!string.IsNullOrWhiteSpace(sslCa))
                builder.SslCa = sslCa;
            if (!string.IsNullOrWhiteSpace(sslCert))
                builder.SslCert = sslCert;
            if (!string.IsNullOrWhiteSpace(sslKey))
                builder.SslKey = sslKey;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Mirrors BuildMySqlConnectionString but sets no Database, so it can connect before the
        /// database exists, and it takes its credentials as parameters. A blank mode fails to parse
        /// and becomes Required, and Preferred is not raised to Required here.
        /// </summary>
        private string BuildMySqlServerConnectionString(string host, int port, string user, string pass)
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)port,
                UserID = user,
                Password = pass,
                TreatTinyAsBoolean = false,
                AllowPublicKeyRetrieval = true,
                ConnectionTimeout = 10,
                MinimumPoolSize = 1,
                MaximumPoolSize = 20,
                ConnectionIdleTimeout = 300,
                Keepalive = 30
            };

            if (!IsCloudMode && NetworkHostHelper.IsLocalNetworkHost(host))
            {
                builder.SslMode = MySqlSslMode.None;
                return builder.ConnectionString;
            }

            if (!Enum.TryParse<MySqlSslMode>(GetSslModeRaw(), true, out var sslMode))
                sslMode = MySqlSslMode.Required;

            builder.SslMode = sslMode;

            if (builder.SslMode == MySqlSslMode.None)
                return builder.ConnectionString;

            var sslCa = GetSslCa();
            var sslCert = GetSslCert();
            var sslKey = GetSslKey();

            if (!string.IsNullOrWhiteSpace(sslCa))
                builder.SslCa = sslCa;
            if (!string.IsNullOrWhiteSpace(sslCert))
                builder.SslCert = sslCert;
            if (!string.IsNullOrWhiteSpace(sslKey))
                builder.SslKey = sslKey;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Any one of three signals marks a missing database: ErrorCode equal to 1049, Number equal
        /// to 1049, or "Unknown database" in the message.
        /// </summary>
        private static bool IsUnknownDatabaseException(MySqlException ex)
        {
            return (int)ex.ErrorCode == 1049 ||
                   ex.Number == 1049 ||
                   ex.Message.Contains("Unknown database", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false only for a blank name; connection or SQL failures propagate as exceptions.
        /// It connects at server level so that the statement can run while the target database is
        /// still missing.
        /// </summary>
        private async Task<bool> TryEnsureMySqlDatabaseExistsAsync(string host, int port, string databaseName, string user, string pass)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
                return false;

            var serverConnectionString = BuildMySqlServerConnectionString(host, port, user, pass);
            await using var conn = new MySqlConnection(serverConnectionString);
            await conn.OpenAsync();

            // Doubling backticks keeps a name inside the quoted identifier, so a`b becomes `a``b`.
            // IF NOT EXISTS makes repeat calls harmless, and an existing database keeps its own
            // character set.
            var safeDb = databaseName.Replace("`", "``");
            var sql = $"CREATE DATABASE IF NOT EXISTS `{safeDb}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;";
            await using var cmd = new MySqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
            return true;
        }

        /// <summary>
        /// Reads everything from saved settings rather than the form. A port of 0 or less falls
        /// back to 3306, and the stored password is unprotected before use. No ConnectionTimeout is
        /// set, so the provider default applies.
        /// </summary>
        private string BuildMySqlConnectionStringFromSettings()
        {
            var port = Settings.Default.DbPort > 0 ? Settings.Default.DbPort : 3306;
            var builder = new MySqlConnectionStringBuilder
            {
                Server = Settings.Default.DbHost,
                Port = (uint)port,
                Database = Settings.Default.DbName,
                UserID = Settings.Default.DbUser,
                Password = DbPasswordProtector.Unprotect(Settings.Default.DbPassword),
                AllowPublicKeyRetrieval = true,
                TreatTinyAsBoolean = false,
                MinimumPoolSize = 1,
                MaximumPoolSize = 20,
                ConnectionIdleTimeout = 300,
                Keepalive = 30
            };

            // Cloud mode comes from the AppMode setting through a comparison that ignores case.
            var isCloudMode = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
            if (!isCloudMode && NetworkHostHelper.IsLocalNetworkHost(Settings.Default.DbHost))
            {
                builder.SslMode = MySqlSslMode.None;
                return builder.ConnectionString;
            }

            // An unparsable stored mode leaves the builder's default SSL mode in place instead of
            // forcing Required, and Preferred is never raised here.
            if (Enum.TryParse<MySqlSslMode>(Settings.Default.DbSslMode, true, out var sslMode))
                builder.SslMode = sslMode;

            if (builder.SslMode == MySqlSslMode.None)
                return builder.ConnectionString;

            // SSL file paths come from CloudSecretsConfig rather than from the form getters that
            // the other builders use.
            var sslCa = CloudSecretsConfig.GetDbSslCa();
            if (!string.IsNullOrWhiteSpace(sslCa))
                builder.SslCa = sslCa;

            var sslCert = CloudSecretsConfig.GetDbSslCert();
            if (!string.IsNullOrWhiteSpace(sslCert))
                builder.SslCert = sslCert;

            var sslKey = CloudSecretsConfig.GetDbSslKey();
            if (!string.IsNullOrWhiteSpace(sslKey))
                builder.SslKey = sslKey;

            return builder.ConnectionString;
        }

        private static string BuildMySqlConnectionStringFromCloudSecrets(
            string host,
            int port,
            string dbName,
            string user,
            string password)
        {
            // Passes the stored SSL mode and whether the testing cloud endpoint is active, so the
            // shared cloud builder decides the SSL settings.
            return BuildMySqlConnectionStringFromCloudConfig(
                host,
                port,
                dbName,
                user,
                password,
                Settings.Default.DbSslMode,
                App.IsTestingCloudEndpoint());
        }
    }
}
