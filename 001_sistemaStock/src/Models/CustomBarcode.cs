namespace sistemaStock.Models
{
    /// <summary>
    /// Código de barras cargado a mano (sin producto en la base): el código, el nombre a imprimir,
    /// el precio y si se vende por peso.
    /// </summary>
    public sealed record CustomBarcode(string Code, string Name, decimal Price, bool VentaPorPeso);
}
