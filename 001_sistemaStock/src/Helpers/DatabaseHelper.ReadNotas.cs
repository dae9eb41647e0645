/*
 * Reads AFIP notes and manages the queue of pending AFIP requests for the database helper.
 * ReadNotasAsync builds one filtered FROM/WHERE clause over NotasAfip, its own current-account
 * movement, the client and the branch. It reuses that clause for a count and for a page of rows,
 * fixed to a snapshot Id so that later pages stay stable. Available credit notes are loaded first,
 * and their associated vouchers come in a second query matched by NotaId. The AfipPendientes queue
 * is written with a dedupe key, read by state and updated with timestamps normalized to UTC. Each
 * public method awaits EnsureDatabaseSetupAsync before any SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        #region NOTAS

        // ====== NotasPage helpers ======
        private async Task<ListPage<NotaAfipResumen>> ReadNotasAsync(
            DateTime? fechaDesde,
            DateTime? fechaHasta,
            AfipNotaTipo? tipoNota,
            IReadOnlyCollection<string> estados,
            string textoLibre,
            long? ventaId,
            NotasPageRequest page,
            CancellationToken cancellationToken)
        {
            // Setup runs before any SQL is built or executed.
            await EnsureDatabaseSetupAsync(cancellationToken);

            // A note's own movement carries the idempotency key 'NOTA-' plus the note Id, so note
            // 42 matches 'NOTA-42'. MySQL needs CONCAT because its default || is a logical OR,
            // while SQLite concatenates with ||.
            var concatOwn = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? "CONCAT('NOTA-', n.Id)"
                : "'NOTA-' || n.Id";
            // NULLIF turns blank trimmed names into NULL so that COALESCE falls through from
            // RazonSocial to Nombre and then to the receptor name stored on the note. The
            // projection, the free-text filter and the Cliente sort all use this one expression,
            // so they agree with each other.
            var notaClienteNombreExpr = "COALESCE(NULLIF(TRIM(ccc.RazonSocial), ''), NULLIF(TRIM(ccc.Nombre), ''), " +
                                        "n.NombreReceptor)";
            // The column list is kept apart from the FROM/WHERE text so that the same filter can
            // be prefixed either by COUNT(*) for the summary or by these columns for the rows.
            var projection = $@"SELECT n.Id,
                                                  COALESCE(n.SucursalId, 1) AS SucursalId,
                                                  n.NumeroSucursal,
                                                  s.Codigo AS SucursalCodigo,
                                                  n.TipoNota,
                                                  IFNULL(n.Letra, '') AS Letra,
                                                  n.TipoCbte,
                                                  n.PuntoVenta,
                                                  n.NumeroComprobante,
                                                  n.NumeroInterno,
                                                  n.FechaEmision,
                                                  n.Estado,
                                                  n.Total,
                                                  n.MonedaId,
                                                  n.MonedaCotizacion,
                                                  {notaClienteNombreExpr} AS NombreReceptor,
                                                  n.DocTipoReceptor,
                                                  n.DocNroReceptor,
                                                  n.EsFiscal,
                                                  n.Motivo,
                                                  n.PdfPath ";
            // The LEFT JOINs keep notes that have no credit movement or client, and then only the
            // stored receptor name applies. A NULL SucursalId is treated as branch 1 here, the
            // same as in the projection. WHERE 1=1 lets each filter below simply append " AND
            // ...".
            var sql = new StringBuilder($@"FROM NotasAfip n
                                            LEFT JOIN MovimientosCuentaCorriente mcc
                                                ON mcc.ReferenciaId = n.Id
                                               AND mcc.TipoMovimiento = {(int)TipoMovimientoCuenta.NotaCredito}
                                               AND mcc.IdempotencyKey = {concatOwn}
                                            LEFT JOIN Clientes ccc ON ccc.Id = mcc.ClienteId
                                            LEFT JOIN Sucursales s ON s.Id = COALESCE(n.SucursalId, 1)
                                            WHERE 1=1");
            var parametros = new DynamicParameters();
            // The scope clause and its parameter are added together, both under the name
            // SucursalId.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql.Append(" AND " + BuildOperationalSucursalScopeClause("n", "SucursalId"));
                AddOperationalSucursalScopeParameter(parametros, "SucursalId");
            }

            // Both sides go through DATE(), so the time part of FechaEmision is ignored, and a
            // note emitted late on the Hasta day is still included. The bounds are bound as
            // invariant yyyy-MM-dd strings.
            if (fechaDesde.HasValue)
            {
                sql.Append(" AND DATE(n.FechaEmision) >= DATE(@Desde)");
                parametros.Add("Desde", fechaDesde.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DbType.String);
            }
            if (fechaHasta.HasValue)
            {
                sql.Append(" AND DATE(n.FechaEmision) <= DATE(@Hasta)");
                parametros.Add("Hasta", fechaHasta.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DbType.String);
            }
            // Factura acts as "no type filter". Other types are compared by their enum name.
            if (tipoNota.HasValue && tipoNota.Value != AfipNotaTipo.Factura)
            {
                sql.Append(" AND n.TipoNota = @TipoNota");
                parametros.Add("TipoNota", tipoNota.Value.ToString(), DbType.String);
            }
            // States are trimmed, uppercased and deduplicated, with blanks dropped, and then
            // compared with UPPER(n.Estado), so stored casing does not matter. For example, ["
            // emitida", "EMITIDA", ""] becomes the single parameter Estado0 = "EMITIDA" and uses
            // "=". An empty cleaned list adds no filter.
            if (estados != null)
            {
                var estadosLimpios = estados
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim().ToUpperInvariant())
                    .Distinct()
                    .ToList();

                if (estadosLimpios.Count > 0)
                {
                    var paramNames = new List<string>(estadosLimpios.Count);
                    for (var i = 0; i < estadosLimpios.Count; i++)
                    {
                        var paramName = $"Estado{i}";
                        paramNames.Add("@" + paramName);
                        parametros.Add(paramName, estadosLimpios[i], DbType.String);
                    }

                    var comparador = paramNames.Count == 1
                        ? " AND UPPER(n.Estado) = " + paramNames[0]
                        : " AND UPPER(n.Estado) IN (" + string.Join(", ", paramNames) + ")";
                    sql.Append(comparador);
                }
            }
            // The trimmed text is wrapped in % for a contains match, and the single @Texto
            // parameter is reused for all three columns.
            if (!string.IsNullOrWhiteSpace(textoLibre))
            {
                sql.Append($" AND ({notaClienteNombreExpr} LIKE @Texto OR n.Motivo LIKE @Texto OR n.FacturaOrigenNumero LIKE @Texto)");
                parametros.Add("Texto", "%" + textoLibre.Trim() + "%", DbType.String);
            }
            if (ventaId.HasValue)
            {
                sql.Append(" AND n.VentaId = @VentaId");
                parametros.Add("VentaId", ventaId.Value, DbType.Int64);
            }

            return await ExecuteReadAsync<ListPage<NotaAfipResumen>>(async connection =>
            {
                // A transaction is opened only when paging, so the count query and the row query
                // run inside the same transaction. An unpaged read runs without one.
                var transaction = page is null ? null : await BeginListReadAsync(connection, cancellationToken);
                try
                {
                    // These are copies, so each run of this callback starts from the unmodified
                    // filter text and parameters.
                    var pageSql = new StringBuilder(sql.ToString());
                    var pageParameters = new DynamicParameters(parametros);
                    var totalCount = 0;
                    var pageNumber = 1;
                    // An unpaged read uses int.MaxValue as its size. A paged read is clamped to
                    // between 1 and 200 rows.
                    var pageSize = page is null ? int.MaxValue : Math.Clamp(page.PageSize, 1, 200);
                    long snapshotId = 0;

                    if (page is not null)
                    {
                        // A caller that already holds a snapshot limits the count to notes at or
                        // below it. On the first request the count covers everything, MAX(Id)
                        // becomes the snapshot, and the same bound is then appended to the row
                        // query. For example, snapshot 900 keeps a note inserted later as 901 from
                        // shifting the offsets of later pages.
                        if (page.SnapshotId.HasValue)
                        {
                            pageSql.Append(" AND n.Id <= @SnapshotId");
                            pageParameters.Add("SnapshotId", page.SnapshotId.Value, DbType.Int64);
                        }

                        // The aggregate always yields exactly one row, so Single is safe. COALESCE
                        // makes MaxId 0 when nothing matches.
                        var pageSummary = (await connection.QueryAsync<(int TotalCount, long MaxId)>(
                            new CommandDefinition(
                                "SELECT COUNT(*), COALESCE(MAX(n.Id), 0) " + pageSql,
                                pageParameters,
                                transaction,
                                cancellationToken: cancellationToken))).Single();

                        totalCount = pageSummary.TotalCount;
                        snapshotId = page.SnapshotId ?? pageSummary.MaxId;
                        if (!page.SnapshotId.HasValue)
                        {
                            pageSql.Append(" AND n.Id <= @SnapshotId");
                            pageParameters.Add("SnapshotId", snapshotId, DbType.Int64);
                        }

                        // With 57 rows and a size of 20 there are ceil(2.85) = 3 pages, so a
                        // request for page 5 becomes page 3. With 0 rows the maximum is forced to
                        // 1, so the result is page 1.
                        pageNumber = Math.Clamp(page.PageNumber, 1, Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize)));
                    }

                    // An unknown or null sort key falls back to the emission date. NumeroFiscal
                    // orders by point of sale and then by number. Total orders by currency first,
                    // so amounts in different currencies are not interleaved.
                    var sortColumns = page?.SortKey switch
                    {
                        "NumeroInterno" => new[] { "n.NumeroInterno" },
                        "NumeroFiscal" => new[] { "n.PuntoVenta", "n.NumeroComprobante" },
                        "Cliente" => new[] { notaClienteNombreExpr },
                        "Tipo" => new[] { "n.TipoNota" },
                        "Estado" => new[] { "n.Estado" },
                        "Total" => new[] { "n.MonedaId", "n.Total" },
                        _ => new[] { "n.FechaEmision" }
                    };
                    // Only an explicit Descending == false gives ASC, and an unpaged read sorts
                    // descending. The trailing n.Id in the same direction breaks ties so that
                    // LIMIT/OFFSET pages do not overlap.
                    var direction = page?.Descending == false ? " ASC" : " DESC";
                    pageSql.Append(" ORDER BY " + string.Join(", ", sortColumns.Select(c => c + direction)) + ", n.Id" + direction);
                    if (page is not null)
                    {
                        // The offset is (pageNumber - 1) * pageSize, so page 3 at size 20 skips 40
                        // rows. An unpaged read gets no LIMIT.
                        pageSql.Append(" LIMIT @PageSize OFFSET @PageOffset");
                        pageParameters.Add("PageSize", pageSize, DbType.Int32);
                        pageParameters.Add("PageOffset", (pageNumber - 1) * pageSize, DbType.Int32);
                    }

                    // The raw row type receives FechaEmision as a string, which is parsed below.
                    var crudos = (await connection.QueryAsync<NotaResumenRaw>(new CommandDefinition(
                        projection + pageSql,
                        pageParameters,
                        transaction,
                        cancellationToken: cancellationToken))).ToList();

                    var resultado = new List<NotaAfipResumen>(crudos.Count);
                    foreach (var r in crudos)
                    {
                        // Parsing is tried in order. A plain invariant DateTime parse keeps the
                        // wall-clock value with Kind Unspecified. Failing that, an offset-aware
                        // parse that assumes UTC is converted with ArgentinaTimeHelper. Failing
                        // that, a compact yyyyMMdd date is tried. A value that none of these parse
                        // stays null.
                        DateTime? fechaEmision = null;
                        if (!string.IsNullOrWhiteSpace(r.FechaEmision))
                        {
                            if (DateTime.TryParse(r.FechaEmision, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var dt))
                                fechaEmision = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
                            else if (DateTimeOffset.TryParse(r.FechaEmision, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var dto))
                                fechaEmision = ArgentinaTimeHelper.ToArgentinaTime(dto.UtcDateTime);
                            else if (DateTime.TryParseExact(r.FechaEmision, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtExact))
                                fechaEmision = DateTime.SpecifyKind(dtExact.Date, DateTimeKind.Unspecified);
                        }

                        // Blank NumeroInterno and PdfPath become null, and a blank MonedaId
                        // becomes "PES" while any other goes through CurrencyFormatter's display
                        // code. A rate of zero or less becomes 1, and EsFiscal is true only for
                        // the stored integer 1.
                        resultado.Add(new NotaAfipResumen
                        {
                            Id = r.Id,
                            SucursalId = r.SucursalId,
                            NumeroSucursal = r.NumeroSucursal,
                            SucursalCodigo = r.SucursalCodigo,
                            TipoNota = r.TipoNota,
                            Letra = r.Letra ?? string.Empty,
                            TipoCbte = r.TipoCbte,
                            PuntoVenta = r.PuntoVenta,
                            NumeroComprobante = r.NumeroComprobante,
                            NumeroInterno = string.IsNullOrWhiteSpace(r.NumeroInterno) ? null : r.NumeroInterno,
                            FechaEmision = fechaEmision,
                            Estado = r.Estado,
                            Total = r.Total,
                            MonedaId = string.IsNullOrWhiteSpace(r.MonedaId) ? "PES" : CurrencyFormatter.GetDisplayCode(r.MonedaId),
                            MonedaCotizacion = r.MonedaCotizacion <= 0 ? 1 : r.MonedaCotizacion,
                            NombreReceptor = r.NombreReceptor,
                            DocTipoReceptor = r.DocTipoReceptor,
                            DocNroReceptor = r.DocNroReceptor,
                            EsFiscal = r.EsFiscal == 1,
                            Motivo = r.Motivo,
                            PdfPath = string.IsNullOrWhiteSpace(r.PdfPath) ? null : r.PdfPath
                        });
                    }

                    // The read-only transaction is committed after all rows are mapped. The
                    // finally block disposes it on both success and failure.
                    if (transaction is not null)
                        await transaction.CommitAsync(cancellationToken);

                    // An unpaged result reports its own row count as the total, with page 1 and
                    // snapshot 0.
                    return new ListPage<NotaAfipResumen>(resultado, page is null ? resultado.Count : totalCount, pageNumber, pageSize, snapshotId);
                }
                finally
                {
                    if (transaction is not null)
                        await transaction.DisposeAsync();
                }
            }, cancellationToken, nameof(ReadNotasAsync));
        }

        /// <summary>
        /// Returns emitted credit notes not yet applied to a sale whose credit modality is either
        /// unset or SaldoAFavor, newest first, each with its associated vouchers attached.
        /// </summary>
        public async Task<List<NotaAfip>> GetNotasCreditoDisponiblesAsync(CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);

            var parameters = new DynamicParameters();
            parameters.Add("ModalidadSaldoAFavor", "SaldoAFavor", DbType.String);
            var scopeClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                scopeClause = " AND " + BuildOperationalSucursalScopeClause("n", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            var sqlNotas = $@"SELECT n.*, s.Codigo AS SucursalCodigo
                            FROM NotasAfip n
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(n.SucursalId, 1)
                            WHERE n.TipoNota = 'Credito' 
                              AND n.Estado = 'Emitida' 
                              AND n.SaldoAFavorEnVentaId IS NULL
                              AND (n.ModalidadCredito IS NULL OR n.ModalidadCredito = @ModalidadSaldoAFavor){scopeClause}
                            ORDER BY n.FechaEmision DESC, n.Id DESC;";

            var notas = await QueryReadAsync<NotaAfip>(sqlNotas, parameters, cancellationToken);

            // The early return skips the voucher query, so it never receives an empty Id list.
            if (notas.Count == 0) return notas;

            var ids = notas.Select(n => n.Id).ToArray();
            // Dapper expands the Ids array bound to IN @Ids into one parameter per element.
            var sqlComprobantes = "SELECT * FROM NotaComprobantesAsociados WHERE NotaId IN @Ids ORDER BY Id;";

            var comprobantes = await QueryReadAsync<NotaComprobanteAsociado>(sqlComprobantes, new { Ids = ids }, cancellationToken);
            var comprobantesPorNota = comprobantes.GroupBy(c => c.NotaId).ToDictionary(g => g.Key, g => g.ToList());

            // Notes with no associated vouchers keep their ComprobantesAsociados untouched.
            foreach (var nota in notas)
            {
                if (comprobantesPorNota.TryGetValue(nota.Id, out var lista))
                {
                    nota.ComprobantesAsociados = lista;
                }
            }

            return notas;
        }
        /// <summary>
        /// Runs NotaSaldoAFavorConsumeSql for this note and sale. Any affected count other than
        /// exactly 1 is reported as NotaCreditoYaUtilizadaException, which covers a note that is
        /// missing, already consumed or otherwise not matched.
        /// </summary>
        public async Task MarcarNotaComoConsumidaAsync(long notaId, long ventaId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            var affected = await ExecuteNonQueryAsync(NotaSaldoAFavorConsumeSql, new
            {
                NotaId = notaId,
                VentaId = ventaId,
                UpdatedUtc = DateTime.UtcNow
            }, cancellationToken, true);

            if (affected != 1)
            {
                throw new NotaCreditoYaUtilizadaException(notaId);
            }
        }

        /// <summary>
        /// An invoice gets one key per sale, "venta:{ventaId}". A note is keyed by its trimmed,
        /// lowercased internal number, so sale 15 with " NC-0003 " gives "nota:15:nc-0003". Without
        /// a number, the key uses the first 32 hex characters of the SHA-256 of the request JSON.
        /// </summary>
        private static string BuildAfipPendienteDedupeKey(long ventaId, AfipFacturaRequest req, string requestJson)
        {
            if (req.TipoNota != AfipNotaTipo.Factura)
            {
                var internalNoteNumber = string.IsNullOrWhiteSpace(req.NotaNumeroInterno)
                    ? null
                    : req.NotaNumeroInterno.Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(internalNoteNumber))
                {
                    return $"nota:{ventaId}:{internalNoteNumber}";
                }

                // Identical JSON always hashes to the same key, so enqueuing the same note content
                // twice for one sale collides on DedupeKey.
                var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestJson))).ToLowerInvariant();
                return $"nota:{ventaId}:hash:{requestHash[..32]}";
            }

            return $"venta:{ventaId}";
        }

        public async Task EnqueueAfipRequestAsync(long ventaId, AfipFacturaRequest req, CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            // The request is serialized once, and that same JSON feeds both the dedupe hash and
            // the stored RequestJson.
            var json = JsonSerializer.Serialize(req);
            var dedupeKey = BuildAfipPendienteDedupeKey(ventaId, req, json);
            const string sql = @"INSERT INTO AfipPendientes (VentaId, RequestJson, Estado, Intentos, UltimoError, FechaCreacion, DedupeKey)
	                                 VALUES (@VentaId, @Req, @Estado, 0, @UltimoError, @Fecha, @DedupeKey);";
            try
            {
                // The structure check runs on the same connection just before the insert. Estado
                // is written as the literal 1 when review is required and 0 otherwise.
                await ExecuteWithRetryAsync<int>(async connection =>
                {
                    await EnsureAfipPendientesStructureReadyAsync(connection, ct);
                    await connection.ExecuteAsync(new CommandDefinition(sql, new
                    {
                        VentaId = ventaId,
                        Req = json,
                        Estado = req.RequiereRevisionAntesDeReemitir ? 1 : 0,
                        UltimoError = req.RequiereRevisionAntesDeReemitir
                            ? "No se pudo confirmar el resultado de ARCA. Revisar el comprobante antes de cualquier nueva emisión."
                            : (string?)null,
                        Fecha = DateTime.UtcNow,
                        DedupeKey = dedupeKey
                    }, cancellationToken: ct));
                    // The return value is only there for the generic retry helper, and nothing
                    // here reads it.
                    return 0;
                }, ct);
            }
            catch (Exception ex) when (ex.Message.Contains("UNIQUE") || ex.Message.Contains("Duplicate"))
            {
                // A duplicate is recognized by its error text, "UNIQUE" or "Duplicate", and is
                // logged rather than rethrown, while any other failure propagates. When review is
                // required, an existing row that is still Pendiente is moved to Error with the new
                // JSON and reason. That keeps it out of GetAfipPendientesAsync, and rows in any
                // other state are left as they are.
                if (req.RequiereRevisionAntesDeReemitir)
                {
                    await ExecuteAsync(@"UPDATE AfipPendientes
                        SET Estado=@Error, UltimoError=@Motivo, RequestJson=@Req
                        WHERE DedupeKey=@DedupeKey AND Estado=@Pendiente", new
                    {
                        Error = (int)AfipPendienteEstado.Error,
                        Pendiente = (int)AfipPendienteEstado.Pendiente,
                        Motivo = "No se pudo confirmar el resultado de ARCA. Revisar el comprobante antes de cualquier nueva emisión.",
                        Req = json,
                        DedupeKey = dedupeKey
                    }, ct);
                }

                // The log records the sale, key, note type and internal number of the rejected
                // duplicate.
                AppLog.Info("AFIP", "EnqueueAfipRequest", "Ya existía una solicitud AFIP pendiente con la misma clave de deduplicación.",
                    resultado: "DUPLICADO",
                    entidadId: null,
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = ventaId.ToString(CultureInfo.InvariantCulture),
                        ["DedupeKey"] = dedupeKey,
                        ["TipoNota"] = req.TipoNota.ToString(),
                        ["NotaNumeroInterno"] = req.NotaNumeroInterno
                    });
            }
        }

        /// <summary>
        /// Only rows in the Pendiente state are returned, oldest creation first.
        /// </summary>
        public async Task<List<AfipPendiente>> GetAfipPendientesAsync(CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            return await QueryReadAsync<AfipPendiente>(
                "SELECT * FROM AfipPendientes WHERE Estado = @Pendiente ORDER BY FechaCreacion",
                new { Pendiente = (int)AfipPendienteEstado.Pendiente },
                ct);
        }

        /// <summary>
        /// Only rows in the Error state are returned, oldest creation first.
        /// </summary>
        public async Task<List<AfipPendiente>> GetAfipErroresAsync(CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            return await QueryReadAsync<AfipPendiente>(
                "SELECT * FROM AfipPendientes WHERE Estado = @Error ORDER BY FechaCreacion",
                new { Error = (int)AfipPendienteEstado.Error },
                ct);
        }

        /// <summary>
        /// Returns null when no row has this Id.
        /// </summary>
        public async Task<AfipPendiente?> GetAfipPendienteByIdAsync(long id, CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            return (await QueryReadAsync<AfipPendiente>(
                "SELECT * FROM AfipPendientes WHERE Id=@Id",
                new { Id = id },
                ct)).FirstOrDefault();
        }

        /// <summary>
        /// Overwrites every mutable column of the row with this Id, while FechaCreacion and
        /// DedupeKey are left unchanged. Nothing here checks how many rows were affected, and
        /// UltimoIntento is normalized to UTC before it is stored.
        /// </summary>
        public async Task UpdateAfipPendienteAsync(AfipPendiente item, CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            const string sql = @"UPDATE AfipPendientes SET RequestJson=@RequestJson, Estado=@Estado, Intentos=@Intentos, UltimoError=@UltimoError,
                                NumeroCbte=@NumeroCbte, Cae=@Cae, VtoCae=@VtoCae, UltimoIntento=@UltimoIntento WHERE Id=@Id";
            await ExecuteAsync(sql, new
            {
                Id = item.Id,
                item.RequestJson,
                Estado = (int)item.Estado,
                item.Intentos,
                item.UltimoError,
                item.NumeroCbte,
                item.Cae,
                item.VtoCae,
                UltimoIntento = AfipStampAsUtc(item.UltimoIntento)
            }, ct);
        }

        /// <summary>
        /// A timestamp with Kind Unspecified is treated as local time before conversion, so an
        /// Unspecified 10:00 on a machine at UTC-3 is stored as 13:00 UTC. A null value stays null.
        /// </summary>
        private static DateTime? AfipStampAsUtc(DateTime? value)
        {
            if (!value.HasValue) return null;
            var d = value.Value;
            return d.Kind switch
            {
                DateTimeKind.Utc => d,
                DateTimeKind.Local => d.ToUniversalTime(),
                _ => DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime()
            };
        }
        #endregion
    }
}
