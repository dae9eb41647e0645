/*
 * Cash-register (caja) operations on the shared DatabaseHelper: closing a session, listing
 * sessions and categories, saving movements and voiding them. Every public method first awaits
 * EnsureDatabaseSetupAsync and then EnsureCajaSchemaAsync before touching the caja tables. Closing
 * finds the session through GetCajaSesionesAsync, takes the expected cash from GetReporteCajaAsync
 * and stores it with the counted amount and their difference. Saving and voiding a movement both
 * run inside RunInTransactionAsync and write through SaveCajaMovimientoInternalAsync. A void
 * writes a new copy of the original movement tagged with a reference to it, and the original row
 * is left in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Markup;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Closes an open session by recording the expected amount, the counted amount and their
        /// rounded difference. If the session is already closed, it logs the call and returns
        /// without writing.
        /// </summary>
        public async Task CerrarCajaSesionAsync(long sesionId, decimal montoContadoCierre, string? observacionCierre, CancellationToken cancellationToken = default)
        {
            if (sesionId <= 0) throw new ArgumentOutOfRangeException(nameof(sesionId));
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            // Loads every session with no filters and picks the one with this Id in memory. Null
            // here only means no row has that Id, because closed sessions are still returned and
            // are handled by the state check below.
            var session = (await GetCajaSesionesAsync(cancellationToken: cancellationToken))
                .FirstOrDefault(x => x.Id == sesionId);
            if (session == null)
            {
                throw new InvalidOperationException("La sesión de caja no existe o ya fue cerrada.");
            }
            // The state compare ignores case. Any state other than "Abierta" ends the call quietly
            // with an info log, so closing twice does not throw.
            if (!string.Equals(session.Estado, "Abierta", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Info(
                    "Caja",
                    "CerrarSesionIdempotente",
                    "Se omitió el cierre porque la sesión de caja ya estaba cerrada.",
                    "OK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["CajaSesionId"] = sesionId.ToString(CultureInfo.InvariantCulture),
                        ["Estado"] = session.Estado
                    });
                return;
            }

            // The report is built without the per-product detail. The end of the report range uses
            // FechaCierre only if it is already set; for an open session it is the current time.
            var reporte = await GetReporteCajaAsync(session.FechaApertura, session.FechaCierre ?? DateTime.UtcNow, session.UsuarioId, sesionId, session.SucursalId, cancellationToken, incluirDetalleProductos: false);
            // Example: if the report expects 1000 and 950 is counted, the difference is 950 - 1000
            // = -50 after RoundCaja, so a negative value means less cash than expected.
            var esperado = reporte.CajaEsperada;
            var diferencia = RoundCaja(montoContadoCierre - esperado);

            var parameters = new DynamicParameters();
            parameters.Add("Id", sesionId, DbType.Int64);
            parameters.Add("Estado", "Cerrada", DbType.String);
            // One normalized timestamp is used for both FechaCierre and UpdatedAtUtc, so the two
            // columns match on the closed row.
            var fechaCierre = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            AddUtcDateTimeParameter(parameters, "FechaCierre", fechaCierre);
            AddDecimalParameter(parameters, "MontoEsperadoCierre", esperado);
            AddDecimalParameter(parameters, "MontoContadoCierre", montoContadoCierre);
            AddDecimalParameter(parameters, "DiferenciaCierre", diferencia);
            parameters.Add("ObservacionCierre", observacionCierre, DbType.String);
            AddUtcDateTimeParameter(parameters, "UpdatedAtUtc", fechaCierre);

            await ExecuteAsync(@"UPDATE CajaSesiones
                  SET Estado = @Estado,
                      FechaCierre = @FechaCierre,
                      MontoEsperadoCierre = @MontoEsperadoCierre,
                      MontoContadoCierre = @MontoContadoCierre,
                      DiferenciaCierre = @DiferenciaCierre,
                      ObservacionCierre = @ObservacionCierre,
                      UpdatedAtUtc = @UpdatedAtUtc
                  WHERE Id = @Id;", parameters, cancellationToken, "CerrarCajaSesionAsync");
        }
        /// <summary>
        /// Every filter is optional. Null values, and blank strings for the text filters, add no
        /// condition. "WHERE 1=1" lets each filter be appended as "AND ...". CantidadVentas counts
        /// the Ventas rows linked to each session, and the LEFT JOIN keeps sessions whose user row
        /// is missing, giving them an empty name.
        /// </summary>
        public async Task<List<CajaSesion>> GetCajaSesionesAsync(DateTime? fechaDesde = null, DateTime? fechaHasta = null, int? usuarioId = null, int? sucursalId = null, string? terminalId = null, string? estado = null, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            var sql = new StringBuilder(@"
                SELECT cs.Id, cs.UsuarioId, COALESCE(u.Username, '') AS UsuarioNombre, cs.SucursalId,
                       COALESCE(cs.SucursalNombre, '') AS SucursalNombre, COALESCE(cs.TerminalId, '') AS TerminalId,
                       COALESCE(cs.TerminalNombre, '') AS TerminalNombre, cs.Estado, cs.FechaApertura, cs.FechaCierre,
                       cs.MontoApertura, cs.MontoEsperadoCierre, cs.MontoContadoCierre, cs.DiferenciaCierre,
                       cs.ObservacionApertura, cs.ObservacionCierre,
                       (SELECT COUNT(*) FROM Ventas v WHERE v.CajaSesionId = cs.Id) AS CantidadVentas
                FROM CajaSesiones cs
                LEFT JOIN Usuarios u ON u.Id = cs.UsuarioId
                WHERE 1=1");
            var parameters = new DynamicParameters();
            if (fechaDesde.HasValue)
            {
                // With both bounds set, the filter keeps sessions that overlap the range. A
                // session must end, or count as ending now if it is still open, at or after Desde.
                // Example: a session from 09:00 to 11:00 with the range 10:00–12:00 passes,
                // because 11:00 >= 10:00 and 09:00 <= 12:00.
                sql.Append($" AND {CajaFechaTextoSql("COALESCE(cs.FechaCierre, @AhoraUtc)")} >= @Desde");
                AddCajaSesionRangeParameter(parameters, "Desde", fechaDesde.Value);
                // AhoraUtc is bound only here because only the Desde clause refers to it.
                AddUtcDateTimeParameter(parameters, "AhoraUtc", DateTime.UtcNow);
            }

            if (fechaHasta.HasValue)
            {
                sql.Append($" AND {CajaFechaTextoSql("cs.FechaApertura")} <= @Hasta");
                AddCajaSesionRangeParameter(parameters, "Hasta", fechaHasta.Value);
            }
            if (usuarioId.HasValue) { sql.Append(" AND cs.UsuarioId = @UsuarioId"); parameters.Add("UsuarioId", usuarioId.Value, DbType.Int32); }
            if (sucursalId.HasValue) { sql.Append(" AND cs.SucursalId = @SucursalId"); parameters.Add("SucursalId", sucursalId.Value, DbType.Int32); }
            // Terminal and state values are trimmed before matching, so a value made only of
            // whitespace means no filter.
            if (!string.IsNullOrWhiteSpace(terminalId)) { sql.Append(" AND cs.TerminalId = @TerminalId"); parameters.Add("TerminalId", terminalId.Trim(), DbType.String); }
            if (!string.IsNullOrWhiteSpace(estado)) { sql.Append(" AND cs.Estado = @Estado"); parameters.Add("Estado", estado.Trim(), DbType.String); }
            // Newest sessions come first. Id breaks ties between sessions opened at the same
            // moment.
            sql.Append(" ORDER BY cs.FechaApertura DESC, cs.Id DESC");
            var sesiones = await QueryReadAsync<CajaSesion>(sql.ToString(), parameters, cancellationToken, nameof(GetCajaSesionesAsync));
            foreach (var sesion in sesiones)
            {
                // Dates are normalized after the query, so the returned objects hold display-ready
                // values rather than the raw stored ones.
                sesion.FechaApertura = NormalizeCajaDateForDisplay(sesion.FechaApertura);
                sesion.FechaCierre = NormalizeCajaDateForDisplay(sesion.FechaCierre);
            }
            return sesiones;
        }
        /// <summary>
        /// A null or blank tipoMovimiento returns categories of all types. Results are sorted by
        /// Orden, then by Nombre.
        /// </summary>
        public async Task<List<CajaCategoria>> GetCajaCategoriasAsync(string? tipoMovimiento = null, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            var sql = new StringBuilder("SELECT Id, TipoMovimiento, Nombre, Activo, EsSistema, Orden FROM CajaCategorias WHERE 1=1");
            var parameters = new DynamicParameters();
            if (!string.IsNullOrWhiteSpace(tipoMovimiento))
            {
                sql.Append(" AND TipoMovimiento = @TipoMovimiento");
                parameters.Add("TipoMovimiento", tipoMovimiento.Trim(), DbType.String);
            }
            sql.Append(" ORDER BY Orden, Nombre");
            return await QueryReadAsync<CajaCategoria>(sql.ToString(), parameters, cancellationToken, nameof(GetCajaCategoriasAsync));
        }
        /// <summary>
        /// Checks the session and type before any database work. Explicit items take precedence
        /// over movimiento.Items, and when both are null the list is empty. The list is copied
        /// before the transaction starts.
        /// </summary>
        public async Task<long> SaveCajaMovimientoAsync(CajaMovimiento movimiento, IEnumerable<CajaMovimientoItem>? items = null, CancellationToken cancellationToken = default)
        {
            if (movimiento == null) throw new ArgumentNullException(nameof(movimiento));
            if (movimiento.CajaSesionId <= 0) throw new InvalidOperationException("El movimiento requiere una sesión de caja.");
            if (string.IsNullOrWhiteSpace(movimiento.Tipo)) throw new InvalidOperationException("El movimiento requiere un tipo.");

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            var itemsList = (items ?? movimiento.Items ?? new List<CajaMovimientoItem>()).ToList();

            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                return await SaveCajaMovimientoInternalAsync(connection, transaction, movimiento, itemsList, cancellationToken);
            }, cancellationToken);
        }
        /// <summary>
        /// Voids a movement by inserting a mirror movement with the same type and amount and an
        /// annulment reference, inside one transaction. Returns the Id of the new movement. A
        /// movement that is itself a void, or that was already voided, is rejected with an
        /// InvalidOperationException.
        /// </summary>
        public async Task<long> AnularCajaMovimientoAsync(long movimientoId, CancellationToken cancellationToken = default)
        {
            if (movimientoId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(movimientoId));
            }

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                // Concurrent annulment guard: atomic row-level LIKE check.
                var markAttemptParams = new DynamicParameters();
                // The UPDATE only touches UpdatedAtUtc. Its row count tells whether a row with
                // this Id exists whose ReferenciaExterna is null or does not start with
                // "ANULACION:".
                markAttemptParams.Add("Id", movimientoId, DbType.Int64);
                markAttemptParams.Add("PrefijoAnulacion", "ANULACION:%", DbType.String);
                AddUtcDateTimeParameter(markAttemptParams, "UpdatedAtUtc", DateTime.UtcNow);
                var updated = await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CajaMovimientos
                      SET UpdatedAtUtc = @UpdatedAtUtc
                      WHERE Id = @Id
                        AND (ReferenciaExterna IS NULL OR ReferenciaExterna NOT LIKE @PrefijoAnulacion);",
                    markAttemptParams,
                    transaction,
                    cancellationToken: cancellationToken));

                // Zero rows updated means either no movement has this Id or the movement is itself
                // a void. The count below tells the two cases apart so each gets its own message.
                if (updated == 0)
                {
                    var sourceExisting = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(1) FROM CajaMovimientos WHERE Id = @Id;",
                        new { Id = movimientoId },
                        transaction,
                        cancellationToken: cancellationToken));
                    throw new InvalidOperationException(
                        sourceExisting > 0
                            ? "Este movimiento ya es una anulación y no puede anularse."
                            : $"No se encontró el movimiento de caja con ID {movimientoId}.");
                }

                // SucursalId falls back to 1 when the stored value is null.
                var original = await connection.QueryFirstOrDefaultAsync<CajaMovimiento>(new CommandDefinition(
                    @"SELECT Id, CajaSesionId, COALESCE(SucursalId, 1) AS SucursalId, COALESCE(SucursalNombre, '') AS SucursalNombre,
                             Tipo, CategoriaId, CategoriaNombre, Monto, MonedaId, MonedaCotizacion, Metodo, Fecha,
                             Observacion, ReferenciaExterna, ProveedorId, EmpleadoNombre, EntidadNombreLibre
                      FROM CajaMovimientos
                      WHERE Id = @Id
                      LIMIT 1;",
                    new { Id = movimientoId },
                    transaction,
                    cancellationToken: cancellationToken));

                if (original == null)
                {
                    throw new InvalidOperationException($"No se encontró el movimiento de caja con ID {movimientoId}.");
                }
                // Checks the loaded reference again through
                // CajaMovimientoTipos.EsReferenciaAnulacion, in addition to the LIKE filter above.
                if (CajaMovimientoTipos.EsReferenciaAnulacion(original.ReferenciaExterna))
                {
                    throw new InvalidOperationException("Este movimiento ya es una anulación y no puede anularse.");
                }

                // The reference is built from the original Id, so the lookup below finds any
                // earlier void of this same movement.
                var referenciaAnulacion = CajaMovimientoTipos.BuildReferenciaAnulacion(movimientoId);

                // If a movement already carries the annulment reference, the void already happened.
                var existingVoidCount = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(1) FROM CajaMovimientos WHERE ReferenciaExterna = @Ref;",
                    new { Ref = referenciaAnulacion },
                    transaction,
                    cancellationToken: cancellationToken));
                if (existingVoidCount > 0)
                {
                    throw new InvalidOperationException("Este movimiento ya fue anulado.");
                }

                var originalItems = (await connection.QueryAsync<CajaMovimientoItem>(new CommandDefinition(
                    @"SELECT Id, CajaMovimientoId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot, CostoTotal, VentaPorPeso, UnidadMedida
                      FROM CajaMovimientoItems
                      WHERE CajaMovimientoId = @Id
                      ORDER BY Id;",
                    new { Id = movimientoId },
                    transaction,
                    cancellationToken: cancellationToken))).ToList();

                // Example: voiding movement 42 whose observation is "Pago luz" gives "Anulación
                // del movimiento #42 (Pago luz)". Without an observation, it gives "Anulación del
                // movimiento #42".
                var observacion = string.IsNullOrWhiteSpace(original.Observacion)
                    ? $"Anulación del movimiento #{movimientoId}"
                    : $"Anulación del movimiento #{movimientoId} ({original.Observacion})";
                // The void copies the original's type, category, amount, currency, exchange rate
                // and method. Its Fecha is now, and its creator is the current user, or null when
                // no user is set.
                var movimientoAnulacion = new CajaMovimiento
                {
                    CajaSesionId = original.CajaSesionId,
                    Tipo = original.Tipo,
                    CategoriaId = original.CategoriaId,
                    CategoriaNombre = original.CategoriaNombre,
                    Monto = original.Monto,
                    MonedaId = original.MonedaId,
                    MonedaCotizacion = original.MonedaCotizacion,
                    Metodo = original.Metodo,
                    Fecha = DateTime.UtcNow,
                    Observacion = observacion,
                    ReferenciaExterna = referenciaAnulacion,
                    ProveedorId = original.ProveedorId,
                    EmpleadoNombre = original.EmpleadoNombre,
                    EntidadNombreLibre = original.EntidadNombreLibre,
                    CreadoPorUsuarioId = App.CurrentUser?.Id,
                    CreadoPorUsuarioNombre = App.CurrentUser?.Username
                };
                // Items are copied without Id or CajaMovimientoId, so
                // SaveCajaMovimientoInternalAsync links them to the new movement rather than to
                // the original one.
                var itemsAnulacion = originalItems.Select(i => new CajaMovimientoItem
                {
                    ProductoId = i.ProductoId,
                    ProductoNumeroSucursal = i.ProductoNumeroSucursal,
                    Articulo = i.Articulo,
                    Variante1 = i.Variante1,
                    Variante2 = i.Variante2,
                    Cantidad = i.Cantidad,
                    CostoUnitarioSnapshot = i.CostoUnitarioSnapshot,
                    CostoTotal = i.CostoTotal,
                    VentaPorPeso = i.VentaPorPeso,
                    UnidadMedida = i.UnidadMedida
                }).ToList();

                return await SaveCajaMovimientoInternalAsync(connection, transaction, movimientoAnulacion, itemsAnulacion, cancellationToken);
            }, cancellationToken);
        }

    }
}
