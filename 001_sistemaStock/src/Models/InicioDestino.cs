namespace sistemaStock.Models
{
    /// <summary>Pantalla a la que lleva una tarjeta o fila del Inicio.</summary>
    public enum InicioDestino
    {
        Ninguno = 0,
        Stock,
        Productos,
        Historial,
        Caja,
        InformesCaja,
        Clientes,
        Graficos
    }
}
