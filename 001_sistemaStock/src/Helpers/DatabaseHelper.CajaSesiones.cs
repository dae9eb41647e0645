/*
 * Keeps cash-register session rows (CajaSesiones) consistent and opens new sessions.
 * EnsureCajaSesionesOpenStateCurrentAsync returns early if the table is missing. Otherwise it runs
 * two date repairs, then closes extra open sessions that share a branch and terminal, keeping the
 * newest. The repair for closed sessions rebuilds bad dates from the activity timestamps that
 * ReadCajaSesionActividadUtcAsync collects from CajaMovimientos and Ventas. AbrirCajaSesionAsync
 * refuses to open a second session for the same branch and terminal, then inserts the new one and
 * returns its id, all inside one transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns how many closed sessions had their opening or closing date rewritten. Each
        /// rewritten row gets its own UPDATE, and no transaction is passed.
        /// </summary>
        private async Task<int> RepairCajaSesionesCerradasConFechaImposibleAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // One normalized "now" is used for the query's upper bound, the per-row checks, the
            // fallback dates and UpdatedAtUtc.
            DateTime ahoraUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            var param = new DynamicParameters();
            param.Add("Estado", "Cerrada", DbType.String);
            // The SQL window runs from 2000-01-01 UTC up to now plus
            // CajaFechaAperturaMargenFuturo. A closed row with either date outside that window is
            // a candidate.
            AddUtcDateTimeParameter(param, "Limite", ahoraUtc.Add(CajaFechaAperturaMargenFuturo));
            AddUtcDateTimeParameter(param, "Minimo", new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // The COALESCE defaults on SucursalId and TerminalId only feed the log entry below.
            // They are not written back.
            var sesionesInvalidas = (await connection.QueryAsync<CajaSesionCerradaRepairRow>(new CommandDefinition(
                @"SELECT Id,
                         COALESCE(SucursalId, 1) AS SucursalId,
                         COALESCE(TerminalId, '') AS TerminalId,
                         FechaApertura,
                         FechaCierre
                  FROM CajaSesiones
                  WHERE Estado = @Estado
                    AND (FechaCierre > @Limite OR FechaCierre < @Minimo
                         OR FechaApertura > @Limite OR FechaApertura < @Minimo);",
                param,
                cancellationToken: cancellationToken)))
                .ToList();

            int reparadas = 0;
            foreach (var sesion in sesionesInvalidas)
            {
                DateTime aperturaUtc = DateTimeUtcHandler.NormalizeDateTime(sesion.FechaApertura);
                DateTime? cierreUtc = sesion.FechaCierre.HasValue
                    ? DateTimeUtcHandler.NormalizeDateTime(sesion.FechaCierre.Value)
                    : null;
                // Each candidate is checked again in code with EsFechaAperturaCajaImposible. A
                // null closing date never counts as impossible.
                bool aperturaImposible = EsFechaAperturaCajaImposible(aperturaUtc, ahoraUtc);
                bool cierreImposible = cierreUtc.HasValue && EsFechaAperturaCajaImposible(cierreUtc.Value, ahoraUtc);

                if (!aperturaImposible && !cierreImposible)
                {
                    // Candidates the code check does not reject stay untouched and are not
                    // counted.
                    continue;
                }

                // Timestamps of the session's movements and sales, with null and impossible values
                // already dropped.
                var actividad = await ReadCajaSesionActividadUtcAsync(connection, sesion.Id, ahoraUtc, cancellationToken);
                // The replacement opening date is the earliest activity. If there is none, it is
                // the closing date if that one is valid, else now. Example: activity at 10:00 and
                // 12:00 gives an opening of 10:00.
                DateTime nuevaApertura = aperturaImposible
                    ? (actividad.Count > 0 ? actividad.Min() : cierreUtc.HasValue && !cierreImposible ? cierreUtc.Value : ahoraUtc)
                    : aperturaUtc;
                // A valid closing date is kept. Otherwise it becomes the latest activity, or the
                // new opening date when there is no activity.
                DateTime nuevoCierre = cierreUtc.HasValue && !cierreImposible
                    ? cierreUtc.Value
                    : (actividad.Count > 0 ? actividad.Max() : nuevaApertura);

                // Stops the closing date from falling before the opening. Example: valid opening
                // 15:00, impossible close, latest activity 12:00 gives a close of 15:00.
                if (nuevoCierre < nuevaApertura)
                {
                    nuevoCierre = nuevaApertura;
                }

                var updateParam = new DynamicParameters();
                updateParam.Add("Id", sesion.Id, DbType.Int64);
                AddUtcDateTimeParameter(updateParam, "FechaApertura", nuevaApertura);
                AddUtcDateTimeParameter(updateParam, "FechaCierre", nuevoCierre);
                AddUtcDateTimeParameter(updateParam, "UpdatedAtUtc", ahoraUtc);
                updateParam.Add("Observacion", "Fecha corregida automaticamente: la fecha registrada era invalida.", DbType.String);

                // Both dates are always written, even when only one was bad. An existing non-blank
                // closing remark is kept, and the automatic note only fills an empty one.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaSesiones
                      SET FechaApertura = @FechaApertura,
                          FechaCierre = @FechaCierre,
                          UpdatedAtUtc = @UpdatedAtUtc,
                          ObservacionCierre = CASE
                              WHEN ObservacionCierre IS NULL OR TRIM(ObservacionCierre) = '' THEN @Observacion
                              ELSE ObservacionCierre
                          END
                      WHERE Id = @Id;",
                    updateParam,
                    cancellationToken: cancellationToken));

                reparadas++;
                // The ! on cierreUtc holds because cierreImposible can only be true when cierreUtc
                // has a value. The new opening date is not among the logged values.
                AppLog.Advertencia(
                    "Caja",
                    "RepararCajaSesionCerradaFechaInvalida",
                    "Se corrigio una sesion de caja cerrada con una fecha imposible.",
                    "REPARADA",
                    entidad: "CajaSesion",
                    entidadId: sesion.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["FechaAperturaInvalidaUtc"] = aperturaImposible ? aperturaUtc.ToString("O", CultureInfo.InvariantCulture) : null,
                        ["FechaCierreInvalidaUtc"] = cierreImposible ? cierreUtc!.Value.ToString("O", CultureInfo.InvariantCulture) : null,
                        ["FechaCierreNuevaUtc"] = nuevoCierre.ToString("O", CultureInfo.InvariantCulture),
                        ["Movimientos"] = actividad.Count.ToString(CultureInfo.InvariantCulture),
                        ["SucursalId"] = sesion.SucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = sesion.TerminalId
                    });
            }

            return reparadas;
        }

        /// <summary>
        /// Collects, in no particular order, the valid UTC timestamps of a session's cash movements
        /// and sales. Callers take Min and Max.
        /// </summary>
        private async Task<List<DateTime>> ReadCajaSesionActividadUtcAsync(
            DbConnection connection,
            long sesionId,
            DateTime ahoraUtc,
            CancellationToken cancellationToken)
        {
            var fechas = new List<DateTime>();
            foreach (string sql in new[]
            {
                "SELECT Fecha FROM CajaMovimientos WHERE CajaSesionId = @Id;",
                "SELECT FechaHora FROM Ventas WHERE CajaSesionId = @Id;"
            })
            {
                // A DbException from either query is swallowed. That source then adds no dates,
                // and the other query still runs.
                try
                {
                    var valores = await connection.QueryAsync<DateTime?>(new CommandDefinition(
                        sql,
                        new { Id = sesionId },
                        cancellationToken: cancellationToken));
                    // Null and impossible dates are filtered out here, so they can never become
                    // the Min or Max used as a repaired date.
                    fechas.AddRange(valores
                        .Where(f => f.HasValue)
                        .Select(f => DateTimeUtcHandler.NormalizeDateTime(f!.Value))
                        .Where(f => !EsFechaAperturaCajaImposible(f, ahoraUtc)));
                }
                catch (DbException)
                {
                }
            }

            return fechas;
        }

        /// <summary>
        /// Startup repair. It fixes impossible dates first, then closes duplicate open sessions.
        /// </summary>
        private async Task EnsureCajaSesionesOpenStateCurrentAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            // For MySql the connection must actually be a MySqlConnection. If it is not, the table
            // counts as absent and nothing is repaired.
            bool hasCajaSesiones = isMySql
                ? connection is MySqlConnection mySql && await MySqlTableExistsAsync(mySql, "CajaSesiones", cancellationToken)
                : await SqliteTableExistsAsync(connection, "CajaSesiones", cancellationToken);
            if (!hasCajaSesiones)
            {
                return;
            }

            // Runs before the duplicate check, so duplicates are ranked by dates that have already
            // been corrected.
            await RepairCajaSesionesConFechaImposibleAsync(connection, cancellationToken);
            await RepairCajaSesionesCerradasConFechaImposibleAsync(connection, cancellationToken);

            // Only open sessions are read. The outer ORDER BY is not relied on, because each group
            // is sorted again below.
            var sesionesAbiertas = (await connection.QueryAsync<CajaSesionOpenRepairRow>(new CommandDefinition(
                @"SELECT Id,
                         COALESCE(SucursalId, 1) AS SucursalId,
                         COALESCE(TerminalId, '') AS TerminalId,
                         COALESCE(TerminalNombre, '') AS TerminalNombre,
                         FechaApertura
                  FROM CajaSesiones
                  WHERE Estado = @Estado
                  ORDER BY COALESCE(SucursalId, 1), COALESCE(TerminalId, ''), FechaApertura DESC, Id DESC;",
                new { Estado = "Abierta" },
                cancellationToken: cancellationToken)))
                .ToList();

            // Fewer than two open sessions cannot contain a duplicate, so no transaction is
            // opened.
            if (sesionesAbiertas.Count < 2)
            {
                return;
            }

            // Key is "SucursalId|normalized TerminalId", compared ignoring case. For example
            // "1|CAJA1" and "1|caja1" fall in the same group.
            var gruposDuplicados = sesionesAbiertas
                .GroupBy(r => $"{r.SucursalId}|{NormalizeCajaTerminalKey(r.TerminalId)}", StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();

            if (gruposDuplicados.Count == 0)
            {
                return;
            }

            // The transaction is opened only when there is at least one duplicate group. Every
            // closing UPDATE below joins it.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // All sessions closed in this run share one timestamp for FechaCierre and
                // UpdatedAtUtc.
                DateTime cierreUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
                int gruposReparados = 0;
                int sesionesCerradas = 0;
                var sesionesCerradasIds = new List<long>();
                var sesionesConservadasIds = new List<long>();

                foreach (var grupo in gruposDuplicados)
                {
                    // Newest opening date first, and the higher Id wins a tie. Index 0 is the
                    // session that stays open.
                    var ordenadas = grupo
                        .OrderByDescending(r => r.FechaApertura)
                        .ThenByDescending(r => r.Id)
                        .ToList();

                    // Cannot trigger given the Count() > 1 filter above. It only keeps the Skip(1)
                    // loop meaningful.
                    if (ordenadas.Count < 2)
                    {
                        continue;
                    }

                    gruposReparados++;
                    sesionesConservadasIds.Add(ordenadas[0].Id);

                    foreach (var sesion in ordenadas.Skip(1))
                    {
                        // The Estado = Abierta guard means a row already closed by another process
                        // affects 0 rows and is not counted. COALESCE keeps any closing date the
                        // row already had.
                        var rows = await connection.ExecuteAsync(new CommandDefinition(
                            @"UPDATE CajaSesiones
                              SET Estado = @EstadoCerrada,
                                  FechaCierre = COALESCE(FechaCierre, @FechaCierre),
                                  UpdatedAtUtc = @UpdatedAtUtc,
                                  ObservacionCierre = CASE
                                      WHEN ObservacionCierre IS NULL OR TRIM(ObservacionCierre) = '' THEN @ObservacionCierre
                                      ELSE ObservacionCierre
                                  END
                              WHERE Id = @Id
                                AND Estado = @EstadoAbierta;",
                            new
                            {
                                sesion.Id,
                                EstadoAbierta = "Abierta",
                                EstadoCerrada = "Cerrada",
                                FechaCierre = cierreUtc,
                                UpdatedAtUtc = cierreUtc,
                                ObservacionCierre = "Cierre automatico por sesion duplicada al iniciar."
                            },
                            transaction,
                            cancellationToken: cancellationToken));

                        if (rows > 0)
                        {
                            sesionesCerradas++;
                            sesionesCerradasIds.Add(sesion.Id);
                        }
                    }
                }

                // Commits before logging. The summary is logged only when at least one row
                // actually changed, and it lists at most 20 ids of each kind.
                await transaction.CommitAsync(cancellationToken);
                if (sesionesCerradas > 0)
                {
                    AppLog.Info(
                        "Caja",
                        "RepararCajaSesionesDuplicadas",
                        "Se cerraron automaticamente sesiones de caja duplicadas por sucursal y terminal, conservando la mas reciente.",
                        resultado: "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["GruposReparados"] = gruposReparados.ToString(CultureInfo.InvariantCulture),
                            ["SesionesCerradas"] = sesionesCerradas.ToString(CultureInfo.InvariantCulture),
                            ["SesionesConservadas"] = sesionesConservadasIds.Count.ToString(CultureInfo.InvariantCulture),
                            ["IdsCerradas"] = string.Join(",", sesionesCerradasIds.Take(20)),
                            ["IdsConservadas"] = string.Join(",", sesionesConservadasIds.Take(20))
                        });
                }
            }
            catch
            {
                // Any failure, including cancellation, rolls back every closure in this run and
                // rethrows to the caller.
                await RollbackQuietlyAsync(transaction, cancellationToken, "RepararCajaSesionesDuplicadas");
                throw;
            }
        }

        /// <summary>
        /// Opens a session and returns its new database id. It throws CajaSesionYaAbiertaException
        /// if the resolved branch and terminal already have an open session.
        /// </summary>
        public async Task<long> AbrirCajaSesionAsync(CajaSesion sesion, CancellationToken cancellationToken = default)
        {
            if (sesion == null)
            {
                throw new ArgumentNullException(nameof(sesion));
            }

            // Checked before any database work, so an invalid user never causes setup or schema
            // calls.
            if (sesion.UsuarioId <= 0)
            {
                throw new InvalidOperationException("La sesión de caja requiere un usuario válido.");
            }

            // Setup and the cash schema are ensured outside the transaction, before any query
            // against CajaSesiones.
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                // Values on the incoming session win when present and are trimmed. Missing ones
                // come from the current SucursalContextHelper context, and a SucursalId of 0 or
                // less counts as missing.
                int sucursalId = sesion.SucursalId > 0 ? sesion.SucursalId : SucursalContextHelper.GetCurrentSucursalId();
                string sucursalNombre = string.IsNullOrWhiteSpace(sesion.SucursalNombre)
                    ? SucursalContextHelper.GetCurrentSucursalNombre()
                    : sesion.SucursalNombre.Trim();
                string terminalId = string.IsNullOrWhiteSpace(sesion.TerminalId)
                    ? SucursalContextHelper.GetCurrentTerminalId()
                    : sesion.TerminalId.Trim();
                string terminalNombre = string.IsNullOrWhiteSpace(sesion.TerminalNombre)
                    ? SucursalContextHelper.GetCurrentTerminalNombre()
                    : sesion.TerminalNombre.Trim();

                // This overload takes the transaction, so the date repair commits or rolls back
                // together with the insert.
                await RepairCajaSesionesConFechaImposibleAsync(connection, cancellationToken, transaction);

                // Matches TerminalId exactly after COALESCE, with no normalization or case
                // folding, unlike the grouping key in the startup repair.
                var existente = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                    @"SELECT Id FROM CajaSesiones
                      WHERE SucursalId = @SucursalId
                        AND COALESCE(TerminalId, '') = @TerminalId
                        AND Estado = @Estado
                      ORDER BY FechaApertura DESC LIMIT 1;",
                    new { SucursalId = sucursalId, TerminalId = terminalId, Estado = "Abierta" },
                    transaction,
                    cancellationToken: cancellationToken));

                if (existente.HasValue)
                {
                    throw new CajaSesionYaAbiertaException($"Ya existe una sesión de caja abierta en {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}.");
                }

                // The last-id query must run on the same connection right after the INSERT. Its
                // syntax depends on _engine: LAST_INSERT_ID for MySql, last_insert_rowid
                // otherwise.
                string lastIdSql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                    ? "SELECT LAST_INSERT_ID();"
                    : "SELECT last_insert_rowid();";

                var param = new DynamicParameters();
                param.Add("UsuarioId", sesion.UsuarioId, DbType.Int32);
                param.Add("SucursalId", sucursalId, DbType.Int32);
                param.Add("SucursalNombre", sucursalNombre, DbType.String);
                param.Add("TerminalId", terminalId, DbType.String);
                param.Add("TerminalNombre", terminalNombre, DbType.String);
                param.Add("Estado", "Abierta", DbType.String);
                // An unset FechaApertura (default DateTime) means open now.
                DateTime aperturaUtc = DateTimeUtcHandler.NormalizeDateTime(
                    sesion.FechaApertura == default ? DateTime.UtcNow : sesion.FechaApertura);
                DateTime ahoraActualUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
                // A supplied opening date judged impossible is logged and replaced by the current
                // time instead of failing the call.
                if (EsFechaAperturaCajaImposible(aperturaUtc, ahoraActualUtc))
                {
                    AppLog.Advertencia(
                        "Caja",
                        "CajaAperturaFechaInvalida",
                        "La fecha de apertura recibida era invalida; se uso la hora actual.",
                        "CORREGIDA",
                        entidad: "CajaSesion",
                        extra: new Dictionary<string, string>
                        {
                            ["FechaAperturaRecibidaUtc"] = aperturaUtc.ToString("O", CultureInfo.InvariantCulture)
                        });
                    aperturaUtc = ahoraActualUtc;
                }

                AddUtcDateTimeParameter(param, "FechaApertura", aperturaUtc);
                AddDecimalParameter(param, "MontoApertura", sesion.MontoApertura, 2, 18);
                AddDecimalParameter(param, "MontoEsperadoCierre", sesion.MontoEsperadoCierre, 2, 18);
                param.Add("ObservacionApertura", sesion.ObservacionApertura, DbType.String);
                // UpdatedAtUtc starts equal to the opening date actually stored.
                AddUtcDateTimeParameter(param, "UpdatedAtUtc", aperturaUtc);

                await connection.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO CajaSesiones (UsuarioId, SucursalId, SucursalNombre, TerminalId, TerminalNombre, Estado, FechaApertura, MontoApertura, MontoEsperadoCierre, ObservacionApertura, UpdatedAtUtc)
                      VALUES (@UsuarioId, @SucursalId, @SucursalNombre, @TerminalId, @TerminalNombre, @Estado, @FechaApertura, @MontoApertura, @MontoEsperadoCierre, @ObservacionApertura, @UpdatedAtUtc);",
                    param,
                    transaction,
                    cancellationToken: cancellationToken));

                // The value returned by RunInTransactionAsync is the id of the row just inserted.
                return await connection.ExecuteScalarAsync<long>(new CommandDefinition(lastIdSql, transaction: transaction, cancellationToken: cancellationToken));
            }, cancellationToken);
        }
    }
}
