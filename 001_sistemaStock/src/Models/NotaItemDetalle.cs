/*
 * One line of a credit or debit note with quantity, unit price, amount and VAT rate, an optional
 * product and unit cost, and flags for weight sales and stock return; NotaId ties it to its note.
 */
namespace sistemaStock.Models;

/// <summary>
/// Detalle de un ítem de una nota de crédito/débito.
/// </summary>
public sealed class NotaItemDetalle
{
    public string Articulo { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal AlicuotaIva { get; set; }
    public int? ProductoId { get; set; }
    public decimal? CostoUnitario { get; set; }
    public long Id { get; set; }
    public long NotaId { get; set; }
    public bool ReingresarAlStock { get; set; }
    public bool VentaPorPeso { get; set; }
    public string? UnidadMedida { get; set; }
}
