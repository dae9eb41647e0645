/*
 * Paper formats for printing cash movements: A4 or one of two thermal roll widths.
 */
namespace sistemaStock.Models;

public enum CajaMovimientosPrintFormat
{
    A4,
    Thermal80,
    Thermal58
}
