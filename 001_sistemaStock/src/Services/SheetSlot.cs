namespace sistemaStock.Services
{
    /// <summary>Lugar de una etiqueta: hoja (desde 0), columna y fila dentro de la hoja.</summary>
    internal readonly record struct SheetSlot(int Sheet, int Column, int Row);
}
