namespace sistemaStock.Models
{
    /// <summary>Formato de impresión del estado de cuenta corriente de un cliente.</summary>
    public enum ClienteCuentaPrintFormat
    {
        A4,
        Thermal80,
        Thermal58
    }
}
