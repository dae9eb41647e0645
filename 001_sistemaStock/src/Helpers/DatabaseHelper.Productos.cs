/*
 * Saves and reads catalog products on SQLite or MySQL through Dapper, as one part of the
 * DatabaseHelper class. A save first normalizes the product. Then, inside the retry wrapper, it
 * opens a transaction, assigns the per-branch NumeroSucursal, runs the INSERT or UPDATE and
 * applies the stock delta. It then syncs images, queues the Tienda Nube upsert, syncs lot prices
 * and commits, and only after the commit raises price-change events. On SQLite a per-branch
 * semaphore from the shared _sequenceLocks dictionary serializes number assignment and the write,
 * and a duplicate NumeroSucursal triggers one sequence repair and a second pass of the loop. The
 * readers build engine-specific SELECTs that cast decimal columns to REAL on SQLite, and the list
 * readers narrow by branch when a scope clause applies.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Inserts (isUpdate false) or updates a product and adds cantidadAgregar to its stock in
        /// one transaction, returning the product Id; on insert the new Id is also written back to
        /// producto.Id. The model is changed along the way: SucursalId, NumeroSucursal,
        /// SucursalCodigo, ToleranciaPeso, PadreID and Cantidad may all be modified, and the early
        /// ones stay modified even when the call later throws.
        /// </summary>
        public async Task<int> SaveProductoConStockAsync(Producto producto, decimal cantidadAgregar, bool isUpdate, CancellationToken cancellationToken = default)
        {
            // In Uruguay the IvaGestionPorcentaje is checked first, ahead of any database call.
            if (BusinessRegion.IsUruguay)
                IvaGestionUyPolicy.Validate(producto.IvaGestionPorcentaje);
            // The added quantity goes through PesoHelper.AjustarAPeso once, before the retry loop,
            // so every attempt applies the same adjusted delta.
            cantidadAgregar = PesoHelper.AjustarAPeso(cantidadAgregar);
            // The branch comes from the current scope rather than from the model and overwrites
            // producto.SucursalId; the same value feeds the INSERT, the UPDATE scope filter and
            // the sequence lock key.
            var sucursalId = GetScopedProductoSucursalId();
            producto.SucursalId = sucursalId;
            NormalizeProductoTextForPersistence(producto);
            VariantValueNormalizer.NormalizeProductoVariants(producto);
            var scopeBySucursal = ShouldScopeProductosBySucursal();
            // A product that names itself as its parent becomes a root product; this is only
            // checked when it already has an Id, since a new product has Id 0.
            if (producto.Id > 0 && producto.PadreID == producto.Id)
                producto.PadreID = null;

            // Runs once per call, outside the retry wrapper, so retries do not repeat it.
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            // El reintento envuelve BeginTransaction + cuerpo + Commit: en sqlite.org, SQLITE_BUSY
            // puede aparecer en cualquier punto incluyendo Commit (en modo WAL de forma muy específica).
            return await ExecuteWithRetryAsync(async (connection) =>
            {
                // isMySql is computed from _engine on each attempt; any engine other than MySql
                // (ignoring case) takes the SQLite paths, including the sequence lock and
                // last_insert_rowid.
                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                // Allows exactly one sequence repair per call: once this is set, a second
                // duplicate NumeroSucursal error no longer matches the repair filters and falls to
                // the later handlers.
                var repairedNumeroSucursalSequence = false;
                // Stays null on MySQL, where no in-process lock is taken and every Release below
                // is skipped.
                SemaphoreSlim? seqLock = null;
                // Bajo cola en SQLite, el MAX + INSERT se serializa por sucursal, no por motor de archivo compartido.
                if (!isMySql)
                    seqLock = _sequenceLocks.GetOrAdd($"Productos_{sucursalId}", _ => new SemaphoreSlim(1, 1));
                // Each pass is one full attempt; the loop only repeats after a duplicate-number
                // repair catch, since every other path returns or throws.
                while (true)
                {
                    // Reset on every pass because the lock is taken again at the top of each pass;
                    // it stops the semaphore from being released twice when it was already freed
                    // after the write and a later step fails.
                    var seqLockReleased = false;
                    if (seqLock != null)
                        await seqLock.WaitAsync(cancellationToken);
                    DbTransaction transaction;
                    try
                    {
                        // The lock is already held here, so if BeginTransaction fails it must be
                        // released before rethrowing, or the branch would stay blocked for other
                        // saves.
                        transaction = await connection.BeginTransactionAsync(cancellationToken);
                    }
                    catch
                    {
                        seqLock?.Release();
                        throw;
                    }
                    try
                    {
                        var isTiendaNubeCloud = IsTiendaNubeCloudSyncEnabled;
                        var nowFunc = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                            ? "NOW()"
                            : "datetime('now','localtime')";
                        // The pattern "is > 0" turns a null, zero or negative number into 0, which
                        // means "not assigned yet".
                        long numeroSucursal = producto.NumeroSucursal is > 0 ? producto.NumeroSucursal.Value : 0;
                        if (!isUpdate)
                        {
                            // The plan product limit is only enforced for inserts, and inside the
                            // transaction, so the count it checks and the INSERT see the same
                            // state.
                            await EnforceProductLimitAsync(connection, transaction, producto, cancellationToken);
                        }
                        else
                        {
                            await CloudOfflineProductEditScope.RecordBeforeUpdateAsync(connection, transaction, producto.Id, cancellationToken);
                            // On update the stored NumeroSucursal wins over the one in the model;
                            // if the stored value is NULL the model's value is kept, and if that
                            // is 0 a new number is assigned below.
                            var numeroSucursalGuardado = await connection.ExecuteScalarAsync<long?>(
                                new CommandDefinition("SELECT NumeroSucursal FROM Productos WHERE Id = @Id LIMIT 1",
                                    new { Id = producto.Id }, transaction, cancellationToken: cancellationToken));
                            numeroSucursal = numeroSucursalGuardado ?? numeroSucursal;
                        }
                        // Example: an insert with NumeroSucursal null gives 0 here, so the next
                        // Productos number for this branch is fetched; on SQLite this runs under
                        // the branch lock, which stays held until the write has run.
                        if (numeroSucursal <= 0)
                        {
                            numeroSucursal = await GetNextNumeroSucursalAsync(connection, isMySql, "Productos", sucursalId, transaction, cancellationToken);
                        }
                        producto.NumeroSucursal = numeroSucursal;
                        // Only filled when the model has no code yet; an existing SucursalCodigo
                        // is kept.
                        producto.SucursalCodigo ??= await GetSucursalCodigoAsync(connection, sucursalId, transaction, cancellationToken);
                        string sql;
                        if (isUpdate)
                        {
                            // COALESCE keeps the UPDATE from replacing an existing NumeroSucursal,
                            // and Cantidad is not in the SET list, so in this method stock changes
                            // only through the delta applied later. With branch scoping, rows
                            // whose SucursalId is NULL still match: for @SucursalId 3,
                            // COALESCE(NULL, 3) = 3. UpdatedAtUtc is set with UTC_TIMESTAMP() and
                            // only when Tienda Nube cloud sync is on.
                            sql = @"UPDATE Productos SET Articulo=@Articulo, Marca=@Marca, CodigoBarra=@CodigoBarra,
                      Categoria=@Categoria, Dato=@Dato, UnidadMedida=@UnidadMedida, Talle=@Talle, Color=@Color,
                           VarianteAtributo1Nombre=@VarianteAtributo1Nombre, VarianteAtributo2Nombre=@VarianteAtributo2Nombre,
                           ImagenPath=@ImagenPath, ImagenUrl=@ImagenUrl, ImagenKey=@ImagenKey, StockMinimo=@StockMinimo, VentaPorPeso=@VentaPorPeso, ToleranciaPeso=@ToleranciaPeso, AlicuotaIva=@AlicuotaIva, IvaGestionPorcentaje=@IvaGestionPorcentaje, Precio=@Precio, PrecioUnitario=@PrecioUnitario,
                           PrecioVenta=@PrecioVenta, PrecioVenta2=@PrecioVenta2, PrecioVenta3=@PrecioVenta3, PrecioVenta4=@PrecioVenta4, PrecioVenta5=@PrecioVenta5,
                           ProveedorPredeterminadoID = @ProveedorPredeterminadoID, PadreID=@PadreID,
                           NumeroSucursal=COALESCE(NumeroSucursal, @NumeroSucursal)" +
                          (isTiendaNubeCloud ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) + @"
                        WHERE Id=@Id" +
                        (scopeBySucursal ? @" AND COALESCE(SucursalId, @SucursalId) = @SucursalId" : string.Empty);
                        }
                        else
                        {
                            // The insert writes Cantidad from the model and stamps FechaRegistro
                            // with the engine's own clock expression from nowFunc; UpdatedAtUtc is
                            // added as both a column and a value only under Tienda Nube cloud
                            // sync.
                            sql = @"INSERT INTO Productos (SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, ImagenPath, ImagenUrl, ImagenKey, Cantidad, StockMinimo, VentaPorPeso, ToleranciaPeso, AlicuotaIva, IvaGestionPorcentaje, Precio,
                             PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ProveedorPredeterminadoID, FechaRegistro, PadreID" +
                          (isTiendaNubeCloud ? ", UpdatedAtUtc" : string.Empty) + @")
                          VALUES (@SucursalId, @NumeroSucursal, @Articulo, @Marca, @CodigoBarra, @Categoria, @Dato, @UnidadMedida, @Talle, @Color, @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ImagenPath, @ImagenUrl, @ImagenKey, @Cantidad, @StockMinimo, @VentaPorPeso, @ToleranciaPeso, @AlicuotaIva, @IvaGestionPorcentaje, @Precio,
                                  @PrecioUnitario, @PrecioVenta, @PrecioVenta2, @PrecioVenta3, @PrecioVenta4, @PrecioVenta5, @ProveedorPredeterminadoID, " +
                               nowFunc + ", @PadreID" +
                           (isTiendaNubeCloud ? ", UTC_TIMESTAMP()" : string.Empty) + @")";
                        }

                        // For Uruguayan updates the stored AlicuotaIva is kept by turning its
                        // assignment into a self-assignment; the ordinal Replace relies on the
                        // exact text "AlicuotaIva=@AlicuotaIva," in the UPDATE, so editing that
                        // fragment silently turns this rule off.
                        if (isUpdate && BusinessRegion.IsUruguay)
                            sql = sql.Replace("AlicuotaIva=@AlicuotaIva,", "AlicuotaIva=AlicuotaIva,", StringComparison.Ordinal);

                        // Only the file name of ImagenPath is stored, so "imgs/a.png" is saved as
                        // "a.png"; a blank value in any of the three image fields becomes NULL,
                        // and the URL and key are trimmed.
                        var img = string.IsNullOrWhiteSpace(producto.ImagenPath) ? null : Path.GetFileName(producto.ImagenPath);
                        var imgUrl = string.IsNullOrWhiteSpace(producto.ImagenUrl) ? null : producto.ImagenUrl.Trim();
                        var imgKey = string.IsNullOrWhiteSpace(producto.ImagenKey) ? null : producto.ImagenKey.Trim();
                        string? previousImageFile = null;
                        string? previousImageUrl = null;
                        string? previousImageKey = null;
                        if (isUpdate)
                        {
                            // The stored image fields are read before the write so
                            // SyncSharedImageAsync can compare old and new values, and so a
                            // missing key can be carried over; if the row is absent,
                            // QueryFirstOrDefault on the value tuple gives all nulls.
                            var previousImage = await connection.QueryFirstOrDefaultAsync<(string? ImagenPath, string? ImagenUrl, string? ImagenKey)>(
                                new CommandDefinition(
                                    "SELECT ImagenPath, ImagenUrl, ImagenKey FROM Productos WHERE Id = @Id LIMIT 1",
                                    new { Id = producto.Id },
                                    transaction,
                                    cancellationToken: cancellationToken));
                            previousImageFile = previousImage.ImagenPath;
                            previousImageUrl = previousImage.ImagenUrl;
                            previousImageKey = previousImage.ImagenKey;

                            // When the caller sends no key but the file name and URL match the
                            // stored ones ignoring case, the stored key is kept. For example, file
                            // "FOTO.jpg" against stored "foto.jpg" with both URLs null keeps the
                            // old key, because two nulls compare equal.
                            if (string.IsNullOrWhiteSpace(imgKey) &&
                                string.Equals(img, previousImageFile, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(imgUrl, previousImageUrl, StringComparison.OrdinalIgnoreCase))
                            {
                                imgKey = previousImageKey;
                            }
                        }

                        // Guardar NULL en lugar de 0 cuando no aplica.
                        producto.ToleranciaPeso = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria
                            ? PesoHelper.ObtenerToleranciaEfectiva(true, producto.ToleranciaPeso)
                            : null;

                        // Checks the model's Cantidad against the storage limits before any write,
                        // and names the product in the message.
                        EnsureCantidadInputFitsStorageLimits(
                            producto.Cantidad,
                            $"guardar el producto '{producto.Articulo}'");

                        // VentaPorPeso is sent as 1 or 0 on both engines; the object carries both
                        // Id and SucursalId, so one parameter set serves the INSERT and the scoped
                        // UPDATE.
                        var parameters = PrepareParameters(new
                        {
                            Id = producto.Id,
                            SucursalId = sucursalId,
                            NumeroSucursal = numeroSucursal,
                            Articulo = producto.Articulo,
                            Marca = producto.Marca,
                            CodigoBarra = producto.CodigoBarra,
                            Categoria = producto.Categoria,
                            Dato = producto.Dato,
                            UnidadMedida = producto.UnidadMedida,
                            Talle = producto.Talle,
                            Color = producto.Color,
                            VarianteAtributo1Nombre = producto.VarianteAtributo1Nombre,
                            VarianteAtributo2Nombre = producto.VarianteAtributo2Nombre,
                            ImagenPath = img,
                            ImagenUrl = imgUrl,
                            ImagenKey = imgKey,
                            Cantidad = producto.Cantidad,
                            StockMinimo = producto.StockMinimo,
                            IvaGestionPorcentaje = producto.IvaGestionPorcentaje,
                            AlicuotaIva = producto.AlicuotaIva,
                            Precio = producto.Precio,
                            PrecioUnitario = producto.PrecioUnitario,
                            PrecioVenta = producto.PrecioVenta,
                            PrecioVenta2 = producto.PrecioVenta2,
                            PrecioVenta3 = producto.PrecioVenta3,
                            PrecioVenta4 = producto.PrecioVenta4,
                            PrecioVenta5 = producto.PrecioVenta5,
                            ProveedorPredeterminadoID = producto.ProveedorPredeterminadoID,
                            PadreID = producto.PadreID,
                            VentaPorPeso = producto.VentaPorPeso ? 1 : 0,
                            ToleranciaPeso = producto.ToleranciaPeso
                        });
                        // Prices are read before the UPDATE so that SyncLotesPreciosAsync receives
                        // the values saved before this call; inserts pass null.
                        var preciosPrevios = isUpdate
                            ? await ReadPreciosVentaGuardadosAsync(connection, transaction, producto.Id, cancellationToken)
                            : null;

                        await connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken));
                        // The branch lock is released right after the write, so number assignment
                        // and INSERT are covered as one unit; the remaining steps run without the
                        // lock while the transaction is still open.
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        if (!isUpdate)
                        {
                            // The new Id is read on the same connection and transaction right
                            // after the INSERT, using each engine's last-insert function, and is
                            // then cast to int.
                            var insertedId = isMySql
                                ? await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: transaction, cancellationToken: cancellationToken))
                                : await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_insert_rowid();", transaction: transaction, cancellationToken: cancellationToken));
                            producto.Id = (int)insertedId;
                        }
                        // The stock delta is applied for both insert and update, after the row
                        // exists so that its Id is known.
                        await ApplyCatalogStockDeltaAsync(
                            connection,
                            transaction,
                            producto.Id,
                            producto.Articulo,
                            cantidadAgregar,
                            isTiendaNubeCloud,
                            cancellationToken);
                        // One trace object is shared by the image sync and the lot price sync, and
                        // it is flushed only after both have run.
                        var sharedTrace = new SharedBarcodeTrace();
                        await SyncSharedImageAsync(
                            connection,
                            transaction,
                            producto,
                            img,
                            previousImageFile,
                            imgUrl,
                            previousImageUrl,
                            imgKey,
                            previousImageKey,
                            cancellationToken,
                            trace: sharedTrace);
                        // The Tienda Nube upsert is queued inside the transaction, before the
                        // commit, and the parent Id is passed along.
                        await QueueTiendaNubeSyncAsync(connection, transaction, producto.Id, "upsert", producto.PadreID, null, cancellationToken);
                        bool hasChildVariants = false;
                        // Only a root product with no Talle and no Color is checked for children;
                        // a variant, or a product with its own size or color, always keeps
                        // hasChildVariants false.
                        if (producto.Id > 0 && producto.PadreID == null && string.IsNullOrWhiteSpace(producto.Talle) && string.IsNullOrWhiteSpace(producto.Color))
                        {
                            var childCount = await connection.ExecuteScalarAsync<long>(
                                new CommandDefinition(
                                    "SELECT COUNT(1) FROM Productos WHERE PadreID = @Id",
                                    new { Id = producto.Id },
                                    transaction,
                                    cancellationToken: cancellationToken));
                            hasChildVariants = childCount > 0;
                        }
                        // Receives the prices read before the UPDATE and the child flag, which
                        // together decide how lot prices are synced.
                        await SyncLotesPreciosAsync(connection, transaction, producto, hasChildVariants, scopeBySucursal, sucursalId, isTiendaNubeCloud, preciosPrevios, true, cancellationToken, sharedTrace);

                        // The shared barcode trace is flushed only for standalone products,
                        // meaning neither a parent with children nor a product linked to a parent.
                        if (!hasChildVariants && !VariantModeHelper.HasParentLink(producto))
                            sharedTrace.Flush(producto.Id, producto.CodigoBarra);

                        // On update the quantity is read back inside the transaction after the
                        // delta, so the model gets the stored total rather than a local sum.
                        var cantidadPersistida = isUpdate
                            ? await connection.ExecuteScalarAsync<decimal?>(
                                new CommandDefinition(
                                    "SELECT Cantidad FROM Productos WHERE Id = @Id",
                                    new { Id = producto.Id },
                                    transaction,
                                    cancellationToken: cancellationToken))
                            : (decimal?)null;

                        // The commit goes through DatabaseOutcomeUnknownException.CommitAsync with
                        // the label "SaveProductoConStock"; the model's Cantidad is only updated
                        // after it returns.
                        await DatabaseOutcomeUnknownException.CommitAsync(transaction, cancellationToken, "SaveProductoConStock");
                        // Example for an insert: Cantidad 10 and cantidadAgregar 5 leave the model
                        // at 15. For an update, the value read back before the commit is used
                        // unless it was null.
                        producto.Cantidad = cantidadPersistida ?? producto.Cantidad + cantidadAgregar;
                        // Errors from the price events are logged and swallowed, since the data is
                        // already committed and the method still returns the Id.
                        try
                        {
                            // Commit confirmado: los precios se notifican recién ahora, con la transacción ya cerrada.
                            if (ShouldSyncSharedBarcodePricing(producto, hasChildVariants))
                            {
                                // A null barcode is sent as an empty string, and one event is
                                // raised per price list, numbered 1 to 5.
                                var cfg = producto.CodigoBarra ?? string.Empty;
                                App.RaiseProductPriceChanged(cfg, producto.PrecioVenta, 1);
                                App.RaiseProductPriceChanged(cfg, producto.PrecioVenta2, 2);
                                App.RaiseProductPriceChanged(cfg, producto.PrecioVenta3, 3);
                                App.RaiseProductPriceChanged(cfg, producto.PrecioVenta4, 4);
                                App.RaiseProductPriceChanged(cfg, producto.PrecioVenta5, 5);
                            }
                        }
                        catch (Exception notifyEx)
                        {
                            AppLog.Error("Productos", "NotificarPrecio",
                                "Producto guardado; no se pudo actualizar una vista. Recargar el listado.", notifyEx,
                                resultado: "GUARDADO_CON_ADVERTENCIA", entidadId: producto.Id.ToString());
                        }
                        return producto.Id;
                    }
                    catch (MySqlException ex) when (isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicate(ex))
                    {
                        // Duplicate NumeroSucursal on MySQL: the transaction is rolled back and
                        // the lock is freed if still held. The model's number is cleared so the
                        // next pass assigns a new one, and the branch sequence is resynced from
                        // the current maximum outside any transaction (tx: null) before the loop
                        // tries again.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.NumeroSucursalDuplicadoMySql");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        repairedNumeroSucursalSequence = true;
                        producto.NumeroSucursal = null;
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, isMySql: true, tabla: "Productos", sucursalId: sucursalId, tx: null, ct: cancellationToken);
                    }
                    catch (Exception ex) when (!isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicateSqlite(ex))
                    {
                        // The same repair for SQLite, detected through
                        // IsProductoNumeroSucursalDuplicateSqlite on any exception type; the
                        // semaphore must be released before the next pass, which waits on it
                        // again.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.NumeroSucursalDuplicadoSQLite");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }
                        repairedNumeroSucursalSequence = true;
                        producto.NumeroSucursal = null;
                        await SyncBranchSequenceFromCurrentMaxAsync(connection, isMySql: false, tabla: "Productos", sucursalId: sucursalId, tx: null, ct: cancellationToken);
                    }
                    catch (MySqlException ex) when (isMySql && IsMySqlCantidadOutOfRangeException(ex))
                    {
                        // A MySQL out-of-range error for Cantidad is rolled back and rethrown as
                        // StockCantidadFueraDeRangoException, with the original as the inner
                        // exception, and no retry.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.CantidadFueraDeRango");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }

                        throw new StockCantidadFueraDeRangoException(
                            $"La cantidad del producto '{producto.Articulo}' excede el rango soportado por la base de datos.",
                            ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure rolls back and frees the lock if still held. The error
                        // is then either mapped to a plan-limit exception, checked with no
                        // transaction since it was rolled back, or rethrown unchanged.
                        await RollbackQuietlyAsync(transaction, cancellationToken, "SaveProducto.ErrorGeneral");
                        if (seqLock != null && !seqLockReleased)
                        {
                            seqLock.Release();
                            seqLockReleased = true;
                        }

                        var mappedPlanLimit = await TryMapPlanLimitExceptionAsync(ex, connection, null, cancellationToken);
                        if (mappedPlanLimit != null)
                            throw mappedPlanLimit;

                        throw;
                    }
                    finally
                    {
                        // The transaction is disposed on every path, retry passes included, so
                        // each pass starts with a fresh one.
                        if (transaction != null)
                            await transaction.DisposeAsync();
                    }
                }
            }, cancellationToken, ProductWriteMySqlCommandTimeoutSeconds, "SaveProductoConStockAsync");
        }

        /// <summary>
        /// Reads one product by Id with no branch filter and returns null when no row matches;
        /// ToleranciaPeso and FechaRegistro are not selected, so they keep their default values in
        /// the result.
        /// </summary>
        public async Task<Producto?> GetProductoPorIdAsync(int productoId, CancellationToken cancellationToken = default)
        {
            // En SQLite Cantidad/StockMinimo se castean a REAL, igual que en los demás SELECT del catálogo.
            var cantidad = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(Cantidad AS REAL) AS Cantidad" : "Cantidad";
            var stockMinimo = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(StockMinimo AS REAL) AS StockMinimo" : "StockMinimo";
            var query = $@"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria,
                                   Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre,
                                   ImagenPath, ImagenUrl, ImagenKey, {cantidad}, {stockMinimo}, Precio, PrecioUnitario, PrecioVenta,
                                   PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                   AlicuotaIva, IvaGestionPorcentaje, VentaPorPeso, ProveedorPredeterminadoID, PadreID
                            FROM Productos WHERE Id = @Id";
            return (await QueryReadAsync<Producto>(query, new { Id = productoId }, cancellationToken, nameof(GetProductoPorIdAsync))).FirstOrDefault();
        }

        public async Task<List<Producto>> GetProductosPorIdsAsync(IEnumerable<int> productoIds, CancellationToken cancellationToken = default)
        {
            // Non-positive Ids are dropped and duplicates removed, so {4, 4, 0, 7} becomes {4, 7};
            // an empty set returns an empty list without querying.
            var ids = productoIds.Where(id => id > 0).Distinct().ToArray();
            if (ids.Length == 0) return new List<Producto>();

            // Cantidad/StockMinimo con CAST a REAL en SQLite; en MySQL se leen tal cual.
            var cantidad = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(Cantidad AS REAL) AS Cantidad" : "Cantidad";
            var stockMinimo = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(StockMinimo AS REAL) AS StockMinimo" : "StockMinimo";
            var query = $@"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria,
                                   Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre,
                                   ImagenPath, ImagenUrl, ImagenKey, {cantidad}, {stockMinimo}, Precio, PrecioUnitario, PrecioVenta,
                                   PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                   AlicuotaIva, IvaGestionPorcentaje, VentaPorPeso, ToleranciaPeso, FechaRegistro, ProveedorPredeterminadoID, PadreID
                            FROM Productos
                            WHERE Id IN @Ids";
            var parameters = new DynamicParameters();
            // Dapper expands the Ids array into the values of the IN list.
            parameters.Add("Ids", ids);
            // When a branch scope applies, it is appended with AND and its parameter is added; an
            // empty scope returns every row with the listed Ids.
            var sucursalScope = BuildSucursalScopeClause("Productos", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScope))
            {
                AddSucursalScopeParameter(parameters, "SucursalId");
                query += $" AND {sucursalScope}";
            }

            return await QueryReadAsync<Producto>(query, parameters, cancellationToken, nameof(GetProductosPorIdsAsync));
        }

        /// <summary>
        /// Reads products with an optional column list and optional paging; a null columns argument
        /// selects all default columns, and any names given are placed into the SELECT text as they
        /// are.
        /// </summary>
        public async Task<List<Producto>> GetAllProductosAsync(string[]? columns = null, int? limit = null, int? offset = null, CancellationToken cancellationToken = default)
        {
            // En SQLite las columnas decimales se castean a REAL; en MySQL se leen tal cual.
            var cantidad = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(Cantidad AS REAL) AS Cantidad" : "Cantidad";
            var tolerancia = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(ToleranciaPeso AS REAL) AS ToleranciaPeso" : "ToleranciaPeso";
            var stockMinimo = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(StockMinimo AS REAL) AS StockMinimo" : "StockMinimo";

            var selectedColumns = columns?.ToList() ?? new List<string>
            {
                "Id",
                "SucursalId",
                "NumeroSucursal",
                "Articulo",
                "Marca",
                "CodigoBarra",
                "Categoria",
                "Dato",
                "UnidadMedida",
                "Talle",
                "Color",
                "VarianteAtributo1Nombre",
                "VarianteAtributo2Nombre",
                "ImagenPath",
                "ImagenUrl",
                "ImagenKey",
                "Cantidad",
                "StockMinimo",
                "Precio",
                "PrecioUnitario",
                "PrecioVenta",
                "PrecioVenta2",
                "PrecioVenta3",
                "PrecioVenta4",
                "PrecioVenta5",
                "AlicuotaIva",
                "IvaGestionPorcentaje",
                "VentaPorPeso",
                "ToleranciaPeso",
                "FechaRegistro",
                "ProveedorPredeterminadoID",
                "PadreID"
            };

            // Cantidad, ToleranciaPeso and StockMinimo are replaced by their engine-specific
            // expressions, matched ignoring case; other names pass through unchanged.
            var selectColumns = selectedColumns.Select(c =>
                c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) ? cantidad :
                c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase) ? tolerancia :
                c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase) ? stockMinimo :
                c);
            var parameters = new DynamicParameters();
            var query = "SELECT " + string.Join(",", selectColumns) + " FROM Productos";
            // The branch scope becomes the only WHERE clause and comes before LIMIT and OFFSET, so
            // paging applies to the scoped rows.
            var sucursalScope = BuildSucursalScopeClause("Productos", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScope))
            {
                AddSucursalScopeParameter(parameters, "SucursalId");
                query += $" WHERE {sucursalScope}";
            }

            // Example: limit 50 with offset 100 gives "LIMIT @Limit OFFSET @Offset", and a limit
            // alone gives just LIMIT; an offset without a limit goes to the branch below.
            if (limit.HasValue)
            {
                query += " LIMIT @Limit";
                if (offset.HasValue)
                {
                    query += " OFFSET @Offset";
                }
            }
            else if (offset.HasValue)
            {
                // An offset with no limit needs a LIMIT clause. SQLite reads a negative LIMIT as
                // no upper bound; MySQL rejects it and gets its largest row count instead.
                query += _engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase) ? " LIMIT 18446744073709551615 OFFSET @Offset" : " LIMIT -1 OFFSET @Offset";
            }

            // Both parameters are always added, as null when absent, and are simply unused when
            // the query text does not name them.
            parameters.Add("Limit", limit, DbType.Int32);
            parameters.Add("Offset", offset, DbType.Int32);

            return await QueryReadAsync<Producto>(query, parameters, cancellationToken, nameof(GetAllProductosAsync));
        }
    }
}
