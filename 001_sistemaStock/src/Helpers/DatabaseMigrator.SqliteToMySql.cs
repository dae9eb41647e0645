/*
 * Copies a business database from a read-only SQLite file into MySQL, either replacing the MySQL
 * data wholesale or, when a branch id is given, replacing only that branch's slice. The single
 * method opens both connections, runs schema, capacity and value checks before any data moves,
 * then switches off foreign key checks and copies table after table inside one MySQL transaction
 * through a connection wrapper bound to it. Each source row is read as a column dictionary,
 * normalized through static helpers of the partial DatabaseMigrator class, and written with
 * parameterized inserts, many of them upserts keyed on the source ids. A failure anywhere rolls
 * the transaction back and rethrows, and the saved foreign key setting is put back whether the
 * copy succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;
using MySqlConnector;

namespace sistemaStock.Helpers;

public static partial class DatabaseMigrator
{
    /// <summary>
    /// Entry point for the whole copy: sqlitePath is the source file, mySqlConnStr the target,
    /// progress receives Spanish status lines, and mergeBranchId switches between full replacement
    /// (null) and branch merge (any value). Steps run strictly in order: open connections, prepare
    /// and validate the target, disable foreign key checks, start the transaction, clear data, copy
    /// tables, commit. The task completes only after commit; any exception propagates to the caller
    /// after rollback.
    /// </summary>
    public static async Task MigrateSqliteToMySqlAsync(
        string sqlitePath,
        string mySqlConnStr,
        IProgress<string>? progress = null,
        int? mergeBranchId = null)
    {
        // Called before the first SQLiteConnection is created below, so whatever provider setup it
        // does is in place before the source file is opened.
        RegionalSqliteGuard.EnsureProviderRegistration();
        // Merge mode changes two things later on: the cleanup step deletes only the branch slice
        // instead of emptying every table, and AjustesNegocio is not copied at all. For example,
        // mergeBranchId = 3 gives mergeMode true, so DeleteCloudBranchSliceAsync receives 3 and
        // the rest of the MySQL data stays in place to be upserted over.
        bool mergeMode = mergeBranchId != null;

        // ------------------------------------------------------------
        // Inicializar Diagnóstico
        // ------------------------------------------------------------
        ResetMigrationContext(mergeMode ? "SQLite->MySQL (merge sucursal)" : "SQLite->MySQL");
        // progress is optional; every report in this method uses the null-conditional call, so
        // passing null simply runs the migration silently.
        progress?.Report("Preparando conexiones...");

        using var sqlite = new SQLiteConnection($"Data Source={sqlitePath};Version=3;Read Only=True;");
        using var mysqlConn = new MySqlConnection(mySqlConnStr);
        // The IDbConnection variable is what every Dapper call below goes through. It starts as
        // the bare MySQL connection, so the preparation steps and the foreign key switch run
        // outside the transaction, and is later reassigned to the transaction-bound wrapper so
        // every copy statement joins the transaction.
        IDbConnection mysql = mysqlConn;
        
        // SQLite is opened first, so a bad source path fails before the MySQL server is contacted
        // at all.
        await sqlite.OpenAsync();
        try
        {
            // The MySQL open is wrapped so that the one error code for a missing database can be
            // turned into a message the user can act on; every other MySqlException passes through
            // unchanged.
            await mysqlConn.OpenAsync();
        }
        catch (MySqlException ex) when (ex.Number == 1049)
        {
            // Database here is read from the connection string, so it names the schema even though
            // the open failed. The original exception is kept as InnerException, and the Spanish
            // text points the user to the server configuration screen to create the schema before
            // retrying.
            throw new InvalidOperationException(
                $"No existe la base de datos «{mysqlConn.Database}» en el servidor MySQL. " +
                "Hacé clic en «Configurar servidor» en la pantalla de base de datos para crearla antes de migrar.", ex);
        }
        // Everything from here to the foreign key switch runs on the plain connection, before the
        // transaction exists, so whatever these calls change on the target stays changed even if
        // the data copy later fails and rolls back.
        progress?.Report("Creando tablas en MySQL...");
        // A separate DatabaseHelper is built from the same connection string with the "MySql"
        // provider name, so table creation uses that helper's own logic rather than this open
        // connection.
        var ensureDb = new DatabaseHelper(mySqlConnStr, "MySql");
        // Tables must exist before any DELETE or INSERT below; this is the step that prepares
        // them.
        await ensureDb.EnsureDatabaseSetupAsync();
        // Runs after the base setup so it works on tables that exist; the inserts below list
        // columns such as OfflineSyncId, UpdatedAtUtc and the Emisor fields, which must all be
        // present on the target.
        await EnsureMigrationCompatibilityColumnsAsync(mysql);
        // Prepares the afip_tickets table that the copy later clears unconditionally and refills;
        // it receives the concrete MySqlConnection rather than the IDbConnection view.
        await EnsureAfipTicketsTableAsync(mysqlConn);
        // Reads both sides before any data is touched and keeps the result in regionalTransport;
        // it is applied much later, inside the transaction, just after SchemaPatches. A validation
        // failure here throws before foreign key checks are changed, so the target data is left
        // untouched.
        var regionalTransport = await ValidateRegionalProfileTransportAsync(sqlite, mysql);
        // Checked before the copy so that a source too large for the target plan stops the run
        // while the target still holds its previous data.
        await EnsurePlanCapacityBeforeMigrationAsync(sqlite, mysqlConn, progress);
        // Numeric values are checked against MySQL column ranges up front, so an out-of-range
        // value aborts here instead of failing partway through the transaction.
        await ValidateSqliteNumericValuesFitMySqlAsync(sqlite, mysqlConn, progress);

        // Optimización: desactivar checks de FK en MySQL durante el volcado masivo
        int foreignKeyChecks = await mysql.ExecuteScalarAsync<int>("SELECT @@FOREIGN_KEY_CHECKS;");
        // These two flags tell the cleanup code what actually happened: foreignKeyChecksDisabled
        // decides whether finally restores the saved setting, and transactionStarted decides
        // whether catch attempts a rollback. Both start false so an exception thrown before either
        // step leaves nothing to undo.
        bool foreignKeyChecksDisabled = false;
        bool transactionStarted = false;

        // Declared outside the try so finally can dispose it; it stays null if the SET statement
        // throws before BeginTransactionAsync runs.
        MySqlTransaction? transaction = null;
        try
        {
            // FOREIGN_KEY_CHECKS is a session variable, so this affects only this connection. With
            // it at 0 the server does not check references between tables, which lets the deletes
            // and inserts below run in the fixed order written here, for example Productos before
            // Sucursales, without ordering failures.
            await mysql.ExecuteAsync("SET FOREIGN_KEY_CHECKS=0;");
            // Set only after the statement succeeded, so finally never restores a setting that was
            // never changed.
            foreignKeyChecksDisabled = true;

            // One transaction covers the cleanup and every table copy, so a failure at any table
            // leaves MySQL with the data it had before the DELETEs ran.
            transaction = await mysqlConn.BeginTransactionAsync();
            // From here on every mysql.ExecuteAsync goes through this wrapper with the transaction
            // attached; statements issued on mysqlConn directly would bypass it, which is why
            // finally uses mysqlConn only after the transaction is over.
            mysql = new TransactionBoundConnection(mysqlConn, transaction);
            transactionStarted = true;

            // ------------------------------------------------------------
            // Limpieza
            // ------------------------------------------------------------
            if (!mergeMode)
            {
                // Full mode: every listed table is emptied so the copy starts from nothing and the
                // source ids can be inserted as they are.
                progress?.Report("Limpiando tablas destino...");

                // The order here is free because foreign key checks are off. afip_tickets and
                // DatabaseVersionFloor are not in this list: afip_tickets is cleared at its own
                // step in both modes, and DatabaseVersionFloor rows are upserted over whatever
                // exists.
                var tablesToClean = new[]
                {
                    "ListasPrecios", "TransferenciaSucursalItems", "TransferenciasSucursales", "StockPorSucursal",
                    "CorrelativosSucursal", "CajaMovimientoItems", "CajaMovimientos", "CajaCategorias", "CajaSesiones",
                    "FacturasAfip", "NotaComprobantesAsociados", "NotaItems", "NotasAfip", "VentaItems", "Ventas",
                    "RemitoItems", "Remitos", "Productos", "Proveedores", "Clientes", "Sucursales",
                    "CodigosRecuperacion", "Usuarios", "GridLayouts", "RolPermisosExcepciones", "AjustesNegocio",
                    "SchemaPatches", "TicketSequence", "AfipPendientes", "DispositivosVersion", "NotaPdfSnapshots",
                    "MovimientosCuentaCorriente", "BusinessRegionalProfile"
                };

                // DELETE is used rather than TRUNCATE because MySQL's TRUNCATE commits implicitly;
                // DELETE stays inside the transaction, so a rollback brings every row back. Table
                // names come from the fixed array above, not from input.
                foreach (var table in tablesToClean)
                    await mysql.ExecuteAsync($"DELETE FROM {table};");

                // TenantUsage puede no existir en instalaciones previas
                try { await mysql.ExecuteAsync("UPDATE TenantUsage SET ProductCount = 0, ImageCount = 0 WHERE Id = 1;"); }
                catch { /* tabla puede no existir aún */ }
            }
            else
            {
                // Merge mode: only the rows belonging to the given branch are removed, and the
                // upserts below then overwrite or add rows by id while data of other branches
                // remains.
                await DeleteCloudBranchSliceAsync(mysql, mergeBranchId!.Value, progress);
            }

            // ------------------------------------------------------------
            // Proveedores
            // ------------------------------------------------------------
            progress?.Report("Copiando Proveedores...");
            SetMigrationTable("Proveedores");
            SetMigrationTable("Proveedores");
            // SELECT * is used so the row dictionary holds whatever columns the source has;
            // GetValue then picks the needed ones and the Normalize helpers absorb missing or odd
            // values.
            var proveedores = await sqlite.QueryAsync("SELECT * FROM Proveedores;");

            foreach (var r in proveedores)
            {
                // Dapper's dynamic rows can be cast to IDictionary<string, object>, which is how
                // every loop in this method reads columns by name.
                var row = (IDictionary<string, object>)r;

                // SucursalId gets 1 as the fallback argument, the same branch number used as
                // default throughout this method. Text fields are trimmed to the MySQL varchar
                // limits held in MaxVarcharLarge and MaxVarcharIdx so an overlong value is cut
                // instead of rejected; Observaciones is passed without a length cut.
                var proveedor = new
                {
                    Id = NormalizeInt(GetValue(row, "Id")),
                    SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                    NumeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal")),
                    Nombre = BuildRequiredProveedorNombre(row),
                    Direccion = TruncateString(NormalizeOptionalString(GetValue(row, "Direccion")), MaxVarcharLarge),
                    Contacto = TruncateString(NormalizeOptionalString(GetValue(row, "Contacto")), MaxVarcharLarge),
                    Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones"))
                };

                // Upsert keyed on the primary key: a source row whose Id already exists in MySQL
                // overwrites every listed column, which is what lets merge mode reapply rows over
                // the cloud copy. In full mode the table is empty, so each row is a plain insert.
                await mysql.ExecuteAsync(@"
            INSERT INTO Proveedores (Id,SucursalId,NumeroSucursal,Nombre,Direccion,Contacto,Observaciones)
            VALUES (@Id,@SucursalId,@NumeroSucursal,@Nombre,@Direccion,@Contacto,@Observaciones)
            ON DUPLICATE KEY UPDATE
                SucursalId = VALUES(SucursalId),
                NumeroSucursal = VALUES(NumeroSucursal),
                Nombre = VALUES(Nombre),
                Direccion = VALUES(Direccion),
                Contacto = VALUES(Contacto),
                Observaciones = VALUES(Observaciones);", proveedor);
            }

            // ------------------------------------------------------------
            // Clientes
            // ------------------------------------------------------------
            progress?.Report("Copiando Clientes...");
            SetMigrationTable("Clientes");
            SetMigrationTable("Clientes");
            // Older SQLite files may lack later columns, so their presence is checked once per
            // table and the SELECT below swaps each missing column for a constant with the same
            // alias; the row dictionary then has the same keys whatever the source version.
            var clientesColumns = await GetColumnNamesAsync(sqlite, "Clientes");
            var hasLimite       = clientesColumns.Contains("LimiteCredito");
            var hasObs          = clientesColumns.Contains("Observaciones");
            var hasSucursalId   = clientesColumns.Contains("SucursalId");
            var hasNumeroSuc    = clientesColumns.Contains("NumeroSucursal");
            var hasOfflineSync  = clientesColumns.Contains("OfflineSyncId");
            var hasUpdatedAtUtc = clientesColumns.Contains("UpdatedAtUtc");

            // The fragments carry their own leading commas and are concatenated into one column
            // list. For example, a file without LimiteCredito yields ", NULL AS LimiteCredito" in
            // that spot, and a file without SucursalId yields "1 AS SucursalId". Where SucursalId
            // exists, COALESCE already turns NULL into 1 inside SQLite.
            var clientes = await sqlite.QueryAsync(
                $"SELECT Id, RazonSocial, Nombre, TipoDoc, NroDoc, CondicionIVA, Domicilio " +
                $"{(hasObs ? ", Observaciones" : ", NULL AS Observaciones")} " +
                $"{(hasLimite ? ", LimiteCredito" : ", NULL AS LimiteCredito")}, " +
                $"{(hasSucursalId ? "COALESCE(SucursalId, 1) AS SucursalId" : "1 AS SucursalId")}, " +
                $"{(hasNumeroSuc ? "NumeroSucursal" : "NULL AS NumeroSucursal")}, " +
                $"{(hasOfflineSync ? "OfflineSyncId" : "NULL AS OfflineSyncId")}, " +
                $"{(hasUpdatedAtUtc ? "UpdatedAtUtc" : "NULL AS UpdatedAtUtc")} " +
                $"FROM Clientes;");

            foreach (var r in clientes)
            {
                var row = (IDictionary<string, object>)r;

                // RazonSocial and Nombre go through dedicated builders, so rows with blanks still
                // get values for those fields. OfflineSyncId is cut to 64 characters and
                // UpdatedAtUtc falls back to the current UTC time, so it is never NULL when sent.
                var cliente = new
                {
                    Id = NormalizeInt(GetValue(row, "Id")),
                    SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                    NumeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal")),
                    RazonSocial = BuildRequiredClienteRazonSocial(row),
                    Nombre = BuildRequiredClienteNombre(row),
                    TipoDoc = NormalizeNullableInt(GetValue(row, "TipoDoc")),
                    NroDoc = NormalizeNullableLong(GetValue(row, "NroDoc")),
                    CondicionIVA = TruncateString(NormalizeOptionalString(GetValue(row, "CondicionIVA")), MaxVarcharLarge),
                    Domicilio = TruncateString(NormalizeOptionalString(GetValue(row, "Domicilio")), MaxVarcharLarge),
                    Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones")),
                    LimiteCredito = NormalizeNullableDecimal(GetValue(row, "LimiteCredito"), 2),
                    OfflineSyncId = TruncateString(NormalizeOptionalString(GetValue(row, "OfflineSyncId")), 64),
                    UpdatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc")) ?? DateTime.UtcNow
                };

                // OfflineSyncId uses COALESCE with the existing value, so a source row without a
                // sync id keeps the one already stored in MySQL; every other column is overwritten
                // by the incoming value, NULLs included.
                await mysql.ExecuteAsync(@"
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
                UpdatedAtUtc = COALESCE(VALUES(UpdatedAtUtc), UpdatedAtUtc);", cliente);
            }

            // ------------------------------------------------------------
            // Productos
            // ------------------------------------------------------------
            progress?.Report("Copiando Productos...");
            // Productos is read with SELECT * and no existence check, so a source file without
            // this table throws here and the whole copy rolls back.
            SetMigrationTable("Productos");
            SetMigrationTable("Productos");
            var productos = await sqlite.QueryAsync("SELECT * FROM Productos;");

            foreach (var r in productos)
            {
                var row = (IDictionary<string, object>)r;

                // Each field tries a list of alternative column names, so products from files with
                // differently named columns still map. The flag and the tolerance are computed
                // first because ToleranciaPeso depends on the flag.
                var ventaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso", "Pesable", "EsPorPeso", "PorPeso"));
                var toleranciaPeso = NormalizeDecimal(
                    GetValue(row, "ToleranciaPeso", "MargenPeso", "Tolerancia"),
                    0m,
                    3);
                // The image value is read once and classified: if it normalizes to a URL it goes
                // to ImagenUrl and ImagenPath is left null; otherwise it is treated as a path. One
                // product never carries both from the same source value.
                var imagenRaw = GetValue(row, "ImagenPath", "Imagen", "ImagenUrl", "ImagenProducto");
                var imagenUrl = NormalizeImagenUrl(imagenRaw);
                var imagenPath = imagenUrl == null ? NormalizeImagenPath(imagenRaw) : null;

                // ToleranciaPeso is kept only for weighed products: VentaPorPeso 1 with tolerance
                // -0.5 stores 0, with 0.25 stores 0.25, and VentaPorPeso 0 stores NULL whatever
                // the source holds. AlicuotaIva defaults to 21 when absent; quantities use 3
                // decimals and prices 2.
                var producto = new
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
                    ImagenUrl = imagenUrl,
                    ImagenKey = TruncateString(NormalizeOptionalString(GetValue(row, "ImagenKey")), MaxVarcharLarge),
                    Cantidad = NormalizeDecimal(GetValue(row, "Cantidad", "Stock", "Existencia", "Disponible"), 0m, 3),
                    StockMinimo = NormalizeNullableDecimal(GetValue(row, "StockMinimo", "MinimoStock"), 3),
                    IvaGestionPorcentaje = NormalizeNullableDecimal(GetValue(row, "IvaGestionPorcentaje"), 2),
                    VentaPorPeso = ventaPorPeso,
                    ToleranciaPeso = ventaPorPeso == 1 ? (toleranciaPeso <= 0 ? 0m : toleranciaPeso) : (decimal?)null,
                    AlicuotaIva = NormalizeDecimal(GetValue(row, "AlicuotaIva", "IVA", "PorcentajeIVA"), 21m, 2),
                    Precio = NormalizeDecimal(GetValue(row, "Precio", "PrecioLista", "PrecioBruto"), 0m, 2),
                    PrecioUnitario = NormalizeDecimal(GetValue(row, "PrecioUnitario", "PrecioCosto", "CostoUnitario"), 0m, 2),
                    PrecioVenta = NormalizeDecimal(GetValue(row, "PrecioVenta", "PrecioFinal", "Importe"), 0m, 2),
                    PrecioVenta2 = NormalizeDecimal(GetValue(row, "PrecioVenta2"), 0m, 2),
                    PrecioVenta3 = NormalizeDecimal(GetValue(row, "PrecioVenta3"), 0m, 2),
                    PrecioVenta4 = NormalizeDecimal(GetValue(row, "PrecioVenta4"), 0m, 2),
                    PrecioVenta5 = NormalizeDecimal(GetValue(row, "PrecioVenta5"), 0m, 2),
                    FechaRegistro = NormalizeDateTime(GetValue(row, "FechaRegistro", "FechaAlta", "CreadoEl", "ActualizadoEl")),
                    ProveedorPredeterminadoID = NormalizeNullableInt(GetValue(row, "ProveedorPredeterminadoID", "ProveedorId", "Proveedor")),
                    PadreID = NormalizeNullableInt(GetValue(row, "PadreID", "ProductoPadreId", "Padre"))
                };

                // Same upsert pattern as Proveedores: an existing Id is overwritten column by
                // column, including ImagenPath and ImagenUrl, so a product switching from path to
                // URL clears the old path.
                await mysql.ExecuteAsync(@"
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
                PadreID = VALUES(PadreID);", producto);
            }

            // ------------------------------------------------------------
            // Listas de precio
            // ------------------------------------------------------------
            progress?.Report("Copiando Listas de precios...");
            SetMigrationTable("ListasPrecios");
            // When the source has no price list table, a default set from PrecioListaHelper is
            // written instead, so the target always ends this step with at least those lists.
            if (await TableExistsOrReportAsync(sqlite, "ListasPrecios", progress))
            {
                var columns = await GetColumnNamesAsync(sqlite, "ListasPrecios");
                var hasBaseListId = columns.Contains("BaseListId");
                var hasActiva = columns.Contains("Activa");
                var hasOrden = columns.Contains("Orden");
                var hasFechaMod = columns.Contains("FechaMod");

                // Missing columns get fallbacks evaluated by SQLite: Activa 1, Orden equal to Id,
                // and FechaMod from SQLite's CURRENT_TIMESTAMP, which is UTC text in SQLite.
                var listas = await sqlite.QueryAsync(
                    $@"
            SELECT Id, Nombre,
                   {(hasBaseListId ? "BaseListId" : "NULL AS BaseListId")},
                   Porcentaje,
                   {(hasActiva ? "Activa" : "1 AS Activa")},
                   {(hasOrden ? "Orden" : "Id AS Orden")},
                   {(hasFechaMod ? "FechaMod" : "CURRENT_TIMESTAMP AS FechaMod")}
            FROM ListasPrecios;");

                foreach (var r in listas)
                {
                    var rm = (IDictionary<string, object>)r;

                    // A list without a name is named after its id, so Id 3 with a NULL Nombre
                    // becomes "Lista 3". Orden falls back to the id the same way when the column
                    // value is NULL.
                    var lista = new
                    {
                        Id = NormalizeInt(GetValue(rm, "Id")),
                        Nombre = TruncateString(NormalizeOptionalString(GetValue(rm, "Nombre"))
                                                ?? $"Lista {NormalizeInt(GetValue(rm, "Id"))}", MaxVarcharIdx),
                        BaseListId = NormalizeNullableInt(GetValue(rm, "BaseListId")),
                        Porcentaje = NormalizeDecimal(GetValue(rm, "Porcentaje"), 0m, 2),
                        Activa = NormalizeFlag(GetValue(rm, "Activa")),
                        Orden = NormalizeNullableInt(GetValue(rm, "Orden")) ?? NormalizeInt(GetValue(rm, "Id")),
                        FechaMod = NormalizeDateTime(GetValue(rm, "FechaMod", "UpdatedAt", "FechaActualizacion"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO ListasPrecios (Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod)
            VALUES (@Id,@Nombre,@BaseListId,@Porcentaje,@Activa,@Orden,@FechaMod)
            ON DUPLICATE KEY UPDATE
                Nombre = VALUES(Nombre),
                BaseListId = VALUES(BaseListId),
                Porcentaje = VALUES(Porcentaje),
                Activa = VALUES(Activa),
                Orden = VALUES(Orden),
                FechaMod = VALUES(FechaMod);", lista);
                }
            }
            else
            {
                // Activa is a bool on the default lists and is sent as 1 or 0; FechaMod falls back
                // to local DateTime.Now when the helper leaves it null.
                foreach (var lista in PrecioListaHelper.BuildDefaultListas())
                {
                    await mysql.ExecuteAsync(@"
            INSERT INTO ListasPrecios (Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod)
            VALUES (@Id,@Nombre,@BaseListId,@Porcentaje,@Activa,@Orden,@FechaMod)
            ON DUPLICATE KEY UPDATE
                Nombre = VALUES(Nombre),
                BaseListId = VALUES(BaseListId),
                Porcentaje = VALUES(Porcentaje),
                Activa = VALUES(Activa),
                Orden = VALUES(Orden),
                FechaMod = VALUES(FechaMod);", new
                    {
                        Id = lista.Id,
                        Nombre = lista.Nombre,
                        BaseListId = lista.BaseListId,
                        Porcentaje = lista.Porcentaje,
                        Activa = lista.Activa ? 1 : 0,
                        Orden = lista.Orden,
                        FechaMod = lista.FechaMod ?? DateTime.Now
                    });
                }
            }

            // ------------------------------------------------------------
            // Usuarios
            // ------------------------------------------------------------
            progress?.Report("Copiando Usuarios...");
            SetMigrationTable("Usuarios");
            SetMigrationTable("Usuarios");
            if (await TableExistsOrReportAsync(sqlite, "Usuarios", progress))
            {
                // The helper builds the SucursalId part of the SELECT from the columns actually
                // present, so Usuarios from files without branches still produce a SucursalId key,
                // which then defaults to 1.
                string selectSuc = BuildOptionalSucursalSelect(await GetColumnNamesAsync(sqlite, "Usuarios"));
                var usuarios = await sqlite.QueryAsync($"SELECT Id, Username, PasswordHash, Role, {selectSuc} FROM Usuarios;");

                foreach (var r in usuarios)
                {
                    var row = (IDictionary<string, object>)r;

                    var usuario = new
                    {
                        Id = NormalizeInt(GetValue(row, "Id")),
                        Username = TruncateString(NormalizeOptionalString(GetValue(row, "Username")), MaxVarcharIdx),
                        PasswordHash = TruncateString(NormalizeOptionalString(GetValue(row, "PasswordHash")), MaxVarcharLarge),
                        Role = TruncateString(NormalizeOptionalString(GetValue(row, "Role")), MaxVarcharLarge),
                        SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1)
                    };

                    // Password hashes are copied as stored; nothing is rehashed, so existing
                    // credentials keep working against the MySQL copy.
                    await mysql.ExecuteAsync(@"
            INSERT INTO Usuarios (Id, Username, PasswordHash, Role, SucursalId)
            VALUES (@Id,@Username,@PasswordHash,@Role,@SucursalId)
            ON DUPLICATE KEY UPDATE
                Username = VALUES(Username),
                PasswordHash = VALUES(PasswordHash),
                Role = VALUES(Role),
                SucursalId = VALUES(SucursalId);", usuario);
                }
            }

            // ------------------------------------------------------------
            // GridLayouts
            // ------------------------------------------------------------
            progress?.Report("Copiando GridLayouts...");
            SetMigrationTable("GridLayouts");
            if (await TableExistsOrReportAsync(sqlite, "GridLayouts", progress))
            {
                var columns = await GetColumnNamesAsync(sqlite, "GridLayouts");
                string selectSuc = BuildOptionalSucursalSelect(columns);
                string selectPayload = BuildOptionalGridPayloadSelect(columns);
                // Missing columns are replaced in SQL: UserId by 0, GridKey by the literal
                // 'legacy-grid', UpdatedAt by SQLite's current timestamp; the payload column comes
                // from BuildOptionalGridPayloadSelect.
                var layouts = await sqlite.QueryAsync(
                    $@"
            SELECT Id,
                   {(columns.Contains("UserId") ? "UserId" : "0 AS UserId")},
                   {(columns.Contains("GridKey") ? "GridKey" : "'legacy-grid' AS GridKey")},
                   {selectSuc},
                   {selectPayload},
                   {(columns.Contains("UpdatedAt") ? "UpdatedAt" : "CURRENT_TIMESTAMP AS UpdatedAt")}
            FROM GridLayouts;");

                foreach (var r in layouts)
                {
                    var row = (IDictionary<string, object>)r;

                    // A layout without a payload gets DefaultGridLayoutPayloadJson, so PayloadJson
                    // is never NULL in the target.
                    var layout = new
                    {
                        Id = NormalizeInt(GetValue(row, "Id")),
                        UserId = NormalizeInt(GetValue(row, "UserId")),
                        GridKey = TruncateString(NormalizeOptionalString(GetValue(row, "GridKey")), MaxVarcharIdx),
                        SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                        PayloadJson = NormalizeOptionalString(GetValue(row, "PayloadJson")) ?? DefaultGridLayoutPayloadJson,
                        UpdatedAt = NormalizeDateTime(GetValue(row, "UpdatedAt")) ?? DateTime.UtcNow
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO GridLayouts (Id, UserId, GridKey, SucursalId, PayloadJson, UpdatedAt)
            VALUES (@Id,@UserId,@GridKey,@SucursalId,@PayloadJson,@UpdatedAt)
            ON DUPLICATE KEY UPDATE
                UserId = VALUES(UserId),
                GridKey = VALUES(GridKey),
                SucursalId = VALUES(SucursalId),
                PayloadJson = VALUES(PayloadJson),
                UpdatedAt = VALUES(UpdatedAt);", layout);
                }
            }

            // ------------------------------------------------------------
            // Códigos de recuperación
            // ------------------------------------------------------------
            progress?.Report("Copiando CodigosRecuperacion...");
            SetMigrationTable("CodigosRecuperacion");
            SetMigrationTable("CodigosRecuperacion");
            if (await TableExistsOrReportAsync(sqlite, "CodigosRecuperacion", progress))
            {
                // These rows are sent to MySQL without normalization, so the source column names
                // must match the @Id, @UserId, @CodeHash and @IsUsed parameters exactly.
                var codigos = await sqlite.QueryAsync("SELECT Id, UserId, CodeHash, IsUsed FROM CodigosRecuperacion;");

                foreach (var r in codigos)
                {
                    // The dynamic row is passed as the parameter object; Dapper binds
                    // IDictionary<string, object> entries by key, so each source column fills the
                    // parameter of the same name.
                    await mysql.ExecuteAsync(@"
            INSERT INTO CodigosRecuperacion (Id, UserId, CodeHash, IsUsed)
            VALUES (@Id,@UserId,@CodeHash,@IsUsed)
            ON DUPLICATE KEY UPDATE
                UserId = VALUES(UserId),
                CodeHash = VALUES(CodeHash),
                IsUsed = VALUES(IsUsed);", (object)r);
                }
            }

            // ------------------------------------------------------------
            // afip_tickets (cache WSAA)
            // ------------------------------------------------------------
            progress?.Report("Copiando afip_tickets...");
            SetMigrationTable("afip_tickets");
            SetMigrationTable("afip_tickets");
            // afip_tickets is emptied in both modes, through the transaction, so the cached
            // tickets in MySQL are replaced by the source ones rather than merged.
            await mysql.ExecuteAsync("DELETE FROM afip_tickets;");
            if (await TableExistsOrReportAsync(sqlite, "afip_tickets", progress))
            {
                var tickets = await sqlite.QueryAsync(
                    "SELECT environment, service, xml, expiration FROM afip_tickets;");
                foreach (var r in tickets)
                {
                    var row = (IDictionary<string, object>)r;
                    var environment = NormalizeOptionalString(GetValue(row, "environment"));
                    var service = NormalizeOptionalString(GetValue(row, "service"));
                    // A ticket without environment or service cannot be keyed, so it is dropped
                    // rather than inserted with blanks.
                    if (string.IsNullOrWhiteSpace(environment) || string.IsNullOrWhiteSpace(service))
                        continue;
                    var xml = NormalizeOptionalString(GetValue(row, "xml")) ?? string.Empty;
                    // A missing or unreadable expiration becomes one minute after now, normalized
                    // by DateTimeUtcHandler, so the copied ticket counts as expiring almost
                    // immediately.
                    var expiration = NormalizeNullableUtc(GetValue(row, "expiration")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow.AddMinutes(1));
                    await mysql.ExecuteAsync(@"
            INSERT INTO afip_tickets (environment, service, xml, expiration)
            VALUES (@Environment, @Service, @Xml, @Expiration)
            ON DUPLICATE KEY UPDATE xml = VALUES(xml), expiration = VALUES(expiration);",
                        new { Environment = environment, Service = service, Xml = xml, Expiration = expiration });
                }
            }

            // ------------------------------------------------------------
            // RolPermisosExcepciones
            // ------------------------------------------------------------
            progress?.Report("Copiando RolPermisosExcepciones...");
            SetMigrationTable("RolPermisosExcepciones");
            SetMigrationTable("RolPermisosExcepciones");
            if (await TableExistsOrReportAsync(sqlite, "RolPermisosExcepciones", progress))
            {
                var permisos = await sqlite.QueryAsync("SELECT Rol, Seccion, Permitido FROM RolPermisosExcepciones;");

                foreach (var r in permisos)
                {
                    var row = (IDictionary<string, object>)r;

                    // Rol and Seccion are cut to the indexed varchar limit; on a duplicate only
                    // Permitido is updated, so the key columns stay as they are.
                    var permiso = new
                    {
                        Rol = TruncateString(NormalizeOptionalString(GetValue(row, "Rol")), MaxVarcharIdx),
                        Seccion = TruncateString(NormalizeOptionalString(GetValue(row, "Seccion")), MaxVarcharIdx),
                        Permitido = NormalizeFlag(GetValue(row, "Permitido"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
            VALUES (@Rol,@Seccion,@Permitido)
            ON DUPLICATE KEY UPDATE
                Permitido = VALUES(Permitido);", permiso);
                }
            }

            // ------------------------------------------------------------
            // AjustesNegocio
            // ------------------------------------------------------------
            progress?.Report("Copiando AjustesNegocio...");
            SetMigrationTable("AjustesNegocio");
            // Skipped entirely in merge mode, and because of short-circuit evaluation the table
            // check and its progress report do not run then either; the business settings already
            // in MySQL stay untouched.
            if (!mergeMode && await TableExistsOrReportAsync(sqlite, "AjustesNegocio", progress))
            {
                var ajustes = await sqlite.QueryAsync(
                    "SELECT Clave, Valor, ActualizadoUtc, ActualizadoPor FROM AjustesNegocio;");

                foreach (var ajuste in ajustes)
                {
                    // BuildAjusteNegocioParameters turns the raw row into the parameter object,
                    // keyed by Clave; a repeated key overwrites value, timestamp and author.
                    await mysql.ExecuteAsync(@"
            INSERT INTO AjustesNegocio (Clave, Valor, ActualizadoUtc, ActualizadoPor)
            VALUES (@Clave,@Valor,@ActualizadoUtc,@ActualizadoPor)
            ON DUPLICATE KEY UPDATE
                Valor = VALUES(Valor),
                ActualizadoUtc = VALUES(ActualizadoUtc),
                ActualizadoPor = VALUES(ActualizadoPor);", BuildAjusteNegocioParameters((IDictionary<string, object>)ajuste));
                }
            }

            // ------------------------------------------------------------
            // SchemaPatches
            // ------------------------------------------------------------
            progress?.Report("Copiando SchemaPatches...");
            SetMigrationTable("SchemaPatches");
            SetMigrationTable("SchemaPatches");
            if (await TableExistsOrReportAsync(sqlite, "SchemaPatches", progress))
            {
                var patches = await sqlite.QueryAsync(
                    "SELECT Nombre, FechaAplicacion FROM SchemaPatches;");

                foreach (var r in patches)
                {
                    var row = (IDictionary<string, object>)r;
                    var nombre = NormalizeOptionalString(GetValue(row, "Nombre")) ?? string.Empty;
                    // Patches with a blank name are skipped, since Nombre is the only identifying
                    // value and an empty key would collide.
                    if (string.IsNullOrWhiteSpace(nombre))
                        continue;

                    await mysql.ExecuteAsync(@"
            INSERT INTO SchemaPatches (Nombre, FechaAplicacion)
            VALUES (@Nombre, @FechaAplicacion)
            ON DUPLICATE KEY UPDATE FechaAplicacion = VALUES(FechaAplicacion);", new
                    {
                        Nombre = nombre,
                        FechaAplicacion = NormalizeDateTime(GetValue(row, "FechaAplicacion")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                    });
                }
            }

            // The regional profile read before the transaction is written here, inside it, so it
            // rolls back together with everything else.
            await ApplyRegionalProfileTransportAsync(mysql, regionalTransport, progress);

            // ------------------------------------------------------------
            // TicketSequence
            // ------------------------------------------------------------
            progress?.Report("Copiando TicketSequence...");
            SetMigrationTable("TicketSequence");
            SetMigrationTable("TicketSequence");
            if (await TableExistsOrReportAsync(sqlite, "TicketSequence", progress))
            {
                var seqs = await sqlite.QueryAsync("SELECT Id FROM TicketSequence;");

                foreach (var r in seqs)
                {
                    var row = (IDictionary<string, object>)r;
                    var dto = new { Id = NormalizeInt(GetValue(row, "Id")) };

                    // Only ids are copied; the update clause assigns the same value back, so an id
                    // already in MySQL is accepted without error and the table ends up holding the
                    // union of ids.
                    await mysql.ExecuteAsync(@"
            INSERT INTO TicketSequence (Id)
            VALUES (@Id)
            ON DUPLICATE KEY UPDATE Id = VALUES(Id);", dto);
                }
            }

            // ------------------------------------------------------------
            // AfipPendientes
            // ------------------------------------------------------------
            progress?.Report("Copiando AfipPendientes...");
            SetMigrationTable("AfipPendientes");
            SetMigrationTable("AfipPendientes");
            if (await TableExistsOrReportAsync(sqlite, "AfipPendientes", progress))
            {
                var pendCol = await sqlite.QueryAsync<string>("SELECT name FROM pragma_table_info('AfipPendientes');");
                var pendColumns = pendCol.ToList();
                bool hasEstado = pendColumns.Any(c => c.Equals("Estado", StringComparison.OrdinalIgnoreCase));
                bool hasIntentos = pendColumns.Any(c => c.Equals("Intentos", StringComparison.OrdinalIgnoreCase));
                bool hasError = pendColumns.Any(c => c.Equals("UltimoError", StringComparison.OrdinalIgnoreCase));
                bool hasCbte = pendColumns.Any(c => c.Equals("NumeroCbte", StringComparison.OrdinalIgnoreCase));
                bool hasCae = pendColumns.Any(c => c.Equals("Cae", StringComparison.OrdinalIgnoreCase));
                bool hasVto = pendColumns.Any(c => c.Equals("VtoCae", StringComparison.OrdinalIgnoreCase));
                bool hasFechaCreacion = pendColumns.Any(c => c.Equals("FechaCreacion", StringComparison.OrdinalIgnoreCase));
                bool hasUltimo = pendColumns.Any(c => c.Equals("UltimoIntento", StringComparison.OrdinalIgnoreCase));

                // Fallbacks for older files: Estado and Intentos 0, FechaCreacion SQLite's current
                // timestamp, and NULL for the error, voucher number, Cae and its due date.
                var selectSql = $@"
        SELECT Id, VentaId, RequestJson,
                       {(hasEstado ? "Estado" : "0 AS Estado")},
                       {(hasIntentos ? "Intentos" : "0 AS Intentos")},
                       {(hasError ? "UltimoError" : "NULL AS UltimoError")},
                       {(hasCbte ? "NumeroCbte" : "NULL AS NumeroCbte")},
                       {(hasCae ? "Cae" : "NULL AS Cae")},
                       {(hasVto ? "VtoCae" : "NULL AS VtoCae")},
                       {(hasFechaCreacion ? "FechaCreacion" : "CURRENT_TIMESTAMP AS FechaCreacion")},
                       {(hasUltimo ? "UltimoIntento" : "NULL AS UltimoIntento")}
                    FROM AfipPendientes;";

                var pendientes = await sqlite.QueryAsync(selectSql);

                foreach (var p in pendientes)
                {
                    var r = (IDictionary<string, object>)p;

                    // FechaCreacion falls back to the normalized current UTC time if the value
                    // cannot be read; VentaId uses NormalizeInt, so a NULL sale reference is not
                    // kept as NULL in the target.
                    var pendiente = new
                    {
                        Id = NormalizeInt(GetValue(r, "Id")),
                        VentaId = NormalizeInt(GetValue(r, "VentaId")),
                        RequestJson = NormalizeOptionalString(GetValue(r, "RequestJson")) ?? string.Empty,
                        Estado = NormalizeInt(GetValue(r, "Estado")),
                        Intentos = NormalizeInt(GetValue(r, "Intentos")),
                        UltimoError = NormalizeOptionalString(GetValue(r, "UltimoError")),
                        NumeroCbte = NormalizeNullableLong(GetValue(r, "NumeroCbte")),
                        Cae = NormalizeNullableLong(GetValue(r, "Cae")),
                        VtoCae = NormalizeDateTime(GetValue(r, "VtoCae")),
                        FechaCreacion = NormalizeDateTime(GetValue(r, "FechaCreacion")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow),
                        UltimoIntento = NormalizeDateTime(GetValue(r, "UltimoIntento"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO AfipPendientes
            (Id, VentaId, RequestJson, Estado, Intentos, UltimoError, NumeroCbte, Cae, VtoCae, FechaCreacion, UltimoIntento)
            VALUES
            (@Id,@VentaId,@RequestJson,@Estado,@Intentos,@UltimoError,@NumeroCbte,@Cae,@VtoCae,@FechaCreacion,@UltimoIntento)
            ON DUPLICATE KEY UPDATE
                VentaId = VALUES(VentaId),
                RequestJson = VALUES(RequestJson),
                Estado = VALUES(Estado),
                Intentos = VALUES(Intentos),
                UltimoError = VALUES(UltimoError),
                NumeroCbte = VALUES(NumeroCbte),
                Cae = VALUES(Cae),
                VtoCae = VALUES(VtoCae),
                FechaCreacion = VALUES(FechaCreacion),
                UltimoIntento = VALUES(UltimoIntento);", pendiente);
                }
            }

            // ------------------------------------------------------------
            // DispositivosVersion
            // ------------------------------------------------------------
            progress?.Report("Copiando versiones de dispositivos...");
            SetMigrationTable("DispositivosVersion");
            if (await TableExistsOrReportAsync(sqlite, "DispositivosVersion", progress))
            {
                // DeviceName is the key for the upsert; a missing name becomes the empty string,
                // so every row without a name lands on the same target row and the last one read
                // wins.
                var versiones = await sqlite.QueryAsync("SELECT DeviceName, Version, LastSeen FROM DispositivosVersion;");
                foreach (var v in versiones)
                {
                    var row = (IDictionary<string, object>)v;
                    var dto = new
                    {
                        DeviceName = GetPreferredString(row, "DeviceName") ?? string.Empty,
                        Version = GetPreferredString(row, "Version") ?? string.Empty,
                        LastSeen = NormalizeDateTime(GetValue(row, "LastSeen"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
            VALUES (@DeviceName,@Version,@LastSeen)
            ON DUPLICATE KEY UPDATE
                Version = VALUES(Version),
                LastSeen = VALUES(LastSeen);", dto);
                }
            }

            // ------------------------------------------------------------
            // DatabaseVersionFloor
            // ------------------------------------------------------------
            progress?.Report("Copiando piso global de versión...");
            SetMigrationTable("DatabaseVersionFloor");
            if (await TableExistsOrReportAsync(sqlite, "DatabaseVersionFloor", progress))
            {
                // Id, RequiredVersion and timestamp are copied as upserts by Id, so the target
                // keeps a single row per id; DeviceName may stay NULL.
                var rows = await sqlite.QueryAsync("SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;");
                foreach (var row in rows)
                {
                    var row2 = (IDictionary<string, object>)row;
                    var dto = new
                    {
                        Id = NormalizeInt(GetValue(row2, "Id")),
                        RequiredVersion = GetPreferredString(row2, "RequiredVersion") ?? string.Empty,
                        DeviceName = GetPreferredString(row2, "DeviceName"),
                        UpdatedAt = NormalizeDateTime(GetValue(row2, "UpdatedAt"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
            VALUES (@Id,@RequiredVersion,@DeviceName,@UpdatedAt)
            ON DUPLICATE KEY UPDATE
                RequiredVersion = VALUES(RequiredVersion),
                DeviceName = VALUES(DeviceName),
                UpdatedAt = VALUES(UpdatedAt);", dto);
                }
            }

            // ------------------------------------------------------------
            // Tablas de Blindaje e Inventario (Metropolitano)
            // ------------------------------------------------------------
            await CopySucursalesAsync(sqlite, mysql, progress);
            // These helpers receive the transaction-bound connection, so branch, stock, transfer,
            // remito and correlative data join the same commit or rollback; they run after
            // Sucursales is copied and before the Caja tables.
            await CopyStockPorSucursalAsync(sqlite, mysql, progress);
            await CopyTransferenciasSucursalesAsync(sqlite, mysql, progress);
            await CopyTransferenciaSucursalItemsAsync(sqlite, mysql, progress);
            await CopyRemitosAsync(sqlite, mysql, progress);
            await CopyCorrelativosSucursalAsync(sqlite, mysql, progress);
            
            // ------------------------------------------------------------
            // Caja: categorias, sesiones, movimientos
            // ------------------------------------------------------------
            progress?.Report("Copiando CajaCategorias...");
            SetMigrationTable("CajaCategorias");
            // Categories are upserted by Id with TipoMovimiento and Nombre defaulting to empty
            // strings, and Activo and EsSistema reduced to flags.
            if (await TableExistsOrReportAsync(sqlite, "CajaCategorias", progress))
            {
                var categorias = await sqlite.QueryAsync("SELECT * FROM CajaCategorias;");
                foreach (var row in categorias)
                {
                    var dto = (IDictionary<string, object>)row;
                    await mysql.ExecuteAsync(@"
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
                            Id = NormalizeInt(GetValue(dto, "Id")),
                            TipoMovimiento = TruncateString(NormalizeOptionalString(GetValue(dto, "TipoMovimiento")) ?? string.Empty, MaxVarcharIdx),
                            Nombre = TruncateString(NormalizeOptionalString(GetValue(dto, "Nombre")) ?? string.Empty, MaxVarcharLarge),
                            Activo = NormalizeFlag(GetValue(dto, "Activo")),
                            EsSistema = NormalizeFlag(GetValue(dto, "EsSistema")),
                            Orden = NormalizeInt(GetValue(dto, "Orden"))
                        });
                }
            }

            progress?.Report("Copiando CajaSesiones...");
            SetMigrationTable("CajaSesiones");
            // From here through MovimientosCuentaCorriente the inserts have no ON DUPLICATE KEY
            // clause, so an Id already present in MySQL raises an error that reaches the catch
            // block and rolls the whole migration back. In full mode these tables were emptied at
            // the start.
            if (await TableExistsOrReportAsync(sqlite, "CajaSesiones", progress))
            {
                var sesiones = await sqlite.QueryAsync("SELECT * FROM CajaSesiones;");
                foreach (var row in sesiones)
                {
                    var dto = (IDictionary<string, object>)row;
                    // SucursalNombre falls back to "Sucursal principal", FechaApertura to local
                    // DateTime.Now, and MontoContadoCierre stays NULL when absent while the other
                    // amounts fall back to 0.
                    await mysql.ExecuteAsync(@"
            INSERT INTO CajaSesiones
            (Id, UsuarioId, SucursalId, OfflineSyncId, SucursalNombre, TerminalId, TerminalNombre, Estado, FechaApertura, FechaCierre, MontoApertura, MontoEsperadoCierre, MontoContadoCierre, DiferenciaCierre, ObservacionApertura, ObservacionCierre, UpdatedAtUtc)
            VALUES
            (@Id, @UsuarioId, @SucursalId, @OfflineSyncId, @SucursalNombre, @TerminalId, @TerminalNombre, @Estado, @FechaApertura, @FechaCierre, @MontoApertura, @MontoEsperadoCierre, @MontoContadoCierre, @DiferenciaCierre, @ObservacionApertura, @ObservacionCierre, @UpdatedAtUtc);",
                        new
                        {
                            Id = NormalizeInt(GetValue(dto, "Id")),
                            UsuarioId = NormalizeInt(GetValue(dto, "UsuarioId")),
                            SucursalId = NormalizeInt(GetValue(dto, "SucursalId"), 1),
                            OfflineSyncId = TruncateString(NormalizeOptionalString(GetValue(dto, "OfflineSyncId")), 64),
                            SucursalNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "SucursalNombre")) ?? "Sucursal principal", MaxVarcharLarge),
                            TerminalId = TruncateString(NormalizeOptionalString(GetValue(dto, "TerminalId")), MaxVarcharIdx),
                            TerminalNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "TerminalNombre")), MaxVarcharLarge),
                            Estado = TruncateString(NormalizeOptionalString(GetValue(dto, "Estado")) ?? string.Empty, MaxVarcharIdx),
                            FechaApertura = NormalizeDateTime(GetValue(dto, "FechaApertura")) ?? DateTime.Now,
                            FechaCierre = NormalizeDateTime(GetValue(dto, "FechaCierre")),
                            MontoApertura = NormalizeDecimal(GetValue(dto, "MontoApertura"), 0m, 2),
                            MontoEsperadoCierre = NormalizeDecimal(GetValue(dto, "MontoEsperadoCierre"), 0m, 2),
                            MontoContadoCierre = NormalizeNullableDecimal(GetValue(dto, "MontoContadoCierre"), 2),
                            DiferenciaCierre = NormalizeDecimal(GetValue(dto, "DiferenciaCierre"), 0m, 2),
                            ObservacionApertura = TruncateString(NormalizeOptionalString(GetValue(dto, "ObservacionApertura")), MaxVarcharLarge),
                            ObservacionCierre = TruncateString(NormalizeOptionalString(GetValue(dto, "ObservacionCierre")), MaxVarcharLarge),
                            UpdatedAtUtc = NormalizeDateTime(GetValue(dto, "UpdatedAtUtc"))
                        });
                }
            }

            progress?.Report("Copiando CajaMovimientos...");
            SetMigrationTable("CajaMovimientos");
            if (await TableExistsOrReportAsync(sqlite, "CajaMovimientos", progress))
            {
                var movimientos = await sqlite.QueryAsync("SELECT * FROM CajaMovimientos;");
                foreach (var row in movimientos)
                {
                    var dto = (IDictionary<string, object>)row;
                    // MonedaId is upper-cased and defaults to "PES", so "usd" becomes "USD" and
                    // NULL becomes "PES"; MonedaCotizacion defaults to 1 and keeps 4 decimals.
                    // Fecha falls back to local DateTime.Now.
                    await mysql.ExecuteAsync(@"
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
                            Id = NormalizeInt(GetValue(dto, "Id")),
                            CajaSesionId = NormalizeInt(GetValue(dto, "CajaSesionId")),
                            SucursalId = NormalizeInt(GetValue(dto, "SucursalId"), 1),
                            OfflineSyncId = TruncateString(NormalizeOptionalString(GetValue(dto, "OfflineSyncId")), 64),
                            SucursalNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "SucursalNombre")) ?? "Sucursal principal", MaxVarcharLarge),
                            Tipo = TruncateString(NormalizeOptionalString(GetValue(dto, "Tipo")) ?? string.Empty, MaxVarcharIdx),
                            CategoriaId = NormalizeNullableInt(GetValue(dto, "CategoriaId")),
                            CategoriaNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "CategoriaNombre")), MaxVarcharLarge),
                            Monto = NormalizeDecimal(GetValue(dto, "Monto"), 0m, 2),
                            MonedaId = TruncateString(NormalizeOptionalString(GetValue(dto, "MonedaId"))?.ToUpperInvariant() ?? "PES", MaxVarcharIdx),
                            MonedaCotizacion = NormalizeDecimal(GetValue(dto, "MonedaCotizacion"), 1m, 4),
                            Metodo = TruncateString(NormalizeOptionalString(GetValue(dto, "Metodo")), MaxVarcharLarge),
                            Fecha = NormalizeDateTime(GetValue(dto, "Fecha")) ?? DateTime.Now,
                            Observacion = NormalizeOptionalString(GetValue(dto, "Observacion")),
                            ReferenciaExterna = TruncateString(NormalizeOptionalString(GetValue(dto, "ReferenciaExterna")), MaxVarcharLarge),
                            ProveedorId = NormalizeNullableInt(GetValue(dto, "ProveedorId")),
                            EmpleadoNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "EmpleadoNombre")), MaxVarcharLarge),
                            EntidadNombreLibre = TruncateString(NormalizeOptionalString(GetValue(dto, "EntidadNombreLibre")), MaxVarcharLarge),
                            ComprobanteAdjunto = NormalizeOptionalString(GetValue(dto, "ComprobanteAdjunto")),
                            CreadoPorUsuarioId = NormalizeNullableInt(GetValue(dto, "CreadoPorUsuarioId")),
                            CreadoPorUsuarioNombre = TruncateString(NormalizeOptionalString(GetValue(dto, "CreadoPorUsuarioNombre")), MaxVarcharLarge),
                            FechaCreacionUtc = NormalizeDateTime(GetValue(dto, "FechaCreacionUtc")),
                            UpdatedAtUtc = NormalizeDateTime(GetValue(dto, "UpdatedAtUtc"))
                        });
                }
            }

            progress?.Report("Copiando CajaMovimientoItems...");
            SetMigrationTable("CajaMovimientoItems");
            if (await TableExistsOrReportAsync(sqlite, "CajaMovimientoItems", progress))
            {
                var items = await sqlite.QueryAsync("SELECT * FROM CajaMovimientoItems;");
                foreach (var row in items)
                {
                    var dto = (IDictionary<string, object>)row;
                    // Item quantities keep 3 decimals and costs 2; ProductoId stays NULL when
                    // absent, so items not tied to a product are still copied.
                    await mysql.ExecuteAsync(@"
            INSERT INTO CajaMovimientoItems
            (Id, CajaMovimientoId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot, CostoTotal, VentaPorPeso, UnidadMedida)
            VALUES
            (@Id, @CajaMovimientoId, @ProductoId, @Articulo, @Variante1, @Variante2, @Cantidad, @CostoUnitarioSnapshot, @CostoTotal, @VentaPorPeso, @UnidadMedida);",
                        new
                        {
                            Id = NormalizeInt(GetValue(dto, "Id")),
                            CajaMovimientoId = NormalizeInt(GetValue(dto, "CajaMovimientoId")),
                            ProductoId = NormalizeNullableInt(GetValue(dto, "ProductoId")),
                            Articulo = TruncateString(NormalizeOptionalString(GetValue(dto, "Articulo")) ?? string.Empty, MaxVarcharLarge),
                            Variante1 = TruncateString(NormalizeOptionalString(GetValue(dto, "Variante1")), MaxVarcharLarge),
                            Variante2 = TruncateString(NormalizeOptionalString(GetValue(dto, "Variante2")), MaxVarcharLarge),
                            Cantidad = NormalizeDecimal(GetValue(dto, "Cantidad"), 0m, 3),
                            CostoUnitarioSnapshot = NormalizeDecimal(GetValue(dto, "CostoUnitarioSnapshot"), 0m, 2),
                            CostoTotal = NormalizeDecimal(GetValue(dto, "CostoTotal"), 0m, 2),
                            VentaPorPeso = NormalizeFlag(GetValue(dto, "VentaPorPeso")),
                            UnidadMedida = TruncateString(NormalizeOptionalString(GetValue(dto, "UnidadMedida")), MaxVarcharLarge)
                        });
                }
            }

            // ------------------------------------------------------------
            // Ventas
            // ------------------------------------------------------------
            progress?.Report("Copiando Ventas...");
            SetMigrationTable("Ventas");
            // Ventas has the most version-dependent columns, so each optional one is looked up
            // once and the SELECT below substitutes a constant for any that is missing.
            var ventasColumns = await sqlite.QueryAsync<string>("SELECT name FROM pragma_table_info('Ventas');");
            var hasDomicilioReceptor = ventasColumns.Any(c => c.Equals("DomicilioReceptor", StringComparison.OrdinalIgnoreCase));
            var hasEmisorRazonSocial = ventasColumns.Any(c => c.Equals("EmisorRazonSocial", StringComparison.OrdinalIgnoreCase));
            var hasEmisorDomicilio = ventasColumns.Any(c => c.Equals("EmisorDomicilio", StringComparison.OrdinalIgnoreCase));
            var hasEmisorCondicionIva = ventasColumns.Any(c => c.Equals("EmisorCondicionIva", StringComparison.OrdinalIgnoreCase));
            var hasEmisorBusinessName = ventasColumns.Any(c => c.Equals("EmisorBusinessName", StringComparison.OrdinalIgnoreCase));
            var hasEmisorBusinessAddress = ventasColumns.Any(c => c.Equals("EmisorBusinessAddress", StringComparison.OrdinalIgnoreCase));
            var hasEmisorIngresosBrutos = ventasColumns.Any(c => c.Equals("EmisorIngresosBrutos", StringComparison.OrdinalIgnoreCase));
            var hasEmisorProvincia = ventasColumns.Any(c => c.Equals("EmisorProvincia", StringComparison.OrdinalIgnoreCase));
            var hasEmisorCuit = ventasColumns.Any(c => c.Equals("EmisorCuit", StringComparison.OrdinalIgnoreCase));
            var hasEmisorInicioActividades = ventasColumns.Any(c => c.Equals("EmisorInicioActividades", StringComparison.OrdinalIgnoreCase));
            var hasVendedorId = ventasColumns.Any(c => c.Equals("VendedorId", StringComparison.OrdinalIgnoreCase));
            var hasEsPresupuesto = ventasColumns.Any(c => c.Equals("EsPresupuesto", StringComparison.OrdinalIgnoreCase));
            var hasTieneNotasAsociadas = ventasColumns.Any(c => c.Equals("TieneNotasAsociadas", StringComparison.OrdinalIgnoreCase));
            var hasUltimaNotaAfipId = ventasColumns.Any(c => c.Equals("UltimaNotaAfipId", StringComparison.OrdinalIgnoreCase));
            var hasClienteId = ventasColumns.Any(c => c.Equals("ClienteId", StringComparison.OrdinalIgnoreCase));
            var hasListaPrecioId = ventasColumns.Any(c => c.Equals("ListaPrecioId", StringComparison.OrdinalIgnoreCase));
            var hasSaldoFavor = ventasColumns.Any(c => c.Equals("SaldoFavor", StringComparison.OrdinalIgnoreCase));
            var hasCajaSesionId = ventasColumns.Any(c => c.Equals("CajaSesionId", StringComparison.OrdinalIgnoreCase));
            var ventasHasSucursalId = ventasColumns.Any(c => c.Equals("SucursalId", StringComparison.OrdinalIgnoreCase));
            var hasNumeroSucursal = ventasColumns.Any(c => c.Equals("NumeroSucursal", StringComparison.OrdinalIgnoreCase));
            var ventasHasOfflineSync = ventasColumns.Any(c => c.Equals("OfflineSyncId", StringComparison.OrdinalIgnoreCase));
            var ventasHasUpdatedAtUtc = ventasColumns.Any(c => c.Equals("UpdatedAtUtc", StringComparison.OrdinalIgnoreCase));

            // Fallbacks chosen here: SaldoFavor 0, ListaPrecioId 1, SucursalId 1,
            // TieneNotasAsociadas and EsPresupuesto 0, and NULL for every Emisor field and for
            // VendedorId, ClienteId, CajaSesionId and NumeroSucursal. The base columns such as
            // FechaHora and TotalFinal are selected without a check and must exist.
            var ventasSql =
                $@"
        SELECT Id, {(ventasHasOfflineSync ? "OfflineSyncId" : "NULL AS OfflineSyncId")}, FechaHora, {(ventasHasUpdatedAtUtc ? "UpdatedAtUtc" : "NULL AS UpdatedAtUtc")}, MetodoPago, Descuento, TotalFinal, NumeroInterno, FormatoTicket,
               TipoComprobanteAfip, PuntoVentaAfip, NumeroComprobanteAfip, Cae, CaeVencimiento,
               TipoDocReceptor, NroDocReceptor, RazonSocialReceptor, CondicionIvaReceptor,
               TotalNetoGravado, TotalIva, TotalExento, Observaciones, MonedaId, MonedaCotizacion,
               MontoPagado, Vuelto,
               {(hasSaldoFavor ? "SaldoFavor" : "0 AS SaldoFavor")},
               {(hasListaPrecioId ? "ListaPrecioId" : "1 AS ListaPrecioId")},
               {(hasDomicilioReceptor ? "DomicilioReceptor" : "NULL AS DomicilioReceptor")},
               {(hasEmisorRazonSocial ? "EmisorRazonSocial" : "NULL AS EmisorRazonSocial")},
               {(hasEmisorDomicilio ? "EmisorDomicilio" : "NULL AS EmisorDomicilio")},
               {(hasEmisorCondicionIva ? "EmisorCondicionIva" : "NULL AS EmisorCondicionIva")},
               {(hasEmisorBusinessName ? "EmisorBusinessName" : "NULL AS EmisorBusinessName")},
               {(hasEmisorBusinessAddress ? "EmisorBusinessAddress" : "NULL AS EmisorBusinessAddress")},
               {(hasEmisorIngresosBrutos ? "EmisorIngresosBrutos" : "NULL AS EmisorIngresosBrutos")},
               {(hasEmisorProvincia ? "EmisorProvincia" : "NULL AS EmisorProvincia")},
               {(hasEmisorCuit ? "EmisorCuit" : "NULL AS EmisorCuit")},
               {(hasEmisorInicioActividades ? "EmisorInicioActividades" : "NULL AS EmisorInicioActividades")},
               {(hasVendedorId ? "VendedorId" : "NULL AS VendedorId")},
               {(hasTieneNotasAsociadas ? "TieneNotasAsociadas" : "0 AS TieneNotasAsociadas")},
               {(hasUltimaNotaAfipId ? "UltimaNotaAfipId" : "NULL AS UltimaNotaAfipId")},
               {(hasEsPresupuesto ? "EsPresupuesto" : "0 AS EsPresupuesto")},
               {(hasClienteId ? "ClienteId" : "NULL AS ClienteId")},
               {(hasCajaSesionId ? "CajaSesionId" : "NULL AS CajaSesionId")},
               {(ventasHasSucursalId ? "SucursalId" : "1 AS SucursalId")},
               {(hasNumeroSucursal ? "NumeroSucursal" : "NULL AS NumeroSucursal")}
                FROM Ventas;";

            var ventas = await sqlite.QueryAsync(ventasSql);

            foreach (var r in ventas)
            {
                var row = (IDictionary<string, object>)r;

                // The sale date is computed once because UpdatedAtUtc falls back to it: FechaHora
                // NULL and UpdatedAtUtc NULL gives both the same local DateTime.Now, while a valid
                // FechaHora alone also fills UpdatedAtUtc.
                var fecha = NormalizeDateTime(GetValue(row, "FechaHora")) ?? DateTime.Now;
                // NumeroInterno also accepts a NumeroTicket column; the three totals go through
                // NormalizeNullableDoubleColumn with 2 decimals, EmisorCuit and
                // EmisorInicioActividades are cut to 32 characters, MonedaCotizacion keeps 2
                // decimals, and ListaPrecioId defaults to 1.
                var ventaOptions = new
                {
                    Id = NormalizeInt(GetValue(row, "Id")),
                    OfflineSyncId = TruncateString(NormalizeOptionalString(GetValue(row, "OfflineSyncId")), 64),
                    FechaHora = fecha,
                    UpdatedAtUtc = NormalizeDateTime(GetValue(row, "UpdatedAtUtc")) ?? fecha,
                    MetodoPago = NormalizeOptionalString(GetValue(row, "MetodoPago")) ?? string.Empty,
                    Descuento = NormalizeDecimal(GetValue(row, "Descuento"), 0m, 2),
                    TotalFinal = NormalizeDecimal(GetValue(row, "TotalFinal"), 0m, 2),
                    NumeroInterno = TruncateString(NormalizeOptionalString(GetValue(row, "NumeroInterno", "NumeroTicket")), MaxVarcharLarge),
                    FormatoTicket = TruncateString(NormalizeOptionalString(GetValue(row, "FormatoTicket")), MaxVarcharLarge),
                    TipoComprobanteAfip = NormalizeNullableInt(GetValue(row, "TipoComprobanteAfip")),
                    PuntoVentaAfip = NormalizeNullableInt(GetValue(row, "PuntoVentaAfip")),
                    NumeroComprobanteAfip = NormalizeNullableLong(GetValue(row, "NumeroComprobanteAfip")),
                    Cae = NormalizeNullableLong(GetValue(row, "Cae")),
                    CaeVencimiento = NormalizeOptionalString(GetValue(row, "CaeVencimiento")),
                    TipoDocReceptor = NormalizeNullableInt(GetValue(row, "TipoDocReceptor")),
                    NroDocReceptor = NormalizeNullableLong(GetValue(row, "NroDocReceptor")),
                    RazonSocialReceptor = TruncateString(NormalizeOptionalString(GetValue(row, "RazonSocialReceptor")), MaxVarcharLarge),
                    CondicionIvaReceptor = TruncateString(NormalizeOptionalString(GetValue(row, "CondicionIvaReceptor")), MaxVarcharLarge),
                    TotalNetoGravado = NormalizeNullableDoubleColumn(GetValue(row, "TotalNetoGravado"), 2),
                    TotalIva = NormalizeNullableDoubleColumn(GetValue(row, "TotalIva"), 2),
                    TotalExento = NormalizeNullableDoubleColumn(GetValue(row, "TotalExento"), 2),
                    Observaciones = NormalizeOptionalString(GetValue(row, "Observaciones")),
                    MonedaId = TruncateString(NormalizeOptionalString(GetValue(row, "MonedaId"))?.ToUpperInvariant() ?? "PES", MaxVarcharIdx),
                    MonedaCotizacion = NormalizeDecimal(GetValue(row, "MonedaCotizacion"), 1m, 2),
                    MontoPagado = NormalizeDecimal(GetValue(row, "MontoPagado"), 0m, 2),
                    Vuelto = NormalizeDecimal(GetValue(row, "Vuelto"), 0m, 2),
                    SaldoFavor = NormalizeDecimal(GetValue(row, "SaldoFavor"), 0m, 2),
                    ListaPrecioId = NormalizeNullableInt(GetValue(row, "ListaPrecioId")) ?? 1,
                    DomicilioReceptor = TruncateString(NormalizeOptionalString(GetValue(row, "DomicilioReceptor")), MaxVarcharLarge),
                    EmisorRazonSocial = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorRazonSocial")), MaxVarcharLarge),
                    EmisorDomicilio = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorDomicilio")), MaxVarcharLarge),
                    EmisorCondicionIva = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorCondicionIva")), MaxVarcharLarge),
                    EmisorBusinessName = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorBusinessName")), MaxVarcharLarge),
                    EmisorBusinessAddress = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorBusinessAddress")), MaxVarcharLarge),
                    EmisorIngresosBrutos = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorIngresosBrutos")), MaxVarcharLarge),
                    EmisorProvincia = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorProvincia")), MaxVarcharLarge),
                    EmisorCuit = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorCuit")), 32),
                    EmisorInicioActividades = TruncateString(NormalizeOptionalString(GetValue(row, "EmisorInicioActividades")), 32),
                    VendedorId = NormalizeNullableInt(GetValue(row, "VendedorId")),
                    TieneNotasAsociadas = NormalizeFlag(GetValue(row, "TieneNotasAsociadas")),
                    UltimaNotaAfipId = NormalizeNullableLong(GetValue(row, "UltimaNotaAfipId")),
                    EsPresupuesto = NormalizeFlag(GetValue(row, "EsPresupuesto")),
                    ClienteId = NormalizeNullableInt(GetValue(row, "ClienteId")),
                    CajaSesionId = NormalizeNullableLong(GetValue(row, "CajaSesionId")),
                    SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                    NumeroSucursal = NormalizeNullableLong(GetValue(row, "NumeroSucursal"))
                };

                // A plain insert keeping the source Id, so VentaItems, FacturasAfip and notes
                // copied later still point at the same sale ids.
                await mysql.ExecuteAsync(@"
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
             @MontoPagado,@Vuelto,@SaldoFavor,@DomicilioReceptor,@EmisorRazonSocial,@EmisorDomicilio,@EmisorCondicionIva,@EmisorBusinessName,@EmisorBusinessAddress,@EmisorIngresosBrutos,@EmisorProvincia,@EmisorCuit,@EmisorInicioActividades,@VendedorId,@TieneNotasAsociadas,@UltimaNotaAfipId,@EsPresupuesto,@ClienteId,@CajaSesionId,
             @SucursalId);", ventaOptions);
            }

            // ------------------------------------------------------------
            // VentaItems
            // ------------------------------------------------------------
            progress?.Report("Copiando VentaItems...");
            SetMigrationTable("VentaItems");
            // Read with SELECT * and no existence check, so a file without VentaItems fails the
            // migration here.
            var ventaItems = await sqlite.QueryAsync("SELECT * FROM VentaItems;");

            foreach (var vi in ventaItems)
            {
                var row = (IDictionary<string, object>)vi;

                // Columns are matched by several alternative names, for example Cantidad also from
                // CantidadVendida, Peso or Stock. PrecioUnitarioVenta keeps 6 decimals,
                // AlicuotaIvaAplicada defaults to 21, and ListaPrecioId to 1.
                var item = new
                {
                    Id = NormalizeInt(GetValue(row, "Id")),
                    VentaId = NormalizeInt(GetValue(row, "VentaId")),
                    SucursalId = NormalizeInt(GetValue(row, "SucursalId"), 1),
                    ProductoId = NormalizeNullableInt(GetValue(row, "ProductoId", "ProductoID")),
                    Articulo = TruncateString(GetPreferredString(row, "Articulo", "Nombre", "Descripcion", "Producto", "Detalle") ?? string.Empty, MaxVarcharLarge),
                    Cantidad = NormalizeDecimal(GetValue(row, "Cantidad", "CantidadVendida", "Peso", "Stock"), 0m, 3),
                    Importe = NormalizeDecimal(GetValue(row, "Importe", "Total", "PrecioVenta", "Precio"), 0m, 2),
                    ListaPrecioId = NormalizeInt(GetValue(row, "ListaPrecioId"), 1),
                    PrecioUnitarioVenta = NormalizeNullableDecimal(
                        GetValue(row, "PrecioUnitarioVenta", "PrecioVentaUnitario"),
                        6),
                    CostoUnitarioAlVender = NormalizeDecimal(GetValue(row, "CostoUnitarioAlVender", "CostoUnitario", "Costo"), 0m, 2),
                    AlicuotaIvaAplicada = NormalizeDecimal(GetValue(row, "AlicuotaIvaAplicada", "AlicuotaIva", "IVA"), 21m, 2),
                    IvaGestionPorcentaje = NormalizeNullableDecimal(GetValue(row, "IvaGestionPorcentaje"), 2),
                    MontoIvaItem = NormalizeDecimal(GetValue(row, "MontoIvaItem", "IvaItem", "MontoIVA"), 0m, 2),
                    VentaPorPeso = NormalizeFlag(GetValue(row, "VentaPorPeso", "Pesable", "EsPorPeso", "PorPeso")),
                    UnidadMedida = TruncateString(GetPreferredString(row, "UnidadMedida", "Unidad", "UnidadMedidaNombre", "UnidadMed"), MaxVarcharLarge),
                    Talle = TruncateString(GetPreferredString(row, "Talle", "Tamano", "Tamaño", "Size"), MaxVarcharLarge),
                    Color = TruncateString(GetPreferredString(row, "Color", "ColorPrimario", "ColorSecundario"), MaxVarcharLarge)
                };

                await mysql.ExecuteAsync(@"
            INSERT INTO VentaItems
            (Id, VentaId, SucursalId, ProductoId, Articulo, Cantidad, Importe, ListaPrecioId, PrecioUnitarioVenta,
             CostoUnitarioAlVender, AlicuotaIvaAplicada, IvaGestionPorcentaje, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color)
            VALUES
            (@Id,@VentaId,@SucursalId,@ProductoId,@Articulo,@Cantidad,@Importe,@ListaPrecioId,@PrecioUnitarioVenta,
             @CostoUnitarioAlVender,@AlicuotaIvaAplicada,@IvaGestionPorcentaje,@MontoIvaItem,@VentaPorPeso,@UnidadMedida,@Talle,@Color);", item);
            }

            // ------------------------------------------------------------
            // FacturasAfip
            // ------------------------------------------------------------
            progress?.Report("Copiando FacturasAfip...");
            SetMigrationTable("FacturasAfip");
            if (await TableExistsOrReportAsync(sqlite, "FacturasAfip", progress))
            {
                // BuildOptionalColumnSelect receives the fallback as SQL text, so a missing
                // MonedaId is selected as the string 'PES' and a missing MonedaCotizacion as 1.
                var facturasColumns = await GetColumnNamesAsync(sqlite, "FacturasAfip");
                var facturas = await sqlite.QueryAsync(
                    $@"
        SELECT VentaId, PtoVta, TipoCbte, NroCbte, Cae, VtoCae, PdfPath, FechaEmisionCbte,
               TotalIVA, TotalNeto, TotalCbte, Resultado, Observaciones, Concepto,
               {BuildOptionalColumnSelect(facturasColumns, "DocTipoReceptor", "NULL")},
               {BuildOptionalColumnSelect(facturasColumns, "DocNroReceptor", "NULL")},
               {BuildOptionalColumnSelect(facturasColumns, "NombreReceptor", "NULL")},
               {BuildOptionalColumnSelect(facturasColumns, "CondicionIVAReceptor", "NULL")},
               {BuildOptionalColumnSelect(facturasColumns, "MonedaId", "'PES'")},
               {BuildOptionalColumnSelect(facturasColumns, "MonedaCotizacion", "1")},
               {BuildOptionalColumnSelect(facturasColumns, "DomicilioReceptor", "NULL")}
        FROM FacturasAfip;");

                foreach (var f in facturas)
                {
                    var r = (IDictionary<string, object>)f;

                    // No Id is read or inserted for invoices, so the MySQL table definition
                    // decides their keys; VentaId links each invoice to its copied sale.
                    var dto = new
                    {
                        VentaId = NormalizeNullableInt(GetValue(r, "VentaId")),
                        PtoVta = NormalizeNullableInt(GetValue(r, "PtoVta")),
                        TipoCbte = NormalizeNullableInt(GetValue(r, "TipoCbte")),
                        NroCbte = NormalizeNullableLong(GetValue(r, "NroCbte")),
                        Cae = NormalizeNullableLong(GetValue(r, "Cae")),
                        VtoCae = NormalizeOptionalString(GetValue(r, "VtoCae")),
                        PdfPath = NormalizeOptionalString(GetValue(r, "PdfPath")),
                        FechaEmisionCbte = NormalizeOptionalString(GetValue(r, "FechaEmisionCbte")),
                        TotalIVA = NormalizeNullableDecimal(GetValue(r, "TotalIVA"), 2),
                        TotalNeto = NormalizeNullableDecimal(GetValue(r, "TotalNeto"), 2),
                        TotalCbte = NormalizeNullableDecimal(GetValue(r, "TotalCbte"), 2),
                        Resultado = TruncateString(NormalizeOptionalString(GetValue(r, "Resultado")), MaxVarcharLarge),
                        Observaciones = NormalizeOptionalString(GetValue(r, "Observaciones")),
                        Concepto = NormalizeNullableInt(GetValue(r, "Concepto")),
                        DocTipoReceptor = NormalizeNullableInt(GetValue(r, "DocTipoReceptor")),
                        DocNroReceptor = NormalizeNullableLong(GetValue(r, "DocNroReceptor")),
                        NombreReceptor = TruncateString(NormalizeOptionalString(GetValue(r, "NombreReceptor")), MaxVarcharLarge),
                        CondicionIVAReceptor = NormalizeNullableInt(GetValue(r, "CondicionIVAReceptor")),
                        MonedaId = TruncateString(NormalizeOptionalString(GetValue(r, "MonedaId"))?.ToUpperInvariant() ?? "PES", MaxVarcharIdx),
                        MonedaCotizacion = NormalizeDecimal(GetValue(r, "MonedaCotizacion"), 1m, 2),
                        DomicilioReceptor = TruncateString(NormalizeOptionalString(GetValue(r, "DomicilioReceptor")), MaxVarcharLarge)
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO FacturasAfip
            (VentaId,PtoVta,TipoCbte,NroCbte,Cae,VtoCae,PdfPath,FechaEmisionCbte,
             TotalIVA,TotalNeto,TotalCbte,Resultado,Observaciones,Concepto,
             DocTipoReceptor,DocNroReceptor,NombreReceptor,CondicionIVAReceptor,
             MonedaId,MonedaCotizacion,DomicilioReceptor)
            VALUES
            (@VentaId,@PtoVta,@TipoCbte,@NroCbte,@Cae,@VtoCae,@PdfPath,@FechaEmisionCbte,
             @TotalIVA,@TotalNeto,@TotalCbte,@Resultado,@Observaciones,@Concepto,
             @DocTipoReceptor,@DocNroReceptor,@NombreReceptor,@CondicionIVAReceptor,
             @MonedaId,@MonedaCotizacion,@DomicilioReceptor);", dto);
                }
            }

            // ------------------------------------------------------------
            // NotasAfip
            // ------------------------------------------------------------
            progress?.Report("Copiando NotasAfip...");
            SetMigrationTable("NotasAfip");
            if (await TableExistsOrReportAsync(sqlite, "NotasAfip", progress))
            {
                var notas = await sqlite.QueryAsync("SELECT * FROM NotasAfip;");
                foreach (var raw in notas)
                {
                    var r = (IDictionary<string, object>)raw;
                    // Letra is cut to 5 characters, ModalidadCredito to 64, Estado defaults to
                    // "Emitida", and MonedaId is kept as read, without upper-casing, defaulting to
                    // "PES". CreatedUtc and UpdatedUtc go through the UTC normalizer and may stay
                    // NULL.
                    var dto = new
                    {
                        Id = NormalizeInt(GetValue(r, "Id")),
                        SucursalId = NormalizeInt(GetValue(r, "SucursalId"), 1),
                        NumeroSucursal = NormalizeNullableLong(GetValue(r, "NumeroSucursal")),
                        VentaId = NormalizeNullableInt(GetValue(r, "VentaId")),
                        FacturaOrigenId = NormalizeNullableInt(GetValue(r, "FacturaOrigenId")),
                        FacturaOrigenNumero = TruncateString(NormalizeOptionalString(GetValue(r, "FacturaOrigenNumero")), MaxVarcharLarge),
                        TipoNota = TruncateString(GetPreferredString(r, "TipoNota") ?? string.Empty, MaxVarcharIdx),
                        Letra = TruncateString(NormalizeOptionalString(GetValue(r, "Letra")), 5),
                        TipoCbte = NormalizeInt(GetValue(r, "TipoCbte")),
                        PuntoVenta = NormalizeInt(GetValue(r, "PuntoVenta")),
                        NumeroComprobante = NormalizeNullableLong(GetValue(r, "NumeroComprobante")),
                        NumeroInterno = TruncateString(NormalizeOptionalString(GetValue(r, "NumeroInterno")), MaxVarcharLarge),
                        Cae = NormalizeNullableLong(GetValue(r, "Cae")),
                        VencimientoCae = NormalizeOptionalString(GetValue(r, "VencimientoCae")),
                        FechaEmision = NormalizeOptionalString(GetValue(r, "FechaEmision")),
                        Motivo = NormalizeOptionalString(GetValue(r, "Motivo")),
                        Observaciones = NormalizeOptionalString(GetValue(r, "Observaciones")),
                        EsFiscal = NormalizeFlag(GetValue(r, "EsFiscal")),
                        Total = NormalizeDecimal(GetValue(r, "Total"), 0m, 2),
                        MonedaId = TruncateString(NormalizeOptionalString(GetValue(r, "MonedaId")) ?? "PES", MaxVarcharIdx),
                        MonedaCotizacion = NormalizeDecimal(GetValue(r, "MonedaCotizacion"), 1m, 4),
                        MetodoPago = NormalizeOptionalString(GetValue(r, "MetodoPago")),
                        ModalidadCredito = TruncateString(NormalizeOptionalString(GetValue(r, "ModalidadCredito")), 64),
                        Estado = TruncateString(NormalizeOptionalString(GetValue(r, "Estado")) ?? "Emitida", MaxVarcharIdx),
                        PdfPath = NormalizeOptionalString(GetValue(r, "PdfPath")),
                        DocTipoReceptor = NormalizeNullableInt(GetValue(r, "DocTipoReceptor")),
                        DocNroReceptor = NormalizeNullableLong(GetValue(r, "DocNroReceptor")),
                        NombreReceptor = TruncateString(NormalizeOptionalString(GetValue(r, "NombreReceptor")), MaxVarcharLarge),
                        CondicionIvaReceptor = NormalizeNullableInt(GetValue(r, "CondicionIvaReceptor")),
                        DomicilioReceptor = TruncateString(NormalizeOptionalString(GetValue(r, "DomicilioReceptor")), MaxVarcharLarge),
                        CreadaPorUsuario = TruncateString(NormalizeOptionalString(GetValue(r, "CreadaPorUsuario")), MaxVarcharLarge),
                        CreatedUtc = NormalizeNullableUtc(GetValue(r, "CreatedUtc")),
                        UpdatedUtc = NormalizeNullableUtc(GetValue(r, "UpdatedUtc")),
                        SaldoAFavorEnVentaId = NormalizeNullableLong(GetValue(r, "SaldoAFavorEnVentaId"))
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO NotasAfip
            (Id, SucursalId, NumeroSucursal, VentaId, FacturaOrigenId, FacturaOrigenNumero, TipoNota, Letra, TipoCbte, PuntoVenta, NumeroComprobante,
             NumeroInterno, Cae, VencimientoCae, FechaEmision, Motivo, Observaciones, EsFiscal, Total, MonedaId,
             MonedaCotizacion, MetodoPago, ModalidadCredito, Estado, PdfPath, DocTipoReceptor, DocNroReceptor, NombreReceptor,
             CondicionIvaReceptor, DomicilioReceptor, CreadaPorUsuario, CreatedUtc, UpdatedUtc, SaldoAFavorEnVentaId)
            VALUES
            (@Id, @SucursalId, @NumeroSucursal, @VentaId, @FacturaOrigenId, @FacturaOrigenNumero, @TipoNota, @Letra, @TipoCbte, @PuntoVenta, @NumeroComprobante,
             @NumeroInterno, @Cae, @VencimientoCae, @FechaEmision, @Motivo, @Observaciones, @EsFiscal, @Total, @MonedaId,
             @MonedaCotizacion, @MetodoPago, @ModalidadCredito, @Estado, @PdfPath, @DocTipoReceptor, @DocNroReceptor, @NombreReceptor,
             @CondicionIvaReceptor, @DomicilioReceptor, @CreadaPorUsuario, @CreatedUtc, @UpdatedUtc, @SaldoAFavorEnVentaId);", dto);
                }
            }

            // ------------------------------------------------------------
            // NotaComprobantesAsociados
            // ------------------------------------------------------------
            progress?.Report("Copiando NotaComprobantesAsociados...");
            SetMigrationTable("NotaComprobantesAsociados");
            if (await TableExistsOrReportAsync(sqlite, "NotaComprobantesAsociados", progress))
            {
                var comprobantes = await sqlite.QueryAsync("SELECT * FROM NotaComprobantesAsociados;");
                foreach (var raw in comprobantes)
                {
                    var r = (IDictionary<string, object>)raw;
                    // A NULL NumeroComprobante is stored as 0, while CuitContraparte and Importe
                    // may remain NULL.
                    var dto = new
                    {
                        Id = NormalizeInt(GetValue(r, "Id")),
                        NotaId = NormalizeInt(GetValue(r, "NotaId")),
                        TipoCbte = NormalizeInt(GetValue(r, "TipoCbte")),
                        PuntoVenta = NormalizeInt(GetValue(r, "PuntoVenta")),
                        NumeroComprobante = NormalizeNullableLong(GetValue(r, "NumeroComprobante")) ?? 0,
                        CuitContraparte = NormalizeNullableLong(GetValue(r, "CuitContraparte")),
                        FechaComprobante = NormalizeOptionalString(GetValue(r, "FechaComprobante")),
                        MonedaId = NormalizeOptionalString(GetValue(r, "MonedaId")),
                        Importe = NormalizeNullableDecimal(GetValue(r, "Importe"), 2)
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO NotaComprobantesAsociados
            (Id, NotaId, TipoCbte, PuntoVenta, NumeroComprobante, CuitContraparte, FechaComprobante, MonedaId, Importe)
            VALUES
            (@Id, @NotaId, @TipoCbte, @PuntoVenta, @NumeroComprobante, @CuitContraparte, @FechaComprobante, @MonedaId, @Importe);", dto);
                }
            }

            // ------------------------------------------------------------
            // NotaItems
            // ------------------------------------------------------------
            progress?.Report("Copiando NotaItems...");
            SetMigrationTable("NotaItems");
            if (await TableExistsOrReportAsync(sqlite, "NotaItems", progress))
            {
                var notaItems = await sqlite.QueryAsync("SELECT * FROM NotaItems;");
                foreach (var raw in notaItems)
                {
                    var r = (IDictionary<string, object>)raw;
                    // Articulo also accepts Descripcion or Nombre; AlicuotaIva defaults to 0 here,
                    // not 21 as on sale items, and ReingresarAlStock and VentaPorPeso are reduced
                    // to flags.
                    var dto = new
                    {
                        Id = NormalizeInt(GetValue(r, "Id")),
                        SucursalId = NormalizeInt(GetValue(r, "SucursalId"), 1),
                        NotaId = NormalizeInt(GetValue(r, "NotaId")),
                        ProductoId = NormalizeNullableInt(GetValue(r, "ProductoId")),
                        Articulo = TruncateString(GetPreferredString(r, "Articulo", "Descripcion", "Nombre") ?? string.Empty, MaxVarcharLarge),
                        Cantidad = NormalizeDecimal(GetValue(r, "Cantidad"), 0m, 3),
                        PrecioUnitario = NormalizeDecimal(GetValue(r, "PrecioUnitario"), 0m, 2),
                        Importe = NormalizeDecimal(GetValue(r, "Importe", "Total"), 0m, 2),
                        AlicuotaIva = NormalizeDecimal(GetValue(r, "AlicuotaIva", "IVA"), 0m, 2),
                        CostoUnitario = NormalizeNullableDecimal(GetValue(r, "CostoUnitario", "Costo"), 2),
                        ReingresarAlStock = NormalizeFlag(GetValue(r, "ReingresarAlStock")),
                        VentaPorPeso = NormalizeFlag(GetValue(r, "VentaPorPeso")),
                        UnidadMedida = TruncateString(NormalizeOptionalString(GetValue(r, "UnidadMedida")), MaxVarcharLarge)
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO NotaItems
            (Id, SucursalId, NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva, CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida)
            VALUES
            (@Id, @SucursalId, @NotaId, @ProductoId, @Articulo, @Cantidad, @PrecioUnitario, @Importe, @AlicuotaIva, @CostoUnitario, @ReingresarAlStock, @VentaPorPeso, @UnidadMedida);", dto);
                }
            }

            // ------------------------------------------------------------
            // NotaPdfSnapshots
            // ------------------------------------------------------------
            progress?.Report("Copiando NotaPdfSnapshots...");
            SetMigrationTable("NotaPdfSnapshots");
            if (await TableExistsOrReportAsync(sqlite, "NotaPdfSnapshots", progress))
            {
                var snapshots = await sqlite.QueryAsync("SELECT NotaId, SnapshotJson, UpdatedUtc FROM NotaPdfSnapshots;");
                foreach (var raw in snapshots)
                {
                    var r = (IDictionary<string, object>)raw;
                    // A snapshot needs a positive note id; rows with 0, a negative or an
                    // unreadable id are skipped. UpdatedUtc falls back to the normalized current
                    // UTC time.
                    var notaId = NormalizeInt(GetValue(r, "NotaId"));
                    if (notaId <= 0) continue;
                    var dto = new
                    {
                        NotaId = notaId,
                        SnapshotJson = GetPreferredString(r, "SnapshotJson") ?? string.Empty,
                        UpdatedUtc = NormalizeNullableUtc(GetValue(r, "UpdatedUtc")) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                    };
                    await mysql.ExecuteAsync(@"
            INSERT INTO NotaPdfSnapshots (NotaId, SnapshotJson, UpdatedUtc)
            VALUES (@NotaId, @SnapshotJson, @UpdatedUtc)
            ON DUPLICATE KEY UPDATE SnapshotJson = VALUES(SnapshotJson),
                                   UpdatedUtc = VALUES(UpdatedUtc);", dto);
                }
            }

            // ------------------------------------------------------------
            // MovimientosCuentaCorriente
            // ------------------------------------------------------------
            progress?.Report("Copiando MovimientosCuentaCorriente...");
            SetMigrationTable("MovimientosCuentaCorriente");
            if (await TableExistsOrReportAsync(sqlite, "MovimientosCuentaCorriente", progress))
            {
                var movimientos = await sqlite.QueryAsync("SELECT * FROM MovimientosCuentaCorriente;");
                foreach (var raw in movimientos)
                {
                    var r = (IDictionary<string, object>)raw;
                    // Fecha falls back to local DateTime.Now, MonedaId is upper-cased with "PES"
                    // as default, and IdempotencyKey is copied unchanged so keys already used in
                    // the source stay recognizable in the target.
                    var dto = new
                    {
                        Id = NormalizeInt(GetValue(r, "Id")),
                        SucursalId = NormalizeInt(GetValue(r, "SucursalId"), 1),
                        ClienteId = NormalizeInt(GetValue(r, "ClienteId")),
                        Fecha = NormalizeDateTime(GetValue(r, "Fecha")) ?? DateTime.Now,
                        TipoMovimiento = NormalizeInt(GetValue(r, "TipoMovimiento")),
                        Importe = NormalizeDecimal(GetValue(r, "Importe"), 0m, 2),
                        ReferenciaId = NormalizeNullableLong(GetValue(r, "ReferenciaId")),
                        Descripcion = NormalizeOptionalString(GetValue(r, "Descripcion")),
                        SaldoHistorico = NormalizeDecimal(GetValue(r, "SaldoHistorico"), 0m, 2),
                        IdempotencyKey = NormalizeOptionalString(GetValue(r, "IdempotencyKey")),
                        MonedaId = NormalizeOptionalString(GetValue(r, "MonedaId"))?.ToUpperInvariant() ?? "PES",
                        ImporteOriginal = NormalizeNullableDecimal(GetValue(r, "ImporteOriginal"), 2),
                        Cotizacion = NormalizeNullableDecimal(GetValue(r, "Cotizacion"), 2)
                    };

                    await mysql.ExecuteAsync(@"
            INSERT INTO MovimientosCuentaCorriente
            (Id, SucursalId, ClienteId, Fecha, TipoMovimiento, Importe, ReferenciaId, Descripcion, SaldoHistorico, IdempotencyKey, MonedaId, ImporteOriginal, Cotizacion)
            VALUES
            (@Id, @SucursalId, @ClienteId, @Fecha, @TipoMovimiento, @Importe, @ReferenciaId, @Descripcion, @SaldoHistorico, @IdempotencyKey, @MonedaId, @ImporteOriginal, @Cotizacion);", dto);
                }
            }
            // ----------------------------------------------------------------------------------
            // TXN: commit
            // ----------------------------------------------------------------------------------
            await transaction.CommitAsync();
            // Cleared right after commit so the catch block never tries to roll back a committed
            // transaction; if CommitAsync itself throws, the flag is still true and a rollback is
            // attempted.
            transactionStarted = false;
        }
        catch
        {
            // Rollback errors are swallowed so that the exception that caused the failure is the
            // one rethrown; without the flag a failure before BeginTransactionAsync would have
            // nothing to roll back.
            if (transactionStarted)
            {
                try { await transaction!.RollbackAsync(); } catch { }
            }

            // The bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
        finally
        {
            // Restores the value read before the copy, so a session that had checks at 1 goes back
            // to 1. It runs on mysqlConn directly because the transaction is finished or rolled
            // back by now, and any error is swallowed so it cannot hide the outcome of the copy.
            if (foreignKeyChecksDisabled)
            {
                try
                {
                    await mysqlConn.ExecuteAsync($"SET FOREIGN_KEY_CHECKS={foreignKeyChecks};");
                }
                catch { }
            }

            // Null when the failure happened before the transaction began, hence the
            // null-conditional dispose.
            transaction?.Dispose();
        }

        // Reached only after a successful commit, since every failure path rethrows before this
        // point.
        progress?.Report("Migración completa 🎉");
    }
}
