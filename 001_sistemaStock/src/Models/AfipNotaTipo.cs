namespace sistemaStock.Models
{
    /// <summary>Tipo de nota de un comprobante AFIP; una factura no es nota.</summary>
    public enum AfipNotaTipo
    {
        Ninguna = 0,
        None = Ninguna,
        Factura = Ninguna,
        Unknown = Ninguna,
        Debito = 1,
        Credito = 2
    }
}
