/*
 * Carries the values needed to insert one sale line. Its init-only properties are set once in an
 * object initializer and cannot change afterwards. Unlike VentaItem, it also holds the applied VAT
 * rate, the item's VAT amount and an optional branch id, and it leaves the variant strings
 * nullable.
 */
namespace sistemaStock.Models
{
    public sealed class VentaItemInsertRequest
    {
        public int ProductoId { get; init; }
        public string Articulo { get; init; } = string.Empty;
        public decimal Cantidad { get; init; }
        public decimal PrecioVentaUnitario { get; init; }
        public decimal CostoUnitarioAlVender { get; init; }
        public decimal AlicuotaIvaAplicada { get; init; }
        public decimal? IvaGestionPorcentaje { get; init; }
        public decimal MontoIvaItem { get; init; }
        public bool VentaPorPeso { get; init; }
        public string? UnidadMedida { get; init; }
        public string? Talle { get; init; }
        public string? Color { get; init; }
        public string? Atributo1Nombre { get; init; }
        public string? Atributo2Nombre { get; init; }
        public string? CodigoBarra { get; init; }
        public decimal? PrecioUnitarioVenta { get; init; }
        /// <summary>
        /// Defaults to 1, like the price-list id on VentaItem, when the initializer omits it.
        /// </summary>
        public int ListaPrecioId { get; init; } = 1;
        public int? SucursalId { get; init; }
    }
}
