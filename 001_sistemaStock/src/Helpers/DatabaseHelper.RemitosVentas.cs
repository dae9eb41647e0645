/*
 * Saves a delivery note (Remito) and its line items in one transaction, on MySQL or SQLite
 * depending on the configured engine. InsertRemitoAsync first checks for an existing row with the
 * same OfflineSyncId, then gets the branch and internal numbers. For notes that come from a sale,
 * it checks the quantities still pending on that sale. It then inserts the header, whose
 * parameters BuildRemitoInsertParameters builds, and the items, and may apply stock targets from a
 * confirmed cart. A duplicate internal number restarts the whole transaction with a new number.
 */
using System.Data.Common;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    /// <summary>
    /// Returns the new id, or the id already stored for the same OfflineSyncId. On success it
    /// writes FechaHora, Id, NumeroSucursal and NumeroInterno back to the remito, and RemitoId and
    /// SucursalId to every item.
    /// </summary>
    public async Task<long> InsertRemitoAsync(Remito remito, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(remito);
        // A note with no items is rejected before any database work happens.
        if (remito.Items == null || remito.Items.Count == 0)
        {
            throw new InvalidOperationException("Un remito debe tener al menos un articulo.");
        }

        // Setup runs once per call, outside the retry loop and the transaction.
        await EnsureDatabaseSetupAsync(cancellationToken);
        await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
        bool isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
        // The last-insert-id function differs by engine. It is read on the same connection right
        // after the header insert.
        string lastId = isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()";
        // The catch filter retries while this is below 5, so there are at most six attempts: the
        // first plus five retries. After that the duplicate error propagates.
        int numeroConflictAttempts = 0;

        while (true)
        {
            try
            {
                return await RunInTransactionAsync(async (conn, tx) =>
                {
                    // Makes the insert idempotent for offline sync. If the id already exists, it
                    // is returned without inserting anything or updating the remito object.
                    if (!string.IsNullOrWhiteSpace(remito.OfflineSyncId))
                    {
                        var existingId = await conn.ExecuteScalarAsync<long>(
                            new CommandDefinition(
                                "SELECT Id FROM Remitos WHERE OfflineSyncId = @OfflineSyncId LIMIT 1",
                                new { OfflineSyncId = remito.OfflineSyncId },
                                tx,
                                cancellationToken: cancellationToken));

                        if (existingId > 0)
                        {
                            return existingId;
                        }
                    }

                    // This resolved branch id is used for numbering, the header row and every item
                    // row.
                    int sucursalId = ResolveRemitoSucursalId(remito.SucursalId);
                    long numeroSucursal = await GetNextNumeroSucursalAsync(
                        conn,
                        isMySql,
                        "Ventas",
                        sucursalId,
                        tx,
                        cancellationToken);

                    string numeroInterno = remito.NumeroInterno;
                    // A number is generated only when the caller gave none. A retry clears it so a
                    // fresh one is requested.
                    if (string.IsNullOrWhiteSpace(numeroInterno))
                    {
                        var next = await GetNextNumeroInternoAsync(conn, isMySql, cancellationToken, tx, sucursalId);
                        numeroInterno = next ?? throw new InvalidOperationException("No se pudo obtener el numero interno del remito.");
                    }

                    // The balance check happens before any insert, so an over-delivery throws
                    // before this note writes anything.
                    await ValidarSaldoRemitibleEnTransaccionAsync(conn, tx, remito, cancellationToken);
                    DateTime ahora = DateTime.Now;
                    // A default FechaHora becomes the local time now. UpdatedAtUtc gets the same
                    // local value.
                    remito.FechaHora = remito.FechaHora == default ? ahora : remito.FechaHora;
                    var p = BuildRemitoInsertParameters(remito, sucursalId, numeroSucursal, numeroInterno, ahora);
                    await conn.ExecuteAsync(
                        new CommandDefinition(
                            @"
                            INSERT INTO Remitos (
                                SucursalId, NumeroSucursal, OfflineSyncId, FechaHora, UpdatedAtUtc,
                                NumeroInterno, NumeroInternoOriginal, Origen, Estado, ImpactaStock, VentaOrigenId,
                                MostrarPrecios, MonedaId, MonedaCotizacion, Subtotal, Descuento, Recargo, TotalFinal, ListaPrecioId,
                                ClienteId, RazonSocialReceptor, TipoDocReceptor, NroDocReceptor, CondicionIvaReceptor, DomicilioEntrega,
                                 FechaEntrega, ReceptorNombre, ReceptorDocumento, Transportista, Vehiculo, Patente, CantidadBultos, OrdenCompra, Observaciones, Leyenda,
                                EmisorRazonSocial, EmisorDomicilio, EmisorCondicionIva, EmisorBusinessName, EmisorBusinessAddress,
                                EmisorIngresosBrutos, EmisorProvincia, EmisorCuit, EmisorInicioActividades, VendedorId
                            ) VALUES (
                                @SucursalId, @NumeroSucursal, @OfflineSyncId, @FechaHora, @UpdatedAtUtc,
                                @NumeroInterno, @NumeroInternoOriginal, @Origen, @Estado, @ImpactaStock, @VentaOrigenId,
                                @MostrarPrecios, @MonedaId, @MonedaCotizacion, @Subtotal, @Descuento, @Recargo, @TotalFinal, @ListaPrecioId,
                                @ClienteId, @RazonSocialReceptor, @TipoDocReceptor, @NroDocReceptor, @CondicionIvaReceptor, @DomicilioEntrega,
                                 @FechaEntrega, @ReceptorNombre, @ReceptorDocumento, @Transportista, @Vehiculo, @Patente, @CantidadBultos, @OrdenCompra, @Observaciones, @Leyenda,
                                @EmisorRazonSocial, @EmisorDomicilio, @EmisorCondicionIva, @EmisorBusinessName, @EmisorBusinessAddress,
                                @EmisorIngresosBrutos, @EmisorProvincia, @EmisorCuit, @EmisorInicioActividades, @VendedorId
                            );",
                            p,
                            tx,
                            cancellationToken: cancellationToken));

                    long remitoId = await conn.ExecuteScalarAsync<long>(
                        new CommandDefinition($"SELECT {lastId};", transaction: tx, cancellationToken: cancellationToken));

                    // Each item object is both updated and used as the parameter source. Its
                    // properties must match the names in the SQL, including Atributo1Nombre and
                    // Atributo2Nombre.
                    foreach (RemitoItem item in remito.Items)
                    {
                        item.RemitoId = remitoId;
                        item.SucursalId = sucursalId;
                        await conn.ExecuteAsync(
                            new CommandDefinition(
                                @"
                                INSERT INTO RemitoItems (
                                    RemitoId, SucursalId, ProductoId, VentaItemOrigenId, Articulo, Marca, Categoria, CodigoBarra,
                                    Cantidad, PrecioUnitario, Importe, ListaPrecioId, VentaPorPeso, UnidadMedida,
                                    Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre,
                                    AlicuotaIvaAplicada, MontoIvaItem, CostoUnitario
                                ) VALUES (
                                    @RemitoId, @SucursalId, @ProductoId, @VentaItemOrigenId, @Articulo, @Marca, @Categoria, @CodigoBarra,
                                    @Cantidad, @PrecioUnitario, @Importe, @ListaPrecioId, @VentaPorPeso, @UnidadMedida,
                                    @Talle, @Color, @Atributo1Nombre, @Atributo2Nombre,
                                    @AlicuotaIvaAplicada, @MontoIvaItem, @CostoUnitario
                                );",
                                item,
                                tx,
                                cancellationToken: cancellationToken));
                    }

                    // Stock from the ambient checkout is applied only when the cart id equals this
                    // note's OfflineSyncId, the note impacts stock, and its origin is Directo.
                    CartStockCheckoutScope? cartCheckout = CartStockCheckoutScope.Current;
                    if (cartCheckout is not null &&
                        cartCheckout.CartId == remito.OfflineSyncId &&
                        remito.ImpactaStock &&
                        remito.Origen == RemitoOrigen.Directo)
                    {
                        // Example: items (product 7, 1.5), (product 7, 0.5) and (product 9, 0)
                        // give {7: 2.0} after AjustarAPeso. Product 9 and items without a product
                        // are left out.
                        var targetsFromRemito = remito.Items
                            .Where(item => item.ProductoId is > 0 && item.Cantidad > 0)
                            .GroupBy(item => item.ProductoId!.Value)
                            .ToDictionary(
                                group => group.Key,
                                group => PesoHelper.AjustarAPeso(group.Sum(item => item.Cantidad)));

                        // If the note's items differ from the confirmed cart, this throws inside
                        // the transaction and no note is recorded.
                        if (!SameTargets(cartCheckout.Targets, targetsFromRemito))
                        {
                            throw new InvalidOperationException("Los productos del remito no coinciden con el carrito confirmado. No se registró el remito.");
                        }

                        // The cart's own targets are applied; they were just checked equal to the
                        // targets derived from the note.
                        await ApplyCartTargetsInTransactionAsync(
                            conn, tx, cartCheckout.CartId, long.MaxValue,
                            cartCheckout.Targets, null, true, false, null, cancellationToken, null);

                        // Writes the marker key "remito_stock_applied:" plus the cart id. IGNORE
                        // keeps an existing key from failing the transaction.
                        string insertOrIgnore = isMySql ? "INSERT IGNORE" : "INSERT OR IGNORE";
                        await conn.ExecuteAsync(
                            new CommandDefinition(
                                $"{insertOrIgnore} INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, '1', CURRENT_TIMESTAMP)",
                                new { Key = "remito_stock_applied:" + cartCheckout.CartId },
                                tx,
                                cancellationToken: cancellationToken));
                    }

                    // The remito object is updated only after every step in the transaction body
                    // has succeeded.
                    remito.Id = remitoId;
                    remito.NumeroSucursal = numeroSucursal;
                    remito.NumeroInterno = numeroInterno;
                    return remitoId;
                }, cancellationToken);
            }
            catch (Exception ex) when (IsRemitoNumeroInternoDuplicateException(ex) && numeroConflictAttempts < 5)
            {
                // Clearing the number makes the next attempt call GetNextNumeroInternoAsync again.
                numeroConflictAttempts++;
                remito.NumeroInterno = string.Empty;
                continue;
            }
        }
    }

    /// <summary>
    /// Maps the remito to header parameters and fills defaults. A blank MonedaId becomes "ARS", a
    /// MonedaCotizacion of 0 or less becomes 1, a ListaPrecioId of 0 or less becomes 1, and a
    /// ClienteId of 0 or less becomes null. Booleans become 1/0, enums become ints, and
    /// OfflineSyncId is truncated to 64 characters.
    /// </summary>
    private static DynamicParameters BuildRemitoInsertParameters(
        Remito remito,
        int sucursalId,
        long numeroSucursal,
        string numeroInterno,
        DateTime ahora)
    {
        var p = new DynamicParameters();
        p.Add("SucursalId", sucursalId);
        p.Add("NumeroSucursal", numeroSucursal);
        p.Add("OfflineSyncId", TruncateString(remito.OfflineSyncId, 64));
        p.Add("FechaHora", remito.FechaHora);
        p.Add("UpdatedAtUtc", ahora);
        p.Add("NumeroInterno", numeroInterno);
        p.Add("NumeroInternoOriginal", remito.NumeroInternoOriginal);
        p.Add("Origen", (int)remito.Origen);
        p.Add("Estado", (int)remito.Estado);
        p.Add("ImpactaStock", remito.ImpactaStock ? 1 : 0);
        p.Add("VentaOrigenId", remito.VentaOrigenId);
        p.Add("MostrarPrecios", remito.MostrarPrecios ? 1 : 0);
        p.Add("MonedaId", string.IsNullOrWhiteSpace(remito.MonedaId) ? "ARS" : remito.MonedaId);
        p.Add("MonedaCotizacion", remito.MonedaCotizacion <= 0m ? 1m : remito.MonedaCotizacion);
        p.Add("Subtotal", remito.Subtotal);
        p.Add("Descuento", remito.Descuento);
        p.Add("Recargo", remito.Recargo);
        p.Add("TotalFinal", remito.TotalFinal);
        p.Add("ListaPrecioId", remito.ListaPrecioId <= 0 ? 1 : remito.ListaPrecioId);
        p.Add("ClienteId", remito.ClienteId > 0 ? remito.ClienteId : null);
        p.Add("RazonSocialReceptor", remito.RazonSocialReceptor);
        p.Add("TipoDocReceptor", remito.TipoDocReceptor);
        p.Add("NroDocReceptor", remito.NroDocReceptor);
        p.Add("CondicionIvaReceptor", remito.CondicionIvaReceptor);
        p.Add("DomicilioEntrega", remito.DomicilioEntrega);
        p.Add("FechaEntrega", remito.FechaEntrega);
        p.Add("ReceptorNombre", remito.ReceptorNombre);
        p.Add("ReceptorDocumento", remito.ReceptorDocumento);
        p.Add("Transportista", remito.Transportista);
        p.Add("Vehiculo", remito.Vehiculo);
        p.Add("Patente", remito.Patente);
        p.Add("CantidadBultos", remito.CantidadBultos);
        p.Add("OrdenCompra", remito.OrdenCompra);
        p.Add("Observaciones", remito.Observaciones);
        p.Add("Leyenda", remito.Leyenda);
        p.Add("EmisorRazonSocial", remito.EmisorRazonSocial);
        p.Add("EmisorDomicilio", remito.EmisorDomicilio);
        p.Add("EmisorCondicionIva", remito.EmisorCondicionIva);
        p.Add("EmisorBusinessName", remito.EmisorBusinessName);
        p.Add("EmisorBusinessAddress", remito.EmisorBusinessAddress);
        p.Add("EmisorIngresosBrutos", remito.EmisorIngresosBrutos);
        p.Add("EmisorProvincia", remito.EmisorProvincia);
        p.Add("EmisorCuit", remito.EmisorCuit);
        p.Add("EmisorInicioActividades", remito.EmisorInicioActividades);
        p.Add("VendedorId", remito.VendedorId);
        return p;
    }

    /// <summary>
    /// Runs only for notes whose origin is Venta. It requires the origin sale and an origin sale
    /// item on every item. Per origin item, it checks that the requested quantity fits what was
    /// sold minus what other notes already delivered.
    /// </summary>
    private async Task ValidarSaldoRemitibleEnTransaccionAsync(DbConnection conn, DbTransaction? tx, Remito remito, CancellationToken ct)
    {
        if (remito.Origen != RemitoOrigen.Venta)
        {
            return;
        }

        if (!remito.VentaOrigenId.HasValue)
        {
            throw new InvalidOperationException("Un remito desde venta debe indicar la venta origen.");
        }

        // This note's own rows are left out of the already-delivered total. Re-validating a stored
        // note therefore does not count its quantities twice.
        long selfId = remito.Id;

        if (remito.Items.Any(i => !i.VentaItemOrigenId.HasValue))
        {
            throw new InvalidOperationException("Cada articulo de un remito desde venta debe indicar su item de venta origen.");
        }

        // Quantities are summed per origin sale item. Example: two lines of 1 and 0.5 against item
        // 42 give {42: 1.5}.
        var cantidadesSolicitadas = remito.Items
            .GroupBy(i => i.VentaItemOrigenId!.Value)
            .ToDictionary(
                g => g.Key,
                g => PesoHelper.AjustarAPeso(g.Sum(x => x.Cantidad)));

        foreach (var kvp in cantidadesSolicitadas)
        {
            // On MySQL, FOR UPDATE locks the origin sale row until the transaction ends. SQLite
            // gets no clause.
            string forUpdate = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? " FOR UPDATE" : string.Empty;
            var itemOrigen = await conn.QuerySingleOrDefaultAsync<VentaItemSaldoRow>(
                new CommandDefinition(
                    "SELECT VentaId, Cantidad FROM VentaItems WHERE Id = @Id" + forUpdate,
                    new { Id = kvp.Key },
                    tx,
                    cancellationToken: ct));

            // A missing origin item, or one that belongs to another sale, rejects the whole note.
            if (itemOrigen == null || itemOrigen.VentaId != remito.VentaOrigenId.Value)
            {
                throw new InvalidOperationException("Un articulo no pertenece a la venta origen indicada.");
            }

            // Notes in state 3 are not counted. A null state is treated as 1, so it is counted.
            var yaRemitido = await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition(
                    @"
                    SELECT COALESCE(SUM(ri.Cantidad), 0)
                    FROM RemitoItems ri
                    JOIN Remitos r ON r.Id = ri.RemitoId
                    WHERE ri.VentaItemOrigenId = @ItemOrigenId
                      AND COALESCE(r.Estado, 1) <> 3
                      AND r.Id <> @SelfId",
                    new { ItemOrigenId = kvp.Key, SelfId = selfId },
                    tx,
                    cancellationToken: ct));

            // Example: 10 sold and 7.5 already delivered leave a balance of 2.5. A request for 3
            // throws. The 0.000001 tolerance lets 2.5000005 pass.
            decimal saldo = PesoHelper.AjustarAPeso(itemOrigen.Cantidad - yaRemitido);
            if (kvp.Value > saldo + 0.000001m)
            {
                throw new InvalidOperationException(
                    $"La cantidad a remitir ({kvp.Value}) supera el saldo pendiente ({saldo}) de un articulo de la venta.");
            }
        }
    }
}
