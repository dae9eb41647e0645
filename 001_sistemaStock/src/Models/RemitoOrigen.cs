namespace sistemaStock.Models
{
    /// <summary>Origen de un remito (columna Remitos.Origen).</summary>
    public enum RemitoOrigen
    {
        Directo = 1,
        Venta = 2
    }
}
