/*
 * Builds the sales history for a date range by merging three sources into one list of
 * HistorialVentaDto: sales with their AFIP invoice and pending-queue data, AFIP notes, and
 * remitos. ReadHistorialAsync first probes optional columns on a short-lived connection, then
 * composes engine-specific SQL (MySQL or SQLite) with optional branch, user and preview filters
 * that all share one parameter bag. Each source is streamed in batches through
 * ReadHistorialSourceAsync and every mapped row goes through PublishHistorialRow. Without a read
 * context the rows gather in a list that is sorted newest first and trimmed. With a read context,
 * the three sources share one connection and transaction, which is committed at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// usuario, when not null, restricts every source to one user, compared trimmed and
        /// lowercased. previewLimit, when set, caps each source and then the merged result.
        /// readContext switches the method to shared-transaction mode, in which the returned
        /// sequence is empty.
        /// </summary>
        private async Task<IEnumerable<HistorialVentaDto>> ReadHistorialAsync(
            DateTime desde,
            DateTime hasta,
            int? previewLimit,
            string? usuario,
            CancellationToken cancellationToken,
            HistorialReadContext? readContext = null)
        {
            // When called on the WPF dispatcher context, the whole call is handed to
            // UiReadScheduler with the same arguments, and the method re-enters through that
            // lambda. Every later step assumes it is no longer running on the UI context.
            if (SynchronizationContext.Current is DispatcherSynchronizationContext)
            {
                // El llamador está en la capa de UI.
                return await UiReadScheduler.RunAsync(
                    () => ReadHistorialAsync(
                        desde,
                        hasta,
                        previewLimit,
                        usuario,
                        cancellationToken,
                        readContext),
                    operation: "Historial",
                    token: cancellationToken);
            }

            // El caller ya está en contexto de fondo — ejecutar directamente.
            var historialCt = cancellationToken;

            // Cancellation is checked before any database setup or schema probing starts.
            historialCt.ThrowIfCancellationRequested();

            // The database setup is awaited here so that the schema probes and queries below run
            // against an initialized database.
            await EnsureDatabaseSetupAsync(historialCt);

            // A null sucursalId means no branch scoping at all. The filters below are then empty
            // and no @SucursalId parameter is added.
            var sucursalId = ShouldScopeOperationalDataBySucursal() ? (int?)GetScopedOperationalSucursalId() : null;

            // COALESCE(..., 1) places rows with no stored branch under branch 1. The same rule is
            // used in the SELECT list and in the Sucursales joins, so filtering and display agree.
            string ventasBranchFilter = sucursalId.HasValue
                ? " AND COALESCE(v.SucursalId, 1) = @SucursalId"
                : string.Empty;
            // Notes get their own copy of the branch filter because they use the n alias.
            string notasBranchFilter = sucursalId.HasValue
                ? " AND COALESCE(n.SucursalId, 1) = @SucursalId"
                : string.Empty;
            // Sales match the joined user's Username, while notes match their own CreadaPorUsuario
            // text. An empty, non-null usuario still adds the filter and compares against an empty
            // string.
            if (usuario is not null)
            {
                ventasBranchFilter += " AND LOWER(TRIM(u.Username)) = @PreviewUsuario";
                notasBranchFilter += " AND LOWER(TRIM(n.CreadaPorUsuario)) = @PreviewUsuario";
            }

            // In a preview, sales are paged through an explicit Id list read beforehand. Notes are
            // paged directly with ORDER BY plus LIMIT, newest emission first, with Id as the
            // tiebreaker.
            string ventasPage = previewLimit.HasValue
                ? " AND v.Id IN @PreviewVentaIds"
                : string.Empty;
            string notasPage = previewLimit.HasValue
                ? " ORDER BY n.FechaEmision DESC, n.Id DESC LIMIT @PreviewLimit"
                : string.Empty;

            // Only the exact engine name "MySql", in any casing, selects MySQL syntax. Any other
            // value gets SQLite syntax.
            bool historialIsMySql = _engine.Equals(
                "MySql",
                StringComparison.OrdinalIgnoreCase);
            // On SQLite, strftime returns NULL for values it cannot parse, and the COALESCE then
            // falls back to the raw stored value. Both engines produce the same "yyyy-MM-dd
            // HH:mm:ss" text for parseable dates.
            string fechaHoraHistorialExpr = historialIsMySql
                ? "DATE_FORMAT(v.FechaHora, '%Y-%m-%d %H:%i:%s')"
                : "COALESCE(strftime('%Y-%m-%d %H:%M:%S', v.FechaHora), v.FechaHora)";
            string updatedAtHistorialExpr = historialIsMySql
                ? "DATE_FORMAT(v.UpdatedAtUtc, '%Y-%m-%d %H:%i:%s')"
                : "COALESCE(strftime('%Y-%m-%d %H:%M:%S', v.UpdatedAtUtc), v.UpdatedAtUtc)";
            // Builds the dedupe key a note's pending request is expected to carry. For example,
            // VentaId 42 and NumeroInterno " NC-7 " give "nota:42:nc-7".
            string notaPendienteDedupeExpression = historialIsMySql
                ? "CONCAT('nota:', n.VentaId, ':', LOWER(TRIM(n.NumeroInterno)))"
                : "'nota:' || n.VentaId || ':' || LOWER(TRIM(n.NumeroInterno))";
            // These defaults describe the compatible mode: no DedupeKey, and NULL in place of the
            // OfflineSyncId columns. They stay in force if the schema probe below throws.
            bool hasAfipPendientesDedupeKey = false;
            bool afipPendientesSchemaChecked = false;
            string historySaleSyncColumn = "NULL";
            string historyRemitoSyncColumn = "NULL";
            // hasta is reassigned before it is normalized. Both the UTC parameters and the local
            // ISO parameters built later therefore use the adjusted end value.
            hasta = AdjustAsEndOfDay(hasta);

            (string desdeUtc, string hastaUtc) = NormalizeFechaHoraRangeUtc(desde, hasta);
            // The schema probe opens its own connection, which is disposed when the try block
            // ends. The history queries never run on it.
            try
            {
                // This is a separate connection from the ones used for the history queries.
                await using DbConnection historialConnection = GetConnection();
                await OpenConnectionAsync(historialConnection, historialCt);
                // OfflineSyncId is selected only when the column exists, so older schemas still
                // accept the SELECT.
                var ventaColumns = await GetExistingColumnsAsync(historialConnection, "Ventas", historialCt);
                if (ventaColumns.Contains("OfflineSyncId"))
                    historySaleSyncColumn = "v.OfflineSyncId";
                var remitoColumns = await GetExistingColumnsAsync(historialConnection, "Remitos", historialCt);
                if (remitoColumns.Contains("OfflineSyncId"))
                    historyRemitoSyncColumn = "r.OfflineSyncId";
                var afipPendientesColumns = await GetExistingColumnsAsync(historialConnection, "AfipPendientes", historialCt);
                // If DedupeKey is missing, a structure upgrade is attempted, and the column list
                // is read again to see whether the upgrade added it.
                if (!afipPendientesColumns.Contains("DedupeKey"))
                {
                    await EnsureAfipPendientesStructureReadyAsync(historialConnection, historialCt, nameof(ReadHistorialAsync));
                    afipPendientesColumns = await GetExistingColumnsAsync(historialConnection, "AfipPendientes", historialCt);
                }
                hasAfipPendientesDedupeKey = afipPendientesColumns.Contains("DedupeKey");
                afipPendientesSchemaChecked = true;
            }
            catch (Exception schemaEx) when (schemaEx is not OperationCanceledException)
            {
                // Failures other than cancellation are logged, and the method continues with the
                // compatible-mode defaults set above instead of aborting the history read.
                AppLog.Advertencia(
                    "Informes",
                    "HistorialAfipPendientesSchemaCheck",
                    "No se pudo verificar/ajustar el esquema de AfipPendientes antes de consultar Historial. Se intentará continuar en modo compatible.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["Checked"] = afipPendientesSchemaChecked ? "SI" : "NO"
                    });
            }

            // With DedupeKey present, a sale joins only pending requests whose key is null or
            // starts with "venta:" or "legacy:". Note requests keyed "nota:..." therefore do not
            // attach to the sale row. Without the column, any pending request for the VentaId can
            // join.
            string sqlAfip = hasAfipPendientesDedupeKey
                ? "LEFT JOIN AfipPendientes q ON q.VentaId = v.Id\r\n                        AND (q.DedupeKey IS NULL OR q.DedupeKey LIKE 'venta:%' OR q.DedupeKey LIKE 'legacy:%')"
                : "LEFT JOIN AfipPendientes q ON q.VentaId = v.Id";
            // Without DedupeKey, the ON 1 = 0 join keeps the q columns in the notes SELECT but
            // always leaves them NULL, so notes show no pending request.
            string sqlAfipPendientesNotas = hasAfipPendientesDedupeKey
                ? $"LEFT JOIN AfipPendientes q ON q.DedupeKey = {notaPendienteDedupeExpression}"
                : "LEFT JOIN AfipPendientes q ON 1 = 0";
            // This matches the idempotency key of the current-account movement created for a note.
            // For example, note Id 15 gives "NOTA-15".
            string historialNotaIdempotencyKeyExpression = historialIsMySql
                ? "CONCAT('NOTA-', n.Id)"
                : "'NOTA-' || n.Id";
            // The receptor name prefers the linked client's RazonSocial, then its Nombre, and
            // finally the name stored on the note. NULLIF turns blank or whitespace-only values
            // into NULL so they fall through to the next choice.
            string historialNotaReceptorNormalizedExpression =
                "COALESCE(NULLIF(TRIM(ccc.RazonSocial), ''), NULLIF(TRIM(ccc.Nombre), ''), n.NombreReceptor)";
            // This warning is written on every call while the column is missing, not just once.
            if (!hasAfipPendientesDedupeKey)
            {
                AppLog.Advertencia(
                    "Informes",
                    "HistorialAfipPendientesCompatMode",
                    "Historial se ejecuta en modo compatible porque AfipPendientes no tiene DedupeKey. Se omite el vínculo exacto de pendientes para notas hasta completar la migración.",
                    "COMPAT",
                    extra: new Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["SchemaChecked"] = afipPendientesSchemaChecked ? "SI" : "NO"
                    });
            }

            // TipoCbte comes from FacturasAfip first. The sale's own type is used only when there
            // is some sign of a fiscal emission: a number, a CAE, or a joined pending request.
            // Otherwise it stays NULL. FechaOrden is selected as NULL and filled in C# after
            // mapping.
            string sqlVentas = $@"
                    SELECT
                        v.Id               AS VentaId,
                        {historySaleSyncColumn} AS OfflineSyncId,
                        COALESCE(v.SucursalId, 1) AS SucursalId,
                        v.NumeroSucursal   AS NumeroSucursal,
                        s.Codigo           AS SucursalCodigo,
                        v.NumeroInterno     AS NumeroInterno,
                        CASE
                            WHEN f.TipoCbte IS NOT NULL THEN f.TipoCbte
                            WHEN v.TipoComprobanteAfip IS NOT NULL
                                 AND (v.NumeroComprobanteAfip IS NOT NULL OR v.Cae IS NOT NULL OR q.Id IS NOT NULL)
                                THEN v.TipoComprobanteAfip
                            ELSE NULL
                        END                AS TipoCbte,
                        CASE
                            WHEN f.NroCbte IS NOT NULL THEN f.NroCbte
                            WHEN v.NumeroComprobanteAfip IS NOT NULL THEN v.NumeroComprobanteAfip
                            ELSE NULL
                        END                AS NumeroFiscal,
                        CASE
                            WHEN f.PtoVta IS NOT NULL THEN f.PtoVta
                            WHEN v.PuntoVentaAfip IS NOT NULL THEN v.PuntoVentaAfip
                            ELSE NULL
                        END                AS PuntoVentaAfip,
                        v.TotalFinal       AS TotalFinal,
                        v.SaldoFavor       AS SaldoFavor,
                        v.Descuento        AS Descuento,
                        v.MonedaId         AS MonedaId,
                        v.MonedaCotizacion AS MonedaCotizacion,
                        {fechaHoraHistorialExpr} AS FechaHora,
                        NULL               AS FechaOrden,
                        {updatedAtHistorialExpr} AS VentaUpdatedAtUtc,
                        f.FechaEmisionCbte AS FechaEmisionAfip,
                        COALESCE(f.Cae, v.Cae)  AS Cae,
                        v.MetodoPago       AS MetodoPago,
                        v.FormatoTicket    AS FormatoTicket,
                        v.RazonSocialReceptor AS RazonSocialReceptor,
                        v.NroDocReceptor   AS NroDocReceptor,
                        u.Username         AS Vendedor,
                        u.Role             AS VendedorRol,
                        v.EsPresupuesto    AS EsPresupuesto,
                        q.Id               AS AfipPendienteId,
                        q.Estado           AS EstadoAfip,
                        q.FechaCreacion    AS FechaCreacionPendiente,
                        q.UltimoIntento    AS UltimoIntentoPendiente,
                        q.UltimoError      AS UltimoErrorPendiente,
                        q.RequestJson      AS AfipPendienteRequestJson
                    FROM Ventas v
                    LEFT JOIN FacturasAfip f ON f.VentaId = v.Id
                    {sqlAfip}
                    LEFT JOIN Usuarios u ON u.Id = v.VendedorId
                    LEFT JOIN Sucursales s ON s.Id = COALESCE(v.SucursalId, 1)
                    WHERE v.FechaHora BETWEEN @Desde AND @Hasta{ventasBranchFilter}{ventasPage};
                ";

            // Notes are filtered on FechaEmision against the @DesdeIso and @HastaIso strings, not
            // the UTC bounds. The current-account movement join with TipoMovimiento = 3 exists
            // only to reach the client whose name feeds NombreReceptor.
            string sqlNotas = $@"
                    SELECT
                        n.Id,
                        COALESCE(n.SucursalId, 1) AS SucursalId,
                        n.NumeroSucursal,
                        s.Codigo AS SucursalCodigo,
                        n.VentaId,
                        n.FacturaOrigenNumero,
                        n.TipoNota,
                        n.Letra,
                        n.TipoCbte,
                        n.PuntoVenta,
                        n.NumeroComprobante,
                        n.NumeroInterno,
                        n.Total,
                        n.MonedaId,
                        n.MonedaCotizacion,
                        n.FechaEmision,
                        n.EsFiscal,
                        n.Estado,
                        n.PdfPath,
                        n.DocTipoReceptor,
                        n.DocNroReceptor,
                         {historialNotaReceptorNormalizedExpression} AS NombreReceptor,
                         n.CreadaPorUsuario,
                        q.Id AS AfipPendienteId,
                        q.Estado AS EstadoAfip,
                        q.FechaCreacion AS FechaCreacionPendiente,
                        q.UltimoIntento AS UltimoIntentoPendiente,
                        q.UltimoError AS UltimoErrorPendiente,
                        q.RequestJson AS AfipPendienteRequestJson
                     FROM NotasAfip n
                     {sqlAfipPendientesNotas}
                     LEFT JOIN MovimientosCuentaCorriente mcc
                         ON mcc.ReferenciaId = n.Id
                        AND mcc.TipoMovimiento = 3
                        AND mcc.IdempotencyKey = {historialNotaIdempotencyKeyExpression}
                     LEFT JOIN Clientes ccc ON ccc.Id = mcc.ClienteId
                     LEFT JOIN Sucursales s ON s.Id = COALESCE(n.SucursalId, 1)
                    WHERE n.FechaEmision BETWEEN @DesdeIso AND @HastaIso{notasBranchFilter}{notasPage};
                ";

            // One parameter bag serves the key queries, the snapshot-free source queries and the
            // remitos query alike. The parameters are therefore named to be unique across all of
            // them.
            var parametros = new DynamicParameters();
            parametros.Add("Desde", desdeUtc, DbType.String);
            parametros.Add("Hasta", hastaUtc, DbType.String);
            // UTC inputs are converted to Argentina time for the notes bounds, while local or
            // unspecified values are used as given. The fixed-width "yyyy-MM-ddTHH:mm:ss" format
            // keeps the text comparison in BETWEEN in chronological order.
            var desdeLocal = desde.Kind == DateTimeKind.Utc ? ArgentinaTimeHelper.ToArgentinaTime(desde) : desde;
            var hastaLocal = hasta.Kind == DateTimeKind.Utc ? ArgentinaTimeHelper.ToArgentinaTime(hasta) : hasta;
            parametros.Add("DesdeIso", desdeLocal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), DbType.String);
            parametros.Add("HastaIso", hastaLocal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), DbType.String);
            // A null usuario binds as null. This is harmless because @PreviewUsuario appears in
            // the SQL only when usuario is not null. Trimming and lowercasing here mirrors the
            // LOWER(TRIM(...)) applied to the columns.
            parametros.Add("PreviewUsuario", usuario?.Trim().ToLowerInvariant(), DbType.String);
            parametros.Add("PreviewLimit", previewLimit, DbType.Int32);
            // @SucursalId is added only when the branch filters that reference it were appended.
            if (sucursalId.HasValue)
            {
                parametros.Add("SucursalId", sucursalId.Value, DbType.Int32);
            }

            // Con límite: obtener primero solo los IDs de ventas en un round-trip
            // corto; luego el SELECT real filtra con IN @PreviewVentaIds.
            // El informe completo (sin límite) no corre este round-trip adicional.
            if (previewLimit.HasValue)
            {
                // Mantener los alias v/f/u permite reutilizar el mismo filtro que el SELECT real.
                string keysSql =
                    $@"SELECT v.Id AS VentaId, {fechaHoraHistorialExpr} AS FechaHora,
                    {updatedAtHistorialExpr} AS VentaUpdatedAtUtc, f.FechaEmisionCbte AS FechaEmisionAfip
                    FROM Ventas v LEFT JOIN FacturasAfip f ON f.VentaId = v.Id
                    LEFT JOIN Usuarios u ON u.Id = v.VendedorId
                    WHERE v.FechaHora BETWEEN @Desde AND @Hasta{ventasBranchFilter}";

                // This extra round trip runs only for previews; the Ids of the newest previewLimit
                // sales read here feed the IN @PreviewVentaIds clause in sqlVentas, and the keys
                // query must keep the same joins so ventasBranchFilter, which names u, still resolves.
                var readyKeys = await ExecuteWithRetryAsync(
                    connection => ReadHistorialPreviewKeysAsync(connection, keysSql, parametros, previewLimit, historialCt),
                    historialCt,
                    "HistorialPreview.Claves");

                // Se añaden los IDs ya leídos como parámetro; el SELECT de ventas
                // referencia @PreviewVentaIds.
                parametros.Add("PreviewVentaIds", readyKeys);
            }

            // With a read context, the three history sources are read on the same
            // connection and transaction; the maximum Ids are captured only once.
            if (readContext is not null)
            {
                // The context gets a new connection and a list-read transaction on every call. All
                // three sources below read through it.
                readContext.Connection = GetConnection();
                await OpenConnectionAsync(readContext.Connection, historialCt);
                readContext.Transaction = await BeginListReadAsync(readContext.Connection, historialCt);
                // The maximum Ids are captured only when the context has no snapshot yet, so a
                // context reused across calls keeps its first snapshot. COALESCE yields 0 for an
                // empty table.
                if (readContext.Snapshot is null)
                {
                    const string snapshotSql = @"SELECT (SELECT COALESCE(MAX(Id),0) FROM Ventas),
                                 (SELECT COALESCE(MAX(Id),0) FROM NotasAfip),
                                 (SELECT COALESCE(MAX(Id),0) FROM Remitos)";
                    var snapshot = await readContext.Connection.QuerySingleAsync<(long Ventas, long Notas, long Remitos)>(new CommandDefinition(snapshotSql, transaction: readContext.Transaction, cancellationToken: historialCt));
                    readContext.Snapshot = new HistorialReadSnapshot(snapshot.Ventas, snapshot.Notas, snapshot.Remitos);
                }
            }

            // In context mode this list stays empty. Otherwise PublishHistorialRow collects every
            // source's rows into it for the final sort.
            var ventas = new List<HistorialVentaDto>();
            // This key query repeats the sales WHERE clause, including the branch and user
            // filters, without the preview Id list. It keeps the Usuarios join because
            // ventasBranchFilter may refer to u. It is passed along with the Id column name and
            // the row-Id selector.
            var ventasKeysSql = "SELECT v.Id FROM Ventas v LEFT JOIN Usuarios u ON u.Id=v.VendedorId\r\n                WHERE v.FechaHora BETWEEN @Desde AND @Hasta" + ventasBranchFilter;
            // ReadHistorialSourceAsync yields rows in batches. Each batch is mapped row by row
            // below.
            await foreach (var rows in ReadHistorialSourceAsync<HistorialVentaRaw>(HistorialSources.Ventas, sqlVentas, ventasKeysSql, "v.Id", parametros, r => r.VentaId, readContext, historialCt))
            {
            foreach (var row in rows)
            {
                // PuntoVentaAfip may come back as text from either engine, so it is parsed into a
                // nullable int. EsPresupuesto is true only for the stored value 1.
                var dto = new HistorialVentaDto
                {
                    VentaId = row.VentaId,
                    OfflineSyncId = row.OfflineSyncId,
                    SucursalId = row.SucursalId,
                    NumeroSucursal = row.NumeroSucursal,
                    SucursalCodigo = row.SucursalCodigo,
                    NumeroInterno = row.NumeroInterno,
                    TipoCbte = row.TipoCbte,
                    NumeroFiscal = row.NumeroFiscal,
                    PuntoVentaAfip = TryParseNullableInt32(row.PuntoVentaAfip),
                    TotalFinal = row.TotalFinal,
                    SaldoFavor = row.SaldoFavor,
                    Descuento = row.Descuento,
                    MonedaId = row.MonedaId,
                    MonedaCotizacion = row.MonedaCotizacion,
                    FechaHora = row.FechaHora,
                    FechaOrden = row.FechaOrden,
                    FechaEmisionAfip = row.FechaEmisionAfip,
                    Cae = row.Cae,
                    MetodoPago = row.MetodoPago,
                    RazonSocialReceptor = ClienteNombreHelper.NormalizarNombrePersistido(
                        row.RazonSocialReceptor,
                        row.MetodoPago,
                        nroDoc: row.NroDocReceptor),
                    NroDocReceptor = row.NroDocReceptor,
                    FormatoTicket = row.FormatoTicket,
                    EsPresupuesto = row.EsPresupuesto == 1,
                    Observaciones = row.Observaciones,
                    AfipPendienteId = row.AfipPendienteId,
                    EstadoAfip = row.EstadoAfip,
                    FechaCreacionPendiente = row.FechaCreacionPendiente,
                    UltimoIntentoPendiente = row.UltimoIntentoPendiente,
                    AfipPendienteRequestJson = row.AfipPendienteRequestJson,
                    Vendedor = row.Vendedor,
                    VendedorRol = row.VendedorRol,
                    EsNota = false
                };

                // Once a sale has a fiscal number or a CAE, the pending-queue fields are cleared,
                // so an emitted sale is never shown as still pending.
                if (!string.IsNullOrWhiteSpace(dto.NumeroFiscal) || dto.Cae.HasValue)
                {
                    dto.AfipPendienteId = null;
                    dto.EstadoAfip = null;
                    dto.FechaCreacionPendiente = null;
                    dto.UltimoIntentoPendiente = null;
                }
                // A pending request whose JSON describes a note belongs to a note, not to this
                // sale. This can happen when the join is not narrowed by DedupeKey, so the request
                // is detached here.
                if (dto.AfipPendienteId.HasValue && ParseAfipRequestTipoNota(dto.AfipPendienteRequestJson) != AfipNotaTipo.Ninguna)
                {
                    dto.AfipPendienteId = null;
                    dto.EstadoAfip = null;
                    dto.FechaCreacionPendiente = null;
                    dto.UltimoIntentoPendiente = null;
                }

                // The request JSON is used only for the checks above and is not carried in the
                // returned DTO.
                dto.AfipPendienteRequestJson = null;

                // When a base date resolves, FechaOrden and FechaHora are rewritten from it in ISO
                // format. Otherwise FechaHora keeps the database-formatted text and FechaOrden
                // stays null, as selected.
                var fechaOrden = ResolveVentaBaseDate(row);
                if (fechaOrden.HasValue)
                {
                    dto.FechaOrden = fechaOrden.Value;
                    dto.FechaHora = fechaOrden.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                }

                PublishHistorialRow(dto, ventas, readContext, historialCt);
            }
            }

            // The note key query needs no user join because the note user filter reads
            // n.CreadaPorUsuario directly.
            var notasKeysSql = "SELECT n.Id FROM NotasAfip n WHERE n.FechaEmision BETWEEN @DesdeIso AND @HastaIso" + notasBranchFilter;
            await foreach (var rows in ReadHistorialSourceAsync<HistorialNotaRaw>(HistorialSources.Notas, sqlNotas, notasKeysSql, "n.Id", parametros, r => r.Id, readContext, historialCt))
            {
            foreach (var notaRow in rows)
            {
                // A note without an internal number is logged, but it is still added to the
                // history.
                if (string.IsNullOrWhiteSpace(notaRow.NumeroInterno))
                {
                    AppLog.Advertencia(
                        "Informes",
                        "HistorialNotaSinNumeroInterno",
                        "Se encontró una nota en historial sin número interno persistido.",
                        "DATO_INCOMPLETO",
                        extra: new Dictionary<string, string>
                        {
                            ["NotaId"] = notaRow.Id.ToString(CultureInfo.InvariantCulture),
                            ["VentaId"] = notaRow.VentaId?.ToString(CultureInfo.InvariantCulture),
                            ["TipoNota"] = notaRow.TipoNota,
                            ["Letra"] = notaRow.Letra,
                            ["EsFiscal"] = notaRow.EsFiscal ? "SI" : "NO",
                            ["PuntoVenta"] = notaRow.PuntoVenta.ToString(CultureInfo.InvariantCulture),
                            ["NumeroComprobante"] = notaRow.NumeroComprobante?.ToString(CultureInfo.InvariantCulture),
                            ["FechaEmision"] = notaRow.FechaEmision,
                            ["NumeroSucursal"] = notaRow.NumeroSucursal?.ToString(CultureInfo.InvariantCulture)
                        });
                }

                // FechaHora falls back to the raw stored emission text when it cannot be parsed,
                // and to an empty string when that text is null.
                var fechaOrden = TryParseAfipStoredDate(notaRow.FechaEmision);
                var fechaHora = fechaOrden?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
                                ?? notaRow.FechaEmision
                                ?? string.Empty;

                var tipoPendiente = ParseAfipRequestTipoNota(notaRow.AfipPendienteRequestJson);
                // A null or zero NumeroComprobante counts as not yet emitted.
                bool tieneFiscalEmitida = notaRow.NumeroComprobante is > 0;
                // A note shows its pending request only if it has not been emitted, the request
                // exists with a state other than Aprobado, and the request JSON describes a note
                // type.
                bool incluirPendienteFiscal =
                    !tieneFiscalEmitida
                    && notaRow.AfipPendienteId.HasValue
                    && notaRow.EstadoAfip.HasValue
                    && notaRow.EstadoAfip.Value != AfipPendienteEstado.Aprobado
                    && tipoPendiente != AfipNotaTipo.Ninguna;
                notaRow.AfipPendienteRequestJson = null;

                // Notes without a sale get VentaId 0. NumeroFiscal carries the origin invoice
                // number rather than the note's own number. A blank MonedaId becomes "PES", and a
                // quote of zero or less becomes 1.
                PublishHistorialRow(new HistorialVentaDto
                {
                    VentaId = notaRow.VentaId ?? 0,
                    SucursalId = notaRow.SucursalId,
                    NumeroSucursal = notaRow.NumeroSucursal,
                    SucursalCodigo = notaRow.SucursalCodigo,
                    NumeroInterno = ResolveNumeroNotaHistorial(notaRow),
                    NumeroFiscal = notaRow.FacturaOrigenNumero,
                    TipoCbte = notaRow.EsFiscal ? notaRow.TipoCbte : null,
                    TotalFinal = ResolveTotalNotaHistorial(notaRow),
                    MonedaId = string.IsNullOrWhiteSpace(notaRow.MonedaId) ? "PES" : notaRow.MonedaId,
                    MonedaCotizacion = notaRow.MonedaCotizacion <= 0m ? 1m : notaRow.MonedaCotizacion,
                    FechaHora = fechaHora,
                    FechaOrden = fechaOrden,
                    MetodoPago = null,
                    RazonSocialReceptor = notaRow.NombreReceptor,
                    NroDocReceptor = notaRow.DocNroReceptor,
                    AfipPendienteId = incluirPendienteFiscal ? notaRow.AfipPendienteId : null,
                    EstadoAfip = incluirPendienteFiscal ? notaRow.EstadoAfip : null,
                    FechaCreacionPendiente = incluirPendienteFiscal ? notaRow.FechaCreacionPendiente : null,
                    UltimoIntentoPendiente = incluirPendienteFiscal ? notaRow.UltimoIntentoPendiente : null,
                    VendedorRol = null,
                    EsNota = true,
                    NotaId = notaRow.Id,
                    NotaTipo = notaRow.TipoNota,
                    NotaEsFiscal = notaRow.EsFiscal,
                    NotaLetra = notaRow.Letra,
                    NotaPuntoVenta = notaRow.PuntoVenta,
                    NotaNumeroComprobante = notaRow.NumeroComprobante,
                    NotaNumeroInterno = notaRow.NumeroInterno,
                    NotaEstado = notaRow.Estado,
                    NotaPdfPath = notaRow.PdfPath,
                    FacturaOrigenNumero = notaRow.FacturaOrigenNumero,
                    NotaCreadaPor = string.IsNullOrWhiteSpace(notaRow.CreadaPorUsuario) ? null : notaRow.CreadaPorUsuario.Trim(),
                    Vendedor = string.IsNullOrWhiteSpace(notaRow.CreadaPorUsuario) ? null : notaRow.CreadaPorUsuario.Trim()
                }, ventas, readContext, historialCt);
            }
            }

            // ---- REMITOS
            try
            {
                // Remitos use the same UTC bounds as sales and their own r-alias branch filter.
                // Like sales, a remito with no stored branch counts as branch 1.
                string remitoSucursalFilter = sucursalId.HasValue ? " AND COALESCE(r.SucursalId, 1) = @SucursalId" : string.Empty;
                string remitoFechaExpr = historialIsMySql
                    ? "DATE_FORMAT(r.FechaHora, '%Y-%m-%d %H:%i:%s')"
                    : "COALESCE(strftime('%Y-%m-%d %H:%M:%S', r.FechaHora), r.FechaHora)";
                // A nonzero stored TotalFinal wins. Otherwise the items are summed: an item's own
                // nonzero Importe first, and for Origen 2 a prorated share of the source sale
                // item. For example, a sale item of Importe 300 and Cantidad 3 gives 200.00 for a
                // remito item of Cantidad 2. A remito with no items totals 0.
                string sqlRemitos =
                    $@"
                         SELECT r.Id AS RemitoId, r.VentaOrigenId, r.NumeroInterno, COALESCE(r.SucursalId, 1) AS SucursalId,
                                 {historyRemitoSyncColumn} AS OfflineSyncId,
                                 r.NumeroSucursal, s.Codigo AS SucursalCodigo,
                                 {remitoFechaExpr} AS FechaHora,
                                 r.Origen AS RemitoOrigen, r.Estado, r.ImpactaStock,
                                 CASE
                                     WHEN COALESCE(r.TotalFinal, 0) <> 0 THEN r.TotalFinal
                                     ELSE COALESCE((
                                         SELECT SUM(
                                             CASE
                                                 WHEN COALESCE(ri.Importe, 0) <> 0 THEN ri.Importe
                                                 WHEN r.Origen = 2 AND vi.Cantidad <> 0 THEN ROUND((vi.Importe / vi.Cantidad) * ri.Cantidad, 2)
                                                 ELSE 0
                                             END)
                                         FROM RemitoItems ri
                                         LEFT JOIN VentaItems vi ON vi.Id = ri.VentaItemOrigenId
                                         WHERE ri.RemitoId = r.Id
                                     ), 0)
                                 END AS TotalFinal,
                                 r.MonedaId, r.MonedaCotizacion,
                                 r.RazonSocialReceptor, r.NroDocReceptor, u.Username AS Vendedor
                        FROM Remitos r
                        LEFT JOIN Usuarios u ON u.Id = r.VendedorId
                        LEFT JOIN Sucursales s ON s.Id = COALESCE(r.SucursalId, 1)
                        WHERE r.FechaHora BETWEEN @Desde AND @Hasta{remitoSucursalFilter}
                        {(usuario == null ? string.Empty : " AND LOWER(TRIM(u.Username)) = @PreviewUsuario")}
                        {(previewLimit.HasValue ? " ORDER BY r.FechaHora DESC, r.Id DESC LIMIT @PreviewLimit" : string.Empty)}";
                // The remito key query mirrors the remito filters without ORDER BY or LIMIT. It
                // joins Usuarios so the user filter on u resolves.
                var remitosKeysSql = "SELECT r.Id FROM Remitos r LEFT JOIN Usuarios u ON u.Id=r.VendedorId\r\n                    WHERE r.FechaHora BETWEEN @Desde AND @Hasta" + remitoSucursalFilter + (usuario == null ? string.Empty : " AND LOWER(TRIM(u.Username)) = @PreviewUsuario");

                // Remitos are read as Dapper dynamic rows, and the Id selector casts RemitoId to
                // long.
                await foreach (var rows in ReadHistorialSourceAsync<dynamic>(HistorialSources.Remitos, sqlRemitos, remitosKeysSql, "r.Id", parametros, (dynamic row) => (long)row.RemitoId, readContext, historialCt))
                {
                    foreach (var row in rows)
                    {
                        // Each field is read through TryGetValue with a default, so a missing
                        // column or a database NULL falls back instead of throwing.
                        var registro = (IDictionary<string, object>)row;
                        // A missing or NULL Estado is treated as 1. Any value other than
                        // Convertido or Anulado is shown as "Emitido".
                        string estado = (RemitoEstado)Convert.ToInt32(registro.TryGetValue("Estado", out var estadoValue) ? estadoValue ?? 1 : 1) switch
                        {
                            RemitoEstado.Convertido => nameof(RemitoEstado.Convertido),
                            RemitoEstado.Anulado => nameof(RemitoEstado.Anulado),
                            _ => "Emitido"
                        };

                        // The defaults are SucursalId 1, origin 1, quote 1 and MonedaId "ARS". A
                        // NULL MonedaId becomes "ARS" here, unlike notes, which use "PES".
                        // ImpactaStock is true only for 1. FechaOrden is parsed from the same
                        // FechaHora text kept for display.
                        PublishHistorialRow(new HistorialVentaDto
                        {
                            VentaId = 0,
                            OfflineSyncId = registro.TryGetValue("OfflineSyncId", out var offlineSyncIdValue) ? offlineSyncIdValue?.ToString() : null,
                            EsNota = false,
                            EsPresupuesto = false,
                            EsRemito = true,
                            RemitoId = Convert.ToInt64(registro.TryGetValue("RemitoId", out var remitoIdValue) ? remitoIdValue ?? 0L : 0L),
                            VentaOrigenId = registro.TryGetValue("VentaOrigenId", out var ventaOrigenValue) && ventaOrigenValue is not null
                                ? Convert.ToInt64(ventaOrigenValue)
                                : null,
                            OrigenRemito = (RemitoOrigen)Convert.ToInt32(registro.TryGetValue("RemitoOrigen", out var origenValue) ? origenValue ?? 1 : 1),
                            EstadoRemito = estado,
                            RemitoImpactaStock = Convert.ToInt32(registro.TryGetValue("ImpactaStock", out var impactaValue) ? impactaValue ?? 0 : 0) == 1,
                            NumeroInterno = registro.TryGetValue("NumeroInterno", out var numeroInternoValue) ? numeroInternoValue?.ToString() ?? string.Empty : string.Empty,
                            NumeroFiscal = null,
                            SucursalId = Convert.ToInt32(registro.TryGetValue("SucursalId", out var sucursalIdValue) ? sucursalIdValue ?? 1 : 1),
                            NumeroSucursal = registro.TryGetValue("NumeroSucursal", out var numeroSucursalValue) && numeroSucursalValue is not null
                                ? Convert.ToInt64(numeroSucursalValue)
                                : null,
                            SucursalCodigo = registro.TryGetValue("SucursalCodigo", out var codigoValue) ? codigoValue?.ToString() : null,
                            FechaHora = registro.TryGetValue("FechaHora", out var fechaValue) ? fechaValue?.ToString() ?? string.Empty : string.Empty,
                            FechaOrden = TryParseAfipStoredDate(registro.TryGetValue("FechaHora", out var fechaOrderValue) ? fechaOrderValue?.ToString() : null),
                            TotalFinal = Convert.ToDecimal(registro.TryGetValue("TotalFinal", out var totalValue) ? totalValue ?? 0m : 0m),
                            MonedaId = registro.TryGetValue("MonedaId", out var monedaValue) ? monedaValue?.ToString() ?? "ARS" : "ARS",
                            MonedaCotizacion = Convert.ToDecimal(registro.TryGetValue("MonedaCotizacion", out var cotizacionValue) ? cotizacionValue ?? 1m : 1m),
                            RazonSocialReceptor = registro.TryGetValue("RazonSocialReceptor", out var razonValue) ? razonValue?.ToString() : null,
                            NroDocReceptor = TryExtractDocumentoReceptor(registro.TryGetValue("NroDocReceptor", out var docValue) ? docValue?.ToString() : null),
                            MetodoPago = null,
                            Vendedor = registro.TryGetValue("Vendedor", out var vendedorValue) ? vendedorValue?.ToString() : null,
                            VendedorRol = null
                        }, ventas, readContext, historialCt);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException && readContext is null)
            {
                // Compatibilidad con bases que aún no tienen la tabla Remitos; la lectura legacy sigue.
            }

            // This last cancellation check comes after all three sources and before the commit or
            // the sort.
            historialCt.ThrowIfCancellationRequested();

            // With a read context, the shared transaction is committed after the
            // three sources have been read.
            if (readContext?.Transaction is not null)
            {
                // In context mode every row has already gone through PublishHistorialRow, so only
                // the commit remains.
                await readContext.Transaction.CommitAsync(historialCt);
                // With a read context each row went to the context's visitor as it was read and
                // the list stayed empty, so after the commit an empty sequence is returned.
                return Array.Empty<HistorialVentaDto>();
            }

            // Rows are sorted newest first by FechaOrden, falling back to parsing FechaHora, and
            // undated rows sort last as MinValue. Ties are broken by each row's own source Id. In
            // a preview each source is capped separately, so with previewLimit 50 up to 150 merged
            // rows are cut back to 50. Without a limit, int.MaxValue keeps everything.
            return ventas.OrderByDescending(v => v.FechaOrden ?? TryParseAfipStoredDate(v.FechaHora) ?? DateTime.MinValue)
                .ThenByDescending(v => v.EsNota ? v.NotaId : (v.EsRemito ? v.RemitoId : v.VentaId))
                .Take(previewLimit ?? int.MaxValue)
                .ToList();
        }
    }
}
