/*
 * Reads sales data: the line items of one sale, the header of one sale, and sale history lists
 * through ReadHistorialAsync. The item query is assembled from a column snapshot, so columns a
 * database lacks are replaced by fallback literals. Missing quantities and unit prices are derived
 * from the amount, first in SQL and then again in C#. The header read adds the sucursal filter
 * only when operational data is scoped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    public async Task<List<VentaItem>> GetVentaItemsByVentaIdAsync(long ventaId, CancellationToken ct = default)
    {
        // The snapshot tells which optional columns VentaItems and Productos have. Every
        // expression below is built from it with the literal given as fallback, so one query shape
        // serves databases with and without those columns.
        var compatibilitySnapshot = await GetCoreCompatibilityColumnSnapshotAsync(ct);
        var ventaItemColumns = compatibilitySnapshot.VentaItemColumns;
        var productColumns = compatibilitySnapshot.ProductoColumns;

        // The unit price falls back to NULL rather than 0, so both the PrecioVenta CASE and the C#
        // pass can tell a missing unit price from a stored one.
        var ventaItemPrecioUnitarioExpr = OptionalColumnOrDefault("vi", "PrecioUnitarioVenta", ventaItemColumns, "NULL");
        // The product sucursal falls back to 1, and the query also wraps it in COALESCE with 1, so
        // an item whose product is not found reads as sucursal 1.
        var productoSucursalIdExpr = OptionalColumnOrDefault("p", "SucursalId", productColumns, "1");
        var productoNumeroSucursalExpr = OptionalColumnOrDefault("p", "NumeroSucursal", productColumns, "NULL");
        var ventaItemCodigoBarraExpr = OptionalTextOrNullIfEmpty("vi", "CodigoBarra", ventaItemColumns);
        var productoCodigoBarraExpr = OptionalColumnOrDefault("p", "CodigoBarra", productColumns, "NULL");
        var ventaItemAtributo1Expr = OptionalTextOrNullIfEmpty("vi", "VarianteAtributo1Nombre", ventaItemColumns);
        var productoAtributo1Expr = OptionalTextOrNullIfEmpty("p", "VarianteAtributo1Nombre", productColumns);
        var padreAtributo1Expr = OptionalTextOrNullIfEmpty("pp", "VarianteAtributo1Nombre", productColumns);
        var ventaItemAtributo2Expr = OptionalTextOrNullIfEmpty("vi", "VarianteAtributo2Nombre", ventaItemColumns);
        var productoAtributo2Expr = OptionalTextOrNullIfEmpty("p", "VarianteAtributo2Nombre", productColumns);
        var padreAtributo2Expr = OptionalTextOrNullIfEmpty("pp", "VarianteAtributo2Nombre", productColumns);
        var productoPrecioVentaExpr = OptionalColumnOrDefault("p", "PrecioVenta", productColumns, "0");
        var productoCostoExpr = OptionalColumnOrDefault("vi", "CostoUnitarioAlVender", ventaItemColumns, "0");
        var ivaAplicadoExpr = OptionalColumnOrDefault("vi", "AlicuotaIvaAplicada", ventaItemColumns, "0");
        var ivaGestionExpr = OptionalColumnOrDefault("vi", "IvaGestionPorcentaje", ventaItemColumns, "NULL");
        var montoIvaExpr = OptionalColumnOrDefault("vi", "MontoIvaItem", ventaItemColumns, "0");
        var ventaPorPesoExpr = OptionalColumnOrDefault("vi", "VentaPorPeso", ventaItemColumns, "0");
        var unidadMedidaExpr = OptionalColumnOrDefault("vi", "UnidadMedida", ventaItemColumns, "NULL");
        var talleExpr = OptionalColumnOrDefault("vi", "Talle", ventaItemColumns, "NULL");
        var colorExpr = OptionalColumnOrDefault("vi", "Color", ventaItemColumns, "NULL");
        var productoImagenPathExpr = OptionalTextOrNullIfEmpty("p", "ImagenPath", productColumns);
        var padreImagenPathExpr = OptionalTextOrNullIfEmpty("pp", "ImagenPath", productColumns);
        var productoImagenUrlExpr = OptionalTextOrNullIfEmpty("p", "ImagenUrl", productColumns);
        var padreImagenUrlExpr = OptionalTextOrNullIfEmpty("pp", "ImagenUrl", productColumns);
        // Without PadreID the join condition 1 = 0 matches nothing. This keeps the pp alias valid
        // for the parent expressions while every pp value is NULL.
        var parentJoinClause = productColumns.Contains("PadreID")
            ? "LEFT JOIN Productos pp ON pp.Id = p.PadreID"
            : "LEFT JOIN Productos pp ON 1 = 0";

        // Barcode, attributes and images fall back from the item row to its product, then to the
        // parent product. A stored Cantidad of 0 is derived as Importe divided by the product
        // price, for example 150 / 300 = 0.5. PrecioVenta prefers the stored unit price, then
        // Importe / Cantidad (100 / 3 = 33.333333), then the product price.
        var sql = $@"
                SELECT
                    vi.Id,
                    vi.VentaId,
                    vi.ProductoId,
                    COALESCE({productoSucursalIdExpr}, 1) AS ProductoSucursalId,
                    {productoNumeroSucursalExpr} AS ProductoNumeroSucursal,
                    vi.Articulo,
                    COALESCE({ventaItemCodigoBarraExpr}, {productoCodigoBarraExpr}) AS CodigoBarra,
                    COALESCE({ventaItemAtributo1Expr}, {productoAtributo1Expr}, {padreAtributo1Expr}) AS Atributo1Nombre,
                    COALESCE({ventaItemAtributo2Expr}, {productoAtributo2Expr}, {padreAtributo2Expr}) AS Atributo2Nombre,
                     CAST(
                        CASE
                            WHEN vi.Cantidad = 0 AND {productoPrecioVentaExpr} > 0 THEN ROUND(vi.Importe / {productoPrecioVentaExpr}, 3)
                            ELSE vi.Cantidad
                        END AS DECIMAL(18,3)
                    ) AS Cantidad,
                    vi.Importe,
                    {ventaItemPrecioUnitarioExpr} AS PrecioUnitarioVenta,
                    {productoCostoExpr} AS CostoUnitarioAlVender,
                    {ivaAplicadoExpr} AS AlicuotaIva,
                    {ivaGestionExpr} AS IvaGestionPorcentaje,
                    {montoIvaExpr} AS MontoIva,
                    {ventaPorPesoExpr} AS VentaPorPeso,
                    {unidadMedidaExpr} AS UnidadMedida,
                    {talleExpr} AS Talle,
                    {colorExpr} AS Color,
                    COALESCE({productoImagenPathExpr}, {padreImagenPathExpr}) AS ImagenPath,
                    COALESCE({productoImagenUrlExpr}, {padreImagenUrlExpr}) AS ImagenUrl,
                    CASE
                        WHEN {ventaItemPrecioUnitarioExpr} IS NOT NULL THEN {ventaItemPrecioUnitarioExpr}
                        WHEN vi.Cantidad <> 0 THEN ROUND(vi.Importe / vi.Cantidad, 6)
                        ELSE {productoPrecioVentaExpr}
                    END AS PrecioVenta
                FROM VentaItems vi
                LEFT JOIN Productos p ON p.Id = vi.ProductoId
                {parentJoinClause}
                WHERE vi.VentaId = @VentaId";

        var items = await QueryReadAsync<VentaItem>(
            sql,
            new { VentaId = ventaId },
            ct,
            "GetVentaItemsByVentaIdAsync");

        // A second pass handles rows the SQL could not settle, in this order. A price at or below
        // zero with no stored unit price and a positive quantity becomes Importe / Cantidad,
        // rounded to 6 places away from zero. Then a quantity at or below zero with a positive
        // price becomes Importe / PrecioVenta passed through PesoHelper.AjustarAPeso. A row with
        // both values at zero keeps them.
        foreach (var item in items)
        {
            if (item.PrecioVenta <= 0 && !item.PrecioUnitarioVenta.HasValue && item.Cantidad > 0)
            {
                item.PrecioVenta = Math.Round(item.Importe / item.Cantidad, 6, MidpointRounding.AwayFromZero);
            }

            if (item.Cantidad <= 0 && item.PrecioVenta > 0)
            {
                item.Cantidad = PesoHelper.AjustarAPeso(item.Importe / item.PrecioVenta);
            }
        }

        return items;
    }

    /// <summary>
    /// Returns a single lightweight Venta record (no Items collection).
    /// </summary>
    public async Task<Venta?> GetVentaCabeceraAsync(long ventaId, CancellationToken ct = default)
    {
        var parameters = new DynamicParameters();
        parameters.Add("VentaId", ventaId, System.Data.DbType.Int64);
        var scopeClause = string.Empty;
        // When scoping is on, the filter and its SucursalId parameter are added together. A sale
        // outside the current scope then yields null, just like a missing one.
        if (ShouldScopeOperationalDataBySucursal())
        {
            scopeClause = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
            AddOperationalSucursalScopeParameter(parameters, "SucursalId");
        }
        // A null v.SucursalId is joined as sucursal 1 so that a code is still fetched.
        var sql = $@"SELECT v.*, s.Codigo AS SucursalCodigo
                            FROM Ventas v
                            LEFT JOIN Sucursales s ON s.Id = COALESCE(v.SucursalId, 1)
                            WHERE v.Id = @VentaId{scopeClause}";
        var rows = await QueryReadAsync<Venta?>(
            sql,
            parameters,
            ct,
            "GetVentaCabeceraAsync");
        // FirstOrDefault gives null when no row matched.
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Returns the full history for the range, with no preview limit and no user filter.
    /// </summary>
    public Task<IEnumerable<HistorialVentaDto>> GetHistorialVentasAsync(DateTime desde, DateTime hasta, CancellationToken cancellationToken = default)
        => ReadHistorialAsync(desde, hasta, previewLimit: null, usuario: null, cancellationToken: cancellationToken);

    /// <summary>
    /// The limit is clamped into the range 1 to MaxProductosBajoCostoInforme, so 0 or a negative
    /// limit becomes 1 and a larger one becomes the cap. usuario is passed through as given.
    /// </summary>
    public Task<IEnumerable<HistorialVentaDto>> GetHistorialPreviewAsync(
        DateTime desde,
        DateTime hasta,
        int limit,
        string? usuario,
        CancellationToken cancellationToken = default)
        => ReadHistorialAsync(
            desde,
            hasta,
            previewLimit: Math.Clamp(limit, 1, MaxProductosBajoCostoInforme),
            usuario: usuario,
            cancellationToken: cancellationToken);
}
