namespace sistemaStock.Models;

/// <summary>Formato de impresión de los movimientos de caja.</summary>
public enum CajaMovimientosPrintFormat
{
    A4,
    Thermal80,
    Thermal58
}
