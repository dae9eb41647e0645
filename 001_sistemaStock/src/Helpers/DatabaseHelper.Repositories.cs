/*
 * Saves one imported product into the branch-scoped Productos table and converts plan-limit errors
 * from MySQL into readable messages. The save first normalizes and validates the product, then
 * runs inside ExecuteWithRetryAsync. There it opens a transaction, settles the per-branch
 * NumeroSucursal, runs an INSERT or UPDATE, reads back the new Id, recalculates the parent's
 * quantity and commits. On SQLite, a process-wide semaphore per branch serializes this work up to
 * the write. A duplicate-number failure triggers one rollback, a resync of the branch sequence and
 * a second pass. The plan-limit helpers compare a snapshot of current and maximum counts, either
 * before a write or after the database rejects one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns the product's Id: the one passed in on update, or the newly generated id on
        /// insert. It also writes SucursalId, NumeroSucursal, ToleranciaPeso and Id back into
        /// producto, and may clear PadreID.
        /// </summary>
        public async Task<int> SaveProductoForImportAsync(Producto producto, bool isUpdate, CancellationToken cancellationToken = default)
        {
            // In Uruguay the VAT rate is zeroed and the management VAT percentage is validated
            // before any database work, so an invalid value throws without opening a transaction.
            if (BusinessRegion.IsUruguay)
            {
                producto.AlicuotaIva = 0m;
                IvaGestionUyPolicy.Validate(producto.IvaGestionPorcentaje);
            }
            // The product is always bound to the scoped branch, replacing whatever SucursalId it
            // arrived with.
            var sucursalId = GetScopedProductoSucursalId();
            producto.SucursalId = sucursalId;
            NormalizeProductoTextForPersistence(producto);
            VariantValueNormalizer.NormalizeProductoVariants(producto);
            EnsureCantidadInputFitsStorageLimits(producto.Cantidad, $"importar el producto '{producto.Articulo}'");

            var scopeBySucursal = ShouldScopeProductosBySucursal();
            // A product listed as its own parent is detached, so the parent-quantity recalculation
            // further down is not run against the product itself.
            if (producto.Id > 0 && producto.PadreID == producto.Id)
            {
                producto.PadreID = null;
            }

            // Runs once per call, outside the retry wrapper and before any transaction is opened.
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            return await ExecuteWithRetryAsync(async connection =>
            {
                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                // Limits the repair-and-retry path to one use; a second duplicate-number failure
                // falls through to the generic handler and is rethrown.
                var repairedNumeroSucursalSequence = false;
                SemaphoreSlim? seqLock = null;
                // Only non-MySQL engines take a semaphore here, keyed by table and branch (branch
                // 3 uses "Productos_3"), so concurrent saves for the same branch cannot pick the
                // same number.
                if (!isMySql)
                {
                    seqLock = _sequenceLocks.GetOrAdd($"Productos_{sucursalId}", static _ => new SemaphoreSlim(1, 1));
                }
                // The loop repeats only through the continue statements in the duplicate-number
                // handlers; every other path returns or throws.
                while (true)
                {
                    // Reset on each pass because the lock is taken again on each pass; the flag
                    // stops a catch block from releasing a lock that was already released after
                    // the write.
                    var seqLockReleased = false;
                    if (seqLock != null)
                    {
                        await seqLock.WaitAsync(cancellationToken);
                    }
                    DbTransaction beganTransaction;
                    try
                    {
                        // If the transaction cannot begin, the lock is released here, because the
                        // catch blocks below only cover code that runs once the transaction
                        // exists.
                        beganTransaction = await connection.BeginTransactionAsync(cancellationToken);
                    }
                    catch
                    {
                        seqLock?.Release();
                        throw;
                    }
                    // await using disposes the transaction on every exit from the pass, including
                    // continue.
                    await using var transaction = beganTransaction;
                    try
                    {
                        // Used only by the INSERT to fill FechaRegistro; on SQLite this stores
                        // local time.
                        var nowFunc = isMySql ? "NOW()" : "datetime('now','localtime')";

                        // Si el producto ya trae un NumeroSucursal provisorio (asignado al agregar
                        // a la grilla), lo reutilizamos para que el "Nº" mostrado en la lista coincida
                        // con el que queda persistido en la base.
                        var numeroSucursal = producto.NumeroSucursal.GetValueOrDefault() > 0
                            ? producto.NumeroSucursal.GetValueOrDefault()
                            : 0L;

                        if (isUpdate)
                        {
                            // On update, the stored number takes precedence: stored 42 with
                            // provisional 7 gives 42, while a NULL column or a missing row keeps
                            // the provisional 7.
                            var existing = await connection.ExecuteScalarAsync<long?>(
                                new CommandDefinition("SELECT NumeroSucursal FROM Productos WHERE Id = @Id LIMIT 1", new { Id = producto.Id }, transaction, cancellationToken: cancellationToken));
                            numeroSucursal = existing.GetValueOrDefault(numeroSucursal);
                        }

                        // Asignación atómica del número de sucursal (ver GetNextNumeroSucursalAsync).
                        if (numeroSucursal <= 0)
                        {
                            // Called only when neither the product nor the stored row supplies a
                            // positive number, and it runs inside the same transaction as the
                            // write.
                            var n = await GetNextNumeroSucursalAsync(connection, isMySql, "Productos", sucursalId, transaction, cancellationToken);
                            numeroSucursal = n;
                        }
                        // Written back so the caller sees the number that was actually persisted.
                        producto.NumeroSucursal = numeroSucursal;

                        // The UPDATE never replaces a NumeroSucursal that is already set, and it
                        // does not touch SucursalId or FechaRegistro. When branch scoping is on,
                        // it matches rows of this branch or rows with a NULL SucursalId. If no row
                        // matches, zero rows change, no error is raised, and the passed-in Id is
                        // still returned.
                        var sql = isUpdate
                            ? $@"UPDATE Productos SET Articulo=@Articulo, Marca=@Marca, CodigoBarra=@CodigoBarra,
                      Categoria=@Categoria, Dato=@Dato, UnidadMedida=@UnidadMedida, Talle=@Talle, Color=@Color,
                           VarianteAtributo1Nombre=@VarianteAtributo1Nombre, VarianteAtributo2Nombre=@VarianteAtributo2Nombre,
                           ImagenPath=@ImagenPath, ImagenUrl=@ImagenUrl, ImagenKey=@ImagenKey, Cantidad=@Cantidad, StockMinimo=@StockMinimo, VentaPorPeso=@VentaPorPeso, ToleranciaPeso=@ToleranciaPeso, AlicuotaIva=@AlicuotaIva, IvaGestionPorcentaje=@IvaGestionPorcentaje, Precio=@Precio, PrecioUnitario=@PrecioUnitario,
                           PrecioVenta=@PrecioVenta, PrecioVenta2=@PrecioVenta2, PrecioVenta3=@PrecioVenta3, PrecioVenta4=@PrecioVenta4, PrecioVenta5=@PrecioVenta5,
                           ProveedorPredeterminadoID = @ProveedorPredeterminadoID, PadreID=@PadreID,
                           NumeroSucursal=COALESCE(NumeroSucursal, @NumeroSucursal)
                        WHERE Id=@Id{(scopeBySucursal ? " AND COALESCE(SucursalId, @SucursalId) = @SucursalId" : string.Empty)}"
                            : $@"INSERT INTO Productos (SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, ImagenPath, ImagenUrl, ImagenKey, Cantidad, StockMinimo, VentaPorPeso, ToleranciaPeso, AlicuotaIva, IvaGestionPorcentaje, Precio,
                             PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ProveedorPredeterminadoID, FechaRegistro, PadreID)
                          VALUES (@SucursalId, @NumeroSucursal, @Articulo, @Marca, @CodigoBarra, @Categoria, @Dato, @UnidadMedida, @Talle, @Color, @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ImagenPath, @ImagenUrl, @ImagenKey, @Cantidad, @StockMinimo, @VentaPorPeso, @ToleranciaPeso, @AlicuotaIva, @IvaGestionPorcentaje, @Precio,
                                  @PrecioUnitario, @PrecioVenta, @PrecioVenta2, @PrecioVenta3, @PrecioVenta4, @PrecioVenta5, @ProveedorPredeterminadoID, {nowFunc}, @PadreID)";

                        if (isUpdate && BusinessRegion.IsUruguay)
                        {
                            // Uruguayan updates keep the column's current AlicuotaIva instead of
                            // writing the zero set earlier, while inserts still store zero. The
                            // Replace needs the exact text "AlicuotaIva=@AlicuotaIva," in the
                            // UPDATE, so changing its spacing would silently disable it.
                            sql = sql.Replace("AlicuotaIva=@AlicuotaIva,", "AlicuotaIva=AlicuotaIva,", StringComparison.Ordinal);
                        }
                        // Only the file name of the local image path is stored, for example
                        // "C:\fotos\a.jpg" becomes "a.jpg". Blank image fields are stored as NULL.
                        var imagenPathFileName = string.IsNullOrWhiteSpace(producto.ImagenPath) ? null : Path.GetFileName(producto.ImagenPath);
                        var imagenUrl = string.IsNullOrWhiteSpace(producto.ImagenUrl) ? null : producto.ImagenUrl.Trim();
                        var imagenKey = string.IsNullOrWhiteSpace(producto.ImagenKey) ? null : producto.ImagenKey.Trim();
                        // A weight tolerance is kept only for products sold by weight outside
                        // clothing mode; otherwise it becomes null, and that value is also written
                        // back to the product.
                        var toleranciaPeso = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria
                            ? PesoHelper.ObtenerToleranciaEfectiva(ventaPorPeso: true, producto.ToleranciaPeso)
                            : (decimal?)null;
                        producto.ToleranciaPeso = toleranciaPeso;

                        var parameters = new DynamicParameters();
                        // Id is bound on inserts too, but only the UPDATE statement references it.
                        parameters.Add("Id", producto.Id, DbType.Int32);
                        parameters.Add("SucursalId", sucursalId, DbType.Int32);
                        parameters.Add("NumeroSucursal", numeroSucursal, DbType.Int64);
                        parameters.Add("Articulo", producto.Articulo, DbType.String);
                        parameters.Add("Marca", producto.Marca, DbType.String);
                        parameters.Add("CodigoBarra", producto.CodigoBarra, DbType.String);
                        parameters.Add("Categoria", producto.Categoria, DbType.String);
                        parameters.Add("Dato", producto.Dato, DbType.String);
                        parameters.Add("UnidadMedida", producto.UnidadMedida, DbType.String);
                        parameters.Add("Talle", producto.Talle, DbType.String);
                        parameters.Add("Color", producto.Color, DbType.String);
                        parameters.Add("VarianteAtributo1Nombre", producto.VarianteAtributo1Nombre, DbType.String);
                        parameters.Add("VarianteAtributo2Nombre", producto.VarianteAtributo2Nombre, DbType.String);
                        parameters.Add("ImagenPath", imagenPathFileName, DbType.String);
                        parameters.Add("ImagenUrl", imagenUrl, DbType.String);
                        parameters.Add("ImagenKey", imagenKey, DbType.String);
                        // Quantities and the weight tolerance are bound with scale 7, while prices
                        // and percentages use scale 2, all with precision 18.
                        AddDecimalParameter(parameters, "Cantidad", producto.Cantidad, scale: 7, precision: 18);
                        AddDecimalParameter(parameters, "StockMinimo", producto.StockMinimo, scale: 7, precision: 18);
                        AddDecimalParameter(parameters, "IvaGestionPorcentaje", producto.IvaGestionPorcentaje, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "AlicuotaIva", producto.AlicuotaIva, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "Precio", producto.Precio, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioUnitario", producto.PrecioUnitario, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioVenta", producto.PrecioVenta, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioVenta2", producto.PrecioVenta2, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioVenta3", producto.PrecioVenta3, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioVenta4", producto.PrecioVenta4, scale: 2, precision: 18);
                        AddDecimalParameter(parameters, "PrecioVenta5", producto.PrecioVenta5, scale: 2, precision: 18);
                        parameters.Add("ProveedorPredeterminadoID", producto.ProveedorPredeterminadoID, DbType.Int32);
                        parameters.Add("PadreID", producto.PadreID, DbType.Int32);
                        // The boolean is stored as the integer 1 or 0.
                        parameters.Add("VentaPorPeso", producto.VentaPorPeso ? 1 : 0, DbType.Int32);
                        AddDecimalParameter(parameters, "ToleranciaPeso", toleranciaPeso, scale: 7, precision: 18);
                        try
                        {
                            // Any failure whose message mentions AlicuotaIVA is rethrown as an
                            // InvalidOperationException naming the rate and the article. That
                            // exception normally reaches the generic handler below, which rolls
                            // back and logs it.
                            await connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken));
                        }
                        catch (Exception exIva) when (exIva.Message.Contains("AlicuotaIVA", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException($"La alícuota de IVA ({producto.AlicuotaIva}) del producto '{producto.Articulo}' no es válida para la base de datos.", exIva);
                        }

                        // The lock is released right after the write, before the id lookup, the
                        // parent recalculation and the commit, so other saves for the branch can
                        // proceed sooner.
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }

                        if (!isUpdate)
                        {
                            // The last-insert functions report the id generated on this
                            // connection, so they are read immediately after the INSERT and inside
                            // the same transaction. The result is narrowed to int.
                            var newId = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                                ? await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: transaction, cancellationToken: cancellationToken))
                                : await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_insert_rowid();", transaction: transaction, cancellationToken: cancellationToken));
                            producto.Id = (int)newId;
                        }
                        if (producto.PadreID.HasValue && producto.PadreID.Value > 0)
                        {
                            // The parent's quantity is recalculated inside the same transaction,
                            // so the parent total commits or rolls back together with the child
                            // row.
                            await RecalculateParentQuantityAsync(connection, transaction, producto.PadreID.Value, IsTiendaNubeCloudSyncEnabled, cancellationToken);
                        }

                        // A commit failure is caught by the handlers below, which roll back and
                        // rethrow it.
                        await transaction.CommitAsync(cancellationToken);
                        return producto.Id;
                    }
                    catch (MySqlException ex) when (isMySql
                                                    && !repairedNumeroSucursalSequence
                                                    && IsProductoNumeroSucursalDuplicate(ex))
                    {
                        var rolledBacked = await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProductoForImport.Reintento");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        if (!rolledBacked)
                        {
                            throw;
                        }

                        repairedNumeroSucursalSequence = true;
                        // Clearing the number makes the next pass request a fresh one instead of
                        // reusing the conflicting value, unless an update finds a stored number
                        // first.
                        producto.NumeroSucursal = null;
                        // Runs outside any transaction (null), since the failed transaction has
                        // already been rolled back.
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, isMySql: true, "Productos", sucursalId, null, cancellationToken);
                        continue;
                    }
                    catch (Exception ex) when (!isMySql
                                                && !repairedNumeroSucursalSequence
                                                && IsProductoNumeroSucursalDuplicateSqlite(ex))
                    {
                        var rolledBacked = await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProductoForImport.Reintento");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        if (!rolledBacked)
                        {
                            throw;
                        }

                        repairedNumeroSucursalSequence = true;
                        producto.NumeroSucursal = null;
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, isMySql: false, "Productos", sucursalId, null, cancellationToken);
                        continue;
                    }
                    catch (StockCantidadFueraDeRangoException)
                    {
                        // A range error that is already of the domain type is rethrown unchanged
                        // after the rollback.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProductoForImport");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        throw;
                    }
                    catch (MySqlException ex) when (isMySql
                                                    && IsMySqlCantidadOutOfRangeException(ex))
                    {
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProductoForImport");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        LogCantidadStorageViolation(producto.Cantidad, $"importar el producto '{producto.Articulo}'");
                        throw new StockCantidadFueraDeRangoException(
                            $"La cantidad del producto '{producto.Articulo}' excede el rango soportado por la base de datos.",
                            ex);
                    }
                    catch (Exception ex)
                    {
                        // All other failures, including a second duplicate after the retry, are
                        // rolled back, have the lock released, are checked for a plan-limit
                        // mapping, and are otherwise logged with IsUpdate and Engine and rethrown.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProductoForImport");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        // No transaction is passed because the current one has just been rolled
                        // back.
                        var mappedLimitException = await TryMapPlanLimitExceptionAsync(ex, connection, null, cancellationToken);
                        if (mappedLimitException != null)
                        {
                            throw mappedLimitException;
                        }
                        AppLog.Error("Stock", "ImportarProductoDb", "No se pudo importar el producto en la base de datos.", ex,
                            resultado: "FALLA",
                            entidad: "Producto",
                            entidadId: producto.Id > 0 ? producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                            extra: new Dictionary<string, string>
                            {
                                ["IsUpdate"] = isUpdate ? "SI" : "NO",
                                ["Engine"] = _engine
                            });
                        throw;
                    }
                }
            }, cancellationToken, commandTimeoutSeconds: ProductWriteMySqlCommandTimeoutSeconds, operationName: nameof(SaveProductoForImportAsync));
        }

        private static bool HasImageForLimit(Producto producto)
        {
            // A product counts toward the image limit when either its URL or its local path is
            // non-blank.
            return !string.IsNullOrWhiteSpace(producto.ImagenUrl) || !string.IsNullOrWhiteSpace(producto.ImagenPath);
        }

        /// <summary>
        /// Checks plan limits on MySQL only and returns silently when no snapshot is available. It
        /// throws an InvalidOperationException once a limit is reached.
        /// </summary>
        private async Task EnforceProductLimitAsync(DbConnection connection, DbTransaction transaction, Producto producto, CancellationToken cancellationToken)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var snapshot = await GetPlanLimitSnapshotAsync(connection, transaction, cancellationToken);
            if (snapshot is null)
            {
                return;
            }

            // A null or zero maximum means no limit. With MaxProducts 100 and ActualProducts 100,
            // the >= comparison blocks the write; with MaxProducts null, writes are never blocked
            // by product count.
            var maxProducts = snapshot.MaxProducts ?? 0;
            var maxImages = snapshot.MaxImages ?? 0;
            var producesImage = HasImageForLimit(producto);
            var blockByProducts = maxProducts > 0 && snapshot.ActualProducts >= maxProducts;
            // The image limit applies only when this product carries an image.
            var blockByImages = producesImage && maxImages > 0 && snapshot.ActualImages >= maxImages;
            if (!blockByProducts && !blockByImages)
            {
                return;
            }

            // When both limits are hit, the product-limit message is the one reported.
            var message = blockByProducts
                ? BuildPlanLimitMessage("productos", snapshot.ActualProducts, snapshot.MaxProducts)
                : BuildPlanLimitMessage("imágenes", snapshot.ActualImages, snapshot.MaxImages);

            AppLog.Advertencia(
                "Stock",
                "LimitePlan",
                message,
                resultado: "BLOQUEADO",
                extra: BuildPlanLimitExtras(snapshot));

            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Maps a MySqlException with error 1644 or SQLSTATE "45000" whose message carries a limit
        /// marker to an InvalidOperationException with a readable message. It returns null for
        /// anything else, so the caller rethrows the original error.
        /// </summary>
        private async Task<Exception?> TryMapPlanLimitExceptionAsync(Exception ex, DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
        {
            if (ex is not MySqlException mysqlEx)
            {
                return null;
            }

            string? limitKey = null;
            if (mysqlEx.Number == 1644 || string.Equals(mysqlEx.SqlState, "45000", StringComparison.OrdinalIgnoreCase))
            {
                // The products marker is checked first, so a message containing both markers is
                // reported as a product limit.
                if (mysqlEx.Message.Contains("LIMIT_PRODUCTS_EXCEEDED", StringComparison.OrdinalIgnoreCase))
                {
                    limitKey = "productos";
                }
                else if (mysqlEx.Message.Contains("LIMIT_IMAGES_EXCEEDED", StringComparison.OrdinalIgnoreCase))
                {
                    limitKey = "imágenes";
                }
            }

            if (limitKey == null)
            {
                return null;
            }

            // The snapshot is read again to fill in the message. If it is null, the message uses a
            // current count of 0 and no maximum, and no warning is logged.
            var snapshot = await GetPlanLimitSnapshotAsync(connection, transaction, cancellationToken);
            var current = limitKey == "productos" ? snapshot?.ActualProducts ?? 0 : snapshot?.ActualImages ?? 0;
            var max = limitKey == "productos" ? snapshot?.MaxProducts : snapshot?.MaxImages;
            var message = BuildPlanLimitMessage(limitKey, current, max);

            if (snapshot != null)
            {
                AppLog.Advertencia(
                    "Stock",
                    "LimitePlan",
                    message,
                    resultado: "BLOQUEADO",
                    extra: BuildPlanLimitExtras(snapshot));
            }

            return new InvalidOperationException(message);
        }
    }
}
