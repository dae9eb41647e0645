/*
 * One voucher linked to a note through NotaId, identified by type, point of sale and number;
 * counterparty, date, currency and amount may be null.
 */
namespace sistemaStock.Models;

public class NotaComprobanteAsociado
{
    public long Id { get; set; }
    public long NotaId { get; set; }
    public int TipoCbte { get; set; }
    public int PuntoVenta { get; set; }
    public long NumeroComprobante { get; set; }
    public long? CuitContraparte { get; set; }
    public string? FechaComprobante { get; set; }
    public string? MonedaId { get; set; }
    public decimal? Importe { get; set; }
}
