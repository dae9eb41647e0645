/*
 * Saves a NotaAfip header together with its associated vouchers and item lines, inserting a new
 * row when the note's Id is zero or negative and updating the existing row otherwise. Before any
 * transaction starts, it makes sure the tables exist and gives the note an internal number if it
 * has none. Inside the delegate passed to RunInTransactionAsync, every command shares one
 * connection and transaction. The delegate resolves the branch, keeps or reserves a per-branch
 * sequence number, writes the header, replaces the child rows, and marks the linked sale. The
 * passed nota object is changed along the way, so the caller sees the assigned numbers and branch
 * data, and the method returns the note's Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Inserta o actualiza una nota en NotasAfip, sus comprobantes asociados y sus ítems.
        /// </summary>
        public async Task<long> SaveNotaAfipAsync(NotaAfip nota, IEnumerable<NotaComprobanteAsociado>? comprobantes = null, IEnumerable<NotaItemDetalle>? items = null, CancellationToken cancellationToken = default)
        {
            // A null note is rejected before any database work or logging happens.
            if (nota is null) throw new ArgumentNullException(nameof(nota));

            // Both schema checks run before the internal number is requested and before the
            // transaction opens, so the later queries find NotasAfip and NotaItems in place.
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            // A null voucher list becomes empty rather than being skipped, so the associated
            // vouchers are still deleted further down; passing null clears them. Items are handled
            // differently.
            comprobantes ??= Array.Empty<NotaComprobanteAsociado>();
            // Items stay null when none are given, which later means that existing item rows are
            // left alone. Otherwise they are copied to a list so they can be counted and iterated.
            var itemsList = items?.ToList();

            // The engine flag is passed to GetNextNumeroSucursalAsync. The insert branch repeats
            // the same comparison on _engine to choose its last-id query.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            // A blank or whitespace-only internal number is replaced with the next one from
            // GetNextNumeroInternoAsync. This happens outside the transaction and is logged as a
            // recovered warning that records the assigned value.
            if (string.IsNullOrWhiteSpace(nota.NumeroInterno))
            {
                try
                {
                    nota.NumeroInterno = await GetNextNumeroInternoAsync(cancellationToken);
                    AppLog.Advertencia(
                        "Notas",
                        "AsignarNumeroInternoNota",
                        "Se recibió una nota sin número interno y se asignó uno antes de persistirla.",
                        resultado: "RECUPERADO",
                        extra: new Dictionary<string, string?>
                        {
                            ["NotaId"] = nota.Id <= 0 ? "NUEVA" : nota.Id.ToString(CultureInfo.InvariantCulture),
                            ["VentaId"] = nota.VentaId?.ToString(CultureInfo.InvariantCulture),
                            ["TipoNota"] = nota.TipoNota,
                            ["EsFiscal"] = nota.EsFiscal ? "SI" : "NO",
                            ["PuntoVenta"] = nota.PuntoVenta.ToString(CultureInfo.InvariantCulture),
                            ["NumeroComprobante"] = nota.NumeroComprobante?.ToString(CultureInfo.InvariantCulture),
                            ["NumeroInternoAsignado"] = nota.NumeroInterno
                        });
                }
                catch (Exception ex)
                {
                    // If numbering fails, the error is logged and rethrown wrapped with the
                    // original as its inner exception. Because the transaction has not started
                    // yet, no note rows have been written.
                    AppLog.Error(
                        "Notas",
                        "AsignarNumeroInternoNota",
                        "No se pudo asignar número interno a una nota antes de persistirla.",
                        ex,
                        resultado: "FALLA",
                        extra: new Dictionary<string, string?>
                        {
                            ["NotaId"] = nota.Id <= 0 ? "NUEVA" : nota.Id.ToString(CultureInfo.InvariantCulture),
                            ["VentaId"] = nota.VentaId?.ToString(CultureInfo.InvariantCulture),
                            ["TipoNota"] = nota.TipoNota,
                            ["EsFiscal"] = nota.EsFiscal ? "SI" : "NO"
                        });
                    throw new InvalidOperationException("No se pudo asignar número interno a la nota.", ex);
                }
            }
            else
            {
                // A number supplied by the caller is stored trimmed, so surrounding spaces never
                // reach the NumeroInterno column.
                nota.NumeroInterno = nota.NumeroInterno.Trim();
            }

            // A blank creator name is stored as NULL rather than as an empty or whitespace string.
            var createdBy = string.IsNullOrWhiteSpace(nota.CreadaPorUsuario) ? null : nota.CreadaPorUsuario.Trim();

            // The value returned by the delegate (the note Id) becomes this method's result.
            return await RunInTransactionAsync(async (conn, tx) =>
            {
                var parametros = new DynamicParameters();
                parametros.Add("VentaId", nota.VentaId, DbType.Int64);
                parametros.Add("CajaSesionId", nota.CajaSesionId, DbType.Int64);
                // Only a positive origin invoice id is kept. For example, 0 or -3 becomes null,
                // and the origin invoice number is then nulled as well, so a number is never
                // stored without its id.
                var facturaOrigenId = nota.FacturaOrigenId is > 0 ? nota.FacturaOrigenId : null;
                parametros.Add("FacturaOrigenId", facturaOrigenId, DbType.Int64);
                parametros.Add("FacturaOrigenNumero", facturaOrigenId.HasValue ? nota.FacturaOrigenNumero : null, DbType.String);
                parametros.Add("TipoNota", nota.TipoNota, DbType.String);
                parametros.Add("Letra", nota.Letra, DbType.String);
                parametros.Add("TipoCbte", nota.TipoCbte, DbType.Int32);
                parametros.Add("PuntoVenta", nota.PuntoVenta, DbType.Int32);
                parametros.Add("NumeroComprobante", nota.NumeroComprobante, DbType.Int64);
                parametros.Add("NumeroInterno", nota.NumeroInterno, DbType.String);
                parametros.Add("Cae", nota.Cae, DbType.Int64);
                parametros.Add("VencimientoCae", nota.VencimientoCae, DbType.String);
                parametros.Add("FechaEmision", nota.FechaEmision, DbType.String);
                parametros.Add("Motivo", nota.Motivo, DbType.String);
                parametros.Add("Observaciones", nota.Observaciones, DbType.String);
                // The boolean fiscal flag is stored as the integer 1 or 0.
                parametros.Add("EsFiscal", nota.EsFiscal ? 1 : 0, DbType.Int32);
                // Decimal values go through AddDecimalParameter with a decimal count. The total
                // uses 2 and the exchange rate uses 4.
                AddDecimalParameter(parametros, "Total", nota.Total, 2);
                parametros.Add("MonedaId", nota.MonedaId, DbType.String);
                AddDecimalParameter(parametros, "MonedaCotizacion", nota.MonedaCotizacion, 4);
                parametros.Add("MetodoPago", nota.MetodoPago, DbType.String);
                parametros.Add("ModalidadCredito", nota.ModalidadCredito, DbType.String);
                parametros.Add("Estado", nota.Estado, DbType.String);
                parametros.Add("PdfPath", nota.PdfPath, DbType.String);
                parametros.Add("DocTipoReceptor", nota.DocTipoReceptor, DbType.Int32);
                parametros.Add("DocNroReceptor", nota.DocNroReceptor, DbType.Int64);
                parametros.Add("NombreReceptor", nota.NombreReceptor, DbType.String);
                parametros.Add("CondicionIvaReceptor", nota.CondicionIvaReceptor, DbType.Int32);
                parametros.Add("DomicilioReceptor", nota.DomicilioReceptor, DbType.String);
                parametros.Add("CreadaPorUsuario", createdBy, DbType.String);
                // CreatedUtc keeps the note's own value, or the current time when it has none.
                // Only the INSERT statement uses it, because the UPDATE statement never sets
                // CreatedUtc. UpdatedUtc is always the current time.
                parametros.Add("CreatedUtc", DateTimeUtcHandler.NormalizeDateTime(nota.CreatedUtc ?? DateTime.UtcNow), DbType.DateTime);
                parametros.Add("UpdatedUtc", DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow), DbType.DateTime);

                // The branch is resolved from the linked sale inside the same transaction. It
                // seeds both the duplicate check and the sequence reservation.
                var notaSucursalId = await ResolveNotaSucursalIdAsync(conn, nota.VentaId, tx, cancellationToken);
                long? numeroSucursal = nota.NumeroSucursal;

                long notaId;

                // An Id of zero or below is treated as a new note.
                if (nota.Id <= 0)
                {
                    // A positive NumeroSucursal from the caller is accepted only if no row in the
                    // same branch already uses it. COALESCE makes rows with a null SucursalId
                    // count as branch 1. For example, if 15 is received and one row in the branch
                    // already has 15, the count is 1, a warning is logged, and the number is
                    // discarded.
                    var numeroSucursalRecibido = numeroSucursal ?? 0L;
                    if (numeroSucursalRecibido > 0)
                    {
                        var cantidadDuplicados = await conn.ExecuteScalarAsync<long>(
                            new CommandDefinition(
                                @"SELECT COUNT(*)
                               FROM NotasAfip
                               WHERE COALESCE(SucursalId, 1) = @SucursalId
                                 AND NumeroSucursal = @NumeroSucursal;",
                                new { SucursalId = notaSucursalId, NumeroSucursal = numeroSucursalRecibido },
                                transaction: tx,
                                cancellationToken: cancellationToken));

                        if (cantidadDuplicados > 0)
                        {
                            AppLog.Advertencia(
                                "Notas",
                                "NumeroSucursalNotaDuplicado",
                                "Se recibió una nota nueva con NumeroSucursal ya usado; se reservará un nuevo número para evitar duplicados.",
                                resultado: "RECUPERADO",
                                extra: new Dictionary<string, string?>
                                {
                                    ["VentaId"] = nota.VentaId?.ToString(CultureInfo.InvariantCulture),
                                    ["TipoNota"] = nota.TipoNota,
                                    ["NumeroInterno"] = nota.NumeroInterno,
                                    ["SucursalId"] = notaSucursalId.ToString(CultureInfo.InvariantCulture),
                                    ["NumeroSucursalRecibido"] = numeroSucursalRecibido.ToString(CultureInfo.InvariantCulture),
                                    ["Duplicados"] = cantidadDuplicados.ToString(CultureInfo.InvariantCulture)
                                });

                            numeroSucursal = null;
                        }
                    }

                    // A number that was null, zero, negative or discarded above is replaced by a
                    // newly reserved one for this branch in NotasAfip.
                    if ((numeroSucursal ?? 0L) <= 0)
                    {
                        numeroSucursal = await GetNextNumeroSucursalAsync(conn, isMySql, "NotasAfip", notaSucursalId, tx, cancellationToken);
                    }

                    // The resolved branch and number are written back to the caller's note before
                    // the insert.
                    nota.SucursalId = notaSucursalId;
                    nota.NumeroSucursal = numeroSucursal;
                    // The branch code is looked up only when the caller has not already set one.
                    nota.SucursalCodigo ??= await GetSucursalCodigoAsync(conn, notaSucursalId, tx, cancellationToken);
                    parametros.Add("SucursalId", notaSucursalId, DbType.Int32);
                    parametros.Add("NumeroSucursal", numeroSucursal, DbType.Int64);

                    // The last-inserted-id query runs in the same command as the INSERT.
                    // LAST_INSERT_ID() is used for MySQL, and SQLite's last_insert_rowid() for any
                    // other engine. ExecuteScalarAsync returns that value as the new Id.
                    var insertSql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                        ? "SELECT LAST_INSERT_ID();"
                        : "SELECT last_insert_rowid();";

                    var sql = @"INSERT INTO NotasAfip (
                            VentaId, FacturaOrigenId, FacturaOrigenNumero, TipoNota, Letra, TipoCbte, PuntoVenta, NumeroComprobante,
                            NumeroInterno, SucursalId, NumeroSucursal, Cae, VencimientoCae, FechaEmision, Motivo, Observaciones, EsFiscal, Total, MonedaId,
                            MonedaCotizacion, MetodoPago, ModalidadCredito, Estado, PdfPath, DocTipoReceptor, DocNroReceptor, NombreReceptor,
                           CondicionIvaReceptor, DomicilioReceptor, CreadaPorUsuario, CreatedUtc, UpdatedUtc, CajaSesionId)
                        VALUES (
                            @VentaId, @FacturaOrigenId, @FacturaOrigenNumero, @TipoNota, @Letra, @TipoCbte, @PuntoVenta, @NumeroComprobante,
                            @NumeroInterno, @SucursalId, @NumeroSucursal, @Cae, @VencimientoCae, @FechaEmision, @Motivo, @Observaciones, @EsFiscal, @Total, @MonedaId,
                            @MonedaCotizacion, @MetodoPago, @ModalidadCredito, @Estado, @PdfPath, @DocTipoReceptor, @DocNroReceptor, @NombreReceptor,
                            @CondicionIvaReceptor, @DomicilioReceptor, @CreadaPorUsuario, @CreatedUtc, @UpdatedUtc, @CajaSesionId);
                        " + insertSql;

                    notaId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, parametros, transaction: tx, cancellationToken: cancellationToken));
                }
                else
                {
                    // On update, the stored row must exist. A missing Id throws inside the
                    // transaction, so no child rows are touched.
                    var scoped = await GetScopedEntityRowAsync(conn, "NotasAfip", nota.Id, tx, cancellationToken)
                        ?? throw new InvalidOperationException($"No se encontró la nota ARCA con ID {nota.Id}.");

                    // When operational data is scoped by branch, a stored row that has a positive
                    // branch different from the resolved one cannot be modified.
                    if (ShouldScopeOperationalDataBySucursal() && scoped.SucursalId > 0 && scoped.SucursalId != notaSucursalId)
                    {
                        throw new InvalidOperationException("No se puede modificar una nota de otra sucursal en modo catálogo separado.");
                    }

                    // A positive stored branch overrides the one resolved from the sale. For the
                    // number, a positive stored value wins, then a positive value from the caller,
                    // and only then a newly reserved one. For example, stored null with caller 7
                    // gives 7.
                    notaSucursalId = scoped.SucursalId > 0 ? scoped.SucursalId : notaSucursalId;
                    numeroSucursal = scoped.NumeroSucursal is > 0
                        ? scoped.NumeroSucursal
                        : (numeroSucursal is > 0 ? numeroSucursal : await GetNextNumeroSucursalAsync(conn, isMySql, "NotasAfip", notaSucursalId, tx, cancellationToken));
                    nota.SucursalId = notaSucursalId;
                    nota.NumeroSucursal = numeroSucursal;
                    nota.SucursalCodigo ??= await GetSucursalCodigoAsync(conn, notaSucursalId, tx, cancellationToken);
                    parametros.Add("Id", nota.Id, DbType.Int64);
                    parametros.Add("SucursalId", notaSucursalId, DbType.Int32);
                    parametros.Add("NumeroSucursal", numeroSucursal, DbType.Int64);

                    // CajaSesionId, SucursalId and NumeroSucursal are only filled in when the
                    // stored values are missing (or, for SucursalId, not positive). The values
                    // computed above therefore never overwrite existing branch data. Every other
                    // listed column takes the new value.
                    var updateSql = @"UPDATE NotasAfip SET
                            CajaSesionId = COALESCE(CajaSesionId, @CajaSesionId),
                            VentaId = @VentaId,
                            FacturaOrigenId = @FacturaOrigenId,
                            FacturaOrigenNumero = @FacturaOrigenNumero,
                            TipoNota = @TipoNota,
                            Letra = @Letra,
                            TipoCbte = @TipoCbte,
                            PuntoVenta = @PuntoVenta,
                            NumeroComprobante = @NumeroComprobante,
                            NumeroInterno = @NumeroInterno,
                            Cae = @Cae,
                            VencimientoCae = @VencimientoCae,
                            FechaEmision = @FechaEmision,
                            Motivo = @Motivo,
                            Observaciones = @Observaciones,
                            EsFiscal = @EsFiscal,
                            Total = @Total,
                            MonedaId = @MonedaId,
                            MonedaCotizacion = @MonedaCotizacion,
                            MetodoPago = @MetodoPago,
                            ModalidadCredito = @ModalidadCredito,
                            Estado = @Estado,
                            PdfPath = @PdfPath,
                            DocTipoReceptor = @DocTipoReceptor,
                            DocNroReceptor = @DocNroReceptor,
                            NombreReceptor = @NombreReceptor,
                            CondicionIvaReceptor = @CondicionIvaReceptor,
                            DomicilioReceptor = @DomicilioReceptor,
                            CreadaPorUsuario = @CreadaPorUsuario,
                            SucursalId = CASE WHEN SucursalId IS NULL OR SucursalId <= 0 THEN @SucursalId ELSE SucursalId END,
                            NumeroSucursal = COALESCE(NumeroSucursal, @NumeroSucursal),
                            UpdatedUtc = @UpdatedUtc
                        WHERE Id = @Id;";

                    await conn.ExecuteAsync(new CommandDefinition(updateSql, parametros, transaction: tx, cancellationToken: cancellationToken));
                    // For an update, the returned Id is the caller's own Id, because the UPDATE
                    // statement produces none.
                    notaId = nota.Id;
                }

                // Associated vouchers are always replaced: every existing row for the note is
                // deleted, and then only the given vouchers are inserted again.
                await conn.ExecuteAsync(new CommandDefinition("DELETE FROM NotaComprobantesAsociados WHERE NotaId = @NotaId;", new { NotaId = notaId }, transaction: tx, cancellationToken: cancellationToken));

                if (comprobantes.Any())
                {
                    foreach (var comp in comprobantes)
                    {
                        // Each voucher gets its own parameter set tied to the note Id that was
                        // just inserted or updated.
                        var detParametros = new DynamicParameters();
                        detParametros.Add("NotaId", notaId, DbType.Int64);
                        detParametros.Add("TipoCbte", comp.TipoCbte, DbType.Int32);
                        detParametros.Add("PuntoVenta", comp.PuntoVenta, DbType.Int32);
                        detParametros.Add("NumeroComprobante", comp.NumeroComprobante, DbType.Int64);
                        detParametros.Add("CuitContraparte", comp.CuitContraparte, DbType.Int64);
                        detParametros.Add("FechaComprobante", comp.FechaComprobante, DbType.String);
                        detParametros.Add("MonedaId", comp.MonedaId, DbType.String);
                        // The voucher amount uses 2 decimals, the same as the note total.
                        AddDecimalParameter(detParametros, "Importe", comp.Importe, 2);

                        var detSql = @"INSERT INTO NotaComprobantesAsociados (
                            NotaId, TipoCbte, PuntoVenta, NumeroComprobante, CuitContraparte, FechaComprobante, MonedaId, Importe)
                        VALUES (
                            @NotaId, @TipoCbte, @PuntoVenta, @NumeroComprobante, @CuitContraparte, @FechaComprobante, @MonedaId, @Importe);";

                        await conn.ExecuteAsync(new CommandDefinition(detSql, detParametros, transaction: tx, cancellationToken: cancellationToken));
                    }
                }

                // A null item list leaves the stored items untouched. Any non-null list, including
                // an empty one, deletes the existing items first, so an empty list clears them.
                if (itemsList is not null)
                {
                    await conn.ExecuteAsync(new CommandDefinition("DELETE FROM NotaItems WHERE NotaId = @NotaId;", new { NotaId = notaId }, transaction: tx, cancellationToken: cancellationToken));

                    if (itemsList.Count > 0)
                    {
                        foreach (var it in itemsList)
                        {
                            var itemParams = new DynamicParameters();
                            itemParams.Add("NotaId", notaId, DbType.Int64);
                            itemParams.Add("ProductoId", it.ProductoId, DbType.Int32);
                            itemParams.Add("Articulo", it.Articulo, DbType.String);
                            // Quantity uses 3 decimals while prices, amounts and VAT rate use 2.
                            AddDecimalParameter(itemParams, "Cantidad", it.Cantidad, 3);
                            AddDecimalParameter(itemParams, "PrecioUnitario", it.PrecioUnitario, 2);
                            AddDecimalParameter(itemParams, "Importe", it.Importe, 2);
                            AddDecimalParameter(itemParams, "AlicuotaIva", it.AlicuotaIva, 2);
                            // A missing unit cost is stored as zero rather than NULL.
                            AddDecimalParameter(itemParams, "CostoUnitario", it.CostoUnitario ?? 0m, 2);
                            // Both boolean flags are stored as 1 or 0.
                            itemParams.Add("ReingresarAlStock", it.ReingresarAlStock ? 1 : 0, DbType.Int32);
                            itemParams.Add("VentaPorPeso", it.VentaPorPeso ? 1 : 0, DbType.Int32);
                            itemParams.Add("UnidadMedida", it.UnidadMedida, DbType.String);

                            var itemSql = @"INSERT INTO NotaItems (
                                NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva,
                                CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida)
                            VALUES (
                                @NotaId, @ProductoId, @Articulo, @Cantidad, @PrecioUnitario, @Importe, @AlicuotaIva,
                                @CostoUnitario, @ReingresarAlStock, @VentaPorPeso, @UnidadMedida);";

                            await conn.ExecuteAsync(new CommandDefinition(itemSql, itemParams, transaction: tx, cancellationToken: cancellationToken));
                        }
                    }
                }

                // A linked sale is flagged as having notes and pointed at this note. This runs on
                // updates too, so re-saving an older note makes it the sale's latest note.
                if (nota.VentaId.HasValue)
                {
                    await conn.ExecuteAsync(new CommandDefinition("UPDATE Ventas SET TieneNotasAsociadas = 1, UltimaNotaAfipId = @NotaId WHERE Id = @VentaId;",
                        new { VentaId = nota.VentaId, NotaId = notaId }, transaction: tx, cancellationToken: cancellationToken));
                }

                // The Id returned here is either the newly generated one or the caller's existing
                // Id.
                return notaId;
            }, cancellationToken);
        }
    }
}
