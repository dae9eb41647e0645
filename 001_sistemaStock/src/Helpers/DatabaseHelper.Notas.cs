/*
 * Reads and writes note records ("notas") and the data around them for the stock database. It
 * loads notes by id or by sale, finds the current-account client tied to a note, reads note items,
 * and stores each note's PDF snapshot as JSON. It also looks up voucher totals by type, point of
 * sale and number, and sums credit-note items over a date range for reports. The `_engine` string
 * picks MySql syntax or the other dialect. When `ShouldScopeOperationalDataBySucursal()` is true,
 * an extra branch clause and its parameter are added together in the same branch. The snapshot
 * readers and writers log and swallow their failures, while the credit-note aggregation logs and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        #region Consultas específicas AFIP

        /// <summary>
        /// Loads one note with a first query, then fills `ComprobantesAsociados` with a second one.
        /// It returns null when no row matches. Under branch scoping, a note that exists but
        /// belongs to another branch also comes back as null.
        /// </summary>
        public async Task<NotaAfip?> GetNotaAfipByIdAsync(long notaId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            var parametros = new DynamicParameters();
            parametros.Add("Id", notaId, DbType.Int64);
            var sucursalScope = string.Empty;
            // The scope clause and its parameter are only ever added inside this same branch, so
            // the query gets either both of them or neither.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScope = " AND " + BuildOperationalSucursalScopeClause("n", nameof(NotaAfip.SucursalId));
                AddOperationalSucursalScopeParameter(parametros);
            }
            // The join uses `COALESCE(n.SucursalId, 1)`, so a note with no branch set still gets
            // the code of branch 1 as SucursalCodigo.
            var sqlNota = $@"SELECT n.*, s.Codigo AS SucursalCodigo
                            FROM NotasAfip n
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(n.SucursalId, 1)
                            WHERE n.Id = @Id{sucursalScope}
                            LIMIT 1;";
            var notas = await QueryReadAsync<NotaAfip>(sqlNota, parametros, cancellationToken, nameof(GetNotaAfipByIdAsync));
            var nota = notas.FirstOrDefault();

            if (nota == null)
            {
                return null;
            }

            // The associated vouchers need a separate round trip, and they are only fetched once a
            // note has actually been found.
            nota.ComprobantesAsociados = await GetNotaComprobantesAsociadosAsync(nota.Id, cancellationToken);
            return nota;
        }

        /// <summary>
        /// Finds the client through the current-account movement that a note generated, not through
        /// the note row itself. A non-positive id returns null before any database work. The branch
        /// scope here applies to the client's SucursalId (alias c) instead of the note's.
        /// </summary>
        public async Task<Cliente?> GetClienteCuentaCorrientePorNotaAsync(long notaId, CancellationToken cancellationToken = default)
        {
            if (notaId <= 0)
            {
                return null;
            }

            await EnsureDatabaseSetupAsync(cancellationToken);
            var parametros = new DynamicParameters();
            parametros.Add("NotaId", notaId, DbType.Int64);
            var sucursalScope = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScope = " AND " + BuildOperationalSucursalScopeClause("c", nameof(Cliente.SucursalId));
                AddOperationalSucursalScopeParameter(parametros);
            }
            // Builds the expected idempotency key `'NOTA-' + ReferenciaId` in SQL: CONCAT on MySql
            // and `||` elsewhere. For example, ReferenciaId 42 must match a key of `NOTA-42`. The
            // movement must also have TipoMovimiento 3.
            var tipoNota = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? "CONCAT('NOTA-', m.ReferenciaId)" : "'NOTA-' || m.ReferenciaId";
            var sql = $@"
                SELECT c.Id,
                       COALESCE(c.SucursalId, 1) AS SucursalId,
                       c.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       c.RazonSocial,
                       c.Nombre,
                       c.TipoDoc,
                       c.NroDoc,
                       c.CondicionIVA,
                       c.Domicilio,
                       c.Observaciones,
                       c.Email,
                       c.LimiteCredito
                FROM MovimientosCuentaCorriente m
                INNER JOIN Clientes c ON c.Id = m.ClienteId
                LEFT JOIN Sucursales s ON s.Id = COALESCE(c.SucursalId, 1)
                WHERE m.ReferenciaId = @NotaId
                  AND m.TipoMovimiento = 3
                  AND m.IdempotencyKey = {tipoNota}{sucursalScope}
                ORDER BY m.Id DESC
                LIMIT 1;";

            return (await QueryReadAsync<Cliente>(sql, parametros, cancellationToken, nameof(GetClienteCuentaCorrientePorNotaAsync))).FirstOrDefault();
        }

        /// <summary>
        /// Returns a sale's notes newest first, by FechaEmision and then Id. The list is filtered
        /// by branch when scoping is active. Their associated vouchers are loaded in one batch
        /// instead of one query per note.
        /// </summary>
        public async Task<List<NotaAfip>> GetNotasAfipPorVentaAsync(long ventaId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            var parametros = new DynamicParameters();
            parametros.Add("VentaId", ventaId, DbType.Int64);
            var sucursalScope = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalScope = " AND " + BuildOperationalSucursalScopeClause("n", nameof(NotaAfip.SucursalId));
                AddOperationalSucursalScopeParameter(parametros);
            }

            var sqlNotas = $@"SELECT n.*, s.Codigo AS SucursalCodigo
                            FROM NotasAfip n
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(n.SucursalId, 1)
                            WHERE n.VentaId = @VentaId{sucursalScope}
                            ORDER BY n.FechaEmision DESC, n.Id DESC;";
            var notas = await QueryReadAsync<NotaAfip>(sqlNotas, parametros, cancellationToken, nameof(GetNotasAfipPorVentaAsync));

            // The early return means the following `IN @Ids` query never runs with an empty id
            // list.
            if (notas.Count == 0)
            {
                return notas;
            }

            var notaIds = notas.Select(n => n.Id).ToArray();
            // Dapper expands the array bound to `@Ids` into a parameter list. This query has no
            // branch filter of its own, but its ids come only from the already scoped notes query.
            const string sqlAsociados = "SELECT * FROM NotaComprobantesAsociados WHERE NotaId IN @Ids ORDER BY Id;";

            // Fetch all associated comprobantes in a single query
            var todosAsociados = await QueryReadAsync<NotaComprobanteAsociado>(
                sqlAsociados,
                new { Ids = notaIds },
                cancellationToken,
                nameof(GetNotasAfipPorVentaAsync));

            // Grouping by NotaId lets each note take its list in a single dictionary lookup
            // instead of scanning all rows once per note.
            var asociadosPorNota = todosAsociados
                .GroupBy(a => a.NotaId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var nota in notas)
            {
                // A note with no associated rows is left untouched, so it keeps whatever
                // `ComprobantesAsociados` value it already had.
                if (asociadosPorNota.TryGetValue(nota.Id, out var asociados))
                {
                    nota.ComprobantesAsociados = asociados;
                }
            }

            return notas;
        }
        #endregion

        /// <summary>
        /// Returns a note's item lines in insertion (Id) order, with no branch filter.
        /// `EnsureNotaItemsTableAsync` is awaited first, on top of the general setup.
        /// </summary>
        public async Task<List<NotaItemDetalle>> GetNotaItemsByNotaIdAsync(long notaId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            const string query = @"SELECT Id, NotaId, ProductoId, Articulo, Cantidad, PrecioUnitario, Importe, AlicuotaIva,
                                        CostoUnitario, ReingresarAlStock, VentaPorPeso, UnidadMedida
                                 FROM NotaItems
                                 WHERE NotaId = @NotaId
                                 ORDER BY Id;";

            var parametros = new DynamicParameters();
            parametros.Add("NotaId", notaId, DbType.Int64);

            return await QueryReadAsync<NotaItemDetalle>(query, parametros, cancellationToken, nameof(GetNotaItemsByNotaIdAsync));
        }

        /// <summary>
        /// Returns the stored PDF snapshot or null, and catches every exception. Null therefore
        /// covers several cases the caller cannot tell apart: an invalid id, a table setup failure,
        /// a read or deserialization failure, and whatever `DeserializeSnapshot` returns when no
        /// row exists.
        /// </summary>
        public async Task<NotaPdfSnapshot?> GetNotaSnapshotAsync(long notaId, CancellationToken cancellationToken = default)
        {
            if (notaId <= 0)
            {
                return null;
            }

            // Setup and read are wrapped separately so the log tells the two failures apart with
            // different operation names.
            try
            {
                await EnsureNotaPdfSnapshotsTableAsync(cancellationToken);
            }
            catch (Exception exSetup)
            {
                AppLog.Advertencia("Notas", "GetNotaSnapshotSetup", "No se pudo asegurar la tabla de snapshots PDF de notas.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = exSetup.GetType().Name
                    });
                return null;
            }

            try
            {
                const string sql = "SELECT SnapshotJson FROM NotaPdfSnapshots WHERE NotaId = @NotaId LIMIT 1;";
                var json = await ExecuteScalarAsync<string?>(sql, new { NotaId = notaId }, cancellationToken, nameof(GetNotaSnapshotAsync));
                return NotaPdfStorageHelper.DeserializeSnapshot(json);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Notas", "GetNotaSnapshot", "No se pudo leer el snapshot PDF persistido de una nota.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
                return null;
            }
        }

        /// <summary>
        /// Upserts one snapshot per note. Invalid input returns silently. A setup failure is logged
        /// as a warning, and a write failure is logged as an error with the exception. Neither is
        /// rethrown, so a caller cannot detect that nothing was saved.
        /// </summary>
        public async Task SaveNotaSnapshotAsync(long notaId, NotaPdfSnapshot snapshot, CancellationToken cancellationToken = default)
        {
            if (notaId <= 0 || snapshot == null)
            {
                return;
            }

            try
            {
                await EnsureNotaPdfSnapshotsTableAsync(cancellationToken);
            }
            catch (Exception exSetup)
            {
                AppLog.Advertencia("Notas", "SaveNotaSnapshotSetup", "No se pudo asegurar la tabla de snapshots PDF de notas para guardar.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = exSetup.GetType().Name
                    });
                return;
            }

            try
            {
                var json = NotaPdfStorageHelper.SerializeSnapshot(snapshot);
                // UpdatedUtc is taken from `DateTime.UtcNow` on each save, so overwriting a
                // snapshot also refreshes its timestamp.
                var now = DateTime.UtcNow;
                // Both upsert forms key on NotaId: `ON DUPLICATE KEY` for MySql and `ON
                // CONFLICT(NotaId)` otherwise. Each needs a unique key on NotaId, so saving again
                // replaces the row instead of adding one.
                var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                    ? @"INSERT INTO NotaPdfSnapshots (NotaId, SnapshotJson, UpdatedUtc)
                           VALUES (@NotaId, @SnapshotJson, @UpdatedUtc)
                           ON DUPLICATE KEY UPDATE SnapshotJson = VALUES(SnapshotJson), UpdatedUtc = VALUES(UpdatedUtc);"
                    : @"INSERT INTO NotaPdfSnapshots (NotaId, SnapshotJson, UpdatedUtc)
                           VALUES (@NotaId, @SnapshotJson, @UpdatedUtc)
                           ON CONFLICT(NotaId) DO UPDATE SET SnapshotJson = excluded.SnapshotJson, UpdatedUtc = excluded.UpdatedUtc;";

                await ExecuteAsync(sql, new { NotaId = notaId, SnapshotJson = json, UpdatedUtc = now }, cancellationToken, nameof(SaveNotaSnapshotAsync));
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "SaveNotaSnapshot", "No se pudo guardar el snapshot PDF persistido de una nota.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture)
                    });
            }
        }

        /// <summary>
        /// Maps (type, point of sale, number) keys to total, currency and rate. It looks in
        /// FacturasAfip first, then in Ventas for the keys still missing. A null input throws, but
        /// any query failure is only logged. In that case the dictionary is returned with whatever
        /// was found so far; for example, the FacturasAfip hits survive a failed Ventas query.
        /// </summary>
        public async Task<Dictionary<(int Tipo, int PuntoVenta, long Numero), ComprobanteImporteInfo>> GetComprobantesImportesAsync(
            IEnumerable<(int Tipo, int PuntoVenta, long Numero)> comprobantes,
            CancellationToken cancellationToken = default)
        {
            if (comprobantes == null)
            {
                throw new ArgumentNullException(nameof(comprobantes));
            }

            // Keys need Tipo > 0 and Numero > 0, while PuntoVenta may be 0. Duplicate keys
            // collapse so each appears once in the SQL.
            var claves = comprobantes
                .Where(c => c.Tipo > 0 && c.PuntoVenta >= 0 && c.Numero > 0)
                .Distinct()
                .ToList();

            var resultado = new Dictionary<(int, int, long), ComprobanteImporteInfo>();
            if (claves.Count == 0)
            {
                return resultado;
            }

            const string baseSql = "SELECT TipoCbte, PtoVta, NroCbte, TotalCbte, MonedaId, MonedaCotizacion FROM FacturasAfip WHERE ";

            try
            {
                var parametros = new DynamicParameters();
                var condiciones = new List<string>(claves.Count);

                // Each key becomes one OR term with indexed parameters. For example, two keys give
                // `(TipoCbte = @Tipo0 AND PtoVta = @Punto0 AND NroCbte = @Numero0) OR (... @Tipo1
                // ...)`. The SQL text grows linearly with the number of keys.
                for (var i = 0; i < claves.Count; i++)
                {
                    var clave = claves[i];
                    var indice = i.ToString(CultureInfo.InvariantCulture);

                    condiciones.Add($"(TipoCbte = @Tipo{indice} AND PtoVta = @Punto{indice} AND NroCbte = @Numero{indice})");
                    parametros.Add($"Tipo{indice}", clave.Tipo, DbType.Int32);
                    parametros.Add($"Punto{indice}", clave.PuntoVenta, DbType.Int32);
                    parametros.Add($"Numero{indice}", clave.Numero, DbType.Int64);
                }

                var sql = baseSql + string.Join(" OR ", condiciones);
                var filas = await QueryReadAsync<FacturaImporteRow>(sql, parametros, cancellationToken, nameof(GetComprobantesImportesAsync));

                foreach (var fila in filas)
                {
                    var clave = (fila.TipoCbte, fila.PtoVta, fila.NroCbte);
                    // If several rows share the same key, only the first row returned is kept.
                    if (!resultado.ContainsKey(clave))
                    {
                        resultado[clave] = new ComprobanteImporteInfo(fila.TotalCbte, NormalizarMonedaId(fila.MonedaId), fila.MonedaCotizacion);
                    }
                }

                // Only keys with no FacturasAfip row go on to the Ventas lookup, so a FacturasAfip
                // total always wins over a sale total.
                var faltantes = claves
                    .Where(clave => !resultado.ContainsKey((clave.Tipo, clave.PuntoVenta, clave.Numero)))
                    .ToList();

                if (faltantes.Count > 0)
                {
                    // The second query uses a fresh parameter set and renumbers from 0, so names
                    // such as `@Tipo0` now refer to the missing keys only.
                    var parametrosVentas = new DynamicParameters();
                    var condicionesVentas = new List<string>(faltantes.Count);

                    for (var i = 0; i < faltantes.Count; i++)
                    {
                        var clave = faltantes[i];
                        var indice = i.ToString(CultureInfo.InvariantCulture);

                        condicionesVentas.Add($"(TipoComprobanteAfip = @Tipo{indice} AND PuntoVentaAfip = @Punto{indice} AND NumeroComprobanteAfip = @Numero{indice})");
                        parametrosVentas.Add($"Tipo{indice}", clave.Tipo, DbType.Int32);
                        parametrosVentas.Add($"Punto{indice}", clave.PuntoVenta, DbType.Int32);
                        parametrosVentas.Add($"Numero{indice}", clave.Numero, DbType.Int64);
                    }

                    // The Ventas columns are aliased to the FacturasAfip names so that the same
                    // `FacturaImporteRow` mapping and tuple key work for both sources. TotalFinal
                    // stands in as TotalCbte.
                    var sqlVentas = "SELECT TipoComprobanteAfip AS TipoCbte, PuntoVentaAfip AS PtoVta, NumeroComprobanteAfip AS NroCbte, TotalFinal AS TotalCbte, MonedaId, MonedaCotizacion FROM Ventas WHERE " + string.Join(" OR ", condicionesVentas);
                    var filasVentas = await QueryReadAsync<FacturaImporteRow>(sqlVentas, parametrosVentas, cancellationToken, nameof(GetComprobantesImportesAsync));

                    foreach (var fila in filasVentas)
                    {
                        var clave = (fila.TipoCbte, fila.PtoVta, fila.NroCbte);
                        if (!resultado.ContainsKey(clave))
                        {
                            resultado[clave] = new ComprobanteImporteInfo(fila.TotalCbte, NormalizarMonedaId(fila.MonedaId), fila.MonedaCotizacion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "GetComprobantesImportes", "No se pudieron recuperar los importes de comprobantes AFIP.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["CantidadSolicitada"] = claves.Count.ToString(CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }

            return resultado;
        }

        /// <summary>
        /// Trims the currency code and turns null or blank into null. For example, `"  USD "`
        /// becomes `"USD"` and `"   "` becomes null.
        /// </summary>
        private static string? NormalizarMonedaId(string? monedaId)
        {
            if (string.IsNullOrWhiteSpace(monedaId))
            {
                return null;
            }

            var trimmed = monedaId.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        /// <summary>
        /// Puts reversed bounds back in order, converts each from Argentina local time to UTC, and
        /// formats both as `yyyy-MM-dd HH:mm:ss` with the invariant culture. This fixed-width text
        /// sorts chronologically, which the text comparisons in the credit-note query depend on.
        /// </summary>
        private static (string Desde, string Hasta) NormalizeFechaHoraRangeUtc(DateTime fechaDesde, DateTime fechaHasta)
        {
            var inicio = fechaDesde;
            var fin = fechaHasta;
            if (fin < inicio)
            {
                (inicio, fin) = (fin, inicio);
            }

            var desdeUtc = ArgentinaTimeHelper.FromArgentinaLocalToUtc(inicio).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var hastaUtc = ArgentinaTimeHelper.FromArgentinaLocalToUtc(fin).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return (desdeUtc, hastaUtc);
        }

        /// <summary>
        /// Makes the upper bound inclusive: an end time of exactly midnight becomes the last tick
        /// of that day. In the reversed case, the original fechaHasta becomes the start and the old
        /// start becomes the normalized end. For example, start day 10 at 15:00 with end day 5 at
        /// 00:00 gives day 5 at 00:00 through day 10 at 15:00.
        /// </summary>
        private static (DateTime Desde, DateTime Hasta) NormalizeInclusiveDateTimeRange(DateTime fechaDesde, DateTime fechaHasta)
        {
            static DateTime NormalizeHasta(DateTime value)
                => value.TimeOfDay == TimeSpan.Zero
                    ? value.Date.AddDays(1).AddTicks(-1)
                    : value;

            var inicio = fechaDesde;
            var fin = NormalizeHasta(fechaHasta);
            if (fin < inicio)
            {
                (inicio, fin) = (fechaHasta, inicio);
                fin = NormalizeHasta(fin);
            }

            return (inicio, fin);
        }

        private async Task<List<NotaCreditoItemAjuste>> GetNotaCreditoItemAjustesAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int? vendedorId,
            long? cajaSesionId,
            int? sucursalId,
            CancellationToken cancellationToken)
        {
            try
            {
                await EnsureNotaItemsTableAsync(cancellationToken);
                var (desdeUtc, hastaUtc) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
                // On SQLite the sum is cast to REAL so Cantidad comes back as a floating value
                // even when every quantity is whole. Other engines use the plain SUM.
                var cantidadSql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                    ? "CAST(COALESCE(SUM(ni.Cantidad), 0) AS REAL)"
                    : "COALESCE(SUM(ni.Cantidad), 0)";

                // The amount is converted to pesos only for USD or DOL notes with a positive rate.
                // For example, importe 10 at rate 900 gives 9000, while a PES note or one with a
                // missing rate counts 10. Restocked cost is Cantidad × CostoUnitario, only for
                // items marked ReingresarAlStock, and no rate is applied. A blank or null Estado
                // is read as `emitida` before being checked against the accepted list.
                const string sqlNotasTemplate = @"SELECT
                        ni.Articulo,
                        p.Marca,
                        p.Talle,
                        p.Color,
                        {0} AS Cantidad,
                        COALESCE(SUM(ni.Importe * CASE WHEN UPPER(COALESCE(n.MonedaId, 'PES')) IN ('USD', 'DOL') AND COALESCE(n.MonedaCotizacion, 0) > 0 THEN n.MonedaCotizacion ELSE 1 END), 0) AS ImporteArs,
                        COALESCE(SUM(CASE WHEN COALESCE(ni.ReingresarAlStock, 0) <> 0 THEN ni.Cantidad * COALESCE(ni.CostoUnitario, 0) ELSE 0 END), 0) AS CostoReingresadoArs
                    FROM NotaItems ni
                    JOIN NotasAfip n ON n.Id = ni.NotaId
                    LEFT JOIN Ventas v ON v.Id = n.VentaId
                    LEFT JOIN Productos p ON p.Id = ni.ProductoId
                    WHERE LOWER(COALESCE(n.TipoNota, '')) = 'credito'
                      AND LOWER(COALESCE(NULLIF(TRIM(n.Estado), ''), 'Emitida')) IN ({1})
                      AND n.CreatedUtc IS NOT NULL
                      AND {2} >= @NotasDesdeUtc
                      AND {2} <= @NotasHastaUtc
                      AND {3}
                      AND (@NotaCajaSesionId IS NULL OR n.CajaSesionId = @NotaCajaSesionId)
                      AND (@NotaSucursalId IS NULL OR COALESCE(n.SucursalId, v.SucursalId, 1) = @NotaSucursalId)
                    GROUP BY ni.Articulo, p.Marca, p.Talle, p.Color;";

                // The placeholders are: {0} the quantity expression, {1} the accepted states, {2}
                // the date-text expression on CreatedUtc (used for both bounds), and {3} the
                // vendor scope. Any literal brace added to the template must be doubled, because
                // it goes through string.Format.
                var sqlNotas = string.Format(
                    CultureInfo.InvariantCulture,
                    sqlNotasTemplate,
                    cantidadSql,
                    NotaEstadosAceptadosSql,
                    CajaFechaTextoSql("n.CreatedUtc"),
                    CajaUsuarioScopeSql("n.CajaSesionId", "v.VendedorId", "@NotaVendedorId"));

                var parametros = new DynamicParameters();
                parametros.Add("NotasDesdeUtc", desdeUtc, DbType.String);
                parametros.Add("NotasHastaUtc", hastaUtc, DbType.String);
                parametros.Add("NotaVendedorId", vendedorId, DbType.Int32);
                parametros.Add("NotaCajaSesionId", cajaSesionId, DbType.Int64);
                // Inside the query, the branch filter falls back from the note's SucursalId to the
                // sale's and then to 1.
                parametros.Add("NotaSucursalId", sucursalId, DbType.Int32);

                return await QueryReadAsync<NotaCreditoItemAjuste>(sqlNotas, parametros, cancellationToken, nameof(GetNotaCreditoItemAjustesAsync));
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Informes", "NotaCreditoAjustes", "No se pudieron calcular las devoluciones; no se mostrará un total parcial como válido.", "WARN",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });

                // Rethrows after logging so the caller's report fails instead of showing totals
                // with the returns left out.
                throw;
            }
        }

        /// <summary>
        /// Returns the scoped branch id only when branch scoping is active. Otherwise it returns
        /// null, which in the credit-note query means no branch filter.
        /// </summary>
        private static int? GetOperationalSucursalIdForNotas()
            => ShouldScopeOperationalDataBySucursal()
                ? GetScopedOperationalSucursalId()
                : null;
    }
}
