/*
 * Enriches sale and purchase summaries with current price-list data by matching each row to a
 * loaded product and copying its sale price, cost, remaining quantity, unit and barcode into new
 * anonymous rows. Both methods load the product list and the profit-visibility permission once per
 * call, then reuse them for every row.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        private async Task<List<object>> AugmentVentasWithListaPrecioAsync(IEnumerable<VentaResumenDto> items, CancellationToken cancellationToken)
        {
            var augmented = new List<object>();
            // A null input returns an empty list before any products or permissions are loaded.
            if (items == null) return augmented;

            // Fetched once, outside the loop, so every row is matched against the same snapshot.
            var productos = await GetProductosAsync(cancellationToken);
            bool canSeeGanancias = await CanSeeGananciasAsync();
            foreach (var v in items)
            {
                // Null entries are skipped, so the result can hold fewer rows than the input.
                if (v == null) continue;
                var match = FindBestProductMatch(productos, v.Articulo, v.Marca, v.Color, v.Talle);
                // A missing match or a price of zero or less gives null; otherwise the price is
                // rounded half away from zero, so 10.005 becomes 10.01.
                decimal? precioVentaActual = (match != null && match.PrecioVenta > 0)
                    ? Math.Round(match.PrecioVenta, 2, MidpointRounding.AwayFromZero)
                    : null;
                // Cost appears only when the user may see profits, so a restricted user gets null
                // here even when a product matched.
                decimal? precioUnitarioActual = (canSeeGanancias && match != null && match.PrecioUnitario > 0)
                    ? Math.Round(match.PrecioUnitario, 2, MidpointRounding.AwayFromZero)
                    : null;
                // When nothing matched, the stock, unit and barcode fields are null while the
                // sale's own fields are kept.
                augmented.Add(new
                {
                    Articulo = v.Articulo,
                    Marca = v.Marca,
                    Talle = v.Talle,
                    Color = v.Color,
                    CantidadVendida = v.CantidadVendida,
                    VentaPorPeso = v.VentaPorPeso,
                    PrecioVentaUnitario = precioVentaActual,
                    PrecioUnitarioStock = precioUnitarioActual,
                    CantidadRestanteStock = match?.Cantidad,
                    UnidadMedida = match?.UnidadMedida,
                    CodigoBarra = match?.CodigoBarra
                });
            }
            return augmented;
        }

        private async Task<List<object>> AugmentComprasWithListaPrecioAsync(
            IEnumerable<(string, string, decimal)> items,
            CancellationToken cancellationToken)
        {
            var augmented = new List<object>();
            if (items == null) return augmented;

            var productos = await GetProductosAsync(cancellationToken);
            bool canSeeGanancias = await CanSeeGananciasAsync();
            foreach (var (articulo, marca, cantidadComprada) in items)
            {
                // Purchase rows carry no colour or size, so matching uses only article and brand.
                var match = FindBestProductMatch(productos, articulo, marca, null, null);
                decimal? precioVentaActual = (match != null && match.PrecioVenta > 0)
                    ? Math.Round(match.PrecioVenta, 2, MidpointRounding.AwayFromZero)
                    : null;
                // Same rule as the sale price: zero or negative cost becomes null, as it does when the
                // user may not see profits; otherwise it is rounded to two decimals.
                decimal? precioUnitarioStock = (canSeeGanancias && match != null && match.PrecioUnitario > 0)
                    ? Math.Round(match.PrecioUnitario, 2, MidpointRounding.AwayFromZero)
                    : null;
                augmented.Add(new
                {
                    Articulo = articulo,
                    Marca = marca,
                    CantidadComprada = cantidadComprada,
                    PrecioVentaUnitario = precioVentaActual,
                    PrecioUnitarioStock = precioUnitarioStock,
                    CantidadRestanteStock = match?.Cantidad,
                    UnidadMedida = match?.UnidadMedida,
                    CodigoBarra = match?.CodigoBarra
                });
            }
            // Rows keep the input order.
            return augmented;
        }
    }
}
