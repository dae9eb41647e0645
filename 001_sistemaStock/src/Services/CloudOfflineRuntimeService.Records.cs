/*
 * Routes asynchronous database calls made through a dispatch proxy onto a mirror database, and
 * defines the plain record and row shapes that the offline runtime reads and writes. Each proxied
 * call runs inside the runtime's mirror access callback. It first records the helper for origin
 * and cart session tracking and validates the cart mirror identity, and only then dispatches. Cart
 * stock target writes are confirmed online or kept locally. Variant reads have their stock filter
 * moved to after the call. Other calls are invoked by reflection, with cloud stock overlaid on
 * cart stock reads while the cart is pinned to the mirror. The remaining types are property bags
 * and records for outbox rows, leases, payloads, sales and cash sessions.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    private partial class MirrorDatabaseAccessProxy : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Handles a proxied method whose return type is Task&lt;T&gt;. The whole body runs as one
        /// callback given to UseMirrorAccessAsync, so every step below sees the same mirror helper
        /// passed in as db.
        /// </summary>
        private async Task<T> InvokeTaskGenericAsync<T>(System.Reflection.MethodInfo targetMethod, object?[]? args, CancellationToken cancellationToken)
        {
            return await _runtime.UseMirrorAccessAsync<T>(async db =>
            {
                // These three calls run before any dispatch, so a failed cart identity check in
                // the middle call stops the request before the target method is invoked.
                DocumentOriginScope.Observe(db);
                await _runtime.ValidateCartMirrorIdentityAsync(db, cancellationToken).ConfigureAwait(false);
                CartDatabaseSession.ObserveMirror(_runtime, db);
                // Cart stock target writes get their own path only when there are at least three
                // arguments. The arguments are read by position as a string, a long and a
                // Dictionary<int, decimal>, so any other order fails the casts.
                if (targetMethod.Name == nameof(IDatabaseHelper.SetCartStockTargetsAsync)
                    && args != null
                    && args.Length >= 3)
                {
                    // The dedicated write path is only reachable on the concrete helper; any other
                    // implementation falls through to plain reflective dispatch below.
                    if (db is DatabaseHelper concrete)
                    {
                        // Tags the write with tenant alias, scoped branch, current user and
                        // device, so the online confirmation and the local write carry the same
                        // origin.
                        var context = new CartStockOutboxContext(
                            _runtime._tenantAlias,
                            _runtime._scopedSucursalId,
                            TryGetCurrentUserId(),
                            _runtime._deviceId);
                        // The online confirmation is tried only while connected and while the cart
                        // session prefers the mirror. A null result from it is not an error;
                        // control moves on to the offline write.
                        if (_runtime.IsConnected
                            && CartDatabaseSession.PreferMirror(_runtime)
                            && await _runtime.TryConfirmLocalCartOnlineAsync(
                                concrete,
                                (string)args[0]!,
                                (long)args[1]!,
                                (Dictionary<int, decimal>)args[2]!,
                                context,
                                cancellationToken).ConfigureAwait(false) is { } confirmed)
                        {
                            // Going through object lets the concrete result be returned as T. This
                            // only succeeds when T is the proxied method's actual result type.
                            return (T)(object)confirmed;
                        }
                        // An offline write is refused with CloudOfflineWriteDeniedException before
                        // anything is stored, and the runtime supplies the message shown.
                        if (!_runtime.CanWriteOffline())
                            throw new CloudOfflineWriteDeniedException(_runtime.GetOfflineWriteDeniedMessage());
                        return (T)(object)await concrete.SetLocalCartStockTargetsAsync(
                            (string)args[0]!,
                            (long)args[1]!,
                            (Dictionary<int, decimal>)args[2]!,
                            context,
                            cancellationToken).ConfigureAwait(false);
                    }
                }

                // invokeArgs starts as the caller's own array and is replaced by a copy only when
                // the stock flag must be rewritten.
                var invokeArgs = args;
                var filterByStock = false;
                // While connected and pinned to the mirror, a variant read that asks only for
                // items in stock is run unfiltered. The filter is then applied here after the
                // call, using the quantities the call returned.
                if (targetMethod.Name == nameof(IDatabaseHelper.GetVariantesAsync)
                    && args != null
                    && _runtime.IsConnected
                    && CartDatabaseSession.IsPinnedToMirror(_runtime))
                {
                    // The flag is found by parameter name rather than by position. If no parameter
                    // is named soloConStock, the index is -1 and the arguments stay as they are.
                    var stockParamIdx = Array.FindIndex(targetMethod.GetParameters(), p => p.Name == "soloConStock");
                    if (stockParamIdx >= 0 && args[stockParamIdx] is bool b && b)
                    {
                        // Cloning keeps the caller's argument array unchanged while the mirror
                        // call receives false for the flag.
                        invokeArgs = (object?[])args.Clone();
                        invokeArgs[stockParamIdx] = false;
                        filterByStock = true;
                    }
                }

                // If the invoked method does not return a Task<T>, the cast yields null. That case
                // is reported with the method name and T instead of surfacing later as a null
                // reference.
                var task = targetMethod.Invoke(db, invokeArgs) as Task<T>;
                if (task == null)
                    throw new InvalidOperationException($"La invocación de mirror para '{targetMethod.Name}' no devolvió Task<{typeof(T).Name}>.");

                var value = await task.ConfigureAwait(false);
                // Cloud stock is overlaid only on a non-null result from a method in
                // CartStockReadMethods, and only while connected and pinned to the mirror.
                if (value is not null
                    && CartStockReadMethods.Contains(targetMethod.Name)
                    && _runtime.IsConnected
                    && CartDatabaseSession.IsPinnedToMirror(_runtime))
                {
                    await _runtime.OverlayCloudStockAsync(db, value, cancellationToken).ConfigureAwait(false);
                }

                // This runs after the overlay, so when the overlay applies, the in-stock test sees
                // the overlaid quantities. A product is kept when Cantidad is above minus its
                // weight tolerance. For example, a tolerance of 0.5 keeps -0.3 and drops -0.5,
                // while a null tolerance keeps only quantities above zero.
                if (filterByStock && value is IEnumerable<Producto> productos)
                {
                    return (T)(object)productos.Where(p => p.Cantidad > -(p.ToleranciaPeso ?? 0m)).ToList();
                }

                return value;
            }, cancellationToken).ConfigureAwait(false);
        }

		/// <summary>
		/// Returns the first CancellationToken found among the arguments. When args is null or
		/// holds no token, it returns CancellationToken.None.
		/// </summary>
		private static System.Threading.CancellationToken ExtractCancellationToken(object?[]? args)
		{
			if (args == null) return System.Threading.CancellationToken.None;
			foreach (var a in args) if (a is System.Threading.CancellationToken ct) return ct;
			return System.Threading.CancellationToken.None;
		}
	}

    /// <summary>
    /// Pairs a locally assigned id with the id the remote side holds for the same entity.
    /// </summary>
    private sealed class IdMapping
    {
        public int LocalId { get; set; }
        public int RemoteId { get; set; }
    }

    /// <summary>
    /// Identifying fields of one sale line: product, article text, quantity, amount and the size
    /// and color variant.
    /// </summary>
    private sealed class VentaItemReplayIdentity
    {
        public long Id { get; set; }
        public int? ProductoId { get; set; }
        public string Articulo { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal Importe { get; set; }
        public string? Talle { get; set; }
        public string? Color { get; set; }
    }

    /// <summary>
    /// Identifying fields of one sale: offline sync id, branch, internal number, final total and
    /// whether it is a budget.
    /// </summary>
    private sealed class VentaReplayIdentity
    {
        public long Id { get; set; }
        public string? OfflineSyncId { get; set; }
        public int SucursalId { get; set; }
        public string? NumeroInterno { get; set; }
        public decimal TotalFinal { get; set; }
        public bool EsPresupuesto { get; set; }
    }

    /// <summary>
    /// Outbox payloads record the local id they refer to and whether the operation updates an
    /// existing row. For products, StockDelta, CreatedOffline and PreEdit are optional and stay
    /// null when absent.
    /// </summary>
    private sealed record OfflineClientPayload(int LocalId, bool IsUpdate);
    private sealed record OfflineProductPayload(int LocalId, bool IsUpdate, decimal? StockDelta, bool? CreatedOffline = null, OfflineProductPreEdit? PreEdit = null);
    private sealed record OfflineProductPreEdit(string? CodigoBarra, string? Articulo);

    private sealed partial record OfflineSalePayload(long LocalSaleId, bool IsBudget, bool SkipStock = false);

    /// <summary>
    /// Holds the stored writer lease state: whether a lease is granted, for which alias, branch and
    /// device, and the UTC times of its last renewal and of the offline session start.
    /// </summary>
    private sealed class PersistedWriterLease
    {
        public bool Granted { get; set; }
        public string? Alias { get; set; }
        public int BranchId { get; set; }
        public string? DeviceId { get; set; }
        public DateTime? LastRenewedUtc { get; set; }
        public DateTime? OfflineSessionStartedUtc { get; set; }
    }

    /// <summary>
    /// Holds counts of pending, erroring and interrupted items, plus the date of the oldest one,
    /// which is null when unknown.
    /// </summary>
    private sealed class AfipPendientesEstado
    {
        public int Pendientes { get; set; }
        public int ConError { get; set; }
        public int Interrumpidos { get; set; }
        public DateTime? MasAntiguo { get; set; }
    }

    /// <summary>
    /// Holds the number of outbox rows still pending and the number that are blocked.
    /// </summary>
    internal sealed class OutboxCounts
    {
        public int Pending { get; set; }
        public int Blocked { get; set; }
    }

    /// <summary>
    /// Summarizes one blocked outbox entry: its command type, last error, UTC creation time and
    /// attempt count.
    /// </summary>
    internal sealed class BlockedOutboxSummary
    {
        public string CommandType { get; set; } = string.Empty;
        public string? LastError { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public int Attempts { get; set; }
    }

    /// <summary>
    /// One outbox row as stored. DedupeKey and OperationId identify the operation, and Status,
    /// Attempts and LastError track its progress.
    /// </summary>
    private sealed class OfflineOutboxRow
    {
        public long Id { get; set; }
        public string OperationId { get; set; } = string.Empty;
        public string TenantAlias { get; set; } = string.Empty;
        public int SucursalId { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public int? UsuarioId { get; set; }
        public string CommandType { get; set; } = string.Empty;
        public string? EntitySyncId { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public int Attempts { get; set; }
        public string DedupeKey { get; set; } = string.Empty;
        public string? LastError { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>The client a CLIENT_UPSERT row carries; 0 for any other row.</summary>
        public int LocalClientId => PayloadLocalId("CLIENT_UPSERT");

        /// <summary>The product a PRODUCT_UPSERT row carries; 0 for any other row.</summary>
        public int LocalProductId => PayloadLocalId("PRODUCT_UPSERT");

        /// <summary>
        /// Returns 0 unless CommandType, once trimmed and compared without regard to case, equals
        /// the requested type, so " client_upsert " matches CLIENT_UPSERT. The payload is always
        /// read through the client payload record, which works for product rows too because both
        /// records name the id LocalId. A JSON null payload gives 0, and malformed or empty JSON
        /// throws JsonException, which is caught and also gives 0.
        /// </summary>
        private int PayloadLocalId(string commandType)
        {
            if (!string.Equals(CommandType?.Trim(), commandType, StringComparison.OrdinalIgnoreCase))
                return 0;
            try
            {
                return JsonSerializer.Deserialize<OfflineClientPayload>(PayloadJson, JsonOptions)?.LocalId ?? 0;
            }
            catch (JsonException)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// A sale that holds a given internal number, with its origin and offline sync id.
    /// </summary>
    private sealed class NumeroInternoConflictRow
    {
        public long Id { get; set; }
        public string Origen { get; set; } = string.Empty;
        public string? OfflineSyncId { get; set; }
    }

    /// <summary>
    /// One lease row: branch, device, label, granted mode and the UTC times the lease was acquired,
    /// expires and was updated.
    /// </summary>
    private sealed class OfflineLeaseRow
    {
        public int SucursalId { get; set; }
        public string? DeviceLabel { get; set; }
        public string? GrantedMode { get; set; }
        public DateTime AcquiredAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public string DeviceId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds a remote sale's id and date.
    /// </summary>
    private sealed class RemoteVentaDateRow
    {
        public long Id { get; set; }
        public DateTime FechaHora { get; set; }
    }

    /// <summary>
    /// Holds a remote entity's id, its offline sync id and its last UTC update, which is null when
    /// unknown.
    /// </summary>
    private sealed class RemoteEntitySyncStateRow
    {
        public long Id { get; set; }
        public string? OfflineSyncId { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Full header of a stored sale: totals, payment data, currency, fiscal voucher fields,
    /// receiver and issuer data, and the links to its cash session, client and seller.
    /// </summary>
    private sealed class OfflineVentaRecord
    {
        public long Id { get; set; }
        public int SucursalId { get; set; }
        public long? NumeroSucursal { get; set; }
        public string? OfflineSyncId { get; set; }
        public DateTime FechaHora { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        public string? MetodoPago { get; set; }
        public int ListaPrecioId { get; set; }
        public decimal Descuento { get; set; }
        public decimal TotalFinal { get; set; }
        public string? NumeroInterno { get; set; }
        public string? FormatoTicket { get; set; }
        public int? TipoComprobanteAfip { get; set; }
        public int? PuntoVentaAfip { get; set; }
        public long? NumeroComprobanteAfip { get; set; }
        public long? Cae { get; set; }
        public string? CaeVencimiento { get; set; }
        public int? TipoDocReceptor { get; set; }
        public long? NroDocReceptor { get; set; }
        public string? RazonSocialReceptor { get; set; }
        public string? CondicionIvaReceptor { get; set; }
        public string? DomicilioReceptor { get; set; }
        public decimal? TotalNetoGravado { get; set; }
        public decimal? TotalIva { get; set; }
        public string? MonedaId { get; set; }
        public decimal MonedaCotizacion { get; set; }
        public decimal MontoPagado { get; set; }
        public decimal Vuelto { get; set; }
        public decimal SaldoFavor { get; set; }
        public int? VendedorId { get; set; }
        public bool EsPresupuesto { get; set; }
        public int? ClienteId { get; set; }
        public long? CajaSesionId { get; set; }
        public string? EmisorRazonSocial { get; set; }
        public string? EmisorDomicilio { get; set; }
        public string? EmisorCondicionIva { get; set; }
        public string? EmisorBusinessName { get; set; }
        public string? EmisorBusinessAddress { get; set; }
        public string? EmisorIngresosBrutos { get; set; }
        public string? EmisorProvincia { get; set; }
        public string? EmisorCuit { get; set; }
        public string? EmisorInicioActividades { get; set; }
    }

    /// <summary>
    /// One stored sale line, with its pricing, cost, tax and size and color variant data, linked to
    /// its sale by VentaId.
    /// </summary>
    private sealed class OfflineVentaItemRecord
    {
        public long Id { get; set; }
        public long VentaId { get; set; }
        public int ProductoId { get; set; }
        public int SucursalId { get; set; }
        public string? Articulo { get; set; }
        public string? CodigoBarra { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Importe { get; set; }
        public int ListaPrecioId { get; set; }
        public decimal? PrecioUnitarioVenta { get; set; }
        public decimal CostoUnitarioAlVender { get; set; }
        public decimal AlicuotaIvaAplicada { get; set; }
        public decimal MontoIvaItem { get; set; }
        public bool VentaPorPeso { get; set; }
        public string? UnidadMedida { get; set; }
        public string? Talle { get; set; }
        public string? Color { get; set; }
        public string? VarianteAtributo1Nombre { get; set; }
        public string? VarianteAtributo2Nombre { get; set; }
    }

    /// <summary>
    /// One stored cash session: terminal, state, opening and closing times, and the opening,
    /// expected, counted and difference amounts.
    /// </summary>
    private sealed class OfflineCajaSesionRecord
    {
        public long Id { get; set; }
        public int UsuarioId { get; set; }
        public int SucursalId { get; set; }
        public string? OfflineSyncId { get; set; }
        public string? SucursalNombre { get; set; }
        public string? TerminalId { get; set; }
        public string? TerminalNombre { get; set; }
        public string? Estado { get; set; }
        public DateTime FechaApertura { get; set; }
        public DateTime? FechaCierre { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        public decimal MontoApertura { get; set; }
        public decimal MontoEsperadoCierre { get; set; }
        public decimal? MontoContadoCierre { get; set; }
        public decimal DiferenciaCierre { get; set; }
        public string? ObservacionApertura { get; set; }
        public string? ObservacionCierre { get; set; }
    }

    /// <summary>
    /// A remote cash session that may match a local one. TerminalId is never null, while Estado
    /// starts empty but can be set to null.
    /// </summary>
    private sealed class RemoteCajaSesionCandidate
    {
        public long Id { get; set; }
        public int UsuarioId { get; set; }
        public int SucursalId { get; set; }
        public string TerminalId { get; set; } = string.Empty;
        public string? Estado { get; set; } = string.Empty;
        public DateTime FechaApertura { get; set; }
        public DateTime? FechaCierre { get; set; }
        public string? OfflineSyncId { get; set; }
    }

    /// <summary>
    /// One stored cash movement within a session: type, category, amount, currency, method,
    /// counterpart names and creator.
    /// </summary>
    private sealed class OfflineCajaMovimientoRecord
    {
        public long Id { get; set; }
        public long CajaSesionId { get; set; }
        public int SucursalId { get; set; }
        public string? OfflineSyncId { get; set; }
        public string? SucursalNombre { get; set; }
        public string? Tipo { get; set; }
        public long? CategoriaId { get; set; }
        public string? CategoriaNombre { get; set; }
        public decimal Monto { get; set; }
        public string? MonedaId { get; set; }
        public decimal MonedaCotizacion { get; set; }
        public string? Metodo { get; set; }
        public DateTime Fecha { get; set; }
        public string? Observacion { get; set; }
        public string? ReferenciaExterna { get; set; }
        public int? ProveedorId { get; set; }
        public string? EmpleadoNombre { get; set; }
        public string? EntidadNombreLibre { get; set; }
        public string? ComprobanteAdjunto { get; set; }
        public int? CreadoPorUsuarioId { get; set; }
        public string? CreadoPorUsuarioNombre { get; set; }
        public DateTime? FechaCreacionUtc { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }
}
