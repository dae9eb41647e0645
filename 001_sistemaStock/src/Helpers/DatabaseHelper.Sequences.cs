/*
 * Assigns the next sale NumeroInterno as text in the form PPPP-NNNNN, either per branch or
 * globally. It picks the branch, aligns the database counter with the highest number already used,
 * then loops. Each pass reserves a counter value, formats it, and checks Ventas and NotasAfip for
 * an equal number, returning the first free candidate. Every statement runs on the caller's
 * connection and optional transaction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// A positive explicitSucursalId wins. Otherwise the scoped operational branch is used only
        /// when ShouldScopeOperationalDataBySucursal returns true, and null selects the global
        /// TicketSequence counter.
        /// </summary>
        public async Task<string> GetNextNumeroInternoAsync(System.Data.Common.DbConnection conn, bool isMySql, CancellationToken ct, System.Data.Common.DbTransaction? tx = null, int? explicitSucursalId = null)
        {
            // Estrategia: consumo atómico de secuencia para evitar carreras bajo concurrencia real.
            // Se estandariza el formato a PPPP-NNNNN (ej: 0001-00098) con relleno de ceros.
            int? sucursalId = explicitSucursalId.HasValue && explicitSucursalId.Value > 0
                ? explicitSucursalId.Value
                : ShouldScopeOperationalDataBySucursal()
                    ? SucursalContextHelper.GetScopedOperationalSucursalId()
                    : null;

            // 0) Base histórica: si existen documentos con números asignados manualmente
            // (ej: seed o migraciones), la secuencia no puede reutilizar esos valores.
            var maxSequence = await GetMaxNumeroInternoSequenceAsync(conn, sucursalId, ct, tx);
            // maxSequence is handed to the sync for the same counter the loop will draw from,
            // whether branch or global.
            if (sucursalId.HasValue)
                await SyncNumeroInternoSucursalSequenceAsync(conn, isMySql, "DocumentosNumeroInterno", sucursalId.Value, maxSequence, ct, tx);
            else
                await SyncNumeroInternoGlobalSequenceAsync(conn, isMySql, maxSequence, ct, tx);

            // 1) Reservar la siguiente posición de forma atómica (incrementan contador en BD)
            while (true)
            {
                long sequenceId;
                // Each pass consumes a new counter value, so a colliding candidate is skipped
                // rather than retried.
                if (sucursalId.HasValue)
                {
                    sequenceId = await GetNextNumeroSucursalAsync(conn, isMySql, "DocumentosNumeroInterno", sucursalId.Value, tx, ct);
                }
                else
                {
                    // Se inserta un registro vacío en TicketSequence y su ID auto-increment se usa como secuencia.
                    if (isMySql)
                    {
                        // Both MySQL branches issue the same statements; only a MySqlConnection
                        // also gets the 15-second timeout on the insert.
                        if (conn is MySqlConnector.MySqlConnection)
                        {
                            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO TicketSequence () VALUES ();", transaction: tx, commandTimeout: 15, cancellationToken: ct));
                            sequenceId = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: tx, cancellationToken: ct));
                        }
                        else
                        {
                            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO TicketSequence () VALUES ();", transaction: tx, cancellationToken: ct));
                            sequenceId = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: tx, cancellationToken: ct));
                        }
                    }
                    else
                    {
                        // SQLite form: DEFAULT VALUES inserts an empty row, and last_insert_rowid
                        // reads its id on the same connection.
                        await conn.ExecuteAsync(new CommandDefinition("INSERT INTO TicketSequence DEFAULT VALUES;", transaction: tx, cancellationToken: ct));
                        sequenceId = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_insert_rowid();", transaction: tx, cancellationToken: ct));
                    }
                }

                // The low five digits become NNNNN and the next four become PPPP; any higher
                // digits are dropped. Example: 100098 gives digitos 98 and prefijo 1, so the
                // candidate is 0001-00098; 1234567890 gives 2345-67890.
                int digitos = (int)(sequenceId % 100000);
                int prefijo = (int)((sequenceId - digitos) / 100000) % 10000;
                var candidate = $"{prefijo:D4}-{digitos:D5}";

                // Anti-colision final: si por algun historico coincide, saltar.
                var colSql = sucursalId.HasValue
                    ? " AND COALESCE(SucursalId, 1) = @SucursalId"
                    : string.Empty;
                // Counts matches in both Ventas and NotasAfip; when a branch is set, a null
                // SucursalId counts as branch 1. The loop has no upper bound and ends only when a
                // candidate is unused.
                var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition($@"SELECT
                               (SELECT COUNT(*) FROM Ventas WHERE NumeroInterno = @N{colSql})
                             + (SELECT COUNT(*) FROM NotasAfip WHERE NumeroInterno = @N{colSql})",
                    new { N = candidate, SucursalId = sucursalId },
                    transaction: tx,
                    cancellationToken: ct));

                if (exists == 0)
                    return candidate;
            }
        }
    }
}
