namespace sistemaStock.Services
{
    /// <summary>
    /// Celda de la vista previa de la hoja: su número (desde 1), si se imprime y si es donde arranca.
    /// </summary>
    internal sealed record SheetCellState(int Number, bool WillPrint, bool IsStart);
}
