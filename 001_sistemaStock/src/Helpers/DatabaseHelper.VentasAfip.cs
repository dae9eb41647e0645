/*
 * Stores sales (Ventas) and their AFIP fiscal data. One private helper queues an offline-sale
 * outbox row inside the caller's transaction. It does so only on SQLite, when an ambient
 * CloudOfflineSaleOutboxScope entry is set and the outbox table exists. InsertVentaConItemsAsync
 * only forwards to InsertVentaConDatosFiscalesAsync. UpdateVentaConDatosFiscalesAsync prepares the
 * schema first, then rewrites a sale row in one transaction. In that update it keeps the stored
 * branch, branch number and any seller, client and cash session whose new value is null. The
 * remaining methods look up a sale by its AFIP voucher triple, test whether a sale has items,
 * update only the AFIP columns, or persist a FacturaAfip in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;
using sistemaStock.Helpers;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Takes the caller's connection and transaction so the outbox row commits or rolls back
        /// together with the sale it describes. Every other value it needs comes from the ambient
        /// CloudOfflineSaleOutboxScope.Current entry.
        /// </summary>
        private async Task InsertOfflineSaleOutboxRowInTransactionAsync(
            DbConnection connection,
            DbTransaction transaction,
            long ventaId,
            string? offlineSyncId,
            CancellationToken cancellationToken)
        {
            var entry = CloudOfflineSaleOutboxScope.Current;
            // Returns silently, writing nothing, in four cases: no ambient entry, a blank sync id,
            // a non-positive sale id, or an engine other than SQLite. Callers cannot tell a skip
            // from a successful insert.
            if (entry is null || string.IsNullOrWhiteSpace(offlineSyncId) || ventaId <= 0 ||
                !_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Queries sqlite_master inside the same transaction. A database without the
            // CloudOfflineOutbox table makes the method skip instead of failing the INSERT and
            // rolling back the sale.
            var hasTable = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'CloudOfflineOutbox'",
                    transaction: transaction,
                    cancellationToken: cancellationToken));

            if (hasTable <= 0)
            {
                return;
            }

            var now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            // INSERT OR IGNORE makes SQLite skip a row that would break a uniqueness constraint
            // instead of raising. Each new row starts as 'pending' with 0 attempts and no error,
            // and one timestamp fills both CreatedAtUtc and UpdatedAtUtc.
            const string sql = @"INSERT OR IGNORE INTO CloudOfflineOutbox
                  (OperationId, EntitySyncId, TenantAlias, SucursalId, UsuarioId, DeviceId, CommandType, PayloadJson,
                   CreatedAtUtc, Status, Attempts, LastError, DedupeKey, UpdatedAtUtc)
                  VALUES (@OperationId, @SyncId, @TenantAlias, @SucursalId, @UsuarioId, @DeviceId, @CommandType, @PayloadJson,
                          @Now, 'pending', 0, NULL, @DedupeKey, @Now)";

            // OperationId is a fresh GUID in "N" format (32 hex digits, no hyphens). The sync id
            // is trimmed both where it is stored and in the dedupe key. For example, a prefix P
            // and a sync id " abc " give SyncId "abc" and DedupeKey "P:abc". The payload JSON is
            // built by the scope entry from the sale id.
            await connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        SyncId = offlineSyncId.Trim(),
                        entry.TenantAlias,
                        entry.SucursalId,
                        entry.UsuarioId,
                        entry.DeviceId,
                        entry.CommandType,
                        PayloadJson = entry.BuildPayloadJson(ventaId),
                        Now = now,
                        DedupeKey = entry.DedupeKeyPrefix + ":" + offlineSyncId.Trim()
                    },
                    transaction: transaction,
                    cancellationToken: cancellationToken));
        }
        /// <summary>
        /// Passes every argument straight through and returns the inner task without awaiting it.
        /// items is passed positionally after offlineSyncId, not in its declared position, so keep
        /// both signatures aligned when adding parameters.
        /// </summary>
        public Task<long> InsertVentaConItemsAsync(
            string metodoPago,
            decimal descuento,
            decimal totalFinal,
            string numeroInterno,
            string formatoTicket,
            int? tipoComprobanteAfip,
            int? puntoVentaAfip,
            long? numeroComprobanteAfip,
            long? cae,
            string? caeVto,
            int? tipoDocReceptor,
            long? nroDocReceptor,
            string razonSocialReceptor,
            string condIvaReceptor,
            string domicilioReceptor,
            decimal? totalNetoGravado,
            decimal? totalIva,
            string monedaId,
            decimal monedaCotizacion,
            decimal montoPagado,
            decimal vuelto,
            decimal saldoFavor,
            string emisorRazonSocial,
            string emisorDomicilio,
            string emisorCondicionIva,
            string emisorBusinessName,
            string emisorBusinessAddress,
            string emisorIngresosBrutos,
            string emisorProvincia,
            string emisorCuit,
            string emisorInicioActividades,
            IReadOnlyList<VentaItemInsertRequest> items,
            int? vendedorId = null,
            CancellationToken cancellationToken = default,
            int listaPrecioId = 1,
            bool esPresupuesto = false,
            int? clienteId = null,
            long? cajaSesionId = null,
            string? offlineSyncId = null,
            Action<string>? onNumeroInternoChanged = null,
            bool skipStockAlReplay = false,
            string? pointOperationId = null,
            string? pointDraftHashEconomico = null)
        {
            return InsertVentaConDatosFiscalesAsync(metodoPago, descuento, totalFinal, numeroInterno, formatoTicket, tipoComprobanteAfip, puntoVentaAfip, numeroComprobanteAfip, cae, caeVto, tipoDocReceptor, nroDocReceptor, razonSocialReceptor, condIvaReceptor, domicilioReceptor, totalNetoGravado, totalIva, monedaId, monedaCotizacion, montoPagado, vuelto, saldoFavor, emisorRazonSocial, emisorDomicilio, emisorCondicionIva, emisorBusinessName, emisorBusinessAddress, emisorIngresosBrutos, emisorProvincia, emisorCuit, emisorInicioActividades, vendedorId, cancellationToken, listaPrecioId, esPresupuesto, clienteId, cajaSesionId, offlineSyncId, items, onNumeroInternoChanged: onNumeroInternoChanged, skipStockAlReplay: skipStockAlReplay, pointOperationId: pointOperationId, pointDraftHashEconomico: pointDraftHashEconomico);
        }

        /// <summary>
        /// Overwrites nearly every column of an existing sale with the given values, so passing
        /// null for AFIP or receptor fields clears them. The three schema checks run first because
        /// the UPDATE names columns they make sure exist.
        /// </summary>
        public async Task UpdateVentaConDatosFiscalesAsync(
            long ventaId,
            DateTime fechaHora,
            string metodoPago,
            decimal descuento,
            decimal totalFinal,
            string numeroInterno,
            string formatoTicket,
            int? tipoComprobanteAfip,
            int? puntoVentaAfip,
            long? numeroComprobanteAfip,
            long? cae,
            string? caeVto,
            int? tipoDocReceptor,
            long? nroDocReceptor,
            string razonSocialReceptor,
            string condIvaReceptor,
            string domicilioReceptor,
            decimal? totalNetoGravado,
            decimal? totalIva,
            string monedaId,
            decimal monedaCotizacion,
            decimal montoPagado,
            decimal vuelto,
            decimal saldoFavor,
            string emisorRazonSocial,
            string emisorDomicilio,
            string emisorCondicionIva,
            string emisorBusinessName,
            string emisorBusinessAddress,
            string emisorIngresosBrutos,
            string emisorProvincia,
            string emisorCuit,
            string emisorInicioActividades,
            int? vendedorId = null,
            CancellationToken cancellationToken = default,
            int? clienteId = null,
            int listaPrecioId = 1,
            long? cajaSesionId = null)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            // The receptor name is normalised from the payment method, client id and document
            // number before it is stored, so the persisted name can differ from the one passed in.
            razonSocialReceptor = ClienteNombreHelper.NormalizarNombrePersistido(razonSocialReceptor, metodoPago, clienteId, nroDocReceptor);

            var p = new DynamicParameters();
            p.Add("Id", ventaId, DbType.Int64);

            // Utc values are kept, Local values are converted, and Unspecified values are treated
            // as local time before conversion. For example, an Unspecified 10:00 on a machine at
            // UTC-3 is stored as 13:00.
            var fechaUtc = fechaHora.Kind == DateTimeKind.Utc
                ? fechaHora
                : fechaHora.Kind == DateTimeKind.Local
                    ? fechaHora.ToUniversalTime()
                    : DateTime.SpecifyKind(fechaHora, DateTimeKind.Local).ToUniversalTime();

            // Engines other than MySQL receive the date as "yyyy-MM-dd HH:mm:ss" text, which drops
            // fractional seconds; MySQL receives a typed DateTime.
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                p.Add("FechaHora", fechaUtc.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            }
            else
            {
                p.Add("FechaHora", fechaUtc, DbType.DateTime);
            }

            p.Add("MetodoPago", metodoPago, DbType.String);
            p.Add("ListaPrecioId", listaPrecioId, DbType.Int32);
            AddDecimalParameter(p, "Descuento", descuento, 2, 18);
            AddDecimalParameter(p, "TotalFinal", totalFinal, 2, 18);
            p.Add("NumeroInterno", numeroInterno, DbType.String);
            p.Add("FormatoTicket", formatoTicket, DbType.String);
            p.Add("TipoComprobanteAfip", tipoComprobanteAfip, DbType.Int32);
            p.Add("PuntoVentaAfip", puntoVentaAfip, DbType.Int32);
            p.Add("NumeroComprobanteAfip", numeroComprobanteAfip, DbType.Int64);
            p.Add("Cae", cae, DbType.Int64);
            p.Add("CaeVto", caeVto, DbType.String);
            p.Add("TipoDocReceptor", tipoDocReceptor, DbType.Int32);
            p.Add("NroDocReceptor", nroDocReceptor, DbType.Int64);
            p.Add("RazonSocialReceptor", razonSocialReceptor, DbType.String);
            p.Add("CondIvaReceptor", condIvaReceptor, DbType.String);
            p.Add("DomicilioReceptor", domicilioReceptor, DbType.String);
            AddDecimalParameter(p, "TotalNetoGravado", totalNetoGravado, 2, 18);
            AddDecimalParameter(p, "TotalIva", totalIva, 2, 18);
            p.Add("MonedaId", monedaId, DbType.String);
            AddDecimalParameter(p, "MonedaCotizacion", monedaCotizacion, 2, 18);
            AddDecimalParameter(p, "MontoPagado", montoPagado, 2, 31);
            AddDecimalParameter(p, "Vuelto", vuelto, 2, 31);
            AddDecimalParameter(p, "SaldoFavor", saldoFavor, 2, 31);
            p.Add("EmisorRazonSocial", emisorRazonSocial, DbType.String);
            p.Add("EmisorDomicilio", emisorDomicilio, DbType.String);
            p.Add("EmisorCondicionIva", emisorCondicionIva, DbType.String);
            p.Add("EmisorBusinessName", emisorBusinessName, DbType.String);
            p.Add("EmisorBusinessAddress", emisorBusinessAddress, DbType.String);
            p.Add("EmisorIngresosBrutos", emisorIngresosBrutos, DbType.String);
            p.Add("EmisorProvincia", emisorProvincia, DbType.String);
            p.Add("EmisorCuit", emisorCuit, DbType.String);
            p.Add("EmisorInicioActividades", emisorInicioActividades, DbType.String);
            p.Add("VendedorId", vendedorId, DbType.Int32);
            p.Add("ClienteId", clienteId, DbType.Int32);
            p.Add("CajaSesionId", cajaSesionId, DbType.Int64);
            // The update timestamp is taken when the parameters are built, before the transaction
            // opens.
            p.Add("UpdatedAtUtc", DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow), DbType.DateTime);

            bool isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                // The row is read through the scoped lookup inside the transaction; if it is not
                // found, the call throws and nothing is written.
                var existing = await GetScopedEntityRowAsync(conn, "Ventas", ventaId, tx, cancellationToken)
                    ?? throw new InvalidOperationException($"No se encontró la venta con ID {ventaId}.");
                var currentScopedSucursalId = GetScopedOperationalSucursalId();
                // In per-branch mode, a sale already bound to another positive branch is rejected.
                // Sales with no branch (SucursalId 0 or less) pass this check.
                if (ShouldScopeOperationalDataBySucursal() && existing.SucursalId > 0 && existing.SucursalId != currentScopedSucursalId)
                {
                    throw new InvalidOperationException("No se puede modificar una venta de otra sucursal en modo catálogo separado.");
                }

                // Uses the stored branch when it is positive; otherwise resolves one from the cash
                // session id inside the same transaction.
                var resolvedSucursalId = existing.SucursalId > 0
                    ? existing.SucursalId
                    : await ResolveVentaSucursalIdAsync(conn, cajaSesionId, tx, cancellationToken);
                // A new per-branch number is drawn only when the stored one is null or not
                // positive, and it is drawn inside this transaction.
                var numeroSucursal = existing.NumeroSucursal ?? 0L;
                if (numeroSucursal <= 0)
                {
                    numeroSucursal = await GetNextNumeroSucursalAsync(conn, isMySql, "Ventas", resolvedSucursalId, tx, cancellationToken);
                }

                p.Add("SucursalId", resolvedSucursalId, DbType.Int32);
                p.Add("NumeroSucursal", numeroSucursal, DbType.Int64);

                // SucursalId is replaced only when the stored value is null or not positive.
                // NumeroSucursal is filled only when it is null, so any stored number, including
                // 0, is kept. For VendedorId, ClienteId and CajaSesionId, COALESCE keeps the
                // stored value when the argument is null, so this method cannot clear them.
                var cmd = new CommandDefinition(
                    @"UPDATE Ventas SET
	                        FechaHora=@FechaHora,
	                        MetodoPago=@MetodoPago,
	                        ListaPrecioId=@ListaPrecioId,
                        Descuento=@Descuento,
                        TotalFinal=@TotalFinal,
                        NumeroInterno=@NumeroInterno,
                        FormatoTicket=@FormatoTicket,
                        TipoComprobanteAfip=@TipoComprobanteAfip,
                        PuntoVentaAfip=@PuntoVentaAfip,
                        NumeroComprobanteAfip=@NumeroComprobanteAfip,
                        Cae=@Cae,
                        CaeVencimiento=@CaeVto,
                        TipoDocReceptor=@TipoDocReceptor,
                        NroDocReceptor=@NroDocReceptor,
                        RazonSocialReceptor=@RazonSocialReceptor,
                        CondicionIvaReceptor=@CondIvaReceptor,
                        DomicilioReceptor=@DomicilioReceptor,
                        TotalNetoGravado=@TotalNetoGravado,
                        TotalIva=@TotalIva,
                        MonedaId=@MonedaId,
                        MonedaCotizacion=@MonedaCotizacion,
                        MontoPagado=@MontoPagado,
                         Vuelto=@Vuelto,
                         SaldoFavor=@SaldoFavor,
                         EmisorRazonSocial=@EmisorRazonSocial,
                        EmisorDomicilio=@EmisorDomicilio,
                        EmisorCondicionIva=@EmisorCondicionIva,
                        EmisorBusinessName=@EmisorBusinessName,
                        EmisorBusinessAddress=@EmisorBusinessAddress,
                        EmisorIngresosBrutos=@EmisorIngresosBrutos,
                        EmisorProvincia=@EmisorProvincia,
                        EmisorCuit=@EmisorCuit,
                        EmisorInicioActividades=@EmisorInicioActividades,
                        UpdatedAtUtc=@UpdatedAtUtc,
                        SucursalId=CASE WHEN SucursalId IS NULL OR SucursalId <= 0 THEN @SucursalId ELSE SucursalId END,
                        NumeroSucursal=COALESCE(NumeroSucursal, @NumeroSucursal),
                        VendedorId=COALESCE(@VendedorId, VendedorId),
                        ClienteId=COALESCE(@ClienteId, ClienteId),
                        CajaSesionId=COALESCE(@CajaSesionId, CajaSesionId)
                     WHERE Id=@Id",
                    p,
                    transaction: tx,
                    cancellationToken: cancellationToken);

                // The affected row count is not checked. The 0 returned only satisfies the generic
                // result type of RunInTransactionAsync.
                await conn.ExecuteAsync(cmd);
                return 0;
            }, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Finds a sale by AFIP voucher type, point of sale and number, returning null when none
        /// matches. LIMIT 1 without ORDER BY returns one unspecified id if several rows share the
        /// triple.
        /// </summary>
        public async Task<long?> GetVentaIdPorAfipAsync(int tipoComprobanteAfip, int puntoVentaAfip, long numeroComprobanteAfip, CancellationToken cancellationToken = default)
        {
            return await ExecuteScalarAsync<long?>(@"SELECT Id FROM Ventas
                                 WHERE TipoComprobanteAfip=@Tipo
                                   AND PuntoVentaAfip=@Pto
                                   AND NumeroComprobanteAfip=@Nro
                                 LIMIT 1", new { Tipo = tipoComprobanteAfip, Pto = puntoVentaAfip, Nro = numeroComprobanteAfip },
                cancellationToken: cancellationToken);
        }

        public async Task<bool> VentaTieneItemsAsync(long ventaId, CancellationToken cancellationToken = default)
        {
            // EXISTS stops at the first matching item, and the CASE turns the result into 1 or 0.
            var cant = await ExecuteScalarAsync<long>(
                "SELECT CASE WHEN EXISTS(SELECT 1 FROM VentaItems WHERE VentaId=@Id LIMIT 1) THEN 1 ELSE 0 END",
                new { Id = ventaId },
                cancellationToken: cancellationToken);
            return cant > 0;
        }

        /// <summary>
        /// Updates only the AFIP voucher columns and the update timestamp. Null cae or caeVto clear
        /// the stored values. Unlike the full update, it runs only the compatibility-column check,
        /// makes no branch-scope check, and does not fail when no row has the id.
        /// </summary>
        public async Task UpdateVentaAfipDataAsync(long ventaId, int tipoComprobanteAfip, int puntoVentaAfip, long numeroComprobanteAfip, long? cae, string? caeVto, CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            await ExecuteAsync(
                @"UPDATE Ventas SET
                        TipoComprobanteAfip=@Tipo,
                        PuntoVentaAfip=@Pto,
                        NumeroComprobanteAfip=@Nro,
                        Cae=@Cae,
                        CaeVencimiento=@CaeVto,
                        UpdatedAtUtc=@UpdatedAtUtc
                     WHERE Id=@Id",
                new { Id = ventaId, Tipo = tipoComprobanteAfip, Pto = puntoVentaAfip, Nro = numeroComprobanteAfip, Cae = cae, CaeVto = caeVto, UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Persistence is delegated to AfipFacturaPersistenceHelper inside one transaction, so a
        /// failure part-way rolls back the whole invoice. The long-write timeout override is passed
        /// through the parameter named for MySQL command timeouts.
        /// </summary>
        public async Task InsertFacturaAfipAsync(FacturaAfip facturaAfip, CancellationToken cancellationToken = default)
        {
            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                await AfipFacturaPersistenceHelper.PersistAsync(conn, tx, facturaAfip, cancellationToken);
                return null;
            }, mySqlCommandTimeoutOverrideSeconds: GetLongWriteCommandTimeoutOverrideSeconds(), cancellationToken: cancellationToken);
        }
    }
}
