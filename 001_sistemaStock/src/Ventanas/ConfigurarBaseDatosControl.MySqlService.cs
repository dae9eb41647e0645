/*
 * Builds MySQL connection strings from cloud settings and moves product images between a local
 * SQLite copy and cloud image tenants. It also drives the local MySQL Windows service and
 * discovers MySQL servers on the LAN. The two image methods share the origin alias kept by
 * CloudImageTenantContextHelper. MaterializeCloudImagesIntoSqliteAsync downloads cloud images into
 * local files and saves the source alias. PrepareSqliteImagesForCloudTenantAsync compares that
 * alias with the target and clears remote references when they differ. Service start and restart
 * both finish by polling the loopback port through WaitForLocalTcpPortAsync. The LAN scan fills
 * cmbHost and _lanMySqlHostToIp, which are cleared before every search.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// A port of zero or less falls back to 3306; for example, port 0 gives "Port=3306".
        /// Timeouts, pool sizes and keepalive are fixed here, and TreatTinyAsBoolean=false makes
        /// TINYINT columns come back as numbers, not booleans.
        /// </summary>
        private static string BuildMySqlConnectionStringFromCloudConfig(string host, int port, string dbName, string user, string password, string? sslModeRawOverride, bool allowInsecureCloudTesting)
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)(port > 0 ? port : 3306),
                Database = dbName,
                UserID = user,
                Password = password,
                AllowPublicKeyRetrieval = true,
                TreatTinyAsBoolean = false,
                ConnectionTimeout = (uint)10,
                MinimumPoolSize = 1,
                MaximumPoolSize = 20,
                ConnectionIdleTimeout = 300,
                Keepalive = (uint)30
            };

            // Host local: sin SSL
            if (IsLocalHost(host))
            {
                // Returns before the override and the testing flag are read, so both are ignored
                // for local hosts, and no CA, certificate or key is attached.
                builder.SslMode = MySqlSslMode.None;
                return builder.ConnectionString;
            }

            // Remoto: asegurar SSL (por defecto REQUIRED; y permitir CA pinning si está provisto).
            var modeRaw = sslModeRawOverride;
            // A null or blank override means the remote default is Required.
            if (string.IsNullOrWhiteSpace(modeRaw))
                modeRaw = "Required";

            // Text that names no MySqlSslMode member, such as "strict", also ends as Required.
            // Matching ignores case, so "verifyfull" parses.
            if (!Enum.TryParse(modeRaw, ignoreCase: true, out MySqlSslMode sslMode))
                sslMode = MySqlSslMode.Required;

            // No permitir desactivar SSL en remoto por configuración de cliente.
            // Excepción controlada solo para pruebas técnicas del operador.
            if (!allowInsecureCloudTesting)
            {
                // With the flag false, "Preferred" or "None" is raised to Required. With the flag
                // true, both are kept, and "None" then skips the certificate files below.
                if (sslMode == MySqlSslMode.None || sslMode == MySqlSslMode.Preferred)
                    sslMode = MySqlSslMode.Required;
            }

            // The CA path is used only if it names an existing file. A path that is set but
            // missing is dropped without an error.
            var caPath = CloudSecretsConfig.GetDbSslCa();
            var hasCa = !string.IsNullOrWhiteSpace(caPath) && File.Exists(caPath);
            // VerifyCA and VerifyFull are kept without a CA file; the server certificate is then
            // checked against the system's trusted roots.
            builder.SslMode = sslMode;
            // This branch is skipped only for None, which a remote host can reach only when
            // allowInsecureCloudTesting is true.
            if (builder.SslMode != MySqlSslMode.None)
            {
                if (hasCa)
                    builder.SslCa = caPath;

                // The client certificate and the key are checked independently. Each is attached
                // only when its own file exists, so one can be set without the other.
                var certPath = CloudSecretsConfig.GetDbSslCert();
                if (!string.IsNullOrWhiteSpace(certPath) && File.Exists(certPath))
                    builder.SslCert = certPath;

                var keyPath = CloudSecretsConfig.GetDbSslKey();
                if (!string.IsNullOrWhiteSpace(keyPath) && File.Exists(keyPath))
                    builder.SslKey = keyPath;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Reports the missing S3 setup through progress and returns without throwing when no image
        /// service exists. Otherwise it wraps the MySQL connection string in a DatabaseHelper and
        /// hands the upload to CloudPendingImageUploader with the given credentials and the
        /// ConfigurarBD/MigrarImagenes log labels.
        /// </summary>
        private async Task MigrarImagenesANubeAsync(string mysqlConnStr, IProgress<string> progress, CloudImageCredentials credentials)
        {
            if (_cloudImageService == null)
            {
                progress.Report("No se encontró configuración de S3. Se omite la migración de imágenes.");
                return;
            }
            var db = new sistemaStock.Helpers.DatabaseHelper(mysqlConnStr, "MySql");
            var uploader = new CloudPendingImageUploader(_cloudImageService);
            await uploader.UploadAsync(
                db,
                new CloudPendingImageUploadOptions("ConfigurarBD", "MigrarImagenes")
                {
                    Credentials = credentials
                },
                progress);
        }

        /// <summary>
        /// Does nothing when either alias is blank or when both match after trimming and ignoring
        /// case; for example, "Tienda" and " tienda " count as the same tenant. Otherwise, every
        /// product with a URL or key loses both references, and ImagenPath is kept.
        /// </summary>
        private async Task PrepareSqliteImagesForCloudTenantAsync(string sqlitePath, string targetAlias, IProgress<string> progress)
        {
            var originAlias = CloudImageTenantContextHelper.GetOriginAlias();
            if (string.IsNullOrWhiteSpace(originAlias) || string.IsNullOrWhiteSpace(targetAlias))
                return;

            if (string.Equals(originAlias.Trim(), targetAlias.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            progress.Report($"Se detectó cambio de tenant de imágenes: {originAlias} -> {targetAlias}. Preparando imágenes locales...");

            await using var sqlite = new SQLiteConnection($"Data Source={sqlitePath};Version=3;");
            await sqlite.OpenAsync();

            // COALESCE turns NULL into an empty string, so rows qualify when either ImagenUrl or
            // ImagenKey has text.
            var productos = (await sqlite.QueryAsync<(int Id, string? ImagenPath, string? ImagenUrl, string? ImagenKey)>(
                @"SELECT Id, ImagenPath, ImagenUrl, ImagenKey
                  FROM Productos
                  WHERE COALESCE(ImagenUrl,'') <> '' OR COALESCE(ImagenKey,'') <> '';")).ToList();

            var cleared = 0;
            var missingLocalCopy = 0;
            foreach (var producto in productos)
            {
                string? localFullPath = null;
                // The stored value is passed through the Producto.ImagenPath property, and the
                // value read back is the path checked with File.Exists.
                if (!string.IsNullOrWhiteSpace(producto.ImagenPath))
                    localFullPath = new Producto { ImagenPath = producto.ImagenPath }.ImagenPath;

                // A missing local file is only counted. The remote reference is still cleared
                // below, so that product ends with no usable image.
                if (string.IsNullOrWhiteSpace(localFullPath) || !File.Exists(localFullPath))
                    missingLocalCopy++;

                // One UPDATE runs per product, and cleared adds up the rows each one affects.
                cleared += await sqlite.ExecuteAsync(
                    @"UPDATE Productos SET ImagenUrl = NULL, ImagenKey = NULL WHERE Id = @Id;",
                    new { producto.Id });
            }

            // The saved origin alias is cleared only after every update succeeds. If an update
            // throws, the alias stays in place and the tenant mismatch is still detected on a
            // later call.
            CloudImageTenantContextHelper.Clear();
            AppLog.Advertencia("ConfigurarBD", "PrepararImagenesSQLiteTenant",
                "Se invalidaron referencias remotas de imágenes porque la SQLite proviene de otro tenant cloud.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["OriginAlias"] = originAlias,
                    ["TargetAlias"] = targetAlias,
                    ["ClearedProducts"] = cleared.ToString(),
                    ["MissingLocalCopy"] = missingLocalCopy.ToString()
                });

            // The warning goes to progress only when at least one product had no local copy.
            if (missingLocalCopy > 0)
                progress.Report($"Advertencia: {missingLocalCopy} imágenes no tienen copia local. En el nuevo tenant quedarán sin imagen hasta volver a cargarlas.");
        }

        /// <summary>
        /// For each product with an ImagenUrl, an existing local file is kept. Otherwise the image
        /// is downloaded, saved in Producto.ImgDir and its file name written to ImagenPath, while
        /// ImagenUrl stays unchanged. The source alias is saved at the end so a later tenant change
        /// can be detected.
        /// </summary>
        private async Task MaterializeCloudImagesIntoSqliteAsync(string sqlitePath, IProgress<string> progress, string sourceAlias)
        {
            await using var sqlite = new SQLiteConnection($"Data Source={sqlitePath};Version=3;");
            await sqlite.OpenAsync();

            var productos = (await sqlite.QueryAsync<(int Id, string? CodigoBarra, string? ImagenPath, string? ImagenUrl)>(
                @"SELECT Id, CodigoBarra, ImagenPath, ImagenUrl
                  FROM Productos
                  WHERE COALESCE(ImagenUrl,'') <> '';")).ToList();

            if (productos.Count == 0)
            {
                // The alias is saved even when no product has a URL, so
                // PrepareSqliteImagesForCloudTenantAsync still has an origin to compare against.
                CloudImageTenantContextHelper.SaveOriginAlias(sourceAlias);
                return;
            }

            // One HttpClient serves every download in this call and is disposed when the method
            // ends.
            using var client = new System.Net.Http.HttpClient();
            // Maps each URL to the saved file name so that a shared URL is downloaded once. For
            // example, with two products on the same URL, the first increments downloaded and the
            // second takes the else branch, increments reused and gets the same ImagenPath.
            var resolvedByUrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var downloaded = 0;
            var reused = 0;
            var failed = 0;

            foreach (var producto in productos)
            {
                if (string.IsNullOrWhiteSpace(producto.ImagenUrl))
                    continue;

                // A product whose resolved local file already exists is counted as reused and is
                // not updated.
                if (!string.IsNullOrWhiteSpace(producto.ImagenPath))
                {
                    var localFullPath = new Producto { ImagenPath = producto.ImagenPath }.ImagenPath;
                    if (!string.IsNullOrWhiteSpace(localFullPath) && File.Exists(localFullPath))
                    {
                        reused++;
                        continue;
                    }
                }

                var imageUrl = producto.ImagenUrl!.Trim();
                // Relative or malformed URLs count as failures, and that product's row is left
                // unchanged.
                if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
                {
                    failed++;
                    continue;
                }

                if (!resolvedByUrl.TryGetValue(imageUrl, out var rel))
                {
                    try
                    {
                        var bytes = await client.GetByteArrayAsync(uri);
                        var fileName = BuildLocalCloudImageFileName(producto.Id, producto.CodigoBarra);
                        var destPath = Path.Combine(Producto.ImgDir, fileName);
                        // The existence check that follows catches a save that finished without
                        // leaving a file at destPath.
                        await ImageHelper.SaveResizedImageAsync(bytes, destPath, 600);
                        if (!File.Exists(destPath))
                        {
                            // A failed URL is not cached, so a later product with the same URL
                            // tries the download again.
                            failed++;
                            continue;
                        }

                        // Only the bare file name is kept, and it is written to ImagenPath as is.
                        rel = fileName;
                        resolvedByUrl[imageUrl] = rel;
                        downloaded++;
                    }
                    catch (Exception ex)
                    {
                        // Any download or save error is logged with the sanitized URL and the
                        // exception message, and the loop moves on to the next product.
                        failed++;
                        AppLog.Advertencia("ConfigurarBD", "MaterializarImagenesCloudSQLite",
                            $"No se pudo descargar una imagen cloud para SQLite: {LogSanitizer.SafePath(imageUrl)}",
                            "WARN",
                            extra: new Dictionary<string, string>
                            {
                                ["Detalle"] = ex.Message,
                                ["ProductoId"] = producto.Id.ToString()
                            });
                        continue;
                    }
                }
                else
                {
                    reused++;
                }

                // Reached after a fresh download or a cache hit, and both cases write the same
                // rel.
                await sqlite.ExecuteAsync(
                    @"UPDATE Productos SET ImagenPath = @ImagenPath WHERE Id = @Id;",
                    new { producto.Id, ImagenPath = rel });
            }

            // The alias is saved even when some downloads failed. Those products keep only their
            // URL.
            CloudImageTenantContextHelper.SaveOriginAlias(sourceAlias);
            AppLog.Info("ConfigurarBD", "MaterializarImagenesCloudSQLite",
                "Se materializaron imágenes cloud en copia local SQLite para permitir futuras migraciones entre tenants.",
                null,
                extra: new Dictionary<string, string>
                {
                    ["SourceAlias"] = sourceAlias,
                    ["Downloaded"] = downloaded.ToString(),
                    ["Reused"] = reused.ToString(),
                    ["Failed"] = failed.ToString()
                });
            progress.Report($"Imágenes cloud preparadas para SQLite. Descargadas: {downloaded}. Reutilizadas: {reused}. Fallidas: {failed}.");
        }

        /// <summary>
        /// Example: the barcode " 77/12 " is trimmed to "77/12", the invalid '/' becomes '_', and
        /// the result is "77_12.webp". A blank barcode gives "producto-42.webp" for id 42.
        /// </summary>
        private static string BuildLocalCloudImageFileName(int productoId, string? codigoBarra)
        {
            var baseName = string.IsNullOrWhiteSpace(codigoBarra) ? $"producto-{productoId}" : codigoBarra.Trim();
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(baseName.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            // A fallback in case the result is blank after replacing characters and trimming.
            if (string.IsNullOrWhiteSpace(safe))
                safe = $"producto-{productoId}";
            return $"{safe}.webp";
        }

        /// <summary>
        /// Sets DialogResult to false only when the control sits inside a ConfigurarBaseDatos
        /// window. The cancellation is logged either way.
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is ConfigurarBaseDatos ventana)
                ventana.DialogResult = false;
            AppLog.Advertencia("BaseDatos", "CancelarConfiguracion", "Configuracion cancelada.", "CANCELADO");
        }

        /// <summary>
        /// Checks whether the current process token belongs to the built-in Administrators role.
        /// Under UAC, a process that is not elevated normally gets false.
        /// </summary>
        private static bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Old results and the host-to-IP map are cleared before each scan. For a Button sender,
        /// the button is disabled and a wait cursor is shown, and the finally block restores both
        /// even if the scan throws.
        /// </summary>
        private async void BuscarServidores_Click(object sender, RoutedEventArgs e)
        {
            cmbHost.Items.Clear();
            cmbHost.Text = string.Empty;
            _lanMySqlHostToIp.Clear();

            if (sender is Button btn)
            {
                btn.IsEnabled = false;
                var original = btn.Content?.ToString() ?? "";
                btn.Content = "Buscando...";
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    AppLog.Info("BaseDatos", "BuscarServidores", "Inicio de busqueda de servidores MySQL.", "OK");
                    await BuscarServidoresAsync();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    btn.Content = original;
                    btn.IsEnabled = true;
                }
                // Returning here keeps the unconditional scan below from running a second time.
                return;
            }

            // A sender that is not a Button gets the same scan without any button or cursor
            // feedback.
            AppLog.Info("BaseDatos", "BuscarServidores", "Inicio de busqueda de servidores MySQL.", "OK");
            await BuscarServidoresAsync();
        }

        private async Task BuscarServidoresAsync()
        {
            // Text in txtPort that does not parse as an integer falls back to 3306.
            var port = int.TryParse(txtPort.Text, out int parsedPort) ? parsedPort : 3306;
            var found = await Helpers.LanServerScanner.ScanAsync(port, CancellationToken.None, true);

            foreach (var server in found)
            {
                // Adds each IP once, and each host name once, as a separate entry.
                if (!cmbHost.Items.Contains(server.Ip))
                    cmbHost.Items.Add(server.Ip);

                if (!string.IsNullOrWhiteSpace(server.HostName))
                {
                    // Records which IP each host name was found at. If one name appears with
                    // several IPs, the last one wins.
                    _lanMySqlHostToIp[server.HostName] = server.Ip;
                    if (!cmbHost.Items.Contains(server.HostName))
                        cmbHost.Items.Add(server.HostName);
                }
            }

            // The check is on the combo's item count. It is zero exactly when the scan returned no
            // servers.
            if (cmbHost.Items.Count == 0)
                CustomMessageBox.ShowInfo("No se encontraron servidores MySQL en el puerto indicado.", "Búsqueda");
            else
            {
                // Selects the first entry, copies it into the editable text and opens the
                // drop-down so the user sees the results.
                cmbHost.SelectedIndex = 0;
                cmbHost.Text = cmbHost.SelectedItem?.ToString() ?? string.Empty;
                cmbHost.IsDropDownOpen = true;
            }
            AppLog.Info("BaseDatos", "BuscarServidores", "Busqueda de servidores finalizada.", "OK", extra: new Dictionary<string, string> { ["Encontrados"] = found.Count.ToString() });
        }

        /// <summary>
        /// Returns true, meaning carry on, when the scan throws or finds nothing. When other
        /// servers exist, it returns true only if the user answers Yes to the warning.
        /// </summary>
        private async Task<bool> ConfirmNoOtherServerAsync(int port)
        {
            IReadOnlyList<LanServer> existing;
            try
            {
                existing = await LanServerScanner.ScanAsync(port, CancellationToken.None, true);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("ConfigurarBD", "BuscarOtroServidor", "No se pudo revisar la red antes de configurar el servidor.", "FALLA", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return true;
            }

            if (existing.Count == 0)
                return true;

            AppLog.Advertencia("ConfigurarBD", "BuscarOtroServidor", "Hay otro servidor MySQL en la red.", "AVISO", extra: new Dictionary<string, string> { ["Encontrados"] = existing.Count.ToString() });
            return CustomMessageBox.Show(
                LanServerScanner.DescribeOtherServers(existing) + "\n\n¿Querés configurar esta PC como servidor igual?",
                "Ya hay un servidor en la red",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Passes every installed service's name and display name to SelectServiceName and throws
        /// MissingService(null) when that returns null. The finally block disposes every
        /// ServiceController, including when it throws.
        /// </summary>
        private static string GetMySqlServiceName()
        {
            var services = ServiceController.GetServices();
            try
            {
                return MySqlLocalSetupHelper.SelectServiceName(services
                    .Select(s => (s.ServiceName, s.DisplayName))) ??
                    throw MySqlLocalSetupHelper.MissingService(null);
            }
            finally
            {
                foreach (var service in services)
                    service.Dispose();
            }
        }

        /// <summary>
        /// Runs the blocking ServiceController calls on a pool thread. A paused service is waited
        /// on for up to 45 s to reach Stopped without a Stop call, and any other running state is
        /// stopped first. A WaitForStatus timeout throws and is wrapped in
        /// InvalidOperationException with the service name.
        /// </summary>
        private static async Task RestartMySqlServiceAsync(string serviceName, int port)
        {
            try
            {
                await Task.Run(() =>
                {
                    using var service = new ServiceController(serviceName);
                    service.Refresh();

                    if (service.Status == ServiceControllerStatus.Paused)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                        service.Refresh();
                    }
                    else if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                        service.Refresh();
                    }

                    // Start is skipped when the service is already running or starting, and only
                    // the 90-second wait for Running follows.
                    if (service.Status != ServiceControllerStatus.Running &&
                        service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }

                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                    service.Refresh();
                });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"No se pudo reiniciar el servicio {serviceName}. {ex.Message}", ex);
            }

            // A Running service may not be listening yet, so the port is polled for up to 30 s
            // before the restart counts as successful.
            if (!await WaitForLocalTcpPortAsync(port, TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException($"El servicio {serviceName} inició, pero MySQL todavía no acepta conexiones en el puerto {port}.");
        }

        /// <summary>
        /// Unlike the restart, this leaves a running service alone. Missing-service errors are
        /// rethrown as MissingService, and any other failure is wrapped with the service name.
        /// </summary>
        private static async Task EnsureMySqlServiceReadyAsync(string serviceName, int port)
        {
            try
            {
                await Task.Run(() =>
                {
                    using var service = new ServiceController(serviceName);
                    service.Refresh();

                    if (service.Status == ServiceControllerStatus.Paused)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                        service.Refresh();
                    }

                    // Status still holds the value read before Start, because no Refresh follows
                    // it. The check below therefore amounts to "status is not Running", which
                    // covers a service that was just started.
                    if (service.Status == ServiceControllerStatus.Stopped)
                        service.Start();

                    if (service.Status == ServiceControllerStatus.StartPending ||
                        service.Status != ServiceControllerStatus.Running)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(90));
                    }
                });
            }
            catch (Exception ex) when (MySqlLocalSetupHelper.IsMissingService(ex))
            {
                throw MySqlLocalSetupHelper.MissingService(ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"No se pudo iniciar el servicio {serviceName}. {ex.Message}", ex);
            }

            // The service can be running while MySQL listens on a different port than the one
            // given, and this check reports that case.
            if (!await WaitForLocalTcpPortAsync(port, TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException($"MySQL no acepta conexiones en el puerto {port}. Revisá que el puerto indicado coincida con la instalación de MySQL.");
        }

        /// <summary>
        /// Each try opens a TCP connection to IPv4 loopback with an 800 ms limit and waits 500 ms
        /// after a failure. Returns true on the first connection that succeeds. The deadline is
        /// checked only before each try, so the method can run about 1.3 s past the timeout.
        /// </summary>
        private static async Task<bool> WaitForLocalTcpPortAsync(int port, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using var client = new TcpClient();
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
                    await client.ConnectAsync(System.Net.IPAddress.Loopback, port, cts.Token).ConfigureAwait(false);
                    return client.Connected;
                }
                catch
                {
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }

            return false;
        }
    }
}
