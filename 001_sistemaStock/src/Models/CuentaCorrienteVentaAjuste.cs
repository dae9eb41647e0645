namespace sistemaStock.Models
{
    /// <summary>
    /// Descuento y recargo global de una venta en cuenta corriente, para que el detalle de items
    /// cierre con el total real de la venta.
    /// </summary>
    public readonly record struct CuentaCorrienteVentaAjuste(decimal Descuento, decimal Recargo)
    {
        public bool TieneAjuste => Descuento != 0m || Recargo != 0m;
    }
}
