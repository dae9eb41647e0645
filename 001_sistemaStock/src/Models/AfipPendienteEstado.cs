namespace sistemaStock.Models
{
    /// <summary>Estado de un comprobante en la cola AfipPendientes (columna Estado).</summary>
    public enum AfipPendienteEstado
    {
        Pendiente = 0,
        Error = 1,
        Aprobado = 2,
        Procesando = 3
    }
}
