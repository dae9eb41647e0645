/*
 * Stores one sale together with its fiscal, receiver and issuer data, and returns the sale's Id.
 * All writes happen through one connection and transaction supplied by RunInTransactionAsync: the
 * optional remito check, the idempotency lookup, the Ventas insert, current-account movement,
 * items, cart stock targets, remito conversion, the pending AFIP request and the outbox row. A
 * retry loop wraps that transaction; it reuses one parameter set across attempts and regenerates
 * the internal number when it collides, up to five times. When a sync id is given and another
 * insert with the same id wins, the loop returns the existing sale's Id instead. Stage timings are
 * captured by the transaction lambda and logged afterwards when a cloud-engine save is slow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SQLite;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns the Id of the Ventas row for this sale: a newly inserted one, or an existing one
        /// found by offlineSyncId. Ambient scopes (CartStockCheckoutScope, SaleCreditNoteScope) are
        /// read once, before any transaction attempt, so every retry sees the same cart and credit
        /// note.
        /// </summary>
        public async Task<long> InsertVentaConDatosFiscalesAsync(
            string metodoPago,
            decimal descuento,
            decimal totalFinal,
            string numeroInterno,
            string formatoTicket,
            int? tipoComprobanteAfip,
            int? puntoVentaAfip,
            long? numeroComprobanteAfip,
            long? cae,
            string caeVto,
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
            int listaPrecioId = 1,
            bool esPresupuesto = false,
            int? clienteId = null,
            long? cajaSesionId = null,
            string? offlineSyncId = null,
            IReadOnlyList<VentaItemInsertRequest>? inlineItems = null,
            string? observaciones = null,
            Action<string>? onNumeroInternoChanged = null,
            bool skipStockAlReplay = false,
            long? remitoOrigenId = null,
            AfipFacturaRequest? afipRequest = null,
            string? pointOperationId = null,
            string? pointDraftHashEconomico = null)
        {
            // These three setup awaits run before any SQL is built or executed, and each database
            // query below runs after them.
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            // A client id of zero or less counts as no client. For example, clienteId 0 becomes
            // null, so ClienteId is stored as null and the current-account block further down is
            // skipped.
            var effectiveClienteId = clienteId.HasValue && clienteId.Value > 0 ? clienteId : (int?)null;

            // The receiver name is normalized with the effective client id and document before it
            // is bound, so the stored RazonSocialReceptor is the helper's result, not the raw
            // argument.
            razonSocialReceptor = ClienteNombreHelper.NormalizarNombrePersistido(razonSocialReceptor, metodoPago, effectiveClienteId, nroDocReceptor);

            // The engine flag selects the last-insert-id function, the row lock on the remito
            // query, and whether the slow-save warning at the end can be written.
            bool isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            string fechaExpression = "@FechaHora";
            // The instant is captured once and used both for the sale's FechaHora and for the
            // current-account movement date, so both rows carry the same moment.
            var fechaVentaUtc = DateTime.UtcNow;
            string lastId = isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()";
            // A sync id that is null, empty or whitespace is treated as absent; otherwise it is
            // trimmed, so "  abc " and "abc" refer to the same sale.
            var normalizedOfflineSyncId = string.IsNullOrWhiteSpace(offlineSyncId) ? null : offlineSyncId.Trim();
            // The ambient cart checkout is kept only when its CartId matches the normalized sync
            // id ordinally. When there is no scope, cartCheckout is already null; a scope whose
            // CartId is null still matches a sale without a sync id.
            var cartCheckout = CartStockCheckoutScope.Current;
            if (!string.Equals(cartCheckout?.CartId, normalizedOfflineSyncId, StringComparison.Ordinal))
                cartCheckout = null;
            // Budgets never consume a credit note: for esPresupuesto the note id is forced to null
            // regardless of the ambient scope.
            var saldoFavorNotaId = (!esPresupuesto ? SaleCreditNoteScope.CurrentNotaId : null);
            // The OfflineSyncId column and its value are appended together only when a sync id
            // exists; changing one fragment without the other breaks the column/value count of the
            // insert.
            string offlineSyncColumnSql = normalizedOfflineSyncId == null ? string.Empty : ", OfflineSyncId";
            string offlineSyncValueSql = normalizedOfflineSyncId == null ? string.Empty : ", @OfflineSyncId";

            // SucursalId and NumeroSucursal appear in the statement but are not bound here; they
            // are added inside the transaction once the branch is resolved.
            string sqlInsert = $@"INSERT INTO Ventas (
                            FechaHora, UpdatedAtUtc, MetodoPago, ListaPrecioId, Descuento, TotalFinal, NumeroInterno, FormatoTicket,
                            TipoComprobanteAfip, PuntoVentaAfip, NumeroComprobanteAfip, Cae, CaeVencimiento,
                            TipoDocReceptor, NroDocReceptor, RazonSocialReceptor, CondicionIvaReceptor, DomicilioReceptor,
                            Observaciones, TotalNetoGravado, TotalIva, MonedaId, MonedaCotizacion,
                            MontoPagado, Vuelto, SaldoFavor, VendedorId, EsPresupuesto, ClienteId, CajaSesionId, SucursalId, NumeroSucursal, RemitoOrigenId,
                            EmisorRazonSocial, EmisorDomicilio, EmisorCondicionIva, EmisorBusinessName, EmisorBusinessAddress,
                            EmisorIngresosBrutos, EmisorProvincia, EmisorCuit, EmisorInicioActividades{offlineSyncColumnSql}
                        ) VALUES (
                            {fechaExpression}, @UpdatedAtUtc, @MetodoPago, @ListaPrecioId, @Descuento, @TotalFinal, @NumeroInterno, @FormatoTicket,
                            @TipoComprobanteAfip, @PuntoVentaAfip, @NumeroComprobanteAfip, @Cae, @CaeVto,
                            @TipoDocReceptor, @NroDocReceptor, @RazonSocialReceptor, @CondIvaReceptor, @DomicilioReceptor,
                            @Observaciones, @TotalNetoGravado, @TotalIva, @MonedaId, @MonedaCotizacion,
                            @MontoPagado, @Vuelto, @SaldoFavor, @VendedorId, @EsPresupuesto, @ClienteId, @CajaSesionId, @SucursalId, @NumeroSucursal, @RemitoOrigenId,
                            @EmisorRazonSocial, @EmisorDomicilio, @EmisorCondicionIva, @EmisorBusinessName, @EmisorBusinessAddress,
                            @EmisorIngresosBrutos, @EmisorProvincia, @EmisorCuit, @EmisorInicioActividades{offlineSyncValueSql}
                        );";

            // The same parameter object is reused by every retry. Adding a name that already
            // exists replaces its value, which is how NumeroInterno, SucursalId and NumeroSucursal
            // are refreshed between attempts.
            var p = new DynamicParameters();
            // FechaHora is bound as an invariant-culture text of the UTC instant with seconds
            // precision, with no fractional seconds or offset.
            p.Add("FechaHora", fechaVentaUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DbType.String);
            p.Add("MetodoPago", metodoPago, DbType.String);
            p.Add("ListaPrecioId", listaPrecioId, DbType.Int32);
            // Decimal amounts go through AddDecimalParameter with explicit precision and scale;
            // paid amount, change and credit use precision 31, the other amounts 18, all with
            // scale 2.
            AddDecimalParameter(p, "Descuento", descuento, precision: 18, scale: 2);
            AddDecimalParameter(p, "TotalFinal", totalFinal, precision: 18, scale: 2);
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
            p.Add("Observaciones", observaciones, DbType.String);
        AddDecimalParameter(p, "TotalNetoGravado", totalNetoGravado, precision: 18, scale: 2);
        AddDecimalParameter(p, "TotalIva", totalIva, precision: 18, scale: 2);
            p.Add("MonedaId", monedaId, DbType.String);
            AddDecimalParameter(p, "MonedaCotizacion", monedaCotizacion, precision: 18, scale: 2);
            AddDecimalParameter(p, "MontoPagado", montoPagado, precision: 31, scale: 2);
            AddDecimalParameter(p, "Vuelto", vuelto, precision: 31, scale: 2);
            AddDecimalParameter(p, "SaldoFavor", saldoFavor, precision: 31, scale: 2);
            p.Add("EmisorRazonSocial", emisorRazonSocial, DbType.String);
            p.Add("EmisorDomicilio", emisorDomicilio, DbType.String);
            p.Add("EmisorCondicionIva", emisorCondicionIva, DbType.String);
            p.Add("EmisorBusinessName", emisorBusinessName, DbType.String);
            p.Add("EmisorBusinessAddress", emisorBusinessAddress, DbType.String);
            p.Add("EmisorIngresosBrutos", emisorIngresosBrutos, DbType.String);
            p.Add("EmisorProvincia", emisorProvincia, DbType.String);
            p.Add("EmisorCuit", emisorCuit, DbType.String);
            p.Add("EmisorInicioActividades", emisorInicioActividades, DbType.String);
            if (normalizedOfflineSyncId != null)
                p.Add("OfflineSyncId", normalizedOfflineSyncId, DbType.String);
            p.Add("VendedorId", vendedorId, DbType.Int32);
            // The budget flag is stored as integer 1 or 0.
            p.Add("EsPresupuesto", esPresupuesto ? 1 : 0, DbType.Int32);
            p.Add("ClienteId", effectiveClienteId, DbType.Int32);
            p.Add("CajaSesionId", cajaSesionId, DbType.Int64);
            p.Add("RemitoOrigenId", remitoOrigenId, DbType.Int64);
            // UpdatedAtUtc is read from the clock separately from fechaVentaUtc and passed through
            // NormalizeDateTime before binding.
            p.Add("UpdatedAtUtc", DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow), DbType.DateTime);

            // The stage timers are assigned inside the transaction lambda, so after retries they
            // hold the values of the last attempt that reached each stage; stages never reached
            // stay at zero.
            var persistSw = Stopwatch.StartNew();
            long resolveSucursalMs = 0;
            long numeroSucursalMs = 0;
            long insertVentaMs = 0;
            long lastIdMs = 0;
            long cuentaCorrienteMs = 0;
            long insertItemsMs = 0;
            int inlineItemsCount = inlineItems?.Count ?? 0;
            // Set inside the transaction so the retry path can ask for a new internal number in
            // the same branch; it is still null if the failure happened before the branch was
            // resolved.
            int? resolvedVentaSucursalId = null;
            int numeroInternoConflictAttempts = 0;
            long result;
            // The loop ends only through break (success or recovered sync duplicate). An
            // internal-number collision is retried up to five times, so there are at most six
            // attempts; any other exception, or a sixth collision, propagates to the caller.
            while (true)
            {
                try
                {
                    // Every query in the lambda uses the conn and tx it receives, so the sale, its
                    // movement, items, remito update, AFIP request and outbox row belong to the
                    // same transaction.
                    result = await RunInTransactionAsync(async (conn, tx) =>
                    {
                        int? remitoSucursalId = null;
                        if (remitoOrigenId.HasValue)
                        {
                            // On MySQL the remito row is selected FOR UPDATE and stays locked for
                            // the rest of the transaction; SQLite gets no lock clause.
                            var remitoLockSql = isMySql ? " FOR UPDATE" : string.Empty;
                            var remito = await conn.QuerySingleOrDefaultAsync<dynamic>(
                                new CommandDefinition("SELECT Estado, SucursalId, ImpactaStock FROM Remitos WHERE Id = @Id AND Origen = 1" + remitoLockSql,
                                    new { Id = remitoOrigenId.Value }, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)) as IDictionary<string, object>;
                            // Only a remito with Origen 1 and Estado 1 can be converted; a missing
                            // row or any other state throws before anything is inserted.
                            if (remito == null || Convert.ToInt32(remito["Estado"], CultureInfo.InvariantCulture) != 1)
                                throw new InvalidOperationException("Solo un remito directo emitido puede convertirse en venta.");
                            remitoSucursalId = Convert.ToInt32(remito["SucursalId"], CultureInfo.InvariantCulture);
                            // The remito must have ImpactaStock equal to 1; otherwise conversion
                            // is refused before the sale is written.
                            if (Convert.ToInt32(remito["ImpactaStock"], CultureInfo.InvariantCulture) != 1)
                                throw new InvalidOperationException("El remito no descontó stock al emitirse y requiere revisión antes de convertirlo.");
                        }
                        if (normalizedOfflineSyncId != null)
                        {
                            // Verificación de idempotencia antes de insertar: si ya existe una venta
                            // con este OfflineSyncId, se devuelve su Id y no se inserta otra fila.
                            var ventaExistenteId = await conn.ExecuteScalarAsync<long?>(
                                new CommandDefinition("SELECT Id FROM Ventas WHERE OfflineSyncId = @OfflineSyncId LIMIT 1",
                                    new { OfflineSyncId = normalizedOfflineSyncId }, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                            // The existing sale is linked again to the Point checkout data, and
                            // the lambda returns early, skipping the insert, movement, items and
                            // outbox row.
                            if (ventaExistenteId.HasValue && ventaExistenteId.Value > 0)
                            {
                                await AssociatePointCheckoutToVentaInTransactionAsync(conn, tx, ventaExistenteId.Value, pointOperationId, pointDraftHashEconomico, cancellationToken);
                                return ventaExistenteId.Value;
                            }
                        }
                        var stageSw = Stopwatch.StartNew();
                        // The sale's branch comes from the cash session; a remito from another
                        // branch is rejected before the branch number is reserved.
                        var ventaSucursalId = await ResolveVentaSucursalIdAsync(conn, cajaSesionId, tx, cancellationToken);
                        if (remitoSucursalId.HasValue && remitoSucursalId.Value != ventaSucursalId)
                            throw new InvalidOperationException("El remito debe convertirse desde una caja de la misma sucursal.");
                        resolvedVentaSucursalId = ventaSucursalId;
                        stageSw.Stop();
                        resolveSucursalMs = stageSw.ElapsedMilliseconds;
                        stageSw.Restart();
                        // The per-branch number is obtained inside the same transaction as the
                        // insert, for the Ventas table and the resolved branch; a retry obtains a
                        // new one.
                        var numeroSucursal = await GetNextNumeroSucursalAsync(conn, isMySql, "Ventas", ventaSucursalId, tx, cancellationToken);
                        stageSw.Stop();
                        numeroSucursalMs = stageSw.ElapsedMilliseconds;
                        // Bound here, not with the other parameters, because both values depend on
                        // this attempt's transaction; on a retry they replace the previous
                        // attempt's values.
                        p.Add("SucursalId", ventaSucursalId, DbType.Int32);
                        p.Add("NumeroSucursal", numeroSucursal, DbType.Int64);
                        stageSw.Restart();
                        await conn.ExecuteAsync(new CommandDefinition(sqlInsert, p, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                        stageSw.Stop();
                        insertVentaMs = stageSw.ElapsedMilliseconds;
                        stageSw.Restart();
                        // The last-insert-id query must come right after the Ventas insert on the
                        // same connection; placing another insert between them would make ventaId
                        // point to that other row.
                        long ventaId = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT " + lastId + ";", null, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                        stageSw.Stop();
                        lastIdMs = stageSw.ElapsedMilliseconds;
                        // The Point checkout link and the credit-note consumption need the new
                        // ventaId, so they run only after it is read.
                        await AssociatePointCheckoutToVentaInTransactionAsync(conn, tx, ventaId, pointOperationId, pointDraftHashEconomico, cancellationToken);
                        if (saldoFavorNotaId.HasValue)
                            await ConsumirNotaCreditoEnTransaccionAsync(conn, tx, saldoFavorNotaId.Value, ventaId, cancellationToken);

                        // A current-account charge is considered only for a sale with an effective
                        // client and a non-blank payment method.
                        if (effectiveClienteId.HasValue && !string.IsNullOrWhiteSpace(metodoPago))
                        {
                            stageSw.Restart();
                            decimal importeCuentaCorriente = 0;

                            // A payment method written as a JSON array is read as a list of items,
                            // and the charge is the sum of the amounts whose method is "Cuenta
                            // Corriente", ignoring case. Example: amounts 100 in another method
                            // and 250 in "Cuenta Corriente" give 250. Credit is not subtracted in
                            // this branch.
                            if (metodoPago.Trim().StartsWith("[") && metodoPago.Trim().EndsWith("]"))
                            {
                                try
                                {
                                    var list = System.Text.Json.JsonSerializer.Deserialize<List<MetodoPagoItem>>(metodoPago);
                                    if (list != null)
                                    {
                                        importeCuentaCorriente = list.Where(ch => string.Equals(ch.Metodo, "Cuenta Corriente", StringComparison.OrdinalIgnoreCase)).Sum(db => db.Monto);
                                    }
                                }
                                catch { }
                            }
                            else if (metodoPago.Trim().Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a single "Cuenta Corriente" payment the charge is the total
                                // minus the credit, floored at zero. In a foreign currency with a
                                // positive rate, the credit is first converted into the sale
                                // currency: credit 1000 at rate 500 gives 2.00, so a total of 10
                                // leaves 8.
                                decimal saldoFavorOrigen = saldoFavor;
                                if (!string.IsNullOrWhiteSpace(monedaId) && !monedaId.Equals("PES", StringComparison.OrdinalIgnoreCase) && monedaCotizacion > 0)
                                {
                                    saldoFavorOrigen = decimal.Round(saldoFavor / monedaCotizacion, 2, MidpointRounding.AwayFromZero);
                                }
                                importeCuentaCorriente = Math.Max(0, totalFinal - saldoFavorOrigen);
                            }

                            // A charge of zero or less writes no movement.
                            if (importeCuentaCorriente > 0)
                            {
                                decimal importeEnPesos = importeCuentaCorriente;
                                decimal? importeOriginal = null;
                                decimal? cotizacion = null;
                                string monedaMovimiento = "PES";

                                // For a foreign currency, the original amount and the rate are
                                // kept and the peso amount is the product; a non-positive rate is
                                // taken as 1. Example: 8 at rate 500 gives 4000.
                                if (!string.IsNullOrEmpty(monedaId) && !monedaId.Equals("PES", StringComparison.OrdinalIgnoreCase))
                                {
                                    monedaMovimiento = monedaId;
                                    importeOriginal = importeCuentaCorriente;
                                    decimal cot = monedaCotizacion > 0 ? monedaCotizacion : 1m;
                                    cotizacion = cot;
                                    importeEnPesos = importeCuentaCorriente * cot;
                                }

                                // The running balance comes from the client's movement with the
                                // highest Id (limited to the sale's branch when operational data
                                // is scoped by branch, with a null branch counted as 1); with no
                                // prior movement it starts at 0. Example: previous 1500 plus 4000
                                // gives a SaldoHistorico of 5500.
                                string saldoSql = "SELECT SaldoHistorico FROM MovimientosCuentaCorriente WHERE ClienteId = @Id";
                                var saldoParams = new DynamicParameters();
                                saldoParams.Add("Id", effectiveClienteId.Value, DbType.Int32);
                                if (ShouldScopeOperationalDataBySucursal())
                                {
                                    saldoSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                                    saldoParams.Add("SucursalId", ventaSucursalId, DbType.Int32);
                                }
                                saldoSql += " ORDER BY Id DESC LIMIT 1";

                                decimal saldoAnterior = (await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(saldoSql, saldoParams, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken))) ?? 0m;
                                decimal nuevoSaldoHistorico = saldoAnterior + importeEnPesos;

                                // The movement row points to the sale through ReferenciaId and
                                // stores the peso amount as Importe, with the original amount and
                                // rate only for foreign currency.
                                string sqlCC = @"INSERT INTO MovimientosCuentaCorriente (
                                        ClienteId, SucursalId, Fecha, TipoMovimiento, Importe, ReferenciaId, Descripcion, SaldoHistorico,
                                        MonedaId, ImporteOriginal, Cotizacion
                                    ) VALUES (
                                        @ClienteId, @SucursalId, @FechaMovimiento, 1, @Importe, @ReferenciaId, @Descripcion, @SaldoHistorico,
                                        @MonedaId, @ImporteOriginal, @Cotizacion
                                    );";

                                var paramsCC = new DynamicParameters();
                                paramsCC.Add("ClienteId", effectiveClienteId.Value);
                                paramsCC.Add("SucursalId", ventaSucursalId, DbType.Int32);
                                AddUtcDateTimeParameter(paramsCC, "FechaMovimiento", fechaVentaUtc);
                                AddDecimalParameter(paramsCC, "Importe", importeEnPesos, precision: 18, scale: 2);
                                paramsCC.Add("ReferenciaId", ventaId);

                                // numeroInterno is captured by the lambda, so after a retry the
                                // description uses the regenerated number. Foreign-currency sales
                                // append the original amount and currency code.
                                string descVenta = "Venta Nro: " + numeroInterno;
                                if (!string.IsNullOrEmpty(monedaMovimiento) && !monedaMovimiento.Equals("PES") && importeOriginal.HasValue)
                                {
                                    descVenta += $" ({CurrencyFormatter.FormatNumber(importeOriginal.Value)} {monedaMovimiento})";
                                }

                                paramsCC.Add("Descripcion", descVenta);

                                AddDecimalParameter(paramsCC, "SaldoHistorico", nuevoSaldoHistorico, precision: 18, scale: 2);
                                paramsCC.Add("MonedaId", monedaMovimiento);
                                // ImporteOriginal and Cotizacion are added as null when absent so
                                // every named parameter in the insert has a binding.
                                if (importeOriginal.HasValue)
                                {
                                    AddDecimalParameter(paramsCC, "ImporteOriginal", importeOriginal.Value, precision: 18, scale: 2);
                                }
                                else
                                {
                                    paramsCC.Add("ImporteOriginal", null);
                                }

                                if (cotizacion.HasValue)
                                {
                                    AddDecimalParameter(paramsCC, "Cotizacion", cotizacion.Value, precision: 18, scale: 2);
                                }
                                else
                                {
                                    paramsCC.Add("Cotizacion", null);
                                }

                                await conn.ExecuteAsync(new CommandDefinition(sqlCC, paramsCC, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                            }
                            stageSw.Stop();
                            cuentaCorrienteMs = stageSw.ElapsedMilliseconds;
                        }

                        stageSw.Restart();
                        // Items are inserted only for a non-empty inline list, tagged with the
                        // sale's Id and branch.
                        if (inlineItems != null && inlineItems.Count > 0)
                            await InsertVentaItemsInternalAsync(conn, tx, ventaId, ventaSucursalId, inlineItems, cancellationToken);

                        // For a real sale not coming from a remito, the inline items are grouped
                        // per product (ignoring non-positive product ids and quantities), with
                        // quantities summed and adjusted by AjustarAPeso. Example: two lines of
                        // one product with 1.5 and 2 give one target of AjustarAPeso(3.5). These
                        // must equal the confirmed cart's targets, or the save throws.
                        if (cartCheckout != null && !esPresupuesto && !remitoOrigenId.HasValue)
                        {
                            var saleTargets = (inlineItems ?? Array.Empty<VentaItemInsertRequest>())
                                .Where(item => item.ProductoId > 0 && item.Cantidad > 0)
                                .GroupBy(item => item.ProductoId)
                                .ToDictionary(group => group.Key, group => PesoHelper.AjustarAPeso(group.Sum(item => item.Cantidad)));
                            if (!SameTargets(cartCheckout.Targets, saleTargets))
                                throw new InvalidOperationException("Los productos a guardar no coinciden con el carrito confirmado. No se registró la venta.");
                            // The confirmed cart targets are applied inside this same transaction,
                            // marked as finalizing the sale.
                            await ApplyCartTargetsInTransactionAsync(conn, tx, cartCheckout.CartId, long.MaxValue, cartCheckout.Targets, null, finalizeSale: true, replay: true, outbox: null, cancellationToken: cancellationToken);
                        }
                        stageSw.Stop();
                        insertItemsMs = stageSw.ElapsedMilliseconds;

                        // The update repeats the state and origin conditions, so exactly one
                        // affected row proves the remito was still convertible; any other count
                        // throws.
                        if (remitoOrigenId.HasValue)
                        {
                            var converted = await conn.ExecuteAsync(new CommandDefinition(@"
                        UPDATE Remitos
                        SET Estado = 2,
                            ConvertidoEn = @Ahora,
                            UpdatedAtUtc = @Ahora
                        WHERE Id = @Id AND Estado = 1 AND Origen = 1",
                                new { Id = remitoOrigenId.Value, Ahora = DateTime.Now }, tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                            if (converted != 1)
                                throw new InvalidOperationException("El remito ya no se encuentra disponible para convertir.");
                        }

                        // The AFIP request is copied with VentaId set to the new sale, serialized,
                        // and queued with state 0 and zero attempts; its dedupe key is built from
                        // the sale id, the request and its JSON.
                        if (afipRequest != null)
                        {
                            // Guardamos el request de AFIP en AfipPendientes dentro
                            // de la misma transacción.
                            var reqConVentaId = afipRequest with { VentaId = ventaId };
                            var reqJson = System.Text.Json.JsonSerializer.Serialize(reqConVentaId);
                            var dedupeKey = BuildAfipPendienteDedupeKey(ventaId, reqConVentaId, reqJson);
                            await conn.ExecuteAsync(
                                new CommandDefinition(@"
                        INSERT INTO AfipPendientes (VentaId, RequestJson, Estado, Intentos, FechaCreacion, DedupeKey)
                        VALUES (@VentaId, @RequestJson, @Estado, 0, @FechaCreacion, @DedupeKey)",
                                    new { VentaId = ventaId, RequestJson = reqJson, Estado = 0, FechaCreacion = DateTime.UtcNow, DedupeKey = dedupeKey },
                                    tx, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                        }

                        // The outbox row is written for every saved sale, with the normalized sync
                        // id, which may be null.
                        await InsertOfflineSaleOutboxRowInTransactionAsync(conn, tx, ventaId, normalizedOfflineSyncId, cancellationToken);

                        return ventaId;
                    }, cancellationToken);
                    // A completed transaction leaves the retry loop with result holding the new or
                    // existing sale Id.
                    break;
                }
                catch (Exception ex) when (normalizedOfflineSyncId != null && IsVentaOfflineSyncDuplicateException(ex))
                {
                    // Si otra operación insertó primero la misma venta, se devuelve su Id
                    // sin una segunda fila ni excepción al caller.
                    var ventaExistenteId = await ExecuteScalarAsync<long?>(
                        "SELECT Id FROM Ventas WHERE OfflineSyncId = @OfflineSyncId LIMIT 1",
                        new { OfflineSyncId = normalizedOfflineSyncId }, cancellationToken);
                    // The lookup runs outside the failed transaction. If a sale with this sync id
                    // exists, it is linked to the Point checkout data, logged and returned; if
                    // not, the original exception is rethrown.
                    if (ventaExistenteId.HasValue && ventaExistenteId.Value > 0)
                    {
                        await AssociatePointCheckoutToVentaAsync(ventaExistenteId.Value, pointOperationId, pointDraftHashEconomico, cancellationToken);
                        AppLog.Info("DatabaseHelper", "VentaOfflineIdempotente", "La venta ya estaba persistida; se reutilizó su identificador después de un conflicto de idempotencia.",
                            "RECUPERADO",
                            extra: new Dictionary<string, string>
                            {
                                ["VentaId"] = ventaExistenteId.Value.ToString(CultureInfo.InvariantCulture),
                                ["OfflineSyncId"] = normalizedOfflineSyncId
                            });
                        result = ventaExistenteId.Value;
                        break;
                    }
                    throw;
                }
                catch (Exception ex) when (IsVentaNumeroInternoDuplicateException(ex) && numeroInternoConflictAttempts < 5)
                {
                    // Each collision increments the attempt counter, obtains a fresh internal
                    // number for the branch resolved in the failed attempt, and replaces the bound
                    // value before the loop runs the transaction again.
                    numeroInternoConflictAttempts++;
                    var numeroInternoAnterior = numeroInterno;
                    var numeroInternoNuevo = await GetNextNumeroInternoAsync(cancellationToken, resolvedVentaSucursalId);
                    numeroInterno = numeroInternoNuevo;
                    p.Add("NumeroInterno", numeroInterno, DbType.String);
                    // The caller is told about the new number before the next attempt, so anything
                    // it prints or shows can use the number that will be stored.
                    onNumeroInternoChanged?.Invoke(numeroInterno);
                    AppLog.Advertencia("DatabaseHelper", "VentaNumeroInternoDuplicado", "El numero interno ya existia en la sucursal; se genero otro y se reintento la persistencia.",
                        "RECUPERADO",
                        extra: new Dictionary<string, string>
                        {
                            ["NumeroInternoAnterior"] = numeroInternoAnterior,
                            ["NumeroInternoNuevo"] = numeroInterno,
                            ["SucursalId"] = resolvedVentaSucursalId?.ToString(CultureInfo.InvariantCulture),
                            ["Intento"] = numeroInternoConflictAttempts.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }

            persistSw.Stop();
            // The slow-save warning is only written for the MySQL engine when the whole method,
            // retries included, took at least SlowDbFileLogThresholdMs; it reports the per-stage
            // timings of the last attempt.
            if (persistSw.ElapsedMilliseconds >= SlowDbFileLogThresholdMs && _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Advertencia("DatabaseHelper", "InsertVentaPersistenciaLenta", "Persistencia de venta lenta en Nube.",
                    "LENTO", duracionMs: persistSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["ResolveSucursalMs"] = resolveSucursalMs.ToString(CultureInfo.InvariantCulture),
                        ["NumeroSucursalMs"] = numeroSucursalMs.ToString(CultureInfo.InvariantCulture),
                        ["InsertVentaMs"] = insertVentaMs.ToString(CultureInfo.InvariantCulture),
                        ["LastIdMs"] = lastIdMs.ToString(CultureInfo.InvariantCulture),
                        ["CuentaCorrienteMs"] = cuentaCorrienteMs.ToString(CultureInfo.InvariantCulture),
                        ["InsertItemsMs"] = insertItemsMs.ToString(CultureInfo.InvariantCulture),
                        ["Items"] = inlineItemsCount.ToString(CultureInfo.InvariantCulture),
                        ["ClienteId"] = effectiveClienteId?.ToString(CultureInfo.InvariantCulture),
                        ["CajaSesionId"] = cajaSesionId?.ToString(CultureInfo.InvariantCulture)
                    });
            }

            // result is either the newly inserted sale Id or the Id of the sale already stored
            // under the same sync id.
            return result;
        }
    }
}
