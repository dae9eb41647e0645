using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers;

public static partial class DatabaseMigrator
{
    /// <summary>
    /// Widens each decimal column in the current schema whose precision is below 31 to DECIMAL(31,
    /// scale), keeping its scale and skipping the excluded names. Non-MySQL connections return at
    /// once. Example: Precio DECIMAL(18,2) NOT NULL DEFAULT 0.00 becomes MODIFY `Precio`
    /// DECIMAL(31,2) NOT NULL DEFAULT 0.00.
    /// </summary>
    public static async Task EnsureMySqlMoneyColumnsWideAsync(DbConnection connection)
    {
        if (connection is not MySqlConnection my)
            return;

        try
        {
            // A non-null result means the patch row exists, so the widening already ran and is
            // skipped. Null means there is no row yet.
            var appliedFlag = await my.ExecuteScalarAsync<int?>(
                "SELECT 1 FROM SchemaPatches WHERE Nombre = @Nombre LIMIT 1;",
                new { Nombre = "mysql_money_columns_wide_20260806" });
            if (appliedFlag.HasValue)
                return;
        }
        catch
        {
            // Reaching here means the lookup threw, which is taken as SchemaPatches being absent.
            // If creating the table also fails, the patch is abandoned before any ALTER runs.
            try
            {
                await my.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS SchemaPatches (
                        Nombre VARCHAR(191) NOT NULL PRIMARY KEY,
                        FechaAplicacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;");
            }
            catch
            {
                return;
            }
        }

        // DATABASE() limits the scan to the connection's current schema. Precision, scale and
        // default come back nullable.
        var candidatos = (await my.QueryAsync<MySqlMoneyColumnInfo>(@"
                SELECT TABLE_NAME AS TableName,
                       COLUMN_NAME AS ColumnName,
                       NUMERIC_PRECISION AS NumericPrecision,
                       NUMERIC_SCALE AS NumericScale,
                       IS_NULLABLE AS IsNullable,
                       COLUMN_DEFAULT AS ColumnDefault
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND DATA_TYPE = 'decimal';")).ToList();

        // An unknown precision counts as 0, so that column is widened. Grouping by table name,
        // case-insensitive, yields one ALTER per table carrying all of its MODIFY clauses.
        foreach (var tabla in candidatos
                     .Where(column =>
                         !IsExcludedMoneyColumn(column.ColumnName) &&
                         (column.NumericPrecision ?? 0) < 31)
                     .GroupBy(column => column.TableName, StringComparer.OrdinalIgnoreCase))
        {
            // A null scale falls back to 2. MODIFY replaces the whole column definition, so the
            // suffix restates nullability and default, or they would be lost.
            var modificaciones = tabla.Select(column =>
                $"MODIFY `{column.ColumnName}` DECIMAL(31,{column.NumericScale ?? 2}) {BuildDecimalModifySuffix(column)}");

            // Names come from INFORMATION_SCHEMA and are backquoted. An exception here propagates
            // and leaves the patch unrecorded. A later call therefore scans again, and tables
            // already widened no longer fall below 31.
            await my.ExecuteAsync($"ALTER TABLE `{tabla.Key}` {string.Join(", ", modificaciones)};");
        }

        try
        {
            // A failure to record is swallowed. The next call then repeats the scan, which finds
            // no column under precision 31 left to widen.
            await my.ExecuteAsync(
                "INSERT INTO SchemaPatches (Nombre) VALUES (@Nombre);",
                new { Nombre = "mysql_money_columns_wide_20260806" });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches on the column name alone, in any table, ignoring case. Cantidad and ToleranciaPeso
    /// of Productos get DECIMAL(18,3) from EnsureDecimalColumnsAsync instead.
    /// </summary>
    private static bool IsExcludedMoneyColumn(string columnName) =>
        string.Equals(columnName, "Cantidad", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(columnName, "ToleranciaPeso", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(columnName, "AlicuotaIva", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts every varchar column named MetodoPago in the current schema to nullable TEXT, one
    /// ALTER per column. It sits behind its own SchemaPatches name and uses the same guard and
    /// recording steps as the money widening.
    /// </summary>
    public static async Task EnsureMySqlMetodoPagoColumnsWideAsync(DbConnection connection)
    {
        if (connection is not MySqlConnection my)
            return;

        try
        {
            var appliedFlag = await my.ExecuteScalarAsync<int?>(
                "SELECT 1 FROM SchemaPatches WHERE Nombre = @Nombre LIMIT 1;",
                new { Nombre = "mysql_metodo_pago_wide_20260817" });
            if (appliedFlag.HasValue)
                return;
        }
        catch
        {
            try
            {
                await my.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS SchemaPatches (
                        Nombre VARCHAR(191) NOT NULL PRIMARY KEY,
                        FechaAplicacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;");
            }
            catch
            {
                return;
            }
        }

        // Only varchar columns match, so a column already converted to TEXT is not selected again
        // even if the patch row was never written.
        var candidatos = (await my.QueryAsync<MySqlColumnInfo>(@"
                SELECT TABLE_NAME AS TableName,
                       COLUMN_NAME AS ColumnName,
                       DATA_TYPE AS DataType
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND COLUMN_NAME = 'MetodoPago'
                  AND DATA_TYPE = 'varchar';")).ToList();

        foreach (var col in candidatos)
        {
            // The new definition is always TEXT NULL, whatever the old nullability or default
            // were.
            await my.ExecuteAsync($"ALTER TABLE `{col.TableName}` MODIFY `{col.ColumnName}` TEXT NULL;");
        }

        try
        {
            await my.ExecuteAsync(
                "INSERT INTO SchemaPatches (Nombre) VALUES (@Nombre);",
                new { Nombre = "mysql_metodo_pago_wide_20260817" });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the NULL or NOT NULL tail, plus an optional DEFAULT, for a MODIFY clause. IS_NULLABLE
    /// "YES" gives NULL. A default survives only when it parses as a decimal under invariant
    /// culture, so "0.00" gives "NOT NULL DEFAULT 0.00". A null, blank or non-numeric default is
    /// dropped, leaving just "NULL" or "NOT NULL".
    /// </summary>
    private static string BuildDecimalModifySuffix(MySqlMoneyColumnInfo column)
    {
        var nullable = string.Equals(column.IsNullable, "YES", StringComparison.OrdinalIgnoreCase);
        var defaultValue = string.IsNullOrWhiteSpace(column.ColumnDefault) ? null : column.ColumnDefault;
        var sameType = defaultValue != null && decimal.TryParse(defaultValue, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        var nullability = nullable ? "NULL" : "NOT NULL";
        // The raw default string, not the parsed value, is written into the DDL.
        var defaultClause = sameType ? " DEFAULT " + defaultValue : string.Empty;
        return $"{nullability}{defaultClause}";
    }

    /// <summary>
    /// On SQLite, rebuilds Productos when Cantidad or ToleranciaPeso is declared without REAL, runs
    /// the reference repair, then rebuilds VentaItems when its Cantidad is not REAL. On MySQL, sets
    /// Productos.Cantidad, Productos.ToleranciaPeso and VentaItems.Cantidad to DECIMAL(18,3) behind
    /// a patch flag. Any other connection type does nothing.
    /// </summary>
    public static async Task EnsureDecimalColumnsAsync(IDbConnection connection)
    {
        if (connection is SQLiteConnection sqlite)
        {
            // Rebuild Productos if Cantidad/ToleranciaPeso are not REAL
            var cols = await sqlite.QueryAsync<(string Name, string Type)>("PRAGMA table_info(Productos);");
            // True only when the column exists and its declared type lacks "REAL". When both
            // columns are absent, both flags are false and no rebuild happens.
            bool cantidadAsReal = cols.Any(c => c.Name.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) && !c.Type.Contains("REAL", StringComparison.OrdinalIgnoreCase));
            bool tolAsReal = cols.Any(c => c.Name.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase) && !c.Type.Contains("REAL", StringComparison.OrdinalIgnoreCase));
            // Whether these optional columns exist decides if the copy reads them or writes NULL,
            // since selecting an absent column would fail.
            bool hasStockMinimoOld = cols.Any(c => c.Name.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase));
            bool hasIvaGestionOld = cols.Any(c => c.Name.Equals("IvaGestionPorcentaje", StringComparison.OrdinalIgnoreCase));

            if (cantidadAsReal || tolAsReal)
            {
                var foreignKeysBefore = await sqlite.ExecuteScalarAsync<long>("PRAGMA foreign_keys;");
                var legacyAlterBefore = await sqlite.ExecuteScalarAsync<long>("PRAGMA legacy_alter_table;");
                // Turning foreign keys off and legacy_alter_table on keeps the rename from
                // rewriting other tables' references to point at Productos_old, and lets the old
                // table be dropped without enforcing constraints.
                await sqlite.ExecuteAsync("PRAGMA foreign_keys=OFF;");
                await sqlite.ExecuteAsync("PRAGMA legacy_alter_table=ON;");
                try
                {
                    await sqlite.ExecuteAsync("ALTER TABLE Productos RENAME TO Productos_old;");
                    // The new table declares Cantidad and ToleranciaPeso as REAL. Copying Id
                    // explicitly keeps every product's identifier unchanged.
                    await sqlite.ExecuteAsync(@"CREATE TABLE Productos (
                          Id INTEGER PRIMARY KEY AUTOINCREMENT,
                          Articulo TEXT,
                          Marca TEXT,
                          CodigoBarra TEXT,
                          Categoria TEXT,
                          Dato TEXT,
                          UnidadMedida TEXT,
                          Talle TEXT,
                          Color TEXT,
                          ImagenPath TEXT,
                          ImagenUrl TEXT,
                          Cantidad REAL NOT NULL,
                          StockMinimo DECIMAL(18,3) NULL,
                          IvaGestionPorcentaje DECIMAL(5,2) NULL,
                          VentaPorPeso INTEGER NOT NULL DEFAULT 0,
                          ToleranciaPeso REAL NULL,
                          AlicuotaIva DECIMAL(5,2) NOT NULL DEFAULT 21.0,
                          Precio DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioUnitario DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioVenta DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioVenta2 DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioVenta3 DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioVenta4 DECIMAL(18,2) NOT NULL DEFAULT 0,
                          PrecioVenta5 DECIMAL(18,2) NOT NULL DEFAULT 0,
                          FechaRegistro TEXT DEFAULT CURRENT_TIMESTAMP,
                          ProveedorPredeterminadoID INT NULL,
                          PadreID INT NULL);");

                    // Gives the literal "0", used as ToleranciaPeso for weighed products whose
                    // tolerance is null or not positive.
                    var negativeReal = decimal.Zero.ToString(CultureInfo.InvariantCulture);
                    var stockMinimoExpr = hasStockMinimoOld ? "CAST(StockMinimo AS REAL)" : "NULL";
                    var ivaGestionExpr = hasIvaGestionOld ? "CAST(IvaGestionPorcentaje AS REAL)" : "NULL";
                    // ImagenUrl is optional in the old table as well.
                    var imagenUrlExpr = cols.Any(c => c.Name.Equals("ImagenUrl", StringComparison.OrdinalIgnoreCase)) ? "ImagenUrl" : "NULL";
                    // Nulls are replaced with defaults: Articulo becomes '', and prices become 0.
                    // PrecioUnitario falls back to Precio, and PrecioVenta falls back to
                    // PrecioUnitario and then Precio. ToleranciaPeso is kept only when
                    // VentaPorPeso is 1: VentaPorPeso 1 with tolerance -5 gives 0, while
                    // VentaPorPeso 0 gives NULL.
                    await sqlite.ExecuteAsync($@"INSERT INTO Productos (
                          Id, Articulo, Marca, CodigoBarra, Categoria, Dato,
                          UnidadMedida, Talle, Color, ImagenPath, ImagenUrl, Cantidad,
                          StockMinimo,
                          IvaGestionPorcentaje,
                          VentaPorPeso, ToleranciaPeso, AlicuotaIva, Precio,
                          PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, FechaRegistro,
                          ProveedorPredeterminadoID, PadreID)
                        SELECT
                          Id,
                          COALESCE(Articulo, ''),
                          Marca,
                          CodigoBarra,
                          Categoria,
                          Dato,
                          UnidadMedida,
                          Talle,
                          Color,
                          ImagenPath,
                          {imagenUrlExpr},
                          CAST(Cantidad AS REAL),
                          {stockMinimoExpr},
                          {ivaGestionExpr},
                          COALESCE(VentaPorPeso, 0),
                          CASE
                               WHEN COALESCE(VentaPorPeso, 0) = 1 THEN
                                  CASE
                                      WHEN COALESCE(CAST(ToleranciaPeso AS REAL), 0) <= 0 THEN {negativeReal}
                                      ELSE CAST(ToleranciaPeso AS REAL)
                                  END
                              ELSE NULL
                          END,
                           COALESCE(AlicuotaIva, 21.0),
                          COALESCE(Precio, 0),
                          COALESCE(PrecioUnitario, COALESCE(Precio, 0)),
                          COALESCE(PrecioVenta, COALESCE(PrecioUnitario, COALESCE(Precio, 0))),
                          COALESCE(PrecioVenta2, 0),
                          COALESCE(PrecioVenta3, 0),
                          COALESCE(PrecioVenta4, 0),
                          COALESCE(PrecioVenta5, 0),
                          COALESCE(FechaRegistro, CURRENT_TIMESTAMP),
                          ProveedorPredeterminadoID,
                          PadreID
                        FROM Productos_old;");
                    // Reached only after the copy succeeds. On failure Productos_old remains, and
                    // the exception propagates after the finally block runs.
                    await sqlite.ExecuteAsync("DROP TABLE Productos_old;");
                }
                finally
                {
                    // Runs even when the rebuild fails, putting back legacy_alter_table and then
                    // foreign_keys to their saved values.
                    await sqlite.ExecuteAsync("PRAGMA legacy_alter_table=" + (legacyAlterBefore == 0 ? "OFF" : "ON") + ";");
                    await sqlite.ExecuteAsync("PRAGMA foreign_keys=" + (foreignKeysBefore == 0 ? "OFF" : "ON") + ";");
                }
            }


            // Runs on every SQLite call, whether or not Productos was rebuilt.
            await SqliteProductosOldReferenceRepair.EnsureClearedAsync(sqlite);

            // VentaItems: Cantidad to REAL if needed
            var colsItems = await sqlite.QueryAsync<(string Name, string Type)>("PRAGMA table_info(VentaItems);");
            if (colsItems.Any(c => c.Name.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) && !c.Type.Contains("REAL", StringComparison.OrdinalIgnoreCase)))
            {
                await sqlite.ExecuteAsync("ALTER TABLE VentaItems RENAME TO VentaItems_old;");
                await sqlite.ExecuteAsync(@"CREATE TABLE VentaItems (
                                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                  VentaId INT NOT NULL,
                                  ProductoId INT NULL,
                                  Articulo TEXT,
                                  Cantidad REAL NOT NULL,
                                  Importe DECIMAL(18,2) NOT NULL,
                                  ListaPrecioId INT NOT NULL DEFAULT 1,
                                  PrecioUnitarioVenta DECIMAL(18,6) NULL,
                                  CostoUnitarioAlVender DECIMAL(18,2) NOT NULL,
                                  AlicuotaIvaAplicada DECIMAL(5,2) NOT NULL,
                                  MontoIvaItem DECIMAL(18,2) NOT NULL,
                                  VentaPorPeso INT NOT NULL DEFAULT 0,
                                  UnidadMedida TEXT,
                                  Talle TEXT,
                                  Color TEXT);");
                // ListaPrecioId becomes 1 when the old column is absent or null.
                var hasLista = colsItems.Any(c => c.Name.Equals("ListaPrecioId", StringComparison.OrdinalIgnoreCase));
                var ventaItemListaPrecioExpr = hasLista ? "COALESCE(ListaPrecioId, 1)" : "1";
                // A missing or null PrecioUnitarioVenta is derived as Importe divided by Cantidad,
                // rounded to 6 places. For example, Importe 150 and Cantidad 2.5 give 60, and a
                // Cantidad of 0 gives NULL.
                var unitPriceExpr = colsItems.Any(c => c.Name.Equals("PrecioUnitarioVenta", StringComparison.OrdinalIgnoreCase))
                    ? "COALESCE(PrecioUnitarioVenta, CASE WHEN Cantidad <> 0 THEN ROUND(CAST(Importe AS REAL) / Cantidad, 6) ELSE NULL END)"
                    : "CASE WHEN Cantidad <> 0 THEN ROUND(CAST(Importe AS REAL) / Cantidad, 6) ELSE NULL END";
                // Ids are copied so existing sale items keep their identifiers.
                await sqlite.ExecuteAsync($@"INSERT INTO VentaItems
                        (Id, VentaId, ProductoId, Articulo, Cantidad, Importe, ListaPrecioId, PrecioUnitarioVenta,
                         CostoUnitarioAlVender, AlicuotaIvaAplicada, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color)
                        SELECT Id, VentaId, ProductoId, Articulo, Cantidad, Importe,
                               {ventaItemListaPrecioExpr},
                               {unitPriceExpr},
                               CostoUnitarioAlVender, AlicuotaIvaAplicada, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color
                        FROM VentaItems_old;");
                await sqlite.ExecuteAsync("DROP TABLE VentaItems_old;");
            }
        }
        else
        {
            // MySQL: Cantidad to DECIMAL(18,3)
            if (connection is MySqlConnection my)
            {
                var stepSw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Once this patch is recorded, returning here skips the checks on both tables.
                    var appliedFlag = await my.ExecuteScalarAsync<int?>(
                        "SELECT 1 FROM SchemaPatches WHERE Nombre = @Nombre LIMIT 1;",
                        new { Nombre = "mysql_decimal_columns_20250205" });
                    if (appliedFlag.HasValue)
                        return;
                }
                catch (Exception ex)
                {
                    _ = ex;
                    // If the lookup throws, SchemaPatches is created. Unlike the other patches, a
                    // failure at this step is ignored and the column changes still run.
                    try
                    {
                        await my.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS SchemaPatches (
                            Nombre VARCHAR(191) NOT NULL PRIMARY KEY,
                            FechaAplicacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;");
                    }
                    catch (Exception)
                    {
                    }
                }

                stepSw.Restart();
                // Reads type information for Productos.Cantidad and Productos.ToleranciaPeso in
                // the current schema.
                var colInfo = (await my.QueryAsync<MySqlColumnInfo>(@"
                    SELECT COLUMN_NAME AS ColumnName,
                           DATA_TYPE AS DataType,
                           NUMERIC_PRECISION AS NumericPrecision,
                           NUMERIC_SCALE AS NumericScale
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND TABLE_NAME = @Table
                      AND COLUMN_NAME IN ('Cantidad','ToleranciaPeso');", new { Table = "Productos" })).ToList();

                // The ALTER runs when NeedsDecimal returns false for either column. It then always
                // restates both columns together: Cantidad as NOT NULL, and ToleranciaPeso as
                // nullable with a NULL default.
                if (!NeedsDecimal(colInfo, "Cantidad", 18, 3) ||
                    !NeedsDecimal(colInfo, "ToleranciaPeso", 18, 3))
                {
                    await my.ExecuteAsync(@"ALTER TABLE Productos
                                    MODIFY Cantidad DECIMAL(18,3) NOT NULL,
                                    MODIFY ToleranciaPeso DECIMAL(18,3) NULL DEFAULT NULL;");
                }

                stepSw.Restart();
                var colInfoV = (await my.QueryAsync<MySqlColumnInfo>(@"
                    SELECT COLUMN_NAME AS ColumnName,
                           DATA_TYPE AS DataType,
                           NUMERIC_PRECISION AS NumericPrecision,
                           NUMERIC_SCALE AS NumericScale
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND TABLE_NAME = @Table
                      AND COLUMN_NAME IN ('Cantidad','ToleranciaPeso');", new { Table = "VentaItems" })).ToList();

                // Only Cantidad is tested for VentaItems, even though ToleranciaPeso is also
                // queried.
                if (!NeedsDecimal(colInfoV, "Cantidad", 18, 3))
                {
                    await my.ExecuteAsync(@"ALTER TABLE VentaItems
                                    MODIFY Cantidad DECIMAL(18,3) NOT NULL;");
                }

                try
                {
                    // A failure to record is ignored, so the checks and any ALTER repeat on the
                    // next call.
                    await my.ExecuteAsync(
                        "INSERT INTO SchemaPatches (Nombre) VALUES (@Nombre);",
                        new { Nombre = "mysql_decimal_columns_20250205" });
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
