/*
 * Whether a cash-movements printout opens as a preview or goes straight to the printer.
 */
namespace sistemaStock.Models;

public enum CajaMovimientosPrintAction
{
    Preview,
    DirectPrint
}
