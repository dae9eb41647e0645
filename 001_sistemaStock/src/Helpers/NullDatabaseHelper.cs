/*
 * Stands in for the database layer behind IDatabaseHelper without touching any storage. Reads
 * return empty collections, null, zero, false or default values, and writes return already
 * completed tasks that record nothing, so a save followed by a read never shows the saved data.
 * GetConnection, GetSqliteConnection and CreateCommand raise OnConnectionError with a
 * NotSupportedException and then throw it, and ChangeBusinessCountryAsync returns a faulted task
 * instead. A few virtual members build their result from other members of this class: the history
 * preview from GetHistorialVentasAsync, daily sales from GetVentasAnalyticsRowsAsync, and client
 * search and count from GetAllClientesAsync. They apply their filters, ordering and limits to
 * whatever those sources return. The only state kept between calls is the counter behind
 * GetNextNumeroInternoAsync, and IsValid reports false so callers can tell this helper from one
 * backed by a database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    // Null-object implementation of IDatabaseHelper.
    internal class NullDatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Counts calls to GetNextNumeroInternoAsync and is the only field the class changes. It
        /// starts at zero, so the first number is built from 1. The counter belongs to one
        /// instance, so two instances each start again from 1 and hand out the same numbers.
        /// </summary>
        private int _ticketSeq;

        /// <summary>
        /// Completes at once without calling visitor, so a caller that sums rows inside the visitor
        /// keeps its starting totals. The date range, vendedorId and token are ignored. It is
        /// virtual, like the other Visit methods, so a subclass can push rows to the visitor.
        /// </summary>
        public virtual System.Threading.Tasks.Task VisitVentasAnalyticsAsync(
            System.DateTime desde,
            System.DateTime hasta,
            System.Action<sistemaStock.Models.VentaAnalyticsRow> visitor,
            int? vendedorId = null,
            System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// visitor is never invoked, so a caller collecting clients through it ends with an empty
        /// collection.
        /// </summary>
        public virtual System.Threading.Tasks.Task VisitInicioClientesAsync(
            System.Action<Models.Cliente> visitor,
            System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No caja movements exist for any sesionId, so the visitor is not called and the returned
        /// task is already complete.
        /// </summary>
        public virtual System.Threading.Tasks.Task VisitInicioCajaAsync(
            long sesionId,
            System.Action<Models.CajaMovimiento> visitor,
            System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// threshold and includeCodigoGroupMembers are ignored; no product is passed to visitor,
        /// whatever threshold is given.
        /// </summary>
        public virtual System.Threading.Tasks.Task VisitProductosBajoStockAsync(
            int threshold,
            bool includeCodigoGroupMembers,
            System.Action<Models.Producto> visitor,
            System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Only GetConnection, GetSqliteConnection and CreateCommand raise this event, each with
        /// the same exception object it throws right after. If a handler throws, that exception
        /// escapes in place of the NotSupportedException and the throw statement is never reached.
        /// </summary>
        public event System.Action<System.Exception>? OnConnectionError;

        /// <summary>
        /// There is no connection string, so this returns an empty string instead of throwing like
        /// the connection getters below.
        /// </summary>
        public string GetConnectionString() => "";

        /// <summary>
        /// Throws during the call itself rather than returning anything, so a caller must wrap this
        /// call in try/catch; the failure cannot be deferred to later use of a connection.
        /// </summary>
        public System.Data.Common.DbConnection GetConnection()
        {
            // The exception is created before notifying listeners, so the event handlers and the
            // caller see one and the same instance.
            var ex = new System.NotSupportedException(
                "NullDatabaseHelper does not provide a database connection.");
            // When no handler is attached, the null-conditional invoke does nothing; the throw on
            // the next line happens in both cases.
            OnConnectionError?.Invoke(ex);
            // Rethrowing the already built instance keeps it identical to the one handed to
            // listeners.
            throw ex;
        }

        /// <summary>
        /// Same steps as GetConnection for the SQLite-typed accessor: build the exception, notify
        /// listeners, throw synchronously. The message names SQLite so handlers can tell which
        /// accessor failed.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection GetSqliteConnection()
        {
            // Message differs from the one in GetConnection only in naming the SQLite connection.
            var ex = new System.NotSupportedException(
                "NullDatabaseHelper does not provide a SQLite connection.");
            // Listeners are notified before the throw, in the same order as GetConnection.
            OnConnectionError?.Invoke(ex);
            throw ex;
        }

        /// <summary>
        /// Same rule as GetSqliteConnection: there is no connection to build a command on.
        /// </summary>
        public System.Data.SQLite.SQLiteCommand CreateCommand(string sql)
        {
            // Reuses the SQLite message from GetSqliteConnection, so listeners cannot tell from
            // the text alone whether a connection or a command was requested; sql is never read.
            var ex = new System.NotSupportedException(
                "NullDatabaseHelper does not provide a SQLite connection.");
            // Notify first, then throw, in the same order as the two accessors above.
            OnConnectionError?.Invoke(ex);
            throw ex;
        }

        /// <summary>
        /// Completes at once; nothing is created, so queries made after setup still return empty
        /// results.
        /// </summary>
        public System.Threading.Tasks.Task EnsureDatabaseSetupAsync(
            System.Threading.CancellationToken ct = default) => System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// There is no setup state to clear, so EnsureDatabaseSetupAsync stays a no-op after this
        /// call as before it.
        /// </summary>
        public void ResetSetupState() { }
        /// <summary>
        /// No users table is created; GetUserByUsernameAsync keeps returning null afterwards.
        /// </summary>
        public System.Threading.Tasks.Task EnsureUsuariosTableAsync(
            System.Threading.CancellationToken ct = default) => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// sql and p are ignored and the returned task is already complete, so awaiting it
        /// continues without waiting; no statement runs and no row changes.
        /// </summary>
        public System.Threading.Tasks.Task ExecuteAsync(
            string sql,
            object? p = null,
            System.Threading.CancellationToken ct = default,
            string operationName = "") => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Yields default(T): 0 for numeric types, false for bool, and null for reference and
        /// nullable types. A caller that reads a count or a new id through this gets 0.
        /// </summary>
        public System.Threading.Tasks.Task<T?> ExecuteScalarAsync<T>(
            string sql,
            object? p = null,
            System.Threading.CancellationToken ct = default,
            string operationName = "") =>
            System.Threading.Tasks.Task.FromResult<T?>(default);

        /// <summary>
        /// Each call builds a new empty list, so a caller may add to the result without affecting
        /// what later calls return.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<T>> QueryAsync<T>(
            string sql,
            object? p = null,
            System.Threading.CancellationToken ct = default,
            string operationName = "") =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<T>());

        /// <summary>
        /// Behaves like QueryAsync: sql and p are ignored and a new empty list is returned each
        /// time.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<T>> QueryReadAsync<T>(
            string sql,
            object? p = null,
            System.Threading.CancellationToken ct = default,
            string operationName = "") =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<T>());

        /// <summary>
        /// action is never invoked, so none of the work the caller placed inside it runs and no
        /// connection or transaction is opened; the result is default(T), which is null for
        /// reference types and 0 for numbers.
        /// </summary>
        public System.Threading.Tasks.Task<T?> RunInTransactionAsync<T>(
            System.Func<System.Data.Common.DbConnection,
            System.Data.Common.DbTransaction,
            System.Threading.Tasks.Task<T?>> action,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<T?>(default);

        /// <summary>
        /// Returns null for every userId and gridKey. Since SaveGridLayoutPayloadAsync stores
        /// nothing, a save followed by a get still returns null.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetGridLayoutPayloadAsync(
            int userId,
            string gridKey,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// payloadJson is discarded; the task completes at once.
        /// </summary>
        public System.Threading.Tasks.Task SaveGridLayoutPayloadAsync(
            int userId,
            string gridKey,
            string payloadJson,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Nothing is stored, so there is nothing to delete for any user or grid key.
        /// </summary>
        public System.Threading.Tasks.Task DeleteGridLayoutAsync(
            int userId,
            string gridKey,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// permisos is never enumerated, so a lazily built sequence passed here never runs its
        /// query or projection.
        /// </summary>
        public System.Threading.Tasks.Task SavePermisosExcepcionesBatchAsync(
            string rol,
            System.Collections.Generic.IEnumerable<(string Seccion, bool Permitido)> permisos,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The device name and version are dropped, so GetDeviceVersionsAsync never reports them.
        /// </summary>
        public System.Threading.Tasks.Task RecordDeviceVersionAsync(
            string deviceName,
            string version,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Always an empty list, as RecordDeviceVersionAsync keeps nothing.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<DeviceVersionInfo>> GetDeviceVersionsAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<DeviceVersionInfo>());

        /// <summary>
        /// Returns null, meaning no version floor is known.
        /// </summary>
        public System.Threading.Tasks.Task<DatabaseVersionFloorInfo?> GetDatabaseVersionFloorAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<DatabaseVersionFloorInfo?>(null);

        /// <summary>
        /// Nothing is recorded and no floor is promoted; the result is null whether or not
        /// requiredVersionOverride is given.
        /// </summary>
        public System.Threading.Tasks.Task<DatabaseVersionFloorInfo?> UpdateDeviceVersionAndPromoteFloorAsync(
            string deviceName,
            string version,
            System.Threading.CancellationToken ct = default,
            string? requiredVersionOverride = null) =>
            System.Threading.Tasks.Task.FromResult<DatabaseVersionFloorInfo?>(null);

        /// <summary>
        /// No regional profile exists, so the caller receives null.
        /// </summary>
        public System.Threading.Tasks.Task<Models.BusinessRegionalProfile?> GetBusinessRegionalProfileAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.BusinessRegionalProfile?>(null);

        /// <summary>
        /// Reports failure by returning false for any countryCode; nothing is saved.
        /// </summary>
        public System.Threading.Tasks.Task<bool> SaveBusinessRegionalProfileAsync(
            string countryCode,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Unlike the other writes this fails, but through Task.FromException: the call returns
        /// normally and the NotSupportedException surfaces only when the task is awaited.
        /// GetConnection, by contrast, throws during the call itself.
        /// </summary>
        public System.Threading.Tasks.Task ChangeBusinessCountryAsync(
            string countryCode,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromException(new System.NotSupportedException(
                "NullDatabaseHelper no administra el país del negocio."));

        /// <summary>
        /// Returns null rather than an empty list, so callers that check for null see a value
        /// distinct from an empty list of blockers.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>?> TryGetBusinessCountryChangeBlockersAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<string>?>(null);

        /// <summary>
        /// Completes at once, so no write is ever held back by a compatibility check.
        /// </summary>
        public System.Threading.Tasks.Task EnsureCompatibilityForWriteAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Reports that nothing was normalized by returning false for any productId.
        /// </summary>
        public System.Threading.Tasks.Task<bool> NormalizeVariantFamilyForProductAsync(
            int productId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// productoIds is not enumerated and nothing is queued, whatever actionType is.
        /// </summary>
        public System.Threading.Tasks.Task QueueTiendaNubeSyncBatchAsync(
            System.Collections.Generic.IEnumerable<int> productoIds,
            string actionType,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No sync entry is queued for productoId; the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task EnsureTiendaNubeSyncQueuedAsync(
            int productoId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// Stock reads 0 for any id, existing or not.
        /// </summary>
        public System.Threading.Tasks.Task<decimal> GetStockAsync(
            int id,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0m);

        /// <summary>
        /// Returns 0 whatever the delta d is; a caller that adds 10 units and reads the new stock
        /// from the result sees 0, not 10.
        /// </summary>
        public System.Threading.Tasks.Task<decimal> UpdateStockAsync(
            int id,
            decimal d,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0m);

        /// <summary>
        /// Same as UpdateStockAsync: no stock changes and the result is 0.
        /// </summary>
        public System.Threading.Tasks.Task<decimal> UpdateStockForCartAsync(
            int id,
            decimal d,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0m);

        /// <summary>
        /// cambios is never enumerated, so no delta is applied and a lazy sequence passed here
        /// never runs.
        /// </summary>
        public System.Threading.Tasks.Task UpdateStocksAsync(
            System.Collections.Generic.IEnumerable<(int productoId, decimal delta)> cambios,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Like UpdateStocksAsync, the changes are ignored and the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task UpdateStocksForCartAsync(
            System.Collections.Generic.IEnumerable<(int productoId, decimal delta)> cambios,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false for every productoId, while GetProductoIdsMismoProductoAsync below echoes
        /// the id back.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ExisteProductoAsync(
            int productoId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Every filter, including soloConStock, soloSinCodigo and ignorarFiltroCodigo, is ignored;
        /// the result is a new empty list typed as IList.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IList<Models.Producto>>
            GetVariantesAsync(string? codigoBarra = null,
                              string? articulo = null,
                              string? marca = null,
                              string? categoria = null,
                              string? talle = null,
                              string? color = null,
                              bool soloConStock = false,
                              bool soloSinCodigo = false,
                              System.Threading.CancellationToken cancellationToken = default,
                              bool ignorarFiltroCodigo = false) =>
            System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IList<Models.Producto>>(new System.Collections.Generic.List<Models.Producto>());


        /// <summary>
        /// No shared image path is found for any barcode, talle or color; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetSharedImagePathAsync(
            string codigoBarra,
            string? talle,
            string? color,
            int excludeId,
            bool matchTalleColor,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// Like GetSharedImagePathAsync, returns null whatever the match arguments are.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetSharedImageUrlAsync(
            string codigoBarra,
            string? talle,
            string? color,
            int excludeId,
            bool matchTalleColor,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// Returns an empty row list and a total of 0m; the unnamed tuple is converted to the
        /// declared (Filas, Total) return type.
        /// </summary>
        public System.Threading.Tasks.Task<(System.Collections.Generic.List<(int Id, decimal Cantidad)> Filas, decimal Total)>
            QueryStockByArticuloAsync(
                string a,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                (new System.Collections.Generic.List<(int,decimal)>(),0m));

        /// <summary>
        /// columns, limit and offset are ignored; the result is a new empty list.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>>
            GetAllProductosAsync(string[]? columns = null,
                                 int? limit = null, int? offset = null,
                                 System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// As an async iterator with only yield break, the sequence ends before producing any
        /// product, so await foreach over it finishes at once. EnumeratorCancellation lets a token
        /// passed through WithCancellation reach ct.
        /// </summary>
        public async System.Collections.Generic.IAsyncEnumerable<Models.Producto> StreamAllProductosAsync(
            string[]? columns = null,
            int? limit = null,
            int? offset = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken ct = default)
        {
            // Ends the iteration immediately; the method has no awaits.
            yield break;
        }

        /// <summary>
        /// Same as GetAllProductosAsync, but for products with their supplier; always empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>> GetAllProductosConProveedorAsync(
            string[]? columns = null,
            int? limit = null,
            int? offset = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// Empty async stream, like StreamAllProductosAsync; the parameters are not read.
        /// </summary>
        public async System.Collections.Generic.IAsyncEnumerable<Models.Producto> StreamAllProductosConProveedorAsync(
            string[]? columns = null,
            int? limit = null,
            int? offset = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken ct = default)
        {
            // No product is yielded.
            yield break;
        }

        /// <summary>
        /// query is ignored; the result is a StockPageResult built with its parameterless
        /// constructor, so it carries that type's defaults.
        /// </summary>
        public System.Threading.Tasks.Task<Models.StockPageResult> GetStockPageAsync(
            Models.StockPageQuery query,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.StockPageResult());

        /// <summary>
        /// variantesHabilitadas does not change the result; a new StockFilterOptions is returned.
        /// </summary>
        public System.Threading.Tasks.Task<Models.StockFilterOptions> GetStockFilterOptionsAsync(
            bool variantesHabilitadas,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.StockFilterOptions());

        /// <summary>
        /// Export rows are empty for any query.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>> GetStockExportItemsAsync(
            Models.StockPageQuery query,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// productoId is not located; a new StockPageLocatorResult with default values comes back.
        /// </summary>
        public System.Threading.Tasks.Task<Models.StockPageLocatorResult> LocateStockPageAsync(
            Models.StockPageQuery query,
            int productoId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.StockPageLocatorResult());

        /// <summary>
        /// No product exists for any id, so the result is null.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Producto?> GetProductoPorIdAsync(
            int productoId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Producto?>(null);

        /// <summary>
        /// productoIds is not enumerated; the result is an empty list, not one entry per requested
        /// id.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>> GetProductosPorIdsAsync(
            System.Collections.Generic.IEnumerable<int> productoIds,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// No product is reported as out of stock.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>> GetProductosSinStockAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// The threshold t and both flags are ignored; the list is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>>
            GetProductosBajoStockAsync(int t,
                                       bool includeCodigoGroupMembers = false,
                                       System.Threading.CancellationToken ct = default,
                                       bool onlyAlertFields = false) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// No shared-barcode rows exist.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<SharedBarcodeRow>> GetSharedBarcodeRowsAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<SharedBarcodeRow>());

        /// <summary>
        /// limiteBajoCosto, which defaults to 100, is not read; the summary is a default
        /// StockReportSummary.
        /// </summary>
        public System.Threading.Tasks.Task<Models.StockReportSummary> GetStockReportSummaryAsync(
            System.Threading.CancellationToken ct = default,
            int? limiteBajoCosto = 100) =>
            System.Threading.Tasks.Task.FromResult(new Models.StockReportSummary());

        /// <summary>
        /// Unlike most reads here, this one does not return an empty list: it passes null to
        /// PrecioListaHelper.NormalizeListas and returns, as a new List, whatever that helper
        /// produces from no stored lists.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ListaPrecio>> GetListasPreciosAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(PrecioListaHelper.NormalizeListas(null).ToList());

        /// <summary>
        /// listas is not stored, so GetListasPreciosAsync keeps returning the normalized result for
        /// null input.
        /// </summary>
        public System.Threading.Tasks.Task SaveListasPreciosAsync(
            System.Collections.Generic.IEnumerable<Models.ListaPrecio> listas,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;


        /// <summary>
        /// Returns 0 as the saved product's id for both insert and update (u); the product is not
        /// written.
        /// </summary>
        public System.Threading.Tasks.Task<int> SaveProductoAsync(
            Models.Producto p,
            bool u,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// Same result as SaveProductoAsync: id 0 and no write.
        /// </summary>
        public System.Threading.Tasks.Task<int> SaveProductoForImportAsync(
            Models.Producto p,
            bool u,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// cantidadAgregar is not applied; the id returned is 0.
        /// </summary>
        public System.Threading.Tasks.Task<int> SaveProductoConStockAsync(
            Models.Producto producto,
            decimal cantidadAgregar,
            bool isUpdate,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// Returns an empty list, not one id per input line, so a caller that pairs ids with lineas
        /// by index finds no entries.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<int>> SaveProductosConStockAsync(
            System.Collections.Generic.IReadOnlyList<Models.ProductoConStockLinea> lineas,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<int>>(
                new System.Collections.Generic.List<int>());

        /// <summary>
        /// The result is built with 0 and an empty id list; the request is not read.
        /// </summary>
        public System.Threading.Tasks.Task<Models.ProductoFamiliaSaveResult> SaveProductoFamiliaAsync(
            Models.ProductoFamiliaSaveRequest request,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.ProductoFamiliaSaveResult(0, new System.Collections.Generic.List<int>()));

        /// <summary>
        /// No product is removed; the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task DeleteProductoAsync(
            int id,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Neither the product nor its variants are deleted.
        /// </summary>
        public System.Threading.Tasks.Task DeleteProductoConVariantesAsync(
            int productoId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The four group keys a, m, c and ca are ignored.
        /// </summary>
        public System.Threading.Tasks.Task DeleteProductosByGrupoAsync(
            string a,
            string m,
            string c,
            string ca,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Deletes nothing; products were never stored.
        /// </summary>
        public System.Threading.Tasks.Task DeleteAllProductosAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The sales summary is empty for any range d to h.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<VentaResumenDto>>
            GetResumenVentasAsync(System.DateTime d,System.DateTime h,
                                  System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<VentaResumenDto>());

        /// <summary>
        /// vendedorId and cajaSesionId are ignored; the result is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<VentaResumenDto>>
            GetVendidosReporteCajaAsync(System.DateTime d,System.DateTime h,int? vendedorId = null,long? cajaSesionId = null,
                                        System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<VentaResumenDto>());

        /// <summary>
        /// Total sale and total profit are both 0m for any range.
        /// </summary>
        public System.Threading.Tasks.Task<(decimal TotalVenta, decimal TotalGanancia)> GetGananciaAsync(
            System.DateTime d, System.DateTime h,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult((0m, 0m));

        /// <summary>
        /// Returns a new GananciaAjustes with its default values.
        /// </summary>
        public System.Threading.Tasks.Task<Models.GananciaAjustes> GetGananciaAjustesAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.GananciaAjustes());

        /// <summary>
        /// ajustes and usuario are discarded, so GetGananciaAjustesAsync still returns defaults
        /// afterwards.
        /// </summary>
        public System.Threading.Tasks.Task SaveGananciaAjustesAsync(
            Models.GananciaAjustes ajustes, string usuario,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No business setting exists for any clave; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetAjusteNegocioAsync(
            string clave,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// The value is not stored, so GetAjusteNegocioAsync keeps returning null for that clave.
        /// </summary>
        public System.Threading.Tasks.Task SaveAjusteNegocioAsync(
            string clave,
            string valor,
            string usuario,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Echoes part of the request: Desde and Hasta keep only their date part, so a Hasta at
        /// 18:30 becomes midnight of that day, and Agrupacion is copied unchanged. All other report
        /// fields keep their defaults. consulta is read while the result is built, so null fails
        /// during the call.
        /// </summary>
        public System.Threading.Tasks.Task<Models.GananciaReporte> GetGananciaReporteAsync(
            Models.GananciaConsulta consulta,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.GananciaReporte
            {
                Desde = consulta.Desde.Date,
                Hasta = consulta.Hasta.Date,
                Agrupacion = consulta.Agrupacion
            });

        /// <summary>
        /// Detail is a default GananciaDetalle; consulta is not read, unlike
        /// GetGananciaReporteAsync.
        /// </summary>
        public System.Threading.Tasks.Task<Models.GananciaDetalle> GetGananciaDetalleAsync(
            Models.GananciaConsulta consulta,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.GananciaDetalle());

        /// <summary>
        /// n and vendedorId are ignored; no top sellers are listed.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<VentaResumenDto>>
            GetTopVendidosAsync(System.DateTime d,System.DateTime h,int n,int? vendedorId = null,
                                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<VentaResumenDto>());

        /// <summary>
        /// Empty list of sizes regardless of n.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.TalleTotal>>
            GetTopTallesVendidosAsync(System.DateTime d, System.DateTime h, int n,
                                      System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.TalleTotal>());

        /// <summary>
        /// Empty list of colors regardless of n.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ColorTotal>>
            GetTopColoresVendidosAsync(System.DateTime d, System.DateTime h, int n,
                                       System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.ColorTotal>());

        /// <summary>
        /// No suppliers exist.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Proveedor>> GetAllProveedoresAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Proveedor>());

        /// <summary>
        /// Returns null for any supplier id.
        /// </summary>
        public System.Threading.Tasks.Task<Proveedor?> GetProveedorByIdAsync(
            int proveedorId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Proveedor?>(null);

        /// <summary>
        /// Empty list of (Articulo, Marca) pairs; the unnamed tuple list is converted to the named
        /// return type.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<(string Articulo, string? Marca)>>
            GetProductosAgotadosAgrupadosAsync(
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<(string, string?)>());

        /// <summary>
        /// The supplier is not saved, whether isUpdate is true or false.
        /// </summary>
        public System.Threading.Tasks.Task SaveProveedorAsync(
            Proveedor proveedor,
            bool isUpdate,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No supplier is removed.
        /// </summary>
        public System.Threading.Tasks.Task DeleteProveedorAsync(
            int proveedorId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns null for any name.
        /// </summary>
        public System.Threading.Tasks.Task<Proveedor?> GetProveedorPorNombreAsync(
            string nombre,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Proveedor?>(null);

        /// <summary>
        /// No products are linked to any supplier.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>>
            GetProductosPorProveedorIdAsync(
                int proveedorId,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        /// <summary>
        /// No supplier is found for any product.
        /// </summary>
        public System.Threading.Tasks.Task<Proveedor?> GetProveedorPorProductoIdAsync(
            int productoId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Proveedor?>(null);

        /// <summary>
        /// Virtual, and both SearchClientesAsync and GetClientesCountAsync call it. A subclass that
        /// overrides it to return clients therefore makes those two filter and count that data
        /// without overriding them too.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Cliente>> GetAllClientesAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Cliente>());

        /// <summary>
        /// Builds the preview from GetHistorialVentasAsync, which returns an empty sequence here,
        /// so the preview is empty unless a subclass overrides this method. The steps keep rows
        /// whose author matches usuario, sort newest first by FechaOrden, and take at most the
        /// clamped limit. The LINQ steps are deferred, so filtering runs only when the caller
        /// enumerates the result.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.HistorialVentaDto>>
            GetHistorialPreviewAsync(
                System.DateTime desde,
                System.DateTime hasta,
                int limit,
                string? usuario,
                System.Threading.CancellationToken cancellationToken = default) =>
            (await GetHistorialVentasAsync(desde, hasta, cancellationToken))
            .Where(r => usuario is null || string.Equals(r.EsNota ? r.NotaCreadaPor : r.Vendedor, usuario, System.StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.FechaOrden)
            .Take(System.Math.Clamp(limit, 1, 100));

        /// <summary>
        /// visitor is never invoked and sources is ignored. The result is the snapshot passed in,
        /// or, when that is null, a new HistorialReadSnapshot built from three zeros.
        /// </summary>
        public virtual System.Threading.Tasks.Task<Models.HistorialReadSnapshot> VisitHistorialAsync(
            System.DateTime desde,
            System.DateTime hasta,
            System.Action<Models.HistorialVentaDto, Models.HistorialImportesResumen> visitor,
            Models.HistorialReadSnapshot? snapshot = null,
            Models.HistorialSources sources = Models.HistorialSources.Todas,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(snapshot ?? new Models.HistorialReadSnapshot(0, 0, 0));

        /// <summary>
        /// Groups analytics rows into one summary per calendar day in Argentina time. With the
        /// empty source in this class the result is an empty list. Being virtual, a subclass can
        /// replace the whole computation.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<System.Collections.Generic.List<Models.VentasDiaResumen>>
            GetVentasPorDiaAsync(
                System.DateTime desde,
                System.DateTime hasta,
                int? vendedorId = null,
                System.Threading.CancellationToken cancellationToken = default)
        {
            // vendedorId is not passed to the row source; the seller filter is applied in memory
            // on the next step.
            var rows = await GetVentasAnalyticsRowsAsync(desde, hasta, cancellationToken);
            // Rows are grouped by the date of FechaHora after conversion with
            // ArgentinaTimeHelper.ToArgentinaTime. Cantidad counts the rows in a day, TotalArs
            // sums them, and Clientes counts distinct ClienteId values above zero. Example: five
            // rows on one day with ClienteId 5, 5, null, 0 and 7 give Cantidad 5 and Clientes 2,
            // because null becomes 0 through GetValueOrDefault and is dropped along with the 0.
            return rows
                .Where(r => !vendedorId.HasValue || r.VendedorId == vendedorId)
                .GroupBy(r => ArgentinaTimeHelper.ToArgentinaTime(r.FechaHora).Date)
                .Select(g => new Models.VentasDiaResumen
                {
                    Fecha = g.Key,
                    Cantidad = g.Count(),
                    TotalArs = g.Sum(r => r.TotalArs),
                    Clientes = g
                        .Where(r => r.ClienteId.GetValueOrDefault() > 0)
                        .Select(r => r.ClienteId)
                        .Distinct()
                        .Count()
                })
                .ToList();
        }

        /// <summary>
        /// Filters the full client list from GetAllClientesAsync in memory, so the result depends
        /// on whatever that virtual method returns.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Cliente>> SearchClientesAsync(
            string? search,
            int limit = 50,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Loads every client before filtering; nothing is narrowed at the source.
            var clientes = await GetAllClientesAsync(cancellationToken);
            // A null, empty or whitespace search matches every client. Otherwise Descripcion must
            // contain the text ignoring case, or NroDoc must contain it with the default ordinal
            // comparison, and a null NroDoc never matches. limit is clamped to 1..200, so 0 yields
            // at most one client and 500 at most 200.
            return clientes
                .Where(c => string.IsNullOrWhiteSpace(search) ||
                            c.Descripcion.Contains(search, System.StringComparison.OrdinalIgnoreCase) ||
                            (c.NroDoc?.Contains(search) ?? false))
                .Take(System.Math.Clamp(limit, 1, 200))
                .ToList();
        }

        /// <summary>
        /// Counts by loading the whole client list through GetAllClientesAsync and reading its
        /// Count, so the result is 0 here.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<int> GetClientesCountAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            (await GetAllClientesAsync(cancellationToken)).Count;

        /// <summary>
        /// Returns an empty first page, with TotalCount 0, snapshot 0, no filtered balance and an
        /// empty balance map. PageSize is echoed after clamping to 1..200: 0 becomes 1 and 500
        /// becomes 200.
        /// </summary>
        public virtual System.Threading.Tasks.Task<Models.ClientesPageResult> GetClientesPageAsync(
            Models.ClientesPageRequest request,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.ClientesPageResult(
                Page: new Models.ListPage<Models.Cliente>(
                    Items: System.Array.Empty<Models.Cliente>(),
                    TotalCount: 0,
                    PageNumber: 1,
                    PageSize: System.Math.Clamp(request.PageSize, 1, 200),
                    SnapshotId: 0L),
                SaldoFiltrado: 0m,
                SelectedBalances: new System.Collections.Generic.Dictionary<int, decimal>()));

        /// <summary>
        /// Returns null for any client id.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Cliente?> GetClienteByIdAsync(
            int clienteId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Cliente?>(null);

        /// <summary>
        /// No client matches any razonSocial.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Cliente?> GetClientePorRazonSocialAsync(
            string razonSocial,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Cliente?>(null);

        /// <summary>
        /// No client matches any nroDoc.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Cliente?> GetClientePorNroDocAsync(
            string nroDoc,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Cliente?>(null);

        /// <summary>
        /// The client is not saved, for inserts and updates alike.
        /// </summary>
        public System.Threading.Tasks.Task SaveClienteAsync(
            Models.Cliente cliente,
            bool isUpdate,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No client is removed.
        /// </summary>
        public System.Threading.Tasks.Task DeleteClienteAsync(
            int clienteId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Sales and profit are (0m, 0m) for any product, brand and range.
        /// </summary>
        public System.Threading.Tasks.Task<(decimal Ventas, decimal Ganancia)>
            GetGananciaProductoAsync(string a,string? m,System.DateTime d,System.DateTime h,
                                     System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult((0m,0m));

        /// <summary>
        /// Returns one (0, 0) pair per input product, keeping the count and order of productos.
        /// Example: three products yield three zero pairs. Because the method is not async, a null
        /// productos makes Select throw during the call instead of faulting the task.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<(decimal Ventas, decimal Ganancia)>>
            GetGananciasProductosAsync(
                System.Collections.Generic.IReadOnlyList<(string Nombre, string? Marca)> productos,
                System.DateTime desde,
                System.DateTime hasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                productos.Select(_ => (Ventas: 0m, Ganancia: 0m)).ToList());

        /// <summary>
        /// No movements exist for any caja session, so the count is 0.
        /// </summary>
        public System.Threading.Tasks.Task<int> GetCajaMovimientosCountAsync(long cajaSesionId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// vendedorId is ignored; the list of daily note summaries is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotasDiaResumen>>
            GetNotasPorDiaAsync(
                System.DateTime desde,
                System.DateTime hasta,
                int? vendedorId = null,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotasDiaResumen>());

        /// <summary>
        /// Returns a new VentasAnalyticsResumen with its default values.
        /// </summary>
        public System.Threading.Tasks.Task<Models.VentasAnalyticsResumen>
            GetVentasAnalyticsResumenAsync(
                System.DateTime fechaDesde,
                System.DateTime fechaHasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.VentasAnalyticsResumen());

        /// <summary>
        /// Not virtual, and GetVentasPorDiaAsync on this class reads it, so that method gets no
        /// rows to group. vendedorId is ignored.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.VentaAnalyticsRow>>
            GetVentasAnalyticsRowsAsync(
                System.DateTime fechaDesde,
                System.DateTime fechaHasta,
                System.Threading.CancellationToken cancellationToken = default,
                int? vendedorId = null) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.VentaAnalyticsRow>());

        /// <summary>
        /// No products without sales are listed.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ProductoSinVentaRow>>
            GetProductosSinVentasAsync(
                System.DateTime fechaDesde,
                System.DateTime fechaHasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.ProductoSinVentaRow>());

        /// <summary>
        /// Returns an empty first page. PageSize is raised to at least 1 by Math.Max but has no
        /// upper cap, so 0 becomes 1 while 500 stays 500; the client and note pages cap at 200.
        /// </summary>
        public virtual System.Threading.Tasks.Task<Models.ListPage<Models.ProductoSinVentaRow>>
            GetProductosSinVentasPageAsync(
                Models.ProductosSinVentasPageRequest request,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.ListPage<Models.ProductoSinVentaRow>(
                Items: Array.Empty<Models.ProductoSinVentaRow>(),
                TotalCount: 0,
                PageNumber: 1,
                PageSize: Math.Max(1, request.PageSize),
                SnapshotId: 0));

        /// <summary>
        /// Empty list of low-rotation products for any range.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ProductoRotacionRow>>
            GetProductosBajaRotacionAsync(
                System.DateTime fechaDesde,
                System.DateTime fechaHasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.ProductoRotacionRow>());

        /// <summary>
        /// Virtual, so a subclass can return net sales per product; here the list is empty.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ProductoRotacionRow>>
            GetProductosVentasNetasAsync(
                System.DateTime fechaDesde,
                System.DateTime fechaHasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.ProductoRotacionRow>());

        /// <summary>
        /// Virtual; returns an empty list of restocking data.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.List<Models.ProductoReposicionDatos>>
            GetProductosReposicionDatosAsync(
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.ProductoReposicionDatos>());

        /// <summary>
        /// umbralVentas is ignored; the report is a default RotacionReporte.
        /// </summary>
        public System.Threading.Tasks.Task<Models.RotacionReporte> GetRotacionReporteAsync(
            System.DateTime fechaDesde,
            System.DateTime fechaHasta,
            int umbralVentas,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.RotacionReporte());

        /// <summary>
        /// Both credit note totals are 0m; vendedorId is ignored.
        /// </summary>
        public System.Threading.Tasks.Task<(decimal MontoTotalArs, decimal CardMontoArs)> GetNotaCreditoTotalesAsync(
            System.DateTime fechaDesde,
            System.DateTime fechaHasta,
            System.Threading.CancellationToken cancellationToken = default,
            int? vendedorId = null) =>
            System.Threading.Tasks.Task.FromResult((0m, 0m));

        /// <summary>
        /// No sale ids exist in any range; the unnamed tuple list is converted to the named return
        /// type.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<(long Id, string FechaHora, string? NumeroInterno)>>
            GetVentasIdPorRangoAsync(
                System.DateTime d,System.DateTime h,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<(long, string, string?)>());

        /// <summary>
        /// No sale matches any numeroInterno; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<long?> GetVentaIdPorNumeroInternoAsync(
            string numeroInterno,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<long?>(null);

        /// <summary>
        /// Returns a null sale with an empty item list. The explicit cast gives the tuple's first
        /// element the type Venta?, since a bare null has no type for the tuple to take.
        /// </summary>
        public System.Threading.Tasks.Task<(Models.Venta?, System.Collections.Generic.List<Models.VentaItem>)>
            GetVentaCompletaAsync(long ventaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(((Models.Venta?)null, new System.Collections.Generic.List<Models.VentaItem>()));


        /// <summary>
        /// Returns the shared empty array, typed as a read-only list; ventaIds is not enumerated.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<(long ventaId, decimal importe, string articulo)>>
            GetVentaImportesAsync(
                System.Collections.Generic.IEnumerable<long> ventaIds,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<(long ventaId, decimal importe, string articulo)>>(
                Array.Empty<(long ventaId, decimal importe, string articulo)>());

        /// <summary>
        /// No sale or items are deleted.
        /// </summary>
        public System.Threading.Tasks.Task DeleteVentaCompletaAsync(long ventaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No note is deleted.
        /// </summary>
        public System.Threading.Tasks.Task DeleteNotaAfipAsync(long notaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The threshold u is ignored; the list is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<(string Articulo, string Marca, decimal StockActual)>>
            GetProductosConVentasBajasAsync(
                System.DateTime d,System.DateTime h,int u,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<(string,string,decimal)>());

        /// <summary>
        /// The grouping key gb is not read; the result is an empty list.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<(string Nombre, decimal Ventas, decimal Ganancia)>>
            GetGananciaAgrupadaAsync(
                System.DateTime d, System.DateTime h, string gb,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<(string, decimal, decimal)>());

        /// <summary>
        /// Counts 0 sales for any range.
        /// </summary>
        public System.Threading.Tasks.Task<int> GetVentasCountAsync(
            System.DateTime d, System.DateTime h,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// Every argument, including the defaults for listaPrecioId and sucursalId, is discarded;
        /// no item row is written.
        /// </summary>
        public System.Threading.Tasks.Task InsertVentaItemAsync(long ventaId,
            int productoId, string articulo, decimal cantidad,
            decimal precioVentaUnitario, decimal costoUnitarioAlVender,
            decimal alicuotaIvaAplicada, decimal montoIvaItem,
            bool ventaPorPeso, string unidadMedida,
            string? talle = null, string? color = null,
            string? atributo1Nombre = null, string? atributo2Nombre = null,
            string? codigoBarra = null,
            int listaPrecioId = 1, decimal? precioUnitarioVenta = null,
            int? sucursalId = null,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// items is never enumerated, so a lazy sequence passed here does not run.
        /// </summary>
        public System.Threading.Tasks.Task InsertVentaItemsBatchAsync(
            long ventaId,
            System.Collections.Generic.IEnumerable<Models.VentaItemInsertRequest> items,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// Completes at once without comparing items against anything stored.
        /// </summary>
        public System.Threading.Tasks.Task EnsureVentaItemsBatchIdempotentAsync(
            long ventaId,
            System.Collections.Generic.IReadOnlyList<Models.VentaItemInsertRequest> items,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;
        // ====== VENTAS CON STOCK ======
        public System.Threading.Tasks.Task CreateVentaStockOperationAsync(
            string operationId,
            System.Collections.Generic.IEnumerable<(int productoId, decimal cantidad)> changes,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No operation record exists, so there is nothing to mark as applied for any operationId.
        /// </summary>
        public System.Threading.Tasks.Task MarkVentaStockOperationAppliedAsync(
            string operationId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Ties nothing to ventaId. The create, mark, complete and release steps each keep no
        /// record, so calling them in any order, or for an operation never created, has no effect.
        /// </summary>
        public System.Threading.Tasks.Task CompleteVentaStockOperationAsync(
            string operationId, long ventaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Releases nothing; no stock was reserved for operationId.
        /// </summary>
        public System.Threading.Tasks.Task ReleaseVentaStockOperationAsync(
            string operationId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No pending operations exist to recover; the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task RecoverVentaStockOperationsAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns an empty string instead of null.
        /// </summary>
        public System.Threading.Tasks.Task<string> GetPointDatasetIdAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(string.Empty);

        /// <summary>
        /// Returns false: the row is reported as not inserted.
        /// </summary>
        public System.Threading.Tasks.Task<bool> TryInsertPointCheckoutAsync(
            PointCheckoutDbRow row, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No checkout is stored for any operationId; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<PointCheckoutDbRow?> GetPointCheckoutAsync(
            string operationId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<PointCheckoutDbRow?>(null);

        /// <summary>
        /// Returns false: nothing was found to delete.
        /// </summary>
        public System.Threading.Tasks.Task<bool> DeletePointCheckoutSinOrdenAsync(
            string operationId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No checkouts are pending.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<PointCheckoutDbRow>> GetPointCheckoutsPendientesAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<PointCheckoutDbRow>());

        /// <summary>
        /// No checkouts are linked to any ventaId.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<PointCheckoutDbRow>>
            GetPointCheckoutsPorVentaAsync(long ventaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<PointCheckoutDbRow>());

        /// <summary>
        /// No sale ids are found for any paymentNumber.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<long>> GetPointVentaIdsByPaymentNumberAsync(
            string paymentNumber, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<long>());

        /// <summary>
        /// Reports that no Point payments exist by returning false.
        /// </summary>
        public System.Threading.Tasks.Task<bool> HasPointCobrosAsync(System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// All state fields, including paymentNumber and authorizationCode, are discarded; no
        /// checkout row changes.
        /// </summary>
        public System.Threading.Tasks.Task UpdatePointCheckoutStateAsync(
            string operationId, string estado,
            string? orderId = null, string? paymentId = null, string? statusDetail = null,
            int? attemptSequence = null, bool? ackPending = null, string? draftHashEconomico = null,
            System.Threading.CancellationToken cancellationToken = default,
            string? paymentNumber = null, string? authorizationCode = null) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The checkout is not linked to ventaId.
        /// </summary>
        public System.Threading.Tasks.Task MarkPointCheckoutPersistedAsync(
            string operationId, long ventaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false for any operationId: no operation is ever reported as blocked.
        /// </summary>
        public System.Threading.Tasks.Task<bool> IsPointOperationBlockedAsync(
            string operationId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        // ====== REPORTES DE VENTAS ======
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.MetodoPagoTotal>> GetMetodoPagoSummaryAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.MetodoPagoTotal>());

        /// <summary>
        /// Header summary built from a count of 0 and four 0m amounts; vendedorId is ignored.
        /// </summary>
        public System.Threading.Tasks.Task<Models.VentasCabeceraSummary> GetVentasCabeceraSummaryAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.VentasCabeceraSummary(0, 0m, 0m, 0m, 0m));

        /// <summary>
        /// Cost of goods sold is 0m for any range and seller.
        /// </summary>
        public System.Threading.Tasks.Task<decimal> GetCostoMercaderiaVendidaAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0m);

        /// <summary>
        /// Tax breakdown built from two 0m amounts.
        /// </summary>
        public System.Threading.Tasks.Task<Models.ReporteCajaImpuestos> GetImpuestosDesglosadosAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.ReporteCajaImpuestos(0m, 0m));

        /// <summary>
        /// Notes summary built from four 0m amounts.
        /// </summary>
        public System.Threading.Tasks.Task<Models.NotasCajaResumen> GetNotasResumenCajaAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.NotasCajaResumen(0m, 0m, 0m, 0m));

        /// <summary>
        /// No active caja session exists for any user, branch or terminal; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<Models.CajaSesion?> GetCajaSesionActivaAsync(
            int usuarioId,
            int? sucursalId = null,
            string? terminalId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.CajaSesion?>(null);

        /// <summary>
        /// Returns 0 as the new session id; the session is not stored, so GetCajaSesionActivaAsync
        /// still returns null afterwards.
        /// </summary>
        public System.Threading.Tasks.Task<long> AbrirCajaSesionAsync(
            Models.CajaSesion sesion,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// The closing amount and remark are discarded.
        /// </summary>
        public System.Threading.Tasks.Task CerrarCajaSesionAsync(
            long sesionId,
            decimal montoContadoCierre,
            string? observacionCierre,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;



        /// <summary>
        /// Every filter is ignored; the session list is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.CajaSesion>> GetCajaSesionesAsync(
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            int? usuarioId = null,
            int? sucursalId = null,
            string? terminalId = null,
            string? estado = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.CajaSesion>());

        /// <summary>
        /// No categories exist for any tipoMovimiento.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.CajaCategoria>> GetCajaCategoriasAsync(
            string? tipoMovimiento = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.CajaCategoria>());

        /// <summary>
        /// Returns 0 as the movement id; the movement and its items are not stored.
        /// </summary>
        public System.Threading.Tasks.Task<long> SaveCajaMovimientoAsync(
            Models.CajaMovimiento movimiento,
            IEnumerable<Models.CajaMovimientoItem>? items = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Returns 0; no movement is cancelled.
        /// </summary>
        public System.Threading.Tasks.Task<long> AnularCajaMovimientoAsync(
            long movimientoId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// No movements are listed for any session.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.CajaMovimiento>> GetCajaMovimientosAsync(
            long cajaSesionId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.CajaMovimiento>());

        /// <summary>
        /// Builds a summary in which the expected cash equals the session's MontoApertura, since no
        /// movements are counted. Example: a session opened with 5000 reports CajaEsperada 5000.
        /// sesion is read during the call, so null fails before a task is returned.
        /// </summary>
        public System.Threading.Tasks.Task<Models.CajaSesionResumenActivo> GetResumenCajaSesionActivaAsync(
            Models.CajaSesion sesion,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.CajaSesionResumenActivo
            {
                CajaEsperada = sesion.MontoApertura
            });

        /// <summary>
        /// Echoes d and h into FechaDesde and FechaHasta; vendedorId, cajaSesionId, sucursalId and
        /// incluirDetalleProductos are ignored, so every other report field keeps its default.
        /// </summary>
        public System.Threading.Tasks.Task<Models.ReporteCajaDto> GetReporteCajaAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            long? cajaSesionId = null,
            int? sucursalId = null,
            System.Threading.CancellationToken ct = default,
            bool incluirDetalleProductos = true) =>
            System.Threading.Tasks.Task.FromResult(new Models.ReporteCajaDto { FechaDesde = d, FechaHasta = h });

        /// <summary>
        /// No totals per currency for any range.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.MonedaTotal>> GetTotalesPorMonedaAsync(
            System.DateTime d,
            System.DateTime h,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.MonedaTotal>());




        /// <summary>
        /// No numbers are stored, so the last internal number is null; the counter behind
        /// GetNextNumeroInternoAsync is not read here.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetUltimoNumeroInternoAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// Advances the instance counter on every call and formats it as a four-digit prefix, a
        /// dash and a five-digit suffix. sucursalId and ct are ignored, so all branches share one
        /// sequence.
        /// </summary>
        public System.Threading.Tasks.Task<string> GetNextNumeroInternoAsync(
            System.Threading.CancellationToken ct = default,
            int? sucursalId = null)
        {
            // Increments before formatting, so the first call uses 1, not 0.
            _ticketSeq++;
            // The suffix is the remainder modulo 100000, always 0 to 99999 while the counter is
            // positive. Example: 123456 gives 23456.
            int correlativo = (_ticketSeq % 100000);
            // Subtracting the remainder leaves an exact multiple of 100000, so this division drops
            // nothing. Example: (123456 - 23456) / 100000 = 1.
            int responsable = (_ticketSeq - correlativo) / 100000;
            // D4 and D5 pad with zeros: 1 formats as 0000-00001, 100000 as 0001-00000 and 123456
            // as 0001-23456.
            return System.Threading.Tasks.Task.FromResult($"{responsable:D4}-{correlativo:D5}");
        }

        // ====== USUARIOS ======
        public System.Threading.Tasks.Task<Models.User?> GetUserByUsernameAsync(
            string u,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.User?>(null);

        /// <summary>
        /// Returns an empty string for any vendedorId, including null.
        /// </summary>
        public string GetNombreVendedor(int? vendedorId) => string.Empty;

        /// <summary>
        /// Reports no users.
        /// </summary>
        public System.Threading.Tasks.Task<int> GetUserCountAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// The global user count is 0 as well.
        /// </summary>
        public System.Threading.Tasks.Task<int> GetGlobalUserCountAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// The user is not stored, so GetUserByUsernameAsync still returns null for that username.
        /// </summary>
        public System.Threading.Tasks.Task AddUserAsync(
            Models.User u,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false: the user was not added to the current branch.
        /// </summary>
        public System.Threading.Tasks.Task<bool> AddUserToCurrentBranchIfMissingAsync(
            Models.User u,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No role changes.
        /// </summary>
        public System.Threading.Tasks.Task UpdateUserRoleAsync(
            int id,
            string r,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The new hash h is discarded.
        /// </summary>
        public System.Threading.Tasks.Task UpdateUserPasswordAsync(
            int id,
            string h,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The login timestamp c is not recorded.
        /// </summary>
        public System.Threading.Tasks.Task UpdateUserLastLoginAsync(
            int id,
            string c,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No field changes, whether or not a new hash is supplied.
        /// </summary>
        public System.Threading.Tasks.Task UpdateUserAsync(
            int id,
            string username,
            string role,
            string? hash = null,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No user is deleted.
        /// </summary>
        public System.Threading.Tasks.Task DeleteUserAsync(
            int id,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Always an empty list of users.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.User>> GetAllUsersAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.User>());

        // ====== PERMISOS ======
        public System.Threading.Tasks.Task<Dictionary<string, bool>>
            GetPermisosExcepcionesParaRolAsync(
                string r,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new Dictionary<string, bool>());

        /// <summary>
        /// The exception for role r and section s is not stored, so
        /// GetPermisosExcepcionesParaRolAsync still returns an empty dictionary.
        /// </summary>
        public System.Threading.Tasks.Task GuardarPermisoExcepcionAsync(
            string r,
            string s,
            bool p,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// There is nothing stored to remove.
        /// </summary>
        public System.Threading.Tasks.Task EliminarPermisoExcepcionAsync(
            string r,
            string s,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        // ====== FACTURACIÓN / SYNC ======
        public System.Threading.Tasks.Task<long> InsertVentaConDatosFiscalesAsync(
            string mp,decimal d,decimal tf,string nt,string ft,
            int? tc,int? pv,long? nc,long? cae,string cv,
            int? tdr,long? ndr,string rzr,string cir,string dom,
            decimal? tng,decimal? ti,string mid,decimal mc,decimal mpag,decimal vu,decimal saldoFavor,
            string? emisorRazonSocial,
            string? emisorDomicilio,
            string? emisorCondicionIva,
            string? emisorBusinessName,
            string? emisorBusinessAddress,
            string? emisorIngresosBrutos,
            string? emisorProvincia,
            string? emisorCuit,
            string? emisorInicioActividades,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default,
            int listaPrecioId = 1,
            bool esPresupuesto = false,
            int? clienteId = null,
            long? cajaSesionId = null,
            string? offlineSyncId = null,
            IReadOnlyList<Models.VentaItemInsertRequest>? inlineItems = null,
            string? observaciones = null,
            Action<string>? onNumeroInternoChanged = null,
            bool skipStockAlReplay = false,
            long? remitoOrigenId = null,
            Models.AfipFacturaRequest? afipRequest = null,
            string? pointOperationId = null,
            string? pointDraftHashEconomico = null) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Returns 0 as the new sale id; items is not enumerated and no stock changes, whatever
        /// skipStockAlReplay is.
        /// </summary>
        public System.Threading.Tasks.Task<long> InsertVentaConItemsAsync(
            string mp,decimal d,decimal tf,string nt,string ft,
            int? tc,int? pv,long? nc,long? cae,string cv,
            int? tdr,long? ndr,string rzr,string cir,string dom,
            decimal? tng,decimal? ti,string mid,decimal mc,decimal mpag,decimal vu,decimal saldoFavor,
            string? emisorRazonSocial,
            string? emisorDomicilio,
            string? emisorCondicionIva,
            string? emisorBusinessName,
            string? emisorBusinessAddress,
            string? emisorIngresosBrutos,
            string? emisorProvincia,
            string? emisorCuit,
            string? emisorInicioActividades,
            IReadOnlyList<Models.VentaItemInsertRequest> items,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default,
            int listaPrecioId = 1,
            bool esPresupuesto = false,
            int? clienteId = null,
            long? cajaSesionId = null,
            string? offlineSyncId = null,
            Action<string>? onNumeroInternoChanged = null,
            bool skipStockAlReplay = false,
            string? pointOperationId = null,
            string? pointDraftHashEconomico = null) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// No sale matches any AFIP triple of type, point of sale and number; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<long?> GetVentaIdPorAfipAsync(
            int tipoComprobanteAfip,
            int puntoVentaAfip,
            long numeroComprobanteAfip,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<long?>(null);

        /// <summary>
        /// Returns false: no sale has items.
        /// </summary>
        public System.Threading.Tasks.Task<bool> VentaTieneItemsAsync(
            long ventaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// All fiscal and emitter fields are discarded; no sale is updated.
        /// </summary>
        public System.Threading.Tasks.Task UpdateVentaConDatosFiscalesAsync(
            long ventaId,
            System.DateTime fechaHora,
            string mp,
            decimal d,
            decimal tf,
            string nt,
            string ft,
            int? tc,
            int? pv,
            long? nc,
            long? cae,
            string cv,
            int? tdr,
            long? ndr,
            string rzr,
            string cir,
            string dom,
            decimal? tng,
            decimal? ti,
            string mid,
            decimal mc,
            decimal mpag,
            decimal vu,
            decimal saldoFavor,
            string? emisorRazonSocial,
            string? emisorDomicilio,
            string? emisorCondicionIva,
            string? emisorBusinessName,
            string? emisorBusinessAddress,
            string? emisorIngresosBrutos,
            string? emisorProvincia,
            string? emisorCuit,
            string? emisorInicioActividades,
            int? vendedorId = null,
            System.Threading.CancellationToken ct = default,
            int? clienteId = null,
            int listaPrecioId = 1,
            long? cajaSesionId = null) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The AFIP invoice is not stored.
        /// </summary>
        public System.Threading.Tasks.Task InsertFacturaAfipAsync(
            Models.FacturaAfip facturaAfip,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns 0 as the note id; the linked comprobantes and items are not enumerated.
        /// </summary>
        public System.Threading.Tasks.Task<long> SaveNotaAfipAsync(
            Models.NotaAfip nota,
            IEnumerable<Models.NotaComprobanteAsociado>? comprobantes = null,
            IEnumerable<Models.NotaItemDetalle>? items = null,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// No note exists for any id.
        /// </summary>
        public System.Threading.Tasks.Task<Models.NotaAfip?> GetNotaAfipByIdAsync(
            long notaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.NotaAfip?>(null);

        /// <summary>
        /// No client account is linked to any note.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Cliente?> GetClienteCuentaCorrientePorNotaAsync(
            long notaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Cliente?>(null);

        /// <summary>
        /// No notes are linked to any sale.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotaAfip>> GetNotasAfipPorVentaAsync(
            long ventaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotaAfip>());

        /// <summary>
        /// Empty list of note items.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotaItemDetalle>> GetNotaItemsByNotaIdAsync(
            long notaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotaItemDetalle>());

        /// <summary>
        /// No PDF snapshot is stored, so this returns null even after SaveNotaSnapshotAsync.
        /// </summary>
        public System.Threading.Tasks.Task<Models.NotaPdfSnapshot?> GetNotaSnapshotAsync(
            long notaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.NotaPdfSnapshot?>(null);

        /// <summary>
        /// The snapshot is discarded.
        /// </summary>
        public System.Threading.Tasks.Task SaveNotaSnapshotAsync(
            long notaId,
            Models.NotaPdfSnapshot snapshot,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Every filter, including estados and textoLibre, is ignored; the list is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotaAfipResumen>> GetNotasAfipAsync(
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            Models.AfipNotaTipo? tipoNota = null,
            System.Collections.Generic.IReadOnlyCollection<string>? estados = null,
            string? textoLibre = null,
            long? ventaId = null,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotaAfipResumen>());

        /// <summary>
        /// Returns an empty first page; PageSize is clamped to 1..200, so 0 becomes 1 and 500
        /// becomes 200.
        /// </summary>
        public virtual System.Threading.Tasks.Task<Models.ListPage<Models.NotaAfipResumen>> GetNotasPageAsync(
            Models.NotasPageRequest request,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Models.ListPage<Models.NotaAfipResumen>(
                Items: Array.Empty<Models.NotaAfipResumen>(),
                TotalCount: 0,
                PageNumber: 1,
                PageSize: Math.Clamp(request.PageSize, 1, 200),
                SnapshotId: 0));

        /// <summary>
        /// Returns an empty dictionary keyed by (int, int, long) tuples; comprobantes is not
        /// enumerated.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<(int, int, long), Models.ComprobanteImporteInfo>> GetComprobantesImportesAsync(
            System.Collections.Generic.IEnumerable<(int, int, long)> comprobantes,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new Dictionary<(int, int, long), Models.ComprobanteImporteInfo>());

        /// <summary>
        /// No associated comprobantes for any note.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotaComprobanteAsociado>> GetNotaComprobantesAsociadosAsync(
            long notaId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotaComprobanteAsociado>());
        /// <summary>
        /// No items for any sale id.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.VentaItem>>
            GetVentaItemsByVentaIdAsync(long ventaId,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.VentaItem>());

        /// <summary>
        /// No sale header for any id; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Venta?> GetVentaCabeceraAsync(long ventaId,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Venta?>(null);

        /// <summary>
        /// Returns 0 as the remito id; nothing is stored.
        /// </summary>
        public System.Threading.Tasks.Task<long> InsertRemitoAsync(Models.Remito remito,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Returns null for any remito id.
        /// </summary>
        public System.Threading.Tasks.Task<Models.Remito?> GetRemitoAsync(
            long remitoId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.Remito?>(null);

        /// <summary>
        /// No remitos in any range.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Remito>> GetRemitosAsync(
            System.DateTime desde, System.DateTime hasta, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Remito>());

        /// <summary>
        /// No remitos come from any origin sale.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Remito>> GetRemitosByVentaOrigenIdAsync(
            long ventaOrigenId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Remito>());

        /// <summary>
        /// Returns an empty map, so no quantity counts as already delivered for any line.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<long, decimal>> GetCantidadesRemitidasAsync(
            long ventaOrigenId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.Dictionary<long, decimal>());

        /// <summary>
        /// Returns false: no remito is cancelled, whatever usuarioId and motivo are.
        /// </summary>
        public System.Threading.Tasks.Task<bool> AnularRemitoAsync(long remitoId,
                int? usuarioId, string? motivo,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// The link to ventaDestinoId is not recorded.
        /// </summary>
        public System.Threading.Tasks.Task MarcarRemitoConvertidoAsync(long remitoId,
                long ventaDestinoId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No account entry is written for clienteId; total and operationId are discarded.
        /// </summary>
        public System.Threading.Tasks.Task FinalizarRemitoCuentaCorrienteAsync(int clienteId,
                long remitoId, decimal total, string tipoComprobante, string numeroComprobante,
                string metodoPago, string operationId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No cart reservation is ever stored, so there is no receipt, nothing to release and no
        /// mirror row to update.
        /// </summary>
        public DatabaseHelper.CartStockReceipt? GetPersistedCartStockReceipt(string cartId) => null;

        /// <summary>
        /// Reports AlreadyReleased for any cart; expected is not compared against anything.
        /// </summary>
        public System.Threading.Tasks.Task<DatabaseHelper.CartReleaseResult> ReleaseConfirmedCartStockAsync(
            string cartId,
            DatabaseHelper.CartStockReceipt expected,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(DatabaseHelper.CartReleaseResult.AlreadyReleased);

        /// <summary>
        /// changes is not read and both expected outbox counts are ignored; the result is built
        /// from 0 and false.
        /// </summary>
        public System.Threading.Tasks.Task<DatabaseHelper.MirrorStockApplyResult> UpdateMirrorStockIfLocalValueUnchangedAsync(
            System.Collections.Generic.IReadOnlyList<(int Id, decimal Qty, decimal Before)> changes,
            int expectedUnknownProductOutboxRows,
            int expectedPendingOutboxRows,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new DatabaseHelper.MirrorStockApplyResult(0, false));

        /// <summary>
        /// No stock changes, whether revertir is true or false, and syncId is not recorded.
        /// </summary>
        public System.Threading.Tasks.Task ApplyRemitoStockOnceAsync(
            long remitoId,
            string syncId,
            bool revertir,
            System.Threading.CancellationToken ct = default,
            int? usuarioId = null,
            string? motivo = null) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Always an empty sequence; GetHistorialPreviewAsync builds its preview from this.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.HistorialVentaDto>>
            GetHistorialVentasAsync(
                DateTime desde,
                DateTime hasta,
                System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(
                Enumerable.Empty<Models.HistorialVentaDto>());

        /// <summary>
        /// No AFIP invoice exists for any sale id.
        /// </summary>
        public System.Threading.Tasks.Task<Models.FacturaAfip?> GetFacturaAfipByVentaIdAsync(
            long id,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.FacturaAfip?>(null);

        /// <summary>
        /// The CAE and its expiry are discarded.
        /// </summary>
        public System.Threading.Tasks.Task UpdateVentaAfipDataAsync(
            long ventaId,
            int tipoComprobanteAfip,
            int puntoVentaAfip,
            long numeroComprobanteAfip,
            long? cae,
            string? caeVto,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The request is not queued, so GetAfipPendientesAsync stays empty.
        /// </summary>
        public System.Threading.Tasks.Task EnqueueAfipRequestAsync(
            long ventaId,
            Models.AfipFacturaRequest req,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No pending AFIP requests.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.AfipPendiente>> GetAfipPendientesAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.AfipPendiente>());

        /// <summary>
        /// Returns null for any pending id.
        /// </summary>
        public System.Threading.Tasks.Task<Models.AfipPendiente?> GetAfipPendienteByIdAsync(
            long id,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<Models.AfipPendiente?>(null);

        /// <summary>
        /// This overload has no result and changes nothing.
        /// </summary>
        public System.Threading.Tasks.Task UpdateAfipPendienteAsync(
            Models.AfipPendiente item,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// The expected-versus-updated overload returns false: no row matched expected, so nothing
        /// was updated.
        /// </summary>
        public System.Threading.Tasks.Task<bool> UpdateAfipPendienteAsync(
            Models.AfipPendiente expected,
            Models.AfipPendiente updated,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No AFIP errors are listed.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.AfipPendiente>> GetAfipErroresAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.AfipPendiente>());

        /// <summary>
        /// Nothing to delete.
        /// </summary>
        public System.Threading.Tasks.Task DeleteAfipPendienteAsync(
            long id,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns true for any id, even one with no pending row, so the lock is reported as taken;
        /// force is ignored. The overload below, which compares against an expected row, returns
        /// false instead.
        /// </summary>
        public System.Threading.Tasks.Task<bool> TryLockAfipPendienteAsync(
            long id,
            bool force = false,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(true);
        /// <summary>
        /// Returns false: no stored row matches expected, so newRequestJson is not applied.
        /// </summary>
        public System.Threading.Tasks.Task<bool> TryLockAfipPendienteAsync(
            Models.AfipPendiente expected,
            string newRequestJson,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Reads this machine's clock through DateTime.UtcNow, since there is no database clock to
        /// ask.
        /// </summary>
        public System.Threading.Tasks.Task<System.DateTime> GetDatabaseUtcNowAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(System.DateTime.UtcNow);

        // ====== CÓDIGOS DE RECUPERACIÓN ======
        public System.Threading.Tasks.Task<bool> TieneCodigosRecuperacionSinUsarAsync(
            int userId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No recovery codes are listed for any userId.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.CodigoRecuperacion>>
            ObtenerCodigosRecuperacionSinUsarAsync(
                int userId,
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(
                new System.Collections.Generic.List<Models.CodigoRecuperacion>());

        /// <summary>
        /// The code hashes are not stored or enumerated.
        /// </summary>
        public System.Threading.Tasks.Task InsertarCodigosRecuperacionAsync(
            int userId,
            System.Collections.Generic.IEnumerable<string> codeHashes,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false for any code.
        /// </summary>
        public System.Threading.Tasks.Task<bool> VerificarCodigoRecuperacionAsync(
            int userId,
            string code,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Nothing is replaced; codeHashes is not enumerated.
        /// </summary>
        public System.Threading.Tasks.Task ReemplazarCodigosRecuperacionAsync(
            int userId,
            System.Collections.Generic.IEnumerable<string> codeHashes,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        // ====== ONLINE RECOVERY ======
        public System.Threading.Tasks.Task<CodigoRecuperacionConsumido?> ConsumirCodigoRecuperacionAsync(
            int userId,
            string code,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<CodigoRecuperacionConsumido?>(null);

        /// <summary>
        /// Returns false: there is nothing to give back.
        /// </summary>
        public System.Threading.Tasks.Task<bool> DevolverCodigoRecuperacionAsync(
            CodigoRecuperacionConsumido consumido,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Returns false for any codeId.
        /// </summary>
        public System.Threading.Tasks.Task<bool> MarcarCodigoRecuperacionUsadoAsync(
            int codeId,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        // ====== RECUPERACIÓN EMAIL ======
        public System.Threading.Tasks.Task EnsureRecuperacionEmailTableAsync(
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// No recovery email is configured; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<Models.RecuperacionEmailInfo?>
            ObtenerRecuperacionEmailAsync(
                System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult<Models.RecuperacionEmailInfo?>(null);

        /// <summary>
        /// The email, OTP hash and expiry are discarded, whatever crearSiNoExiste is.
        /// </summary>
        public System.Threading.Tasks.Task GuardarOtpRecuperacionEmailAsync(
            string email,
            string otpHash,
            System.DateTime expiraUtc,
            bool crearSiNoExiste,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false for any OTP, since none was stored.
        /// </summary>
        public System.Threading.Tasks.Task<bool> VerificarOtpRecuperacionEmailAsync(
            string otp,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// The pending email and OTP are not stored.
        /// </summary>
        public System.Threading.Tasks.Task GuardarOtpEmailPendienteAsync(
            string emailNuevo,
            string otpHash,
            System.DateTime expiraUtc,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Returns false: no email change is confirmed.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ConfirmarEmailRecuperacionAsync(
            string otp,
            string emailNuevo,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// Nothing is marked; the task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task MarcarEmailVerificadoAsync(
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Takes no cancellation token, unlike most members; always returns an empty sequence.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.VentaItem>> GetVentasPorProductoAsync(int productoId, DateTime desde, DateTime hasta)
        {
            return Task.FromResult(Enumerable.Empty<Models.VentaItem>());
        }
        /// <summary>
        /// Virtual; productoIds is not enumerated and no sale items are returned for any range.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.VentaItem>>
            GetVentasPorProductosAsync(
                System.Collections.Generic.IReadOnlyCollection<int> productoIds,
                DateTime desde,
                DateTime hasta) =>
            System.Threading.Tasks.Task.FromResult(Enumerable.Empty<Models.VentaItem>());

        /// <summary>
        /// Treats the product as the only member of its group by returning a list that holds just
        /// productoId. Example: 42 gives [42]. Virtual, so a subclass can return the real group.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.List<int>> GetProductoIdsMismoProductoAsync(
            int productoId,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<int> { productoId });

        /// <summary>
        /// Returns the input ids as a new list, as if every one had been updated, while no price is
        /// saved. Example: {3, 7} with any listaId and precio yields [3, 7], in the collection's
        /// enumeration order.
        /// </summary>
        public virtual System.Threading.Tasks.Task<System.Collections.Generic.List<int>> ActualizarPrecioVentaMismoProductoAsync(
            System.Collections.Generic.IReadOnlyCollection<int> productoIds,
            int listaId,
            decimal precio,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(productoIds.ToList());

        /// <summary>
        /// Returns null: no existing product matches the barcode, talle and color.
        /// </summary>
        public virtual System.Threading.Tasks.Task<ProductoExistenteLote?> BuscarProductoExistentePorCodigoAsync(
            string codigoBarra, string? talle, string? color,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<ProductoExistenteLote?>(null);

        /// <summary>
        /// Echoes productoId and cantidad into the result together with a 0; precios is ignored and
        /// no stock is added.
        /// </summary>
        public virtual System.Threading.Tasks.Task<SumarStockResultado> SumarStockAProductoExistenteAsync(
            int productoId, decimal cantidad, SumarStockPrecios? precios = null,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new SumarStockResultado(productoId, cantidad, 0));
        /// <summary>
        /// Always an empty sequence for any query.
        /// </summary>
        public Task<IEnumerable<Models.Producto>> SearchProductosAsync(
                string query, System.Threading.CancellationToken ct = default)
                => Task.FromResult(Enumerable.Empty<Models.Producto>());

        /// <summary>
        /// mostrarVariantes and limit are ignored; the list is empty.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.Producto>> SearchProductosParaDesperdicioAsync(
            string query,
            bool mostrarVariantes = true,
            int limit = 80,
            System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.Producto>());

        // ====== CUENTAS CORRIENTES ======
        public System.Threading.Tasks.Task<long> RegistrarMovimientoCuentaCorrienteAsync(
            Models.MovimientoCuentaCorriente movimiento, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Returns 0; neither the account movement nor the caja movement is stored.
        /// </summary>
        public System.Threading.Tasks.Task<long> RegistrarPagoCuentaCorrienteConImpactoCajaAsync(
            Models.MovimientoCuentaCorriente movimiento, Models.CajaMovimiento movimientoCaja,
            System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Every client's balance is 0m.
        /// </summary>
        public System.Threading.Tasks.Task<decimal> GetSaldoClienteAsync(int clienteId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0m);

        /// <summary>
        /// No account movements for any client or range.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.MovimientoCuentaCorriente>>
            GetMovimientosCuentaCorrienteAsync(int clienteId, DateTime? desde, DateTime? hasta, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.MovimientoCuentaCorriente>());

        /// <summary>
        /// The credit limit is not stored, whether a value or null is given.
        /// </summary>
        public System.Threading.Tasks.Task UpdateClienteLimiteCreditoAsync(int clienteId, decimal? limite, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// The portfolio is empty for any cutoff.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.CarteraClienteItem>> GetCarteraClientesAsync(DateTime? hasta = null, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.CarteraClienteItem>());

        // ====== CORRECCIONES PROFESIONALES ======
        public System.Threading.Tasks.Task<long> AnularMovimientoCuentaCorrienteAsync(
            long originalMovId, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(0L);

        /// <summary>
        /// Returns false for every key, so each key looks unused no matter how often it is passed.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ExisteMovimientoConIdempotencyKeyAsync(
            string key, System.Threading.CancellationToken ct = default) =>
            System.Threading.Tasks.Task.FromResult(false);

        /// <summary>
        /// No credit notes are available.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.List<Models.NotaAfip>> GetNotasCreditoDisponiblesAsync(System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<Models.NotaAfip>());

        /// <summary>
        /// The note is not linked to ventaId or marked as used.
        /// </summary>
        public System.Threading.Tasks.Task MarcarNotaComoConsumidaAsync(long notaId, long ventaId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Always false, so callers can tell this helper apart from one backed by a database before
        /// relying on any result.
        /// </summary>
        public bool IsValid => false;

        /// <summary>
        /// No sale matches any operationId.
        /// </summary>
        public System.Threading.Tasks.Task<long?> GetVentaIdPorOperacionAsync(string operationId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<long?>(null);

        /// <summary>
        /// No offline sync id exists for any table and id; returns null.
        /// </summary>
        public System.Threading.Tasks.Task<string?> GetOfflineSyncIdAsync(string table, long? id, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<string?>(null);

        /// <summary>
        /// No entity matches any offlineSyncId in any table.
        /// </summary>
        public System.Threading.Tasks.Task<long?> GetEntityIdByOfflineSyncIdAsync(string table, string offlineSyncId, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult<long?>(null);
    }
}
