/*
 * Part of the database configuration control that applies a branch change while the app keeps
 * running and probes MySQL servers. AplicarCambioSucursalEnVivoAsync normalizes the branch id,
 * name and catalog mode, clears the permission cache, reloads the main view and writes a log
 * entry. ExecuteScalarIntAsync and TryCountUsuariosAsync run single-value integer queries.
 * FindDatabaseWithPortAsync probes LAN addresses in parallel and returns the first one whose port
 * accepts a TCP connection and whose reverse-DNS short name matches the requested host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Win32;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>Aplica el cambio de sucursal sin cerrar la ventana ni reiniciar la app.</summary>
        private static async Task AplicarCambioSucursalEnVivoAsync(
            int previousBranchId, int newBranchId, string newBranchName, string newCatalogMode)
        {
            int previous = previousBranchId;
            // A zero or negative id falls back to 1. For example, -3 becomes 1, and with a blank
            // name that gives "Sucursal principal".
            int current = newBranchId > 0 ? newBranchId : 1;
            string name = string.IsNullOrWhiteSpace(newBranchName)
                ? (current == 1 ? "Sucursal principal" : $"Sucursal {current}")
                : newBranchName.Trim();
            // Any value other than "shared" (compared ignoring case), including null, becomes
            // "separate".
            string catalogMode = string.Equals(newCatalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";

            // Each step has its own try block so that a failed cache invalidation still lets the
            // view reload and the final log entry run.
            try { App.ServiceProvider?.GetService<PermissionService>()?.InvalidateCache("CambioSucursalEnVivo", false); }
            catch (Exception ex) { AppLog.Advertencia("ConfigurarBD", "InvalidarCachePermisos", "No se pudo invalidar el cache de permisos al cambiar la sucursal.", "WARN", null, null, null, null, new Dictionary<string, string> { ["Error"] = ex.Message }); }

            try { await RecargarVistaPrincipalAsync(); }
            catch (Exception ex) { AppLog.Error("ConfigurarBD", "RecargarVistaPrincipal", "No se pudo recargar la vista principal tras el cambio de sucursal.", ex, "FALLA", null, null, null, null, null); }

            AppLog.Info("Sucursal", "CambioSucursalAplicadoEnVivo", "Se aplico el cambio de sucursal sin reiniciar la aplicacion.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["PreviousBranchId"] = previous.ToString(CultureInfo.InvariantCulture),
                ["NewBranchId"] = current.ToString(CultureInfo.InvariantCulture),
                ["NewBranchName"] = name,
                ["CatalogMode"] = catalogMode
            });
        }

        /// <summary>
        /// Parameters are bound by name through AddWithValue, so every name must match a
        /// placeholder in the SQL.
        /// </summary>
        private static async Task<int> ExecuteScalarIntAsync(
            string sql,
            MySqlConnection conn,
            (string Name, object Value)[] parameters,
            CancellationToken ct)
        {
            await using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);

            var result = await cmd.ExecuteScalarAsync(ct);
            // Null or DBNull become 0, so a missing row reads the same as a count of zero.
            // Convert.ToInt32 throws if the value falls outside the int range.
            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        private static async Task<int?> TryCountUsuariosAsync(TimeSpan timeout, string connStr)
        {
            try
            {
                // One timeout covers both opening the connection and running the query.
                using var cts = new CancellationTokenSource(timeout);
                await using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cts.Token);
                using var cmd = new MySqlCommand("SELECT COUNT(*) FROM Usuarios", conn);
                var result = await cmd.ExecuteScalarAsync(cts.Token);
                if (result == null || result == DBNull.Value)
                    return 0;
                return Convert.ToInt32(result);
            }
            catch
            {
                // Any failure, including a timeout, returns null. This keeps it distinct from 0,
                // which means the table exists but has no rows.
                return null;
            }
        }

        private async Task<string?> FindDatabaseWithPortAsync(string ip, int port, string hostShortName, CancellationToken token)
        {
            // An out-of-range port or a blank host name returns null without scanning anything.
            if (port <= 0 || port > 65535 || string.IsNullOrWhiteSpace(hostShortName))
                return null;

            // Continuations run asynchronously so the awaiting code does not run inline inside the
            // probe that calls TrySetResult.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // At most 128 probes try to connect at the same time.
            using var semaphore = new SemaphoreSlim(128);

            async Task ProbeAsync(string ip)
            {
                bool enteredSemaphore = false;
                try
                {
                    // Checked before and after waiting on the semaphore so that queued probes exit
                    // cheaply once a match is found or the caller cancels.
                    if (tcs.Task.IsCompleted || token.IsCancellationRequested)
                        return;

                    await semaphore.WaitAsync(token).ConfigureAwait(false);
                    // This flag makes sure the finally block releases only a slot that was
                    // actually acquired.
                    enteredSemaphore = true;
                    if (tcs.Task.IsCompleted || token.IsCancellationRequested)
                        return;

                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each host gets 400 ms to accept the connection. Otherwise the probe ends
                    // with OperationCanceledException, which is caught below.
                    connectCts.CancelAfter(TimeSpan.FromMilliseconds(400));
                    using var client = new TcpClient();
                    await client.ConnectAsync(ip, port, connectCts.Token).ConfigureAwait(false);
                    if (!client.Connected || tcs.Task.IsCompleted || token.IsCancellationRequested)
                        return;

                    string? hostName;
                    try
                    {
                        // The reverse lookup is synchronous and blocks the thread. A lookup that
                        // fails counts as having no host name.
                        hostName = Dns.GetHostEntry(ip)?.HostName;
                    }
                    catch
                    {
                        hostName = null;
                    }

                    if (string.IsNullOrWhiteSpace(hostName))
                        return;

                    var detectedShort = NormalizeShortHostName(hostName);
                    if (!detectedShort.Equals(hostShortName, StringComparison.OrdinalIgnoreCase))
                        return;

                    // TrySetResult keeps only the first matching IP, and later matches are
                    // ignored.
                    tcs.TrySetResult(ip);
                    scanCts.Cancel();
                }
                catch (OperationCanceledException)
                {
                    // Escaneo cancelado: host no alcanzable o timeout.
                }
                catch (ObjectDisposedException)
                {
                    // Escaneo finalizado y semáforo liberado.
                }
                catch
                {
                    // Puertos cerrados o red filtrada: esperado durante el escaneo.
                }
                finally
                {
                    // The release is guarded because the semaphore may already be disposed once
                    // the method has returned.
                    if (enteredSemaphore)
                    {
                        try { semaphore.Release(); }
                        catch (ObjectDisposedException) { /* escaneo ya terminó */ }
                    }
                }
            }

            try
            {
                var ips = EnumerateLanScanTargets().ToList();
                var tasks = ips.Select(ProbeAsync).ToList();
                // Every probe catches its own exceptions, so WhenAll returns only after every
                // probe has finished.
                await Task.WhenAny(tasks).ConfigureAwait(false);
                await Task.WhenAll(tasks).ConfigureAwait(false);
                // Returns null when no probe found a matching host.
                return tcs.Task.IsCompletedSuccessfully ? await tcs.Task.ConfigureAwait(false) : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
            {
                return null;
            }
        }
    }
}
