namespace sistemaStock.Services
{
    /// <summary>Orden de la lista de bajo stock.</summary>
    public enum LowStockSortOrder
    {
        MenorCantidad = 0,
        MayorCantidad,
        AltaMasReciente,
        AltaMasAntigua,
        AlertasRecientes
    }
}
