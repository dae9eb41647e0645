/*
 * Guards SQLite databases with BEFORE INSERT, UPDATE and DELETE triggers on a fixed set of
 * commercial tables, each aborting the write unless prirato_regional_protocol() returns
 * ProtocolVersion. Writers get that function through one global System.Data.SQLite registration or
 * per Microsoft.Data.Sqlite connection, and a connection without it cannot complete the write.
 * Installation recreates only triggers that are missing or whose normalized SQL differs. Removal
 * drops only triggers matching that same SQL. Both skip MySQL and read current triggers from
 * sqlite_master first.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace sistemaStock.Helpers;

/// <summary>
/// Barreras duraderas frente a PRIRATO viejo. Los triggers no dependen de sesiones: si una
/// conexión Uruguay no tiene la función, un writer viejo aborta antes de modificar cualquier fila.
/// </summary>
internal static class RegionalSqliteGuard
{
    /// <summary>
    /// Both function implementations return this, and every trigger embeds it. Changing it makes
    /// existing triggers compare unequal, so installation rebuilds them and removal leaves the old
    /// ones in place.
    /// </summary>
    public const long ProtocolVersion = 1;
    public const string FunctionName = "prirato_regional_protocol";
    /// <summary>
    /// Names are built as prefix + table + "_" + event suffix, e.g. prirato_regional_guard_Ventas_u
    /// for UPDATE on Ventas; TriggerEvents and TriggerEventSuffixes pair up by index.
    /// </summary>
    internal const string TriggerPrefix = "prirato_regional_guard_";

    /// <summary>
    /// Tables absent from a given database are skipped when installing.
    /// </summary>
    private static readonly string[] CommercialTables =
    [
        "Ventas", "VentaItems", "Remitos", "RemitoItems", "NotasAfip", "NotaItems",
        "NotaComprobantesAsociados", "NotaPdfSnapshots", "FacturasAfip", "AfipPendientes",
        "MovimientosCuentaCorriente", "CajaSesiones", "CajaMovimientos", "CajaMovimientoItems",
        "CajaCategorias", "Productos", "ListasPrecios", "Clientes", "Proveedores",
        "StockPorSucursal", "TransferenciasSucursales", "TransferenciaSucursalItems"
    ];

    private static readonly string[] TriggerEvents = ["INSERT", "UPDATE", "DELETE"];
    private static readonly string[] TriggerEventSuffixes = ["i", "u", "d"];

    /// <summary>
    /// Weak keys remember, per live connection, that the function was already created, without
    /// keeping the connection from being collected.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, object> RegisteredMsConnections = new();
    private static readonly object RegisteredMarker = new();
    private static readonly object ProviderRegistrationLock = new();
    /// <summary>
    /// Both flags hold 0 or 1. The first marks a completed global registration; the second lets the
    /// failure warning be logged at most once per process.
    /// </summary>
    private static int _providerRegistered;
    private static int _providerRegistrationFailureLogged;

    /// <summary>
    /// Zero-argument scalar that reports ProtocolVersion to triggers running on System.Data.SQLite
    /// connections.
    /// </summary>
    [SQLiteFunction(Name = FunctionName, Arguments = 0, FuncType = FunctionType.Scalar)]
    public sealed class RegionalProtocolCapabilityFunction : SQLiteFunction
    {
        public override object Invoke(object[] args) => ProtocolVersion;
    }

    internal static void EnsureProviderRegistration()
    {
        // Camino caliente: solo aquí se publica el estado ya completo.
        if (Volatile.Read(ref _providerRegistered) == 1) return;

        // Serializa únicamente el primer intento. La reentrancia directa sigue siendo imposible
        // porque el callback de System.Data.SQLite no abre SqliteConnections durante el registro.
        lock (ProviderRegistrationLock)
        {
            // Second check under the lock: a thread that waited here sees the flag set by
            // whichever thread registered first.
            if (_providerRegistered == 1) return;
            try
            {
                SQLiteFunction.RegisterFunction(typeof(RegionalProtocolCapabilityFunction));
                // Published only after RegisterFunction returns, so a throw leaves the flag at 0
                // and the next call tries again.
                Volatile.Write(ref _providerRegistered, 1);
            }
            catch (Exception ex)
            {
                // Only the first failure wins the 0→1 exchange and logs; later failures retry
                // silently.
                if (Interlocked.CompareExchange(ref _providerRegistrationFailureLogged, 1, 0) == 0)
                    AppLog.Advertencia("PaisNegocio", "RegionalSqliteFunction",
                        "No se pudo registrar la función de protección regional para System.Data.SQLite; se reintentará en la próxima conexión.",
                        "FALLA", null, null, null, null,
                        new Dictionary<string, string>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
            }
        }
    }

    /// <summary>
    /// Only Microsoft.Data.Sqlite connections are handled; any other type returns untouched. The
    /// function is created once per connection object and recorded in RegisteredMsConnections.
    /// </summary>
    internal static void EnsureFunctionOnConnection(DbConnection connection)
    {
        if (connection is not SqliteConnection ms) return;
        if (RegisteredMsConnections.TryGetValue(ms, out _)) return;
        ms.CreateFunction(FunctionName, static () => ProtocolVersion, isDeterministic: true);
        RegisteredMsConnections.Add(ms, RegisteredMarker);
    }

    internal static async Task EnsureUyWriteProtectionAsync(DbConnection connection,
        DbTransaction? transaction, CancellationToken cancellationToken)
    {
        // MySQL siempre consume la función de conexión; nunca son triggers SQLite.
        if (connection is MySqlConnector.MySqlConnection) return;
        var existing = await LoadTriggersAsync(connection, transaction, cancellationToken);
        for (var table = 0; table < CommercialTables.Length; table++)
        {
            var name = CommercialTables[table];
            if (!await SqliteObjectExistsAsync(connection, transaction, "table", name, cancellationToken))
                continue;
            for (var evt = 0; evt < TriggerEvents.Length; evt++)
            {
                var triggerName = TriggerPrefix + name + "_" + TriggerEventSuffixes[evt];
                var current = existing.FirstOrDefault(row =>
                    string.Equals(row.Name, triggerName, StringComparison.Ordinal));
                // Kept only if name, owning table and normalized SQL all match; anything else
                // under that name is replaced.
                if (current is not null
                    && string.Equals(current.TableName, name, StringComparison.Ordinal)
                    && IsExpectedTriggerSql(current.Sql, triggerName, name, TriggerEvents[evt]))
                    continue;
                // Drop comes first because CREATE TRIGGER fails when the name is taken. Both
                // statements run in the caller's transaction when one is given.
                await connection.ExecuteAsync(new CommandDefinition(
                    $"DROP TRIGGER IF EXISTS {QuoteIdentifier(triggerName)};",
                    transaction: transaction, cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition(
                    BuildTriggerSql(triggerName, name, TriggerEvents[evt]),
                    transaction: transaction, cancellationToken: cancellationToken));
            }
        }
    }

    /// <summary>
    /// Table existence is not checked here; the trigger snapshot alone decides. A trigger with our
    /// name but other SQL or another table is left in place.
    /// </summary>
    internal static async Task RemoveOwnWriteProtectionAsync(DbConnection connection,
        DbTransaction? transaction, CancellationToken cancellationToken)
    {
        if (connection is MySqlConnector.MySqlConnection) return;
        var existing = await LoadTriggersAsync(connection, transaction, cancellationToken);
        for (var table = 0; table < CommercialTables.Length; table++)
        {
            var name = CommercialTables[table];
            for (var evt = 0; evt < TriggerEvents.Length; evt++)
            {
                var triggerName = TriggerPrefix + name + "_" + TriggerEventSuffixes[evt];
                var current = existing.FirstOrDefault(row =>
                    string.Equals(row.Name, triggerName, StringComparison.Ordinal));
                if (current is null
                    || !string.Equals(current.TableName, name, StringComparison.Ordinal)
                    || !IsExpectedTriggerSql(current.Sql, triggerName, name, TriggerEvents[evt]))
                    continue;
                await connection.ExecuteAsync(new CommandDefinition(
                    $"DROP TRIGGER IF EXISTS {QuoteIdentifier(triggerName)};",
                    transaction: transaction, cancellationToken: cancellationToken));
            }
        }
    }

    /// <summary>
    /// With ProtocolVersion 1 the condition reads prirato_regional_protocol() &lt;&gt; 1, so
    /// RAISE(ABORT) fires only when the function returns something else. The leading newline and
    /// indentation disappear under normalization.
    /// </summary>
    private static string BuildTriggerSql(string triggerName, string table, string eventName) => $"""

            CREATE TRIGGER {QuoteIdentifier(triggerName)}
            BEFORE {eventName} ON {QuoteIdentifier(table)}
            BEGIN
                SELECT RAISE(ABORT, 'PRIRATO: negocio uruguayo protegido. Actualizá la aplicación para operar esta base.')
                WHERE {FunctionName}() <> {ProtocolVersion};
            END;
            """;

    private static async Task<List<TriggerRow>> LoadTriggersAsync(DbConnection connection,
        DbTransaction? transaction, CancellationToken cancellationToken)
        => (await connection.QueryAsync<TriggerRow>(new CommandDefinition(
            "SELECT name AS Name, tbl_name AS TableName, sql AS Sql FROM sqlite_master WHERE type = 'trigger';",
            transaction: transaction, cancellationToken: cancellationToken))).ToList();

    private static bool IsExpectedTriggerSql(string? storedSql, string triggerName, string table, string eventName)
        => string.Equals(
            NormalizeTriggerSqlForComparison(storedSql),
            NormalizeTriggerSqlForComparison(BuildTriggerSql(triggerName, table, eventName)),
            StringComparison.Ordinal);

    // SQLite conserva el texto original del DDL. Para llegar al mismo AST basta normalizar marcas
    // sin significado (comentarios y espacios), sin inferir ni ejecutar instrucciones embebidas.
    private static string NormalizeTriggerSqlForComparison(string? sql)
    {
        // Null or blank stored SQL yields empty. That never equals the non-empty expected text, so
        // such a trigger is rebuilt on install and kept on removal.
        if (string.IsNullOrWhiteSpace(sql)) return string.Empty;
        var text = StripSqlComments(sql);
        var normalized = new StringBuilder(text.Length);
        var pendingSpace = false;
        // Collapses each whitespace run to one space, drops every double quote and uppercases the
        // rest; e.g. create trigger "a" then newline and before becomes CREATE TRIGGER A BEFORE.
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // True only once something was written, so leading whitespace never yields a
                // space.
                pendingSpace = normalized.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                normalized.Append(' ');
                pendingSpace = false;
            }
            if (ch == '"') continue;
            normalized.Append(char.ToUpperInvariant(ch));
        }

        // Drops one trailing semicolon, so texts ending in END; and in END compare equal.
        var value = normalized.ToString().TrimEnd();
        if (value.EndsWith(";", StringComparison.Ordinal))
            value = value[..^1].TrimEnd();
        return value;
    }

    private static string StripSqlComments(string sql)
    {
        var output = new StringBuilder(sql.Length);
        var inString = false;
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            if (inString)
            {
                output.Append(ch);
                if (ch == '\'')
                {
                    // SQLite escapa comillas simples duplicadas; no termina el literal.
                    if (i + 1 < sql.Length && sql[i + 1] == '\'')
                    {
                        output.Append('\'');
                        i++;
                    }
                    else
                    {
                        inString = false;
                    }
                }
                continue;
            }

            if (ch == '\'')
            {
                inString = true;
                output.Append(ch);
                continue;
            }
            if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < sql.Length && !(sql[i] == '*' && sql[i + 1] == '/')) i++;
                i++;
                continue;
            }
            output.Append(ch);
        }
        return output.ToString();
    }

    /// <summary>
    /// Parameterized count over sqlite_master; true when at least one object of that type and name
    /// exists.
    /// </summary>
    private static async Task<bool> SqliteObjectExistsAsync(DbConnection connection, DbTransaction? transaction,
        string type, string name, CancellationToken ct)
        => await connection.ExecuteScalarAsync<long>(new CommandDefinition(
               "SELECT COUNT(1) FROM sqlite_master WHERE type = @type AND name = @name;",
               new { type, name }, transaction: transaction, cancellationToken: ct)) > 0;

    /// <summary>
    /// Wraps in double quotes and doubles embedded ones, e.g. a"b becomes "a""b"; the normalizer
    /// later removes every double quote on both sides.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private sealed class TriggerRow
    {
        public string? Name { get; set; }
        public string? TableName { get; set; }
        public string? Sql { get; set; }
    }
}
