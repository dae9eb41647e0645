namespace sistemaStock.Models
{
    /// <summary>Importe total, moneda y cotización guardados de un comprobante AFIP.</summary>
    public sealed record ComprobanteImporteInfo(decimal? ImporteTotal, string? MonedaId, decimal? MonedaCotizacion)
    {
        public bool TieneImporteValido => ImporteTotal is decimal importe && importe != 0m;
    }
}
