/*
 * Implements the LAN part of the database setup wizard for this control. It answers the wizard
 * host interface: it scans for servers, summarizes the local database, inspects whether this PC
 * can run the MySQL server, and tests and saves a client connection to a main PC. Testing a client
 * runs in stages: a scan probe, then a raw TCP connect to tell a refused port from silence, then a
 * real MySQL login that also reads a version floor table. Hostnames coming from a main PC are
 * turned into IPs through the _lanMySqlHostToIp cache, then DNS with a short timeout, then a
 * subnet scan matching the machine name in each server greeting. Saving fills the form controls,
 * applies them and marks a restart as pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>Código de esta PC como servidor de la red, con su IP actual. null si no es servidor.</summary>
        private static string? CurrentHostConnectionCode()
        {
            // Only a PC that hosts MySQL locally has a code to share, so a client PC gets null.
            if (!IsLocalMySqlHost) return null;
            var password = DbPasswordProtector.Unprotect(Settings.Default.DbPassword);
            var address = LanServerScanner.LocalAddresses().FirstOrDefault()?.ToString();
            // Another PC could not use a code without a reachable address or a password, so null
            // is returned instead of a partial code. The first entry of LocalAddresses is taken,
            // so on a PC with several adapters that list's order decides the IP.
            if (address == null || password.Length == 0) return null;

            // A stored port of zero or less counts as unset and falls back to 3306, the usual
            // MySQL port.
            var port = Settings.Default.DbPort > 0 ? Settings.Default.DbPort : 3306;
            return LanConnectionCode.Create(new LanConnectionInfo(address, port, Settings.Default.DbName,
                Settings.Default.DbUser, password));
        }

        /// <summary>Base/usuario/clave que el asistente tiene que crear en esta PC: la actual si ya es servidor,
        /// si no la instalación simple (prirato/prirato).</summary>
        private static (string Database, string User, string? Password) LanTarget()
        {
            // Current settings are reused only when this PC already hosts MySQL and both the
            // database name and the user are non-blank; otherwise the defaults below apply.
            if (IsLocalMySqlHost && !string.IsNullOrWhiteSpace(Settings.Default.DbName)
                                 && !string.IsNullOrWhiteSpace(Settings.Default.DbUser))
            {
                var password = DbPasswordProtector.Unprotect(Settings.Default.DbPassword);
                // An empty decrypted password becomes null, so the caller sees that no password is
                // known yet.
                return (Settings.Default.DbName.Trim(), Settings.Default.DbUser.Trim(), password.Length == 0 ? null : password);
            }

            // LanDefaultName is used for both the database and the user, with no password.
            return (LanDefaultName, LanDefaultName, null);
        }

        async Task<IReadOnlyList<LanServer>> IMySqlLanWizardHost.FindServersAsync(CancellationToken ct)
        {
            // Every port in LanScanPorts is scanned at the same time. The per-port lists are
            // flattened in port order, and a server answering on two ports appears twice.
            var rounds = await Task.WhenAll(LanScanPorts.Select(port => LanServerScanner.ScanAsync(port, ct, true)));
            var found = rounds.SelectMany(s => s).ToList();
            AppLog.Info("AsistenteRed", "Buscar", "Búsqueda de servidores terminada.", "OK", extra: new Dictionary<string, string> { ["Encontrados"] = found.Count.ToString() });
            return found;
        }

        async Task<LanLocalSummary> IMySqlLanWizardHost.ReadLocalAsync()
        {
            // Reading the local database for the summary is cut off after 60 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var (local, configuredPort, businessRows, productionRows, _) = await ReadLocalForWizardAsync(cts.Token);
            // Known is true only when both the user count and the business row count were read. If
            // either read failed, the user count is reported as 0. IsMySql compares the configured
            // engine with "MySql", ignoring case.
            return new LanLocalSummary(local.Users.HasValue && local.BusinessRows.HasValue,
                local.Users ?? 0, configuredPort, businessRows, productionRows,
                string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase));
        }

        LanServerRequirements IMySqlLanWizardHost.InspectServer()
        {
            var inspection = MySqlServerSetup.Inspect();
            _lanInspection = inspection;
            // An existing PRIRATO service means Reuse, another MySQL alone means SideBySide, and
            // any other state means a Fresh install.
            var kind = inspection.State == MySqlInstallState.PriratoService ? LanInstallKind.Reuse
                : inspection.State == MySqlInstallState.OtherMySqlOnly ? LanInstallKind.SideBySide
                : LanInstallKind.Fresh;
            // Reuse keeps the service's own port, or 3306 if it is unknown; the other kinds use
            // the port the inspection suggests.
            var port = kind == LanInstallKind.Reuse ? inspection.PriratoPort ?? 3306 : inspection.SuggestedPort;
            AppLog.Info("AsistenteRed", "Requisitos", "Requisitos de la PC principal revisados.", "OK", extra: new Dictionary<string, string>
            {
                ["Tipo"] = kind.ToString(),
                ["Puerto"] = port.ToString(),
                ["VisualCpp"] = inspection.VisualCppInstalled ? "1" : "0",
                ["Windows"] = inspection.SupportedWindows ? "1" : "0"
            });
            // Only the first of the other MySQL services found is passed on to the wizard.
            return new LanServerRequirements(kind, port, inspection.VisualCppInstalled, inspection.IsAdministrator,
                inspection.SupportedWindows, inspection.FreeBytesOnSystemDrive, inspection.RequiredFreeBytes,
                inspection.OtherServices.FirstOrDefault(), "8.0.45");
        }

        async Task<LanClientCheck> IMySqlLanWizardHost.TestClientAsync(LanConnectionInfo info)
        {
            // The probe waits up to 4 seconds; null means no MySQL server answered at that address
            // and port.
            var server = await LanServerScanner.ProbeAsync(info.Host, info.Port, TimeSpan.FromSeconds(4), CancellationToken.None);
            if (server is null)
            {
                // An active refusal means the PC is up but nothing listens on the port. A timeout
                // or any other failure is reported as the main PC not responding.
                return await IsConnectionRefusedAsync(info.Host, info.Port)
                    ? new LanClientCheck(false, "MySQL no está iniciado en la PC principal",
                        $"La PC {info.Host} responde, pero no hay un servidor MySQL en el puerto {info.Port}. En la PC principal, revisá que el servicio MySQLPRIRATO esté iniciado o reiniciá esa PC.")
                    : new LanClientCheck(false, "La PC principal no responde",
                        $"No hubo respuesta de {info.Host} en el puerto {info.Port}. Revisá que la PC principal esté prendida y en la misma red, y que su firewall permita el puerto {info.Port} (el asistente de la PC principal lo abre solo para la red del local).");
            }

            // The server answered, but its reply marks this PC as not accepted, so no login is
            // tried.
            if (!server.AcceptsThisPc)
                return new LanClientCheck(false, "La PC principal no deja entrar a esta PC",
                    "MySQL rechazó a esta PC por su dirección o por demasiados intentos fallidos. Esperá unos minutos o volvé a correr el asistente en la PC principal.");

            // The report is not awaited and its task is discarded, so the check goes on without
            // waiting for it.
            _ = TlsTelemetryReporter.Default.ReportOnceAsync("AsistenteRed", info.Host, info.Port);

            // The login and the version floor read share one 15-second limit.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await using var conn = new MySqlConnection(LanConnectionString(info.Host, info.Port, info.Database, info.User, info.Password));
                await conn.OpenAsync(cts.Token);
                // A floor above this build blocks the connection. Example: floor 2.4.0 against
                // this build's 2.3.1 is rejected, while an equal version passes. A null floor,
                // from an empty or absent table, never blocks.
                var (best, source) = await ReadVersionFloorAsync(conn, cts.Token);
                var current = CurrentCompatibilityVersion();
                if (best is not null && best > current)
                {
                    return new LanClientCheck(false, "La PC principal usa una versión más nueva",
                        $"{(string.IsNullOrWhiteSpace(source) ? "Otra PC del local" : source)} ya usa PRIRATO {best}. Actualizá PRIRATO en esta PC (versión {current}) antes de conectarla.");
                }

                return new LanClientCheck(true, string.Empty, string.Empty);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.AccessDenied)
            {
                // Access denied is matched before the general catch below, so the user gets a
                // specific message instead of the driver text.
                return new LanClientCheck(false, "Contraseña incorrecta",
                    "La PC principal rechazó el usuario " + info.User + " con esa contraseña. Copiá de nuevo el código desde la PC principal (Ajustes › Base de datos › «Ver código para otra PC»).");
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.UnknownDatabase || ex.Number == 1049)
            {
                // This branch is chosen when either the driver's error code or the raw server
                // number 1049 matches.
                return new LanClientCheck(false, "Falta la base en la PC principal",
                    "La PC principal no tiene la base «" + info.Database + "». Terminá el asistente en la PC principal antes de conectar esta PC.");
            }
            catch (Exception ex) when (ex is MySqlException or OperationCanceledException or SocketException)
            {
                // Only the exception type name goes to the log; the driver message is shown to the
                // user.
                AppLog.Advertencia("AsistenteRed", "ProbarCliente", "No se pudo abrir la base de la PC principal.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return new LanClientCheck(false, "No se pudo abrir la base de la PC principal", ex.Message);
            }
        }

        Task<LanClientOutcome> IMySqlLanWizardHost.JoinAsync(LanConnectionInfo info, LanLocalSummary local,
            IProgress<CloudWizardProgress> progress)
        {
            string? backup = null;
            // A backup is made only when the current engine is not MySQL and the local data is
            // either unknown or holds business rows. For example, a non-MySQL PC whose counts
            // could not be read still gets a backup.
            if (!local.IsMySql && (!local.Known || local.HasBusinessData))
            {
                progress.Report(new CloudWizardProgress("Guardar un respaldo de esta PC", true));
                // The backup path is carried into the outcome; it stays null when no backup was
                // made.
                backup = CreateLocalSafetyBackup("antes-de-conectar-al-servidor");
            }

            progress.Report(new CloudWizardProgress("Guardar la conexión en esta PC", true));
            // As a client, the main PC's host is stored as given rather than loopback.
            SaveLanConnectionFromWizard(isHost: false, info.Host, info.Port, info.Database, info.User, info.Password);
            AppLog.Info("AsistenteRed", "Cliente", "Esta PC quedó conectada a la PC principal.", "OK",
                extra: new Dictionary<string, string> { ["Respaldo"] = backup is null ? "0" : "1" });
            // All steps run synchronously, so the result is wrapped in an already completed task.
            return Task.FromResult(new LanClientOutcome(true, $"Esta PC quedó conectada a la PC principal ({info.Host}).", backup));
        }

        void IMySqlLanWizardHost.CopyToClipboard(string text)
        {
            // A clipboard failure is only logged, so the wizard goes on without the copy.
            try { Clipboard.SetText(text); }
            catch (Exception ex)
            {
                AppLog.Advertencia("AsistenteRed", "Copiar", "No se pudo copiar al portapapeles.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        void IMySqlLanWizardHost.Restart() => App.Restart("AsistenteRed");

        private void SaveLanConnectionFromWizard(bool isHost, string host, int port, string database, string user, string password)
        {
            // The form controls are set before AplicarConfiguracion and
            // EnsureDatabaseSettingsSaved run, so those calls run with the wizard's values already
            // in the controls.
            rbModoLocal.IsChecked = true;
            rbMotorMySql.IsChecked = true;
            (isHost ? rbHost : rbCliente).IsChecked = true;
            // The host PC connects to its own server through loopback instead of its LAN address.
            cmbHost.Text = isHost ? "127.0.0.1" : host;
            txtPort.Text = port.ToString();
            txtDb.Text = database;
            txtUser.Text = user;
            txtPassword.Password = password;
            AplicarConfiguracion(useMySql: true, port: port);
            // The restart flag is set before the settings are saved, and the restart message is
            // then shown.
            Settings.Default.DbRestartPending = true;
            EnsureDatabaseSettingsSaved();
            txtRestartMessage.Visibility = Visibility.Visible;
        }

        private static string LanConnectionString(string host, int port, string database, string user, string password)
        {
            // With Preferred, TLS is used when the server offers it and a plain connection is used
            // otherwise. AllowPublicKeyRetrieval lets password logins that need the server's RSA
            // key work without TLS. ConnectionTimeout is in seconds.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host, Port = (uint)port, UserID = user, Password = password,
                AllowPublicKeyRetrieval = true,
                SslMode = MySqlSslMode.Preferred,
                ConnectionTimeout = 10
            };
            // A blank database name leaves Database unset, so the login does not select a schema.
            if (!string.IsNullOrEmpty(database))
                builder.Database = database;
            return builder.ConnectionString;
        }

        private static async Task<bool> CanLogInAsync(string connectionString)
        {
            // The result is true only if the connection opens within 10 seconds. MySQL errors and
            // cancellation give false, while other exception types propagate.
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync(cts.Token);
                return true;
            }
            catch (Exception ex) when (ex is MySqlException or OperationCanceledException)
            {
                return false;
            }
        }

        private static async Task<bool> IsConnectionRefusedAsync(string host, int port)
        {
            // The result is true only for an explicit connection refusal. A successful connect,
            // the 3-second timeout or any other error gives false.
            try
            {
                using var client = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.ConnectAsync(host, port, cts.Token);
                return false;
            }
            catch (SocketException ex)
            {
                return ex.SocketErrorCode == SocketError.ConnectionRefused;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static async Task<(Version? Best, string? DeviceName)> ReadVersionFloorAsync(MySqlConnection conn, CancellationToken ct)
        {
            try
            {
                // Every row of the floor table is read, and the highest version found wins.
                await using var cmd = new MySqlCommand("SELECT RequiredVersion, DeviceName FROM DatabaseVersionFloor", conn);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                Version? best = null;
                string? device = null;
                while (await reader.ReadAsync(ct))
                {
                    // NULL or unparsable versions are skipped, and the device name is taken from
                    // the row with the highest version.
                    if (Version.TryParse(reader.IsDBNull(0) ? null : reader.GetString(0), out var value)
                        && (best is null || value > best))
                    {
                        best = new Version(value.Major, value.Minor, Math.Max(0, value.Build));
                        device = reader.IsDBNull(1) ? null : reader.GetString(1);
                    }
                }

                return (best, device);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.NoSuchTable)
            {
                // A database without the floor table imposes no version limit.
                return (null, null);
            }
        }

        private static Version CurrentCompatibilityVersion()
        {
            // An unparsable assembly version becomes 0.0.0, so any floor above that blocks the
            // connection.
            var current = Version.TryParse(UpdateChecker.GetAssemblyVersion(), out var value) ? value : new Version(0, 0, 0);
            return new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        }

        /// <summary>Primer label DNS tipo nombre del host (sin puntos).</summary>
        private static string NormalizeShortHostName(string? value)
        {
            // Null is treated as empty, and an empty result is returned unchanged.
            var v = (value ?? string.Empty).Trim();
            if (v.Length == 0)
                return v;

            // The check dot > 0 keeps a value that starts with a dot whole. Example:
            // "server1.local" becomes "server1".
            var dot = v.IndexOf('.');
            if (dot > 0)
                v = v[..dot];

            return v.Trim();
        }

        private async Task<IPAddress[]?> TryResolveHostAddressesAsync(string host, int timeoutMs)
        {
            try
            {
                // The blocking DNS call runs on the thread pool and races a delay. On timeout the
                // lookup keeps running and its result is ignored. A failed lookup throws through
                // Result and ends up as null.
                var resolveTask = Task.Run(() => Dns.GetHostAddresses(host));
                var completed = await Task.WhenAny(resolveTask, Task.Delay(timeoutMs));
                return completed == resolveTask ? resolveTask.Result : null;
            }
            catch
            {
                return null;
            }
        }

        private static string DetermineLocalSubnetBaseIp()
        {
            // This prefix is the fallback when no adapter qualifies or enumerating adapters
            // throws.
            var subnetBaseIp = "192.168.1.";
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var props = ni.GetIPProperties();
                    // Only adapters that are up, have a gateway and are not loopback count; the
                    // first one with an IPv4 address wins.
                    if (ni.OperationalStatus != OperationalStatus.Up || props.GatewayAddresses.Count == 0 ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    var ipv4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                    if (ipv4 is null)
                        continue;

                    var bytes = ipv4.GetAddressBytes();
                    subnetBaseIp = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
                    break;
                }
            }
            catch
            {
            }

            return subnetBaseIp;
        }

        private static HashSet<string> GetLocalIpv4Strings()
        {
            // Adapters in any state are included; the set lets the scan skip this PC's own
            // addresses.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ua => ua.Address.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Si «server1» no resuelve porque el nombre NetBIOS ya apagó (PC viejo), encontramos la IP
        /// escaneando el puerto MySQL encontrado por la prueba de TCP.
        /// </summary>
        private async Task<string?> TryResolveLanMySqlHostByPortScanAsync(string hostShortName, int port)
        {
            if (string.IsNullOrWhiteSpace(hostShortName))
                return null;

            hostShortName = NormalizeShortHostName(hostShortName);
            if (hostShortName.Length == 0)
                return null;

            var subnetBaseIp = DetermineLocalSubnetBaseIp();
            var localIpv4 = GetLocalIpv4Strings();

            // Continuations run asynchronously, so a probe calling TrySetResult does not run the
            // awaiting code inline.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // At most 30 probes run at once.
            using var semaphore = new SemaphoreSlim(30);
            // This token stops waiting probes, delays and reads once a match is found or 3 seconds
            // pass.
            using var scanCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var token = scanCts.Token;

            async Task ProbeHostAsync(string ipOctetStr)
            {
                await semaphore.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Once a result exists, probes still queued skip their connection attempt.
                    if (tcs.Task.IsCompleted)
                        return;

                    using var client = new TcpClient();
                    var connectTask = client.ConnectAsync(ipOctetStr, port);
                    // Each connection attempt gets 250 ms before the address is dropped.
                    var winner = await Task.WhenAny(connectTask, Task.Delay(250, token)).ConfigureAwait(false);
                    if (winner != connectTask || !client.Connected)
                        return;

                    using var stream = client.GetStream();
                    var buffer = new byte[128];
                    var readBytes = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                    // Index 4 is the first payload byte after the packet header; a read of 4 bytes
                    // or fewer yields 0.
                    var firstByte = readBytes > 4 ? buffer[4] : 0;
                    // Only a protocol version byte (after the 4-byte packet header) equal to this
                    // value lets the probe go on to the name check; any other reply, or a short
                    // read, drops this address.
                    var isMySqlPrirato = firstByte == 0x0A;

                    if (!isMySqlPrirato)
                        return;

                    var foundMachineName = "";
                    // The machine name is the text between the first two '-' bytes in the buffer.
                    // For example, a greeting containing "-SERVER1-" gives "SERVER1". With no such
                    // pair, the name stays empty and cannot match.
                    var nameStart = Array.IndexOf(buffer, (byte)'-');
                    if (nameStart != -1 && nameStart + 1 < readBytes)
                    {
                        var nameEnd = Array.IndexOf(buffer, (byte)'-', nameStart + 1);
                        if (nameEnd != -1)
                        {
                            foundMachineName = System.Text.Encoding.ASCII.GetString(buffer, nameStart + 1, nameEnd - nameStart - 1);
                        }
                    }

                    // The comparison ignores case; hostShortName is non-empty here, so an empty
                    // found name never matches.
                    if (!foundMachineName.Equals(hostShortName, StringComparison.OrdinalIgnoreCase))
                        return;

                    // The first match wins, since later TrySetResult calls do nothing; cancelling
                    // stops the remaining probes.
                    _ = tcs.TrySetResult(ipOctetStr);
                    scanCts.Cancel();
                }
                catch
                {
                }
                finally
                {
                    semaphore.Release();
                }
            }

            var scanTasks = new List<Task>(254);
            // Hosts 1 to 254 of the prefix are probed, up to 254 addresses minus this PC's own.
            for (var i = 1; i < 255; i++)
            {
                var ip = subnetBaseIp + i;
                if (localIpv4.Contains(ip))
                    continue;
                scanTasks.Add(ProbeHostAsync(ip));
            }

            // This separate 3-second timer sets the result to null if no match arrived in time.
            var globalTimeout = Task.Delay(TimeSpan.FromSeconds(3));
            if (await Task.WhenAny(tcs.Task, globalTimeout).ConfigureAwait(false) != tcs.Task)
                _ = tcs.TrySetResult(null);

            // Probes are cancelled and awaited before returning, so none is still running when the
            // semaphore and token source are disposed; their exceptions are ignored.
            scanCts.Cancel();
            try
            {
                await Task.WhenAll(scanTasks).ConfigureAwait(false);
            }
            catch
            {
            }

            // The result is the matching IP, or null after the timeout.
            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Tras elegir un servidor en la LAN, devuelve un host válido para MySqlConnector: si el hostname enviado
        /// por la PC host ya apagó en NetBIOS o localmente, lo reemplaza por la IP encontrada en escaneo de puertos.
        /// </summary>
        private async Task<string> ResolveLanMySqlHostForConnectAsync(string hostInput, int port)
        {
            // A blank input is returned as is, so the caller decides how to handle it.
            if (string.IsNullOrWhiteSpace(hostInput))
                return hostInput;

            var host = hostInput.Trim();
            // A literal IP needs no resolving.
            if (IPAddress.TryParse(host, out _))
                return host;

            // The cache is checked first by the full name, then by the short name.
            if (_lanMySqlHostToIp.TryGetValue(host, out var viaMap) && !string.IsNullOrWhiteSpace(viaMap))
                return viaMap!;

            var shortHost = NormalizeShortHostName(host);
            if (!string.IsNullOrWhiteSpace(shortHost) && _lanMySqlHostToIp.TryGetValue(shortHost, out var viaShort) && !string.IsNullOrWhiteSpace(viaShort))
                return viaShort!;

            // DNS gets 600 ms, and only an IPv4 answer is used.
            var dnsAddress = (await TryResolveHostAddressesAsync(host, 600))?
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

            // A DNS answer is used only if NetworkHostHelper treats it as a local network host.
            // The result is cached under the short name when there is one.
            if (dnsAddress is not null && NetworkHostHelper.IsLocalNetworkHost(dnsAddress.ToString()))
            {
                _lanMySqlHostToIp[shortHost.Length > 0 ? shortHost : host] = dnsAddress.ToString();
                return dnsAddress.ToString();
            }

            // When DNS fails or points outside the local network, the subnet scan is tried, and
            // any IP it finds is cached the same way.
            var resolvedByPort = await TryResolveLanMySqlHostByPortScanAsync(shortHost.Length > 0 ? shortHost : host, port);
            if (!string.IsNullOrWhiteSpace(resolvedByPort))
            {
                _lanMySqlHostToIp[shortHost.Length > 0 ? shortHost : host] = resolvedByPort;
                return resolvedByPort;
            }

            // If nothing resolved, the trimmed name is returned for the driver to resolve itself.
            return host;
        }
    }
}
