/*
 * Supports the partial DatabaseHelper class with schema checks, parameter binding, quantity range
 * guards and error classification. It keeps one cached snapshot of the core tables' columns per
 * setup cache key, guarded by a per-key semaphore, and reruns the column migration when a required
 * write column is missing. Decimal parameters are bound with or without precision and scale
 * depending on `_engine`. MySQL, socket and SQLite errors are sorted into transient, pool-reset,
 * host-blocked, best-effort and missing-schema cases. Log and dialog noise is throttled through
 * timestamp registries keyed per connection or action. Version-floor rows are reduced to the
 * highest parseable required version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns the column snapshot for the current connection key and runs the compatibility
        /// migration when needed. It uses a lock-free cache read first, then a per-key semaphore
        /// with a second check, so only one caller per key opens a connection and loads columns at
        /// a time. A cached snapshot that lacks any required write column is treated as a miss, so
        /// it is reloaded rather than returned.
        /// </summary>
        private async Task<CoreCompatibilityColumnSnapshot> GetCoreCompatibilityColumnSnapshotAsync(CancellationToken cancellationToken)
        {
            var cacheKey = GetSetupCacheKey();
            // Fast path without taking the lock. Most calls after the first load end here.
            if (_coreCompatibilitySnapshotsByKey.TryGetValue(cacheKey, out var cachedSnapshot))
            {
                if (HasRequiredCoreCompatibilityWriteColumns(cachedSnapshot))
                    return cachedSnapshot;

                // Drops the incomplete entry so that later readers also fall through to the locked
                // reload instead of reusing it.
                _coreCompatibilitySnapshotsByKey.TryRemove(cacheKey, out _);
            }

            // One semaphore per key, created on first use and kept in the dictionary. The static
            // lambda only builds a new SemaphoreSlim when the key is absent.
            var cacheLock = _coreCompatibilitySnapshotLocks.GetOrAdd(cacheKey, static _ => new SemaphoreSlim(1, 1));

            // Waiting happens outside the try. If cancellation throws here, the semaphore was
            // never taken and nothing is released.
            await cacheLock.WaitAsync(cancellationToken);
            try
            {
                // Second check under the lock: a caller that waited may find that the previous
                // holder already stored a complete snapshot.
                if (_coreCompatibilitySnapshotsByKey.TryGetValue(cacheKey, out cachedSnapshot))
                {
                    // Si otro hilo ya aplicó el schema en BD y dejó un snapshot incompleto
                    // en cache, lo invalidamos para forzar una lectura fresca abajo.
                    if (HasRequiredCoreCompatibilityWriteColumns(cachedSnapshot))
                        return cachedSnapshot;

                    _coreCompatibilitySnapshotsByKey.TryRemove(cacheKey, out _);
                }

                // A dedicated connection, disposed when the try block ends, so the migration and
                // column reads never share a caller's connection or transaction.
                await using var compatibilityConnection = GetConnection();
                await OpenConnectionAsync(compatibilityConnection, cancellationToken);

                // Solo intentamos aplicar migraciones DDL la PRIMERA vez que se
                // detecta este connection-string (las columnas deberían estar
                // creadas tras el primer arranque). En consultas subsiguientes
                // simplemente leemos contadores. Si el schema está a medias y
                // falta alguna columna bloqueante (UpdatedAtUtc/Email/OfflineSyncId),
                // reintentamos la migración aunque la cache esté marcada — sino
                // los UPDATE/INSERT fallarían con "Unknown column".
                if (!_setupCompletedByKey.ContainsKey(cacheKey))
                {
                    // The migration runs here only while `_setupCompletedByKey` has no entry for
                    // this key. Once it has one, this step is skipped and only the check below can
                    // trigger a migration.
                    await EnsureCoreCompatibilityColumnsAsync(compatibilityConnection, cancellationToken);
                }

                // Columns are always read after any migration, so the snapshot reflects the schema
                // as it is now.
                var snapshot = await LoadCoreCompatibilityColumnSnapshotAsync(compatibilityConnection, cancellationToken);

                if (!HasRequiredCoreCompatibilityWriteColumns(snapshot))
                {
                    // One forced retry when a required write column is missing, even if setup is
                    // already marked complete for this key.
                    await EnsureCoreCompatibilityColumnsAsync(compatibilityConnection, cancellationToken);
                    snapshot = await LoadCoreCompatibilityColumnSnapshotAsync(compatibilityConnection, cancellationToken);
                }

                // The snapshot is stored even if it is still incomplete. The next call sees it
                // fail the required-column check, removes it and retries.
                _coreCompatibilitySnapshotsByKey[cacheKey] = snapshot;
                return snapshot;
            }
            finally
            {
                // Released in finally so that an exception in the migration or the column read
                // does not leave later callers for this key waiting forever.
                cacheLock.Release();
            }
        }

        /// <summary>
        /// Binds a decimal parameter. On SQLite no precision or scale is passed. On other engines
        /// precision and scale are set, by default 18 and 2.
        /// </summary>
        private void AddDecimalParameter(DynamicParameters p, string name, decimal value, byte scale = 2, byte precision = 18)
        {
            if (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                p.Add(name, value, DbType.Decimal, null, null, null, null);
            }
            else
            {
                p.Add(name, value, DbType.Decimal, null, null, precision, scale);
            }
        }

        /// <summary>
        /// Nullable overload. A value is forwarded to the decimal overload. Null is still bound as
        /// DbType.Decimal, with the same engine-dependent precision and scale, so the provider gets
        /// a typed null.
        /// </summary>
        private void AddDecimalParameter(DynamicParameters p, string name, decimal? value, byte scale = 2, byte precision = 18)
        {
            if (value.HasValue)
            {
                AddDecimalParameter(p, name, value.Value, scale, precision);
            }
            else
            {
                if (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
                {
                    p.Add(name, null, DbType.Decimal, null, null, null, null);
                }
                else
                {
                    p.Add(name, null, DbType.Decimal, null, null, precision, scale);
                }
            }
        }

        /// <summary>
        /// Only four columns block writes: UpdatedAtUtc and Email on Clientes, and UpdatedAtUtc and
        /// OfflineSyncId on Ventas. Columns of Productos and VentaItems are not checked here.
        /// </summary>
        private static bool HasRequiredCoreCompatibilityWriteColumns(CoreCompatibilityColumnSnapshot snapshot)
        {
            return snapshot.ClienteColumns.Contains("UpdatedAtUtc") &&
                   snapshot.ClienteColumns.Contains("Email") &&
                   snapshot.VentaColumns.Contains("UpdatedAtUtc") &&
                   snapshot.VentaColumns.Contains("OfflineSyncId");
        }

        /// <summary>
        /// Reads the four tables one after another on the same open connection and passes them to
        /// the snapshot in constructor order: Clientes, VentaItems, Productos, Ventas.
        /// </summary>
        private async Task<CoreCompatibilityColumnSnapshot> LoadCoreCompatibilityColumnSnapshotAsync(DbConnection compatibilityConnection, CancellationToken cancellationToken)
        {
            var clienteColumns = await GetExistingColumnsAsync(compatibilityConnection, "Clientes", cancellationToken);
            var ventaItemColumns = await GetExistingColumnsAsync(compatibilityConnection, "VentaItems", cancellationToken);
            var productoColumns = await GetExistingColumnsAsync(compatibilityConnection, "Productos", cancellationToken);
            var ventaColumns = await GetExistingColumnsAsync(compatibilityConnection, "Ventas", cancellationToken);
            return new CoreCompatibilityColumnSnapshot(clienteColumns, ventaItemColumns, productoColumns, ventaColumns);
        }

        /// <summary>
        /// Guard for write paths. Any load and migration retry has already happened inside the
        /// snapshot call, so a missing column at this point ends in an InvalidOperationException.
        /// </summary>
        private async Task EnsureCoreCompatibilityColumnsReadyAsync(CancellationToken cancellationToken)
        {
            var snapshot = await GetCoreCompatibilityColumnSnapshotAsync(cancellationToken);
            if (HasRequiredCoreCompatibilityWriteColumns(snapshot))
                return;

            throw new InvalidOperationException("No se pudieron asegurar las columnas de compatibilidad requeridas.");
        }

        /// <summary>
        /// True only when `_engine` is "MySql", compared case-insensitively. Every other engine
        /// skips the storage range check in EnsureCantidadFitsStorageLimits.
        /// </summary>
        private bool UsesMySqlCantidadStorageLimits()
        {
            return _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches only a MySqlException whose Number is 1264. Other exception types, including
        /// wrapped ones, return false.
        /// </summary>
        private static bool IsMySqlCantidadOutOfRangeException(Exception ex)
        {
            return ex is MySqlException mySqlEx && mySqlEx.Number == 1264;
        }

        /// <summary>
        /// Matches only a MySqlException whose Number is 1213, without looking at inner exceptions.
        /// </summary>
        private static bool IsMySqlDeadlockError(Exception ex)
        {
            return ex is MySqlException mySqlEx && mySqlEx.Number == 1213;
        }

        /// <summary>
        /// Rounds to 3 decimals with midpoints away from zero. For example, 1.2345 becomes 1.235
        /// and -1.2345 becomes -1.235.
        /// </summary>
        private static decimal NormalizeCantidadForMySqlStorage(decimal value)
        {
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes a warning under "Stock" with state "BLOQUEADA". It records the caller's context,
        /// the raw value, the absolute limit and the scale, each formatted with invariant culture
        /// so the log does not depend on the machine locale.
        /// </summary>
        private static void LogCantidadStorageViolation(decimal value, string context)
        {
            AppLog.Advertencia("Stock", "CantidadFueraDeRango",
                "Se rechazó una cantidad que excede el rango de almacenamiento de la base de datos.",
                "BLOQUEADA",
                extra: new Dictionary<string, string>
                {
                    ["Contexto"] = context,
                    ["Cantidad"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["LimiteAbsoluto"] = 999999999999999.999m.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Escala"] = 3.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Engine-aware entry point: on MySQL the value goes through the full range check, and on
        /// any other engine it returns without checking.
        /// </summary>
        private void EnsureCantidadFitsStorageLimits(decimal value, string context)
        {
            if (!UsesMySqlCantidadStorageLimits())
                return;

            EnsureCantidadWithinStorageRange(value, context);
        }

        /// <summary>
        /// Static, so it checks whatever the engine is. It skips the check when the new value's
        /// magnitude does not exceed the magnitude of `actual`. For example, with actual = 5000 and
        /// value = -200 there is no check; with actual = 10 and value = 1e16 the range check runs
        /// and throws.
        /// </summary>
        private static void EnsureCantidadInputFitsStorageLimits(decimal value, string context, decimal? actual = null)
        {
            if (actual.HasValue && Math.Abs(value) <= Math.Abs(actual.Value))
                return;

            EnsureCantidadWithinStorageRange(value, context);
        }

        /// <summary>
        /// Checks the value after rounding to 3 decimals, so a value can be out of range only
        /// because of rounding. For example, 999999999999999.9995 rounds to 1000000000000000.000,
        /// which is above the limit, so it is logged and rejected.
        /// </summary>
        private static void EnsureCantidadWithinStorageRange(decimal value, string context)
        {
            try
            {
                var normalized = NormalizeCantidadForMySqlStorage(value);
                if (normalized < -999999999999999.999m || normalized > 999999999999999.999m)
                {
                    LogCantidadStorageViolation(value, context);
                    // Every rejection is logged first, then thrown as
                    // StockCantidadFueraDeRangoException with a message that includes the context.
                    throw new StockCantidadFueraDeRangoException(CantidadFueraDeRangoMensaje(context));
                }
            }
            catch (OverflowException ex)
            {
                LogCantidadStorageViolation(value, context);
                // An overflow during normalization becomes the same domain exception, with the
                // original overflow kept as the inner exception.
                throw new StockCantidadFueraDeRangoException(CantidadFueraDeRangoMensaje(context), ex);
            }
        }

        /// <summary>
        /// The user-facing message is in Spanish. The context is added at the end, so callers pass
        /// a phrase that completes "al ...".
        /// </summary>
        internal static string CantidadFueraDeRangoMensaje(string context)
        {
            return "La cantidad admite hasta 15 cifras enteras (máximo 999.999.999.999.999,999). Revisá el número cargado al " + context + ".";
        }

        /// <summary>
        /// Converts a double to decimal, returning 0 for NaN, infinity or values beyond the decimal
        /// range. The catch also covers values near the bounds that pass the cast comparison but
        /// still fail Convert.ToDecimal.
        /// </summary>
        private static decimal ToDecimalOrZero(double value)
        {
            if (!double.IsFinite(value) || value > (double)decimal.MaxValue || value < (double)decimal.MinValue)
                return 0m;

            try
            {
                return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Uses the same outside-the-range test as ToDecimalOrZero but returns 1 or 0, so callers
        /// can count how many values would become zero.
        /// </summary>
        private static int CountUnsafeNumericValue(double value)
        {
            return !double.IsFinite(value) || value > (double)decimal.MaxValue || value < (double)decimal.MinValue
                ? 1
                : 0;
        }

        /// <summary>
        /// Multiplies and rounds with midpoints away from zero, returning 0 on overflow instead of
        /// throwing. For example, 2.5 × 3 with 0 decimals gives 7.5, which rounds to 8.
        /// </summary>
        private static decimal MultiplyDecimalOrZero(decimal left, decimal right, int decimals)
        {
            try
            {
                return Math.Round(left * right, decimals, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Prepares parameters for SQLite by removing precision and scale from decimal parameters.
        /// Null input returns null, and on other engines the object is returned unchanged.
        /// DynamicParameters are updated in place, while any other object is copied into a new
        /// DynamicParameters built from its public instance properties.
        /// </summary>
        private object PrepareParameters(object parameters)
        {
            if (parameters == null) return null;
            if (!_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)) return parameters;

            if (parameters is DynamicParameters dp)
            {
                // ToList takes a copy of the names first, because Add below rewrites entries of
                // the same collection while the loop runs.
                foreach (var pName in dp.ParameterNames.ToList())
                {
                    var val = dp.Get<object>(pName);
                    if (val is decimal decVal)
                    {
                        // Re-adding under the same name replaces the earlier definition, which may
                        // have carried precision and scale, with a plain decimal.
                        dp.Add(pName, decVal, DbType.Decimal, null, null, null, null);
                    }
                    else if (val == null)
                    {
                        var type = val?.GetType() ?? typeof(object);
                        if (Nullable.GetUnderlyingType(type) == typeof(decimal))
                        {
                            dp.Add(pName, null, DbType.Decimal, null, null, null, null);
                        }
                    }
                }
                return dp;
            }

            var newDp = new DynamicParameters();
            var parametersType = parameters.GetType();
            // Each public instance property becomes one parameter with the same name. Non-decimal
            // values and non-decimal nulls are added without a DbType, so Dapper infers it.
            foreach (var prop in parametersType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var val = prop.GetValue(parameters);
                if (val is decimal decVal)
                {
                    newDp.Add(prop.Name, decVal, DbType.Decimal, null, null, null, null);
                }
                else if (val == null)
                {
                    // A null property typed decimal? keeps DbType.Decimal, so SQLite still sees a
                    // typed decimal null.
                    if (Nullable.GetUnderlyingType(prop.PropertyType) == typeof(decimal))
                    {
                        newDp.Add(prop.Name, null, DbType.Decimal, null, null, null, null);
                    }
                    else
                    {
                        newDp.Add(prop.Name, val, null, null, null, null, null);
                    }
                }
                else
                {
                    newDp.Add(prop.Name, val, null, null, null, null, null);
                }
            }
            return newDp;
        }

        /// <summary>
        /// Default-mode overload. It passes null for the third argument, and CallerMemberName
        /// records the calling method's name as the operation name.
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(
            Func<DbConnection, Task<T>> action,
            CancellationToken cancellationToken,
            [System.Runtime.CompilerServices.CallerMemberName] string operationName = "")
        {
            return await ExecuteWithRetryAsync(action, cancellationToken, null, operationName);
        }

        /// <summary>
        /// Read variant: it forwards with readOnly set to true and passes through the optional
        /// canRetryAfterStart callback.
        /// </summary>
        private Task<T> ExecuteReadAsync<T>(
            Func<DbConnection, Task<T>> action,
            CancellationToken cancellationToken,
            [System.Runtime.CompilerServices.CallerMemberName] string operationName = "",
            Func<bool> canRetryAfterStart = null)
        {
            return ExecuteWithRetryAsync(action, cancellationToken, null, operationName, readOnly: true, canRetryAfterStart: canRetryAfterStart);
        }

        /// <summary>
        /// Only MySQL gets a longer timeout for write commands. For other engines null means no
        /// override.
        /// </summary>
        private int? GetLongWriteCommandTimeoutOverrideSeconds()
        {
            return _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? MySqlLongWriteCommandTimeoutSeconds
                : null;
        }

        /// <summary>
        /// A dialog is allowed only when a WPF Application exists and the current thread is its
        /// dispatcher thread. Background threads get false.
        /// </summary>
        private static bool CanShowDatabaseErrorDialog()
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher != null && dispatcher.CheckAccess();
        }

        /// <summary>
        /// Searches the exception tree depth-first. AggregateException is flattened and its inner
        /// exceptions are checked in order, while any other exception follows its InnerException
        /// chain. Returns the first SocketException found, or null.
        /// </summary>
        private static SocketException FindSocketException(Exception ex)
        {
            if (ex == null)
                return null;

            if (ex is SocketException socketEx)
                return socketEx;

            if (ex is AggregateException aggregateEx)
            {
                foreach (var inner in aggregateEx.Flatten().InnerExceptions)
                {
                    var found = FindSocketException(inner);
                    if (found != null)
                        return found;
                }
                return null;
            }

            return FindSocketException(ex.InnerException);
        }

        private static bool IsTransientSocketError(SocketException ex)
        {
            // These socket codes are treated as transient network conditions by the pool-reset,
            // transient and best-effort checks below.
            return ex.SocketErrorCode is SocketError.NetworkDown
                or SocketError.NetworkUnreachable
                or SocketError.NetworkReset
                or SocketError.ConnectionAborted
                or SocketError.ConnectionReset
                or SocketError.TimedOut
                or SocketError.HostDown
                or SocketError.HostUnreachable
                or SocketError.HostNotFound
                or SocketError.TryAgain;
        }

        /// <summary>
        /// Decides whether MySqlConnector pools should be cleared. It matches by error number, then
        /// by a transient socket cause, then by message text. Unlike IsTransientMySqlError, it
        /// includes 1129 and leaves out 1047, 1205 and 1213 as well as the timeout and
        /// connection-count messages.
        /// </summary>
        private static bool ShouldResetMySqlPools(MySqlException ex)
        {
            if (ex.Number is 1040 or 1042 or 1053 or 1081 or 1129 or 1130 or 2002 or 2006 or 2013)
                return true;

            var socketEx = FindSocketException(ex);
            if (socketEx != null && IsTransientSocketError(socketEx))
                return true;

            var message = ex.Message ?? string.Empty;
            return message.Contains("Server shutdown in progress", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Packet received out-of-order", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Failed to read the result set", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Query execution was interrupted", StringComparison.OrdinalIgnoreCase)
                || message.Contains("disconnected by the server because of inactivity", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTransientMySqlError(MySqlException ex)
        {
            // Broader retry list. It contains numbers that the pool-reset check does not have,
            // such as 1047, 1205 and 1213, so an error can be worth retrying without clearing the
            // pools.
            if (ex.Number is 1040 or 1042 or 1047 or 1053 or 1081 or 1130 or 1205 or 1213 or 2002 or 2006 or 2013)
                return true;

            var socketEx = FindSocketException(ex);
            if (socketEx != null && IsTransientSocketError(socketEx))
                return true;

            var message = ex.Message ?? string.Empty;
            return message.Contains("Server shutdown in progress", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Failed to read the result set", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Command Timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Connect Timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Too many connections", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Packet received out-of-order", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Query execution was interrupted", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Lock wait timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("disconnected by the server because of inactivity", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches by number 1129 or by the "blocked because of many connection errors" text. A
        /// null message counts as no match.
        /// </summary>
        private static bool IsMySqlHostBlockedError(MySqlException ex)
        {
            return ex.Number == 1129
                || (ex.Message?.Contains("is blocked because of many connection errors", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Cooldown gate keyed by string: true means the action may run now and its timestamp is
        /// recorded. A rejected call does not update the timestamp, so the window counts from the
        /// last allowed run. For example, with a 5-minute cooldown, runs at 0:00 and 0:03 give true
        /// then false, and 0:05 gives true.
        /// </summary>
        private static bool ShouldAllowCooldown(ConcurrentDictionary<string, DateTime> registry, string key, TimeSpan cooldown)
        {
            var now = DateTime.UtcNow;
            if (registry.TryGetValue(key, out var lastSeenUtc) && now - lastSeenUtc < cooldown)
                return false;

            registry[key] = now;
            return true;
        }

        /// <summary>
        /// Builds a per-server key from host, port, database and user, trimmed and lowercased so
        /// different spellings of the same target share one cooldown. If the connection string
        /// cannot be parsed, it falls back to the setup cache key.
        /// </summary>
        private string GetMySqlHostBlockedRecoveryKey()
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString);
                var host = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                var port = builder.Port.ToString(CultureInfo.InvariantCulture);
                var database = (builder.Database ?? string.Empty).Trim().ToLowerInvariant();
                var user = (builder.UserID ?? string.Empty).Trim().ToLowerInvariant();
                return $"mysql-host-blocked::{host}:{port}:{database}:{user}";
            }
            catch
            {
                return "mysql-host-blocked::" + GetSetupCacheKey();
            }
        }

        /// <summary>
        /// Collects error codes and the target host, port, database and user for the log. If the
        /// connection string builder throws, only the setup cache key is added under ConnectionKey.
        /// </summary>
        private Dictionary<string, string> BuildMySqlConnectionDiagnostics(MySqlException ex)
        {
            var diagnostics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Engine"] = _engine,
                ["MySqlNumber"] = ex.Number.ToString(CultureInfo.InvariantCulture),
                ["ErrorCode"] = ex.ErrorCode.ToString(),
                ["SocketErrorCode"] = FindSocketException(ex)?.SocketErrorCode.ToString() ?? "N/A",
                ["Recovery"] = "ClearAllPools+ConnectionMonitor"
            };

            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString);
                diagnostics["Host"] = builder.Server;
                diagnostics["Port"] = builder.Port.ToString(CultureInfo.InvariantCulture);
                diagnostics["Database"] = builder.Database;
                diagnostics["User"] = builder.UserID;
            }
            catch
            {
                diagnostics["ConnectionKey"] = GetSetupCacheKey();
            }

            return diagnostics;
        }

        /// <summary>
        /// Logs at most once per recovery key within MySqlHostBlockedLogCooldown. The diagnostics
        /// are only built when the log actually runs.
        /// </summary>
        private void LogMySqlHostBlockedIncident(MySqlException ex, string recoveryKey)
        {
            if (!ShouldAllowCooldown(_mysqlHostBlockedLogByKey, recoveryKey, MySqlHostBlockedLogCooldown))
                return;

            AppLog.Advertencia(nameof(DatabaseHelper), "MySqlHostBlocked",
                "MySQL bloqueó temporalmente el host por demasiados errores de conexión. Se limpian pools y se solicita recuperación de conectividad.",
                "RECUPERANDO",
                null,
                null,
                null,
                null,
                BuildMySqlConnectionDiagnostics(ex));
        }

        /// <summary>
        /// Recovery runs in a fixed order: ask the monitor for an immediate check, clear every
        /// MySqlConnector pool in the process, log under cooldown, optionally show a dialog, then
        /// raise OnConnectionError.
        /// </summary>
        private void HandleMySqlHostBlockedError(MySqlException ex, string monitorReason, bool showUserMessage)
        {
            var recoveryKey = GetMySqlHostBlockedRecoveryKey();

            _monitor?.RequestImmediateCheck(monitorReason);
            MySqlConnection.ClearAllPools();
            LogMySqlHostBlockedIncident(ex, recoveryKey);

            // The dialog needs three things: the caller asked for it, the thread is the UI
            // dispatcher, and the per-key dialog cooldown allows it. The event below is raised in
            // every case.
            if (showUserMessage
                && CanShowDatabaseErrorDialog()
                && ShouldAllowCooldown(_mysqlHostBlockedDialogByKey, recoveryKey, MySqlHostBlockedDialogCooldown))
            {
                ErrorReportHelper.ShowError(ex, "No se pudo conectar a la base de datos. El sistema intentará recuperarse automáticamente.", "Error de conexión", false);
            }

            OnConnectionError?.Invoke(ex);
        }

        /// <summary>
        /// Errors that let compatibility metadata work continue on a best-effort basis. This covers
        /// a short list of numbers, transient socket causes, and timeout, shutdown or binary-log
        /// messages.
        /// </summary>
        private static bool IsBestEffortCompatibilityMetadataMySqlError(MySqlException ex)
        {
            if (ex.Number is 1053 or 2006 or 2013)
                return true;

            var socketEx = FindSocketException(ex);
            if (socketEx != null && IsTransientSocketError(socketEx))
                return true;

            var message = ex.Message ?? string.Empty;
            return message.Contains("Server is being stopped", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Command Timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Connect Timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Query execution was interrupted", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Lock wait timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("timeout expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("binlog_error_action", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Binary logging not possible", StringComparison.OrdinalIgnoreCase)
                || message.Contains("sync stage of the commit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The same cooldown pattern as ShouldAllowCooldown, but it uses the static
        /// `_compatibilityMetadataLogByKey` registry and the fixed
        /// CompatibilityMetadataLogCooldown, keyed by action name.
        /// </summary>
        private static bool ShouldLogCompatibilityMetadataIncident(string actionKey)
        {
            var now = DateTime.UtcNow;
            if (_compatibilityMetadataLogByKey.TryGetValue(actionKey, out var lastSeenUtc)
                && now - lastSeenUtc < CompatibilityMetadataLogCooldown)
            {
                return false;
            }

            _compatibilityMetadataLogByKey[actionKey] = now;
            return true;
        }

        /// <summary>
        /// Writes a "Compatibilidad" warning with state BEST_EFFORT, throttled per action. Entries
        /// in `extra` with non-blank keys are merged last, so they overwrite base keys such as
        /// Message, matched case-insensitively. Blank keys are dropped.
        /// </summary>
        private static void LogCompatibilityMetadataIncident(string action, string description, MySqlException ex, IDictionary<string, string>? extra = null)
        {
            if (!ShouldLogCompatibilityMetadataIncident(action))
                return;

            var extraPayload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MySqlNumber"] = ex.Number.ToString(CultureInfo.InvariantCulture),
                ["ErrorCode"] = ex.ErrorCode.ToString(),
                ["SocketErrorCode"] = FindSocketException(ex)?.SocketErrorCode.ToString() ?? "N/A",
                ["Message"] = ex.Message
            };

            if (extra != null)
            {
                foreach (var item in extra)
                {
                    if (!string.IsNullOrWhiteSpace(item.Key))
                        extraPayload[item.Key] = item.Value;
                }
            }

            AppLog.Advertencia("Compatibilidad", action, description, "BEST_EFFORT", extra: extraPayload);
        }

        private static bool IsThreadCreationMySqlError(MySqlException ex)
        {
            // Only Number 1135 matches. Wrapped or non-MySQL exceptions return false.
            return ex.Number == 1135;
        }

        /// <summary>
        /// Walks the InnerException chain, and only that chain, so exceptions inside an
        /// AggregateException list are not searched. It returns true on the first message reporting
        /// a closed connection.
        /// </summary>
        internal static bool EsConexionCerradaDuranteLaLectura(Exception ex)
        {
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                if (message.Contains("Connection must be Open", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("current state is Closed", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// SQLite counts as missing schema only when the result code is Error and the message
        /// reports a missing table or column. MySQL counts when Number is 1146 or 1054. Any other
        /// DbException returns false.
        /// </summary>
        private static bool IsSchemaMissingError(DbException ex)
        {
            bool isMissingTable = (ex is SQLiteException sqliteEx && sqliteEx.ResultCode == SQLiteErrorCode.Error && 
                                   (sqliteEx.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase) || 
                                    sqliteEx.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase))) 
                                   || (ex is MySqlException mySqlEx && (mySqlEx.Number == 1146 || mySqlEx.Number == 1054));
                                   
            return isMissingTable;
        }

        private static Version TryParseVersionValue(string value)
        {
            // Null becomes empty and is trimmed before parsing. Text that does not parse returns
            // null instead of throwing.
            if (!Version.TryParse((value ?? string.Empty).Trim(), out var parsedVersion))
                return null;

            return parsedVersion;
        }

        /// <summary>
        /// Returns null for a null row or a RequiredVersion that does not parse, so callers can
        /// skip invalid floors.
        /// </summary>
        private static DatabaseVersionFloorInfo? ToDatabaseVersionFloorInfo(DatabaseVersionFloorRow row)
        {
            if (row == null)
                return null;

            var version = TryParseVersionValue(row.RequiredVersion);
            if (version == null)
                return null;

            return new DatabaseVersionFloorInfo(version, row.DeviceName, row.UpdatedAt);
        }

        /// <summary>
        /// Picks the floor with the highest required version. Version compares each component as a
        /// number, so 1.10 ranks above 1.9. Ties go to the later UpdatedAt, and Nullable.Compare
        /// ranks a null date below any date. Empty input or all-invalid rows return null.
        /// </summary>
        private static DatabaseVersionFloorInfo? ToHighestDatabaseVersionFloorInfo(IEnumerable<DatabaseVersionFloorRow> rows)
        {
            DatabaseVersionFloorInfo? highest = null;

            foreach (var row in rows)
            {
                var candidate = ToDatabaseVersionFloorInfo(row);
                if (!candidate.HasValue)
                    continue;

                // For example, floors 1.2.0 (updated at t1) and 1.2.0 (updated at t2 > t1) leave
                // the second one selected, and a later 1.3.0 row replaces both regardless of its
                // date.
                if (!highest.HasValue ||
                    candidate.Value.RequiredVersion > highest.Value.RequiredVersion ||
                    (candidate.Value.RequiredVersion == highest.Value.RequiredVersion && Nullable.Compare(candidate.Value.UpdatedAt, highest.Value.UpdatedAt) > 0))
                {
                    highest = candidate;
                }
            }

            return highest;
        }
    }
}
