/*
 * Holds the plan-limit diagnostics, the copying of a product's image to the other products in its
 * barcode family, and several read queries for suppliers, products and sales. The plan-limit
 * snapshot is read only on MySQL, inside the caller's connection and transaction, and is turned
 * into a warning message and a key/value map of extras. The image sync also runs on the caller's
 * transaction, after the product's own row has been saved, and touches only the family Ids found
 * for that product. The read queries follow one pattern: an optional branch-scoping clause and its
 * parameter are added together, then the SQL goes through QueryReadAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Builds a diagnostic picture of the plan: configured limits from TenantLimits row 1,
        /// recorded counters from TenantUsage row 1, live counts from Productos, and the current
        /// schema name. Returns null on any engine other than MySQL and on any failure, so callers
        /// must treat null as "no diagnostics available".
        /// </summary>
        private async Task<PlanLimitSnapshot?> GetPlanLimitSnapshotAsync(
            DbConnection connection,
            DbTransaction transaction,
            CancellationToken cancellationToken)
        {
            // Solo aplica a MySQL.
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Every limit is a nullable int, so a missing TenantLimits row yields a default
                // tuple and every limit reads as unset.
                var limits = await connection.QueryFirstOrDefaultAsync<(int? MaxProducts, int? MaxImages, int? MaxConnections, int? MaxDbSizeMb)>(
                    new CommandDefinition(
                        "SELECT MaxProducts, MaxImages, MaxConnections, MaxDbSizeMb FROM TenantLimits WHERE Id = 1;",
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                // These counters are non-nullable, so a missing TenantUsage row yields 0 and 0
                // rather than null.
                var usage = await connection.QueryFirstOrDefaultAsync<(int ProductCount, int ImageCount)>(
                    new CommandDefinition(
                        "SELECT ProductCount, ImageCount FROM TenantUsage WHERE Id = 1;",
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                // The live count is taken separately from the stored counter so both can be
                // reported side by side.
                int actualProducts = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        "SELECT COUNT(*) FROM Productos;",
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                // A product counts once if either its URL or its path is non-blank after trimming.
                // A row with both set still adds 1.
                int actualImages = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(@"SELECT COUNT(*) FROM Productos
                                                WHERE ((ImagenUrl IS NOT NULL AND LENGTH(TRIM(ImagenUrl)) > 0)
                                                       OR (ImagenPath IS NOT NULL AND LENGTH(TRIM(ImagenPath)) > 0));",
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                // DATABASE() returns the schema this connection is using; it ends up under the
                // "Db" key in the extras.
                string dbName = await connection.ExecuteScalarAsync<string>(
                    new CommandDefinition(
                        "SELECT DATABASE();",
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                return new PlanLimitSnapshot(
                    limits.MaxProducts,
                    limits.MaxImages,
                    limits.MaxConnections,
                    limits.MaxDbSizeMb,
                    actualProducts,
                    actualImages,
                    usage.ProductCount,
                    usage.ImageCount,
                    dbName);
            }
            catch (Exception ex)
            {
                // The catch also takes cancellation and SQL errors. The message is logged as a
                // warning and the caller receives null instead of an exception.
                AppLog.Advertencia("Stock", "LimitePlan", $"No se pudo obtener diagnóstico de límites: {ex.Message}");

                return null;
            }
        }

        /// <summary>
        /// Formats the limit warning. A null or non-positive max shows as "N/D". Example: label
        /// "productos", actual 1500, max 1000 gives "Límite de productos alcanzado. Plan: 1,000 |
        /// Actual: 1,500." The group separator follows the current culture.
        /// </summary>
        private static string BuildPlanLimitMessage(string label, int actual, int? max)
        {
            string planText = max.HasValue && max.Value > 0 ? max.Value.ToString("N0") : "N/D";
            return $"Límite de {label} alcanzado. Plan: {planText} | Actual: {actual:N0}.";
        }

        /// <summary>
        /// Unset limits and usage counters become null values under their keys, while the two live
        /// counts are always filled. Example: MaxImages null and ActualImages 12 give "MaxImagenes"
        /// = null and "ImagenesActuales" = "12".
        /// </summary>
        private static Dictionary<string, string> BuildPlanLimitExtras(PlanLimitSnapshot snapshot)
        {
            return new Dictionary<string, string>
            {
                ["Db"] = snapshot.DatabaseName,
                ["MaxProductos"] = snapshot.MaxProducts?.ToString(),
                ["MaxImagenes"] = snapshot.MaxImages?.ToString(),
                ["MaxConexiones"] = snapshot.MaxConnections?.ToString(),
                ["MaxDbSizeMb"] = snapshot.MaxDbSizeMb?.ToString(),
                ["ProductosActuales"] = snapshot.ActualProducts.ToString(),
                ["ImagenesActuales"] = snapshot.ActualImages.ToString(),
                ["ProductosUsage"] = snapshot.UsageProducts?.ToString(),
                ["ImagenesUsage"] = snapshot.UsageImages?.ToString()
            };
        }

        /// <summary>
        /// Copies the saved product's image file name and URL to the other rows of its barcode
        /// family, in two independent steps: file first, then URL and key. Each step runs when the
        /// previous and new values differ. If they are equal but some family row still holds a
        /// different value, the step runs anyway, so lagging rows get repaired. In apparel mode,
        /// both steps can be narrowed to rows with the same size and color.
        /// </summary>
        private async Task SyncSharedImageAsync(
            DbConnection connection,
            DbTransaction transaction,
            Producto producto,
            string newImageFile,
            string? previousImageFile,
            string newImageUrl,
            string previousImageUrl,
            string newImageKey,
            string previousImageKey,
            CancellationToken cancellationToken,
            bool isFamilyParent = false,
            SharedBarcodeTrace? trace = null)
        {
            // Without a barcode there is no family to share with.
            if (string.IsNullOrWhiteSpace(producto.CodigoBarra))
            {
                return;
            }

            // Every query below compares against this trimmed barcode.
            string codigo = producto.CodigoBarra.Trim();
            // The family is looked up in every branch; the product itself is left out of the
            // Ids because its own image was already written by the save.
            var familyIds = await GetSameFamilySharedCodeIdsAsync(
                connection,
                transaction,
                producto,
                codigo,
                scopeBySucursal: false,
                sucursalId: producto.SucursalId,
                cancellationToken,
                isFamilyParent: isFamilyParent);

            // An empty family means no other row shares the image, so neither step runs.
            if (familyIds.Count == 0)
            {
                return;
            }

            string talle = (producto.Talle ?? string.Empty).Trim();
            string color = (producto.Color ?? string.Empty).Trim();
            // Only the file name is kept. For example, "C:\img\a.jpg" becomes "a.jpg", so family
            // rows store the bare name and a folder change alone does not count as a change.
            string? normalizedNew = string.IsNullOrWhiteSpace(newImageFile) ? null : Path.GetFileName(newImageFile.Trim());
            string? normalizedPrev = string.IsNullOrWhiteSpace(previousImageFile) ? null : Path.GetFileName(previousImageFile.Trim());
            // URLs are only trimmed, not reduced, so any difference in the full text counts.
            string? normalizedUrlNew = string.IsNullOrWhiteSpace(newImageUrl) ? null : newImageUrl.Trim();
            string? normalizedUrlPrev = string.IsNullOrWhiteSpace(previousImageUrl) ? null : previousImageUrl.Trim();
            // Only the new key matters; it is written solely when a new URL is being written.
            string? normalizedKeyNew = string.IsNullOrWhiteSpace(newImageKey) ? null : newImageKey.Trim();

            // Decides whether updates are limited to rows with the same Talle and Color as this
            // product.
            bool hasTalleColor = !string.IsNullOrWhiteSpace(talle) || !string.IsNullOrWhiteSpace(color);
            bool enforceTalleColor = false;

            // Outside apparel mode the whole family is updated. Inside it, a product with a size
            // or color narrows to its own combination. A product with neither narrows only if some
            // family row has a size or color.
            if (Settings.Default.ModoIndumentaria)
            {
                if (hasTalleColor)
                {
                    enforceTalleColor = true;
                }
                else
                {
                    // When this product has blank size and color but others do not, the narrowed
                    // filter matches only family rows whose Talle and Color are both blank.
                    // Example: family rows "M/Rojo" and "" get only the "" row updated.
                    int sharedTalleColorCount = await connection.ExecuteScalarAsync<int>(
                        new CommandDefinition(@"SELECT COUNT(1)
                                                FROM Productos
                                                WHERE CodigoBarra = @CodigoBarra
                                                  AND Id IN @FamilyIds
                                                  AND (COALESCE(Talle,'') <> '' OR COALESCE(Color,'') <> '')",
                            new { CodigoBarra = codigo, FamilyIds = familyIds },
                            transaction: transaction,
                            cancellationToken: cancellationToken));
                    enforceTalleColor = sharedTalleColorCount > 0;
                }
            }

            // The comparison is case-insensitive and treats null as empty, so "A.JPG" to "a.jpg"
            // counts as unchanged.
            bool shouldSyncImagen = !string.Equals(normalizedPrev ?? string.Empty, normalizedNew ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            // The repair check runs only when a file exists. An unchanged empty file never clears
            // family rows here.
            if (!shouldSyncImagen && !string.IsNullOrWhiteSpace(normalizedNew))
            {
                var checkParams = new DynamicParameters();
                checkParams.Add("CodigoBarra", codigo, DbType.String);
                checkParams.Add("FamilyIds", familyIds);
                checkParams.Add("ImagenPath", normalizedNew, DbType.String);

                string checkSql;
                if (enforceTalleColor)
                {
                    checkParams.Add("Talle", talle, DbType.String);
                    checkParams.Add("Color", color, DbType.String);
                    checkSql = @"
                        SELECT COUNT(1)
                        FROM Productos
                        WHERE CodigoBarra = @CodigoBarra
                          AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                          AND COALESCE(Color,'') = COALESCE(@Color,'')
                          AND Id IN @FamilyIds
                          AND COALESCE(ImagenPath,'') <> @ImagenPath";
                }
                else
                {
                    checkSql = @"
                        SELECT COUNT(1)
                        FROM Productos
                        WHERE CodigoBarra = @CodigoBarra
                          AND Id IN @FamilyIds
                          AND COALESCE(ImagenPath,'') <> @ImagenPath";
                }

                // Counts family rows, under the same size/color filter as the update, whose
                // ImagenPath differs from the new name.
                int pendingImageRows = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        checkSql,
                        checkParams,
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                // Any lagging row turns the step on. For example, 2 rows still holding an old name
                // force the update.
                shouldSyncImagen = pendingImageRows > 0;
            }

            // Nothing to copy: no file change and no URL before or after, so the URL step has nothing to do.
            if (!shouldSyncImagen && normalizedUrlNew is null && normalizedUrlPrev is null)
            {
                return;
            }

            // normalizedNew is null when the file was removed, so the update then sets ImagenPath
            // to NULL on the matched family rows.
            if (shouldSyncImagen)
            {
                var parameters = new DynamicParameters();
                parameters.Add("ImagenPath", normalizedNew, DbType.String);
                parameters.Add("CodigoBarra", codigo, DbType.String);
                parameters.Add("FamilyIds", familyIds);

                string updateSql;
                if (enforceTalleColor)
                {
                    // Solo talle/color con mismo codBarra
                    parameters.Add("Talle", talle, DbType.String);
                    parameters.Add("Color", color, DbType.String);
                    updateSql = @"
                    UPDATE Productos
                    SET ImagenPath = @ImagenPath
                    WHERE CodigoBarra = @CodigoBarra
                      AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                      AND COALESCE(Color,'') = COALESCE(@Color,'')
                      AND Id IN @FamilyIds";
                }
                else
                {
                    // Código de barra igual (sin importar talle/color)
                    updateSql = @"
                    UPDATE Productos
                    SET ImagenPath = @ImagenPath
                    WHERE CodigoBarra = @CodigoBarra
                      AND Id IN @FamilyIds";
                }

                // The trace reads the rows with the same filter and the same parameters as the
                // update, so it captures exactly the rows about to change. It must run before
                // ExecuteAsync to see the old values.
                if (trace is not null)
                {
                    var selectSql =
                        "SELECT Id, Articulo, Marca, Categoria, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ImagenPath, CASE WHEN COALESCE(ImagenUrl, '') <> '' THEN 1 ELSE 0 END AS TieneImagenUrl FROM Productos WHERE CodigoBarra = @CodigoBarra AND Id IN @FamilyIds"
                        + (enforceTalleColor ? " AND COALESCE(Talle,'') = COALESCE(@Talle,'') AND COALESCE(Color,'') = COALESCE(@Color,'')" : string.Empty)
                        + " ORDER BY Id";
                    await trace.CaptureBeforeAsync(connection, transaction, selectSql, parameters, cancellationToken);
                    // Passes an empty Id array and whether the file is being cleared (new name
                    // null).
                    trace.MarkImagen(Array.Empty<int>(), normalizedNew is null);
                }

                // Runs inside the caller's transaction, so a later rollback also undoes this copy.
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        updateSql,
                        parameters,
                        transaction: transaction,
                        cancellationToken: cancellationToken));
            }

            // Same change test as for the file, now on the URL; it runs whether or not the file
            // step copied anything.
            bool shouldSyncImagenUrl = !string.Equals(normalizedUrlPrev ?? string.Empty, normalizedUrlNew ?? string.Empty, StringComparison.OrdinalIgnoreCase);

            // Repair check for the URL, mirroring the file check: with an unchanged, non-blank
            // URL, it finds family rows whose ImagenUrl differs.
            if (!shouldSyncImagenUrl && !string.IsNullOrWhiteSpace(normalizedUrlNew))
            {
                var checkParams = new DynamicParameters();
                checkParams.Add("CodigoBarra", codigo, DbType.String);
                checkParams.Add("FamilyIds", familyIds);
                checkParams.Add("ImagenUrl", normalizedUrlNew, DbType.String);

                string checkSql;
                if (enforceTalleColor)
                {
                    checkParams.Add("Talle", talle, DbType.String);
                    checkParams.Add("Color", color, DbType.String);
                    checkSql = @"
                        SELECT COUNT(1)
                        FROM Productos
                        WHERE CodigoBarra = @CodigoBarra
                          AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                          AND COALESCE(Color,'') = COALESCE(@Color,'')
                          AND Id IN @FamilyIds
                          AND COALESCE(ImagenUrl,'') <> @ImagenUrl";
                }
                else
                {
                    checkSql = @"
                        SELECT COUNT(1)
                        FROM Productos
                        WHERE CodigoBarra = @CodigoBarra
                          AND Id IN @FamilyIds
                          AND COALESCE(ImagenUrl,'') <> @ImagenUrl";
                }

                int pendingUrlRows = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        checkSql,
                        checkParams,
                        transaction: transaction,
                        cancellationToken: cancellationToken));

                shouldSyncImagenUrl = pendingUrlRows > 0;
            }

            // With no URL change and no lagging rows the method ends here, even if the file step
            // already ran.
            if (!shouldSyncImagenUrl)
            {
                return;
            }
            // One parameter set serves all URL update variants. ImagenKey is only referenced by
            // the variant that writes it.
            var updateParams = new DynamicParameters();
            updateParams.Add("ImagenUrl", normalizedUrlNew, DbType.String);
            updateParams.Add("ImagenKey", normalizedKeyNew, DbType.String);
            updateParams.Add("CodigoBarra", codigo, DbType.String);
            updateParams.Add("FamilyIds", familyIds);

            // Narrowed URL update by size and color. It returns afterwards so the family-wide
            // update below never also runs.
            if (enforceTalleColor)
            {
                updateParams.Add("Talle", talle, DbType.String);
                updateParams.Add("Color", color, DbType.String);

                string sharedTalleColorSql;
                // A removed URL clears both ImagenUrl and ImagenKey on the matched rows.
                if (normalizedUrlNew is null)
                {
                    sharedTalleColorSql = @"
                    UPDATE Productos
                    SET ImagenUrl = NULL, ImagenKey = NULL
                    WHERE CodigoBarra = @CodigoBarra
                      AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                      AND COALESCE(Color,'') = COALESCE(@Color,'')
                      AND Id IN @FamilyIds";
                }
                else
                {
                    // A new URL without a key leaves each row's existing ImagenKey untouched. With
                    // a key, both columns are overwritten.
                    sharedTalleColorSql = normalizedKeyNew is null
                        ? @"
                    UPDATE Productos
                    SET ImagenUrl = @ImagenUrl
                    WHERE CodigoBarra = @CodigoBarra
                      AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                      AND COALESCE(Color,'') = COALESCE(@Color,'')
                      AND Id IN @FamilyIds"
                        : @"
                    UPDATE Productos
                    SET ImagenUrl = @ImagenUrl, ImagenKey = @ImagenKey
                    WHERE CodigoBarra = @CodigoBarra
                      AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                      AND COALESCE(Color,'') = COALESCE(@Color,'')
                      AND Id IN @FamilyIds";
                }

                await connection.ExecuteAsync(
                    new CommandDefinition(
                        sharedTalleColorSql,
                        updateParams,
                        transaction: transaction,
                        cancellationToken: cancellationToken));
                // Stops here so the family-wide update that follows applies only when no
                // size/color narrowing is in force.
                return;
            }

            // Family-wide version of the same three cases: clear both columns, set only the URL,
            // or set the URL and the key.
            string updateUrlSql;
            if (normalizedUrlNew is null)
            {
                updateUrlSql = @"
                    UPDATE Productos
                    SET ImagenUrl = NULL, ImagenKey = NULL
                    WHERE CodigoBarra = @CodigoBarra
                      AND Id IN @FamilyIds";
            }
            else
            {
                updateUrlSql = normalizedKeyNew is null
                    ? @"
                    UPDATE Productos
                    SET ImagenUrl = @ImagenUrl
                    WHERE CodigoBarra = @CodigoBarra
                      AND Id IN @FamilyIds"
                    : @"
                    UPDATE Productos
                    SET ImagenUrl = @ImagenUrl, ImagenKey = @ImagenKey
                    WHERE CodigoBarra = @CodigoBarra
                      AND Id IN @FamilyIds";
            }

            await connection.ExecuteAsync(
                new CommandDefinition(
                    updateUrlSql,
                    updateParams,
                    transaction: transaction,
                    cancellationToken: cancellationToken));
        }


        /// <summary>
        /// Finds a supplier by name without regard to case, because LOWER is applied to both sides.
        /// Returns null when nothing matches. With duplicate names, LIMIT 1 without ORDER BY
        /// returns one of them with no defined choice.
        /// </summary>
        public async Task<Proveedor> GetProveedorPorNombreAsync(string nombre, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Nombre", nombre, DbType.String);

            string sucursalClause = string.Empty;
            // The scope clause and its parameter are added only together, under the same
            // condition. Adding one without the other would break the query.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = $" AND {BuildOperationalSucursalScopeClause("p", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            // Suppliers with no SucursalId are joined to the default branch, so SucursalCodigo is
            // filled for them too. The LEFT JOIN keeps suppliers whose branch row is missing.
            string sql = $@"SELECT p.*, s.Codigo AS SucursalCodigo
                            FROM Proveedores p
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(p.SucursalId, {SucursalContextHelper.DefaultSucursalId})
                            WHERE LOWER(p.Nombre) = LOWER(@Nombre){sucursalClause}
                            LIMIT 1";
            var rows = await QueryReadAsync<Proveedor>(sql, parameters, cancellationToken, nameof(GetProveedorPorNombreAsync));
            return rows.FirstOrDefault();
        }



        /// <summary>
        /// Lists products whose default supplier is the given Id, ordered by article name. The
        /// explicit column list means any Producto property not selected keeps its default value.
        /// </summary>
        public async Task<List<Producto>> GetProductosPorProveedorIdAsync(int proveedorId, CancellationToken cancellationToken = default)
        {
            // On SQLite, Cantidad and ToleranciaPeso are cast to REAL so values stored as integers
            // still come back as decimals. The aliases keep the original names for mapping.
            string cantidadSql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(Cantidad AS REAL) AS Cantidad"
                : "Cantidad";
            string toleranciaSql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(ToleranciaPeso AS REAL) AS ToleranciaPeso"
                : "ToleranciaPeso";

            var parameters = new DynamicParameters();
            parameters.Add("ProveedorId", proveedorId, DbType.Int32);

            string sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = $" AND {BuildOperationalSucursalScopeClause("p", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            string sql = $@"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida,
                                    Talle, Color, ImagenPath, ImagenUrl, {cantidadSql}, StockMinimo, Precio, PrecioUnitario,
                                    PrecioVenta, VentaPorPeso, {toleranciaSql}, FechaRegistro,
                                    ProveedorPredeterminadoID, PadreID
                             FROM Productos p
                             WHERE p.ProveedorPredeterminadoID = @ProveedorId{sucursalClause}
                             ORDER BY p.Articulo";

            return await QueryReadAsync<Producto>(sql, parameters, cancellationToken, nameof(GetProductosPorProveedorIdAsync));
        }

        /// <summary>
        /// Finds the default supplier of one product. Branch scoping here applies to the product
        /// (alias prod), not to the supplier. A product without a default supplier gives no row, so
        /// null is returned.
        /// </summary>
        public async Task<Proveedor> GetProveedorPorProductoIdAsync(int productoId, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("ProductoId", productoId, DbType.Int32);

            string sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = $" AND {BuildOperationalSucursalScopeClause("prod", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            string sql = $@"SELECT p.*, s.Codigo AS SucursalCodigo
                            FROM Proveedores p
                            JOIN Productos prod ON p.Id = prod.ProveedorPredeterminadoID
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(p.SucursalId, {SucursalContextHelper.DefaultSucursalId})
                            WHERE prod.Id = @ProductoId{sucursalClause}";
            var rows = await QueryReadAsync<Proveedor>(sql, parameters, cancellationToken, nameof(GetProveedorPorProductoIdAsync));
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Lists article/brand pairs whose total Cantidad across all matching rows is zero or less,
        /// with no branch scoping. Grouping ignores case and treats a null brand as empty. Example:
        /// "Remera"/"ACME" with 0 and "remera"/"acme" with -2 sum to -2 and give one entry. MIN
        /// picks one spelling, and NULLIF turns an empty brand back into null.
        /// </summary>
        public async Task<List<(string Articulo, string? Marca)>> GetProductosAgotadosAgrupadosAsync(CancellationToken cancellationToken = default)
        {
            const string sql = @"
                SELECT
                  MIN(Articulo)  AS Articulo,
                  NULLIF(MIN(COALESCE(Marca, '')), '') AS Marca
                FROM Productos
                GROUP BY LOWER(Articulo), LOWER(COALESCE(Marca, ''))
                HAVING SUM(Cantidad) <= 0;
            ";

            return await QueryReadAsync<(string Articulo, string? Marca)>(sql, null, cancellationToken, nameof(GetProductosAgotadosAgrupadosAsync));
        }


        /// <summary>
        /// Returns the Id of a sale by its internal number, or null for a blank number (no query is
        /// sent) or for no match. The number is trimmed before comparing.
        /// </summary>
        public async Task<long?> GetVentaIdPorNumeroInternoAsync(string numeroInterno, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(numeroInterno)) return null;

            var parameters = new DynamicParameters();
            parameters.Add("NumeroInterno", numeroInterno.Trim(), DbType.String);

            string sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            string sql = @"SELECT v.Id
                            FROM Ventas v
                            WHERE v.NumeroInterno = @NumeroInterno" + sucursalClause + @"
                            LIMIT 1";
            var rows = await QueryReadAsync<long>(sql, parameters, cancellationToken, nameof(GetVentaIdPorNumeroInternoAsync));
            return rows.Count != 0 ? rows[0] : null;
        }

        /// <summary>
        /// Ventas (id + fecha + numero) cuya FechaHora cae dentro del rango, ordenadas
        /// por fecha descendente. Permite consultar por rango de fechas (ej. todo el dia).
        /// </summary>
        public async Task<List<(long Id, string FechaHora, string? NumeroInterno)>> GetVentasIdPorRangoAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            (fechaDesde, fechaHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);

            // Both bounds are passed as text in yyyy-MM-dd HH:mm:ss form, whose character order
            // follows time order. BETWEEN includes both ends.
            var parameters = new DynamicParameters();
            parameters.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            parameters.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);

            string sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            // The newest sales come first. The optional branch clause is appended before ORDER BY
            // so it stays part of the WHERE.
            string sql = @"SELECT v.Id, v.FechaHora, v.NumeroInterno
                            FROM Ventas v
                            WHERE v.FechaHora BETWEEN @Desde AND @Hasta" + sucursalClause + @"
                            ORDER BY v.FechaHora DESC";
            return await QueryReadAsync<(long Id, string FechaHora, string? NumeroInterno)>(sql, parameters, cancellationToken, nameof(GetVentasIdPorRangoAsync));
        }

    }
}
