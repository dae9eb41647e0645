namespace sistemaStock.Helpers;

/// <summary>Pantalla que abre un paso de la guía inicial.</summary>
internal enum GuiaPasoDestino
{
    Inicio,
    Stock,
    Ventas,
    Ayuda,
}
