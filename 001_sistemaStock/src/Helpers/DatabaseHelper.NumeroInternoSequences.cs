/*
 * Keeps counters for internal document numbers in step with the numbers already stored, on either
 * MySQL or SQLite. EnsureNumeroInternoSucursalSequencesCurrentAsync checks the schema and creates
 * CorrelativosSucursal if it is missing. It then takes the highest parsed NumeroInterno per branch
 * from Ventas and NotasAfip and passes each value to SyncNumeroInternoSucursalSequenceAsync, which
 * can only raise a counter. GetMaxNumeroInternoSequenceAsync and
 * SyncNumeroInternoGlobalSequenceAsync do the same work for the single global TicketSequence
 * counter. BackfillNumeroSucursalAsync and SyncCorrelativoMySqlAsync fill in and record per-branch
 * NumeroSucursal values, and a null branch id counts as branch 1 throughout.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Lifts the per-branch counter to the highest internal number found in stored sales and
        /// notes. For example, rows (branch 1, 40), (branch 1, 55) and (branch 2, 12) produce {1:
        /// 55, 2: 12}. It returns early and writes nothing when both tables are absent or neither
        /// table has NumeroInterno.
        /// </summary>
        private async Task EnsureNumeroInternoSucursalSequencesCurrentAsync(
            DbConnection conn,
            bool isMySql,
            CancellationToken ct)
        {
            // The column flags start true but are only read after the matching table-exists flag
            // is checked, so a missing table never sends a query against absent columns.
            bool hasVentas = true;
            bool ventasTieneSucursalId = true;
            bool ventasTieneNumeroInterno = true;
            HashSet<string> ventasCols;

            bool hasNotasAfip = true;
            bool notasTieneSucursalId = true;
            bool notasTieneNumeroInterno = true;
            HashSet<string> notasCols;

            bool hasCorrelativos;

            // Column names of a SQLite table, compared without case.
            async Task<HashSet<string>> GetSQLiteColumnNamesAsync(string table)
            {
                var columnas = await conn.QueryAsync<dynamic>(new CommandDefinition(
                    $"PRAGMA table_info({table});",
                    cancellationToken: ct));
                return new HashSet<string>(
                    columnas.Select(c => (string)c.name),
                    StringComparer.OrdinalIgnoreCase);
            }

            if (isMySql && conn is MySqlConnection mySql)
            {
                hasVentas = await MySqlTableExistsAsync(mySql, "Ventas", ct);
                hasNotasAfip = await MySqlTableExistsAsync(mySql, "NotasAfip", ct);
                hasCorrelativos = await MySqlTableExistsAsync(mySql, "CorrelativosSucursal", ct);

                if (hasVentas)
                {
                    ventasTieneSucursalId = await MySqlColumnExistsAsync(mySql, "Ventas", "SucursalId", ct);
                    ventasTieneNumeroInterno = await MySqlColumnExistsAsync(mySql, "Ventas", "NumeroInterno", ct);
                }
                if (hasNotasAfip)
                {
                    notasTieneSucursalId = await MySqlColumnExistsAsync(mySql, "NotasAfip", "SucursalId", ct);
                    notasTieneNumeroInterno = await MySqlColumnExistsAsync(mySql, "NotasAfip", "NumeroInterno", ct);
                }
            }
            else
            {
                hasVentas = await SqliteTableExistsAsync(conn, "Ventas", ct);
                hasNotasAfip = await SqliteTableExistsAsync(conn, "NotasAfip", ct);
                hasCorrelativos = await SqliteTableExistsAsync(conn, "CorrelativosSucursal", ct);

                if (hasVentas)
                {
                    ventasCols = await GetSQLiteColumnNamesAsync("Ventas");
                    ventasTieneSucursalId = ventasCols.Contains("SucursalId");
                    ventasTieneNumeroInterno = ventasCols.Contains("NumeroInterno");
                }
                if (hasNotasAfip)
                {
                    notasCols = await GetSQLiteColumnNamesAsync("NotasAfip");
                    notasTieneSucursalId = notasCols.Contains("SucursalId");
                    notasTieneNumeroInterno = notasCols.Contains("NumeroInterno");
                }
            }

            // With neither source table present there is nothing to measure, and the counter table
            // is not created either.
            if (!hasVentas && !hasNotasAfip)
                return;

            // The primary key (Tabla, SucursalId) allows one counter row per table and branch,
            // which the upserts below depend on to detect conflicts. IF NOT EXISTS makes a
            // repeated run harmless.
            if (!hasCorrelativos)
            {
                var createSql = isMySql
                    ? @"CREATE TABLE IF NOT EXISTS CorrelativosSucursal (
                                Tabla VARCHAR(64) NOT NULL,
                                SucursalId INT NOT NULL,
                                UltimoNumero BIGINT NOT NULL DEFAULT 0,
                                PRIMARY KEY (Tabla, SucursalId)
                            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                    : @"CREATE TABLE IF NOT EXISTS CorrelativosSucursal (
                                Tabla TEXT NOT NULL,
                                SucursalId INTEGER NOT NULL,
                                UltimoNumero INTEGER NOT NULL DEFAULT 0,
                                PRIMARY KEY (Tabla, SucursalId)
                            );";

                await conn.ExecuteAsync(
                    new CommandDefinition(
                        createSql,
                        cancellationToken: ct));
            }

            var parts = new List<string>();
            // A table without a SucursalId column puts all of its rows in branch 1, and a null
            // SucursalId also falls back to 1. Empty strings are filtered out in SQL, so the
            // parser never sees them.
            if (hasVentas && ventasTieneNumeroInterno)
            {
                var sucursalExpr = ventasTieneSucursalId
                    ? "COALESCE(SucursalId, 1)"
                    : 1.ToString(CultureInfo.InvariantCulture);
                parts.Add($@"SELECT {sucursalExpr} AS SucursalId,
                                       NumeroInterno
                                FROM Ventas
                                WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''");
            }
            if (hasNotasAfip && notasTieneNumeroInterno)
            {
                var sucursalExpr = notasTieneSucursalId
                    ? "COALESCE(SucursalId, 1)"
                    : 1.ToString(CultureInfo.InvariantCulture);
                parts.Add($@"SELECT {sucursalExpr} AS SucursalId,
                                       NumeroInterno
                                FROM NotasAfip
                                WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''");
            }

            // Neither table has NumeroInterno, so no query can be built.
            if (parts.Count == 0)
                return;

            // UNION ALL keeps duplicate rows, which does no harm because only the maximum per
            // branch is used.
            var numerosPorSucursal = await conn.QueryAsync<NumeroInternoSucursalRow>(
                new CommandDefinition(string.Join(" UNION ALL ", parts), cancellationToken: ct));

            var maxBySucursal = new Dictionary<int, long>();
            foreach (var row in numerosPorSucursal)
            {
                // Branch ids of zero or less are folded into branch 1. For example, a row with
                // SucursalId 0 whose number parses to 57 competes for branch 1's maximum.
                var sucursalId = row.SucursalId > 0 ? row.SucursalId : 1;
                // Parsed values of zero or less are skipped, so a number that yields no positive
                // sequence never creates or raises a counter.
                var seq = ParseNumeroInternoSequence(row.NumeroInterno);
                if (seq <= 0)
                    continue;
                if (!maxBySucursal.TryGetValue(sucursalId, out var currentMax) || seq > currentMax)
                    maxBySucursal[sucursalId] = seq;
            }

            if (maxBySucursal.Count == 0)
                return;

            var reparados = 0;
            foreach (var kvp in maxBySucursal)
            {
                // The old value is read before the sync so that branches that were behind can be
                // counted. COALESCE(MAX(...), 0) yields 0 when the branch has no row yet. Ventas
                // and NotasAfip share the single counter key DocumentosNumeroInterno rather than
                // having one key per table.
                var anterior = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(
                        @"SELECT COALESCE(MAX(UltimoNumero), 0) FROM CorrelativosSucursal WHERE Tabla = @Tabla AND SucursalId = @SucursalId;",
                        new { Tabla = "DocumentosNumeroInterno", SucursalId = kvp.Key },
                        cancellationToken: ct));
                await SyncNumeroInternoSucursalSequenceAsync(
                    conn,
                    isMySql,
                    "DocumentosNumeroInterno",
                    kvp.Key,
                    kvp.Value,
                    ct);
                // For example, with a counter at 50 and a maximum of 55, the counter is raised and
                // counted. With a counter at 60, the upsert keeps 60 and nothing is counted.
                if (anterior < kvp.Value)
                    reparados++;
            }

            // The log entry is written only when at least one branch counter was actually raised.
            if (reparados > 0)
            {
                AppLog.Info(
                    "BaseDatos",
                    "RepararCorrelativosNumeroInterno",
                    "Se actualizaron correlativos de numero interno atrasados para evitar duplicados al cobrar.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["SucursalesReparadas"] = reparados.ToString(CultureInfo.InvariantCulture),
                        ["SucursalesRevisadas"] = maxBySucursal.Count.ToString(CultureInfo.InvariantCulture)
                    });
            }
        }

        /// <summary>
        /// Returns the highest parsed sequence across Ventas, NotasAfip and, if present, Remitos,
        /// or 0 when none parses to a positive value. A null scopedSucursalId covers all branches.
        /// Ventas and NotasAfip are queried without an existence check, so both must exist. The
        /// optional transaction lets the read run inside a caller's transaction.
        /// </summary>
        private async Task<long> GetMaxNumeroInternoSequenceAsync(
            DbConnection conn,
            int? scopedSucursalId,
            CancellationToken ct,
            DbTransaction tx = null)
        {
            // The filter compares COALESCE(SucursalId, 1), so rows with no branch belong to branch
            // 1, matching the other methods here.
            var branchClause = scopedSucursalId.HasValue
                ? " AND COALESCE(SucursalId, 1) = @SucursalId"
                : string.Empty;

            // Remitos joins the union only when the table exists. The same branch filter is
            // appended to it so every source is scoped alike.
            var remitosUnion = await ExisteTablaRemitosAsync(conn, tx, ct)
                ? $@"UNION ALL
                   SELECT NumeroInterno
                   FROM Remitos
                   WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''{branchClause}"
                : string.Empty;

            var rows = await conn.QueryAsync<string>(
                new CommandDefinition(
                    $@"SELECT NumeroInterno
                   FROM Ventas
                   WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''{branchClause}
                   UNION ALL
                   SELECT NumeroInterno
                   FROM NotasAfip
                   WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''{branchClause}
                   {remitosUnion};",
                    new { SucursalId = scopedSucursalId },
                    transaction: tx,
                    cancellationToken: ct));

            // Starting at 0 means an empty result or values that do not parse to a positive number
            // return 0.
            var maxValue = 0L;
            foreach (var numeroInterno in rows)
            {
                var seq = ParseNumeroInternoSequence(numeroInterno);
                if (seq > maxValue)
                    maxValue = seq;
            }

            return maxValue;
        }

        /// <summary>
        /// Upserts the counter row for (tabla, sucursalId) and only ever raises it. With a stored
        /// value of 50, passing 40 keeps 50 and passing 70 stores 70. With no row yet, 70 is
        /// inserted. A value of zero or less does nothing.
        /// </summary>
        private async Task SyncNumeroInternoSucursalSequenceAsync(
            DbConnection conn,
            bool isMySql,
            string tabla,
            int sucursalId,
            long minUltimoNumero,
            CancellationToken ct,
            DbTransaction tx = null)
        {
            if (minUltimoNumero <= 0)
                return;

            // Each engine needs its own upsert syntax. MySQL uses GREATEST, and SQLite uses a CASE
            // against excluded, the row that was proposed for insertion.
            var sql = isMySql
                ? @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                    VALUES (@Tabla, @SucursalId, @UltimoNumero)
                    ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));"
                : @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                    VALUES (@Tabla, @SucursalId, @UltimoNumero)
                    ON CONFLICT(Tabla, SucursalId) DO UPDATE SET UltimoNumero = CASE
                        WHEN excluded.UltimoNumero > CorrelativosSucursal.UltimoNumero THEN excluded.UltimoNumero
                        ELSE CorrelativosSucursal.UltimoNumero END;";

            await conn.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new { Tabla = tabla, SucursalId = sucursalId, UltimoNumero = minUltimoNumero },
                    transaction: tx,
                    cancellationToken: ct));
        }

        /// <summary>
        /// Raises the global TicketSequence counter so that the next generated id is above
        /// minUltimoNumero. A value of zero or less does nothing.
        /// </summary>
        private async Task SyncNumeroInternoGlobalSequenceAsync(
            DbConnection conn,
            bool isMySql,
            long minUltimoNumero,
            CancellationToken ct,
            DbTransaction tx = null)
        {
            if (minUltimoNumero <= 0)
                return;

            if (isMySql)
            {
                // AUTO_INCREMENT holds the next id to issue, hence the +1. The value is built from
                // a long, so only digits go into the DDL text.
                var nextAutoIncrement = minUltimoNumero + 1;
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        $"ALTER TABLE TicketSequence AUTO_INCREMENT = {nextAutoIncrement};",
                        transaction: tx,
                        cancellationToken: ct));
                return;
            }

            // sqlite_sequence stores the last AUTOINCREMENT value per table name and has no unique
            // key to upsert on. The row is therefore inserted when absent, and the UPDATE below
            // raises it only if it is lower.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    @"INSERT INTO sqlite_sequence(name, seq)
                  SELECT 'TicketSequence', @Seq
                  WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name = 'TicketSequence');",
                    new { Seq = minUltimoNumero },
                    transaction: tx,
                    cancellationToken: ct));

            await conn.ExecuteAsync(
                new CommandDefinition(
                    @"UPDATE sqlite_sequence
                   SET seq = CASE WHEN seq < @Seq THEN @Seq ELSE seq END
                   WHERE name = 'TicketSequence';",
                    new { Seq = minUltimoNumero },
                    transaction: tx,
                    cancellationToken: ct));
        }

        /// <summary>
        /// Rellena NumeroSucursal en filas viejas e inserta/actualiza los correlativos por sucursal.
        /// </summary>
        private async Task BackfillNumeroSucursalAsync(
            DbConnection conn,
            string tableName,
            string orderExpression,
            CancellationToken ct)
        {
            // Reads every row ordered by branch and then by orderExpression. The first pass finds
            // each branch's highest existing NumeroSucursal, and the second numbers the missing
            // rows after it in that order. For example, a branch with 3, null, null gets 4 and 5,
            // and a branch with none gets 1 and 2. tableName and orderExpression are interpolated
            // into the SQL.
            var isMySql = conn is MySqlConnection;
            var rows = (await conn.QueryAsync<BranchSeedRow>(
                new CommandDefinition(
                    $@"SELECT Id,
                          COALESCE(SucursalId, 1) AS SucursalId,
                          NumeroSucursal
                   FROM {tableName}
                   ORDER BY COALESCE(SucursalId, 1), {orderExpression};",
                    cancellationToken: ct))).ToList();

            var nextPerBranch = new Dictionary<int, long>();
            foreach (var row in rows)
            {
                // The pattern is false for null, so null, zero and negative values all count as
                // missing.
                if (row.NumeroSucursal is > 0)
                {
                    var n = row.NumeroSucursal!.Value;
                    if (!nextPerBranch.TryGetValue(row.SucursalId, out var cur) || n > cur)
                        nextPerBranch[row.SucursalId] = n;
                }
            }

            foreach (var row in rows)
            {
                if (row.NumeroSucursal is > 0)
                    continue;

                var next = nextPerBranch.TryGetValue(row.SucursalId, out var cur) ? cur + 1 : 1L;

                await conn.ExecuteAsync(
                    new CommandDefinition(
                        $"UPDATE {tableName} SET NumeroSucursal = @Numero WHERE Id = @Id;",
                        new { Numero = next, Id = row.Id },
                        cancellationToken: ct));

                // Storing the number just assigned lets the next missing row in the same branch
                // continue from it.
                nextPerBranch[row.SucursalId] = next;
            }

            // Every branch seen is recorded, including branches that already had all their
            // numbers, under a counter key equal to the table name. The upsert only raises
            // existing counters.
            foreach (var kvp in nextPerBranch)
            {
                var sql = isMySql
                    ? @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                         VALUES (@Tabla, @SucursalId, @UltimoNumero)
                         ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));"
                    : @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                         VALUES (@Tabla, @SucursalId, @UltimoNumero)
                         ON CONFLICT(Tabla, SucursalId) DO UPDATE SET UltimoNumero = CASE
                             WHEN excluded.UltimoNumero > CorrelativosSucursal.UltimoNumero THEN excluded.UltimoNumero
                             ELSE CorrelativosSucursal.UltimoNumero END;";

                await conn.ExecuteAsync(
                    new CommandDefinition(
                        sql,
                        new { Tabla = tableName, SucursalId = kvp.Key, UltimoNumero = kvp.Value },
                        cancellationToken: ct));
            }
        }

        /// <summary>
        /// Performs the counter recording on MySQL in one grouped statement, taking the maximum
        /// positive NumeroSucursal per branch with null branches counted as 1. When no row has a
        /// positive number, nothing is inserted. GREATEST keeps any higher value already stored.
        /// </summary>
        private async Task SyncCorrelativoMySqlAsync(DbConnection conn, string tableName, CancellationToken ct)
        {
            await conn.ExecuteAsync(
                new CommandDefinition(
                    $@"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                   SELECT @Tabla, COALESCE(SucursalId, 1), MAX(NumeroSucursal)
                   FROM {tableName}
                   WHERE NumeroSucursal IS NOT NULL AND NumeroSucursal > 0
                   GROUP BY COALESCE(SucursalId, 1)
                   ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));",
                    new { Tabla = tableName },
                    cancellationToken: ct));
        }
    }
}
