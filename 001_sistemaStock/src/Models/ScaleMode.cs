namespace sistemaStock.Models
{
    /// <summary>Cómo entrega el peso la balanza: por su cuenta (continuo) o a pedido.</summary>
    public enum ScaleMode
    {
        Continuous,
        Request
    }
}
