namespace sistemaStock.Models;

/// <summary>Qué hace el botón de imprimir movimientos: vista previa o impresión directa.</summary>
public enum CajaMovimientosPrintAction
{
    Preview,
    DirectPrint
}
