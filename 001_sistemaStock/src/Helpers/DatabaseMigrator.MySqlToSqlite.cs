/*
 * Copies a MySQL database into the local SQLite file. MigrateMySqlToSqliteAsync prepares the
 * SQLite schema, clears the local tables covered by the requested scope, then copies table after
 * table in a fixed order inside a single SQLite transaction. That transaction is committed only
 * after every step succeeds and is rolled back otherwise. The other helpers switch on the
 * connection type and accept only MySqlConnection or SQLiteConnection (TransactionBoundConnection
 * also for the default branch insert). They look up tables and columns, add compatibility columns
 * when missing, and check that decimal values fit MySQL DECIMAL(precision, scale) columns,
 * stopping at the first bad value with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        /// <summary>
        /// Order matters: schema preparation, compatibility columns and clearing happen before the
        /// transaction starts, so they are not undone by a rollback. Only the copy phase is
        /// all-or-nothing. The cancellation token reaches schema preparation, opening, scope
        /// normalization and clearing, but not the table copies.
        /// </summary>
        public static async Task MigrateMySqlToSqliteAsync(
            string mySqlConnStr,
            string sqlitePath,
            IProgress<string>? progress = null,
            MigrationScopeOptions? scopeOptions = null,
            CancellationToken cancellationToken = default)
        {
            // Runs against the file path before any connection is opened here, so the tables the
            // later steps alter and clear already exist.
            await DatabaseHelper.EnsureSchemaReadyAsync(sqlitePath, cancellationToken);

            // Pooling=False gives this migration its own physical connection. Busy Timeout=60000
            // makes SQLite wait up to 60 seconds for a lock held elsewhere before failing with
            // "database is locked".
            var sqliteConnectionString = $"Data Source={sqlitePath};Cache=Shared;Pooling=False;Foreign Keys=True;Busy Timeout=60000;";
            using var sourceMySql = new MySqlConnection(mySqlConnStr);
            using var destSqlite = new SQLiteConnection(sqliteConnectionString);

            // Both connections stay open for the whole method and are disposed by the using
            // declarations when it returns or throws.
            await sourceMySql.OpenAsync(cancellationToken);
            await destSqlite.OpenAsync(cancellationToken);

            progress?.Report("Limpiando base de datos local...");
            // Missing columns are added outside the transaction, so they remain even if the copy
            // later fails and is rolled back.
            await EnsureMigrationCompatibilityColumnsAsync(destSqlite);

            // A null scope means the complete migration. The normalized scope, not the raw one,
            // decides which local tables are cleared.
            var scope = scopeOptions ?? MigrationScopeOptions.Complete();
            var normalizedScope = await DatabaseHelper.NormalizeRemoteMySqlScopeAsync(scope, cancellationToken);
            // Clearing happens before BeginTransaction, so a failed copy leaves the cleared tables
            // empty rather than restoring their previous rows.
            await DatabaseHelper.ClearForRemoteMigrationAsync(destSqlite, normalizedScope, cancellationToken);

            // This is the only transaction opened on destSqlite in this method. Commit and
            // rollback below both target it.
            using var transaction = destSqlite.BeginTransaction();
            // Copies write through this wrapper so their commands carry the open transaction
            // rather than running on the bare connection.
            var destination = new TransactionBoundConnection(destSqlite, transaction);

            // Si algo falla (por ejemplo, un insert que viola la integridad referencial), hay que revertir ESTA misma transacción:
            // antes se usaba un BEGIN IMMEDIATE explícito además de la transacción de ADO.NET y `transaction.Rollback()` no deshacía
            // ese BEGIN IMMEDIATE anidado (BeginTransaction() no es anidable), por lo que la conexión compartida quedaba con una
            // transacción larga ABIERTA y bloqueada para toda la vida de ese proceso — de ahí los errores "database is locked" en la
            // sucursal (que importa con SELECTs normales sin escribir nada) y todos los crashes posteriores por "Cannot start a
            // transaction within a transaction" al intentar un BEGIN IMMEDIATE en una conexión que YA tiene una transacción abierta.
            try
            {
                // These setup steps run inside the try, so a failure here also rolls back and
                // reaches the finally that turns foreign keys back on.
                await EnsureMigrationWriteSchemaAsync(destSqlite);
                ClearSqliteMigrationWarnings(destSqlite);
                DisableSqliteForeignKeyChecks(destSqlite);
            using (var fkCmd = destSqlite.CreateCommand())
            {
                fkCmd.CommandText = "PRAGMA foreign_keys = OFF;";
                fkCmd.ExecuteNonQuery();
            }

            var destinationExistingTables = await DatabaseHelper.GetSqliteTableNamesAsync(destSqlite);

            // 1. Copiar tablas base (Clientes, Categorias)
            await CopyTableAsync(sourceMySql, destination, "clientes", "Clientes", progress);
            await CopyTableAsync(sourceMySql, destination, "categorias", "Categorias", progress);
            await CopyTableAsync(sourceMySql, destination, "ofertas", "Ofertas", progress);
            await CopyTableAsync(sourceMySql, destination, "oferta_categorias", "OfertaCategorias", progress);
            await CopyTableAsync(sourceMySql, destination, "oferta_productos", "OfertaProductos", progress);
            
            // 2. Copiar ventas
            await CopyTableAsync(sourceMySql, destination, "ventas", "Ventas", progress);
            // Each call maps a lower-case MySQL source table to its SQLite table name. VentaItems
            // follows Ventas so items are written after their sale headers.
            await CopyTableAsync(sourceMySql, destination, "ventaitems", "VentaItems", progress);

            // 3. Copiar config (!Importante: antes de cuenta corriente y caja)
            // Se filtra por `rubro` (no se respeta el trigger hecho en SQLite por ConfigurarOCrearConfiguracionInicial()):
            // copiar literalmente un `Config1="0"` de otro rubro (por ejemplo la cuenta corriente) pisaba el valor propio
            // de este equipo ya aprovisionado, y la app se creía que su rubro ya no es Gastronomía.
            await CopyTableAsync(sourceMySql, destination, "configuracion", "Configuracion", progress, keepIdentity: false, scopedSourceExpression: CurrentConfigurationSourceExpression());

            // 4. Cuenta corriente y caja
            await CopyTableAsync(sourceMySql, destination, "cuentacorriente", "CuentaCorriente", progress);
            await CopyTableAsync(sourceMySql, destination, "movimientoscuentacorriente", "MovimientosCuentaCorriente", progress);
            await CopyTableAsync(sourceMySql, destination, "cajasesiones", "CajaSesiones", progress);
            await CopyTableAsync(sourceMySql, destination, "cajaefectivocontado", "CajaEfectivoContado", progress);
            await CopyTableAsync(sourceMySql, destination, "cajamovimientos", "CajaMovimientos", progress);

            // 5. Productos
            await CopyTableAsync(sourceMySql, destination, "productos", "Productos", progress);

            // 6. Tablas opcionales
            await CopyTableAsync(sourceMySql, destination, "fiadoaliases", "FiadoAliases", progress);
            await CopyTableAsync(sourceMySql, destination, "ventapagodetalles", "VentaPagoDetalles", progress);

            // Borradores de venta
            await CopyTableAsync(sourceMySql, destination, "ventaborradores", "VentaBorradores", progress);
            await CopyTableAsync(sourceMySql, destination, "ventaborradoritems", "VentaBorradorItems", progress);

            // Multisucursal y datos operativos relacionados. StockPorSucursal lleva SucursalId/Cantidad tal cual venga de MySQL:
            // se asume que la Nube ya quedó consistente con sus borradores ANTES de migrar (ver MasterSyncEngine.FlushPendingSnapshotAsync),
            // así la sucursal recibe exactamente lo que la Nube tiene y DatabaseHelper.GetProductoCantidadFromSucursalAsync (que lee p.Cantidad,
            // no StockPorSucursal) vende contra un stock correspondiente a lo esperable.
            progress?.Report("Migrando sucursales...");
            // Called with destSqlite, so the SQLite ON CONFLICT form is chosen. Branch Id 1 is
            // upserted before the source Sucursales rows are copied.
            await InsertDefaultSucursalAsync(destSqlite);
            await CopyTableAsync(sourceMySql, destination, "sucursales", "Sucursales", progress);
            await CopyTableAsync(sourceMySql, destination, "usuariosucursales", "UsuarioSucursales", progress);
            await CopyTableAsync(sourceMySql, destination, "stockporsucursal", "StockPorSucursal", progress);
            await CopyTableAsync(sourceMySql, destination, "usuarios", "Usuarios", progress);
            await CopyTableAsync(sourceMySql, destination, "usercredentials", "UserCredentials", progress);
            await CopyTableAsync(sourceMySql, destination, "ajustesnegocio", "AjustesNegocio", progress, keepIdentity: false);
            await CopyTableAsync(sourceMySql, destination, "aperturascaja", "AperturasCaja", progress);
            await CopyTableAsync(sourceMySql, destination, "aperturacajamovimientos", "AperturaCajaMovimientos", progress);
            await CopyTableAsync(sourceMySql, destination, "stockmovimientos", "StockMovimientos", progress);
            await CopyTableAsync(sourceMySql, destination, "stocktraspasos", "StockTraspasos", progress);
            await CopyTableAsync(sourceMySql, destination, "fiscalidentity", "FiscalIdentity", progress);

            // GridLayouts es una tabla CREADA POR LA PROPIA APP (`CREATE TABLE IF NOT EXISTS GridLayouts`, ver
            // ConfigurationUIService.InitializeTableAsync), no forma parte de TableOrder; en la Nube se materializa a planillas
            // JSON por (TipoPlanilla, Usuario) en vez de una tabla de SQLite, así que se lee por separado y se escribe directo
            // en SQLite (misma lógica de recálculo de SucursalId que Usuarios/CierresDia/Ofertas, para una sucursal secundaria).
            progress?.Report("Migrando tablas: GridLayouts...");
            // GridLayouts are read from MySQL only when the business type is not Gastronomía.
            // Otherwise the local layouts are left as they are.
            if (!await DatabaseHelper.IsRubroGastronomiaAsync())
            {
                await CopyGridLayoutsFromMySqlAsync(sourceMySql, destination, progress);
            }
            else
            {
                progress?.Report("Sin cambios en tablas: GridLayouts (rubro Gastronomía).");
            }

            // Runs after every table and GridLayouts are in place, still inside the transaction,
            // so its adjustments are committed or rolled back together with the copied rows.
            await FinalizeSucursalMigrationValuesAsync(destination);

            // 7. Convertir de UTC a hora local
            var tz = await DatabaseHelper.GetTimeZoneOffsetAsync();
            // A zero offset, hours and minutes both 0, skips the conversion. Any other offset
            // rewrites the copied dates inside the same transaction.
            if (tz.Hours != 0 || tz.Minutes != 0)
            {
                await DatabaseHelper.ConvertDatabaseToLocalTimeAsync(destSqlite, tz);
            }

            // Reached only if every copy and conversion above completed. Any exception before this
            // line skips it and lands in the catch.
            await transaction.CommitAsync();
            }
            catch
            {
                // Revertir ESTA transacción (la única abierta); no comitea, por lo que SQLite deshace todos los cambios.
                try { await transaction.RollbackAsync(); } catch { }
                // A bare throw keeps the original exception and stack. A failing rollback is
                // swallowed so it cannot replace that original error.
                throw;
            }
            finally
            {
                EnableSqliteForeignKeyChecks(destSqlite);
                try
                {
                    await using var pragmaCmd = destSqlite.CreateCommand();
                    pragmaCmd.CommandText = "PRAGMA foreign_keys = ON;";
                    await pragmaCmd.ExecuteNonQueryAsync();
                }
                catch { }
            }

            // Runs after the commit and outside any transaction. If it throws, the imported data
            // is already saved.
            await DatabaseHelper.RemoveRemovedTablesFromSqliteAsync(destSqlite);
            // Cleared after the import because the copied Configuracion rows can change whether
            // this installation counts as Gastronomía.
            DatabaseHelper.InvalidateRubroGastronomiaCache();

            progress?.Report("Migración completada. Los datos de la nube quedaron importados y la base local quedó al día.");
        }

        /// <summary>
        /// Creates the ticket table with a composite key of environment and service in either
        /// engine. IF NOT EXISTS makes repeated calls harmless. SQLite stores the expiration as
        /// TEXT, MySQL as DATETIME. Any other connection type throws before anything is executed.
        /// </summary>
        private static Task EnsureAfipTicketsTableAsync(IDbConnection connection)
        {
            string sql = connection switch
            {
                MySqlConnection => "CREATE TABLE IF NOT EXISTS afip_tickets (environment VARCHAR(20) NOT NULL, service VARCHAR(50) NOT NULL, xml LONGTEXT NOT NULL, expiration DATETIME NOT NULL, PRIMARY KEY(environment, service)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                SQLiteConnection => "CREATE TABLE IF NOT EXISTS afip_tickets (environment TEXT NOT NULL, service TEXT NOT NULL, xml TEXT NOT NULL, expiration TEXT NOT NULL, PRIMARY KEY(environment, service));",
                _ => throw new NotSupportedException("Motor de base de datos no soportado para afip_tickets.")
            };

            return connection.ExecuteAsync(sql);
        }

        /// <summary>
        /// Checks one table by exact name in the current database. SQLite reads sqlite_master,
        /// where '=' compares case-sensitively. MySQL reads INFORMATION_SCHEMA limited to
        /// DATABASE(). Any other connection type, including the transaction wrapper, throws
        /// NotSupportedException.
        /// </summary>
        private static async Task<bool> TableExistsAsync(IDbConnection connection, string tableName)
        {
            switch (connection)
            {
                // COUNT(*) comes back as a long. Any count above zero means the table exists.
                case SQLiteConnection sqlite:
                    return await sqlite.ExecuteScalarAsync<long>(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name;",
                        new { name = tableName }) > 0;

                case MySqlConnection mysql:
                    return await mysql.ExecuteScalarAsync<long>(
                        "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @name;",
                        new { name = tableName }) > 0;
            }

            throw new NotSupportedException("Motor de base de datos no soportado para verificación de tablas.");
        }

        /// <summary>
        /// Same as TableExistsAsync, but a missing table also produces a progress message saying
        /// its migration is skipped. No message is sent when progress is null.
        /// </summary>
        private static async Task<bool> TableExistsOrReportAsync(
            IDbConnection connection,
            string tableName,
            IProgress<string>? progress)
        {
            var exists = await TableExistsAsync(connection, tableName);
            if (!exists)
            {
                progress?.Report($"Tabla '{tableName}' no encontrada en la base de datos de origen; se omite su migración.");
            }

            return exists;
        }

        /// <summary>
        /// Returns the column names of a table as a case-insensitive set, so "articulo" matches
        /// "Articulo". A missing table gives an empty set in both engines rather than an error.
        /// </summary>
        private static async Task<HashSet<string>> GetColumnNamesAsync(IDbConnection connection, string tableName)
        {
            IEnumerable<string> columns = connection switch
            {
                SQLiteConnection sqlite => await sqlite.QueryAsync<string>(
                    "SELECT name FROM pragma_table_info(@TableName);",
                    new { TableName = tableName }),
                MySqlConnection mysql => await mysql.QueryAsync<string>(
                    @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
                      WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TableName;",
                    new { TableName = tableName }),
                _ => throw new NotSupportedException("Motor de base de datos no soportado para verificación de columnas.")
            };

            return new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans every decimal column of the MySQL schema and checks the same-named SQLite table
        /// and column values against the MySQL range. It throws on the first value it cannot read
        /// or that does not fit, so nothing is written with a value MySQL would reject.
        /// </summary>
        private static async Task ValidateSqliteNumericValuesFitMySqlAsync(
            SQLiteConnection sqlite,
            MySqlConnection mysql,
            IProgress<string>? progress)
        {
            progress?.Report("Validando rangos numéricos...");

            // Only columns with known precision and scale are kept. In the ORDER BY, the
            // comparison TABLE_NAME = 'Productos' is 1 for that table, so DESC puts Productos
            // first. GroupBy keeps first-appearance order, so Productos is checked before any
            // other table.
            var targetColumns = (await mysql.QueryAsync<MySqlColumnInfo>(
                    @"
                SELECT TABLE_NAME AS TableName,
                       COLUMN_NAME AS ColumnName,
                       DATA_TYPE AS DataType,
                       NUMERIC_PRECISION AS NumericPrecision,
                       NUMERIC_SCALE AS NumericScale
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND DATA_TYPE = 'decimal'
                ORDER BY TABLE_NAME = 'Productos' DESC, TABLE_NAME, ORDINAL_POSITION;"))
                .Where(column =>
                    !string.IsNullOrWhiteSpace(column.TableName)
                    && !string.IsNullOrWhiteSpace(column.ColumnName)
                    && column.NumericPrecision.HasValue
                    && column.NumericScale.HasValue)
                .ToList();

            // Tables that exist only in MySQL are skipped below, as are columns missing on the
            // SQLite side.
            var sourceTables = (await sqlite.QueryAsync<string>(
                "SELECT name FROM sqlite_master WHERE type = 'table';"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var targetTable in targetColumns.GroupBy(column => column.TableName, StringComparer.OrdinalIgnoreCase))
            {
                if (!sourceTables.Contains(targetTable.Key))
                {
                    continue;
                }

                var sourceColumns = await GetColumnNamesAsync(sqlite, targetTable.Key);
                var comparableColumns = targetTable
                    .Where(column => sourceColumns.Contains(column.ColumnName))
                    .ToList();

                if (comparableColumns.Count == 0)
                {
                    continue;
                }

                // Identifiers are quoted because they come from the schema, not from constants.
                var columnList = string.Join(", ", comparableColumns.Select(column => QuoteSqliteIdentifier(column.ColumnName)));
                // The SQLite rowid is selected as the row location used in error messages.
                var sourceSql = $"SELECT rowid AS __MigrationRowId, {columnList} FROM {QuoteSqliteIdentifier(targetTable.Key)};";

                bool isProductos = string.Equals(targetTable.Key, "Productos", StringComparison.OrdinalIgnoreCase);
                bool isStockPorSucursal = string.Equals(targetTable.Key, "StockPorSucursal", StringComparison.OrdinalIgnoreCase);

                // Para Productos y StockPorSucursal se leen también el Id y el Articulo del producto, así el mensaje de error
                // puede nombrar el artículo tal como el usuario lo ve en su grilla.
                string? unifiedSourceSql = null;
                // Productos rows also carry Id and Articulo under the __ProductoId and __Articulo
                // aliases that DescribirProductoFueraDeRango reads.
                if (isProductos && sourceColumns.Contains("Articulo"))
                {
                    unifiedSourceSql = "SELECT rowid AS __MigrationRowId, Id AS __ProductoId, Articulo AS __Articulo, " + columnList + " FROM Productos;";
                }
                else if (isStockPorSucursal && sourceTables.Contains("Productos") && sourceColumns.Contains("ProductoId") && sourceColumns.Contains("SucursalId"))
                {
                    // StockPorSucursal is checked through the join query, which substitutes the
                    // product's own Cantidad for its home branch. Because of this, the value
                    // checked is the one the branch actually sells against.
                    unifiedSourceSql = SqliteStockPorSucursalSelectSql(includeRowId: true, filterBySucursal: false);
                }

                // Principal = 1 feeds @Principal in the StockPorSucursal query. The other queries
                // have no parameters and ignore it.
                var rows = await sqlite.QueryAsync<dynamic>(unifiedSourceSql ?? sourceSql, new { Principal = 1 });

                foreach (var row in rows)
                {
                    IDictionary<string, object?> rowDictionary = (IDictionary<string, object?>)row;
                    // The row location is the rowid as invariant text. It stays null, shown as
                    // "sin Id", if the alias is absent.
                    var rowLocation = TryGetValueInsensitive(rowDictionary, "__MigrationRowId", out var rowLocationValue)
                        ? Convert.ToString(rowLocationValue, CultureInfo.InvariantCulture)
                        : null;

                    foreach (var column in comparableColumns)
                    {
                        // Updated for every column before its value is read, so the table, row and
                        // column in effect always match the value being converted.
                        SetMigrationLocation(targetTable.Key, rowLocation, column.ColumnName);
                        var value = GetValue(rowDictionary, column.ColumnName);
                        // NULL values are never range-checked.
                        if (value is null || value is DBNull)
                        {
                            continue;
                        }

                        decimal number;
                        try
                        {
                            // Unreadable text or an impossible cast is rethrown below as an
                            // InvalidOperationException naming table, column and row.
                            number = NormalizeDecimal(value, 0m, column.NumericScale!.Value);
                        }
                        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                        {
                            throw new InvalidOperationException(
                                $"No se pudo interpretar el valor numérico de {targetTable.Key}.{column.ColumnName} en el registro {rowLocation ?? "sin Id"}.",
                                ex);
                        }

                        // For example, DECIMAL(10,2) gives a limit of 99999999.99, so 100000000 or
                        // -100000000.5 fails the check below.
                        var limit = GetMySqlDecimalStorageLimit(column.NumericPrecision!.Value, column.NumericScale.Value);
                        if (number < -limit || number > limit)
                        {
                            var baseMessage = $"El valor de {targetTable.Key}.{column.ColumnName} en el registro {rowLocation ?? "sin Id"} excede el rango de almacenamiento de MySQL.";
                            // For Productos and StockPorSucursal rows that have a product, the
                            // message leads with the product description. Otherwise only the base
                            // message is used.
                            var productDetail = DescribirProductoFueraDeRango(rowDictionary, column.ColumnName, limit);
                            throw new InvalidOperationException(productDetail is null ? baseMessage : $"{productDetail} ({baseMessage})");
                        }
                    }
                }
            }
        }

        // Para el mensaje al dueño: si la fila trae los datos del artículo (consulta unificada de Productos, ver
        // ValidateSqliteNumericValuesFitMySqlAsync) reemplaza el número de fila por algo que reconozca en su grilla.
        internal static string? DescribirProductoFueraDeRango(IDictionary<string, object?> row, string columna, decimal limite)
        {
            // Returns null when the row has no __ProductoId, which happens for tables other than
            // Productos and StockPorSucursal and for stock rows whose product does not exist. The
            // caller then keeps its generic message.
            if (!TryGetValueInsensitive(row, "__ProductoId", out var idValue) || idValue is null || idValue is DBNull)
            {
                return null;
            }

            var id = Convert.ToString(idValue, CultureInfo.InvariantCulture) ?? string.Empty;
            // The name is trimmed. A blank or NULL Articulo leaves only the number, for example
            // "N° 42" instead of "«Arroz» (N° 42)".
            var nombre = TryGetValueInsensitive(row, "__Articulo", out var nombreValue) && nombreValue is not (null or DBNull)
                ? (Convert.ToString(nombreValue, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty)
                : string.Empty;
            var parteObjeto = !string.IsNullOrWhiteSpace(nombre) ? $"«{nombre}» (N° {id})" : $"N° {id}";

            // "Stock" es el dato que el dueño esperaría ver en la grilla; el resto de las columnas se describe como campo técnico.
            var parteCampo = string.Equals(columna, "Cantidad", StringComparison.OrdinalIgnoreCase) ? "El stock" : $"El valor de {columna}";
            // The limit is formatted with es-AR grouping. For 99999999.99 this yields "El stock
            // del producto «Arroz» (N° 42) supera el máximo que admite la Nube
            // (99.999.999,99)...".
            return $"{parteCampo} del producto {parteObjeto} supera el máximo que admite la Nube ({limite.ToString("#,##0.###", CultureInfo.GetCultureInfo("es-AR"))}). Corregilo en Stock y volvé a migrar.";
        }

        private static string SqliteStockPorSucursalSelectSql(bool includeRowId, bool filterBySucursal)
        {
            return $@"SELECT {(includeRowId ? "s.rowid AS __MigrationRowId, " : string.Empty)}
                         s.ProductoId AS ProductoId,
                         s.SucursalId AS SucursalId,
                         CASE WHEN p.Id IS NOT NULL AND s.SucursalId = COALESCE(p.SucursalId, @Principal)
                              THEN COALESCE(p.Cantidad, 0)
                              ELSE s.Cantidad END AS Cantidad,
                         s.UpdatedAtUtc AS UpdatedAtUtc,
                         p.Id AS __ProductoId,
                         p.Articulo AS __Articulo
                  FROM StockPorSucursal s
                  LEFT JOIN Productos p ON p.Id = s.ProductoId
                  {(filterBySucursal ? "WHERE s.SucursalId = @SucursalId" : string.Empty)};";
        }

        /// <summary>
        /// Same check as the SQLite variant, but between two MySQL databases: the destination
        /// defines the decimal columns and the source supplies the values. The row location is the
        /// Id column when the source table has one. No product detail or Productos-first order is
        /// applied.
        /// </summary>
        private static async Task ValidateMySqlNumericValuesFitDestAsync(
            MySqlConnection source,
            MySqlConnection dest,
            IProgress<string>? progress)
        {
            progress?.Report("Validando rangos numéricos...");

            var targetColumns = (await dest.QueryAsync<MySqlColumnInfo>(
                    @"
                SELECT TABLE_NAME AS TableName,
                       COLUMN_NAME AS ColumnName,
                       DATA_TYPE AS DataType,
                       NUMERIC_PRECISION AS NumericPrecision,
                       NUMERIC_SCALE AS NumericScale
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND DATA_TYPE = 'decimal';"))
                .Where(column =>
                    !string.IsNullOrWhiteSpace(column.TableName)
                    && !string.IsNullOrWhiteSpace(column.ColumnName)
                    && column.NumericPrecision.HasValue
                    && column.NumericScale.HasValue)
                .ToList();

            // Only tables of the source's current database are considered. Destination tables
            // absent from the source are skipped.
            var sourceTables = (await source.QueryAsync<string>(
                "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE();"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var targetTable in targetColumns.GroupBy(column => column.TableName, StringComparer.OrdinalIgnoreCase))
            {
                if (!sourceTables.Contains(targetTable.Key))
                {
                    continue;
                }

                var sourceColumns = await GetColumnNamesAsync(source, targetTable.Key);
                var comparableColumns = targetTable
                    .Where(column => sourceColumns.Contains(column.ColumnName))
                    .ToList();

                if (comparableColumns.Count == 0)
                {
                    continue;
                }

                // Without an Id column, errors report "sin Id".
                var locationColumns = sourceColumns.Contains("Id")
                    ? "Id AS __MigrationRowId, "
                    : string.Empty;
                var columnList = string.Join(", ", comparableColumns.Select(column => QuoteMySqlIdentifier(column.ColumnName)));
                var rows = await source.QueryAsync<dynamic>(
                    $"SELECT {locationColumns}{columnList} FROM {QuoteMySqlIdentifier(targetTable.Key)};");

                foreach (var row in rows)
                {
                    IDictionary<string, object?> rowDictionary = (IDictionary<string, object?>)row;
                    var rowLocation = TryGetValueInsensitive(rowDictionary, "__MigrationRowId", out var rowLocationValue)
                        ? Convert.ToString(rowLocationValue, CultureInfo.InvariantCulture)
                        : null;

                    foreach (var column in comparableColumns)
                    {
                        SetMigrationLocation(targetTable.Key, rowLocation, column.ColumnName);
                        var value = GetValue(rowDictionary, column.ColumnName);
                        if (value is null || value is DBNull)
                        {
                            continue;
                        }

                        decimal number;
                        try
                        {
                            number = NormalizeDecimal(value, 0m, column.NumericScale!.Value);
                        }
                        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                        {
                            throw new InvalidOperationException(
                                $"No se pudo interpretar el valor numérico de {targetTable.Key}.{column.ColumnName} en el registro {rowLocation ?? "sin Id"}.",
                                ex);
                        }

                        // Uses the destination column's precision and scale, so a wider source
                        // column can still fail here.
                        var limit = GetMySqlDecimalStorageLimit(column.NumericPrecision!.Value, column.NumericScale.Value);
                        if (number < -limit || number > limit)
                        {
                            throw new InvalidOperationException(
                                $"El valor de {targetTable.Key}.{column.ColumnName} en el registro {rowLocation ?? "sin Id"} excede el rango de almacenamiento de MySQL.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes the largest magnitude a DECIMAL(precision, scale) column holds:
        /// 10^(precision-scale) minus one unit of the last decimal place. For example, precision 5
        /// and scale 2 give 1000 - 0.01 = 999.99, and scale 0 subtracts 1. The range is symmetric;
        /// callers compare against both -limit and +limit.
        /// </summary>
        private static decimal GetMySqlDecimalStorageLimit(int precision, int scale)
        {
            var integralDigits = precision - scale;
            // 10^29 exceeds decimal.MaxValue (about 7.9×10^28), so at 29 or more integer digits
            // every decimal value fits and the loop below would overflow.
            if (integralDigits >= 29)
            {
                return decimal.MaxValue;
            }

            var integralLimit = decimal.One;
            for (var i = 0; i < integralDigits; i++)
            {
                integralLimit *= 10m;
            }

            var fractionalStep = decimal.One;
            for (var i = 0; i < scale; i++)
            {
                fractionalStep /= 10m;
            }

            return integralLimit - fractionalStep;
        }

        /// <summary>
        /// Embedded delimiters are doubled, for example a"b becomes "a""b". MySQL backticks are
        /// doubled the same way.
        /// </summary>
        private static string QuoteSqliteIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
        private static string QuoteMySqlIdentifier(string identifier) => "`" + identifier.Replace("`", "``") + "`";

        /// <summary>
        /// Adds nullable sync and audit columns that the copy relies on, in the type syntax of the
        /// engine given. Each addition is skipped when the table or column already exists, so the
        /// method can run on every migration. It finishes by running the AjustesNegocio creation
        /// SQL from DatabaseHelper.
        /// </summary>
        private static async Task EnsureMigrationCompatibilityColumnsAsync(IDbConnection destination)
        {
            var isMySql = destination is MySqlConnection;
            if (!isMySql && destination is not SQLiteConnection)
            {
                throw new NotSupportedException("Motor de base de datos no soportado para columnas de compatibilidad de migracion.");
            }

            // The same logical column gets an engine-specific type. SQLite keeps dates as TEXT and
            // accepts DECIMAL(5,2) as written, since it takes any declared type name.
            var text64 = isMySql ? "VARCHAR(64) NULL" : "TEXT NULL";
            var dateType = isMySql ? "DATETIME NULL" : "TEXT NULL";
            var intType = isMySql ? "INT NULL" : "INTEGER NULL";

            await EnsureColumnIfTableExistsAsync(destination, "Clientes", "OfflineSyncId", text64);
            await EnsureColumnIfTableExistsAsync(destination, "Clientes", "UpdatedAtUtc", dateType);
            await EnsureColumnIfTableExistsAsync(destination, "Clientes", "Email", isMySql ? "VARCHAR(255) NULL" : "TEXT NULL");
            await EnsureColumnIfTableExistsAsync(destination, "Ventas", "OfflineSyncId", text64);
            await EnsureColumnIfTableExistsAsync(destination, "Ventas", "UpdatedAtUtc", dateType);
            await EnsureColumnIfTableExistsAsync(destination, "CajaSesiones", "OfflineSyncId", text64);
            await EnsureColumnIfTableExistsAsync(destination, "CajaSesiones", "UpdatedAtUtc", dateType);
            await EnsureColumnIfTableExistsAsync(destination, "CajaMovimientos", "OfflineSyncId", text64);
            await EnsureColumnIfTableExistsAsync(destination, "CajaMovimientos", "UpdatedAtUtc", dateType);
            await EnsureColumnIfTableExistsAsync(destination, "MovimientosCuentaCorriente", "SucursalId", intType);
            await EnsureColumnIfTableExistsAsync(destination, "Productos", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL");
            await EnsureColumnIfTableExistsAsync(destination, "VentaItems", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL");
            // A default is required here because SQLite refuses to add a NOT NULL column without a
            // non-null default. Existing layout rows get SucursalId 1.
            await EnsureColumnIfTableExistsAsync(destination, "GridLayouts", "SucursalId", isMySql ? "INT NOT NULL DEFAULT 1" : "INTEGER NOT NULL DEFAULT 1");
            await destination.ExecuteAsync(DatabaseHelper.BuildCreateAjustesNegocioSql(isMySql));
        }

        /// <summary>
        /// Produces "yyyy-MM-dd HH:mm:ss" text for an AjustesNegocio timestamp. A DateTime is
        /// formatted without changing its Kind. Text is parsed as invariant: a value with an offset
        /// is converted to UTC, and one without is taken as already UTC. NULL, DBNull, blank or
        /// unparseable input gives null.
        /// </summary>
        private static string? NormalizeAjusteUtcText(object? value)
        {
            if (value is null or DBNull)
            {
                return null;
            }

            if (value is DateTime dt)
            {
                return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            var text = value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : null;
        }

        private static object BuildAjusteNegocioParameters(IDictionary<string, object?> row) => new
        {
            Clave = TruncateString(NormalizeOptionalString(GetValue(row, "Clave")), 100),
            Valor = TruncateString(NormalizeOptionalString(GetValue(row, "Valor")), 1000),
            ActualizadoUtc = NormalizeAjusteUtcText(GetValue(row, "ActualizadoUtc")),
            ActualizadoPor = TruncateString(NormalizeOptionalString(GetValue(row, "ActualizadoPor")), MaxVarcharIdx)
        };

        /// <summary>
        /// No-op when the table is missing or already has the column, which is checked
        /// case-insensitively. Table and column names are placed in the SQL unquoted, as given by
        /// the callers.
        /// </summary>
        private static async Task EnsureColumnIfTableExistsAsync(IDbConnection connection, string tableName, string columnName, string definition)
        {
            if (!await TableExistsAsync(connection, tableName))
            {
                return;
            }

            var columns = await GetColumnNamesAsync(connection, tableName);
            if (columns.Contains(columnName))
            {
                return;
            }

            await connection.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};");
        }

        /// <summary>
        /// Upserts branch Id 1 as the active principal branch. Re-running it restores that row's
        /// name, code and flags even if they were changed. The MySQL form is chosen for
        /// MySqlConnection and TransactionBoundConnection, and the SQLite form for
        /// SQLiteConnection.
        /// </summary>
        private static async Task InsertDefaultSucursalAsync(IDbConnection destination)
        {
            var defaultSucursal = new { Id = 1, Nombre = "Sucursal principal", Codigo = "principal" };
            string sql = destination switch
            {
                MySqlConnection or TransactionBoundConnection => @"
            INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal)
            VALUES (@Id, @Nombre, @Codigo, 1, 1)
            ON DUPLICATE KEY UPDATE
                Nombre = VALUES(Nombre),
                Codigo = VALUES(Codigo),
                Activa = VALUES(Activa),
                EsPrincipal = VALUES(EsPrincipal);",
                SQLiteConnection => @"
            INSERT INTO Sucursales (Id, Nombre, Codigo, Activa, EsPrincipal)
            VALUES (@Id, @Nombre, @Codigo, 1, 1)
            ON CONFLICT(Id) DO UPDATE SET
                Nombre = excluded.Nombre,
                Codigo = excluded.Codigo,
                Activa = excluded.Activa,
                EsPrincipal = excluded.EsPrincipal;",
                _ => throw new NotSupportedException("Motor de base de datos no soportado para Sucursales.")
            };

            await destination.ExecuteAsync(sql, defaultSucursal);
        }
    }
}
