namespace sistemaStock.Ventanas
{
    /// <summary>Formato de reimpresión de una venta desde el historial.</summary>
    public enum FormatoHistorial
    {
        Ticket80mm,
        A4
    }
}
