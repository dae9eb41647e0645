namespace sistemaStock.Helpers
{
    using MySqlConnector;
    using System;
    using System.Data.Common;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Antes de mover la data local de una cuenta Nube hacia la nube, esta clase mira
    /// si la nube ya tiene datos: si los tuviera, subir los de esta PC los sobreescribiria en
    /// bloque y se perderian. La cuenta de filas usa cualquier DbConnection (MySQL o SQLite)
    /// y la decision es determinista.
    /// </summary>
    public static class CloudMigrationGuard
    {
        /// <summary>Tablas del negocio: si la nube tiene filas aca, es una instalacion con datos.</summary>
        private static readonly string[] BusinessTables = new[]
        {
            "Productos", "Ventas", "Clientes", "Proveedores", "CajaSesiones",
            "CajaMovimientos", "NotasAfip", "StockPorSucursal", "MovimientosCuentaCorriente"
        };

        /// <summary>
        /// Table names are spliced into SQL text rather than bound as parameters, so only plain
        /// identifiers pass this pattern; anything with spaces, quotes or dots is rejected before a
        /// query is built.
        /// </summary>
        private static readonly Regex TableNamePattern = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>Decide si se puede migrar. Ante la duda (conteos desconocidos)
        /// NO migra, que es siempre la opcion segura.</summary>
        public static CloudMigrationVerdict Decide(CloudMigrationCounts counts)
        {
            // Sin dato real no hay con que decidir: que avise antes que adivinar.
            if (counts.BranchMerge)
            {
                // All four counts are needed here. A null would make the comparisons below false
                // and fall through to Allowed.
                if (counts.SourceBranchRows == null || counts.CloudBranchRows == null ||
                    counts.CloudUsers == null || counts.SourceUsers == null)
                    return CloudMigrationVerdict.CannotVerify;

                // Sucursal pelada que en la nube ya tiene filas: pisarla las perderia.
                if (counts.SourceBranchRows == 0 && counts.CloudBranchRows > 0)
                    return CloudMigrationVerdict.WouldEmptyBranch;

                // Nube sin usuarios y esta PC sin usuarios: nadie entraria a la nube.
                if (counts.CloudUsers == 0 && counts.SourceUsers == 0)
                    return CloudMigrationVerdict.SourceHasNoUsers;

                return CloudMigrationVerdict.Allowed;
            }

            // Sucursal principal: si la nube tiene usuarios o filas de negocio, ya tiene instalacion.
            if (counts.CloudUsers == null || counts.CloudBusinessRows == null || counts.SourceUsers == null)
                return CloudMigrationVerdict.CannotVerify;

            // Either users or business rows alone mark an existing cloud install. A cloud with 0
            // users but 5 sales is still blocked.
            if (counts.CloudUsers > 0 || counts.CloudBusinessRows > 0)
                return CloudMigrationVerdict.CloudHasData;
            // Checked only after the cloud is known to be empty, so an empty cloud plus a
            // user-less PC is refused. Otherwise nobody could log in after the upload.
            if (counts.SourceUsers == 0)
                return CloudMigrationVerdict.SourceHasNoUsers;
            return CloudMigrationVerdict.Allowed;
        }

        /// <summary>Titulo + mensaje de cada caso.</summary>
        public static (string Title, string Message) Describe(
            CloudMigrationVerdict verdict, string alias, string? branchName, int cloudBranchRows)
            => verdict switch
            {
                CloudMigrationVerdict.CloudHasData => (
                    "La nube ya tiene datos",
                    $"La cuenta Nube '{alias}' ya tiene datos cargados. Subir los datos de esta PC " +
                    "los reemplazaría por completo y se perderían, así que no se subió nada.\n\n" +
                    "Para usar esta PC con esa cuenta, tocá «Probar conexión» y después «Guardar»: " +
                    "se conecta a los datos que ya están en la nube.\n\n" +
                    "Si necesitás reemplazar los datos de la nube, escribinos a soporte."),
                CloudMigrationVerdict.CannotVerify => (
                    "No se pudo comprobar la nube",
                    "No se pudo comprobar si la cuenta Nube ya tiene datos, así que no se subió nada.\n\n" +
                    "Revisá la conexión a internet e intentá de nuevo."),
                CloudMigrationVerdict.SourceHasNoUsers => (
                    "Esta PC no tiene usuarios",
                    "Esta PC no tiene usuarios para subir: si migrás así, después no vas a poder " +
                    "ingresar a la nube.\n\n" +
                    "Creá el usuario administrador en esta PC e intentá de nuevo."),
                CloudMigrationVerdict.WouldEmptyBranch => (
                    "La sucursal ya tiene datos",
                    $"Esta PC no tiene datos de la sucursal '{branchName}', pero en la nube esa " +
                    $"sucursal ya tiene {cloudBranchRows:N0} registros. Subirla los borraría, así que " +
                    "no se subió nada.\n\n" +
                    "Para usar esta PC con esa sucursal, tocá «Probar conexión» y después «Guardar»."),
                _ => (string.Empty, string.Empty),
            };

        /// <summary>
        /// Cuenta usuarios y filas de negocio (y de la sucursal, si se indica). Una tabla que
        /// no existe cuenta como vacia; cualquier otro error deja el total en null.
        /// </summary>
        public static async Task<CloudMigrationSide> ReadSideAsync(DbConnection conn, int? branchId, CancellationToken ct)
        {
            // A missing Usuarios table gives 0 users, not null, so a fresh database reads as
            // user-less rather than unverifiable.
            int? users = await CountAsync(conn, "SELECT COUNT(*) FROM Usuarios", ct);

            int? businessRows = 0;
            // A null branch total means "no branch asked", which is distinct from 0. Add keeps it
            // null for the whole loop, because null plus anything stays null.
            int? branchRows = branchId != null ? 0 : null;

            foreach (var table in BusinessTables)
            {
                // One unknown table count makes the whole business total null. Decide then answers
                // CannotVerify instead of trusting a partial sum.
                businessRows = Add(businessRows, await CountAsync(conn, $"SELECT COUNT(*) FROM {table}", ct));

                if (branchId != null)
                    branchRows = Add(branchRows, await CountBranchAsync(conn, table, branchId.Value, ct));
            }

            return new CloudMigrationSide(users, businessRows, branchRows);
        }

        /// <summary>
        /// Filas que pertenecen a una sucursal. Las filas sin SucursalId cuentan como de la principal.
        /// </summary>
        private static async Task<int?> CountBranchAsync(DbConnection conn, string table, int branchId, CancellationToken ct)
        {
            const int principal = 1;
            try
            {
                // A null SucursalId is folded into branch 1. For example, branchId 1 counts rows
                // with 1 or null, while branchId 3 counts only rows with 3.
                return await ScalarAsync(conn,
                    $"SELECT COUNT(*) FROM {table} WHERE COALESCE(SucursalId, {principal}) = {branchId}", ct);
            }
            catch (Exception ex) when (IsMissingTable(ex))
            {
                // A table absent on this side holds no rows of any branch, so it counts as empty
                // instead of unknown.
                return 0;
            }
            catch (Exception ex) when (IsMissingColumn(ex))
            {
                // Tabla sin SucursalId: todo es de la sucursal principal.
                return branchId == principal ? await CountAsync(conn, $"SELECT COUNT(*) FROM {table}", ct) : 0;
            }
            catch (Exception)
            {
                // Any other failure, network included, is reported as unknown so the caller never
                // treats it as zero rows.
                return null;
            }
        }

        /// <summary>Cuenta las filas de una tabla. Null = no se pudo saber (error de red, etc.);
        /// la tabla no existir SÍ se cuenta como 0.</summary>
        public static Task<int?> CountTableAsync(DbConnection conn, string table, CancellationToken ct)
        {
            // An invalid name returns unknown rather than 0, so callers fall into the cautious
            // branch.
            if (string.IsNullOrEmpty(table) || !TableNamePattern.IsMatch(table))
                return Task.FromResult<int?>(null);

            return CountAsync(conn, $"SELECT COUNT(*) FROM {table}", ct);
        }

        private static async Task<int?> CountAsync(DbConnection conn, string sql, CancellationToken ct)
        {
            try
            {
                return await ScalarAsync(conn, sql, ct);
            }
            catch (Exception ex) when (IsMissingTable(ex))
            {
                return 0;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task<int> ScalarAsync(DbConnection conn, string sql, CancellationToken ct)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // Null or DBNull reads as 0. Convert.ToInt32 accepts the long that COUNT(*) returns on
            // both MySQL and SQLite.
            return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        }

        /// <summary>
        /// Null is absorbing: (3, null) gives null and (3, 4) gives 7.
        /// </summary>
        private static int? Add(int? total, int? value) => total != null && value != null ? total + value : null;

        /// <summary>
        /// The MySQL error code covers MySqlConnector. The message text match covers SQLite, which
        /// has no such code.
        /// </summary>
        internal static bool IsMissingTable(Exception ex)
            => ex is MySqlException { ErrorCode: MySqlErrorCode.NoSuchTable } ||
               ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase);

        private static bool IsMissingColumn(Exception ex)
            => ex is MySqlException { ErrorCode: MySqlErrorCode.BadFieldError } ||
               ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase);
    }
}
