using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Brings the schema up to date on an already-open connection: adds CajaSesionId to
        /// NotasAfip and CreatedUtc to MovimientosCuentaCorriente if missing, then creates
        /// NotaItems and its NotaId index. The column branch follows the runtime connection type,
        /// while isMySql only drives the create and index SQL.
        /// </summary>
        private async Task EnsureNotaItemsTableAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            if (connection is MySqlConnection mysql)
            {
                await EnsureMySqlColumnAsync(mysql, "NotasAfip", "CajaSesionId", "BIGINT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mysql, "MovimientosCuentaCorriente", "CreatedUtc", "DATETIME NULL", cancellationToken);
            }
            else
            {
                await EnsureSqliteColumnsIfMissingAsync(connection, "NotasAfip", cancellationToken, ("CajaSesionId", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "MovimientosCuentaCorriente", cancellationToken, ("CreatedUtc", "TEXT NULL"));
            }

            // The column updates run before NotaItems is created, so the existing tables are
            // upgraded even on a database where NotaItems already exists.
            var createSql = BuildNotaItemsCreateTableSql(isMySql);
            await connection.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: cancellationToken));
            await CreateIndexSafeAsync(connection, isMySql, "idx_NotaItems_NotaId", "NotaItems", "NotaId", false, cancellationToken);
        }

        /// <summary>
        /// Double-checked lock: the first check skips the semaphore once setup has succeeded, and
        /// the second catches callers that waited while another finished it.
        /// </summary>
        private async Task EnsureNotaItemsTableAsync(CancellationToken cancellationToken = default)
        {
            if (_notaItemsEnsured)
            {
                return;
            }

            await _notaItemsLock.WaitAsync(cancellationToken);
            try
            {
                if (_notaItemsEnsured)
                {
                    return;
                }

                // The connection is disposed at the end of the try block, before the semaphore is
                // released.
                await using var connection = GetConnection();
                await OpenConnectionAsync(connection, cancellationToken);
                // Only a case-insensitive "MySql" selects MySQL SQL; any other engine value gets
                // the SQLite form.
                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                await EnsureNotaItemsTableAsync(connection, isMySql, cancellationToken);
                // The flag is set only after every step succeeds, so a thrown exception leaves it
                // false and the next call retries the whole setup.
                _notaItemsEnsured = true;
            }
            finally
            {
                _notaItemsLock.Release();
            }
        }

/// <summary>
/// Cuenta los usuarios visibles para la operación actual. Cuando corresponde acotar por
/// sucursal, el conteo queda limitado a la sucursal activa; los usuarios sin sucursal
/// se cuentan como de la sucursal 1.
/// </summary>
public async Task<int> GetUserCountAsync(CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);

            var usersParameters = new DynamicParameters();
            var usersWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                // The SQL parameter name must match the one given to
                // AddOperationalSucursalScopeParameter.
                usersWhere = " WHERE COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(usersParameters, "SucursalId");
            }

            var usersSql = "SELECT COUNT(*) FROM Usuarios" + usersWhere;
            return await ExecuteScalarAsync<int>(usersSql, usersParameters, cancellationToken, nameof(GetUserCountAsync));
        }
        /// <summary>
        /// Counts every row with no sucursal filter, so the result is at least what
        /// GetUserCountAsync returns.
        /// </summary>
        public async Task<int> GetGlobalUserCountAsync(CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            return await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Usuarios", null, cancellationToken, nameof(GetGlobalUserCountAsync));
        }
    }
}
