/*
 * Records cash-box movements against an open cash session and reads them back with their item
 * lines. On save, the session row is loaded and must be open. The branch is copied from it, and
 * the amount's sign is set from the movement type and from whether the reference marks a reversal.
 * Currency and dates are normalized, then the header is inserted and its generated id is read back
 * on the same connection. Each item is inserted under that id, and waste movements adjust product
 * stock for products that still exist, summed per product. On read, movements come back newest
 * first, with dates converted for display and all their items fetched in one query keyed by
 * movement id.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Newtonsoft.Json;
using sistemaStock.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Runs every statement on the given connection and transaction, so the last-insert-id
        /// lookup and the stock update refer to this insert. It mutates the caller's objects in
        /// place: the movement's branch, amount, currency, rate and dates, and each item's movement
        /// id and cost total. It returns the new movement id.
        /// </summary>
        private async Task<long> SaveCajaMovimientoInternalAsync(
            DbConnection connection,
            DbTransaction? transaction,
            CajaMovimiento movimiento,
            IEnumerable<CajaMovimientoItem>? items,
            CancellationToken cancellationToken)
        {
            // An explicit items argument takes precedence over movimiento.Items, and when both are
            // null the header is still inserted with no lines; materializing once lets the waste
            // sum and the insert loop see the same sequence.
            var itemsList = (items ?? movimiento.Items ?? new List<CajaMovimientoItem>()).ToList();

            // COALESCE replaces null branch and terminal columns with defaults, so a null
            // SucursalId maps to 1 and null names map to empty strings.
            var session = await connection.QueryFirstOrDefaultAsync<CajaSesion>(
                new CommandDefinition("SELECT Id, UsuarioId, COALESCE(SucursalId, 1) AS SucursalId, COALESCE(SucursalNombre, '') AS SucursalNombre,\n                         COALESCE(TerminalId, '') AS TerminalId, COALESCE(TerminalNombre, '') AS TerminalNombre, Estado\n                  FROM CajaSesiones\n                  WHERE Id = @Id\n                  LIMIT 1;",
                    new { Id = movimiento.CajaSesionId }, transaction, cancellationToken: cancellationToken));

            // A missing row and a row with a blank Estado are both rejected as a nonexistent
            // session.
            if (session == null || string.IsNullOrWhiteSpace(session.Estado))
            {
                throw new InvalidOperationException("La sesión de caja indicada no existe.");
            }

            // Only the state "Abierta", compared case-insensitively, accepts movements; any other
            // non-blank state is rejected as closed.
            if (!string.Equals(session.Estado, "Abierta", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("La sesión de caja ya está cerrada y no admite movimientos.");
            }

            // The branch always comes from the session and overrides any value the caller set; an
            // id of zero or less falls back to 1, and a blank name falls back to "Sucursal
            // principal".
            movimiento.SucursalId = session.SucursalId > 0 ? session.SucursalId : 1;
            movimiento.SucursalNombre = string.IsNullOrWhiteSpace(session.SucursalNombre)
                ? "Sucursal principal"
                : session.SucursalNombre.Trim();

            // The reversal flag drives both the amount's sign here and the stock direction for
            // waste lines further down.
            var esAnulacion = CajaMovimientoTipos.EsReferenciaAnulacion(movimiento.ReferenciaExterna);
            // For waste, the caller's amount is ignored and recomputed from the items. Example: an
            // item with CostoTotal 0, Cantidad 2 and cost 3.50 gives 7.00, and a second item with
            // CostoTotal 5 adds 5.00, so 12.00 is stored, or -12.00 for a reversal.
            if (string.Equals(movimiento.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase))
            {
                var costoMerma = itemsList.Sum(i => i.CostoTotal > 0m
                    ? i.CostoTotal
                    : RoundCaja(i.Cantidad * i.CostoUnitarioSnapshot));

                movimiento.Monto = esAnulacion ? -Math.Abs(costoMerma) : Math.Abs(costoMerma);
            }
            else if (string.Equals(movimiento.Tipo, "AjusteCaja", StringComparison.OrdinalIgnoreCase))
            {
                // El signo lo define el flujo de la UI; una reversa anula el signo elegido.
                if (esAnulacion)
                    movimiento.Monto = -movimiento.Monto;
            }
            else
            {
                // For all other types only the magnitude is kept and the sign is forced: 150 and
                // -150 are both stored as 150, or as -150 when the reference is a reversal.
                movimiento.Monto = esAnulacion
                    ? -Math.Abs(movimiento.Monto)
                    : Math.Abs(movimiento.Monto);
            }

            var monedaNormalizada = NormalizeCajaMoneda(movimiento.MonedaId);
            // Validation sees the raw currency id and rate before the id is replaced by its
            // normalized form.
            ValidarMonedaCajaParaEscritura(movimiento.MonedaId, movimiento.MonedaCotizacion);
            movimiento.MonedaId = monedaNormalizada;
            // Non-USD currencies always store a rate of 1, whatever the caller supplied.
            if (!SaleAmountsHelper.IsUsd(monedaNormalizada))
            {
                movimiento.MonedaCotizacion = 1m;
            }

            // The date is converted for storage here; GetCajaMovimientosAsync converts it back
            // with NormalizeCajaDateForDisplay. The creation timestamp is filled only when the
            // caller left it null.
            movimiento.Fecha = NormalizeCajaDateForDatabase(movimiento.Fecha);
            movimiento.FechaCreacionUtc ??= DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            // The category name is looked up only when an id is given and no name was supplied; if
            // no category row matches, the name stays null.
            if (movimiento.CategoriaId.HasValue && string.IsNullOrWhiteSpace(movimiento.CategoriaNombre))
            {
                movimiento.CategoriaNombre = await connection.ExecuteScalarAsync<string?>(
                    new CommandDefinition("SELECT Nombre FROM CajaCategorias WHERE Id = @Id LIMIT 1;",
                        new { Id = movimiento.CategoriaId.Value }, transaction, cancellationToken: cancellationToken));
            }

            // An engine named "MySql" uses LAST_INSERT_ID and any other engine uses SQLite's
            // last_insert_rowid. Both report the last insert on the current connection, so the
            // query must follow the insert on this same connection.
            var lastIdSql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? "SELECT LAST_INSERT_ID();"
                : "SELECT last_insert_rowid();";

            // Explicit DbTypes and decimal precision fix the stored scale: 2 decimals for the
            // amount and 4 for the exchange rate.
            var insertParams = new DynamicParameters();
            insertParams.Add("CajaSesionId", movimiento.CajaSesionId, DbType.Int64);
            insertParams.Add("SucursalId", movimiento.SucursalId, DbType.Int32);
            insertParams.Add("SucursalNombre", movimiento.SucursalNombre, DbType.String);
            insertParams.Add("Tipo", movimiento.Tipo.Trim(), DbType.String);
            insertParams.Add("CategoriaId", movimiento.CategoriaId, DbType.Int64);
            insertParams.Add("CategoriaNombre", movimiento.CategoriaNombre, DbType.String);
            AddDecimalParameter(insertParams, "Monto", movimiento.Monto, precision: 18, scale: 2);
            insertParams.Add("MonedaId", NormalizeCajaMoneda(movimiento.MonedaId), DbType.String);
            AddDecimalParameter(insertParams, "MonedaCotizacion", movimiento.MonedaCotizacion, precision: 18, scale: 4);
            insertParams.Add("Metodo", movimiento.Metodo, DbType.String);
            AddUtcDateTimeParameter(insertParams, "Fecha", movimiento.Fecha);
            insertParams.Add("Observacion", movimiento.Observacion, DbType.String);
            insertParams.Add("ReferenciaExterna", movimiento.ReferenciaExterna, DbType.String);
            insertParams.Add("ProveedorId", movimiento.ProveedorId, DbType.Int32);
            insertParams.Add("EmpleadoNombre", movimiento.EmpleadoNombre, DbType.String);
            insertParams.Add("EntidadNombreLibre", movimiento.EntidadNombreLibre, DbType.String);
            insertParams.Add("ComprobanteAdjunto", movimiento.ComprobanteAdjunto, DbType.String);
            insertParams.Add("CreadoPorUsuarioId", movimiento.CreadoPorUsuarioId, DbType.Int32);
            insertParams.Add("CreadoPorUsuarioNombre", movimiento.CreadoPorUsuarioNombre, DbType.String);
            // By this point FechaCreacionUtc has been set, so both timestamp columns receive the
            // same creation value.
            AddUtcDateTimeParameter(insertParams, "FechaCreacionUtc", movimiento.FechaCreacionUtc ?? DateTime.UtcNow);
            AddUtcDateTimeParameter(insertParams, "UpdatedAtUtc", movimiento.FechaCreacionUtc ?? DateTime.UtcNow);

            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO CajaMovimientos
                  (CajaSesionId, SucursalId, SucursalNombre, Tipo, CategoriaId, CategoriaNombre, Monto, MonedaId, MonedaCotizacion, Metodo, Fecha,
                   Observacion, ReferenciaExterna, ProveedorId, EmpleadoNombre, EntidadNombreLibre, ComprobanteAdjunto,
                   CreadoPorUsuarioId, CreadoPorUsuarioNombre, FechaCreacionUtc, UpdatedAtUtc)
                  VALUES
                  (@CajaSesionId, @SucursalId, @SucursalNombre, @Tipo, @CategoriaId, @CategoriaNombre, @Monto, @MonedaId, @MonedaCotizacion, @Metodo, @Fecha,
                   @Observacion, @ReferenciaExterna, @ProveedorId, @EmpleadoNombre, @EntidadNombreLibre, @ComprobanteAdjunto,
                   @CreadoPorUsuarioId, @CreadoPorUsuarioNombre, @FechaCreacionUtc, @UpdatedAtUtc);", insertParams,
                transaction, cancellationToken: cancellationToken));

            var movimientoId = await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(lastIdSql, transaction: transaction, cancellationToken: cancellationToken));

            // Holds one signed quantity per qualifying waste line; nothing is added for other
            // movement types.
            var stockChanges = new List<(int ProductoId, decimal Cantidad)>();

            foreach (var item in itemsList)
            {
                item.CajaMovimientoId = movimientoId;
                // A missing or non-positive line total is filled with the same rounded formula
                // used for the waste amount, so stored lines agree with the header's Monto.
                if (item.CostoTotal <= 0m)
                    item.CostoTotal = RoundCaja(item.Cantidad * item.CostoUnitarioSnapshot);

                var itemParams = new DynamicParameters();
                itemParams.Add("CajaMovimientoId", movimientoId, DbType.Int64);
                itemParams.Add("ProductoId", item.ProductoId, DbType.Int32);
                itemParams.Add("Articulo", item.Articulo, DbType.String);
                itemParams.Add("Variante1", item.Variante1, DbType.String);
                itemParams.Add("Variante2", item.Variante2, DbType.String);
                AddDecimalParameter(itemParams, "Cantidad", item.Cantidad, precision: 18, scale: 3);
                AddDecimalParameter(itemParams, "CostoUnitarioSnapshot", item.CostoUnitarioSnapshot, precision: 18, scale: 2);
                AddDecimalParameter(itemParams, "CostoTotal", item.CostoTotal, precision: 18, scale: 2);
                // The boolean is stored as the integer 1 or 0.
                itemParams.Add("VentaPorPeso", item.VentaPorPeso ? 1 : 0, DbType.Int32);
                itemParams.Add("UnidadMedida", item.UnidadMedida, DbType.String);

                await connection.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO CajaMovimientoItems
                      (CajaMovimientoId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot, CostoTotal, VentaPorPeso, UnidadMedida)
                      VALUES
                      (@CajaMovimientoId, @ProductoId, @Articulo, @Variante1, @Variante2, @Cantidad, @CostoUnitarioSnapshot, @CostoTotal, @VentaPorPeso, @UnidadMedida);",
                    itemParams, transaction, cancellationToken: cancellationToken));

                // Only waste lines with a positive product id and a positive quantity touch stock.
                // Waste subtracts the quantity and a reversal adds it back, so 2.5 becomes -2.5
                // normally and +2.5 on a reversal.
                if (string.Equals(movimiento.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase) &&
                    item.ProductoId.HasValue &&
                    item.ProductoId.Value > 0 &&
                    item.Cantidad > 0m)
                {
                    stockChanges.Add((item.ProductoId.Value, esAnulacion ? item.Cantidad : -item.Cantidad));
                }
            }

            if (stockChanges.Count > 0)
            {
                // Dapper expands the array into an IN list; ids with no product row are dropped
                // from the stock change without an error.
                var productIds = stockChanges.Select(c => c.ProductoId).Distinct().ToArray();
                var existentes = (await connection.QueryAsync<int>(
                        new CommandDefinition("SELECT Id FROM Productos WHERE Id IN @Ids;", new { Ids = productIds }, transaction,
                        cancellationToken: cancellationToken)))
                    .ToHashSet();

                // Lines for the same product are summed into one change, so -1 and -2 for product
                // 7 become a single -3.
                var consolidated = stockChanges
                    .Where(c => existentes.Contains(c.ProductoId))
                    .GroupBy(c => c.ProductoId)
                    .Select(g => (ProductoId: g.Key, Cantidad: g.Sum(c => c.Cantidad)))
                    .ToList();

                // Stock is changed inside the same transaction as the inserts, so a failure here
                // leaves the movement and its items uncommitted together.
                await ApplyStockChangesInTransactionAsync(connection, transaction!, consolidated, cancellationToken, missingMode: false);
            }

            return movimientoId;
        }

        /// <summary>
        /// A non-positive session id returns an empty list without touching the database; otherwise
        /// database setup and the cash schema are ensured before querying.
        /// </summary>
        public async Task<List<CajaMovimiento>> GetCajaMovimientosAsync(long cajaSesionId, CancellationToken cancellationToken = default)
        {
            if (cajaSesionId <= 0)
                return new List<CajaMovimiento>();

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            // Ordering by Id after Fecha keeps movements with equal dates in a stable newest-first
            // order.
            var movimientos = await QueryReadAsync<CajaMovimiento>(
                @"
                SELECT Id, CajaSesionId, COALESCE(SucursalId, 1) AS SucursalId, COALESCE(SucursalNombre, '') AS SucursalNombre,
                       Tipo, CategoriaId, CategoriaNombre, Monto, MonedaId, MonedaCotizacion, Metodo, Fecha,
                       Observacion, ReferenciaExterna, ProveedorId, EmpleadoNombre, EntidadNombreLibre, ComprobanteAdjunto,
                       CreadoPorUsuarioId, CreadoPorUsuarioNombre, FechaCreacionUtc
                FROM CajaMovimientos
                WHERE CajaSesionId = @CajaSesionId
                ORDER BY Fecha DESC, Id DESC;", new { CajaSesionId = cajaSesionId }, cancellationToken);

            // Returning early avoids issuing the item query with an empty IN list.
            if (movimientos.Count == 0)
                return movimientos;

            foreach (var movimiento in movimientos)
            {
                movimiento.Fecha = NormalizeCajaDateForDisplay(movimiento.Fecha);
                movimiento.FechaCreacionUtc = NormalizeCajaDateForDisplay(movimiento.FechaCreacionUtc);
            }

            // All items for the listed movements are loaded in one round trip, grouped by movement
            // id, and kept in Id order within each group; movements with no items keep whatever
            // Items value the mapping left.
            var ids = movimientos.Select(m => m.Id).Distinct().ToArray();
            var itemsLookup = (await QueryReadAsync<CajaMovimientoItem>(
                @"SELECT Id, CajaMovimientoId, ProductoId, Articulo, Variante1, Variante2, Cantidad, CostoUnitarioSnapshot, CostoTotal, VentaPorPeso, UnidadMedida
                  FROM CajaMovimientoItems
                  WHERE CajaMovimientoId IN @Ids
                  ORDER BY Id;", new { Ids = ids }, cancellationToken))
                .GroupBy(i => i.CajaMovimientoId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var movimiento in movimientos)
            {
                if (itemsLookup.TryGetValue(movimiento.Id, out var items))
                    movimiento.Items = items;
            }

            return movimientos;
        }

        /// <summary>
        /// Forwards to the internal report query with null and true as the extra arguments and
        /// returns only the first element of its result tuple.
        /// </summary>
        public async Task<List<VentaResumenDto>> GetVendidosReporteCajaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, long? cajaSesionId = null, CancellationToken cancellationToken = default)
            => (await GetVendidosReporteCajaInternalAsync(fechaDesde, fechaHasta, vendedorId, cajaSesionId, null, cancellationToken, true)).Item1;
    }
}
