/*
 * Nested helper classes of DatabaseHelper each hold the state of one database operation as fields,
 * so the work runs as an instance method over a given connection. Index maintenance on MySQL
 * checks IndexExists before running ALTER or CREATE and then updates existingIndexes, while other
 * engines use DROP INDEX IF EXISTS or the owner's CreateIndexSafeAsync. Device version promotion
 * upserts the device row and records its branch, then, on MySQL only, locks the floor rows in a
 * transaction and either raises the floor or rewrites row 1 to match the highest one found. The
 * remaining classes carry supplier save and lookup state, a product-id predicate and a mapping of
 * stock column names.
 */
using Dapper;
using MySqlConnector;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        // Mantenimiento de índices sobre una conexión abierta (MySQL o SQLite)
        private sealed partial class IndexMaintenanceScope
        {
            internal async Task DropIndexIfExistsAsync(string indexName, string tableName)
            {
                // The ALTER TABLE form used on MySQL carries no IF EXISTS clause, so existence is
                // checked first and a missing index just returns.
                if (isMySql)
                {
                    if (!IndexExists(tableName, indexName))
                    {
                        return;
                    }

                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE {tableName} DROP INDEX {indexName};",
                        cancellationToken: cancellationToken));
                    // Keeps existingIndexes, keyed as "table.index", in step with the database
                    // after a successful drop; the ?. skips this when no set is held.
                    existingIndexes?.Remove(tableName + "." + indexName);
                    return;
                }

                // This path needs only the index name, not the table, and leaves existingIndexes
                // untouched.
                await connection.ExecuteAsync(new CommandDefinition(
                    "DROP INDEX IF EXISTS " + indexName + ";",
                    cancellationToken: cancellationToken));
            }

            internal async Task CreateIndexIfMissingAsync(string tableName, string indexName, bool unique, string columnList)
            {
                // Creation on other engines is handed entirely to CreateIndexSafeAsync, so the
                // existence check and cache update below apply to MySQL only.
                if (!isMySql)
                {
                    await owner.CreateIndexSafeAsync(connection, isMySql, indexName, tableName, columnList, unique, cancellationToken);
                    return;
                }

                if (IndexExists(tableName, indexName))
                {
                    return;
                }

                // With unique true, table Productos, index IX_Codigo and columns "Codigo", this
                // builds "CREATE UNIQUE INDEX IX_Codigo ON Productos(Codigo);". columnList is
                // inserted as given, so it may name several comma-separated columns.
                var sql = $"{(unique ? "CREATE UNIQUE INDEX" : "CREATE INDEX")} {indexName} ON {tableName}({columnList});";
                await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
                // The key is added only after ExecuteAsync returns; if the statement throws, the
                // set stays as it was.
                existingIndexes?.Add(tableName + "." + indexName);
            }
        }

        /// <summary>
        /// Bundles SQL, parameter object and token so the query can later run on whichever
        /// connection is passed to QueryListAsync.
        /// </summary>
        private sealed class PreparedListQuery<T>
        {
            public string sql;
            public CancellationToken cancellationToken;
            public object prepared;

            internal async Task<List<T>> QueryListAsync(DbConnection conn)
            {
                var rows = await conn.QueryAsync<T>(new CommandDefinition(sql, prepared, cancellationToken: cancellationToken));
                // Dapper's AsList reuses the result when it already is a List instead of copying
                // it.
                return rows.AsList();
            }
        }

        // Registra la versión del dispositivo y promueve el floor de versión requerido
        private sealed class DeviceVersionFloorPromotion
        {
            public string normalizedDevice;
            public string normalizedDeviceVersion;
            public CancellationToken cancellationToken;
            public Version parsedCurrent;
            public string normalizedRequiredVersion;
            public DatabaseHelper owner;

            /// <summary>
            /// Returns null for a connection that is not MySQL; otherwise the floor after any
            /// promotion, or, on a tolerated MySQL error, whatever was resolved before it.
            /// </summary>
            internal async Task<DatabaseVersionFloorInfo?> PromoteAsync(DbConnection conn)
            {
                DatabaseVersionFloorInfo? floor = null;
                try
                {
                    const string upsertDeviceSql = @"
                        INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
                        VALUES (@DeviceName, @Version, CURRENT_TIMESTAMP)
                        ON DUPLICATE KEY UPDATE Version = VALUES(Version), LastSeen = CURRENT_TIMESTAMP;";

                    await conn.ExecuteAsync(new CommandDefinition(
                        upsertDeviceSql,
                        new { DeviceName = normalizedDevice, Version = normalizedDeviceVersion },
                        cancellationToken: cancellationToken));

                    // The device row and branch record are written before the engine check, so
                    // they run on every engine; only the floor logic below needs MySQL.
                    await TryRecordDeviceBranchAsync(conn, normalizedDevice, cancellationToken);

                    if (conn is not MySqlConnection mySqlConnection)
                    {
                        return null;
                    }

                    // The transaction keeps the FOR UPDATE locks until commit, so two devices
                    // cannot both read the same floor and then write over each other.
                    await using var transaction = await mySqlConnection.BeginTransactionAsync(cancellationToken);
                    try
                    {
                        var rows = (await mySqlConnection.QueryAsync<DatabaseVersionFloorRow>(new CommandDefinition(
                            "SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor FOR UPDATE;",
                            transaction: transaction,
                            cancellationToken: cancellationToken))).ToList();

                        // Every row is read, not only Id 1, so the floor resolved here covers all
                        // rows found.
                        floor = ToHighestDatabaseVersionFloorInfo(rows);

                        // The comparison is strict: current 2.3.0 against floor 2.2.5 promotes,
                        // while current 2.3.0 against floor 2.3.0 does not and goes on to the row
                        // 1 check. With no floor value, promotion always happens.
                        if (!floor.HasValue || parsedCurrent > floor.Value.RequiredVersion)
                        {
                            const string promoteSql = @"
                                INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
                                VALUES (1, @RequiredVersion, @DeviceName, CURRENT_TIMESTAMP)
                                ON DUPLICATE KEY UPDATE
                                    RequiredVersion = VALUES(RequiredVersion),
                                    DeviceName = VALUES(DeviceName),
                                    UpdatedAt = CURRENT_TIMESTAMP;";

                            await mySqlConnection.ExecuteAsync(new CommandDefinition(
                                promoteSql,
                                new { RequiredVersion = normalizedRequiredVersion, DeviceName = normalizedDevice },
                                transaction,
                                cancellationToken: cancellationToken));

                            // The returned floor uses the parsed version and the local clock
                            // rather than reading the row back after the write.
                            floor = new DatabaseVersionFloorInfo(parsedCurrent, normalizedDevice, DateTime.Now);
                        }
                        else if (rows.Count > 0)
                        {
                            // La fila canónica (Id = 1) debe reflejar el floor más alto encontrado
                            var canonicalRow = rows.FirstOrDefault(r => r.Id == 1);
                            var canonicalVersion = TryParseVersionValue(canonicalRow?.RequiredVersion);
                            // Example: row 1 holds "1.0" and row 2 holds "1.4"; row 1 is rewritten
                            // to 1.4 with row 2's device and timestamp. A missing or unparsable
                            // row 1 is rewritten the same way.
                            if (canonicalRow == null || canonicalVersion == null || canonicalVersion < floor.Value.RequiredVersion)
                            {
                                const string normalizeSql = @"
                                INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
                                VALUES (1, @RequiredVersion, @DeviceName, @UpdatedAt)
                                ON DUPLICATE KEY UPDATE
                                    RequiredVersion = VALUES(RequiredVersion),
                                    DeviceName = VALUES(DeviceName),
                                    UpdatedAt = VALUES(UpdatedAt);";

                                await mySqlConnection.ExecuteAsync(new CommandDefinition(
                                    normalizeSql,
                                    new
                                    {
                                        RequiredVersion = floor.Value.RequiredVersion.ToString(),
                                        DeviceName = floor.Value.DeviceName,
                                        UpdatedAt = floor.Value.UpdatedAt ?? DateTime.Now
                                    },
                                    transaction,
                                    cancellationToken: cancellationToken));
                            }
                        }

                        // Commit releases the row locks; only then is the floor returned.
                        await transaction.CommitAsync(cancellationToken);
                        return floor;
                    }
                    catch
                    {
                        // A rollback error is discarded so that the throw below carries the
                        // original exception to the outer handler.
                        try
                        {
                            await transaction.RollbackAsync(cancellationToken);
                        }
                        catch
                        {
                        }

                        throw;
                    }
                }
                catch (MySqlException ex) when (IsBestEffortCompatibilityMetadataMySqlError(ex))
                {
                    // Only MySqlExceptions accepted by IsBestEffortCompatibilityMetadataMySqlError
                    // arrive here, including ones from the device upsert; the call asks the
                    // monitor for a check, may clear the pools, logs the incident and returns
                    // instead of throwing.
                    owner._monitor?.RequestImmediateCheck("DatabaseVersionFloor.Write.BestEffort");
                    if (ShouldResetMySqlPools(ex))
                    {
                        MySqlConnection.ClearAllPools();
                    }

                    var details = new Dictionary<string, string>
                    {
                        ["Operacion"] = "UpdateDeviceVersionAndPromoteFloorAsync",
                        ["Tabla"] = DatabaseVersionFloorTableName,
                        ["DeviceName"] = normalizedDevice,
                        ["Version"] = normalizedDeviceVersion,
                        ["RequiredVersion"] = normalizedRequiredVersion
                    };
                    // floor is still null when the error came before it was resolved, so these
                    // entries read "N/A".
                    details["FloorVersionResuelta"] = floor?.RequiredVersion.ToString() ?? "N/A";
                    details["FloorDeviceResuelto"] = floor?.DeviceName ?? "N/A";

                    LogCompatibilityMetadataIncident(
                        "DatabaseVersionFloorWriteBestEffort",
                        "Se omitió la actualización del floor de versión MySQL por una falla transitoria de metadata.",
                        ex,
                        details);
                    return floor;
                }
            }
        }

        /// <summary>
        /// Field holder for one supplier save; ProveedorLookupScope takes its cancellation token
        /// from here.
        /// </summary>
        private sealed class ProveedorSaveScope
        {
            public CancellationToken cancellationToken;
            public bool isMySql;
            public int requestedSucursalId;
            public Proveedor proveedor;
            public bool isUpdate;
            public DatabaseHelper owner;
            public string lastIdSql;
        }

        private sealed class ProveedorLookupScope
        {
            public DbConnection conn;
            public DbTransaction tx;
            public ProveedorSaveScope saveScope;

            internal async Task<ProveedorLookupRow> FindByNombreAsync(int sucursalId, string nombre)
            {
                // A null SucursalId counts as branch 1, and names are compared trimmed and
                // lower-cased on both sides, so "  Norte " matches "norte". With duplicates, the
                // lowest Id is returned.
                const string sql = @"
                        SELECT Id,
                               COALESCE(SucursalId, 1) AS SucursalId,
                               NumeroSucursal,
                               Nombre,
                               Direccion,
                               Contacto,
                               Observaciones
                        FROM Proveedores
                        WHERE COALESCE(SucursalId, 1) = @SucursalId
                          AND LOWER(TRIM(Nombre)) = LOWER(TRIM(@Nombre))
                        ORDER BY Id
                        LIMIT 1";

                // Runs inside tx, so rows written earlier in the same transaction are visible; no
                // match gives the default value, null.
                return await conn.QueryFirstOrDefaultAsync<ProveedorLookupRow>(new CommandDefinition(
                    sql,
                    new { SucursalId = sucursalId, Nombre = nombre },
                    tx,
                    cancellationToken: saveScope.cancellationToken));
            }
        }

        private sealed class ProductoIdFilter
        {
            public int productoId;

            /// <summary>
            /// Only the first tuple element, the product id, is compared; the other eight values
            /// are ignored.
            /// </summary>
            internal bool MatchesProducto((int, string, string, string, string, string, string, int?, decimal) x)
            {
                return x.Item1 == productoId;
            }

            internal bool MatchesProductoRow((int, string, string, string, string, string, string, int?, decimal) x)
            {
                return x.Item1 == productoId;
            }
        }

        private sealed class StockColumnResolver
        {
            public string cantidad;
            public string tolerancia;
            public string stockMinimo;

            /// <summary>
            /// Maps the three stock column names case-insensitively to the names held in the
            /// fields, so "cantidad" yields the cantidad field; any other name comes back
            /// unchanged, and an unset field yields null.
            /// </summary>
            internal string Resolve(string c)
            {
                if (c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase)) return cantidad;
                if (c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase)) return tolerancia;
                if (c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase)) return stockMinimo;
                return c;
            }
        }

        private sealed class SecondaryStockColumnResolver
        {
            public string cantidad;
            public string tolerancia;
            public string stockMinimo;

            /// <summary>
            /// Same case-insensitive mapping as StockColumnResolver, using this instance's own
            /// three target names.
            /// </summary>
            internal string Resolve(string c)
            {
                if (c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase)) return cantidad;
                if (c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase)) return tolerancia;
                if (c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase)) return stockMinimo;
                return c;
            }
        }
    }
}
