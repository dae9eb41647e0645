/*
 * Provides two kinds of database helpers: lookups that work out which branch (SucursalId) a sale,
 * note or client belongs to, and a startup routine that adds missing columns to core tables. The
 * lookups read one row by Id with COALESCE(SucursalId, 1), so a NULL branch reads as 1. When the
 * row is missing or holds a non-positive value, they fall back to GetScopedOperationalSucursalId
 * or GetMasterDataWriteSucursalId. EnsureCoreCompatibilityColumnsAsync branches on the connection
 * type. MySQL goes through EnsureMySqlColumnAsync one column at a time, and SQLite passes each
 * table's whole column list to EnsureSqliteColumnsIfMissingAsync. After the timestamp columns are
 * added, a few UPDATE statements fill in UpdatedAtUtc.
 */
using System;
using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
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
        /// Reads the branch id and NumeroSucursal of one row in a caller-chosen table. The table
        /// name is spliced straight into the SQL text, because identifiers cannot be passed as
        /// Dapper parameters. When no row has the given Id, QueryFirstOrDefaultAsync returns the
        /// type's default instead of throwing.
        /// </summary>
        private async Task<ScopedEntityRow?> GetScopedEntityRowAsync(DbConnection conn, string tableName, long id, DbTransaction? tx, CancellationToken ct)
        {
            // The null test must come first because Regex.IsMatch throws on a null input. The
            // pattern takes one bare identifier: "Ventas" and "_tmp1" pass, while "1Ventas",
            // "Ventas x" and "Ventas;--" are rejected before any SQL is built.
            if (tableName is null || !Regex.IsMatch(tableName, "^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException("Nombre de tabla inválido.", nameof(tableName));

            // Passing tx keeps the read inside the caller's open transaction, so it can see rows
            // that transaction has written but not yet committed. LIMIT 1 caps the result at one
            // row even if Id were not unique.
            return await conn.QueryFirstOrDefaultAsync<ScopedEntityRow>(
                new CommandDefinition(
                    $"SELECT COALESCE(SucursalId, 1) AS SucursalId,\r\n                          NumeroSucursal\r\n                   FROM {tableName}\r\n                   WHERE Id = @Id\r\n                   LIMIT 1;",
                    new { Id = id },
                    tx,
                    cancellationToken: ct));
        }
        /// <summary>
        /// Picks the branch for a sale from its cash session when one is given. For example,
        /// cajaSesionId 7 with SucursalId NULL yields 1 through COALESCE. A null or 0 session id
        /// skips the query and uses the scoped operational branch.
        /// </summary>
        private async Task<int> ResolveVentaSucursalIdAsync(DbConnection conn, long? cajaSesionId, DbTransaction? tx, CancellationToken ct)
        {
            // The "is > 0" pattern is false for null, so a nullable id with no value never reaches
            // .Value below.
            if (cajaSesionId is > 0)
            {
                var sucursalDeCaja = await conn.ExecuteScalarAsync<int?>(
                    new CommandDefinition(
                        "SELECT COALESCE(SucursalId, 1)\r\n                       FROM CajaSesiones\r\n                       WHERE Id = @Id\r\n                       LIMIT 1;",
                        new { Id = cajaSesionId.Value },
                        tx,
                        cancellationToken: ct));

                // ExecuteScalarAsync gives null when the session row does not exist. This test
                // treats that case, along with a stored 0 or negative branch, as unknown and moves
                // on to the fallback.
                if (sucursalDeCaja is > 0)
                    return sucursalDeCaja.Value;
            }

            return GetScopedOperationalSucursalId();
        }
        /// <summary>
        /// Works like the sale resolver, but a note takes its branch from the sale it refers to.
        /// With ventaId 15 and that sale on branch 3 the result is 3; when ventaId is null the
        /// scoped operational branch is used.
        /// </summary>
        private async Task<int> ResolveNotaSucursalIdAsync(DbConnection conn, long? ventaId, DbTransaction? tx, CancellationToken ct)
        {
            if (ventaId is > 0)
            {
                var sucursalDeVenta = await conn.ExecuteScalarAsync<int?>(
                    new CommandDefinition(
                        "SELECT COALESCE(SucursalId, 1)\r\n                       FROM Ventas\r\n                       WHERE Id = @Id\r\n                       LIMIT 1;",
                        new { Id = ventaId.Value },
                        tx,
                        cancellationToken: ct));

                // The result is null when the sale row is missing; both that case and a
                // non-positive stored branch fall through to the default.
                if (sucursalDeVenta is > 0)
                    return sucursalDeVenta.Value;
            }

            return GetScopedOperationalSucursalId();
        }
        /// <summary>
        /// Unlike the two resolvers above, the query runs for any clienteId, including 0 or
        /// negative values. Those simply find no row and fall back.
        /// </summary>
        private async Task<int> ResolveClienteSucursalIdAsync(DbConnection conn, int clienteId, DbTransaction? tx, CancellationToken ct)
        {
            var sucursalRow = await conn.ExecuteScalarAsync<int?>(
                new CommandDefinition(
                    "SELECT COALESCE(SucursalId, 1)\r\n                   FROM Clientes\r\n                   WHERE Id = @Id\r\n                   LIMIT 1;",
                    new { Id = clienteId },
                    tx,
                    cancellationToken: ct));

            // The fallback here is the master-data write branch rather than the operational one.
            // For example, clienteId 42 with no row returns GetMasterDataWriteSucursalId().
            return sucursalRow is > 0 ? sucursalRow.Value : GetMasterDataWriteSucursalId();
        }
        /// <summary>
        /// Any connection that is neither MySQL nor SQLite passes through without a single
        /// statement being run. Every ALTER and UPDATE runs straight on the connection with no
        /// transaction, so a failure partway leaves the columns added so far in place.
        /// </summary>
        private static async Task EnsureCoreCompatibilityColumnsAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // For MySQL, each table's block runs only if that table exists, so a database without,
            // say, FacturasAfip skips that block and carries on.
            if (connection is MySqlConnection mySql)
            {
                if (await MySqlTableExistsAsync(mySql, "Clientes", cancellationToken, null))
                {
                    // The type strings are used as written for each column definition. Nullable or
                    // defaulted definitions let a column be added to a table that already holds
                    // rows.
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "LimiteCredito", "DECIMAL(31,2) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "Observaciones", "TEXT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "Email", "VARCHAR(255) NULL", cancellationToken);
                    // UpdatedAtUtc is added as nullable first. The backfill below can only run
                    // once the column exists, so these two steps must stay in this order.
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                    // Only rows still NULL are stamped with the current UTC time. A second run
                    // leaves earlier values alone and touches only rows that have arrived with
                    // NULL since.
                    await mySql.ExecuteAsync(new CommandDefinition("UPDATE Clientes SET UpdatedAtUtc = UTC_TIMESTAMP() WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                }

                if (await MySqlTableExistsAsync(mySql, "Productos", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Productos", "UnidadMedida", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "Talle", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "Color", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "VarianteAtributo1Nombre", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "VarianteAtributo2Nombre", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "ImagenPath", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "ImagenUrl", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "ImagenKey", "VARCHAR(255) NULL", cancellationToken);
                    // Price columns are NOT NULL DEFAULT 0, so products that already exist end up
                    // with 0.00 in every price tier, not NULL.
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioUnitario", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioVenta", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioVenta2", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioVenta3", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioVenta4", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PrecioVenta5", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "FechaRegistro", "DATETIME NULL DEFAULT CURRENT_TIMESTAMP", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "ProveedorPredeterminadoID", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "PadreID", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "VentaPorPeso", "TINYINT NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "ToleranciaPeso", "DECIMAL(18,3) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "StockMinimo", "DECIMAL(18,3) NULL", cancellationToken);
                    // Rows that already exist get 21.0 as their AlicuotaIva. IvaGestionPorcentaje
                    // stays nullable, so NULL still means "not set" there.
                    await EnsureMySqlColumnAsync(mySql, "Productos", "AlicuotaIva", "DECIMAL(5,2) NOT NULL DEFAULT 21.0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL", cancellationToken);
                }

                if (await MySqlTableExistsAsync(mySql, "Ventas", cancellationToken, null))
                {
                    // ListaPrecioId defaults to 1, MonedaId to 'PES' and MonedaCotizacion to 1, so
                    // sales recorded before these columns existed read as list 1, currency 'PES'
                    // at rate 1.
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "ListaPrecioId", "INT NOT NULL DEFAULT 1", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "MonedaId", "VARCHAR(191) NOT NULL DEFAULT 'PES'", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "MonedaCotizacion", "DECIMAL(31,2) NOT NULL DEFAULT 1", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "MontoPagado", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "Vuelto", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "SaldoFavor", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "DomicilioReceptor", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "Observaciones", "TEXT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "VendedorId", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "ClienteId", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorRazonSocial", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorDomicilio", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorCondicionIva", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorBusinessName", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorBusinessAddress", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorIngresosBrutos", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorProvincia", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorCuit", "VARCHAR(32) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EmisorInicioActividades", "VARCHAR(32) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "EsPresupuesto", "TINYINT(1) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "TieneNotasAsociadas", "INT NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                    // OfflineSyncId is added nullable with no default, so older sales keep NULL
                    // there.
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "UltimaNotaAfipId", "BIGINT NULL", cancellationToken);
                    // Each sale is backfilled with its own FechaHora where that is set, and with
                    // the current UTC time otherwise. This UPDATE needs a FechaHora column on
                    // Ventas; this code does not add one.
                    await mySql.ExecuteAsync(new CommandDefinition("UPDATE Ventas SET UpdatedAtUtc = COALESCE(FechaHora, UTC_TIMESTAMP()) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                }

                if (await MySqlTableExistsAsync(mySql, "VentaItems", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "CodigoBarra", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "CostoUnitarioAlVender", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "AlicuotaIvaAplicada", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "MontoIvaItem", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "VentaPorPeso", "TINYINT NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "UnidadMedida", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "Talle", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "Color", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "VarianteAtributo1Nombre", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "VarianteAtributo2Nombre", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "ListaPrecioId", "INT NOT NULL DEFAULT 1", cancellationToken);
                    // This price keeps six decimal places, against two for the other money columns
                    // here, so unit prices keep finer precision than the totals.
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "PrecioUnitarioVenta", "DECIMAL(31,6) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "VentaItems", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL", cancellationToken);
                }

                // Notes get the columns for who created them, payment method and credit mode.
                // SaldoAFavorEnVentaId is a BIGINT, matching the long sale ids used by
                // ResolveNotaSucursalIdAsync.
                if (await MySqlTableExistsAsync(mySql, "NotasAfip", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "NumeroInterno", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "CreadaPorUsuario", "VARCHAR(191) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "MetodoPago", "TEXT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "ModalidadCredito", "VARCHAR(64) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "SaldoAFavorEnVentaId", "BIGINT NULL", cancellationToken);
                }

                if (await MySqlTableExistsAsync(mySql, "FacturasAfip", cancellationToken, null))
                {
                    // TEXT is used here, whereas Ventas.DomicilioReceptor is VARCHAR(255), so
                    // receiver addresses on invoices are not limited to 255 characters.
                    await EnsureMySqlColumnAsync(mySql, "FacturasAfip", "DomicilioReceptor", "TEXT NULL", cancellationToken);
                }

                if (await MySqlTableExistsAsync(mySql, "Usuarios", cancellationToken, null))
                {
                    await EnsureMySqlColumnAsync(mySql, "Usuarios", "LastLogin", "DATETIME NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Usuarios", "LastLoginWeb", "DATETIME NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Usuarios", "LastLoginDesktop", "DATETIME NULL", cancellationToken);
                    // Users already on file get branch 1. That matches the value
                    // COALESCE(SucursalId, 1) reports for NULL branches in the lookups above.
                    await EnsureMySqlColumnAsync(mySql, "Usuarios", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                }

                if (await MySqlTableExistsAsync(mySql, "MovimientosCuentaCorriente", cancellationToken, null))
                {
                    // Unlike Ventas.MonedaId, this column is nullable with a 'PES' default, so
                    // inserts that leave it out get 'PES', but an explicit NULL is still accepted.
                    await EnsureMySqlColumnAsync(mySql, "MovimientosCuentaCorriente", "MonedaId", "VARCHAR(191) NULL DEFAULT 'PES'", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "MovimientosCuentaCorriente", "ImporteOriginal", "DECIMAL(31,2) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "MovimientosCuentaCorriente", "Cotizacion", "DECIMAL(31,2) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "MovimientosCuentaCorriente", "MetodoPago", "TEXT NULL", cancellationToken);
                }
            }
            else if (IsSqliteConnection(connection))
            {
                // The SQLite branch does no table-existence check in this method; each table's
                // name and its full list of (column, definition) pairs go to
                // EnsureSqliteColumnsIfMissingAsync in one call. String and date columns are
                // declared TEXT, integers INTEGER, and the DECIMAL widths differ in places from
                // the MySQL list.
                await EnsureSqliteColumnsIfMissingAsync(connection, "Clientes", cancellationToken,
                    ("LimiteCredito", "DECIMAL(18,2) NULL"),
                    ("Observaciones", "TEXT NULL"),
                    ("Email", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                // SQLite's datetime('now') returns UTC text in the form 'YYYY-MM-DD HH:MM:SS',
                // which matches the UTC stamp used on MySQL.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Clientes SET UpdatedAtUtc = datetime('now') WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));

                // The SQLite list for Productos also covers Marca, CodigoBarra, Categoria, Dato
                // and UpdatedAtUtc, which the MySQL block does not add.
                await EnsureSqliteColumnsIfMissingAsync(connection, "Productos", cancellationToken,
                    ("Marca", "TEXT NULL"),
                    ("CodigoBarra", "TEXT NULL"),
                    ("Categoria", "TEXT NULL"),
                    ("Dato", "TEXT NULL"),
                    ("UnidadMedida", "TEXT NULL"),
                    ("Talle", "TEXT NULL"),
                    ("Color", "TEXT NULL"),
                    ("VarianteAtributo1Nombre", "TEXT NULL"),
                    ("VarianteAtributo2Nombre", "TEXT NULL"),
                    ("ImagenPath", "TEXT NULL"),
                    ("ImagenUrl", "TEXT NULL"),
                    ("ImagenKey", "TEXT NULL"),
                    ("PrecioUnitario", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("PrecioVenta", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("PrecioVenta2", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("PrecioVenta3", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("PrecioVenta4", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("PrecioVenta5", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("FechaRegistro", "TEXT DEFAULT CURRENT_TIMESTAMP"),
                    ("ProveedorPredeterminadoID", "INTEGER NULL"),
                    ("PadreID", "INTEGER NULL"),
                    ("VentaPorPeso", "INTEGER NOT NULL DEFAULT 0"),
                    ("ToleranciaPeso", "DECIMAL(18,3) NULL"),
                    ("StockMinimo", "DECIMAL(18,3) NULL"),
                    ("AlicuotaIva", "DECIMAL(5,2) NOT NULL DEFAULT 21.0"),
                    ("IvaGestionPorcentaje", "DECIMAL(5,2) NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                // FechaRegistro is in the column list just above, so by the time this UPDATE runs
                // it refers to a column the preceding call covers. Each product takes its
                // registration time, or the current time when that is NULL.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Productos SET UpdatedAtUtc = COALESCE(FechaRegistro, datetime('now')) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));

                // This list has no Observaciones column, unlike the MySQL block for Ventas.
                // MonedaCotizacion is declared DECIMAL(18,2) here while MontoPagado and the
                // columns beside it use (31,2).
                await EnsureSqliteColumnsIfMissingAsync(connection, "Ventas", cancellationToken,
                    ("ListaPrecioId", "INTEGER NOT NULL DEFAULT 1"),
                    ("MonedaId", "TEXT NOT NULL DEFAULT 'PES'"),
                    ("MonedaCotizacion", "DECIMAL(18,2) NOT NULL DEFAULT 1"),
                    ("MontoPagado", "DECIMAL(31,2) NOT NULL DEFAULT 0"),
                    ("Vuelto", "DECIMAL(31,2) NOT NULL DEFAULT 0"),
                    ("SaldoFavor", "DECIMAL(31,2) NOT NULL DEFAULT 0"),
                    ("DomicilioReceptor", "TEXT NULL"),
                    ("VendedorId", "INTEGER NULL"),
                    ("ClienteId", "INTEGER NULL"),
                    ("EmisorRazonSocial", "TEXT NULL"),
                    ("EmisorDomicilio", "TEXT NULL"),
                    ("EmisorCondicionIva", "TEXT NULL"),
                    ("EmisorBusinessName", "TEXT NULL"),
                    ("EmisorBusinessAddress", "TEXT NULL"),
                    ("EmisorIngresosBrutos", "TEXT NULL"),
                    ("EmisorProvincia", "TEXT NULL"),
                    ("EmisorCuit", "TEXT NULL"),
                    ("EmisorInicioActividades", "TEXT NULL"),
                    ("EsPresupuesto", "INT NOT NULL DEFAULT 0"),
                    ("TieneNotasAsociadas", "INT NOT NULL DEFAULT 0"),
                    ("UpdatedAtUtc", "TEXT NULL"),
                    ("OfflineSyncId", "TEXT NULL"),
                    ("UltimaNotaAfipId", "INTEGER NULL"));
                // Backfills in the same way as MySQL: the sale's own FechaHora first, then the
                // current UTC time for rows where that is NULL.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Ventas SET UpdatedAtUtc = COALESCE(FechaHora, datetime('now')) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));

                // The columns match the MySQL VentaItems set, but with SQLite types and
                // DECIMAL(18,x) widths; PrecioUnitarioVenta again keeps six decimals.
                await EnsureSqliteColumnsIfMissingAsync(connection, "VentaItems", cancellationToken,
                    ("CodigoBarra", "TEXT NULL"),
                    ("CostoUnitarioAlVender", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("AlicuotaIvaAplicada", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("IvaGestionPorcentaje", "DECIMAL(5,2) NULL"),
                    ("MontoIvaItem", "DECIMAL(18,2) NOT NULL DEFAULT 0"),
                    ("VentaPorPeso", "INTEGER NOT NULL DEFAULT 0"),
                    ("UnidadMedida", "TEXT NULL"),
                    ("Talle", "TEXT NULL"),
                    ("Color", "TEXT NULL"),
                    ("VarianteAtributo1Nombre", "TEXT NULL"),
                    ("VarianteAtributo2Nombre", "TEXT NULL"),
                    ("ListaPrecioId", "INTEGER NOT NULL DEFAULT 1"),
                    ("PrecioUnitarioVenta", "DECIMAL(18,6) NULL"));

                // These are the same five note columns as on MySQL; the ids and text fields become
                // INTEGER and TEXT.
                await EnsureSqliteColumnsIfMissingAsync(connection, "NotasAfip", cancellationToken,
                    ("NumeroInterno", "TEXT NULL"),
                    ("CreadaPorUsuario", "TEXT NULL"),
                    ("MetodoPago", "TEXT NULL"),
                    ("ModalidadCredito", "TEXT NULL"),
                    ("SaldoAFavorEnVentaId", "INTEGER NULL"));

                await EnsureSqliteColumnsIfMissingAsync(connection, "FacturasAfip", cancellationToken,
                    ("DomicilioReceptor", "TEXT NULL"));

                // SucursalId defaults to 1 here as well, so branch lookups give the same result
                // for users on either database.
                await EnsureSqliteColumnsIfMissingAsync(connection, "Usuarios", cancellationToken,
                    ("LastLogin", "TEXT NULL"),
                    ("LastLoginWeb", "TEXT NULL"),
                    ("LastLoginDesktop", "TEXT NULL"),
                    ("SucursalId", "INTEGER NOT NULL DEFAULT 1"));

                // MonedaId keeps the 'PES' default but stays nullable, as on MySQL. This is the
                // last table handled, and no UPDATE follows it.
                await EnsureSqliteColumnsIfMissingAsync(connection, "MovimientosCuentaCorriente", cancellationToken,
                    ("MonedaId", "TEXT NULL DEFAULT 'PES'"),
                    ("ImporteOriginal", "DECIMAL(18,2) NULL"),
                    ("Cotizacion", "DECIMAL(18,2) NULL"),
                    ("MetodoPago", "TEXT NULL"));
            }
        }
    }
}
