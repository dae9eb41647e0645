/*
 * Copies one MySQL business database into another inside a single destination transaction. First
 * it opens both connections, prepares and checks the destination, and turns off foreign key
 * checks. It then empties a fixed list of destination tables and re-inserts the source rows in a
 * set order, normalizing each column. A scope object is built once and shared by all phases. When
 * copying by branch, the Ids collected from parent rows (clients, cash sessions, cash movements,
 * sales, notes) filter the child queries that follow. On any error the transaction is rolled back
 * and the exception rethrown, and the saved foreign key setting is always restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        /// <summary>
        /// Performs the whole copy and returns only after commit. When progress is null, every
        /// Report call is skipped through the null-conditional operator. scopeOptions is used in
        /// two ways: to build the local scope, and passed as is to the branch, stock, transfer,
        /// remito and correlative helpers. Tables copied here therefore follow the scope object,
        /// while those helpers receive the options themselves.
        /// </summary>
        public static async Task MigrateMySqlToMySqlAsync(
            string sourceConnStr,
            string destConnStr,
            IProgress<string>? progress = null,
            MigrationScopeOptions? scopeOptions = null)
        {
            // Called before anything else, with the label of this source and destination pair,
            // ahead of every SetMigrationTable call made during the copy.
            ResetMigrationContext("MySql->MySql");
            // scope carries ScopeBySucursal, SucursalId and the Id sets that later phases fill and
            // read. When ScopeBySucursal is false the sets are still filled as rows are copied,
            // but this method's own queries never use them as filters.
            var scope = CreateMigrationScope(scopeOptions);

            // Progress messages are plain strings sent through IProgress; with a null progress
            // nothing is reported and the copy runs the same.
            progress?.Report("Conectando a bases de datos...");

            // Both connections are disposed at method exit through using declarations. That
            // happens after the finally block below has restored the foreign key setting on
            // destConn and disposed the transaction.
            using var sourceConn = new MySqlConnection(sourceConnStr);
            using var destConn = new MySqlConnection(destConnStr);

            // Typed as IDbConnection so the same Dapper extension calls work on dest. dest is
            // either the raw connection or, once the transaction starts, the wrapper assigned
            // below.
            IDbConnection source = sourceConn;
            IDbConnection dest = destConn;

            // Both connections are opened before any destination work. If either open throws,
            // nothing has been deleted, because the try block and its cleanup start later.
            await sourceConn.OpenAsync();
            await destConn.OpenAsync();

            // Destination setup runs on its own helper built from the destination connection
            // string, before the transaction and before foreign key checks change.
            var destHelper = new DatabaseHelper(destConnStr, "MySql");
            await destHelper.EnsureDatabaseSetupAsync();
            // The compatibility columns and the afip_tickets table are ensured up front because
            // later INSERT statements name those columns and that table on dest.
            await EnsureMigrationCompatibilityColumnsAsync(dest);
            await EnsureAfipTicketsTableAsync(destConn);
            // regionalTransport is computed here, before the delete loop clears
            // BusinessRegionalProfile in the destination. ApplyRegionalProfileTransportAsync
            // writes it later inside the transaction.
            var regionalTransport = await ValidateRegionalProfileTransportAsync(source, dest);
            // The capacity and numeric-range checks run before anything is deleted. If either
            // throws, the method exits before the try block, so destination data has not been
            // cleared.
            await EnsurePlanCapacityBeforeMigrationAsync(sourceConn, destConn, progress);
            await ValidateMySqlNumericValuesFitDestAsync(sourceConn, destConn, progress);

            // Captures the current @@FOREIGN_KEY_CHECKS value so finally can write back exactly
            // what the connection had. A connection at 1 returns to 1, and one already at 0 stays
            // at 0.
            var foreignKeyChecks = await dest.ExecuteScalarAsync<int>("SELECT @@FOREIGN_KEY_CHECKS;");
            // These three locals tell catch and finally which steps actually happened. The foreign
            // key setting is restored only if this method changed it, and rollback is tried only
            // for a transaction that was started and not yet committed.
            var foreignKeyChecksDisabled = false;
            var transactionStarted = false;
            MySqlTransaction? transaction = null;

            try
            {
                // With checks off, the DELETE loop can ignore foreign key order, and child rows
                // can be inserted before or without their parents, for example items whose parent
                // was filtered out by branch scope. The SET goes to destConn before the
                // transaction exists; in MySQL this variable is per session, so it covers every
                // later statement on this connection.
                await destConn.ExecuteAsync("SET FOREIGN_KEY_CHECKS=0;");
                // Set right after the SET succeeds, so finally restores the setting even if
                // BeginTransactionAsync or anything later throws.
                foreignKeyChecksDisabled = true;

                // The transaction starts after checks are disabled. If BeginTransactionAsync
                // throws, transactionStarted is still false, so catch skips rollback but finally
                // still restores foreign key checks.
                transaction = await destConn.BeginTransactionAsync();
                // From here on, dest is a wrapper built from destConn and transaction, and every
                // DELETE and INSERT below is issued through it. destConn itself is used again only
                // in finally.
                dest = new TransactionBoundConnection(destConn, transaction);
                // Cleared again only after CommitAsync returns, so an exception anywhere between
                // here and that point leads to a rollback attempt.
                transactionStarted = true;

                progress?.Report("Limpiando tablas destino...");
                // Every table listed here is emptied before copying. That is why later plain
                // INSERT statements, as for CajaSesiones, Ventas or NotaItems, meet no rows left
                // from earlier data. Tables not listed, such as afip_tickets and
                // DatabaseVersionFloor, keep their destination rows and are merged through ON
                // DUPLICATE KEY UPDATE. The order does not have to follow foreign key dependencies
                // because checks are off.
                string[] deleteOrder =
                {
                    "ListasPrecios",
                    "TransferenciaSucursalItems",
                    "TransferenciasSucursales",
                    "StockPorSucursal",
                    "CorrelativosSucursal",
                    "CajaMovimientoItems",
                    "CajaMovimientos",
                    "CajaCategorias",
                    "CajaSesiones",
                    "FacturasAfip",
                    "NotaComprobantesAsociados",
                    "NotaItems",
                    "NotasAfip",
                    "VentaItems",
                    "Ventas",
                    "RemitoItems",
                    "Remitos",
                    "Productos",
                    "Proveedores",
                    "Clientes",
                    "Sucursales",
                    "CodigosRecuperacion",
                    "Usuarios",
                    "GridLayouts",
                    "RolPermisosExcepciones",
                    "AjustesNegocio",
                    "SchemaPatches",
                    "TicketSequence",
                    "AfipPendientes",
                    "DispositivosVersion",
                    "NotaPdfSnapshots",
                    "MovimientosCuentaCorriente",
                    "BusinessRegionalProfile"
                };
                // Table names are placed into the SQL text because identifiers cannot be bound as
                // parameters. They come only from the fixed array above.
                foreach (var table in deleteOrder)
                    await dest.ExecuteAsync($"DELETE FROM {table};");

                progress?.Report("Copiando Proveedores...");
                // With ScopeBySucursal true, the WHERE clause from BuildScopedSucursalPredicate is
                // added and the anonymous object binds SucursalId. Otherwise no parameter object
                // is passed. The predicate text and the property name must both say SucursalId for
                // the binding to match.
                string proveedoresSql = scope.ScopeBySucursal
                    ? $"SELECT * FROM Proveedores WHERE {BuildScopedSucursalPredicate("SucursalId")};"
                    : "SELECT * FROM Proveedores;";
                var proveedoresRows = await source.QueryAsync(
                    proveedoresSql,
                    scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
                foreach (var item in proveedoresRows)
                {
                    // Dapper's untyped QueryAsync yields dynamic rows. Casting to
                    // IDictionary<string, object> lets GetValue read columns by name.
                    var row = (IDictionary<string, object>)item;
                    var id = NormalizeInt(GetValue(row, "Id"));
                    // For SucursalId, NormalizeInt gets 1 as its second argument here, while
                    // Clientes passes LegacySucursalId in the same position.
                    var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                    var numeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal"));
                    // BuildRequiredProveedorNombre receives the whole row instead of a single
                    // value, producing the value stored in the Nombre column.
                    var nombre = BuildRequiredProveedorNombre(row);

                    // ON DUPLICATE KEY UPDATE makes this an upsert. Two source rows with the same
                    // Id leave the later row's values in place instead of failing the transaction.
                    // Direccion and Contacto are truncated to MaxVarcharLarge, while Observaciones
                    // is passed without truncation.
                    await dest.ExecuteAsync(@"
            INSERT INTO Proveedores (Id,SucursalId,NumeroSucursal,Nombre,Direccion,Contacto,Observaciones)
            VALUES (@Id,@SucursalId,@NumeroSucursal,@Nombre,@Direccion,@Contacto,@Observaciones)
            ON DUPLICATE KEY UPDATE
                SucursalId = VALUES(SucursalId),
                NumeroSucursal = VALUES(NumeroSucursal),
                Nombre = VALUES(Nombre),
                Direccion = VALUES(Direccion),
                Contacto = VALUES(Contacto),
                Observaciones = VALUES(Observaciones);",
                        new
                        {
                            Id = id,
                            SucursalId = sucursalId,
                            NumeroSucursal = numeroSucursal,
                            Nombre = nombre,
                            Direccion = TruncateString(NormalizeOptionalString(GetValue(row, "Direccion")), MaxVarcharLarge),
                            Contacto = TruncateString(NormalizeOptionalString(GetValue(row, "Contacto")), MaxVarcharLarge),
                            Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones"))
                        });
                }

                progress?.Report("Copiando Clientes...");
                // Clientes columns are checked first because the source schema may lack some of
                // them. Each missing column is selected as a constant, so every row exposes the
                // same keys to GetValue.
                var clientesColumns = await GetColumnNamesAsync(source, "Clientes");
                bool hasLimiteCredito = clientesColumns.Contains("LimiteCredito");
                bool hasObservaciones = clientesColumns.Contains("Observaciones");
                bool hasSucursalIdClientes = clientesColumns.Contains("SucursalId");
                bool hasNumeroSucursalClientes = clientesColumns.Contains("NumeroSucursal");
                bool hasOfflineSyncIdClientes = clientesColumns.Contains("OfflineSyncId");
                bool hasUpdatedAtUtcClientes = clientesColumns.Contains("UpdatedAtUtc");
                // Example: a source without LimiteCredito and UpdatedAtUtc produces "NULL AS
                // LimiteCredito" and "NULL AS UpdatedAtUtc" in the SELECT. When SucursalId exists,
                // it is read through COALESCE, so a null becomes LegacySucursalId. When it is
                // absent, every row reads LegacySucursalId.
                string selectClientesSql =
                    $"SELECT Id, RazonSocial, Nombre, TipoDoc, NroDoc, CondicionIVA, Domicilio " +
                    $"{(hasObservaciones ? ", Observaciones" : ", NULL AS Observaciones")} {(hasLimiteCredito ? ", LimiteCredito" : ", NULL AS LimiteCredito")}, " +
                    $"{(hasSucursalIdClientes ? $"COALESCE(SucursalId, {LegacySucursalId}) AS SucursalId" : $"{LegacySucursalId} AS SucursalId")}, " +
                    $"{(hasNumeroSucursalClientes ? "NumeroSucursal" : "NULL AS NumeroSucursal")}, " +
                    $"{(hasOfflineSyncIdClientes ? "OfflineSyncId" : "NULL AS OfflineSyncId")}, " +
                    $"{(hasUpdatedAtUtcClientes ? "UpdatedAtUtc" : "NULL AS UpdatedAtUtc")}" +
                    $" FROM Clientes" +
                    $"{((scope.ScopeBySucursal && hasSucursalIdClientes) ? $" WHERE {BuildScopedSucursalPredicate("SucursalId")}" : string.Empty)};";

                // The branch filter and its parameter are both added only when scoping is on and
                // the column exists. A scoped run against a source without SucursalId therefore
                // copies every client.
                var clientesRows = await source.QueryAsync(
                    selectClientesSql,
                    (scope.ScopeBySucursal && hasSucursalIdClientes) ? new { SucursalId = scope.SucursalId } : null);

                foreach (var item in clientesRows)
                {
                    var row = (IDictionary<string, object>)item;
                    // Each copied client Id goes into scope.ClienteIds. MovimientosCuentaCorriente
                    // is later filtered by this set, so account movements follow the clients
                    // chosen here rather than their own SucursalId.
                    AddPositiveId(scope.ClienteIds, GetValue(row, "Id"));

                    var id = NormalizeInt(GetValue(row, "Id"));
                    var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), LegacySucursalId);
                    var numeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal"));
                    // RazonSocial and Nombre are built by helpers that receive the full row, like
                    // the supplier name above. The other text columns are normalized and truncated
                    // one by one.
                    var razonSocial = BuildRequiredClienteRazonSocial(row);
                    var nombre = BuildRequiredClienteNombre(row);
                    var tipoDoc = NormalizeNullableInt(GetValue(row, "TipoDoc"));
                    var nroDoc = NormalizeNullableLong(GetValue(row, "NroDoc"));
                    var condicionIva = TruncateString(NormalizeOptionalString(GetValue(row, "CondicionIVA")), MaxVarcharLarge);
                    var domicilio = TruncateString(NormalizeOptionalString(GetValue(row, "Domicilio")), MaxVarcharLarge);
                    var observaciones = NormalizeOptionalString(GetValue(row, "Observaciones"));
                    // LimiteCredito stays nullable and is normalized with scale 2, matching the
                    // money columns elsewhere in the copy.
                    var limiteCredito = NormalizeNullableDecimal(GetValue(row, "LimiteCredito"), 2);
                    // OfflineSyncId is cut to 64 characters, the same limit applied to
                    // Ventas.OfflineSyncId further down.
                    var offlineSyncId = TruncateString(NormalizeOptionalString(GetValue(row, "OfflineSyncId")), 64);
                    // When the source has no UpdatedAtUtc, the current UTC time is used. It is
                    // read again for each row, so clients copied in one run can carry slightly
                    // different times.
                    var updatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc")) ?? DateTime.UtcNow;

                    // Unlike the other columns, OfflineSyncId and UpdatedAtUtc use COALESCE on
                    // update, so a duplicate Id arriving with null keeps the value already stored.
                    // Example: a first row with Id 5 and OfflineSyncId "a", then a second row with
                    // Id 5 and null, leaves "a".
                    await dest.ExecuteAsync(
                        @"
            INSERT INTO Clientes (Id,SucursalId,NumeroSucursal,OfflineSyncId,RazonSocial,Nombre,TipoDoc,NroDoc,CondicionIVA,Domicilio,Observaciones,LimiteCredito,UpdatedAtUtc)
            VALUES (@Id,@SucursalId,@NumeroSucursal,@OfflineSyncId,@RazonSocial,@Nombre,@TipoDoc,@NroDoc,@CondicionIVA,@Domicilio,@Observaciones,@LimiteCredito,@UpdatedAtUtc)
            ON DUPLICATE KEY UPDATE
                SucursalId = VALUES(SucursalId),
                NumeroSucursal = VALUES(NumeroSucursal),
                OfflineSyncId = COALESCE(VALUES(OfflineSyncId), OfflineSyncId),
                RazonSocial = VALUES(RazonSocial),
                Nombre = VALUES(Nombre),
                TipoDoc = VALUES(TipoDoc),
                NroDoc = VALUES(NroDoc),
                CondicionIVA = VALUES(CondicionIVA),
                Domicilio = VALUES(Domicilio),
                Observaciones = VALUES(Observaciones),
                LimiteCredito = VALUES(LimiteCredito),
                UpdatedAtUtc = COALESCE(VALUES(UpdatedAtUtc), UpdatedAtUtc);",
                        new
                        {
                            Id = id,
                            SucursalId = sucursalId,
                            NumeroSucursal = numeroSucursal,
                            RazonSocial = razonSocial,
                            Nombre = nombre,
                            TipoDoc = tipoDoc,
                            NroDoc = nroDoc,
                            CondicionIVA = condicionIva,
                            Domicilio = domicilio,
                            Observaciones = observaciones,
                            LimiteCredito = limiteCredito,
                            OfflineSyncId = offlineSyncId,
                            UpdatedAtUtc = updatedAtUtc
                        });
                }

                progress?.Report("Copiando Productos...");
                // Productos use the same branch filter and parameter rule as Proveedores.
                string productosSql = scope.ScopeBySucursal
                    ? $"SELECT * FROM Productos WHERE {BuildScopedSucursalPredicate("SucursalId")};"
                    : "SELECT * FROM Productos;";
                var productos = await source.QueryAsync(
                    productosSql,
                    scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
                foreach (var item in productos)
                {
                    var row = (IDictionary<string, object>)item;
                    // Product Ids are collected into scope.ProductoIds while rows are read. No
                    // query in this method filters on that set.
                    AddPositiveId(scope.ProductoIds, GetValue(row, "Id"));

                    // Several candidate column names are passed to GetValue so schemas that named
                    // the weight-sale flag differently can still be read. NormalizeFlag turns the
                    // result into the int stored in VentaPorPeso.
                    int ventaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso", "Pesable", "EsPorPeso", "PorPeso"));
                    decimal toleranciaPeso = NormalizeDecimal(GetValue(row, "ToleranciaPeso", "MargenPeso", "Tolerancia"), 0, scale: 3);
                    // Tolerance is kept only for weight-sold products. VentaPorPeso 1 with 0.050
                    // gives 0.050. VentaPorPeso 1 with -0.010 or 0 gives 0. VentaPorPeso 0 gives
                    // null whatever the source holds.
                    decimal? toleranciaPesoNullable = ventaPorPeso == 1 ? (toleranciaPeso > 0 ? toleranciaPeso : 0) : null;

                    var imagenPathValor = GetValue(row, "ImagenPath", "Imagen", "ImagenUrl", "ImagenProducto");
                    // The image value ends up in exactly one of ImagenUrl or ImagenPath, or in
                    // neither. If NormalizeImagenUrl returns a value, ImagenPath is null.
                    // Otherwise the same raw value goes through NormalizeImagenPath and ImagenUrl
                    // stays null.
                    var imagenUrlNormalizada = NormalizeImagenUrl(imagenPathValor);
                    var imagenPath = imagenUrlNormalizada == null
                        ? NormalizeImagenPath(imagenPathValor)
                        : null;
                    var imagenKey = TruncateString(NormalizeOptionalString(GetValue(row, "ImagenKey")), MaxVarcharLarge);

                    // Each destination column is read from a list of alternative source names, and
                    // text is truncated to the destination limits. Articulo becomes an empty
                    // string when no name column has a value, and Dato is not truncated.
                    // Quantities use scale 3 and prices scale 2. AlicuotaIva is given 21 in the
                    // position where the price fields are given 0.
                    var productoPayload = new
                    {
                        Id = NormalizeInt(GetValue(row, "Id")),
                        SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                        NumeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal")),
                        Articulo = TruncateString(GetPreferredString(row, "Articulo", "Nombre", "Descripcion", "Producto", "Detalle") ?? string.Empty, MaxVarcharLarge),
                        Marca = TruncateString(GetPreferredString(row, "Marca", "Brand", "MarcaProducto"), MaxVarcharLarge),
                        CodigoBarra = TruncateString(GetPreferredString(row, "CodigoBarra", "Codigo", "CodigoProducto", "Barcode"), MaxVarcharIdx),
                        Categoria = TruncateString(GetPreferredString(row, "Categoria", "Rubro", "CategoriaNombre", "CategoriaDescripcion"), MaxVarcharIdx),
                        Dato = GetPreferredString(row, "Dato", "Descripcion", "Detalle", "Observaciones"),
                        UnidadMedida = TruncateString(GetPreferredString(row, "UnidadMedida", "Unidad", "UnidadMedidaNombre", "UnidadMed"), MaxVarcharLarge),
                        Talle = TruncateString(GetPreferredString(row, "Talle", "Tamano", "Tamaño", "Size"), MaxVarcharLarge),
                        Color = TruncateString(GetPreferredString(row, "Color", "ColorPrimario", "ColorSecundario"), MaxVarcharLarge),
                        ImagenPath = imagenPath,
                        ImagenUrl = imagenUrlNormalizada,
                        ImagenKey = imagenKey,
                        Cantidad = NormalizeDecimal(GetValue(row, "Cantidad", "Stock", "Existencia", "Disponible"), 0, scale: 3),
                        StockMinimo = NormalizeNullableDecimal(GetValue(row, "StockMinimo", "MinimoStock"), scale: 3),
                        IvaGestionPorcentaje = NormalizeNullableDecimal(GetValue(row, "IvaGestionPorcentaje"), 2),
                        VentaPorPeso = ventaPorPeso,
                        ToleranciaPeso = toleranciaPesoNullable,
                        AlicuotaIva = NormalizeDecimal(GetValue(row, "AlicuotaIva", "IVA", "PorcentajeIVA"), 21m, 2),
                        Precio = NormalizeDecimal(GetValue(row, "Precio", "PrecioLista", "PrecioBruto"), 0, 2),
                        PrecioUnitario = NormalizeDecimal(GetValue(row, "PrecioUnitario", "PrecioCosto", "CostoUnitario"), 0, 2),
                        PrecioVenta = NormalizeDecimal(GetValue(row, "PrecioVenta", "PrecioFinal", "Importe"), 0, 2),
                        PrecioVenta2 = NormalizeDecimal(GetValue(row, "PrecioVenta2"), 0, 2),
                        PrecioVenta3 = NormalizeDecimal(GetValue(row, "PrecioVenta3"), 0, 2),
                        PrecioVenta4 = NormalizeDecimal(GetValue(row, "PrecioVenta4"), 0, 2),
                        PrecioVenta5 = NormalizeDecimal(GetValue(row, "PrecioVenta5"), 0, 2),
                        FechaRegistro = NormalizeDateTime(GetValue(row, "FechaRegistro", "FechaAlta", "CreadoEl", "ActualizadoEl")),
                        ProveedorPredeterminadoID = NormalizeNullableInt(GetValue(row, "ProveedorPredeterminadoID", "ProveedorId", "Proveedor")),
                        PadreID = NormalizeNullableInt(GetValue(row, "PadreID", "ProductoPadreId", "Padre"))
                    };

                    // An upsert on the key, like the other catalog tables. Every inserted column
                    // is also overwritten on a duplicate, including ToleranciaPeso, which returns
                    // to null for products not sold by weight.
                    await dest.ExecuteAsync(@"
            INSERT INTO Productos
            (Id, SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida, Talle, Color, ImagenPath, ImagenUrl, ImagenKey,
             Cantidad, StockMinimo, VentaPorPeso, ToleranciaPeso, AlicuotaIva, IvaGestionPorcentaje, Precio, PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, FechaRegistro,
             ProveedorPredeterminadoID, PadreID)
            VALUES
            (@Id,@SucursalId,@NumeroSucursal,@Articulo,@Marca,@CodigoBarra,@Categoria,@Dato,@UnidadMedida,@Talle,@Color,@ImagenPath,@ImagenUrl,@ImagenKey,
             @Cantidad,@StockMinimo,@VentaPorPeso,@ToleranciaPeso,@AlicuotaIva,@IvaGestionPorcentaje,@Precio,@PrecioUnitario,@PrecioVenta,@PrecioVenta2,@PrecioVenta3,@PrecioVenta4,@PrecioVenta5,@FechaRegistro,
             @ProveedorPredeterminadoID,@PadreID)
            ON DUPLICATE KEY UPDATE
                SucursalId = VALUES(SucursalId),
                NumeroSucursal = VALUES(NumeroSucursal),
                Articulo = VALUES(Articulo),
                Marca = VALUES(Marca),
                CodigoBarra = VALUES(CodigoBarra),
                Categoria = VALUES(Categoria),
                Dato = VALUES(Dato),
                UnidadMedida = VALUES(UnidadMedida),
                Talle = VALUES(Talle),
                Color = VALUES(Color),
                ImagenPath = VALUES(ImagenPath),
                ImagenUrl = VALUES(ImagenUrl),
                ImagenKey = VALUES(ImagenKey),
                Cantidad = VALUES(Cantidad),
                StockMinimo = VALUES(StockMinimo),
                IvaGestionPorcentaje = VALUES(IvaGestionPorcentaje),
                VentaPorPeso = VALUES(VentaPorPeso),
                ToleranciaPeso = VALUES(ToleranciaPeso),
                AlicuotaIva = VALUES(AlicuotaIva),
                Precio = VALUES(Precio),
                PrecioUnitario = VALUES(PrecioUnitario),
                PrecioVenta = VALUES(PrecioVenta),
                PrecioVenta2 = VALUES(PrecioVenta2),
                PrecioVenta3 = VALUES(PrecioVenta3),
                PrecioVenta4 = VALUES(PrecioVenta4),
                PrecioVenta5 = VALUES(PrecioVenta5),
                FechaRegistro = VALUES(FechaRegistro),
                ProveedorPredeterminadoID = VALUES(ProveedorPredeterminadoID),
                PadreID = VALUES(PadreID);", productoPayload);
                }



                progress?.Report("Copiando Listas de precios...");
                // Records ListasPrecios as the table in progress before its existence check. Later
                // tables repeat this pattern.
                SetMigrationTable("ListasPrecios");
                // TableExistsOrReportAsync returns false for a table the source lacks, and that
                // table is skipped. It also receives progress.
                if (await TableExistsOrReportAsync(source, "ListasPrecios", progress))
                {
                    var cols = await GetColumnNamesAsync(source, "ListasPrecios");
                    // Price lists are copied without branch scope. Missing optional columns are
                    // filled in SQL: Activa reads as 1, Orden as the row's own Id, FechaMod as the
                    // source server's current timestamp, and BaseListId as NULL.
                    var sql = $@"
            SELECT Id, Nombre,
                   {(cols.Contains("BaseListId") ? "BaseListId" : "NULL AS BaseListId")},
                   Porcentaje,
                   {(cols.Contains("Activa") ? "Activa" : "1 AS Activa")},
                   {(cols.Contains("Orden") ? "Orden" : "Id AS Orden")},
                   {(cols.Contains("FechaMod") ? "FechaMod" : "CURRENT_TIMESTAMP AS FechaMod")}
            FROM ListasPrecios;";
                    var rows = await source.QueryAsync(sql);
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        // An unnamed list falls back to "Lista " plus its Id, so Id 3 becomes
                        // "Lista 3", truncated to MaxVarcharIdx. A null Orden also falls back to
                        // the Id. Porcentaje uses scale 2.
                        await dest.ExecuteAsync(@"
            INSERT INTO ListasPrecios (Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod)
            VALUES (@Id,@Nombre,@BaseListId,@Porcentaje,@Activa,@Orden,@FechaMod)
            ON DUPLICATE KEY UPDATE
                Nombre = VALUES(Nombre),
                BaseListId = VALUES(BaseListId),
                Porcentaje = VALUES(Porcentaje),
                Activa = VALUES(Activa),
                Orden = VALUES(Orden),
                FechaMod = VALUES(FechaMod);",
                            new
                            {
                                Id = NormalizeInt(GetValue(row, "Id")),
                                Nombre = TruncateString(NormalizeOptionalString(GetValue(row, "Nombre")) ?? $"Lista {NormalizeInt(GetValue(row, "Id"))}", MaxVarcharIdx),
                                BaseListId = NormalizeNullableInt(GetValue(row, "BaseListId")),
                                Porcentaje = NormalizeDecimal(GetValue(row, "Porcentaje"), 0, 2),
                                Activa = NormalizeFlag(GetValue(row, "Activa")),
                                Orden = NormalizeNullableInt(GetValue(row, "Orden")) ?? NormalizeInt(GetValue(row, "Id")),
                                FechaMod = NormalizeDateTime(GetValue(row, "FechaMod", "UpdatedAt", "FechaActualizacion"))
                            });
                    }
                }

                progress?.Report("Copiando Usuarios...");
                if (await TableExistsOrReportAsync(source, "Usuarios", progress))
                {
                    // Users are copied for every branch. BuildOptionalSucursalSelect produces the
                    // SucursalId select item from the column list, so the same SELECT is built
                    // whether or not the source has that column.
                    var sucursalSelect = BuildOptionalSucursalSelect(await GetColumnNamesAsync(source, "Usuarios"));
                    var usuarios = await source.QueryAsync($"SELECT Id, Username, PasswordHash, Role, {sucursalSelect} FROM Usuarios;");
                    foreach (var item in usuarios)
                    {
                        var row = (IDictionary<string, object>)item;

                        // Username is truncated to MaxVarcharIdx, like CodigoBarra and GridKey.
                        // PasswordHash and Role use MaxVarcharLarge, and SucursalId gets 1 as its
                        // fallback.
                        var username = TruncateString(NormalizeOptionalString(GetValue(row, "Username")), MaxVarcharIdx);
                        var passwordHash = TruncateString(NormalizeOptionalString(GetValue(row, "PasswordHash")), MaxVarcharLarge);
                        var role = TruncateString(NormalizeOptionalString(GetValue(row, "Role")), MaxVarcharLarge);
                        await dest.ExecuteAsync(@"
            INSERT INTO Usuarios (Id, Username, PasswordHash, Role, SucursalId)
            VALUES (@Id,@Username,@PasswordHash,@Role,@SucursalId)
            ON DUPLICATE KEY UPDATE
                Username = VALUES(Username),
                PasswordHash = VALUES(PasswordHash),
                Role = VALUES(Role),
                SucursalId = VALUES(SucursalId);",
                            new
                            {
                                Id = NormalizeInt(GetValue(row, "Id")),
                                Username = username,
                                PasswordHash = passwordHash,
                                Role = role,
                                SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1)
                            });
                    }
                }

                progress?.Report("Copiando GridLayouts...");
                SetMigrationTable("GridLayouts");
                if (await TableExistsOrReportAsync(source, "GridLayouts", progress))
                {
                    // Layouts are copied for every branch. A missing UserId reads as 0, a missing
                    // GridKey as the literal 'legacy-grid', and a missing UpdatedAt as the
                    // source's current timestamp. The SucursalId and payload items come from the
                    // two Build helpers.
                    var gridLayoutColumns = await GetColumnNamesAsync(source, "GridLayouts");
                    var sucursalSelect = BuildOptionalSucursalSelect(gridLayoutColumns);
                    var payloadSelect = BuildOptionalGridPayloadSelect(gridLayoutColumns);

                    var grids = await source.QueryAsync($@"
            SELECT Id,
                   {(gridLayoutColumns.Contains("UserId") ? "UserId" : "0 AS UserId")},
                   {(gridLayoutColumns.Contains("GridKey") ? "GridKey" : "'legacy-grid' AS GridKey")},
                   {sucursalSelect},
                   {payloadSelect},
                   {(gridLayoutColumns.Contains("UpdatedAt") ? "UpdatedAt" : "CURRENT_TIMESTAMP AS UpdatedAt")}
            FROM GridLayouts;");
                    foreach (var item in grids)
                    {
                        var row = (IDictionary<string, object>)item;
                        var gridId = NormalizeInt(GetValue(row, "Id"));
                        var gridUserId = NormalizeInt(GetValue(row, "UserId"));
                        var gridKey = TruncateString(NormalizeOptionalString(GetValue(row, "GridKey")), MaxVarcharIdx);
                        var gridSucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                        // When no payload is read, DefaultGridLayoutPayloadJson is used, so each
                        // destination layout has a document. A missing UpdatedAt falls back to
                        // UtcNow.
                        var payloadJson = NormalizeOptionalString(GetValue(row, "PayloadJson")) ?? DefaultGridLayoutPayloadJson;
                        var gridUpdatedAt = NormalizeDateTime(GetValue(row, "UpdatedAt")) ?? DateTime.UtcNow;

                        await dest.ExecuteAsync(@"
            INSERT INTO GridLayouts (Id, UserId, GridKey, SucursalId, PayloadJson, UpdatedAt)
            VALUES (@Id,@UserId,@GridKey,@SucursalId,@PayloadJson,@UpdatedAt)
            ON DUPLICATE KEY UPDATE
                UserId = VALUES(UserId),
                GridKey = VALUES(GridKey),
                SucursalId = VALUES(SucursalId),
                PayloadJson = VALUES(PayloadJson),
                UpdatedAt = VALUES(UpdatedAt);",
                            new
                            {
                                Id = gridId,
                                UserId = gridUserId,
                                GridKey = gridKey,
                                SucursalId = gridSucursalId,
                                PayloadJson = payloadJson,
                                UpdatedAt = gridUpdatedAt
                            });
                    }
                }

                progress?.Report("Copiando CodigosRecuperacion...");
                if (await TableExistsOrReportAsync(source, "CodigosRecuperacion", progress))
                {
                    // Each dynamic row is passed directly as the parameter object, and Dapper
                    // binds its column names Id, UserId, CodeHash and IsUsed to the @ parameters.
                    // The SELECT list and the parameter names must stay identical, and no
                    // normalization runs on these values.
                    var rows = await source.QueryAsync("SELECT Id, UserId, CodeHash, IsUsed FROM CodigosRecuperacion;");
                    foreach (var row in rows)
                    {
                        await dest.ExecuteAsync(@"
            INSERT INTO CodigosRecuperacion (Id, UserId, CodeHash, IsUsed)
            VALUES (@Id,@UserId,@CodeHash,@IsUsed)
            ON DUPLICATE KEY UPDATE
                UserId = VALUES(UserId),
                CodeHash = VALUES(CodeHash),
                IsUsed = VALUES(IsUsed);", (object)row);
                    }
                }

                progress?.Report("Copiando afip_tickets...");
                // afip_tickets is not in the delete list, so existing destination tickets remain.
                // A source ticket that hits an existing key replaces only xml and expiration.
                if (await TableExistsOrReportAsync(source, "afip_tickets", progress))
                {
                    var rows = await source.QueryAsync("SELECT environment, service, xml, expiration FROM afip_tickets;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var environment = NormalizeOptionalString(GetValue(row, "environment"));
                        var service = NormalizeOptionalString(GetValue(row, "service"));
                        // Rows without an environment or service are skipped rather than written
                        // with blanks in those columns.
                        if (string.IsNullOrWhiteSpace(environment) || string.IsNullOrWhiteSpace(service))
                            continue;

                        var xml = NormalizeOptionalString(GetValue(row, "xml")) ?? string.Empty;
                        // A missing expiration is set to one minute after the current UTC time,
                        // passed through DateTimeUtcHandler.NormalizeDateTime, so the column is
                        // never null. A missing xml becomes an empty string.
                        var expiration = NormalizeNullableUtc(GetValue(row, "expiration")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow.AddMinutes(1));

                        await dest.ExecuteAsync(@"
            INSERT INTO afip_tickets (environment, service, xml, expiration)
            VALUES (@Environment, @Service, @Xml, @Expiration)
            ON DUPLICATE KEY UPDATE xml = VALUES(xml), expiration = VALUES(expiration);",
                            new
                            {
                                Environment = environment,
                                Service = service,
                                Xml = xml,
                                Expiration = expiration
                            });
                    }
                }

                progress?.Report("Copiando RolPermisosExcepciones...");
                if (await TableExistsOrReportAsync(source, "RolPermisosExcepciones", progress))
                {
                    // Rows are passed straight through as parameters and bound by the column names
                    // Rol, Seccion and Permitido. On a duplicate key only Permitido changes.
                    var rows = await source.QueryAsync("SELECT Rol, Seccion, Permitido FROM RolPermisosExcepciones;");
                    foreach (var row in rows)
                    {
                        await dest.ExecuteAsync(@"
            INSERT INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
            VALUES (@Rol,@Seccion,@Permitido)
            ON DUPLICATE KEY UPDATE
                Permitido = VALUES(Permitido);", (object)row);
                    }
                }

                progress?.Report("Copiando AjustesNegocio...");
                if (await TableExistsOrReportAsync(source, "AjustesNegocio", progress))
                {
                    // Each row is turned into parameters by BuildAjusteNegocioParameters instead
                    // of being bound directly. On a duplicate Clave, the value and both
                    // Actualizado columns are replaced.
                    var rows = await source.QueryAsync("SELECT Clave, Valor, ActualizadoUtc, ActualizadoPor FROM AjustesNegocio;");
                    foreach (var row in rows)
                    {
                        await dest.ExecuteAsync(@"
            INSERT INTO AjustesNegocio (Clave, Valor, ActualizadoUtc, ActualizadoPor)
            VALUES (@Clave,@Valor,@ActualizadoUtc,@ActualizadoPor)
            ON DUPLICATE KEY UPDATE
                Valor = VALUES(Valor),
                ActualizadoUtc = VALUES(ActualizadoUtc),
                ActualizadoPor = VALUES(ActualizadoPor);",
                            BuildAjusteNegocioParameters((IDictionary<string, object>)row));
                    }
                }

                progress?.Report("Copiando SchemaPatches...");
                if (await TableExistsOrReportAsync(source, "SchemaPatches", progress))
                {
                    var rows = await source.QueryAsync("SELECT Nombre, FechaAplicacion FROM SchemaPatches;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var nombre = NormalizeOptionalString(GetValue(row, "Nombre")) ?? string.Empty;
                        // Nombre is the only column not updated on a duplicate, so a blank name is
                        // skipped. A missing FechaAplicacion becomes the normalized current UTC
                        // time.
                        if (string.IsNullOrWhiteSpace(nombre))
                            continue;

                        await dest.ExecuteAsync(@"
            INSERT INTO SchemaPatches (Nombre, FechaAplicacion)
            VALUES (@Nombre, @FechaAplicacion)
            ON DUPLICATE KEY UPDATE FechaAplicacion = VALUES(FechaAplicacion);",
                            new
                            {
                                Nombre = nombre,
                                FechaAplicacion = NormalizeDateTime(GetValue(row, "FechaAplicacion")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                            });
                    }
                }

                // Writes the regional profile captured before the destination tables were emptied.
                // It goes through dest, so it commits or rolls back with the rest.
                await ApplyRegionalProfileTransportAsync(dest, regionalTransport, progress);

                progress?.Report("Copiando TicketSequence...");
                if (await TableExistsOrReportAsync(source, "TicketSequence", progress))
                {
                    // Only Id is copied. The update clause Id = VALUES(Id) turns a repeated Id
                    // into a no-op instead of an error.
                    var rows = await source.QueryAsync("SELECT Id FROM TicketSequence;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var id = NormalizeInt(GetValue(row, "Id"));

                        await dest.ExecuteAsync(@"
            INSERT INTO TicketSequence (Id) VALUES (@Id)
            ON DUPLICATE KEY UPDATE Id = VALUES(Id);",
                            new { Id = id });
                    }
                }

                progress?.Report("Copiando AfipPendientes...");
                if (await TableExistsOrReportAsync(source, "AfipPendientes", progress))
                {
                    // Every column is fetched and each field is normalized separately. Id,
                    // VentaId, Estado and Intentos become non-nullable ints. NumeroCbte, Cae,
                    // VtoCae and UltimoIntento stay nullable. Only FechaCreacion gets a fallback,
                    // the normalized current UTC time.
                    var rows = await source.QueryAsync("SELECT * FROM AfipPendientes;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var id = NormalizeInt(GetValue(row, "Id"));
                        var ventaId = NormalizeInt(GetValue(row, "VentaId"));
                        var requestJson = NormalizeOptionalString(GetValue(row, "RequestJson")) ?? string.Empty;
                        var estado = NormalizeInt(GetValue(row, "Estado"));
                        var intentos = NormalizeInt(GetValue(row, "Intentos"));
                        var ultimoError = NormalizeOptionalString(GetValue(row, "UltimoError"));
                        var numeroCbte = NormalizeNullableLong(GetValue(row, "NumeroCbte"));
                        var cae = NormalizeNullableLong(GetValue(row, "Cae"));
                        var vtoCae = NormalizeDateTime(GetValue(row, "VtoCae"));
                        var fechaCreacion = NormalizeDateTime(GetValue(row, "FechaCreacion")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
                        var ultimoIntento = NormalizeDateTime(GetValue(row, "UltimoIntento"));

                        await dest.ExecuteAsync(@"
            INSERT INTO AfipPendientes
            (Id, VentaId, RequestJson, Estado, Intentos, UltimoError, NumeroCbte, Cae, VtoCae, FechaCreacion, UltimoIntento)
            VALUES
            (@Id,@VentaId,@RequestJson,@Estado,@Intentos,@UltimoError,@NumeroCbte,@Cae,@VtoCae,@FechaCreacion,@UltimoIntento)
            ON DUPLICATE KEY UPDATE
                VentaId = VALUES(VentaId), RequestJson = VALUES(RequestJson), Estado = VALUES(Estado),
                Intentos = VALUES(Intentos), UltimoError = VALUES(UltimoError), NumeroCbte = VALUES(NumeroCbte),
                Cae = VALUES(Cae), VtoCae = VALUES(VtoCae), FechaCreacion = VALUES(FechaCreacion),
                UltimoIntento = VALUES(UltimoIntento);",
                            new
                            {
                                Id = id,
                                VentaId = ventaId,
                                RequestJson = requestJson,
                                Estado = estado,
                                Intentos = intentos,
                                UltimoError = ultimoError,
                                NumeroCbte = numeroCbte,
                                Cae = cae,
                                VtoCae = vtoCae,
                                FechaCreacion = fechaCreacion,
                                UltimoIntento = ultimoIntento
                            });
                    }
                }

                progress?.Report("Copiando DispositivosVersion...");
                SetMigrationTable("DispositivosVersion");
                if (await TableExistsOrReportAsync(source, "DispositivosVersion", progress))
                {
                    // DeviceName and Version become empty strings when absent. On a duplicate only
                    // Version and LastSeen are replaced, and LastSeen may stay null.
                    var rows = await source.QueryAsync("SELECT * FROM DispositivosVersion;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var deviceName = GetPreferredString(row, "DeviceName") ?? string.Empty;
                        var version = GetPreferredString(row, "Version") ?? string.Empty;
                        var lastSeen = NormalizeDateTime(GetValue(row, "LastSeen"));

                        await dest.ExecuteAsync(@"
            INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
            VALUES (@DeviceName,@Version,@LastSeen)
            ON DUPLICATE KEY UPDATE
                Version = VALUES(Version),
                LastSeen = VALUES(LastSeen);", new { DeviceName = deviceName, Version = version, LastSeen = lastSeen });
                    }
                }

                // DatabaseVersionFloor is not in the delete list, so its destination rows remain.
                // A source row with a matching Id overwrites RequiredVersion, DeviceName and
                // UpdatedAt.
                progress?.Report("Copiando DatabaseVersionFloor...");
                SetMigrationTable("DatabaseVersionFloor");
                if (await TableExistsOrReportAsync(source, "DatabaseVersionFloor", progress))
                {
                    var rows = await source.QueryAsync("SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        var id = NormalizeInt(GetValue(row, "Id"));
                        var requiredVersion = GetPreferredString(row, "RequiredVersion") ?? string.Empty;
                        var deviceName = GetPreferredString(row, "DeviceName");
                        var updatedAt = NormalizeDateTime(GetValue(row, "UpdatedAt"));

                        await dest.ExecuteAsync(@"
            INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
            VALUES (@Id,@RequiredVersion,@DeviceName,@UpdatedAt)
            ON DUPLICATE KEY UPDATE
                RequiredVersion = VALUES(RequiredVersion),
                DeviceName = VALUES(DeviceName),
                UpdatedAt = VALUES(UpdatedAt);", new { Id = id, RequiredVersion = requiredVersion, DeviceName = deviceName, UpdatedAt = updatedAt });
                    }
                }

                // These branch-related tables are copied by helpers that receive scopeOptions
                // rather than the built scope. Sucursales are copied before stock, transfers,
                // remitos and correlatives.
                await CopySucursalesAsync(source, dest, progress);
                await CopyStockPorSucursalAsync(source, dest, progress, scopeOptions);
                // The transfer header copy and the item copy below receive the same
                // scope.TransferenciaIds set. That set is shared between them, so the two calls
                // keep this order.
                await CopyTransferenciasSucursalesAsync(
                    source,
                    dest,
                    progress,
                    scopeOptions,
                    scope.TransferenciaIds);
                await CopyTransferenciaSucursalItemsAsync(
                    source,
                    dest,
                    progress,
                    scope.TransferenciaIds);
                await CopyRemitosAsync(source, dest, progress, scopeOptions);

                // Correlatives also get the raw scopeOptions and run before the cash tables.
                await CopyCorrelativosSucursalAsync(source, dest, progress, scopeOptions);

                progress?.Report("Copiando CajaCategorias...");
                SetMigrationTable("CajaCategorias");
                // Cash categories ignore branch scope. TipoMovimiento and Nombre default to empty
                // strings, Activo and EsSistema go through NormalizeFlag, and Orden gets
                // NormalizeInt's default.
                if (await TableExistsOrReportAsync(source, "CajaCategorias", progress))
                {
                    var rows = await source.QueryAsync("SELECT * FROM CajaCategorias;");
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;

                        await dest.ExecuteAsync(@"
            INSERT INTO CajaCategorias (Id, TipoMovimiento, Nombre, Activo, EsSistema, Orden)
            VALUES (@Id, @TipoMovimiento, @Nombre, @Activo, @EsSistema, @Orden)
            ON DUPLICATE KEY UPDATE
                TipoMovimiento = VALUES(TipoMovimiento),
                Nombre = VALUES(Nombre),
                Activo = VALUES(Activo),
                EsSistema = VALUES(EsSistema),
                Orden = VALUES(Orden);",
                            new
                            {
                                Id = NormalizeInt(GetValue(row, "Id")),
                                TipoMovimiento = NormalizeOptionalString(GetValue(row, "TipoMovimiento")) ?? string.Empty,
                                Nombre = NormalizeOptionalString(GetValue(row, "Nombre")) ?? string.Empty,
                                Activo = NormalizeFlag(GetValue(row, "Activo")),
                                EsSistema = NormalizeFlag(GetValue(row, "EsSistema")),
                                Orden = NormalizeInt(GetValue(row, "Orden"))
                            });
                    }
                }

                progress?.Report("Copiando CajaSesiones...");
                SetMigrationTable("CajaSesiones");
                if (await TableExistsOrReportAsync(source, "CajaSesiones", progress))
                {
                    // Sessions use the same branch filter as sales. Each copied session Id goes
                    // into scope.CajaSesionIds, which widens the CajaMovimientos query below.
                    var cajaSesionesSql = scope.ScopeBySucursal
                        ? $"SELECT * FROM CajaSesiones WHERE {BuildScopedSucursalPredicate("SucursalId")};"
                        : "SELECT * FROM CajaSesiones;";
                    var rows = await source.QueryAsync(
                        cajaSesionesSql,
                        scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
                    foreach (var item in rows)
                    {
                        var row = (IDictionary<string, object>)item;
                        AddPositiveId(scope.CajaSesionIds, GetValue(row, "Id"));

                        var id = NormalizeInt(GetValue(row, "Id"));
                        var usuarioId = NormalizeInt(GetValue(row, "UsuarioId"));
                        var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                        var offlineSyncId = NormalizeOptionalString(GetValue(row, "OfflineSyncId"));
                        // A missing SucursalNombre becomes "Sucursal principal", and the same text
                        // is used for cash movements.
                        var sucursalNombre = NormalizeOptionalString(GetValue(row, "SucursalNombre")) ?? "Sucursal principal";
                        var terminalId = NormalizeOptionalString(GetValue(row, "TerminalId"));
                        var terminalNombre = NormalizeOptionalString(GetValue(row, "TerminalNombre"));
                        var estado = NormalizeOptionalString(GetValue(row, "Estado")) ?? string.Empty;
                        // A missing FechaApertura becomes local DateTime.Now, not UTC. The three
                        // cierre amounts default to 0, except MontoContadoCierre, which stays
                        // nullable.
                        var fechaApertura = NormalizeDateTime(GetValue(row, "FechaApertura")) ?? DateTime.Now;
                        var fechaCierre = NormalizeDateTime(GetValue(row, "FechaCierre"));
                        var montoApertura = NormalizeDecimal(GetValue(row, "MontoApertura"), 0m, 2);
                        var montoEsperadoCierre = NormalizeDecimal(GetValue(row, "MontoEsperadoCierre"), 0m, 2);
                        var montoContadoCierre = NormalizeNullableDecimal(GetValue(row, "MontoContadoCierre"), 2);
                        var diferenciaCierre = NormalizeDecimal(GetValue(row, "DiferenciaCierre"), 0m, 2);
                        var observacionApertura = NormalizeOptionalString(GetValue(row, "ObservacionApertura"));
                        var observacionCierre = NormalizeOptionalString(GetValue(row, "ObservacionCierre"));
                        var updatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc"));

                        // This is a plain INSERT. CajaSesiones was emptied by the delete loop, so
                        // only a repeated Id within the selected source rows would conflict, and
                        // such a conflict rolls back the whole run.
                        await dest.ExecuteAsync(@"
            INSERT INTO CajaSesiones
            (Id, UsuarioId, SucursalId, OfflineSyncId, SucursalNombre, TerminalId, TerminalNombre, Estado, FechaApertura, FechaCierre, MontoApertura, MontoEsperadoCierre, MontoContadoCierre, DiferenciaCierre, ObservacionApertura, ObservacionCierre, UpdatedAtUtc)
            VALUES
            (@Id, @UsuarioId, @SucursalId, @OfflineSyncId, @SucursalNombre, @TerminalId, @TerminalNombre, @Estado, @FechaApertura, @FechaCierre, @MontoApertura, @MontoEsperadoCierre, @MontoContadoCierre, @DiferenciaCierre, @ObservacionApertura, @ObservacionCierre, @UpdatedAtUtc);",
                            new
                            {
                                Id = id,
                                UsuarioId = usuarioId,
                                SucursalId = sucursalId,
                                OfflineSyncId = offlineSyncId,
                                SucursalNombre = sucursalNombre,
                                TerminalId = terminalId,
                                TerminalNombre = terminalNombre,
                                Estado = estado,
                                FechaApertura = fechaApertura,
                                FechaCierre = fechaCierre,
                                MontoApertura = montoApertura,
                                MontoEsperadoCierre = montoEsperadoCierre,
                                MontoContadoCierre = montoContadoCierre,
                                DiferenciaCierre = diferenciaCierre,
                                ObservacionApertura = observacionApertura,
                                ObservacionCierre = observacionCierre,
                                UpdatedAtUtc = updatedAtUtc
                            });
                    }
                }

                progress?.Report("Copiando CajaMovimientos...");
                SetMigrationTable("CajaMovimientos");
                if (await TableExistsOrReportAsync(source, "CajaMovimientos", progress))
                {
                    // Under branch scope, a movement is taken if it has the branch SucursalId or
                    // belongs to a session copied above. Example: a movement with SucursalId 2 and
                    // CajaSesionId 10 is included when session 10 was copied for branch 1. With no
                    // sessions collected, the IN clause is left out entirely. The cast to
                    // IEnumerable<object> gives both arms of the conditional one type.
                    var cajaMovimientosRows = scope.ScopeBySucursal
                        ? (scope.CajaSesionIds.Count > 0
                            ? await source.QueryAsync(
                                $"SELECT * FROM CajaMovimientos WHERE {BuildScopedSucursalPredicate("SucursalId")} OR CajaSesionId IN @CajaSesionIds;",
                                new { SucursalId = scope.SucursalId, CajaSesionIds = scope.CajaSesionIds.ToArray() })
                            : await source.QueryAsync(
                                $"SELECT * FROM CajaMovimientos WHERE {BuildScopedSucursalPredicate("SucursalId")};",
                                new { SucursalId = scope.SucursalId })) as IEnumerable<object>
                        : await source.QueryAsync("SELECT * FROM CajaMovimientos;");
                    // The null-forgiving operator only quiets the compiler after the cast. Each
                    // arm of the conditional yields a query result or a sequence.
                    foreach (var item in cajaMovimientosRows!)
                    {
                        var row = (IDictionary<string, object>)item;
                        // These movement Ids are the only filter used for CajaMovimientoItems
                        // under branch scope.
                        AddPositiveId(scope.CajaMovimientoIds, GetValue(row, "Id"));

                        var id = NormalizeInt(GetValue(row, "Id"));
                        var cajaSesionId = NormalizeInt(GetValue(row, "CajaSesionId"));
                        var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                        var offlineSyncId = NormalizeOptionalString(GetValue(row, "OfflineSyncId"));
                        var sucursalNombre = NormalizeOptionalString(GetValue(row, "SucursalNombre")) ?? "Sucursal principal";
                        var tipo = NormalizeOptionalString(GetValue(row, "Tipo")) ?? string.Empty;
                        var categoriaId = NormalizeNullableInt(GetValue(row, "CategoriaId"));
                        var categoriaNombre = NormalizeOptionalString(GetValue(row, "CategoriaNombre"));
                        var monto = NormalizeDecimal(GetValue(row, "Monto"), 0m, 2);
                        // The currency code defaults to "PES" and is upper-cased, so "usd" is
                        // stored as "USD". The exchange rate defaults to 1 with scale 4.
                        var monedaId = (NormalizeOptionalString(GetValue(row, "MonedaId")) ?? "PES").ToUpperInvariant();
                        var monedaCotizacion = NormalizeDecimal(GetValue(row, "MonedaCotizacion"), 1m, 4);
                        var metodo = NormalizeOptionalString(GetValue(row, "Metodo"));
                        // A missing Fecha becomes local DateTime.Now. FechaCreacionUtc and
                        // UpdatedAtUtc are left null when absent.
                        var fecha = NormalizeDateTime(GetValue(row, "Fecha")) ?? DateTime.Now;
                        var observacion = NormalizeOptionalString(GetValue(row, "Observacion"));
                        var referenciaExterna = NormalizeOptionalString(GetValue(row, "ReferenciaExterna"));
                        var proveedorId = NormalizeNullableInt(GetValue(row, "ProveedorId"));
                        var empleadoNombre = NormalizeOptionalString(GetValue(row, "EmpleadoNombre"));
                        var entidadNombreLibre = NormalizeOptionalString(GetValue(row, "EntidadNombreLibre"));
                        var comprobanteAdjunto = NormalizeOptionalString(GetValue(row, "ComprobanteAdjunto"));
                        var creadoPorUsuarioId = NormalizeNullableInt(GetValue(row, "CreadoPorUsuarioId"));
                        var creadoPorUsuarioNombre = NormalizeOptionalString(GetValue(row, "CreadoPorUsuarioNombre"));
                        var fechaCreacionUtc = NormalizeDateTime(GetValue(row, "FechaCreacionUtc"));
                        var updatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc"));

                        // This is a plain INSERT into the emptied table. The column list, the
                        // VALUES list and the anonymous object's properties must stay aligned by
                        // name.
                        await dest.ExecuteAsync(@"
            INSERT INTO CajaMovimientos
            (Id, CajaSesionId, SucursalId, OfflineSyncId, SucursalNombre, Tipo, CategoriaId, CategoriaNombre, Monto, MonedaId, MonedaCotizacion, Metodo, Fecha, Observacion,
             ReferenciaExterna, ProveedorId, EmpleadoNombre, EntidadNombreLibre, ComprobanteAdjunto, CreadoPorUsuarioId,
             CreadoPorUsuarioNombre, FechaCreacionUtc, UpdatedAtUtc)
            VALUES
            (@Id, @CajaSesionId, @SucursalId, @OfflineSyncId, @SucursalNombre, @Tipo, @CategoriaId, @CategoriaNombre, @Monto, @MonedaId, @MonedaCotizacion, @Metodo, @Fecha, @Observacion,
             @ReferenciaExterna, @ProveedorId, @EmpleadoNombre, @EntidadNombreLibre, @ComprobanteAdjunto, @CreadoPorUsuarioId,
             @CreadoPorUsuarioNombre, @FechaCreacionUtc, @UpdatedAtUtc);",
                            new
                            {
                                Id = id,
                                CajaSesionId = cajaSesionId,
                                SucursalId = sucursalId,
                                OfflineSyncId = offlineSyncId,
                                SucursalNombre = sucursalNombre,
                                Tipo = tipo,
                                CategoriaId = categoriaId,
                                CategoriaNombre = categoriaNombre,
                                Monto = monto,
                                MonedaId = monedaId,
                                MonedaCotizacion = monedaCotizacion,
                                Metodo = metodo,
                                Fecha = fecha,
                                Observacion = observacion,
                                ReferenciaExterna = referenciaExterna,
                                ProveedorId = proveedorId,
                                EmpleadoNombre = empleadoNombre,
                                EntidadNombreLibre = entidadNombreLibre,
                                ComprobanteAdjunto = comprobanteAdjunto,
                                CreadoPorUsuarioId = creadoPorUsuarioId,
                                CreadoPorUsuarioNombre = creadoPorUsuarioNombre,
                                FechaCreacionUtc = fechaCreacionUtc,
                                UpdatedAtUtc = updatedAtUtc
                            });
                    }
                }

                progress?.Report("Copiando CajaMovimientoItems...");
                SetMigrationTable("CajaMovimientoItems");
                if (await TableExistsOrReportAsync(source, "CajaMovimientoItems", progress))
                {
                    // Items are selected only by the collected movement Ids. Under scope with none
                    // collected, Array.Empty is used and no query is sent. Without scope every
                    // item is copied.
                    var items = scope.ScopeBySucursal
                        ? (scope.CajaMovimientoIds.Count > 0
                            ? await source.QueryAsync(
                                "SELECT * FROM CajaMovimientoItems WHERE CajaMovimientoId IN @CajaMovimientoIds;",
                                new { CajaMovimientoIds = scope.CajaMovimientoIds.ToArray() })
                            : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync("SELECT * FROM CajaMovimientoItems;");
                    foreach (var item in items!)
                    {
                        var row = (IDictionary<string, object>)item;

                        // Each item is inserted after normalization. Cantidad uses scale 3 and the
                        // cost fields scale 2, Articulo defaults to an empty string, and
                        // ProductoId stays nullable.
                        await dest.ExecuteAsync(@"
            INSERT INTO CajaMovimientoItems
            (Id, CajaMovimientoId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot, CostoTotal, VentaPorPeso, UnidadMedida)
            VALUES
            (@Id, @CajaMovimientoId, @ProductoId, @Articulo, @Variante1, @Variante2, @Cantidad, @CostoUnitarioSnapshot, @CostoTotal, @VentaPorPeso, @UnidadMedida);",
                            new
                            {
                                Id = NormalizeInt(GetValue(row, "Id")),
                                CajaMovimientoId = NormalizeInt(GetValue(row, "CajaMovimientoId")),
                                ProductoId = NormalizeNullableInt(GetValue(row, "ProductoId")),
                                Articulo = NormalizeOptionalString(GetValue(row, "Articulo")) ?? string.Empty,
                                Variante1 = NormalizeOptionalString(GetValue(row, "Variante1")),
                                Variante2 = NormalizeOptionalString(GetValue(row, "Variante2")),
                                Cantidad = NormalizeDecimal(GetValue(row, "Cantidad"), 0m, 3),
                                CostoUnitarioSnapshot = NormalizeDecimal(GetValue(row, "CostoUnitarioSnapshot"), 0m, 2),
                                CostoTotal = NormalizeDecimal(GetValue(row, "CostoTotal"), 0m, 2),
                                VentaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso")),
                                UnidadMedida = NormalizeOptionalString(GetValue(row, "UnidadMedida"))
                            });
                    }
                }

                progress?.Report("Copiando Ventas...");
                SetMigrationTable("Ventas");
                // Sales use the branch filter. Every copied sale Id is added to scope.VentaIds,
                // which then drives VentaItems, FacturasAfip and NotasAfip.
                var ventasSql = scope.ScopeBySucursal
                    ? $"SELECT * FROM Ventas WHERE {BuildScopedSucursalPredicate("SucursalId")};"
                    : "SELECT * FROM Ventas;";
                var ventas = await source.QueryAsync(
                    ventasSql,
                    scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);
                foreach (var item in ventas)
                {
                    var row = (IDictionary<string, object>)item;
                    AddPositiveId(scope.VentaIds, GetValue(row, "Id"));

                    // FechaHora falls back to local now, and UpdatedAtUtc falls back to FechaHora.
                    // A sale with neither date gets the same moment in both columns.
                    var fechaHora = NormalizeDateTime(GetValue(row, "FechaHora")) ?? DateTime.Now;
                    // ListaPrecioId becomes 1 when null, and NumeroInterno is read from
                    // NumeroInterno or NumeroTicket. The three tax totals go through
                    // NormalizeNullableDoubleColumn at 2 decimals, unlike the decimal amounts
                    // around them. MonedaCotizacion uses scale 2 here, while cash movements and
                    // notes use 4.
                    var parametros = new
                    {
                        Id = NormalizeInt(GetValue(row, "Id")),
                        OfflineSyncId = TruncateString(NormalizeOptionalString(GetValue(row, "OfflineSyncId")), 64),
                        FechaHora = fechaHora,
                        UpdatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc")) ?? fechaHora,
                        SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                        NumeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal")),
                        MetodoPago = NormalizeOptionalString(GetValue(row, "MetodoPago")) ?? string.Empty,
                        Descuento = NormalizeDecimal(GetValue(row, "Descuento"), 0m, 2),
                        TotalFinal = NormalizeDecimal(GetValue(row, "TotalFinal"), 0m, 2),
                        NumeroInterno = NormalizeOptionalString(GetValue(row, "NumeroInterno", "NumeroTicket")),
                        FormatoTicket = NormalizeOptionalString(GetValue(row, "FormatoTicket")),
                        TipoComprobanteAfip = NormalizeNullableInt(GetValue(row, "TipoComprobanteAfip")),
                        PuntoVentaAfip = NormalizeNullableInt(GetValue(row, "PuntoVentaAfip")),
                        NumeroComprobanteAfip = NormalizeNullableLong(GetValue(row, "NumeroComprobanteAfip")),
                        Cae = NormalizeNullableLong(GetValue(row, "Cae")),
                        CaeVencimiento = NormalizeOptionalString(GetValue(row, "CaeVencimiento")),
                        TipoDocReceptor = NormalizeNullableInt(GetValue(row, "TipoDocReceptor")),
                        NroDocReceptor = NormalizeNullableLong(GetValue(row, "NroDocReceptor")),
                        RazonSocialReceptor = NormalizeOptionalString(GetValue(row, "RazonSocialReceptor")),
                        CondicionIvaReceptor = NormalizeOptionalString(GetValue(row, "CondicionIvaReceptor")),
                        TotalNetoGravado = NormalizeNullableDoubleColumn(GetValue(row, "TotalNetoGravado"), 2),
                        TotalIva = NormalizeNullableDoubleColumn(GetValue(row, "TotalIva"), 2),
                        TotalExento = NormalizeNullableDoubleColumn(GetValue(row, "TotalExento"), 2),
                        Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones")),
                        MonedaId = (NormalizeOptionalString(GetValue(row, "MonedaId")) ?? "PES").ToUpperInvariant(),
                        MonedaCotizacion = NormalizeDecimal(GetValue(row, "MonedaCotizacion"), 1m, 2),
                        MontoPagado = NormalizeDecimal(GetValue(row, "MontoPagado"), 0m, 2),
                        Vuelto = NormalizeDecimal(GetValue(row, "Vuelto"), 0m, 2),
                        SaldoFavor = NormalizeDecimal(GetValue(row, "SaldoFavor"), 0m, 2),
                        ListaPrecioId = NormalizeNullableInt(GetValue(row, "ListaPrecioId")) ?? 1,
                        DomicilioReceptor = NormalizeOptionalString(GetValue(row, "DomicilioReceptor")),
                        EmisorRazonSocial = NormalizeOptionalString(GetValue(row, "EmisorRazonSocial")),
                        EmisorDomicilio = NormalizeOptionalString(GetValue(row, "EmisorDomicilio")),
                        EmisorCondicionIva = NormalizeOptionalString(GetValue(row, "EmisorCondicionIva")),
                        EmisorBusinessName = NormalizeOptionalString(GetValue(row, "EmisorBusinessName")),
                        EmisorBusinessAddress = NormalizeOptionalString(GetValue(row, "EmisorBusinessAddress")),
                        EmisorIngresosBrutos = NormalizeOptionalString(GetValue(row, "EmisorIngresosBrutos")),
                        EmisorProvincia = NormalizeOptionalString(GetValue(row, "EmisorProvincia")),
                        EmisorCuit = NormalizeOptionalString(GetValue(row, "EmisorCuit")),
                        EmisorInicioActividades = NormalizeOptionalString(GetValue(row, "EmisorInicioActividades")),
                        VendedorId = NormalizeNullableInt(GetValue(row, "VendedorId")),
                        TieneNotasAsociadas = NormalizeFlag(GetValue(row, "TieneNotasAsociadas")),
                        UltimaNotaAfipId = NormalizeNullableLong(GetValue(row, "UltimaNotaAfipId")),
                        EsPresupuesto = NormalizeFlag(GetValue(row, "EsPresupuesto")),
                        ClienteId = NormalizeNullableInt(GetValue(row, "ClienteId", "ClienteID")),
                        CajaSesionId = NormalizeNullableLong(GetValue(row, "CajaSesionId"))
                    };

                    // This is a plain INSERT into the emptied Ventas table. Each @name in VALUES
                    // must match a property of parametros, and both lists must stay in the same
                    // column order.
                    await dest.ExecuteAsync(@"
            INSERT INTO Ventas
            (Id, OfflineSyncId, FechaHora, UpdatedAtUtc, MetodoPago, ListaPrecioId, Descuento, TotalFinal, NumeroInterno, FormatoTicket, NumeroSucursal,
             TipoComprobanteAfip, PuntoVentaAfip, NumeroComprobanteAfip, Cae, CaeVencimiento,
             TipoDocReceptor, NroDocReceptor, RazonSocialReceptor, CondicionIvaReceptor,
             TotalNetoGravado, TotalIva, TotalExento, Observaciones, MonedaId, MonedaCotizacion,
             MontoPagado, Vuelto, SaldoFavor, DomicilioReceptor, EmisorRazonSocial, EmisorDomicilio, EmisorCondicionIva, EmisorBusinessName, EmisorBusinessAddress, EmisorIngresosBrutos, EmisorProvincia, EmisorCuit, EmisorInicioActividades, VendedorId, TieneNotasAsociadas, UltimaNotaAfipId, EsPresupuesto, ClienteId, CajaSesionId, SucursalId)
            VALUES
            (@Id,@OfflineSyncId,@FechaHora,@UpdatedAtUtc,@MetodoPago,@ListaPrecioId,@Descuento,@TotalFinal,@NumeroInterno,@FormatoTicket,@NumeroSucursal,
             @TipoComprobanteAfip,@PuntoVentaAfip,@NumeroComprobanteAfip,@Cae,@CaeVencimiento,
             @TipoDocReceptor,@NroDocReceptor,@RazonSocialReceptor,@CondicionIvaReceptor,
             @TotalNetoGravado,@TotalIva,@TotalExento,@Observaciones,@MonedaId,@MonedaCotizacion,
             @MontoPagado,@Vuelto,@SaldoFavor,@DomicilioReceptor,@EmisorRazonSocial,@EmisorDomicilio,@EmisorCondicionIva,@EmisorBusinessName,@EmisorBusinessAddress,@EmisorIngresosBrutos,@EmisorProvincia,@EmisorCuit,@EmisorInicioActividades,@VendedorId,@TieneNotasAsociadas,@UltimaNotaAfipId,@EsPresupuesto,@ClienteId,@CajaSesionId,@SucursalId);",
                            parametros);
                }

                progress?.Report("Copiando VentaItems...");
                SetMigrationTable("VentaItems");
                // Items follow the copied sales. Under scope they are selected by VentaIds, or
                // skipped without a query when no sale was collected.
                var ventaItems = scope.ScopeBySucursal
                    ? (scope.VentaIds.Count > 0
                        ? await source.QueryAsync("SELECT * FROM VentaItems WHERE VentaId IN @VentaIds;", new { VentaIds = scope.VentaIds.ToArray() })
                        : Array.Empty<object>()) as IEnumerable<object>
                    : await source.QueryAsync("SELECT * FROM VentaItems;");
                foreach (var item in ventaItems!)
                {
                    var row = (IDictionary<string, object>)item;

                    // Alternate names let other schemas map to each column. Importe may come from
                    // Total, PrecioVenta or Precio, and Cantidad from CantidadVendida, Peso or
                    // Stock. PrecioUnitarioVenta keeps scale 6, AlicuotaIvaAplicada is given 21 as
                    // its fallback argument, and ListaPrecioId falls back to 1.
                    var parametros = new
                    {
                        Id = NormalizeInt(GetValue(row, "Id")),
                        VentaId = NormalizeInt(GetValue(row, "VentaId")),
                        SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                        ProductoId = NormalizeNullableInt(GetValue(row, "ProductoId", "ProductoID")),
                        Articulo = GetPreferredString(row, "Articulo", "Nombre", "Descripcion", "Producto", "Detalle") ?? string.Empty,
                        Cantidad = NormalizeDecimal(GetValue(row, "Cantidad", "CantidadVendida", "Peso", "Stock"), 0m, 3),
                        Importe = NormalizeDecimal(GetValue(row, "Importe", "Total", "PrecioVenta", "Precio"), 0m, 2),
                        ListaPrecioId = NormalizeInt(GetValue(row, "ListaPrecioId"), 1),
                        PrecioUnitarioVenta = NormalizeNullableDecimal(GetValue(row, "PrecioUnitarioVenta", "PrecioVentaUnitario"), 6),
                        CostoUnitarioAlVender = NormalizeDecimal(GetValue(row, "CostoUnitarioAlVender", "CostoUnitario", "Costo"), 0m, 2),
                        AlicuotaIvaAplicada = NormalizeDecimal(GetValue(row, "AlicuotaIvaAplicada", "AlicuotaIva", "IVA"), 21m, 2),
                        IvaGestionPorcentaje = NormalizeNullableDecimal(GetValue(row, "IvaGestionPorcentaje"), 2),
                        MontoIvaItem = NormalizeDecimal(GetValue(row, "MontoIvaItem", "IvaItem", "MontoIVA"), 0m, 2),
                        VentaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso", "Pesable", "EsPorPeso", "PorPeso")),
                        UnidadMedida = GetPreferredString(row, "UnidadMedida", "Unidad", "UnidadMedidaNombre", "UnidadMed"),
                        Talle = GetPreferredString(row, "Talle", "Tamano", "Tamaño", "Size"),
                        Color = GetPreferredString(row, "Color", "ColorPrimario", "ColorSecundario")
                    };

                    await dest.ExecuteAsync(@"
            INSERT INTO VentaItems
            (Id, VentaId, SucursalId, ProductoId, Articulo, Cantidad, Importe, ListaPrecioId, PrecioUnitarioVenta,
             CostoUnitarioAlVender, AlicuotaIvaAplicada, IvaGestionPorcentaje, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color)
            VALUES
            (@Id,@VentaId,@SucursalId,@ProductoId,@Articulo,@Cantidad,@Importe,@ListaPrecioId,@PrecioUnitarioVenta,
             @CostoUnitarioAlVender,@AlicuotaIvaAplicada,@IvaGestionPorcentaje,@MontoIvaItem,@VentaPorPeso,@UnidadMedida,@Talle,@Color);",
                        parametros);
                }

                progress?.Report("Copiando FacturasAfip...");
                SetMigrationTable("FacturasAfip");
                if (await TableExistsOrReportAsync(source, "FacturasAfip", progress))
                {
                    // Column names are read first so BuildOptionalColumnSelect can replace each
                    // absent column with the SQL literal given. For example, a missing MonedaId
                    // reads as 'PES' and a missing MonedaCotizacion as 1. The scoped and full
                    // queries differ only in the VentaId filter.
                    var columns = await GetColumnNamesAsync(source, "FacturasAfip");
                    var facturas = scope.ScopeBySucursal
                        ? (scope.VentaIds.Count > 0
                        ? await source.QueryAsync($@"
        SELECT VentaId, PtoVta, TipoCbte, NroCbte, Cae, VtoCae, PdfPath, FechaEmisionCbte,
               TotalIVA, TotalNeto, TotalCbte, Resultado, Observaciones, Concepto,
               {BuildOptionalColumnSelect(columns, "DocTipoReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "DocNroReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "NombreReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "CondicionIVAReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "MonedaId", "'PES'")},
               {BuildOptionalColumnSelect(columns, "MonedaCotizacion", "1")},
               {BuildOptionalColumnSelect(columns, "DomicilioReceptor", "NULL")}
        FROM FacturasAfip
        WHERE VentaId IN @VentaIds;", new { VentaIds = scope.VentaIds.ToArray() })
                        : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync($@"
        SELECT VentaId, PtoVta, TipoCbte, NroCbte, Cae, VtoCae, PdfPath, FechaEmisionCbte,
               TotalIVA, TotalNeto, TotalCbte, Resultado, Observaciones, Concepto,
               {BuildOptionalColumnSelect(columns, "DocTipoReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "DocNroReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "NombreReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "CondicionIVAReceptor", "NULL")},
               {BuildOptionalColumnSelect(columns, "MonedaId", "'PES'")},
               {BuildOptionalColumnSelect(columns, "MonedaCotizacion", "1")},
               {BuildOptionalColumnSelect(columns, "DomicilioReceptor", "NULL")}
        FROM FacturasAfip;");
                    foreach (var item in facturas!)
                    {
                        var row = (IDictionary<string, object>)item;

                        // VentaId stays nullable here, unlike in VentaItems. MonedaId is
                        // upper-cased after its "PES" default and truncated to MaxVarcharIdx.
                        // MonedaCotizacion falls back to 1 at scale 2.
                        var parametros = new
                        {
                            VentaId = NormalizeNullableInt(GetValue(row, "VentaId")),
                            PtoVta = NormalizeNullableInt(GetValue(row, "PtoVta")),
                            TipoCbte = NormalizeNullableInt(GetValue(row, "TipoCbte")),
                            NroCbte = NormalizeNullableLong(GetValue(row, "NroCbte")),
                            Cae = NormalizeNullableLong(GetValue(row, "Cae")),
                            VtoCae = NormalizeOptionalString(GetValue(row, "VtoCae")),
                            PdfPath = NormalizeOptionalString(GetValue(row, "PdfPath")),
                            FechaEmisionCbte = NormalizeOptionalString(GetValue(row, "FechaEmisionCbte")),
                            TotalIVA = NormalizeNullableDecimal(GetValue(row, "TotalIVA"), 2),
                            TotalNeto = NormalizeNullableDecimal(GetValue(row, "TotalNeto"), 2),
                            TotalCbte = NormalizeNullableDecimal(GetValue(row, "TotalCbte"), 2),
                            Resultado = TruncateString(NormalizeOptionalString(GetValue(row, "Resultado")), MaxVarcharLarge),
                            Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones")),
                            Concepto = NormalizeNullableInt(GetValue(row, "Concepto")),
                            DocTipoReceptor = NormalizeNullableInt(GetValue(row, "DocTipoReceptor")),
                            DocNroReceptor = NormalizeNullableLong(GetValue(row, "DocNroReceptor")),
                            NombreReceptor = TruncateString(NormalizeOptionalString(GetValue(row, "NombreReceptor")), MaxVarcharLarge),
                            CondicionIVAReceptor = NormalizeNullableInt(GetValue(row, "CondicionIVAReceptor")),
                            MonedaId = TruncateString((NormalizeOptionalString(GetValue(row, "MonedaId")) ?? "PES").ToUpperInvariant(), MaxVarcharIdx),
                            MonedaCotizacion = NormalizeDecimal(GetValue(row, "MonedaCotizacion"), 1m, 2),
                            DomicilioReceptor = TruncateString(NormalizeOptionalString(GetValue(row, "DomicilioReceptor")), MaxVarcharLarge)
                        };

                        // This is a plain INSERT. FacturasAfip was emptied earlier, so a key
                        // conflict can only come from two source rows that collide with each
                        // other.
                        await dest.ExecuteAsync(@"
            INSERT INTO FacturasAfip
            (VentaId,PtoVta,TipoCbte,NroCbte,Cae,VtoCae,PdfPath,FechaEmisionCbte,
             TotalIVA,TotalNeto,TotalCbte,Resultado,Observaciones,Concepto,
             DocTipoReceptor,DocNroReceptor,NombreReceptor,CondicionIVAReceptor,
             MonedaId,MonedaCotizacion,DomicilioReceptor)
            VALUES
            (@VentaId,@PtoVta,@TipoCbte,@NroCbte,@Cae,@VtoCae,@PdfPath,@FechaEmisionCbte,
             @TotalIVA,@TotalNeto,@TotalCbte,@Resultado,@Observaciones,@Concepto,
             @DocTipoReceptor,@DocNroReceptor,@NombreReceptor,@CondicionIVAReceptor,
             @MonedaId,@MonedaCotizacion,@DomicilioReceptor);", parametros);
                    }
                }

                progress?.Report("Copiando NotasAfip...");
                SetMigrationTable("NotasAfip");
                if (await TableExistsOrReportAsync(source, "NotasAfip", progress))
                {
                    // Under scope, a note is taken if it belongs to the branch or points to a
                    // copied sale. When no sales were collected, the VentaId condition is dropped.
                    // The SQL text and the parameter object are chosen by the same two tests, so
                    // @VentaIds is bound only when the query contains it.
                    var notasSql = scope.ScopeBySucursal
                        ? (scope.VentaIds.Count > 0
                            ? $"SELECT * FROM NotasAfip WHERE {BuildScopedSucursalPredicate("SucursalId")} OR (VentaId IS NOT NULL AND VentaId IN @VentaIds);"
                            : $"SELECT * FROM NotasAfip WHERE {BuildScopedSucursalPredicate("SucursalId")};")
                        : "SELECT * FROM NotasAfip;";
                    var notas = scope.ScopeBySucursal
                        ? (scope.VentaIds.Count > 0
                            ? await source.QueryAsync(notasSql, new { SucursalId = scope.SucursalId, VentaIds = scope.VentaIds.ToArray() })
                            : await source.QueryAsync(notasSql, new { SucursalId = scope.SucursalId }))
                        : await source.QueryAsync(notasSql);
                    foreach (var item in notas!)
                    {
                        var row = (IDictionary<string, object>)item;
                        // The collected note Ids filter NotaComprobantesAsociados, NotaItems and
                        // NotaPdfSnapshots below.
                        AddPositiveId(scope.NotaIds, GetValue(row, "Id"));

                        var id = NormalizeInt(GetValue(row, "Id"));
                        var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                        var numeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal"));
                        var ventaId = NormalizeNullableInt(GetValue(row, "VentaId"));
                        var facturaOrigenId = NormalizeNullableInt(GetValue(row, "FacturaOrigenId"));
                        var facturaOrigenNumero = NormalizeOptionalString(GetValue(row, "FacturaOrigenNumero"));
                        var tipoNota = GetPreferredString(row, "TipoNota") ?? string.Empty;
                        var letra = NormalizeOptionalString(GetValue(row, "Letra"));
                        var tipoCbte = NormalizeInt(GetValue(row, "TipoCbte"));
                        var puntoVenta = NormalizeInt(GetValue(row, "PuntoVenta"));
                        var numeroComprobante = NormalizeNullableLong(GetValue(row, "NumeroComprobante"));
                        var numeroInterno = NormalizeOptionalString(GetValue(row, "NumeroInterno"));
                        var cae = NormalizeNullableLong(GetValue(row, "Cae"));
                        var vencimientoCae = NormalizeOptionalString(GetValue(row, "VencimientoCae"));
                        var fechaEmision = NormalizeOptionalString(GetValue(row, "FechaEmision"));
                        var motivo = NormalizeOptionalString(GetValue(row, "Motivo"));
                        var observaciones = NormalizeOptionalString(GetValue(row, "Observaciones"));
                        var esFiscal = NormalizeFlag(GetValue(row, "EsFiscal"));
                        var total = NormalizeDecimal(GetValue(row, "Total"), 0m, 2);
                        // MonedaId defaults to "PES" without upper-casing here, and the rate
                        // defaults to 1 at scale 4.
                        var monedaId = NormalizeOptionalString(GetValue(row, "MonedaId")) ?? "PES";
                        var monedaCotizacion = NormalizeDecimal(GetValue(row, "MonedaCotizacion"), 1m, 4);
                        var metodoPago = NormalizeOptionalString(GetValue(row, "MetodoPago"));
                        var modalidadCredito = NormalizeOptionalString(GetValue(row, "ModalidadCredito"));
                        // A missing Estado becomes "Emitida". CreatedUtc and UpdatedUtc go through
                        // NormalizeNullableUtc and stay null when absent.
                        var estado = NormalizeOptionalString(GetValue(row, "Estado")) ?? "Emitida";
                        var pdfPath = NormalizeOptionalString(GetValue(row, "PdfPath"));
                        var docTipoReceptor = NormalizeNullableInt(GetValue(row, "DocTipoReceptor"));
                        var docNroReceptor = NormalizeNullableLong(GetValue(row, "DocNroReceptor"));
                        var nombreReceptor = NormalizeOptionalString(GetValue(row, "NombreReceptor"));
                        var condicionIvaReceptor = NormalizeNullableInt(GetValue(row, "CondicionIvaReceptor"));
                        var domicilioReceptor = NormalizeOptionalString(GetValue(row, "DomicilioReceptor"));
                        var creadaPorUsuario = NormalizeOptionalString(GetValue(row, "CreadaPorUsuario"));
                        var createdUtc = NormalizeNullableUtc(GetValue(row, "CreatedUtc"));
                        var updatedUtc = NormalizeNullableUtc(GetValue(row, "UpdatedUtc"));
                        var saldoAFavorEnVentaId = NormalizeNullableLong(GetValue(row, "SaldoAFavorEnVentaId"));

                        // This is a plain INSERT with 34 columns. The column list, VALUES list and
                        // anonymous object must stay aligned by name whenever a column is added.
                        await dest.ExecuteAsync(@"
            INSERT INTO NotasAfip
            (Id, SucursalId, NumeroSucursal, VentaId, FacturaOrigenId, FacturaOrigenNumero, TipoNota, Letra, TipoCbte, PuntoVenta, NumeroComprobante,
             NumeroInterno, Cae, VencimientoCae, FechaEmision, Motivo, Observaciones, EsFiscal, Total, MonedaId,
             MonedaCotizacion, MetodoPago, ModalidadCredito, Estado, PdfPath, DocTipoReceptor, DocNroReceptor, NombreReceptor,
             CondicionIvaReceptor, DomicilioReceptor, CreadaPorUsuario, CreatedUtc, UpdatedUtc, SaldoAFavorEnVentaId)
            VALUES
            (@Id, @SucursalId, @NumeroSucursal, @VentaId, @FacturaOrigenId, @FacturaOrigenNumero, @TipoNota, @Letra, @TipoCbte, @PuntoVenta, @NumeroComprobante,
             @NumeroInterno, @Cae, @VencimientoCae, @FechaEmision, @Motivo, @Observaciones, @EsFiscal, @Total, @MonedaId,
             @MonedaCotizacion, @MetodoPago, @ModalidadCredito, @Estado, @PdfPath, @DocTipoReceptor, @DocNroReceptor, @NombreReceptor,
             @CondicionIvaReceptor, @DomicilioReceptor, @CreadaPorUsuario, @CreatedUtc, @UpdatedUtc, @SaldoAFavorEnVentaId);",
                            new
                            {
                                Id = id,
                                SucursalId = sucursalId,
                                NumeroSucursal = numeroSucursal,
                                VentaId = ventaId,
                                FacturaOrigenId = facturaOrigenId,
                                FacturaOrigenNumero = facturaOrigenNumero,
                                TipoNota = tipoNota,
                                Letra = letra,
                                TipoCbte = tipoCbte,
                                PuntoVenta = puntoVenta,
                                NumeroComprobante = numeroComprobante,
                                NumeroInterno = numeroInterno,
                                Cae = cae,
                                VencimientoCae = vencimientoCae,
                                FechaEmision = fechaEmision,
                                Motivo = motivo,
                                Observaciones = observaciones,
                                EsFiscal = esFiscal,
                                Total = total,
                                MonedaId = monedaId,
                                MonedaCotizacion = monedaCotizacion,
                                MetodoPago = metodoPago,
                                ModalidadCredito = modalidadCredito,
                                Estado = estado,
                                PdfPath = pdfPath,
                                DocTipoReceptor = docTipoReceptor,
                                DocNroReceptor = docNroReceptor,
                                NombreReceptor = nombreReceptor,
                                CondicionIvaReceptor = condicionIvaReceptor,
                                DomicilioReceptor = domicilioReceptor,
                                CreadaPorUsuario = creadaPorUsuario,
                                CreatedUtc = createdUtc,
                                UpdatedUtc = updatedUtc,
                                SaldoAFavorEnVentaId = saldoAFavorEnVentaId
                            });
                    }
                }

                progress?.Report("Copiando NotaComprobantesAsociados...");
                SetMigrationTable("NotaComprobantesAsociados");
                if (await TableExistsOrReportAsync(source, "NotaComprobantesAsociados", progress))
                {
                    // Associated vouchers follow the copied notes. Under scope with no note Ids
                    // collected, none are copied.
                    var asociados = scope.ScopeBySucursal
                        ? (scope.NotaIds.Count > 0
                            ? await source.QueryAsync("SELECT * FROM NotaComprobantesAsociados WHERE NotaId IN @NotaIds;", new { NotaIds = scope.NotaIds.ToArray() })
                            : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync("SELECT * FROM NotaComprobantesAsociados;");
                    foreach (var item in asociados!)
                    {
                        var row = (IDictionary<string, object>)item;
                        var tipoCbte = NormalizeInt(GetValue(row, "TipoCbte"));
                        var puntoVenta = NormalizeInt(GetValue(row, "PuntoVenta"));
                        // A missing NumeroComprobante becomes 0. CuitContraparte,
                        // FechaComprobante, MonedaId and Importe stay nullable.
                        var numeroComprobante = NormalizeNullableLong(GetValue(row, "NumeroComprobante")) ?? 0;
                        var cuitContraparte = NormalizeNullableLong(GetValue(row, "CuitContraparte"));
                        var fechaComprobante = NormalizeOptionalString(GetValue(row, "FechaComprobante"));
                        var monedaId = NormalizeOptionalString(GetValue(row, "MonedaId"));
                        var importe = NormalizeNullableDecimal(GetValue(row, "Importe"), 2);
                        var kvp = new
                        {
                            Id = NormalizeInt(GetValue(row, "Id")),
                            NotaId = NormalizeInt(GetValue(row, "NotaId")),
                            TipoCbte = tipoCbte,
                            PuntoVenta = puntoVenta,
                            NumeroComprobante = numeroComprobante,
                            CuitContraparte = cuitContraparte,
                            FechaComprobante = fechaComprobante,
                            MonedaId = monedaId,
                            Importe = importe
                        };

                        await dest.ExecuteAsync(@"
            INSERT INTO NotaComprobantesAsociados
            (Id, NotaId, TipoCbte, PuntoVenta, NumeroComprobante, CuitContraparte, FechaComprobante, MonedaId, Importe)
            VALUES
            (@Id, @NotaId, @TipoCbte, @PuntoVenta, @NumeroComprobante, @CuitContraparte, @FechaComprobante, @MonedaId, @Importe);",
                            kvp);
                    }
                }

                progress?.Report("Copiando NotaItems...");
                SetMigrationTable("NotaItems");
                if (await TableExistsOrReportAsync(source, "NotaItems", progress))
                {
                    // Note items use the same note-Id filter. Importe may come from Importe or
                    // Total, and AlicuotaIva from AlicuotaIva or IVA, with 0 as its fallback
                    // argument where VentaItems passes 21. SucursalId falls back to 1.
                    var notaItems = scope.ScopeBySucursal
                        ? (scope.NotaIds.Count > 0
                            ? await source.QueryAsync("SELECT * FROM NotaItems WHERE NotaId IN @NotaIds;", new { NotaIds = scope.NotaIds.ToArray() })
                            : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync("SELECT * FROM NotaItems;");
                    foreach (var item in notaItems!)
                    {
                        var row = (IDictionary<string, object>)item;
                        var parametros = new
                        {
                            Id = NormalizeInt(GetValue(row, "Id")),
                            SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                            NotaId = NormalizeInt(GetValue(row, "NotaId")),
                            ProductoId = NormalizeNullableInt(GetValue(row, "ProductoId")),
                            Articulo = NormalizeOptionalString(GetValue(row, "Articulo")) ?? string.Empty,
                            Cantidad = NormalizeDecimal(GetValue(row, "Cantidad"), 0m, 3),
                            PrecioUnitario = NormalizeDecimal(GetValue(row, "PrecioUnitario"), 0m, 2),
                            Importe = NormalizeDecimal(GetValue(row, "Importe", "Total"), 0m, 2),
                            AlicuotaIva = NormalizeDecimal(GetValue(row, "AlicuotaIva", "IVA"), 0m, 2),
                            CostoUnitario = NormalizeNullableDecimal(GetValue(row, "CostoUnitario", "Costo"), 2),
                            ReingresarAlStock = NormalizeFlag(GetValue(row, "ReingresarAlStock")),
                            VentaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso")),
                            UnidadMedida = NormalizeOptionalString(GetValue(row, "UnidadMedida"))
                        };

                        await dest.ExecuteAsync(@"
            INSERT INTO NotaItems
            (Id, SucursalId, NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva, CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida)
            VALUES
            (@Id, @SucursalId, @NotaId, @ProductoId, @Articulo, @Cantidad, @PrecioUnitario, @Importe, @AlicuotaIva, @CostoUnitario, @ReingresarAlStock, @VentaPorPeso, @UnidadMedida);",
                            parametros);
                    }
                }

                progress?.Report("Copiando NotaPdfSnapshots...");
                SetMigrationTable("NotaPdfSnapshots");
                if (await TableExistsOrReportAsync(source, "NotaPdfSnapshots", progress))
                {
                    // Only NotaId, SnapshotJson and UpdatedUtc are read, filtered by the collected
                    // note Ids under scope.
                    var snapshots = scope.ScopeBySucursal
                        ? (scope.NotaIds.Count > 0
                            ? await source.QueryAsync("SELECT NotaId, SnapshotJson, UpdatedUtc FROM NotaPdfSnapshots WHERE NotaId IN @NotaIds;", new { NotaIds = scope.NotaIds.ToArray() })
                            : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync("SELECT NotaId, SnapshotJson, UpdatedUtc FROM NotaPdfSnapshots;");
                    foreach (var item in snapshots!)
                    {
                        var row = (IDictionary<string, object>)item;
                        var notaId = NormalizeInt(GetValue(row, "NotaId"));
                        // Rows whose NotaId normalizes to zero or below are skipped, since NotaId
                        // is the only identifier written for a snapshot.
                        if (notaId <= 0)
                            continue;

                        var snapshotJson = GetPreferredString(row, "SnapshotJson") ?? string.Empty;
                        // A missing UpdatedUtc becomes the normalized current UTC time, and a
                        // missing snapshot becomes an empty string.
                        var updatedUtc = NormalizeNullableUtc(GetValue(row, "UpdatedUtc")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);

                        await dest.ExecuteAsync(@"
            INSERT INTO NotaPdfSnapshots (NotaId, SnapshotJson, UpdatedUtc)
            VALUES (@NotaId, @SnapshotJson, @UpdatedUtc)
            ON DUPLICATE KEY UPDATE SnapshotJson = VALUES(SnapshotJson),
                                   UpdatedUtc = VALUES(UpdatedUtc);",
                            new
                            {
                                NotaId = notaId,
                                SnapshotJson = snapshotJson,
                                UpdatedUtc = updatedUtc
                            });
                    }
                }

                progress?.Report("Copiando MovimientosCuentaCorriente...");
                SetMigrationTable("MovimientosCuentaCorriente");
                if (await TableExistsOrReportAsync(source, "MovimientosCuentaCorriente", progress))
                {
                    // Account movements are filtered by the clients copied earlier, not by their
                    // own SucursalId. With scope on and no clients collected, nothing is copied.
                    var movimientos = scope.ScopeBySucursal
                        ? (scope.ClienteIds.Count > 0
                            ? await source.QueryAsync(
                                "SELECT * FROM MovimientosCuentaCorriente WHERE ClienteId IN @ClienteIds;",
                                new { ClienteIds = scope.ClienteIds.ToArray() })
                            : Array.Empty<object>()) as IEnumerable<object>
                        : await source.QueryAsync("SELECT * FROM MovimientosCuentaCorriente;");
                    foreach (var item in movimientos!)
                    {
                        var row = (IDictionary<string, object>)item;
                        var id = NormalizeInt(GetValue(row, "Id"));
                        var sucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1);
                        var clienteId = NormalizeInt(GetValue(row, "ClienteId"));
                        var fecha = NormalizeDateTime(GetValue(row, "Fecha")) ?? DateTime.Now;
                        var tipoMovimiento = NormalizeInt(GetValue(row, "TipoMovimiento"));
                        var importe = NormalizeDecimal(GetValue(row, "Importe"), 0m, 2);
                        var referenciaId = NormalizeNullableLong(GetValue(row, "ReferenciaId"));
                        var descripcion = NormalizeOptionalString(GetValue(row, "Descripcion"));
                        var saldoHistorico = NormalizeDecimal(GetValue(row, "SaldoHistorico"), 0m, 2);
                        var idempotencyKey = NormalizeOptionalString(GetValue(row, "IdempotencyKey"));
                        // MonedaId is upper-cased only when present and otherwise set to "PES".
                        // Fecha falls back to local now. ImporteOriginal and Cotizacion stay
                        // nullable with scale 2.
                        var monedaId = NormalizeOptionalString(GetValue(row, "MonedaId"))?.ToUpperInvariant() ?? "PES";
                        var importeOriginal = NormalizeNullableDecimal(GetValue(row, "ImporteOriginal"), 2);
                        var cotizacion = NormalizeNullableDecimal(GetValue(row, "Cotizacion"), 2);

                        await dest.ExecuteAsync(@"
            INSERT INTO MovimientosCuentaCorriente
            (Id, SucursalId, ClienteId, Fecha, TipoMovimiento, Importe, ReferenciaId, Descripcion, SaldoHistorico, IdempotencyKey, MonedaId, ImporteOriginal, Cotizacion)
            VALUES
            (@Id, @SucursalId, @ClienteId, @Fecha, @TipoMovimiento, @Importe, @ReferenciaId, @Descripcion, @SaldoHistorico, @IdempotencyKey, @MonedaId, @ImporteOriginal, @Cotizacion);",
                            new
                            {
                                Id = id,
                                SucursalId = sucursalId,
                                ClienteId = clienteId,
                                Fecha = fecha,
                                TipoMovimiento = tipoMovimiento,
                                Importe = importe,
                                ReferenciaId = referenciaId,
                                Descripcion = descripcion,
                                SaldoHistorico = saldoHistorico,
                                IdempotencyKey = idempotencyKey,
                                MonedaId = monedaId,
                                ImporteOriginal = importeOriginal,
                                Cotizacion = cotizacion
                            });
                    }
                }

                // Commit makes the deletes and inserts take effect together. transactionStarted is
                // cleared only after CommitAsync returns, so if commit itself throws, the catch
                // still attempts a rollback.
                await transaction.CommitAsync();
                transactionStarted = false;
            }
            catch
            {
                // No rollback is tried when the exception came before the transaction started.
                if (transactionStarted)
                {
                    try
                    {
                        // A rollback error is swallowed so that the exception rethrown below is
                        // the original one.
                        await transaction!.RollbackAsync();
                    }
                    catch
                    {
                    }
                }

                // A bare throw rethrows the caught exception with its original stack trace.
                throw;
            }
            finally
            {
                // Runs on success and on failure, but only if checks were actually turned off. The
                // SET goes to destConn directly because the transaction has already finished or
                // been abandoned.
                if (foreignKeyChecksDisabled)
                {
                    try
                    {
                        // The value written back is the int read from the server at the start.
                        // Errors are swallowed so a failed restore cannot replace an exception
                        // raised in the try block.
                        await destConn.ExecuteAsync($"SET FOREIGN_KEY_CHECKS={foreignKeyChecks};");
                    }
                    catch
                    {
                    }
                }

                // The transaction is disposed after the restore. It is still null when
                // BeginTransactionAsync never returned.
                transaction?.Dispose();
            }

            // Reached only when the try block and finally completed without an exception.
            progress?.Report("Migración MySql -> MySql completa 🎉");
        }
    }
}
