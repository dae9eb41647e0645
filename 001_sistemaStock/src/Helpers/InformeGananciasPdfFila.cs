/*
 * Immutable row for one period of a profit report; margin is stored as text.
 */
namespace sistemaStock.Helpers;

internal sealed record InformeGananciasPdfFila(
    string Periodo,
    decimal Ventas,
    decimal Costo,
    decimal Ganancia,
    string Margen,
    decimal SinCosto);
