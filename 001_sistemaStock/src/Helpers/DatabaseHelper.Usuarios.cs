/*
 * Handles account storage in the Usuarios table, plus a startup routine that gives a branch
 * (SucursalId) to older rows that lack one. The routine first checks which optional tables exist.
 * It then fills Ventas and copies that branch down to sale items, AFIP notes and account
 * movements, using MySQL join updates or SQLite correlated subqueries depending on the engine.
 * After that it defaults the master tables to branch 1 and renumbers rows per branch. The user
 * methods add a SucursalId filter to their SQL when branch scoping is on. Two small helpers build
 * SELECT fragments that still run when an older schema lacks a column.
 */
using MySqlConnector;
using Dapper;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Sales must be settled before any dependent table, because items, notes and movements all
        /// read Ventas.SucursalId. Sales get their branch in three passes: cash session, then
        /// items, then branch 1. Example: a sale whose items point to products in branches 2 and 2
        /// gets 2; one with products in 2 and 3 is left for the last pass and gets 1.
        /// </summary>
        private async Task BackfillOperationalBranchDataAsync(DbConnection conn, CancellationToken ct)
        {
            // Any connection that is not MySQL takes the SQLite-style else path below. If it is
            // not SQLite either, all three table flags stay false.
            var isMySql = conn is MySqlConnection;
            var hasCajaSesiones = false;
            var hasNotasAfip = false;
            var hasMovimientosCuentaCorriente = false;

            // Probing first lets later steps skip updates against tables that an older database
            // never created.
            if (conn is MySqlConnection mySqlConnection)
            {
                hasCajaSesiones = await MySqlTableExistsAsync(mySqlConnection, "CajaSesiones", ct);
                hasNotasAfip = await MySqlTableExistsAsync(mySqlConnection, "NotasAfip", ct);
                hasMovimientosCuentaCorriente = await MySqlTableExistsAsync(mySqlConnection, "MovimientosCuentaCorriente", ct);
            }
            else if (IsSqliteConnection(conn))
            {
                hasCajaSesiones = await SqliteTableExistsAsync(conn, "CajaSesiones", ct);
                hasNotasAfip = await SqliteTableExistsAsync(conn, "NotasAfip", ct);
                hasMovimientosCuentaCorriente = await SqliteTableExistsAsync(conn, "MovimientosCuentaCorriente", ct);
            }

            if (isMySql)
            {
                // 1) Prefer the branch recorded when the sale was finalized.
                if (hasCajaSesiones)
                {
                    // Only rows that are NULL are touched here. A sale stored with 0 or a negative
                    // branch skips steps 1 and 2 and is set to 1 by step 3. Because the WHERE
                    // requires a NULL sale branch, the COALESCE always yields the session's
                    // branch. The next numbered update falls in the items pass, where products
                    // with a NULL branch, or items whose product no longer exists, count as branch
                    // 1 in the MIN/MAX comparison.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE Ventas v
                          LEFT JOIN CajaSesiones cs ON cs.Id = v.CajaSesionId
                          SET v.SucursalId = COALESCE(v.SucursalId, cs.SucursalId)
                          WHERE v.SucursalId IS NULL AND cs.SucursalId IS NOT NULL;",
                        cancellationToken: ct));
                }

                // 2) Infer from existing sale items when every linked product/stock point
                //    belongs to the same branch.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Ventas v
                      JOIN (
                          SELECT vi.VentaId,
                                 MIN(COALESCE(p.SucursalId, 1)) AS MinSucursal,
                                 MAX(COALESCE(p.SucursalId, 1)) AS MaxSucursal
                          FROM VentaItems vi
                          LEFT JOIN Productos p ON p.Id = vi.ProductoId
                          GROUP BY vi.VentaId
                      ) s ON s.VentaId = v.Id
                      SET v.SucursalId = s.MinSucursal
                      WHERE v.SucursalId IS NULL AND s.MinSucursal = s.MaxSucursal;",
                    cancellationToken: ct));

                // 3) Old historical rows without a recoverable branch are bulk-assigned
                //    to the first branch so they can enter the global correlative.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Ventas SET SucursalId = 1
                       WHERE SucursalId IS NULL OR SucursalId <= 0;",
                    cancellationToken: ct));

                // MySQL two-table updates with subqueries are rejected (1093), so use joins.
                // Note details follow their sale first, then product, then branch 1.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE VentaItems vi
                      LEFT JOIN Ventas v ON v.Id = vi.VentaId
                      LEFT JOIN Productos p ON p.Id = vi.ProductoId
                      SET vi.SucursalId = COALESCE(CASE WHEN vi.SucursalId > 0 THEN vi.SucursalId END, v.SucursalId, p.SucursalId, 1)
                      WHERE vi.SucursalId IS NULL OR vi.SucursalId <= 0;",
                    cancellationToken: ct));

                // This runs after the branch-1 fallback, so every joined sale already has a
                // positive branch. A note only ends up with 1 from the last COALESCE term when its
                // VentaId matches no sale.
                if (hasNotasAfip)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE NotasAfip n
                          LEFT JOIN Ventas v ON v.Id = n.VentaId
                          SET n.SucursalId = COALESCE(CASE WHEN n.SucursalId > 0 THEN n.SucursalId END, v.SucursalId, 1)
                          WHERE n.SucursalId IS NULL OR n.SucursalId <= 0;",
                        cancellationToken: ct));
                }

                if (hasMovimientosCuentaCorriente)
                {
                    // The client's branch takes priority over the sale's. ReferenciaId is matched
                    // against Ventas.Id whatever the movement refers to, and branch 1 is the final
                    // default.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE MovimientosCuentaCorriente m
                          LEFT JOIN Clientes c ON c.Id = m.ClienteId
                          LEFT JOIN Ventas v ON v.Id = m.ReferenciaId
                          SET m.SucursalId = COALESCE(CASE WHEN m.SucursalId > 0 THEN m.SucursalId END, c.SucursalId, v.SucursalId, 1)
                          WHERE m.SucursalId IS NULL OR m.SucursalId <= 0;",
                        cancellationToken: ct));
                }
            }
            else
            {
                // The SQLite path reaches the same results as the MySQL joins, using correlated
                // subqueries instead.
                if (hasCajaSesiones)
                {
                    // If no session row matches, the subquery yields NULL and the sale stays NULL
                    // for the next pass. Only sales with a CajaSesionId are candidates.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE Ventas
                          SET SucursalId = (
                              SELECT cs.SucursalId
                              FROM CajaSesiones cs
                              WHERE cs.Id = Ventas.CajaSesionId
                              LIMIT 1
                          )
                          WHERE SucursalId IS NULL AND CajaSesionId IS NOT NULL;",
                        cancellationToken: ct));
                }

                // HAVING drops the group when the items span more than one branch, so the subquery
                // returns no row and assigns NULL. A sale with no items also gets NULL. Both cases
                // fall through to the fallback below.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Ventas
                      SET SucursalId = (
                          SELECT MIN(COALESCE(p.SucursalId, 1))
                          FROM VentaItems vi
                          LEFT JOIN Productos p ON p.Id = vi.ProductoId
                          WHERE vi.VentaId = Ventas.Id
                          GROUP BY vi.VentaId
                          HAVING MIN(COALESCE(p.SucursalId, 1)) = MAX(COALESCE(p.SucursalId, 1))
                      )
                      WHERE SucursalId IS NULL;",
                    cancellationToken: ct));

                // From here on, every sale has a positive branch. The child-table updates below
                // rely on that.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Ventas SET SucursalId = 1
                       WHERE SucursalId IS NULL OR SucursalId <= 0;",
                    cancellationToken: ct));

                // Order of preference: the item's own positive value, then its sale's branch, then
                // its product's branch, then 1. The product term only matters when the item's
                // VentaId matches no sale.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE VentaItems
                      SET SucursalId = COALESCE(
                          CASE WHEN SucursalId > 0 THEN SucursalId END,
                          (SELECT v.SucursalId FROM Ventas v WHERE v.Id = VentaItems.VentaId LIMIT 1),
                          (SELECT p.SucursalId FROM Productos p WHERE p.Id = VentaItems.ProductoId LIMIT 1),
                          1
                      )
                      WHERE SucursalId IS NULL OR SucursalId <= 0;",
                    cancellationToken: ct));

                if (hasNotasAfip)
                {
                    // Same rule as on MySQL: the note takes its sale's branch, or 1 when the sale
                    // is not found.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE NotasAfip
                          SET SucursalId = COALESCE(
                              CASE WHEN SucursalId > 0 THEN SucursalId END,
                              (SELECT v.SucursalId FROM Ventas v WHERE v.Id = NotasAfip.VentaId LIMIT 1),
                              1
                          )
                          WHERE SucursalId IS NULL OR SucursalId <= 0;",
                        cancellationToken: ct));
                }

                if (hasMovimientosCuentaCorriente)
                {
                    // The client's branch is tried first, then the sale found through
                    // ReferenciaId, then 1, matching the MySQL version.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE MovimientosCuentaCorriente
                          SET SucursalId = COALESCE(
                              CASE WHEN SucursalId > 0 THEN SucursalId END,
                              (SELECT c.SucursalId FROM Clientes c WHERE c.Id = MovimientosCuentaCorriente.ClienteId LIMIT 1),
                              (SELECT v.SucursalId FROM Ventas v WHERE v.Id = MovimientosCuentaCorriente.ReferenciaId LIMIT 1),
                              1
                          )
                          WHERE SucursalId IS NULL OR SucursalId <= 0;",
                        cancellationToken: ct));
                }
            }

            // Master tables have no parent to inherit from, so both engines set any missing or
            // non-positive branch directly to 1.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE Productos SET SucursalId = 1
                   WHERE SucursalId IS NULL OR SucursalId <= 0;",
                cancellationToken: ct));

            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE Clientes SET SucursalId = 1
                   WHERE SucursalId IS NULL OR SucursalId <= 0;",
                cancellationToken: ct));

            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE Proveedores SET SucursalId = 1
                   WHERE SucursalId IS NULL OR SucursalId <= 0;",
                cancellationToken: ct));

            // These calls run only after every SucursalId is positive. The second argument is a
            // column expression: plain Id for master tables, FechaHora then Id for sales, and
            // FechaEmision falling back to CreatedUtc (then Id) for notes.
            await BackfillNumeroSucursalAsync(conn, "Productos", "Id", ct);
            await BackfillNumeroSucursalAsync(conn, "Clientes", "Id", ct);
            await BackfillNumeroSucursalAsync(conn, "Proveedores", "Id", ct);
            await BackfillNumeroSucursalAsync(conn, "Ventas", "FechaHora, Id", ct);
            if (hasNotasAfip)
            {
                await BackfillNumeroSucursalAsync(conn, "NotasAfip", "COALESCE(FechaEmision, CreatedUtc), Id", ct);
            }

            // Correlative syncing is done only on MySQL. NotasAfip is included only when that
            // table exists.
            if (isMySql)
            {
                await SyncCorrelativoMySqlAsync(conn, "Productos", ct);
                await SyncCorrelativoMySqlAsync(conn, "Clientes", ct);
                await SyncCorrelativoMySqlAsync(conn, "Proveedores", ct);
                await SyncCorrelativoMySqlAsync(conn, "Ventas", ct);
                if (hasNotasAfip)
                {
                    await SyncCorrelativoMySqlAsync(conn, "NotasAfip", ct);
                }
            }
        }

        /// <summary>
        /// Returns the table's column names as a case-insensitive set. The set is empty when the
        /// table is missing or the connection is neither MySQL nor SQLite, so callers can use
        /// Contains without checking for absence separately.
        /// </summary>
        private static async Task<HashSet<string>> GetExistingColumnsAsync(
            DbConnection connection,
            string tableName,
            CancellationToken cancellationToken)
        {
            if (connection is MySqlConnection mySql)
            {
                var exists = await MySqlTableExistsAsync(mySql, tableName, cancellationToken);
                if (!exists)
                {
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                const string sql = """
                    SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND TABLE_NAME = @table;
                    """;
                // DATABASE() limits the lookup to the current schema, so a same-named table in
                // another schema on the server is not counted. The table name is bound as a
                // parameter here.
                var columns = await mySql.QueryAsync<string>(new CommandDefinition(sql, new { table = tableName }, cancellationToken: cancellationToken));
                return columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            if (IsSqliteConnection(connection))
            {
                var exists = await SqliteTableExistsAsync(connection, tableName, cancellationToken);
                if (!exists)
                {
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                var rows = await connection.QueryAsync<dynamic>(new CommandDefinition(
                    $"PRAGMA table_info({tableName});",
                    cancellationToken: cancellationToken));
                return rows.Select(row => (string)row.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // For unrecognised providers every column counts as absent.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets queries compile against older schemas. For example, alias "p", column "Codigo" and
        /// a set that contains it yields "p.Codigo". Without the column it yields "NULL", or the
        /// given fallbackSql. Matching follows the set's comparer, which is case-insensitive for
        /// sets built by GetExistingColumnsAsync.
        /// </summary>
        private static string OptionalColumnOrDefault(
            string alias,
            string columnName,
            ISet<string> existingColumns,
            string fallbackSql = "NULL")
        {
            return existingColumns.Contains(columnName)
                ? $"{alias}.{columnName}"
                : fallbackSql;
        }

        /// <summary>
        /// Like OptionalColumnOrDefault, but an empty string in an existing column is also turned
        /// into NULL, so '' and a missing column read the same.
        /// </summary>
        private static string OptionalTextOrNullIfEmpty(
            string alias,
            string columnName,
            ISet<string> existingColumns)
        {
            return existingColumns.Contains(columnName)
                ? $"NULLIF({alias}.{columnName}, '')"
                : "NULL";
        }

        /// <summary>
        /// Usernames match case-insensitively, and a NULL branch is read as 1. When scoping is on,
        /// only users of the current branch are found, so the same name in another branch returns
        /// null. If more than one row matches, the first returned is used.
        /// </summary>
        public async Task<User?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            var sql = """
                     SELECT Id, Username, PasswordHash, Role, COALESCE(SucursalId, 1) AS SucursalId
                     FROM Usuarios
                     WHERE LOWER(Username) = LOWER(@Username)
                     """; 
            var parameters = new DynamicParameters();
            parameters.Add("Username", username, DbType.String);
            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            // The clause begins with a space so it can be appended straight after the WHERE
            // condition.
            sql = sql + sucursalScopeClause;

            var users = await QueryReadAsync<User>(sql, parameters, cancellationToken, nameof(GetUserByUsernameAsync));
            return users.FirstOrDefault();
        }

        /// <summary>
        /// The duplicate check has no branch filter, so a name taken in any branch raises
        /// DuplicateUsernameException. Whatever SucursalId the caller set on the user is replaced
        /// before the insert. The count and the insert are separate statements.
        /// </summary>
        public async Task AddUserAsync(User user, CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            const string sql_count = "SELECT COUNT(*) FROM Usuarios WHERE LOWER(Username) = LOWER(@Username)";
            var count = await ExecuteScalarAsync<long>(sql_count, new { user.Username }, cancellationToken, nameof(AddUserAsync));

            if (count > 0) throw new DuplicateUsernameException(user.Username);
            user.SucursalId = GetMasterDataWriteSucursalId();

            const string sql = """
                                INSERT INTO Usuarios (Username, PasswordHash, Role, SucursalId) 
                                VALUES (@Username, @PasswordHash, @Role, @SucursalId)
                                """;
            await ExecuteAsync(sql, user, cancellationToken, nameof(AddUserAsync));
        }

        /// <summary>
        /// Unlike AddUserAsync, the existence check goes through GetUserByUsernameAsync. When
        /// scoping is on, a user with the same name in another branch does not block the insert.
        /// The method returns false without writing when a match is found, and true after
        /// inserting.
        /// </summary>
        public async Task<bool> AddUserToCurrentBranchIfMissingAsync(User user, CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            if (await GetUserByUsernameAsync(user.Username, cancellationToken) != null)
            {
                return false;
            }

            user.SucursalId = GetMasterDataWriteSucursalId();

            const string sql = """
                INSERT INTO Usuarios (Username, PasswordHash, Role, SucursalId)
                VALUES (@Username, @PasswordHash, @Role, @SucursalId)
                """;
            await ExecuteAsync(sql, user, cancellationToken, nameof(AddUserToCurrentBranchIfMissingAsync));
            return true;
        }

        /// <summary>
        /// Role rules are checked only for a non-blank role. A blank role is still written. When
        /// scoping is on, an Id belonging to another branch matches no row, and the update has no
        /// effect and raises no error.
        /// </summary>
        public async Task UpdateUserRoleAsync(int userId, string newRole, CancellationToken cancellationToken = default)
        {
            if (!string.IsNullOrWhiteSpace(newRole))
            {
                await EnforceAdministratorRoleRulesAsync(userId, newRole, cancellationToken);
            }

            var parameters = new DynamicParameters();
            parameters.Add("NewRole", newRole, DbType.String);
            parameters.Add("UserId", userId, DbType.Int32);

            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            var sql = "UPDATE Usuarios SET Role = @NewRole WHERE Id = @UserId" + sucursalScopeClause;
            await ExecuteAsync(sql, parameters, cancellationToken, nameof(UpdateUserRoleAsync));
        }

        /// <summary>
        /// The hash is stored exactly as given. With scoping on, the update only reaches users of
        /// the current branch.
        /// </summary>
        public async Task UpdateUserPasswordAsync(int userId, string newPasswordHash, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("NewPasswordHash", newPasswordHash, DbType.String);
            parameters.Add("UserId", userId, DbType.Int32);

            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            var sql = "UPDATE Usuarios SET PasswordHash = @NewPasswordHash WHERE Id = @UserId" + sucursalScopeClause;
            await ExecuteAsync(sql, parameters, cancellationToken, nameof(UpdateUserPasswordAsync));
        }

        /// <summary>
        /// Updates the last login timestamp for any user (not restricted by sucursal).
        /// </summary>
        public async Task UpdateUserLastLoginAsync(int userId, string channel, CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            // MySQL uses UTC_TIMESTAMP(). Any other engine value uses CURRENT_TIMESTAMP, which
            // SQLite stores as UTC text.
            var utcNow = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? "UTC_TIMESTAMP()" : "CURRENT_TIMESTAMP";
            // Any channel other than "web", compared case-insensitively, is recorded as desktop.
            // Both variants also refresh the shared LastLogin column. A null channel would throw
            // here.
            var sql = channel.Equals("web", StringComparison.OrdinalIgnoreCase)
                ? $"UPDATE Usuarios SET LastLoginWeb = {utcNow}, LastLogin = {utcNow} WHERE Id = @UserId"
                : $"UPDATE Usuarios SET LastLoginDesktop = {utcNow}, LastLogin = {utcNow} WHERE Id = @UserId";
            await ExecuteAsync(sql, new { UserId = userId }, cancellationToken, nameof(UpdateUserLastLoginAsync));
        }

        /// <summary>
        /// Blank names or roles are rejected before any database work. Both values are trimmed
        /// before storing.
        /// </summary>
        public async Task UpdateUserAsync(int userId, string newUsername, string newRole, string? newPasswordHash = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(newUsername))
                throw new ArgumentException("El nombre de usuario no puede estar vacío", nameof(newUsername));
            
            if (string.IsNullOrWhiteSpace(newRole))
                throw new ArgumentException("El rol no puede estar vacío", nameof(newRole));
            
            await EnsureUsuariosTableAsync(cancellationToken);
            await EnforceAdministratorRoleRulesAsync(userId, newRole, cancellationToken);

            // Protection against changing an administrator's password applies only when a new hash
            // is supplied. A name or role change alone goes through the role rules above.
            if (newPasswordHash != null)
            {
                await EnforceAdministratorAccountProtectionAsync(
                    userId,
                    AdministratorAccountAction.ChangePassword,
                    cancellationToken);
            }
            
            var parameters = new DynamicParameters();
            parameters.Add("Username", newUsername.Trim(), DbType.String);
            parameters.Add("Role", newRole.Trim(), DbType.String);
            parameters.Add("PasswordHash", newPasswordHash, DbType.String);
            parameters.Add("UserId", userId, DbType.Int32);

            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            // Two statements are used so that a null hash leaves the stored PasswordHash untouched
            // instead of clearing it.
            var sql = newPasswordHash is null
                ? "UPDATE Usuarios SET Username = @Username, Role = @Role WHERE Id = @UserId" + sucursalScopeClause
                : "UPDATE Usuarios SET Username = @Username, Role = @Role, PasswordHash = @PasswordHash WHERE Id = @UserId" + sucursalScopeClause;
                
            await ExecuteAsync(sql, parameters, cancellationToken, nameof(UpdateUserAsync));
        }

        /// <summary>
        /// The administrator protection check runs before the delete is built. With scoping on,
        /// only a user of the current branch can be removed.
        /// </summary>
        public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken = default)
        {
            await EnforceAdministratorAccountProtectionAsync(
                userId,
                AdministratorAccountAction.Delete,
                cancellationToken);

            var parameters = new DynamicParameters();
            parameters.Add("UserId", userId, DbType.Int32);

            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            var sql = "DELETE FROM Usuarios WHERE Id = @UserId" + sucursalScopeClause;
            await ExecuteAsync(sql, parameters, cancellationToken, nameof(DeleteUserAsync));
        }

        /// <summary>
        /// PasswordHash is not selected, so the returned users carry no hash. Here the branch
        /// filter is the whole WHERE clause because there is no other condition.
        /// </summary>
        public async Task<List<User>> GetAllUsersAsync(CancellationToken cancellationToken = default)
        {
            await EnsureUsuariosTableAsync(cancellationToken);
            var parameters = new DynamicParameters();
            var sucursalScopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScopeClause = "WHERE COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            var sql = $"""
                            SELECT Id, Username, Role, COALESCE(SucursalId, 1) AS SucursalId
                            FROM Usuarios
                            {sucursalScopeClause}
                            ORDER BY Username
                            """;
            var users = await QueryReadAsync<User>(sql, parameters, cancellationToken, nameof(GetAllUsersAsync));
            // Per-branch numbers are assigned in ascending Id order while the list itself stays
            // sorted by Username. Example: Ids 7, 3 and 9 get numbers 2, 1 and 3. Without scoping,
            // NumeroSucursal is not set here.
            if (ShouldScopeOperationalDataBySucursal())
            {
                var numero = 1L;
                foreach (var user in users.OrderBy(u => u.Id))
                {
                    user.NumeroSucursal = numero++;
                }
            }

            return users;
        }

        /// <summary>
        /// The flag is checked twice: once without the semaphore as a fast path, and again after
        /// acquiring it, so concurrent first callers create the table only once. The flag is set
        /// only after CREATE succeeds, so a failed attempt is retried on the next call. Release
        /// sits in finally so an exception cannot leave the semaphore held.
        /// </summary>
        private async Task EnsureRolPermisosExcepcionesTableAsync(CancellationToken ct)
        {
            if (_rolPermisosExcepcionesEnsured) return;

            await _rolPermisosExcepcionesLock.WaitAsync(ct);
            try
            {
                if (_rolPermisosExcepcionesEnsured) return;

                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                // On MySQL, VARCHAR(191) keeps each utf8mb4 key column within 764 bytes (191 × 4),
                // which fits the 767-byte index limit of older InnoDB row formats for the
                // composite primary key.
                var textType = isMySql ? "VARCHAR(191)" : "TEXT";
                var tableSuffix = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;
                // Permitido holds a boolean as an integer on both engines. The (Rol, Seccion) key
                // allows one exception per role and section.
                var boolType = isMySql ? "TINYINT" : "INTEGER";

                var sql = $@"CREATE TABLE IF NOT EXISTS RolPermisosExcepciones (
                    Rol {textType} NOT NULL,
                    Seccion {textType} NOT NULL,
                    Permitido {boolType} NOT NULL,
                    PRIMARY KEY (Rol, Seccion)
                ){tableSuffix};";

                await ExecuteAsync(sql, null, ct, nameof(EnsureRolPermisosExcepcionesTableAsync));
                _rolPermisosExcepcionesEnsured = true;
            }
            finally
            {
                _rolPermisosExcepcionesLock.Release();
            }
        }
    }
}
