/*
 * Creates and upgrades the tables for cash sessions, cash movements, branches, per-branch stock
 * and branch transfers, on either MySQL or SQLite, and seeds their default rows.
 * EnsureCajaSchemaAsync runs in a fixed order: it creates the tables, adds any missing columns for
 * the detected dialect, backfills timestamp columns, builds indexes, and then seeds the principal
 * branch, its stock and the default categories. Later steps depend on earlier ones: the indexes
 * reference added columns, and the upserts rely on unique indexes. The remaining helpers normalize
 * terminal keys and find open cash sessions whose opening date cannot be real. Those sessions are
 * closed and a warning is logged for each one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Brings the caja and sucursal schema up to date. Every step is meant to be repeatable:
        /// columns are only ensured, the backfills touch only NULL rows, and the seeds are upserts
        /// or NOT EXISTS inserts, so running this again on an upgraded database changes only what
        /// is still missing.
        /// </summary>
        private async Task EnsureCajaSchemaAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            // The tables are created before any column, index or seed step, because every later
            // statement in this method assumes they exist. The two transfer tables are created
            // after Sucursales, and the movement items come after the movements.
            await ExecuteSchemaDdlSafeAsync(connection, BuildSucursalesCreateTableSql(isMySql), "Sucursales", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildStockPorSucursalCreateTableSql(isMySql), "StockPorSucursal", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildTransferenciasSucursalesCreateTableSql(isMySql), "TransferenciasSucursales", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildTransferenciaSucursalItemsCreateTableSql(isMySql), "TransferenciaSucursalItems", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildCajaSesionesCreateTableSql(isMySql), "CajaSesiones", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildCajaCategoriasCreateTableSql(isMySql), "CajaCategorias", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildCajaMovimientosCreateTableSql(isMySql), "CajaMovimientos", cancellationToken);
            await ExecuteSchemaDdlSafeAsync(connection, BuildCajaMovimientoItemsCreateTableSql(isMySql), "CajaMovimientoItems", cancellationToken);

            // The MySQL path needs a real MySqlConnection for its column helpers. If isMySql is
            // true but the connection is some other type, this block is skipped and the SQLite
            // block below runs only when IsSqliteConnection accepts the connection.
            if (isMySql && connection is MySqlConnection mySql)
            {
                // These tables are altered only when they already exist, because this method does
                // not create them. The same check is repeated for each of the seven tables that
                // follow.
                if (await MySqlTableExistsAsync(mySql, "Ventas", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "CajaSesionId", "BIGINT NULL", cancellationToken);
                    // DEFAULT 1 places every existing sale in branch 1, which is the Id that
                    // SeedDefaultSucursalAsync gives the principal branch further down.
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "VentaItems", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "NotasAfip", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "NotaItems", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "NotaItems", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "Productos", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Productos", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "Clientes", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }
                if (await MySqlTableExistsAsync(mySql, "Proveedores", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Proveedores", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }

                // CajaSesiones and CajaMovimientos were created above, so their columns are
                // ensured without an existence check. This makes sure a table created with fewer
                // columns still gains every column the rest of the code reads.
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "SucursalNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "TerminalId", "VARCHAR(191) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "TerminalNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "MontoEsperadoCierre", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "MontoContadoCierre", "DECIMAL(31,2) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "DiferenciaCierre", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "ObservacionApertura", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "ObservacionCierre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);

                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "SucursalNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "CategoriaNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "MonedaId", "VARCHAR(191) NOT NULL DEFAULT 'PES'", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "MonedaCotizacion", "DECIMAL(31,4) NOT NULL DEFAULT 1", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "Metodo", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "ReferenciaExterna", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "ProveedorId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "EmpleadoNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "EntidadNombreLibre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "ComprobanteAdjunto", "TEXT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "CreadoPorUsuarioId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "CreadoPorUsuarioNombre", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "FechaCreacionUtc", "DATETIME NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);

                // Fills UpdatedAtUtc for sessions that lack it. A closed session gets FechaCierre,
                // an open one gets FechaApertura, and a row with neither gets the current UTC
                // time. Only NULL rows match, so a second run changes nothing.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaSesiones
                      SET UpdatedAtUtc = COALESCE(FechaCierre, FechaApertura, UTC_TIMESTAMP())
                      WHERE UpdatedAtUtc IS NULL;",
                    cancellationToken: cancellationToken));

                // MySQL evaluates single-table UPDATE assignments from left to right, so the
                // second COALESCE sees the FechaCreacionUtc just written. For example, a row with
                // only Fecha set ends with both columns equal to Fecha, and a row with Fecha NULL
                // gets UTC_TIMESTAMP() in both.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaMovimientos
                      SET FechaCreacionUtc = COALESCE(FechaCreacionUtc, Fecha, UTC_TIMESTAMP()),
                          UpdatedAtUtc = COALESCE(UpdatedAtUtc, FechaCreacionUtc, Fecha, UTC_TIMESTAMP())
                      WHERE FechaCreacionUtc IS NULL OR UpdatedAtUtc IS NULL;",
                    cancellationToken: cancellationToken));
            }
            else if (IsSqliteConnection(connection))
            {
                // Uses the same column set as the MySQL branch with SQLite type names: VARCHAR and
                // DATETIME become TEXT, and DECIMAL becomes REAL. Unlike the MySQL branch, no
                // table-existence check is made in this method before each call.
                await EnsureSqliteColumnsIfMissingAsync(connection, "Ventas", cancellationToken,
                    ("CajaSesionId", "INTEGER NULL"),
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "VentaItems", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "NotasAfip", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "NotaItems", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "Productos", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "Clientes", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "Proveedores", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "CajaSesiones", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"),
                    ("SucursalNombre", "TEXT NULL"),
                    ("TerminalId", "TEXT NULL"),
                    ("TerminalNombre", "TEXT NULL"),
                    ("MontoEsperadoCierre", "REAL NOT NULL DEFAULT 0"),
                    ("MontoContadoCierre", "REAL NULL"),
                    ("DiferenciaCierre", "REAL NOT NULL DEFAULT 0"),
                    ("ObservacionApertura", "TEXT NULL"),
                    ("ObservacionCierre", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "CajaMovimientos", cancellationToken,
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"),
                    ("SucursalNombre", "TEXT NULL"),
                    ("CategoriaNombre", "TEXT NULL"),
                    ("MonedaId", "TEXT NOT NULL DEFAULT 'PES'"),
                    ("MonedaCotizacion", "REAL NOT NULL DEFAULT 1"),
                    ("Metodo", "TEXT NULL"),
                    ("ReferenciaExterna", "TEXT NULL"),
                    ("ProveedorId", "INTEGER NULL"),
                    ("EmpleadoNombre", "TEXT NULL"),
                    ("EntidadNombreLibre", "TEXT NULL"),
                    ("ComprobanteAdjunto", "TEXT NULL"),
                    ("CreadoPorUsuarioId", "INTEGER NULL"),
                    ("CreadoPorUsuarioNombre", "TEXT NULL"),
                    ("FechaCreacionUtc", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));

                // SQLite's CURRENT_TIMESTAMP is UTC text in the form 'YYYY-MM-DD HH:MM:SS', so the
                // fallback stays in UTC just like UTC_TIMESTAMP() on MySQL.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaSesiones
                      SET UpdatedAtUtc = COALESCE(FechaCierre, FechaApertura, CURRENT_TIMESTAMP)
                      WHERE UpdatedAtUtc IS NULL;",
                    cancellationToken: cancellationToken));

                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaMovimientos
                      SET FechaCreacionUtc = COALESCE(FechaCreacionUtc, Fecha, CURRENT_TIMESTAMP),
                          UpdatedAtUtc = COALESCE(UpdatedAtUtc, FechaCreacionUtc, Fecha, CURRENT_TIMESTAMP)
                      WHERE FechaCreacionUtc IS NULL OR UpdatedAtUtc IS NULL;",
                    cancellationToken: cancellationToken));
            }

            // Indexes are built only after the column step, because several of them name
            // SucursalId and TerminalId, which that step may have just added.
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaSesiones_UsuarioSucursalTerminalEstado", "CajaSesiones", "UsuarioId, SucursalId, TerminalId, Estado", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaSesiones_SucursalTerminalEstado", "CajaSesiones", "SucursalId, TerminalId, Estado", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaSesiones_SucursalTerminalEstadoFecha", "CajaSesiones", "SucursalId, TerminalId, Estado, FechaApertura", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaSesiones_FechaApertura", "CajaSesiones", "FechaApertura", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_Sucursales_Codigo", "Sucursales", "Codigo", true, cancellationToken);
            // Unique on the product and branch pair, so each product holds at most one stock row
            // per branch. SeedStockPrincipalSucursalAsync's NOT EXISTS filter respects this.
            await CreateIndexSafeAsync(connection, isMySql, "uq_StockPorSucursal_ProductoSucursal", "StockPorSucursal", "ProductoId, SucursalId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_TransferenciasSucursales_Estado", "TransferenciasSucursales", "Estado", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_TransferenciasSucursales_OrigenDestino", "TransferenciasSucursales", "SucursalOrigenId, SucursalDestinoId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_TransferenciaSucursalItems_Transferencia", "TransferenciaSucursalItems", "TransferenciaId", false, cancellationToken);
            // This unique index is the conflict target for SeedCajaCategoriasAsync. SQLite's ON
            // CONFLICT(TipoMovimiento, Nombre) needs a matching unique index, and MySQL's ON
            // DUPLICATE KEY fires on it, so it must exist before the seeding runs.
            await CreateIndexSafeAsync(connection, isMySql, "uq_CajaCategorias_TipoNombre", "CajaCategorias", "TipoMovimiento, Nombre", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaMovimientos_SesionFecha", "CajaMovimientos", "CajaSesionId, Fecha", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaMovimientos_SucursalFecha", "CajaMovimientos", "SucursalId, Fecha", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaMovimientos_Tipo", "CajaMovimientos", "Tipo", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CajaMovimientoItems_Movimiento", "CajaMovimientoItems", "CajaMovimientoId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_Ventas_CajaSesionId", "Ventas", "CajaSesionId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_Ventas_SucursalFecha", "Ventas", "SucursalId, FechaHora", false, cancellationToken);

            // The NotasAfip index is created only when that table exists, and the check is done
            // per dialect. A connection that is neither MySQL nor SQLite leaves the flag false, so
            // the index is skipped.
            var notasAfipExiste = false;
            if (isMySql && connection is MySqlConnection mySqlNotas)
            {
                notasAfipExiste = await MySqlTableExistsAsync(mySqlNotas, "NotasAfip", cancellationToken, null);
            }
            else if (IsSqliteConnection(connection))
            {
                notasAfipExiste = await SqliteTableExistsAsync(connection, "NotasAfip", cancellationToken);
            }

            if (notasAfipExiste)
            {
                await CreateIndexSafeAsync(connection, isMySql, "idx_NotasAfip_SucursalCreatedUtc", "NotasAfip", "SucursalId, CreatedUtc", false, cancellationToken);
            }

            // Seeding order matters. The principal branch with Id 1 is written before the stock
            // rows that point at SucursalId 1, and the categories come after their unique index.
            await SeedDefaultSucursalAsync(connection, isMySql, cancellationToken);
            await SeedStockPrincipalSucursalAsync(connection, isMySql, cancellationToken);
            await SeedCajaCategoriasAsync(connection, isMySql, cancellationToken);
        }

        /// <summary>
        /// Runs a DDL statement. On MySQL it executes once and any error propagates. On SQLite it
        /// retries when the error is SQLiteErrorCode.Schema, which signals that the schema changed
        /// under the statement.
        /// </summary>
        private static async Task ExecuteSchemaDdlSafeAsync(DbConnection connection, string sql, string objectName, CancellationToken cancellationToken)
        {
            if (!IsSqliteConnection(connection))
            {
                await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
                return;
            }

            // The loop has no exit condition. It ends on a successful return or when the exception
            // filter stops catching. Traced: attempt 0 fails and waits 50 ms, attempt 1 fails and
            // waits 100 ms, and a failure on attempt 2 is rethrown, so there are at most three
            // tries.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
                    return;
                }
                catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Schema && attempt < 2)
                {
                    // The delay honours the token, so cancelling during a wait throws instead of
                    // retrying.
                    await Task.Delay(50 * (attempt + 1), cancellationToken);
                }
            }
        }

        /// <summary>
        /// Upserts the principal branch at Id 1. On a rerun, Nombre, Codigo, Activa and EsPrincipal
        /// are reset to these values, while PuntoVentaAfip, Domicilio and CondicionFiscal keep
        /// whatever is stored.
        /// </summary>
        private async Task SeedDefaultSucursalAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            var parametros = new { Id = 1, Nombre = "Sucursal principal", Codigo = "principal" };

            if (isMySql)
            {
                // ON DUPLICATE KEY fires on any unique key, which covers both the primary key Id
                // and uq_Sucursales_Codigo. A different row that already holds Codigo 'principal'
                // would therefore be the one updated.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal, PuntoVentaAfip, Domicilio, CondicionFiscal)
                      VALUES (@Id, @Nombre, @Codigo, 1, 1, NULL, NULL, NULL)
                      ON DUPLICATE KEY UPDATE
                          Nombre = VALUES(Nombre),
                          Codigo = VALUES(Codigo),
                          Activa = VALUES(Activa),
                          EsPrincipal = VALUES(EsPrincipal);",
                    parametros,
                    cancellationToken: cancellationToken));
                return;
            }

            // The SQLite form names only Id as its conflict target, so this update path runs only
            // when row 1 already exists.
            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal, PuntoVentaAfip, Domicilio, CondicionFiscal)
                  VALUES (@Id, @Nombre, @Codigo, 1, 1, NULL, NULL, NULL)
                  ON CONFLICT(Id) DO UPDATE SET
                      Nombre = excluded.Nombre,
                      Codigo = excluded.Codigo,
                      Activa = excluded.Activa,
                      EsPrincipal = excluded.EsPrincipal;",
                parametros,
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Gives branch 1 an opening stock row for each product that belongs to it, copying
        /// Productos.Cantidad. For example, product 7 with SucursalId NULL and Cantidad NULL gets
        /// the row (7, 1, 0, now). A product with SucursalId 2 is skipped, and so is any product
        /// that already has a branch-1 row, so existing stock is never overwritten.
        /// </summary>
        private async Task SeedStockPrincipalSucursalAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            // Only a fixed SQL function name is interpolated into the text; the branch id is still
            // passed as a parameter.
            var ahora = isMySql ? "UTC_TIMESTAMP()" : "CURRENT_TIMESTAMP";
            var sql = $@"INSERT INTO StockPorSucursal (ProductoId, SucursalId, Cantidad, UpdatedAtUtc)
                     SELECT p.Id, @SucursalId, COALESCE(p.Cantidad, 0), {ahora}
                     FROM Productos p
                     WHERE COALESCE(p.SucursalId, @SucursalId) = @SucursalId
                       AND NOT EXISTS (
                           SELECT 1
                           FROM StockPorSucursal s
                           WHERE s.ProductoId = p.Id
                             AND s.SucursalId = @SucursalId
                       );";

            await connection.ExecuteAsync(new CommandDefinition(sql, new { SucursalId = 1 }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Upserts each default category, keyed by TipoMovimiento and Nombre. On a rerun, Activo,
        /// EsSistema and Orden are reset to the defaults, so a default category that was switched
        /// off is switched back on if CreateDefaultCategorias marks it active. The booleans are
        /// sent as 1 or 0.
        /// </summary>
        private async Task SeedCajaCategoriasAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            foreach (CajaCategoria categoria in CreateDefaultCategorias())
            {
                var parametros = new
                {
                    categoria.TipoMovimiento,
                    categoria.Nombre,
                    Activo = categoria.Activo ? 1 : 0,
                    EsSistema = categoria.EsSistema ? 1 : 0,
                    categoria.Orden
                };

                if (isMySql)
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        @"INSERT INTO CajaCategorias (TipoMovimiento, Nombre, Activo, EsSistema, Orden)
                          VALUES (@TipoMovimiento, @Nombre, @Activo, @EsSistema, @Orden)
                          ON DUPLICATE KEY UPDATE
                              Activo = VALUES(Activo),
                              EsSistema = VALUES(EsSistema),
                              Orden = VALUES(Orden);",
                        parametros,
                        cancellationToken: cancellationToken));
                }
                else
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        @"INSERT INTO CajaCategorias (TipoMovimiento, Nombre, Activo, EsSistema, Orden)
                          VALUES (@TipoMovimiento, @Nombre, @Activo, @EsSistema, @Orden)
                          ON CONFLICT(TipoMovimiento, Nombre) DO UPDATE SET
                              Activo = excluded.Activo,
                              EsSistema = excluded.EsSistema,
                              Orden = excluded.Orden;",
                        parametros,
                        cancellationToken: cancellationToken));
                }
            }
        }

        /// <summary>
        /// Produces the comparison form of a terminal id. For example, "  caja1 " becomes "CAJA1",
        /// and null or all-whitespace input becomes the empty string, which matches the
        /// COALESCE(TerminalId, '') used when reading sessions.
        /// </summary>
        private static string NormalizeCajaTerminalKey(string terminalId)
        {
            return string.IsNullOrWhiteSpace(terminalId)
                ? string.Empty
                : terminalId.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Treats an opening date as impossible when it is default(DateTime), lies more than
        /// CajaFechaAperturaMargenFuturo past ahoraUtc, or falls before year 2000. The future check
        /// adds the margin to now, so a small clock skew still passes. The caller normalizes both
        /// values with DateTimeUtcHandler before comparing them.
        /// </summary>
        internal static bool EsFechaAperturaCajaImposible(DateTime fechaAperturaUtc, DateTime ahoraUtc)
        {
            if (fechaAperturaUtc == default)
            {
                return true;
            }

            if (fechaAperturaUtc > ahoraUtc + CajaFechaAperturaMargenFuturo)
            {
                return true;
            }

            return fechaAperturaUtc.Year < 2000;
        }

        /// <summary>
        /// Reads every session in state "Abierta", filters them in memory with
        /// EsFechaAperturaCajaImposible, and closes each match. Its opening time is rewritten to
        /// now, a closing time is kept if one is present and set to now otherwise, and a closing
        /// note is written only when the existing one is blank. The optional transaction is passed
        /// to both the query and each update so a caller can make the repair part of its own unit
        /// of work. Returns the number of sessions repaired.
        /// </summary>
        private async Task<int> RepairCajaSesionesConFechaImposibleAsync(DbConnection connection, CancellationToken cancellationToken, DbTransaction transaction = null)
        {
            var abiertas = (await connection.QueryAsync<CajaSesionOpenRepairRow>(new CommandDefinition(
                @"SELECT Id,
                         COALESCE(SucursalId, 1) AS SucursalId,
                         COALESCE(TerminalId, '') AS TerminalId,
                         COALESCE(TerminalNombre, '') AS TerminalNombre,
                         FechaApertura
                  FROM CajaSesiones
                  WHERE Estado = @Estado;",
                new { Estado = "Abierta" },
                transaction,
                cancellationToken: cancellationToken))).ToList();

            // Now is computed once, so every repaired row gets the same opening, closing and
            // UpdatedAtUtc value.
            var ahoraUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            var conFechaImposible = abiertas
                .Where(sesion => EsFechaAperturaCajaImposible(DateTimeUtcHandler.NormalizeDateTime(sesion.FechaApertura), ahoraUtc))
                .ToList();

            // With nothing to repair, no update runs and nothing is logged.
            if (conFechaImposible.Count == 0)
            {
                return 0;
            }

            foreach (var sesion in conFechaImposible)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaSesiones
                      SET FechaApertura = @FechaApertura,
                          FechaCierre = COALESCE(FechaCierre, @FechaCierre),
                          Estado = @EstadoCerrada,
                          UpdatedAtUtc = @UpdatedAtUtc,
                          ObservacionCierre = CASE
                              WHEN ObservacionCierre IS NULL OR TRIM(ObservacionCierre) = '' THEN @ObservacionCierre
                              ELSE ObservacionCierre
                          END
                      WHERE Id = @Id;",
                    new
                    {
                        sesion.Id,
                        FechaApertura = ahoraUtc,
                        FechaCierre = ahoraUtc,
                        EstadoCerrada = "Cerrada",
                        UpdatedAtUtc = ahoraUtc,
                        ObservacionCierre = "Cierre automatico: la fecha de apertura registrada era invalida."
                    },
                    transaction,
                    cancellationToken: cancellationToken));

                // The in-memory row still holds the original bad opening date, so the log records
                // the value the update just replaced. It is written in round-trip "O" format with
                // the invariant culture.
                var detalles = new Dictionary<string, string>
                {
                    ["FechaAperturaInvalidaUtc"] = DateTimeUtcHandler.NormalizeDateTime(sesion.FechaApertura).ToString("O", CultureInfo.InvariantCulture),
                    ["SucursalId"] = sesion.SucursalId.ToString(CultureInfo.InvariantCulture),
                    ["TerminalId"] = sesion.TerminalId
                };

                // One warning is logged per repaired session, after its update has been sent. The
                // details identify the branch and terminal involved.
                AppLog.Advertencia(
                    "Caja",
                    "RepararCajaSesionFechaInvalida",
                    "Se corrigio una sesion de caja abierta con una fecha de apertura imposible.",
                    "REPARADA",
                    null,
                    "CajaSesion",
                    sesion.Id.ToString(CultureInfo.InvariantCulture),
                    null,
                    detalles);
            }

            // The count equals the number of update commands issued, one per session that failed
            // the date check.
            return conFechaImposible.Count;
        }
    }
}
