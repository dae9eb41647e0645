using System;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Datos de un producto ya cargado al que se le suma un lote de mercaderia.
    /// </summary>
    public sealed record ProductoExistenteLote(
        int Id,
        string Articulo,
        decimal Cantidad,
        int Lotes,
        decimal StockTotal);

    /// <summary>
    /// Precios a los que quedara el lote nuevo. Cada campo es opcional: null
    /// significa "no lo toques, conserva el dato del ultimo lote".
    /// </summary>
    public sealed record SumarStockPrecios
    {
        public decimal? PrecioUnitario { get; init; }
        public decimal? Precio { get; init; }
        /// <summary>
        /// Defaults to five null entries, meaning every sale price keeps the last batch's value.
        /// </summary>
        public decimal?[] PreciosVenta { get; init; } =
            Array.Empty<decimal?>().Concat(new decimal?[5]).ToArray();

        /// <summary>
        /// Arma los precios del lote nuevo. Devuelve null si no hay que
        /// actualizar nada y vale el ultimo lote. Se toman hasta 5 precios
        /// de venta.
        /// </summary>
        public static SumarStockPrecios? Desde(bool actualizar, decimal precioUnitario, decimal precioLote, params decimal[] preciosVenta)
        {
            if (!actualizar)
                return null;

            return new SumarStockPrecios
            {
                PrecioUnitario = precioUnitario,
                Precio = precioLote,
                PreciosVenta = preciosVenta.Take(5).Select(p => (decimal?)p).ToArray(),
            };
        }
    }

    public static class SumarStockTextos
    {
        /// <summary>
        /// Arma en una sola linea el aviso de cierre al sumar un lote al stock,
        /// con la cantidad sumada, el stock actual y, si corresponde, la
        /// actualizacion del precio en los lotes del producto.
        /// </summary>
        public static string Confirmacion(string articulo, decimal cantidad, decimal stockNuevo, int lotesConPrecio)
        {
            // es-AR culture uses a comma for decimals; "0.###" drops trailing zeros, so 2.50 shows
            // as "2,5" and 3 as "3".
            var cultura = CultureInfo.GetCultureInfo("es-AR");
            // Only exactly 1 takes the singular; 0 or 1.5 use the plural.
            var unidades = cantidad == 1 ? "Se sumó 1 unidad" : $"Se sumaron {cantidad.ToString("0.###", cultura)} unidades";
            var sumado = $"{unidades} a «{articulo}». Stock actual: {stockNuevo.ToString("0.###", cultura)}.";
            var precios = LotesTextos.PrecioActualizado(lotesConPrecio);

            if (precios is null)
                return sumado;

            return $"{sumado} {precios}";
        }
    }

    public sealed record SumarStockResultado(int ProductoId, decimal StockNuevo, int LotesConPrecioActualizado);

    public static class LotesTextos
    {
        /// <summary>
        /// Aviso de que el precio cambio en todos los lotes del producto.
        /// Con un solo lote no hace falta avisar.
        /// </summary>
        public static string? PrecioActualizado(int lotes)
        {
            // Zero, negative or one batch gives null, and Confirmacion then returns only the stock
            // sentence.
            if (lotes <= 1)
                return null;

            return $"Se actualizó el precio en los {lotes} lotes de este producto.";
        }
    }
}
