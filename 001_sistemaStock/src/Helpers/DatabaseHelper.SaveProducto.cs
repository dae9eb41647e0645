/*
 * Saves a product inside a single transaction run through the retry wrapper. It reserves the
 * product's per-branch number, writes the row, and then syncs prices, lots, the shared image and
 * the Tienda Nube queue. SaveProductoAsync owns the transaction loop and the error handling.
 * SaveProductoCoreAsync does the writes and reports whether prices shared by barcode must be
 * broadcast after commit. On SQLite a per-branch semaphore from _sequenceLocks serializes number
 * reservation; it is released through a callback right after the primary write, or in whichever
 * catch path runs. A duplicate branch number is repaired once by resyncing the sequence, and MySQL
 * deadlocks are retried up to twice.
 */
using Dapper;
using MySqlConnector;
using sistemaStock;
using sistemaStock.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        // =============================================
        // === MÉTODOS GUARDAR PRODUCTO ===
        // =============================================
        public async Task<int> SaveProductoAsync(Producto producto, bool isUpdate, bool queueTiendaNubeSync, CancellationToken cancellationToken = default)
        {
            // Preparation happens once, outside the retry loop, so every retry reuses the already
            // prepared product.
            PrepareProductoForSave(producto, isUpdate);
            var sucursalId = producto.SucursalId;
            // Computed before the connection is used; the same flag later decides whether the
            // UPDATE filter also checks SucursalId.
            var scopeBySucursal = ShouldScopeProductosBySucursal();

            await EnsureCompatibilityForWriteAsync(cancellationToken);

            return await ExecuteWithRetryAsync(async connection =>
            {
                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                // Loop-local state: the duplicate-number repair may run only once per call, and
                // deadlockRetries caps deadlock retries at two.
                var repairedNumeroSucursalSequence = false;
                var deadlockRetries = 0;
                // The original Id and NumeroSucursal are captured so a deadlock retry can restore
                // any values the failed attempt assigned.
                var originalId = producto.Id;
                var originalNumeroSucursal = producto.NumeroSucursal;
                // En SQLite la reserva de NumeroSucursal se serializa por sucursal con un lock local.
                SemaphoreSlim? seqLock = null;
                if (!isMySql)
                {
                    // The key combines table and branch, so saves in different branches do not
                    // block each other, while saves in the same branch share one semaphore with
                    // count 1.
                    var seqKey = $"Productos_{sucursalId}";
                    seqLock = _sequenceLocks.GetOrAdd(seqKey, _ => new SemaphoreSlim(1, 1));
                }

                // Each pass opens a new transaction; only the retry catches use continue, and
                // every other path returns or throws.
                while (true)
                {
                    var seqLockReleased = false;
                    // The lock is taken before the transaction begins and must be released exactly
                    // once per pass; seqLockReleased tracks that.
                    if (seqLock != null) await seqLock.WaitAsync(cancellationToken);

                    // If beginning the transaction throws, the helper releases the lock itself
                    // before the exception leaves the loop.
                    await using var transaction = await ReleaseOnFailureAsync(() => connection.BeginTransactionAsync(cancellationToken), seqLock);
                    try
                    {
                        // The callback passed here is invoked by the core right after the primary
                        // INSERT or UPDATE, which frees the branch lock before the remaining sync
                        // work and the commit.
                        var shouldSyncSharedBarcodePricing = await SaveProductoCoreAsync(
                            connection, transaction, producto, isUpdate, queueTiendaNubeSync,
                            sucursalId, scopeBySucursal, isMySql, () =>
                            {
                                if (seqLock != null && !seqLockReleased)
                                {
                                    seqLock.Release();
                                    seqLockReleased = true;
                                }
                            }, cancellationToken, isFamilyParent: false);
                        // Test hook that runs after all writes and before the commit.
                        if (SaveProductoBeforeCommitForTests != null) await SaveProductoBeforeCommitForTests();
                        await transaction.CommitAsync(cancellationToken);

                        // Price-change events are raised only after a successful commit, once for
                        // each of the five price lists, with an empty string when the barcode is
                        // null.
                        if (shouldSyncSharedBarcodePricing)
                        {
                            var cb = producto.CodigoBarra ?? string.Empty;
                            App.RaiseProductPriceChanged(cb, producto.PrecioVenta, 1);
                            App.RaiseProductPriceChanged(cb, producto.PrecioVenta2, 2);
                            App.RaiseProductPriceChanged(cb, producto.PrecioVenta3, 3);
                            App.RaiseProductPriceChanged(cb, producto.PrecioVenta4, 4);
                            App.RaiseProductPriceChanged(cb, producto.PrecioVenta5, 5);
                        }

                        return producto.Id;
                    }
                    catch (MySqlException ex) when (isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicate(ex))
                    {
                        // If the rollback fails, the original exception is rethrown rather than
                        // retrying on an unknown transaction state.
                        var rolledBackRepair = await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.Reintento");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        if (!rolledBackRepair) throw;
                        repairedNumeroSucursalSequence = true;
                        // Clearing the number lets the core reserve a fresh one from the sequence
                        // that the next line resyncs from the current maximum.
                        producto.NumeroSucursal = null;
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, true, "Productos", sucursalId, null, cancellationToken);
                        continue;
                    }
                    catch (Exception ex) when (!isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicateSqlite(ex))
                    {
                        var rolledBackSqlite = await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.Reintento");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        if (!rolledBackSqlite) throw;
                        repairedNumeroSucursalSequence = true;
                        producto.NumeroSucursal = null;
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, false, "Productos", sucursalId, null, cancellationToken);
                        continue;
                    }
                    catch (StockCantidadFueraDeRangoException)
                    {
                        // Range errors already mapped to the domain exception are rolled back and
                        // rethrown unchanged.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        throw;
                    }
                    catch (MySqlException ex) when (isMySql && IsMySqlCantidadOutOfRangeException(ex))
                    {
                        // On MySQL, a provider out-of-range error for the quantity is logged and
                        // converted to StockCantidadFueraDeRangoException, so callers get the same
                        // type as in the catch above.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        LogCantidadStorageViolation(producto.Cantidad, $"guardar el producto '{producto.Articulo}'");
                        throw new StockCantidadFueraDeRangoException(
                            $"La cantidad del producto '{producto.Articulo}' excede el rango soportado por la base de datos.", ex);
                    }
                    catch (MySqlException ex) when (IsMySqlDeadlockError(ex) && deadlockRetries < 2)
                    {
                        // Ante un deadlock de MySQL se descarta el intento y se reintenta hasta 2 veces,
                        // con una espera que crece con cada intento.
                        var rolledBackDeadlock = await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.Reintento");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        if (!rolledBackDeadlock) throw;
                        deadlockRetries++;
                        // Restoring these values lets the next attempt start like the first,
                        // without keeping an Id or number assigned inside the discarded
                        // transaction.
                        producto.Id = originalId; // limpieza
                        producto.NumeroSucursal = originalNumeroSucursal;
                        AppLog.Advertencia("DatabaseHelper", "DeadlockReintento",
                            "Se detectó un deadlock de MySQL al guardar un producto; se reintenta.",
                            "REINTENTO",
                            extra: new Dictionary<string, string>
                            {
                                ["Operation"] = "SaveProducto",
                                ["Intento"] = deadlockRetries.ToString(CultureInfo.InvariantCulture),
                                ["ReintentosRestantes"] = (2 - deadlockRetries).ToString(CultureInfo.InvariantCulture)
                            });
                        // The random base of 80 to 249 ms is multiplied by the attempt count, so
                        // the first retry waits 80–249 ms and the second 160–498 ms. A third
                        // deadlock no longer matches this filter and reaches the general catch.
                        await Task.Delay(Random.Shared.Next(80, 250) * deadlockRetries, cancellationToken);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto");
                        if (seqLock != null && !seqLockReleased) { seqLock.Release(); seqLockReleased = true; }
                        // Plan-limit failures are mapped to a dedicated exception and thrown
                        // instead of being logged as a generic save failure.
                        var limitEx = await TryMapPlanLimitExceptionAsync(ex, connection, null, cancellationToken);
                        if (limitEx != null) throw limitEx;
                        AppLog.Error("Stock", "GuardarProductoDb",
                            "No se pudo guardar el producto en la base de datos.",
                            ex,
                            "FALLA",
                            null,
                            "Producto",
                            producto.Id > 0 ? producto.Id.ToString(CultureInfo.InvariantCulture) : null,
                            null,
                            new Dictionary<string, string>
                            {
                                ["IsUpdate"] = isUpdate ? "SI" : "NO",
                                ["Engine"] = _engine
                            });
                        throw;
                    }
                }
            }, cancellationToken, ProductWriteMySqlCommandTimeoutSeconds, operationName: nameof(SaveProductoAsync));
        }

        /// <summary>
        /// Awaits the begin delegate and, if it throws, releases the lock when there is one and
        /// rethrows; on success the caller keeps ownership of the lock.
        /// </summary>
        private static async Task<T> ReleaseOnFailureAsync<T>(Func<ValueTask<T>> begin, SemaphoreSlim? seqLock)
        {
            try
            {
                return await begin();
            }
            catch
            {
                seqLock?.Release();
                throw;
            }
        }

        /// <summary>
        /// Builds the product UPDATE. Cantidad and FechaRegistro are not in the SET list, so
        /// updates leave the stored stock and registration date as they are.
        /// </summary>
        internal static string BuildProductUpdateSql(bool isTiendaNubeCloud, bool scopeBySucursal)
        {
            // COALESCE keeps an existing NumeroSucursal and fills it only when the column is null.
            // With scopeBySucursal, a row belonging to another branch matches nothing, while a row
            // with a null SucursalId is treated as belonging to the current branch.
            return @"UPDATE Productos SET Articulo=@Articulo, Marca=@Marca, CodigoBarra=@CodigoBarra,
          Categoria=@Categoria, Dato=@Dato, UnidadMedida=@UnidadMedida, Talle=@Talle, Color=@Color,
               VarianteAtributo1Nombre=@VarianteAtributo1Nombre, VarianteAtributo2Nombre=@VarianteAtributo2Nombre,
               ImagenPath=@ImagenPath, ImagenUrl=@ImagenUrl, ImagenKey=@ImagenKey, StockMinimo=@StockMinimo, VentaPorPeso=@VentaPorPeso, ToleranciaPeso=@ToleranciaPeso, AlicuotaIva=@AlicuotaIva, IvaGestionPorcentaje=@IvaGestionPorcentaje, Precio=@Precio, PrecioUnitario=@PrecioUnitario,
               PrecioVenta=@PrecioVenta, PrecioVenta2=@PrecioVenta2, PrecioVenta3=@PrecioVenta3, PrecioVenta4=@PrecioVenta4, PrecioVenta5=@PrecioVenta5,
               ProveedorPredeterminadoID = @ProveedorPredeterminadoID, PadreID=@PadreID,
               NumeroSucursal=COALESCE(NumeroSucursal, @NumeroSucursal)" + (isTiendaNubeCloud ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) + @"
            WHERE Id=@Id" + (scopeBySucursal ? " AND COALESCE(SucursalId, @SucursalId) = @SucursalId" : string.Empty);
        }

        /// <summary>
        /// Core del guardado de producto reutilizable: ejecuta la inserción/actualización, lotes,
        /// historial de precios, imagen compartida y cola de sync a Tienda Nube dentro de la
        /// transacción recibida. Retorna true si el producto comparte código de barras y hay que
        /// sincronizar el precio entre sucursales. Precondición: PrepareProductoForSave ya aplicada
        /// y lock de sucursal adquirido (si es SQLite) ANTES de llamar.
        /// </summary>
        private async Task<bool> SaveProductoCoreAsync(
            System.Data.Common.DbConnection connection,
            System.Data.Common.DbTransaction transaction,
            Producto producto,
            bool isUpdate,
            bool queueTiendaNubeSync,
            int sucursalId,
            bool scopeBySucursal,
            bool isMySql,
            Action afterPrimaryWrite,
            CancellationToken cancellationToken,
            bool isFamilyParent = false)
        {
            // Si hay un alcance de padre de familia activo para este producto, se lo trata como padre.
            isFamilyParent |= FamilyParentScope.IsActive(producto);
            // The registration date uses the database's local time: NOW() on MySQL, and SQLite's
            // datetime with the localtime modifier otherwise.
            var nowFunc = isMySql ? "NOW()" : "datetime('now','localtime')";
            // When cloud sync is enabled, both SQL variants also stamp UpdatedAtUtc with
            // UTC_TIMESTAMP().
            var tolerancia = IsTiendaNubeCloudSyncEnabled;
            // Zero, negative and null values all mean the product has no number yet.
            long numeroSucursal = producto.NumeroSucursal > 0 ? producto.NumeroSucursal!.Value : 0;

            if (isUpdate)
            {
                // On updates the stored number wins over the one on the object; if the stored
                // value is null, the object's value remains.
                await CloudOfflineProductEditScope.RecordBeforeUpdateAsync(connection, transaction, producto.Id, cancellationToken);
                numeroSucursal = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT NumeroSucursal FROM Productos WHERE Id = @Id LIMIT 1", new { Id = producto.Id }, transaction, cancellationToken: cancellationToken)) ?? numeroSucursal;
            }

            // Only a product still without a number takes one from the branch sequence. For
            // example, an insert with NumeroSucursal null reaches this point with 0 and gets the
            // next value for its branch.
            if (numeroSucursal <= 0)
            {
                numeroSucursal = await GetNextNumeroSucursalAsync(connection, isMySql, "Productos", sucursalId, transaction, cancellationToken);
            }

            producto.NumeroSucursal = numeroSucursal;
            // The branch code is looked up only when the product has none.
            producto.SucursalCodigo ??= await GetSucursalCodigoAsync(connection, sucursalId, transaction, cancellationToken);

            string sql;

            if (isUpdate)
            {
                sql = BuildProductUpdateSql(tolerancia, scopeBySucursal);
            }
            else
            {
                // The product limit is checked only on inserts, before the INSERT is built.
                await EnforceProductLimitAsync(connection, transaction, producto, cancellationToken);
                sql = $@"INSERT INTO Productos (SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, ImagenPath, ImagenUrl, ImagenKey, Cantidad, StockMinimo, VentaPorPeso, ToleranciaPeso, AlicuotaIva, IvaGestionPorcentaje, Precio,
                 PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ProveedorPredeterminadoID, FechaRegistro, PadreID{(tolerancia ? ", UpdatedAtUtc" : string.Empty)})
              VALUES (@SucursalId, @NumeroSucursal, @Articulo, @Marca, @CodigoBarra, @Categoria, @Dato, @UnidadMedida, @Talle, @Color, @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ImagenPath, @ImagenUrl, @ImagenKey, @Cantidad, @StockMinimo, @VentaPorPeso, @ToleranciaPeso, @AlicuotaIva, @IvaGestionPorcentaje, @Precio,
                      @PrecioUnitario, @PrecioVenta, @PrecioVenta2, @PrecioVenta3, @PrecioVenta4, @PrecioVenta5, @ProveedorPredeterminadoID, {nowFunc}, @PadreID{(tolerancia ? ", UTC_TIMESTAMP()" : string.Empty)})";
            }

            // En Uruguay la actualización conserva el valor actual de AlicuotaIva.
            if (isUpdate && BusinessRegion.IsUruguay)
            {
                // The replacement depends on the exact text "AlicuotaIva=@AlicuotaIva," produced
                // by BuildProductUpdateSql; if that fragment changes, this rule silently stops
                // applying.
                sql = sql.Replace("AlicuotaIva=@AlicuotaIva,", "AlicuotaIva=AlicuotaIva,", StringComparison.Ordinal);
            }

            // Only the file name of the image path is stored, and blank image values become null.
            var img = string.IsNullOrWhiteSpace(producto.ImagenPath) ? null : Path.GetFileName(producto.ImagenPath);
            var imgUrl = string.IsNullOrWhiteSpace(producto.ImagenUrl) ? null : producto.ImagenUrl.Trim();
            var imgKey = string.IsNullOrWhiteSpace(producto.ImagenKey) ? null : producto.ImagenKey.Trim();
            string? previousImageFile = null;
            string? previousImageUrl = null;
            string? previousImageKey = null;
            if (isUpdate)
            {
                var previousImages = await connection.QueryFirstOrDefaultAsync<(string? ImagenPath, string? ImagenUrl, string? ImagenKey)>(new CommandDefinition(
                    "SELECT ImagenPath, ImagenUrl, ImagenKey FROM Productos WHERE Id = @Id LIMIT 1",
                    new { Id = producto.Id },
                    transaction, cancellationToken: cancellationToken));
                previousImageFile = previousImages.ImagenPath;
                previousImageUrl = previousImages.ImagenUrl;
                previousImageKey = previousImages.ImagenKey;
            }
            // Sale by weight is turned off in clothing mode, and the tolerance is then stored as
            // null. Otherwise the effective tolerance is computed and also written back onto the
            // product.
            var ventaPorPeso = producto.VentaPorPeso && !Properties.Settings.Default.ModoIndumentaria;
            var toleranciaPersistente = ventaPorPeso
                ? PesoHelper.ObtenerToleranciaEfectiva(true, producto.ToleranciaPeso)
                : (decimal?)null;
            producto.ToleranciaPeso = toleranciaPersistente;

            // Si la imagen no cambió, mantener la clave previa.
            if (isUpdate && string.IsNullOrWhiteSpace(imgKey)
                && string.Equals(img, previousImageFile, StringComparison.OrdinalIgnoreCase)
                && string.Equals(imgUrl, previousImageUrl, StringComparison.OrdinalIgnoreCase))
            {
                imgKey = previousImageKey;
            }

            // The parameters use the normalized image values and the resolved number and
            // tolerance, not the raw product fields.
            var p = BuildProductoParameters(producto, sucursalId, numeroSucursal, img, imgUrl, imgKey, toleranciaPersistente);
            // En actualizaciones se leen los precios de venta guardados antes de escribir.
            decimal[]? preciosPrevios = null;
            if (isUpdate)
            {
                // Prior prices are read before the write so the later lot and price sync can
                // compare old and new values.
                preciosPrevios = await ReadPreciosVentaGuardadosAsync(connection, transaction, producto.Id, cancellationToken);
            }
            try
            {
                // Any failure whose message mentions AlicuotaIVA becomes an
                // InvalidOperationException that names the rate and the article.
                await ExecuteProductoSaveAsync(producto, sql, p, connection, transaction, isUpdate, cancellationToken);
            }
            catch (Exception ex) when (ex.Message.Contains("AlicuotaIVA", StringComparison.OrdinalIgnoreCase))
            {
                // Si la base rechaza la AlicuotaIva, el guardado falla con un aviso que la nombra.
                throw new InvalidOperationException($"La alícuota de IVA ({producto.AlicuotaIva}) del producto '{producto.Articulo}' no es válida para la base de datos.", ex);
            }

            // This releases the SQLite branch lock held by the caller; everything after this point
            // runs without it but still inside the transaction.
            afterPrimaryWrite?.Invoke();

            // Runs inside the same transaction, so a later failure rolls it back together with the
            // product row.
            await UpsertSucursalPriceOverridesAsync(connection, transaction, producto, cancellationToken);

            // An explicit family-parent flag skips the child-count query; otherwise the query runs
            // only for products with a positive Id.
            bool isParent = isFamilyParent;
            if (!isParent && producto.Id > 0)
            {
                // Un producto sin PadreID, Talle ni Color es padre si ya tiene hijos persistidos.
                isParent = !producto.PadreID.HasValue
                    && string.IsNullOrWhiteSpace(producto.Talle) && string.IsNullOrWhiteSpace(producto.Color) && await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(1) FROM Productos WHERE PadreID = @Id", new { Id = producto.Id }, transaction, cancellationToken: cancellationToken)) > 0;
            }

            // Computed here and returned to the caller, which raises the price events only after
            // commit.
            var shouldSyncSharedBarcodePricing = ShouldSyncSharedBarcodePricing(producto, isParent);
            // Los productos que no son padre ni variante registran una traza compartida que se vuelca al final.
            var sharedTrace = !isParent && !VariantModeHelper.HasParentLink(producto) ? new SharedBarcodeTrace() : null;
            // soloPrecios false requests the full lot and price sync; the shared trace collects
            // what this call and the image sync record.
            await SyncLotesPreciosAsync(connection, transaction, producto, isParent, scopeBySucursal, sucursalId, tolerancia, preciosPrevios, soloPrecios: false, cancellationToken, trace: sharedTrace);
            await SyncSharedImageAsync(connection, transaction, producto, img, previousImageFile, imgUrl, previousImageUrl, imgKey, previousImageKey, cancellationToken, isFamilyParent: isFamilyParent, trace: sharedTrace);

            // The trace is flushed once, after both syncs, with the final Id and barcode; for
            // parents and variants it is null and nothing is written.
            sharedTrace?.Flush(producto.Id, producto.CodigoBarra);

            // The queue entry is written in the same transaction, so it persists only if the save
            // commits.
            if (queueTiendaNubeSync)
            {
                await QueueTiendaNubeSyncAsync(connection, transaction, producto.Id, "upsert",
                    producto.PadreID, cancellationToken: cancellationToken);
            }

            return shouldSyncSharedBarcodePricing;
        }
    }
}
