/*
 * Read side of remitos linked to a sale, plus the consumption of a credit note inside a caller's
 * transaction. Both public queries call EnsureDatabaseSetupAsync first and then run their SQL
 * through ExecuteWithRetryAsync. Rows from the first query come back untyped and are turned into
 * Remito by MapearRemito. MapearRemito relies on the Parse*Db helpers and fixes the defaults used
 * when a column is missing. ConsumirNotaCreditoEnTransaccionAsync opens no connection of its own;
 * it runs on the connection and transaction the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        public async Task<List<Remito>> GetRemitosByVentaOrigenIdAsync(long ventaOrigenId, CancellationToken cancellationToken = default)
        {
            // A non-positive id returns an empty list without touching the database.
            if (ventaOrigenId <= 0)
            {
                return new List<Remito>();
            }

            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteWithRetryAsync(async conn =>
            {
                var parameters = new DynamicParameters();
                parameters.Add("VentaOrigenId", ventaOrigenId);
                var scopeClause = string.Empty;
                // Under scoping, remitos with a null SucursalId count as branch 1.
                if (ShouldScopeOperationalDataBySucursal())
                {
                    scopeClause = " AND COALESCE(r.SucursalId, 1) = @SucursalId";
                    AddOperationalSucursalScopeParameter(parameters, "SucursalId");
                }

                // A remito matches if it names the sale as its origin, or if the sale points back
                // to it through RemitoOrigenId. Ordering by Id after FechaHora keeps remitos with
                // equal timestamps in a stable order.
                var rows = await conn.QueryAsync(new CommandDefinition(
                    @"
                    SELECT r.*
                    FROM Remitos r
                    WHERE (r.VentaOrigenId = @VentaOrigenId
                           OR EXISTS (
                               SELECT 1
                               FROM Ventas v
                               WHERE v.Id = @VentaOrigenId
                                 AND v.RemitoOrigenId = r.Id
                           ))" + scopeClause + @"
                    ORDER BY r.FechaHora ASC, r.Id ASC", parameters, cancellationToken: cancellationToken));

                // Dapper's untyped rows implement IDictionary<string, object>, which allows lookup
                // by column name.
                return rows.Select(fila => MapearRemito((IDictionary<string, object>)fila)).ToList();
            }, cancellationToken, nameof(GetRemitosByVentaOrigenIdAsync));
        }

        /// <summary>
        /// Unlike the list query, this one has no id guard and no branch scoping.
        /// </summary>
        public async Task<Dictionary<long, decimal>> GetCantidadesRemitidasAsync(long ventaOrigenId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteWithRetryAsync(async conn =>
            {
                // Remitos with Estado 3 are excluded, and a null Estado counts as 1. Items with no
                // origin sale item are ignored.
                var rows = await conn.QueryAsync<(long ItemOrigenId, decimal Total)>(new CommandDefinition(
                    @"
                    SELECT ri.VentaItemOrigenId AS ItemOrigenId, COALESCE(SUM(ri.Cantidad), 0) AS Total
                    FROM RemitoItems ri
                    JOIN Remitos r ON r.Id = ri.RemitoId
                    WHERE r.VentaOrigenId = @VentaId
                      AND COALESCE(r.Estado, 1) <> 3
                      AND ri.VentaItemOrigenId IS NOT NULL
                    GROUP BY ri.VentaItemOrigenId", new { VentaId = ventaOrigenId }, cancellationToken: cancellationToken));

                // Keys are origin sale item ids; sale items with nothing remitted are absent from
                // the dictionary rather than mapped to 0.
                return rows.ToDictionary(f => f.ItemOrigenId, f => PesoHelper.AjustarAPeso(f.Total));
            }, cancellationToken, nameof(GetCantidadesRemitidasAsync));
        }

        /// <summary>
        /// Mapea un IDictionary&lt;string, object&gt; (fila de Dapper) a un Remito.
        /// </summary>
        private static Remito MapearRemito(IDictionary<string, object> row)
        {
            // Returns null only when the column is absent, so the ?? defaults below apply to
            // missing columns.
            object? Get(string col)
                => row.TryGetValue(col, out var v) ? v : null;
            // Defaults for missing columns: branch 1, Origen and Estado 1, currency ARS with quote
            // 1, price list 1, and FechaHora set to the current local time when absent or
            // unparsable.
            return new Remito
            {
                Id = Convert.ToInt64(Get("Id") ?? 0L),
                SucursalId = Convert.ToInt32(Get("SucursalId") ?? 1),
                NumeroSucursal = ParseNullableLongDb(Get("NumeroSucursal")),
                OfflineSyncId = Get("OfflineSyncId")?.ToString(),
                FechaHora = ParseDateTimeDb(Get("FechaHora")) ?? DateTime.Now,
                UpdatedAtUtc = ParseDateTimeDb(Get("UpdatedAtUtc")),
                NumeroInterno = Get("NumeroInterno")?.ToString() ?? string.Empty,
                NumeroInternoOriginal = Get("NumeroInternoOriginal")?.ToString(),
                Origen = (RemitoOrigen)Convert.ToInt32(Get("Origen") ?? 1),
                Estado = (RemitoEstado)Convert.ToInt32(Get("Estado") ?? 1),
                ImpactaStock = Convert.ToInt32(Get("ImpactaStock") ?? 0) == 1,
                VentaOrigenId = ParseNullableLongDb(Get("VentaOrigenId")),
                MostrarPrecios = Convert.ToInt32(Get("MostrarPrecios") ?? 0) == 1,
                MonedaId = Get("MonedaId")?.ToString() ?? "ARS",
                MonedaCotizacion = Convert.ToDecimal(Get("MonedaCotizacion") ?? 1),
                Subtotal = Convert.ToDecimal(Get("Subtotal") ?? 0),
                Descuento = Convert.ToDecimal(Get("Descuento") ?? 0),
                Recargo = Convert.ToDecimal(Get("Recargo") ?? 0),
                TotalFinal = Convert.ToDecimal(Get("TotalFinal") ?? 0),
                ListaPrecioId = Convert.ToInt32(Get("ListaPrecioId") ?? 1),
                ClienteId = Convert.ToInt32(Get("ClienteId") ?? 0),
                RazonSocialReceptor = Get("RazonSocialReceptor")?.ToString() ?? string.Empty,
                TipoDocReceptor = ParseNullableIntDb(Get("TipoDocReceptor")),
                NroDocReceptor = Get("NroDocReceptor")?.ToString(),
                CondicionIvaReceptor = Get("CondicionIvaReceptor")?.ToString(),
                DomicilioEntrega = Get("DomicilioEntrega")?.ToString() ?? string.Empty,
                FechaEntrega = ParseDateTimeDb(Get("FechaEntrega")),
                ReceptorNombre = Get("ReceptorNombre")?.ToString(),
                ReceptorDocumento = Get("ReceptorDocumento")?.ToString(),
                Transportista = Get("Transportista")?.ToString(),
                Vehiculo = Get("Vehiculo")?.ToString(),
                Patente = Get("Patente")?.ToString(),
                CantidadBultos = ParseNullableIntDb(Get("CantidadBultos")),
                OrdenCompra = Get("OrdenCompra")?.ToString(),
                Observaciones = Get("Observaciones")?.ToString(),
                Leyenda = Get("Leyenda")?.ToString(),
                EmisorRazonSocial = Get("EmisorRazonSocial")?.ToString(),
                EmisorDomicilio = Get("EmisorDomicilio")?.ToString(),
                EmisorCondicionIva = Get("EmisorCondicionIva")?.ToString(),
                EmisorBusinessName = Get("EmisorBusinessName")?.ToString(),
                EmisorBusinessAddress = Get("EmisorBusinessAddress")?.ToString(),
                EmisorIngresosBrutos = Get("EmisorIngresosBrutos")?.ToString(),
                EmisorProvincia = Get("EmisorProvincia")?.ToString(),
                EmisorCuit = Get("EmisorCuit")?.ToString(),
                EmisorInicioActividades = Get("EmisorInicioActividades")?.ToString(),
                VendedorId = ParseNullableIntDb(Get("VendedorId")),
                AnuladoPorUsuarioId = ParseNullableIntDb(Get("AnuladoPorUsuarioId")),
                AnuladoEn = ParseDateTimeDb(Get("AnuladoEn")),
                MotivoAnulacion = Get("MotivoAnulacion")?.ToString(),
                ConvertidoEn = ParseDateTimeDb(Get("ConvertidoEn"))
            };
        }

        private static string? TruncateString(string? value, int maxLength)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            // Longer values keep only their first maxLength characters.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        private static DateTime? ParseDateTimeDb(object? value)
        {
            if (value == null) return null;
            // A stored DateTime is returned as is. Anything else is parsed from its text in the
            // current culture, and DBNull turns into empty text, which fails to parse and yields
            // null.
            if (value is DateTime dt) return dt;
            return DateTime.TryParse(value.ToString(), out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Null and DBNull both become null; any other value goes through Convert, which throws on
        /// text that is not numeric.
        /// </summary>
        private static long? ParseNullableLongDb(object? value)
            => value == null || value is DBNull ? (long?)null : Convert.ToInt64(value);

        private static int? ParseNullableIntDb(object? value)
            => value == null || value is DBNull ? (int?)null : Convert.ToInt32(value);

        private static async Task ConsumirNotaCreditoEnTransaccionAsync(
            System.Data.Common.DbConnection connection,
            System.Data.Common.DbTransaction transaction,
            long notaId,
            long ventaId,
            CancellationToken cancellationToken)
        {
            // Uses the caller's connection and transaction, so the update commits or rolls back
            // with the rest of the caller's work.
            var filas = await connection.ExecuteAsync(new CommandDefinition(NotaSaldoAFavorConsumeSql, new
            {
                NotaId = notaId,
                VentaId = ventaId,
                UpdatedUtc = DateTime.UtcNow
            }, transaction, cancellationToken: cancellationToken));

            // Exactly one affected row is required. Zero or several affected rows raise
            // NotaCreditoYaUtilizadaException for this note.
            if (filas != 1)
                throw new NotaCreditoYaUtilizadaException(notaId);
        }
    }
}
