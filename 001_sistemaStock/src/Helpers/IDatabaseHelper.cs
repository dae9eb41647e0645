/*
 * Declares the data-access contract of the stock program over a SQLite-backed database, and almost
 * every member returns a Task for the caller to await. The low-level members take raw SQL, an
 * untyped parameters object and an operation label that the compiler fills in from the caller's
 * name. RunInTransactionAsync instead hands a connection and a transaction to a callback and
 * returns whatever that callback produces. The domain members are grouped by area: stock,
 * products, sales with their AFIP data, cash sessions, current accounts, users, recovery codes and
 * remitos. Several groups share keys, such as operationId strings and long sale ids. Three members
 * have default bodies that throw NotSupportedException, so an implementation that does not
 * override them fails only when they are called.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Contrato del helper de base de datos. Expone los métodos de acceso a datos
    /// y sus dependencias de infraestructura sin depender de las clases concretas.
    /// El resto del código (Services, ViewModels, Views) debe depender de esta interfaz
    /// en lugar de la clase concreta <see cref="DatabaseHelper"/>.
    /// </summary>
    public interface IDatabaseHelper
    {
        // ── Conexión e infraestructura ────────────────────────────────────────
        string GetConnectionString();
        /// <summary>
        /// GetConnection returns the provider-neutral DbConnection, the same type that the
        /// RunInTransactionAsync callback receives, so code that needs only that abstraction can
        /// avoid SQLite-only API.
        /// </summary>
        DbConnection GetConnection();
        /// <summary>
        /// Returning SQLiteConnection ties the caller to System.Data.SQLite, as CreateCommand below
        /// also does.
        /// </summary>
        SQLiteConnection GetSqliteConnection();
        /// <summary>
        /// A System.Data.SQLite command over a connection that is already open; disposing the
        /// command closes that connection. SQLite only, like GetSqliteConnection.
        /// </summary>
        SQLiteCommand CreateCommand(string sql);
        /// <summary>
        /// This is the only setup member that takes a CancellationToken. Its companion
        /// ResetSetupState is synchronous and takes none.
        /// </summary>
        Task EnsureDatabaseSetupAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// ResetSetupState returns void, so nothing awaits it, and any exception it throws reaches
        /// the caller directly rather than through a Task.
        /// </summary>
        void ResetSetupState();

        /// <summary>
        /// The helper keeps a reference to every handler added to this event, so a subscribing
        /// object stays reachable until it removes its handler with -=.
        /// </summary>
        event Action<Exception>? OnConnectionError;

        // ── Ejecución de bajo nivel ───────────────────────────────────────────
        Task ExecuteAsync(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "");
        /// <summary>
        /// T? on an unconstrained generic does not make a value type nullable.
        /// ExecuteScalarAsync&lt;int&gt; returns Task&lt;int&gt;, so an absent result can only
        /// surface as 0 unless the call uses int? as T.
        /// </summary>
        Task<T?> ExecuteScalarAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "");
        /// <summary>
        /// QueryAsync and QueryReadAsync share their parameters, and both return a fully built
        /// List&lt;T&gt; with every row in memory at once. The Stream and Visit members further
        /// down hand rows over one at a time instead.
        /// </summary>
        Task<List<T>> QueryAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "");
        Task<List<T>> QueryReadAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "");

        // ── Transacciones ─────────────────────────────────────────────────────
        Task<T> RunInTransactionAsync<T>(Func<DbConnection, DbTransaction, Task<T>> action, CancellationToken cancellationToken = default);

        // ── Preferencias de UI por pantalla ───────────────────────────────────
        Task<string?> GetGridLayoutPayloadAsync(int userId, string gridKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// A layout is stored and read back as a JSON string, addressed by userId and gridKey. The
        /// getter returns string?, so callers have to handle null.
        /// </summary>
        Task SaveGridLayoutPayloadAsync(int userId, string gridKey, string payloadJson, CancellationToken cancellationToken = default);
        /// <summary>
        /// The delete takes the same (userId, gridKey) pair as the save and the get, so all three
        /// address a layout by the same two values.
        /// </summary>
        Task DeleteGridLayoutAsync(int userId, string gridKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// Each tuple pairs a section with its allowed flag for the one role given.
        /// GuardarPermisoExcepcionAsync and EliminarPermisoExcepcionAsync further down handle one
        /// section at a time.
        /// </summary>
        Task SavePermisosExcepcionesBatchAsync(string rol, IEnumerable<(string Seccion, bool Permitido)> permisos, CancellationToken cancellationToken = default);

        // ── Telemetría de versión de escritorio + piso de versión de DB ───────
        Task RecordDeviceVersionAsync(string deviceName, string version, CancellationToken cancellationToken = default);
        Task<List<DeviceVersionInfo>> GetDeviceVersionsAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The floor comes back nullable, so code that compares versions has to decide what a null
        /// floor means before reading any field.
        /// </summary>
        Task<DatabaseVersionFloorInfo?> GetDatabaseVersionFloorAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// requiredVersionOverride comes after the CancellationToken, so a caller has to pass it by
        /// name or supply a token positionally first. The result is the same nullable floor type
        /// that GetDatabaseVersionFloorAsync returns.
        /// </summary>
        Task<DatabaseVersionFloorInfo?> UpdateDeviceVersionAndPromoteFloorAsync(string deviceName, string version, CancellationToken cancellationToken = default, string? requiredVersionOverride = null);

        // ── Región y país del negocio ─────────────────────────────────────────
        Task<BusinessRegionalProfile> GetBusinessRegionalProfileAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Saving returns a bool, but ChangeBusinessCountryAsync below returns a plain Task, so its
        /// failures can reach the caller only as exceptions. Both take the country as a string
        /// code.
        /// </summary>
        Task<bool> SaveBusinessRegionalProfileAsync(string countryCode, CancellationToken cancellationToken = default);
        Task ChangeBusinessCountryAsync(string countryCode, CancellationToken cancellationToken = default);
        /// <summary>
        /// Blockers come back as plain strings in an IReadOnlyList&lt;string&gt;, which callers
        /// read through a read-only view.
        /// </summary>
        Task<IReadOnlyList<string>> TryGetBusinessCountryChangeBlockersAsync(CancellationToken cancellationToken = default);

        // ── Migraciones/normalizaciones de datos ──────────────────────────────
        Task EnsureCompatibilityForWriteAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a single product id and returns a bool, while most write members here return a
        /// plain Task.
        /// </summary>
        Task<bool> NormalizeVariantFamilyForProductAsync(int productId, CancellationToken cancellationToken = default);
        /// <summary>
        /// actionType is a free string rather than an enum, so a misspelled value is not caught at
        /// compile time. The single-product sibling below fixes the action it queues.
        /// </summary>
        Task QueueTiendaNubeSyncBatchAsync(IEnumerable<int> productoIds, string actionType, CancellationToken cancellationToken = default);
        /// <summary>
        /// Queues one 'upsert' of the product (or of its parent) for Tienda Nube; does nothing
        /// when no store is connected.
        /// </summary>
        Task EnsureTiendaNubeSyncQueuedAsync(int productoId, CancellationToken cancellationToken = default);

        // ── Stock ─────────────────────────────────────────────────────────────
        Task<decimal> GetStockAsync(int productoId, CancellationToken cancellationToken = default);
        /// <summary>
        /// UpdateStockAsync returns a decimal for the one product it touches, but the batch
        /// UpdateStocksAsync returns nothing. A caller that needs the resulting values uses the
        /// single-product form or reads them back with GetStockAsync.
        /// </summary>
        Task<decimal> UpdateStockAsync(int productoId, decimal delta, CancellationToken cancellationToken = default);
        /// <summary>
        /// The ForCart forms take exactly the same arguments as the plain ones, so nothing in their
        /// types keeps a caller from picking the wrong path.
        /// </summary>
        Task<decimal> UpdateStockForCartAsync(int productoId, decimal delta, CancellationToken cancellationToken = default);
        /// <summary>
        /// Each change is an (int, decimal) tuple, so quantities can be fractional. The signature
        /// does not stop the same product id from appearing twice in one batch.
        /// </summary>
        Task UpdateStocksAsync(IEnumerable<(int productoId, decimal delta)> cambios, CancellationToken cancellationToken = default);
        Task UpdateStocksForCartAsync(IEnumerable<(int productoId, decimal delta)> cambios, CancellationToken cancellationToken = default);

        // ── Productos: lectura ────────────────────────────────────────────────
        Task<IList<Producto>> GetVariantesAsync(string? codigoBarra = null, string? articulo = null, string? marca = null, string? categoria = null, string? talle = null, string? color = null, bool soloConStock = false, bool soloSinCodigo = false, CancellationToken cancellationToken = default, bool ignorarFiltroCodigo = false);
        /// <summary>
        /// ExisteProductoAsync answers with a bool, while GetProductoPorIdAsync returns Producto?,
        /// which may be null. Use the bool form when only existence matters.
        /// </summary>
        Task<bool> ExisteProductoAsync(int productoId, CancellationToken cancellationToken = default);
        Task<Producto?> GetProductoPorIdAsync(int productoId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Accepts any IEnumerable&lt;int&gt;, so the signature allows repeated ids or an empty
        /// sequence. The result is a plain List&lt;Producto&gt;.
        /// </summary>
        Task<List<Producto>> GetProductosPorIdsAsync(IEnumerable<int> productoIds, CancellationToken cancellationToken = default);
        /// <summary>
        /// The path and URL lookups take the same five inputs, so one set of values serves both.
        /// </summary>
        Task<string?> GetSharedImagePathAsync(string? codigoBarra, string? talle, string? color, int excludeId, bool matchTalleColor, CancellationToken cancellationToken = default);
        Task<string?> GetSharedImageUrlAsync(string? codigoBarra, string? talle, string? color, int excludeId, bool matchTalleColor, CancellationToken cancellationToken = default);
        /// <summary>
        /// Each matching row comes back as (Id, Cantidad), with a separate decimal Total. The type
        /// does not tie Total to the sum of Filas.
        /// </summary>
        Task<(List<(int Id, decimal Cantidad)> Filas, decimal Total)> QueryStockByArticuloAsync(string articulo, CancellationToken cancellationToken = default);
        /// <summary>
        /// GetAllProductosAsync and StreamAllProductosAsync take the same columns, limit and
        /// offset. The first builds a List, and the second yields products through
        /// IAsyncEnumerable, so a caller can stop early with break inside await foreach.
        /// </summary>
        Task<List<Producto>> GetAllProductosAsync(string[]? columns = null, int? limit = null, int? offset = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The token here is an ordinary parameter. A token passed later through WithCancellation
        /// reaches it only if the implementing iterator marks the parameter with
        /// EnumeratorCancellation.
        /// </summary>
        IAsyncEnumerable<Producto> StreamAllProductosAsync(string[]? columns = null, int? limit = null, int? offset = null, CancellationToken cancellationToken = default);
        Task<List<Producto>> GetProductosSinStockAsync(CancellationToken cancellationToken = default);
        Task<List<Producto>> GetAllProductosConProveedorAsync(string[]? columns = null, int? limit = null, int? offset = null, CancellationToken cancellationToken = default);
        IAsyncEnumerable<Producto> StreamAllProductosConProveedorAsync(string[]? columns = null, int? limit = null, int? offset = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// GetStockPageAsync, GetStockExportItemsAsync and LocateStockPageAsync all take a
        /// StockPageQuery. One filter object can therefore drive the visible page, the export and
        /// the search for the page that holds a given product.
        /// </summary>
        Task<StockPageResult> GetStockPageAsync(StockPageQuery query, CancellationToken cancellationToken = default);
        /// <summary>
        /// variantesHabilitadas has no default, so every caller has to state it.
        /// </summary>
        Task<StockFilterOptions> GetStockFilterOptionsAsync(bool variantesHabilitadas, CancellationToken cancellationToken = default);
        Task<List<Producto>> GetStockExportItemsAsync(StockPageQuery query, CancellationToken cancellationToken = default);
        Task<StockPageLocatorResult> LocateStockPageAsync(StockPageQuery query, int productoId, CancellationToken cancellationToken = default);
        /// <summary>
        /// threshold is an int, although stock elsewhere is decimal. onlyAlertFields comes after
        /// the token, so pass it by name or supply a token first.
        /// </summary>
        Task<List<Producto>> GetProductosBajoStockAsync(int threshold, bool includeCodigoGroupMembers = false, CancellationToken cancellationToken = default, bool onlyAlertFields = false);
        Task<List<SharedBarcodeRow>> GetSharedBarcodeRowsAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// limiteBajoCosto defaults to 100 and accepts null. Like onlyAlertFields above, it follows
        /// the token, so a positional caller must pass a token before changing it.
        /// </summary>
        Task<StockReportSummary> GetStockReportSummaryAsync(CancellationToken cancellationToken = default, int? limiteBajoCosto = 100);
        Task<List<ListaPrecio>> GetListasPreciosAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Accepts any IEnumerable&lt;ListaPrecio&gt;, so the List returned by
        /// GetListasPreciosAsync can be passed straight back.
        /// </summary>
        Task SaveListasPreciosAsync(IEnumerable<ListaPrecio> listas, CancellationToken cancellationToken = default);

        // ── Productos: escritura ──────────────────────────────────────────────
        Task<int> SaveProductoAsync(Producto producto, bool isUpdate, CancellationToken cancellationToken = default);
        /// <summary>
        /// All three product saves return an int and take isUpdate as an explicit bool, so the
        /// caller decides whether the row is treated as new.
        /// </summary>
        Task<int> SaveProductoForImportAsync(Producto producto, bool isUpdate, CancellationToken cancellationToken = default);
        /// <summary>
        /// cantidadAgregar sits between the product and isUpdate. To save several such lines as one
        /// unit, SaveProductosConStockAsync near the end takes a list.
        /// </summary>
        Task<int> SaveProductoConStockAsync(Producto producto, decimal cantidadAgregar, bool isUpdate, CancellationToken cancellationToken = default);
        /// <summary>
        /// Both single deletes take one int id, while DeleteProductosByGrupoAsync below selects by
        /// four strings instead.
        /// </summary>
        Task DeleteProductoAsync(int productoId, CancellationToken cancellationToken = default);
        Task DeleteProductoConVariantesAsync(int productoId, CancellationToken cancellationToken = default);
        /// <summary>
        /// All four group keys are non-nullable strings, so each call has to supply a string for
        /// every one of them.
        /// </summary>
        Task DeleteProductosByGrupoAsync(string articulo, string marca, string codigoBarra, string categoria, CancellationToken cancellationToken = default);
        Task DeleteAllProductosAsync(CancellationToken cancellationToken = default);

        // ── Proveedor por producto ────────────────────────────────────────────
        Task<Proveedor?> GetProveedorPorNombreAsync(string nombre, CancellationToken cancellationToken = default);
        Task<List<Producto>> GetProductosPorProveedorIdAsync(int proveedorId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns (Articulo, Marca) pairs, with Marca nullable and no product id attached.
        /// </summary>
        Task<List<(string Articulo, string? Marca)>> GetProductosAgotadosAgrupadosAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns Proveedor?, so a product without a supplier has to be handled as null.
        /// </summary>
        Task<Proveedor?> GetProveedorPorProductoIdAsync(int productoId, CancellationToken cancellationToken = default);
        Task<List<VentaResumenDto>> GetResumenVentasAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        /// <summary>
        /// vendedorId and cajaSesionId are optional and default to null. The result type is the
        /// same as GetResumenVentasAsync's.
        /// </summary>
        Task<List<VentaResumenDto>> GetVendidosReporteCajaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, long? cajaSesionId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The tuple names here, TotalVenta and TotalGanancia, differ from Ventas and Ganancia in
        /// the next two members. Element names are only labels, but code that reads fields must use
        /// the names of the member it called.
        /// </summary>
        Task<(decimal TotalVenta, decimal TotalGanancia)> GetGananciaAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        Task<(decimal Ventas, decimal Ganancia)> GetGananciaProductoAsync(string articulo, string? marca, DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        /// <summary>
        /// The result tuples carry no product name or brand, so they can be matched to the input
        /// list only by index.
        /// </summary>
        Task<List<(decimal Ventas, decimal Ganancia)>> GetGananciasProductosAsync(IReadOnlyList<(string Nombre, string? Marca)> productos, DateTime desde, DateTime hasta, CancellationToken cancellationToken = default);
        // Ventas
        Task<List<VentaResumenDto>> GetTopVendidosAsync(DateTime fechaDesde, DateTime fechaHasta, int topN, int? vendedorId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Here the token comes before vendedorId, while VisitVentasAnalyticsAsync on the next line
        /// puts vendedorId first. A positional call copied from one to the other will not compile,
        /// so pass both arguments by name.
        /// </summary>
        Task<List<VentaAnalyticsRow>> GetVentasAnalyticsRowsAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default, int? vendedorId = null);
        /// <summary>
        /// The visitor is a synchronous Action called per row, so it cannot await. Any async work
        /// has to wait until the call has returned.
        /// </summary>
        Task VisitVentasAnalyticsAsync(DateTime desde, DateTime hasta, Action<VentaAnalyticsRow> visitor, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task VisitInicioClientesAsync(Action<Cliente> visitor, CancellationToken cancellationToken = default);
        /// <summary>
        /// sesionId is a long, the same type as the cajaSesionId taken by the report and cash
        /// members.
        /// </summary>
        Task VisitInicioCajaAsync(long sesionId, Action<CajaMovimiento> visitor, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same threshold and includeCodigoGroupMembers as GetProductosBajoStockAsync,
        /// but here includeCodigoGroupMembers has no default.
        /// </summary>
        Task VisitProductosBajoStockAsync(int threshold, bool includeCodigoGroupMembers, Action<Producto> visitor, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other analytics members, this summary takes no vendedorId at all.
        /// </summary>
        Task<VentasAnalyticsResumen> GetVentasAnalyticsResumenAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        Task<List<VentasDiaResumen>> GetVentasPorDiaAsync(DateTime desde, DateTime hasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<List<ProductoSinVentaRow>> GetProductosSinVentasAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        /// <summary>
        /// The paged form wraps its filters in ProductosSinVentasPageRequest and returns a
        /// ListPage, while the member above returns the whole list for a date range.
        /// </summary>
        Task<ListPage<ProductoSinVentaRow>> GetProductosSinVentasPageAsync(ProductosSinVentasPageRequest request, CancellationToken cancellationToken = default);
        Task<List<ProductoRotacionRow>> GetProductosBajaRotacionAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        Task<List<ProductoRotacionRow>> GetProductosVentasNetasAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        Task<List<ProductoReposicionDatos>> GetProductosReposicionDatosAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// umbralVentas is an int threshold, like umbralCantidadVendida in
        /// GetProductosConVentasBajasAsync further down.
        /// </summary>
        Task<RotacionReporte> GetRotacionReporteAsync(DateTime fechaDesde, DateTime fechaHasta, int umbralVentas, CancellationToken cancellationToken = default);
        // Notas de crédito / débito AFIP
        Task<(decimal MontoTotalArs, decimal CardMontoArs)> GetNotaCreditoTotalesAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default, int? vendedorId = null);
        /// <summary>
        /// The totals member above puts the token before vendedorId, and this one puts vendedorId
        /// first, so name the arguments when calling either.
        /// </summary>
        Task<List<NotasDiaResumen>> GetNotasPorDiaAsync(DateTime desde, DateTime hasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Both top-N members take topN as a plain int, so the type itself allows zero or a
        /// negative count.
        /// </summary>
        Task<List<TalleTotal>> GetTopTallesVendidosAsync(DateTime fechaDesde, DateTime fechaHasta, int topN, CancellationToken cancellationToken = default);
        Task<List<ColorTotal>> GetTopColoresVendidosAsync(DateTime fechaDesde, DateTime fechaHasta, int topN, CancellationToken cancellationToken = default);
        /// <summary>
        /// Two similarly named prices are taken: precioVentaUnitario, which is required, and
        /// precioUnitarioVenta, which is optional and nullable. The token here is named ct and
        /// comes last, and listaPrecioId defaults to 1, as in the sale insert members.
        /// </summary>
        Task InsertVentaItemAsync(long ventaId, int productoId, string articulo, decimal cantidad, decimal precioVentaUnitario, decimal costoUnitarioAlVender, decimal alicuotaIvaAplicada, decimal MontoIvaItem, bool ventaPorPeso, string unidadMedida, string? talle = null, string? color = null, string? atributo1Nombre = null, string? atributo2Nombre = null, string? codigoBarra = null, int listaPrecioId = 1, decimal? precioUnitarioVenta = null, int? sucursalId = null, CancellationToken ct = default);
        /// <summary>
        /// The batch takes VentaItemInsertRequest objects instead of loose arguments.
        /// EnsureVentaItemsBatchIdempotentAsync below takes the same type as an IReadOnlyList.
        /// </summary>
        Task InsertVentaItemsBatchAsync(long ventaId, IEnumerable<VentaItemInsertRequest> items, CancellationToken cancellationToken = default);
        /// <summary>
        /// Inserts the items only when the sale has none yet; a sale that already holds all of
        /// them is left as is, and one holding only part of them is refused.
        /// </summary>
        Task EnsureVentaItemsBatchIdempotentAsync(long ventaId, IReadOnlyList<VentaItemInsertRequest> items, CancellationToken cancellationToken = default);
        /// <summary>
        /// Create, MarkApplied, Complete and Release all take the same operationId string. Only
        /// Complete also takes the ventaId, and RecoverVentaStockOperationsAsync takes no id at
        /// all.
        /// </summary>
        Task CreateVentaStockOperationAsync(string operationId, IEnumerable<(int productoId, decimal cantidad)> changes, CancellationToken cancellationToken = default);
        Task MarkVentaStockOperationAppliedAsync(string operationId, CancellationToken cancellationToken = default);
        Task CompleteVentaStockOperationAsync(string operationId, long ventaId, CancellationToken cancellationToken = default);
        Task ReleaseVentaStockOperationAsync(string operationId, CancellationToken cancellationToken = default);
        Task RecoverVentaStockOperationsAsync(CancellationToken cancellationToken = default);
        Task<string> GetPointDatasetIdAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// TryInsertPointCheckoutAsync returns a bool. GetPointCheckoutAsync reads a row back by
        /// the same operationId and may return null.
        /// </summary>
        Task<bool> TryInsertPointCheckoutAsync(PointCheckoutDbRow row, CancellationToken cancellationToken = default);
        Task<PointCheckoutDbRow?> GetPointCheckoutAsync(string operationId, CancellationToken cancellationToken = default);
        Task<bool> DeletePointCheckoutSinOrdenAsync(string operationId, CancellationToken cancellationToken = default);
        Task<List<PointCheckoutDbRow>> GetPointCheckoutsPendientesAsync(CancellationToken cancellationToken = default);
        Task<List<PointCheckoutDbRow>> GetPointCheckoutsPorVentaAsync(long ventaId, CancellationToken cancellationToken = default);
        /// <summary>
        /// A payment number can map to more than one sale id, as the List&lt;long&gt; result
        /// allows.
        /// </summary>
        Task<List<long>> GetPointVentaIdsByPaymentNumberAsync(string paymentNumber, CancellationToken cancellationToken = default);
        Task<bool> HasPointCobrosAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Every optional argument defaults to null, so an omitted value and an explicit null
        /// arrive the same way. paymentNumber and authorizationCode come after the token and must
        /// be passed by name or after a token.
        /// </summary>
        Task UpdatePointCheckoutStateAsync(string operationId, string estado, string? orderId = null, string? paymentId = null, string? statusDetail = null, int? attemptSequence = null, bool? ackPending = null, string? draftHashEconomico = null, CancellationToken cancellationToken = default, string? paymentNumber = null, string? authorizationCode = null);
        /// <summary>
        /// Ties an operationId to a long ventaId, the same sale id that
        /// GetPointCheckoutsPorVentaAsync takes.
        /// </summary>
        Task MarkPointCheckoutPersistedAsync(string operationId, long ventaId, CancellationToken cancellationToken = default);
        Task<bool> IsPointOperationBlockedAsync(string operationId, CancellationToken cancellationToken = default);

        // ── Proveedores ───────────────────────────────────────────────────────
        Task<List<Proveedor>> GetAllProveedoresAsync(CancellationToken cancellationToken = default);
        Task<Proveedor?> GetProveedorByIdAsync(int proveedorId, CancellationToken cancellationToken = default);
        /// <summary>
        /// SaveProveedorAsync returns a plain Task, unlike SaveProductoAsync's int, so this call
        /// does not hand back a new supplier's id.
        /// </summary>
        Task SaveProveedorAsync(Proveedor proveedor, bool isUpdate, CancellationToken cancellationToken = default);
        Task DeleteProveedorAsync(int proveedorId, CancellationToken cancellationToken = default);

        // ── Clientes ──────────────────────────────────────────────────────────
        Task<List<Cliente>> GetAllClientesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// search may be null, and limit defaults to 50. For more rows, use GetClientesPageAsync or
        /// GetAllClientesAsync.
        /// </summary>
        Task<List<Cliente>> SearchClientesAsync(string? search, int limit = 50, CancellationToken cancellationToken = default);
        Task<int> GetClientesCountAsync(CancellationToken cancellationToken = default);
        Task<ClientesPageResult> GetClientesPageAsync(ClientesPageRequest request, CancellationToken cancellationToken = default);
        Task<Cliente?> GetClienteByIdAsync(int clienteId, CancellationToken cancellationToken = default);
        Task<Cliente?> GetClientePorRazonSocialAsync(string razonSocial, CancellationToken cancellationToken = default);
        /// <summary>
        /// The document number is a string here, while nroDocReceptor in the sale members is a
        /// long, so callers convert between the two forms.
        /// </summary>
        Task<Cliente?> GetClientePorNroDocAsync(string nroDoc, CancellationToken cancellationToken = default);
        /// <summary>
        /// Like SaveProveedorAsync, this takes isUpdate and returns no id.
        /// </summary>
        Task SaveClienteAsync(Cliente cliente, bool isUpdate, CancellationToken cancellationToken = default);
        Task DeleteClienteAsync(int clienteId, CancellationToken cancellationToken = default);

        // ── Cuenta corriente ──────────────────────────────────────────────────
        Task<long> RegistrarMovimientoCuentaCorrienteAsync(MovimientoCuentaCorriente movimiento, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the account movement and the cash movement in one call and returns a long.
        /// RegistrarMovimientoCuentaCorrienteAsync above takes only the account movement.
        /// </summary>
        Task<long> RegistrarPagoCuentaCorrienteConImpactoCajaAsync(MovimientoCuentaCorriente movimiento, CajaMovimiento movimientoCaja, CancellationToken cancellationToken = default);
        Task<long> AnularMovimientoCuentaCorrienteAsync(long originalMovId, CancellationToken cancellationToken = default);
        Task<decimal> GetSaldoClienteAsync(int clienteId, CancellationToken cancellationToken = default);
        Task<List<MovimientoCuentaCorriente>> GetMovimientosCuentaCorrienteAsync(int clienteId, DateTime? desde = null, DateTime? hasta = null, CancellationToken cancellationToken = default);
        Task<List<CarteraClienteItem>> GetCarteraClientesAsync(DateTime? hasta = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// limiteCredito is decimal?, so a call can pass either a limit or null.
        /// </summary>
        Task UpdateClienteLimiteCreditoAsync(int clienteId, decimal? limiteCredito, CancellationToken cancellationToken = default);
        Task<bool> ExisteMovimientoConIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken = default);

        // ── Ventas: consultas ─────────────────────────────────────────────────
        Task<List<(long Id, string FechaHora, string? NumeroInterno)>> GetVentasIdPorRangoAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        Task<long?> GetVentaIdPorNumeroInternoAsync(string numeroInterno, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the header as Venta? together with a non-nullable List&lt;VentaItem&gt; in one
        /// tuple, so the list has to be read alongside a possibly null header.
        /// </summary>
        Task<(Venta? venta, List<VentaItem> items)> GetVentaCompletaAsync(long ventaId, CancellationToken cancellationToken = default);
        Task DeleteVentaCompletaAsync(long ventaId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Each result is a (ventaId, importe, articulo) triple, so the type lets one sale id
        /// appear more than once.
        /// </summary>
        Task<IReadOnlyList<(long ventaId, decimal importe, string articulo)>> GetVentaImportesAsync(IEnumerable<long> ventaIds, CancellationToken cancellationToken = default);
        Task DeleteNotaAfipAsync(long notaId, CancellationToken cancellationToken = default);
        Task<List<(string Articulo, string Marca, decimal StockActual)>> GetProductosConVentasBajasAsync(DateTime fechaDesde, DateTime fechaHasta, int umbralCantidadVendida, CancellationToken cancellationToken = default);
        /// <summary>
        /// groupBy is a free string rather than an enum, so its accepted values are not checked at
        /// compile time.
        /// </summary>
        Task<List<(string Nombre, decimal Ventas, decimal Ganancia)>> GetGananciaAgrupadaAsync(DateTime fechaDesde, DateTime fechaHasta, string groupBy, CancellationToken cancellationToken = default);
        Task<int> GetVentasCountAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default);
        /// <summary>
        /// On these summary members, vendedorId comes before the token and defaults to null.
        /// </summary>
        Task<List<MetodoPagoTotal>> GetMetodoPagoSummaryAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<VentasCabeceraSummary> GetVentasCabeceraSummaryAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<decimal> GetCostoMercaderiaVendidaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<ReporteCajaImpuestos> GetImpuestosDesglosadosAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<List<MonedaTotal>> GetTotalesPorMonedaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);
        Task<string> GetUltimoNumeroInternoAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Both numbering members return a string. sucursalId follows the token and defaults to
        /// null, which is written here as default.
        /// </summary>
        Task<string> GetNextNumeroInternoAsync(CancellationToken cancellationToken = default, int? sucursalId = default);

        // ── Usuarios ──────────────────────────────────────────────────────────
        Task<User?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default);
        /// <summary>
        /// Username of the seller; empty when no id is given or no user has it.
        /// </summary>
        string GetNombreVendedor(int? vendedorId);
        Task<int> GetUserCountAsync(CancellationToken cancellationToken = default);
        Task<int> GetGlobalUserCountAsync(CancellationToken cancellationToken = default);
        Task AddUserAsync(User user, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a bool, unlike AddUserAsync above.
        /// </summary>
        Task<bool> AddUserToCurrentBranchIfMissingAsync(User user, CancellationToken cancellationToken = default);
        Task UpdateUserRoleAsync(int userId, string newRole, CancellationToken cancellationToken = default);
        /// <summary>
        /// The argument is named newPasswordHash, like UpdateUserAsync's optional argument, so
        /// callers pass a value that has already been hashed.
        /// </summary>
        Task UpdateUserPasswordAsync(int userId, string newPasswordHash, CancellationToken cancellationToken = default);
        /// <summary>
        /// newPasswordHash defaults to null, while the username and role are required.
        /// </summary>
        Task UpdateUserAsync(int userId, string newUsername, string newRole, string? newPasswordHash = null, CancellationToken cancellationToken = default);
        Task UpdateUserLastLoginAsync(int userId, string channel, CancellationToken cancellationToken = default);
        Task DeleteUserAsync(int userId, CancellationToken cancellationToken = default);
        Task<List<User>> GetAllUsersAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a Dictionary&lt;string, bool&gt; keyed by section, the same (section, allowed)
        /// shape that the batch and single-section saves write.
        /// </summary>
        Task<Dictionary<string, bool>> GetPermisosExcepcionesParaRolAsync(string rol, CancellationToken cancellationToken = default);
        Task GuardarPermisoExcepcionAsync(string rol, string seccion, bool permitido, CancellationToken cancellationToken = default);
        Task EliminarPermisoExcepcionAsync(string rol, string seccion, CancellationToken cancellationToken = default);

        // ── Ventas: inserción y datos fiscales ────────────────────────────────
        Task<long> InsertVentaConDatosFiscalesAsync(string metodoPago, decimal descuento, decimal totalFinal, string numeroInterno, string formatoTicket, int? tipoComprobanteAfip, int? puntoVentaAfip, long? numeroComprobanteAfip, long? cae, string? caeVto, int? tipoDocReceptor, long? nroDocReceptor, string? razonSocialReceptor, string? condIvaReceptor, string? domicilioReceptor, decimal? totalNetoGravado, decimal? totalIva, string monedaId, decimal MonedaCotizacion, decimal montoPagado, decimal vuelto, decimal saldoFavor, string? emisorRazonSocial, string? emisorDomicilio, string? emisorCondicionIva, string? emisorBusinessName, string? emisorBusinessAddress, string? emisorIngresosBrutos, string? emisorProvincia, string? emisorCuit, string? emisorInicioActividades, int? vendedorId = null, CancellationToken cancellationToken = default, int listaPrecioId = 1, bool esPresupuesto = false, int? clienteId = null, long? cajaSesionId = null, string? offlineSyncId = null, IReadOnlyList<VentaItemInsertRequest>? inlineItems = null, string? observaciones = null, Action<string>? onNumeroInternoChanged = null, bool skipStockAlReplay = false, long? remitoOrigenId = null, AfipFacturaRequest? afipRequest = null, string? pointOperationId = null, string? pointDraftHashEconomico = null);
        /// <summary>
        /// Here items is a required positional parameter, not the optional inlineItems of the
        /// member above. The rate is spelled monedaCotizacion here and MonedaCotizacion above, so
        /// named arguments must match each spelling exactly.
        /// </summary>
        Task<long> InsertVentaConItemsAsync(string metodoPago, decimal descuento, decimal totalFinal, string numeroInterno, string formatoTicket, int? tipoComprobanteAfip, int? puntoVentaAfip, long? numeroComprobanteAfip, long? cae, string? caeVto, int? tipoDocReceptor, long? nroDocReceptor, string? razonSocialReceptor, string? condIvaReceptor, string? domicilioReceptor, decimal? totalNetoGravado, decimal? totalIva, string monedaId, decimal monedaCotizacion, decimal montoPagado, decimal vuelto, decimal saldoFavor, string? emisorRazonSocial, string? emisorDomicilio, string? emisorCondicionIva, string? emisorBusinessName, string? emisorBusinessAddress, string? emisorIngresosBrutos, string? emisorProvincia, string? emisorCuit, string? emisorInicioActividades, IReadOnlyList<VentaItemInsertRequest> items, int? vendedorId = null, CancellationToken cancellationToken = default, int listaPrecioId = 1, bool esPresupuesto = false, int? clienteId = null, long? cajaSesionId = null, string? offlineSyncId = null, Action<string>? onNumeroInternoChanged = null, bool skipStockAlReplay = false, string? pointOperationId = null, string? pointDraftHashEconomico = null);
        /// <summary>
        /// Keyed by voucher type, point of sale and number, the same triple used by
        /// GetComprobantesImportesAsync. The result is long?.
        /// </summary>
        Task<long?> GetVentaIdPorAfipAsync(int tipoComprobanteAfip, int puntoVentaAfip, long numeroComprobanteAfip, CancellationToken cancellationToken = default);
        /// <summary>
        /// After the token, this member takes clienteId and then listaPrecioId, while the insert
        /// members take listaPrecioId, esPresupuesto and then clienteId. A positional 1 meant for
        /// listaPrecioId would silently bind to clienteId here, so pass these arguments by name.
        /// </summary>
        Task UpdateVentaConDatosFiscalesAsync(long ventaId, DateTime fechaHora, string metodoPago, decimal descuento, decimal totalFinal, string numeroInterno, string formatoTicket, int? tipoComprobanteAfip, int? puntoVentaAfip, long? numeroComprobanteAfip, long? cae, string? caeVto,       int? tipoDocReceptor, long? nroDocReceptor, string? razonSocialReceptor, string? condIvaReceptor, string? domicilioReceptor, decimal? totalNetoGravado, decimal? totalIva, string monedaId, decimal monedaCotizacion, decimal montoPagado, decimal vuelto, decimal saldoFavor, string? emisorRazonSocial, string? emisorDomicilio, string? emisorCondicionIva, string? emisorBusinessName, string? emisorBusinessAddress, string? emisorIngresosBrutos, string? emisorProvincia, string? emisorCuit, string? emisorInicioActividades, int? vendedorId = null, CancellationToken cancellationToken = default, int? clienteId = null, int listaPrecioId = 1, long? cajaSesionId = null);
        Task<bool> VentaTieneItemsAsync(long ventaId, CancellationToken cancellationToken = default);
        Task InsertFacturaAfipAsync(FacturaAfip facturaAfip, CancellationToken cancellationToken = default);

        // ── Notas de crédito / débito AFIP ────────────────────────────────────
        Task<long> SaveNotaAfipAsync(NotaAfip nota, IEnumerable<NotaComprobanteAsociado>? comprobantes = null, IEnumerable<NotaItemDetalle>? items = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// SaveNotaAfipAsync above takes comprobantes and items as optional sequences.
        /// GetNotaComprobantesAsociadosAsync and GetNotaItemsByNotaIdAsync read them back by note
        /// id.
        /// </summary>
        Task<NotaAfip?> GetNotaAfipByIdAsync(long notaId, CancellationToken cancellationToken = default);
        Task<Cliente?> GetClienteCuentaCorrientePorNotaAsync(long notaId, CancellationToken cancellationToken = default);
        Task<List<NotaAfip>> GetNotasAfipPorVentaAsync(long ventaId, CancellationToken cancellationToken = default);
        Task<List<NotaItemDetalle>> GetNotaItemsByNotaIdAsync(long notaId, CancellationToken cancellationToken = default);
        Task<NotaPdfSnapshot?> GetNotaSnapshotAsync(long notaId, CancellationToken cancellationToken = default);
        /// <summary>
        /// The save and the get exchange a NotaPdfSnapshot keyed by note id, and the getter returns
        /// it nullable.
        /// </summary>
        Task SaveNotaSnapshotAsync(long notaId, NotaPdfSnapshot snapshot, CancellationToken cancellationToken = default);
        /// <summary>
        /// Every filter is optional. estados is a read-only collection of strings, and tipoNota is
        /// the nullable AfipNotaTipo.
        /// </summary>
        Task<List<NotaAfipResumen>> GetNotasAfipAsync(
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            AfipNotaTipo? tipoNota = null,
            IReadOnlyCollection<string>? estados = null,
            string? textoLibre = null,
            long? ventaId = null,
            CancellationToken cancellationToken = default);
        Task<ListPage<NotaAfipResumen>> GetNotasPageAsync(NotasPageRequest request, CancellationToken cancellationToken = default);
        Task<List<NotaAfip>> GetNotasCreditoDisponiblesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Links a note to a sale by two long ids. GetNotasCreditoDisponiblesAsync above takes no
        /// filter.
        /// </summary>
        Task MarcarNotaComoConsumidaAsync(long notaId, long ventaId, CancellationToken cancellationToken = default);
        /// <summary>
        /// ValueTuple keys compare by component values, not by element names, so a key built in the
        /// same (tipo, punto de venta, numero) order finds the entry. The same values in a
        /// different order do not.
        /// </summary>
        Task<Dictionary<(int Tipo, int PuntoVenta, long Numero), ComprobanteImporteInfo>> GetComprobantesImportesAsync(IEnumerable<(int Tipo, int PuntoVenta, long Numero)> comprobantes, CancellationToken cancellationToken = default);
        Task<List<NotaComprobanteAsociado>> GetNotaComprobantesAsociadosAsync(long notaId, CancellationToken cancellationToken = default);
        Task<NotasCajaResumen> GetNotasResumenCajaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default);

        // ── Caja / sesiones de caja ──────────────────────────────────────────
        Task<CajaSesion?> GetCajaSesionActivaAsync(int usuarioId, int? sucursalId = null, string? terminalId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a long, the type that CerrarCajaSesionAsync, GetCajaMovimientosAsync and the
        /// report members take as the session id.
        /// </summary>
        Task<long> AbrirCajaSesionAsync(CajaSesion sesion, CancellationToken cancellationToken = default);
        /// <summary>
        /// montoContadoCierre is required, and observacionCierre is nullable.
        /// </summary>
        Task CerrarCajaSesionAsync(long sesionId, decimal montoContadoCierre, string? observacionCierre, CancellationToken cancellationToken = default);
        Task<List<CajaSesion>> GetCajaSesionesAsync(DateTime? fechaDesde = null, DateTime? fechaHasta = null, int? usuarioId = null, int? sucursalId = null, string? terminalId = null, string? estado = null, CancellationToken cancellationToken = default);
        Task<List<CajaCategoria>> GetCajaCategoriasAsync(string? tipoMovimiento = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// items is optional. Both this save and AnularCajaMovimientoAsync return a long.
        /// </summary>
        Task<long> SaveCajaMovimientoAsync(CajaMovimiento movimiento, IEnumerable<CajaMovimientoItem>? items = null, CancellationToken cancellationToken = default);
        Task<long> AnularCajaMovimientoAsync(long movimientoId, CancellationToken cancellationToken = default);
        Task<List<CajaMovimiento>> GetCajaMovimientosAsync(long cajaSesionId, CancellationToken cancellationToken = default);
        Task<int> GetCajaMovimientosCountAsync(long cajaSesionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the CajaSesion object rather than an id. GetCajaSesionActivaAsync returns
        /// CajaSesion?, so null-check its result before passing it here.
        /// </summary>
        Task<CajaSesionResumenActivo> GetResumenCajaSesionActivaAsync(CajaSesion sesion, CancellationToken cancellationToken = default);
        // Reporte unificado de caja: desglose por medio de cobro/vuelto, impuestos e internos
        Task<ReporteCajaDto> GetReporteCajaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, long? cajaSesionId = null, int? sucursalId = null, CancellationToken cancellationToken = default, bool incluirDetalleProductos = true);

        // ── Cola AFIP ─────────────────────────────────────────────────────────
        Task UpdateVentaAfipDataAsync(long ventaId, int tipoComprobanteAfip, int puntoVentaAfip, long numeroComprobanteAfip, long? cae, string? caeVto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same AfipFacturaRequest type that InsertVentaConDatosFiscalesAsync accepts as
        /// afipRequest.
        /// </summary>
        Task EnqueueAfipRequestAsync(long ventaId, AfipFacturaRequest req, CancellationToken cancellationToken = default);
        Task<List<AfipPendiente>> GetAfipPendientesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns AfipPendiente?, which may be null.
        /// </summary>
        Task<AfipPendiente?> GetAfipPendienteByIdAsync(long id, CancellationToken cancellationToken = default);
        Task UpdateAfipPendienteAsync(AfipPendiente item, CancellationToken cancellationToken = default);
        /// <summary>
        /// This overload takes an expected and an updated AfipPendiente and returns a bool, while
        /// the one-argument overload above returns nothing. The compiler picks between them by
        /// argument count.
        /// </summary>
        Task<bool> UpdateAfipPendienteAsync(AfipPendiente expected, AfipPendiente updated, CancellationToken cancellationToken = default);
        Task<List<AfipPendiente>> GetAfipErroresAsync(CancellationToken cancellationToken = default);
        Task DeleteAfipPendienteAsync(long id, CancellationToken cancellationToken = default);
        /// <summary>
        /// The two TryLock overloads differ by arguments. One takes an id with an optional force
        /// flag, the other takes the expected row plus a new request JSON string, and both return a
        /// bool.
        /// </summary>
        Task<bool> TryLockAfipPendienteAsync(long id, bool force = false, CancellationToken cancellationToken = default);
        Task<bool> TryLockAfipPendienteAsync(AfipPendiente expected, string newRequestJson, CancellationToken cancellationToken = default);
        // Reloj del servidor para operaciones diferidas de AFIP.
        Task<DateTime> GetDatabaseUtcNowAsync(CancellationToken cancellationToken = default);

        // ── Reimpresión ───────────────────────────────────────────────────────
        Task<List<VentaItem>> GetVentaItemsByVentaIdAsync(long ventaId, CancellationToken ct = default);
        /// <summary>
        /// Returns the header alone as Venta?, while GetVentaCompletaAsync returns the header and
        /// its items together.
        /// </summary>
        Task<Venta?> GetVentaCabeceraAsync(long ventaId, CancellationToken ct = default);

        // ── Historial de ventas ───────────────────────────────────────────────
        Task<IEnumerable<HistorialVentaDto>> GetHistorialVentasAsync(DateTime desde, DateTime hasta, CancellationToken cancellationToken = default);
        /// <summary>
        /// limit and usuario are both required, and usuario is a string.
        /// </summary>
        Task<IEnumerable<HistorialVentaDto>> GetHistorialPreviewAsync(DateTime desde, DateTime hasta, int limit, string usuario, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a HistorialReadSnapshot and accepts one back through snapshot. sources defaults
        /// to HistorialSources.Todas.
        /// </summary>
        Task<HistorialReadSnapshot> VisitHistorialAsync(DateTime desde, DateTime hasta, Action<HistorialVentaDto, HistorialImportesResumen> visitor, HistorialReadSnapshot? snapshot = null, HistorialSources sources = HistorialSources.Todas, CancellationToken cancellationToken = default);

        // ── Factura AFIP por venta ────────────────────────────────────────────
        Task<FacturaAfip?> GetFacturaAfipByVentaIdAsync(long ventaId, CancellationToken cancellationToken = default);

        // ── Códigos de recuperación local ─────────────────────────────────────
        Task<bool> TieneCodigosRecuperacionSinUsarAsync(int userId, CancellationToken ct = default);
        /// <summary>
        /// Returns the unused codes as a list, while TieneCodigosRecuperacionSinUsarAsync above
        /// answers only with a bool.
        /// </summary>
        Task<List<CodigoRecuperacion>> ObtenerCodigosRecuperacionSinUsarAsync(int userId, CancellationToken ct = default);
        /// <summary>
        /// Insertar and Reemplazar take codeHashes, while Verificar and Consumir take code, so
        /// callers store one form and check with the other.
        /// </summary>
        Task InsertarCodigosRecuperacionAsync(int userId, IEnumerable<string> codeHashes, CancellationToken ct = default);
        Task<bool> VerificarCodigoRecuperacionAsync(int userId, string code, CancellationToken ct = default);
        Task ReemplazarCodigosRecuperacionAsync(int userId, IEnumerable<string> codeHashes, CancellationToken ct = default);
        /// <summary>
        /// Returns CodigoRecuperacionConsumido?, the type that DevolverCodigoRecuperacionAsync
        /// takes back, so a null result has to be checked before it is passed on.
        /// </summary>
        Task<CodigoRecuperacionConsumido?> ConsumirCodigoRecuperacionAsync(int userId, string code, CancellationToken ct = default);
        Task<bool> DevolverCodigoRecuperacionAsync(CodigoRecuperacionConsumido consumido, CancellationToken ct = default);
        /// <summary>
        /// Works on an int codeId rather than a user id and a code.
        /// </summary>
        Task<bool> MarcarCodigoRecuperacionUsadoAsync(int codeId, CancellationToken ct = default);

        // ── Recuperación de contraseña por email ──────────────────────────────
        Task EnsureRecuperacionEmailTableAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns RecuperacionEmailInfo?, which may be null. From here down the token is named ct,
        /// so named calls must use that spelling.
        /// </summary>
        Task<RecuperacionEmailInfo?> ObtenerRecuperacionEmailAsync(CancellationToken ct = default);
        /// <summary>
        /// The OTP is passed as a hash with an expiry named expiraUtc, so build that value from a
        /// UTC time.
        /// </summary>
        Task GuardarOtpRecuperacionEmailAsync(string email, string otpHash, DateTime expiraUtc, bool crearSiNoExiste, CancellationToken ct = default);
        Task<bool> VerificarOtpRecuperacionEmailAsync(string otp, CancellationToken ct = default);
        /// <summary>
        /// The pending save and ConfirmarEmailRecuperacionAsync both take emailNuevo. The verify
        /// and confirm members take the plain otp, not its hash.
        /// </summary>
        Task GuardarOtpEmailPendienteAsync(string emailNuevo, string otpHash, DateTime expiraUtc, CancellationToken ct = default);
        Task<bool> ConfirmarEmailRecuperacionAsync(string otp, string emailNuevo, CancellationToken ct = default);
        Task MarcarEmailVerificadoAsync(CancellationToken ct = default);

        // Compatibilidad histórica.
        Task EnsureUsuariosTableAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// These two members take no CancellationToken, so a slow call cannot be cancelled through
        /// them.
        /// </summary>
        Task<IEnumerable<VentaItem>> GetVentasPorProductoAsync(int productoId, DateTime desde, DateTime hasta);
        Task<IEnumerable<VentaItem>> GetVentasPorProductosAsync(IReadOnlyCollection<int> productoIds, DateTime desde, DateTime hasta);
        /// <summary>
        /// The returned List&lt;int&gt; is an IReadOnlyCollection&lt;int&gt;, so it can be passed
        /// straight to ActualizarPrecioVentaMismoProductoAsync.
        /// </summary>
        Task<List<int>> GetProductoIdsMismoProductoAsync(int productoId, CancellationToken cancellationToken = default);
        Task<List<int>> ActualizarPrecioVentaMismoProductoAsync(IReadOnlyCollection<int> productoIds, int listaId, decimal precio, CancellationToken cancellationToken = default);
        Task<ProductoExistenteLote> BuscarProductoExistentePorCodigoAsync(string? codigoBarra, string? talle, string? color, CancellationToken cancellationToken = default);
        /// <summary>
        /// precios is optional and nullable, and the outcome comes back as a SumarStockResultado.
        /// </summary>
        Task<SumarStockResultado> SumarStockAProductoExistenteAsync(int productoId, decimal cantidad, SumarStockPrecios? precios = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The token is named ct and there is no limit, while SearchProductosParaDesperdicioAsync
        /// below caps results at 80 by default.
        /// </summary>
        Task<IEnumerable<Producto>> SearchProductosAsync(string query, CancellationToken ct = default);
        /// <summary>
        /// Busca los productos para cargar stock de desperdicio, horneada o merma.
        /// </summary>
        Task<List<Producto>> SearchProductosParaDesperdicioAsync(string query, bool mostrarVariantes = true, int limit = 80, CancellationToken cancellationToken = default);

        // ── Nota de remisión (remitos) ────────────────────────────────────────
        Task<long> InsertRemitoAsync(Remito remito, CancellationToken ct = default);
        /// <summary>
        /// InsertRemitoAsync returns the long id that GetRemitoAsync and the other remito members
        /// take.
        /// </summary>
        Task<Remito?> GetRemitoAsync(long remitoId, CancellationToken ct = default);
        Task<List<Remito>> GetRemitosAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);
        Task<List<Remito>> GetRemitosByVentaOrigenIdAsync(long ventaOrigenId, CancellationToken ct = default);
        Task<Dictionary<long, decimal>> GetCantidadesRemitidasAsync(long ventaOrigenId, CancellationToken ct = default);
        /// <summary>
        /// usuarioId is nullable, motivo is required, and the result is a bool.
        /// </summary>
        Task<bool> AnularRemitoAsync(long remitoId, int? usuarioId, string motivo, CancellationToken ct = default);
        /// <summary>
        /// Records the remito-to-sale link from the remito side as ventaDestinoId.
        /// InsertVentaConDatosFiscalesAsync takes the same link from the sale side as
        /// remitoOrigenId.
        /// </summary>
        Task MarcarRemitoConvertidoAsync(long remitoId, long ventaDestinoId, CancellationToken ct = default);
        /// <summary>
        /// Records on the client's current account the charge of a remito converted into a sale
        /// and the payment that settled it, once per operationId.
        /// </summary>
        Task FinalizarRemitoCuentaCorrienteAsync(int clienteId, long remitoId, decimal total, string tipoComprobante, string numeroComprobante, string metodoPago, string operationId, CancellationToken cancellationToken = default);
        /// <summary>
        /// revertir is a required bool. usuarioId and motivo follow the token and default to null.
        /// </summary>
        Task ApplyRemitoStockOnceAsync(long remitoId, string syncId, bool revertir, CancellationToken ct = default, int? usuarioId = null, string? motivo = null);

        // ── Ganancia / ajustes de negocio ─────────────────────────────────────
        Task<GananciaAjustes> GetGananciaAjustesAsync(CancellationToken cancellationToken = default);
        Task SaveGananciaAjustesAsync(GananciaAjustes ajustes, string usuario, CancellationToken cancellationToken = default);
        /// <summary>
        /// The report and the detail take the same GananciaConsulta, so one query object serves
        /// both.
        /// </summary>
        Task<GananciaReporte> GetGananciaReporteAsync(GananciaConsulta consulta, CancellationToken cancellationToken = default);
        Task<GananciaDetalle> GetGananciaDetalleAsync(GananciaConsulta consulta, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns string?, which may be null. Values travel as strings, so callers parse any
        /// number themselves.
        /// </summary>
        Task<string?> GetAjusteNegocioAsync(string clave, CancellationToken cancellationToken = default);
        Task SaveAjusteNegocioAsync(string clave, string valor, string usuario, CancellationToken cancellationToken = default);

        // ── Productos con variantes (parity rules) ────────────────────────────

        /// <summary>
        /// Reserva las variantes TOTALES ofrecidas en el carrito. Cada item recibe su
        /// marca exacta en la misma transacción; los ausentes quedan en 0. La operación
        /// exige la revisión esperada, por lo que cambios simultáneos no pueden pisarse.
        /// </summary>
        Task<Dictionary<int, decimal>> SetCartStockTargetsAsync(
            string cartId,
            long revision,
            Dictionary<int, decimal> targets,
            CancellationToken cancellationToken = default)
            => Task.FromException<Dictionary<int, decimal>>(
                new NotSupportedException("Este proveedor no admite reservas identificadas."));

        /// <summary>
        /// The cart's stored reservation receipt; null when the cart has none.
        /// </summary>
        DatabaseHelper.CartStockReceipt? GetPersistedCartStockReceipt(string cartId);

        /// <summary>
        /// Gives back the stock of a cart reservation whose release was already confirmed
        /// elsewhere, when the stored receipt is exactly the expected one.
        /// </summary>
        Task<DatabaseHelper.CartReleaseResult> ReleaseConfirmedCartStockAsync(
            string cartId,
            DatabaseHelper.CartStockReceipt expected,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes each new stock only where the row still holds the value it was read with and no
        /// outbox work is pending for it; nothing is written when the pending outbox counts differ
        /// from the expected ones.
        /// </summary>
        Task<DatabaseHelper.MirrorStockApplyResult> UpdateMirrorStockIfLocalValueUnchangedAsync(
            IReadOnlyList<(int Id, decimal Qty, decimal Before)> changes,
            int expectedUnknownProductOutboxRows,
            int expectedPendingOutboxRows,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Crea, actualiza y suma stock para varias filas como una unidad atómica. La
        /// confirmación de factura produce el replay completo o la reversión completa.
        /// </summary>
        Task<IReadOnlyList<int>> SaveProductosConStockAsync(
            IReadOnlyList<ProductoConStockLinea> lineas,
            CancellationToken cancellationToken = default)
            => Task.FromException<IReadOnlyList<int>>(
                new NotSupportedException("Este proveedor no admite confirmar una factura en una sola transacción."));

        /// <summary>
        /// Crea, actualiza o inactiva varios artículos/colores/talles bajo una única copia
        /// del artículo guardada atómicamente, o revierte todos los cambios si algún paso falla.
        /// </summary>
        Task<ProductoFamiliaSaveResult> SaveProductoFamiliaAsync(
            ProductoFamiliaSaveRequest request,
            CancellationToken cancellationToken = default)
            => Task.FromException<ProductoFamiliaSaveResult>(
                new NotSupportedException("Este proveedor no admite guardar una familia de variantes."));

        /// <summary>False when the helper has no database behind it.</summary>
        bool IsValid { get; }
        /// <summary>
        /// The sale recorded by a checkout operation: the operation's stock record first, then the
        /// sale whose OfflineSyncId is the operation id; null when none was recorded.
        /// </summary>
        Task<long?> GetVentaIdPorOperacionAsync(string operationId, CancellationToken cancellationToken = default);
        /// <summary>OfflineSyncId of a Ventas or Remitos row; null for a null id or a row without one.</summary>
        Task<string?> GetOfflineSyncIdAsync(string table, long? id, CancellationToken cancellationToken = default);
        /// <summary>Local id of the Ventas or Remitos row with that OfflineSyncId; null when none.</summary>
        Task<long?> GetEntityIdByOfflineSyncIdAsync(string table, string offlineSyncId, CancellationToken cancellationToken = default);
    }
}
