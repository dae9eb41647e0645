namespace sistemaStock.Models
{
    /// <summary>Estado de un remito (columna Remitos.Estado).</summary>
    public enum RemitoEstado
    {
        Emitido = 1,
        Convertido = 2,
        Anulado = 3
    }
}
