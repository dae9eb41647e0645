/*
 * Persists sale line items and keeps products that share a barcode in step, all through
 * DbConnection and Dapper, and runs on SQLite as well as MySQL. Sale items go in as one multi-row
 * INSERT when there are 2 to 80 of them, or one row at a time otherwise. When an insert fails
 * because a product id no longer exists, the items are retried one by one and any failing row is
 * saved with a null ProductoId. Price sync copies the edited product's five sale prices, and
 * sometimes its descriptive fields, to sibling rows found by barcode. Every write here uses the
 * transaction the caller passes in.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// For SQLite connections only, runs SqliteProductosOldReferenceRepair and logs each object
        /// it dropped and whether it rebuilt VentaItems; other providers return at once.
        /// </summary>
        private static async Task EnsureSqliteProductosOldReferencesClearedAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            // The repair targets the SQLite schema, so MySQL connections skip it.
            if (!IsSqliteConnection(connection))
            {
                return;
            }

            try
            {
                // The result reports the dropped objects, whether VentaItems was rebuilt, the
                // temporary table name and the count of orphan ProductoId references.
                var repair = await SqliteProductosOldReferenceRepair.EnsureClearedAsync(connection, cancellationToken);
                foreach (var droppedObject in repair.DroppedObjects)
                {
                    AppLog.Info("SQLite", "RepararReferenciasProductosOld",
                        "Se elimino un objeto SQLite residual que referenciaba Productos_old.",
                        "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Tipo"] = droppedObject.Type,
                            ["Nombre"] = droppedObject.Name
                        });
                }

                // This log line is written only when VentaItems was actually rebuilt; dropped
                // objects are logged separately above.
                if (repair.RebuiltVentaItems)
                {
                    AppLog.Info("SQLite", "RepararFkVentaItemsProductosOld",
                        "Se reparo VentaItems porque su clave foranea de ProductoId apuntaba a Productos_old.",
                        "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["TablaTemporal"] = repair.TempTable,
                            ["ProductoRefsHuerfanas"] = repair.OrphanProductoRefs.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("SQLite", "RepararReferenciasProductosOld",
                    "No se pudo asegurar que el schema SQLite no referencie Productos_old.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                // The warning is logged first, then the exception is rethrown so the caller still
                // sees the repair fail.
                throw;
            }
        }

        #region VentaItems
        /// <summary>
        /// Inserts every item of one sale inside the caller's transaction; an empty sequence writes
        /// nothing. A non-positive item SucursalId is replaced by fallbackSucursalId.
        /// </summary>
        private async Task InsertVentaItemsInternalAsync(
            DbConnection connection,
            DbTransaction transaction,
            long ventaId,
            int fallbackSucursalId,
            IEnumerable<VentaItemInsertRequest> items,
            CancellationToken cancellationToken)
        {
            // The sequence is materialized once so it is not enumerated again by the count check,
            // the validation and the inserts.
            var itemList = items.ToList();
            if (itemList.Count == 0)
            {
                return;
            }

            // In the Uruguay region every item's IvaGestionPorcentaje is validated before any row
            // is written, so one invalid item stops the whole sale before an insert runs.
            if (Helpers.BusinessRegion.IsUruguay)
            {
                foreach (var item in itemList)
                {
                    Helpers.IvaGestionUyPolicy.Validate(item.IvaGestionPorcentaje);
                }
            }

            // A single item, or more than 80, skips the batch path. The cap limits the statement
            // to 80 × 19 = 1520 named parameters.
            if (itemList.Count > 1 && itemList.Count <= 80)
            {
                try
                {
                    // On success the batch path returns here and the per-item loop below is not
                    // reached.
                    await InsertVentaItemsMultiRowAsync(
                        connection,
                        transaction,
                        ventaId,
                        fallbackSucursalId,
                        itemList,
                        cancellationToken);
                    return;
                }
                catch (Exception batchEx) when (itemList.Any(i => i.ProductoId > 0) && IsVentaItemProductoForeignKeyViolation(batchEx))
                {
                    // The batch is retried item by item only when some item has a positive
                    // ProductoId and the error is a product foreign-key violation; any other error
                    // propagates.
                    AppLog.Advertencia("Ventas", "InsertVentaItemsBatchFallback",
                        "El insert por lote de items fallo por FK de producto; se reintenta item por item con fallback sin ProductoId.",
                        "FALLBACK",
                        extra: new Dictionary<string, string>
                        {
                            ["VentaId"] = ventaId.ToString(CultureInfo.InvariantCulture),
                            ["Items"] = itemList.Count.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }

            // This loop runs for single items, lists over 80, and batches that failed on the
            // product foreign key.
            foreach (var item in itemList)
            {
                // A ProductoId of zero or less means no linked product and is stored as NULL.
                object? prodIdParam = item.ProductoId > 0 ? item.ProductoId : (object?)null;

                try
                {
                    // Uses the same 19 columns as the multi-row insert, with parameters built by
                    // BuildVentaItemInsertParameters.
                    await connection.ExecuteAsync(
                        new CommandDefinition(@"
                  INSERT INTO VentaItems
                     (VentaId, ProductoId, SucursalId, Articulo, CodigoBarra, Cantidad, Importe, CostoUnitarioAlVender,
                     AlicuotaIvaAplicada, IvaGestionPorcentaje, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color,
                     VarianteAtributo1Nombre, VarianteAtributo2Nombre, ListaPrecioId, PrecioUnitarioVenta)
                  VALUES
                     (@VentaId, @ProductoId, @SucursalId, @Articulo, @CodigoBarra, @Cantidad, @Importe, @CostoUnitarioAlVender,
                      @AlicuotaIvaAplicada, @IvaGestionPorcentaje, @MontoIvaItem, @VentaPorPeso, @UnidadMedida, @Talle, @Color,
                      @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ListaPrecioId, @PrecioUnitarioVenta);
                  ", BuildVentaItemInsertParameters(item, prodIdParam, ventaId, fallbackSucursalId), transaction, cancellationToken: cancellationToken));
                }
                catch (Exception ex) when (prodIdParam != null && IsVentaItemProductoForeignKeyViolation(ex))
                {
                    // El item puede venir marcado con un Id de producto que ya no existe en Productos.
                    // En vez de abortar toda la venta, persistimos el item sin referencia al producto.
                    AppLog.Advertencia("Ventas", "InsertVentaItem",
                        "El producto referenciado por el item de venta no existe; se guarda el item sin ProductoId para evitar fallo de FK.",
                        "FALLBACK",
                        extra: new Dictionary<string, string>
                        {
                            ["VentaId"] = ventaId.ToString(CultureInfo.InvariantCulture),
                            ["ProductoId"] = item.ProductoId.ToString(CultureInfo.InvariantCulture),
                            ["Articulo"] = item.Articulo
                        });

                    // The retry passes null as ProductoId so the row no longer references
                    // Productos; if this insert fails too, the exception propagates.
                    await connection.ExecuteAsync(
                        new CommandDefinition(@"
                  INSERT INTO VentaItems
                     (VentaId, ProductoId, SucursalId, Articulo, CodigoBarra, Cantidad, Importe, CostoUnitarioAlVender,
                     AlicuotaIvaAplicada, IvaGestionPorcentaje, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color,
                     VarianteAtributo1Nombre, VarianteAtributo2Nombre, ListaPrecioId, PrecioUnitarioVenta)
                  VALUES
                     (@VentaId, @ProductoId, @SucursalId, @Articulo, @CodigoBarra, @Cantidad, @Importe, @CostoUnitarioAlVender,
                      @AlicuotaIvaAplicada, @IvaGestionPorcentaje, @MontoIvaItem, @VentaPorPeso, @UnidadMedida, @Talle, @Color,
                      @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ListaPrecioId, @PrecioUnitarioVenta);
                  ", BuildVentaItemInsertParameters(item, null, ventaId, fallbackSucursalId), transaction, cancellationToken: cancellationToken));
                }
            }
        }

        private async Task InsertVentaItemsMultiRowAsync(
            DbConnection connection,
            DbTransaction transaction,
            long ventaId,
            int fallbackSucursalId,
            IReadOnlyList<VentaItemInsertRequest> items,
            CancellationToken cancellationToken)
        {
            // Returns without writing when there are no items, since an INSERT with no VALUES
            // tuples is not valid SQL.
            if (items.Count == 0)
            {
                return;
            }

            var sql = new StringBuilder(@"
                  INSERT INTO VentaItems
                     (VentaId, ProductoId, SucursalId, Articulo, CodigoBarra, Cantidad, Importe, CostoUnitarioAlVender,
                     AlicuotaIvaAplicada, IvaGestionPorcentaje, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color,
                     VarianteAtributo1Nombre, VarianteAtributo2Nombre, ListaPrecioId, PrecioUnitarioVenta)
                  VALUES ");

            var parameters = new DynamicParameters();

            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                // The quantity is adjusted by PesoHelper before use, and Importe is computed from
                // that adjusted quantity.
                var qty = PesoHelper.AjustarAPeso(item.Cantidad);
                // Importe is recomputed from PrecioVentaUnitario and the adjusted quantity, not
                // read from the request.
                var importe = IvaCalculationHelper.ImporteLinea(item.PrecioVentaUnitario, qty);
                // A null or non-positive item SucursalId falls back to fallbackSucursalId; for
                // example, a SucursalId of 0 with a fallback of 3 stores 3.
                var sucId = item.SucursalId is > 0 ? item.SucursalId.Value : fallbackSucursalId;
                var suffix = index.ToString(CultureInfo.InvariantCulture);

                // A comma goes before every tuple except the first, so the statement reads "VALUES
                // (...),(...)".
                if (index > 0)
                {
                    sql.Append(',');
                }

                sql.Append($@"
                     (@VentaId{suffix}, @ProductoId{suffix}, @SucursalId{suffix}, @Articulo{suffix}, @CodigoBarra{suffix}, @Cantidad{suffix}, @Importe{suffix}, @CostoUnitarioAlVender{suffix},
                      @AlicuotaIvaAplicada{suffix}, @IvaGestionPorcentaje{suffix}, @MontoIvaItem{suffix}, @VentaPorPeso{suffix}, @UnidadMedida{suffix}, @Talle{suffix}, @Color{suffix},
                      @VarianteAtributo1Nombre{suffix}, @VarianteAtributo2Nombre{suffix}, @ListaPrecioId{suffix}, @PrecioUnitarioVenta{suffix})");

                parameters.Add($"VentaId{suffix}", ventaId, DbType.Int64);
                // As in the per-item path, a non-positive ProductoId is sent as NULL.
                parameters.Add($"ProductoId{suffix}", item.ProductoId > 0 ? item.ProductoId : (object?)null, DbType.Int32);
                parameters.Add($"SucursalId{suffix}", sucId, DbType.Int32);
                parameters.Add($"Articulo{suffix}", item.Articulo, DbType.String);
                parameters.Add($"CodigoBarra{suffix}", item.CodigoBarra, DbType.String);
                AddDecimalParameter(parameters, $"Cantidad{suffix}", qty, 7, 18);
                AddDecimalParameter(parameters, $"Importe{suffix}", importe, 2, 18);
                AddDecimalParameter(parameters, $"CostoUnitarioAlVender{suffix}", item.CostoUnitarioAlVender, 2, 18);
                AddDecimalParameter(parameters, $"AlicuotaIvaAplicada{suffix}", item.AlicuotaIvaAplicada, 2, 18);
                AddDecimalParameter(parameters, $"IvaGestionPorcentaje{suffix}", item.IvaGestionPorcentaje, 2, 18);
                AddDecimalParameter(parameters, $"MontoIvaItem{suffix}", item.MontoIvaItem, 2, 18);
                // The boolean is stored as the integer 1 or 0.
                parameters.Add($"VentaPorPeso{suffix}", item.VentaPorPeso ? 1 : 0, DbType.Int32);
                parameters.Add($"UnidadMedida{suffix}", item.UnidadMedida, DbType.String);
                parameters.Add($"Talle{suffix}", item.Talle, DbType.String);
                parameters.Add($"Color{suffix}", item.Color, DbType.String);
                parameters.Add($"VarianteAtributo1Nombre{suffix}", item.Atributo1Nombre, DbType.String);
                parameters.Add($"VarianteAtributo2Nombre{suffix}", item.Atributo2Nombre, DbType.String);
                // A ListaPrecioId of zero or less is stored as list 1.
                parameters.Add($"ListaPrecioId{suffix}", item.ListaPrecioId <= 0 ? 1 : item.ListaPrecioId, DbType.Int32);
                // When PrecioUnitarioVenta is null, PrecioVentaUnitario is stored in its place.
                AddDecimalParameter(parameters, $"PrecioUnitarioVenta{suffix}", item.PrecioUnitarioVenta ?? item.PrecioVentaUnitario, 6, 18);
            }

            // The semicolon closes the statement after the last tuple.
            sql.Append(";");

            await connection.ExecuteAsync(
                new CommandDefinition(sql.ToString(), parameters, transaction, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Walks the exception and its inner exceptions and returns true on the first one
        /// recognized as a foreign-key failure.
        /// </summary>
        private static bool IsVentaItemProductoForeignKeyViolation(Exception ex)
        {
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                // MySQL error 1452 is a failed foreign-key check on a child row. The first such
                // exception decides the result by whether its message names VentaItems, ProductoId
                // or Productos, and deeper inner exceptions are not checked.
                if (current is MySqlConnector.MySqlException mySql && mySql.Number == 1452)
                {
                    return message.Contains("VentaItems", StringComparison.OrdinalIgnoreCase)
                        || message.Contains("ProductoId", StringComparison.OrdinalIgnoreCase)
                        || message.Contains("Productos", StringComparison.OrdinalIgnoreCase);
                }

                // For System.Data.SQLite, any message containing "FOREIGN KEY" counts, whatever
                // table it names.
                if (current is SQLiteException && message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // For Microsoft.Data.Sqlite, the result code must be 19 (SQLITE_CONSTRAINT) and
                // the message must also mention FOREIGN KEY.
                if (current is Microsoft.Data.Sqlite.SqliteException liteEx
                    && liteEx.SqliteErrorCode == 19
                    && message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Lotes de precios por código de barras
        /// <summary>
        /// Copies the saved product's prices to sibling rows in one of two modes. In the shared
        /// mode, siblings come from GetSameFamilySharedCodeIdsAsync and can also get descriptive
        /// fields. Otherwise, for a top-level variant with Talle or Color, siblings are the other
        /// top-level rows that BuildMismoProductoIdsSql matches.
        /// </summary>
        private async Task SyncLotesPreciosAsync(
            DbConnection connection,
            DbTransaction transaction,
            Producto producto,
            bool hasChildVariants,
            bool scopeBySucursal,
            int sucursalId,
            bool isTiendaNubeCloud,
            decimal[]? preciosPrevios,
            bool soloPrecios,
            CancellationToken cancellationToken,
            SharedBarcodeTrace? trace = null)
        {
            // Shared mode applies only to a product with a barcode that is neither a variant
            // child, a product with Talle or Color, nor a product with child variants.
            var compartirTodo = ShouldSyncSharedBarcodePricing(producto, hasChildVariants);

            // Returns early when the stored prices equal the new ones, unless shared mode is
            // syncing descriptive fields too. A null preciosPrevios never skips.
            if ((!compartirTodo || soloPrecios) && preciosPrevios != null
                && preciosPrevios.SequenceEqual(PreciosVentaDe(producto)))
            {
                return;
            }

            List<int> hermanos;
            if (compartirTodo)
            {
                hermanos = await GetSameFamilySharedCodeIdsAsync(connection, transaction, producto, producto.CodigoBarra,
                    scopeBySucursal, sucursalId, cancellationToken);
            }
            else
            {
                // The variant path needs a barcode, variants enabled, no children, no parent link,
                // and at least one of Talle or Color; without all of these there is nothing to
                // sync.
                if (string.IsNullOrWhiteSpace(producto.CodigoBarra)
                    || !VariantModeHelper.AreVariantsEnabled()
                    || hasChildVariants
                    || VariantModeHelper.HasParentLink(producto.PadreID)
                    || (string.IsNullOrWhiteSpace(producto.Talle) && string.IsNullOrWhiteSpace(producto.Color)))
                {
                    return;
                }

                var hermanosParams = new DynamicParameters();
                // The extra conditions keep only top-level rows and leave out the product being
                // saved.
                var hermanosSql = BuildMismoProductoIdsSql(producto.CodigoBarra, producto.Talle, producto.Color, true, hermanosParams)
                    + " AND COALESCE(p.PadreID, 0) = 0 AND p.Id <> @IdPropio";
                hermanosParams.Add("IdPropio", producto.Id, DbType.Int32);
                hermanos = (await connection.QueryAsync<int>(
                    new CommandDefinition(hermanosSql, hermanosParams, transaction, cancellationToken: cancellationToken))).ToList();
            }

            // With no siblings found, no UPDATE is sent.
            if (hermanos.Count == 0)
            {
                return;
            }

            // Descriptive fields are shared only in shared mode and only when the save is not
            // prices-only.
            var descriptivosCompartidos = compartirTodo && !soloPrecios;
            if (trace != null)
            {
                // The trace records the siblings' state before the UPDATE runs, so it can later
                // compare before and after values.
                await trace.CaptureBeforeByIdsAsync(connection, transaction, hermanos, cancellationToken);
                trace.MarkDatos(hermanos, !descriptivosCompartidos);
            }

            var setDescriptivos = descriptivosCompartidos
                ? @"Articulo=@Articulo, Marca=@Marca, Categoria=@Categoria, Dato=@Dato, UnidadMedida=@UnidadMedida,"
                : string.Empty;

            // The UpdatedAtUtc assignment is added only for the TiendaNube cloud case and uses
            // MySQL's UTC_TIMESTAMP().
            var sql = $@"UPDATE Productos SET {setDescriptivos}
                         PrecioVenta=@PrecioVenta, PrecioVenta2=@PrecioVenta2, PrecioVenta3=@PrecioVenta3, PrecioVenta4=@PrecioVenta4, PrecioVenta5=@PrecioVenta5{(isTiendaNubeCloud ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty)}
                         WHERE Id IN @SharedIds";

            var p = new DynamicParameters();
            // Dapper expands the list bound to "IN @SharedIds" into one parameter per id.
            p.Add("SharedIds", hermanos);
            if (descriptivosCompartidos)
            {
                p.Add("Articulo", producto.Articulo, DbType.String);
                p.Add("Marca", producto.Marca, DbType.String);
                p.Add("Categoria", producto.Categoria, DbType.String);
                p.Add("Dato", producto.Dato, DbType.String);
                p.Add("UnidadMedida", producto.UnidadMedida, DbType.String);
            }
            AddDecimalParameter(p, "PrecioVenta", producto.PrecioVenta, 2, 18);
            AddDecimalParameter(p, "PrecioVenta2", producto.PrecioVenta2, 2, 18);
            AddDecimalParameter(p, "PrecioVenta3", producto.PrecioVenta3, 2, 18);
            AddDecimalParameter(p, "PrecioVenta4", producto.PrecioVenta4, 2, 18);
            AddDecimalParameter(p, "PrecioVenta5", producto.PrecioVenta5, 2, 18);

            await connection.ExecuteAsync(new CommandDefinition(sql, p, transaction, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// The order here must match the column order in ReadPreciosVentaGuardadosAsync, because
        /// the two arrays are compared with SequenceEqual.
        /// </summary>
        private static decimal[] PreciosVentaDe(Producto p) =>
            new[] { p.PrecioVenta, p.PrecioVenta2, p.PrecioVenta3, p.PrecioVenta4, p.PrecioVenta5 };

        /// <summary>
        /// Reads the five stored sale prices of one product, or returns null when the id is not
        /// positive or no row exists; a null makes SyncLotesPreciosAsync skip its no-change
        /// shortcut.
        /// </summary>
        private static async Task<decimal[]?> ReadPreciosVentaGuardadosAsync(DbConnection connection, DbTransaction transaction, int productoId, CancellationToken cancellationToken)
        {
            if (productoId <= 0) return null;
            const string sql = "SELECT PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5 FROM Productos WHERE Id = @Id";
            var rows = (await connection.QueryAsync<(decimal, decimal, decimal, decimal, decimal)>(
                new CommandDefinition(sql, new { Id = productoId }, transaction, cancellationToken: cancellationToken))).ToList();
            if (rows.Count == 0) return null;
            var (a, b, c, d, e) = rows[0];
            return new[] { a, b, c, d, e };
        }

        /// <summary>
        /// Example: barcode "123", no PadreID, empty Talle and Color, and no child variants gives
        /// true; setting Color to "Rojo" gives false.
        /// </summary>
        private static bool ShouldSyncSharedBarcodePricing(Producto producto, bool hasChildVariants)
        {
            if (producto == null || string.IsNullOrWhiteSpace(producto.CodigoBarra))
            {
                return false;
            }

            // Only a PadreID above 0 marks a variant child; a PadreID of 0 is treated like null.
            var isVariantChild = producto.PadreID.HasValue && producto.PadreID.Value > 0;
            var hasVariantAttributes = !string.IsNullOrWhiteSpace(producto.Talle)
                || !string.IsNullOrWhiteSpace(producto.Color);

            return !isVariantChild && !hasVariantAttributes && !hasChildVariants;
        }
        #endregion

        /// <summary>
        /// The default overload always queues a TiendaNube sync.
        /// </summary>
        public Task<int> SaveProductoAsync(Producto producto, bool isUpdate, CancellationToken cancellationToken = default)
        {
            return SaveProductoAsync(producto, isUpdate, queueTiendaNubeSync: true, cancellationToken: cancellationToken);
        }

        /// <summary>Solo pruebas: se ejecuta antes del Commit del guardado.</summary>
        internal Func<Task>? SaveProductoBeforeCommitForTests { get; set; }

        /// <summary>
        /// Changes the product in place before it is written; call it before building the INSERT or
        /// UPDATE parameters.
        /// </summary>
        private void PrepareProductoForSave(Producto producto, bool isUpdate)
        {
            // In the Uruguay region AlicuotaIva is forced to 0 and IvaGestionPorcentaje is
            // validated, which throws before anything is saved if the value is invalid.
            if (Helpers.BusinessRegion.IsUruguay)
            {
                producto.AlicuotaIva = 0m;
                Helpers.IvaGestionUyPolicy.Validate(producto.IvaGestionPorcentaje);
            }
            // SucursalId is always overwritten with the scoped branch, whatever the caller set.
            producto.SucursalId = GetScopedProductoSucursalId();
            NormalizeProductoTextForPersistence(producto);
            VariantValueNormalizer.NormalizeProductoVariants(producto);
            // The quantity storage-limit check runs only for new products, and its message
            // includes the article name.
            if (!isUpdate)
            {
                EnsureCantidadInputFitsStorageLimits(producto.Cantidad, $"guardar el producto '{producto.Articulo}'");
            }
            // A product listed as its own parent has PadreID cleared, so a row never points to
            // itself.
            if (producto.Id > 0 && producto.PadreID.HasValue && producto.PadreID.Value == producto.Id)
            {
                producto.PadreID = null;
            }
        }
    }
    
}
