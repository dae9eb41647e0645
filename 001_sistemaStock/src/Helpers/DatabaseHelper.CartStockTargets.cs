/*
 * Builds a light summary of an open cash session and routes every cart stock target call into one
 * shared routine. The summary loads note impacts for the session window first. It then reads the
 * session's sales and cash movements on a retried connection and attaches item detail to waste
 * movements. Next it adds up the sales per payment method and the movements per type, and derives
 * the expected cash in the drawer. Slow runs on MySql are logged with per-stage timings. The cart
 * methods are thin wrappers that differ only in revision, copied stocks, finalize and replay flags
 * and outbox context. Each one ends in a validated, normalized call made inside a single
 * transaction.
 */
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Dapper;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper : IDatabaseHelper
{
    public async Task<CajaSesionResumenActivo> GetResumenCajaSesionActivaAsync(
        CajaSesion sesion,
        CancellationToken cancellationToken = default)
    {
        // A null session is rejected before any database work, because its Id, SucursalId,
        // FechaApertura and MontoApertura feed every query and the final cash figure.
        if (sesion == null)
        {
            throw new ArgumentNullException(nameof(sesion));
        }

        // General setup is awaited before the caja schema step, and both finish before any query
        // below runs.
        await EnsureDatabaseSetupAsync(cancellationToken);
        await EnsureCajaSchemaAsync(cancellationToken);

        var swTotal = System.Diagnostics.Stopwatch.StartNew();
        // Note impacts are loaded once, outside the retry, for the span from the session's opening
        // until now, filtered by this session and branch and not by seller. ImpactoNeto later
        // adjusts the sales total, and the per-method deltas adjust the cash collected and the
        // expected cash.
        var notasActivas = await GetNotasResumenCajaInternalAsync(
            sesion.FechaApertura,
            DateTime.UtcNow,
            vendedorId: null,
            cajaSesionId: sesion.Id,
            sucursalId: sesion.SucursalId,
            cancellationToken: cancellationToken);
        // Keys ignore case. If the retried lambda runs more than once, each stage key is
        // overwritten, so only the last attempt's timings are kept.
        var stageDurations = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Every accumulator is declared inside this lambda, so a repeated attempt starts again
        // from zero instead of adding onto a failed one.
        var result = await ExecuteWithRetryAsync(async connection =>
        {
            var swVentas = System.Diagnostics.Stopwatch.StartNew();
            // Only sales tied to this session count, and budgets (EsPresupuesto other than 0) are
            // excluded. A null SaldoFavor is read as 0.
            var ventas = (await connection.QueryAsync<MetodoPagoRow>(new CommandDefinition(@"
                    SELECT MetodoPago,
                           TotalFinal,
                           MonedaId,
                           MonedaCotizacion,
                           COALESCE(SaldoFavor, 0) AS SaldoFavor
                    FROM Ventas
                    WHERE CajaSesionId = @CajaSesionId
                      AND COALESCE(EsPresupuesto, 0) = 0;", new { CajaSesionId = sesion.Id }, cancellationToken: cancellationToken))).AsList();
            stageDurations["Ventas"] = swVentas.ElapsedMilliseconds;

            var swMovimientos = System.Diagnostics.Stopwatch.StartNew();
            // Names fall back in order: branch from the movement, then from the session, then 1;
            // entity from free text, then employee, then supplier, then empty. CantidadItems comes
            // from a correlated count. Rows come back newest first, and that order is kept in
            // MovimientosCaja.
            var movimientosRows = (await connection.QueryAsync<CajaMovimientoResumenRaw>(new CommandDefinition(@"
                    SELECT
                        cm.Id,
                        cm.CajaSesionId,
                        COALESCE(cs.UsuarioId, 0) AS UsuarioCajaId,
                        COALESCE(u.Username, '') AS UsuarioCajaNombre,
                        COALESCE(cm.SucursalId, cs.SucursalId, 1) AS SucursalId,
                        COALESCE(cm.SucursalNombre, cs.SucursalNombre, '') AS SucursalNombre,
                        COALESCE(cs.TerminalId, '') AS TerminalId,
                        COALESCE(cs.TerminalNombre, '') AS TerminalNombre,
                        cm.Fecha,
                        cm.Tipo,
                        COALESCE(cm.CategoriaNombre, cc.Nombre, '') AS CategoriaNombre,
                        cm.Metodo,
                        cm.MonedaId,
                        cm.MonedaCotizacion,
                        cm.Monto,
                        cm.Observacion,
                        cm.ReferenciaExterna,
                        cm.CreadoPorUsuarioId,
                        cm.CreadoPorUsuarioNombre,
                        COALESCE(cm.EntidadNombreLibre, cm.EmpleadoNombre, p.Nombre, '') AS EntidadNombre,
                        (SELECT COUNT(1) FROM CajaMovimientoItems cmi WHERE cmi.CajaMovimientoId = cm.Id) AS CantidadItems
                    FROM CajaMovimientos cm
                    JOIN CajaSesiones cs ON cs.Id = cm.CajaSesionId
                    LEFT JOIN Usuarios u ON u.Id = cs.UsuarioId
                    LEFT JOIN CajaCategorias cc ON cc.Id = cm.CategoriaId
                    LEFT JOIN Proveedores p ON p.Id = cm.ProveedorId
                    WHERE cm.CajaSesionId = @CajaSesionId
                    ORDER BY cm.Fecha DESC, cm.Id DESC;", new { CajaSesionId = sesion.Id }, cancellationToken: cancellationToken))).AsList();
            stageDurations["Movimientos"] = swMovimientos.ElapsedMilliseconds;

            // MontoArs is converted from the raw MonedaId and quote, while the exposed MonedaId is
            // the normalized one. An entity name that is blank or whitespace becomes null.
            var movimientos = movimientosRows.Select(r => new CajaMovimientoResumen
            {
                Id = r.Id,
                CajaSesionId = r.CajaSesionId,
                UsuarioCajaId = r.UsuarioCajaId,
                UsuarioCajaNombre = r.UsuarioCajaNombre,
                SucursalId = r.SucursalId,
                SucursalNombre = r.SucursalNombre,
                TerminalId = r.TerminalId,
                TerminalNombre = r.TerminalNombre,
                Fecha = NormalizeCajaDateForDisplay(r.Fecha),
                Tipo = r.Tipo,
                CategoriaNombre = r.CategoriaNombre,
                Metodo = r.Metodo,
                MonedaId = NormalizeCajaMoneda(r.MonedaId),
                Monto = r.Monto,
                MontoArs = ToArsMovimiento(r.MonedaId, r.MonedaCotizacion, r.Monto),
                Observacion = r.Observacion,
                EntidadNombre = string.IsNullOrWhiteSpace(r.EntidadNombre) ? null : r.EntidadNombre,
                ReferenciaExterna = r.ReferenciaExterna,
                CreadoPorUsuarioId = r.CreadoPorUsuarioId,
                CreadoPorUsuarioNombre = r.CreadoPorUsuarioNombre,
                CantidadItems = r.CantidadItems
            }).ToList();

            // Only movements whose Tipo is Desperdicio, in any letter case, get item detail.
            // Distinct guards against repeated ids in the IN list.
            var movimientoDesperdicioIds = movimientos
                .Where(m => string.Equals(m.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Id)
                .Distinct()
                .ToArray();

            // With no waste movements, the item query is skipped and no ItemsDesperdicio timing is
            // recorded.
            if (movimientoDesperdicioIds.Length > 0)
            {
                var swItems = System.Diagnostics.Stopwatch.StartNew();
                var items = (await connection.QueryAsync<CajaMovimientoItem>(new CommandDefinition(@"
                        SELECT cmi.Id,
                               cmi.CajaMovimientoId,
                               cmi.ProductoId,
                               p.NumeroSucursal AS ProductoNumeroSucursal,
                               cmi.Articulo,
                               cmi.Variante1,
                               cmi.Variante2,
                               cmi.Cantidad,
                               cmi.CostoUnitarioSnapshot,
                               cmi.CostoTotal,
                               cmi.VentaPorPeso,
                               cmi.UnidadMedida
                        FROM CajaMovimientoItems cmi
                        LEFT JOIN Productos p ON p.Id = cmi.ProductoId
                        WHERE cmi.CajaMovimientoId IN @Ids
                        ORDER BY cmi.Id;", new { Ids = movimientoDesperdicioIds }, cancellationToken: cancellationToken))).AsList();
                stageDurations["ItemsDesperdicio"] = swItems.ElapsedMilliseconds;

                // Each movement's items are formatted one by one and joined with " | " in item Id
                // order. For example, two items give "A | B".
                var itemsPorMovimiento = items
                    .GroupBy(i => i.CajaMovimientoId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(" | ", g.Select(FormatearDetalleMovimientoItem)));

                foreach (var movimiento in movimientos)
                {
                    // Movements that have no items, or whose joined text is blank, keep their
                    // DetalleItems as mapped.
                    if (itemsPorMovimiento.TryGetValue(movimiento.Id, out var detalle) && !string.IsNullOrWhiteSpace(detalle))
                    {
                        movimiento.DetalleItems = detalle;
                    }
                }
            }

            // These four totals are in ARS and are built from the sales only. efectivoVentas is
            // filled through AddEfectivoFisicoVentas by ref.
            decimal totalVentasNeto = 0m;
            decimal totalSaldoFavorAplicado = 0m;
            decimal totalCobrado = 0m;
            decimal efectivoVentas = 0m;

            foreach (var venta in ventas)
            {
                // For a USD sale the total is multiplied by the quote. For example, TotalFinal 10
                // at MonedaCotizacion 1000 gives bruto 10000. A negative SaldoFavor is clamped to
                // 0 before the net amount is computed.
                var isUsd = SaleAmountsHelper.IsUsd(venta.MonedaId);
                var bruto = isUsd ? venta.TotalFinal * venta.MonedaCotizacion : venta.TotalFinal;
                var saldoFavorUsado = Math.Max(0, venta.SaldoFavor);
                var netoACobrar = SaleAmountsHelper.NetDueArs(venta.TotalFinal, saldoFavorUsado, venta.MonedaId, venta.MonedaCotizacion);

                // The sales total adds the converted gross amount. Any credit used is tracked
                // separately in totalSaldoFavorAplicado and is not subtracted here.
                totalVentasNeto += bruto;
                totalSaldoFavorAplicado += Math.Max(0, saldoFavorUsado);

                // A method string that starts with "[" after leading spaces is treated as a JSON
                // list of payments. Any other string is handled as a single method name further
                // down.
                if (!string.IsNullOrWhiteSpace(venta.MetodoPago) && venta.MetodoPago.TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    // Any exception in this block, including malformed JSON, lands in the catch.
                    // The catch books the whole net amount once under a null method and adds
                    // nothing to totalCobrado.
                    try
                    {
                        // Entries with a blank method are dropped and method names are trimmed. On
                        // USD sales each entry's amount is converted by the sale's quote.
                        var pagosDetalle = (System.Text.Json.JsonSerializer.Deserialize<List<PagoDetalle>>(venta.MetodoPago)
                            ?? new List<PagoDetalle>()).Where(p => !string.IsNullOrWhiteSpace(p.Metodo)).Select(p =>
                            {
                                var montoVenta = p.Monto;
                                if (isUsd)
                                {
                                    montoVenta *= venta.MonedaCotizacion;
                                }

                                return (Metodo: p.Metodo.Trim(), Monto: montoVenta);
                            }).ToList();

                        // With exactly one payment, that entry's own amount is ignored and the net
                        // amount after credit is used instead. A single-method sale is therefore
                        // counted the same way as a plain method string.
                        if (pagosDetalle.Count == 1)
                        {
                            if (EsCobroReal(pagosDetalle[0].Metodo))
                            {
                                totalCobrado += netoACobrar;
                            }

                            AddEfectivoFisicoVentas(pagosDetalle[0].Metodo, netoACobrar, ref efectivoVentas);
                            continue;
                        }

                        // With two or more payments, each entry's converted amount is used as it
                        // is, and no credit is deducted here.
                        foreach (var pago in pagosDetalle)
                        {
                            if (EsCobroReal(pago.Metodo))
                            {
                                totalCobrado += pago.Monto;
                            }

                            AddEfectivoFisicoVentas(pago.Metodo, pago.Monto, ref efectivoVentas);
                        }
                        // Skips the plain-string handling below, so a JSON sale is never counted
                        // twice.
                        continue;
                    }
                    catch
                    {
                        // A null method is passed on, so how it is grouped depends on
                        // AddEfectivoFisicoVentas.
                        AddEfectivoFisicoVentas(null, netoACobrar, ref efectivoVentas);
                        continue;
                    }
                }

                // A plain, null or blank method string reaches this point. It is counted as
                // collected only if EsCobroReal accepts it, while the cash check is left to
                // AddEfectivoFisicoVentas.
                if (EsCobroReal(venta.MetodoPago))
                {
                    totalCobrado += netoACobrar;
                }

                AddEfectivoFisicoVentas(venta.MetodoPago, netoACobrar, ref efectivoVentas);
            }

            // Totals per movement type, all in ARS. movimientosCajaFisicos is the net effect of
            // these movements on the physical drawer.
            decimal totalIngresos = 0m;
            decimal totalAportes = 0m;
            decimal totalRetiros = 0m;
            decimal totalGastos = 0m;
            decimal totalPagos = 0m;
            decimal totalDesperdicios = 0m;
            decimal movimientosCajaFisicos = 0m;

            foreach (var movimiento in movimientos)
            {
                var montoArs = movimiento.MontoArs;

                // The switch compares case by case with exact case, unlike the waste filter above.
                // A Tipo that matches no case is left out of every total.
                switch (movimiento.Tipo)
                {
                    // Income and contributions raise the drawer, and withdrawals, expenses and
                    // payments lower it, but only when EsMetodoCajaFisica accepts the movement's
                    // method.
                    case "IngresoManual":
                        totalIngresos += montoArs;
                        if (EsMetodoCajaFisica(movimiento.Metodo))
                        {
                            movimientosCajaFisicos += montoArs;
                        }
                        break;

                    case "Aporte":
                        totalAportes += montoArs;
                        if (EsMetodoCajaFisica(movimiento.Metodo))
                        {
                            movimientosCajaFisicos += montoArs;
                        }
                        break;

                    case "Retiro":
                        totalRetiros += montoArs;
                        if (EsMetodoCajaFisica(movimiento.Metodo))
                        {
                            movimientosCajaFisicos -= montoArs;
                        }
                        break;

                    case "Gasto":
                        totalGastos += montoArs;
                        if (EsMetodoCajaFisica(movimiento.Metodo))
                        {
                            movimientosCajaFisicos -= montoArs;
                        }
                        break;

                    case "Pago":
                        totalPagos += montoArs;
                        if (EsMetodoCajaFisica(movimiento.Metodo))
                        {
                            movimientosCajaFisicos -= montoArs;
                        }
                        break;

                    // Waste adds to its own total and never changes the drawer.
                    case "Desperdicio":
                        totalDesperdicios += montoArs;
                        break;

                    // Adjustments go straight to the drawer with their stored sign, whatever their
                    // method, and are in no type total.
                    case "AjusteCaja":
                        movimientosCajaFisicos += montoArs;
                        break;
                }
            }

            // Expected cash is the opening amount plus cash from sales, plus the drawer movements,
            // plus the deltas of note methods that count as physical cash. For example, 1000 + 500
            // + (200 − 50) − 20 = 1630, and then RoundCaja is applied.
            return new CajaSesionResumenActivo
            {
                TotalVentasNeto = RoundCaja(totalVentasNeto + notasActivas.ImpactoNeto),
                TotalSaldoFavorAplicado = RoundCaja(totalSaldoFavorAplicado),
                TotalCobrado = RoundCaja(totalCobrado
                    + notasActivas.ImpactosPorMetodoPago
                        .Where(m => EsCobroReal(m.MetodoPago))
                        .Sum(m => m.TotalDelta)),
                TotalIngresosManuales = RoundCaja(totalIngresos),
                TotalAportes = RoundCaja(totalAportes),
                TotalRetiros = RoundCaja(totalRetiros),
                TotalGastos = RoundCaja(totalGastos),
                TotalPagos = RoundCaja(totalPagos),
                TotalDesperdicios = RoundCaja(totalDesperdicios),
                CajaEsperada = RoundCaja(
                    sesion.MontoApertura
                    + efectivoVentas
                    + movimientosCajaFisicos
                    + notasActivas.ImpactosPorMetodoPago
                        .Where(m => EsMetodoCajaFisica(m.MetodoPago))
                        .Sum(m => m.TotalDelta)),
                MovimientosCaja = movimientos
            };
        }, cancellationToken, operationName: nameof(GetResumenCajaSesionActivaAsync));

        // swTotal also covers the note load and every retry attempt. A warning is logged only when
        // the engine is MySql and the elapsed time reaches the threshold.
        if (swTotal.ElapsedMilliseconds >= SlowDbFileLogThresholdMs && _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Advertencia(
                nameof(DatabaseHelper),
                "ResumenCajaSesionActivaSlow",
                "Resumen liviano de caja activa lento en MySQL.",
                "LENTO",
                entidad: "CajaSesion",
                entidadId: sesion.Id.ToString(CultureInfo.InvariantCulture),
                duracionMs: swTotal.ElapsedMilliseconds,
                extra: new Dictionary<string, string>
                {
                    ["Target"] = GetDatabaseTargetLabel(),
                    ["SucursalId"] = sesion.SucursalId.ToString(CultureInfo.InvariantCulture),
                    ["TerminalId"] = sesion.TerminalId,
                    ["MovimientosCount"] = result.MovimientosCaja.Count.ToString(CultureInfo.InvariantCulture),
                    ["StageDurationsMs"] = stageDurations.Count == 0
                        ? "N/A"
                        : string.Join(";", stageDurations.Select(x => $"{x.Key}={x.Value}"))
                });
        }

        return result;
    }

    /// <summary>
    /// Public entry point: it copies no stocks, does not finalize, does not replay and passes no
    /// outbox context.
    /// </summary>
    public Task<Dictionary<int, decimal>> SetCartStockTargetsAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> targets,
        CancellationToken cancellationToken = default)
        => SetCartStockTargetsCoreAsync(
            cartId, revision, targets, null, finalizeSale: false, replay: false, cancellationToken);

    /// <summary>
    /// Same as the public setter, except the replay flag is set.
    /// </summary>
    internal Task<Dictionary<int, decimal>> ReplayCartStockTargetsAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> targets,
        CancellationToken cancellationToken)
        => SetCartStockTargetsCoreAsync(
            cartId, revision, targets, null, finalizeSale: false, replay: true, cancellationToken);

    /// <summary>
    /// Local variant that passes an outbox context through to the transaction.
    /// </summary>
    internal Task<Dictionary<int, decimal>> SetLocalCartStockTargetsAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> targets,
        CartStockOutboxContext context,
        CancellationToken cancellationToken)
        => SetCartStockTargetsCoreAsync(
            cartId, revision, targets, null, finalizeSale: false, replay: false,
            cancellationToken, context);

    /// <summary>
    /// Passes the given stock values along with the targets for copying.
    /// </summary>
    internal Task<Dictionary<int, decimal>> CopyCartStockTargetsAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> targets,
        Dictionary<int, decimal> stocks,
        CancellationToken cancellationToken)
        => SetCartStockTargetsCoreAsync(
            cartId, revision, targets, stocks, finalizeSale: false, replay: false, cancellationToken);

    /// <summary>
    /// Copy variant that also carries an outbox context.
    /// </summary>
    internal Task<Dictionary<int, decimal>> CopyLocalCartStockTargetsAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> targets,
        Dictionary<int, decimal> stocks,
        CartStockOutboxContext context,
        CancellationToken cancellationToken)
        => SetCartStockTargetsCoreAsync(
            cartId, revision, targets, stocks, finalizeSale: false, replay: false,
            cancellationToken, context);

    /// <summary>
    /// Finalizes a cloud sale. long.MaxValue passes the revision check, both finalize and replay
    /// are set, and finalizing skips the repeatable write scope.
    /// </summary>
    internal Task<Dictionary<int, decimal>> ApplyCloudSaleStockOnceAsync(
        string cartId,
        Dictionary<int, decimal> targets,
        CancellationToken cancellationToken)
        => SetCartStockTargetsCoreAsync(
            cartId, long.MaxValue, targets, null, finalizeSale: true, replay: true,
            cancellationToken);

    /// <summary>
    /// Shared path for all the wrappers above. It validates the input, normalizes the targets and
    /// hands everything to ApplyCartTargetsInTransactionAsync inside a single transaction.
    /// </summary>
    private async Task<Dictionary<int, decimal>> SetCartStockTargetsCoreAsync(
        string cartId,
        long revision,
        Dictionary<int, decimal> requested,
        Dictionary<int, decimal>? copyStocks,
        bool finalizeSale,
        bool replay,
        CancellationToken cancellationToken,
        CartStockOutboxContext? outbox = null)
    {
        // cartId must be a Guid in "N" form, which is 32 hex digits with no hyphens or braces.
        // Anything else is rejected before touching the database.
        if (!Guid.TryParseExact(cartId, "N", out _))
            throw new ArgumentException("La reserva requiere una identidad válida.", nameof(cartId));
        // Zero and negative revisions are rejected.
        if (revision <= 0)
            throw new ArgumentOutOfRangeException(nameof(revision));
        // A null dictionary, a product id of 0 or less, or a negative quantity rejects the whole
        // request. Zero quantities are allowed.
        if (requested == null || requested.Any(p => p.Key <= 0 || p.Value < 0m))
            throw new ArgumentException("La reserva contiene cantidades inválidas.", nameof(requested));

        // Zero-quantity entries are dropped from targets, and the rest are adjusted by
        // PesoHelper.AjustarAPeso. requestedIds keeps every key, so products requested at zero
        // still reach the transaction even though targets lacks them.
        var targets = requested
            .Where(p => p.Value != 0m)
            .ToDictionary(p => p.Key, p => PesoHelper.AjustarAPeso(p.Value));
        var requestedIds = requested.Keys.ToArray();

        await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
        // A null scope is allowed in a using declaration. When it exists, the scope stays open
        // until the awaited transaction below completes and the method returns.
        using var repeatableScope = finalizeSale ? null : BeginRepeatableWriteScope();

        // The validated values and the cancellation token are passed unchanged into a single
        // transaction, and its dictionary result is returned to the caller.
        return await RunInTransactionAsync((connection, transaction) =>
            ApplyCartTargetsInTransactionAsync(
                connection, transaction, cartId, revision, targets, copyStocks,
                finalizeSale, replay, outbox, cancellationToken, requestedIds),
            cancellationToken).ConfigureAwait(false);
    }
}
