/*
 * Copies branch data (branches, per-branch stock, transfers between branches and their line items)
 * from a source database into a destination database. Each copy method reports progress, records
 * the current table with SetMigrationTable and checks that the source table exists. It then reads
 * rows through Dapper as dictionaries, normalizes every column and writes them with SQL chosen by
 * the destination connection type: MySqlConnection and TransactionBoundConnection share one
 * dialect, and SQLiteConnection uses the other. When there is no stock to copy, stock is seeded
 * from the destination's Productos instead. A HashSet shared between
 * CopyTransferenciasSucursalesAsync and CopyTransferenciaSucursalItemsAsync limits the items
 * copied to the transfers just copied, so transfers must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using System.Data.SQLite;
using System.Text.Json;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        /// <summary>
        /// Creates a stock row for each product in the destination's Productos that belongs to the
        /// branch, taking Cantidad from the product or 0. A product whose SucursalId is null also
        /// counts as belonging to it. The NOT EXISTS guard leaves existing (ProductoId, SucursalId)
        /// pairs alone, so repeated calls add nothing twice. Because it reads the destination's
        /// Productos, products must already be copied for the seed to produce rows. Example:
        /// products with SucursalId null, 1 and 2 and sucursalId 1 seed the first two.
        /// </summary>
        static async Task SeedPrincipalStockPorSucursalAsync(IDbConnection destination, int sucursalId = 1)
        {
            // MySQL variant, stamped with UTC_TIMESTAMP() so the time is UTC rather than
            // session-local.
            const string stockMySqlSql = @"
            INSERT INTO StockPorSucursal (ProductoId, SucursalId, Cantidad, UpdatedAtUtc)
            SELECT p.Id, @SucursalId, COALESCE(p.Cantidad, 0), UTC_TIMESTAMP()
            FROM Productos p
            WHERE COALESCE(p.SucursalId, @SucursalId) = @SucursalId
              AND NOT EXISTS (
                    SELECT 1
                    FROM StockPorSucursal s
                    WHERE s.ProductoId = p.Id
                      AND s.SucursalId = @SucursalId
                );";

            // SQLite variant; SQLite's CURRENT_TIMESTAMP is already UTC, so both dialects store
            // UTC times.
            const string stockSqliteSql = @"
            INSERT INTO StockPorSucursal (ProductoId, SucursalId, Cantidad, UpdatedAtUtc)
            SELECT p.Id, @SucursalId, COALESCE(p.Cantidad, 0), CURRENT_TIMESTAMP
            FROM Productos p
            WHERE COALESCE(p.SucursalId, @SucursalId) = @SucursalId
              AND NOT EXISTS (
                    SELECT 1
                    FROM StockPorSucursal s
                    WHERE s.ProductoId = p.Id
                      AND s.SucursalId = @SucursalId
                );";

            // A TransactionBoundConnection is given the MySQL dialect. Any other connection type
            // throws before anything is written.
            var sql = destination switch
            {
                MySqlConnection or TransactionBoundConnection => stockMySqlSql,
                SQLiteConnection => stockSqliteSql,
                _ => throw new NotSupportedException("Motor de base de datos no soportado para StockPorSucursal."),
            };

            // A non-positive branch id is coerced to 1, so 0 or -3 both seed branch 1.
            await destination.ExecuteAsync(sql, new { SucursalId = sucursalId > 0 ? sucursalId : 1 });
        }

        /// <summary>
        /// Upserts every source branch with a positive Id, keeping its Id, and then calls
        /// InsertDefaultSucursalAsync on every path, including when the source table is absent.
        /// </summary>
        static async Task CopySucursalesAsync(IDbConnection source, IDbConnection destination, IProgress<string>? progress)
        {
            progress?.Report("Copiando Sucursales...");
            SetMigrationTable("Sucursales");
            if (!await TableExistsOrReportAsync(source, "Sucursales", progress))
            {
                await InsertDefaultSucursalAsync(destination);
                return;
            }

            var copiedAny = false;
            var rows = await source.QueryAsync("SELECT * FROM Sucursales;");
            foreach (var row in rows)
            {
                var sucursal = (IDictionary<string, object?>)row;
                // Rows whose normalized Id is zero or negative are skipped and do not set
                // copiedAny.
                var id = NormalizeInt(GetValue(sucursal, "Id"));
                if (id <= 0)
                    continue;

                copiedAny = true;
                // Empty names and codes get placeholders built from the Id, e.g. Id 7 gives
                // "Sucursal 7" and "sucursal-7".
                var nombre = NormalizeOptionalString(GetValue(sucursal, "Nombre")) ?? $"Sucursal {id}";
                var codigo = NormalizeOptionalString(GetValue(sucursal, "Codigo")) ?? $"sucursal-{id}";
                // Both column spellings, Activa and Activo, are passed, so either source schema
                // supplies the flag.
                var activa = NormalizeFlag(GetValue(sucursal, "Activa", "Activo"));
                var principal = NormalizeFlag(GetValue(sucursal, "EsPrincipal"));
                var puntoVenta = NormalizeNullableInt(GetValue(sucursal, "PuntoVentaAfip"));
                var domicilio = NormalizeOptionalString(GetValue(sucursal, "Domicilio"));
                var condicion = NormalizeOptionalString(GetValue(sucursal, "CondicionFiscal"));

                // Upsert keyed on Id: on a rerun an existing branch is overwritten with source
                // values instead of failing on the key. MySQL reads the new values through
                // VALUES(), SQLite through excluded.
                await destination.ExecuteAsync(
                    destination switch
                    {
                        MySqlConnection or TransactionBoundConnection => @"
            INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal, PuntoVentaAfip, Domicilio, CondicionFiscal)
            VALUES (@Id, @Nombre, @Codigo, @Activa, @EsPrincipal, @PuntoVentaAfip, @Domicilio, @CondicionFiscal)
            ON DUPLICATE KEY UPDATE
                Nombre = VALUES(Nombre),
                Codigo = VALUES(Codigo),
                Activa = VALUES(Activa),
                EsPrincipal = VALUES(EsPrincipal),
                PuntoVentaAfip = VALUES(PuntoVentaAfip),
                Domicilio = VALUES(Domicilio),
                CondicionFiscal = VALUES(CondicionFiscal);",
                        SQLiteConnection => @"
            INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal, PuntoVentaAfip, Domicilio, CondicionFiscal)
            VALUES (@Id, @Nombre, @Codigo, @Activa, @EsPrincipal, @PuntoVentaAfip, @Domicilio, @CondicionFiscal)
            ON CONFLICT(Id) DO UPDATE SET
                Nombre = excluded.Nombre,
                Codigo = excluded.Codigo,
                Activa = excluded.Activa,
                EsPrincipal = excluded.EsPrincipal,
                PuntoVentaAfip = excluded.PuntoVentaAfip,
                Domicilio = excluded.Domicilio,
                CondicionFiscal = excluded.CondicionFiscal;",
                        _ => throw new NotSupportedException("Motor de base de datos no soportado para Sucursales."),
                    },
                    new
                    {
                        Id = id,
                        Nombre = TruncateString(nombre, MaxVarcharLarge),
                        Codigo = TruncateString(codigo, MaxVarcharIdx),
                        Activa = activa,
                        EsPrincipal = principal,
                        PuntoVentaAfip = puntoVenta,
                        Domicilio = TruncateString(domicilio, MaxVarcharLarge),
                        CondicionFiscal = TruncateString(condicion, MaxVarcharLarge)
                    });
            }

            // The default-branch call is made whether or not any row was copied, so the result is
            // the same either way.
            if (!copiedAny)
            {
                await InsertDefaultSucursalAsync(destination);
                return;
            }

            await InsertDefaultSucursalAsync(destination);
        }

        /// <summary>
        /// Copies per-branch stock rows, optionally limited to one branch by the migration scope.
        /// If the source has no table, or no row with a positive ProductoId, it falls back to
        /// seeding from the destination's Productos for the scope's branch.
        /// </summary>
        static async Task CopyStockPorSucursalAsync(
            IDbConnection source,
            IDbConnection destination,
            IProgress<string>? progress,
            MigrationScopeOptions? scopeOptions = null)
        {
            progress?.Report("Copiando StockPorSucursal...");
            SetMigrationTable("StockPorSucursal");

            var scope = CreateMigrationScope(scopeOptions);
            if (!await TableExistsOrReportAsync(source, "StockPorSucursal", progress))
            {
                await SeedPrincipalStockPorSucursalAsync(destination, scope.SucursalId);
                return;
            }

            var copiedAny = false;
            // Only a SQLite source that also has a Productos table takes its query from
            // SqliteStockPorSucursalSelectSql. That query gets the scope flag, the scope branch
            // and 1 as SucursalPrincipalId. Any other source reads StockPorSucursal directly,
            // filtered by branch when scoped.
            var useSqliteProductos = source is SQLiteConnection &&
                                     await TableExistsAsync(source, "Productos");
            var rows = useSqliteProductos
                ? await source.QueryAsync(
                    SqliteStockPorSucursalSelectSql(false, scope.ScopeBySucursal),
                    new { SucursalId = scope.SucursalId, SucursalPrincipalId = 1 })
                : await source.QueryAsync(
                    scope.ScopeBySucursal
                        ? "SELECT * FROM StockPorSucursal WHERE SucursalId = @SucursalId;"
                        : "SELECT * FROM StockPorSucursal;",
                    scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
            // Rows are written in a fixed order, by branch and then by product, and a missing
            // SucursalId sorts as 1. Example: (branch 2, product 5), (1, 9), (1, 3) are written as
            // (1, 3), (1, 9), (2, 5).
            var ordered = rows
                .Select(stock => (IDictionary<string, object?>)stock)
                .OrderBy(row => NormalizeInt(GetValue(row, "SucursalId"), 1))
                .ThenBy(row => NormalizeInt(GetValue(row, "ProductoId")))
                .ToList();
            foreach (var stock in ordered)
            {
                var productoId = NormalizeInt(GetValue(stock, "ProductoId"));
                // Rows without a positive ProductoId are skipped and do not prevent the fallback
                // seed.
                if (productoId <= 0)
                    continue;

                copiedAny = true;
                // Timestamps are prepared per destination: NormalizeFechaRegistroForSqlite for
                // SQLite, NormalizeDateTime otherwise.
                var updatedAt = destination is SQLiteConnection
                    ? (object?)NormalizeFechaRegistroForSqlite(GetValue(stock, "UpdatedAtUtc"))
                    : NormalizeDateTime(GetValue(stock, "UpdatedAtUtc"));

                // Upsert keyed on (ProductoId, SucursalId), retried on transient MySQL lock
                // errors. A null UpdatedAtUtc becomes the current time on insert but keeps the
                // stored time on update. A missing SucursalId is written as 1, matching the sort
                // above.
                await ExecuteMigrationStatementWithRetryAsync(
                    destination,
                    destination switch
                    {
                        MySqlConnection or TransactionBoundConnection => @"
            INSERT INTO StockPorSucursal (ProductoId, SucursalId, Cantidad, UpdatedAtUtc)
            VALUES (@ProductoId, @SucursalId, @Cantidad, COALESCE(@UpdatedAtUtc, CURRENT_TIMESTAMP))
            ON DUPLICATE KEY UPDATE
                Cantidad = VALUES(Cantidad),
                UpdatedAtUtc = COALESCE(VALUES(UpdatedAtUtc), UpdatedAtUtc);",
                        SQLiteConnection => @"
            INSERT INTO StockPorSucursal (ProductoId, SucursalId, Cantidad, UpdatedAtUtc)
            VALUES (@ProductoId, @SucursalId, @Cantidad, COALESCE(@UpdatedAtUtc, CURRENT_TIMESTAMP))
            ON CONFLICT(ProductoId, SucursalId) DO UPDATE SET
                Cantidad = excluded.Cantidad,
                UpdatedAtUtc = COALESCE(excluded.UpdatedAtUtc, StockPorSucursal.UpdatedAtUtc);",
                        _ => throw new NotSupportedException("Motor de base de datos no soportado para StockPorSucursal."),
                    },
                    new
                    {
                        ProductoId = productoId,
                        SucursalId = NormalizeInt(GetValue(stock, "SucursalId"), 1),
                        Cantidad = NormalizeDecimal(GetValue(stock, "Cantidad"), 0m, 3),
                        UpdatedAtUtc = updatedAt
                    });
            }

            // Reached when the query returned nothing or every row was skipped.
            if (!copiedAny)
            {
                await SeedPrincipalStockPorSucursalAsync(destination, scope.SucursalId);
            }
        }

        /// <summary>
        /// Runs one statement up to five times, retrying only MySqlExceptions that
        /// IsTransientMigrationMySqlError accepts. The wait doubles from 350 ms and is capped at
        /// 2500 ms: 350, 700, 1400, then 2500, about 4.95 s at most. On the fifth attempt the
        /// when-filter is false, so the last exception propagates. Other exceptions propagate at
        /// once.
        /// </summary>
        static async Task ExecuteMigrationStatementWithRetryAsync(IDbConnection destination, string sql, object? parameters)
        {
            const int maxAttempts = 5;
            var delay = TimeSpan.FromMilliseconds(350);

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await destination.ExecuteAsync(sql, parameters);
                    return;
                }
                catch (MySqlException ex) when (IsTransientMigrationMySqlError(ex) && attempt < maxAttempts)
                {
                    await Task.Delay(delay);
                    // The doubled delay is clamped: 1400 × 2 = 2800 becomes 2500.
                    delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 2500));
                }
            }
        }

        static bool IsTransientMigrationMySqlError(MySqlException ex)
        {
            // The numeric error codes are checked first. The message text below is a
            // case-insensitive fallback for the same two lock conditions.
            if (ex.Number == 1205 || ex.Number == 1213)
                return true;

            // A null message is treated as empty, so it simply fails both text checks.
            var message = ex.Message ?? string.Empty;
            return message.Contains("Deadlock found", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Lock wait timeout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies transfers; when scoped, this includes those where the branch is either origin or
        /// destination. Unlike branches and stock, there is no fallback when the source table is
        /// absent. The insert is a plain INSERT without conflict handling.
        /// </summary>
        static async Task CopyTransferenciasSucursalesAsync(
            IDbConnection source,
            IDbConnection destination,
            IProgress<string>? progress,
            MigrationScopeOptions? scopeOptions = null,
            HashSet<int>? transferenciaIds = null)
        {
            progress?.Report("Copiando TransferenciasSucursales...");
            SetMigrationTable("TransferenciasSucursales");

            var scope = CreateMigrationScope(scopeOptions);
            if (!await TableExistsOrReportAsync(source, "TransferenciasSucursales", progress))
                return;

            var rows = await source.QueryAsync(
                scope.ScopeBySucursal
                    ? "SELECT * FROM TransferenciasSucursales WHERE SucursalOrigenId = @SucursalId OR SucursalDestinoId = @SucursalId;"
                    : "SELECT * FROM TransferenciasSucursales;",
                scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
            foreach (var row in rows)
            {
                var transferencia = (IDictionary<string, object?>)row;
                // Each transfer Id read is added to the caller's set before insertion, and
                // CopyTransferenciaSucursalItemsAsync later uses that set to pick items.
                transferenciaIds?.Add(NormalizeInt(GetValue(transferencia, "Id")));

                // FechaSolicitudUtc and UpdatedAtUtc default to the current time when null, while
                // FechaEnvioUtc and FechaRecepcionUtc stay null. Estado defaults to "Pendiente",
                // and a missing origin or destination becomes branch 1.
                await destination.ExecuteAsync(@"
            INSERT INTO TransferenciasSucursales
            (Id, SucursalOrigenId, SucursalDestinoId, Estado, Observacion, CreadoPorUsuarioId, FechaSolicitudUtc, FechaEnvioUtc, FechaRecepcionUtc, UpdatedAtUtc)
            VALUES
            (@Id, @SucursalOrigenId, @SucursalDestinoId, @Estado, @Observacion, @CreadoPorUsuarioId, COALESCE(@FechaSolicitudUtc, CURRENT_TIMESTAMP), @FechaEnvioUtc, @FechaRecepcionUtc, COALESCE(@UpdatedAtUtc, CURRENT_TIMESTAMP));",
                    new
                    {
                        Id = NormalizeInt(GetValue(transferencia, "Id")),
                        SucursalOrigenId = NormalizeInt(GetValue(transferencia, "SucursalOrigenId"), 1),
                        SucursalDestinoId = NormalizeInt(GetValue(transferencia, "SucursalDestinoId"), 1),
                        Estado = TruncateString(NormalizeOptionalString(GetValue(transferencia, "Estado")) ?? "Pendiente", MaxVarcharIdx),
                        Observacion = NormalizeOptionalString(GetValue(transferencia, "Observacion")),
                        CreadoPorUsuarioId = NormalizeNullableInt(GetValue(transferencia, "CreadoPorUsuarioId")),
                        FechaSolicitudUtc = destination is SQLiteConnection
                            ? (object?)NormalizeFechaRegistroForSqlite(GetValue(transferencia, "FechaSolicitudUtc"))
                            : NormalizeDateTime(GetValue(transferencia, "FechaSolicitudUtc")),
                        FechaEnvioUtc = destination is SQLiteConnection
                            ? (object?)NormalizeFechaRegistroForSqlite(GetValue(transferencia, "FechaEnvioUtc"))
                            : NormalizeDateTime(GetValue(transferencia, "FechaEnvioUtc")),
                        FechaRecepcionUtc = destination is SQLiteConnection
                            ? (object?)NormalizeFechaRegistroForSqlite(GetValue(transferencia, "FechaRecepcionUtc"))
                            : NormalizeDateTime(GetValue(transferencia, "FechaRecepcionUtc")),
                        UpdatedAtUtc = destination is SQLiteConnection
                            ? (object?)NormalizeFechaRegistroForSqlite(GetValue(transferencia, "UpdatedAtUtc"))
                            : NormalizeDateTime(GetValue(transferencia, "UpdatedAtUtc"))
                    });
            }
        }

        /// <summary>
        /// Copies transfer line items, either all of them or only those whose transfers were
        /// collected into transferenciaIds.
        /// </summary>
        static async Task CopyTransferenciaSucursalItemsAsync(
            IDbConnection source,
            IDbConnection destination,
            IProgress<string>? progress,
            HashSet<int>? transferenciaIds = null)
        {
            progress?.Report("Copiando TransferenciaSucursalItems...");
            SetMigrationTable("TransferenciaSucursalItems");

            if (!await TableExistsOrReportAsync(source, "TransferenciaSucursalItems", progress))
                return;

            IEnumerable<dynamic> rows;
            // A null set means no filter, so every item is copied. A non-null empty set means no
            // transfer was copied in scope, so no query runs and no items are written. Dapper
            // expands the array passed for IN @TransferenciaIds into one parameter per id.
            if (transferenciaIds != null)
            {
                rows = transferenciaIds.Count > 0
                    ? await source.QueryAsync(
                        "SELECT * FROM TransferenciaSucursalItems WHERE TransferenciaId IN @TransferenciaIds;",
                        new { TransferenciaIds = transferenciaIds.ToArray() })
                    : Enumerable.Empty<dynamic>();
            }
            else
            {
                rows = await source.QueryAsync("SELECT * FROM TransferenciaSucursalItems;");
            }

            foreach (var row in rows)
            {
                var item = (IDictionary<string, object?>)row;
                // Plain INSERT that keeps the source Ids. A missing Articulo becomes an empty
                // string. NormalizeDecimal gets 3 for Cantidad, as in stock, and 2 for
                // CostoUnitarioSnapshot.
                await destination.ExecuteAsync(@"
            INSERT INTO TransferenciaSucursalItems
            (Id, TransferenciaId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot)
            VALUES
            (@Id, @TransferenciaId, @ProductoId, @Articulo, @Variante1, @Variante2, @Cantidad, @CostoUnitarioSnapshot);",
                    new
                    {
                        Id = NormalizeInt(GetValue(item, "Id")),
                        TransferenciaId = NormalizeInt(GetValue(item, "TransferenciaId")),
                        ProductoId = NormalizeInt(GetValue(item, "ProductoId")),
                        Articulo = TruncateString(NormalizeOptionalString(GetValue(item, "Articulo")) ?? string.Empty, MaxVarcharLarge),
                        Variante1 = TruncateString(NormalizeOptionalString(GetValue(item, "Variante1")), MaxVarcharLarge),
                        Variante2 = TruncateString(NormalizeOptionalString(GetValue(item, "Variante2")), MaxVarcharLarge),
                        Cantidad = NormalizeDecimal(GetValue(item, "Cantidad"), 0m, 3),
                        CostoUnitarioSnapshot = NormalizeDecimal(GetValue(item, "CostoUnitarioSnapshot"), 0m, 2)
                    });
            }
        }
    }
}
