namespace sistemaStock.Models
{
    /// <summary>Color con que se resalta un valor del Inicio.</summary>
    public enum InicioResalte
    {
        Ninguno = 0,
        Positivo,
        Advertencia
    }
}
