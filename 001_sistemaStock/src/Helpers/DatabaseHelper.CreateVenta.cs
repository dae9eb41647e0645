/*
 * Reads a stock-and-sales report and inserts sale header rows. GetReporteVentasAsync sums units
 * across five product tables and counts non-annulled sales within a day range. CreateVentaAsync
 * opens a connection and transaction, delegates to CreateVentaConConexionAsync and commits,
 * rolling back on any failure; CreateVentaConConexionAsync can also run inside a caller's own
 * transaction. The insert validates amounts, reserves a NumeroInterno through
 * GetNextNumeroInternoAsync on the same transaction, and writes the row. It then recovers the new
 * Id through ordered fallbacks and clears the sales caches.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using SQLite = Microsoft.Data.Sqlite;
using System.Windows;
using sistemaStock.Converters;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns a tuple of sales count, sold total and units in stock. The stock part ignores
        /// both the date range and the branch.
        /// </summary>
        public async Task<(int totalVentas, decimal totalVendido, int stockTotal)> GetReporteVentasAsync(DateTime fechaDesde, DateTime fechaHasta)
        {
            const string sqlDirecto = @"
                SELECT 
                    (SELECT IFNULL(SUM(CantidadTotal),0) FROM Componentes) + 
                    (SELECT IFNULL(SUM(Cantidad),0) FROM DispositivosMoviles) + 
                    (SELECT IFNULL(SUM(Cantidad),0) FROM Perifericos) + 
                    (SELECT IFNULL(SUM(Cantidad),0) FROM Conectividad) + 
                    (SELECT IFNULL(SUM(Cantidad),0) FROM AlmacenamientoDiscos) as StockTotal";

            await using var conn = await GetConnectionStateAsync();
            // Each IFNULL turns an empty table's NULL sum into 0, so the added total stays
            // numeric.
            var stockTotal = await conn.ExecuteScalarAsync<int>(sqlDirecto);

            WriteLog($"Stock total calculado (sin filtro de fecha): {stockTotal}");

            // Only the ANULADA column text and its literal pass through NormalizeSqlForMySql, and
            // the branch filter comes from ApplySucursalScopeSql; the dates are parameters. date()
            // drops the time part, so the range is inclusive by day: a Hasta at 00:00 still counts
            // sales made later that day.
            var sqlVentas = $@"
                SELECT 
                    COUNT(*) as TotalVentas,
                    IFNULL(SUM(Total),0) as TotalVendido
                FROM Ventas
                WHERE {NormalizeSqlForMySql("ANULADA")} = {NormalizeSqlForMySql("0")}
                  AND {ApplySucursalScopeSql("SucursalId")}
                  AND date(Fecha) >= date(@Desde) AND date(Fecha) <= date(@Hasta)";

            WriteLog($"Consultando ventas para el reporte (Desde: {fechaDesde:yyyy-MM-dd HH:mm:ss}, Hasta: {fechaHasta:yyyy-MM-dd HH:mm:ss})");
            // An aggregate query without GROUP BY returns one row even when nothing matches, so
            // QueryFirstAsync gets COUNT 0 and the IFNULL sum 0.
            var (totalVentas, totalVendido) = await conn.QueryFirstAsync<(int, decimal)>(sqlVentas, new { Desde = fechaDesde, Hasta = fechaHasta });
            WriteLog($"Ventas encontradas: Count={totalVentas}, Total=${totalVendido}");

            return (totalVentas, totalVendido, stockTotal);
        }

        /// <summary>
        /// Standalone entry point that owns the connection and transaction and returns only the new
        /// Id, discarding the NumeroInterno. usuarioId and usuarioNombre are filled from the
        /// signed-in session when null.
        /// </summary>
        public async Task<int> CreateVentaAsync(
            decimal total,
            DateTime fecha,
            bool anulada = false,
            int? clienteId = null,
            int? descuentoNivelId = null,
            decimal descuentoMonto = 0m,
            decimal descuentoPorcentaje = 0m,
            string descuentoNivel = null,
            int? usuarioId = null,
            string usuarioNombre = null,
            int? puntoVentaId = null,
            int? almacenId = null,
            decimal subtotal = 0,
            decimal ivaTasa = 0,
            decimal ivaMonto = 0,
            decimal ivaRl = 0m,
            decimal alicuota = 0,
            string tipoComprobante = null,
            string tipoComprobanteInterno = null,
            string letraComprobante = null,
            string domicilioComercial = null,
            string condicionIva = null,
            string administradoraTarjeta = null,
            int cantidadPagos = 1,
            bool esConsignacion = false,
            int? estadoEntregaId = null,
            int notaCreditoEstado = 1)
        {
            await using var conn = await GetConnectionStateAsync();
            // The transaction begins before numbering, so the NumeroInterno reservation, the
            // collision check and the insert all share it.
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                var result = await CreateVentaConConexionAsync(conn, tx, total, fecha, anulada, clienteId, descuentoNivelId, descuentoMonto, descuentoPorcentaje, descuentoNivel, usuarioId ?? UsuarioSesionHelper.CurrentUserId, usuarioNombre ?? UsuarioSesionHelper.CurrentUserName, puntoVentaId, almacenId, subtotal, ivaTasa, ivaMonto, ivaRl, alicuota, tipoComprobante, tipoComprobanteInterno, letraComprobante, domicilioComercial, condicionIva, administradoraTarjeta, cantidadPagos, esConsignacion, estadoEntregaId, notaCreditoEstado);
                // Commit runs only after numbering, the insert and Id recovery have all succeeded
                // inside this transaction.
                await tx.CommitAsync();
                return result.ventaId;
            }
            catch
            {
                // A failing rollback is swallowed, so the original exception reaches the caller
                // rather than the rollback error.
                try { await tx.RollbackAsync(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Works on a connection and transaction owned by the caller and never commits or rolls
        /// back, so the caller must finish the transaction. Returns the new Id, 0 as numeroGlobal,
        /// and the assigned NumeroInterno.
        /// </summary>
        public async Task<(int ventaId, long numeroGlobal, string numeroInterno)> CreateVentaConConexionAsync(
            System.Data.Common.DbConnection conn,
            System.Data.Common.DbTransaction tx,
            decimal total,
            DateTime fecha,
            bool anulada = false,
            int? clienteId = null,
            int? descuentoNivelId = null,
            decimal descuentoMonto = 0m,
            decimal descuentoPorcentaje = 0m,
            string descuentoNivel = null,
            int? usuarioId = null,
            string usuarioNombre = null,
            int? puntoVentaId = null,
            int? almacenId = null,
            decimal subtotal = 0,
            decimal ivaTasa = 0,
            decimal ivaMonto = 0,
            decimal ivaRl = 0m,
            decimal alicuota = 0,
            string tipoComprobante = null,
            string tipoComprobanteInterno = null,
            string letraComprobante = null,
            string domicilioComercial = null,
            string condicionIva = null,
            string administradoraTarjeta = null,
            int cantidadPagos = 1,
            bool esConsignacion = false,
            int? estadoEntregaId = null,
            int notaCreditoEstado = 1)
        {
            Console.WriteLine("=== CreateVentaAsync INICIADO (usando helper para sequence) ===");
            string numeroInterno = null;
            
            try
            {
                // Value Objects: valida y normaliza entradas antes de escribir.
                total = Money.Create(total).Amount;
                // Each amount and rate is replaced by the value read back from Money or
                // Percentage, and almacenId by what the guard returns. Any exception from these is
                // raised before numbering or the insert. A zero subtotal skips Money.Create and
                // stays 0.
                subtotal = subtotal == 0m ? 0m : Money.Create(subtotal).Amount;
                ivaMonto = Money.Create(ivaMonto).Amount;
                ivaTasa = Percentage.Create(ivaTasa).Value;
                alicuota = Percentage.Create(alicuota).Value;
                almacenId = StockAlmacenAssignmentGuard.RequirePositiveAlmacenId(almacenId, nameof(almacenId));
                Console.WriteLine($"[CreateVenta] Validaciones VO OK: total={total}, ivaTasa={ivaTasa:F4}, ivaMonto={ivaMonto}");

                // Obtener un NumeroInterno único para la venta
                var isMySql = IsMySqlProvider();
                var isSqlite = IsSqliteProvider();
                // puntoVentaId serves as the numbering branch only when it is positive. Null or 0
                // lets GetNextNumeroInternoAsync choose the branch itself.
                var explicitSucursalId = puntoVentaId.GetValueOrDefault();
                numeroInterno = await GetNextNumeroInternoAsync(conn, isMySql, CancellationToken.None, tx, explicitSucursalId > 0 ? explicitSucursalId : null);
                Console.WriteLine($"[CreateVenta] NumeroInterno asignado: '{numeroInterno}'");
                
                // IMPORTANTE: Verificar que el numeroInterno se haya asignado correctamente
                if (string.IsNullOrWhiteSpace(numeroInterno))
                {
                    // A blank number would be stored as the sale's main identifier, so the method
                    // aborts here, before the insert.
                    var errMsg = "GetNextNumeroInternoAsync retornó un valor vacío o nulo.";
                    WriteLog($"CreateVentaAsync ERROR: {errMsg}");
                    throw new InvalidOperationException(errMsg);
                }
                
                WriteLog($"CreateVentaAsync: Asignando NumeroInterno: {numeroInterno}");

                // New sales always start with VentaEstadoId 1, and EnOferta is written as the
                // literal 0 in VALUES.
                var ventaEstadoId = 1;
                // Only the consignment column name is interpolated, through NormalizeSqlForMySql;
                // every value is a parameter. The column list and the VALUES list must stay in
                // matching order, because AlmacenId is spliced into both by text.
                var sql = $@"
                    INSERT INTO Ventas (Fecha, NumeroInterno, Total, Anulada, EnOferta, ClienteId, DescuentoNivelId, DescuentoMonto, DescuentoPorcentaje, DescuentoNivel, 
                                         UsuarioId, UsuarioNombre, PuntoVentaId, Subtotal, IvaTasa, IvaMonto, IvaRl, Alicuota, TipoComprobante, TipoComprobanteInterno, LetraComprobante, DomicilioComercial, CondicionIva, AdministradoraTarjeta, CantidadPagos, {NormalizeSqlForMySql("EsConsignacion")}, EstadoEntregaId, VentaEstadoId, NotaCreditoEstado)
                    VALUES (@Fecha, @NumeroInterno, @Total, @Anulada, 0, @ClienteId, @DescuentoNivelId, @DescuentoMonto, @DescuentoPorcentaje, @DescuentoNivel,
                            @UsuarioId, @UsuarioNombre, @PuntoVentaId, @Subtotal, @IvaTasa, @IvaMonto, @IvaRl, @Alicuota, @TipoComprobante, @TipoComprobanteInterno, @LetraComprobante, @DomicilioComercial, @CondicionIva, @AdministradoraTarjeta, @CantidadPagos, @EsConsignacion, @EstadoEntregaId, @VentaEstadoId, @NotaCreditoEstado)";
                var param = new DynamicParameters();
                param.Add("@Fecha", fecha);
                param.Add("@NumeroInterno", numeroInterno);
                param.Add("@Total", total);
                param.Add("@UsuarioId", usuarioId ?? UsuarioSesionHelper.CurrentUserId);
                param.Add("@UsuarioNombre", usuarioNombre ?? UsuarioSesionHelper.CurrentUserName);
                param.Add("@PuntoVentaId", puntoVentaId);
                param.Add("@Subtotal", subtotal);
                param.Add("@IvaTasa", ivaTasa);
                param.Add("@IvaMonto", ivaMonto);
                param.Add("@IvaRl", ivaRl);
                param.Add("@Alicuota", alicuota);
                param.Add("@TipoComprobante", tipoComprobante);
                param.Add("@TipoComprobanteInterno", tipoComprobanteInterno);
                param.Add("@LetraComprobante", letraComprobante);
                param.Add("@DomicilioComercial", domicilioComercial);
                param.Add("@CondicionIva", condicionIva);
                param.Add("@AdministradoraTarjeta", administradoraTarjeta);
                param.Add("@CantidadPagos", cantidadPagos);
                param.Add("@EsConsignacion", esConsignacion);
                param.Add("@EstadoEntregaId", estadoEntregaId);
                param.Add("@VentaEstadoId", ventaEstadoId);
                param.Add("@NotaCreditoEstado", notaCreditoEstado);
                param.Add("@ClienteId", clienteId);
                param.Add("@DescuentoNivelId", descuentoNivelId);
                param.Add("@DescuentoMonto", descuentoMonto);
                param.Add("@DescuentoPorcentaje", descuentoPorcentaje);
                // A null discount level is sent explicitly as DBNull.
                param.Add("@DescuentoNivel", (object)descuentoNivel ?? DBNull.Value);
                // Anulada is stored as 1 or 0 rather than as a boolean.
                param.Add("@Anulada", anulada ? 1 : 0);
                // The two Replace calls depend on the exact texts PuntoVentaId, Subtotal and
                // @PuntoVentaId, @Subtotal. The first cannot hit the VALUES list, because every
                // name there carries an @. If either text changes, the replacement does not match
                // and AlmacenId is not written.
                if (almacenId.HasValue)
                {
                    // AlmacenId is placed right after PuntoVentaId in both the column list and VALUES.
                    sql = sql.Replace("PuntoVentaId, Subtotal", "PuntoVentaId, AlmacenId, Subtotal")
                             .Replace("@PuntoVentaId, @Subtotal", "@PuntoVentaId, @AlmacenId, @Subtotal");
                    param.Add("@AlmacenId", almacenId.Value);
                }
                
                Console.WriteLine($"[CreateVenta] SQL: {sql}");
                Console.WriteLine($"[CreateVenta] Parámetros: NumeroInterno='{numeroInterno}', Total={total}, ClienteId={clienteId}");
                // The insert runs on tx with a 15-second command timeout. The new row stays
                // uncommitted until the caller commits, and the Id queries below read it through
                // the same tx.
                WriteLog($"CreateVentaAsync INSERT: NumeroInterno en parámetro antes de ejecutar: '{param.Get<string>("@NumeroInterno")}'");
                
                // NOTA: NumeroInterno es el identificador principal de la venta; NumeroGlobal ya no se utiliza en la lógica principal.
                await conn.ExecuteAsync(new CommandDefinition(sql, param, transaction: tx, commandTimeout: 15));
                
                // Obtener el ID insertado
                // Intentar múltiples estrategias
                long ventaId = 0;
                
                Console.WriteLine($"[CreateVenta] NumeroInterno asignado: {numeroInterno}");
                WriteLog($"CreateVentaAsync: Venta insertada con NumeroInterno: {numeroInterno}");
                // Estrategia: última inserción en la sesión actual (funciona bien en SQLite)
                if (isSqlite)
                {
                    // SQLite path; any provider that is not SQLite takes the MySQL branch below.
                    // Each fallback runs only while ventaId is still 0 or less, in this order:
                    // last_insert_rowid, then the row with this NumeroInterno, then the newest row
                    // with the same Fecha and Total, then simply the highest Id.
                    Console.WriteLine($"[CreateVenta] Estrategia 1: Obteniendo última inserción SQLite");
                    ventaId = await conn.ExecuteScalarAsync<long>("SELECT last_insert_rowid();", null, transaction: tx);
                    Console.WriteLine($"[CreateVenta] Estrategia 1: last_insert_rowid() = {ventaId}");
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 2: Buscando por NumeroInterno alfanumérico");
                        ventaId = string.IsNullOrWhiteSpace(numeroInterno)
                            ? 0
                            : await conn.ExecuteScalarAsync<long>(
                                @"SELECT Id FROM Ventas 
                                  WHERE NumeroInterno = @Numero",
                                new { Numero = numeroInterno }, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 2: Id por NumeroInterno={ventaId}");
                    }
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 3: Buscando por Fecha exacta y Total");
                        // Matches on the exact Fecha and Total just inserted, taking the highest
                        // Id when several rows share them.
                        ventaId = await conn.ExecuteScalarAsync<long>(
                            @"SELECT Id FROM Ventas 
                              WHERE Fecha = @Fecha AND Total = @Total 
                              ORDER BY Id DESC LIMIT 1",
                            new { Fecha = fecha, Total = total }, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 3: Id por Fecha/Total={ventaId}");
                    }
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 4: Buscando la última venta directamente");
                        // Last resort: the newest Ventas row seen inside the transaction.
                        ventaId = await conn.ExecuteScalarAsync<long>(
                            @"SELECT Id FROM Ventas ORDER BY Id DESC LIMIT 1", 
                            null, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 4: Última estrategia Id={ventaId}");
                    }
                }
                else
                {
                    // MySQL path with the same fallback order, starting from LAST_INSERT_ID on
                    // this connection.
                    Console.WriteLine($"[CreateVenta] Estrategia 1: Obteniendo última inserción MySQL");
                    ventaId = await conn.ExecuteScalarAsync<long>("SELECT LAST_INSERT_ID();", null, transaction: tx);
                    Console.WriteLine($"[CreateVenta] Estrategia 1: LAST_INSERT_ID() = {ventaId}");
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 2: Buscando por NumeroInterno alfanumérico");
                        ventaId = string.IsNullOrWhiteSpace(numeroInterno)
                            ? 0
                            : await conn.ExecuteScalarAsync<long>(
                                @"SELECT Id FROM Ventas 
                                  WHERE NumeroInterno = @Numero LIMIT 1",
                                new { Numero = numeroInterno }, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 2: Id por NumeroInterno={ventaId}");
                    }
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 3: Buscando por Fecha exacta y Total");
                        ventaId = await conn.ExecuteScalarAsync<long>(
                            @"SELECT Id FROM Ventas 
                              WHERE Fecha = @Fecha AND Total = @Total 
                              ORDER BY Id DESC LIMIT 1",
                            new { Fecha = fecha, Total = total }, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 3: Id por Fecha/Total={ventaId}");
                    }
                    
                    if (ventaId <= 0)
                    {
                        Console.WriteLine($"[CreateVenta] Estrategia 4: Buscando la última venta directamente");
                        ventaId = await conn.ExecuteScalarAsync<long>(
                            @"SELECT Id FROM Ventas ORDER BY Id DESC LIMIT 1", 
                            null, transaction: tx);
                        Console.WriteLine($"[CreateVenta] Estrategia 4: Última estrategia Id={ventaId}");
                    }
                }

                // Verificación final
                if (ventaId <= 0)
                {
                    // Reached only when every strategy returned 0 or less. Throwing here makes
                    // CreateVentaAsync roll back the insert.
                    var errorMsg = $"CRÍTICO: No se pudo obtener el ID de la venta después de todas las estrategias.\n" +
                                   $"Total: {total}, Fecha: {fecha}, ClienteId: {clienteId}, NumeroInterno: {numeroInterno}";
                    Console.WriteLine($"[CreateVenta] {errorMsg}");
                    WriteLog($"CreateVentaAsync ERROR: {errorMsg}");
                    throw new InvalidOperationException(errorMsg);
                }

                Console.WriteLine($"[CreateVenta] Venta insertada exitosamente:");
                Console.WriteLine($"[CreateVenta]   ├─ Id={ventaId}");
                Console.WriteLine($"[CreateVenta]   ├─ NumeroInterno={numeroInterno}");
                Console.WriteLine($"[CreateVenta]   └─ Total=${total:F2}");
                WriteLog($"CreateVentaAsync SUCCESS: Id={ventaId}, NumeroInterno={numeroInterno}, Total=${total}");

                // Refrescar caché
                VentasCabeceraCacheHelper.InvalidateSummaryCache();
                // Both sales caches are cleared right after the insert, before any commit by the
                // caller, so the next summary and filter reads query the database again.
                VentasCabeceraCacheHelper.InvalidateFilterOptionsCache();

                // ventaId is narrowed to int, and numeroGlobal is always returned as 0.
                return ((int)ventaId, 0, numeroInterno);
            }
            catch (Exception ex)
            {
                // Every failure is logged with its source, stack trace and inner message, then
                // rethrown unchanged. This includes the validation and Id errors thrown above.
                var detalle = $"[CreateVenta] ERROR CRÍTICO: {ex.Message}\nServer={ex.Source}\nStackTrace={ex.StackTrace}\nInner={ex.InnerException?.Message}";
                Console.WriteLine(detalle);
                WriteLog($"CreateVentaAsync FAILED: {detalle}");
                throw;
            }
        }
    }
}
