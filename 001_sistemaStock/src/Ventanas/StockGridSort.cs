using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Pure helpers for the server-side ORDER BY of the stock grid. Kept free of
    /// any database or WPF references so the sort grammar stays unit-testable.
    /// </summary>
    internal static class StockGridSort
    {
        /// <summary>
        /// Maps a DataGridColumn.SortMemberPath to a whitelisted server sort field.
        /// Unknown or null paths map to Default, which preserves the historical order.
        /// </summary>
        internal static StockSortField FieldFor(string? sortMemberPath)
        {
            // Only these literal SortMemberPath strings reach the server; a new grid column sorts
            // by Default until it is added here. Matching is case-sensitive.
            return sortMemberPath switch
            {
                "NumeroVisibleStock" => StockSortField.Numero,
                "Articulo" => StockSortField.Articulo,
                "Marca" => StockSortField.Marca,
                "CodigoBarra" => StockSortField.CodigoBarra,
                "Categoria" => StockSortField.Categoria,
                "Talle" => StockSortField.Talle,
                "Color" => StockSortField.Color,
                "Dato" => StockSortField.Dato,
                "UnidadMedida" => StockSortField.UnidadMedida,
                "NombreProveedor" => StockSortField.Proveedor,
                "Cantidad" => StockSortField.Cantidad,
                "StockMinimo" => StockSortField.StockMinimo,
                "Precio" => StockSortField.Precio,
                "PrecioUnitario" => StockSortField.PrecioUnitario,
                "PrecioVenta" => StockSortField.PrecioVenta,
                "PrecioVenta2" => StockSortField.PrecioVenta2,
                "PrecioVenta3" => StockSortField.PrecioVenta3,
                "PrecioVenta4" => StockSortField.PrecioVenta4,
                "PrecioVenta5" => StockSortField.PrecioVenta5,
                "FechaRegistro" => StockSortField.FechaRegistro,
                _ => StockSortField.Default
            };
        }

        /// <summary>
        /// Three-state toggle: ascending, then descending, then back to the default
        /// order. Returns the next (field, descending) combination. Clicking a new
        /// column always starts with ascending; Default has no direction.
        /// </summary>
        internal static (StockSortField Field, bool Descending) Next(
            StockSortField current,
            bool currentDescending,
            StockSortField clicked)
        {
            // Default or a different column resets to ascending. Example: Precio asc, click Marca,
            // gives (Marca, false).
            if (clicked == StockSortField.Default || clicked != current)
            {
                return (clicked, false);
            }

            // Same column: ascending goes to descending, descending goes to Default. The returned
            // true with Default is unused direction state; callers should not read it as a real
            // descending order.
            return currentDescending
                ? (StockSortField.Default, true)
                : (clicked, true);
        }
    }
}
